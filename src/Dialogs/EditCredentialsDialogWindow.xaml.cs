using ServiceCredentials.Models;

namespace ServiceCredentials.Dialogs;

/// <summary>
/// Ein Dialog, in welchem ein Computer aus der SQLite-Datenbank bearbeitet werden
/// kann
/// </summary>
public partial class EditCredentialsDialogWindow : Window
{
    #region Felder
    private readonly EditCredentialsDialogViewModel _viewModel;
    #endregion

    #region Konstruktor
    /// <summary>
    /// Konstruktor
    /// </summary>
    /// <param name="viewModel">Das ViewModel für den Dialog</param>
    /// <param name="computer">Der zu bearbeitende Computer</param>
    public EditCredentialsDialogWindow(EditCredentialsDialogViewModel viewModel, TargetComputer computer)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;

        // Set the computer in the ViewModel
        _viewModel.SetComputer(computer);

        // The initial password is pushed into the box only once the window has loaded. The
        // PropertyChanged subscription is made there too and removed in OnClosed, so the view
        // model does not keep holding this window.
        this.Loaded += (s, e) => {
            // Initialize password box
            PasswordBox.Password = _viewModel.Password;
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        };

        // Handle password changed
        PasswordBox.PasswordChanged += (s, e) => {
            // PasswordBox.Password cannot be data-bound in WPF, so every change is copied into the
            // view model by hand.
            _viewModel.Password = PasswordBox.Password;
        };
    }
    #endregion

    #region Helfer
    /// <summary>
    /// Handle ViewModel property changes
    /// </summary>
    private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EditCredentialsDialogViewModel.UseCustomCredentials))
        {
            if (!_viewModel.UseCustomCredentials)
            {
                // Clearing the box raises PasswordChanged, which also sets the view model password
                // to empty.
                PasswordBox.Password = string.Empty;
            }
        }
    }

    /// <summary>
    /// When handling closed event
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
    }
    #endregion
}
