using System.Collections.ObjectModel;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ServiceCredentials;

namespace ServiceCredentials.Dialogs;

/// <summary>
/// Container-Element für Active Directory OUs
/// </summary>
public partial class ContainerItem : ObservableObject
{
    /// <summary>
    /// Display text for the node, taken from the LDAP name attribute or, if that is absent, from
    /// the first RDN of the distinguished name.
    /// </summary>
    [ObservableProperty]
    private string name;

    [ObservableProperty]
    private string distinguishedName;

    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// Stays true until this node's children have been fetched. LoadChilds only queries when it is
    /// set, and new nodes start with it so each can be expanded once.
    /// </summary>
    [ObservableProperty]
    private bool isLoadOnDemand = true;

    [ObservableProperty]
    private ObservableCollection<ContainerItem> childContainers = new();
}

/// <summary>
/// ViewModel for the SelectContainerDialog-Window
/// </summary>
public partial class SelectContainerDialogViewModel : DialogViewModelBase
{
    #region Properties and fields
    /// <summary>
    /// Top-level nodes, which Setup fills with the single domain root.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ContainerItem> containers = new();

    [ObservableProperty]
    private ContainerItem selectedContainer;

    [ObservableProperty]
    private string statusMessage = "Ready";

    /// <summary>
    /// The selected org path
    /// </summary>
    public string SelectedPath { get; private set; }

    private string _domainControllerName = string.Empty;
    #endregion

    #region Constructor
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="logger">The ILogger instance</param>
    public SelectContainerDialogViewModel(ILogger<DialogViewModelBase> logger)
        : base(logger)
    {
        DialogTitle = "Select Active Directory Container";
    }
    #endregion

    #region Commands
    [RelayCommand]
    private void LoadChilds()
    {
        // Nodes whose children are already loaded are left alone, so expanding or selecting them
        // again does not query the directory.
        if (SelectedContainer != null && SelectedContainer.IsLoadOnDemand)
        {
            // Clearing first keeps a retry after a failed load from adding duplicate children.
            SelectedContainer.ChildContainers.Clear();
            StatusMessage = $"Loading {SelectedContainer.Name} child containers...";

            try
            {
                using (DirectoryEntry adRoot = new DirectoryEntry($"LDAP://{SelectedContainer.DistinguishedName}"))
                using (DirectorySearcher searcher = new DirectorySearcher(adRoot))
                {
                    // A nonzero page size makes the searcher use paged results, so containers with
                    // many children are not cut off at the server's result limit.
                    searcher.PageSize = 1000;
                    // Only direct children are returned; deeper levels come from later loads of
                    // each child.
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.PropertiesToLoad.AddRange(["name", "distinguishedName", "objectClass"]);
                    // Keeps containers, organizational units and the builtin domain object, and
                    // drops Group Policy containers.
                    searcher.Filter = "(&(|(objectClass=container)(objectClass=organizationalUnit)(objectClass=builtinDomain))(!objectClass=groupPolicyContainer))";

                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            // Entries without a distinguished name are skipped, because later
                            // loads and the selected path are both built from the DN.
                            if (result.Properties.Contains("distinguishedName"))
                            {
                                string name = string.Empty;

                                // Get a name from the "Name" property or from the distinguished name
                                if (result.Properties.Contains("name"))
                                {
                                    name = result.Properties["name"][0].ToString();
                                }
                                else
                                {
                                    name = GetNameFromDN(result.Properties["distinguishedName"][0].ToString());
                                }

                                ContainerItem child = new()
                                {
                                    Name = name,
                                    DistinguishedName = result.Properties["distinguishedName"][0].ToString(),
                                    IsLoadOnDemand = true
                                };
                                SelectedContainer.ChildContainers.Add(child);
                            }
                        }
                    }
                }

                // Mark as loaded
                SelectedContainer.IsLoadOnDemand = false;
                StatusMessage = "Ready";
            }
            catch (System.Exception ex)
            {
                // On failure the load-on-demand flag stays set, so the next attempt queries again;
                // the error text goes to StatusMessage.
                _log.LogError(ex, "Error loading child containers for {DN}", SelectedContainer.DistinguishedName);
                StatusMessage = $"Error: {ex.Message}";
            }
        }
    }
    #endregion

    #region Methods
    /// <summary>
    /// Initializes the AD browser with the default domain
    /// </summary>
    public override void Setup()
    {
        _log.LogDebug("Initializing AD container browser");

        Containers.Clear();
        StatusMessage = "Connecting to Active Directory...";

        // GetCurrentDomain throws when the machine or user is not in a domain; the catch then
        // leaves Containers empty and shows the error.
        try
        {
            // Try to get the current domain
            using System.DirectoryServices.ActiveDirectory.Domain domain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain();
            using (System.DirectoryServices.ActiveDirectory.DomainController domainController = domain.FindDomainController())
            {
                this._domainControllerName = domainController.Name;
            }
            // The root's DN comes from the domain's directory entry, e.g. DC=corp,DC=local, while
            // its display name is the domain's DNS name.
            using (DirectoryEntry domainEntry = domain.GetDirectoryEntry())
            {
                // Create root container for the domain
                ContainerItem rootContainer = new()
                {
                    Name = domain.Name,
                    DistinguishedName = domainEntry.Properties["distinguishedName"].Value.ToString(),
                    IsLoadOnDemand = true
                };

                Containers.Add(rootContainer);
            }

            StatusMessage = "Ready";
        }
        catch (System.Exception ex)
        {
            _log.LogError(ex, "Failed to initialize AD container browser");
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Process data
    /// </summary>
    public override bool SaveData(object window)
    {
        if (SelectedContainer != null)
        {
            // Convert to LDAP format path
            SelectedPath = $"LDAP://{SelectedContainer.DistinguishedName}";
            return true;
        }

        StatusMessage = "Please select a container";
        return false;
    }

    /// <summary>
    /// Extracts the name from an AD distinguished name
    /// </summary>
    private string GetNameFromDN(string dn)
    {
        if (string.IsNullOrEmpty(dn)) return string.Empty;

        try
        {
            // Take the first CN or OU
            var parts = dn.Split(',');
            // Takes the text after '=' in the first RDN: OU=Servers,DC=corp,DC=local yields
            // OU=Servers, '=' sits at index 2, giving Servers. A part such as OU= has nothing
            // after '=', fails the bound check and falls through to the full DN.
            if (parts.Length > 0)
            {
                var firstPart = parts[0];
                var equalsPos = firstPart.IndexOf('=');
                if (equalsPos >= 0 && equalsPos < firstPart.Length - 1)
                {
                    return firstPart.Substring(equalsPos + 1);
                }
            }
        }
        catch (System.Exception ex)
        {
            _log.LogError(ex, "Error parsing distinguished name: {DN}", dn);
        }

        // Fallback: Complete DN
        return dn;
    }
    #endregion
}
