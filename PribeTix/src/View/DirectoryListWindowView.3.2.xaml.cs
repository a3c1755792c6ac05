/*
 * Code-behind click and input handlers for the directory list window. Most handlers flip popup
 * flags and the ContainerIsShaded flag on the shared _directoryListWindowViewModel; the WPF
 * bindings of that view model hide or show the popups and the dimming overlay. The three install
 * handlers follow one shutdown order: stop observation, cancel uploads through _appDataService,
 * optionally wait on a modal pending window, then set an exit code and close. Other handlers
 * delete the setup result file, open browser pages for the selected client, or start login and
 * logout. Each handler but the mouse-wheel one logs entry and exit and swallows any exception
 * after logging it.
 */
using PribeTix.Model;
using PribeTix.ViewModel;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Extensions.DependencyInjection;

namespace PribeTix.View
{
    public partial class DirectoryListWindowView
    {
        /// <summary>
        /// Install action from the popup shown when the expiry date is exceeded. Shuts the window
        /// down for an update. Observation is stopped and uploads are cancelled before anything
        /// else. If an upload is still pending, a modal pending window is shown, and the close
        /// waits until that window is dismissed.
        /// </summary>
        private void ExpiryDateExceededPopupInstallButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                // Stopping observation first keeps new work from being started while uploads are
                // being cancelled and the window is closing.
                if (_directoryListWindowViewModel.ObservationStarted)
                {
                    _directoryListWindowViewModel.StopObservation();
                }

                // The name says this only tries to cancel; the UploadPending check below catches
                // the case where work is still outstanding afterwards.
                _appDataService.TryCancelAllUploadingDocumentsBySilentUpdate();

                // ShowDialog blocks this handler, so Close below runs only after the pending
                // window closes. When nothing is pending, the window closes at once.
                if (_directoryListWindowViewModel.UploadPending)
                {
                    // The overlay stays dimmed behind the modal window. The expiry popup is closed
                    // so it does not sit on top of the pending window.
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                    _directoryListWindowViewModel.ExpiryDateExceededPopupIsOpen = false;
                    // Marks the update prompt as handled, so the view model can tell it has
                    // already been shown.
                    _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true;

                    var pendingWindow = new UpdatePendingWindow(_directoryListWindowViewModel)
                    {
                        Owner = this
                    };
                    pendingWindow.ShowDialog();
                }

                // ExitCode is set before Close so the value is already in place whenever the
                // process ends. All three install handlers use 99, while the close handler for the
                // "update potentially available" popup uses 0.
                Environment.ExitCode = 99;
                Close();

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                // If anything above throws, including before Close, the exception is only logged
                // and the window stays open in whatever popup state it reached.
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Dismisses both expiry-date-exists popups and schedules the next reminder instead of
        /// installing.
        /// </summary>
        private void ExpiryDateRemindLaterButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.ExpiryDateExistsPopupIsOpen = false;
                _directoryListWindowViewModel.ExpiryDateExistsUpdatePotentiallyAvailablePopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                // The reminder time is local now plus RemindMeTimeSpanMinutes. For example, a
                // setting of 10080 minutes gives a time seven days ahead, whatever the property
                // name suggests. A setting of 0 makes the reminder due immediately.
                var now = DateTime.Now;
                _directoryListWindowViewModel.RemindMeAfter7DaysDateTime =
                    now + TimeSpan.FromMinutes(_appSettings.RemindMeTimeSpanMinutes);

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Same shutdown order as the exceeded-expiry install handler, but it closes the
        /// expiry-exists popup before showing the pending window.
        /// </summary>
        private void ExpiryDateExistsPopupInstallButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                // Observation must stop before uploads are cancelled, or new uploads could start
                // during shutdown.
                if (_directoryListWindowViewModel.ObservationStarted)
                {
                    _directoryListWindowViewModel.StopObservation();
                }

                _appDataService.TryCancelAllUploadingDocumentsBySilentUpdate();

                // When nothing is pending, the popup flags are left untouched and the window
                // closes directly.
                if (_directoryListWindowViewModel.UploadPending)
                {
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                    _directoryListWindowViewModel.ExpiryDateExistsPopupIsOpen = false;
                    _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true;

                    var pendingWindow = new UpdatePendingWindow(_directoryListWindowViewModel)
                    {
                        Owner = this
                    };
                    pendingWindow.ShowDialog();
                }

