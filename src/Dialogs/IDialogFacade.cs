/*
 * Declares the dialog service the view models call for messages, yes/no prompts and errors, and
 * for the modal license, credentials, user browser and container dialogs. Also declares the
 * outcome values those dialogs can report.
 */
using System.Windows;
using ServiceCredentials.Models;

namespace ServiceCredentials.Dialogs
{
    public enum DialogResult
    {
        Undefined,
        Save,
        Cancel,
        Yes,
        No,
        Error
    }

    public interface IDialogFacade
    {
        void ShowMessage(string title, string message);
        bool ShowYesNoDialog(string title, string message);
        void ShowError(string title, string message);
        DialogResultBase ShowRegisterLicenseDialog(Window owner);
        DialogResultBase ShowEditCredentialsDialog(Window owner, TargetComputer computer);
        DialogResultBase ShowUserBrowserDialog(Window owner);
        DialogResultBase ShowSelectContainerDialog(Window owner);
    }
}
