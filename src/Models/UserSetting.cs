using System.ComponentModel.DataAnnotations.Schema;

namespace ServiceCredentials.Models
{
    /// <summary>
    /// One user setting, stored as text under its option.
    /// </summary>
    public class UserSetting
    {
        public enum Option
        {
            UserID,
            AutoUpdateCheck,
            DebugPath,
            StoreCredentialsInDatabase,
            License
        }

        /// <summary>
        /// The option is the key as it is; the database generates no value for it.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public Option Id { get; set; }

        public string Value { get; set; } = string.Empty;
    }
}
