using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ServiceCredentials.Services
{
    /// <summary>
    /// Credentials are tested by connecting to the remote IPC$ share without a local device name.
    /// Failures are logged and reported as false; no method here throws.
    /// </summary>
    public class NetworkConnectionManager
    {
        private readonly ILogger<NetworkConnectionManager> _logger;
        
        // Network connection functions
        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2")]
        private static extern int WNetAddConnection2(
            NETRESOURCE lpNetResource,
            string lpPassword,
            string lpUsername,
            int dwFlags);
            
        [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2")]
        private static extern int WNetCancelConnection2(
            string lpName,
            int dwFlags,
            bool fForce);
            
        // Network connection constants
        private const int RESOURCETYPE_ANY = 0;
        private const int RESOURCETYPE_DISK = 1;
        private const int CONNECT_INTERACTIVE = 8;
        private const int CONNECT_PROMPT = 16;
        private const int CONNECT_UPDATE_PROFILE = 1;
        
        // Success codes
        private const int ERROR_SUCCESS = 0;
        /// <summary>
        /// ConnectToComputer treats these codes as success, alongside ERROR_SUCCESS.
        /// </summary>
        private const int ERROR_ALREADY_ASSIGNED = 85;
        private const int ERROR_DEVICE_ALREADY_REMEMBERED = 1202;
        
        public NetworkConnectionManager(ILogger<NetworkConnectionManager> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Establishes a network connection to a remote computer using the specified credentials.
        /// </summary>
        /// <param name="computerName">The name of the target computer.</param>
        /// <param name="username">The username for authentication.</param>
        /// <param name="password">The password for authentication.</param>
        /// <param name="domain">The domain name (optional).</param>
        /// <returns>True if the connection was successful, false otherwise.</returns>
        public bool ConnectToComputer(string computerName, string username, string password, string domain = "")
        {
            try
            {
                // If domain is specified, combine domain and username
                string fullUsername = username;
                
                // Only prepend domain if username doesn't already contain a domain separator
                if (!string.IsNullOrEmpty(domain) && !username.Contains("\\"))
                {
                    fullUsername = $"{domain}\\{username}";
                }
                
                // Connect to the IPC$ share to test access
                string remoteName = $"\\\\{computerName}\\IPC$";
                
                // Create NETRESOURCE structure for the connection
                var netResource = new NETRESOURCE
                {
                    dwType = RESOURCETYPE_ANY,
                    lpRemoteName = remoteName
                };
                
                // Attempt to establish the network connection
                int result = WNetAddConnection2(netResource, password, fullUsername, 0);
                
                // Check if connection was successful
                if (result == ERROR_SUCCESS || result == ERROR_ALREADY_ASSIGNED || result == ERROR_DEVICE_ALREADY_REMEMBERED)
                {
                    _logger.LogInformation("Successfully connected to {ComputerName} using {Username}", computerName, fullUsername);
                    return true;
                }
                else
                {
                    // Throw Win32Exception to get meaningful error message
                    throw new Win32Exception(result);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to connect to {ComputerName}", computerName);
                // Non-success Win32 codes end here too, so the caller sees only false and the
                // detail is in the log.
                return false;
            }
        }
        
        /// <summary>
        /// Disconnects from a remote computer's shared resource.
        /// </summary>
        /// <param name="computerName">The name of the target computer.</param>
        /// <param name="force">Whether to force disconnection even if resources are in use.</param>
        /// <returns>True if disconnection was successful, false otherwise.</returns>
        public bool DisconnectFromComputer(string computerName, bool force = false)
        {
            try
            {
                // Prepare remote name for IPC$ share to disconnect from
                string remoteName = $"\\\\{computerName}\\IPC$";
                
                // Attempt to cancel the network connection
                int result = WNetCancelConnection2(remoteName, CONNECT_UPDATE_PROFILE, force);
                
                // Check if disconnect operation was successful
                if (result == ERROR_SUCCESS)
                {
                    _logger.LogInformation("Successfully disconnected from {ComputerName}", computerName);
                    return true;
                }
                else
                {
                    // Throw Win32Exception to get meaningful error message
                    throw new Win32Exception(result);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to disconnect from {ComputerName}", computerName);
                return false;
            }
        }

        /// <summary>
        /// Tests whether the specified credentials can access a remote computer.
        /// </summary>
        /// <param name="computerName">The name of the target computer.</param>
        /// <param name="username">The username for authentication.</param>
        /// <param name="password">The password for authentication.</param>
        /// <param name="domain">The domain name (optional).</param>
        /// <returns>True if credentials are valid and access is granted, false otherwise.</returns>
        public bool TestCredentials(string computerName, string username, string password, string domain = "")
        {
            // The disconnect is forced and its result ignored, so a failed disconnect still
            // returns true. If the connection already existed, this also removes that existing
            // connection.
            try
            {
                // Connect once to test if credentials work
                if (ConnectToComputer(computerName, username, password, domain))
                {
                    // Disconnect to clean up
                    DisconnectFromComputer(computerName, true);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Represents the NETRESOURCE structure used for network resource operations.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class NETRESOURCE
        {
            /// <summary>
            /// This is declared as a class with sequential layout so it marshals by reference, as
            /// WNetAddConnection2 expects. The field order must match the native structure. With no
            /// CharSet given, strings marshal as ANSI.
            /// </summary>
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }
    }
}
