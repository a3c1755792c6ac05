/*
 * Confirmation dialog that parents itself to the application's main window: Delete sets
 * DialogResult to true, which closes a window shown with ShowDialog, while the close button closes
 * it without setting a result, so ShowDialog returns false.
 */
using System;
using System.Reflection;
using System.Windows;
using PribeTix.ViewModel;

namespace PribeTix.View
{
    public partial class DeleteDirectoryWindowView : Window
    {
        public DeleteDirectoryWindowView()
        {
            // Set before InitializeComponent, so the owner is already in place when the XAML is
            // loaded.
            Owner = Application.Current.MainWindow;
            InitializeComponent();
        }

        private void DeleteButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // Setting DialogResult throws InvalidOperationException when the window was not
                // opened with ShowDialog; that is caught below and only logged.
                DialogResult = true;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(GetType().Name + "." +MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
