/*
 * Handles user interaction for the directory list window: selection changes in the outer directory
 * grid, clicks on buttons inside grid rows, and the buttons of a set of alert popups. When outer
 * rows leave the selection, the visual tree of every row with visible details is searched for its
 * nested details grid, and that grid is rebound. Alert handlers mostly clear an IsOpen flag and
 * ContainerIsShaded on the shared view model. The primary buttons of the logout and OIDC alerts
 * then start a user login through the DataContext, and the missing-directory alerts open a
 * change-directory window for the chosen item. Most handlers log entry and exit, and on an
 * exception they log an abort and the error and then carry on; ExitAndRestart rethrows instead.
 */
using PribeTix.CustomControls;
using PribeTix.CustomEvents;
using PribeTix.Properties;
using PribeTix.ViewModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Message = PribeTix.ViewModel.Message;

namespace PribeTix.View
{
    public partial class DirectoryListWindowView : Window
    {
        #region DataGrid Events

        /// <summary>
        /// Checks if there are multiple lignes/elements/rows selected in datagrid. If yes, MultipleDirectoryItemsSelected is set to true.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGridDirectories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The multi-selection flag is recomputed on every selection change from the grid that
            // raised the event, so it always reflects the current count rather than a running
            // tally.
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                // If the event source is not a DataGrid, itemCount is a null int?. The comparison
                // null > 1 is false, so the flag is set to false.
                var itemCount = (e.Source as DataGrid)?.SelectedItems.Count;

                if (_viewModel is not null)
                {
                    // With 2 or more selected rows the flag becomes true; with 1 or 0 it becomes
                    // false. When _viewModel is null this step is skipped, but the details-grid
                    // cleanup below still runs.
                    if (itemCount > 1)
                        _viewModel.MultipleDirectoryItemsSelected = true;
                    else
                        _viewModel.MultipleDirectoryItemsSelected = false;
                }

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY target=ADD_REMOVED");

                // Only DirectoryItem instances that just left the selection are collected; other
                // object types in RemovedItems are skipped. If none are collected, the Contains
                // check in TryDeselectDetailsDataGrid never matches, and every row is left as it
                // was.
                var removedDirectoryItems = new List<DirectoryItem>();
                foreach (var directory in e.RemovedItems)
                    if (directory is DirectoryItem)
                    {
                        var removedDirectoryItem = (DirectoryItem)directory;
                        removedDirectoryItems.Add(removedDirectoryItem);
                    }

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT target=ADD_REMOVED");

                // Each row that currently shows details is checked, so that a nested details grid
                // loses its selection when its parent item is deselected in the outer grid.
                foreach (var row in _dataGridRowsWithVisibleDetails)
                    TryDeselectDetailsDataGrid(removedDirectoryItems, row);

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                // Because the loop sits inside this try block, an exception in one row stops
                // processing of the rows after it. The multi-selection flag set above keeps its
                // new value.
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        private void DataGridDetails_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Finds the nested details grid inside one outer row and rebinds it if that grid's item is
        /// among the removed ones. The presenter is located by a depth-first search of the row's
        /// visual tree; if no presenter is found, the method only logs. The grid is looked up by
        /// the name DataGridDetails inside the presenter's content template, so the name in the
        /// template and this string must match for the cleanup to happen.
        /// </summary>
        private void TryDeselectDetailsDataGrid(List<DirectoryItem> removedDirectoryItems, DataGridRow row)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            var details = FindVisualChild<DataGridDetailsPresenter>(row);
            if (details is not null)
            {
                var template = details.ContentTemplate;

                // A null template, a failed name lookup or a DataContext that is not a
                // DirectoryItem each throw inside this block. The empty catch swallows them
                // without logging, so the row keeps its current state.
                try
                {
                    var dataGrid = (DataGrid)template.FindName("DataGridDetails", details);
                    var currentDirectoryItem = (DirectoryItem)dataGrid.DataContext;
                    // Contains compares with DirectoryItem's Equals. For example, deselecting
                    // outer row A rebinds the details grid whose DataContext is A, while the
                    // details grid of a still-selected row B is untouched.
                    if (removedDirectoryItems.Contains(currentDirectoryItem))
                    {
                        //workaround to reset unselect in details datagrid
                        dataGrid.DataContext = null;
                        // Setting DataContext to null first makes bindings on the details grid
                        // that depend on it lose their source; restoring the same item then makes
                        // them re-evaluate. Assigning the same object directly would not register
                        // as a change, because the property value would not differ.
                        dataGrid.DataContext = currentDirectoryItem;
                    }
                }
                catch (Exception )
                {
                    //ignored    
                }
            }
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first match in tree order, or null when
        /// obj is null or nothing in its subtree matches. Each child is tested before its own
        /// subtree is searched. For example, if child 0 has a matching grandchild and child 1 is
        /// itself a match, the grandchild is returned, because child 0's subtree is searched
        /// completely before child 1 is looked at.
        /// </summary>
        private childItem FindVisualChild<childItem>(DependencyObject obj)
            where childItem : DependencyObject
        {
            if (obj != null)
            {
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
                {
                    var child = VisualTreeHelper.GetChild(obj, i);
                    if (child is not null && child is childItem)
                        return (childItem)child;

                    if (child is not null)
                    {
                        // The recursion goes as deep as the visual tree below obj, and a match
                        // found in a subtree ends the search at once.
                        var childOfChild = FindVisualChild<childItem>(child);
                        if (childOfChild is not null)
                            return childOfChild;
                    }
                }
            }

            return null;
        }

