/*
 * Code-behind for the container picker. When the tree asks to load a node on demand, that item is
 * marked selected before LoadChildsCommand runs, since the command works on the view model's
 * SelectedContainer.
 */
using Syncfusion.Windows.Tools.Controls;
using ServiceCredentials;

namespace ServiceCredentials.Dialogs;

/// <summary>
/// Interaktionslogik für SelectContainerDialogWindow.xaml
/// </summary>
public partial class SelectContainerDialogWindow : Window
{
    #region Konstruktor
    /// <summary>
    /// Konstruktor
    /// </summary>
    public SelectContainerDialogWindow()
    {
        InitializeComponent();
    }
    #endregion

    #region Events
    private void TreeViewAdv_LoadOnDemand(object sender, LoadonDemandEventArgs args)
    {
        if (args.TreeViewItem is not null)
        {
            args.TreeViewItem.IsSelected = true;
            SelectContainerDialogViewModel viewModel = ((SelectContainerDialogViewModel)this.DataContext);
            viewModel.LoadChildsCommand.Execute(null);
        }
    }
    #endregion
}
