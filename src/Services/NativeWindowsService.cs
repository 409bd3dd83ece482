/*
 * Wraps the Win32 service control manager and LSA calls that read a service's logon account,
 * change it, start a service, check credentials and grant logon rights on a named computer. The
 * two native service calls go through WithService. It opens the manager and then the service with
 * the access asked for, runs one action on the service handle, and closes both handles even when
 * the action throws. Native failures surface as a Win32Exception built from the last error, which
 * the SetLastError imports preserve. The nested SecurityUtils works through static members; its
 * constructor only stores the logger they share.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;

namespace ServiceCredentials.Services
{
    /// <summary>
    /// Reads and changes the Windows services of a computer through its service control manager
    /// (advapi32). Failures throw Win32Exception with the Windows error code.
    /// </summary>
    public class NativeWindowsService
    {
        /// <summary>
        /// These are access masks and a marker passed to the imports; SERVICE_NO_CHANGE tells
        /// ChangeServiceConfig to leave a numeric field as it is.
        /// </summary>
        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint SERVICE_QUERY_CONFIG = 0x0001;
        private const uint SERVICE_CHANGE_CONFIG = 0x0002;
        private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig(IntPtr service, uint serviceType, uint startType, uint errorControl,
            string? binaryPathName, string? loadOrderGroup, IntPtr tagId, string? dependencies,
            string? serviceStartName, string? password, string? displayName);

        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryServiceConfig(IntPtr service, IntPtr serviceConfig, uint bufferSize, out uint bytesNeeded);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Sequential layout mirrors the fixed part of the native config record. Its string fields
        /// are marshalled from pointers that lie in the same buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct QUERY_SERVICE_CONFIG
        {
            public uint dwServiceType;
            public uint dwStartType;
            public uint dwErrorControl;
            public string lpBinaryPathName;
            public string lpLoadOrderGroup;
            public uint dwTagId;
            public string lpDependencies;
            public string lpServiceStartName;
            public string lpDisplayName;
        }

        private readonly ILogger<NativeWindowsService> _logger;

        public NativeWindowsService(ILogger<NativeWindowsService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Sets the account and password the service logs on as, changing nothing else. A null
        /// password (a gMSA) is passed as such.
        /// </summary>
        public void UpdateServiceCredentials(string serviceName, string computerName, string username, string? password)
        {
            WithService(serviceName, computerName, SERVICE_CHANGE_CONFIG, service =>
            {
                // SERVICE_NO_CHANGE for the type, start and error-control fields and null for the
                // path, group, dependencies and display name leave those settings untouched, so
                // only the start name and password change.
                if (!ChangeServiceConfig(service, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE,
                        null, null, IntPtr.Zero, null, username, password, null))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // This value only satisfies WithService's Func signature, and
                // UpdateServiceCredentials discards it.
                return true;
            });
            _logger.LogInformation("Service {ServiceName} on {ComputerName} now logs on as {Username}", serviceName, computerName, username);
        }

        /// <summary>
        /// The account the service logs on as.
        /// </summary>
        public string GetServiceAccount(string serviceName, string computerName)
        {
            return WithService(serviceName, computerName, SERVICE_QUERY_CONFIG, service =>
            {
                // This first call passes no buffer; its result is ignored and it is used only to
                // get in bytesNeeded the size of the record plus its strings.
                QueryServiceConfig(service, IntPtr.Zero, 0, out uint bytesNeeded);
                IntPtr buffer = Marshal.AllocHGlobal((int)bytesNeeded);
                try
                {
                    if (!QueryServiceConfig(service, buffer, bytesNeeded, out _))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    // PtrToStructure copies the strings into managed memory, so freeing the buffer
                    // afterwards leaves the result intact; a null start name is returned as empty.
                    return Marshal.PtrToStructure<QUERY_SERVICE_CONFIG>(buffer).lpServiceStartName ?? string.Empty;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            });
        }

        /// <summary>
        /// Starts the service and waits up to 30 seconds for it to run; throws when it cannot.
        /// </summary>
        public void StartService(string serviceName, string computerName)
        {
            // Unlike the config calls, this goes through ServiceController, and disposing it
            // releases its handles.
            using var controller = new ServiceController(serviceName, computerName);
            controller.Start();
            // If the service is not Running within 30 seconds, WaitForStatus throws a
            // System.ServiceProcess.TimeoutException.
            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        }

        private static T WithService<T>(string serviceName, string computerName, uint access, Func<IntPtr, T> action)
        {
            // Only connect access is asked of the manager; the access the action needs is
            // requested on the service handle.
            IntPtr scManager = OpenSCManager(computerName, null, SC_MANAGER_CONNECT);
            if (scManager == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                IntPtr service = OpenService(scManager, serviceName, access);
                if (service == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                try
                {
                    // Both finally blocks run whether the action returns or throws, closing the
                    // service handle first and then the manager.
                    return action(service);
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(scManager);
            }
        }

        /// <summary>
        /// Checks credentials and grants logon rights through LogonUser and the LSA. Its static
        /// members log through the logger given to the last constructed instance.
        /// </summary>
        public class SecurityUtils
        {
            private const int LOGON32_LOGON_NETWORK = 3;
            private const int LOGON32_PROVIDER_DEFAULT = 0;
            private const uint POLICY_CREATE_ACCOUNT = 0x00000010;
            private const uint POLICY_LOOKUP_NAMES = 0x00000800;

            /// <summary>
            /// Every static member shares this logger. It stays null until an instance is
            /// constructed, and until then the ?. calls below log nothing.
            /// </summary>
            private static ILogger? _logger;

            [DllImport("advapi32.dll", EntryPoint = "LogonUserW", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern bool LogonUser(string username, string? domain, string password, int logonType, int logonProvider, out IntPtr token);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool CloseHandle(IntPtr handle);

            [DllImport("advapi32.dll", EntryPoint = "LookupAccountNameW", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern bool LookupAccountName(string? systemName, string accountName, byte[]? sid, ref uint sidSize,
                StringBuilder? referencedDomainName, ref uint domainNameSize, out int use);

            [DllImport("advapi32.dll")]
            private static extern uint LsaOpenPolicy(ref LSA_UNICODE_STRING systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes,
                uint desiredAccess, out IntPtr policyHandle);

            [DllImport("advapi32.dll")]
            private static extern uint LsaAddAccountRights(IntPtr policyHandle, byte[] accountSid, LSA_UNICODE_STRING[] userRights, uint countOfRights);

            [DllImport("advapi32.dll")]
            private static extern uint LsaClose(IntPtr policyHandle);

            [DllImport("advapi32.dll")]
            private static extern int LsaNtStatusToWinError(uint status);

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct LSA_UNICODE_STRING
            {
                public ushort Length;
                public ushort MaximumLength;
                public string Buffer;
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct LSA_OBJECT_ATTRIBUTES
            {
                public int Length;
                public IntPtr RootDirectory;
                public IntPtr ObjectName;
                public uint Attributes;
                public IntPtr SecurityDescriptor;
                public IntPtr SecurityQualityOfService;
            }

            public SecurityUtils(ILogger logger)
            {
                _logger = logger;
            }

            /// <summary>
            /// A network logon with the credentials. False with the Win32 error in logonError when
            /// it fails; 0 there when the logon could not be tried at all.
            /// </summary>
            public static bool ValidateCredentials(string domain, string account, string password, out int logonError)
            {
                logonError = 0;
                try
                {
                    // An empty domain is passed as null. A network logon is enough to test the
                    // password without opening an interactive session.
                    if (LogonUser(account, string.IsNullOrEmpty(domain) ? null : domain, password,
                            LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out IntPtr token))
                    {
                        // Only whether the logon succeeded matters, so the token is closed at
                        // once.
                        CloseHandle(token);
                        return true;
                    }
                    logonError = Marshal.GetLastWin32Error();
                }
                catch (Exception ex)
                {
                    // When the call throws, logonError stays 0, which separates this case from a
                    // refused logon that sets a nonzero code.
                    _logger?.LogWarning(ex, "Could not validate credentials for {Domain}\\{Account}", domain, account);
                }
                return false;
            }

            public static bool GrantLogonAsServiceRight(string accountName, string computerName)
            {
                return GrantRight(accountName, computerName, "SeServiceLogonRight");
            }

            public static bool GrantLogonAsBatchJobRight(string accountName, string computerName)
            {
                return GrantRight(accountName, computerName, "SeBatchLogonRight");
            }

            /// <summary>
            /// Looks up the account's SID, opens the computer's LSA policy and adds one right. A
            /// failure at any step is logged and returned as false instead of being thrown, so
            /// callers of both Grant methods only see the bool.
            /// </summary>
            private static bool GrantRight(string accountName, string computerName, string right)
            {
                IntPtr policy = IntPtr.Zero;
                try
                {
                    byte[] sid = LookupSid(accountName, computerName);
                    var systemName = ToLsaString(computerName);
                    // The object attributes are left all zero, as LsaOpenPolicy takes them.
                    var attributes = new LSA_OBJECT_ATTRIBUTES();
                    uint status = LsaOpenPolicy(ref systemName, ref attributes, POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES, out policy);
                    // The LSA calls return an NTSTATUS, where 0 is success; LsaNtStatusToWinError
                    // turns any other status into the Win32 code for the exception.
                    if (status != 0)
                    {
                        throw new Win32Exception(LsaNtStatusToWinError(status));
                    }
                    // The rights array holds exactly one entry, which is why the count passed is
                    // 1.
                    status = LsaAddAccountRights(policy, sid, [ToLsaString(right)], 1);
                    if (status != 0)
                    {
                        throw new Win32Exception(LsaNtStatusToWinError(status));
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Could not grant {Right} to {AccountName} on {ComputerName}", right, accountName, computerName);
                    return false;
                }
                finally
                {
                    // The policy handle is closed only if LsaOpenPolicy produced one, including
                    // when the add step failed after the open succeeded.
                    if (policy != IntPtr.Zero)
                    {
                        LsaClose(policy);
                    }
                }
            }

            private static byte[] LookupSid(string accountName, string computerName)
            {
                uint sidSize = 0;
                uint domainSize = 0;
                // This sizing call has null buffers, so it fails; its only use is to fill sidSize
                // and domainSize with the sizes the second call needs.
                LookupAccountName(computerName, accountName, null, ref sidSize, null, ref domainSize, out _);
                var sid = new byte[sidSize];
                var domain = new StringBuilder((int)domainSize);
                // The domain buffer must be supplied to the call, but its contents are not used
                // afterwards.
                if (!LookupAccountName(computerName, accountName, sid, ref sidSize, domain, ref domainSize, out _))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return sid;
            }

            private static LSA_UNICODE_STRING ToLsaString(string value)
            {
                // Length counts bytes without the terminator and MaximumLength counts bytes with
                // it. For example, "SeServiceLogonRight" has 19 characters, giving 38 and 40. The
                // ushort casts hold strings of up to 32766 characters.
                return new LSA_UNICODE_STRING
                {
                    Buffer = value,
                    Length = (ushort)(value.Length * sizeof(char)),
                    MaximumLength = (ushort)((value.Length + 1) * sizeof(char))
                };
            }
        }
    }
}
