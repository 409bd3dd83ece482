/*
 * Code-behind for a WPF user control whose constructor only loads its XAML markup.
 */
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using ServiceCredentials.Services;

namespace ServiceCredentials.View.SubViews
{
    /// <summary>
    /// Interaction logic for HomeUserControl.xaml
    /// </summary>
    public partial class HomeUserControl
    {
        public HomeUserControl()
        {
            // Named markup elements stay null until this runs.
            InitializeComponent();
        }
    }
}
