/*
 * Plain data holder for one user account's names and directory identifiers, with no logic of its
 * own.
 */
namespace ServiceCredentials.Dialogs;

/// <summary>
/// User account information model
/// </summary>
public class UserAccountInfo
{
    public string Name { get; set; }
    public string SamAccountName { get; set; }
    public string DomainAccount { get; set; }
    public string UserPrincipalName { get; set; }
    public string DistinguishedName { get; set; }
}
