namespace ServiceCredentials.Dialogs;

/// <summary>
/// Register your license in this dialog window
/// </summary>
public partial class RegisterLicenseDialogWindow : Window
{
    #region Constructor
    /// <summary>
    /// Constructor
    /// </summary>
    public RegisterLicenseDialogWindow()
    {
        // No DataContext is assigned here, so bindings stay empty until one is set.
        InitializeComponent();
    }
    #endregion
}
