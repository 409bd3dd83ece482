/*
 * Backs a WPF settings screen that shows app version details, an auto-update toggle, debug logging
 * controls and a license support panel. The constructor fills observable properties from
 * UserSettingsHelper and version data. Changes to the auto-update flag and the debug folder are
 * written back to that helper. Debug logging is rebuilt as NLog file targets under DebugPath and
 * switched on or off through the global LogManager. License values are worked out afresh on each
 * read from LicenseHelper, so after a registration is saved the view model raises change
 * notifications for each of them by hand.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Targets;
using ServiceCredentials.Database;
using ServiceCredentials.Dialogs;
using ServiceCredentials.Models;
using ServiceCredentials.Utils;
using ServiceCredentials.ViewModel;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ServiceCredentials.ViewModel
{
    /// <summary>
    /// Plain property holder for an event payload, with no logic of its own; its flags are set and
    /// read by whoever raises and handles the event.
    /// </summary>
    public class ProOnlyEventArgs : EventArgs
    {
        public bool CanContinue { get; set; }
        public bool IsFreeVersion { get; set; }
        public string? ProOnlyMessage { get; set; }
        public bool ContainsProOnly { get; set; }
        public bool CheckIsFreeVersion { get; set; }
    }
    /// <summary>
    /// Payload pairing the id of a view model with a profile id, both plain integers with no checks
    /// here.
    /// </summary>
    public class RemoveTabEventArgs : EventArgs
    {
        public int ActionViewModelId { get; set; }
        public int NewProfileId { get; set; }
    }
    /// <summary>
    /// Payload describing a tab to open: the owning view model id, a caption, a button kind and an
    /// optional menu text block.
    /// </summary>
    public class NewTabEventArgs : EventArgs
    {
        public int ViewModelId { get; set; }
        public string? TabName { get; set; }
        public ButtonTypes ButtonType { get; set; }
        public TextBlock? MenuText { get; set; }
    }

    public partial class SettingsViewModel : ViewModelBaseWithId
    {
        // Logging declarations
        private readonly ILogger<SettingsViewModel> _log;
        // Database declarations
        private readonly SQLiteDbContext _db;
        // UserControl declarations
        private readonly IDialogFacade _dialog;
        // Helpers
        private readonly UserSettingsHelper _userSettings;
        private readonly LicenseHelper _license;

        /// <summary>
        /// Fixed id returned through the ViewModelId override from the base class; it is never
        /// changed in this class.
        /// </summary>
        private int _viewModelId = 4;
        public override int ViewModelId => _viewModelId;

        #region Renew / Register license section
        /// <summary>
        /// Raised with a null sender and empty args only after the register dialog returns Save.
        /// </summary>
        public event EventHandler<EventArgs>? OnRegisterNewLicense;

        /// <summary>
        /// Not cached: every getter below reads this, so each read asks LicenseHelper again and
        /// reflects the current stored license.
        /// </summary>
        public LicenseInfo LicenseInfo
        {
            get
            {
                // The designer gets a fixed sample license so bound controls render without a real
                // LicenseHelper result.
                if (isDesignMode)
                {
                    return new LicenseInfo
                    {
                        HaveLicenseData = true,
                        LicenseEndDate = DateTime.Now.AddDays(30),
                        OrderNumber = "123456789",
                        Company = "Example Vendor Ltd",
                        Email = "user@vendor.example",
                        License = "Single admin",
                        Mode = LicenseInfo.LicenseMode.Pro
                    };
                }

                return _license.GetLicenseInfo();
            }
        }

        private bool isDesignMode => DesignerProperties.GetIsInDesignMode(new DependencyObject());

        public bool EnableDebug
        {
            // Reports NLog's global enabled state rather than a stored flag, so suspending or
            // resuming logging elsewhere changes what this returns.
            get => LogManager.IsLoggingEnabled();
            set
            {
                if (value)
                {
                    // The configuration is rebuilt from the current DebugPath before resuming, so
                    // log files go to the folder chosen last.
                    SetupLogging();
                    LogManager.ResumeLogging();
                }
                else
                {
                    LogManager.SuspendLogging();
                }
            }
        }
        #endregion

        public SettingsViewModel(
            ILogger<SettingsViewModel> logger,
            SQLiteDbContext dBContext,
            IDialogFacade dialogFacade,
            UserSettingsHelper userSettings,
            LicenseHelper licenseHelper)
        {
            _log = logger;
            _db = dBContext;
            _dialog = dialogFacade;
            _userSettings = userSettings;
            _license = licenseHelper;


            // Assigning through the generated property fires OnAutoUpdateCheckChanged, but the
            // value already equals the stored setting, so nothing is written back.
            AutoUpdateCheck = _userSettings.AutoUpdateCheck;
            CurrentVersion = VersionUtils.GetCurrentVersionNumber();
            var versionInfo = VersionUtils.GetCurrentVersionInfo();
            // With no version info, AppName and AppCompany keep their default values.
            if (versionInfo != null)
            {
                AppName = versionInfo.ProductName!;
                // The year comes from the clock at construction time, not from the version info.
                AppCompany = $"Copyright {DateTime.Now.Year} {versionInfo.CompanyName}. All rights reserved.";
            }

            var debugPath = _userSettings.DebugPath;
            // With no saved folder, a "logs" folder under local app data is used; this default is
            // only shown and is not saved to settings.
            if (debugPath == null)
            {
                DebugPath = Path.Combine(VersionUtils.GetLocalAppDataFolder(), "logs");
            }
            else
            {
                DebugPath = debugPath;
            }
        }

        #region Application settings tab
        [ObservableProperty]
        private string currentVersion;

        [ObservableProperty]
        private string appName;

        [ObservableProperty]
        private string appCompany;

        [ObservableProperty]
        private int selectedTabIndex;

        #region Auto update settings
        // autoUpdateCheck backing
        [ObservableProperty]
        private bool autoUpdateCheck;

        /// <summary>
        /// Generated hook that runs after the property changes; the comparison skips rewriting the
        /// setting when it already holds the value.
        /// </summary>
        partial void OnAutoUpdateCheckChanged(bool value)
        {
            if (_userSettings.AutoUpdateCheck != value)
            {
                _userSettings.AutoUpdateCheck = value;
            }
        }
        #endregion

        #region Debug settings
        // debugPath backing
        [ObservableProperty]
        private string debugPath;

        [RelayCommand]
        void BrowseDebugPath()
        {
            var openFolderDialog = new OpenFolderDialog
            {
                Title = "Where to store log files",
                InitialDirectory = DebugPath
            };
            // ShowDialog returns a nullable bool, so only an explicit OK updates the path; Cancel
            // leaves path and logging as they were.
            if (openFolderDialog.ShowDialog() == true)
            {
                UpdateDebugPath(openFolderDialog.FolderName);
                // Rebuilt at once so new messages go to the new folder.
                SetupLogging();
            }
        }

        /// <summary>
        /// Saves the setting first, then updates the bound property so the UI shows the new folder.
        /// </summary>
        private void UpdateDebugPath(string newPath)
        {
            _userSettings.DebugPath = newPath;
            DebugPath = newPath;
        }

        /// <summary>
        /// Replaces the whole global NLog configuration. Each file name includes the short date and
        /// the level, giving one file per day per level.
        /// </summary>
        private void SetupLogging()
        {
            var config = new LoggingConfiguration();
            var logfile = new FileTarget("logfile")
            {
                FileName = Path.Combine(DebugPath, "${shortdate}_${level}.txt"),
                Layout = "${date}|${level:uppercase=true}|${message} ${exception:format=@}|${logger}|${all-event-properties}"
            };
            var msLogfile = new FileTarget("msLogfile")
            {
                FileName = Path.Combine(DebugPath, "${shortdate}_MS_${level}.txt"),
                Layout = "${date}|${level:uppercase=true}|${message} ${exception:format=@}|${logger}|${all-event-properties}"
            };
            // Minimum level Debug for Microsoft namespace log file
            config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, msLogfile, "Microsoft.*", true);
            // Rest of logfiles with minimum Debug level
            config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, logfile);

            LogManager.Configuration = config;
        }
        #endregion
        #endregion

        #region Renew / Register license section
        /// <summary>
        /// Days left, as a fraction, are banded by thresholds: 60 gives ACTIVE, 10 gives EXPIRING
        /// SOON, -3 gives RECENTLY EXPIRED and -45 or less gives EXPIRED.
        /// </summary>
        public string SupportStatusText
        {
            get
            {
                var info = LicenseInfo;
                if (!info.HaveLicenseEndData)
                    return "N/A";

                double days = (info.LicenseEndDate - DateTime.Now).TotalDays;

                if (days <= -45)
                    return "EXPIRED";
                if (days <= 0)
                    return "RECENTLY EXPIRED";
                if (days <= 45)
                    return "EXPIRING SOON";

                return "ACTIVE";
            }
        }

        /// <summary>
        /// Uses the same bands as SupportStatusText so the color matches the text: green, orange,
        /// orange-red, then red.
        /// </summary>
        public Brush SupportStatusBrush
        {
            get
            {
                var info = LicenseInfo;
                if (!info.HaveLicenseEndData)
                    return Brushes.Gray;

                double days = (info.LicenseEndDate - DateTime.Now).TotalDays;

                if (days <= -45)
                    return Brushes.Red;
                if (days <= 0)
                    return Brushes.OrangeRed;
                if (days <= 45)
                    return Brushes.Orange;

                return Brushes.Green;
            }
        }

        public string DaysToExpiration
        {
            get
            {
                var info = LicenseInfo;
                if (!info.HaveLicenseEndData)
                    return "0";

                // Rounded up, so 2.3 days left shows "3". Expired by 2.3 days, -2.3 rounds up to
                // -2 and shows "2", with ExpirationStatus giving "ago".
                var days = Math.Ceiling((info.LicenseEndDate - DateTime.Now).TotalDays);

                if (days < 0)
                    return Math.Abs(days).ToString(); // show as positive number for "ago"

                return days.ToString();
            }
        }

        public string ExpirationStatus
        {
            get
            {
                var info = LicenseInfo;
                if (!info.HaveLicenseEndData)
                    return "";

                var days = (info.LicenseEndDate - DateTime.Now).TotalDays;

                // Exactly zero days counts as "remaining".
                if (days < 0)
                    return "ago";

                return "remaining";
            }
        }

        #region Renewal helpers
        /// <summary>
        /// True only for a Pro license that has end date data, whatever its expiry state.
        /// </summary>
        public bool ShowRenewalOptions
        {
            get
            {
                var info = LicenseInfo;
                if (!info.HaveLicenseEndData)
                    return false;

                if (info.Mode != LicenseInfo.LicenseMode.Pro)
                    return false;

                return true;
            }
        }

        public bool IsBeforeExpiration
        {
            get
            {
                var info = LicenseInfo;
                if (!info.HaveLicenseEndData)
                    return false;

                var days = (info.LicenseEndDate - DateTime.Now).TotalDays;
                // True when more than 0 and less than 46 days remain, for example 30 days.
                return days > 0 && days < 46;
            }
        }

        public bool IsWithin45DaysAfterExpiration
        {
            get
            {
                var info = LicenseInfo;
                if (!info.HaveLicenseEndData)
                    return false;

                var days = (info.LicenseEndDate - DateTime.Now).TotalDays;
                // Covers the same band as RECENTLY EXPIRED: ended less than 45 days ago, including
                // exactly now.
                return days <= 0 && days > -45;
            }
        }

        public bool IsAfter45DaysExpiration
        {
            get
            {
                var info = LicenseInfo;
                if (!info.HaveLicenseEndData)
                    return false;

                var days = (info.LicenseEndDate - DateTime.Now).TotalDays;
                // Same band as EXPIRED: the end date is 45 or more days in the past.
                return days <= -45;
            }
        }

        [RelayCommand]
        private void RenewWithDiscount(string discountPercent)
        {
            // Each license field is URL-escaped and the end date is sent as yyyy-MM-dd. The
            // discount is added as the command parameter string exactly as passed in.
            string url =
                $"https://vendor.example/renew.php?" +
                $"license={Uri.EscapeDataString(LicenseInfo.License)}" +
                $"&email={Uri.EscapeDataString(LicenseInfo.Email)}" +
                $"&product=Service%20Credentials" +
                $"&order={Uri.EscapeDataString(LicenseInfo.OrderNumber)}" +
                $"&company={Uri.EscapeDataString(LicenseInfo.Company)}" +
                $"&enddate={Uri.EscapeDataString(LicenseInfo.LicenseEndDate.ToString("yyyy-MM-dd"))}" +
                $"&discount={discountPercent}";

            // UseShellExecute lets the shell open the URL in the default browser instead of
            // treating it as an executable path.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        [RelayCommand]
        private void RenewLicense()
        {
            // Builds the same query as RenewWithDiscount but without a discount parameter.
            string url =
               $"https://vendor.example/renew.php?" +
               $"license={Uri.EscapeDataString(LicenseInfo.License)}" +
               $"&email={Uri.EscapeDataString(LicenseInfo.Email)}" +
               $"&product=Service%20Credentials" +
               $"&order={Uri.EscapeDataString(LicenseInfo.OrderNumber)}" +
               $"&company={Uri.EscapeDataString(LicenseInfo.Company)}" +
               $"&enddate={Uri.EscapeDataString(LicenseInfo.LicenseEndDate.ToString("yyyy-MM-dd"))}";

            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        [RelayCommand]
        private void RegisterLicense(object owner)
        {
            // The command parameter must be a Window; any other object makes this cast throw.
            var result = _dialog.ShowRegisterLicenseDialog((Window)owner);
            if (result.DialogResult == Dialogs.DialogResult.Save)
            {
                // The computed license properties have no backing fields, so nothing raises their
                // change events on its own. Each is named here so bindings re-read the newly
                // registered license.
                OnRegisterNewLicense?.Invoke(null, new EventArgs());
                OnPropertyChanged(nameof(LicenseInfo));
                OnPropertyChanged(nameof(IsAfter45DaysExpiration));
                OnPropertyChanged(nameof(IsBeforeExpiration));
                OnPropertyChanged(nameof(IsWithin45DaysAfterExpiration));
                OnPropertyChanged(nameof(ShowRenewalOptions));
                OnPropertyChanged(nameof(ExpirationStatus));
                OnPropertyChanged(nameof(DaysToExpiration));
                OnPropertyChanged(nameof(SupportStatusText));
                OnPropertyChanged(nameof(SupportStatusBrush));
            }
        }
        #endregion
        #endregion
    }
}
