/*
 * Acts as the main window's view model. The constructor migrates the SQLite database, puts the
 * Home and Settings view models into the tab list and makes Home active. It then checks the
 * license and starts a background update check only when license data exists. Tabs are switched
 * through SwitchActiveActionsAsync, which remembers the previous tab so CloseTab can return to it.
 * Child view models raise events here that open tabs or ask whether a Pro-only feature may run.
 * The view receives OnNewTab and OnRemoveTab to add or drop tab buttons.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using ServiceCredentials.Database;
using ServiceCredentials.Dialogs;
using ServiceCredentials.Models;
using ServiceCredentials.Utils;
using ServiceCredentials.View;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using static ServiceCredentials.Models.LicenseInfo;

using Task = System.Threading.Tasks.Task;

namespace ServiceCredentials.ViewModel
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Used both for the startup migration and for reading or creating the persisted UserID
        /// setting.
        /// </summary>
        private readonly SQLiteDbContext _db;
        private readonly IDialogFacade _dialog;

        private readonly ILogger<MainViewModel> _log;
        private readonly LicenseHelper _license;

        private readonly UserSettingsHelper _settings;

        [ObservableProperty]
        private bool canInstall = true;

        [ObservableProperty]
        private string updateVersion;

        [ObservableProperty]
        private string updateChangelog;

        [ObservableProperty]
        private bool updateAvailable;

        [ObservableProperty]
        private bool isInstalling;

        [ObservableProperty]
        private int progress;

        [ObservableProperty]
        private Visibility specialDealVisibility = Visibility.Collapsed;

        [ObservableProperty]
        private string specialDealMessage;

        [ObservableProperty]
        private string specialDealUrlText;

        public string SpecialDealURL { get; set; }

        [ObservableProperty]
        private ViewModelBaseWithId activeVM;

        [ObservableProperty]
        private ObservableCollection<ViewModelBaseWithId> viewModelList;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private bool mainFormLoaded;

        [ObservableProperty]
        private string appTitle = "Service Credentials by SyveRio.example";

        /// <summary>
        /// Replaced in the constructor and used in the title and the update comparison, where it
        /// must parse as a System.Version.
        /// </summary>
        private string CurrentVersion = "0.0.0.0";

        private string AppName = "Service Credentials";
        
        /// <summary>
        /// Each read queries the database. On the first read there is no stored value, so a GUID
        /// with its hyphens stripped (32 hex characters) is generated and saved at once. Every
        /// later read returns that same value.
        /// </summary>
        private string UserID
        {
            get
            {
                var setting = _db.UserSettings.FirstOrDefault(x => x.Id == UserSetting.Option.UserID);
                if (setting is null)
                {
                    var userId = Guid.NewGuid().ToString().Replace("-", "");
                    _db.UserSettings.Add(new UserSetting
                    {
                        Id = UserSetting.Option.UserID,
                        Value = userId
                    });
                    _db.SaveChanges();
                    return userId;
                }
                else
                {
                    return setting.Value;
                }
            }
        }

        /// <summary>
        /// Set only by CheckLicense once license data is found, and read by OnProVersionOnly and
        /// GetVersionUpdates. Until then it keeps the enum's default value.
        /// </summary>
        private LicenseMode currentLicenseMode;

        [ObservableProperty]
        private bool noLicenseData = false;

        [ObservableProperty]
        private string expiredMessage;

        [ObservableProperty]
        private string proVersionOnlyMessage;

        [ObservableProperty]
        private bool proVersionOnly;

        /// <summary>
        /// Any change to the key re-evaluates HaveLiceseKeys, so the register command is enabled
        /// only while a key has been typed.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RegisterLicenseCommand))]
        private string licenseKey;

        [ObservableProperty]
        private string trialSignUpURLShort = "https://syverio.example/trial.php";

        private string trialSignUpURL = "https://syverio.example/trial.php?product=Service%20Credentials&utm_source=ServiceCredentials&utm_medium=pro_only_dialog&utm_campaign=app_link";
        /// <summary>
        /// Each of these is copied from the resolved view model's own ViewModelId in the
        /// constructor. Tabs are looked up by id, not by instance.
        /// </summary>
        private int HomeViewModelId;

        /// <summary>
        /// Holds -1 until a switch records a previous tab. CloseTab falls back to Home whenever
        /// this id is not in ViewModelList.
        /// </summary>
        private int LastUsedViewModelId = -1;
        private int SettingsViewModelId;
        private int UpdateCredentialsViewModelId;
        /// <summary>
        /// Pre-incremented before each details tab is created, so the first gets 401 and the next
        /// 402. An id is used up even when Initialize then fails.
        /// </summary>
        private int detailsViewModelId = 400;

        public MainViewModel(

            ILogger<MainViewModel> logger,
            SQLiteDbContext dBContext,
            LicenseHelper license,
            UserSettingsHelper userSettings,
            IDialogFacade dialogFacade)
        {
            CurrentVersion = VersionUtils.GetCurrentVersionNumber();

            _log = logger;
            _db = dBContext;
            _license = license;
            _dialog = dialogFacade;

            _settings = userSettings;

            _log.LogDebug($"Starting {AppName} {CurrentVersion}");
            _log.LogDebug("Prepare to migrate DB...");
            _log.LogDebug($"DB connection string:{_db.Database.GetDbConnection().ConnectionString}");
            try
            {
                // Pending migrations must be applied before UserID or the license check touches
                // tables. A failure is logged and rethrown, so the view model is never
                // constructed.
                _db?.Database.Migrate();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "DB migration failed!");
                throw;
            }
            _log.LogDebug("Migrate DB done!");

            // Initialize ViewModelList
            ViewModelList = new ObservableCollection<ViewModelBaseWithId>();

            // Initialize view models

            var homeVM = App.ServiceProvider.GetRequiredService<HomeViewModel>();
            // Home and Settings join the list at startup. For UpdateCredentials only its id is
            // stored here, and the instance is added later on demand by HomeVM_OnNewTab.
            HomeViewModelId = homeVM.ViewModelId;
            homeVM.ProVersionOnly += OnProVersionOnly;
            homeVM.OnNewTab += HomeVM_OnNewTab;
            ViewModelList.Add(homeVM);

            var settingsVM = App.ServiceProvider.GetRequiredService<SettingsViewModel>();
            SettingsViewModelId = settingsVM.ViewModelId;
            ViewModelList.Add(settingsVM);
            settingsVM.OnRegisterNewLicense += SettingsVM_OnRegisterNewLicense;
            settingsVM.ProVersionOnly += OnProVersionOnly;

            var updateCredVM = App.ServiceProvider.GetRequiredService<UpdateCredentialsViewModel>();
            UpdateCredentialsViewModelId = updateCredVM.ViewModelId;

            // Set the default active view model
            ActiveVM = ViewModelList.FirstOrDefault(x => x.ViewModelId == HomeViewModelId);


            // When no license data exists, CheckLicense returns false and no update request is
            // sent at all.
            if (CheckLicense())
            {
                CheckForUpdates();
            }
        }

        [RelayCommand]
        private void GetTrialLicense()
        {
            try
            {
                string address = trialSignUpURL;
                // UseShellExecute lets the shell open the address with its default handler. A
                // failure is only logged.
                Process.Start(new ProcessStartInfo { FileName = address, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to open trial form.");
            }
        }

        /// <summary>
        /// Acts only when the requested id is the UpdateCredentials one; other ids are ignored. The
        /// Any check keeps a single tab for that id, and the view is told through OnNewTab only
        /// when the tab is newly added. Both cases then switch to it.
        /// </summary>
        private void HomeVM_OnNewTab(object sender, NewTabEventArgs e)
        {
            if (e.ViewModelId == UpdateCredentialsViewModelId)
            {
                // Get the existing instance
                var updateCredVM = App.ServiceProvider.GetRequiredService<UpdateCredentialsViewModel>();

                // Check if this instance is already in ViewModelList
                if (!ViewModelList.Any(vm => vm.ViewModelId == updateCredVM.ViewModelId))
                {
                    // Recorded before the tab is added so that closing it returns to the tab that
                    // was active.
                    LastUsedViewModelId = ActiveVM.ViewModelId;
                    ViewModelList.Add(updateCredVM); // Only one instance per ViewModelId
                    OnNewTab?.Invoke(this, e);
                }

                // Switch to the already existing instance
                SwitchActiveActionsAsync(updateCredVM.ViewModelId);
            }
        }        

        /// <summary>
        /// Runs as async void, so every exception is caught here and shown in a dialog instead of
        /// escaping. The short delay lets the loading indicator render first. Initialize is awaited
        /// before the view model joins the list, so a failed initialization adds no tab.
        /// </summary>
        public async void OpenTaskDetails(string taskPath, string computerName)
        {
            try
            {
                IsLoading = true;
                await Task.Delay(50);
                try
                {
                    detailsViewModelId++;
                    TaskDetailsViewModel taskDetailsVM = App.ServiceProvider.GetRequiredService<TaskDetailsViewModel>();
                    taskDetailsVM.ViewModelId = detailsViewModelId;                    
                    await taskDetailsVM.Initialize(taskPath, computerName);

                    LastUsedViewModelId = ActiveVM.ViewModelId;
                    ViewModelList.Add(taskDetailsVM);
                    // The returned menu text is not needed here. The call only raises OnNewTab so
                    // the view can create the tab button.
                    CreateNewTabButton(detailsViewModelId, "Task Details", ButtonTypes.GenerateReport);
                    SwitchActiveActionsAsync(detailsViewModelId);
                }
                finally
                {
                    IsLoading = false;
                }
                
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error opening task details for {TaskPath} on {ComputerName}", taskPath, computerName);
                _dialog.ShowError("Error", $"Could not open task details: {ex.Message}");
            }
        }

        /// <summary>
        /// Raises OnNewTab with a null sender and returns whatever a handler left in MenuText on
        /// the shared args object.
        /// </summary>
        private TextBlock CreateNewTabButton(int viewModelId, string tabName, ButtonTypes buttonType)
        {
            NewTabEventArgs args = new NewTabEventArgs()
            {
                ViewModelId = viewModelId, 
                TabName = tabName,
                ButtonType = buttonType                                
            };
            
            OnNewTab?.Invoke(null, args);
            
            return args.MenuText;
        }

        [RelayCommand]
        private void OpenHome()
        {
            // The switch is started but not awaited. The Home toggle button is checked directly on
            // the MainWindow resolved from the service provider.
            SwitchActiveActionsAsync(HomeViewModelId);
            MainWindow mainWindow = App.ServiceProvider.GetRequiredService<MainWindow>();

            if (mainWindow is not null)
            {
                if (mainWindow.HomeBtn != null)
                {
                    mainWindow.HomeBtn.IsChecked = true;
                }
            }
        }

        [RelayCommand]
        private void OpenSettings()
        {
            SwitchActiveActionsAsync(SettingsViewModelId);
        }

        /// <summary>
        /// When the id differs, IsLoading is set and the method yields for 50 ms so the indicator
        /// can show. Callers resume before the switch completes. The id is checked again after the
        /// await because ActiveVM may have changed meanwhile. An unknown id leaves ActiveVM
        /// unchanged, and IsLoading is cleared in every case. Example: active 1, switch to 2 gives
        /// LastUsedViewModelId 1 and ActiveVM 2.
        /// </summary>
        [RelayCommand]
        private async void SwitchActiveActionsAsync(int id)
        {
            if (ActiveVM.ViewModelId != id)
            {
                IsLoading = true;
                await Task.Delay(50);
            }

            try
            {
                if (ActiveVM.ViewModelId != id)
                {

                    var viewModel = ViewModelList.FirstOrDefault(x => x.ViewModelId == id);
                    if (viewModel is not null)
                    {
                        LastUsedViewModelId = ActiveVM.ViewModelId;
                        ActiveVM = viewModel;
                    }
                }
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private void CloseTab(int id)
        {
            // Captured up front because only closing the active tab needs a fallback tab.
            var isClosingActiveVM = ActiveVM.ViewModelId == id;

            // Remove the ViewModel from the ViewModelList
            var viewModelToClose = ViewModelList.FirstOrDefault(x => x.ViewModelId == id);
            ViewModelList.Remove(viewModelToClose);

            // Lets the view remove the tab button for this id.
            OnRemoveTab?.Invoke(null, new RemoveTabEventArgs { ActionViewModelId = id });

            if (isClosingActiveVM)
            {
                // Example: Home, then details 401, then 402, so LastUsed is 401. Closing 402
                // switches to 401 and records 402 as last used. Closing 401 then finds 402 gone
                // and falls back to Home, which also checks the Home button.
                var tabNumToActive = ViewModelList.Any(x => x.ViewModelId == LastUsedViewModelId) ? LastUsedViewModelId : HomeViewModelId;
                SwitchActiveActionsAsync(tabNumToActive);

                if (tabNumToActive == HomeViewModelId)
                {
                    CheckHomeButton();
                }

            }
        }

        private void CheckHomeButton()
        {
            MainWindow mainWindow = App.ServiceProvider.GetRequiredService<MainWindow>();
            if (mainWindow is not null)
            {
                if (mainWindow.HomeBtn != null)
                {
                    mainWindow.HomeBtn.IsChecked = true;
                }
            }
        }

        [RelayCommand]
        private void CloseUpdate()
        {
            UpdateAvailable = false;
        }

        [RelayCommand]
        private void InstallUpdate()
        {
            // Disabling install first stops a second download from starting while one is running.
            CanInstall = false;
            IsInstalling = true;

            var updateFileName = "ServiceCredentials_" + UpdateVersion + ".exe";
            var updateURL = new Uri("https://www.syverio.example/download/" + updateFileName);
            // The installer file name is built from UpdateVersion and saved in the user's temp
            // folder.
            var updatePath = Path.Combine(Path.GetTempPath(), updateFileName);

            WebClient client = new WebClient();
            client.DownloadProgressChanged += OnDownloadProgressChanged;
            client.DownloadFileCompleted += OnDownloadComplete;

            // The target path is also passed as user state, which is how OnDownloadComplete learns
            // which file to start.
            client.DownloadFileAsync(updateURL, updatePath, updatePath);
        }

        private void OnDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            // The client is unhooked and disposed here because InstallUpdate keeps no reference to
            // it.
            var client = (WebClient)sender;
            client.DownloadProgressChanged -= OnDownloadProgressChanged;
            client.DownloadFileCompleted -= OnDownloadComplete;
            client.Dispose();

            if (e.Error is not null || e.Cancelled)
            {
                // On an error or a cancel, the flags are restored so the user can try again from
                // the banner.
                _log.LogError(e.Error, "Update download failed (cancelled: {Cancelled})", e.Cancelled);
                IsInstalling = false;
                CanInstall = true;
                _dialog.ShowError(
                    "Update failed",
                    "The update could not be downloaded. Please download it manually from syverio.example.");
                return;
            }

            // Starts the downloaded installer with the "/S" argument, then shuts the application
            // down with exit code 1.
            var Info = new ProcessStartInfo((string)e.UserState, "/S");
            Info.CreateNoWindow = true;
            Process.Start(Info);

            System.Windows.Application.Current.Shutdown(1);
        }

        private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // The percentage runs from 0 to 100 and drives the install progress bar.
            Progress = e.ProgressPercentage;
        }

        private void CheckForUpdates()
        {
            if (_settings.AutoUpdateCheck)
            {
                // A background thread keeps the network request off the UI thread and does not
                // hold the process open at exit.
                Thread thr = new Thread(new ThreadStart(CheckForUpdatesStartup))
                {
                    IsBackground = true
                };
                thr.Start();
            }
        }

        private void CheckForUpdatesStartup()
        {
            // A null result means the request or parsing failed, and nothing is shown.
            var newVersion = GetVersionUpdates();
            if (newVersion is not null)
            {
                Thread.Sleep(3000);
                var NewVer = new Version(newVersion.Version);
                var CurVer = new Version(CurrentVersion);
                if (NewVer > CurVer)
                {
                    UpdateVersion = newVersion.Version;
                    // For example, a changelog of "Fix A" and "Fix B" becomes "- Fix A", a new
                    // line, then "- Fix B".
                    UpdateChangelog = "- " + string.Join(Environment.NewLine + "- ", newVersion.Changelog);
                    UpdateAvailable = true;
                }
                // Only non-empty fields from the server replace the banner texts, including any
                // Free-mode defaults that CheckLicense set earlier.
                if (newVersion.HaveSpecialDeal)
                {
                    if (!string.IsNullOrEmpty(newVersion.SpecialDealMessage))
                    {
                        SpecialDealMessage = newVersion.SpecialDealMessage;
                    }

                    if (!string.IsNullOrEmpty(newVersion.SpecialDealUrlText))
                    {
                        SpecialDealUrlText = newVersion.SpecialDealUrlText;
                    }

                    if (!string.IsNullOrEmpty(newVersion.SpecialDealURL))
                    {
                        SpecialDealURL = newVersion.SpecialDealURL;
                    }
                    SpecialDealVisibility = Visibility.Visible;
                }
            }
        }

        private NewVersionInfo GetVersionUpdates()
        {
            NewVersionInfo newVersion = null;
            try
            {
                // Sends the current version, the persisted user id and whether the mode is Pro.
                // Any exception is logged, and null is returned.
                string reqString = VersionUtils.SendRequest(CurrentVersion, UserID, currentLicenseMode == LicenseMode.Pro);
                newVersion = JsonSerializer.Deserialize<NewVersionInfo>(reqString);
            }
            catch(Exception ex)
            {
                _log.LogError(ex, "Check for updates failed!");
            }
            return newVersion;
        }

        [RelayCommand]
        private void RegisterNewLicense(object owner)
        {
            // The command parameter must be the owning Window. After a save the license is re-read
            // and the Pro-only prompt is closed.
            var res = _dialog.ShowRegisterLicenseDialog((Window)owner);
            if (res.DialogResult == DialogResult.Save)
            {
                CheckLicense();
                ProVersionOnly = false;
            }
        }

        private bool HaveLiceseKeys()
        {
            return !string.IsNullOrEmpty(LicenseKey);
        }

        [RelayCommand(CanExecute = nameof(HaveLiceseKeys))]
        private void RegisterLicense()
        {
            // On failure, the server message is appended after "Failed!". CheckLicense runs in
            // both cases so the UI shows the stored license state.
            var res = _license.RegisterLicense(LicenseKey);
            if (!res.Ok)
            {
                ExpiredMessage = "Failed!" + (!string.IsNullOrEmpty(res.Message) ? " " + res.Message : "");
            }
            CheckLicense();
        }

        [RelayCommand]
        private void RegisterFree()
        {
            var res = _license.RegisterFree();
            if (!res.Ok)
            {
                ExpiredMessage = "Failed!" + (!string.IsNullOrEmpty(res.Message) ? " " + res.Message : "");
            }
            CheckLicense();
        }

        /// <summary>
        /// The deal banner is collapsed first, so it reappears only for Free mode or when the
        /// server sends a deal. Without license data it returns false and leaves currentLicenseMode
        /// unchanged. Trial and Expired put the end date in the title. Expired also sets
        /// NoLicenseData and an expiry message, yet still returns true.
        /// </summary>
        private bool CheckLicense()
        {
            SpecialDealVisibility = Visibility.Collapsed;
            _log.LogDebug("CheckLicense");
            var licenseInfo = _license.GetLicenseInfo();
            if (!licenseInfo.HaveLicenseData)
            {
                NoLicenseData = true;
                return false;
            }

            currentLicenseMode = licenseInfo.Mode;

            _log.LogDebug("currentLicenseMode = " + currentLicenseMode.ToString());
            _log.LogDebug("License = " + licenseInfo.License);
            if (licenseInfo.Mode == LicenseMode.Trial || licenseInfo.Mode == LicenseMode.Expired)
            {
                AppTitle = $"{AppName} {licenseInfo.Mode} (Expires: {licenseInfo.LicenseEndDate.ToShortDateString()}) {CurrentVersion} by SyveRio.example";
                if (licenseInfo.Mode == LicenseMode.Expired)
                {
                    NoLicenseData = true;
                    ExpiredMessage = "Your current license has expired on " + licenseInfo.LicenseEndDate.ToShortDateString();
                }
                else
                {
                    NoLicenseData = false;
                }
            }
            else
            {
                // Free mode shows a banner that invites the user to request a trial key.
                if (currentLicenseMode == LicenseMode.Free)
                {
                    SpecialDealVisibility = Visibility.Visible;
                    SpecialDealMessage = "Try Pro features - ";
                    SpecialDealUrlText = "Request a Trial key";
                    SpecialDealURL = "https://syverio.example/trial.php?utm_source=ad_pr_app&utm_medium=banner_in_app&utm_campaign=banner_promo";
                }
                NoLicenseData = false;
                AppTitle = AppName + " " + licenseInfo.Mode + " " + CurrentVersion + " by SyveRio.example";
            }
            return true;
        }

        private void SettingsVM_OnRegisterNewLicense(object? sender, EventArgs e)
        {
            CheckLicense();
        }

        /// <summary>
        /// Handlers report back through the args' CanContinue. Pro and Trial always continue. Free,
        /// Expired and any other mode continue only when the caller merely asks whether this is the
        /// free version. Otherwise the caller is blocked and the Pro-only prompt is shown with its
        /// message.
        /// </summary>
        private void OnProVersionOnly(object? sender, ProOnlyEventArgs e)
        {
            ProVersionOnlyMessage = string.Empty;
            if (currentLicenseMode == LicenseMode.Pro || currentLicenseMode == LicenseMode.Trial)
            {
                _log.LogDebug("Is Pro/Trial");
                e.CanContinue = true;
                return;
            }
            _log.LogDebug("Is Free");
            if (e.CheckIsFreeVersion)
            {
                e.IsFreeVersion = true;
                e.CanContinue = true;
                return;
            }
            e.CanContinue = false;
            ProVersionOnlyMessage = e.ProOnlyMessage;
            ProVersionOnly = true;
        }

        /// <summary>
        /// Raised with this view model as sender when a child's request is forwarded, and with a
        /// null sender from CreateNewTabButton.
        /// </summary>
        public event EventHandler<NewTabEventArgs> OnNewTab;
        public event EventHandler<RemoveTabEventArgs> OnRemoveTab;
        
    }
}
