/*
 * Code-behind for a WPF panel; construction only loads its XAML-declared layout.
 */
using System.ServiceProcess;
using System.Windows;
using Syncfusion.UI.Xaml.Grid;
using ServiceCredentials.Services;

namespace ServiceCredentials.View.SubViews;

public partial class ServiceDiscoveryPanel
{
    public ServiceDiscoveryPanel()
    {
        // Builds the markup's element tree.
        InitializeComponent();
    }
}
