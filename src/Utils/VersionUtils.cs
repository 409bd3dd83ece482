using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace ServiceCredentials.Utils
{
    /// <summary>
    /// The program's version, its data folder and the update request to the vendor's server.
    /// </summary>
    public static class VersionUtils
    {
        /// <summary>
        /// Address of the vendor's licence and update server; App sets it from settings.json.
        /// </summary>
        public static string ServerAddress { get; set; } = "https://www.syverio.example";

        /// <summary>
        /// The program's folder under the user's local application data, created when missing.
        /// </summary>
        public static string GetLocalAppDataFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ServiceCredentials");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The running assembly's version, such as "26.9.8.0".
        /// </summary>
        public static string GetCurrentVersionNumber()
        {
            return typeof(VersionUtils).Assembly.GetName().Version!.ToString();
        }

        /// <summary>
        /// The file version info of the running assembly, or null when it has no file.
        /// </summary>
        public static FileVersionInfo? GetCurrentVersionInfo()
        {
            string location = typeof(VersionUtils).Assembly.Location;
            return string.IsNullOrEmpty(location) ? null : FileVersionInfo.GetVersionInfo(location);
        }

        /// <summary>
        /// Asks the update service for the newest version and returns its answer, the JSON of a
        /// NewVersionInfo. Throws when the server cannot be reached or refuses.
        /// </summary>
        public static string SendRequest(string currentVersion, string userId, bool isPro)
        {
            using var client = new HttpClient();
            string url = $"{ServerAddress.TrimEnd('/')}/update?version={Uri.EscapeDataString(currentVersion)}" +
                $"&userid={Uri.EscapeDataString(userId)}&pro={(isPro ? "true" : "false")}";
            return client.GetStringAsync(url).GetAwaiter().GetResult();
        }
    }
}
