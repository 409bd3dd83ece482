/*
 * Runs CredentialManager.StartCredentialUpdate over two seeded rows, a service and a scheduled
 * task. It checks the counts reported on completion, the progress texts raised along the way, and
 * the statuses left on the rows and in the database. NewManager builds the manager from real
 * services over a fresh context of the test database. SeedRows writes the rows and reads them back
 * with their ids. Run subscribes to both events before starting the update, then blocks until
 * completion fires.
 */
using ServiceCredentials.Models;
using ServiceCredentials.Services;

namespace ServiceCredentials.Tests;

/// <summary>
/// CredentialManager as App joins it; on this machine every Windows call it makes fails.
/// </summary>
public class CredentialManagerTests
{
    /// <summary>
    /// Each call opens a new context on the same test database, so a test that later reads through
    /// another NewContext sees only what the manager saved.
    /// </summary>
    private static CredentialManager NewManager(TestDatabase database) => new(
        TestDatabase.Log<CredentialManager>(),
        new NativeWindowsService(TestDatabase.Log<NativeWindowsService>()),
        new TaskSchedulerService(TestDatabase.Log<TaskSchedulerService>()),
        database.NewContext(),
        new GmsaValidationService(TestDatabase.Log<GmsaValidationService>()),
        new NetworkConnectionManager(TestDatabase.Log<NetworkConnectionManager>()));

    private static List<TargetService> SeedRows(TestDatabase database)
    {
        using var db = database.NewContext();
        db.Computers.AddRange(new TargetComputer { Name = "SRV01" }, new TargetComputer { Name = "SRV02" });
        db.Services.AddRange(
            new TargetService { ComputerName = "SRV01", ServiceName = "Spooler", DisplayName = "Print Spooler", Type = TargetService.ServiceType.Service },
            new TargetService { ComputerName = "SRV02", ServiceName = "Cleanup", DisplayName = "Maintenance\\Cleanup", Type = TargetService.ServiceType.ScheduledTask,
                UsernameUsed = "admin", DomainUsed = "CORP", PasswordUsed = "secret" });
        db.SaveChanges();
        // Read back in Id order, so the list holds Spooler first and Cleanup second, each with the
        // id SaveChanges gave it.
        return db.Services.OrderBy(s => s.Id).ToList();
    }

    private static (List<(int, int, int)> Completions, List<string> Progress) Run(CredentialManager manager, List<TargetService> rows,
        string username, string password, bool managedServiceAccount)
    {
        var completions = new List<(int, int, int)>();
        var progress = new List<string>();
        using var done = new ManualResetEventSlim();
        // The lock guards the list in case progress is raised from more than one thread while the
        // update runs.
        manager.OnUpdateProgress += (service, status, success) => { lock (progress) progress.Add(status); };
        // Records the three counts (success, failure, restartErrors) and releases the wait in Run,
        // so the list holds one tuple per completion event.
        manager.OnUpdateComplete += (success, failure, restartErrors) => { completions.Add((success, failure, restartErrors)); done.Set(); };

        // The seeded rows go in as the selection; managedServiceAccount is the fifth argument, and
        // the other flags stay the same for both tests.
        manager.StartCredentialUpdate(rows, username, password, true, managedServiceAccount, false);

        // If the completion event never comes, the test fails after 60 seconds instead of hanging.
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
        return (completions, progress);
    }

    [Fact]
    public void FailedWindowsCallsMarkEachRowFailedAndSaveIt()
    {
        using var database = new TestDatabase();
        var rows = SeedRows(database);

        var (completions, _) = Run(NewManager(database), rows, "CORP\\svc-app", "N3w-Pass", managedServiceAccount: false);

        // (0, 2, 0) means no row succeeded, both failed, and there were no restart errors,
        // reported by a single completion.
        Assert.Equal([(0, 2, 0)], completions);
        // The manager changes the passed rows in place, and the same statuses must come back from
        // a fresh context, so they were also saved.
        Assert.All(rows, row => Assert.Equal(TargetService.ProcessingStatus.Failed, row.CurrentStatus));
        Assert.All(rows, row => Assert.StartsWith("Error: ", row.StatusDisplayText));
        using var db = database.NewContext();
        Assert.All(db.Services.ToList(), saved =>
        {
            Assert.Equal(TargetService.ProcessingStatus.Failed, saved.CurrentStatus);
            Assert.StartsWith("Error: ", saved.StatusDisplayText);
        });
    }

    [Fact]
    public void GmsaThatCannotBeVerifiedIsNotedAndTheUpdateGoesOn()
    {
        using var database = new TestDatabase();
        var rows = SeedRows(database);

        // A gMSA name ending in $ with an empty password, run with managedServiceAccount set.
        var (completions, progress) = Run(NewManager(database), rows, "CORP\\gmsa-app$", "", managedServiceAccount: true);

        Assert.Equal([(0, 2, 0)], completions);
        // Verification fails for each of the two rows, giving one note per row and one
        // Processing... status per row; both rows still end in error.
        Assert.Equal(2, progress.Count(p => p.StartsWith("Note: Could not verify gMSA authorization") && p.EndsWith("Proceeding with update.")));
        Assert.Equal(2, progress.Count(p => p == "Processing..."));
        Assert.All(rows, row => Assert.StartsWith("Error: ", row.StatusDisplayText));
    }
}
