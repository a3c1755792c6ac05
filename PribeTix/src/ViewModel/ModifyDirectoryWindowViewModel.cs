/*
 * Backs the window that repoints a missing or moved client folder or document-type subfolder. It
 * holds the displayed client, document type, path and job flag, checks a new path against the
 * rules of the window (it must exist, must not be an archive folder and must not be used by
 * another folder of the repository) and writes an accepted path into the folder.
 */
using System.IO;
using System.Reflection;
using PribeTix.Model;

namespace PribeTix.ViewModel
{
    public class ModifyDirectoryWindowViewModel : ViewModelBase, IModifyDirectoryWindowViewModel
    {
        private string _clientName;
        private uint _clientNr;
        private uint _consultantNr;
        private string _documentType;
        private string _fullPath;
        private bool _folderContainsJob;
        private bool _isSubItem;
        private bool _isStaticJobDetection;

        public string ClientName { get => _clientName; set => Set(ref _clientName, value); }
        public uint ClientNr { get => _clientNr; set => Set(ref _clientNr, value); }
        public uint ConsultantNr { get => _consultantNr; set => Set(ref _consultantNr, value); }
        public string DocumentType { get => _documentType; set => Set(ref _documentType, value); }
        /// <summary>
        /// Raised at once: the window normalizes the path here and then reads the bound text box.
        /// </summary>
        public string FullPath { get => _fullPath; set => Set(ref _fullPath, value); }
        public bool FolderContainsJob { get => _folderContainsJob; set => Set(ref _folderContainsJob, value); }
        public bool IsSubItem { get => _isSubItem; set => Set(ref _isSubItem, value); }

        public bool IsStaticJobDetection
        {
            get => _isStaticJobDetection;
            set
            {
                if (_isStaticJobDetection != value)
                {
                    _isStaticJobDetection = value;
                    OnPropertyChanged(nameof(IsStaticJobDetection));
                    OnPropertyChanged(nameof(IsNotStaticJobDetection));
                }
            }
        }

        public bool IsNotStaticJobDetection => !IsStaticJobDetection;

        /// <summary>
        /// Returns the reason why newPath cannot be used, or null when it can be saved. Only the
        /// first failing rule counts, in this order: missing path, archive folder, path already in
        /// use.
        /// </summary>
        public string ValidateFullPath(string newPath, string initialFullPath, bool isDirItem, List<ClientFolder> clientFolders)
        {
            // An empty path or one that does not exist on disk fails here, so a missing folder can
            // never be saved.
            if (string.IsNullOrEmpty(newPath) || !Directory.Exists(newPath))
            {
                return Properties.Resources.ValidationChoosePath;
            }
            // A path whose last part ends in "-Archiv" is rejected, even if the folder exists.
            if (newPath.EndsWith("-Archiv"))
            {
                return Properties.Resources.ValidationChoosePathNotArchivPart;
            }
            // Rejects a path that already belongs to another client folder or document-type
            // subfolder in the repository.
            if (IsPathAlreadyUsedAsUploadFolder(newPath, initialFullPath, isDirItem, clientFolders))
            {
                return Properties.Resources.ValidationChoosePathAlreadyAssigned;
            }
            return null;
        }

        /// <summary>
        /// Checks whether the path is already used as an upload folder, ignoring case differences.
        /// </summary>
        private bool IsPathAlreadyUsedAsUploadFolder(string newFullPath, string initialFullPath, bool isDirItem, List<ClientFolder> clientFolders)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                // If no starting path was recorded, no duplicate check is made and any path
                // passes.
                if (string.IsNullOrEmpty(initialFullPath))
                {
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=METHOD_EXIT --> _initialFullPath ={initialFullPath}");
                    return false;
                }

                // Compare the initial full path with the new full path provided, ignoring case differences.
                // If they are equal, the path has not been changed.
                if (initialFullPath.Equals(newFullPath, StringComparison.CurrentCultureIgnoreCase))
                {
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=METHOD_EXIT --> directories are equal, _initialFullPath ={initialFullPath}");
                    return false;
                }

