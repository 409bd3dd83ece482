using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.ServiceProcess;

namespace ServiceCredentials.Models
{
    /// <summary>
    /// A Windows service or scheduled task found on a computer. For a task, DisplayName holds the
    /// task path. The status members change while an update runs, so they raise property changes.
    /// </summary>
    public partial class TargetService : ObservableObject
    {
        public enum ServiceType
        {
            Service,
            ScheduledTask
        }

        public enum ProcessingStatus
        {
            Pending,
            Processing,
            Completed,
            Failed
        }

        public int Id { get; set; }
        public string ComputerName { get; set; } = string.Empty;
        public string ServiceName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public ServiceType Type { get; set; }
        public string TypeDisplayText => Type == ServiceType.ScheduledTask ? "Scheduled Task" : "Service";
        public string RunningAs { get; set; } = string.Empty;

        /// <summary>
        /// Only services have a state; a task keeps the default and shows an empty text.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(StateDisplayText))]
        private ServiceControllerStatus serviceState;

        public string StateDisplayText => Type == ServiceType.Service ? ServiceState.ToString() : string.Empty;

        [ObservableProperty]
        private string statusDisplayText = string.Empty;

        [ObservableProperty]
        private ProcessingStatus currentStatus;

        /// <summary>
        /// The custom credentials of the computer, used for the IPC$ session.
        /// </summary>
        public string UsernameUsed { get; set; } = string.Empty;
        public string DomainUsed { get; set; } = string.Empty;

        /// <summary>
        /// Held in memory only, never written to the database.
        /// </summary>
        [NotMapped]
        public string PasswordUsed { get; set; } = string.Empty;
    }
}
