/*
 * Declares the pipeline's operations: a start-up call that receives the directory list window's
 * view model, an immediate transfer of named files into a document type subfolder, switches for
 * the final move and the long-running delete tasks, the version and OS checks, and deletion of
 * company and subfolder directories.
 */
using PribeTix.ViewModel;

namespace PribeTix.Model
{
    /// <summary>
    /// The upload pipeline: folders, consumers, clean-up tasks and the update and OS checks.
    /// </summary>
    public interface IDirectoryService
    {
        void InitializeAndStartUp(IDirectoryListWindowViewModel directoryListWindowViewModel);
        void TransferImmediate(DocumentTypeSubfolder documentTypeSubfolder, string[] fileNamesToUpload, PackagedUploadControlBlock packagedUploadControlBlock);
        void RefreshMoveFinal(bool moveFinal, string finalMoveDirectory);
        void TryStartOrStopLongRunningFinalDeleteTask();
        void DeleteFilesOlderThanGivenTimespan(string finalMoveDirectory, int finalDeleteAfterDays);
        void TryStartLongRunningLogDeleteTask();
        void TryStopLongRunningLogDeleteTask();
        void CheckIfNewVersionExistsAndDownload(DocumentRepository documentRepository, string normalizedInstalledVersion);
        /// <summary>
        /// The result is nullable, so a caller has a third outcome besides true and false to
        /// handle.
        /// </summary>
        bool? CheckOsVersion();
        void DeleteCompanyDirectoryWithSubfolders(DirectoryItem selectedDirectoryItem, List<string> notDeletedCompanies, List<string> notDeletedSubfolders);
        void DeleteSubItemDirectory(DirectorySubItem directorySubItem, List<string> notDeletedSubfolders);
    }
}
