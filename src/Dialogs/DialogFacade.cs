/*
 * Opens message boxes and the modal dialog windows, resolving each dialog's view model from
 * App.ServiceProvider and handing back a DialogResultBase. Every dialog method builds its window
 * and then goes through Show. Show sets the owner, blocks until the window closes and maps the
 * window's bool? outcome to Save or Cancel. The outcome itself comes from the view model's Save
 * and Cancel commands, which set the window's DialogResult.
 */
using Microsoft.Extensions.DependencyInjection;
using ServiceCredentials.Models;

namespace ServiceCredentials.Dialogs;

/// <summary>
/// Shows message boxes and the dialog windows, each modal over its owner with its view model
/// from App.ServiceProvider.
/// </summary>
public class DialogFacade : IDialogFacade
{
    public void ShowMessage(string title, string message)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public bool ShowYesNoDialog(string title, string message)
    {
        return MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    public void ShowError(string title, string message)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public DialogResultBase ShowRegisterLicenseDialog(Window owner)
    {
        var window = new RegisterLicenseDialogWindow { DataContext = App.ServiceProvider.GetRequiredService<RegisterLicenseDialogViewModel>() };
        return Show(window, owner, new DialogResultBase());
    }

    public DialogResultBase ShowEditCredentialsDialog(Window owner, TargetComputer computer)
    {
        var window = new EditCredentialsDialogWindow(App.ServiceProvider.GetRequiredService<EditCredentialsDialogViewModel>(), computer);
        return Show(window, owner, new DialogResultBase());
    }

    public DialogResultBase ShowUserBrowserDialog(Window owner)
    {
        var window = new UserBrowserDialog(App.ServiceProvider.GetRequiredService<UserBrowserViewModel>());
        return Show(window, owner, new DialogResultBase());
    }

    public DialogResultBase ShowSelectContainerDialog(Window owner)
    {
        var viewModel = App.ServiceProvider.GetRequiredService<SelectContainerDialogViewModel>();
        // Setup runs before the window is created, so the view model is prepared by the time the
        // window binds to it.
        viewModel.Setup();
        // The cast holds because Show returns the same SelectContainerDialogResult object that is
        // passed in.
        var result = (SelectContainerDialogResult)Show(new SelectContainerDialogWindow { DataContext = viewModel }, owner, new SelectContainerDialogResult());
        // SelectedPath is read after the window has closed, whether the dialog ended as Save or
        // Cancel.
        result.ContainerPath = viewModel.SelectedPath;
        return result;
    }

    private static DialogResultBase Show(Window window, Window owner, DialogResultBase result)
    {
        window.Owner = owner;
        // ShowDialog returns true only when the window's DialogResult was set to true; false and
        // null both become Cancel.
        result.DialogResult = window.ShowDialog() == true ? DialogResult.Save : DialogResult.Cancel;
        return result;
    }
}
