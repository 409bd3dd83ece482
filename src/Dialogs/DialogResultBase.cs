namespace ServiceCredentials.Dialogs;

/// <summary>
/// Result of a dialog window: Save or Cancel.
/// </summary>
public class DialogResultBase
{
    public DialogResult DialogResult { get; set; }
}