        #endregion

        #region Alerts

        /// <summary>
        /// Hides the folder-missing alert and removes the shading over the window. The two flags
        /// are separate properties, so both must be cleared or either the popup or the shading
        /// stays visible.
        /// </summary>
        private void FolderDoesNotExistAlert_CustomClickButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.FolderDoesNotExistPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Same effect as the alert's button handler, so confirming the alert and closing it leave
        /// the same state.
        /// </summary>
        private void FolderDoesNotExistAlert_CustomClickCloseAlert(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.FolderDoesNotExistPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Opens a fixed feedback address with the system's default handler for it. The address is
        /// a compile-time constant and takes no input from the window.
        /// </summary>
        private void FeedbackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                const string url =
                    "https://www.feedback-panel.example/uc/tma1/?a=TORDEREL%20Belegtransfer%20V.5&b=hat%20TORDEREL%20Belegtransfer%20V.5&c=SURVEY_ID_PLACEHOLDER&d=0&e=0&f=&g=&h=&i=&j=&k=";


                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                // UseShellExecute must be true for Process.Start to pass a web address to the
                // shell instead of trying to run it as an executable; on .NET Core and later its
                // default is false. If the shell cannot open it, the exception is logged and
                // ignored.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                // Marks the routed click as handled so that elements further along the route do
                // not react to it. This line is skipped when Process.Start throws.
                e.Handled = true;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }


        /// <summary>
        /// Finds which grid row the clicked button sits in by walking up the visual tree from the
        /// sender, then opens the matching change-directory window. The walk stops at the first
        /// DataGridRow it meets, so a button inside a nested details grid resolves to the inner
        /// row, not to the outer row that contains it.
        /// </summary>
        private void BtnChangeDirectory_Click(object sender, RoutedEventArgs e)
        {
            DirectorySubItem dirSubItemToChange = null;
            DirectoryItem dirItemToChange = null;

            // If sender is not a Visual the loop body never runs and no window opens. At the root
            // of the tree GetParent yields no Visual parent, which also ends the loop.
            for (var parent = sender as Visual; parent is not null;
                 parent = VisualTreeHelper.GetParent(parent) as Visual)
            {
                if (parent is DataGridRow)
                {
                    var dataGridRow = (DataGridRow)parent;

                    // DirectorySubItem is tested before DirectoryItem, and the first type that
                    // matches decides which of the two windows opens.
                    if (dataGridRow.DataContext is DirectorySubItem)
                    {
                        dirSubItemToChange = (DirectorySubItem)dataGridRow.DataContext;
                        break;
                    }

                    if (dataGridRow.DataContext is DirectoryItem)
                    {
                        dirItemToChange = (DirectoryItem)dataGridRow.DataContext;
                        break;
                    }

                    // A row whose DataContext is neither type also ends the search. Rows further
                    // up are not examined, so nothing opens in that case.
                    break;
                }
            }

            // This handler has no try block, unlike the alert handlers, so an exception from
            // either Show method leaves the click handler unlogged by it.
            if (dirSubItemToChange is not null)
                ShowChangeDirectoryWindow(dirSubItemToChange);
            else if (dirItemToChange is not null) ShowChangeDirectoryWindowDirectoryItem(dirItemToChange);
        }