                // Every comparison ignores case under the current culture, so "c:\kunden\a"
                // matches a stored "C:\Kunden\A".
                foreach (var folder in clientFolders)
                {
                    // Client-folder paths are compared only when a client folder is being edited.
                    // Subfolder paths below are compared in both cases.
                    if (isDirItem)
                    {
                        // we check if we have to change the path of a dirItem (not a dirSubItem)
                        if (newFullPath.Equals(folder.FullPath, StringComparison.CurrentCultureIgnoreCase))
                        {
                            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT --> directory already exists");
                            return true;
                        }
                    }

                    foreach (var subFolder in folder.DocumentTypeSubfolders)
                    {
                        if (newFullPath.Equals(subFolder.FullPath, StringComparison.CurrentCultureIgnoreCase))
                        {
                            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT --> directory already exists");
                            return true;
                        }
                    }
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
                return false;
            }
            catch (Exception ex)
            {
                // Rethrown to the caller. ButtonSave_OnClick and the focus handler both catch and
                // log it, so the window stays open.
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }

        /// <summary>
        /// Saves the changes made to the directory item in the modifyDirectoryWindow.
        /// The property FullPath is saved if it has been changed else nothing is saved.
        /// </summary>
        public void SaveDirItem(DirectoryItem selectedDirItem)
        {
            // Case-sensitive comparison, so a change only in letter case still counts as a new
            // path and is stored.
            if (FullPath != selectedDirItem.ClientFolder.FullPath)
            {
                // the new path is stored as absolute path outside the repository.
                selectedDirItem.ClientFolder.RelativePathInsideRepository = null;
                // Clearing the relative path and setting the absolute one together leaves only one
                // of the two representations holding a value.
                selectedDirItem.ClientFolder.AbsolutePathOutsideRepository = FullPath;
            }
        }

        /// <summary>
        /// Saves the changes made to the directory sub-item in the modifyDirectoryWindow.
        /// The properties ContainsJob and FullPath are saved if they have been changed else nothing is saved.
        /// Fs- means file system
        /// </summary>
        public void SaveDirSubItem(DirectorySubItem selectedSubItem)
        {
            // Both changes are detected first, so either one alone makes the whole block run.
            var changeContainsJob = FolderContainsJob != selectedSubItem.FolderContainsJob;
            var changeFullPath = FullPath != selectedSubItem.DocumentTypeSubfolder.FullPath;
            if (changeContainsJob || changeFullPath)
            {
                // Keeps the display item and its underlying subfolder agreeing on whether the
                // folder contains a job.
                selectedSubItem.FolderContainsJob = FolderContainsJob;
                selectedSubItem.DocumentTypeSubfolder.ContainsJob = FolderContainsJob;
                // Full path of the parent client folder. It decides whether the new path can be
                // stored relative to it.
                var fsClientFolder = selectedSubItem.DocumentTypeSubfolder.Parent.FullPath;
                // Example with the parent at "C:\K\A": "C:\K\A\Rechnungen" starts with "C:\K\A\",
                // so Substring(6) gives "\Rechnungen", which becomes the relative path
                // "Rechnungen". "C:\K\A" itself, "C:\K\A\" or "D:\X" fall through to an absolute
                // path.
                if (fsClientFolder != null && FullPath.StartsWith(fsClientFolder + "\\")
                                           && FullPath != fsClientFolder + "\\")
                {
                    // the new state is: the user wants to select a 'sub' folder inside the fsClientFolder
                    selectedSubItem.DocumentTypeSubfolder.RelativePathInsideClientFolder = FullPath.Substring(fsClientFolder.Length).TrimStart('\\');
                    // Only one of the two path forms is kept, so the relative path is the one
                    // used.
                    selectedSubItem.DocumentTypeSubfolder.AbsolutePathOutsideClientFolder = null;
                }
                else
                {
                    // the new state is: the new path is absolute and outside the directory of the client folder.
                    selectedSubItem.DocumentTypeSubfolder.RelativePathInsideClientFolder = null;
                    selectedSubItem.DocumentTypeSubfolder.AbsolutePathOutsideClientFolder = FullPath;
                }
            }
        }
    }
}
