/*
 * Decides whether a computer may retrieve a group managed service account's password by comparing
 * two SID sets read from Active Directory. It reads the account's msDS-GroupMSAMembership security
 * descriptor and keeps the SIDs of its allow entries. It then gathers the computer account's own
 * SID plus its tokenGroups SIDs and reports authorized when the two sets share any SID. Lookups
 * that find nothing, and any exception, give a result marked CouldNotVerify with IsAuthorized left
 * false, so callers must check that flag before treating the result as a denial.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ServiceCredentials.Services
{
    /// <summary>
    /// Validates whether a group Managed Service Account (gMSA) is authorized
    /// (PrincipalsAllowedToRetrieveManagedPassword / msDS-GroupMSAMembership)
    /// for a specific computer in Active Directory.
    /// </summary>
    public class GmsaValidationService
    {
        private readonly ILogger<GmsaValidationService> _logger;

        public GmsaValidationService(ILogger<GmsaValidationService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Checks whether the given gMSA can retrieve the managed password on the computer.
        /// </summary>
        public GmsaValidationResult ValidateGmsaOnComputer(string gmsaAccountName, string computerName)
        {
            try
            {
                // A domain prefix is cut at the first backslash and the rest trimmed, so
                // DOM\svcweb$ is searched as svcweb$. A null account name throws here and ends in
                // the catch below as CouldNotVerify.
                var samAccountName = gmsaAccountName;
                var domainSeparator = samAccountName.IndexOf('\\');
                if (domainSeparator >= 0)
                    samAccountName = samAccountName.Substring(domainSeparator + 1);
                samAccountName = samAccountName.Trim();

                var allowedSids = GetAllowedPrincipalSids(samAccountName);
                // Null means the account was not found or its attribute was unreadable; an empty
                // list, from a descriptor with no allow entries, is not null and continues, ending
                // as not authorized.
                if (allowedSids == null)
                {
                    return new GmsaValidationResult
                    {
                        CouldNotVerify = true,
                        Message = $"Could not read the authorization list for gMSA '{gmsaAccountName}'. The account may not exist or its msDS-GroupMSAMembership attribute is not readable."
                    };
                }

                var computerSids = GetComputerSids(computerName);
                // An empty computer list is treated like a failed lookup, because with no SIDs to
                // compare the check would always come out as a denial.
                if (computerSids == null || computerSids.Count == 0)
                {
                    return new GmsaValidationResult
                    {
                        CouldNotVerify = true,
                        Message = $"Could not resolve the Active Directory computer object or group membership for '{computerName}'. gMSA authorization could not be verified."
                    };
                }

                // One shared SID is enough, so a grant through a group matches when that group
                // appears in the computer's tokenGroups; if the allowed list holds only a group's
                // SID and the computer belongs to that group, the result is true.
                var isAuthorized = computerSids.Any(sid => allowedSids.Contains(sid));

                return new GmsaValidationResult
                {
                    IsAuthorized = isAuthorized,
                    Message = isAuthorized
                        ? $"gMSA '{gmsaAccountName}' is authorized on {computerName}."
                        : $"gMSA '{gmsaAccountName}' is not authorized on {computerName}."
                };
            }
            catch (Exception ex)
            {
                // Any directory or parsing exception is logged and turned into a CouldNotVerify
                // result, so this method does not throw to its caller.
                _logger.LogError(ex, "Error validating gMSA {Account} on {ComputerName}", gmsaAccountName, computerName);
                return new GmsaValidationResult
                {
                    CouldNotVerify = true,
                    Message = $"Could not verify gMSA authorization for '{gmsaAccountName}' on {computerName}: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Returns null when the account is missing or its attribute is absent or not binary.
        /// Otherwise it returns the SIDs of access-allowed CommonAce entries only; deny entries and
        /// object-type entries are skipped, so a deny entry never removes a SID.
        /// </summary>
        private List<SecurityIdentifier> GetAllowedPrincipalSids(string samAccountName)
        {
            // A DirectoryEntry with no path binds to the default naming context of the current
            // domain, so the search covers that domain.
            using var entry = new DirectoryEntry();
            using var searcher = new DirectorySearcher(entry)
            {
                Filter = $"(&(objectClass=msDS-GroupManagedServiceAccount)(sAMAccountName={EscapeLdap(samAccountName)}))"
            };
            // Only this attribute is requested, so the result carries nothing else from the
            // account.
            searcher.PropertiesToLoad.Add("msDS-GroupMSAMembership");

            var result = searcher.FindOne();
            if (result == null)
            {
                _logger.LogWarning("gMSA {SamAccountName} not found in Active Directory", samAccountName);
                return null;
            }

            var membershipValues = result.Properties["msDS-GroupMSAMembership"];
            if (membershipValues.Count == 0 || !(membershipValues[0] is byte[] ntSecurityDescriptor))
            {
                _logger.LogWarning("gMSA {SamAccountName} has no readable msDS-GroupMSAMembership attribute", samAccountName);
                return null;
            }

            // The two false arguments read the bytes as a non-container, non-directory-object
            // descriptor, and offset 0 parses it from the start of the array.
            var descriptor = new CommonSecurityDescriptor(false, false, ntSecurityDescriptor, 0);
            var sids = new List<SecurityIdentifier>();
            if (descriptor.DiscretionaryAcl != null)
            {
                var enumerator = descriptor.DiscretionaryAcl.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    if (enumerator.Current is CommonAce ace && ace.AceType == AceType.AccessAllowed)
                    {
                        sids.Add(ace.SecurityIdentifier);
                    }
                }
            }
            return sids;
        }

        private List<SecurityIdentifier> GetComputerSids(string computerName)
        {
            // Normalize: strip any FQDN, ensure machine account ends with '$'
            var shortName = computerName.Split('.')[0];
            var machineAccount = shortName.EndsWith("$") ? shortName : shortName + "$";

            using var entry = new DirectoryEntry();
            using var searcher = new DirectorySearcher(entry)
            {
                Filter = $"(&(objectClass=computer)(sAMAccountName={EscapeLdap(machineAccount)}))"
            };
            searcher.PropertiesToLoad.Add("distinguishedName");
            searcher.PropertiesToLoad.Add("objectSid");

            var result = searcher.FindOne();
            if (result == null)
            {
                _logger.LogWarning("Computer object {SamAccountName} not found in Active Directory", machineAccount);
                return null;
            }

            var sids = new List<SecurityIdentifier>();

            // The computer's own SID
            var objectSidValues = result.Properties["objectSid"];
            // The computer's own SID is listed first so that a grant naming the computer directly
            // also matches.
            if (objectSidValues.Count > 0 && objectSidValues[0] is byte[] objectSidBytes)
            {
                sids.Add(new SecurityIdentifier(objectSidBytes, 0));
            }

            // The computer's tokenGroups (transitive group memberships from AD)
            using var computerEntry = result.GetDirectoryEntry();
            try
            {
                // tokenGroups is computed by the directory on request, so it must be asked for by
                // name through RefreshCache before it can be read; it holds the computer's
                // transitive group SIDs.
                computerEntry.RefreshCache(new[] { "tokenGroups" });
                foreach (byte[] tokenBytes in computerEntry.Properties["tokenGroups"])
                {
                    sids.Add(new SecurityIdentifier(tokenBytes, 0));
                }
            }
            catch (Exception tokenEx)
            {
                // This failure is only logged; the list keeps the computer's own SID, so a grant
                // made only through a group would then report not authorized.
                _logger.LogWarning(tokenEx, "Could not read tokenGroups for computer {ComputerName}", computerName);
            }

            return sids;
        }

        /// <summary>
        /// Each of the five special filter characters is replaced by a backslash and its two-digit
        /// hex code, and all others are copied, so web(1)* becomes web\281\29\2a. The single pass
        /// means backslashes added here are never escaped again.
        /// </summary>
        private static string EscapeLdap(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var builder = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '*':
                        builder.Append("\\2a");
                        break;
                    case '(':
                        builder.Append("\\28");
                        break;
                    case ')':
                        builder.Append("\\29");
                        break;
                    case '\0':
                        builder.Append("\\00");
                        break;
                    case '\\':
                        builder.Append("\\5c");
                        break;
                    default:
                        builder.Append(c);
                        break;
                }
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// Result of validating a gMSA authorization for a specific computer.
    /// </summary>
    public class GmsaValidationResult
    {
        /// <summary>
        /// Stays false whenever CouldNotVerify is true, so false alone does not mean the computer
        /// was refused.
        /// </summary>
        public bool IsAuthorized { get; set; }
        public bool CouldNotVerify { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
