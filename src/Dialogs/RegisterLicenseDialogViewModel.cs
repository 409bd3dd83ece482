using CommunityToolkit.Mvvm.ComponentModel;
using ServiceCredentials.Utils;

namespace ServiceCredentials.Dialogs;

/// <summary>
/// The ViewModel for registering a license key
/// </summary>
public partial class RegisterLicenseDialogViewModel : DialogViewModelBase
{
    #region Properties and Fields
    [ObservableProperty]
    private string licenseKey;

    private string _failedMessage;
    public string FailedMessage {
        get { return _failedMessage; }
        set { SetProperty(ref _failedMessage, value); }
    }

    private readonly LicenseHelper _license;
    #endregion

    #region Constructor
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="logger">The ILogger instance</param>
    /// <param name="licenseHelper">The LicenseHelper instance</param>
    public RegisterLicenseDialogViewModel(ILogger<DialogViewModelBase> logger, LicenseHelper licenseHelper)
        : base(logger)
    {
        _license = licenseHelper;
    }
    #endregion

    #region Methods
    /// <summary>
    /// When overloading data processing
    /// </summary>
    public override bool SaveData(object owner)
    {
        // Process the license
        if (!string.IsNullOrEmpty(LicenseKey))
        {
            // Ok from the helper closes the dialog as successful; any other result keeps it open
            // with a message.
            var result = _license.RegisterLicense(LicenseKey);
            if (result.Ok) return true; // Erfolgreich validiert

            // Example: a result message "X" gives "Failed! X"; an empty or null message gives just
            // "Failed!".
            FailedMessage = "Failed!" + (!string.IsNullOrEmpty(result.Message) ? " " + result.Message : "");
            return false;
        }
        // A null or empty key is never sent to the helper, and FailedMessage keeps its previous
        // text.
        return false;
    }
    #endregion
}
