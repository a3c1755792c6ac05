/*
 * Shows the injected view model as the window's data context and, however the window is closed,
 * calls UpdateAutomaticUpload on it.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using PribeTix.ViewModel;

namespace PribeTix.View
{
    public partial class CreateDirectoryWindowView : Window
    {
        private readonly ICreateDirectoryNavigationWindowViewModel _createDirectoryWindowViewModel;

        public CreateDirectoryWindowView(
            ICreateDirectoryNavigationWindowViewModel createDirectoryWindowViewModel
            )
        {
            // Set before InitializeComponent so bindings created while the markup loads resolve
            // against the view model at once.
            DataContext = createDirectoryWindowViewModel;
            _createDirectoryWindowViewModel = createDirectoryWindowViewModel;
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CreateDirectoryWindowView_OnClosed(object sender, EventArgs e)
        {
            try
            {
                _createDirectoryWindowViewModel.UpdateAutomaticUpload();
            }
            catch (Exception exception)
            {
                // A failure in UpdateAutomaticUpload is logged and swallowed, so the window still
                // finishes closing.
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }
    }
}
