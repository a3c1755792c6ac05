/*
 * Runs the main directory list window. When its native handle is ready, it hooks window messages
 * and enforces a single running instance, using either a named mutex or a delete-on-close lock
 * file depending on a setting. It then configures the tray icon, starts the user login, renames
 * the desktop shortcut once and empties the subdirectories of the TEMP folder. While observation
 * runs, a close request is cancelled and the window is hidden to the tray, unless
 * Environment.ExitCode is 77 or 99. Every closing attempt saves window geometry and preferences to
 * a JSON file and writes the document repository. Popup handlers switch view-model flags that
 * drive the update, expiry and folder-name popups and the shading overlay; the install buttons
 * stop observation, cancel uploads, may wait in an UpdatePendingWindow, then set exit code 99 and
 * close.
 */
using PribeTix.ViewModel;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using PribeTix.Model;
using PribeTix.View;

namespace PribeTix.View;

/// <summary>
/// Interaction logic for DirectoryListWindowView.xaml
/// </summary>
public partial class DirectoryListWindowView : Window
{
    /// <summary>
    /// Runs once the native window handle exists, which HwndSource.FromHwnd and AddHook require.
    /// The whole start-up sequence sits in one try, so an exception in any step is logged and
    /// swallowed and every later step in the block is skipped.
    /// </summary>
    private void DirectoryListWindowView_OnSourceInitialized(object? sender, EventArgs e)
    {
        try
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            // If no HwndSource is returned, the ?. skips AddHook, and WM_SHOWME would then not be
            // handled by this window.
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source?.AddHook(WndProc);

            // Two alternative single-instance strategies, chosen by the
            // UseMutexForSingleInstanceApp setting; only one of _singleInstanceMutex and
            // _lockStream is used per run.
            if (_appSettings.UseMutexForSingleInstanceApp)
            {
                // Requests initial ownership of the named mutex; createdNew is false when another
                // process already created a mutex with this name. The mutex is kept in a field
                // rather than a local so it stays referenced while this window lives.
                _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);

                if (!createdNew)
                {
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                         " event=Mutex_Exists -> Close Window");
                    // The running instance's WndProc hook reacts to WM_SHOWME by calling
                    // Show_Belegtransfer, so a second start brings the existing window forward
                    // before this one closes.
                    NativeMethods.PostMessage((IntPtr)0xffff, NativeMethods.WM_SHOWME, IntPtr.Zero,
                        IntPtr.Zero);

                    Close();
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
                    return;
                }
            }
            else
            {
                // The lock file lives in the DATA folder under the roaming ApplicationData folder,
                // the same folder that holds DirListWinProps.json.
                var sLockfileName = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"TORDEREL\DATEN\BTTnext\DATA", "~Lock");
                try
                {
                    // This File.Create overload opens the file without sharing, so a second
                    // process fails to create it while the first still holds the stream.
                    // DeleteOnClose removes the file when the stream is closed or the process
                    // ends.
                    _lockStream =
                        File.Create(sLockfileName, 4096, FileOptions.DeleteOnClose);
                }
                catch (Exception)
                {
                    // Any failure, not only a sharing conflict (for example a missing DATA
                    // folder), leaves _lockStream null and is treated below as another running
                    // instance.
                    _lockStream = null;
                }

                if (_lockStream == null)
                {
                    // anderer Prozess existiert

                    NativeMethods.PostMessage((IntPtr)0xffff, NativeMethods.WM_SHOWME, IntPtr.Zero,
                        IntPtr.Zero);

                    Close();
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
                    return;
                }
            }

            // The tray icon is configured on every start, even when it stays invisible here,
            // because OnClosing may later hide the window and rely on this icon and its menu to
            // reopen or close the program.
            _viewModel.NotifyIcon.Text = Properties.Resources.DirectoryMonitoringNotifyIconText;
            _viewModel.NotifyIcon.BalloonTipText = Properties.Resources.DirectoryMonitoringBaloonTooltipText;
            _viewModel.NotifyIcon.BalloonTipTitle = Properties.Resources.DirectoryMonitoringBaloonTooltipTitle;
            _viewModel.NotifyIcon.ContextMenuStrip = new ContextMenuStrip();
            _viewModel.NotifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.DirectoryMonitoringNotifyIconClose,
                null, NotifyIconMenuOnClose);
            _viewModel.NotifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.DirectoryMonitoringNotifyIconOpen,
                null, NotifyIconMenuOnOpen);
            _viewModel.NotifyIcon.Icon = Properties.Resources.pi_dokument_upload_online_16; // 5.0.0.11
            _viewModel.NotifyIcon.DoubleClick += NotifyIconOnDoubleClick;

            // The credential check result is used twice: as one of the conditions for starting
            // hidden in the tray, and as the middle argument of StartTaskUserLogin.
            var credFound = _appDataService.ReadAndValidateCredential();

            // The window starts hidden in the tray only if all three hold: a valid credential,
            // automatic upload on login turned on, and an autostart entry present. Otherwise
            // IsInTray is reset to false, so the window shows normally, and WriteAppProps saves
            // the reset value on the next close.
            if (_directoryListWindowViewModel.IsInTray)
            {
                if (credFound && _directoryListWindowViewModel.TurnOnAutomaticUploadOnLogin &&
                    AutoStartUtil.IsBTTNInAutoStart())
                {
                    _viewModel.NotifyIcon.Visible = true; // Tritt beim Laden mittels ladeDokumentRepository ein
                    Visibility = Visibility.Hidden; // Tritt beim Laden mittels ladeDokumentRepository ein
                }
                else
                {
                    _directoryListWindowViewModel.IsInTray = false;
                }
            }

            // Login is started in every case, whether or not the window is in the tray and whether
            // or not a credential was found.
            _directoryListWindowViewModel.StartTaskUserLogin(true, credFound, true);

            // The shortcut rename has its own try, so a failure there is logged and ignored
            // without skipping the TEMP cleanup below.
            try
            {
                // DesktopShortcutAlreadyRenamed lives in _appProps and is saved by WriteAppProps
                // on close. The rename is therefore tried on each start until one attempt renames
                // the file or finds the target name already present.
                if (!_appProps.DesktopShortcutAlreadyRenamed)
                {
                    // For a machine installation the shortcut is looked for on the common desktop;
                    // otherwise it is looked for on the current user's desktop.
                    if (CommonVars.Instance.MachineInstallationFound)
                    {
                        var publicDesktopFolder =
                            Environment.GetFolderPath(Environment.SpecialFolder
                                .CommonDesktopDirectory);
                        RenameDesktopShortcut(publicDesktopFolder);
                    }
                    else
                    {
                        var userDesktopFolder =
                            Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        RenameDesktopShortcut(userDesktopFolder);
                    }
                }
                else
                {
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                         " event=SCOPE_EXIT behaviour=IGNORE location=SHOTCUT_RENAME --> already renamed");
                }
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=SCOPE_ABORT behaviour=IGNORE location=SHOTCUT_RENAME");
                Logger.Details.Error(exception, "Ignored Exception");
            }

            // TEMP sits beside DATA under the same ApplicationData subfolder.
            var tempDir =
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"TORDEREL\DATEN\BTTnext\TEMP");

            // always delete all directories in tempDir
            if (!string.IsNullOrEmpty(tempDir) && Directory.Exists(tempDir))
            {
                Logger.Details.Debug(
                    $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO Delete all directories in dir={tempDir}");
                // Only subdirectories are removed, each one recursively; files lying directly in
                // TEMP stay. If one Directory.Delete throws (for example on a file still in use),
                // the outer catch logs it and the remaining directories are left for the next
                // start.
                string[] dirs = Directory.GetDirectories(tempDir);
                foreach (string dir in dirs)
                {
                    Logger.Details.Debug(
                        $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=Directory.Delete dir={dir}");
                    Directory.Delete(dir, true);
                    Logger.Details.Debug(
                        $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=Directory.Delete");
                }

                Logger.Details.Debug(
                    $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=Directory.Delete");
            }

            Logger.Details.Debug(
                $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            Logger.Details.Debug(
                $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    /// <summary>
    /// Renames the desktop shortcut from one .lnk name to a target name that differs from it only
    /// in spacing. If the target already exists, only the flag is set and the source is not
    /// touched. If neither file exists, the flag stays false, so a later start tries again. Any
    /// exception, such as denied access on the common desktop, is logged and leaves the flag
    /// unchanged.
    /// </summary>
    private void RenameDesktopShortcut(string desktopFolder)
    {
        try
        {
            Logger.Details.Debug(
                $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY desktopFolder={desktopFolder}");
            var galdavikFilePath = Path.Combine(desktopFolder,
                "TORDEREL Belegtransfer V.5.lnk");
            var desiredGaldavikFilePath = Path.Combine(desktopFolder,
                "TORDEREL  Belegtransfer V.5.lnk");

            if (File.Exists(desiredGaldavikFilePath))
            {
                _appProps.DesktopShortcutAlreadyRenamed = true; // otherwise next time ExpiredDate -> renamed again
                Logger.Details.Information(
                    $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=NO_SHOTCUT_RENAME -> already renamed -> new:{desiredGaldavikFilePath}");
            }
            else if (File.Exists(galdavikFilePath))
            {
                // File.Move throws if the destination already exists. The first branch above
                // catches that case before this line, so here only the source file is known to
                // exist.
                File.Move(galdavikFilePath, desiredGaldavikFilePath);
                _appProps.DesktopShortcutAlreadyRenamed = true;
                Logger.Details.Information(
                    $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SHOTCUT_RENAME old:{galdavikFilePath} new:{desiredGaldavikFilePath}");
            }
            else
            {
                Logger.Details.Debug(
                    $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=NO_SHOTCUT_RENAME no desktop shortcut found:{galdavikFilePath}");
            }

            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            Logger.Details.Information(
                $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE desktopFolder={desktopFolder}");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    /// <summary>
    /// Loads saved preferences from DirListWinProps.json in the DATA folder, the same file
    /// WriteAppProps writes. It returns null when the file is missing, when reading or
    /// deserialization throws, or when the JSON content is the literal null, so callers must handle
    /// null.
    /// </summary>
    private AppProps? ReadAppProps()
    {
        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
        try
        {
            var sPropsFileName = "DirListWinProps.json";
            var appPropsFileName = Path.Combine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"TORDEREL\DATEN\BTTnext\DATA"), sPropsFileName);
            if (!File.Exists(appPropsFileName))
            {
                Logger.Details.Information(
                    $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT AppProps not found:{appPropsFileName}");
                return null;
            }

            // Reads the file as UTF-8, the same encoding WriteAppProps uses when writing.
            AppProps? appProps =
                JsonSerializer.Deserialize<AppProps?>(File.ReadAllText(appPropsFileName, System.Text.Encoding.UTF8));


            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            return appProps;
        }
        catch (Exception exception)
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                 " event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
            return null;
        }
    }

    /// <summary>
    /// Limits the window to at most 90% of the primary screen in each dimension and asks for
    /// centered placement. Example: on a 1920x1080 screen, a 2000x900 window becomes 1728 wide, and
    /// its height stays 900 because 900 is not above 972. WindowStartupLocation only takes effect
    /// before the window is first shown.
    /// </summary>
    private void RestoreScreenToDefault()
    {
        var height = SystemParameters.PrimaryScreenHeight;
        var width = SystemParameters.PrimaryScreenWidth;
        if (Width > width * 0.9)
        {
            Width = width * 0.9;
        }

        if (Height > height * 0.9)
        {
            Height = height * 0.9;
        }

        WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    /// <summary>
    /// Installed as a hook in OnSourceInitialized and called for every message sent to this window.
    /// Only WM_SHOWME triggers an action; handled stays false and zero is returned, so every
    /// message, including WM_SHOWME, still reaches WPF's normal processing.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_SHOWME)
        {
            Show_Belegtransfer();
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Handles each close request. If observation is running and the exit code is neither 77 nor
    /// 99, the close is cancelled and the window goes to the tray instead. The install handlers set
    /// 99 before calling Close(), so their close is not turned into hiding. Preferences and the
    /// document repository are written on every attempt, including attempts that only hide the
    /// window.
    /// </summary>
    private void DirectoryListWindowView_OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        try
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            var exitCode = Environment.ExitCode;
            if (_directoryListWindowViewModel.ObservationStarted && exitCode != (int)PribeTixExitCodes.ExitAndRestart &&
                exitCode != (int)PribeTixExitCodes.ExitAndSetupAndRestart)
            {
                // Shows an optional information dialog first. Confirming it with its check box
                // ticked turns the dialog off for later closes, and WriteAppProps below saves that
                // choice.
                if (_directoryListWindowViewModel.ShowDirectoryMonitoringWindowViewOnClosing)
                {
                    // The shading overlay stays on while the modal dialog is open. It is switched
                    // off after the dialog and also in the catch, so an exception cannot leave the
                    // window shaded.
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                    var directoryMonitoringWindow = new DirectoryMonitoringWindowView();
                    directoryMonitoringWindow.DirectoryMonitoringWindowText.Text =
                        Properties.Resources.DirectoryMonitoringWindowTextBlockClosing;
                    directoryMonitoringWindow.Owner = this;
                    var result = directoryMonitoringWindow.ShowDialog();
                    if (result == true)
                    {
                        if (directoryMonitoringWindow.DirectoryMonitoringCheckBox.IsChecked == true)
                        {
                            _directoryListWindowViewModel.ShowDirectoryMonitoringWindowViewOnClosing = false;
                        }
                    }

                    _directoryListWindowViewModel.ContainerIsShaded = false;
                }

                // Cancelling keeps the window and process alive. A hidden window with a visible
                // tray icon is the tray state, and IsInTray records it so the next start can
                // return to the tray (see OnSourceInitialized).
                e.Cancel = true;
                _viewModel.NotifyIcon.BalloonTipText = Properties.Resources.DirectoryMonitoringBaloonTooltipText;
                _viewModel.NotifyIcon.BalloonTipTitle = Properties.Resources.DirectoryMonitoringBaloonTooltipTitle;
                _viewModel.NotifyIcon.Visible = true; // im DebugMode wurde das schon gesetzt
                Visibility = Visibility.Hidden;

                _directoryListWindowViewModel.IsInTray = true;

                // The argument is the balloon timeout in milliseconds.
                _viewModel.NotifyIcon.ShowBalloonTip(500);
            }

            // This runs after the tray decision above, so the IsInTray value that gets saved
            // already reflects it.
            WriteAppProps();

            // The repository is written whether the window actually closes or only hides.
            _appDataService.WriteDocumentRepositoryCarefully(_directoryListWindowViewModel, true);

            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            _directoryListWindowViewModel.ContainerIsShaded = false;
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                 " event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }

        // The lock is released only in lock-file mode, and only when the tray icon is not visible.
        // While the program sits in the tray, the stream stays open, so another start keeps
        // failing to create the lock file. Closing the stream deletes the file through
        // DeleteOnClose.
        if (_appSettings.UseMutexForSingleInstanceApp == false)
        {
            try
            {
                if (_lockStream != null)
                {
                    if (!_viewModel.NotifyIcon.Visible)
                    {
                        _lockStream.Close();
                        _lockStream = null;
                    }
                }
            }
            catch (Exception)
            {
                _lockStream = null;
            }
        }
    }


    /// <summary>
    /// Copies the window geometry and preferences into the shared _appProps instance in place,
    /// which also carries DesktopShortcutAlreadyRenamed. It then writes that instance as indented
    /// UTF-8 JSON over DirListWinProps.json. Errors such as a missing DATA folder are logged and
    /// ignored, so closing continues.
    /// </summary>
    private void WriteAppProps()
    {
        try
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            var appProps = _appProps;
            if (WindowState == WindowState.Maximized)
            {
                // Use the RestoreBounds as the current values will be 0, 0 and the size of the screen
                appProps.DirectoryListWindowHeigth = RestoreBounds.Height;
                appProps.DirectoryListWindowWidth = RestoreBounds.Width;
                appProps.DirectoryListWindowLeft = RestoreBounds.Left;
                appProps.DirectoryListWindowTop = RestoreBounds.Top;
                appProps.DirectoryListWindowMaximized = true;
            }
            else
            {
                appProps.DirectoryListWindowHeigth = Height;
                appProps.DirectoryListWindowWidth = Width;
                appProps.DirectoryListWindowLeft = Left;
                appProps.DirectoryListWindowTop = Top;
                appProps.DirectoryListWindowMaximized = false;
            }

            appProps.ShowMonitoringWindowOnClosing = _directoryListWindowViewModel.ShowDirectoryMonitoringWindowViewOnClosing;
            appProps.ShowMonitoringWindowOnMonitoringStart =
                _directoryListWindowViewModel.ShowDirectoryMonitoringWindowViewOnStart;
            appProps.RemindMeAfter7DaysDateTime = _directoryListWindowViewModel.RemindMeAfter7DaysDateTime;
            // Automatic upload on the next login is saved as on when either observation is running
            // now or the option is already on. Example: ObservationStarted true and the option
            // false saves true, so an active session re-enables the option.
            if (_directoryListWindowViewModel.ObservationStarted ||
                _directoryListWindowViewModel.TurnOnAutomaticUploadOnLogin)
            {
                appProps.TurnOnAutomaticUploadOnLogin = true;
            }
            else
            {
                appProps.TurnOnAutomaticUploadOnLogin = false;
            }

            appProps.IsInTray = _directoryListWindowViewModel.IsInTray;
            appProps.ShowProtocolItemsGrouped = _directoryListWindowViewModel.ShowProtocolItemsGrouped;
            JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true };
            var sJson = JsonSerializer.Serialize(appProps, options);
            var sPropsFileName = "DirListWinProps.json";
            File.WriteAllText(Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"TORDEREL\DATEN\BTTnext\DATA"), sPropsFileName), sJson, System.Text.Encoding.UTF8);
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                 " event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    /// <summary>
    /// Dismisses the update-available popup, records in UpdatePopupWasAlreadyShown that an update
    /// popup was shown, and clears the shading overlay.
    /// </summary>
    private void UpdateAvailablePopupCloseButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true;
            _directoryListWindowViewModel.UpdateAvailablePopupIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded = false;

            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                 " event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    /// <summary>
    /// The close button of the potentially-available alert makes the same three state changes as
    /// its main button handler further down.
    /// </summary>
    private void UpdatePotentiallyAvailableAlert_OnCustomClickCloseAlert(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true;
            _directoryListWindowViewModel.UpdatePotentiallyAvailablePopupIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded = false;

            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                 " event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    /// <summary>
    /// Both buttons of the adjusted folder name alert only close it and clear the shading; unlike
    /// the update popups, they leave UpdatePopupWasAlreadyShown untouched.
    /// </summary>
    private void AdjustedFoldernameAlert_OnCustomClickCloseAlert(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            _directoryListWindowViewModel.AdjustedFoldernamePopupIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded = false;

            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                 " event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    private void AdjustedFoldernameAlert_OnCustomClickButton(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            _directoryListWindowViewModel.AdjustedFoldernamePopupIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded = false;

            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                 " event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    /// <summary>
    /// Install path for an available update. It stops observation if it is running and tries to
    /// cancel all uploads. If uploads are still pending, it shows a modal UpdatePendingWindow,
    /// which blocks until that window closes. It then sets exit code 99 and calls Close();
    /// OnClosing lets 99 bypass the tray, so the window really closes.
    /// </summary>
    private void UpdateMachineAvailableAlert_OnCustomClickButton(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            if (_directoryListWindowViewModel.ObservationStarted)
            {
                _directoryListWindowViewModel.StopObservation();
            }

            _appDataService.TryCancelAllUploadingDocumentsBySilentUpdate();
            // UploadPending is read after the cancel attempt, so the waiting dialog appears only
            // for uploads that are still pending. The popup flag and UpdatePopupWasAlreadyShown
            // are changed only in this branch.
            if (_directoryListWindowViewModel.UploadPending) // Bei Machine -> uploadPending=false
            {
                _directoryListWindowViewModel.ContainerIsShaded = true;
                _directoryListWindowViewModel.UpdateMachineAvailablePopupIsOpen = false;
                _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true; // 5.0.0.11
                var updatePendingWindow = new UpdatePendingWindow(_directoryListWindowViewModel);
                updatePendingWindow.Owner = this;
                updatePendingWindow.ShowDialog();
            }

            Environment.ExitCode = (int)PribeTixExitCodes.ExitAndSetupAndRestart; // Damit das Programm im Exit impliziet exited wird
            Close();

            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                 " event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    /// <summary>
    /// Dismisses the machine update popup without installing and records that it was shown.
    /// </summary>
    private void UpdateMachineAvailableAlert_OnCustomClickCloseAlert(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true;
            _directoryListWindowViewModel.UpdateMachineAvailablePopupIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded = false;

            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                 " event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    /// <summary>
    /// Used by the main button of the potentially-available alert; it only closes the alert and
    /// records that it was shown, and starts no installation.
    /// </summary>
    private void UpdatePotentiallyAvailableAlert_OnCustomClickButton(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true;
            _directoryListWindowViewModel.UpdatePotentiallyAvailablePopupIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded = false;

            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                 " event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    /// <summary>
    /// Same stop, cancel, wait and close sequence as the machine update install button, but for the
    /// expiry-exceeded popup, whose flag is cleared only when the waiting dialog is shown.
    /// </summary>
    private void ExpiryDateExceededPopupInstallButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            if (_directoryListWindowViewModel.ObservationStarted)
            {
                _directoryListWindowViewModel.StopObservation();
            }

            _appDataService.TryCancelAllUploadingDocumentsBySilentUpdate();
            if (_directoryListWindowViewModel.UploadPending) // Bei Machine -> uploadPending=false
            {
                _directoryListWindowViewModel.ContainerIsShaded = true;
                _directoryListWindowViewModel.ExpiryDateExceededPopupIsOpen = false;
                _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true; // 5.0.0.11
                var updatePendingWindow = new UpdatePendingWindow(_directoryListWindowViewModel);
                updatePendingWindow.Owner = this;
                updatePendingWindow.ShowDialog();
            }

            Environment.ExitCode = (int)PribeTixExitCodes.ExitAndSetupAndRestart; // Damit das Programm im Exit impliziet exited wird
            Close();

            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                 " event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    /// <summary>
    /// Postpones the expiry prompt. It closes both expiry-exists popups and stores a reminder time
    /// of the current local time plus RemindMeTimeSpanMinutes from settings. Example: at 09:00 with
    /// a setting of 60, the reminder is 10:00. WriteAppProps saves the value on close.
    /// </summary>
    private void ExpiryDateRemindLaterButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            _directoryListWindowViewModel.ExpiryDateExistsPopupIsOpen = false;
            _directoryListWindowViewModel.ExpiryDateExistsUpdatePotentiallyAvailablePopupIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded = false;
            var dateTime = DateTime.Now;
            _directoryListWindowViewModel.RemindMeAfter7DaysDateTime =
                dateTime + TimeSpan.FromMinutes(_appSettings.RemindMeTimeSpanMinutes);
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                 " event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    /// <summary>
    /// Same install sequence as the other install buttons, applied to the expiry-exists popup.
    /// </summary>
    private void ExpiryDateExistsPopupInstallButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            if (_directoryListWindowViewModel.ObservationStarted)
            {
                _directoryListWindowViewModel.StopObservation();
            }

            _appDataService.TryCancelAllUploadingDocumentsBySilentUpdate();
            if (_directoryListWindowViewModel.UploadPending) // Bei Machine -> uploadPending=false
            {
                _directoryListWindowViewModel.ContainerIsShaded = true;
                _directoryListWindowViewModel.ExpiryDateExistsPopupIsOpen = false;
                _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true; // 5.0.0.11
                var updatePendingWindow = new UpdatePendingWindow(_directoryListWindowViewModel);
                updatePendingWindow.Owner = this;
                updatePendingWindow.ShowDialog();
            }

            Environment.ExitCode = (int)PribeTixExitCodes.ExitAndSetupAndRestart; // Damit das Programm im Exit impliziet exited wird
            Close();

            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                 " event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    /// <summary>
    /// Ends without installing. Exit code 0 is neither 77 nor 99, so OnClosing takes its normal
    /// path: with observation running, the close is cancelled and the window is hidden to the tray.
    /// </summary>
    private void ExpiryDateExceededUpdatePotentiallyAvailableCloseGaldavikButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true; // 5.0.0.11
            _directoryListWindowViewModel.ExpiryDateExceededUpdatePotentiallyAvailablePopupIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded = false;
            Environment.ExitCode = (int)PribeTixExitCodes.ExitOnly; // Damit das Programm im Exit impliziet exited wird
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            Close();
        }
        catch (Exception exception)
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                 " event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }
}
