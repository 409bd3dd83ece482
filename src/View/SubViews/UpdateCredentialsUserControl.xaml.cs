/*
 * Code-behind for a WPF control that keeps a PasswordBox and the view model's Password in step,
 * manages a reveal toggle, and sizes Syncfusion grid rows to their content. When the DataContext
 * changes, the PropertyChanged subscription moves from the old view model to the new one, which
 * receives the box's current text. View model notices can clear the box, uncheck reveal for a
 * managed service account, or queue a row-height refresh when progress or completion changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ServiceCredentials.ViewModel;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Helpers;

namespace ServiceCredentials.View.SubViews
{
    public partial class UpdateCredentialsUserControl
    {
        /// <summary>
        /// One default options object is reused for every auto-height query.
        /// </summary>
        private readonly GridRowSizingOptions _rowSizingOptions = new GridRowSizingOptions();

        public UpdateCredentialsUserControl()
        {
            InitializeComponent();
            DataContextChanged += UpdateCredentialsUserControl_DataContextChanged;
        }

        private void SfDataGrid_QueryRowHeight(object sender, QueryRowHeightEventArgs e)
        {
            // Rows only grow: with a default height of 24, an auto height of 40 becomes 40, while
            // 18 leaves 24.
            if (sender is SfDataGrid grid
                && grid.GridColumnSizer.GetAutoRowHeight(e.RowIndex, _rowSizingOptions, out double autoHeight, false)
                && autoHeight > e.Height)
            {
                e.Height = autoHeight;
                e.Handled = true;
            }
        }

        private void RefreshGridRowHeights()
        {
            foreach (SfDataGrid grid in FindVisualChildren<SfDataGrid>(this))
            {
                VisualContainer container = GridHelper.GetVisualContainer(grid);
                if (container == null)
                    continue;

                // Clearing cached heights makes the grid raise QueryRowHeight again when it
                // remeasures.
                container.RowHeightManager.Reset();
                container.InvalidateMeasureInfo();
            }
        }

        /// <summary>
        /// Depth-first: each child is yielded before its own descendants, and a match's children
        /// are still searched, so nested grids are found.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int index = 0; index < childCount; index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, index);
                if (child is T match)
                    yield return match;

                foreach (T descendant in FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        private void UpdateCredentialsUserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing the old model stops its changes from reaching this control.
            if (e.OldValue is UpdateCredentialsViewModel oldViewModel)
                oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;

            if (e.NewValue is UpdateCredentialsViewModel newViewModel)
            {
                newViewModel.PropertyChanged += ViewModel_PropertyChanged;
                // The box's current text is pushed in because the view model starts without it.
                newViewModel.Password = pwdBox.Password;
            }
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Password"
                && sender is UpdateCredentialsViewModel passwordViewModel
                && string.IsNullOrEmpty(passwordViewModel.Password)
                && !string.IsNullOrEmpty(pwdBox.Password))
            {
                pwdBox.Password = string.Empty;
            }

            if (e.PropertyName == "ManagedServiceAccount"
                && sender is UpdateCredentialsViewModel accountViewModel
                && accountViewModel.ManagedServiceAccount
                && revealToggle.IsChecked == true)
            {
                revealToggle.IsChecked = false;
            }

            if (e.PropertyName == "ProgressValue" || e.PropertyName == "IsComplete")
                Dispatcher.BeginInvoke(new Action(RefreshGridRowHeights), DispatcherPriority.Background);
        }

        private void pwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is UpdateCredentialsViewModel viewModel)
                viewModel.Password = pwdBox.Password;
        }

        private void revealToggle_Checked(object sender, RoutedEventArgs e)
        {
            pwdBox.Visibility = Visibility.Collapsed;
            pwdTextBox.Visibility = Visibility.Visible;
        }

        private void revealToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            // The masked box takes the view model's current value on hiding, with null shown as
            // empty.
            if (DataContext is UpdateCredentialsViewModel viewModel)
                pwdBox.Password = viewModel.Password ?? string.Empty;

            pwdTextBox.Visibility = Visibility.Collapsed;
            pwdBox.Visibility = Visibility.Visible;
        }
    }
}
