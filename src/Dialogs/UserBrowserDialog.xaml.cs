namespace ServiceCredentials.Dialogs;

/// <summary>
/// The UserBrowserDialog class
/// </summary>
public partial class UserBrowserDialog : Window
{
    /// <summary>
    /// Initializes a new instance of the <see cref="UserBrowserDialog"/> class.
    /// </summary>
    public UserBrowserDialog(UserBrowserViewModel viewModel)
    {
        InitializeComponent();
        // The given view model becomes DataContext as is; no setup is called here.
        this.DataContext = viewModel;
    }
}
