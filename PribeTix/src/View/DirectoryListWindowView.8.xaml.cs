/*
 * Code-behind for the directory list window that moves settings into the view model, starts its
 * background tasks, keeps a single running instance and manages showing and hiding the window from
 * the tray icon. The constructor stores the injected services, makes the view model the
 * DataContext and subscribes to login-name changes. During initialization the window restores its
 * saved geometry and flags from AppProps, starts the view model's tasks and applies TLS and OS
 * checks. Once the native window handle exists, it installs a message hook, enforces a single
 * instance with a mutex or lock file, builds the tray icon menu, starts the login and cleans the
 * temp folder. Later handlers rely on _viewModel and _appProps, which are first set during
 * initialization.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using PribeTix;
using Serilog;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls.Primitives;

namespace PribeTix.View
{
    /// <summary>
    /// Interaction logic for DirectoryListWindowView.xaml
    /// </summary>
    public partial class DirectoryListWindowView : Window
    {
        #region Private Members

        private readonly PribeTix.Model.IAppDataService _appDataService;
        private readonly PribeTix.Model.IDirectoryService _directoryService;
        private readonly AppSettings _appSettings;
        /// <summary>
        /// The same instance becomes the DataContext, and _viewModel later holds it cast to the
        /// concrete view model type.
        /// </summary>
        private readonly PribeTix.ViewModel.IDirectoryListWindowViewModel _directoryListWindowViewModel;
        private readonly IServiceProvider _serviceProvider;

        //Lock File Instance for preventing multiple instances of BTTN
        private FileStream _lockStream;
        /// <summary>
        /// Null until the Initialized handler casts the DataContext, so handlers that use
        /// NotifyIcon must run after that point.
        /// </summary>
        private PribeTix.ViewModel.DirectoryListWindowViewModel _viewModel;
        /// <summary>
        /// Tracks rows whose details were switched on through ToggleDetails; a row is added on each
        /// show and its first occurrence is removed on each hide.
        /// </summary>
        private System.Collections.Generic.List<System.Windows.Controls.DataGridRow> _dataGridRowsWithVisibleDetails;

        private ITestSettings _testSettings;

        /// <summary>
        /// Always assigned in the Initialized handler, either as loaded settings or as a new
        /// default instance, so the source-initialized handler can read it without a null check.
        /// </summary>
        private AppProps _appProps;

        /// <summary>
        /// Holds the same ManualResetEvent instance that the view model exposes as
        /// StopUploadSignal, taken once in the constructor.
        /// </summary>
        private readonly ManualResetEvent _stopUploadSignal;

        /// <summary>
        /// Captures whatever override cursor is active when the field is initialized;
        /// BelegeSenden_OnClick overwrites it before each send.
        /// </summary>
        private Cursor _previousCursor = Mouse.OverrideCursor;

        #endregion

        #region Initialization
        public DirectoryListWindowView(PribeTix.Model.IDirectoryService directoryService,
                                        IOptions<AppSettings> appSettings,
                                        PribeTix.Model.IAppDataService appDataService,
                                        PribeTix.ViewModel.IDirectoryListWindowViewModel directoryListWindowViewModel,
                                        IServiceProvider serviceProvider,
                                        ITestSettings testSettings)
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=CTOR_ENTRY");
            _directoryService = directoryService;
            _appSettings = appSettings.Value;
            _appDataService = appDataService;
            _directoryListWindowViewModel = directoryListWindowViewModel;
            _serviceProvider = serviceProvider;
            DataContext = directoryListWindowViewModel;
            // Runs before InitializeComponent, so the directory service is started with the view
            // model before any XAML-driven handler of this window executes.
            _directoryService.InitializeAndStartUp(directoryListWindowViewModel);
            _appDataService.Initialize();
            //
            _lockStream = null;
            _dataGridRowsWithVisibleDetails = new List<DataGridRow>();
            // Subscribed without a matching unsubscribe here, so the service keeps calling this
            // window's handler for as long as the service raises the event.
            _appDataService.CurrentlyLoggedInDcoUserName += _appDataService_CurrentlyLoggedInDcoUserName;            

            _testSettings = testSettings;

            _stopUploadSignal = directoryListWindowViewModel.StopUploadSignal;

            // DataContext is set before this call, so anything that runs while the component loads
            // already finds the view model through it.
            InitializeComponent();

            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=CTOR_EXIT");
        }

        /// <summary>
        /// handler for change of logged in dco user NAME (not ID)
        ///
        /// reasons: 
        /// a) after cookies gone (failure ???) directory list can be entered
        ///       then after some time DCO User NAME is changed --> this handler performs button visibility
        /// b) after automatic logout propagation (from token timeout a la 60min or 
        /// whatever)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _appDataService_CurrentlyLoggedInDcoUserName(object sender, Tuple<string,string> e)
        {
            // Only an automatic logout reopens the window: Item1 must be null and Item2 one of
            // three fixed reasons. For example, (null, "invalid-token") shows the window, while
            // ("someone", "invalid-token") or (null, "other") do nothing. A null Item2 together
            // with a null Item1 throws, and the catch below logs and ignores it.
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                // first parameter is for login
                // second parameter is for login_fail_reason
                if (e.Item1 == null
                        && (   e.Item2.Equals("token-timed-out")
                            || e.Item2.Equals("invalid-token")
                            || e.Item2.Equals("invalid-grant")))       // this is the automatic logout propagation
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=AutomaticLogout e.Item2={e.Item2}");

                    // do the automatic logout propagation
                    Dispatcher.Invoke(()
                                    => {
                                             Show_Belegtransfer();
                                        }
                                    );
                }
                
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exc)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exc, "Ignored Exception");
            }
        }

        /// <summary>
        /// This event is responsible for retrieving all properties from the directory list window view model
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DirectoryListWindowView_OnInitialized(object sender, EventArgs e)
        {
            try
            {
                // The cast throws if the DataContext is not the concrete view model type, and the
                // outer catch then rethrows.
                _viewModel = (PribeTix.ViewModel.DirectoryListWindowViewModel)this.DataContext;
                //
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                // Fill the alert banner with the current version. These variables
                // are common variables and should not be directly filled in the ViewModel.
                _directoryListWindowViewModel.InstalledVersion = CommonVars.Instance.InstalledVersion;
                _directoryListWindowViewModel.NormalizedInstalledVersion = CommonVars.Instance.NormalizedInstalledVersion;

                // The initial expiry evaluation starts before the stored settings are loaded, so
                // it cannot depend on the AppProps values assigned below.
                _directoryListWindowViewModel.StartInitialExpiryDateEvaluation();

                AppProps appProps = ReadAppProps();
                if (appProps != null)
                {
                    _appProps = appProps;
                    _directoryListWindowViewModel.AppProps = appProps;
                    double top = appProps.DirectoryListWindowTop;
                    double left = appProps.DirectoryListWindowLeft;
                    double height = appProps.DirectoryListWindowHeigth;
                    double width = appProps.DirectoryListWindowWidth;

                    // Maximizing happens first, and the stored bounds are still applied below, so
                    // they become the window's restore bounds.
                    if (appProps.DirectoryListWindowMaximized)
                    {
                        this.WindowState = WindowState.Maximized;
                    }

                    // required if stored screen position is no longer visible
                    bool onScreen = false;

                    // check if rectangle (i.e. window values) intersects with any screen
                    foreach (System.Windows.Forms.Screen s in System.Windows.Forms.Screen.AllScreens)
                    {
                        // The stored values are truncated to int and tested against each screen's
                        // working area. For example, left=3000, width=800 on a single
                        // 1920-pixel-wide screen intersects nothing, so the default placement is
                        // used. Any overlap, even partial, counts as visible.
                        if (s.WorkingArea.IntersectsWith(new System.Drawing.Rectangle((int)left, (int)top, (int)width, (int)height)))
                        {
                            onScreen = true;
                            break;
                        }
                    }

                    if (onScreen)
                    {
                        this.Top = appProps.DirectoryListWindowTop;
                        this.Left = appProps.DirectoryListWindowLeft;
                        this.Height = appProps.DirectoryListWindowHeigth;
                        this.Width = appProps.DirectoryListWindowWidth;
                    }
                    else
                    {
                        RestoreScreenToDefault();
                    }

                    // Moves the persisted user preferences into the view model only when settings
                    // were loaded; in the else branch the view model keeps its own values apart
                    // from AppProps.
                    _directoryListWindowViewModel.ShowDirectoryMonitoringWindowViewOnClosing = appProps.ShowMonitoringWindowOnClosing;
                    _directoryListWindowViewModel.ShowDirectoryMonitoringWindowViewOnStart = appProps.ShowMonitoringWindowOnMonitoringStart;
                    _directoryListWindowViewModel.RemindMeAfter7DaysDateTime = appProps.RemindMeAfter7DaysDateTime;
                    _directoryListWindowViewModel.TurnOnAutomaticUploadOnLogin = appProps.TurnOnAutomaticUploadOnLogin;
                    _directoryListWindowViewModel.IsInTray = appProps.IsInTray;
                    _directoryListWindowViewModel.ShowProtocolItemsGrouped = appProps.ShowProtocolItemsGrouped;
                }
                else
                {
                    // A fresh default AppProps keeps _appProps non-null for the shortcut check in
                    // the source-initialized handler.
                    AppProps newAppProps = new AppProps();
                    _appProps = newAppProps;
                    _directoryListWindowViewModel.AppProps = newAppProps;
                    RestoreScreenToDefault();
                }

                // These tasks start after AppProps is handed to the view model, so they can use
                // the loaded or default settings.
                _directoryListWindowViewModel.StartTaskRefreshingDriveMappingCache();
                _directoryListWindowViewModel.StartTaskLoadingExistingDocumentRepository();
                _directoryListWindowViewModel.TryStartExpiryDateEvaluationMonitoringTask();

                // Run this task two times. Once before login and once after login. This task needs to be
                // processed before login, because the services and stock may have been changed. After login
                // as this task needs to update Services & Stocks Info.
                _directoryListWindowViewModel.StartTaskCheckingOnSoftwareUpdates();

                // Starts after the software update check task has been launched.
                _directoryListWindowViewModel.TryStartNewVersionMonitoringTask();

                try
                {
                    // test will throw error (exception) in failure cases
                    bool aBool;
                    // If the switch is not defined, TryGetSwitch leaves aBool false and nothing
                    // changes. If it is true, strong cryptography is disabled for System.Net, so
                    // it is switched back off to re-enable strong cryptography.
                    AppContext.TryGetSwitch("Switch.System.Net.DontEnableSchUseStrongCrypto", out aBool);
                    if (aBool)
                    {
                        // turn of switch (setting of to false)
                        AppContext.SetSwitch("Switch.System.Net.DontEnableSchUseStrongCrypto", false);
                        Logger.Details.Warning("Verwendung von StrongCrypto wurde gesetzt");
                    }
                }
                catch
                {
                    // catch is intended to circumvent failure in test
                    // (test throws an ArgumentException)
                    Logger.Details.Error("Sicherheitseinstellung StrongCrypto konnten nicht gesetzt werden.");

                    // Opens the failure popup and shades the container; initialization carries on
                    // with the remaining checks.
                    _directoryListWindowViewModel.StrongCryptoCheckFailedPopupIsOpen = true;
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                }

                // The assignment replaces the whole protocol set with TLS 1.2 rather than adding
                // to it.
                try
                {
                    // test will throw error (exception) in failure cases
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                catch
                {
                    // catch is intended to circumvent failure in test
                    // (test throws an NotSupportedException)
                    Logger.Details.Error("Sicherheitseinstellung SecurityProtocol konnten nicht gesetzt werden.");

                    // Like the strong-crypto failure, this only opens a popup and shades the
                    // container.
                    _directoryListWindowViewModel.SecurityProtocolCheckFailedPopupIsOpen = true;
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                }

                // Tri-state result: null only logs, false opens the unsupported-OS popup, and true
                // falls through with no action.
                bool? checkOsVersionResult = _directoryService.CheckOsVersion();

                // Check can be true (Win7SP1 or higher), false (some OS < Win7SP1) or null (Check not possible)
                // operating system check cannot return false for some OS < Win7SP1, because
                // Check is not possible for Win8, Win8.1 or Win XP
                if (!checkOsVersionResult.HasValue)     // null
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} OS Check not possible.");
                }
                else if (!checkOsVersionResult.Value)   // false
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} OS not supported.");

                    _directoryListWindowViewModel.OperatingSystemNotSupportedPopupIsOpen = true;
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                }

                // true (Win7SP1 or higher)
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exc)
            {
                // Unlike the other handlers in this window, failures here are rethrown, so an
                // initialization error propagates instead of being swallowed.
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(exc, "Rethrown Exception");

                throw;
            }
        }


        /// <summary>
        /// The native window handle exists only from SourceInitialized onward, which is why the
        /// message hook and the single-instance check happen here rather than in the constructor.
        /// </summary>
        private void DirectoryListWindowView_OnSourceInitialized(object sender, EventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                HwndSource windowSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
                if (windowSource != null)
                {
                    // Routes native window messages of this window through WndProc.
                    windowSource.AddHook(this.WndProc);
                }

                //////// to ensure a single instance

                if (_appSettings.UseMutexForSingleInstanceApp)
                {
                    // Requests initial ownership of the named mutex; mutexIsNew is false when
                    // another process already created it, and then this instance does not own it.
                    _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool mutexIsNew);

                    if (!mutexIsNew)
                    {
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=Mutex_Exists -> Close Window");
                        // Broadcasts WM_SHOWME to all top-level windows before this duplicate
                        // window closes.
                        NativeMethods.PostMessage((IntPtr)NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                        Close();
                        // Returning right after Close keeps the tray icon, login and cleanup from
                        // running in a duplicate instance.
                        return;
                    }
                }
                else
                {
                    // Alternative single-instance guard: a fixed ~Lock file in a subfolder of the
                    // roaming application data folder.
                    string lockFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TORDEREL\\DATEN\\BTTnext\\DATA", "~Lock");
                    try
                    {
                        // File.Create opens the file without sharing and DeleteOnClose removes it
                        // when the stream closes, so a second instance fails to create it while
                        // the first holds _lockStream open.
                        _lockStream = File.Create(lockFilePath, 4096, FileOptions.DeleteOnClose);
                    }
                    catch (Exception)
                    {
                        // Any exception leaves _lockStream null, which the next check treats the
                        // same as another instance holding the file.
                        _lockStream = null;
                    }

                    if (_lockStream == null)
                    {
                        NativeMethods.PostMessage((IntPtr)NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                        Close();
                        return;
                    }
                }

                // A duplicate instance has already returned after Close() in either
                // single-instance branch, so the code below runs only for the first instance.
                _viewModel.NotifyIcon.Text = PribeTix.Resources.DirectoryMonitoringNotifyIconText;
                _viewModel.NotifyIcon.BalloonTipText = PribeTix.Resources.DirectoryMonitoringBaloonTooltipText;
                _viewModel.NotifyIcon.BalloonTipTitle = PribeTix.Resources.DirectoryMonitoringBaloonTooltipTitle;
                // A new context menu is built with two entries, Close first and Open second, each
                // wired to its handler below.
                _viewModel.NotifyIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
                _viewModel.NotifyIcon.ContextMenuStrip.Items.Add(PribeTix.Resources.DirectoryMonitoringNotifyIconClose, null, this.NotifyIconMenuOnClose);
                _viewModel.NotifyIcon.ContextMenuStrip.Items.Add(PribeTix.Resources.DirectoryMonitoringNotifyIconOpen, null, this.NotifyIconMenuOnOpen);
                _viewModel.NotifyIcon.Icon = PribeTix.Resources.pi_dokument_upload_online_16;
                _viewModel.NotifyIcon.DoubleClick += this.NotifyIconOnDoubleClick;

                // The credential check result drives both the tray decision and the login task
                // below.
                var isLoggedIn = _appDataService.ReadAndValidateCredential();
                // Load last user, if minimized to tray manually or forced by upgrade
                if (_directoryListWindowViewModel.IsInTray)
                {
                    // The window stays hidden in the tray only if the user is logged in, automatic
                    // upload on login is on and the program is registered for autostart. In every
                    // other case IsInTray is cleared and the window shows normally.
                    if (isLoggedIn && _directoryListWindowViewModel.TurnOnAutomaticUploadOnLogin && Model.AutoStartUtil.IsBTTNInAutoStart())
                    {
                        _viewModel.NotifyIcon.Visible = true;
                        this.Visibility = Visibility.Hidden;
                    }
                    else{
                        _directoryListWindowViewModel.IsInTray = false;
                    }
                }

                // The login task always starts here, whether or not the window stays in the tray.
                _directoryListWindowViewModel.StartTaskUserLogin(true, isLoggedIn,true);

                // Rename one of the desktop shortcuts if required
                try
                {
                    // The rename is skipped once AppProps records that it was already done.
                    if (!_appProps.DesktopShortcutAlreadyRenamed)
                    {
                        // A machine-wide installation uses the all-users desktop; otherwise the
                        // current user's desktop is used.
                        if (CommonVars.Instance.MachineInstallationFound)
                        {
                            string targetFolderRename = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                            RenameDesktopShortcut(targetFolderRename);
                        }
                        else
                        {
                            string targetFolderRename = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                            RenameDesktopShortcut(targetFolderRename);
                        }
                    }
                    else{
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_EXIT behaviour=IGNORE location=SHOTCUT_RENAME --> already renamed");
                    }
                }
                catch (Exception exc)
                {
                    // Shortcut rename failures are logged and ignored, so the temp cleanup below
                    // still runs.
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_ABORT behaviour=IGNORE location=SHOTCUT_RENAME");
                    Logger.Details.Error(exc, "Ignored Exception");
                }

                // Cleanup Temp directories
                string appTempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TORDEREL\\DATEN\\BTTnext\\TEMP");

                if (!String.IsNullOrEmpty(appTempDir) && Directory.Exists(appTempDir))
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO Delete all directories in dir={appTempDir}");

                    // Only subdirectories are deleted, each recursively; files directly inside the
                    // TEMP folder stay. The first failing delete jumps to the outer catch, which
                    // skips the remaining directories.
                    foreach (var d in Directory.GetDirectories(appTempDir))
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=Directory.Delete dir={d}");

                        Directory.Delete(d, true);

                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=Directory.Delete");
                    }

                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=Directory.Delete");
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exc)
            {
                // Any failure in this handler, including the temp cleanup, is logged and
                // swallowed, leaving the window open.
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exc, "Ignored Exception");
            }
        }

        private void NotifyIconMenuOnOpen(object sender, EventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                this.Show_Belegtransfer();
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exc)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exc, "Ignored Exception");
            }
        }

        /// <summary>
        /// Clears observation and tray state before closing, so these flags are already false when
        /// the window closes. This handler has no try/catch of its own.
        /// </summary>
        private void NotifyIconMenuOnClose(object sender, EventArgs e)
        {
            _directoryListWindowViewModel.ObservationStarted = false;
            _directoryListWindowViewModel.IsInTray = false;
            this.Close();
        }

        private void NotifyIconOnDoubleClick(object sender, EventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                Show_Belegtransfer();
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exc)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exc, "Ignored Exception");
            }
        }
        /// <summary>
        /// Brings the window back from the tray or taskbar: it makes the window visible first, then
        /// un-minimizes it, activates it, hides the tray icon and clears IsInTray. Both tray menu
        /// Open, the tray double-click and the automatic logout handler use it.
        /// </summary>
        private void Show_Belegtransfer()
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // Visibility is restored before WindowState, because a hidden window is not shown
                // again by changing its state alone.
                if (this.Visibility != Visibility.Visible)
                {
                    this.Visibility = Visibility.Visible;
                }

                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }

                this.Activate();
                // Relies on _viewModel having been set in the Initialized handler.
                _viewModel.NotifyIcon.Visible = false;
                _directoryListWindowViewModel.IsInTray = false;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exc)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exc, "Ignored Exception");
            }
        }

        private void MenuItemExit_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                this.Close();
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exc)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exc, "Ignored Exception");
            }
        }

        /// <summary>
        /// Displays detail info about the selected folder
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ToggleDetails(object sender, RoutedEventArgs e, Visibility visibility)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                for (Visual child = sender as Visual; child != null;
                                    // check parents for a row,
                                    // first try assigns the Visual that is just the child itself
                                    child = VisualTreeHelper.GetParent(child) as Visual)
                {
                    if (child is DataGridRow row)
                    {
                        row.DetailsVisibility = visibility;
                        if (visibility == Visibility.Visible)
                        {
                            _dataGridRowsWithVisibleDetails.Add(row);
                        }
                        else{
                            _dataGridRowsWithVisibleDetails.Remove(row);
                        }
                        break;
                    }
                }
                // Check if there is at least one row which shows details
                var atLeastOneRowWithVisibleDetails = false;
                // Recomputes the flag from the grid instead of the tracking list.
                // ContainerFromItem returns null for rows that are not realized, so those are
                // skipped. For example, with two rows open and one closed here, the other still
                // counts and the flag stays true.
                foreach (var item in DataGridDirectories.Items)
                {
                    var row = (DataGridRow)DataGridDirectories.ItemContainerGenerator.ContainerFromItem(item);
                    if (row!=null && row.DetailsVisibility == Visibility.Visible)
                    {
                        atLeastOneRowWithVisibleDetails = true;
                        break;
                    }
                }
                // Passes the result to the view model so it can update its state for whether any
                // details are shown.
                _directoryListWindowViewModel.RefreshOneOreMoreDetailsVisible(atLeastOneRowWithVisibleDetails);

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exc)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exc, "Ignored Exception");
            }
        }

        private void BelegeSenden_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // Stores the active override cursor so it can be restored after the send finishes
                // or fails.
                _previousCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;

                // Folder statistics and error alerts are reset before sending, so they reflect
                // only this send run.
                _directoryListWindowViewModel.TryResetFolderStatistics();
                _directoryListWindowViewModel.ResetErrorAlerts();

                // The wait cursor stays until this call returns.
                _directoryListWindowViewModel.TrySendAllDocuments();

                Mouse.OverrideCursor = _previousCursor;

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exc)
            {
                // required also for normal cancel
                Mouse.OverrideCursor = _previousCursor;

                // The cursor has already been restored above, so an exception or cancellation does
                // not leave the wait cursor set.
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exc, "Ignored Exception");
            }
        }

        #endregion
    }
}
