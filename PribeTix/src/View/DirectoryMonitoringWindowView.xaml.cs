/*
 * Backs a modal notice dialog. OK sets a true dialog result, the close button closes without a
 * result, and the link opens in the default browser. Each handler logs and swallows its own
 * failures.
 */
namespace PribeTix.View
{
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Navigation;

    public partial class DirectoryMonitoringWindowView
    {
        public DirectoryMonitoringWindowView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the link's absolute URI. Any failure is logged and ignored, and the dialog stays
        /// open.
        /// </summary>
        private void DirectoryMonitoringHyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // Shell execution is required, because .NET 6 cannot start a URL as a process
                // without it.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exc)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                // ignore exception
                Logger.Details.Error(exc, "Ignored Exception");
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // On a window shown with ShowDialog, this also closes the window and makes
                // ShowDialog return true. On a non-modal window the setter throws, and the catch
                // below swallows that.
                DialogResult = true;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exc)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                // ignore exception
                Logger.Details.Error(exc, "Ignored Exception");
            }
        }

        /// <summary>
        /// Closes without setting a result, so ShowDialog returns false.
        /// </summary>
        private void CloseButton_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
