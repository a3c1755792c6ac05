/*
 * Manages the directory list window's actions: deleting and editing client folders and their
 * document-type subfolders through modal dialogs, closing the window with upload and tray prompts,
 * saving window and user settings as JSON, and closing the update and folder-name alerts. While a
 * modal dialog is open, most handlers set the view model's ContainerIsShaded and clear it
 * afterwards, on error paths too. A deletion removes the row from the bound DirectoryItem.Details
 * and the matching entry from the client folder's DocumentTypeSubfolders, then saves through
 * _appDataService.WriteDocumentRepositoryCarefully. ReadAppProps and WriteAppProps use the same
 * settings file, and WriteAppProps fills the _appProps instance held by the window. Most handlers
 * log exceptions and swallow them; DeleteSelectedSubfolders rethrows.
 */
#pragma warning disable IDE1006
#pragma warning disable CS1591 // Fehlender Com-Kommentar für öffentlich sichtbaren Typ oder Element

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using PribeTix.Model;
using PribeTix.ViewModel;
using Microsoft.Extensions.DependencyInjection;

using Path = System.IO.Path;

namespace PribeTix.View;

public partial class DirectoryListWindowView
{
        /// <summary>
        /// Needs at least one selected item: the first item supplies the client name, the
        /// DirectoryItem that every row is removed from, and the DirectoryItem checked for
        /// emptiness at the end. An empty array fails at the first index, and that exception is
        /// rethrown like any other.
        /// </summary>
        private void DeleteSelectedSubfolders(DirectorySubItem[] selectedSubItems)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                // The finally block below clears the shading on every exit path, including when
                // the dialog is cancelled.
                _directoryListWindowViewModel.ContainerIsShaded = true;

                var deleteDirectoriesWindowView = new DeleteDirectoriesWindowView();
                var clientName = selectedSubItems[0].DocumentTypeSubfolder.Parent.DirectoryItem.ClientName;
                var directoryPath = selectedSubItems[0].DocumentTypeSubfolder.Parent.DirectoryItem;
                // The dialog lists the selection and offers the CheckBoxDeletePhysically option
                // that is read for each item in the loop.
                deleteDirectoriesWindowView.InitializeWindowForSubdirectories(selectedSubItems, clientName);
                // DeleteSubItemDirectory adds to this list the names of folders it could not
                // delete on disk. Only the first entry is shown later.
                var deleteNotPossibleDirectoryNameList = new List<string>();

