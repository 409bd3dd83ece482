using ServiceCredentials.Database;
using ServiceCredentials.Models;

namespace ServiceCredentials.Utils
{
    /// <summary>
    /// The user settings, each kept in the UserSettings table under its own option.
    /// </summary>
    public class UserSettingsHelper
    {
        private readonly SQLiteDbContext _db;

        public UserSettingsHelper(SQLiteDbContext dbContext)
        {
            _db = dbContext;
        }

        /// <summary>
        /// On unless it was switched off.
        /// </summary>
        public bool AutoUpdateCheck
        {
            get => Read(UserSetting.Option.AutoUpdateCheck) != bool.FalseString;
            set => Write(UserSetting.Option.AutoUpdateCheck, value.ToString());
        }

        /// <summary>
        /// Null until a folder is chosen.
        /// </summary>
        public string? DebugPath
        {
            get => Read(UserSetting.Option.DebugPath);
            set => Write(UserSetting.Option.DebugPath, value);
        }

        /// <summary>
        /// On unless it was switched off.
        /// </summary>
        public bool StoreCredentialsInDatabase
        {
            get => Read(UserSetting.Option.StoreCredentialsInDatabase) != bool.FalseString;
            set => Write(UserSetting.Option.StoreCredentialsInDatabase, value.ToString());
        }

        public string? Read(UserSetting.Option option)
        {
            return _db.UserSettings.Find(option)?.Value;
        }

        /// <summary>
        /// Stores the value under the option; null removes it.
        /// </summary>
        public void Write(UserSetting.Option option, string? value)
        {
            var setting = _db.UserSettings.Find(option);
            if (value is null)
            {
                if (setting is not null)
                    _db.UserSettings.Remove(setting);
            }
            else if (setting is null)
            {
                _db.UserSettings.Add(new UserSetting { Id = option, Value = value });
            }
            else
            {
                setting.Value = value;
            }
            _db.SaveChanges();
        }
    }
}
