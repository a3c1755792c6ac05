/*
 * Event handlers for the directory list window that turn UI gestures into view-model state changes
 * and external process launches. Alert dismiss handlers (close control and button) reset the
 * matching IsOpen flag and ContainerIsShaded on the shared _directoryListWindowViewModel, and some
 * also empty the list of entries the alert shows. Space presses on the two grids pass the selected
 * rows to DeleteSelectedCompanies or DeleteSelectedSubfolders. A double-click opens a sub-item's
 * folder in Explorer, and menu items and hyperlinks open web addresses through the shell. Most
 * handlers wrap their work in a try/catch that logs entry, exit and any exception and then
 * swallows it, while the view-level PreviewKeyDown blocks key presses whenever ExpiryDateExceeded
 * is true.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using PribeTix.ViewModel;

namespace PribeTix.View;

public partial class DirectoryListWindowView
{
    /// <summary>
    /// Dismisses the job import protocol alert from its close control, with the same result as the
    /// button handler below. Every step runs inside a try/catch that writes a METHOD_ABORT debug
    /// entry and the exception, then returns normally, so a failure here never escapes into WPF
    /// event routing.
    /// </summary>
    private void JobImportProtocolErrorAlert_CustomClickCloseAlert(object sender, RoutedEventArgs e)
    {
        try
        {
            // The method name comes from reflection at run time, and the ?. operator keeps logging
            // working if GetCurrentMethod returns null.
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            // The alert flag and ContainerIsShaded are cleared together, matching the way opening
            // code sets both, as the double-click handler does for the folder popup; clearing only
            // one would leave the two out of step.
            _directoryListWindowViewModel.JobImportProtocolErrorAlertIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded = false;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    /// <summary>
    /// Same effect as the close handler above; the alert raises distinct events for its close
    /// control and its button, so each needs its own handler.
    /// </summary>
    private void JobImportProtocolErrorAlert_CustomClickButton(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            _directoryListWindowViewModel.JobImportProtocolErrorAlertIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded = false;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    /// <summary>
    /// Dismisses the duplicate alert and empties DuplicateErrors; the close control and the button
    /// handler that follows perform the same three steps.
    /// </summary>
    private void DuplicateErrorAlert_CustomClickCloseAlert(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            _directoryListWindowViewModel.DuplicateErrorAlertIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded = false;
            // The collection is emptied after the alert is hidden, so it holds no entries once the
            // alert is dismissed, and any later showing contains only what is added afterwards.
            _directoryListWindowViewModel.DuplicateErrors.Clear();
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    private void DuplicateErrorAlert_CustomClickButton(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            _directoryListWindowViewModel.DuplicateErrorAlertIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded = false;
            _directoryListWindowViewModel.DuplicateErrors.Clear();
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    /// <summary>
    /// Keeps the grid's context menu closed in two cases: when no row is selected, or when the
    /// right-click's original source is the ScrollViewer itself rather than an element inside a
    /// row. Marking ContextMenuOpening handled is what stops the menu from opening.
    /// </summary>
    private void ContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (DataGridDirectories.SelectedItem is null || e.OriginalSource is ScrollViewer)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Space on the directory grid passes every selected DirectoryItem to DeleteSelectedCompanies,
    /// and other keys only produce the entry and exit logs. The event is never marked handled here,
    /// so the key press keeps routing after this handler.
    /// </summary>
    private void DataGridDirectories_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            if (e.Key == Key.Space)
            {
                // A Space press whose original source is a cell bound to a DirectorySubItem is
                // left alone here. PreviewKeyDown tunnels from the outer element inward, so if the
                // details grid sits inside this one, this handler sees such presses first; without
                // this return it would act on them as company rows.
                if (e.OriginalSource is DataGridCell)
                {
                    var dataContext = ((DataGridCell)e.OriginalSource).DataContext;
                    if (dataContext is DirectorySubItem)
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} dataContext.GetType() == {dataContext.GetType()}");
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
                        return;
                    }
                }

                // Cast throws InvalidCastException if any selected item is not a DirectoryItem,
                // and the catch below then logs and ignores it, so nothing is passed on for that
                // press. ToArray copies the selection into an independent array before the call.
                var selectedDirectoryItems = ((DataGrid)sender).SelectedItems.Cast<DirectoryItem>().ToArray();
                // An empty selection, for example focus in the grid with no row chosen, is logged
                // at information level and ends the handler without calling
                // DeleteSelectedCompanies.
                if (selectedDirectoryItems.Length == 0)
                {
                    Logger.Details.Information($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} selectedDirectoryItems.Length == 0");
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
                    return;
                }

                DeleteSelectedCompanies(selectedDirectoryItems, false);
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    /// <summary>
    /// Space on the details grid hands the selected DirectorySubItem rows to
    /// DeleteSelectedSubfolders. An empty selection ends early, and a selected item of another type
    /// makes Cast throw, which the catch logs and ignores.
    /// </summary>
    private void DataGridDetails_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            if (e.Key == Key.Space)
            {
                var selectedDirectorySubItems = ((DataGrid)sender).SelectedItems.Cast<DirectorySubItem>().ToArray();
                if (selectedDirectorySubItems.Length == 0)
                {
                    Logger.Details.Information($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} selectedDirectorySubItems.Length == 0");
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
                    return;
                }

                DeleteSelectedSubfolders(selectedDirectorySubItems);
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    /// <summary>
    /// Opens a sub-item's folder in Explorer, but only when the double-click is in the column
    /// currently shown at display position 1, the second column, because DisplayIndex is
    /// zero-based. DisplayIndex follows the on-screen order, so if the columns are reordered, the
    /// trigger moves with the position and not with a particular column.
    /// </summary>
    private void DataGridDetails_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            var dataGrid = (DataGrid)sender;
            // Indexing SelectedCells[0] throws when no cell is selected, and the cast throws for a
            // row that is not a DirectorySubItem; both cases land in the catch, which logs and
            // ignores them. This runs before the column check, so it can fail even for a
            // double-click in another column.
            var directorySubItem = (DirectorySubItem)dataGrid.SelectedCells[0].Item;
            if (dataGrid.CurrentColumn.DisplayIndex != 1)
            {
                // Returns before the exit log entry, so a double-click in any other column leaves
                // only an entry record.
                return;
            }

            var subfolder = directorySubItem.DocumentTypeSubfolder.FullPath;
            // Directory.Exists returns false instead of throwing for a missing, empty, malformed
            // or inaccessible path, so all of those cases open the popup.
            if (Directory.Exists(subfolder))
            {
                // The path is wrapped in double quotes so that a folder name containing spaces
                // reaches Explorer as a single argument and is not split at each space.
                Process.Start(new ProcessStartInfo
                {
                    FileName  = "explorer.exe",
                    Arguments = "\"" + subfolder + "\"",
                });
            }
            else
            {
                // The popup flag and ContainerIsShaded are set together, mirroring how the dismiss
                // handlers in this class clear an alert flag and ContainerIsShaded together.
                _directoryListWindowViewModel.FolderDoesNotExistPopupIsOpen = true;
                _directoryListWindowViewModel.ContainerIsShaded             = true;
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    /// <summary>
    /// Opens a fixed help address in the default browser when the menu item is clicked.
    /// </summary>
    private void MenuItemHelpCenter_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            // UseShellExecute = true lets the operating system open the address with its
            // registered handler. On .NET Core and later this setting defaults to false, and a URL
            // then cannot be started as a program, so Start would throw.
            Process.Start(new ProcessStartInfo("https://apps.vendor.example/help-center/")
            {
                UseShellExecute = true
            });
            // Handled is set only after Start returns; if Start throws, the click stays unhandled
            // and keeps routing, while the catch logs the exception.
            e.Handled = true;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    /// <summary>
    /// Follows the help-centre pattern with a different fixed address; the three menu handlers
    /// after it also differ only in the address they open.
    /// </summary>
    private void MenuItemTorderelIdeas_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            Process.Start(new ProcessStartInfo("https://community.vendor.example/ideas")
            {
                UseShellExecute = true
            });
            e.Handled = true;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    private void MenuItemServiceTan_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            Process.Start(new ProcessStartInfo("https://www.vendor.example/service-tan")
            {
                UseShellExecute = true
            });
            e.Handled = true;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    private void MenuItemRemoteSupportKanzlei_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            Process.Start(new ProcessStartInfo("https://www.vendor.example/service/downloads/remote-support-client-module/")
            {
                UseShellExecute = true
            });
            e.Handled = true;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    private void MenuItemRemoteSupportTorderel_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            Process.Start(new ProcessStartInfo("https://www.vendor.example/remote-support-online")
            {
                UseShellExecute = true
            });
            e.Handled = true;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    /// <summary>
    /// General hyperlink handler that starts the absolute URI carried by the hyperlink through the
    /// shell; the alert-specific hyperlink handlers below do the same for links placed inside each
    /// alert.
    /// </summary>
    private void Hyperlink_OnRequestNavigate(object                     sender, RequestNavigateEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            // AbsoluteUri throws InvalidOperationException for a relative Uri; the catch logs it
            // and nothing opens.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
            // Marking RequestNavigate handled stops the event from routing on to a navigation host
            // once the shell has been asked to open the link.
            e.Handled = true;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    /// <summary>
    /// Link inside the job import protocol alert, opened in the same way as
    /// Hyperlink_OnRequestNavigate.
    /// </summary>
    private void JobImportProtocolErrorAlert_Hyperlink_OnRequestNavigate(object                     sender, RequestNavigateEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
            e.Handled = true;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    private void DuplicateErrorAlert_Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
            e.Handled = true;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    /// <summary>
    /// The file-id link in the duplicate alert is opened the same way; the address is whatever URI
    /// the hyperlink carries.
    /// </summary>
    private void DuplicateErrorAlert_HyperlinkFileId_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
            e.Handled = true;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    /// <summary>
    /// Dismiss handlers for the invalid Belegtyp popup. Unlike the other alert handlers, they have
    /// no try/catch or logging, so an exception from the view-model setters propagates out of the
    /// event, and they clear no list.
    /// </summary>
    private void InvalidBelegtypDuringCreationUcView_OnCustomClickCloseAlert(object sender, RoutedEventArgs e)
    {
        _directoryListWindowViewModel.InvalidBelegtypDuringCreationPopupIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded                        = false;
    }

    private void InvalidBelegtypDuringCreationUcView_OnCustomClickButton(object sender, RoutedEventArgs e)
    {
        _directoryListWindowViewModel.InvalidBelegtypDuringCreationPopupIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded                        = false;
    }

    /// <summary>
    /// Close control of the NeuePersonalakte alert: hides it, removes the shading and empties
    /// FailedNeuePersonalakteUploads; the matching button handler further below performs the same
    /// three steps.
    /// </summary>
    private void FailedNeuePersonalakteUploadAlert_OnCustomClickCloseAlert(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            _directoryListWindowViewModel.NeuePersonalakteErrorAlertIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded                = false;
            _directoryListWindowViewModel.FailedNeuePersonalakteUploads.Clear();
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    /// <summary>
    /// The FailedBelegeNext button and close handlers are identical: each hides the alert, removes
    /// the shading and clears FailedBelegeNextUploads, so the list is empty after either way of
    /// dismissing.
    /// </summary>
    private void FailedBelegeNextUploadAlert_OnCustomClickButton(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            _directoryListWindowViewModel.BelegeNextErrorAlertIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded          = false;
            _directoryListWindowViewModel.FailedBelegeNextUploads.Clear();
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    private void FailedBelegeNextUploadAlert_OnCustomClickCloseAlert(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            _directoryListWindowViewModel.BelegeNextErrorAlertIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded          = false;
            _directoryListWindowViewModel.FailedBelegeNextUploads.Clear();
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    /// <summary>
    /// Opens the link from the BelegeNext failure alert in the same way as
    /// Hyperlink_OnRequestNavigate.
    /// </summary>
    private void FailedBelegeNextUploadAlert_Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
            e.Handled = true;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    /// <summary>
    /// Button counterpart of FailedNeuePersonalakteUploadAlert_OnCustomClickCloseAlert, with the
    /// same flag, shading and list resets.
    /// </summary>
    private void FailedNeuePersonalakteUploadAlert_OnCustomClickButton(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            _directoryListWindowViewModel.NeuePersonalakteErrorAlertIsOpen = false;
            _directoryListWindowViewModel.ContainerIsShaded                = false;
            _directoryListWindowViewModel.FailedNeuePersonalakteUploads.Clear();
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    /// <summary>
    /// Opens the link from the NeuePersonalakte failure alert through the shell, like the other
    /// alert hyperlink handlers.
    /// </summary>
    private void FailedNeuePersonalakteUploadAlert_Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
            e.Handled = true;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception e1)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(e1, "Ignored Exception");
        }
    }

    /// <summary>
    /// PreviewKeyDown tunnels from the view down to its children, so marking it handled while
    /// ExpiryDateExceeded is true keeps every key press from reaching child handlers that do not
    /// listen for handled events. That includes the grid key handlers above if the grids sit inside
    /// this view. When the flag is false, Handled is set to false and routing continues normally.
    /// </summary>
    private void DirectoryListWindowView_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // das ViewModel und auch wir kennen den aktuellen Status vor allem bzgl. ExpiryDate
        e.Handled = _directoryListWindowViewModel.ExpiryDateExceeded;
    }
}
