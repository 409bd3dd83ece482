/*
 * Backs a dialog that looks up user accounts by a search term and lets the user pick one.
 * SearchUsers clears the list and runs one of two searches. A domain search also adds managed
 * service accounts when that option is on; otherwise the local accounts of ComputerName are
 * searched. Each search runs on a pool thread and adds results through the UI dispatcher, because
 * Users is bound to the view. SaveData refuses to finish while no account is selected.
 */
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ServiceCredentials.Dialogs;

[SupportedOSPlatform("windows")]
public partial class UserBrowserViewModel : DialogViewModelBase
{
    /// <summary>
    /// Bound to the view; the search workers add to it only through the dispatcher.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<UserAccountInfo> users = [];
    
    [ObservableProperty]
    private UserAccountInfo? selectedUser;
    
    [ObservableProperty]
    private string searchText = string.Empty;
    
    [ObservableProperty]
    private bool isSearching;
    
    [ObservableProperty]
    private string statusMessage = "Ready to search";
    
    [ObservableProperty]
    private bool isLocalMode;
    
    /// <summary>
    /// Domain mode is the default. If both flags are false, SearchUsers takes the local path.
    /// </summary>
    [ObservableProperty]
    private bool isDomainMode = true;
    
    /// <summary>
    /// Used only in local mode; it defaults to this machine.
    /// </summary>
    [ObservableProperty]
    private string computerName = Environment.MachineName;
    
    /// <summary>
    /// Affects only domain searches, where it adds gMSA and MSA accounts.
    /// </summary>
    [ObservableProperty]
    private bool includeServiceAccounts = true;

    public UserBrowserViewModel(ILogger<DialogViewModelBase> logger) : base(logger)
    {
        DialogTitle = "Select User Account";
    }

    [RelayCommand]
    private async Task SearchUsers()
    {
        // Blank terms are rejected before the list is cleared, so earlier results stay visible.
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            StatusMessage = "Please enter a search term";
            return;
        }

        StatusMessage = "Searching...";
        IsSearching = true;
        Users.Clear();

