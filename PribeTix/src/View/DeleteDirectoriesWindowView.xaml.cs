/*
 * Fills a delete-confirmation dialog either for document-type subfolders of one client or for
 * whole clients, checking the disk for folders that are not empty. Callers construct the window,
 * call one of the two Initialize methods, then show it; the delete button sets DialogResult to
 * true. Finding non-empty folders reveals the warning, relabels and widens the delete button, and
 * lists names through ShowListShortened. That method caps the grid at eleven rows and states how
 * many more there are. ShortenName caps names in messages at fifty characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using PribeTix.ViewModel;

namespace PribeTix.View
{
    public partial class DeleteDirectoriesWindowView : Window
    {
        /// <summary>
        /// Fixed width given to the delete button whenever it is relabelled for non-empty folders.
        /// </summary>
        private readonly int _deleteButtonWidth;
        /// <summary>
        /// Cursor override to restore after the wait cursor; it is captured again just before any
        /// change.
        /// </summary>
        private Cursor _previousCursor = Mouse.OverrideCursor;
        public DeleteDirectoriesWindowView()
        {
            Owner = Application.Current.MainWindow;
            _deleteButtonWidth = 150;
            InitializeComponent();
            // Named elements exist only after InitializeComponent. The grid, the warning and the
            // overflow line start hidden and are revealed only when non-empty folders are found.
            DeleteDirectoriesGrid.Visibility = Visibility.Collapsed;
            textBlockWarning.Visibility = Visibility.Hidden;
            TextBlockTooManyDirectories.Visibility = Visibility.Collapsed;
            DeleteButton.Focus();
        }

        /// <summary>
        /// Prepares the dialog for subfolders of one client, with the number of selected items
        /// choosing the singular or plural wording. An empty array takes the plural branch with a
        /// count of zero.
        /// </summary>
        public void InitializeWindowForSubdirectories(DirectorySubItem[] selectedSubItems, string clientName)
        {
            Logger.Details.Debug(GetType().Name + "." + System.Reflection.MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            if (selectedSubItems.Length == 1)
            {
                DeleteDirectoriesHeader.Text = PribeTix.Resources.Resources.DeleteWindowHeaderSingleFolder;
                DeleteDirectoriesTitle.Text = PribeTix.Resources.Resources.DeleteWindowHeaderSingleFolder;
                string documentTypeName = selectedSubItems[0].DocumentTypeSubfolder.DocumentType.Name;
                string messageName = ShortenName(clientName) + " - " + ShortenName(documentTypeName);
                textBlockQuestion.Text = PribeTix.Resources.Resources.DeleteWindowText_1 + messageName + PribeTix.Resources.Resources.DeleteWindowText_2;
                // A missing folder counts as empty. Only a folder that exists and holds at least
                // one file or subdirectory triggers the warning.
                if (Directory.Exists(selectedSubItems[0].DocumentTypeSubfolder.FullPath) && Directory.GetFileSystemEntries(selectedSubItems[0].DocumentTypeSubfolder.FullPath).Length > 0)
                {
                    textBlockWarning.Visibility = Visibility.Visible;
                    DeleteButton.Content = PribeTix.Resources.Resources.DeleteWindowDeleteAnywayButton;
                    DeleteButton.Width = _deleteButtonWidth;
                    TextExistingFiles.Text = PribeTix.Resources.Resources.DeleteWindowExistingFilesSingle;
                }
            }
            else
            {
                DeleteDirectoriesHeader.Text = PribeTix.Resources.Resources.DeleteWindowHeader;
                DeleteDirectoriesTitle.Text = PribeTix.Resources.Resources.DeleteWindowHeader;
                textBlockQuestion.Text = PribeTix.Resources.Resources.DeleteWindowQuestionText_1 + " " +
                    selectedSubItems.Length + " " + PribeTix.Resources.Resources.DeleteWindowQuestionText_2 + " " +
                    "\"" + clientName + "\"" + PribeTix.Resources.Resources.DeleteWindowQuestionText_3;
                List<string> existingDirectories = new();
                foreach (DirectorySubItem selectedSubItem in selectedSubItems)
                {
                    if (Directory.Exists(selectedSubItem.DocumentTypeSubfolder.FullPath))
                    {
                        if (Directory.GetFileSystemEntries(selectedSubItem.DocumentTypeSubfolder.FullPath).Length > 0)
                        {
                            existingDirectories.Add(selectedSubItem.DocumentTypeSubfolder.DirectorySubItem.FolderName);
                        }
                        // Re-evaluated after each existing subfolder. With two non-empty folders,
                        // the first pass shows the singular text and the second replaces it with
                        // the grid and the plural text.
                        if (existingDirectories.Count > 0)
                        {
                            textBlockWarning.Visibility = Visibility.Visible;
                            DeleteButton.Content = PribeTix.Resources.Resources.DeleteWindowDeleteAnywayButton;
                            DeleteButton.Width = _deleteButtonWidth;
                            if (existingDirectories.Count == 1)
                            {
                                TextExistingFiles.Text = PribeTix.Resources.Resources.DeleteWindowExistingFilesSingular + " " + ShortenName(existingDirectories[0]);
                            }
                            else
                            {
                                DeleteDirectoriesGrid.Visibility = Visibility.Visible;
                                // ShowListShortened below sets ItemsSource again, capped at eleven
                                // entries.
                                DeleteDirectoriesGrid.ItemsSource = existingDirectories;
                                TextExistingFiles.Text = PribeTix.Resources.Resources.DeleteWindowExistingFilesPlural;
                                ShowListShortened(existingDirectories);
                            }
                        }
                    }
                }
            }
            Logger.Details.Debug(GetType().Name + "." + System.Reflection.MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }

        /// <summary>
        /// Prepares the dialog for whole clients. A single client lists each of its non-empty
        /// subfolders, while several clients list each client once by name.
        /// </summary>
        public void InitializeWindowForCompanies(DirectoryItem[] selectedDirectoryItems)
        {
            Logger.Details.Debug(GetType().Name + "." + System.Reflection.MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            if (selectedDirectoryItems.Length == 1)
            {
                string directoryName = selectedDirectoryItems[0].ClientName;
                textBlockQuestion.Text = PribeTix.Resources.Resources.DeleteDirectoriesWindowText_1 + " " +
                    "\"" + ShortenName(directoryName) + "\"" + PribeTix.Resources.Resources.DeleteDirectoriesWindowText_2;
                List<string> existingDirectories = new();
                foreach (DirectoryItem selectedDirectoryItem in selectedDirectoryItems)
                {
                    foreach (Model.DocumentTypeSubfolder documentTypeSubfolder in selectedDirectoryItem.ClientFolder.DocumentTypeSubfolders)
                    {
                        if (Directory.Exists(documentTypeSubfolder.FullPath) && Directory.GetFileSystemEntries(documentTypeSubfolder.FullPath).Length > 0)
                        {
                            // Path.GetFileName returns an empty string for a path ending in a
                            // separator, in which case the full path is listed instead.
                            existingDirectories.Add(Path.GetFileName(documentTypeSubfolder.FullPath) != string.Empty ? Path.GetFileName(documentTypeSubfolder.FullPath) : documentTypeSubfolder.FullPath);
                        }
                    }
                }
                // Evaluated once, after every subfolder has been checked.
                if (existingDirectories.Count > 0)
                {
                    textBlockWarning.Visibility = Visibility.Visible;
                    DeleteButton.Content = PribeTix.Resources.Resources.DeleteWindowDeleteAnywayButton;
                    DeleteButton.Width = _deleteButtonWidth;
                    if (existingDirectories.Count == 1)
                    {
                        TextExistingFiles.Text = PribeTix.Resources.Resources.DeleteDirectoriesWindowExistingFilesSingular + " " + "\"" + ShortenName(existingDirectories[0]) + "\"";
                    }
                    else
                    {
                        // The grid's ItemsSource is set only inside ShowListShortened on this
                        // path.
                        DeleteDirectoriesGrid.Visibility = Visibility.Visible;
                        TextExistingFiles.Text = PribeTix.Resources.Resources.DeleteDirectoriesWindowExistingFilesPlural;
                        ShowListShortened(existingDirectories);
                    }
                }
            }
            else
            {
                List<string> existingDirectories = new();
                try
                {
                    // The restore in the finally block returns to exactly this state, even when a
                    // disk check throws.
                    _previousCursor = Mouse.OverrideCursor;
                    // Above 200 clients a wait cursor is shown for the duration of the scan; at
                    // 200 or fewer the cursor is left alone.
                    if (selectedDirectoryItems.Length > 200)
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                    }

                    foreach (DirectoryItem selectedDirectoryItem in selectedDirectoryItems)
                    {
                        foreach (Model.DocumentTypeSubfolder documentTypeSubfolder in selectedDirectoryItem.ClientFolder.DocumentTypeSubfolders)
                        {
                            if (Directory.Exists(documentTypeSubfolder.FullPath) && Directory.GetFileSystemEntries(documentTypeSubfolder.FullPath).Length > 0)
                            {
                                existingDirectories.Add(selectedDirectoryItem.ClientFolder.Client.Name);
                                // One non-empty subfolder is enough to list the client. The break
                                // skips its remaining disk checks and adds each selected item at
                                // most once.
                                break;
                            }
                        }
                        // Refreshed after each client, so the last pass leaves text that matches
                        // the full list.
                        if (existingDirectories.Count > 0)
                        {
                            textBlockWarning.Visibility = Visibility.Visible;
                            DeleteButton.Content = PribeTix.Resources.Resources.DeleteWindowDeleteAnywayButton;
                            DeleteButton.Width = _deleteButtonWidth;
                            if (existingDirectories.Count == 1)
                            {
                                TextExistingFiles.Text = PribeTix.Resources.Resources.DeleteDirectoriesWindowExistingFiles2Singular + " " + ShortenName(existingDirectories[0]);
                            }
                            else
                            {
                                DeleteDirectoriesGrid.Visibility = Visibility.Visible;
                                DeleteDirectoriesGrid.ItemsSource = existingDirectories;
                                TextExistingFiles.Text = PribeTix.Resources.Resources.DeleteDirectoriesWindowExistingFiles2Plural;
                                ShowListShortened(existingDirectories);
                            }
                        }
                    }
                    // The count covers all selected clients, not only those holding files.
                    textBlockQuestion.Text = PribeTix.Resources.Resources.DeleteDirectoriesWindowText_1 + " " +
                                     selectedDirectoryItems.Length + " " + PribeTix.Resources.Resources.DeleteDirectoriesWindowText_Unternehmen + PribeTix.Resources.Resources.DeleteDirectoriesWindowText_2;
                }
                finally
                {
                    Mouse.OverrideCursor = _previousCursor;
                }
            }
            Logger.Details.Debug(GetType().Name + "." + System.Reflection.MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }
        /// <summary>
        /// Names of 50 characters or more become their first 47 characters plus "...", so a
        /// 60-character name ends at 50. Shorter names and null are returned unchanged.
        /// </summary>
        private static string ShortenName(string name)
        {
            const int shortenNameLength = 50;
            if (name?.Length >= shortenNameLength)
            {
                name = name[..(shortenNameLength - 3)] + "...";
            }
            return name;
        }
        /// <summary>
        /// Shows at most eleven names. For 15 names the grid gets the first 11 and the text reads 4
        /// with the plural resource; for 12 names it reads 1 with the singular resource.
        /// </summary>
        public void ShowListShortened(List<string> listFiles)
        {
            const int listCount = 11;
            // At eleven or fewer, the overflow line keeps the visibility it already has.
            if (listFiles.Count <= listCount)
            {
                DeleteDirectoriesGrid.ItemsSource = listFiles;
                return;
            }

            DeleteDirectoriesGrid.ItemsSource = listFiles.GetRange(0, listCount);
            int numOfMoreFiles = listFiles.Count - listCount;
            TextBlockTooManyDirectories.Text = numOfMoreFiles + " " + ((numOfMoreFiles == 1) ? PribeTix.Resources.Resources.DeleteDirectoriesWindowFileListTextSingular : PribeTix.Resources.Resources.DeleteDirectoriesWindowFileListTextPlural);
            TextBlockTooManyDirectories.Visibility = Visibility.Visible;
        }

        private void DeleteButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + System.Reflection.MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // Setting DialogResult closes a window opened with ShowDialog and makes that call
                // return true. On a window not shown modally WPF throws InvalidOperationException,
                // which the catch logs and ignores.
                DialogResult = true;
                Logger.Details.Debug(GetType().Name + "." + System.Reflection.MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + System.Reflection.MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