        /// <summary>
        /// ExitAndRestart logs and rethrows its exceptions; they are caught here and only logged,
        /// so the click never fails outward.
        /// </summary>
        private void RestartButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                ExitAndRestart();


                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }


        /// <summary>
        /// Public so that code outside the window can trigger the same exit as the restart button.
        /// Callers receive any exception from Close after it has been logged.
        /// </summary>
        public void ExitAndRestart()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                // The exit code is set before Close so that it is already in place if closing this
                // window ends the process.
                Environment.ExitCode =
                    77; // restart only if exit code === 77 (see PS1)
                this.Close();

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                // A bare throw keeps the original stack trace. Each caller decides whether to
                // swallow the exception, as RestartButton_Click does.
                throw;
            }
        }

        /// <summary>
        /// Hides the stock-missing alert and its shading. Both flags are cleared together, as in
        /// the other alerts.
        /// </summary>
        private void StockDoesNotExistAlert_CustomClickButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.StockDoesNotExistPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;


                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Same effect as the stock alert's button handler, so either control leaves the same
        /// state.
        /// </summary>
        private void StockDoesNotExistAlert_CustomClickCloseAlert(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.StockDoesNotExistPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Decides which directory item the change window opens for. With more than one candidate,
        /// the item the user picked in the popup is used. With exactly one, that item is used
        /// without any selection; for example, DirItemsToChange = [A] gives A even when
        /// SelectedMissingDirectoryItem is null. With an empty list, DirItemToChange keeps its
        /// previous value, and that value decides whether a window opens.
        /// </summary>
        private void DirectoryMissingAlert_CustomClickButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                if (_directoryListWindowViewModel.DirItemsToChange.Count > 1)
                    _directoryListWindowViewModel.DirItemToChange =
                        _directoryListWindowViewModel.SelectedMissingDirectoryItem;
                else if (_directoryListWindowViewModel.DirItemsToChange.Count == 1)
                    _directoryListWindowViewModel.DirItemToChange = _directoryListWindowViewModel.DirItemsToChange[0];

                // The shading is removed before the change window is shown, so the main container
                // is no longer shaded while that window is up.
                _directoryListWindowViewModel.ContainerIsShaded = false;

                // With several candidates and no pick, SelectedMissingDirectoryItem may be null.
                // In that case no window opens, although the shading has already been removed.
                if (_directoryListWindowViewModel.DirItemToChange is not null)
                    ShowChangeDirectoryWindowDirectoryItem(_directoryListWindowViewModel.DirItemToChange);

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Dismisses the directory-missing alert without choosing an item, so no change-directory
        /// window opens from here.
        /// </summary>
        private void DirectoryMissingAlert_CustomClickCloseAlert(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.DirectoryMissingPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Besides hiding the alert, this clears the collected import protocol errors, so the
        /// collection is empty again after the user dismisses it.
        /// </summary>
        private void JobImportProtocolMoreErrorsAlert_CustomClickCloseAlert(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.JobImportProtocolMoreErrorsAlertIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                // The clear runs after the flags are reset. If it throws, the alert is still
                // hidden and the failure is only logged.
                _directoryListWindowViewModel.ImportProtocolErrors.Clear();

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Identical to the close handler, including clearing ImportProtocolErrors, so both ways of
        /// dismissing the alert leave the same state.
        /// </summary>
        private void JobImportProtocolMoreErrorsAlert_CustomClickButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.JobImportProtocolMoreErrorsAlertIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                _directoryListWindowViewModel.ImportProtocolErrors.Clear();

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Hides the duplicate-errors alert and its shading, then empties DuplicateErrors so the
        /// collected entries do not remain after dismissal.
        /// </summary>
        private void DuplicateMoreErrorsAlert_CustomClickCloseAlert(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.DuplicateMoreErrorsAlertIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                _directoryListWindowViewModel.DuplicateErrors.Clear();

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Identical to the close handler above, including clearing DuplicateErrors.
        /// </summary>
        private void DuplicateMoreErrorsAlert_CustomClickButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.DuplicateMoreErrorsAlertIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                _directoryListWindowViewModel.DuplicateErrors.Clear();

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Sub-directory version of the missing-directory choice. If DirSubItemsToChange has more
        /// than one entry, the user's pick in the popup is taken; if it has one entry, that entry
        /// is taken; if it is empty, DirSubItemToChange keeps its earlier value. For example, [S1,
        /// S2] with S2 picked gives S2, and [S1] gives S1 regardless of any pick.
        /// </summary>
        private void SubDirectoryMissingAlert_CustomClickButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                if (_directoryListWindowViewModel.DirSubItemsToChange.Count > 1)
                    _directoryListWindowViewModel.DirSubItemToChange =
                        _directoryListWindowViewModel.SelectedMissingDirectorySubItem;
                else if (_directoryListWindowViewModel.DirSubItemsToChange.Count == 1)
                    _directoryListWindowViewModel.DirSubItemToChange =
                        _directoryListWindowViewModel.DirSubItemsToChange[0];

                // Shading is cleared before the change window opens, matching the directory-item
                // handler.
                _directoryListWindowViewModel.ContainerIsShaded = false;

                // The window opens only for a non-null sub item; a missing pick among several
                // candidates leaves nothing to open.
                if (_directoryListWindowViewModel.DirSubItemToChange is not null)
                    ShowChangeDirectoryWindow(_directoryListWindowViewModel.DirSubItemToChange);

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Dismisses the sub-directory alert without choosing a sub item, so no change-directory
        /// window opens from here.
        /// </summary>
        private void SubDirectoryMissingAlert_CustomClickCloseAlert(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.SubDirectoryMissingPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Closes the automatic-logout alert and its shading without starting a new login.
        /// </summary>
        private void AutomaticLogoutAlert_CustomClickCloseAlert(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.AutomaticLogoutPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Same effect as the close handler: the alert is dismissed and no login is started.
        /// </summary>
        private void AutomaticLogoutAlert_CustomClickButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.AutomaticLogoutPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// The popup and shading are cleared before the login starts, so if the DataContext cast or
        /// the call throws, the alert is already gone and the failure is only logged. The
        /// DataContext is cast on each click, so it must implement IDirectoryListWindowViewModel at
        /// that moment.
        /// </summary>
        private void AutomaticLogoutAlert_CustomClickPrimaryButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.AutomaticLogoutPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                ((IDirectoryListWindowViewModel)DataContext).StartTaskUserLogin(false, false, false);

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Closes the unexpected-logout alert and its shading without starting a login.
        /// </summary>
        private void UnexpectedLogoutAlert_CustomClickCloseAlert(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.UnexpectedLogoutPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Same effect as the close handler for the unexpected-logout alert.
        /// </summary>
        private void UnexpectedLogoutAlert_CustomClickButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.UnexpectedLogoutPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Dismisses the unexpected-logout alert first and then starts a login through the
        /// DataContext, with the same arguments as the other primary buttons. A failure in that
        /// call is logged and ignored.
        /// </summary>
        private void UnexpectedLogoutAlert_CustomClickPrimaryButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.UnexpectedLogoutPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                ((IDirectoryListWindowViewModel)DataContext).StartTaskUserLogin(false, false, false);

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Closes the OIDC error alert and its shading without starting a login.
        /// </summary>
        private void OidcAlert_CustomClickCloseAlert(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.OidcErrorPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Same effect as the OIDC alert's close handler.
        /// </summary>
        private void OidcAlert_CustomClickButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.OidcErrorPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Dismisses the OIDC error alert, then starts a user login with the same three arguments
        /// the logout alerts use. If the cast or the call fails, the alert is already hidden and
        /// the error is only logged.
        /// </summary>
        private void OidcAlert_CustomClickPrimaryButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.OidcErrorPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                ((IDirectoryListWindowViewModel)DataContext).StartTaskUserLogin(false, false, false);

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Closes the variant of the OIDC error alert tracked by OidcErrorPopupWithHyperlinkIsOpen,
        /// which is a flag separate from OidcErrorPopupIsOpen.
        /// </summary>
        private void OidcUnknownAlert_CustomClickCloseAlert(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.OidcErrorPopupWithHyperlinkIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Same effect as the close handler for the hyperlink variant of the OIDC alert.
        /// </summary>
        private void OidcUnknownAlert_CustomClickButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.OidcErrorPopupWithHyperlinkIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Dismisses the hyperlink variant of the OIDC alert and then starts a user login. The
        /// order matches the other primary buttons, so the alert is gone even if the login call
        /// throws.
        /// </summary>
        private void OidcUnknownAlert_CustomClickPrimaryButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                _directoryListWindowViewModel.OidcErrorPopupWithHyperlinkIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                ((IDirectoryListWindowViewModel)DataContext).StartTaskUserLogin(false, false, false);

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }
        #endregion
    }
}
