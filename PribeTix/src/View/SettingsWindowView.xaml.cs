/*
 * Lets the user edit upload settings held by an ISettingsWindowViewModel, and writes them back
 * only once the input passes validation. The constructor loads the browser and the stored settings
 * into the view model before binding it, so the first render shows the saved values. ValideInput
 * is the shared check: the folder picker, both lost-focus handlers, the final-delete checkbox and
 * OK all call it, and each call restyles the two text boxes and shows or hides their tooltips. OK
 * saves and closes only when the check passes, while Cancel and the close button close without
 * saving.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using PribeTix.Model;
using PribeTix.ViewModel;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace PribeTix.View;

public partial class SettingsWindowView : Window
{
    private ISettingsWindowViewModel _settingsWindowViewModel;
    public bool legalWasClicked = false;

    /// <summary>
    /// Both loads run before DataContext is set, so the bindings read the loaded values when they
    /// are first evaluated. The main window becomes the owner, which the XAML's CenterOwner startup
    /// location uses for placement.
    /// </summary>
    public SettingsWindowView(ISettingsWindowViewModel settingsWindowViewModel)
    {
        this._settingsWindowViewModel = settingsWindowViewModel;
        _settingsWindowViewModel.LoadDefaultBrowser();
        _settingsWindowViewModel.LoadFromSettings();
        DataContext = settingsWindowViewModel;
        Owner = Application.Current.MainWindow;
        InitializeComponent();
    }

    private void MoveToFolderSelectionButton_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            // The dialog is disposable, hence the using declaration; cancelling it leaves the
            // stored folder as it was.
            using var folderBrowserDialog = new FolderBrowserDialog();
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ((SettingsWindowViewModel)DataContext).MoveAfterUploadDirectory = folderBrowserDialog.SelectedPath;
            }

            // Runs even after a cancelled pick, so the folder box's error marking always reflects
            // its current text.
            ValideInput();

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            // The exception is logged at error level and not rethrown, so the dialog stays open.
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            // On failure the window stays open with the invalid fields marked and nothing is
            // saved.
            if (ValideInput())
            {
                _settingsWindowViewModel.SaveToSettings();
                Close();    
            }


            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    /// <summary>
    /// Returns true when every field that applies is valid, and restyles each checked text box and
    /// its tooltip as a side effect. The folder is checked only when moving after upload is on. The
    /// day count is checked only when moving and final deletion are both on.
    /// </summary>
    private bool ValideInput()
    {
        bool state = true; 
        if (_settingsWindowViewModel.MoveAfterUpload)
        {
            // Normalizes the path in the view model value, e.g. "C:/Up" becomes "C:\Up".
            if (MoveToFolderTb.Text.Contains('/'))
            {
                _settingsWindowViewModel.MoveAfterUploadDirectory=  _settingsWindowViewModel.MoveAfterUploadDirectory.Replace('/', '\\');
            }

            // TrimEnd removes every trailing backslash, e.g. "C:\Up\\" becomes "C:\Up".
            if (MoveToFolderTb.Text.EndsWith('\\'))
            {
                _settingsWindowViewModel.MoveAfterUploadDirectory = FileAndDirectoryUtil.TrimTrailingBackslashes(_settingsWindowViewModel.MoveAfterUploadDirectory);
            }
            // An empty path, or one that names no existing directory, fails; no folder is created
            // here.
            if (string.IsNullOrEmpty(MoveToFolderTb.Text) || !Directory.Exists(MoveToFolderTb.Text))
            {
                state = false;
                MoveToFolderTb.Style = (Style)FindResource("TextBoxDefaultInvalidState");
                MoveToFolderToolTip.Visibility = Visibility.Visible;
            }
            else
            {
                MoveToFolderTb.Style = (Style)FindResource("TextBoxDefault");
                MoveToFolderToolTip.Visibility = Visibility.Hidden;
            }
        }
        // Parsed whatever the mode; value is consulted only when final deletion applies.
        bool parsed = Int32.TryParse(DeleteAfterDaysTb.Text, out var value);
        if (_settingsWindowViewModel.MoveAfterUpload && _settingsWindowViewModel.FinalDelete)
        {
            // Valid counts are whole numbers of at least 1 written in at most three characters. So
            // "7" and "365" pass, while "0", "abc" and "1000" fail.
            if (string.IsNullOrEmpty(DeleteAfterDaysTb.Text) || !parsed || value < 1 || DeleteAfterDaysTb.Text.Length > 3)
            {
                state = false;
                DeleteAfterDaysTb.Style = (Style)FindResource("TextBoxDefaultInvalidState");
                DeleteAfterDaysToolTip.Visibility = Visibility.Visible;
            }
            else
            {
                DeleteAfterDaysTb.Style = (Style)FindResource("TextBoxDefault");
                DeleteAfterDaysToolTip.Visibility = Visibility.Hidden;
            }
        }
        else
        {
            // With final deletion off, any earlier error marking on the day box is cleared, so a
            // setting that does not apply is never shown as invalid.
            DeleteAfterDaysTb.Style = (Style)FindResource("TextBoxDefault");
            DeleteAfterDaysToolTip.Visibility = Visibility.Hidden;
        }

        return state;
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            Close();
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception exception)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();    
    }
    
    private void Hyperlink_Click(object sender, RoutedEventArgs e)
    {
        // Owned by this dialog and shown modally, so the settings stay blocked until the legal
        // notice is closed.
        LegalWindowView legalWindow = new LegalWindowView
        {
            Owner = this
        };
        
        legalWindow.ShowDialog();
    }
    private void MoveToFolderTb_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            // Revalidating when the user leaves the box shows errors without waiting for OK.
            ValideInput();
        }
        catch (Exception exception)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    private void DeleteAfterDaysTb_OnLostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            ValideInput();
        }
        catch (Exception exception)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }

    /// <summary>
    /// The XAML wires this to the final-delete checkbox's click, so toggling it marks or clears the
    /// day count box at once.
    /// </summary>
    private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            ValideInput();
        }
        catch (Exception exception)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(exception, "Ignored Exception");
        }
    }
}
