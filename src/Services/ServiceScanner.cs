/*
 * Builds the rows for one computer: first each Windows service, with its logon account from
 * NativeWindowsService and its current state, then each scheduled task from TaskSchedulerService.
 * When the computer has a username, an IPC$ session is opened before reading. A finally block
 * closes that session afterwards, so it does not outlive the scan even when reading fails and the
 * exception propagates.
 */
using ServiceCredentials.Models;
using System.ServiceProcess;

namespace ServiceCredentials.Services
{
    /// <summary>
    /// Finds the services and scheduled tasks of a computer with the account each runs as. With
    /// custom credentials the computer is reached through an IPC$ session opened for the scan.
    /// </summary>
    public class ServiceScanner
    {
        private readonly ILogger<ServiceScanner> _logger;
        private readonly NativeWindowsService _windowsService;
        private readonly TaskSchedulerService _taskSchedulerService;
        private readonly NetworkConnectionManager _networkConnection;

        public ServiceScanner(
            ILogger<ServiceScanner> logger,
            NativeWindowsService windowsService,
            TaskSchedulerService taskSchedulerService,
            NetworkConnectionManager networkConnection)
        {
            _logger = logger;
            _windowsService = windowsService;
            _taskSchedulerService = taskSchedulerService;
            _networkConnection = networkConnection;
        }

        /// <summary>
        /// Throws when the computer cannot be read.
        /// </summary>
        public List<TargetService> ScanComputer(TargetComputer computer)
        {
            // With no username the current login is used and nothing is opened. connected is also
            // false when ConnectToComputer returns false, so the finally block closes only a
            // session this call opened.
            bool connected = !string.IsNullOrEmpty(computer.Username)
                && _networkConnection.ConnectToComputer(computer.Name, computer.Username, computer.Password, computer.Domain);
            try
            {
                var found = new List<TargetService>();
                foreach (ServiceController controller in ServiceController.GetServices(computer.Name))
                {
                    // Each ServiceController returned by GetServices is disposed once its row is
                    // built.
                    using (controller)
                    {
                        // GetServiceAccount opens the service manager again for every service, and
                        // an exception from it ends the whole scan.
                        var service = NewRow(computer, TargetService.ServiceType.Service, controller.ServiceName, controller.DisplayName,
                            _windowsService.GetServiceAccount(controller.ServiceName, computer.Name));
                        service.ServiceState = controller.Status;
                        found.Add(service);
                    }
                }

                foreach (var task in _taskSchedulerService.GetScheduledTasks(computer.Name))
                {
                    // For a task, the path goes into DisplayName and no state is set, so
                    // StateDisplayText stays empty.
                    found.Add(NewRow(computer, TargetService.ServiceType.ScheduledTask, task.Name, task.Path, task.Account));
                }

                _logger.LogInformation("{Count} services and tasks found on {ComputerName}", found.Count, computer.Name);
                return found;
            }
            finally
            {
                if (connected)
                {
                    _networkConnection.DisconnectFromComputer(computer.Name);
                }
            }
        }

        private static TargetService NewRow(TargetComputer computer, TargetService.ServiceType type, string name, string displayName, string runningAs)
        {
            // Every row gets the computer's username, domain and in-memory password alongside its
            // name.
            return new TargetService
            {
                ComputerName = computer.Name,
                Type = type,
                ServiceName = name,
                DisplayName = displayName,
                RunningAs = runningAs,
                UsernameUsed = computer.Username,
                DomainUsed = computer.Domain,
                PasswordUsed = computer.Password
            };
        }
    }
}
