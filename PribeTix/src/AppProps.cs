/*
 * Holds only auto-properties with no logic, so a new instance starts at 0, false and null until
 * the stored JSON fills it in.
 */
namespace PribeTix
{
    /// <summary>
    /// Window position and user choices of the main window, kept as DATA\DirListWinProps.json.
    /// </summary>
    public class AppProps
    {
        /// <summary>
        /// These four are doubles, the same type as a WPF window's Left, Top, Width and Height.
        /// </summary>
        public double DirectoryListWindowLeft { get; set; }
        public double DirectoryListWindowTop { get; set; }
        public double DirectoryListWindowWidth { get; set; }
        public double DirectoryListWindowHeigth { get; set; }
        public bool DirectoryListWindowMaximized { get; set; }
        public bool ShowMonitoringWindowOnClosing { get; set; }
        public bool ShowMonitoringWindowOnMonitoringStart { get; set; }
        public bool TurnOnAutomaticUploadOnLogin { get; set; }
        public bool IsInTray { get; set; }
        public bool ShowProtocolItemsGrouped { get; set; }
        public bool DesktopShortcutAlreadyRenamed { get; set; }
        /// <summary>
        /// Nullable, so an unset value stays null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? RemindMeAfter7DaysDateTime { get; set; }
    }
}
