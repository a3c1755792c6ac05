/*
 * Handles user input for a window that shows company folders in one grid and their document-type
 * subfolders in a second grid. Delete key presses pass a snapshot of the selected rows to
 * DeleteSelectedCompanies or DeleteSelectedSubfolders. A double-click on the second column of a
 * subfolder row opens that folder in the file explorer, or opens a not-found popup if the folder
 * is missing. Menu items and hyperlinks hand a web address to the system shell. The alert buttons
 * work through shared flags on _directoryListWindowViewModel: closing a popup always clears its
 * own IsOpen flag together with ContainerIsShaded, and a window-level key filter swallows every
 * key once ExpiryDateExceeded is true.
 */
using PribeTix.ViewModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;

namespace PribeTix.View
{
    public partial class DirectoryListWindowView
    {
        /// <summary>
        /// Runs on Delete in the company grid, before the grid sees the key. The handler does not
        /// set e.Handled, so the key keeps routing after it returns.
        /// </summary>
        private void DataGridDirectories_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            const Key keyDelete = Key.Delete;
            try
            {
                // Every handler in this class writes a METHOD_ENTRY line and a METHOD_EXIT line;
                // early returns write their own exit line first. GetCurrentMethod() can return
                // null, hence the null-conditional on Name.
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                if (e.Key == keyDelete)
                {
                    // PreviewKeyDown tunnels down through every ancestor of the focused element. A
                    // Delete pressed in a cell whose row is a DirectorySubItem can therefore pass
                    // through this handler. Returning here keeps such a press from deleting the
                    // selected company folders and leaves it to the subfolder handler.
                    if (e.OriginalSource is System.Windows.Controls.DataGridCell &&
                        ((System.Windows.Controls.DataGridCell)e.OriginalSource).DataContext is DirectorySubItem dataContext)
                    {
                        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} dataContext.GetType() == {dataContext.GetType()}");
                        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
                        return;
                    }
                    // The selection is copied with ToArray, so the array passed on stays fixed
                    // even if SelectedItems changes while it is used. If any selected item is not
                    // a DirectoryItem, Cast throws InvalidCastException, and the catch below logs
                    // and ignores it.
                    var selectedDirectoryItems = ((System.Windows.Controls.DataGrid)sender).SelectedItems.Cast<DirectoryItem>().ToArray();

                    // With no selected rows, Delete does nothing but write an Information entry.
                    // DeleteSelectedCompanies therefore only ever receives a non-empty array.
                    if (selectedDirectoryItems.Length == 0)
                    {
                        Logger.Details.Information($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} selectedDirectoryItems.Length == 0");
                        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
                        return;
                    }

                    DeleteSelectedCompanies(selectedDirectoryItems);
                }

                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                // Exceptions are logged and swallowed, so a failure never propagates out of the
                // event handler into the WPF dispatcher; the key press simply has no effect.
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Counterpart of the company-grid handler for the subfolder grid. It has no DataContext
        /// check, because every selected item is cast straight to DirectorySubItem; any other item
        /// type throws and ends in the ignoring catch.
        /// </summary>
        private void DataGridDetails_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            const Key keyDelete = Key.Delete;
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                if (e.Key == keyDelete)
                {
                    // The snapshot has the same purpose as in the company handler:
                    // DeleteSelectedSubfolders gets a fixed array rather than the live
                    // SelectedItems collection.
                    var selectedDirectorySubItems = ((System.Windows.Controls.DataGrid) sender).SelectedItems.Cast<DirectorySubItem>().ToArray();

                    if (selectedDirectorySubItems.Length == 0)
                    {
                        Logger.Details.Information($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} selectedDirectorySubItems.Length == 0");
                        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
                        return;
                    }

                    DeleteSelectedSubfolders(selectedDirectorySubItems);
                }

                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Opens the subfolder of the double-clicked row in the file explorer, but only when the
        /// current column is at display index 1.
        /// </summary>
        private void DataGridDetails_OnMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                var dataGrid = (System.Windows.Controls.DataGrid)sender;
                // SelectedCells[0] throws when nothing is selected, which lands in the catch. With
                // several cells selected it takes the first one in the collection, and that row
                // decides which folder is opened.
                var selectedCell = dataGrid.SelectedCells[0];
                var selectedRow = (DirectorySubItem)selectedCell.Item;
                // CurrentColumn is null when no column has focus. The resulting
                // NullReferenceException is also caught and ignored.
                var displayIndex = dataGrid.CurrentColumn.DisplayIndex;
                // Display index counts visible column order from zero, so 1 is the second column
                // as currently arranged. Other columns return here without writing the METHOD_EXIT
                // log line.
                if (displayIndex != 1) return;
                string folderPath = selectedRow.DocumentTypeSubfolder.FullPath;
                // Directory.Exists returns false for a missing path, an inaccessible path or a
                // null path. All of these take the popup branch instead of starting the explorer.
                if (System.IO.Directory.Exists(folderPath))
                {
                    System.Diagnostics.ProcessStartInfo ProcStartInfo = new System.Diagnostics.ProcessStartInfo();
                    // The path is wrapped in quotes so that explorer.exe receives it as one
                    // argument. For example, C:\Data\My Folder becomes "C:\Data\My Folder", which
                    // is not split at the space.
                    ProcStartInfo.Arguments = "\"" + folderPath + "\"";
                    ProcStartInfo.FileName = @"explorer.exe";
                    System.Diagnostics.Process.Start(ProcStartInfo);
                }
                else
                {
                    // The popup and the shading are switched on together. The close handlers below
                    // switch both off, so ContainerIsShaded stays true only while some popup is
                    // open.
                    _directoryListWindowViewModel.FolderDoesNotExistPopupIsOpen = true;
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                }
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Opens the help centre page in the default browser.
        /// </summary>
        private void MenuItemHelpCenter_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // In .NET 6, ProcessStartInfo defaults to UseShellExecute = false, which would try
                // to run the address as an executable. Setting it to true lets the shell open the
                // address with the registered browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://apps.vendor.example/help-center/") { UseShellExecute = true });
                // Marking the click as handled stops it from routing further up the menu tree
                // after the page has been opened.
                e.Handled = true;
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Same shell-launch pattern as the help centre item, for the ideas page.
        /// </summary>
        private void MenuItemTorderelIdeas_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://community.vendor.example/ideas") { UseShellExecute = true });
                e.Handled = true;
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Opens the service page for this menu entry through the shell, using the same pattern.
        /// </summary>
        private void MenuItemServiceTan_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.vendor.example/service-tan") { UseShellExecute = true });
                e.Handled = true;
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Opens the remote-support client download page through the shell. A failure to start the
        /// browser is only logged.
        /// </summary>
        private void MenuItemRemoteSupportKanzlei_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://www.vendor.example/remote-support-client/") { UseShellExecute = true });
                e.Handled = true;
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Opens the second remote-support page through the shell, using the same pattern as the
        /// other menu items.
        /// </summary>
        private void MenuItemRemoteSupportTorderel_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.vendor.example/fb-online"){UseShellExecute = true});
                e.Handled = true;
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Generic hyperlink handler: the target comes from the Hyperlink's NavigateUri, and
        /// AbsoluteUri gives its full string form for the shell.
        /// </summary>
        private void Hyperlink_OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // An absent or relative Uri makes AbsoluteUri throw. That case ends in the catch,
                // and the link does nothing.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                // Handled stops the RequestNavigate event from bubbling on to other handlers once
                // the browser has been asked to open the page.
                e.Handled = true;
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Hyperlink inside the job-import protocol error alert; it opens its NavigateUri through
        /// the shell like the generic handler.
        /// </summary>
        private void JobImportProtocolErrorAlert_Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Hyperlink in the duplicate error alert, opened the same way.
        /// </summary>
        private void DuplicateErrorAlert_Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Second hyperlink in the duplicate error alert, for the file id link; it also opens its
        /// NavigateUri through the shell.
        /// </summary>
        private void DuplicateErrorAlert_HyperlinkFileId_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Both the button and the close control of the InvalidBelegtypDuringMigration alert only
        /// reset the popup flag and the shading. These handlers have no logging and no try/catch.
        /// </summary>
        private void InvalidBelegtypDuringMigrationUcView_OnCustomClickButton(object sender, System.Windows.RoutedEventArgs e)
        {
            _directoryListWindowViewModel.InvalidBelegtypDuringMigrationPopupIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded = false;
        }

