/*
 * Backs a dialog for editing the login used to reach one target computer. SetComputer must run
 * first: it copies the computer's name and stored login into bindable properties and picks either
 * current or custom credentials. SaveData then writes the edited values back onto that same
 * computer object and stores the database-storage choice in user settings.
 */
using ServiceCredentials.Models;
using ServiceCredentials.Utils;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Logging;

namespace ServiceCredentials.Dialogs
{
    public partial class EditCredentialsDialogViewModel : DialogViewModelBase
    {
        [ObservableProperty]
        private string username = string.Empty;

        [ObservableProperty]
        private string password = string.Empty;

        [ObservableProperty]
        private string domain = string.Empty;

        [ObservableProperty]
        private string computerName = string.Empty;

        [ObservableProperty]
        private bool useCurrentCredentials = true;

        [ObservableProperty]
        private bool useCustomCredentials;

        [ObservableProperty]
        private bool storeCredentialsInDatabase = true;

        private TargetComputer _computer;
        private readonly UserSettingsHelper _settingsHelper;

        public EditCredentialsDialogViewModel(ILogger<DialogViewModelBase> logger, UserSettingsHelper settingsHelper) : base(logger)
        {
            DialogTitle = "Edit Credentials";
            _settingsHelper = settingsHelper;
            // Starts from the saved user setting, so the checkbox shows the last saved choice.
            storeCredentialsInDatabase = _settingsHelper.StoreCredentialsInDatabase;
        }

        public void SetComputer(TargetComputer computer)
        {
            _computer = computer;
            ComputerName = computer.Name;
            
            // A non-empty stored username means custom credentials. For example, a computer whose
            // username is admin opens with custom selected and its password and domain filled in.
            if (!string.IsNullOrEmpty(computer.Username))
            {
                Username = computer.Username;
                Password = computer.Password;
                Domain = computer.Domain;
                UseCurrentCredentials = false;
                UseCustomCredentials = true;
            }
            else
            {
                UseCurrentCredentials = true;
                UseCustomCredentials = false;
                Username = string.Empty;
                Password = string.Empty;
                Domain = string.Empty;
            }
        }

        /// <summary>
        /// Returns false without changing anything when SetComputer was never called.
        /// </summary>
        public override bool SaveData(object window)
        {
            if (_computer != null)
            {
                if (UseCustomCredentials)
                {
                    _computer.Username = Username;
                    _computer.Password = Password;
                    _computer.Domain = Domain;
                }
                else
                {
                    // Blank values here are what make the next SetComputer call pick current
                    // credentials.
                    _computer.Username = string.Empty;
                    _computer.Password = string.Empty;
                    _computer.Domain = string.Empty;
                }

                // The storage choice is written only on this successful path.
                _settingsHelper.StoreCredentialsInDatabase = StoreCredentialsInDatabase;
                return true;
            }
            return false;
        }
    }
}
