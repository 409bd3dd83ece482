/*
 * Builds the window's left vertical menu by hand, driven by events from the MainViewModel held in
 * DataContext. The constructor subscribes to that model's new-tab and remove-tab events. Each new
 * tab becomes a StackPanel named "TAB_" plus the view model id, holding a menu radio button and a
 * close button, both bound to the model's commands with that id as parameter. Removal finds the
 * panel by the same name. Load and tab-switch handlers set flags on the model.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using ButtonAdv = Syncfusion.Windows.Tools.Controls.ButtonAdv;
using Primitives = System.Windows.Controls.Primitives;
using System.Windows.Markup;
using ServiceCredentials.ViewModel;

namespace ServiceCredentials.View
{
    /// <summary>
    /// default windows app in charge of read/write operations against Windows Services
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // After this call DataContext must already hold a MainViewModel, because the casts
            // below dereference it and would throw otherwise.
            InitializeComponent();

            // subscribers
            ((MainViewModel)DataContext).OnNewTab += MainWindow_OnNewTab;
            ((MainViewModel)DataContext).OnRemoveTab += MainWindow_OnRemoveTab;
        }


        /// <summary>
        /// removal of the new tab in the left vertical menu
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainWindow_OnRemoveTab(object? sender, RemoveTabEventArgs e)
        {
            StackPanel? stackPanel = null;

            // get the stackpanel
            foreach (StackPanel stackpanel in actionMenuPanel.Children)
            {
                // The name built in MainWindow_OnNewTab is the lookup key, so an id of 5 finds the
                // panel named "TAB_5"; if two panels share a name, only the first is removed.
                if (stackpanel.Name == "TAB_" + e.ActionViewModelId.ToString())
                {
                    stackPanel = stackpanel;
                    // Leaves the loop before removing, since changing Children while enumerating
                    // it would break the enumerator.
                    break;
                }
            }

            if (stackPanel != null)
                actionMenuPanel.Children.Remove(stackPanel);
        }


        /// <summary>
        /// creates a new tab in the left vertical menu
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainWindow_OnNewTab(object? sender, NewTabEventArgs e)
        {
            StackPanel stackPanel = new StackPanel();
            // This name is the only link between a menu entry and its view model id;
            // MainWindow_OnRemoveTab relies on it to find the entry again.
            stackPanel.Name = "TAB_" + e.ViewModelId.ToString();
            stackPanel.Orientation = Orientation.Horizontal;

            // The shared "menu" group lets only one tab radio button be checked at a time.
            RadioButton radioButton = new RadioButton
            {
                GroupName = "menu",
                Margin = new Thickness(3, 3, 0, 0),
                BorderBrush = Brushes.Transparent,
                Background = Brushes.Transparent,
                Style = (Style)FindResource(typeof(Primitives.ToggleButton)),
                Width = 70
            };

            string resourceUri = "/ServiceCredentials;component/View/SubViews/Images/new-profile.png";
            // GenerateReport tabs get the folder icon; every other button type keeps the
            // new-profile icon.
            if(e.ButtonType == ButtonTypes.GenerateReport)
            {
                resourceUri = "/ServiceCredentials;component/View/SubViews/Images/folder-19.png";
            }

            var stack = new StackPanel();
            var image = new Image
            {
                Source = new BitmapImage(new Uri(resourceUri, UriKind.Relative)),
                Height = 25
            };
            var textBlock = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Text = e.TabName
            };
            stack.Children.Add(image);
            stack.Children.Add(textBlock);

            radioButton.Content = stack;
            // The binding Source is set explicitly to the window's DataContext because the button
            // is created in code.
            Binding binding = new Binding("SwitchActiveActionsAsyncCommand")
            {
                Source = this.DataContext
            };
            // The id tells the switch command which tab's view model to activate.
            radioButton.CommandParameter = e.ViewModelId;
            radioButton.SetBinding(Primitives.ButtonBase.CommandProperty, binding);

            ButtonAdv closeBtn = new ButtonAdv
            {
                SmallIcon = new BitmapImage(new Uri("/ServiceCredentials;component/View/SubViews/Images/Close2.png", UriKind.Relative)),
                SizeMode = SizeMode.Normal,
                Margin = new Thickness(0, 3, 0, 0),
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                Width = 22
            };

            Binding closeBinding = new Binding("CloseTabCommand")
            {
                Source = this.DataContext
            };
            // The same id tells the close command which tab to close.
            closeBtn.CommandParameter = e.ViewModelId;
            closeBtn.SetBinding(Primitives.ButtonBase.CommandProperty, closeBinding);

            stackPanel.Children.Add(radioButton);
            stackPanel.Children.Add(closeBtn);
            actionMenuPanel.Children.Add(stackPanel);

            // Scrolls so the newly added entry at the bottom of the menu is visible.
            actionMenuScrollViewer.ScrollToBottom();

            // Checking the new button selects it and, through the group, unchecks the previously
            // active tab.
            radioButton.IsChecked = true;
            // Hands the label TextBlock back to the event raiser through the event args.
            e.MenuText = textBlock;
        }


        /// <summary>
        /// handler to detect tab switches to refresh UI caches
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TabControlExt_SelectedItemChangedEvent(object sender, SelectedItemChangedEventArgs e)
        {
            // Runs only when switching away from an earlier selection, not on the first selection.
            if (e.OldSelectedItem != null)
            {
                // done to refresh old comboboxes
                if (this.DataContext is MainViewModel mainViewModel)
                    mainViewModel.IsLoading = false;
            }
        }

        /// <summary>
        /// end load event, put wait in readiness
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((MainViewModel)this.DataContext).MainFormLoaded = true;
        }
    }
}
