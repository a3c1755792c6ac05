/*
 * Code-behind for the main window that lists watched directories. The constructor sets the
 * injected view model as DataContext, starts the directory service with it and subscribes to
 * login-state changes. The Initialized handler then restores saved window geometry and
 * preferences, starts the view model's background tasks and applies process-wide network security
 * settings. Tray-icon, toolbar and context-menu handlers pass their work to the view model, and
 * most of them log and swallow exceptions so the window stays usable. The main container is shaded
 * before a modal dialog opens and recomputed or cleared afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PribeTix.Model;
using PribeTix.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Serilog;
using Forms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace PribeTix.View
{
    public partial class DirectoryListWindowView
    {
        private readonly IAppDataService _appDataService;
        private readonly IDirectoryService _directoryService;
        private readonly AppSettings _appSettings;
        private readonly IDirectoryListWindowViewModel _directoryListWindowViewModel;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Set to null in the constructor; nothing else in this file assigns it.
        /// </summary>
        private FileStream? _lockStream;
        /// <summary>
        /// Concrete view model cast from DataContext in the Initialized handler. It stays null
        /// until that handler has run, and Show_Belegtransfer dereferences it.
        /// </summary>
        private DirectoryListWindowViewModel? _viewModel;
        /// <summary>
        /// Rows whose details were opened through a details toggle button. A row is added on check
        /// and removed on uncheck.
        /// </summary>
        private List<DataGridRow> _dataGridRowsWithVisibleDetails;
        /// <summary>
        /// First captured at construction. Each wait-cursor operation overwrites it with the
        /// current override so the cursor can be put back afterwards.
        /// </summary>
        private Cursor _previousCursor = Mouse.OverrideCursor;
        /// <summary>
        /// Saved application properties, or a fresh default instance when none could be read. The
        /// same object is handed to the view model, so both work on one instance.
        /// </summary>
        private AppProps? _appProps;

        /// <summary>
        /// DataContext is assigned before InitializeComponent so that bindings created while the
        /// XAML loads resolve against the view model instead of a null context. There is no
        /// try/catch, so a failing service initialization stops window creation.
        /// </summary>
        public DirectoryListWindowView(IDirectoryService directoryService, IOptions<AppSettings> appSettings, IAppDataService appDataService, IDirectoryListWindowViewModel directoryListWindowViewModel, IServiceProvider serviceProvider)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_ENTRY");
            _directoryService = directoryService;
            _appSettings = appSettings.Value;
            _appDataService = appDataService;
            _directoryListWindowViewModel = directoryListWindowViewModel;
            _serviceProvider = serviceProvider;
            DataContext = directoryListWindowViewModel;

            // The directory service receives the same view model instance that becomes
            // DataContext, so service and bindings share one state.
            _directoryService.InitializeAndStartUp(directoryListWindowViewModel);

            _appDataService.Initialize();
            _lockStream = null;
            _dataGridRowsWithVisibleDetails = new List<DataGridRow>();

            _appDataService.CurrentlyLoggedInDcoUserName += _appDataService_CurrentlyLoggedInDcoUserName;

            InitializeComponent();
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_EXIT");
        }

        /// <summary>
        /// Handles login-state notifications in which a null first item means no user is logged in
        /// and the second item carries a reason code. Only the three reason codes checked below
        /// count as an automatic logout. For those, the window is brought back from the tray or
        /// from minimized state. A non-null user name or any other reason does nothing.
        /// </summary>
        private void _appDataService_CurrentlyLoggedInDcoUserName(object sender, Tuple<string,string> e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                if (e.Item1 == null)
                {
                    // If the reason is null, Equals throws; the catch below logs that and ignores
                    // it.
                    if (e.Item2.Equals("token-timed-out") || e.Item2.Equals("invalid-token") || e.Item2.Equals("invalid-grant"))
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=AutomaticLogout e.Item2={e.Item2}");
                        // Dispatcher.Invoke runs the restore synchronously on the window's own
                        // thread, so the handler works whichever thread raises the event.
                        Dispatcher.Invoke(() => {
                            Show_Belegtransfer();
                        });
                    }
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Runs once when the window is initialized. The order is: read version info, start expiry
        /// evaluation, restore properties and geometry, start background tasks, apply network
        /// security settings, then check the OS. Unlike the other handlers, it logs and rethrows
        /// any failure.
        /// </summary>
        private void DirectoryListWindowView_OnInitialized(object sender, EventArgs e)
        {
            try
            {
                // The cast to the concrete type throws if DataContext holds another
                // implementation, and that exception is rethrown by the outer catch.
                _viewModel = (DirectoryListWindowViewModel)DataContext;
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.InstalledVersion = CommonVars.Instance.InstalledVersion;
                _directoryListWindowViewModel.NormalizedInstalledVersion = CommonVars.Instance.NormalizedInstalledVersion;

                // The initial expiry evaluation starts before the saved properties are read, so it
                // does not depend on them.
                _directoryListWindowViewModel.StartInitialExpiryDateEvaluation();

                var appProps = ReadAppProps();
                if (appProps != null)
                {
                    _appProps = appProps;
                    _directoryListWindowViewModel.AppProps = appProps;
                    double left = appProps.DirectoryListWindowLeft;
                    double top = appProps.DirectoryListWindowTop;
                    double width = appProps.DirectoryListWindowWidth;
                    double height = appProps.DirectoryListWindowHeigth;
                    // The maximized state is set first. In WPF, the Top, Left, Height and Width
                    // assigned afterwards become the bounds the window returns to when the user
                    // un-maximizes it.
                    if (appProps.DirectoryListWindowMaximized)
                    {
                        WindowState = WindowState.Maximized;
                    }
                    // Saved bounds are used only if the rectangle, truncated to ints, overlaps the
                    // working area of some screen. Example: left -1900, top 100, width 800, height
                    // 600 spans x from -1900 to -1100. On a single screen whose working area
                    // starts at 0 there is no overlap, so the default placement is used instead.
                    bool isVilsibleOnScreen = false;
                    foreach (Forms.Screen screen in Forms.Screen.AllScreens)
                    {
                        if (screen.WorkingArea.IntersectsWith(new System.Drawing.Rectangle((int)left, (int)top, (int)width, (int)height)))
                        {
                            isVilsibleOnScreen = true;
                            break;
                        }
                    }
                    if (isVilsibleOnScreen)
                    {
                        Top = appProps.DirectoryListWindowTop;
                        Left = appProps.DirectoryListWindowLeft;
                        Height = appProps.DirectoryListWindowHeigth;
                        Width = appProps.DirectoryListWindowWidth;
                    }
                    else
                    {
                        RestoreScreenToDefault();
                    }

                    // The remaining preferences are copied from the saved properties into the view
                    // model only on this branch. Without saved properties the view model keeps its
                    // own defaults.
                    _directoryListWindowViewModel.ShowDirectoryMonitoringWindowViewOnClosing = appProps.ShowMonitoringWindowOnClosing;
                    _directoryListWindowViewModel.ShowDirectoryMonitoringWindowViewOnStart = appProps.ShowMonitoringWindowOnMonitoringStart;
                    _directoryListWindowViewModel.RemindMeAfter7DaysDateTime = appProps.RemindMeAfter7DaysDateTime;
                    _directoryListWindowViewModel.TurnOnAutomaticUploadOnLogin = appProps.TurnOnAutomaticUploadOnLogin;
                    _directoryListWindowViewModel.IsInTray = appProps.IsInTray;
                    _directoryListWindowViewModel.ShowProtocolItemsGrouped = appProps.ShowProtocolItemsGrouped;
                }
                else
                {
                    // With no readable properties, a new default AppProps is shared with the view
                    // model, so later writes always have an object to fill.
                    _appProps = new AppProps();
                    _directoryListWindowViewModel.AppProps = _appProps;
                    RestoreScreenToDefault();
                }

                // The background tasks start after AppProps has been assigned, so they see the
                // restored preferences.
                _directoryListWindowViewModel.StartTaskRefreshingDriveMappingCache();
                _directoryListWindowViewModel.StartTaskLoadingExistingDocumentRepository();
                _directoryListWindowViewModel.TryStartExpiryDateEvaluationMonitoringTask();
                _directoryListWindowViewModel.StartTaskCheckingOnSoftwareUpdates();
                _directoryListWindowViewModel.TryStartNewVersionMonitoringTask();

                try
                {
                    // TryGetSwitch leaves isSwitchEnabled false when the switch is not defined.
                    // The switch is therefore rewritten only when something had set it to true.
                    // Setting it to false keeps strong cryptography enabled for the whole process.
                    bool isSwitchEnabled;
                    AppContext.TryGetSwitch("Switch.System.Net.DontEnableSchUseStrongCrypto", out isSwitchEnabled);
                    if (isSwitchEnabled)
                    {
                        AppContext.SetSwitch("Switch.System.Net.DontEnableSchUseStrongCrypto", false);
                        Logger.Details.Warning("Verwendung von StrongCrypto wurde gesetzt");
                    }
                }
                catch
                {
                    // If the switch cannot be changed, the user is shown a popup over a shaded
                    // container instead of the window failing to open.
                    Logger.Details.Error("Sicherheitseinstellung StrongCrypto konnten nicht gesetzt werden.");
                    _directoryListWindowViewModel.StrongCryptoCheckFailedPopupIsOpen = true;
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                }

                try
                {
                    // This assignment is process-wide and replaces the whole set of enabled
                    // protocols, so later ServicePointManager-based connections are limited to TLS
                    // 1.2.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                }
                catch
                {
                    Logger.Details.Error("Sicherheitseinstellung SecurityProtocol konnten nicht gesetzt werden.");
                    _directoryListWindowViewModel.SecurityProtocolCheckFailedPopupIsOpen = true;
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                }

                // Three-state result: null means the check could not run and is only logged; false
                // opens the unsupported-OS popup with shading; true does nothing.
                var osCheckResult = _directoryService.CheckOsVersion();
                if (!osCheckResult.HasValue)
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} OS Check not possible.");
                }
                else if (!osCheckResult.Value)
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} OS not supported.");
                    _directoryListWindowViewModel.OperatingSystemNotSupportedPopupIsOpen = true;
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }

        /// <summary>
        /// Opening the tray menu restores the window, just as a double-click on the icon does.
        /// </summary>
        private void NotifyIconMenuOnOpen(object sender, EventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                Show_Belegtransfer();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Turns observation off and clears the tray flag before closing. Unlike the other tray
        /// handlers it has no try/catch, so an exception reaches the caller.
        /// </summary>
        private void NotifyIconMenuOnClose(object sender, EventArgs e)
        {
            _directoryListWindowViewModel.ObservationStarted = false;
            _directoryListWindowViewModel.IsInTray = false;
            Close();
        }

        private void NotifyIconOnDoubleClick(object sender, EventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                Show_Belegtransfer();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Brings the window back from hidden or minimized state and hides the tray icon. Each step
        /// is skipped when it is already in effect, except Activate, which always runs.
        /// </summary>
        private void Show_Belegtransfer()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                if (Visibility != Visibility.Visible)
                {
                    Visibility = Visibility.Visible;
                }
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                Activate();
                // If the Initialized handler has not run, _viewModel is null. The resulting
                // exception is logged and ignored, and IsInTray then keeps its value.
                _viewModel.NotifyIcon.Visible = false;
                _directoryListWindowViewModel.IsInTray = false;
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        private void MenuItemExit_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                Close();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Shows or collapses the details of the row that holds the clicked toggle, then tells the
        /// view model whether any row in the directory grid still has visible details.
        /// </summary>
        private void ToggleDetails(object sender, RoutedEventArgs e, Visibility visibility)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // Walks up the visual tree from the toggle until it reaches the enclosing
                // DataGridRow. If no row is found, only the recount below runs.
                Visual? visual = sender as Visual;
                while (visual != null)
                {
                    if (visual is DataGridRow)
                    {
                        DataGridRow dataGridRow = (DataGridRow)visual;
                        dataGridRow.DetailsVisibility = visibility;
                        if (visibility == Visibility.Visible)
                        {
                            _dataGridRowsWithVisibleDetails.Add(dataGridRow);
                        }
                        else
                        {
                            _dataGridRowsWithVisibleDetails.Remove(dataGridRow);
                        }
                        // Only the nearest row is changed, so a toggle never affects an outer row
                        // further up the tree.
                        break;
                    }
                    visual = VisualTreeHelper.GetParent(visual) as Visual;
                }
                // The flag is recomputed from the grid's rows, not from the tracked list. Example:
                // with three items and only row 2 expanded, collapsing row 2 gives false;
                // collapsing row 1 instead would still give true.
                bool oneOrMoreDetailsVisible = false;
                for (int i = 0; i < DataGridDirectories.Items.Count; i++)
                {
                    var item = DataGridDirectories.Items[i];
                    // ContainerFromItem returns null for items without a generated row, such as
                    // virtualized rows off screen. Those items count as collapsed.
                    DataGridRow? r = (DataGridRow)DataGridDirectories.ItemContainerGenerator.ContainerFromItem(item);
                    if (r != null && r.DetailsVisibility == Visibility.Visible)
                    {
                        oneOrMoreDetailsVisible = true;
                        break;
                    }
                }
                _directoryListWindowViewModel.RefreshOneOreMoreDetailsVisible(oneOrMoreDetailsVisible);
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Uploads all documents under a wait cursor. Statistics and error alerts are reset first
        /// so the new run starts from a clean state.
        /// </summary>
        private void BelegeSenden_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                _previousCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;

                _directoryListWindowViewModel.TryResetFolderStatistics();
                _directoryListWindowViewModel.ResetErrorAlerts();
                _directoryListWindowViewModel.TrySendAllDocuments();

                Mouse.OverrideCursor = _previousCursor;
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                // The cursor is restored on failure too, so the wait cursor is not left active.
                Mouse.OverrideCursor = _previousCursor;
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Starts monitoring, remembers to turn automatic upload on at login, and saves that
        /// choice. It then shows the monitoring hint dialog when that is enabled and the window is
        /// not in the tray.
        /// </summary>
        private void ToggleButton_OnChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                _directoryListWindowViewModel.StartObservation();
                _directoryListWindowViewModel.TurnOnAutomaticUploadOnLogin = true;
                WriteAppProps();
                if (_directoryListWindowViewModel.ShowDirectoryMonitoringWindowViewOnStart && !_directoryListWindowViewModel.IsInTray)
                {
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                    DirectoryMonitoringWindowView directoryMonitoringWindowView = new DirectoryMonitoringWindowView();
                    directoryMonitoringWindowView.DirectoryMonitoringWindowText.Text = Properties.Resources.DirectoryMonitoringWindowTextBlockStart;
                    directoryMonitoringWindowView.Owner = this;
                    // ShowDialog returns a nullable bool. The hint is switched off only if the
                    // dialog was accepted and the checkbox is ticked, so closing the dialog any
                    // other way keeps it on.
                    if (directoryMonitoringWindowView.ShowDialog() == true && directoryMonitoringWindowView.DirectoryMonitoringCheckBox.IsChecked == true)
                    {
                        _directoryListWindowViewModel.ShowDirectoryMonitoringWindowViewOnStart = false;
                    }
                    // After the dialog, shading stays on only if one of the four expiry popups is
                    // open, so an open expiry popup keeps its shaded background.
                    bool containerIsShaded = false;
                    if (_directoryListWindowViewModel.ExpiryDateExistsPopupIsOpen) { containerIsShaded = true; }
                    if (_directoryListWindowViewModel.ExpiryDateExceededPopupIsOpen) { containerIsShaded = true; }
                    if (_directoryListWindowViewModel.ExpiryDateExceededUpdatePotentiallyAvailablePopupIsOpen) { containerIsShaded = true; }
                    if (_directoryListWindowViewModel.ExpiryDateExistsUpdatePotentiallyAvailablePopupIsOpen) { containerIsShaded = true; }
                    _directoryListWindowViewModel.ContainerIsShaded = containerIsShaded;
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                // On failure the container is always unshaded, without the popup check done on the
                // normal path.
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Stops monitoring if it is running. The automatic-upload preference is cleared only while
        /// a user is logged in, so with no logged-in user it keeps its value. The properties are
        /// written in both cases.
        /// </summary>
        private void ToggleButton_OnUnchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                if (_directoryListWindowViewModel.ObservationStarted)
                {
                    _directoryListWindowViewModel.StopObservation();
                }
                if (_directoryListWindowViewModel.UserIsLoggedIn)
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=TurnOnAutomaticUploadOnLogin-->false UserIsLoggedIn={_directoryListWindowViewModel.UserIsLoggedIn}");
                    _directoryListWindowViewModel.TurnOnAutomaticUploadOnLogin = false;
                }
                WriteAppProps();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Opens the settings dialog modally over a shaded container. The shading is cleared after
        /// the dialog closes or when resolving or showing it fails.
        /// </summary>
        private void PropButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                _directoryListWindowViewModel.ContainerIsShaded = true;
                // GetRequiredService throws if the settings window is not registered in the
                // container; the catch then logs it and clears the shading.
                _serviceProvider.GetRequiredService<SettingsWindowView>().ShowDialog();
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Opens the help page through the shell. In .NET 6, UseShellExecute defaults to false, and
        /// without it the address would be started as an executable. There is no try/catch, so a
        /// failing start reaches the caller.
        /// </summary>
        private void HelpButton_OnClick(object sender, RoutedEventArgs e)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            var url = "https://apps.vendor.example/help-center/";
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            // Marks the click as handled so it does not bubble further up.
            e.Handled = true;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }

        /// <summary>
        /// Cancelling is left to the view model; this handler only logs and swallows failures.
        /// </summary>
        private void UploadCancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                _directoryListWindowViewModel.TryCancelAllUploadingDocumentsByUser();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// The checked and unchecked handlers share ToggleDetails and differ only in the visibility
        /// they pass.
        /// </summary>
        private void DetailsButton_OnChecked(object sender, RoutedEventArgs e)
        {
            ToggleDetails(sender, e, Visibility.Visible);
        }

        private void DetailsButton_OnUnchecked(object sender, RoutedEventArgs e)
        {
            ToggleDetails(sender, e, Visibility.Collapsed);
        }

        /// <summary>
        /// Sends all documents of the directories selected in the grid that opened the context
        /// menu. An empty selection is passed on as an empty array.
        /// </summary>
        private void SendReceiptsCompanies_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The selection is reached through MenuItem, then its ContextMenu, then the
                // placement target grid. Any failed cast along that chain, including an item that
                // is not a DirectoryItem, is caught below.
                DirectoryItem[] selectedDirectoryItems = ((DataGrid)((ContextMenu)((MenuItem)sender).Parent).PlacementTarget).SelectedItems.Cast<DirectoryItem>().ToArray();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.TryResetFolderStatistics();
                _directoryListWindowViewModel.ResetErrorAlerts();
                _directoryListWindowViewModel.TrySendAllDocumentsOfSomeDirectoryItems(selectedDirectoryItems);

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Sends one document-type subfolder from the sub-item grid's selection through the view
        /// model, using a new control block.
        /// </summary>
        private void SendReceiptsSubItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DirectorySubItem[] selectedDirectorySubItems = ((DataGrid)((ContextMenu)((MenuItem)sender).Parent).PlacementTarget).SelectedItems.Cast<DirectorySubItem>().ToArray();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                // Only the first selected sub-item's subfolder is sent; any further selected
                // sub-items are ignored.
                if (selectedDirectorySubItems.Length == 0)
                {
                    Logger.Details.Information($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} selectedDirectorySubItems.Length == 0");
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
                    return;
                }
                DocumentTypeSubfolder? documentTypeSubFolder = selectedDirectorySubItems[0].DocumentTypeSubfolder;
                _directoryListWindowViewModel.TryResetFolderStatistics();
                _directoryListWindowViewModel.ResetErrorAlerts();
                Guid commonUploadId = Guid.NewGuid();
                // A new control block is created for every click, so no upload state carries over
                // from an earlier click.
                var controlBlock = new PackagedUploadControlBlock();
                _directoryListWindowViewModel.TrySendOneDocumentTypeSubfolder(documentTypeSubFolder, controlBlock);

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Removes the directories selected in the grid that opened the context menu. An empty
        /// selection is logged and returns before DeleteSelectedCompanies is called.
        /// </summary>
        private void DeleteDirectoriesCompanies_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                DirectoryItem[] selectedDirectoryItems = ((DataGrid)((ContextMenu)((MenuItem)sender).Parent).PlacementTarget).SelectedItems.Cast<DirectoryItem>().ToArray();

                if (selectedDirectoryItems.Length == 0)
                {
                    Logger.Details.Information($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} selectedDirectoryItems.Length == 0");
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
                    return;
                }
                DeleteSelectedCompanies(selectedDirectoryItems);
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }
    }
}
