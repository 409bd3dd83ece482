using ServiceCredentials;

namespace ServiceCredentials.Dialogs;

/// <summary>
/// Ergebnis des SelectContainerDialog-Fensters
/// </summary>
public class SelectContainerDialogResult : DialogResultBase
{
    #region Eigenschaften
    /// <summary>
    /// Der ausgewählte Pfad zum Active Directory Container
    /// </summary>
    public string ContainerPath { get; set; }
    #endregion
}
