/*
 * Lets the user move a missing or misplaced client folder or document-type subfolder to a new path
 * and stores that path in the document repository. A caller constructs the window and then sets
 * either SelectedDirItem or SelectedSubItem, which fills the shared view model and records the
 * starting path. The folder dialog, loss of focus and Save all run ValideInput. ValideInput
 * normalizes the path and rejects empty, nonexistent, archive or already-assigned paths. Save
 * writes the path into the item and refreshes its missing-folder flags. It also advances the queue
 * of the missing-folder popup, persists the repository and closes the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Navigation;
using PribeTix.Model;
using PribeTix.ViewModel;

namespace PribeTix.View
{
    /// <summary>
    /// Interaction logic for ModifyDirectoryWindowView.xaml
    /// </summary>
    public partial class ModifyDirectoryWindowView : Window
    {
        /// <summary>
        /// The same instance is the DataContext, so property changes made here reach the bound
        /// controls.
        /// </summary>
        private IModifyDirectoryWindowViewModel _modifyDirectoryWindowViewModel;
        /// <summary>
        /// Parent client item of the selected sub-item, set only by SelectedSubItem and used there
        /// to fill the client name and numbers.
        /// </summary>
        private DirectoryItem _selectedItem;
        /// <summary>
        /// The item of the directory for which the 'window to modify a directory' is open
        /// </summary>
        private DirectoryItem _selectedDirItem;
        /// <summary>
        /// The item of the sub-directory for which the 'window to modify a directory' is open
        /// </summary>
        private DirectorySubItem _selectedSubItem;
        /// <summary>
        /// Gives access to the repository view model that holds the missing-folder queues, and to
        /// the write that persists it.
        /// </summary>
        private readonly IAppDataService _appDataService;
        /// <summary>
        /// Stores the full absolute path of the folder for which the Modify Directory window is opened.
        /// Is used to determine whether the folder is changed or not.
        /// </summary>
        private string _initialFullPath;


        public ModifyDirectoryWindowView(IModifyDirectoryWindowViewModel modifyDirectoryWindowViewModel, IAppDataService appDataService)
        {
            _modifyDirectoryWindowViewModel = modifyDirectoryWindowViewModel;
            _appDataService = appDataService;
            DataContext = modifyDirectoryWindowViewModel;
            // Copied once, before the controls are built, so the view starts with the repository's
            // current static-job-detection setting.
            _modifyDirectoryWindowViewModel.IsStaticJobDetection = appDataService.DocumentRepository.ViewModel.IsStaticJobDetection;

            InitializeComponent();
        }

        /// <summary>
        /// Write-only setter. It loads a document-type subfolder into the view model, which
        /// ButtonSave_OnClick then saves through SaveDirSubItem. That happens only while
        /// _selectedDirItem is null.
        /// </summary>
        public DirectorySubItem SelectedSubItem
        {
            set
            {
                _modifyDirectoryWindowViewModel.IsSubItem = true;
                _selectedSubItem = value;

                if (_modifyDirectoryWindowViewModel != null)
                {
                    // Walks from the subfolder to its parent client folder and then to that
                    // folder's DirectoryItem, so the window can show which client the subfolder
                    // belongs to.
                    _selectedItem = value.DocumentTypeSubfolder.Parent.DirectoryItem;
                    _modifyDirectoryWindowViewModel.ClientName = _selectedItem.ClientName;
                    _modifyDirectoryWindowViewModel.ClientNr = _selectedItem.ClientNr;
                    _modifyDirectoryWindowViewModel.ConsultantNr = _selectedItem.ConsultantNr;
                    _modifyDirectoryWindowViewModel.DocumentType = _selectedSubItem.DocumentType;
                    _modifyDirectoryWindowViewModel.FullPath = _selectedSubItem.DocumentTypeSubfolder.FullPath;
                    // Remembers the starting path so that IsPathAlreadyUsedAsUploadFolder does not
                    // reject the path the folder already has.
                    _initialFullPath = _selectedSubItem.DocumentTypeSubfolder.FullPath;
                    _modifyDirectoryWindowViewModel.FolderContainsJob = _selectedSubItem.FolderContainsJob;
                }
            }
        }

        /// <summary>
        /// Write-only setter. It loads a client folder into the view model. Once it is set, Save
        /// always takes the client-folder branch.
        /// </summary>
        public DirectoryItem SelectedDirItem
        {
            set
            {
                _modifyDirectoryWindowViewModel.IsSubItem = false;
                _selectedDirItem = value;
                if (_modifyDirectoryWindowViewModel != null)
                {
                    _modifyDirectoryWindowViewModel.ClientName = _selectedDirItem.ClientName;
                    _modifyDirectoryWindowViewModel.ClientNr = _selectedDirItem.ClientNr;
                    _modifyDirectoryWindowViewModel.ConsultantNr = _selectedDirItem.ConsultantNr;
                    _modifyDirectoryWindowViewModel.FullPath = _selectedDirItem.ClientFolder.FullPath;
                    // Starting path for the unchanged-path check in
                    // IsPathAlreadyUsedAsUploadFolder.
                    _initialFullPath = _selectedDirItem.ClientFolder.FullPath;
                }
            }
        }

        /// <summary>
        /// Event handler triggered when the user clicks the 'select folder button' in the modify directory window.
        /// Opens a <see cref="FolderBrowserDialog"/> to allow the user to choose the absolute path of the folder.
        /// </summary>
        private void ButtonFolderSelect_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                using (var dialog = new FolderBrowserDialog())
                {
                    // The dialog opens at the currently entered path, so the user starts browsing
                    // from there.
                    dialog.SelectedPath = _modifyDirectoryWindowViewModel.FullPath;
                    var userOk = dialog.ShowDialog();
                    // Only OK replaces the path. If the dialog is cancelled, the typed path stays
                    // as it was.
                    if (userOk == System.Windows.Forms.DialogResult.OK)
                    {
                        _modifyDirectoryWindowViewModel.FullPath = dialog.SelectedPath;
                    }
                }
                // Runs in both cases, so the error style and tooltip always match the path now in
                // the box.
                ValideInput();

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Event handler triggered when the user clicks the 'save button' in the modify directory window.
        /// </summary>
        private void ButtonSave_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                // Invalid input leaves the window open and the item unchanged, and the tooltip
                // already shows the reason.
                if (!ValideInput())
                {
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT No valid input!");
                    return;
                }
                // A client-folder item takes precedence. The sub-item branch runs only when no
                // DirectoryItem was set.
                if (_selectedDirItem != null)
                {
                    // Runs before the existence check, which then reads folder.FullPath after the
                    // path fields have been updated.
                    SaveDirItem();

                    var folder = _selectedDirItem.ClientFolder;
                    if (Directory.Exists(folder.FullPath))
                    {
                        folder.RealityDeviationDirectoryNotAvailable = false;
                        _selectedDirItem.DoesNotExistInFs = false;
                        // Once the client folder is reachable again, every document-type sub-item
                        // under it is cleared of its missing flag as well.
                        foreach (var subItems in _selectedDirItem.Details)
                        {
                            subItems.DoesNotExistInFs = false;
                        }
                    }
                    else
                    {
                        folder.RealityDeviationDirectoryNotAvailable = true;
                        _selectedDirItem.DoesNotExistInFs = true;
                    }

                    // remove dirItem from DirItemsToChange
                    if (_appDataService.DocumentRepository.ViewModel.DirectoryMissingPopupIsOpen)
                    {
                        // Takes the item out of the popup's queue only while that popup is open.
                        // The rest of the queue decides how the popup continues.
                        _appDataService.DocumentRepository.ViewModel.DirItemsToChange.Remove(_selectedDirItem);

                        // The remaining count chooses the popup state. With 0 left the popup
                        // closes, and with 1 left it shows the single-folder text naming that
                        // client. With more left it stays in multi mode, for example 3 queued and
                        // one saved leaves 2, and the first remaining item becomes the selection.
                        if (_appDataService.DocumentRepository.ViewModel.DirItemsToChange.Count == 0)
                        {
                            _appDataService.DocumentRepository.ViewModel.DirectoryMissingPopupIsOpen = false;
                        }
                        else if (_appDataService.DocumentRepository.ViewModel.DirItemsToChange.Count == 1)
                        {
                            _appDataService.DocumentRepository.ViewModel.AlertDirectoryMissingIsMoreThanOneMissing = false;
                            _appDataService.DocumentRepository.ViewModel.AlertDirectoryMissingTextSingle = string.Format(Properties.Resources.AlertDirectoryMissing_Text, _appDataService.DocumentRepository.ViewModel.DirItemsToChange[0].ClientName);
                            _appDataService.DocumentRepository.ViewModel.AlertDirectoryMissingHeader = Properties.Resources.AlertDirectoryMissing_Header;
                            _appDataService.DocumentRepository.ViewModel.DirItemToChange = _appDataService.DocumentRepository.ViewModel.DirItemsToChange[0];
                        }
                        else
                        {
                            _appDataService.DocumentRepository.ViewModel.AlertDirectoryMissingIsMoreThanOneMissing = true;
                            _selectedDirItem = _appDataService.DocumentRepository.ViewModel.DirItemsToChange[0];
                            _appDataService.DocumentRepository.ViewModel.SelectedMissingDirectoryItem = _appDataService.DocumentRepository.ViewModel.DirItemsToChange[0];
                        }
                    }
                }
                else if (_selectedSubItem != null)
                {
                    // Updates the subfolder's path and job flag before the existence check reads
                    // its FullPath.
                    SaveDirSubItem();

                    var folder = _selectedSubItem.DocumentTypeSubfolder;
                    if (Directory.Exists(folder.FullPath))
                    {
                        folder.RealityDeviationDirectoryNotAvailable = false;
                        _selectedSubItem.DoesNotExistInFs = false;
                        // A reachable subfolder also resets ShowDetailsLinkDeleted on the parent
                        // client's DirectoryItem.
                        folder.Parent.DirectoryItem.ShowDetailsLinkDeleted = false;
                    }
                    else
                    {
                        folder.RealityDeviationDirectoryNotAvailable = true;
                        _selectedSubItem.DoesNotExistInFs = true;
                    }

                    // remove dirSubItem from DirSubItemsToChange
                    if (_appDataService.DocumentRepository.ViewModel.SubDirectoryMissingPopupIsOpen)
                    {
                        // Same queue handling as for client folders, but on the subfolder popup's
                        // list and flags.
                        _appDataService.DocumentRepository.ViewModel.DirSubItemsToChange.Remove(_selectedSubItem);

                        if (_appDataService.DocumentRepository.ViewModel.DirSubItemsToChange.Count == 0)
                        {
                            _appDataService.DocumentRepository.ViewModel.SubDirectoryMissingPopupIsOpen = false;
                        }
                        else if (_appDataService.DocumentRepository.ViewModel.DirSubItemsToChange.Count == 1)
                        {
                            _appDataService.DocumentRepository.ViewModel.AlertSubDirectoryMissingIsMoreThanOneMissing = false;
                            // The single-folder text names the subfolder by its DisplayName rather
                            // than a client name.
                            _appDataService.DocumentRepository.ViewModel.AlertSubDirectoryMissingTextSingle = string.Format(Properties.Resources.AlertDirectoryMissing_Text, _appDataService.DocumentRepository.ViewModel.DirSubItemsToChange[0].DisplayName);
                            _appDataService.DocumentRepository.ViewModel.AlertSubDirectoryMissingHeader = Properties.Resources.AlertDirectoryMissing_Header;
                            _appDataService.DocumentRepository.ViewModel.DirSubItemToChange = _appDataService.DocumentRepository.ViewModel.DirSubItemsToChange[0];
                        }
                        else
                        {
                            _selectedSubItem = _appDataService.DocumentRepository.ViewModel.DirSubItemsToChange[0];
                            _appDataService.DocumentRepository.ViewModel.SelectedMissingDirectorySubItem = _appDataService.DocumentRepository.ViewModel.DirSubItemsToChange[0];
                        }
                    }
                }
                // Persists the repository once for either branch and closes the window only after
                // the write. If anything before this throws, the exception is logged and the
                // window stays open.
                _appDataService.WriteDocumentRepositoryCarefully(_appDataService.DocumentRepository.ViewModel, false);
                Close();

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Checks whether the user input in the "modify directory" window is valid.
        /// </summary>
        private bool ValideInput()
        {
            // Only the first failing rule sets the style and tooltip, in this order: missing path,
            // archive folder, path already in use.
            var valid = true;

            // Forward slashes are turned into backslashes on the view model's path, so
            // "C:/Kunden/A/" becomes "C:\Kunden\A\".
            if (ModifyDirFullPathTextBox.Text.Contains("/"))
            {
                _modifyDirectoryWindowViewModel.FullPath = _modifyDirectoryWindowViewModel.FullPath.Replace('/', '\\');
            }

            // A trailing backslash is trimmed, so "C:\Kunden\A\" becomes "C:\Kunden\A" and the
            // comparisons against stored paths match.
            if (ModifyDirFullPathTextBox.Text.EndsWith('\\'))
            {
                _modifyDirectoryWindowViewModel.FullPath = FileAndDirectoryUtil.TrimTrailingBackslashes(_modifyDirectoryWindowViewModel.FullPath);
            }

            // The checks below use the text box content read after the view-model path has been
            // normalized.
            var newPath = ModifyDirFullPathTextBox.Text;
            // The rules live in the view model, which names the reason of the first one that
            // fails.
            var validationText = ((ModifyDirectoryWindowViewModel)_modifyDirectoryWindowViewModel).ValidateFullPath(
                newPath, _initialFullPath, _selectedDirItem != null, _appDataService.DocumentRepository.ClientFolders);
            if (validationText != null)
            {
                valid = false;
                ModifyDirFullPathTextBox.Style = (Style)FindResource("TextBoxDefaultInvalidState");
                ModifyDirFullPathToolTip.ToolTip = validationText;
                ModifyDirFullPathToolTip.Visibility = Visibility.Visible;
            }
            else
            {
                // Valid input restores the default style and hides the tooltip, so an earlier
                // error display disappears.
                ModifyDirFullPathTextBox.Style = (Style)FindResource("TextBoxDefault");
                ModifyDirFullPathToolTip.Visibility = Visibility.Collapsed;
            }

            return valid;
        }

        /// <summary>
        /// Saves the changes made to the directory item in the modifyDirectoryWindow.
        /// The property FullPath is saved if it has been changed else nothing is saved.
        /// </summary>
        private void SaveDirItem()
        {
            ((ModifyDirectoryWindowViewModel)_modifyDirectoryWindowViewModel).SaveDirItem(_selectedDirItem);
        }

        /// <summary>
        /// Saves the changes made to the directory sub-item in the modifyDirectoryWindow.
        /// The properties ContainsJob and FullPath are saved if they have been changed else nothing is saved.
        /// Fs- means file system
        /// </summary>
        private void SaveDirSubItem()
        {
            ((ModifyDirectoryWindowViewModel)_modifyDirectoryWindowViewModel).SaveDirSubItem(_selectedSubItem);
        }

        /// <summary>
        /// Event that triggered when the cancel button of the modify directory window is clicked.
        /// </summary>
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without saving. The edits made in the view model are not copied to the item
            // or persisted.
            Close();
        }

        /// <summary>
        /// Event that triggered when the close button in the top right corner of the modify directory window is clicked.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Same as Cancel. Nothing is saved.
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                // Opens the link through the shell, so the default handler for the URI is used.
                var processStartInfo = new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true };
                Process.Start(processStartInfo);
                e.Handled = true;

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Event that triggered when the textBox of the modify directory window loses its focus.
        /// The input in the text box will be validated.
        /// </summary>
        private void ModifyDirFullPathTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validating on loss of focus marks a typed path as invalid before Save is
                // pressed. Exceptions rethrown by the duplicate check are caught here and logged.
                ValideInput();
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }
    }
}
