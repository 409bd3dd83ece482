/*
 * Tests view model rules with real services over a temporary database and no window. Arguments the
 * tested paths never use are passed as null!. Persistence is checked by reading through a new
 * context or a new UserSettingsHelper, not through the view model that wrote the value.
 */
using ServiceCredentials.Services;
using ServiceCredentials.Utils;
using ServiceCredentials.ViewModel;

namespace ServiceCredentials.Tests;

/// <summary>
/// The rules of the Settings, Update credentials and Task details tabs that need no window.
/// </summary>
public class ViewModelTests : IDisposable
{
    private readonly TestDatabase _database = new();

    [Fact]
    public void SettingsShowTheProgramAndWriteTheUpdateCheckThrough()
    {
        using var db = _database.NewContext();
        var settings = new UserSettingsHelper(db);
        // The null! argument is not used by the property reads and writes this test makes.
        var viewModel = new SettingsViewModel(TestDatabase.Log<SettingsViewModel>(), db, null!, settings,
            new LicenseHelper(TestDatabase.Log<LicenseHelper>(), settings));

        Assert.Equal("Service Credentials", viewModel.AppName);
        // The expected year is computed from the clock, the same way the view model builds it.
        Assert.Equal($"Copyright {DateTime.Now.Year} SyveRio.example. All rights reserved.", viewModel.AppCompany);
        Assert.Equal("26.9.8.0", viewModel.CurrentVersion);
        Assert.Equal(Path.Combine(VersionUtils.GetLocalAppDataFolder(), "logs"), viewModel.DebugPath);
        // A fresh database starts with the update check on.
        Assert.True(viewModel.AutoUpdateCheck);

        viewModel.AutoUpdateCheck = false;

        // A new context proves the setter wrote the value to the database.
        Assert.False(new UserSettingsHelper(_database.NewContext()).AutoUpdateCheck);
    }

    [Fact]
    public void GmsaIsDetectedByTheTrailingDollarButNotForVirtualAccounts()
    {
        using var db = _database.NewContext();
        var viewModel = new UpdateCredentialsViewModel(TestDatabase.Log<UpdateCredentialsViewModel>(),
            new CredentialManager(TestDatabase.Log<CredentialManager>(), new NativeWindowsService(TestDatabase.Log<NativeWindowsService>()),
                new TaskSchedulerService(TestDatabase.Log<TaskSchedulerService>()), db,
                new GmsaValidationService(TestDatabase.Log<GmsaValidationService>()), new NetworkConnectionManager(TestDatabase.Log<NetworkConnectionManager>())),
            null!);

        // A trailing dollar alone is not enough: the NT AUTHORITY account is not treated as gMSA,
        // and ManagedServiceAccount stays off.
        viewModel.Username = "NT AUTHORITY\\SYSTEM$";
        Assert.False(viewModel.IsGmsaDetected);
        Assert.False(viewModel.ManagedServiceAccount);

        // The surrounding spaces do not stop detection, and detection also switches
        // ManagedServiceAccount on.
        viewModel.Username = " CORP\\gmsa-app$ ";
        Assert.True(viewModel.IsGmsaDetected);
        Assert.True(viewModel.ManagedServiceAccount);
        Assert.StartsWith("Group Managed Service Account detected", viewModel.GmsaDetectedMessage);

        viewModel.Username = "CORP\\svc-app";
        Assert.False(viewModel.IsGmsaDetected);
        Assert.Equal(string.Empty, viewModel.GmsaDetectedMessage);
        // A non-gMSA name clears the detection flag and message, but ManagedServiceAccount keeps
        // the true value it was given before.
        Assert.True(viewModel.ManagedServiceAccount);
    }

    [Fact]
    public void CancellingTaskEditsRestoresTheLoadedValues()
    {
        var viewModel = new TaskDetailsViewModel(TestDatabase.Log<TaskDetailsViewModel>(),
            new TaskSchedulerService(TestDatabase.Log<TaskSchedulerService>()), null!)
        {
            // The object initializer sets the loaded task details, which editing starts from and
            // cancelling returns to.
            CurrentTaskDetails = new TaskSchedulerService.TaskDetailInfo
            {
                UserId = "CORP\\svc-batch", LogonType = "Password", RunLevel = "LUA", RestartCount = 3, WakeToRun = true
            }
        };

        // Enabling editing fills UpdateParams from CurrentTaskDetails, so the edits below change
        // only the copy.
        viewModel.EnableEditingCommand.Execute(null);
        viewModel.UpdateParams.UserId = "CORP\\other";
        viewModel.SelectedLogonType = "InteractiveToken";
        viewModel.UpdateSettingsEnabled = true;
        Assert.True(viewModel.IsEditing);
        // Setting UpdateSettingsEnabled carries through to UpdateParams.UpdateSettings.
        Assert.True(viewModel.UpdateParams.UpdateSettings);

        // Cancelling refills UpdateParams and the logon type from the loaded details and turns
        // UpdateSettings off again.
        viewModel.CancelEditingCommand.Execute(null);

        Assert.False(viewModel.IsEditing);
        Assert.Equal("CORP\\svc-batch", viewModel.UpdateParams.UserId);
        Assert.Equal("Password", viewModel.SelectedLogonType);
        Assert.Equal(3, viewModel.UpdateParams.RestartCount);
        Assert.False(viewModel.UpdateParams.UpdateSettings);
        Assert.Equal("Editing cancelled", viewModel.StatusMessage);
    }

    public void Dispose()
    {
        // Each test instance deletes its own database file.
        _database.Dispose();
    }
}