        /// <summary>
        /// Identical to the button handler above, so either control closes the alert the same way.
        /// </summary>
        private void InvalidBelegtypDuringMigrationUcView_OnCustomClickCloseAlert(object sender, System.Windows.RoutedEventArgs e)
        {
            _directoryListWindowViewModel.InvalidBelegtypDuringMigrationPopupIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded = false;
        }

        /// <summary>
        /// Closes the InvalidBelegtypDuringCreation alert and removes the shading, with no logging
        /// or exception handling.
        /// </summary>
        private void InvalidBelegtypDuringCreationUcView_OnCustomClickCloseAlert(object sender, System.Windows.RoutedEventArgs e)
        {
            _directoryListWindowViewModel.InvalidBelegtypDuringCreationPopupIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded = false;
        }

        /// <summary>
        /// Same effect as the close-alert handler for this popup.
        /// </summary>
        private void InvalidBelegtypDuringCreationUcView_OnCustomClickButton(object sender, System.Windows.RoutedEventArgs e)
        {
            _directoryListWindowViewModel.InvalidBelegtypDuringCreationPopupIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded = false;
        }

        /// <summary>
        /// Closes the NeuePersonalakte error alert and clears FailedNeuePersonalakteUploads, so the
        /// next time the alert opens it starts from an empty list.
        /// </summary>
        private void FailedNeuePersonalakteUploadAlert_OnCustomClickCloseAlert(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                _directoryListWindowViewModel.NeuePersonalakteErrorAlertIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                // Clear runs after both flags are reset. If it throws, the alert is already closed
                // and the exception is only logged.
                _directoryListWindowViewModel.FailedNeuePersonalakteUploads.Clear();
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Button on the BelegeNext error alert. It has the same effect as its close control: both
        /// flags go off and FailedBelegeNextUploads is emptied.
        /// </summary>
        private void FailedBelegeNextUploadAlert_OnCustomClickButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                _directoryListWindowViewModel.BelegeNextErrorAlertIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                _directoryListWindowViewModel.FailedBelegeNextUploads.Clear();
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Close control of the BelegeNext error alert, doing the same three steps in the same
        /// order.
        /// </summary>
        private void FailedBelegeNextUploadAlert_OnCustomClickCloseAlert(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                _directoryListWindowViewModel.BelegeNextErrorAlertIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                _directoryListWindowViewModel.FailedBelegeNextUploads.Clear();
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Hyperlink inside the BelegeNext error alert, opened through the shell like the other
        /// alert links.
        /// </summary>
        private void FailedBelegeNextUploadAlert_Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Button on the NeuePersonalakte error alert, matching its close-alert handler step for
        /// step.
        /// </summary>
        private void FailedNeuePersonalakteUploadAlert_OnCustomClickButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                _directoryListWindowViewModel.NeuePersonalakteErrorAlertIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                _directoryListWindowViewModel.FailedNeuePersonalakteUploads.Clear();
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Hyperlink inside the NeuePersonalakte error alert, opened through the shell.
        /// </summary>
        private void FailedNeuePersonalakteUploadAlert_Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception loggedException)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(loggedException, "Ignored Exception");
            }
        }

        /// <summary>
        /// Window-level PreviewKeyDown is raised before the tunnelling reaches any child, so it
        /// runs ahead of the grid handlers. While ExpiryDateExceeded is true, every key is marked
        /// handled, and handlers not registered for handled events, including the Delete handlers
        /// above, never run. When it is false, Handled is set to false and keys route normally.
        /// </summary>
        private void DirectoryListWindowView_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            e.Handled = _directoryListWindowViewModel.ExpiryDateExceeded;
        }
    }
}
