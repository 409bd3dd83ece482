// Stand-in for the unserved Syncfusion package: the tab control, button, tree view and progress bar
// the program uses, built on WPF's own controls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Tools.Controls")]
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Grid")]

namespace Syncfusion.Windows.Tools.Controls;

public class SelectedItemChangedEventArgs : EventArgs
{
    public object? OldSelectedItem { get; init; }
}

public delegate void SelectedItemChangedEventHandler(object sender, SelectedItemChangedEventArgs e);

/// <summary>
/// A TabControl that reports each change of its selected item with the item it replaces.
/// </summary>
public class TabControlExt : TabControl
{
    public event SelectedItemChangedEventHandler? SelectedItemChangedEvent;

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);
        if (e.OriginalSource == this)
        {
            SelectedItemChangedEvent?.Invoke(this, new SelectedItemChangedEventArgs
            {
                OldSelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null
            });
        }
    }
}

public enum SizeMode
{
    Small,
    Normal,
    Large
}

/// <summary>
/// A Button that shows its SmallIcon as its content; SizeMode sets the icon's edge length.
/// </summary>
public class ButtonAdv : Button
{
    public static readonly DependencyProperty SmallIconProperty = DependencyProperty.Register(
        nameof(SmallIcon), typeof(ImageSource), typeof(ButtonAdv), new PropertyMetadata(null, OnIconChanged));

    public static readonly DependencyProperty SizeModeProperty = DependencyProperty.Register(
        nameof(SizeMode), typeof(SizeMode), typeof(ButtonAdv), new PropertyMetadata(SizeMode.Normal, OnIconChanged));

    public ImageSource? SmallIcon
    {
        get => (ImageSource?)GetValue(SmallIconProperty);
        set => SetValue(SmallIconProperty, value);
    }

    public SizeMode SizeMode
    {
        get => (SizeMode)GetValue(SizeModeProperty);
        set => SetValue(SizeModeProperty, value);
    }

    private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var button = (ButtonAdv)d;
        double edge = button.SizeMode switch { SizeMode.Small => 12, SizeMode.Large => 32, _ => 16 };
        button.Content = button.SmallIcon == null ? null : new Image { Source = button.SmallIcon, Width = edge, Height = edge };
    }
}

public class LoadonDemandEventArgs : RoutedEventArgs
{
    public LoadonDemandEventArgs(RoutedEvent routedEvent, TreeViewItemAdv item) : base(routedEvent, item)
    {
        TreeViewItem = item;
    }

    public TreeViewItemAdv TreeViewItem { get; }
}

public delegate void LoadonDemandEventHandler(object sender, LoadonDemandEventArgs args);

/// <summary>
/// A TreeView whose nodes are TreeViewItemAdv. LoadOnDemand is raised when a node whose
/// children are not loaded yet is expanded; SelectedTreeItem is the selected item, bindable both ways.
/// </summary>
public class TreeViewAdv : TreeView
{
    public static readonly RoutedEvent LoadOnDemandEvent = EventManager.RegisterRoutedEvent(
        nameof(LoadOnDemand), RoutingStrategy.Bubble, typeof(LoadonDemandEventHandler), typeof(TreeViewAdv));

    public static readonly DependencyProperty SelectedTreeItemProperty = DependencyProperty.Register(
        nameof(SelectedTreeItem), typeof(object), typeof(TreeViewAdv),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public event LoadonDemandEventHandler LoadOnDemand
    {
        add => AddHandler(LoadOnDemandEvent, value);
        remove => RemoveHandler(LoadOnDemandEvent, value);
    }

    public object? SelectedTreeItem
    {
        get => GetValue(SelectedTreeItemProperty);
        set => SetValue(SelectedTreeItemProperty, value);
    }

    protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
    {
        base.OnSelectedItemChanged(e);
        SelectedTreeItem = e.NewValue;
    }

    protected override DependencyObject GetContainerForItemOverride() => new TreeViewItemAdv();

    protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeViewItemAdv;
}

/// <summary>
/// A tree node that can show its expander before it has children (IsLoadOnDemand) and asks its
/// tree to load them when it is expanded.
/// </summary>
public class TreeViewItemAdv : TreeViewItem
{
    public static readonly DependencyProperty IsLoadOnDemandProperty = DependencyProperty.Register(
        nameof(IsLoadOnDemand), typeof(bool), typeof(TreeViewItemAdv),
        new PropertyMetadata(false, (d, e) => ((TreeViewItemAdv)d).ShowExpander()));

    public bool IsLoadOnDemand
    {
        get => (bool)GetValue(IsLoadOnDemandProperty);
        set => SetValue(IsLoadOnDemandProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        ShowExpander();
    }

    private void ShowExpander()
    {
        if (GetTemplateChild("Expander") is UIElement expander)
        {
            // A local value outranks the template's "no items, no expander" trigger.
            if (IsLoadOnDemand)
                expander.Visibility = Visibility.Visible;
            else
                expander.ClearValue(VisibilityProperty);
        }
    }

    protected override void OnExpanded(RoutedEventArgs e)
    {
        base.OnExpanded(e);
        if (IsLoadOnDemand)
            RaiseEvent(new LoadonDemandEventArgs(TreeViewAdv.LoadOnDemandEvent, this));
    }

    protected override DependencyObject GetContainerForItemOverride() => new TreeViewItemAdv();

    protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeViewItemAdv;
}

/// <summary>
/// A ProgressBar; the program shows it indeterminate while it is busy.
/// </summary>
public class SfLinearProgressBar : ProgressBar
{
}