                // ShowDialog returns false or null when the dialog is cancelled or closed, and
                // then nothing in the model or on disk is changed.
                if (deleteDirectoriesWindowView.ShowDialog() == true)
                {
                    foreach (var dirSubItem in selectedSubItems)
                    {
                        #region remove one dirSubItem

                        var category = dirSubItem.DocumentTypeSubfolder.DocumentType.Name;
                        var clientFolder = dirSubItem.DocumentTypeSubfolder.Parent;
                        Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=remove directorySubItem Client.Name={clientFolder.Client.Name} Category={category}");
                        // Removes the grid row from the Details list of the DirectoryItem taken
                        // from the first selected item.
                        selectedSubItems[0].DocumentTypeSubfolder.Parent.DirectoryItem.Details.Remove(dirSubItem);
                        // While the missing-subfolder popup is open, a deleted item must also
                        // leave its pending list, or the popup would keep offering a folder that
                        // is gone.
                        if (_directoryListWindowViewModel.SubDirectoryMissingPopupIsOpen)
                        {
                            _directoryListWindowViewModel.DirSubItemsToChange.Remove(dirSubItem);
                        }

                        // RemoveAll drops every subfolder whose document type has this name, so
                        // several entries with the same category go together.
                        clientFolder.DocumentTypeSubfolders.RemoveAll(s => s.DocumentType.Name == category);
                        // Only with the box checked is the folder removed on disk; otherwise only
                        // the model entries go.
                        if (deleteDirectoriesWindowView.CheckBoxDeletePhysically.IsChecked == true)
                        {
                            _directoryService.DeleteSubItemDirectory(dirSubItem, deleteNotPossibleDirectoryNameList);
                        }
                        #endregion remove one dirSubItem
                    }

                    // Rebuilds the popup state from what is left: 0 items closes it, 1 switches to
                    // the single-folder text, and 2 or more keeps the list mode with the first
                    // remaining item selected. Example: 3 folders were listed as missing and 2 are
                    // deleted here, so the count is 1 and the text is formatted with the remaining
                    // item's DisplayName.
                    if (_directoryListWindowViewModel.SubDirectoryMissingPopupIsOpen)
                    {
                        if (_directoryListWindowViewModel.DirSubItemsToChange.Count == 0)
                        {
                            _directoryListWindowViewModel.SubDirectoryMissingPopupIsOpen = false; //possible side effect -> normally not expected
                        }
                        else if (_directoryListWindowViewModel.DirSubItemsToChange.Count == 1)
                        {
                            _directoryListWindowViewModel.AlertSubDirectoryMissingIsMoreThanOneMissing = false;

                            _directoryListWindowViewModel.AlertSubDirectoryMissingTextSingle = string.Format(Properties.Resources.AlertDirectoryMissing_Text,
                                _directoryListWindowViewModel.DirSubItemsToChange[0].DisplayName);

                            _directoryListWindowViewModel.AlertSubDirectoryMissingHeader = Properties.Resources.AlertDirectoryMissing_Header;
                            _directoryListWindowViewModel.DirSubItemToChange = _directoryListWindowViewModel.DirSubItemsToChange[0];
                        }
                        else
                        {
                            _directoryListWindowViewModel.AlertSubDirectoryMissingIsMoreThanOneMissing = true;
                            _directoryListWindowViewModel.SelectedMissingDirectorySubItem =
                                _directoryListWindowViewModel.DirSubItemsToChange[0];
                        }
                    }

                    // Even when several folders could not be deleted, the dialog names only the
                    // first one.
                    if (deleteNotPossibleDirectoryNameList.Count >= 1)
                    {
                        var deleteNotPossibleWindowView = new DeleteNotPossibleWindowView();
                        deleteNotPossibleWindowView.InitializeWindowForSubdirectories(clientName, deleteNotPossibleDirectoryNameList[0]);
                        deleteNotPossibleWindowView.ShowDialog();
                    }

                    // When the client has no subfolders left, its whole entry goes through
                    // DeleteSelectedCompanies with the second argument true. Otherwise the
                    // repository is saved here.
                    if (directoryPath.ClientFolder.DocumentTypeSubfolders.Count == 0)
                    {
                        //General rule: DirectoryItem(Client) has no DirSubItem -> remove DirectoryItem
                        DeleteSelectedCompanies(new[] { directoryPath }, true);
                    }
                    else
                    {
                        _appDataService.WriteDocumentRepositoryCarefully(_directoryListWindowViewModel);
                    }
                }

                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                // Clears the shading and logs before rethrowing to the caller. Unlike the handlers
                // below, this method does not swallow the error.
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
            finally
            {
                _directoryListWindowViewModel.ContainerIsShaded = false;
            }

        }

        //Called if right clicked on a single Directory
        private void ChangeDirectory_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                // Walks from the clicked MenuItem up to its ContextMenu and the DataGrid it opened
                // on, then takes the row of the first selected cell. No selected cell, or a row
                // that is not a DirectorySubItem, throws here, and the catch logs it and ignores
                // it.
                var relatedDirectorySubItem =
                    (DirectorySubItem)((DataGrid)((ContextMenu)((MenuItem)sender).Parent).PlacementTarget)
                    .SelectedCells[0].Item;

                ShowChangeDirectoryWindow(relatedDirectorySubItem);

                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        //Called if right clicked on a single client Directory
        private void ChangeDirectoryCompanies_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                // Same context-menu walk as ChangeDirectory_OnClick, but the grid rows are
                // expected to be DirectoryItem.
                var relatedDirectoryItem =
                    (DirectoryItem)((DataGrid)((ContextMenu)((MenuItem)sender).Parent).PlacementTarget)
                    .SelectedCells[0].Item;

                ShowChangeDirectoryWindowDirectoryItem(relatedDirectoryItem);

                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Opens the modify dialog for one subfolder row, with this window as Owner. A null item
        /// only logs a skip and leaves the shading untouched.
        /// </summary>
        private void ShowChangeDirectoryWindow(DirectorySubItem? relatedDirectorySubItem)
        {
            try
            {
                if (relatedDirectorySubItem == null)
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_SKIPPED");
                    return;
                }

                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.ContainerIsShaded = true;

                // GetRequiredService throws when the view isn't registered, and the catch below
                // then clears the shading and logs.
                var modifyDirectoryView = _serviceProvider.GetRequiredService<ModifyDirectoryWindowView>();

                // Assigned before ShowDialog, which blocks until the dialog closes, so the shading
                // stays on for the dialog's whole lifetime.
                modifyDirectoryView.SelectedSubItem = relatedDirectorySubItem;
                modifyDirectoryView.Owner = this;
                modifyDirectoryView.ShowDialog();

                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Twin of ShowChangeDirectoryWindow for client rows: it sets SelectedDirItem instead of
        /// SelectedSubItem on the same dialog type.
        /// </summary>
        private void ShowChangeDirectoryWindowDirectoryItem(DirectoryItem? relatedDirectoryItem)
        {
            try
            {
                if (relatedDirectoryItem == null)
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_SKIPPED");
                    return;
                }

                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.ContainerIsShaded = true;

                var modifyDirectoryView = _serviceProvider.GetRequiredService<ModifyDirectoryWindowView>();

                modifyDirectoryView.SelectedDirItem = relatedDirectoryItem;
                modifyDirectoryView.Owner = this;
                modifyDirectoryView.ShowDialog();

                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        //Called if right clicked on a single Directory
        private void DeleteDirectory_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.ContainerIsShaded = true;

                // Same context-menu walk as ChangeDirectory_OnClick. A missing selection or a
                // wrong row type ends in the catch, which clears the shading.
                var relatedDirectoryItem = (DirectorySubItem)((DataGrid)((ContextMenu)((MenuItem)sender).Parent).PlacementTarget).SelectedCells[0].Item;
                var clientName = relatedDirectoryItem.DocumentTypeSubfolder.Parent.DirectoryItem.ClientName;
                var category = relatedDirectoryItem.DocumentTypeSubfolder.DocumentType.Name;

                // The confirmation dialog shows the target as "client - category".
                var deleteDirectoryWindowView = new DeleteDirectoryWindowView
                {
                    DirectoryName = { Text = clientName + " - " + category }
                };
                if (deleteDirectoryWindowView.ShowDialog() == true)
                {
                    // Unlike DeleteSelectedSubfolders, this path never deletes on disk. It does
                    // not update the missing-subfolder popup and does not remove a client left
                    // without subfolders.
                    relatedDirectoryItem.DocumentTypeSubfolder.Parent.DirectoryItem.Details.Remove(relatedDirectoryItem);

                    var clientFolder = relatedDirectoryItem.DocumentTypeSubfolder.Parent;

                    // Only the first subfolder with this category name is removed. FirstOrDefault
                    // gives null when there is none, and then only the grid row goes.
                    var documentTypeSubfolder =
                        clientFolder.DocumentTypeSubfolders.FirstOrDefault(s => s.DocumentType.Name == category);

                    if (documentTypeSubfolder != null)
                    {
                        clientFolder.DocumentTypeSubfolders.Remove(documentTypeSubfolder);
                    }

                    _appDataService.WriteDocumentRepositoryCarefully(_directoryListWindowViewModel);
                }

                // Reached on both the confirm and the cancel path, so the shading is cleared
                // either way.
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Renames a fixed desktop shortcut file to a new fixed name that differs only by an extra
        /// space, and records the result in _appProps.DesktopShortcutAlreadyRenamed. If neither
        /// file exists, the flag is left as it was.
        /// </summary>
        private void RenameDesktopShortcut(string desktopFolder)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY desktopFolder={desktopFolder}");
                var desktopShortcutOldFullName = Path.Combine(desktopFolder, @"TORDEREL Belegtransfer V.5.lnk");
                var desktopShortcutNewFullName = Path.Combine(desktopFolder, @"TORDEREL  Belegtransfer V.5.lnk");

                // The new name is checked first, so when both files exist the old one is left in
                // place and the rename still counts as done.
                if (System.IO.File.Exists(desktopShortcutNewFullName))
                {
                    _appProps!.DesktopShortcutAlreadyRenamed = true;
                    Logger.Details.Information($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=NO_SHOTCUT_RENAME -> already renamed -> new:{desktopShortcutNewFullName}");
                }
                else if (System.IO.File.Exists(desktopShortcutOldFullName))
                {
                    // If Move fails, for example because the file is locked, the flag stays unset
                    // and the catch only logs.
                    System.IO.File.Move(desktopShortcutOldFullName, desktopShortcutNewFullName);
                    _appProps!.DesktopShortcutAlreadyRenamed = true;
                    Logger.Details.Information($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=SHOTCUT_RENAME old:{desktopShortcutOldFullName} new:{desktopShortcutNewFullName}");
                }
                else
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=NO_SHOTCUT_RENAME no desktop shortcut found:{desktopShortcutOldFullName}");
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Information($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE desktopFolder={desktopFolder}");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Returns null when the settings file is missing, unreadable or not valid JSON.
        /// Deserialize also yields null for a literal JSON null.
        /// </summary>
        private AppProps? ReadAppProps()
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            try
            {
                var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Same location that WriteAppProps writes to, so the two paths must stay in step.
                var appProps = Path.Combine(Path.Combine(Path.Combine(appDataFolder, @"TORDEREL\DATEN\BTTnext\DATA"), "DirListWinProps.json"));
                if (!System.IO.File.Exists(appProps))
                {
                    Logger.Details.Information($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT AppProps not found:{appProps}");
                    return null;
                }

                var json = System.IO.File.ReadAllText(appProps, Encoding.UTF8);
                // Without serializer options, property names are matched case-sensitively.
                // Properties absent from the file keep the AppProps defaults.
                var appPropsNew = JsonSerializer.Deserialize<AppProps>(json);
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
                return appPropsNew;
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
                return null;
            }
        }

        /// <summary>
        /// Only shrinks the window to 90 percent of the primary screen and never enlarges it.
        /// Example: on a 1920 by 1080 screen, a width of 2000 becomes 1728 and a height of 1200
        /// becomes 972, while a height of 900 stays. Centering is set through
        /// WindowStartupLocation.
        /// </summary>
        private void RestoreScreenToDefault()
        {
            var screenHeight = SystemParameters.PrimaryScreenHeight;
            var screenWidth = SystemParameters.PrimaryScreenWidth;

            if (Width > (screenWidth * 0.9))
            {
                Width = screenWidth * 0.9;
            }

            if (Height > (screenHeight * 0.9))
            {
                Height = screenHeight * 0.9;
            }

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// Window message hook: a WM_SHOWME message brings the window back through
        /// Show_Belegtransfer. handled is never set, so every message, this one too, goes on to
        /// normal processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            //https://docs.microsoft.com/en-us/dotnet/desktop/wpf/advanced/how-to-interop-hwnd-in-progressbar?redirectedfrom=MSDN&view=netframeworkdesktop-4.8
            //https://www.pinvoke.net/index.aspx  -> https://www.pinvoke.net/search.aspx?search=ShowWindow&namespace=[All]
            if (msg == NativeMethods.WM_SHOWME) // WM_SHOWME
            {
                Show_Belegtransfer();
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Order matters: the upload prompt, then either the tray-hide path or a real close, then
        /// saving settings and the repository, and last releasing _lockStream. An exit code of 77
        /// or 99 skips both prompts; UpdateMachineAvailableAlert_OnCustomClickButton sets 99 before
        /// calling Close.
        /// </summary>
        private void DirectoryListWindowView_OnClosing(object sender, CancelEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                // Read once so both prompt checks use the same value.
                var exitCode = Environment.ExitCode;

                #region uploadConfirmation
                //this might be true in situations where only users click on "cancel" button the second message (should not be accessible after stop observation)
                if (_directoryListWindowViewModel.ObservationStarted == false && _directoryListWindowViewModel.UploadPending && exitCode != 77 && exitCode != 99)
                {
                    // Reset here and Set in the finally bracket the exit dialog with
                    // _stopUploadSignal. The finally also runs on the early return below, so the
                    // signal is always set again.
                    try
                    {
                        _directoryListWindowViewModel.ContainerIsShaded = true;
                        _stopUploadSignal.Reset();

                        var exitWindow = new ExitWindowView
                        {
                            Owner = this
                        };

                        exitWindow.ShowDialog();

                        // Returning from inside the try skips saving and the lock-stream release,
                        // because the close is cancelled and the window stays open.
                        if (exitWindow.UserWantsToExit == false)
                        {
                            //This will prevent the closing of the window
                            e.Cancel = true;
                            _directoryListWindowViewModel.ContainerIsShaded = false;
                            Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT UserWantsToExit={exitWindow.UserWantsToExit}");
                            return;
                        }

                        // The user confirmed, so pending uploads are cancelled and closing goes on
                        // to the save steps below.
                        _directoryListWindowViewModel.TryCancelAllUploadingDocumentsByUser();
                    }
                    catch (Exception ex)
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=SCOPE_ABORT behaviour=IGNORE");
                        Logger.Details.Error(ex, "Ignored Exception");
                    }
                    finally
                    {
                        _directoryListWindowViewModel.ContainerIsShaded = false;
                        _stopUploadSignal.Set();
                    }
                }
                #endregion uploadConfirmation

                #region exitQuestion
                // While monitoring runs, closing is always turned into hiding to the tray. The
                // confirmation dialog shows only while ShowDirectoryMonitoringWindowViewOnClosing
                // is true, and ticking its checkbox turns that off; WriteAppProps then saves it.
                if (_directoryListWindowViewModel.ObservationStarted && exitCode != 77 && exitCode != 99)
                {
                    //from the system tray -> an exit have to be confirmed
                    if (_directoryListWindowViewModel
                        .ShowDirectoryMonitoringWindowViewOnClosing)
                    {
                        _directoryListWindowViewModel.ContainerIsShaded = true;

                        var directoryMonitoringWindowView = new DirectoryMonitoringWindowView
                        {
                            DirectoryMonitoringWindowText =
                            {
                                Text = Properties.Resources
                                    .DirectoryMonitoringWindowTextBlockClosing
                            },
                            Owner = this
                        };

                        if (directoryMonitoringWindowView.ShowDialog() == true)
                        {
                            if (directoryMonitoringWindowView.DirectoryMonitoringCheckBox.IsChecked == true)
                            {
                                _directoryListWindowViewModel.ShowDirectoryMonitoringWindowViewOnClosing = false;
                            }
                        }

                        _directoryListWindowViewModel.ContainerIsShaded = false;
                    }

                    //this will prevent the closing of the window and lead to tray behaviour
                    e.Cancel = true;
                    // The icon's Visible state set here is checked again further down and keeps
                    // _lockStream open while the app lives on in the tray.
                    _viewModel!.NotifyIcon.BalloonTipText = Properties.Resources.DirectoryMonitoringBaloonTooltipText;
                    _viewModel.NotifyIcon.BalloonTipTitle = Properties.Resources.DirectoryMonitoringBaloonTooltipTitle;
                    _viewModel.NotifyIcon.Visible = true;
                    Visibility = Visibility.Hidden;
                    _directoryListWindowViewModel.IsInTray = true;
                    _viewModel.NotifyIcon.ShowBalloonTip(500);
                }
                #endregion exitQuestion

                // Runs on the tray path as well as on a real close, so settings and repository are
                // saved even when the window only hides.
                WriteAppProps();
                _appDataService.WriteDocumentRepositoryCarefully(_directoryListWindowViewModel, calledByClosingRoutine: true);
                _appDataService.WriteProtocolForNotFinishedDocuments();
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }

            catch (Exception ex)
            {
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }

            // Without a mutex, _lockStream serves as the instance lock. It is closed only when the
            // tray icon is not visible, which means the app is really ending.
            if (_appSettings.UseMutexForSingleInstanceApp == false)
            {
                try
                {
                    if (_lockStream != null && !_viewModel!.NotifyIcon.Visible)
                    {
                        _lockStream.Close();
                        _lockStream = null;
                    }
                }
                catch (Exception)
                {
                    // If closing the stream throws, the reference is dropped anyway, so no later
                    // pass tries to close it again.
                    _lockStream = null;
                }
            }
        }

        /// <summary>
        /// Copies the window geometry and view-model flags into _appProps and writes them as
        /// indented UTF-8 JSON to the file ReadAppProps reads. A null _appProps, a missing folder
        /// or a write error is only logged.
        /// </summary>
        private void WriteAppProps()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                var appProps = _appProps!;

                // When maximized, RestoreBounds gives the normal-state size and position, so the
                // saved bounds are not full-screen. The maximized state is kept in its own flag.
                if (WindowState == WindowState.Maximized)
                {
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

                appProps.ShowMonitoringWindowOnClosing = _directoryListWindowViewModel
                    .ShowDirectoryMonitoringWindowViewOnClosing;

                appProps.ShowMonitoringWindowOnMonitoringStart = _directoryListWindowViewModel
                    .ShowDirectoryMonitoringWindowViewOnStart;

                appProps.RemindMeAfter7DaysDateTime = _directoryListWindowViewModel
                    .RemindMeAfter7DaysDateTime;

                // Automatic upload is saved as on if it was already on or if monitoring is running
                // right now. Example: the setting is off but monitoring was started by hand, so it
                // saves true.
                if (_directoryListWindowViewModel.ObservationStarted ||
                    _directoryListWindowViewModel.TurnOnAutomaticUploadOnLogin)
                {
                    appProps.TurnOnAutomaticUploadOnLogin = true; // if true -> autom upload will be enabled at start
                }
                else
                {
                    appProps.TurnOnAutomaticUploadOnLogin = false;
                }

                appProps.IsInTray = _directoryListWindowViewModel.IsInTray; //if true -> app will start in tray

                appProps.ShowProtocolItemsGrouped = _directoryListWindowViewModel.ShowProtocolItemsGrouped;

                var writeOptions = new JsonSerializerOptions()
                {
                    WriteIndented = true
                };
                // WriteAllText replaces the whole file, and it throws if the DATA folder does not
                // exist.
                var json = JsonSerializer.Serialize(appProps, writeOptions);
                var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                System.IO.File.WriteAllText(Path.Combine(Path.Combine(Path.Combine(appDataFolder, @"TORDEREL\DATEN\BTTnext\DATA"), "DirListWinProps.json")), json, Encoding.UTF8);
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Closes the update popup and, like the other update alert handlers below, sets
        /// UpdatePopupWasAlreadyShown and clears the shading.
        /// </summary>
        private void UpdateAvailablePopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true;
                _directoryListWindowViewModel.UpdateAvailablePopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Same steps as the other update close handlers, applied to the "potentially available"
        /// popup.
        /// </summary>
        private void UpdatePotentiallyAvailableAlert_OnCustomClickCloseAlert(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true;
                _directoryListWindowViewModel.UpdatePotentiallyAvailablePopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Closes the adjusted-folder-name alert. It does not touch UpdatePopupWasAlreadyShown.
        /// </summary>
        private void AdjustedFoldernameAlert_OnCustomClickCloseAlert(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.AdjustedFoldernamePopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// The alert's button does exactly what its close icon does in
        /// AdjustedFoldernameAlert_OnCustomClickCloseAlert.
        /// </summary>
        private void AdjustedFoldernameAlert_OnCustomClickButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.AdjustedFoldernamePopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Stops monitoring, cancels uploads, waits in UpdatePendingWindow while uploads are still
        /// pending, and then closes with exit code 99.
        /// </summary>
        private void UpdateMachineAvailableAlert_OnCustomClickButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                if (_directoryListWindowViewModel.ObservationStarted)
                {
                    _directoryListWindowViewModel.StopObservation();
                }

                // Runs whether or not monitoring was active, before the pending check, so
                // UploadPending reflects the cancellation.
                _appDataService.TryCancelAllUploadingDocumentsBySilentUpdate();

                if (_directoryListWindowViewModel.UploadPending)
                {
                    _directoryListWindowViewModel.ContainerIsShaded = true;

                    _directoryListWindowViewModel.UpdateMachineAvailablePopupIsOpen = false;
                    _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true;

                    // The dialog gets the view model and is modal, so Close below runs only after
                    // it returns.
                    var updatePendingWindow = new UpdatePendingWindow(_directoryListWindowViewModel)
                    {
                        Owner = this
                    };
                    updatePendingWindow.ShowDialog();
                }

                // Must be set before Close: the closing handler reads Environment.ExitCode and,
                // with 99, skips the upload prompt and the tray path, so the window really closes.
                Environment.ExitCode = 99;
                Close();

                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Dismisses the machine-update popup without updating. Monitoring and uploads are left
        /// running.
        /// </summary>
        private void UpdateMachineAvailableAlert_OnCustomClickCloseAlert(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true;
                _directoryListWindowViewModel.UpdateMachineAvailablePopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// The button of the "potentially available" alert does the same as its close handler and
        /// only dismisses the popup.
        /// </summary>
        private void UpdatePotentiallyAvailableAlert_OnCustomClickButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true;
                _directoryListWindowViewModel.UpdatePotentiallyAvailablePopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodInfo.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }
}