                // Exit code 99 is shared with the other install handlers and is set before
                // closing.
                Environment.ExitCode = 99;
                Close();

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Dismisses the exceeded-expiry "update potentially available" popup and closes the window
        /// with exit code 0. No observation stop or upload cancellation is done on this path.
        /// </summary>
        private void ExpiryDateExceededUpdatePotentiallyAvailableCloseGaldavikButton_Click(object sender,
            RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                // Flags are reset before Close so the view model's state is consistent if anything
                // reads it while the window is closing.
                _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true;
                _directoryListWindowViewModel.ExpiryDateExceededUpdatePotentiallyAvailablePopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Environment.ExitCode = 0;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
                // Close comes after the exit log here, unlike the install handlers, so the exit
                // event is logged even if closing throws.
                Close();
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Acknowledges the expiry-exists update hint. Both expiry-exists popups are closed and the
        /// prompt is marked as shown. No reminder time is set and the window stays open.
        /// </summary>
        private void ExpiryDateExistsUpdatePotentiallyAvailableOkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true;
                _directoryListWindowViewModel.ExpiryDateExistsPopupIsOpen = false;
                _directoryListWindowViewModel.ExpiryDateExistsUpdatePotentiallyAvailablePopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Install action from the general "update available" popup. It follows the same stop,
        /// cancel, wait-if-pending, exit 99 and close order as the expiry install handlers.
        /// </summary>
        private void UpdateAvailablePopupInstallButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                if (_directoryListWindowViewModel.ObservationStarted)
                {
                    _directoryListWindowViewModel.StopObservation();
                }

                _appDataService.TryCancelAllUploadingDocumentsBySilentUpdate();

                // Only the "update available" popup flag is cleared here before the modal pending
                // window appears.
                if (_directoryListWindowViewModel.UploadPending)
                {
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                    _directoryListWindowViewModel.UpdateAvailablePopupIsOpen = false;
                    _directoryListWindowViewModel.UpdatePopupWasAlreadyShown = true;

                    var pendingWindow = new UpdatePendingWindow(_directoryListWindowViewModel)
                    {
                        Owner = this
                    };
                    pendingWindow.ShowDialog();
                }

                // The exit code matches the other install paths, so whatever runs after the window
                // closes sees the same value for every install route.
                Environment.ExitCode = 99;
                Close();

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Handles SelectedCellsChanged of a nested sub-item grid. It copies the grid's current row
        /// into the owning DirectoryItem, so the parent item knows which sub-item is selected.
        /// </summary>
        private void SetSelectedDirectorySubItemPropertyFromDataGridCurrentItem(object sender,
            SelectedCellsChangedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                // Assumes the sender is a DataGrid whose DataContext is a DirectoryItem and whose
                // rows are DirectorySubItem objects. A wrong type throws InvalidCastException,
                // which the catch below logs.
                var grid = (DataGrid) sender;

                // An empty grid is skipped, which leaves the parent's SelectedDirectorySubItem
                // unchanged.
                if (grid.Items.Count > 0)
                {
                    var selectedSubItem = (DirectorySubItem) grid.CurrentItem;
                    var parent = (DirectoryItem) grid.DataContext;
                    parent.SelectedDirectorySubItem = selectedSubItem;
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Dismisses all three update popup variants together, whichever one is open, and schedules
        /// the next reminder the same way as the remind-later button.
        /// </summary>
        private void UpdateAvailablePopupPrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.UpdateAvailablePopupIsOpen = false;
                _directoryListWindowViewModel.UpdateMachineAvailablePopupIsOpen = false;
                _directoryListWindowViewModel.UpdatePotentiallyAvailablePopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                // Reminder = local now + RemindMeTimeSpanMinutes, for example 60 minutes from
                // 14:00 gives 15:00.
                var now = DateTime.Now;
                _directoryListWindowViewModel.RemindMeAfter7DaysDateTime =
                    now + TimeSpan.FromMinutes(_appSettings.RemindMeTimeSpanMinutes);

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Closes the update-succeeded popup and removes the setup result file, so that result is
        /// not picked up again later.
        /// </summary>
        private void UpdateSucceededPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.UpdateSucceededPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                // The file path is built under the roaming application data folder. The inner
                // subpath uses backslashes, so it follows Windows path rules.
                var path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "TORDEREL\\INSTALL\\GALDAVIKNext"),
                    "GALDAVIKSetupResult.txt");

                if (!string.IsNullOrEmpty(path))
                {
                    // A missing file is not an error. When the file is absent, nothing happens.
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// OK button of the update-succeeded popup. It does the same as the close button: hide the
        /// popup, clear the shading and delete the setup result file.
        /// </summary>
        private void UpdateSucceededPopupOkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.UpdateSucceededPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                // Same setup result path as the other popup handlers. A change to the location has
                // to be repeated in all four handlers.
                var path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "TORDEREL\\INSTALL\\GALDAVIKNext"),
                    "GALDAVIKSetupResult.txt");