        try
        {
            if (IsDomainMode)
            {
                await SearchDomainUsers();
            }
            else
            {
                await SearchLocalUsers(ComputerName);
            }
            
            // Each Add went through Dispatcher.Invoke, which waits until the add is done. So after
            // the await, the count includes every result.
            StatusMessage = $"Found {Users.Count} users";
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Error searching for users");
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // Set in finally so that the busy state ends even when a search throws.
            IsSearching = false;
        }
    }

    private async Task SearchLocalUsers(string machineName)
    {
        // Directory enumeration blocks, so it runs on a pool thread.
        await Task.Run(() =>
        {
            try
            {
                // The WinNT provider lists the computer's users, groups and other objects as
                // children. The schema check below keeps only users.
                using var entry = new DirectoryEntry($"WinNT://{machineName},computer");
                foreach (DirectoryEntry child in entry.Children)
                {
                    // This is a case-insensitive substring match; for example, the term "adm"
                    // matches "Administrator".
                    if (child.SchemaClassName == "User" && 
                        child.Name.ToLower().Contains(SearchText.ToLower()))
                    {
                        // Falls back to the account name when FullName is unset.
                        var displayName = child.Properties["FullName"].Value?.ToString() ?? child.Name;
                        
                        // Invoke waits for the add, so child is still undisposed when the lambda
                        // reads its Name and Path.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Users.Add(new UserAccountInfo
                            {
                                Name = displayName,
                                SamAccountName = child.Name,
                                DomainAccount = $"{machineName}\\{child.Name}",
                                UserPrincipalName = $"{child.Name}@{machineName}",
                                DistinguishedName = child.Path
                            });
                        });
                    }
                    // Every enumerated child is disposed, whether it matched or not.
                    child.Dispose();
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error searching local users on {ComputerName}", machineName);
                // Rethrown so that SearchUsers shows the error in the status text.
                throw;
            }
        });
    }

    /// <summary>
    /// Binds to the domain of the user running the program, whose name prefixes each
    /// DomainAccount. The Name wildcard matches the text anywhere in the name, and disabled
    /// accounts are excluded.
    /// </summary>
    private async Task SearchDomainUsers()
    {
        await Task.Run(() =>
        {
            using var context = new PrincipalContext(ContextType.Domain);
            
            // Create a UserPrincipal for searching
            using var searchPrincipal = new UserPrincipal(context)
            {
                Name = $"*{SearchText}*",
                Enabled = true
            };

            using var searcher = new PrincipalSearcher(searchPrincipal);
            
            using var results = searcher.FindAll();
            foreach (UserPrincipal result in results)
            {
                if (result != null)
                {
                    try
                    {
                        // Stays null if the underlying object is not a DirectoryEntry, and then
                        // DistinguishedName is null.
                        var entry = result.GetUnderlyingObject() as DirectoryEntry;
                        var distinguishedName = entry?.Properties["distinguishedName"].Value as string;
                        
                        var samAccountName = result.SamAccountName;
                        var displayName = result.DisplayName;
                        var upn = result.UserPrincipalName;
                        // The prefix is the running user's domain, not the found account's. For
                        // example, a running user in CORP who finds jdoe gets CORP\jdoe.
                        var domainName = Environment.UserDomainName;
                        var domainAccountName = $"{domainName}\\{samAccountName}";

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Users.Add(new UserAccountInfo
                            {
                                Name = displayName ?? samAccountName,
                                SamAccountName = samAccountName,
                                DomainAccount = domainAccountName,
                                UserPrincipalName = upn,
                                DistinguishedName = distinguishedName
                            });
                        });
                    }
                    catch (Exception ex)
                    {
                        // A failure on one result is logged and skipped, so the rest still load.
                        _log.LogError(ex, "Error processing user {User}", result.Name);
                    }
                    // Disposed even after a failure, since the catch does not rethrow.
                    result.Dispose();
                }
            }

            // Add managed service accounts (gMSA / MSA) that don't appear
            // in the standard UserPrincipal search.
            if (IncludeServiceAccounts)
            {
                // A failure here is only logged, and the user accounts already added stay in the
                // list.
                try
                {
                    SearchDomainServiceAccounts(Environment.UserDomainName);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Error searching for gMSA/MSA service accounts");
                }
            }
        });
    }

    /// <summary>
    /// Runs synchronously on the pool thread of SearchDomainUsers. domainPart only prefixes
    /// DomainAccount; the query itself goes to the default naming context.
    /// </summary>
    private void SearchDomainServiceAccounts(string domainPart)
    {
        // Escaping makes filter characters match literally, so "a*b" becomes "a\2ab" instead of
        // adding a wildcard.
        var escapedSearch = EscapeLdapSearchFilter(SearchText);

        var ldapFilter =
            "(&(|(objectClass=msDS-GroupManagedServiceAccount)(objectClass=msDS-ManagedServiceAccount))" +
            $"(sAMAccountName=*{escapedSearch}*))";

        using var rootEntry = new DirectoryEntry(); // default naming context
        using var searcher = new DirectorySearcher(rootEntry, ldapFilter);
        // Only these attributes are fetched, so any other attribute read from a result would come
        // back empty.
        searcher.PropertiesToLoad.Add("sAMAccountName");
        searcher.PropertiesToLoad.Add("name");
        searcher.PropertiesToLoad.Add("distinguishedName");
        searcher.PropertiesToLoad.Add("description");
        searcher.PropertiesToLoad.Add("objectClass");

        using var results = searcher.FindAll();
        foreach (SearchResult result in results)
        {
            try
            {
                var samAccountName = GetFirstProperty(result, "sAMAccountName");
                // Results without a sAMAccountName are skipped, because there is no account name
                // to build from.
                if (string.IsNullOrEmpty(samAccountName))
                {
                    continue;
                }

                var name = GetFirstProperty(result, "name");
                var distinguishedName = GetFirstProperty(result, "distinguishedName");
                var objectClass = result.Properties["objectClass"];
                // objectClass holds the whole class chain, so the gMSA class is looked for
                // anywhere in it rather than at one position.
                var isGmsa = objectClass.Cast<object>()
                                        .Any(c => string.Equals(
                                            c?.ToString(),
                                            "msDS-GroupManagedServiceAccount",
                                            StringComparison.OrdinalIgnoreCase));

                // The suffix tells the two kinds apart in the list; for example, a gMSA named
                // svc-web$ shows as "svc-web$ (gMSA)".
                var typeSuffix = isGmsa ? " (gMSA)" : " (MSA)";
                var domainAccountName = $"{domainPart}\\{samAccountName}";

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Users.Add(new UserAccountInfo
                    {
                        Name = (string.IsNullOrEmpty(name) ? samAccountName : name) + typeSuffix,
                        SamAccountName = samAccountName,
                        DomainAccount = domainAccountName,
                        UserPrincipalName = string.Empty,
                        DistinguishedName = distinguishedName
                    });
                });
            }
            catch (Exception ex)
            {
                // One unreadable result is logged and skipped.
                _log.LogError(ex, "Error processing service account search result");
            }
        }
    }

    /// <summary>
    /// Returns the first value as text. It gives an empty string when the attribute has no values
    /// or its first value is null.
    /// </summary>
    private static string GetFirstProperty(SearchResult result, string propertyName)
    {
        var collection = result.Properties[propertyName];
        return collection.Count > 0 ? collection[0]?.ToString() ?? string.Empty : string.Empty;
    }

    private static string EscapeLdapSearchFilter(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Per RFC 4515, escape the special LDAP filter characters.
        var sb = new System.Text.StringBuilder(value.Length);
        // Each special character becomes a backslash plus its two-digit hex code, and others pass
        // through; for example, "a(b)" becomes "a\28b\29".
        foreach (var c in value)
        {
            switch (c)
            {
                case '*':
                    sb.Append("\\2a");
                    break;
                case '(':
                    sb.Append("\\28");
                    break;
                case ')':
                    sb.Append("\\29");
                    break;
                case '\\':
                    sb.Append("\\5c");
                    break;
                case '\0':
                    sb.Append("\\00");
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Only checks that an account is chosen; the choice itself stays in SelectedUser.
    /// </summary>
    public override bool SaveData(object? owner)
    {
        if (SelectedUser == null)
        {
            StatusMessage = "Please select a user";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Setting either mode to true clears the other, while setting one to false leaves the other
    /// unchanged.
    /// </summary>
    partial void OnIsDomainModeChanged(bool value)
    {
        // Clearing IsLocalMode fires its handler with false, which does nothing, so the two
        // handlers do not loop.
        if (value) IsLocalMode = false;
    }

    partial void OnIsLocalModeChanged(bool value)
    {
        if (value) IsDomainMode = false;
    }
}
