/*
 * Keeps the main window's single-instance lock and its exit codes; every member is private, so
 * only other parts of this class use them.
 */
namespace PribeTix.View
{
    using System.Threading;
    using System.Windows;

    /// <inheritdoc cref="Window" />
    /// <inheritdoc cref="System.Windows.Markup.IComponentConnector" />
    /// <inheritdoc cref="System.Windows.Markup.IStyleConnector" />
    public partial class DirectoryListWindowView : Window
    {
        /// <summary>
        /// The current account's domain SID is appended, so all accounts of one domain derive the
        /// same mutex name.
        /// </summary>
        private static readonly string SingleInstanceMutexName = "F3577926-EF57-433C-ADD6-4E2ED9FB1727" +
                                                                 System.Security.Principal.WindowsIdentity.GetCurrent().User.AccountDomainSid;

        private static Mutex _singleInstanceMutex = null;

        private enum PribeTixExitCodes
        {
            ExitOnly = 0,
            ExitAndSetupAndRestart = 99,
            ExitAndRestart = 77
        }
    }
}