                if (!string.IsNullOrEmpty(path))
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Opens the create-directory dialog from the dependency-injection container, modal and
        /// owned by this window. After the dialog closes, the handler decides whether the overlay
        /// stays dimmed.
        /// </summary>
        private void BtnAddDirectories_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");
                // Shading goes on before ShowDialog so the list is dimmed for the whole time the
                // modal dialog is open.
                _directoryListWindowViewModel.ContainerIsShaded = true;
                var window = _serviceProvider.GetRequiredService<CreateDirectoryWindowView>();
                window.Owner = this;
                window.ShowDialog();
                // If the dialog's view model reports that the folder name was adjusted, the
                // adjusted-name popup opens over the list and the shading is kept for it. In every
                // other case, including a DataContext of another type, the shading is cleared.
                if (window.DataContext is CreateDirectoryNavigationWindowViewModel createWindowViewModel
                    && createWindowViewModel.DisplayAdjustedFoldernameMessageWindow)
                {
                    _directoryListWindowViewModel.AdjustedFoldernamePopupIsOpen = true;
                }
                else
                {
                    _directoryListWindowViewModel.ContainerIsShaded = false;
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                // A failure clears the shading so the list is not left dimmed with no popup on
                // top.
                _directoryListWindowViewModel.ContainerIsShaded = false;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }


