/*
 * Tests HomeViewModel and ComputerService over one test database: stored computer credentials,
 * adding computers, handing selected rows to UpdateCredentialsViewModel, and scanning. The
 * constructor opens one context shared by _settings, the credential manager and every
 * HomeViewModel that NewHome builds. A setting changed through _settings is therefore seen by
 * services on that context. Checks that must show stored data open a second context. Dispose
 * closes the shared context before the database.
 */
using Microsoft.EntityFrameworkCore;
using ServiceCredentials.Database;
using ServiceCredentials.Models;
using ServiceCredentials.Services;
using ServiceCredentials.Utils;
using ServiceCredentials.ViewModel;

namespace ServiceCredentials.Tests;

/// <summary>
/// The computers and discovery jobs of Home, joined as App joins them.
/// </summary>
public class HomeTests : IDisposable
{
    private readonly TestDatabase _database = new();
    private readonly SQLiteDbContext _db;
    private readonly UserSettingsHelper _settings;
    private readonly UpdateCredentialsViewModel _updateCredentials;

    public HomeTests()
    {
        _db = _database.NewContext();
        _settings = new UserSettingsHelper(_db);
        var windowsService = new NativeWindowsService(TestDatabase.Log<NativeWindowsService>());
        var taskScheduler = new TaskSchedulerService(TestDatabase.Log<TaskSchedulerService>());
        var network = new NetworkConnectionManager(TestDatabase.Log<NetworkConnectionManager>());
        // Kept in a field so the tests can see what Home hands over when the update is allowed.
        _updateCredentials = new UpdateCredentialsViewModel(TestDatabase.Log<UpdateCredentialsViewModel>(),
            new CredentialManager(TestDatabase.Log<CredentialManager>(), windowsService, taskScheduler, _db,
                new GmsaValidationService(TestDatabase.Log<GmsaValidationService>()), network), null!);
    }

    /// <summary>
    /// The settings helper is built on the same context the service writes to, so settings changes
    /// on that context reach the service.
    /// </summary>
    private ComputerService NewComputerService(SQLiteDbContext db) =>
        new(TestDatabase.Log<ComputerService>(), db, new UserSettingsHelper(db), new EncryptionHelper());

    private HomeViewModel NewHome() => new(TestDatabase.Log<HomeViewModel>(), _db, NewComputerService(_db),
        new ServiceScanner(TestDatabase.Log<ServiceScanner>(), new NativeWindowsService(TestDatabase.Log<NativeWindowsService>()),
            new TaskSchedulerService(TestDatabase.Log<TaskSchedulerService>()), new NetworkConnectionManager(TestDatabase.Log<NetworkConnectionManager>())),
        new ExportService(TestDatabase.Log<ExportService>(), null!), _updateCredentials, null!);

    [Fact]
    public void ComputerPasswordIsStoredEncryptedAndOnlyWhenAllowed()
    {
        var service = NewComputerService(_db);
        var stored = service.AddComputer("SRV01");
        var memoryOnly = service.AddComputer("SRV02");
        service.AddComputer("SRV03");
        stored.Username = "admin";
        stored.Password = "Pa55word!";
        service.SaveCredentials(stored);
        // Switched off only after SRV01 is saved, so SRV02 alone must keep its password out of the
        // database while its username is still stored.
        _settings.StoreCredentialsInDatabase = false;
        memoryOnly.Username = "operator";
        memoryOnly.Password = "Secr3t!";
        service.SaveCredentials(memoryOnly);
        // SRV03 is removed again, so only SRV01 and SRV02 must remain.
        service.RemoveComputer(service.GetComputers().Single(c => c.Name == "SRV03"));

        using var db = _database.NewContext();
        var rows = db.Computers.AsNoTracking().OrderBy(c => c.Name).ToList();
        Assert.Equal(["SRV01", "SRV02"], rows.Select(r => r.Name));
        // SRV01's stored password is non-empty and does not contain the plain text; SRV02's is
        // empty because storing was off.
        Assert.NotEqual("", rows[0].StoredPassword);
        Assert.DoesNotContain("Pa55word!", rows[0].StoredPassword);
        Assert.Equal("", rows[1].StoredPassword);
        Assert.Equal("operator", rows[1].Username);

        // A service on the second context restores SRV01's plain password; SRV02 has none to
        // restore.
        var readBack = NewComputerService(db).GetComputers().OrderBy(c => c.Name).ToList();
        Assert.Equal("Pa55word!", readBack[0].Password);
        Assert.Equal("", readBack[1].Password);
    }

