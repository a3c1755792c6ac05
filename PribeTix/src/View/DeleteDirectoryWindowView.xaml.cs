/*
 * Small confirmation dialog owned by the main window. The delete button ends it with DialogResult
 * true, while the cancel and close buttons end it without a true result.
 */
using System;
using System.Reflection;
using System.Windows;

namespace PribeTix.View
{
    public partial class DeleteDirectoryWindowView : Window
    {
        public DeleteDirectoryWindowView()
        {
            Owner = Application.Current.MainWindow;
            InitializeComponent();
        }
        private void DeleteButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // This works only when the window was opened with ShowDialog; otherwise the
                // InvalidOperationException is logged and the window stays open.
                DialogResult = true;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
