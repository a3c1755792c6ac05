/*
 * Event handlers for the main folder-list window. Most of them flip popup flags and the
 * ContainerIsShaded overlay flag on the shared window view model, and log entry, exit and abort
 * through Logger.Details. Dismissing a popup always clears its open flag together with the shade.
 * Dismissing an update-result popup also deletes the setup result file in the roaming application
 * data folder. Other handlers open portal pages through the shell, start login, logout or
 * migration, close the window with an exit code for an update install, and keep nested detail
 * grids and wheel scrolling in step with the outer folder grid. Most handlers log and swallow
 * their exceptions so that a failing click does not end the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using PribeTix.ViewModel;
using PribeTix.Model;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Serilog;

namespace PribeTix.View
{
    public partial class DirectoryListWindowView
    {
        /// <summary>
        /// Closes both expiry-date popups and removes the shade. It also sets
        /// UpdatePopupWasAlreadyShown, which records in the shared view model that the update
        /// notice was answered.
        /// </summary>
        private void ExpiryDateExistsUpdatePotentiallyAvailableOkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true;
                _directoryListWindowViewModel.ExpiryDateExistsPopupIsOpen = false;
                _directoryListWindowViewModel.ExpiryDateExistsUpdatePotentiallyAvailablePopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Install button for an available update. The order matters: observation stops first, then
        /// running uploads are cancelled, then the user waits on pending uploads if any remain, and
        /// only then is the exit code set and the window closed. Any exception skips the exit code
        /// and Close, so the window stays open.
        /// </summary>
        private void UpdateAvailablePopupInstallButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                // StopObservation is called only when observation is running, so the view model is
                // never asked to stop an observer that was not started.
                if (_directoryListWindowViewModel.ObservationStarted)
                {
                    _directoryListWindowViewModel.StopObservation();
                }

                // The cancel runs after observation has stopped, so folder watching cannot queue
                // new uploads once the cancel has run.
                _appDataService.TryCancelAllUploadingDocumentsBySilentUpdate();

                // UploadPending is read after the cancel, so it covers only uploads that the
                // cancel did not end.
                if (_directoryListWindowViewModel.UploadPending)
                {
                    // The shade is set, the install popup closed and the notice marked as shown
                    // before the modal dialog opens. The pending dialog therefore appears over a
                    // shaded window with no install popup behind it.
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                    _directoryListWindowViewModel.UpdateAvailablePopupIsOpen = false;
                    _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true;

                    // The dialog gets the same view model instance as this window. Owner keeps it
                    // centred on and above this window.
                    var updatePendingWindow = new UpdatePendingWindow(_directoryListWindowViewModel) {Owner = this};
                    // ShowDialog blocks here until the pending window closes. The exit code and
                    // Close below wait for it.
                    updatePendingWindow.ShowDialog();
                }

                // Environment.ExitCode is set before Close, so the process reports 99 when it
                // exits normally after this window closes.
                Environment.ExitCode = (int)PribeTixExitCodes.ExitAndSetupAndRestart;
                Close();

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// SelectedCellsChanged handler of a nested sub-folder grid. It copies the grid's
        /// CurrentItem into SelectedDirectorySubItem on the DirectoryItem that is the grid's
        /// DataContext, which keeps each folder's chosen sub-item on the model. A sender that is
        /// not a DataGrid, or a DataContext that is not a DirectoryItem, makes a cast throw; that
        /// exception is logged and ignored.
        /// </summary>
        private void SetSelectedDirectorySubItemPropertyFromDataGridCurrentItem(object sender,
            SelectedCellsChangedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                var dataGridDirectories = (DataGrid) sender;
                var selectedDirectorySubItem = (DirectorySubItem) dataGridDirectories.CurrentItem;
                ((DirectoryItem) dataGridDirectories.DataContext).SelectedDirectorySubItem = selectedDirectorySubItem;

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Primary button of the update notices, which postpones the notice. It closes all three
        /// update popups, removes the shade and stores the time for the next reminder.
        /// </summary>
        private void UpdateAvailablePopupPrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.UpdateAvailablePopupIsOpen = false;
                _directoryListWindowViewModel.UpdateMachineAvailablePopupIsOpen = false;
                _directoryListWindowViewModel.UpdatePotentiallyAvailablePopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                // DateTime.Now is local time, so the reminder is local time too. For example,
                // RemindMeTimeSpanMinutes of 60 at 09:00 gives 10:00; the setting is counted in
                // minutes regardless of the property name.
                DateTime currentDateTime = DateTime.Now;
                _directoryListWindowViewModel.RemindMeAfter7DaysDateTime =
                    currentDateTime + TimeSpan.FromMinutes(_appSettings.RemindMeTimeSpanMinutes);
                
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Close button of the update-succeeded popup. The OK handler and both update-failed
        /// handlers do the same cleanup, so every way of dismissing an update-result popup removes
        /// the setup result file.
        /// </summary>
        private void UpdateSucceededPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.UpdateSucceededPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                // ApplicationData is the roaming profile folder, for example
                // C:\Users\<user>\AppData\Roaming. The path then goes through the fixed install
                // subfolder to GALDAVIKSetupResult.txt.
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string galdavikSetupResultPath =
                    Path.Combine(Path.Combine(appDataPath, "TORDEREL\\INSTALL\\GALDAVIKNext"),
                        "GALDAVIKSetupResult.txt");

                // Path.Combine on a non-empty AppData path never yields an empty string, so in
                // practice File.Exists decides whether the delete runs. A delete that fails, for
                // example because the file is locked, lands in the catch after the popup is
                // already closed.
                if (!string.IsNullOrEmpty(galdavikSetupResultPath) && File.Exists(galdavikSetupResultPath))
                {
                    File.Delete(galdavikSetupResultPath);
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// OK button of the update-succeeded popup. It runs the same steps as the close button:
        /// hide the popup, remove the shade, delete the setup result file if it exists.
        /// </summary>
        private void UpdateSucceededPopupOkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.UpdateSucceededPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string galdavikSetupResultPath =
                    Path.Combine(Path.Combine(appDataPath, "TORDEREL\\INSTALL\\GALDAVIKNext"),
                        "GALDAVIKSetupResult.txt");

                if (!string.IsNullOrEmpty(galdavikSetupResultPath) && File.Exists(galdavikSetupResultPath))
                {
                    File.Delete(galdavikSetupResultPath);
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Opens the add-folder dialog. The window comes from the DI container, so its dependencies
        /// and view model are supplied by the service registration rather than built here.
        /// GetRequiredService throws if the view is not registered; the catch then removes the
        /// shade again.
        /// </summary>
        private void BtnAddDirectories_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                // The shade goes on before the modal dialog opens and stays on while it is shown.
                _directoryListWindowViewModel.ContainerIsShaded = true;
                var createDirectoryWindowView = _serviceProvider.GetRequiredService<CreateDirectoryWindowView>();
                createDirectoryWindowView.Owner = this;
                createDirectoryWindowView.ShowDialog();
                
                // After the dialog returns, the shade stays on only if the dialog's view model
                // asks for the adjusted-folder-name popup. In that case the popup opens over the
                // shaded window; in every other case, including another DataContext type, the
                // shade is removed.
                if (createDirectoryWindowView.DataContext is CreateDirectoryNavigationWindowViewModel createDirectoryNavigationWindowViewModel &&
                    createDirectoryNavigationWindowViewModel.DisplayAdjustedFoldernameMessageWindow)
                {
                    _directoryListWindowViewModel.AdjustedFoldernamePopupIsOpen = true;
                }
                // The popup of folders whose document type was not found, opened by the wizard, keeps
                // the shade too.
                else if (!_directoryListWindowViewModel.InvalidBelegtypDuringCreationPopupIsOpen)
                {
                    _directoryListWindowViewModel.ContainerIsShaded = false;
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                // Clearing the shade in the catch keeps a failure while opening or reading the
                // dialog from leaving the window overlaid.
                _directoryListWindowViewModel.ContainerIsShaded = false;
                
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Close button of the update-failed popup. It hides the popup, removes the shade and
        /// deletes the setup result file if it exists, like the other update-result handlers.
        /// </summary>
        private void UpdateFailedPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.UpdateFailedPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string galdavikSetupResultPath =
                    Path.Combine(Path.Combine(appDataPath, "TORDEREL\\INSTALL\\GALDAVIKNext"),
                        "GALDAVIKSetupResult.txt");
                if (!string.IsNullOrEmpty(galdavikSetupResultPath) && File.Exists(galdavikSetupResultPath))
                {
                    File.Delete(galdavikSetupResultPath);
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// OK button of the update-failed popup, with the same three steps as its close button.
        /// </summary>
        private void UpdateFailedPopupOkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.UpdateFailedPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string galdavikSetupResultPath =
                    Path.Combine(Path.Combine(appDataPath, "TORDEREL\\INSTALL\\GALDAVIKNext"),
                        "GALDAVIKSetupResult.txt");
                if (!string.IsNullOrEmpty(galdavikSetupResultPath) && File.Exists(galdavikSetupResultPath))
                {
                    File.Delete(galdavikSetupResultPath);
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }
        
        /// <summary>
        /// The Migrate button and Hyperlink_Click both route into Migrate, so both starts of the
        /// migration share one logging and exception path.
        /// </summary>
        private void MigrateButton_Click(object sender, RoutedEventArgs e)
        {
            Migrate();
        }
        
        /// <summary>
        /// Asks the view model to start migrating the legacy document repository. Only exceptions
        /// thrown by the call itself reach this catch.
        /// </summary>
        private void Migrate()
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.StartTaskMigratingLegacyDocumentRepository();

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }
        
        /// <summary>
        /// Dismisses the security-protocol-check popup and removes the shade. The window stays
        /// open.
        /// </summary>
        private void SecurityProtocolCheckFailedPopupOkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.SecurityProtocolCheckFailedPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Dismisses the strong-crypto-check popup and removes the shade.
        /// </summary>
        private void StrongCryptoCheckFailedPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.StrongCryptoCheckFailedPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Unlike the other popup handlers, this one closes the whole window instead of only the
        /// popup; the entry log says so and no exit entry is written. The popup flag and the shade
        /// are left as they are because the window goes away.
        /// </summary>
        private void ReadJsonFailedPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY AND CLOSE");

                Close();
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }
        
        /// <summary>
        /// Dismisses the notice that the last readable settings file was used, and removes the
        /// shade.
        /// </summary>
        private void LastReadableJsonUsedPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.LastReadableJsonUsedPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }
        
        /// <summary>
        /// Dismisses the notice that saving the repository file failed, and removes the shade.
        /// </summary>
        private void RepoJsonSaveFailedPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.RepoJsonSaveFailedPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }
        
        /// <summary>
        /// OK and close buttons of the unsupported-operating-system popup do the same thing: hide
        /// the popup and remove the shade.
        /// </summary>
        private void OperatingSystemNotSupportedOkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.OperatingSystemNotSupportedPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }
        
        /// <summary>
        /// Close button of the same popup, with the same two flag changes as the OK button.
        /// </summary>
        private void OperatingSystemNotSupportedPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.OperatingSystemNotSupportedPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// A WPF Hyperlink outside a navigation host does not open its Uri by itself, so this
        /// handler launches the link. On .NET 6, UseShellExecute defaults to false, and without
        /// setting it to true Process.Start would treat the URL as an executable path and fail.
        /// </summary>
        private void SupportedOperatingSystemsHyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
                // Marking the event handled stops it from routing further up the element tree.
                e.Handled = true;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// A nested DataGrid inside row details would consume wheel input in its own scroll viewer,
        /// so the outer list would not scroll while the pointer is over it. This handler takes over
        /// the preview event and raises a new MouseWheel event on the grid's parent, so an
        /// enclosing scroll container scrolls instead.
        /// </summary>
        private void DataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // An event another handler has already taken is left alone, so the wheel is never
            // forwarded twice.
            if (e.Handled)
            {
                return;
            }

            // A sender that is not a Control is ignored and keeps its normal wheel behaviour.
            var senderControl = sender as Control;
            if (senderControl == null)
            {
                return;
            }

            // Setting Handled stops the nested grid from scrolling. The copy carries the same
            // device, timestamp and delta, so the parent scrolls by the same amount. If Parent is
            // not a UIElement, the wheel step is consumed and nothing scrolls.
            e.Handled = true;
            var forwardedWheelEvent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = senderControl
            };
            (senderControl.Parent as UIElement)?.RaiseEvent(forwardedWheelEvent);
        }
        
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Migrate();
        }

        /// <summary>
        /// Context-menu item on a nested sub-folder grid that opens the client's page in the
        /// portal. The clicked MenuItem's Parent is the ContextMenu, and
        /// its PlacementTarget is the grid that opened the menu. The first selected cell's row
        /// supplies the sub-folder item. With no selected cell, SelectedCells[0] throws
        /// ArgumentOutOfRangeException, which is logged, and no browser opens.
        /// </summary>
        private void OpenCompanyOnline_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                var clickedMenuItem = (MenuItem) sender;
                var contextMenu = (ContextMenu) clickedMenuItem.Parent;
                var clickedElement = (DataGrid) contextMenu.PlacementTarget;

                var directorySubItem = (DirectorySubItem)clickedElement.SelectedCells[0].Item;

                // Both numbers come from the DirectoryItem reached through
                // DocumentTypeSubfolder.Parent. For example, consultant 12345 and client 678
                // produce the query beraterId=12345&mandantId=678.
                var localClientNrString = directorySubItem.DocumentTypeSubfolder.Parent.DirectoryItem.ClientNr.ToString();
                var localConsultantNrString = directorySubItem.DocumentTypeSubfolder.Parent.DirectoryItem.ConsultantNr.ToString();
                var url = "https://webapps.vendor.example/duo-myportal-apphost/app/1114?beraterId=" +
                          localConsultantNrString + "&mandantId=" + localClientNrString;
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Portal button. It opens the general start page unless exactly one DirectoryItem is
        /// listed. In that case it opens that client's start page, whose last path segment is
        /// consultant and client joined by a hyphen, for example 12345-678. With zero or several
        /// folder entries the general page is used.
        /// </summary>
        private void UnternehmenOnlineButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                var url = "https://duo.vendor.example";
                if (_directoryListWindowViewModel.DirectoryItems.Count == 1)
                {
                    var directoryItem = _directoryListWindowViewModel.DirectoryItems[0];
                    var localClientNrString = directoryItem.ClientNr.ToString();
                    var localConsultantNrString = directoryItem.ConsultantNr.ToString();
                    url = "https://webapps.vendor.example/duo-start/" + localConsultantNrString +
                          "-" + localClientNrString;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// One button for both login and logout. A null login state is read as logged out through
        /// GetValueOrDefault and starts a login with all three flags false. A logged-in user gets a
        /// modal logout confirmation under a shade. The shade is removed afterwards whether or not
        /// the user confirmed.
        /// </summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                if (_appDataService.DcoUserIsCurrentlyLoggedIn.GetValueOrDefault())
                {
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                    var logoutWindow = new LogoutWindowView {Owner = this};
                    logoutWindow.ShowDialog();
                    if (logoutWindow.UserWantsToLogOut)
                    {
                        // AutomaticUpload on Login must set before logout
                        if (Toggi.IsChecked != null && Toggi.IsChecked.GetValueOrDefault())
                        {
                            // Toggi is switched off and the wish to turn it back on at the next
                            // login is stored in the view model and written to disk with
                            // WriteAppProps. This keeps the setting across the logout and a
                            // restart.
                            Toggi.IsChecked = false;
                            _directoryListWindowViewModel.TurnOnAutomaticUploadOnLogin = true;
                            WriteAppProps();
                        }

                        // Uploads in progress are cancelled before the logout task starts. The
                        // logout reason is passed as the string "user-logged-out".
                        _directoryListWindowViewModel.TryCancelAllUploadingDocumentsByLogout();
                        _appDataService.StartDcoUserLogoutTask("user-logged-out");
                    }

                    _directoryListWindowViewModel.ContainerIsShaded = false;
                }
                else
                {
                    ((IDirectoryListWindowViewModel) DataContext).StartTaskUserLogin(false, false, false);
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Selection changes in the outer folder grid. First the multiple-selection flag is updated
        /// on _viewModel, which is skipped while that field is null. Then the detail grid of every
        /// row with visible details is refreshed if its folder was just deselected.
        /// </summary>
        private void DataGridDirectories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // The count is null when the event source is not a DataGrid. The pattern "is > 1"
                // treats null like one or zero selected rows, so MultipleDirectoryItemsSelected
                // becomes false.
                int? selectedItemsCount = (e.Source as DataGrid)?.SelectedItems.Count;
                if (_viewModel != null)
                {
                    if (selectedItemsCount is > 1)
                    {
                        _viewModel.MultipleDirectoryItemsSelected = true;
                    }
                    else
                    {
                        _viewModel.MultipleDirectoryItemsSelected = false;
                    }
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_ENTRY target=ADD_REMOVED");
                var removedDirectoryItems = new List<DirectoryItem>();
                // SelectionChanged bubbles in WPF, so RemovedItems can hold objects other than
                // folders, for example sub-items if a nested grid's event reaches this handler.
                // The type test keeps only DirectoryItem entries.
                foreach (var item in e.RemovedItems)
                {
                    if (item is DirectoryItem directoryItem)
                    {
                        removedDirectoryItems.Add(directoryItem);
                    }
                }
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_EXIT target=ADD_REMOVED");

                // Only rows tracked in _dataGridRowsWithVisibleDetails are visited, because only
                // those have a detail grid in their visual tree.
                foreach (DataGridRow row in _dataGridRowsWithVisibleDetails)
                {
                    TryDeselectDetailsDataGrid(removedDirectoryItems, row);
                }
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }
        
        private void DataGridDetails_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Locates the nested DataGridDetails grid inside a row's details presenter. If that grid
        /// is bound to one of the deselected folders, its DataContext is set to null and back to
        /// the same item, which makes every binding in the nested grid evaluate again. When the
        /// presenter or its template has not been generated yet, FindName returns null and the
        /// following cast or property access throws. The empty catch absorbs that, so the row is
        /// simply left as it is.
        /// </summary>
        private void TryDeselectDetailsDataGrid(List<DirectoryItem> removedDirectoryItems, DataGridRow row)
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            
            var detailsPresenter = FindVisualChild<DataGridDetailsPresenter>(row);

            if (detailsPresenter != null)
            {
                var rowTemplate = detailsPresenter.ContentTemplate;

                try
                {
                    // FindName has to be called on the template with the presenter as the
                    // templated parent. The element exists only inside that generated content, so
                    // the row's own name scope does not contain it.
                    var detailsDataGrid = (DataGrid) rowTemplate.FindName("DataGridDetails", detailsPresenter);
                    var directoryItem = (DirectoryItem) detailsDataGrid.DataContext;
                    
                    if (removedDirectoryItems.Contains(directoryItem))
                    {
                        detailsDataGrid.DataContext = null;
                        detailsDataGrid.DataContext = directoryItem;
                    }
                }
                catch (Exception)
                {
                }
            }
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first descendant of the requested
        /// type. Before checking the next sibling, it searches each child's whole subtree, so a
        /// match deep under child 0 wins over a direct match at child 1. The start object itself is
        /// never tested. A null start or no match returns null.
        /// </summary>
        private childItem FindVisualChild<childItem>(DependencyObject obj)
            where childItem : DependencyObject
        {
            if (obj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
                {
                    var child = VisualTreeHelper.GetChild(obj, i);

                    if (child != null && child is childItem)
                        return (childItem) child;
                    else if (child != null)
                    {
                        var childOfChild = FindVisualChild<childItem>(child);

                        if (childOfChild != null)
                            return childOfChild;
                    }
                }
            }

            return null;
        }
        
        /// <summary>
        /// Button and close handlers of the folder-does-not-exist alert do the same thing: hide the
        /// alert and remove the shade.
        /// </summary>
        private void FolderDoesNotExistAlert_CustomClickButton(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.FolderDoesNotExistPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }
        
        /// <summary>
        /// Close handler of the same alert, with the same two flag changes as its button handler.
        /// </summary>
        private void FolderDoesNotExistAlert_CustomClickCloseAlert(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.FolderDoesNotExistPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;
                
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }
    }
}
