/*
 * Declares the contract for the view model behind the directory list window. It has commands that
 * start uploads, cancellations, repository loading and migration, update and expiry checks, and
 * login, plus the state those commands leave for the view to bind to. Most properties are settable
 * booleans and strings, each tied to one popup or alert, so a message is opened or closed by
 * writing its property. Upload counters and progress are also kept here, so every caller sharing
 * the instance sees the same values.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows.Forms;
using PribeTix.Model;

namespace PribeTix.ViewModel
{
    public interface IDirectoryListWindowViewModel
    {
        void TryResetFolderStatistics();
        void ResetErrorAlerts();
        /// <summary>
        /// The token is nullable, so callers may pass null when the send does not need to be
        /// cancellable, and implementations must accept that case.
        /// </summary>
        void TrySendAllDocuments(CancellationToken? cancellationToken = null);
        /// <summary>
        /// Takes an array, so a caller can send only a chosen subset of the directory items instead
        /// of all of them.
        /// </summary>
        void TrySendAllDocumentsOfSomeDirectoryItems(DirectoryItem[] directoryItems);
        /// <summary>
        /// Works on one subfolder together with a PackagedUploadControlBlock supplied by the
        /// caller, not on a whole directory item.
        /// </summary>
        void TrySendOneDocumentTypeSubfolder(DocumentTypeSubfolder documentTypeSubfolder, PackagedUploadControlBlock packagedUploadControlBlock);
        /// <summary>
        /// Cancellation has two entry points, one for a user request and one for logout, so the
        /// cause is known from which method was called.
        /// </summary>
        void TryCancelAllUploadingDocumentsByUser();
        void TryCancelAllUploadingDocumentsByLogout();
        void StartTaskLoadingExistingDocumentRepository();
        void StartTaskMigratingLegacyDocumentRepository();
        void StartTaskCheckingOnSoftwareUpdates();
        void StartTaskRefreshingDriveMappingCache();
        void TryStartNewVersionMonitoringTask();
        void TryStartExpiryDateEvaluationMonitoringTask();
        void StartInitialExpiryDateEvaluation();
        /// <summary>
        /// Get-only, so callers change the list by adding or removing items, not by replacing it.
        /// ObservableCollection raises CollectionChanged, so bound views follow each change.
        /// </summary>
        ObservableCollection<DirectoryItem> DirectoryItems { get; }
        void StartObservation();
        void StopObservation();
        string FolderState              { get; set; }
        bool   UploadPending            { get; set; }
        double UploadProgressPerCent    { get; set; }
        /// <summary>
        /// The counters are unsigned and cannot go below zero. In unchecked code, decrementing zero
        /// wraps to uint.MaxValue.
        /// </summary>
        uint UploadCountWithErrors      { get; set; }
        uint UploadCountWithWarnings    { get; set; }
        /// <summary>
        /// The Was and Is flags and the combined warnings-and-errors flag are separate settable
        /// values, so an implementation has to keep them consistent itself.
        /// </summary>
        bool WasUploadWithWarnings      { get; set; }
        bool WasUploadWithErrors        { get; set; }
        bool IsUploadWithWarnings       { get; set; }
        bool IsUploadWithErrors         { get; set; }
        bool IsUploadWithWarningsAndErrors { get; set; } 
        bool UpdateAvailablePopupIsOpen { get; set; }
        bool UpdatePotentiallyAvailablePopupIsOpen { get; set; }
        bool AdjustedFoldernamePopupIsOpen { get; set; }
        bool UpdateMachineAvailablePopupIsOpen { get; set; }
        bool UpdateSucceededPopupIsOpen { get; set; }
        bool UpdateFailedPopupIsOpen { get; set; }
        bool StrongCryptoCheckFailedPopupIsOpen { get; set; }
        bool ReadJsonkFailedPopupIsOpen { get; set; }
        bool LastReadableJsonUsedPopupIsOpen { get; set; }
        bool RepoJsonSaveFailedPopupIsOpen { get; set; }
        bool SecurityProtocolCheckFailedPopupIsOpen { get; set; }
        bool OperatingSystemNotSupportedPopupIsOpen { get; set; }
        bool FolderDoesNotExistPopupIsOpen { get; set; }
        bool StockDoesNotExistPopupIsOpen { get; set; }
        bool DirectoryMissingPopupIsOpen { get; set; }
        bool SubDirectoryMissingPopupIsOpen { get; set; }
        bool ExpiryDateExceededPopupIsOpen { get; set; }
        bool ExpiresDateExceededUpdateButtonIsEnabled { get; set; }
        bool ExpiryDateExistsPopupIsOpen { get; set; }
        bool ExpiryDateExceededUpdatePotentiallyAvailablePopupIsOpen { get; set; }
        bool ExpiryDateExistsUpdatePotentiallyAvailablePopupIsOpen { get; set; }
        bool AutomaticLogoutPopupIsOpen { get; set; }
        bool UnexpectedLogoutPopupIsOpen { get; set; }
        bool OidcErrorPopupIsOpen { get; set; }
        bool InvalidBelegtypDuringMigrationPopupIsOpen { get; set; }
        bool InvalidBelegtypDuringCreationPopupIsOpen { get; set; }
        ObservableCollection<string> FailedCreationPathArr { get; set; }
        ObservableCollection<string> FailedMigrationPathArr { get; set; }
        ObservableCollection<string> FailedNeuePersonalakteUploads { get; set; }
        string SelectedFailedNeuePersonalakteUpload { get; set; }
        ObservableCollection<string> FailedBelegeNextUploads { get; set; }
        string SelectedFailedBelegeNexUpload { get; set; }
        bool AlertFailedBelegeNexUploadMoreThanOneFailed { get; set; }
        string AlertFailedBelegeNexUploadTextSingle { get; set; }
        bool NeuePersonalakteErrorAlertIsOpen { get; set; }
        bool BelegeNextErrorAlertIsOpen { get; set; }
        bool OidcErrorPopupWithHyperlinkIsOpen { get; set; }
        bool JobImportProtocolErrorAlertIsOpen { get; set; }
        bool JobImportProtocolMoreErrorsAlertIsOpen { get; set; }
        bool DuplicateErrorAlertIsOpen { get; set; }
        bool DuplicateMoreErrorsAlertIsOpen { get; set; }
        /// <summary>
        /// Single-item and collection forms sit side by side.
        /// AlertDirectoryMissingIsMoreThanOneMissing tells which of them applies, and
        /// AlertDirectoryMissingTextSingle holds the text for the single case.
        /// </summary>
        DirectoryItem DirItemToChange { get; set; }
        ObservableCollection<DirectoryItem> DirItemsToChange { get; set; }
        ObservableCollection<DirectoryItem> ImportProtocolErrors { get; set; }
        ObservableCollection<DuplicateErrorItem> DuplicateErrors { get; set; }
        DirectoryItem SelectedMissingDirectoryItem { get; set; }
        DirectoryItem SelectedImportProtocolErrorsItem { get; set; }
        DuplicateErrorItem SelectedDuplicateErrorsItem { get; set; }
        bool AlertDirectoryMissingIsMoreThanOneMissing { get; set; }
        string AlertDirectoryMissingHeader { get; set; }
        string AlertDirectoryMissingTextSingle { get; set; }
        DirectorySubItem DirSubItemToChange { get; set; }
        ObservableCollection<DirectorySubItem> DirSubItemsToChange { get; set; }
        DirectorySubItem SelectedMissingDirectorySubItem { get; set; }
        bool AlertSubDirectoryMissingIsMoreThanOneMissing { get; set; }
        string AlertSubDirectoryMissingHeader { get; set; }
        string AlertSubDirectoryMissingTextSingle { get; set; }
        string OidcErrorText1           { get; set; }
        string OidcErrorText2           { get; set; }
        string OidcErrorHyperlinkUri    { get; set; }
        string ReadJsonFailedAlertHyperlinkUri  { get; set; }
        string OidcErrorHyperlinkText   { get; set; }
        string MainUpdateAvailableTextBlockExpiryDateExists     { get; set; }
        string MainUpdateAvailableTextBlockExpiryDateExceeded   { get; set; }
        string AlertJobImportProtocolErrorHyperlinkUri { get; set; }
        bool EmptyDataGridPopupIsOpen   { get; set; }
        bool MigrationIsPending         { get; set; }
        bool ObservationStarted { get; set; }
        bool ContainerIsShaded          { get; set; }
        uint TotalClientCount           { get; set; }
        uint MigrationClientNumber      { get; set; }
        string InstalledVersion         { get; set; }
        string NormalizedInstalledVersion { get; set; }
        bool ShowDirectoryMonitoringWindowViewOnStart { get; set; }
        bool ShowDirectoryMonitoringWindowViewOnClosing { get; set; }
        /// <summary>
        /// Nullable, so readers must handle the case where no date has been set.
        /// </summary>
        DateTime? RemindMeAfter7DaysDateTime { get; set; }
        bool UpdatePopupWasAlreadyShown { get; set; }
        /// <summary>
        /// Thread counts are passed as int, so the signature does not stop zero or negative values,
        /// and any range check belongs to the implementation.
        /// </summary>
        void SetDynamicUploadFlowThreadCount(int value);
        void SetDynamicUploadFlowThreadCountForFilesInZip(int value);
        bool AuthenticationIsPendingPopupIsOpen { get; set; }
        /// <summary>
        /// All three flags default to false, so a call with no arguments is a login that is not
        /// initial, not restored and not at startup.
        /// </summary>
        void StartTaskUserLogin(bool isInitialLogin = false, bool credentialWasRestored = false, bool isApplicationStartup = false);
        void RefreshOneOreMoreDetailsVisible(bool detailsVisible);
        void ChangeUserLoginState(bool isLoggedIn);
        bool UserIsLoggedIn             { get; set; }
        bool TurnOnAutomaticUploadOnLogin { get; set; }
        void UpdateAutomaticUpload();
        /// <summary>
        /// Lets observation follow the repository's document-type subfolders as they are added,
        /// repointed and removed.
        /// </summary>
        void FollowObservedFolders();
        bool IsInTray                   { get; set; }
        /// <summary>
        /// NotifyIcon is the Windows Forms tray icon type, so this WPF view model holds a Windows
        /// Forms object alongside IsInTray.
        /// </summary>
        NotifyIcon NotifyIcon           { get; set; }
        bool ShowProtocolItemsGrouped   { get; set; }
        bool ExpiryDateExceeded         { get; set; }
        string DuplicateErrorAlertFilename { get; set; }
        string DuplicateErrorAlertHyperlinkUriFileId { get; set; }
        string FileID { get; set; }
        AppProps AppProps               { get; set; }
        /// <summary>
        /// Read-only here, unlike the settable property of the same name on
        /// IModifyDirectoryWindowViewModel.
        /// </summary>
        bool IsStaticJobDetection { get; }
    }
}