    [Fact]
    public void AddingRefusesAnEmptyNameAndListsANameOnce()
    {
        var home = NewHome();

        // A name of only spaces counts as empty: nothing is added and the status asks for a name.
        home.NewComputerName = "   ";
        home.AddComputerCommand.Execute(null);
        Assert.Empty(home.Computers);
        Assert.Equal("Please enter a computer name.", home.StatusMessage);

        home.NewComputerName = "SRV01";
        home.AddComputerCommand.Execute(null);
        // The same name in a different case adds nothing, in the list or the database, and the
        // first spelling stays.
        home.NewComputerName = "srv01";
        home.AddComputerCommand.Execute(null);
        Assert.Equal("SRV01", Assert.Single(home.Computers).Name);
        Assert.Equal("SRV01", _database.NewContext().Computers.Single().Name);
    }

    [Fact]
    public void UpdateHandsTheSelectedRowsOnOnlyWhenTheLicenceAllows()
    {
        _db.Computers.Add(new TargetComputer { Name = "SRV01", Username = "admin", Domain = "CORP" });
        // Three running services on SRV01, whose computer carries admin and CORP; the selection
        // below skips the first and keeps two.
        for (int index = 0; index < 3; index++)
            _db.Services.Add(new TargetService { ComputerName = "SRV01", ServiceName = $"svc{index}", Type = TargetService.ServiceType.Service,
                ServiceState = System.ServiceProcess.ServiceControllerStatus.Running });
        _db.SaveChanges();
        var home = NewHome();
        var tabs = new List<NewTabEventArgs>();
        home.OnNewTab += (sender, e) => tabs.Add(e);
        bool licensed = false;
        // ProVersionOnly is answered through licensed, so the same Home can be refused first and
        // allowed later.
        home.ProVersionOnly += (sender, e) => e.CanContinue = licensed;
        var selected = home.Services.Skip(1).ToList();

        // An empty selection only sets the status message; with rows selected but no licence, no
        // tab opens and nothing is handed on.
        home.UpdateCredentialsCommand.Execute(new List<object>());
        Assert.Equal("Please select the services and tasks to update.", home.StatusMessage);
        home.UpdateCredentialsCommand.Execute(selected);
        Assert.Empty(tabs);
        Assert.Empty(_updateCredentials.SelectedServices);

        licensed = true;
        // Once allowed, one tab opens for the update view model with the Profile button, and it
        // receives exactly the two selected rows.
        home.UpdateCredentialsCommand.Execute(selected);
        var tab = Assert.Single(tabs);
        Assert.Equal(_updateCredentials.ViewModelId, tab.ViewModelId);
        Assert.Equal(ButtonTypes.Profile, tab.ButtonType);
        Assert.Equal(selected, _updateCredentials.SelectedServices);
        // Both selected services were seeded as Running, so both are counted.
        Assert.Equal(2, _updateCredentials.RunningServiceCount);
        // Each handed-on row takes its domain from SRV01's computer record, CORP.
        Assert.All(_updateCredentials.SelectedServices, s => Assert.Equal("CORP", s.DomainUsed));
    }

    [Fact]
    public async Task ScanLogsEachFailedComputerAndKeepsItsRows()
    {
        _db.Computers.AddRange(new TargetComputer { Name = "SRV01" }, new TargetComputer { Name = "SRV02", Username = "admin" });
        _db.Services.Add(new TargetService { ComputerName = "SRV01", ServiceName = "Spooler", RunningAs = "LocalSystem" });
        _db.SaveChanges();
        var home = NewHome();

        // Neither computer can be scanned here, so each gets its own failure line in the log and
        // the scan still ends with Scan complete.
        await home.ScanServicesCommand.ExecuteAsync(null);

        Assert.Contains("SRV01: scan failed:", home.OperationLog);
        Assert.Contains("SRV02: scan failed:", home.OperationLog);
        Assert.EndsWith($"Scan complete.{Environment.NewLine}", home.OperationLog);
        // The failed scan keeps the Spooler row found earlier, both in the view and in the
        // database.
        Assert.Equal("Spooler", Assert.Single(home.Services).ServiceName);
        Assert.Equal("Spooler", _database.NewContext().Services.Single().ServiceName);
    }

    public void Dispose()
    {
        // The shared context is disposed before the database it uses.
        _db.Dispose();
        _database.Dispose();
    }
}
