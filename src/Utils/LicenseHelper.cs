using ServiceCredentials.Models;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ServiceCredentials.Utils
{
    /// <summary>
    /// The licence of this user: read from the UserSettings table, registered with the vendor's
    /// licence service at VersionUtils.ServerAddress. Only a licence the service returns is stored.
    /// </summary>
    public class LicenseHelper
    {
        /// <summary>
        /// Outcome of a registration; Message holds the reason when Ok is false.
        /// </summary>
        public record RegisterResult(bool Ok, string? Message);

        /// <summary>
        /// The licence service's answer.
        /// </summary>
        private class ServerAnswer
        {
            public bool Ok { get; set; }
            public string? Message { get; set; }
            public LicenseInfo? License { get; set; }
        }

        private readonly ILogger<LicenseHelper> _log;
        private readonly UserSettingsHelper _settings;

        public LicenseHelper(ILogger<LicenseHelper> logger, UserSettingsHelper settings)
        {
            _log = logger;
            _settings = settings;
        }

        /// <summary>
        /// The stored licence, or one with HaveLicenseData false when none is stored. A trial
        /// past its end date reads as Expired.
        /// </summary>
        public LicenseInfo GetLicenseInfo()
        {
            string? stored = _settings.Read(UserSetting.Option.License);
            if (string.IsNullOrEmpty(stored))
                return new LicenseInfo { HaveLicenseData = false };

            var info = JsonSerializer.Deserialize<LicenseInfo>(stored)!;
            if (info.Mode == LicenseInfo.LicenseMode.Trial && info.LicenseEndDate < DateTime.Now)
                info.Mode = LicenseInfo.LicenseMode.Expired;
            return info;
        }

        public RegisterResult RegisterLicense(string key)
        {
            return Register("license/register", key);
        }

        public RegisterResult RegisterFree()
        {
            return Register("license/free", null);
        }

        private RegisterResult Register(string endpoint, string? key)
        {
            try
            {
                using var client = new HttpClient();
                var request = new { key, userId = GetUserId() };
                using var response = client.PostAsJsonAsync($"{VersionUtils.ServerAddress.TrimEnd('/')}/{endpoint}", request).GetAwaiter().GetResult();
                var answer = response.Content.ReadFromJsonAsync<ServerAnswer>().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode || answer is not { Ok: true, License: not null })
                {
                    return new RegisterResult(false, answer?.Message ?? response.ReasonPhrase);
                }

                answer.License.HaveLicenseData = true;
                _settings.Write(UserSetting.Option.License, JsonSerializer.Serialize(answer.License));
                return new RegisterResult(true, answer.Message);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "License registration failed");
                return new RegisterResult(false, ex.Message);
            }
        }

        /// <summary>
        /// The UserID row, created the way MainViewModel creates it when it is missing.
        /// </summary>
        private string GetUserId()
        {
            string? userId = _settings.Read(UserSetting.Option.UserID);
            if (userId is null)
            {
                userId = Guid.NewGuid().ToString().Replace("-", "");
                _settings.Write(UserSetting.Option.UserID, userId);
            }
            return userId;
        }
    }
}
