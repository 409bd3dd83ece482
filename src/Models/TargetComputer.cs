using System.ComponentModel.DataAnnotations.Schema;

namespace ServiceCredentials.Models
{
    /// <summary>
    /// A computer whose services and scheduled tasks are managed. An empty Username means the
    /// current login is used to reach it.
    /// </summary>
    public class TargetComputer
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Domain { get; set; } = string.Empty;

        /// <summary>
        /// The plain password, held in memory only.
        /// </summary>
        [NotMapped]
        public string Password { get; set; } = string.Empty;

        /// <summary>
        /// The encrypted password as the database keeps it; empty when it is not stored.
        /// </summary>
        public string StoredPassword { get; set; } = string.Empty;
    }
}
