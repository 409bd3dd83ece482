using ServiceCredentials.Models;
using ServiceCredentials.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace ServiceCredentials.View.SubViews
{
    public partial class TaskDetailsUserControl : UserControl
    {
        public TaskDetailsUserControl()
        {
            InitializeComponent();
            this.DataContextChanged += TaskDetailsUserControl_DataContextChanged;
        }

        private void TaskDetailsUserControl_DataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // Only TaskDetailsViewModel contexts are wired. Other contexts leave the box
            // untouched.
            if(e.NewValue is TaskDetailsViewModel)
            {
                // The password box is cleared so a previous context's password is not shown. The
                // handler is detached meanwhile, so the clear leaves the new model's password, and
                // is attached once.
                PasswordBox.PasswordChanged -= PasswordBox_PasswordChanged;
                PasswordBox.Password = string.Empty;
                PasswordBox.PasswordChanged += PasswordBox_PasswordChanged;
            }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs args)
        {
            // DataContext is read at the time of each change, so the current view model
            // receives the password.
            TaskDetailsViewModel? viewModel = this.DataContext as TaskDetailsViewModel;
            if(viewModel != null)
                viewModel.UpdateParams.Password = PasswordBox.Password;
        }
    }
}
