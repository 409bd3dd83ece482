/*
 * View model for a screen that shows one scheduled task's details on a given computer and lets the
 * user edit its principal and settings. Initialize stores the task path and computer name, then
 * LoadTaskDetails fetches the details on a background thread and ResetUpdateParameters copies them
 * into UpdateParams and the two selected strings that the view edits. ApplyChanges parses those
 * strings into enums, sends UpdateParams to the service, reloads, and leaves editing mode, while
 * CancelEditing throws edits away by copying from CurrentTaskDetails again. Close asks the main
 * view model to close the tab identified by ViewModelId.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.TaskScheduler;
using ServiceCredentials.Dialogs;
using ServiceCredentials.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace ServiceCredentials.ViewModel
{
    public partial class TaskDetailsViewModel : ViewModelBaseWithId
    {
        /// <summary>
        /// Injected through the constructor; the dialog service shows the error and success
        /// pop-ups.
        /// </summary>
        private readonly ILogger<TaskDetailsViewModel> _logger;
        private readonly TaskSchedulerService _taskSchedulerService;
        private readonly IDialogFacade _dialogService;

        /// <summary>
        /// Last values read from the service, replaced on each load and used as the source whenever
        /// edits are reset.
        /// </summary>
        [ObservableProperty]
        private TaskSchedulerService.TaskDetailInfo currentTaskDetails;

        /// <summary>
        /// Editable copy that ApplyChanges sends to the service; ResetUpdateParameters replaces the
        /// whole instance rather than changing its fields.
        /// </summary>
        [ObservableProperty]
        private TaskSchedulerService.TaskUpdateParameters updateParams = new();

        [ObservableProperty]
        private string taskPath;
        
        [ObservableProperty]
        private string computerName;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private bool isEditing;

        [ObservableProperty]
        private bool isUpdating;

        [ObservableProperty]
        private string statusMessage;

        [ObservableProperty]
        private bool isBusy;

        /// <summary>
        /// Mirrored into UpdateParams.UpdateSettings by OnUpdateSettingsEnabledChanged.
        /// </summary>
        [ObservableProperty]
        private bool updateSettingsEnabled;

        /// <summary>
        /// These strings are parsed with Enum.Parse&lt;TaskLogonType&gt; in ApplyChanges, which is
        /// case-sensitive and throws on any name that isn't a member.
        /// </summary>
        [ObservableProperty]
        private List<string> availableLogonTypes = new()
        {
            "Password", "InteractiveToken", "InteractiveTokenOrPassword", 
            "ServiceAccount", "Group"
        };

        /// <summary>
        /// Parsed with Enum.Parse&lt;TaskRunLevel&gt; in ApplyChanges, so each entry must be a
        /// member name of that enum.
        /// </summary>
        [ObservableProperty]
        private List<string> availableRunLevels = new()
        {
            "LUA", "Highest"
        };

        [ObservableProperty]
        private string selectedLogonType;

        [ObservableProperty]
        private string selectedRunLevel;

        /// <summary>
        /// Close passes this value to the main view model's CloseTabCommand to say which tab to
        /// close.
        /// </summary>
        private int _viewModelId = 400;

        public override int ViewModelId
        {
            get => _viewModelId;
            set => _viewModelId = value;
        }

        // Constructor
        public TaskDetailsViewModel(
            ILogger<TaskDetailsViewModel> logger, 
            TaskSchedulerService taskSchedulerService,
            IDialogFacade dialogService)
        {
            _logger = logger;
            _taskSchedulerService = taskSchedulerService;
            _dialogService = dialogService;
        }

        /// <summary>
        /// Errors are logged and shown in a dialog here and not rethrown, so awaiting Initialize
        /// completes normally even when loading fails.
        /// </summary>
        public async Task Initialize(string taskPath, string computerName)
        {
            try
            {
                TaskPath = taskPath;
                ComputerName = computerName;
                StatusMessage = "Loading task details...";
                IsLoading = true;
                IsBusy = true;

                await LoadTaskDetails();
                
                IsLoading = false;
                IsBusy = false;
                StatusMessage = "Task details loaded successfully";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing task details for {TaskPath} on {ComputerName}", 
                    taskPath, computerName);
                StatusMessage = $"Error: {ex.Message}";
                IsLoading = false;
                IsBusy = false;
                _dialogService.ShowError("Error", $"Could not load task details: {ex.Message}");
            }
        }

        /// <summary>
        /// GetTaskDetails runs on the thread pool, so the property setters inside raise change
        /// notifications from that thread; exceptions come back through the await to the caller.
        /// </summary>
        private async Task LoadTaskDetails()
        {
            await Task.Run(() => 
            {
                CurrentTaskDetails = _taskSchedulerService.GetTaskDetails(TaskPath, ComputerName);
                
                // Initialize update params with current values
                ResetUpdateParameters();
            });
        }

        /// <summary>
        /// UpdateSettings starts false so settings flags are only applied once the user turns them
        /// on; logon type and run level are not copied into UpdateParams here but kept as strings
        /// and parsed in ApplyChanges.
        /// </summary>
        private void ResetUpdateParameters()
        {
            UpdateParams = new TaskSchedulerService.TaskUpdateParameters
            {
                UserId = CurrentTaskDetails.UserId,
                UpdateSettings = false,
                AllowDemandStart = CurrentTaskDetails.AllowDemandStart,
                AllowHardTerminate = CurrentTaskDetails.AllowHardTerminate,
                DisallowStartIfOnBatteries = CurrentTaskDetails.DisallowStartIfOnBatteries,
                Hidden = CurrentTaskDetails.Hidden,
                RestartCount = CurrentTaskDetails.RestartCount,
                RunOnlyIfIdle = CurrentTaskDetails.RunOnlyIfIdle,
                RunOnlyIfNetworkAvailable = CurrentTaskDetails.RunOnlyIfNetworkAvailable,
                StartWhenAvailable = CurrentTaskDetails.StartWhenAvailable,
                StopIfGoingOnBatteries = CurrentTaskDetails.StopIfGoingOnBatteries,
                WakeToRun = CurrentTaskDetails.WakeToRun
            };

            SelectedLogonType = CurrentTaskDetails.LogonType;
            SelectedRunLevel = CurrentTaskDetails.RunLevel;
        }
        
        /// <summary>
        /// The generated setter calls this only when the value actually changes, so setting it to
        /// false when it is already false does nothing.
        /// </summary>
        partial void OnUpdateSettingsEnabledChanged(bool value)
        {
            if (value)
            {
                UpdateParams.UpdateSettings = true;
            }
            else
            {
                UpdateParams.UpdateSettings = false;
            }
        }

        /// <summary>
        /// UpdateParams already holds the values from the last load, so only the flag and message
        /// change.
        /// </summary>
        [RelayCommand]
        private void EnableEditing()
        {
            IsEditing = true;
            StatusMessage = "Editing task properties";
        }
        
        [RelayCommand]
        private void CancelEditing()
        {
            IsEditing = false;
            // Cleared before the reset, which then builds a fresh UpdateParams from
            // CurrentTaskDetails and drops every pending edit.
            UpdateSettingsEnabled = false;
            ResetUpdateParameters();
            StatusMessage = "Editing cancelled";
        }

        [RelayCommand]
        private async Task ApplyChanges()
        {
            try
            {
                StatusMessage = "Updating task properties...";
                IsUpdating = true;
                IsBusy = true;
                
                // An empty selection leaves UpdateParams.LogonType as it is; a name outside the
                // enum throws ArgumentException, which the catch below reports.
                if (!string.IsNullOrEmpty(SelectedLogonType))
                {
                    UpdateParams.LogonType = Enum.Parse<TaskLogonType>(SelectedLogonType);
                }
                
                if (!string.IsNullOrEmpty(SelectedRunLevel))
                {
                    UpdateParams.RunLevel = Enum.Parse<TaskRunLevel>(SelectedRunLevel);
                }
                
                // LoadTaskDetails afterwards replaces both CurrentTaskDetails and UpdateParams, so
                // the reload also resets the edit state.
                await Task.Run(() => 
                {
                    _taskSchedulerService.UpdateTaskProperties(TaskPath, ComputerName, UpdateParams);
                });
                
                // Reload task details to show updated values
                await LoadTaskDetails();
                
                IsEditing = false;
                IsUpdating = false;
                IsBusy = false;
                UpdateSettingsEnabled = false;
                StatusMessage = "Task properties updated successfully";
                _dialogService.ShowMessage("Success", "Task properties updated successfully.");
            }
            catch (Exception ex)
            {
                // If the update succeeds but the reload fails, this path still reports an error;
                // IsEditing and UpdateSettingsEnabled are left as they were, so the user stays in
                // editing mode.
                _logger.LogError(ex, "Error updating task properties for {TaskPath} on {ComputerName}", 
                    TaskPath, ComputerName);
                StatusMessage = $"Error: {ex.Message}";
                IsUpdating = false;
                IsBusy = false;
                _dialogService.ShowError("Error", $"Could not update task properties: {ex.Message}");
            }
        }

        [RelayCommand]
        private void Close()
        {               
            // Resolved from the application's service provider on each call rather than injected.
            var mainViewModel = App.ServiceProvider.GetRequiredService<MainViewModel>();
            mainViewModel.CloseTabCommand.Execute(this.ViewModelId);
        }
    }
}
