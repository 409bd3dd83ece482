using Microsoft.Extensions.Logging;
using Microsoft.Win32.TaskScheduler;
using System.IO;
using System.Text.RegularExpressions;
using TriggerCollection = Microsoft.Win32.TaskScheduler.TriggerCollection;

namespace ServiceCredentials.Services
{
    /// <summary>
    /// Every public method opens its own TaskService connection and disposes it before returning,
    /// so nothing is held between calls. Failures for a whole call are logged and rethrown.
    /// Failures for a single task while listing are logged and skipped, so one unreadable task does
    /// not empty the result.
    /// </summary>
    public class TaskSchedulerService
    {
        // Logger instance for logging operations
        private readonly ILogger<TaskSchedulerService> _logger;

        /// <summary>
        /// Initializes a new instance of the TaskSchedulerService class.
        /// </summary>
        /// <param name="logger">The logger instance used for logging task operations.</param>
        public TaskSchedulerService(ILogger<TaskSchedulerService> logger)
        {
            // Assign the provided logger instance to the private field
            _logger = logger;
        }

        /// <summary>
        /// Retrieves a list of scheduled tasks from a remote computer based on the specified filters.
        /// </summary>
        /// <param name="computerName">The name of the target computer.</param>
        /// <param name="username">Optional username to filter tasks by their running credentials.</param>
        /// <param name="excludeDisabled">Whether to exclude disabled tasks from the results.</param>
        /// <returns>A list of TaskInfo objects containing details about the scheduled tasks.</returns>
        public List<TaskInfo> GetScheduledTasks(string computerName, string username = null, bool excludeDisabled = false)
        {
            // Initialize empty list to store task information
            var tasks = new List<TaskInfo>();
            
            // Connection-level failures land in the outer catch and are rethrown after logging, so
            // the caller never gets a partial list.
            try
            {
                // Create a TaskService instance for the specified computer
                using (var taskService = new TaskService(computerName, null, null, (string?)null, false))
                {
                    // Get a flat list of all tasks recursively
                    var allTasks = new List<Microsoft.Win32.TaskScheduler.Task>();
                    // The folder walk runs to completion before any definition is read. Because it
                    // sits outside the per-task try, a failure enumerating any folder aborts the
                    // whole call.
                    foreach (var task in GetAllTasks(taskService.RootFolder))
                    {
                        allTasks.Add(task);
                    }
                    
                    // Process each task to extract relevant information
                    foreach (var task in allTasks)
                    {
                        // Reading Definition can throw for one task. That task is logged and left
                        // out, and the loop goes on with the next.
                        try
                        {
                            // Skip disabled tasks if requested
                            if (excludeDisabled && !task.Enabled)
                                continue;
                                
                            // Get the principal information to check task credentials
                            string taskPrincipalUser = task.Definition.Principal.UserId;
                            // Group-registered principals have no UserId, so GroupId is used for
                            // both the Account column and the username filter. If both are empty,
                            // a non-empty username filter never matches the task, and it is
                            // dropped.
                            if (string.IsNullOrEmpty(taskPrincipalUser))
                            {
                                taskPrincipalUser = task.Definition.Principal.GroupId;
                            }
                            
                            // Filter by username if specified
                            if (!string.IsNullOrEmpty(username) && 
                                !string.Equals(taskPrincipalUser, username, StringComparison.OrdinalIgnoreCase))
                                continue;
                                
                            // Create TaskInfo object with task details
                            var taskInfo = new TaskInfo
                            {
                                Name = task.Name,
                                Path = task.Path.TrimStart('\\'), // Remove leading slash for consistency
                                Account = taskPrincipalUser,
                                Enabled = task.Enabled,
                                IsV2Task = true,
                                LastRunTime = task.LastRunTime,
                                NextRunTime = task.NextRunTime
                            };
                            
                            // Add task info to the list
                            tasks.Add(taskInfo);
                        }
                        catch (Exception ex)
                        {
                            // Log any errors encountered while processing individual tasks
                            _logger.LogError(ex, "Error processing task {TaskName} on {ComputerName}", task.Name, computerName);
                        }
                    }
                    
                    // Also check legacy tasks if the system supports it (Windows Server 2003/XP)
                    if (Environment.OSVersion.Version.Major < 6) // Windows XP or earlier
                    {
                        // GetV1ScheduledTasks never throws, so legacy problems cannot fail the V2
                        // listing. Legacy entries are always appended after the V2 ones.
                        var legacyTasks = GetV1ScheduledTasks(computerName, username, excludeDisabled);
                        tasks.AddRange(legacyTasks);
                    }
                    
                    // Return the collected task information
                    return tasks;
                }
            }
            catch (Exception ex)
            {
                // Log the error and re-throw to allow calling code to handle it
                _logger.LogError(ex, "Error getting scheduled tasks from {ComputerName}", computerName);
                // A bare throw keeps the original exception and stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Recursively retrieves all tasks from a task folder, including tasks in subfolders.
        /// </summary>
        /// <param name="folder">The task folder to search for tasks.</param>
        /// <returns>An enumerable collection of Task objects found in the folder and its subfolders.</returns>
        private IEnumerable<Microsoft.Win32.TaskScheduler.Task> GetAllTasks(TaskFolder folder)
        {
            // First, yield all tasks directly within this folder
            foreach (var task in folder.Tasks)
            {
                // This is a lazy, depth-first walk: a folder's own tasks come before any of its
                // subfolders' tasks. Each nesting level adds one iterator layer to every yielded
                // task.
                yield return task;
            }
            
            // Then recursively process all subfolders and yield their tasks
            foreach (var subFolder in folder.SubFolders)
            {
                foreach (var task in GetAllTasks(subFolder))
                {
                    yield return task;
                }
            }
        }

        /// <summary>
        /// Retrieves scheduled tasks from a legacy (Windows Server 2003/XP) task scheduler service.
        /// </summary>
        /// <param name="computerName">The name of the target computer.</param>
        /// <param name="username">Optional username to filter tasks by their running credentials.</param>
        /// <param name="excludeDisabled">Whether to exclude disabled tasks from the results.</param>
        /// <returns>A list of TaskInfo objects containing details about legacy scheduled tasks.</returns>
        private List<TaskInfo> GetV1ScheduledTasks(string computerName, string username = null, bool excludeDisabled = false)
        {
            // Initialize empty list to store task information
            var tasks = new List<TaskInfo>();
            
            // Any failure before the loop returns an empty list. A failure inside the loop drops
            // only that index, so this method reports errors only through the log.
            try
            {
                // Get the type for the legacy Task Scheduler COM object
                Type type = Type.GetTypeFromCLSID(new Guid("148BD52A-A2AB-11CE-B11F-00AA00530503"));
                // This is late-bound COM: every member below goes through InvokeMember, so member
                // names and argument types are checked only at run time.
                object instance = Activator.CreateInstance(type);
                
                // Access the legacy Task Scheduler service using COM interop
                object scheduler;
                try
                {
                    // The folder is addressed as a UNC path; for example, computerName "SRV01"
                    // gives \\SRV01\Scheduled Tasks. If it cannot be opened, the empty list is
                    // returned instead of throwing.
                    scheduler = type.InvokeMember("OpenFolder", System.Reflection.BindingFlags.InvokeMethod, null, instance,
                        new object[] { @"\\" + computerName + @"\Scheduled Tasks" });
                }
                catch (Exception ex)
                {
                    // Log error if unable to open the scheduled tasks folder
                    _logger.LogError(ex, "Error opening scheduled tasks folder on {ComputerName}", computerName);
                    return tasks;
                }
                
                // Get the collection of tasks from the scheduler
                var tasksCollection = scheduler.GetType().InvokeMember("GetTasks", System.Reflection.BindingFlags.InvokeMethod, null, scheduler, new object[] { 0 });
                // This holds the collection's Type, and Count and Item are read through it by
                // reflection.
                var collectionType = tasksCollection.GetType();
                
                // Get the count of tasks and iterate through each one
                int count = (int)collectionType.InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, tasksCollection, null);
                
                for (int j = 0; j < count; j++)
                {
                    // Errors are logged with the index j, since the task name may not have been
                    // read yet.
                    try
                    {
                        // Get the current task object
                        object task = collectionType.InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, tasksCollection, new object[] { j });
                        var taskType = task.GetType();
                        
                        // Extract task properties using reflection
                        string name = (string)taskType.InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, task, null);
                        // The account may be null; with a username filter set, a null account
                        // never matches.
                        string account = (string)taskType.InvokeMember("AccountInformation", System.Reflection.BindingFlags.GetProperty, null, task, null);
                        // Disabled is inverted so Enabled means the same as for V2 tasks. Unboxing
                        // a null or non-bool result throws here, and the per-task catch skips that
                        // task.
                        bool enabled = !(bool)taskType.InvokeMember("Disabled", System.Reflection.BindingFlags.GetProperty, null, task, null);
                        DateTime lastRun = (DateTime)taskType.InvokeMember("LastRunTime", System.Reflection.BindingFlags.GetProperty, null, task, null);
                        DateTime nextRun = (DateTime)taskType.InvokeMember("NextRunTime", System.Reflection.BindingFlags.GetProperty, null, task, null);
                        
                        // Check if the task is disabled and should be excluded
                        if (excludeDisabled && !enabled)
                            continue;
                        
                        // Check if the task has the specified username and should be included
                        if (!string.IsNullOrEmpty(username) && 
                            !string.Equals(account, username, StringComparison.OrdinalIgnoreCase))
                            continue;
                        
                        // Create TaskInfo object with the legacy task details
                        var taskInfo = new TaskInfo
                        {
                            Name = name,
                            Path = name, // Legacy tasks don't have hierarchical paths
                            Account = account,
                            Enabled = enabled,
                            IsV2Task = false,
                            LastRunTime = lastRun,
                            NextRunTime = nextRun
                        };
                        
                        // Add the task information to the list
                        tasks.Add(taskInfo);
                    }
                    catch (Exception ex)
                    {
                        // Log error if unable to process individual task
                        _logger.LogError(ex, "Error processing V1 task at index {Index} on {ComputerName}", j, computerName);
                    }
                }
                
                // Return the collected legacy task information
                return tasks;
            }
            catch (Exception ex)
            {
                // Log error if unable to retrieve legacy tasks
                _logger.LogError(ex, "Error getting V1 scheduled tasks from {ComputerName}", computerName);
                return tasks; // Return empty list if there's an error
            }
        }

