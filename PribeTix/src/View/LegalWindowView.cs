/*
 * Shows the program name and installed version in the legal window and opens its hyperlinks in the
 * system's default handler. At construction, the version text goes into an Info object that
 * becomes the window's data context. Link failures are logged and ignored, so the window stays
 * open.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;

namespace PribeTix.View
{
    /// <summary>
    /// Interaktionslogik für LegalWindowView.xaml
    /// </summary>
    public partial class LegalWindowView : Window
    {
        /// <summary>
        /// Can read _progName even though it is declared lower down, because static fields are set
        /// before any instance initializer runs.
        /// </summary>
        private readonly Info _info = new()
        {
            LegalVersionText = _progName + " " + CommonVars.Instance.InstalledVersion
        };

        public LegalWindowView()
        {
            InitializeComponent();
            // Set after InitializeComponent, so the bindings resolve against the already-filled
            // Info instance.
            DataContext = _info;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // UseShellExecute lets the operating system choose the handler for the URI, for
                // example the default browser for an https link.
                var processStartInfo = new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true };
                Process.Start(processStartInfo);
                // Marks the navigation handled so the Hyperlink does not also try to navigate on
                // its own.
                e.Handled = true;

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        private static readonly string _progName = "Belegtransfer";
    }

    /// <summary>
    /// Info holds the version text for binding. It raises no change notification, so only the value
    /// present when the binding is read is shown.
    /// </summary>
    public class Info
    {
        private string _legalVersionText;
        public string LegalVersionText { get => _legalVersionText; set => _legalVersionText = value; }
    }
}
