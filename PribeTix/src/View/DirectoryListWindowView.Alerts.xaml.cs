/*
 * Turns clicks in the directory list window into actions. It opens the feedback survey in the
 * browser, ends the window with a restart exit code, opens the edit window for a directory row or
 * for a missing directory, and dismisses the alert popups. Alert handlers only change state on
 * _directoryListWindowViewModel: they reset the alert's own open flag and the ContainerIsShaded
 * flag that all alerts share, and sometimes clear the error list the alert displayed, so the bound
 * view updates itself. Three sign-in alerts then start the login again through the DataContext.
 * Every handler logs entry, exit and abort, and all but ExitAndRestart swallow exceptions so none
 * leaves a click handler.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Serilog;
using PribeTix.ViewModel;
using System.Windows.Media;
using Microsoft.VisualBasic;


namespace PribeTix.View {
  public partial class DirectoryListWindowView : Window {

    #region Feedback
    /// <summary>
    /// Opens the survey link with the system's default handler for URLs. Any failure is logged and
    /// dropped, such as Process.Start throwing because nothing is registered for the link, so the
    /// click then does nothing visible to the user.
    /// </summary>
    private void FeedbackButton_Click(object sender, RoutedEventArgs e) {
      try {
        string url = "https://feedback.example/survey/?id=FEEDBACK_SURVEY_ID";
        // Entry and exit lines carry the class name and method name. GetCurrentMethod can return
        // null, and the ?. operator then puts an empty name into the text instead of throwing
        // inside the logging call.
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // UseShellExecute must be true. On .NET 6 it defaults to false, and without the shell the
        // URL would be taken as the name of a file to run, so Process.Start would throw instead of
        // opening the link.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        // Marks the routed click as handled, so elements further up the tree with their own Click
        // handlers do not also react to it.
        e.Handled = true;
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        // METHOD_ABORT with behaviour=IGNORE records that the exception stops here. The Error line
        // right after it keeps the exception and its stack trace.
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }
    #endregion

    #region ChangeDirectory
    /// <summary>
    /// Finds the data row that holds the clicked button and opens the matching edit window: the
    /// sub-directory window for a DirectorySubItem row, the directory window for a DirectoryItem
    /// row. Unlike the other handlers it has no try/catch and no logging, so an exception from
    /// either edit window leaves this handler.
    /// </summary>
    private void BtnChangeDirectory_Click(object sender, RoutedEventArgs e) {
      DirectorySubItem? dirSubItem = null;
      DirectoryItem? dirItem = null;
      // Walks up the visual tree starting at the button. GetParent returns null at the root, and
      // the as Visual cast also yields null for a parent that is not a Visual; either one ends the
      // loop. A sender that is not a Visual never enters the loop.
      for (Visual? visual = sender as Visual; visual != null; visual = VisualTreeHelper.GetParent(visual) as Visual) {
        // Only the nearest enclosing DataGridRow counts. Every branch below breaks, so rows
        // further up the tree are never inspected, even when this row is bound to some other type.
        if (visual is DataGridRow row) {
          // A row bound to a DirectorySubItem is matched here, before the DirectoryItem test, and
          // at most one of the two locals is ever set.
          if (row.DataContext is DirectorySubItem rowSubItem) {
            dirSubItem = rowSubItem;
            break;
          } else if (row.DataContext is DirectoryItem rowItem) {
            dirItem = rowItem;
            break;
          } else {
            // Any other DataContext ends the search with both locals still null, so no window
            // opens.
            break;
          }
        }
      }
      // When no matching row was found, both locals are null, neither branch runs and the click is
      // ignored without a log entry.
      if (dirSubItem != null) {
        ShowChangeDirectoryWindow(dirSubItem);
      } else if (dirItem != null) {
        ShowChangeDirectoryWindowDirectoryItem(dirItem);
      }
    }
    #endregion

    #region Restart
    /// <summary>
    /// ExitAndRestart rethrows whatever it catches, and this handler is where those exceptions are
    /// logged again and dropped. Environment.ExitCode has already been set to 77 by then, even when
    /// Close failed.
    /// </summary>
    private void RestartButton_Click(object sender, RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        ExitAndRestart();
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }
    #endregion

    /// <summary>
    /// Sets exit code 77 and closes the window; it starts no new process itself. It is public so
    /// other code can call it. Unlike the click handlers, it logs and rethrows, so its caller sees
    /// any failure.
    /// </summary>
    public void ExitAndRestart() {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // The code is set before Close because closing this window may end the application.
        // Environment.ExitCode is the value the process reports when it ends without an explicit
        // exit code, so it must already be in place at that moment.
        Environment.ExitCode = (int)PribeTixExitCodes.ExitAndRestart;
        Close();
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
        Logger.Details.Error(ex, "Rethrown Exception");
        // A bare throw keeps the original stack trace for the caller, here RestartButton_Click.
        throw;
      }
    }

    #region Alert-Events
    // Stock not avalible
    private void StockDoesNotExistAlert_CustomClickButton(object sender, RoutedEventArgs e) {
      // Button of the stock alert. The popup flag and the shading are cleared together.
      // ContainerIsShaded is a single flag for all alerts, and every handler here sets it to false
      // without looking at any other popup's open flag.
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        _directoryListWindowViewModel.StockDoesNotExistPopupIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    /// <summary>
    /// Close icon of the same alert. It resets exactly the same two flags as the button, so either
    /// way of dismissing leaves the view model in the same state.
    /// </summary>
    private void StockDoesNotExistAlert_CustomClickCloseAlert(object sender, RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        _directoryListWindowViewModel.StockDoesNotExistPopupIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Directory Missing

    // Remove the shading and open the edit window for the missing directory
    private void DirectoryMissingAlert_CustomClickButton(object sender, RoutedEventArgs e) {
      // Chooses which missing directory to edit. With several missing, it takes the one the user
      // selected in the alert; with exactly one, it takes that entry. Example: three entries and a
      // null SelectedMissingDirectoryItem give a null DirItemToChange, so the shading is removed
      // but no window opens.
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        if (_directoryListWindowViewModel.DirItemsToChange.Count > 1) {
          _directoryListWindowViewModel.DirItemToChange = _directoryListWindowViewModel.SelectedMissingDirectoryItem;
        } else if (_directoryListWindowViewModel.DirItemsToChange.Count == 1) {
          // With an empty list neither branch runs. DirItemToChange then keeps whatever it held
          // before, and that earlier item is what gets opened below.
          _directoryListWindowViewModel.DirItemToChange = _directoryListWindowViewModel.DirItemsToChange[0];
        };
        // The shading is removed before the edit window is shown, so the main window is not shaded
        // behind it. DirectoryMissingPopupIsOpen is not changed on this path.
        _directoryListWindowViewModel.ContainerIsShaded = false;
        // The null check covers both an empty selection and a list that never held an item.
        if (_directoryListWindowViewModel.DirItemToChange != null) {
          ShowChangeDirectoryWindowDirectoryItem(_directoryListWindowViewModel.DirItemToChange);
        }
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }
    
    // Hide "Missing Directory" Red Alert
    private void DirectoryMissingAlert_CustomClickCloseAlert(object sender, System.Windows.RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Only hides the alert and the shading. DirItemsToChange and DirItemToChange stay as they
        // are, so a later click on the alert's button works from the same list.
        _directoryListWindowViewModel.DirectoryMissingPopupIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Job Import Protocol (more errors)

    // Hide Red Error Alert
    private void JobImportProtocolMoreErrorsAlert_CustomClickCloseAlert(object sender, System.Windows.RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Hides the alert that lists several import protocol errors.
        _directoryListWindowViewModel.JobImportProtocolMoreErrorsAlertIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        // Clearing ImportProtocolErrors empties the list the alert showed, so errors from the next
        // import start in an empty collection instead of joining old ones.
        _directoryListWindowViewModel.ImportProtocolErrors.Clear();
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Close Red Error Alert
    private void JobImportProtocolMoreErrorsAlert_CustomClickButton(object sender, System.Windows.RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Button of the same alert. It runs the same three steps as the close icon in the same
        // order, so both ways of dismissing leave the same state.
        _directoryListWindowViewModel.JobImportProtocolMoreErrorsAlertIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        _directoryListWindowViewModel.ImportProtocolErrors.Clear();
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Duplicate Error Alert (more Duplicate Errors)
    //Hide Red Error Alert
    private void DuplicateMoreErrorsAlert_CustomClickCloseAlert(object sender, System.Windows.RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Hides the alert that lists several duplicate file names.
        _directoryListWindowViewModel.DuplicateMoreErrorsAlertIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        // DuplicateErrors is the same collection that the single-duplicate alert clears, so
        // dismissing either alert empties it for both.
        _directoryListWindowViewModel.DuplicateErrors.Clear();
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }
    //Close Red Error Alert
    private void DuplicateMoreErrorsAlert_CustomClickButton(object sender, System.Windows.RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Same three steps as the close icon, including clearing DuplicateErrors.
        _directoryListWindowViewModel.DuplicateMoreErrorsAlertIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        _directoryListWindowViewModel.DuplicateErrors.Clear();
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Remove the shading and open the subdirectory edit window
    private void SubDirectoryMissingAlert_CustomClickButton(object sender, System.Windows.RoutedEventArgs e) {
      // Same selection rule as the missing-directory button, applied to sub-directories: several
      // entries take SelectedMissingDirectorySubItem, exactly one takes that entry, and a null
      // selection opens nothing.
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        if (_directoryListWindowViewModel.DirSubItemsToChange.Count > 1) {
          _directoryListWindowViewModel.DirSubItemToChange = _directoryListWindowViewModel.SelectedMissingDirectorySubItem;
        } else if (_directoryListWindowViewModel.DirSubItemsToChange.Count == 1) {
          // With DirSubItemsToChange empty, DirSubItemToChange keeps its earlier value, and that
          // value is what the null check below tests.
          _directoryListWindowViewModel.DirSubItemToChange = _directoryListWindowViewModel.DirSubItemsToChange[0];
        };
        _directoryListWindowViewModel.ContainerIsShaded = false;
        if (_directoryListWindowViewModel.DirSubItemToChange != null) {
          // Sub items go to ShowChangeDirectoryWindow, the same method a sub-directory row's edit
          // button reaches, while directory items go to ShowChangeDirectoryWindowDirectoryItem.
          ShowChangeDirectoryWindow(_directoryListWindowViewModel.DirSubItemToChange);
        }
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Hide "Missing Sub-Directory" Red Alert
    private void SubDirectoryMissingAlert_CustomClickCloseAlert(object sender, System.Windows.RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Hides the sub-directory alert. DirSubItemsToChange and DirSubItemToChange stay
        // untouched.
        _directoryListWindowViewModel.SubDirectoryMissingPopupIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Automatic-Logout-Alert
    // Close Automatic-Logout-Alert
    private void AutomaticLogoutAlert_CustomClickCloseAlert(object sender, System.Windows.RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Close icon of the automatic logout alert. It only hides the alert; no new login is
        // started on this path.
        _directoryListWindowViewModel.AutomaticLogoutPopupIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Close Automatic-Logout-Alert
    private void AutomaticLogoutAlert_CustomClickButton(object sender, System.Windows.RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Secondary button; it resets the same two flags as the close icon and also starts no
        // login.
        _directoryListWindowViewModel.AutomaticLogoutPopupIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Close Automatic-Logout-Alert and restart AuthorizationCode-Flow
    private void AutomaticLogoutAlert_CustomClickPrimaryButton(object sender, System.Windows.RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // The flags are reset before the login call, so the alert is already gone even when
        // StartTaskUserLogin throws.
        _directoryListWindowViewModel.AutomaticLogoutPopupIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        ((IDirectoryListWindowViewModel)DataContext).StartTaskUserLogin(false, false, false);
        // Reached only when StartTaskUserLogin returned without throwing. The cast throws
        // InvalidCastException when the DataContext does not implement
        // IDirectoryListWindowViewModel, and a null DataContext leads to a NullReferenceException.
        // Either one lands in the catch below with the alert already closed.
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Unexpected-Logout-Alert
    // Close "Unexpected-Logout" alert
    private void UnexpectedLogoutAlert_CustomClickCloseAlert(object sender, System.Windows.RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Close icon of the unexpected logout alert. It only hides the alert and the shading, and
        // starts no login.
        _directoryListWindowViewModel.UnexpectedLogoutPopupIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Close Unexpected-Logout-Alert
    private void UnexpectedLogoutAlert_CustomClickButton(object sender, System.Windows.RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Button with the same effect as the close icon.
        _directoryListWindowViewModel.UnexpectedLogoutPopupIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Close Unexpected-Logout-Alert and restart AuthorizationCode-Flow
    private void UnexpectedLogoutAlert_CustomClickPrimaryButton(object sender, System.Windows.RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // As with the automatic logout alert, the flags are cleared before the login is started
        // through the DataContext, so a failing login start only gets logged.
        _directoryListWindowViewModel.UnexpectedLogoutPopupIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        ((IDirectoryListWindowViewModel)DataContext).StartTaskUserLogin(false, false, false);
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Wrong Password Alert

    // Hide Wrong Password Alert Window
    private void OidcAlert_CustomClickCloseAlert(object sender, RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Close icon of the sign-in error alert. It resets OidcErrorPopupIsOpen and the shading
        // without starting a login.
        _directoryListWindowViewModel.OidcErrorPopupIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Hide Wrong Password Alert Window
    private void OidcAlert_CustomClickButton(object sender, RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Button with the same effect as the close icon.
        _directoryListWindowViewModel.OidcErrorPopupIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Hide Wrong Password Alert Window and restart AuthorizationCode-Flow
    private void OidcAlert_CustomClickPrimaryButton(object sender, RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Clears the same two flags and then starts the login again with the same three arguments
        // as the logout alerts. Any exception from the cast or the call is logged and dropped.
        _directoryListWindowViewModel.OidcErrorPopupIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        ((IDirectoryListWindowViewModel)DataContext).StartTaskUserLogin(false, false, false);
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Unknown Wrong Password Alert

    // Hide Unknown Wrong Password Alert Window
    private void OidcUnknownAlert_CustomClickCloseAlert(object sender, RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // The alert for unknown sign-in errors uses its own flag,
        // OidcErrorPopupWithHyperlinkIsOpen, separate from OidcErrorPopupIsOpen, so closing one
        // never hides the other.
        _directoryListWindowViewModel.OidcErrorPopupWithHyperlinkIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }
    // Hide Unknown Wrong Password Alert Window
    private void OidcUnknownAlert_CustomClickButton(object sender, RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Button with the same effect as the close icon.
        _directoryListWindowViewModel.OidcErrorPopupWithHyperlinkIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }
    // Hide Unknown Wrong Password Alert Window and restart AuthorizationCode-Flow
    private void OidcUnknownAlert_CustomClickPrimaryButton(object sender, RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Same order as the other primary buttons: hide the alert, drop the shading, then start
        // the login through the DataContext.
        _directoryListWindowViewModel.OidcErrorPopupWithHyperlinkIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        ((IDirectoryListWindowViewModel)DataContext).StartTaskUserLogin(false, false, false);
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    // Job Import Protocol Error-Alert
    //Hide Job Import Protocol Error Alert
    private void JobImportProtocolErrorAlert_CustomClickCloseAlert(object sender, System.Windows.RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // The single import-error alert leaves ImportProtocolErrors untouched, unlike the alert
        // for several errors, which clears the list when closed.
        _directoryListWindowViewModel.JobImportProtocolErrorAlertIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    //Hide Job Import Protocol Error Alert
    private void JobImportProtocolErrorAlert_CustomClickButton(object sender, System.Windows.RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Button with the same effect as the close icon.
        _directoryListWindowViewModel.JobImportProtocolErrorAlertIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    //Duplicate Filename Error-Alert

    //Hide Duplicate Filename Error-Alert
    private void DuplicateErrorAlert_CustomClickCloseAlert(object sender, System.Windows.RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Unlike the import-error alert, this single-error alert also empties DuplicateErrors when
        // hidden.
        _directoryListWindowViewModel.DuplicateErrorAlertIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        _directoryListWindowViewModel.DuplicateErrors.Clear();
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }

    //Hide Duplicate-Error Red Alert
    private void DuplicateErrorAlert_CustomClickButton(object sender, System.Windows.RoutedEventArgs e) {
      try {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // Same three steps as the close icon.
        _directoryListWindowViewModel.DuplicateErrorAlertIsOpen = false;
        _directoryListWindowViewModel.ContainerIsShaded = false;
        _directoryListWindowViewModel.DuplicateErrors.Clear();
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
      } catch (Exception ex) {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
        Logger.Details.Error(ex, "Ignored Exception");
      }
    }
    #endregion

    #region ContextMenu
    /// <summary>
    /// Setting Handled in ContextMenuOpening cancels the menu before it appears. When it is left
    /// unset, the menu opens as usual.
    /// </summary>
    private void ContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
      // Either condition blocks the menu: no row is selected in DataGridDirectories, or the
      // right-click's original source is the ScrollViewer itself rather than an element inside a
      // row.
      if (DataGridDirectories.SelectedItem == null || e.OriginalSource is ScrollViewer) {
        e.Handled = true;
      }
    }
    #endregion

  }
}