        /// <summary>
        /// Updates the stored credentials for a specified scheduled task.
        /// </summary>
        /// <param name="taskPath">The full path of the task to update.</param>
        /// <param name="computerName">The name of the target computer (use "." for local computer).</param>
        /// <param name="username">The new username for task credentials (empty string for Local System).</param>
        /// <param name="password">The new password for task credentials (null for Local System accounts).</param>
        /// <param name="runOnlyIfLoggedOn">If true, sets LOGON_TYPE_INTERACTIVE_TOKEN so the task runs only while
        /// the specified account is logged on. If false (default), sets LOGON_TYPE_PASSWORD for background execution.</param>
        public void UpdateTaskCredentials(string taskPath, string computerName, string username, string password, bool runOnlyIfLoggedOn = false)
        {
            // The task path is split into folder and name for re-registration; for example,
            // \Folder\Job is saved as "Job" in folder \Folder. A missing task becomes an exception
            // that is logged and rethrown like any other failure.
            try
            {
                // Connect to the task service on the specified computer
                using (var taskService = new TaskService(computerName, null, null, (string?)null, false))
                {
                    // Retrieve the specific task by its path
                    var task = taskService.GetTask(taskPath);
                    
                    // GetTask yields null for an unknown path, so the null check turns it into a
                    // thrown error.
                    if (task == null)
                    {
                        throw new Exception($"Task {taskPath} not found on {computerName}");
                    }
                    
                    // Get the task definition and update the principal information
                    var definition = task.Definition;
                    
                    // Normalize username format:
                    // Convert ".\user" -> "COMPUTERNAME\user" so Task Scheduler can resolve the identity.
                    string normalizedUsername = username;
                    if (!string.IsNullOrEmpty(normalizedUsername) && normalizedUsername.StartsWith(@".\"))
                    {
                        string target = !string.IsNullOrEmpty(computerName) && computerName != "."
                            ? computerName
                            : Environment.MachineName;
                        normalizedUsername = target + "\\" + normalizedUsername.Substring(2);
                    }

                    // Choose the logon type for the task principal: without a password a built-in
                    // account runs as a service account, while a gMSA ("name$") keeps Password.
                    if (password == null)
                    {
                        definition.Principal.LogonType = normalizedUsername.EndsWith("$") ? TaskLogonType.Password : TaskLogonType.ServiceAccount;
                    }
                    else if (runOnlyIfLoggedOn)
                    {
                        // Run only when the user is logged on to an interactive session
                        definition.Principal.LogonType = TaskLogonType.InteractiveToken;
                    }
                    else
                    {
                        // Default: run whether user is logged on or not, requires stored credentials
                        definition.Principal.LogonType = TaskLogonType.Password;
                    }
                    
                    // Only update UserId when a password was supplied
                    if (password != null && !string.IsNullOrEmpty(normalizedUsername))
                    {
                        // Without a password the principal's UserId is left as stored, but
                        // normalizedUsername is still passed to RegisterTaskDefinition below.
                        definition.Principal.UserId = normalizedUsername;
                    }
                    
                    // Get the task folder to register/save the updated task
                    taskService.GetFolder(Path.GetDirectoryName(taskPath) ?? "\\")
                        .RegisterTaskDefinition(
                            Path.GetFileName(taskPath), // Use filename as task name
                            definition,
                            TaskCreation.Update, // Update the existing task
                            normalizedUsername, // User for the task
                            password, // Password for the task (null for Local System accounts)
                            definition.Principal.LogonType, // Use explicit logon type to match provisioned principal
                            null // No SDDL needed
                        );
                }
            }
            catch (Exception ex)
            {
                // Log error and re-throw to allow calling code to handle it
                _logger.LogError(ex, "Error updating task credentials for {TaskPath} on {ComputerName}", taskPath, computerName);

                // Add a hint about the account name format when Task Scheduler rejects it
                if (Regex.IsMatch(ex.Message, @"\(\d+,\d+\):\w+:"))
                    throw new Exception(ex.Message + " Account name format not accepted by Task Scheduler — use COMPUTER\\username or DOMAIN\\username.", ex);

                // Only messages matching the "(n,n):word:" pattern are wrapped with the
                // account-format hint, keeping the original as InnerException. Every other failure
                // is rethrown unchanged.
                throw;
            }
        }

        /// <summary>
        /// Retrieves detailed information about a specific scheduled task.
        /// </summary>
        /// <param name="taskPath">The full path of the task to retrieve.</param>
        /// <param name="computerName">The name of the target computer.</param>
        /// <returns>A TaskDetailInfo object containing comprehensive task details.</returns>
        public TaskDetailInfo GetTaskDetails(string taskPath, string computerName)
        {
            // This is a V2-only path, so IsV2Task is always true here. Enum and TimeSpan fields
            // are rendered with ToString; for example, a 72-hour ExecutionTimeLimit shows as
            // "3.00:00:00".
            try
            {
                // Connect to the task service on the specified computer
                using (var taskService = new TaskService(computerName, null, null, (string?)null, false))
                {
                    // Retrieve the specific task by its path
                    var task = taskService.GetTask(taskPath);
                    // A missing task throws and is then logged and rethrown by the catch below.
                    if (task == null)
                    {
                        throw new Exception($"Task {taskPath} not found on {computerName}");
                    }
                    
                    // Get the task definition which contains all the details
                    var definition = task.Definition;
                    
                    // Build and return a comprehensive TaskDetailInfo object
                    return new TaskDetailInfo
                    {
                        Name = task.Name,
                        Path = task.Path.TrimStart('\\'),
                        Enabled = task.Enabled,
                        IsV2Task = true,
                        LastRunTime = task.LastRunTime,
                        NextRunTime = task.NextRunTime,
                        LastRunResult = task.LastTaskResult,
                        State = task.State.ToString(),
                        Account = definition.Principal.Account,
                        UserId = definition.Principal.UserId,
                        LogonType = definition.Principal.LogonType.ToString(),
                        RunLevel = definition.Principal.RunLevel.ToString(),
                        Triggers = GetTriggerDescriptions(definition.Triggers),
                        Actions = GetActionDescriptions(definition.Actions),
                        AllowDemandStart = definition.Settings.AllowDemandStart,
                        AllowHardTerminate = definition.Settings.AllowHardTerminate,
                        Compatibility = definition.Settings.Compatibility.ToString(),
                        DeleteExpiredTaskAfter = definition.Settings.DeleteExpiredTaskAfter.ToString(),
                        DisallowStartIfOnBatteries = definition.Settings.DisallowStartIfOnBatteries,
                        ExecutionTimeLimit = definition.Settings.ExecutionTimeLimit.ToString(),
                        Hidden = definition.Settings.Hidden,
                        IdleSettings = GetIdleSettingsDescription(definition.Settings.IdleSettings),
                        MultipleInstances = definition.Settings.MultipleInstances.ToString(),
                        NetworkSettings = GetNetworkSettingsDescription(definition.Settings.NetworkSettings),
                        Priority = definition.Settings.Priority.ToString(),
                        RestartCount = definition.Settings.RestartCount,
                        RestartInterval = definition.Settings.RestartInterval.ToString(),
                        RunOnlyIfIdle = definition.Settings.RunOnlyIfIdle,
                        RunOnlyIfNetworkAvailable = definition.Settings.RunOnlyIfNetworkAvailable,
                        StartWhenAvailable = definition.Settings.StartWhenAvailable,
                        StopIfGoingOnBatteries = definition.Settings.StopIfGoingOnBatteries,
                        WakeToRun = definition.Settings.WakeToRun
                    };
                }
            }
            catch (Exception ex)
            {
                // Log error and re-throw to allow calling code to handle it
                _logger.LogError(ex, "Error getting task details for {TaskPath} on {ComputerName}", taskPath, computerName);
                throw;
            }
        }
        
        /// <summary>
        /// Updates properties of a specific scheduled task.
        /// </summary>
        /// <param name="taskPath">The full path of the task to update.</param>
        /// <param name="computerName">The name of the target computer.</param>
        /// <param name="parameters">An object containing the updated task properties.</param>
        public void UpdateTaskProperties(string taskPath, string computerName, TaskUpdateParameters parameters)
        {
            // The whole definition is read, patched field by field, and re-registered. Any field
            // whose parameter is null or empty keeps its current value.
            try
            {
                // Connect to the task service on the specified computer
                using (var taskService = new TaskService(computerName, null, null, (string?)null, false))
                {
                    // Retrieve the specific task by its path
                    var task = taskService.GetTask(taskPath);
                    if (task == null)
                    {
                        throw new Exception($"Task {taskPath} not found on {computerName}");
                    }
                    
                    // Get the task definition to update
                    var definition = task.Definition;
                    
                    // Update user and logon information if specified
                    if (!string.IsNullOrEmpty(parameters.UserId) || parameters.LogonType.HasValue)
                    {
                        // RunLevel is applied only inside this block, that is, only when UserId or
                        // LogonType is also supplied.
                        if (!string.IsNullOrEmpty(parameters.UserId))
                            definition.Principal.UserId = parameters.UserId;
                            
                        if (parameters.LogonType.HasValue)
                            definition.Principal.LogonType = parameters.LogonType.Value;
                            
                        if (parameters.RunLevel.HasValue)
                            definition.Principal.RunLevel = parameters.RunLevel.Value;
                    }
                    
                    // Update task settings if any specified settings are modified
                    if (parameters.UpdateSettings)
                    {
                        // Setting values are applied only when UpdateSettings is true; otherwise
                        // every nullable setting in parameters is ignored, even if it has a value.
                        var settings = definition.Settings;
                        
                        // Update various task settings based on provided parameters
                        if (parameters.AllowDemandStart.HasValue)
                            settings.AllowDemandStart = parameters.AllowDemandStart.Value;
                            
                        if (parameters.AllowHardTerminate.HasValue)
                            settings.AllowHardTerminate = parameters.AllowHardTerminate.Value;
                            
                        if (parameters.Compatibility.HasValue)
                            settings.Compatibility = parameters.Compatibility.Value;
                            
                        if (parameters.DeleteExpiredTaskAfter.HasValue)
                            settings.DeleteExpiredTaskAfter = parameters.DeleteExpiredTaskAfter.Value;
                            
                        if (parameters.DisallowStartIfOnBatteries.HasValue)
                            settings.DisallowStartIfOnBatteries = parameters.DisallowStartIfOnBatteries.Value;
                            
                        if (parameters.ExecutionTimeLimit.HasValue)
                            settings.ExecutionTimeLimit = parameters.ExecutionTimeLimit.Value;
                            
                        if (parameters.Hidden.HasValue)
                            settings.Hidden = parameters.Hidden.Value;
                            
                        if (parameters.MultipleInstances.HasValue)
                            settings.MultipleInstances = parameters.MultipleInstances.Value;
                            
                        if (parameters.RestartCount.HasValue)
                            settings.RestartCount = parameters.RestartCount.Value;
                            
                        if (parameters.RestartInterval.HasValue)
                            settings.RestartInterval = parameters.RestartInterval.Value;
                            
                        if (parameters.RunOnlyIfIdle.HasValue)
                            settings.RunOnlyIfIdle = parameters.RunOnlyIfIdle.Value;
                            
                        if (parameters.RunOnlyIfNetworkAvailable.HasValue)
                            settings.RunOnlyIfNetworkAvailable = parameters.RunOnlyIfNetworkAvailable.Value;
                            
                        if (parameters.StartWhenAvailable.HasValue)
                            settings.StartWhenAvailable = parameters.StartWhenAvailable.Value;
                            
                        if (parameters.StopIfGoingOnBatteries.HasValue)
                            settings.StopIfGoingOnBatteries = parameters.StopIfGoingOnBatteries.Value;
                            
                        if (parameters.WakeToRun.HasValue)
                            settings.WakeToRun = parameters.WakeToRun.Value;
                    }
                    
                    // Save the updated task definition to the task service
                    taskService.GetFolder(Path.GetDirectoryName(taskPath) ?? "\\")
                        .RegisterTaskDefinition(
                            Path.GetFileName(taskPath), // Use filename as task name
                            definition,
                            TaskCreation.Update, // Update the existing task
                            !string.IsNullOrEmpty(parameters.UserId) ? parameters.UserId : definition.Principal.UserId, // User for the task
                            parameters.Password, // Password for the task
                            parameters.LogonType.HasValue ? parameters.LogonType.Value : definition.Principal.LogonType, // Use explicit logon type
                            null // No SDDL needed
                        );
                }
            }
            catch (Exception ex)
            {
                // Log error and re-throw to allow calling code to handle it
                _logger.LogError(ex, "Error updating task properties for {TaskPath} on {ComputerName}", taskPath, computerName);
                throw;
            }
        }

        
        /// <summary>
        /// Converts a collection of task triggers to human-readable descriptions.
        /// </summary>
        /// <param name="triggers">The collection of triggers to process.</param>
        /// <returns>A list of string descriptions for each trigger.</returns>
        private List<string> GetTriggerDescriptions(TriggerCollection triggers)
        {
            // Initialize list to store trigger descriptions
            var descriptions = new List<string>();
            // This produces one entry per trigger, in collection order; an empty collection gives
            // an empty list.
            foreach (var trigger in triggers)
            {
                // Add trigger type and description to the list
                descriptions.Add($"{trigger.TriggerType}: {trigger.ToString()}");
            }
            // Return the list of trigger descriptions
            return descriptions;
        }
        
        /// <summary>
        /// Converts a collection of task actions to human-readable descriptions.
        /// </summary>
        /// <param name="actions">The collection of actions to process.</param>
        /// <returns>A list of string descriptions for each action.</returns>
        private List<string> GetActionDescriptions(ActionCollection actions)
        {
            // Initialize list to store action descriptions
            var descriptions = new List<string>();
            foreach (var action in actions)
            {
                // Format the description based on the action type
                switch (action.ActionType)
                {
                    case TaskActionType.Execute:
                        var execAction = action as ExecAction;
                        // Path and Arguments are joined by a space, e.g. "Execute: cmd.exe /c
                        // dir". If the cast fails, both parts render blank instead of throwing.
                        descriptions.Add($"Execute: {execAction?.Path} {execAction?.Arguments}");
                        break;
                    case TaskActionType.ComHandler:
                        var comAction = action as ComHandlerAction;
                        descriptions.Add($"COM: {comAction?.ClassId}");
                        break;
                    case TaskActionType.SendEmail:
                        var emailAction = action as EmailAction;
                        descriptions.Add($"Email: {emailAction?.Subject}");
                        break;
                    case TaskActionType.ShowMessage:
                        var msgAction = action as ShowMessageAction;
                        descriptions.Add($"Message: {msgAction?.Title}");
                        break;
                    // Other action types show only the enum name.
                    default:
                        descriptions.Add($"Unknown: {action.ActionType}");
                        break;
                }
            }
            // Return the list of action descriptions
            return descriptions;
        }
        
        /// <summary>
        /// Converts idle settings to a human-readable description.
        /// </summary>
        /// <param name="settings">The idle settings to describe.</param>
        /// <returns>A string description of the idle settings.</returns>
        private string GetIdleSettingsDescription(IdleSettings settings)
        {
            // TimeSpans use their default format; for example, a ten-minute idle duration reads
            // "IdleTime: 00:10:00".
            return $"IdleTime: {settings.IdleDuration}, WaitTimeout: {settings.WaitTimeout}, " +
                   $"RestartOnIdle: {settings.RestartOnIdle}, StopOnIdleEnd: {settings.StopOnIdleEnd}";
        }
        
        /// <summary>
        /// Converts network settings to a human-readable description.
        /// </summary>
        /// <param name="settings">The network settings to describe.</param>
        /// <returns>A string description of the network settings.</returns>
        private string GetNetworkSettingsDescription(NetworkSettings settings)
        {
            return $"ID: {settings.Id}, Name: {settings.Name}";
        }
        
        /// <summary>
        /// Represents basic information about a scheduled task.
        /// </summary>
        public class TaskInfo
        {
            /// <summary>
            /// V2 paths have the leading backslash removed, e.g. "\Folder\Job" becomes
            /// "Folder\Job". V1 entries use the task name as the path.
            /// </summary>
            public string Name { get; set; } = string.Empty;
            public string Path { get; set; } = string.Empty;
            public string Account { get; set; } = string.Empty;
            public bool Enabled { get; set; }
            public bool IsV2Task { get; set; }
            public DateTime LastRunTime { get; set; }
            public DateTime NextRunTime { get; set; }
        }
        
        /// <summary>
        /// Represents detailed information about a scheduled task.
        /// </summary>
        public class TaskDetailInfo
        {
            public string Name { get; set; } = string.Empty;
            public string Path { get; set; } = string.Empty;
            public bool Enabled { get; set; }
            public bool IsV2Task { get; set; }
            public DateTime LastRunTime { get; set; }
            public DateTime NextRunTime { get; set; }
            /// <summary>
            /// This holds the raw integer result of the last run, copied without interpretation.
            /// </summary>
            public int LastRunResult { get; set; }
            public string State { get; set; } = string.Empty;
            public string Account { get; set; } = string.Empty;
            public string UserId { get; set; } = string.Empty;
            public string LogonType { get; set; } = string.Empty;
            public string RunLevel { get; set; } = string.Empty;
            public List<string> Triggers { get; set; } = new List<string>();
            public List<string> Actions { get; set; } = new List<string>();
            public bool AllowDemandStart { get; set; }
            public bool AllowHardTerminate { get; set; }
            public string Compatibility { get; set; } = string.Empty;
            public string DeleteExpiredTaskAfter { get; set; } = string.Empty;
            public bool DisallowStartIfOnBatteries { get; set; }
            public string ExecutionTimeLimit { get; set; } = string.Empty;
            public bool Hidden { get; set; }
            public string IdleSettings { get; set; } = string.Empty;
            public string MultipleInstances { get; set; } = string.Empty;
            public string NetworkSettings { get; set; } = string.Empty;
            public string Priority { get; set; } = string.Empty;
            public int RestartCount { get; set; }
            public string RestartInterval { get; set; } = string.Empty;
            public bool RunOnlyIfIdle { get; set; }
            public bool RunOnlyIfNetworkAvailable { get; set; }
            public bool StartWhenAvailable { get; set; }
            public bool StopIfGoingOnBatteries { get; set; }
            public bool WakeToRun { get; set; }
        }
        
        /// <summary>
        /// Contains parameters for updating properties of a scheduled task.
        /// </summary>
        public class TaskUpdateParameters
        {
            /// <summary>
            /// In UpdateTaskProperties, an empty UserId or a null nullable means "leave the current
            /// value".
            /// </summary>
            public string Account { get; set; } = string.Empty;
            public string UserId { get; set; } = string.Empty;
            public string Password { get; set; } = string.Empty;
            public TaskLogonType? LogonType { get; set; }
            public TaskRunLevel? RunLevel { get; set; }
            /// <summary>
            /// This gates every settings field below; while it is false, their values are ignored.
            /// </summary>
            public bool UpdateSettings { get; set; } = false;
            public bool? AllowDemandStart { get; set; }
            public bool? AllowHardTerminate { get; set; }
            public TaskCompatibility? Compatibility { get; set; }
            public TimeSpan? DeleteExpiredTaskAfter { get; set; }
            public bool? DisallowStartIfOnBatteries { get; set; }
            public TimeSpan? ExecutionTimeLimit { get; set; }
            public bool? Hidden { get; set; }
            public TaskInstancesPolicy? MultipleInstances { get; set; }
            public int? RestartCount { get; set; }
            public TimeSpan? RestartInterval { get; set; }
            public bool? RunOnlyIfIdle { get; set; }
            public bool? RunOnlyIfNetworkAvailable { get; set; }
            public bool? StartWhenAvailable { get; set; }
            public bool? StopIfGoingOnBatteries { get; set; }
            public bool? WakeToRun { get; set; }
        }
    }
}
