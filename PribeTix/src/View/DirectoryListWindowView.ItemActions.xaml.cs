/*
 * Handles the directory window's context-menu and button actions on client directory items and
 * their document-type sub-items. Each action finds the grid row's item, shades the window through
 * the view model, and opens a modal dialog: a delete confirmation, a rename window or the
 * state-history log window. After a confirmed delete, the item is removed from the grid
 * collections, from the pending missing-folder alert lists and from the document repository, and
 * it is removed from disk if that was chosen. The repository is then saved and the missing-folder
 * alerts are brought up to date. Failures are logged, and most handlers then ignore them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using static PribeTix.Model.AppDataService;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Cursors = System.Windows.Input.Cursors;

namespace PribeTix.View
{
    /// <summary>
    /// Interaction Logic DirectoryListWindowView.
    /// </summary>
    public partial class DirectoryListWindowView : Window
    {
        #region Contextmenu DataGridDirectories

        /// <summary>
        /// Delete buttons in contextmenu for datagrid directories.
        /// </summary>
        private void DeleteSelectedCompanies(ViewModel.DirectoryItem[] selectedDirectoryItems)
        {
            try
            {
                // Every log line in this class is built from the runtime type name and the current
                // method name; the null-conditional guards against GetCurrentMethod returning
                // null.
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ENTRY");
                // Shading the container is a visual cue that a modal dialog is open; the outer
                // finally is what turns it off again.
                _directoryListWindowViewModel.ContainerIsShaded = true;
                var deleteDirWindow = new DeleteDirectoriesWindowView();
                deleteDirWindow.DeleteDirectoriesHeader.Text = Properties.Resources.DeleteDirectoriesWindowHeader;
                deleteDirWindow.DeleteDirectoriesTitle.Text = Properties.Resources.DeleteDirectoriesWindowHeader;
                {
                    // The dialog is filled with the selected items before ShowDialog, so it can
                    // list what will be deleted.
                    deleteDirWindow.InitializeWindowForCompanies(selectedDirectoryItems);
                    // This list and the warnings list below start empty and are only filled by
                    // DeleteCompanyDirectoryWithSubfolders. If the dialog is cancelled, both stay
                    // empty and no failure window appears.
                    List<string> listOfDirsNotPossibleToDelete = new();
                    List<string> listOfWarnings = new();
                    if (deleteDirWindow.ShowDialog() == true)
                    {
                        try
                        {
                            // The current override cursor is saved before it may be replaced, and
                            // the inner finally restores it even if a removal throws.
                            _previousCursor = Mouse.OverrideCursor;
                            // The wait cursor is only shown for large selections, and the limit is
                            // lower when folders are also deleted on disk. For example, 100 items
                            // with disk deletion get the wait cursor, while 100 items without it
                            // keep the normal cursor, because 100 is not above 800.
                            if (deleteDirWindow.CheckBoxDeletePhysically.IsChecked == true)
                            {
                                if (selectedDirectoryItems.Length > 50)
                                {
                                    Mouse.OverrideCursor = Cursors.Wait;
                                }
                            }
                            else
                            {
                                if (selectedDirectoryItems.Length > 800)
                                {
                                    Mouse.OverrideCursor = Cursors.Wait;
                                }
                            }

                            // For each item, in this order: take it out of the grid collection,
                            // drop it from the pending missing-folder alert lists, remove it from
                            // the repository, and optionally delete it on disk.
                            foreach (var selectedDirectoryItem in selectedDirectoryItems)
                            {
                                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                                     " event=remove selectedDirectoryItem ClientName=" +
                                                     selectedDirectoryItem
                                                         .ClientName);
                                _directoryListWindowViewModel.DirectoryItems.Remove(selectedDirectoryItem);
                                // The alert lists are only touched while their popup is open; when
                                // a popup is closed, its list is left as it is.
                                if (_directoryListWindowViewModel.DirectoryMissingPopupIsOpen)
                                {
                                    _directoryListWindowViewModel.DirItemsToChange.Remove(selectedDirectoryItem);
                                }

                                if (_directoryListWindowViewModel.SubDirectoryMissingPopupIsOpen)
                                {
                                    // Only the sub-items marked with action "create" are taken out
                                    // of the pending sub-folder alert list. The matches are copied
                                    // into a list with ToList before the removal loop runs.
                                    foreach (var dirSubItemToChange in selectedDirectoryItem.Details
                                                 .Where(subdirItem => subdirItem.Action == "create").ToList())
                                    {
                                        _directoryListWindowViewModel.DirSubItemsToChange.Remove(dirSubItemToChange);
                                    }
                                }

                                // The repository match is by client name, so every client folder
                                // with that name is removed. For example, two repository entries
                                // both named after the same client would both be removed for one
                                // selected row.
                                _appDataService.DocumentRepository.ClientFolders.RemoveAll(clientfolder =>
                                    clientfolder.Client.Name == selectedDirectoryItem.ClientName);
                                if (deleteDirWindow.CheckBoxDeletePhysically.IsChecked == true)
                                {
                                    // Paths that could not be deleted, and any warnings, are
                                    // appended to the two lists that are shared across the whole
                                    // loop.
                                    _directoryService.DeleteCompanyDirectoryWithSubfolders(selectedDirectoryItem,
                                        listOfDirsNotPossibleToDelete, listOfWarnings);
                                }
                            }

                            // The repository is saved once after all removals rather than once per
                            // item, so a partial loop that throws never reaches this save.
                            _appDataService.WriteDocumentRepositoryCarefully(
                                _directoryListWindowViewModel);
                            // Brings the directory-missing popup up to date with the remaining
                            // entries. With none left it closes. With one left it switches to
                            // single-message mode. With several left it stays in list mode and
                            // selects the first. For example, if 3 folders were missing and 2 of
                            // them were deleted, the count is 1, and the message is formatted with
                            // the remaining client name.
                            if (_directoryListWindowViewModel.DirectoryMissingPopupIsOpen)
                            {
                                if (_directoryListWindowViewModel.DirItemsToChange.Count == 0)
                                {
                                    _directoryListWindowViewModel.DirectoryMissingPopupIsOpen = false;
                                }
                                else if (_directoryListWindowViewModel.DirItemsToChange.Count == 1)
                                {
                                    _directoryListWindowViewModel.AlertDirectoryMissingIsMoreThanOneMissing = false;
                                    // The single-entry message reuses the shared alert text
                                    // resource, with the client name filled into its placeholder.
                                    _directoryListWindowViewModel.AlertDirectoryMissingTextSingle =
                                        String.Format(Properties.Resources.AlertDirectoryMissing_Text,
                                            _directoryListWindowViewModel.DirItemsToChange[0].ClientName);
                                    _directoryListWindowViewModel.AlertDirectoryMissingHeader =
                                        Properties.Resources.AlertDirectoryMissing_Header;
                                    _directoryListWindowViewModel.DirItemToChange =
                                        _directoryListWindowViewModel.DirItemsToChange[0];
                                }
                                else
                                {
                                    _directoryListWindowViewModel.AlertDirectoryMissingIsMoreThanOneMissing = true;
                                    _directoryListWindowViewModel.SelectedMissingDirectoryItem =
                                        _directoryListWindowViewModel
                                            .DirItemsToChange[0];
                                }
                            }

                            // Same three-way update for the sub-folder popup. Here the
                            // single-entry text uses the sub-item's DisplayName and the same text
                            // and header resources.
                            if (_directoryListWindowViewModel.SubDirectoryMissingPopupIsOpen)
                            {
                                if (_directoryListWindowViewModel.DirSubItemsToChange.Count == 0)
                                {
                                    _directoryListWindowViewModel.SubDirectoryMissingPopupIsOpen = false;
                                }
                                else if (_directoryListWindowViewModel.DirSubItemsToChange.Count == 1)
                                {
                                    _directoryListWindowViewModel.AlertSubDirectoryMissingIsMoreThanOneMissing = false;
                                    _directoryListWindowViewModel.AlertSubDirectoryMissingTextSingle =
                                        String.Format(Properties.Resources.AlertDirectoryMissing_Text,
                                            _directoryListWindowViewModel.DirSubItemsToChange[0].DisplayName);
                                    _directoryListWindowViewModel.AlertSubDirectoryMissingHeader =
                                        Properties.Resources.AlertDirectoryMissing_Header;
                                    _directoryListWindowViewModel.DirSubItemToChange =
                                        _directoryListWindowViewModel.DirSubItemsToChange[0];
                                }
                                else
                                {
                                    _directoryListWindowViewModel.AlertSubDirectoryMissingIsMoreThanOneMissing = true;
                                    _directoryListWindowViewModel.SelectedMissingDirectorySubItem =
                                        _directoryListWindowViewModel
                                            .DirSubItemsToChange[0];
                                }
                            }
                        }
                        finally
                        {
                            Mouse.OverrideCursor = _previousCursor;
                        }

                        // The selection mode is switched to single and then straight back to
                        // extended after the rows are removed, which leaves the grid in
                        // multi-select mode for the next action.
                        DataGridDirectories.SelectionMode = DataGridSelectionMode.Single;
                        DataGridDirectories.SelectionMode = DataGridSelectionMode.Extended;
                    }

                    // This check runs after the confirmation block, but the list can only have
                    // entries if the dialog was confirmed and disk deletion was chosen.
                    if (listOfDirsNotPossibleToDelete.Count >= 1)
                    {
                        var deleteNotPossWindow = new DeleteNotPossibleWindowView();
                        deleteNotPossWindow.InitializeWindowForCompanies(listOfDirsNotPossibleToDelete,
                            listOfWarnings);
                        deleteNotPossWindow.ShowDialog();
                    }
                }

                // This runs on both confirm and cancel. The empty-grid popup is opened exactly
                // when _viewModel has no directory items left, and the null check skips the update
                // when _viewModel is not set.
                if (_viewModel != null)
                {
                    _viewModel.EmptyDataGridPopupIsOpen = _viewModel.DirectoryItems.Count == 0;
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                // Shading is cleared here before the rethrow, and again in the finally block.
                // Exceptions from the deletion therefore reach the caller with the window
                // unshaded.
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
            finally
            {
                _directoryListWindowViewModel.ContainerIsShaded = false;
            }
        }

        #endregion Contextmenu

        #region ContextMenu

        /// <summary>
        /// Open directory in explorer.
        /// </summary>
        private void OpenDirectory_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(
                    GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // The clicked MenuItem's parent is the ContextMenu, and its PlacementTarget is the
                // grid it was opened on. The first selected cell gives the row item. An empty
                // selection or an item of another type makes this throw, or makes the next line
                // throw, and the catch below logs it and ignores it.
                var dirSubItem =
                    (((ContextMenu)((MenuItem)sender).Parent).PlacementTarget as DataGrid)!.SelectedCells[0].Item
                    as ViewModel.DirectorySubItem;
                var path = dirSubItem!.DocumentTypeSubfolder.FullPath;
                if (Directory.Exists(path))
                {
                    // The path is wrapped in quotes so that Explorer receives a path with spaces
                    // as a single argument.
                    Process.Start(new ProcessStartInfo { Arguments = "\"" + path + "\"", FileName = "explorer.exe" });
                }
                else
                {
                    // The popup flag and the shading are set together so the popup appears over a
                    // shaded window; this handler does not clear either of them.
                    _directoryListWindowViewModel.FolderDoesNotExistPopupIsOpen = true;
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                }

                Logger.Details.Debug(
                    GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Open protocol window directory subitem.
        /// </summary>
        private void OpenProtokoll_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(
                    GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                var dirSubItem =
                    (((ContextMenu)((MenuItem)sender).Parent).PlacementTarget as DataGrid)!.SelectedCells[0].Item as
                    ViewModel.DirectorySubItem;
                // Passing true marks the log window as showing one sub-item rather than a whole
                // client.
                ShowLogWindow(dirSubItem!.DocumentTypeSubfolder.Parent.DirectoryItem, dirSubItem, true);
                Logger.Details.Debug(
                    GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Open protocol window directory item.
        /// </summary>
        private void OpenProtokollCompany_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(
                    GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                var dirItem =
                    (ViewModel.DirectoryItem)(((ContextMenu)((MenuItem)sender).Parent).PlacementTarget as DataGrid)!
                    .SelectedCells[0].Item;
                // A null sub-item and false make ShowLogWindow collect one history per entry in
                // the item's Details.
                ShowLogWindow(dirItem, null, false);
                Logger.Details.Debug(
                    GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Handles the log button inside a grid row by walking up the visual tree from the button
        /// to the nearest DataGridRow. A row bound to a sub-item opens that sub-item's history, and
        /// a row bound to a client item opens the client's combined history. The search stops at
        /// the first row found, even if its data context is neither type. It also ends quietly when
        /// there is no row above the button, because GetParent then returns null or a parent that
        /// is not a Visual, and the "as" cast turns that into null.
        /// </summary>
        private void BtnShowLog_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.DirectoryItem relatedDirectoryItem = null;
            var currentVisual = sender as Visual;
            while (currentVisual is not null)
            {
                if (currentVisual is DataGridRow row)
                {
                    // The sub-item type is checked first, so a row bound to a DirectorySubItem
                    // never falls through to the client branch.
                    if (row.DataContext is ViewModel.DirectorySubItem directorySubItem)
                    {
                        relatedDirectoryItem = directorySubItem.DocumentTypeSubfolder.Parent.DirectoryItem;
                        ShowLogWindow(relatedDirectoryItem, directorySubItem, true);
                        return;
                    }

                    if (row.DataContext is ViewModel.DirectoryItem directoryItem)
                    {
                        relatedDirectoryItem = directoryItem;
                        ShowLogWindow(relatedDirectoryItem, null, false);
                        return;
                    }

                    break;
                }

                currentVisual = VisualTreeHelper.GetParent(currentVisual) as Visual;
            }
        }

        /// <summary>
        /// Fills and shows the modal state-history window for a client item, optionally narrowed to
        /// one sub-item. A null client item only writes a skip entry to the log. Exceptions,
        /// including a failed service resolution, are logged and ignored, and the shading is
        /// cleared in that case too.
        /// </summary>
        private void ShowLogWindow(ViewModel.DirectoryItem relatedDirectoryItem,
            ViewModel.DirectorySubItem relatedDirectorySubItem, bool isDirectorySubItem)
        {
            try
            {
                if (relatedDirectoryItem is null)
                {
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                         " event=METHOD_SKIPPED");
                }
                else
                {
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                         " event=METHOD_ENTRY");
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                    // Each tuple pairs one list of state transitions with a label. For a single
                    // sub-item the label is empty; for a client it is the sub-item's document
                    // type.
                    var documentStateHistory =
                        new List<Tuple<List<Model.DocumentStateTransition>, string>>();
                    // The window comes from the dependency-injection container, and
                    // GetRequiredService throws if it is not registered.
                    var formToggleLogWindow = _serviceProvider.GetRequiredService<GroupedLoggingWindowView>();
                    formToggleLogWindow.IsDirectorySubItem = isDirectorySubItem;
                    formToggleLogWindow.ClientName = relatedDirectoryItem.ClientName;
                    formToggleLogWindow.ClientNr = relatedDirectoryItem.ClientNr;
                    formToggleLogWindow.ConsultantNr = relatedDirectoryItem.ConsultantNr;
                    if (relatedDirectorySubItem is not null)
                    {
                        formToggleLogWindow.DocumentType = relatedDirectorySubItem.DocumentType;
                        formToggleLogWindow.Category =
                            relatedDirectorySubItem.DocumentTypeSubfolder.DocumentType.Category;
                        documentStateHistory.Add(
                            new Tuple<List<Model.DocumentStateTransition>, string>(
                                relatedDirectorySubItem.DocumentTypeSubfolder.DocumentStateHistory,
                                ""));
                    }
                    else
                    {
                        // For a client-wide view, the document type and category are cleared, and
                        // the window is given the full Details list as well as the histories.
                        formToggleLogWindow.DocumentType = "";
                        formToggleLogWindow.Category = "";
                        formToggleLogWindow.Details = relatedDirectoryItem.Details;
                        // One tuple per sub-item. For example, a client with three document-type
                        // sub-items produces three histories, each labelled with its DocumentType.
                        foreach (var directorySubItem in relatedDirectoryItem.Details)
                        {
                            var tuple = new Tuple<List<Model.DocumentStateTransition>, string>(
                                directorySubItem.DocumentTypeSubfolder
                                    .DocumentStateHistory,
                                directorySubItem.DocumentType);
                            documentStateHistory.Add(tuple);
                        }
                    }

                    formToggleLogWindow.DocumentStateHistory = documentStateHistory;
                    // The grouping choice is read from the list window's view model, so the log
                    // window opens with the same setting every time.
                    formToggleLogWindow.ShowItemsGrouped =
                        _directoryListWindowViewModel.ShowProtocolItemsGrouped;
                    // Making this window the owner ties the modal log window to it. Shading is
                    // cleared only after ShowDialog returns.
                    formToggleLogWindow.Owner = this;
                    formToggleLogWindow.ShowDialog();
                    _directoryListWindowViewModel.ContainerIsShaded = false;
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                         " event=METHOD_EXIT");
                }
            }
            catch (Exception ex)
            {
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Delete buttons in contextmenu for subdirectories.
        /// </summary>
        private void DeleteDirectoriesSubItems_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(
                    GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // Cast throws if any selected item is not a DirectorySubItem. Exceptions from
                // here, and those rethrown by DeleteSelectedSubfolders, end in the catch below,
                // where they are logged and ignored.
                var selectedSubItems =
                    ((DataGrid)((ContextMenu)((MenuItem)sender).Parent).PlacementTarget).SelectedItems
                    .Cast<ViewModel.DirectorySubItem>()
                    .ToArray();
                if (selectedSubItems.Length == 0)
                {
                    Logger.Details.Information(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                               " selectedSubItems.Length == 0");
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                         " event=METHOD_EXIT");
                    return;
                }

                DeleteSelectedSubfolders(selectedSubItems);
                Logger.Details.Debug(
                    GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Deletes the selected document-type sub-items after confirmation, optionally also on
        /// disk. It then brings the sub-folder alert up to date, reports the first folder that
        /// could not be deleted, and saves the repository. It expects at least one item, because
        /// element 0 supplies the client name. The caller guarantees this by returning early on an
        /// empty selection.
        /// </summary>
        private void DeleteSelectedSubfolders(ViewModel.DirectorySubItem[] selectedSubItems)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ENTRY");
                _directoryListWindowViewModel.ContainerIsShaded = true;
                var deleteDirWindow = new DeleteDirectoriesWindowView();
                // The client name is read from the first selected item only, and it is used both
                // in the confirmation dialog and in the failure window.
                var relatedclient = selectedSubItems[0].DocumentTypeSubfolder.Parent.DirectoryItem.ClientName;
                deleteDirWindow.InitializeWindowForSubdirectories(selectedSubItems,
                    relatedclient);
                List<string> listOfDirsNotPossibleToDelete = new();
                if (deleteDirWindow.ShowDialog() == true)
                {
                    foreach (var selectedSubItem in selectedSubItems)
                    {
                        // The document type's Name is what identifies the subfolder in the
                        // repository list below.
                        var category = selectedSubItem
                            .DocumentTypeSubfolder.DocumentType.Name;
                        var clientFolder = selectedSubItem.DocumentTypeSubfolder.Parent;
                        Logger.Details.Debug(
                            $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=remove directorySubItem Client.Name={clientFolder.Client.Name} Category={category}");
                        // The sub-item is removed from the Details list of the first selected
                        // item's client, not from the list of its own Parent.
                        selectedSubItems[0].DocumentTypeSubfolder.Parent.DirectoryItem.Details
                            .Remove(selectedSubItem);
                        if (_directoryListWindowViewModel.SubDirectoryMissingPopupIsOpen)
                        {
                            _directoryListWindowViewModel.DirSubItemsToChange.Remove(selectedSubItem);
                        }

                        // RemoveAll drops every subfolder of this client folder that has the same
                        // document type name, not only the one entry behind the sub-item.
                        clientFolder.DocumentTypeSubfolders.RemoveAll(s =>
                            s.DocumentType.Name == category);
                        if (deleteDirWindow.CheckBoxDeletePhysically.IsChecked == true)
                        {
                            // Paths that could not be deleted collect in the shared list across
                            // all loop passes.
                            _directoryService.DeleteSubItemDirectory(selectedSubItem,
                                listOfDirsNotPossibleToDelete);
                        }
                    }

                    // Same update as in the client delete. With no pending entries left the popup
                    // closes, with one left it switches to single-message text from DisplayName,
                    // and with several left it selects the first. For example, 4 pending entries
                    // with 3 of them deleted leaves 1, which gives single-message mode.
                    if (_directoryListWindowViewModel.SubDirectoryMissingPopupIsOpen)
                    {
                        if (_directoryListWindowViewModel.DirSubItemsToChange.Count == 0)
                        {
                            _directoryListWindowViewModel.SubDirectoryMissingPopupIsOpen = false;
                        }
                        else if (_directoryListWindowViewModel.DirSubItemsToChange.Count == 1)
                        {
                            _directoryListWindowViewModel.AlertSubDirectoryMissingIsMoreThanOneMissing = false;
                            _directoryListWindowViewModel.AlertSubDirectoryMissingTextSingle =
                                String.Format(Properties.Resources.AlertDirectoryMissing_Text,
                                    _directoryListWindowViewModel.DirSubItemsToChange[0].DisplayName);
                            _directoryListWindowViewModel.AlertSubDirectoryMissingHeader =
                                Properties.Resources.AlertDirectoryMissing_Header;
                            _directoryListWindowViewModel.DirSubItemToChange =
                                _directoryListWindowViewModel.DirSubItemsToChange[0];
                        }
                        else
                        {
                            _directoryListWindowViewModel.AlertSubDirectoryMissingIsMoreThanOneMissing = true;
                            _directoryListWindowViewModel.SelectedMissingDirectorySubItem =
                                _directoryListWindowViewModel
                                    .DirSubItemsToChange[0];
                        }
                    }

                    // However many folders failed, the window is given only the first collected
                    // path, together with the client name.
                    if (listOfDirsNotPossibleToDelete.Count >= 1)
                    {
                        var deleteNotPossWindow = new DeleteNotPossibleWindowView();
                        deleteNotPossWindow.InitializeWindowForSubdirectories(relatedclient,
                            listOfDirsNotPossibleToDelete[0]);
                        deleteNotPossWindow.ShowDialog();
                    }

                    // The save runs only after the failure window has been closed, and only when
                    // the delete was confirmed.
                    _appDataService.WriteDocumentRepositoryCarefully(_directoryListWindowViewModel);
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                // Shading is cleared and the exception is rethrown to the click handler, which
                // logs it again and ignores it.
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
            finally
            {
                _directoryListWindowViewModel.ContainerIsShaded = false;
            }
        }

        /// <summary>
        /// Rename directory subitem.
        /// </summary>
        private void ChangeDirectory_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(
                    GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                var dirSubItem =
                    (ViewModel.DirectorySubItem)(((ContextMenu)((MenuItem)sender).Parent).PlacementTarget as DataGrid)!
                    .SelectedCells[0].Item;
                ShowChangeDirectoryWindow(dirSubItem);
                Logger.Details.Debug(
                    GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Rename directory item.
        /// </summary>
        private void ChangeDirectoryCompanies_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(
                    GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                var dirItem =
                    (ViewModel.DirectoryItem)(((ContextMenu)((MenuItem)sender).Parent).PlacementTarget as DataGrid)!
                    .SelectedCells[0].Item;
                ShowChangeDirectoryWindowDirectoryItem(dirItem);
                Logger.Details.Debug(
                    GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Shows the modal modify window resolved from the container, set up for one sub-item.
        /// Nothing happens except a skip log entry when the item is null. The shading is set before
        /// the dialog opens and cleared after it closes or after an exception.
        /// </summary>
        private void ShowChangeDirectoryWindow(ViewModel.DirectorySubItem relatedDirectorySubItem)
        {
            try
            {
                if (relatedDirectorySubItem is null)
                {
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                         " event=METHOD_SKIPPED");
                }
                else
                {
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                         " event=METHOD_ENTRY");
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                    var changeDirectoryWindow = _serviceProvider.GetRequiredService<ModifyDirectoryWindowView>();
                    // The sub-item is handed over through SelectedSubItem before ShowDialog, so
                    // the window has it when it opens.
                    changeDirectoryWindow.SelectedSubItem = relatedDirectorySubItem;
                    changeDirectoryWindow.Owner = this;
                    changeDirectoryWindow.ShowDialog();
                    _directoryListWindowViewModel.ContainerIsShaded = false;
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                         " event=METHOD_EXIT");
                }
            }
            catch (Exception ex)
            {
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Same flow as the sub-item variant. Here the client item is passed through
        /// SelectedDirItem instead.
        /// </summary>
        private void ShowChangeDirectoryWindowDirectoryItem(ViewModel.DirectoryItem relatedDirectoryItem)
        {
            try
            {
                if (relatedDirectoryItem is null)
                {
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                         " event=METHOD_SKIPPED");
                }
                else
                {
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                         " event=METHOD_ENTRY");
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                    var changeDirectoryWindow = _serviceProvider.GetRequiredService<ModifyDirectoryWindowView>();
                    changeDirectoryWindow.SelectedDirItem = relatedDirectoryItem;
                    changeDirectoryWindow.Owner = this;
                    changeDirectoryWindow.ShowDialog();
                    _directoryListWindowViewModel.ContainerIsShaded = false;
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                         " event=METHOD_EXIT");
                }
            }
            catch (Exception ex)
            {
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Delete directory subitem.
        /// </summary>
        private void DeleteDirectory_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(
                    GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                _directoryListWindowViewModel.ContainerIsShaded = true;
                // The "as" cast yields null for another row type, and the "!" dereference on the
                // next line then throws into the catch below.
                var dirSubItem =
                    (((ContextMenu)((MenuItem)sender).Parent).PlacementTarget as DataGrid)!.SelectedCells[0].Item as
                    ViewModel.DirectorySubItem;
                var clientName = dirSubItem!.DocumentTypeSubfolder.Parent.DirectoryItem.ClientName;
                var category = dirSubItem.DocumentTypeSubfolder.DocumentType.Name;
                var dirDeleteWind = new DeleteDirectoryWindowView();
                // The confirmation shows the text "client name - document type name".
                dirDeleteWind.DirectoryName.Text = clientName + " - " + category;
                if (dirDeleteWind.ShowDialog() == true)
                {
                    dirSubItem.DocumentTypeSubfolder.Parent.DirectoryItem.Details.Remove(dirSubItem);
                    var relatedClientFolder = dirSubItem.DocumentTypeSubfolder.Parent;
                    // Only the first subfolder with a matching document type name is removed; if
                    // there is no match, the repository list is left unchanged.
                    var oneDocumentTypeSubfolder = relatedClientFolder.DocumentTypeSubfolders
                        .FirstOrDefault(s => s.DocumentType.Name == category);
                    if (oneDocumentTypeSubfolder != null)
                    {
                        relatedClientFolder.DocumentTypeSubfolders.Remove(oneDocumentTypeSubfolder);
                    }

                    // The repository is saved only on confirmation; cancelling changes nothing.
                    _appDataService.WriteDocumentRepositoryCarefully(_directoryListWindowViewModel);
                }

                // Shading is cleared on both confirm and cancel, and the catch clears it again if
                // anything throws.
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        #endregion ContextMenu
    }
}