        /// <summary>
        /// Closes the update-failed popup and deletes the setup result file, the same as the
        /// update-succeeded handlers.
        /// </summary>
        private void UpdateFailedPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.UpdateFailedPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                // Same roaming application data path as the succeeded handlers.
                var path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "TORDEREL\\INSTALL\\GALDAVIKNext"),
                    "GALDAVIKSetupResult.txt");

                if (!string.IsNullOrEmpty(path))
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// OK button of the update-failed popup, the same as its close button.
        /// </summary>
        private void UpdateFailedPopupOkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.UpdateFailedPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                var path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "TORDEREL\\INSTALL\\GALDAVIKNext"),
                    "GALDAVIKSetupResult.txt");

                if (!string.IsNullOrEmpty(path))
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Only hides the security-protocol-check popup and clears the shading. No other state
        /// changes.
        /// </summary>
        private void SecurityProtocolCheckFailedPopupOkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.SecurityProtocolCheckFailedPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Only hides the strong-crypto-check popup and clears the shading.
        /// </summary>
        private void StrongCryptoCheckFailedPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.StrongCryptoCheckFailedPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Closing this popup closes the whole window rather than only the popup. No exit code is
        /// set here, so Environment.ExitCode keeps whatever value it already had.
        /// </summary>
        private void ReadJsonFailedPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY AND CLOSE");
                Close();
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }


        /// <summary>
        /// Dismisses the popup saying the last readable JSON was used. The window stays open.
        /// </summary>
        private void LastReadableJsonUsedPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.LastReadableJsonUsedPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Dismisses the repository JSON save failure popup and clears the shading.
        /// </summary>
        private void RepoJsonSaveFailedPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.RepoJsonSaveFailedPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// The OK and close buttons of the unsupported-operating-system popup do the same thing:
        /// hide it and clear the shading.
        /// </summary>
        private void OperatingSystemNotSupportedOkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.OperatingSystemNotSupportedPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Close button counterpart of the OK handler above, with the same two flag changes.
        /// </summary>
        private void OperatingSystemNotSupportedPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                _directoryListWindowViewModel.OperatingSystemNotSupportedPopupIsOpen = false;
                _directoryListWindowViewModel.ContainerIsShaded = false;

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Opens the hyperlink's target in the default handler. Setting UseShellExecute to true is
        /// required in .NET Core and later for Process.Start to open a URL rather than treat it as
        /// an executable.
        /// </summary>
        private void SupportedOperatingSystemsHyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                var ps = new ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                };

                Process.Start(ps);
                // Handled is set only after Process.Start succeeds. If the start throws, the event
                // stays unhandled and is only logged.
                e.Handled = true;

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Passes wheel scrolling from a grid up to its parent element, so an enclosing element
        /// scrolls instead of the grid swallowing the wheel. This handler has no logging and no
        /// try/catch.
        /// </summary>
        private void DataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // An event that is already handled is ignored. This also stops re-entry if the
            // re-raised event comes back through here.
            if (e.Handled) return;
            if (sender is not Control control) return;
            // The original preview event is marked handled so the grid does not scroll itself. A
            // new bubbling MouseWheel event with the same delta is then raised on the parent.
            e.Handled = true;
            var args = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = control
            };
            // A parent that is not a UIElement gets no event, so the wheel input is dropped.
            if (control.Parent is UIElement ui)
            {
                ui.RaiseEvent(args);
            }
        }

        /// <summary>
        /// Context-menu action on a sub-item grid. It finds the grid through the menu's placement
        /// target, takes the first selected cell's sub-item, and opens a browser page built from
        /// that item's consultant and client numbers.
        /// </summary>
        private void OpenCompanyOnline_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                // Each cast assumes this exact menu-to-grid arrangement. With no selected cell,
                // SelectedCells[0] throws, and the catch only logs it.
                var menuItem = (MenuItem) sender;
                var contextMenu = (ContextMenu) menuItem.Parent;
                var grid = (DataGrid) contextMenu.PlacementTarget;
                var subItem = (DirectorySubItem) grid.SelectedCells[0].Item;

                // The numbers come from the DirectoryItem reached through the sub-item's
                // DocumentTypeSubfolder and its Parent.
                var client = subItem.DocumentTypeSubfolder.Parent.DirectoryItem.ClientNr.ToString();
                var consultant = subItem.DocumentTypeSubfolder.Parent.DirectoryItem.ConsultantNr
                    .ToString();

                // The consultant and client numbers go into the query string in their default
                // ToString form, appended to UsedDuoBaseAddress.
                var url = $"{_directoryListWindowViewModel.UsedDuoBaseAddress}/duo-mydatev-apphost/app/1114?beraterId={consultant}&mandantId={client}";

                var processInfo = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };

                Process.Start(processInfo);

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Opens an online start page in the default browser. The URL is picked in three steps, and
        /// each later step overrides the earlier one when its condition holds.
        /// </summary>
        private void UnternehmenOnlineButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                // Default target when neither override below applies.
                var url = "https://portal.torderel.example";

                // For the QSA or DEV stage, compared case-insensitively, the target is switched to
                // a client-selection page under UsedDuoBaseAddress.
                if (_appSettings.Stage.Equals("QSA", StringComparison.CurrentCultureIgnoreCase)
                    || _appSettings.Stage.Equals("DEV", StringComparison.CurrentCultureIgnoreCase))
                {
                    url = _directoryListWindowViewModel.UsedDuoBaseAddress
                          + "/duo-start/central-client-selection";
                }

                // With exactly one directory item, that item's page is opened directly, whatever
                // the stage. For example, consultant 1234 and client 56 give a final segment of
                // 1234-56. With zero items or more than one item, the URL from the steps above is
                // kept.
                if (_directoryListWindowViewModel.DirectoryItems.Count == 1)
                {
                    var item = _directoryListWindowViewModel.DirectoryItems[0];
                    var client = item.ClientNr.ToString();
                    var consultant = item.ConsultantNr.ToString();

                    url =
                        $"{_directoryListWindowViewModel.UsedDuoBaseAddress}/duo-start/{consultant}-{client}";
                }

                var processInfo = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };

                Process.Start(processInfo);

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// Toggles the user session. A logged-in user gets a modal logout confirmation. Otherwise
        /// the view model's StartTaskUserLogin is called with three false arguments. A null
        /// logged-in state counts as logged out.
        /// </summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ENTRY");

                if (_appDataService.DcoUserIsCurrentlyLoggedIn.GetValueOrDefault())
                {
                    // Shading covers the modal logout dialog and is cleared afterwards whether the
                    // user confirmed or not.
                    _directoryListWindowViewModel.ContainerIsShaded = true;
                    var window = new LogoutWindowView
                    {
                        Owner = this
                    };
                    window.ShowDialog();

                    if (window.UserWantsToLogOut)
                    {
                        // If automatic upload is switched on, it is switched off for the logout,
                        // and TurnOnAutomaticUploadOnLogin is set so it can come back on at the
                        // next login. WriteAppProps persists this before the logout starts.
                        if (Toggi.IsChecked.GetValueOrDefault())
                        {
                            Toggi.IsChecked = false;
                            _directoryListWindowViewModel.TurnOnAutomaticUploadOnLogin = true;
                            WriteAppProps();
                        }

                        // Uploads are cancelled before the logout task starts, so no upload keeps
                        // running without a logged-in user.
                        _directoryListWindowViewModel.TryCancelAllUploadingDocumentsByLogout();
                        _appDataService.StartDcoUserLogoutTask("user-logged-out");
                    }

                    _directoryListWindowViewModel.ContainerIsShaded = false;
                }
                else
                {
                    ((IDirectoryListWindowViewModel) DataContext).StartTaskUserLogin(false, false, false);
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name
                                     + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }
    }
}
