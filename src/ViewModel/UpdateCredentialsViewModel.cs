/*
 * Runs the tab that applies one username and password to a chosen set of services and tasks.
 * Initialize loads the selection and resets every counter. UpdateCredentials checks the input,
 * asks for confirmation, marks each row Pending and hands the work to
 * CredentialManager.StartCredentialUpdate. Progress and completion events from the manager are
 * moved onto the UI dispatcher, where they advance ProgressValue and record the final counts. The
 * Cancel command has three jobs depending on state: abort a running update, reset a finished form,
 * or close the tab. IsNotActiveOperation and CanUpdate are computed properties, so each place that
 * changes IsUpdating, IsComplete or the selection raises their change notifications by hand.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ServiceCredentials.Dialogs;
using ServiceCredentials.Models;
using ServiceCredentials.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using CommunityToolkit.Mvvm.Input;

namespace ServiceCredentials.ViewModel
{
    /// <summary>
    /// ViewModel for the credentials update dialog
    /// </summary>
    public partial class UpdateCredentialsViewModel : ViewModelBaseWithId
    {
        /// <summary>
        /// Every instance reports the same ID, and Cancel passes it to the main view model's
        /// close-tab command, so the tab closed is the one registered under this value.
        /// </summary>
        private int _viewModelId = 10; // Using 10 as a fixed ID for this ViewModel

        /// <summary>
        /// Gets the unique ID for this ViewModel
        /// </summary>
        public override int ViewModelId => _viewModelId;

        private readonly ILogger<UpdateCredentialsViewModel> _logger;
        private readonly CredentialManager _credentialManager;
        private readonly IDialogFacade _dialogService;

        /// <summary>
        /// Each [ObservableProperty] field gets a generated public property that raises
        /// PropertyChanged. For this field the generator also calls the partial OnUsernameChanged
        /// hook.
        /// </summary>
        [ObservableProperty]
        private string username;

        [ObservableProperty]
        private string password;

        /// <summary>
        /// This value is passed to the manager as the managed-account flag and also skips the
        /// blank-password prompt. Username detection only ever sets it to true; the non-gMSA branch
        /// leaves it unchanged.
        /// </summary>
        [ObservableProperty]
        private bool managedServiceAccount;

        [ObservableProperty]
        private string gmsaDetectedMessage = string.Empty;

        [ObservableProperty]
        private bool isGmsaDetected;

        [ObservableProperty]
        private bool restartRunningServices;

        [ObservableProperty]
        private bool tasksRunOnlyIfLoggedOn;

        /// <summary>
        /// Set once in Initialize and used in the confirmation and completion texts. The running
        /// count excludes tasks.
        /// </summary>
        [ObservableProperty]
        private int serviceCount;

        [ObservableProperty]
        private int runningServiceCount;

        [ObservableProperty]
        private ObservableCollection<TargetService> selectedServices = new ObservableCollection<TargetService>();

        [ObservableProperty]
        private bool isUpdating;

        [ObservableProperty]
        private string statusMessage = "Ready to update credentials";

        /// <summary>
        /// The progress handler adds one for each event, and MaxProgressValue is the number of
        /// selected entries. Together they drive the progress bar and the "n of m" text.
        /// </summary>
        [ObservableProperty]
        private int progressValue;

        [ObservableProperty]
        private int maxProgressValue;

        [ObservableProperty]
        private bool isComplete;

        [ObservableProperty]
        private bool canCancel = true;

        /// <summary>
        /// These three counts are copied from the manager's completion event and choose the success
        /// or warning wording.
        /// </summary>
        [ObservableProperty]
        private int successCount;

        [ObservableProperty]
        private int failureCount;

        [ObservableProperty]
        private int restartErrorCount;

        /// <summary>
        /// Shows "Done" after completion so the same button reads as exit, and goes back to
        /// "Cancel" on reset or a new run.
        /// </summary>
        [ObservableProperty]
        private string cancelButtonText = "Cancel";

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateCredentialsViewModel"/> class.
        /// </summary>
        /// <param name="logger">Logger instance</param>
        /// <param name="credentialManager">Service credential manager</param>
        /// <param name="dialogService">Service for showing dialogs</param>
        public UpdateCredentialsViewModel(ILogger<UpdateCredentialsViewModel> logger, CredentialManager credentialManager, IDialogFacade dialogService)
        {
            _logger = logger;
            _credentialManager = credentialManager;
            _dialogService = dialogService;

            // Subscribe to credential manager events
            _credentialManager.OnUpdateProgress += CredentialManager_OnUpdateProgress;
            // Both handlers are attached once, here, so one manager instance feeds this view model
            // across repeated runs.
            _credentialManager.OnUpdateComplete += CredentialManager_OnUpdateComplete;
        }

        /// <summary>
        /// Initializes the ViewModel with the selected services
        /// </summary>
        /// <param name="services">List of selected services</param>
        public void Initialize(List<TargetService> services)
        {
            // The existing collection is cleared and refilled rather than replaced, so bindings
            // held on this instance keep working.
            SelectedServices.Clear();

            foreach (var service in services)
            {
                SelectedServices.Add(service);
            }

            ServiceCount = services.Count;
            // Only entries of Service type in the Running state count. For example, 3 running
            // services, 1 stopped service and 2 tasks give ServiceCount 6 and RunningServiceCount
            // 3.
            RunningServiceCount = services.Count(s => s.Type == TargetService.ServiceType.Service && s.ServiceState == ServiceControllerStatus.Running);

            StatusMessage = "Ready to update credentials";
            // The password is cleared on every load while the username is kept, so a new selection
            // never reuses an old password silently.
            Password = string.Empty;
            IsUpdating = false;
            IsComplete = false;
            ProgressValue = 0;
            MaxProgressValue = services.Count;
            CanCancel = true;
            SuccessCount = 0;
            FailureCount = 0;
            RestartErrorCount = 0;
            CancelButtonText = "Cancel";

            // The generated setters do not notify these computed properties, so the view would
            // keep stale enablement without these calls.
            OnPropertyChanged(nameof(IsNotActiveOperation));
            OnPropertyChanged(nameof(CanUpdate));
        }

        /// <summary>
        /// Indicates whether the form is not in an active operation state
        /// </summary>
        public bool IsNotActiveOperation => !IsUpdating && !IsComplete;

        /// <summary>
        /// Indicates whether the update button should be enabled
        /// </summary>
        public bool CanUpdate => !IsUpdating && SelectedServices.Count > 0;

        /// <summary>
        /// Detects Group Managed Service Accounts and virtual service accounts,
        /// auto-enabling Managed Service Account mode and showing guidance.
        /// </summary>
        partial void OnUsernameChanged(string value)
        {
            // A null value becomes empty and surrounding spaces are dropped before matching.
            var normalized = (value ?? string.Empty).Trim();

            // These are substring tests, not exact names. "NT AUTHORITY\SYSTEM" matches, and so
            // does any name containing "system", for example "DOMAIN\SystemSvc$".
            var isVirtualAccount =
                normalized.Contains("LocalSystem", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("SYSTEM", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("LocalService", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("NetworkService", StringComparison.OrdinalIgnoreCase);

            // A trailing "$" marks a group managed account unless a built-in name matched.
            // "DOMAIN\svcweb$" is detected and turns on managed mode, while "NT AUTHORITY\SYSTEM$"
            // is not.
            if (normalized.EndsWith("$") && !isVirtualAccount)
            {
                ManagedServiceAccount = true;
                IsGmsaDetected = true;
                GmsaDetectedMessage = "Group Managed Service Account detected — no password required. Password is managed by Active Directory.";
            }
            else
            {
                IsGmsaDetected = false;
                GmsaDetectedMessage = string.Empty;
            }
        }

        /// <summary>
        /// Updates the credentials for the selected services
        /// </summary>
        [RelayCommand]
        private void UpdateCredentials()
        {
            // An empty or whitespace username stops here before any confirmation or state change.
            if (string.IsNullOrWhiteSpace(Username))
            {
                MessageBox.Show("Please enter a username.", "No Username", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Check if password is blank and managed service account is not checked
            if (string.IsNullOrWhiteSpace(Password) && !ManagedServiceAccount)
            {
                // Allow blank passwords for local system accounts
                var isVirtualAccount = Username.Contains("LocalSystem", StringComparison.OrdinalIgnoreCase) ||
                                     Username.Contains("SYSTEM", StringComparison.OrdinalIgnoreCase);

                // This exemption covers only names containing LocalSystem or SYSTEM, which is
                // narrower than the detection above. LocalService and NetworkService still get the
                // prompt, and choosing Yes continues with a blank password.
                if (!isVirtualAccount)
                {
                    var result = MessageBox.Show(
                        "You have not entered a password. If the account specified is a managed/virtual service account click Yes. Otherwise, click No to enter a password.",
                        "No Password",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result == MessageBoxResult.No)
                    {
                        return;
                    }
                }
            }

            string message;
            // Three wordings are possible. With 4 entries, 2 running and restart ticked, the text
            // warns that 2 services will be stopped and restarted. Without restart it says running
            // services need a restart. With none running it only asks for confirmation.
            if (RunningServiceCount > 0 && RestartRunningServices)
            {
                message = $"Are you sure you want to change the credentials for {ServiceCount} services/tasks? \n" +
                         $"{RunningServiceCount} services are currently running and will be stopped and restarted as " +
                         "soon as the credential change is complete.";
            }
            else if (RunningServiceCount > 0)
            {
                message = $"Are you sure you want to change the credentials for {ServiceCount} services/tasks?\n" +
                         "The credential change will not take effect on running services until they are restarted.";
            }
            else
            {
                message = $"Are you sure you want to change the credentials for {ServiceCount} services/tasks?";
            }

            var messageBoxResult = MessageBox.Show(message, "Confirm Credential Change",
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            // Any answer other than Yes leaves the form untouched.
            if (messageBoxResult != MessageBoxResult.Yes)
                return;

            // Start the update process
            IsUpdating = true;
            CanCancel = true; // Enable cancel while updating
            IsComplete = false;
            StatusMessage = "Updating credentials...";
            ProgressValue = 0;
            CancelButtonText = "Cancel"; // Reset button text to Cancel

            // The busy state is announced before work starts, so the Update button disables and
            // the inputs lock.
            OnPropertyChanged(nameof(IsNotActiveOperation));
            OnPropertyChanged(nameof(CanUpdate));

            // Reset statuses for all services
            foreach (var service in SelectedServices)
            {
                // Rows left over from an earlier run are set back to Pending. After this, a ToList
                // copy of the selection is handed to the manager with a concurrency limit of 5.
                // Progress then arrives through the subscribed events.
                service.StatusDisplayText = "Pending";
                service.CurrentStatus = TargetService.ProcessingStatus.Pending;
            }

            // Start the update
            _credentialManager.StartCredentialUpdate(
                SelectedServices.ToList(),
                Username,
                Password,
                RestartRunningServices,
                ManagedServiceAccount,
                TasksRunOnlyIfLoggedOn,
                5); // MaxConcurrency
        }

        /// <summary>
        /// Cancels the update operation
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            // While an update runs, confirmed cancellation asks the manager to stop. After
            // completion, the button resets the form. When idle, it closes the tab.
            if (IsUpdating && !IsComplete)
            {
                if (MessageBox.Show("Are you sure you want to cancel the current operation?",
                    "Cancel Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // IsUpdating stays true here; only the completion handler clears it. CanCancel
                    // goes false so the request cannot be sent twice.
                    _credentialManager.Cancel();
                    CanCancel = false;
                    StatusMessage = "Cancelling operation...";
                }
            }
            else if (IsComplete)
            {
                // Just reset the form without switching tabs yet
                IsComplete = false;
                // The form returns to the ready state, but the per-row statuses and counts from
                // the finished run stay in place.
                IsUpdating = false;
                StatusMessage = "Ready to update credentials";
                CancelButtonText = "Cancel"; // Reset button text for next time
                OnPropertyChanged(nameof(IsNotActiveOperation));
                OnPropertyChanged(nameof(CanUpdate));
            }
            else
            {
                // Get main view model to close only this tab
                var mainViewModel = App.ServiceProvider.GetRequiredService<MainViewModel>();
                // The main view model is resolved from the container, and this tab's ID tells it
                // which tab to close.
                mainViewModel.CloseTabCommand.Execute(ViewModelId);
            }
        }

        /// <summary>
        /// Opens the user browser to select a username
        /// </summary>
        [RelayCommand]
        private void BrowseUser()
        {
            // Failures in resolving the browser view model or showing the dialog are logged and
            // reported through the dialog service instead of propagating.
            try
            {
                // Get the ViewModel from DI container
                var viewModel = App.ServiceProvider.GetRequiredService<UserBrowserViewModel>();

                // Pre-populate common properties 
                viewModel.IsDomainMode = true;
                // The browser opens in domain mode, with this machine's name as the computer.
                viewModel.IsLocalMode = false;
                viewModel.ComputerName = Environment.MachineName;

                // Create dialog with the ViewModel already injected
                var dialog = new UserBrowserDialog(viewModel)
                {
                    Owner = Application.Current.MainWindow
                };

                // ShowDialog returns a nullable bool, so comparing with true treats both null and
                // false as cancelled.
                if (dialog.ShowDialog() == true && viewModel.SelectedUser != null)
                {
                    // Assigning the property runs OnUsernameChanged, so picking an account that
                    // ends in "$" switches on managed mode.
                    Username = viewModel.SelectedUser.DomainAccount;
                    _logger.LogInformation("User selected: {Username}", Username);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error browsing for users");
                _dialogService.ShowError("Error", $"Failed to open user browser: {ex.Message}");
            }
        }

        /// <summary>
        /// Closes the dialog
        /// </summary>
        [RelayCommand]
        private void Close()
        {
        }

        /// <summary>
        /// The manager runs updates with a concurrency argument, so these events may arrive off the
        /// UI thread. Invoke runs the body on the UI thread, one call at a time, so the increments
        /// are not lost. The service, status and success arguments are ignored, and every event
        /// counts as one step.
        /// </summary>
        private void CredentialManager_OnUpdateProgress(TargetService service, string status, bool success)
        {
            // Use the Application.Current.Dispatcher directly
            Application.Current.Dispatcher.Invoke(() =>
            {
                ProgressValue++;
                UpdateStatusMessage();
            });
        }

        /// <summary>
        /// This marshals to the UI thread, ends the busy state, stores the counts and then shows a
        /// modal summary. The dispatcher call does not return until the user closes the message
        /// box.
        /// </summary>
        private void CredentialManager_OnUpdateComplete(int successCount, int failureCount, int restartErrorCount)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsUpdating = false;
                IsComplete = true;
                CanCancel = true; // Can always exit after completion
                SuccessCount = successCount;
                FailureCount = failureCount;
                RestartErrorCount = restartErrorCount;
                CancelButtonText = "Done"; // Change button text to "Done" when operation is complete

                OnPropertyChanged(nameof(IsNotActiveOperation));
                OnPropertyChanged(nameof(CanUpdate));

                // For example, 10 entries with 8 successes, 2 failures and 0 restart errors give
                // "8 of 10 services/tasks were updated successfully. 2 failures. 0 restart
                // errors."
                if (FailureCount == 0 && RestartErrorCount == 0)
                {
                    StatusMessage = "Operation complete. All services were updated successfully.";
                }
                else
                {
                    StatusMessage = $"Operation complete. {SuccessCount} of {ServiceCount} services/tasks were " +
                                   $"updated successfully. {FailureCount} failures. {RestartErrorCount} restart errors.";
                }

                if (FailureCount == 0 && RestartErrorCount == 0)
                {
                    MessageBox.Show("All selected services/tasks were updated successfully",
                        "Operation Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // The restart-warning sentence is included only when RestartErrorCount is
                    // above zero.
                    MessageBox.Show($"{SuccessCount} of {ServiceCount} services/tasks were updated successfully. " +
                                   $"{(RestartErrorCount > 0 ? $"{RestartErrorCount} warnings were encountered " +
                                   $"while attempting to restart services. " : "")}" +
                                   "Please review the status column for details.",
                        "Operation Complete", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            });
        }

        /// <summary>
        /// With MaxProgressValue 4, a ProgressValue of 3 shows "(3 of 4 completed)". Reaching 4 or
        /// more shows "Finalizing updates..." until the completion event replaces it.
        /// </summary>
        private void UpdateStatusMessage()
        {
            if (ProgressValue < MaxProgressValue)
            {
                StatusMessage = $"Updating credentials... ({ProgressValue} of {MaxProgressValue} completed)";
            }
            else
            {
                StatusMessage = "Finalizing updates...";
            }
        }
    }
}
