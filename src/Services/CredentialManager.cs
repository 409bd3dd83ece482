/*
 * Changes the logon account of Windows services and scheduled tasks across many computers, and
 * reports progress through events. StartCredentialUpdate runs UpdateCredentials in the background.
 * That method can first check the new password, then groups the targets by computer and runs
 * UpdateCredentialsOnComputer for each group, with only a bounded number of computers at once.
 * Each per-computer run may open a network connection with stored credentials and checks a gMSA
 * when asked. It then updates each target, grants the matching logon right, and restarts running
 * services in dependency order. All status changes go through UpdateServiceStatus; at the end the
 * services are saved to the database and OnUpdateComplete reports the totals.
 */
using Microsoft.Extensions.Logging;
using ServiceCredentials.Database;
using ServiceCredentials.Models;
using ServiceCredentials.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceCredentials.Services
{
    /// <summary>
    /// One instance holds one cancellation flag. A second StartCredentialUpdate call while a run is
    /// still active clears the flag that the first run also reads.
    /// </summary>
    public class CredentialManager
    {
        private readonly ILogger<CredentialManager> _logger;
        private readonly NativeWindowsService _windowsService;
        private readonly TaskSchedulerService _taskSchedulerService;
        private readonly SQLiteDbContext _dbContext;
        private readonly GmsaValidationService _gmsaValidationService;
        private readonly NativeWindowsService.SecurityUtils _securityUtils;
        private readonly NetworkConnectionManager _networkConnection;
        /// <summary>
        /// Set by Cancel and cleared only by StartCredentialUpdate. The loops read it between steps
        /// without a lock, so a cancel takes effect at the next check and does not interrupt a
        /// remote call already in progress.
        /// </summary>
        private bool _isCancelled;
        private readonly object _lockObject = new();

        // Delegates and Events
        public delegate void UpdateProgressEventHandler(TargetService service, string status, bool success);
        /// <summary>
        /// successCount counts targets whose credentials were changed. restartErrorCount counts
        /// services whose whole restart step threw, so one service can be counted in both.
        /// </summary>
        public delegate void UpdateCompleteEventHandler(int successCount, int failureCount, int restartErrorCount);

        /// <summary>
        /// Raised from thread-pool threads, not from the thread that called StartCredentialUpdate,
        /// so UI subscribers have to marshal to their own thread.
        /// </summary>
        public event UpdateProgressEventHandler? OnUpdateProgress;
        /// <summary>
        /// Raised exactly once per run, from the finally block of UpdateCredentials, including
        /// after an early abort.
        /// </summary>
        public event UpdateCompleteEventHandler? OnUpdateComplete;

        public CredentialManager(
            ILogger<CredentialManager> logger,
            NativeWindowsService windowsService,
            TaskSchedulerService taskSchedulerService,
            SQLiteDbContext dbContext,
            GmsaValidationService gmsaValidationService,
            NetworkConnectionManager networkConnection)
        {
            _logger = logger;
            _windowsService = windowsService;
            _taskSchedulerService = taskSchedulerService;
            _dbContext = dbContext;
            _gmsaValidationService = gmsaValidationService;
            _securityUtils = new NativeWindowsService.SecurityUtils(logger);
            _networkConnection = networkConnection;
        }

        /// <summary>
        /// Work already queued is not stopped at once. Targets not yet reached on a running
        /// computer are marked "Cancelled" and counted as failures. Computers not yet scheduled are
        /// skipped with no status change and no count.
        /// </summary>
        public void Cancel()
        {
            _isCancelled = true;
        }

        /// <summary>
        /// Returns as soon as the work is queued; the outcome is only reported through the two
        /// events. maxThreads limits how many computers are processed at once, not services, and
        /// must be at least 1 for the semaphore wait to ever return.
        /// </summary>
        public void StartCredentialUpdate(
            List<TargetService> services,
            string newUsername,
            string newPassword,
            bool restartRunningServices,
            bool managedServiceAccount,
            bool runOnlyIfLoggedOn,
            int maxThreads = 5)
        {
            // Cleared before the background run starts, so a Cancel from an earlier run does not
            // stop this one.
            _isCancelled = false;

            // Run the credential update on a background thread
            Task.Run(() => UpdateCredentials(
                services,
                newUsername,
                newPassword,
                restartRunningServices,
                managedServiceAccount,
                runOnlyIfLoggedOn,
                maxThreads));
        }

        /// <summary>
        /// A null password is passed on when managedServiceAccount is set, so the remote update
        /// calls receive no password for a gMSA.
        /// </summary>
        private async Task UpdateCredentials(
            List<TargetService> services,
            string newUsername,
            string newPassword,
            bool restartRunningServices,
            bool managedServiceAccount,
            bool runOnlyIfLoggedOn,
            int maxThreads)
        {
            int successCount = 0;
            int failureCount = 0;
            int restartErrorCount = 0;

            // For a managed service account (gMSA) no password is passed.
            string? effectivePassword = managedServiceAccount ? null : newPassword;

            // Any exception that escapes this block, from the pre-flight or the grouping, is
            // logged. The finally still saves and reports, so OnUpdateComplete fires on every exit
            // path, including the early return after a rejected password.
            try
            {
                // Pre-flight validation of the new credentials (skip for gMSA, LocalSystem,
                // virtual accounts and system accounts).
                if (effectivePassword != null
                    && !string.IsNullOrWhiteSpace(newUsername)
                    && !newUsername.StartsWith("NT SERVICE\\", StringComparison.OrdinalIgnoreCase)
                    && !newUsername.StartsWith("NT AUTHORITY\\", StringComparison.OrdinalIgnoreCase)
                    && !newUsername.Contains("LocalSystem", StringComparison.OrdinalIgnoreCase)
                    && !newUsername.Contains("SYSTEM", StringComparison.OrdinalIgnoreCase))
                {
                    // Validation runs only when a password is present and the name is not blank
                    // and matches none of the exclusions. The last test is a case-insensitive
                    // substring match, so any name containing "system" also skips validation.
                    string validationDomain;
                    string validationAccount;
                    // The name is split at the first backslash. For example, "CORP\svc-app" gives
                    // domain "CORP" and account "svc-app"; a name with no backslash is passed
                    // whole with an empty domain.
                    int backslashPos = newUsername.IndexOf('\\');
                    if (backslashPos >= 0)
                    {
                        validationDomain = newUsername.Substring(0, backslashPos);
                        validationAccount = newUsername.Substring(backslashPos + 1);
                    }
                    else
                    {
                        validationDomain = string.Empty;
                        validationAccount = newUsername;
                    }

                    // ValidateCredentials reports the Win32 code through logonError. Only 1326,
                    // which GetWin32ErrorHint maps to a wrong user name or password, stops the
                    // run. Any other failure is logged and the update goes ahead.
                    bool credentialsValid = NativeWindowsService.SecurityUtils.ValidateCredentials(
                        validationDomain, validationAccount, newPassword, out int logonError);

                    if (!credentialsValid && logonError == 1326)
                    {
                        _logger.LogWarning("Password validation failed for {Account} (Win32 {Error}); aborting update",
                            newUsername, logonError);

                        string statusMessage = $"The password for {newUsername} appears to be incorrect "
                            + "(validation failed). No changes were made.";

                        foreach (var service in services)
                        {
                            UpdateServiceStatus(service, statusMessage, false);
                            failureCount++;
                        }

                        // Leaves before any computer is touched. The finally block still stores
                        // every service with its failed status and reports a failureCount equal to
                        // the number of services.
                        return;
                    }

                    if (!credentialsValid)
                    {
                        // Credentials could not be verified — warn and proceed.
                        _logger.LogWarning("Could not validate credentials for {Account} (Win32 {Error}); proceeding with update",
                            newUsername, logonError);
                    }
                }

                // Organize services by computer
                Dictionary<string, List<TargetService>> servicesByComputer = services
                    .GroupBy(s => s.ComputerName)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // Create a semaphore to limit the number of concurrent updates
                using var semaphore = new SemaphoreSlim(maxThreads);
                // Holds one task per computer group; all of them are awaited before the results
                // are saved.
                var tasks = new List<Task>();

                // Process each computer
                foreach (var computerGroup in servicesByComputer)
                {
                    // Cancellation is checked here only before a computer is scheduled. Groups
                    // already running finish their own loop, which checks the flag before each
                    // service.
                    if (_isCancelled)
                    {
                        _logger.LogInformation("Credential update cancelled by user");
                        break;
                    }

                    // Waiting before Task.Run makes this loop block while maxThreads computers are
                    // in flight. For example, with maxThreads 5 and 12 computers, the sixth is
                    // scheduled only after one of the first five releases its slot.
                    await semaphore.WaitAsync();

                    // All services of one computer stay inside one task, so each TargetService is
                    // changed by a single thread. The three counters are shared by all tasks.
                    var task = Task.Run(async () =>
                    {
                        try
                        {
                            // Update credentials on this computer
                            var result = await UpdateCredentialsOnComputer(
                                computerGroup.Key,
                                computerGroup.Value,
                                newUsername,
                                effectivePassword,
                                restartRunningServices,
                                runOnlyIfLoggedOn,
                                managedServiceAccount);

                            // Interlocked is needed because several computer tasks add to the same
                            // captured locals at the same time.
                            Interlocked.Add(ref successCount, result.Item1);
                            Interlocked.Add(ref failureCount, result.Item2);
                            Interlocked.Add(ref restartErrorCount, result.Item3);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error updating credentials on computer {ComputerName}", computerGroup.Key);
                            // When the per-computer call throws, the counts it had built are lost
                            // and every service of that computer is counted as failed. This
                            // handler changes no service status.
                            Interlocked.Add(ref failureCount, computerGroup.Value.Count);
                        }
                        finally
                        {
                            // Released in finally so the slot is freed even on failure; otherwise
                            // the scheduling loop would wait forever once maxThreads tasks had
                            // failed.
                            semaphore.Release();
                        }
                    });

                    tasks.Add(task);
                }

                // Wait for all tasks to complete
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during credential update");
            }
            finally
            {
                // Save updated services to database
                try
                {
                    // Runs after every task has finished or after the abort, so each service is
                    // written with its final state, including services that were never reached. A
                    // save failure is only logged, and OnUpdateComplete still fires after it with
                    // the counts gathered so far.
                    foreach (var service in services)
                    {
                        _dbContext.Services.Update(service);
                    }
                    _dbContext.SaveChanges();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error saving updated services to database");
                }

                // Notify completion
                OnUpdateComplete?.Invoke(successCount, failureCount, restartErrorCount);
            }
        }

        /// <summary>
        /// Returns the success, failure and restart-error counts for the services of one computer.
        /// Per-service errors and connection errors are caught inside. Other exceptions reach
        /// UpdateCredentials, which then counts the whole group as failed.
        /// </summary>
        private async Task<Tuple<int, int, int>> UpdateCredentialsOnComputer(
            string computerName,
            List<TargetService> services,
            string newUsername,
            string? newPassword,
            bool restartRunningServices,
            bool runOnlyIfLoggedOn,
            bool managedServiceAccount)
        {
            int successCount = 0;
            int failureCount = 0;
            int restartErrorCount = 0;
            // Records whether this call opened a connection, so the finally block disconnects only
            // what was connected here.
            bool networkConnectionMade = false;

            try
            {
                // Attempt to establish network connection with credentials
                var firstService = services.FirstOrDefault();
                // The stored credentials of the first service in the group are used for the whole
                // computer. No connection is tried when that service has no stored user name.
                if (firstService != null && !string.IsNullOrEmpty(firstService.UsernameUsed))
                {
                    try
                    {
                        // For example, DomainUsed "CORP" and UsernameUsed "admin" give
                        // "CORP\admin"; with no stored domain only the user name is used.
                        string username = !string.IsNullOrEmpty(firstService.DomainUsed)
                            ? $"{firstService.DomainUsed}\\{firstService.UsernameUsed}"
                            : firstService.UsernameUsed;

                        // A false result or an exception does not stop the run; the updates below
                        // are still attempted without this connection.
                        networkConnectionMade = _networkConnection.ConnectToComputer(
                            computerName,
                            username,
                            firstService.PasswordUsed);

                        if (networkConnectionMade)
                        {
                            _logger.LogInformation("Connected to {ComputerName} using credentials for user {Username}",
                                computerName, username);
                        }
                        else
                        {
                            _logger.LogWarning("Failed to connect to {ComputerName} with credentials - continuing without authentication",
                                computerName);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to connect to {ComputerName} with credentials", computerName);
                    }
                }

                // For a gMSA account, verify the account is installed + authorized on the target host
                // before updating the services.
                if (managedServiceAccount && newUsername.TrimEnd().EndsWith("$"))
                {
                    // Runs only for gMSA runs whose name ends in "$" after trailing spaces are
                    // trimmed. A gMSA run with a name lacking "$" goes straight to the updates.
                    var gmsaResult = _gmsaValidationService.ValidateGmsaOnComputer(newUsername, computerName);

                    // When the check could not run, each service gets a note with a null success,
                    // which sets it to Processing. The per-service loop below then overwrites that
                    // status.
                    if (gmsaResult.CouldNotVerify)
                    {
                        // The pre-flight couldn't run. Surface the reason and proceed
                        // with a "best effort" update.
                        _logger.LogWarning("gMSA pre-flight could not verify {Account} on {ComputerName}: {Message}",
                            newUsername, computerName, gmsaResult.Message);
                        foreach (var service in services)
                        {
                            UpdateServiceStatus(service,
                                $"Note: {gmsaResult.Message} Proceeding with update.",
                                null);
                        }
                    }
                    else if (!gmsaResult.IsAuthorized)
                    {
                        _logger.LogWarning("gMSA {Account} is not authorized on {ComputerName}", newUsername, computerName);

                        string guidance =
                            $"gMSA '{newUsername}' is not authorized on {computerName}. " +
                            "Add the computer to the account's PrincipalsAllowedToRetrieveManagedPassword "
                            + "and run Install-ADServiceAccount on it.";

                        foreach (var service in services)
                        {
                            UpdateServiceStatus(service, guidance, false);
                            failureCount++;
                        }

                        // Returns before any service is changed, with every service counted as
                        // failed. The finally block still disconnects.
                        return Tuple.Create(successCount, failureCount, restartErrorCount);
                    }
                }

                // Restarts are collected here and run once, after every credential change on this
                // computer is done.
                List<TargetService> servicesToRestart = new();

                // Process each service
                foreach (var service in services)
                {
                    // Once cancelled, each remaining service on this computer is marked failed and
                    // skipped.
                    if (_isCancelled)
                    {
                        _logger.LogInformation("Update cancelled for {ServiceName} on {ComputerName}",
                            service.DisplayName, computerName);
                        UpdateServiceStatus(service, "Cancelled", false);
                        failureCount++;
                        continue;
                    }

                    try
                    {
                        // A null success marks the service as Processing before the remote calls,
                        // so subscribers can see which target is in progress.
                        UpdateServiceStatus(service, "Processing...", null);

                        // Service targets use ServiceName. The scheduled-task branch below
                        // addresses its task by DisplayName instead.
                        if (service.Type == TargetService.ServiceType.Service)
                        {
                            // Update Windows service credentials
                            _windowsService.UpdateServiceCredentials(
                                service.ServiceName,
                                computerName,
                                newUsername,
                                newPassword);

                            // Grant "Log on as a service" right
                            if (!string.IsNullOrEmpty(newUsername) &&
                                !newUsername.Equals(".\\LocalSystem", StringComparison.OrdinalIgnoreCase) &&
                                !newUsername.Equals("NT AUTHORITY\\SYSTEM", StringComparison.OrdinalIgnoreCase))
                            {
                                string accountName = newUsername;
                                if (newUsername.Contains("\\"))
                                {
                                    // The exclusions above are exact matches, unlike the substring
                                    // checks in the pre-flight. The domain part is dropped before
                                    // granting: "CORP\svc$" becomes "svc$", and Split index 1
                                    // keeps only the text between the first and second backslash.
                                    accountName = newUsername.Split('\\')[1];
                                }

                                // The result of the grant is only logged; the service still counts
                                // as a success when the right was not granted.
                                bool rightGranted = NativeWindowsService.SecurityUtils.GrantLogonAsServiceRight(accountName, computerName);
                                _logger.LogInformation("Log on as service right granted to {AccountName} on {ComputerName}: {Result}",
                                    accountName, computerName, rightGranted);
                            }

                            // Add to services to restart if needed
                            if (restartRunningServices && service.ServiceState == System.ServiceProcess.ServiceControllerStatus.Running)
                            {
                                // Uses the state recorded on the TargetService;
                                // RestartServicesWithDependencies queries the live state again
                                // before stopping anything.
                                servicesToRestart.Add(service);
                            }

                            // Success is counted before the restart runs, and restart failures are
                            // counted separately.
                            UpdateServiceStatus(service, "Credentials updated successfully", true);
                            successCount++;
                        }
                        else if (service.Type == TargetService.ServiceType.ScheduledTask)
                        {
                            // Update task credentials
                            _taskSchedulerService.UpdateTaskCredentials(
                                service.DisplayName,
                                computerName,
                                newUsername,
                                newPassword,
                                runOnlyIfLoggedOn);

                            // Grant "Log on as a batch job" right
                            if (!string.IsNullOrEmpty(newUsername) &&
                                !newUsername.Equals(".\\LocalSystem", StringComparison.OrdinalIgnoreCase) &&
                                !newUsername.Equals("NT AUTHORITY\\SYSTEM", StringComparison.OrdinalIgnoreCase))
                            {
                                // Same account-name rules as in the service branch, but here the
                                // result of the grant changes the status text.
                                string accountName = newUsername;
                                if (newUsername.Contains("\\"))
                                {
                                    accountName = newUsername.Split('\\')[1];
                                }

                                bool rightGranted = NativeWindowsService.SecurityUtils.GrantLogonAsBatchJobRight(accountName, computerName);
                                if (rightGranted)
                                {
                                    _logger.LogInformation("Log on as a batch job right granted to {AccountName} on {ComputerName}",
                                        accountName, computerName);
                                    UpdateServiceStatus(service, "Credentials updated successfully", true);
                                }
                                else
                                {
                                    _logger.LogWarning("Failed to grant 'Log on as a batch job' right to {AccountName} on {ComputerName}",
                                        accountName, computerName);

                                    // A failed batch right still finishes with success true; only
                                    // the text tells the user the task may not run.
                                    UpdateServiceStatus(service,
                                        "Credentials updated, but the 'Log on as a batch job' right could not be granted — "
                                        + "the task may fail to run. Grant SeBatchLogonRight to " + accountName + " manually.",
                                        true);
                                }
                            }
                            else
                            {
                                UpdateServiceStatus(service, "Credentials updated successfully", true);
                            }

                            // Counted as a success in all three outcomes above.
                            successCount++;
                        }
                        else
                        {
                            // Any other type is caught below and counted as a failure like any
                            // other per-service error.
                            throw new NotSupportedException($"Service type {service.Type} is not supported");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error updating credentials for {ServiceName} on {ComputerName}",
                            service.DisplayName, computerName);

                        string errorMessage = ex.Message;
                        // Only Win32Exception codes with a hint get extra text. For example,
                        // NativeErrorCode 1057 appends the note about the DOMAIN\name$ format, and
                        // an unmapped code leaves the message unchanged.
                        if (ex is System.ComponentModel.Win32Exception w32 && GetWin32ErrorHint(w32.NativeErrorCode) is { } hint)
                        {
                            errorMessage = $"{ex.Message} {hint}";
                        }

                        UpdateServiceStatus(service, $"Error: {errorMessage}", false);
                        failureCount++;
                    }
                }

                // Restart services if needed
                if (restartRunningServices && servicesToRestart.Count > 0)
                {
                    try
                    {
                        // A single call restarts all queued services together, so the dependency
                        // order can span several of them.
                        await RestartServicesWithDependencies(computerName, servicesToRestart);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error restarting services on {ComputerName}", computerName);
                        // Reached only if RestartServicesWithDependencies itself throws. Start
                        // failures inside it are handled there and are not added to
                        // restartErrorCount.
                        restartErrorCount += servicesToRestart.Count;

                        foreach (var service in servicesToRestart)
                        {
                            UpdateServiceStatus(service, $"Credentials updated but restart failed: {ex.Message}", false);
                        }
                    }
                }

                return Tuple.Create(successCount, failureCount, restartErrorCount);
            }
            finally
            {
                // Disconnect from computer if connection was made
                if (networkConnectionMade)
                {
                    try
                    {
                        // A failure to disconnect is logged as a warning and does not change the
                        // returned counts.
                        _networkConnection.DisconnectFromComputer(computerName);
                        _logger.LogInformation("Disconnected from {ComputerName}", computerName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error disconnecting from {ComputerName}", computerName);
                    }
                }
            }
        }

        /// <summary>
        /// Builds two maps from the live DependentServices of each listed service, stops running
        /// services with their dependents first, then starts the listed services after what they
        /// depend on. For example, with A and B listed and B depending on A: dependencyGraph[A] =
        /// [B] and reverseGraph[B] = [A]. Stopping A stops B first, and the start order is A then
        /// B.
        /// </summary>
        private async Task RestartServicesWithDependencies(string computerName, List<TargetService> services)
        {
            Dictionary<string, TargetService> serviceDict = new();
            Dictionary<string, List<string>> dependencyGraph = new();
            Dictionary<string, List<string>> reverseGraph = new();

            // First build a service dictionary
            foreach (var service in services)
            {
                // Keyed by ServiceName, so when a name is listed twice the later entry wins.
                serviceDict[service.ServiceName] = service;
            }

            // Now analyze dependencies for each service
            foreach (var service in services)
            {
                try
                {
                    // Queries the service control manager on the target computer. If the query
                    // fails, the service gets no graph entries and is treated as having no
                    // dependents.
                    using var sc = new System.ServiceProcess.ServiceController(service.ServiceName, computerName);

                    // Get services that depend on this service
                    var dependentServices = sc.DependentServices;

                    if (!dependencyGraph.ContainsKey(service.ServiceName))
                    {
                        dependencyGraph[service.ServiceName] = new List<string>();
                    }

                    foreach (var dependent in dependentServices)
                    {
                        // Dependents can be services that are not in the list; they are stopped
                        // along with their parent but have no entry in serviceDict.
                        dependencyGraph[service.ServiceName].Add(dependent.ServiceName);

                        // Build reverse dependency graph (which services does this one depend on)
                        if (!reverseGraph.ContainsKey(dependent.ServiceName))
                        {
                            reverseGraph[dependent.ServiceName] = new List<string>();
                        }
                        // Reverse edges come only from the DependentServices of listed services.
                        reverseGraph[dependent.ServiceName].Add(service.ServiceName);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error analyzing dependencies for service {ServiceName} on {ComputerName}",
                        service.ServiceName, computerName);
                }
            }

            // Stop services in order of least dependencies first
            List<System.ServiceProcess.ServiceController> servicesToStop = new();
            // Holds the names whose stop was confirmed. Only these are started again, and it keeps
            // a service reached through two parents from being stopped twice.
            Dictionary<string, bool> stoppedServices = new();

            // Get all services that need stopping
            foreach (var service in services)
            {
                if (service.ServiceState == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    // Services recorded as not running are skipped without a query. Controllers
                    // for services that are really running stay open until they are stopped; the
                    // rest are disposed at once.
                    var sc = new System.ServiceProcess.ServiceController(service.ServiceName, computerName);
                    sc.Refresh(); // Make sure we have the latest status
                    if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        servicesToStop.Add(sc);
                    }
                    else
                    {
                        sc.Dispose();
                    }
                }
            }

            // Stop services
            foreach (var service in servicesToStop)
            {
                // Stops run one at a time; each call first stops that service's dependents.
                await StopServiceWithDependencies(service, dependencyGraph, stoppedServices, computerName);
                service.Dispose();
            }

            // Start services in reverse order
            List<string> startOrder = new();
            // Shared across all roots, so each name appears in startOrder only once.
            HashSet<string> visited = new();

            // Build start order (services with no dependencies first)
            foreach (var service in services)
            {
                if (!visited.Contains(service.ServiceName))
                {
                    BuildStartOrder(service.ServiceName, reverseGraph, visited, startOrder);
                }
            }

            // Start services in the calculated order
            foreach (var serviceName in startOrder)
            {
                // Only services that are both listed and confirmed stopped are started. Dependents
                // stopped along the way that are not listed stay stopped here, as do listed
                // services whose stop failed or timed out.
                if (serviceDict.TryGetValue(serviceName, out var service) && stoppedServices.ContainsKey(serviceName))
                {
                    try
                    {
                        // On success the recorded state is set back to Running. A start failure
                        // marks the service failed but is not added to restartErrorCount.
                        _windowsService.StartService(serviceName, computerName);
                        service.ServiceState = System.ServiceProcess.ServiceControllerStatus.Running;
                        UpdateServiceStatus(service, "Service restarted successfully", true);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error starting service {ServiceName} on {ComputerName}",
                            serviceName, computerName);
                        UpdateServiceStatus(service, $"Credentials updated but restart failed: {ex.Message}", false);
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first: every dependent is stopped before the service itself.
        /// </summary>
        private async Task StopServiceWithDependencies(
            System.ServiceProcess.ServiceController service,
            Dictionary<string, List<string>> dependencyGraph,
            Dictionary<string, bool> stoppedServices,
            string computerName)
        {
            // Skips a service already confirmed stopped. A service whose stop failed is not
            // recorded and can be tried again when reached through another parent.
            if (stoppedServices.ContainsKey(service.ServiceName))
            {
                return;
            }

            // First stop all dependent services
            if (dependencyGraph.TryGetValue(service.ServiceName, out var dependents))
            {
                foreach (var dependentName in dependents)
                {
                    try
                    {
                        // Each dependent gets its own controller, disposed after its recursion. A
                        // failure is logged, and the stop of the parent is still attempted.
                        using var dependentService = new System.ServiceProcess.ServiceController(dependentName, computerName);
                        await StopServiceWithDependencies(dependentService, dependencyGraph, stoppedServices, computerName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error stopping dependent service {ServiceName} on {ComputerName}",
                            dependentName, computerName);
                    }
                }
            }

            // Now stop this service
            try
            {
                _logger.LogInformation("Stopping service {ServiceName} on {ComputerName}",
                    service.ServiceName, computerName);
                service.Stop();
                // WaitForStatus throws a timeout exception after 30 seconds. The catch below logs
                // it, and the service is then not recorded as stopped.
                service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                stoppedServices[service.ServiceName] = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error stopping service {ServiceName} on {ComputerName}",
                    service.ServiceName, computerName);
            }
        }

        /// <summary>
        /// Post-order depth-first walk over reverseGraph: each service is added only after
        /// everything it depends on has been added.
        /// </summary>
        private void BuildStartOrder(
            string serviceName,
            Dictionary<string, List<string>> reverseGraph,
            HashSet<string> visited,
            List<string> startOrder)
        {
            // Marked visited before recursing, so a dependency cycle ends instead of recursing
            // without limit.
            visited.Add(serviceName);

            // First process all services this one depends on
            if (reverseGraph.TryGetValue(serviceName, out var dependencies))
            {
                foreach (var depName in dependencies)
                {
                    if (!visited.Contains(depName))
                    {
                        BuildStartOrder(depName, reverseGraph, visited, startOrder);
                    }
                }
            }

            // Then add this service
            startOrder.Add(serviceName);
        }

        /// <summary>
        /// Returns extra advice that is appended to error messages; unmapped codes return null, so
        /// no text is added.
        /// </summary>
        private static string? GetWin32ErrorHint(int errorCode)
        {
            return errorCode switch
            {
                1069 => "The service could not log on. For gMSA accounts, verify the account is installed on this computer (Test-ADServiceAccount).",
                1057 => "Account name not accepted. For gMSA use the format DOMAIN\\name$ including the trailing $.",
                1326 => "Username or password incorrect.",
                _ => null
            };
        }

        /// <summary>
        /// Single place where a target's status changes. True means Completed, false means Failed,
        /// and null means Processing.
        /// </summary>
        private void UpdateServiceStatus(TargetService service, string status, bool? success)
        {
            service.StatusDisplayText = status;

            if (success.HasValue)
            {
                service.CurrentStatus = success.Value
                    ? TargetService.ProcessingStatus.Completed
                    : TargetService.ProcessingStatus.Failed;
            }
            else
            {
                service.CurrentStatus = TargetService.ProcessingStatus.Processing;
            }

            // A null success is passed to subscribers as false, so they must read CurrentStatus to
            // tell an in-progress target from a failed one. The event runs on whichever thread
            // called this method.
            OnUpdateProgress?.Invoke(service, status, success ?? false);
        }
    }
}
