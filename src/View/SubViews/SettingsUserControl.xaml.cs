/*
 * Code-behind for a WPF user control whose constructor does nothing beyond loading its XAML
 * markup.
 */
using System.DirectoryServices.AccountManagement;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ServiceCredentials.Services;

namespace ServiceCredentials.View.SubViews;

/// <summary>
/// Interaction logic for SettingsUserControl.xaml
/// </summary>
public partial class SettingsUserControl
{
    public SettingsUserControl()
    {
        // Creates the controls declared in the markup.
        InitializeComponent();
    }
}
