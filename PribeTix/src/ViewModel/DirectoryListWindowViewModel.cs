/*
 * View model of the main window. It shows the client folders of the document repository that
 * IAppDataService loads, sends the files found in their document-type subfolders into the upload
 * pipeline (by hand, or when a file appears while observation is on), keeps the counters the
 * repository pushes, logs the user in through the upload service, and opens the popups for
 * missing folders, updates, the must-update date and the migration of a legacy repository.
 * Methods that name a WPF or Windows Forms type are kept apart (NotifyIcon), so the rest also runs
 * where those assemblies are missing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Options;
using PribeTix.Model;
using PribeTix.Model.DCO;
using PribeTix.Model.UpdateService;

namespace PribeTix.ViewModel
{
    /// <summary>
    /// The methods run on the UI thread and on thread-pool threads alike: the Start... methods,
    /// watcher events and the monitoring loops. Bound properties are set from any of these threads,
    /// while changes to collections the view shows go through OnUiThread. _repositoryIsLoaded and
    /// ExpiryDateExceeded gate every send, and the first also gates watching.
    /// </summary>
    public class DirectoryListWindowViewModel : ViewModelBase, IDirectoryListWindowViewModel
    {
        /// <summary>
        /// Both monitoring loops wait this long before each check, so their first check comes one
        /// interval after they start. The checks at startup are made by
        /// StartTaskCheckingOnSoftwareUpdates and StartInitialExpiryDateEvaluation.
        /// </summary>
        private static readonly TimeSpan MonitoringInterval = TimeSpan.FromHours(1);
        // A folder of the legacy repository is named "<consultant number>-<client number>…".
        private static readonly Regex LegacyClientDirectoryName = new Regex(@"^(\d+)-(\d+)");
        /// <summary>
        /// Hyperlink target of the read-failure popup and of the OIDC alert for errors outside
        /// KnownOidcErrors.
        /// </summary>
        private const string HelpCenterUri = "https://apps.vendor.example/help-center/";

        /// <summary>
        /// Takes the file names to upload (TransferImmediate) and downloads newer versions.
        /// </summary>
        private readonly IDirectoryService _directoryService;
        private readonly IAppDataService _appDataService;
        /// <summary>
        /// Source of the clients and document types for the migration, of the login, and of OIDC
        /// error events.
        /// </summary>
        private readonly IDcoUploadService _dcoUploadService;
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Lists a subfolder's files and gives the path form (TryBuildToughPath) used for existence
        /// checks and for the watchers. Its cache is renewed by
        /// StartTaskRefreshingDriveMappingCache.
        /// </summary>
        private readonly IDriveMappingCacheService _driveMappingCacheService;
        /// <summary>
        /// Asked for the latest version and, where one applies, the restricted version with its
        /// must-update date.
        /// </summary>
        private readonly ISoftwareUpdateService _softwareUpdateService;
        /// <summary>
        /// Supplies the excluded file-name prefixes for sending and the job-detection setting.
        /// </summary>
        private readonly AppSettings _appSettings;
        // Collection changes must happen on the thread that created the window.
        private readonly SynchronizationContext _uiContext = SynchronizationContext.Current;
        // While observation is on: a watcher per document-type subfolder (FollowObservedFolders).
        private readonly Dictionary<DocumentTypeSubfolder, FileSystemWatcher> _observedFolders = new();
        // Set once LoadExistingDocumentRepository has set the repository up; nothing is sent before.
        private volatile bool _repositoryIsLoaded;
        /// <summary>
        /// Null until the first TryStartNewVersionMonitoringTask; once set, later calls start no
        /// second loop.
        /// </summary>
        private Task _newVersionMonitoringTask;
        /// <summary>
        /// Plays the same role for TryStartExpiryDateEvaluationMonitoringTask.
        /// </summary>
        private Task _expiryDateMonitoringTask;

        /// <summary>
        /// Must be constructed on the UI thread, because the _uiContext initializer captures
        /// SynchronizationContext.Current at this point; if that is null, OnUiThread runs every
        /// action on the calling thread. Nothing is loaded, sent or checked here; that starts with
        /// the Start... methods.
        /// </summary>
        public DirectoryListWindowViewModel(IDirectoryService directoryService, IAppDataService appDataService,
            IDcoUploadService dcoUploadService, ISettingsService settingsService,
            IDriveMappingCacheService driveMappingCacheService, ISoftwareUpdateService softwareUpdateService,
            IOptions<AppSettings> appSettings)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_ENTRY");
            _directoryService = directoryService;
            _appDataService = appDataService;
            _dcoUploadService = dcoUploadService;
            _settingsService = settingsService;
            _driveMappingCacheService = driveMappingCacheService;
            _softwareUpdateService = softwareUpdateService;
            // Taken once, so the settings in effect are those at construction.
            _appSettings = appSettings.Value;
            // A user-name event with a null name counts as a logout and can open a logout popup;
            // OIDC errors open their own alerts.
            _appDataService.CurrentlyLoggedInDcoUserName += AppDataService_CurrentlyLoggedInDcoUserName;
            _dcoUploadService.CurrentlyOccuredOidcError += DcoUploadService_CurrentlyOccuredOidcError;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_EXIT");
        }

        #region repository and directory items

        /// <summary>
        /// Filled only by SyncDirectoryItems, which adds a row for each client folder whose
        /// DirectoryItem is null; nothing in this class removes rows.
        /// </summary>
        public ObservableCollection<DirectoryItem> DirectoryItems { get; } = new ObservableCollection<DirectoryItem>();

        /// <summary>
        /// Returns at once; loading, its popups and the first sync then run on a thread-pool
        /// thread.
        /// </summary>
        public void StartTaskLoadingExistingDocumentRepository()
        {
            Task.Run(LoadExistingDocumentRepository);
        }

        /// <summary>
        /// Shows the repository that IAppDataService has read. A repository that could not be read
        /// opens the read-failure popup; folders missing on disk open the missing-folder alerts;
        /// client folders of a legacy repository offer the migration.
        /// </summary>
        private void LoadExistingDocumentRepository()
        {
            // An exception here is logged and swallowed. If it comes before the loaded flag is
            // set, the window stays without sends and watchers.
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                DocumentRepository documentRepository = _appDataService.DocumentRepository;
                // Null means the repository could not be read. Only the read-failure popup opens
                // and the loaded flag stays false, so no send or watcher starts in this run.
                if (documentRepository == null)
                {
                    ReadJsonFailedAlertHyperlinkUri = HelpCenterUri;
                    ReadJsonkFailedPopupIsOpen = true;
                    ContainerIsShaded = true;
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT repository=null");
                    return;
                }
                // Loading goes on when the service fell back to an earlier readable copy; the
                // popup only informs the user.
                if (_appDataService.LastReadableJsonUsed)
                {
                    LastReadableJsonUsedPopupIsOpen = true;
                    ContainerIsShaded = true;
                }
                // The only setup of the repository: its paths, and the link to this view model, so
                // its counters reach the window.
                documentRepository.PostDeserialisationSetup(_settingsService, _settingsService.GetSettings().BaseDirectory,
                    AppDataService.TempDirectory, this, _driveMappingCacheService);
                // Set after the setup and before FollowObservedFolders, which makes no watchers
                // while it is false. It is volatile so that sends on other threads see it at once.
                _repositoryIsLoaded = true;
                // Send blocks until the rows exist, and the missing-folder queries below need them
                // because they read DirectoryItems.
                OnUiThread(SyncDirectoryItems);
                // If the user switched observation on before loading finished, its watchers are
                // made now and each watched folder is sent once.
                FollowObservedFolders();

                // A subfolder is counted only under a client folder that exists on disk, so a
                // missing client is reported once and not again for each of its subfolders.
                var missingDirectoryItems = DirectoryItems.Where(d => d.ClientFolder.RealityDeviationDirectoryNotAvailable).ToList();
                var missingDirectorySubItems = DirectoryItems.Where(d => !d.ClientFolder.RealityDeviationDirectoryNotAvailable)
                    .SelectMany(d => d.Details).Where(s => s.DocumentTypeSubfolder.RealityDeviationDirectoryNotAvailable).ToList();
                // Replaced on each load, so the lists of an earlier load are dropped.
                DirItemsToChange = new ObservableCollection<DirectoryItem>(missingDirectoryItems);
                DirSubItemsToChange = new ObservableCollection<DirectorySubItem>(missingDirectorySubItems);
                // The alert text names only the first missing client. With two or more,
                // AlertDirectoryMissingIsMoreThanOneMissing is true and the view can show the list
                // instead.
                if (missingDirectoryItems.Count > 0)
                {
                    AlertDirectoryMissingHeader = Properties.Resources.AlertDirectoryMissing_Header;
                    AlertDirectoryMissingIsMoreThanOneMissing = missingDirectoryItems.Count > 1;
                    AlertDirectoryMissingTextSingle = string.Format(Properties.Resources.AlertDirectoryMissing_Text, missingDirectoryItems[0].ClientName);
                    DirItemToChange = missingDirectoryItems[0];
                    SelectedMissingDirectoryItem = missingDirectoryItems[0];
                    DirectoryMissingPopupIsOpen = true;
                    ContainerIsShaded = true;
                }
                // Subfolders work the same way: three missing subfolders set the flag to true, and
                // the text is built from the first one's DisplayName.
                if (missingDirectorySubItems.Count > 0)
                {
                    AlertSubDirectoryMissingHeader = Properties.Resources.AlertDirectoryMissing_Header;
                    AlertSubDirectoryMissingIsMoreThanOneMissing = missingDirectorySubItems.Count > 1;
                    AlertSubDirectoryMissingTextSingle = string.Format(Properties.Resources.AlertDirectoryMissing_Text, missingDirectorySubItems[0].DisplayName);
                    DirSubItemToChange = missingDirectorySubItems[0];
                    SelectedMissingDirectorySubItem = missingDirectorySubItems[0];
                    SubDirectoryMissingPopupIsOpen = true;
                    ContainerIsShaded = true;
                }

                // Counts the legacy folders not yet taken in. The count both offers the migration
                // and serves as the progress total.
                TotalClientCount = (uint)FindLegacyClientDirectories(documentRepository).Length;
                MigrationIsPending = TotalClientCount > 0;
                // The empty-list hint waits while a migration is offered, since migrating fills
                // the list.
                EmptyDataGridPopupIsOpen = DirectoryItems.Count == 0 && !MigrationIsPending;
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT count={DirectoryItems.Count}");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Adds a DirectoryItem for every client folder and a DirectorySubItem for every
        /// document-type subfolder that has none yet, so folders added by the directory dialog or
        /// the migration appear too.
        /// </summary>
        private void SyncDirectoryItems()
        {
            // Iterates a copy of the client folders, so a change to the list does not disturb the
            // loop; folders added meanwhile appear at the next sync.
            foreach (ClientFolder clientFolder in _appDataService.DocumentRepository.ClientFolders.ToList())
            {
                // An existing row is kept as it is; only UpdateDirectoryItem at the end of the
                // loop refreshes it.
                DirectoryItem directoryItem = clientFolder.DirectoryItem;
                if (directoryItem == null)
                {
                    // A folder without a client gets a null name and 0 for both numbers. The
                    // deviation flags are copied as they stand at this moment.
                    directoryItem = new DirectoryItem(clientFolder)
                    {
                        ClientName = clientFolder.Client?.Name,
                        ClientNr = clientFolder.Client?.ClientNumber ?? 0,
                        ConsultantNr = clientFolder.Client?.ConsultantNumber ?? 0,
                        FolderName = clientFolder.FullPath,
                        DoesNotExistInDco = clientFolder.RealityDeviationDcoClientNotAvailable,
                        CannotAccessInDco = clientFolder.RealityDeviationDcoClientNotAccessible,
                        DoesNotExistInFs = clientFolder.RealityDeviationDirectoryNotAvailable,
                        CannotAccessInFs = clientFolder.RealityDeviationDirectoryNotAccessible,
                    };
                    DirectoryItems.Add(directoryItem);
                }
                // Only subfolders without a row get one, so repeated syncs add each subfolder
                // once.
                foreach (DocumentTypeSubfolder subfolder in clientFolder.DocumentTypeSubfolders.Where(s => s.DirectorySubItem == null).ToList())
                {
                    var directorySubItem = new DirectorySubItem
                    {
                        DocumentTypeSubfolder = subfolder,
                        DocumentType = subfolder.DocumentType?.Name,
                        DisplayName = $"{clientFolder.Client?.Name} - {subfolder.DocumentType?.Name}",
                        FolderName = subfolder.FullPath,
                        FolderContainsJob = subfolder.ContainsJob,
                        DoesNotExistInDco = subfolder.RealityDeviationDcoDocumentTypeNotAvailable,
                        CannotAccessInDco = subfolder.RealityDeviationDcoDocumentTypeNotAccessible,
                        DoesNotExistInFs = subfolder.RealityDeviationDirectoryNotAvailable,
                        CannotAccessInFs = subfolder.RealityDeviationDirectoryNotAccessible,
                    };
                    // This link marks the subfolder as shown; without it, each sync would add
                    // another row.
                    subfolder.DirectorySubItem = directorySubItem;
                    // A subfolder added to a client that is already shown joins that client's
                    // existing Details.
                    directoryItem.Details.Add(directorySubItem);
                }
                // Runs for every client folder, new or old, on each sync.
                clientFolder.UpdateDirectoryItem();
            }
        }

        /// <summary>
        /// Called when the directory dialog closes: folders it added are shown (observation has
        /// followed them since the dialog saved the repository).
        /// </summary>
        public void UpdateAutomaticUpload()
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            OnUiThread(SyncDirectoryItems);
            // Unlike loading, this does not take a pending migration into account when it opens
            // the empty-list hint.
            EmptyDataGridPopupIsOpen = DirectoryItems.Count == 0;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }

        public void StartTaskRefreshingDriveMappingCache()
        {
            // Fire and forget: failures are only logged.
            Task.Run(() =>
            {
                try
                {
                    // The cache file lies in a fixed folder below the roaming application-data
                    // folder.
                    string cacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        @"TORDEREL\DATEN\BTTnext\DATA", "DriveMappingCache.json");
                    _driveMappingCacheService.RefreshAndPersistAll(true, cacheFile);
                }
                catch (Exception ex)
                {
                    Logger.Details.Debug($"{GetType().Name}.StartTaskRefreshingDriveMappingCache event=METHOD_ABORT behaviour=IGNORE");
                    Logger.Details.Error(ex, "Ignored Exception");
                }
            });
        }

        /// <summary>
        /// Runs the action directly when no context was captured or the caller is already on the UI
        /// thread; otherwise it waits until the UI thread has run it.
        /// </summary>
        private void OnUiThread(Action action)
        {
            if (_uiContext == null || _uiContext == SynchronizationContext.Current)
            {
                action();
            }
            else
            {
                // Send is synchronous, so a background caller resumes only after the action has
                // run. The UI thread must not be blocked waiting for such a caller at that time.
                _uiContext.Send(_ => action(), null);
            }
        }

        #endregion

        #region migration of a legacy repository

        /// <summary>
        /// Client folders of the legacy repository: folders in the base directory named after a
        /// consultant and client number that the repository does not hold yet.
        /// </summary>
        private string[] FindLegacyClientDirectories(DocumentRepository documentRepository)
        {
            // The base directory is read anew from the settings on each call.
            string baseDirectory = _settingsService.GetSettings().BaseDirectory;
            // Without a configured or existing base directory there is nothing to migrate, so the
            // count is 0 and no migration is offered.
            if (string.IsNullOrEmpty(baseDirectory) || !Directory.Exists(baseDirectory))
            {
                return Array.Empty<string>();
            }
            // Null paths are dropped so that Contains compares only real paths.
            var knownPaths = documentRepository.ClientFolders.Select(c => c.FullPath).Where(p => p != null).ToList();
            // Only direct children are checked, and only the start of the name must match: "12-345
            // Name" and "12-345" qualify, while "12345" and "A12-345" do not. Case is ignored when
            // comparing with known paths, so a known folder with other casing is not offered
            // again.
            return Directory.GetDirectories(baseDirectory)
                .Where(d => LegacyClientDirectoryName.IsMatch(Path.GetFileName(d)))
                .Where(d => !knownPaths.Contains(d, StringComparer.CurrentCultureIgnoreCase))
                .ToArray();
        }

        public void StartTaskMigratingLegacyDocumentRepository()
        {
            // Returns at once; the migration runs on a thread-pool thread and reports its progress
            // through the counters.
            Task.Run(MigrateLegacyDocumentRepository);
        }

        /// <summary>
        /// Takes every legacy client folder into the repository; each of its subfolders becomes the
        /// document-type subfolder named like it. Subfolders without such a document type are listed
        /// in the invalid-document-type popup.
        /// </summary>
        private void MigrateLegacyDocumentRepository()
        {
            // An exception stops the migration where it is. Folders taken in so far stay in
            // memory, but if it happens before the write below, the repository is not saved and
            // MigrationIsPending stays true.
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                DocumentRepository documentRepository = _appDataService.DocumentRepository;
                // The legacy folders are searched again here, so the list matches disk and
                // repository at this moment.
                string[] legacyClientDirectories = FindLegacyClientDirectories(documentRepository);
                // With three folders the progress goes 0, 1, 2, 3 of 3 as clients are done.
                TotalClientCount = (uint)legacyClientDirectories.Length;
                MigrationClientNumber = 0;
                // Fetched once and handed to every FindOrAddClientFolder call.
                Client[] allClients = _dcoUploadService.GetClients();
                var failedPathArr = new List<string>();
                foreach (string legacyClientDirectory in legacyClientDirectories)
                {
                    Match match = LegacyClientDirectoryName.Match(Path.GetFileName(legacyClientDirectory));
                    // The groups are the leading digits before and after the hyphen, as strings:
                    // "12-345 Name" gives "12" and "345".
                    ClientFolder clientFolder = documentRepository.FindOrAddClientFolder(allClients, match.Groups[1].Value, match.Groups[2].Value, legacyClientDirectory);
                    // A client the upload service lacks gets an empty list, so each of its
                    // subfolders is matched against nothing.
                    DocumentType[] documentTypes = clientFolder.RealityDeviationDcoClientNotAvailable
                        ? Array.Empty<DocumentType>()
                        : _dcoUploadService.GetDocumentTypes(clientFolder.Client);
                    // If the folder vanished since the search, this throws and the migration stops
                    // as described above.
                    foreach (string subDirectory in Directory.GetDirectories(legacyClientDirectory))
                    {
                        // The subfolder's name is the document-type name it is matched by.
                        string category = Path.GetFileName(subDirectory);
                        // A second folder of a document type the client already has is taken as a
                        // further subfolder of that type.
                        bool ambigousMigration = clientFolder.DocumentTypeSubfolders.Any(s =>
                            string.Equals(s.DocumentType?.Name, category, StringComparison.CurrentCultureIgnoreCase) &&
                            !string.Equals(s.FullPath, subDirectory, StringComparison.CurrentCultureIgnoreCase));
                        // failedPathArr is handed to each call and listed in the popup afterwards.
                        clientFolder.FindOrAddDocumentTypeSubfolder(documentTypes, category, subDirectory, false, ambigousMigration, failedPathArr);
                    }
                    // Counts each client processed, whether or not its subfolders matched.
                    MigrationClientNumber++;
                }
                // Rows for the migrated folders appear before the repository is written.
                OnUiThread(SyncDirectoryItems);
                _appDataService.WriteDocumentRepositoryCarefully(this);
                MigrationIsPending = false;
                EmptyDataGridPopupIsOpen = DirectoryItems.Count == 0;
                // Replaced even when empty, so the list of an earlier run does not linger.
                FailedMigrationPathArr = new ObservableCollection<string>(failedPathArr);
                if (failedPathArr.Count > 0)
                {
                    InvalidBelegtypDuringMigrationPopupIsOpen = true;
                    ContainerIsShaded = true;
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT migrated={MigrationClientNumber} failed={failedPathArr.Count}");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        #endregion

        #region sending, observation, cancelling

        /// <summary>
        /// Sends the files of every document-type subfolder; a caller's token ends a run between
        /// two subfolders.
        /// </summary>
        public void TrySendAllDocuments(CancellationToken? cancellationToken = null)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // Copies of both lists are iterated, so folders added or removed during a long run
                // do not disturb the loop.
                foreach (ClientFolder clientFolder in _appDataService.DocumentRepository.ClientFolders.ToList())
                {
                    foreach (DocumentTypeSubfolder subfolder in clientFolder.DocumentTypeSubfolders.ToList())
                    {
                        // Checked only before each subfolder; a subfolder already handed on is not
                        // stopped. With no token the run always covers every subfolder.
                        if (cancellationToken?.IsCancellationRequested == true)
                        {
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT canceled=true");
                            return;
                        }
                        // Each subfolder gets a fresh control block of its own.
                        TrySendOneDocumentTypeSubfolder(subfolder, new PackagedUploadControlBlock());
                    }
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Sends only the subfolders of the given rows. It takes no token, so every given row is
        /// covered.
        /// </summary>
        public void TrySendAllDocumentsOfSomeDirectoryItems(DirectoryItem[] directoryItems)
        {
            foreach (DirectoryItem directoryItem in directoryItems)
            {
                foreach (DocumentTypeSubfolder subfolder in directoryItem.ClientFolder.DocumentTypeSubfolders.ToList())
                {
                    TrySendOneDocumentTypeSubfolder(subfolder, new PackagedUploadControlBlock());
                }
            }
        }

        /// <summary>
        /// Hands the names of the files lying in the subfolder to the upload pipeline, which skips
        /// those already in progress.
        /// </summary>
        public void TrySendOneDocumentTypeSubfolder(DocumentTypeSubfolder documentTypeSubfolder, PackagedUploadControlBlock packagedUploadControlBlock)
        {
            // Every failure, from listing to handing over, is logged and ignored, so one bad
            // subfolder does not stop the callers' loops.
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY fullPath={documentTypeSubfolder.FullPath}");
                // Every send comes here: nothing goes before the repository is loaded, nor while
                // the must-update date has passed.
                if (!_repositoryIsLoaded || ExpiryDateExceeded)
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT repositoryIsLoaded={_repositoryIsLoaded} expiryDateExceeded={ExpiryDateExceeded}");
                    return;
                }
                // One send of a subfolder at a time (observation's events, the user's sends), so a
                // file is taken into progress once.
                lock (documentTypeSubfolder)
                {
                    // A listing that yields null counts as no files.
                    string[] files = _driveMappingCacheService.DirectoryGetFiles(documentTypeSubfolder.FullPath) ?? Array.Empty<string>();
                    // The steps a zip's entries take (DocumentInProgress): system and excluded files
                    // stay in the folder, a package keeps the order of the settings, and names with
                    // invalid characters are renamed.
                    string[] fileNames = FilterUtils.FilterAcceptedFileNames(files, _appSettings.ExcludedFileNamesStartWithOneOf);
                    // The order depends on the parent client folder's RealPackageMode and on the
                    // folder path.
                    fileNames = FilterUtils.SortFileNames(fileNames, documentTypeSubfolder.Parent.RealPackageMode, documentTypeSubfolder.FullPath);
                    // This step gets the full listing beside the accepted names.
                    fileNames = FilterUtils.RenameFilenameWithInvalidCharacters(files.ToList(), fileNames.ToList(), documentTypeSubfolder);
                    // A file deleted after its upload since the listing would be taken up again as
                    // a new document, since its earlier one is then done; only files still there go.
                    fileNames = fileNames.Where(f => File.Exists(_driveMappingCacheService.TryBuildToughPath(Path.Combine(documentTypeSubfolder.FullPath, f)))).ToArray();
                    // Called even when no name is left, with an empty array.
                    _directoryService.TransferImmediate(documentTypeSubfolder, fileNames, packagedUploadControlBlock);
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT count={fileNames.Length}");
                }
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// While observation is on, every file that appears in a document-type subfolder sends that
        /// subfolder; what lies in the folders is sent when observation starts. A cancelled file
        /// stays until the user sends again or another file appears beside it.
        /// </summary>
        public void StartObservation()
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            ObservationStarted = true;
            FollowObservedFolders();
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }

        /// <summary>
        /// While observation is on, every document-type subfolder of the loaded repository has a
        /// watcher at the path the upload uses; a folder watched anew (observation started, the
        /// repository loaded, a folder added or repointed) is sent once. Watchers of removed or
        /// repointed folders, and all of them once observation is off, are disposed. Called again
        /// whenever the repository is written, as it is after every change of its folders.
        /// </summary>
        public void FollowObservedFolders()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY observationStarted={ObservationStarted}");
                // Serializes callers on different threads (loading, the switch, writes of the
                // repository), since the dictionary is not thread-safe.
                lock (_observedFolders)
                {
                    // With observation off or nothing loaded, the wanted set is empty and the next
                    // loop disposes every watcher. Otherwise every subfolder maps to the path the
                    // upload uses.
                    Dictionary<DocumentTypeSubfolder, string> paths = (ObservationStarted && _repositoryIsLoaded
                            ? _appDataService.DocumentRepository.ClientFolders.SelectMany(c => c.DocumentTypeSubfolders)
                            : Enumerable.Empty<DocumentTypeSubfolder>())
                        .ToDictionary(s => s, s => _driveMappingCacheService.TryBuildToughPath(s.FullPath));
                    // A watcher is removed when its subfolder is no longer wanted or its path has
                    // changed. For an unwanted subfolder GetValueOrDefault gives null, which never
                    // equals a watcher's Path. A subfolder repointed to another drive letter, for
                    // example, loses its watcher here and gets a new one below with a fresh send.
                    // ToList lets the loop remove entries.
                    foreach (var (subfolder, watcher) in _observedFolders.Where(o => paths.GetValueOrDefault(o.Key) != o.Value.Path).ToList())
                    {
                        watcher.Dispose();
                        _observedFolders.Remove(subfolder);
                    }
                    // A folder missing on disk gets no watcher, since FileSystemWatcher would
                    // throw for it; the next call tries again.
                    foreach (var (subfolder, path) in paths.Where(p => !_observedFolders.ContainsKey(p.Key) && Directory.Exists(p.Value)))
                    {
                        // Captures this iteration's subfolder. Its EventArgs parameter lets one
                        // function serve both Created and Renamed, whose events arrive on
                        // thread-pool threads.
                        void Send(object sender, EventArgs e) => TrySendOneDocumentTypeSubfolder(subfolder, new PackagedUploadControlBlock());
                        // Only file-name changes are reported: a file created or renamed into
                        // place sends the folder, but a write into an existing file does not.
                        var watcher = new FileSystemWatcher(path) { NotifyFilter = NotifyFilters.FileName };
                        watcher.Created += Send;
                        watcher.Renamed += Send;
                        // Raising starts only after both handlers are attached.
                        watcher.EnableRaisingEvents = true;
                        _observedFolders[subfolder] = watcher;
                        // The first send runs on the thread pool, outside this lock, and sends
                        // what already lay in the folder; its arguments are unused.
                        Task.Run(() => Send(null, null));
                    }
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT count={_observedFolders.Count}");
                }
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Only clears the flag, and its setter disposes the watchers. Uploads already under way
        /// are not cancelled here.
        /// </summary>
        public void StopObservation()
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            ObservationStarted = false;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }

        private bool _observationStarted;
        /// <summary>
        /// Bound two-way to the observation switch, so switching it off here or in the window
        /// ends the observation.
        /// </summary>
        public bool ObservationStarted
        {
            get => _observationStarted;
            set
            {
                // Watchers are disposed only on a change to false. Setting true makes none by
                // itself; they come with the next FollowObservedFolders call, which
                // StartObservation makes at once.
                if (Set(ref _observationStarted, value) && !value)
                {
                    FollowObservedFolders();
                }
            }
        }

        /// <summary>
        /// Does nothing when no repository was read.
        /// </summary>
        public void TryCancelAllUploadingDocumentsByUser()
        {
            _appDataService.DocumentRepository?.TryCancelAllUploadingDocumentsByUser();
        }

        /// <summary>
        /// Used on logout; it also does nothing without a repository.
        /// </summary>
        public void TryCancelAllUploadingDocumentsByLogout()
        {
            _appDataService.DocumentRepository?.TryCancelAllUploadingDocumentsByLogout();
        }

        /// <summary>
        /// Failures while resetting are logged and ignored.
        /// </summary>
        public void TryResetFolderStatistics()
        {
            try
            {
                _appDataService.DocumentRepository?.ResetFolderStatistics();
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Closes the error alerts of the previous run and empties their lists.
        /// </summary>
        public void ResetErrorAlerts()
        {
            // The flags are cleared on the calling thread, while the bound lists are emptied on
            // the UI thread.
            JobImportProtocolErrorAlertIsOpen = false;
            JobImportProtocolMoreErrorsAlertIsOpen = false;
            DuplicateErrorAlertIsOpen = false;
            DuplicateMoreErrorsAlertIsOpen = false;
            NeuePersonalakteErrorAlertIsOpen = false;
            BelegeNextErrorAlertIsOpen = false;
            OnUiThread(() =>
            {
                ImportProtocolErrors.Clear();
                DuplicateErrors.Clear();
                FailedNeuePersonalakteUploads.Clear();
                FailedBelegeNextUploads.Clear();
            });
            // These Was... flags are set by the IsUploadWith... setters, and in this class only
            // this method clears them.
            WasUploadWithErrors = false;
            WasUploadWithWarnings = false;
        }

        /// <summary>
        /// Public way in for a value whose setter is private; the value is taken as given.
        /// </summary>
        public void SetDynamicUploadFlowThreadCount(int value)
        {
            DynamicUploadFlowThreadCount = value;
        }

        public void SetDynamicUploadFlowThreadCountForFilesInZip(int value)
        {
            DynamicUploadFlowThreadCountForFilesInZip = value;
        }

        /// <summary>
        /// Set through the two methods above, so the view can bind to them.
        /// </summary>
        private int _dynamicUploadFlowThreadCount;
        public int DynamicUploadFlowThreadCount { get => _dynamicUploadFlowThreadCount; private set => Set(ref _dynamicUploadFlowThreadCount, value); }
        private int _dynamicUploadFlowThreadCountForFilesInZip;
        public int DynamicUploadFlowThreadCountForFilesInZip { get => _dynamicUploadFlowThreadCountForFilesInZip; private set => Set(ref _dynamicUploadFlowThreadCountForFilesInZip, value); }

        #endregion

        #region login

        /// <summary>
        /// Logs in through the upload service in the background; the pending popup shows while the
        /// browser login runs. The login state follows from the service.
        /// </summary>
        public void StartTaskUserLogin(bool isInitialLogin = false, bool credentialWasRestored = false, bool isApplicationStartup = false)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY isInitialLogin={isInitialLogin} credentialWasRestored={credentialWasRestored} isApplicationStartup={isApplicationStartup}");
            // Returns at once; the login runs on a thread-pool thread.
            Task.Run(() =>
            {
                try
                {
                    // Stays closed when a credential was restored and opens otherwise.
                    AuthenticationIsPendingPopupIsOpen = !credentialWasRestored;
                    _dcoUploadService.TryLoginAndInitializeHttpClient(credentialWasRestored);
                    // Read after the attempt, so a failed attempt reports logged out and stops
                    // observation if it was running.
                    ChangeUserLoginState(_dcoUploadService.IsLoggedIn);
                }
                catch (Exception ex)
                {
                    Logger.Details.Debug($"{GetType().Name}.StartTaskUserLogin event=METHOD_ABORT behaviour=IGNORE");
                    Logger.Details.Error(ex, "Ignored Exception");
                }
                finally
                {
                    // Closed in finally, so a failing login leaves no pending popup behind.
                    AuthenticationIsPendingPopupIsOpen = false;
                }
            });
        }

        /// <summary>
        /// A login turns observation on when the user left it on; a logout ends it but keeps that
        /// wish for the next login.
        /// </summary>
        public void ChangeUserLoginState(bool isLoggedIn)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY isLoggedIn={isLoggedIn}");
            UserIsLoggedIn = isLoggedIn;
            // TurnOnAutomaticUploadOnLogin is the kept wish, and a logout does not clear it. A
            // login with the wish set and observation off starts observation. A logout with
            // observation on stops it, and the next login starts it again.
            if (isLoggedIn && TurnOnAutomaticUploadOnLogin && !ObservationStarted)
            {
                StartObservation();
            }
            else if (!isLoggedIn && ObservationStarted)
            {
                StopObservation();
            }
        }

        /// <summary>
        /// e.Item1 is the user name, null on logout, and e.Item2 is the reason. "token-timed-out"
        /// opens the automatic-logout popup, and "invalid-token" or "invalid-grant" opens the
        /// unexpected-logout popup. Any other logout reason changes the state silently.
        /// </summary>
        private void AppDataService_CurrentlyLoggedInDcoUserName(object sender, Tuple<string, string> e)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY user={e.Item1} reason={e.Item2}");
            ChangeUserLoginState(e.Item1 != null);
            if (e.Item1 == null && e.Item2 == "token-timed-out")
            {
                AutomaticLogoutPopupIsOpen = true;
                ContainerIsShaded = true;
            }
            else if (e.Item1 == null && (e.Item2 == "invalid-token" || e.Item2 == "invalid-grant"))
            {
                UnexpectedLogoutPopupIsOpen = true;
                ContainerIsShaded = true;
            }
        }

        // Error codes of the OIDC specification; any other error opens the alert with the help link.
        private static readonly string[] KnownOidcErrors =
        {
            "access_denied", "invalid_request", "unauthorized_client", "unsupported_response_type", "invalid_scope",
            "server_error", "temporarily_unavailable", "login_required", "consent_required", "interaction_required", "invalid_grant",
        };

        /// <summary>
        /// The match is exact and case-sensitive: "access_denied" opens the plain popup, while
        /// "Access_Denied" or null opens the one with the help link. The hyperlink texts are set
        /// only in that second case.
        /// </summary>
        private void DcoUploadService_CurrentlyOccuredOidcError(object sender, string error)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY error={error}");
            OidcErrorText1 = "Die Anmeldung ist fehlgeschlagen.";
            OidcErrorText2 = $"Fehler: {error}. ";
            if (KnownOidcErrors.Contains(error))
            {
                OidcErrorPopupIsOpen = true;
            }
            else
            {
                OidcErrorHyperlinkUri = HelpCenterUri;
                OidcErrorHyperlinkText = "Hilfe";
                OidcErrorPopupWithHyperlinkIsOpen = true;
            }
            ContainerIsShaded = true;
        }

        #endregion

        #region updates and must-update date

        /// <summary>
        /// Computed on every use, below the roaming application-data folder. The setup result, the
        /// waiting-version file and the setup files are looked for here.
        /// </summary>
        private static string InstallFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"TORDEREL\INSTALL\GALDAVIKNext");

        /// <summary>
        /// Runs one check at once on a thread-pool thread; later checks come from the monitoring
        /// loop.
        /// </summary>
        public void StartTaskCheckingOnSoftwareUpdates()
        {
            Task.Run(CheckOnSoftwareUpdates);
        }

        public void TryStartNewVersionMonitoringTask()
        {
            // The loop runs for the life of the process. CheckOnSoftwareUpdates catches its own
            // exceptions, so one failed check does not end it.
            if (_newVersionMonitoringTask == null)
            {
                _newVersionMonitoringTask = Task.Run(async () =>
                {
                    while (true)
                    {
                        await Task.Delay(MonitoringInterval);
                        CheckOnSoftwareUpdates();
                    }
                });
            }
        }

        /// <summary>
        /// Downloads a newer version into the install folder, then opens the popups that the files
        /// there call for.
        /// </summary>
        private void CheckOnSoftwareUpdates()
        {
            try
            {
                // The download comes first so that EvaluateInstallFolder sees the files just
                // placed.
                _directoryService.CheckIfNewVersionExistsAndDownload(_appDataService.DocumentRepository, NormalizedInstalledVersion);
                EvaluateInstallFolder(DateTime.Now);
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// GALDAVIKSetupResult.txt holds the exit code of the last setup (0 = success) until the
        /// user dismisses its popup. GALDAVIKNdv.txt names the version waiting there: as
        /// Belegtransfer5.exe ready to install, or as Belegtransfer5.txt when only an administrator
        /// can install it.
        /// </summary>
        private void EvaluateInstallFolder(DateTime now)
        {
            string setupResultFile = Path.Combine(InstallFolder, "GALDAVIKSetupResult.txt");
            if (File.Exists(setupResultFile))
            {
                // When the result is first taken in (its popup not yet open) the setup is over and
                // GALDAVIKNdv.txt no longer names a waiting setup: without it the next check downloads
                // again whatever is newer than the installed version, e.g. after a failed setup.
                if (!UpdateSucceededPopupIsOpen && !UpdateFailedPopupIsOpen)
                {
                    UpdateUtil.ClearInstallFolder();
                }
                // Success only when the trimmed content is exactly "0"; "1" or any other text
                // counts as failure.
                bool succeeded = File.ReadAllText(setupResultFile).Trim() == "0";
                UpdateSucceededPopupIsOpen = succeeded;
                UpdateFailedPopupIsOpen = !succeeded;
                ContainerIsShaded = true;
            }
            // A null RemindMeAfter7DaysDateTime never holds the popup back, because a comparison
            // with null is false. A reminder set a week ahead, by contrast, keeps the popup closed
            // until then.
            if (UpdatePopupWasAlreadyShown || now < RemindMeAfter7DaysDateTime)
            {
                return;
            }
            string downloadedVersionFile = Path.Combine(InstallFolder, "GALDAVIKNdv.txt");
            // Only a waiting version newer than the installed one counts; an equal or older one,
            // such as the one just installed, opens nothing.
            if (!File.Exists(downloadedVersionFile) ||
                UpdateUtil.CompareNormalizedVersions(File.ReadAllText(downloadedVersionFile).Trim(), NormalizedInstalledVersion) <= 0)
            {
                return;
            }
            // A ready setup opens an update popup; the text marker alone opens the popup saying an
            // update may be available.
            if (File.Exists(Path.Combine(InstallFolder, "Belegtransfer5.exe")))
            {
                // A machine-wide installation without a user installation gets its own popup.
                if (CommonVars.Instance.MachineInstallationFound && !CommonVars.Instance.UserInstallationFound)
                {
                    UpdateMachineAvailablePopupIsOpen = true;
                }
                else
                {
                    UpdateAvailablePopupIsOpen = true;
                }
                ContainerIsShaded = true;
            }
            else if (File.Exists(Path.Combine(InstallFolder, "Belegtransfer5.txt")))
            {
                UpdatePotentiallyAvailablePopupIsOpen = true;
                ContainerIsShaded = true;
            }
        }

        public void StartInitialExpiryDateEvaluation()
        {
            // Runs once on a thread-pool thread with the current time.
            Task.Run(() => EvaluateExpiryDate(DateTime.Now));
        }

        public void TryStartExpiryDateEvaluationMonitoringTask()
        {
            if (_expiryDateMonitoringTask == null)
            {
                // Same pattern as the version loop: the first evaluation comes one interval after
                // start, then one every interval. EvaluateExpiryDate catches its own exceptions,
                // so the loop goes on.
                _expiryDateMonitoringTask = Task.Run(async () =>
                {
                    while (true)
                    {
                        await Task.Delay(MonitoringInterval);
                        EvaluateExpiryDate(DateTime.Now);
                    }
                });
            }
        }

        /// <summary>
        /// A newer version than the installed one may carry a must-update date. Once it has passed,
        /// the program is locked (ExpiryDateExceeded) until that version is installed; before that,
        /// a notice asks for the update unless the user postponed it.
        /// </summary>
        private void EvaluateExpiryDate(DateTime now)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // Chooses the application id by the same machine-versus-user test as
                // EvaluateInstallFolder.
                string applicationId = CommonVars.Instance.MachineInstallationFound && !CommonVars.Instance.UserInstallationFound ? "bttnm6" : "bttn6";
                LatestVersionInfo versionInfo = _softwareUpdateService.GetLatestVersionInfo(applicationId);
                // A restricted version replaces the general one only when the service returns one
                // that is Activated; otherwise the general version's date applies.
                if (UpdateUtil.IsFurtherRestrictedUpdateAvailable(versionInfo))
                {
                    // The query carries what UpdateUtil.GetAllCsBnrs gathers from the repository.
                    RestrictedVersionInfo restrictedVersionInfo = _softwareUpdateService.GetRestrictedVersionInfo(applicationId, UpdateUtil.GetAllCsBnrs(_appDataService.DocumentRepository));
                    if (restrictedVersionInfo != null && restrictedVersionInfo.Activated)
                    {
                        versionInfo = restrictedVersionInfo;
                    }
                }
                // Ends quietly unless the version is newer and its date parses. The date is tried
                // first exactly as "dd.MM.yyyy HH:mm:ss", then by the invariant culture's general
                // rules; a null or unparsable date means there is no must-update date.
                if (!UpdateUtil.IsNewVersion(versionInfo, NormalizedInstalledVersion) ||
                    !DateTime.TryParseExact(versionInfo.MustUpdateDate, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime mustUpdateDate) &&
                    !DateTime.TryParse(versionInfo.MustUpdateDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out mustUpdateDate))
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT mustUpdateDate=none");
                    return;
                }
                // Whether the setup already lies in the install folder decides which popup of each
                // pair opens and whether the update button is enabled.
                bool setupIsDownloaded = File.Exists(Path.Combine(InstallFolder, "Belegtransfer5.exe"));
                // Sending is already locked at the due instant itself. This method only ever sets
                // ExpiryDateExceeded and never clears it.
                if (now >= mustUpdateDate)
                {
                    ExpiryDateExceeded = true;
                    MainUpdateAvailableTextBlockExpiryDateExceeded =
                        $"Die Version {versionInfo.ReadableVersion} musste bis zum {mustUpdateDate:dd.MM.yyyy} installiert werden. Bis zur Installation können keine Belege übertragen werden.";
                    ExpiresDateExceededUpdateButtonIsEnabled = setupIsDownloaded;
                    ExpiryDateExceededPopupIsOpen = setupIsDownloaded;
                    ExpiryDateExceededUpdatePotentiallyAvailablePopupIsOpen = !setupIsDownloaded;
                    ContainerIsShaded = true;
                }
                else if (!UpdatePopupWasAlreadyShown && !(now < RemindMeAfter7DaysDateTime))
                {
                    MainUpdateAvailableTextBlockExpiryDateExists =
                        $"Bitte installieren Sie die Version {versionInfo.ReadableVersion} bis zum {mustUpdateDate:dd.MM.yyyy}.";
                    ExpiryDateExistsPopupIsOpen = setupIsDownloaded;
                    ExpiryDateExistsUpdatePotentiallyAvailablePopupIsOpen = !setupIsDownloaded;
                    ContainerIsShaded = true;
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT mustUpdateDate={mustUpdateDate} exceeded={ExpiryDateExceeded}");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        #endregion

        #region tray

        private NotifyIcon _notifyIcon;
        /// <summary>
        /// Created on first use, which is the window's SourceInitialized.
        /// </summary>
        public NotifyIcon NotifyIcon
        {
            // ??= creates the icon on the first get; after it is set to null, the next get creates
            // a new one.
            get => _notifyIcon ??= new NotifyIcon();
            set => _notifyIcon = value;
        }

        #endregion

        #region properties

        /// <summary>
        /// Read from the settings on each get. The folder wizard reads it through the repository's
        /// view model and takes false when there is none.
        /// </summary>
        public bool IsStaticJobDetection => JobDetermination.IsStatic(_appSettings.JobDetection);

        private bool _oneOrMoreDetailsVisible;
        public bool OneOrMoreDetailsVisible { get => _oneOrMoreDetailsVisible; private set => Set(ref _oneOrMoreDetailsVisible, value); }

        public void RefreshOneOreMoreDetailsVisible(bool detailsVisible)
        {
            OneOrMoreDetailsVisible = detailsVisible;
        }

        private bool _isUploadWithWarnings;
        /// <summary>
        /// Raising it to true also sets WasUploadWithWarnings, which stays true when this flag
        /// drops back. True followed by false leaves the Was flag true until ResetErrorAlerts.
        /// </summary>
        public bool IsUploadWithWarnings
        {
            get => _isUploadWithWarnings;
            set { if (Set(ref _isUploadWithWarnings, value) && value) WasUploadWithWarnings = true; }
        }
        private bool _isUploadWithErrors;
        /// <summary>
        /// Pairs with WasUploadWithErrors in the same way for errors.
        /// </summary>
        public bool IsUploadWithErrors
        {
            get => _isUploadWithErrors;
            set { if (Set(ref _isUploadWithErrors, value) && value) WasUploadWithErrors = true; }
        }

        private string _folderState; public string FolderState { get => _folderState; set => Set(ref _folderState, value); }
        private bool _uploadPending; public bool UploadPending { get => _uploadPending; set => Set(ref _uploadPending, value); }
        private double _uploadProgressPerCent; public double UploadProgressPerCent { get => _uploadProgressPerCent; set => Set(ref _uploadProgressPerCent, value); }
        private uint _uploadCountWithErrors; public uint UploadCountWithErrors { get => _uploadCountWithErrors; set => Set(ref _uploadCountWithErrors, value); }
        private uint _uploadCountWithWarnings; public uint UploadCountWithWarnings { get => _uploadCountWithWarnings; set => Set(ref _uploadCountWithWarnings, value); }
        private bool _wasUploadWithWarnings; public bool WasUploadWithWarnings { get => _wasUploadWithWarnings; set => Set(ref _wasUploadWithWarnings, value); }
        private bool _wasUploadWithErrors; public bool WasUploadWithErrors { get => _wasUploadWithErrors; set => Set(ref _wasUploadWithErrors, value); }
        private bool _isUploadWithWarningsAndErrors; public bool IsUploadWithWarningsAndErrors { get => _isUploadWithWarningsAndErrors; set => Set(ref _isUploadWithWarningsAndErrors, value); }
        private bool _updateAvailablePopupIsOpen; public bool UpdateAvailablePopupIsOpen { get => _updateAvailablePopupIsOpen; set => Set(ref _updateAvailablePopupIsOpen, value); }
        private bool _updatePotentiallyAvailablePopupIsOpen; public bool UpdatePotentiallyAvailablePopupIsOpen { get => _updatePotentiallyAvailablePopupIsOpen; set => Set(ref _updatePotentiallyAvailablePopupIsOpen, value); }
        private bool _adjustedFoldernamePopupIsOpen; public bool AdjustedFoldernamePopupIsOpen { get => _adjustedFoldernamePopupIsOpen; set => Set(ref _adjustedFoldernamePopupIsOpen, value); }
        private bool _updateMachineAvailablePopupIsOpen; public bool UpdateMachineAvailablePopupIsOpen { get => _updateMachineAvailablePopupIsOpen; set => Set(ref _updateMachineAvailablePopupIsOpen, value); }
        private bool _updateSucceededPopupIsOpen; public bool UpdateSucceededPopupIsOpen { get => _updateSucceededPopupIsOpen; set => Set(ref _updateSucceededPopupIsOpen, value); }
        private bool _updateFailedPopupIsOpen; public bool UpdateFailedPopupIsOpen { get => _updateFailedPopupIsOpen; set => Set(ref _updateFailedPopupIsOpen, value); }
        private bool _strongCryptoCheckFailedPopupIsOpen; public bool StrongCryptoCheckFailedPopupIsOpen { get => _strongCryptoCheckFailedPopupIsOpen; set => Set(ref _strongCryptoCheckFailedPopupIsOpen, value); }
        private bool _readJsonkFailedPopupIsOpen; public bool ReadJsonkFailedPopupIsOpen { get => _readJsonkFailedPopupIsOpen; set => Set(ref _readJsonkFailedPopupIsOpen, value); }
        private bool _lastReadableJsonUsedPopupIsOpen; public bool LastReadableJsonUsedPopupIsOpen { get => _lastReadableJsonUsedPopupIsOpen; set => Set(ref _lastReadableJsonUsedPopupIsOpen, value); }
        private bool _repoJsonSaveFailedPopupIsOpen; public bool RepoJsonSaveFailedPopupIsOpen { get => _repoJsonSaveFailedPopupIsOpen; set => Set(ref _repoJsonSaveFailedPopupIsOpen, value); }
        private bool _securityProtocolCheckFailedPopupIsOpen; public bool SecurityProtocolCheckFailedPopupIsOpen { get => _securityProtocolCheckFailedPopupIsOpen; set => Set(ref _securityProtocolCheckFailedPopupIsOpen, value); }
        private bool _operatingSystemNotSupportedPopupIsOpen; public bool OperatingSystemNotSupportedPopupIsOpen { get => _operatingSystemNotSupportedPopupIsOpen; set => Set(ref _operatingSystemNotSupportedPopupIsOpen, value); }
        private bool _folderDoesNotExistPopupIsOpen; public bool FolderDoesNotExistPopupIsOpen { get => _folderDoesNotExistPopupIsOpen; set => Set(ref _folderDoesNotExistPopupIsOpen, value); }
        private bool _stockDoesNotExistPopupIsOpen; public bool StockDoesNotExistPopupIsOpen { get => _stockDoesNotExistPopupIsOpen; set => Set(ref _stockDoesNotExistPopupIsOpen, value); }
        private bool _directoryMissingPopupIsOpen; public bool DirectoryMissingPopupIsOpen { get => _directoryMissingPopupIsOpen; set => Set(ref _directoryMissingPopupIsOpen, value); }
        private bool _subDirectoryMissingPopupIsOpen; public bool SubDirectoryMissingPopupIsOpen { get => _subDirectoryMissingPopupIsOpen; set => Set(ref _subDirectoryMissingPopupIsOpen, value); }
        private bool _expiryDateExceededPopupIsOpen; public bool ExpiryDateExceededPopupIsOpen { get => _expiryDateExceededPopupIsOpen; set => Set(ref _expiryDateExceededPopupIsOpen, value); }
        private bool _expiresDateExceededUpdateButtonIsEnabled; public bool ExpiresDateExceededUpdateButtonIsEnabled { get => _expiresDateExceededUpdateButtonIsEnabled; set => Set(ref _expiresDateExceededUpdateButtonIsEnabled, value); }
        private bool _expiryDateExistsPopupIsOpen; public bool ExpiryDateExistsPopupIsOpen { get => _expiryDateExistsPopupIsOpen; set => Set(ref _expiryDateExistsPopupIsOpen, value); }
        private bool _expiryDateExceededUpdatePotentiallyAvailablePopupIsOpen; public bool ExpiryDateExceededUpdatePotentiallyAvailablePopupIsOpen { get => _expiryDateExceededUpdatePotentiallyAvailablePopupIsOpen; set => Set(ref _expiryDateExceededUpdatePotentiallyAvailablePopupIsOpen, value); }
        private bool _expiryDateExistsUpdatePotentiallyAvailablePopupIsOpen; public bool ExpiryDateExistsUpdatePotentiallyAvailablePopupIsOpen { get => _expiryDateExistsUpdatePotentiallyAvailablePopupIsOpen; set => Set(ref _expiryDateExistsUpdatePotentiallyAvailablePopupIsOpen, value); }
        private bool _automaticLogoutPopupIsOpen; public bool AutomaticLogoutPopupIsOpen { get => _automaticLogoutPopupIsOpen; set => Set(ref _automaticLogoutPopupIsOpen, value); }
        private bool _unexpectedLogoutPopupIsOpen; public bool UnexpectedLogoutPopupIsOpen { get => _unexpectedLogoutPopupIsOpen; set => Set(ref _unexpectedLogoutPopupIsOpen, value); }
        private bool _oidcErrorPopupIsOpen; public bool OidcErrorPopupIsOpen { get => _oidcErrorPopupIsOpen; set => Set(ref _oidcErrorPopupIsOpen, value); }
        private bool _invalidBelegtypDuringMigrationPopupIsOpen; public bool InvalidBelegtypDuringMigrationPopupIsOpen { get => _invalidBelegtypDuringMigrationPopupIsOpen; set => Set(ref _invalidBelegtypDuringMigrationPopupIsOpen, value); }
        private bool _invalidBelegtypDuringCreationPopupIsOpen; public bool InvalidBelegtypDuringCreationPopupIsOpen { get => _invalidBelegtypDuringCreationPopupIsOpen; set => Set(ref _invalidBelegtypDuringCreationPopupIsOpen, value); }
        /// <summary>
        /// Filled by the folder wizard when subfolders could not be created, together with opening
        /// its popup.
        /// </summary>
        private ObservableCollection<string> _failedCreationPathArr = new(); public ObservableCollection<string> FailedCreationPathArr { get => _failedCreationPathArr; set => Set(ref _failedCreationPathArr, value); }
        /// <summary>
        /// Replaced at the end of each migration.
        /// </summary>
        private ObservableCollection<string> _failedMigrationPathArr = new(); public ObservableCollection<string> FailedMigrationPathArr { get => _failedMigrationPathArr; set => Set(ref _failedMigrationPathArr, value); }
        private ObservableCollection<string> _failedNeuePersonalakteUploads = new(); public ObservableCollection<string> FailedNeuePersonalakteUploads { get => _failedNeuePersonalakteUploads; set => Set(ref _failedNeuePersonalakteUploads, value); }
        private string _selectedFailedNeuePersonalakteUpload; public string SelectedFailedNeuePersonalakteUpload { get => _selectedFailedNeuePersonalakteUpload; set => Set(ref _selectedFailedNeuePersonalakteUpload, value); }
        private ObservableCollection<string> _failedBelegeNextUploads = new(); public ObservableCollection<string> FailedBelegeNextUploads { get => _failedBelegeNextUploads; set => Set(ref _failedBelegeNextUploads, value); }
        private string _selectedFailedBelegeNexUpload; public string SelectedFailedBelegeNexUpload { get => _selectedFailedBelegeNexUpload; set => Set(ref _selectedFailedBelegeNexUpload, value); }
        private bool _alertFailedBelegeNexUploadMoreThanOneFailed; public bool AlertFailedBelegeNexUploadMoreThanOneFailed { get => _alertFailedBelegeNexUploadMoreThanOneFailed; set => Set(ref _alertFailedBelegeNexUploadMoreThanOneFailed, value); }
        private string _alertFailedBelegeNexUploadTextSingle; public string AlertFailedBelegeNexUploadTextSingle { get => _alertFailedBelegeNexUploadTextSingle; set => Set(ref _alertFailedBelegeNexUploadTextSingle, value); }
        private bool _neuePersonalakteErrorAlertIsOpen; public bool NeuePersonalakteErrorAlertIsOpen { get => _neuePersonalakteErrorAlertIsOpen; set => Set(ref _neuePersonalakteErrorAlertIsOpen, value); }
        private bool _belegeNextErrorAlertIsOpen; public bool BelegeNextErrorAlertIsOpen { get => _belegeNextErrorAlertIsOpen; set => Set(ref _belegeNextErrorAlertIsOpen, value); }
        private bool _oidcErrorPopupWithHyperlinkIsOpen; public bool OidcErrorPopupWithHyperlinkIsOpen { get => _oidcErrorPopupWithHyperlinkIsOpen; set => Set(ref _oidcErrorPopupWithHyperlinkIsOpen, value); }
        private bool _jobImportProtocolErrorAlertIsOpen; public bool JobImportProtocolErrorAlertIsOpen { get => _jobImportProtocolErrorAlertIsOpen; set => Set(ref _jobImportProtocolErrorAlertIsOpen, value); }
        private bool _jobImportProtocolMoreErrorsAlertIsOpen; public bool JobImportProtocolMoreErrorsAlertIsOpen { get => _jobImportProtocolMoreErrorsAlertIsOpen; set => Set(ref _jobImportProtocolMoreErrorsAlertIsOpen, value); }
        private bool _duplicateErrorAlertIsOpen; public bool DuplicateErrorAlertIsOpen { get => _duplicateErrorAlertIsOpen; set => Set(ref _duplicateErrorAlertIsOpen, value); }
        private bool _duplicateMoreErrorsAlertIsOpen; public bool DuplicateMoreErrorsAlertIsOpen { get => _duplicateMoreErrorsAlertIsOpen; set => Set(ref _duplicateMoreErrorsAlertIsOpen, value); }
        /// <summary>
        /// The client folder the missing-folder alert acts on; set to the first missing one at
        /// load.
        /// </summary>
        private DirectoryItem _dirItemToChange; public DirectoryItem DirItemToChange { get => _dirItemToChange; set => Set(ref _dirItemToChange, value); }
        /// <summary>
        /// All client folders missing on disk at load.
        /// </summary>
        private ObservableCollection<DirectoryItem> _dirItemsToChange = new(); public ObservableCollection<DirectoryItem> DirItemsToChange { get => _dirItemsToChange; set => Set(ref _dirItemsToChange, value); }
        private ObservableCollection<DirectoryItem> _importProtocolErrors = new(); public ObservableCollection<DirectoryItem> ImportProtocolErrors { get => _importProtocolErrors; set => Set(ref _importProtocolErrors, value); }
        private ObservableCollection<DuplicateErrorItem> _duplicateErrors = new(); public ObservableCollection<DuplicateErrorItem> DuplicateErrors { get => _duplicateErrors; set => Set(ref _duplicateErrors, value); }
        private DirectoryItem _selectedMissingDirectoryItem; public DirectoryItem SelectedMissingDirectoryItem { get => _selectedMissingDirectoryItem; set => Set(ref _selectedMissingDirectoryItem, value); }
        private DirectoryItem _selectedImportProtocolErrorsItem; public DirectoryItem SelectedImportProtocolErrorsItem { get => _selectedImportProtocolErrorsItem; set => Set(ref _selectedImportProtocolErrorsItem, value); }
        private DuplicateErrorItem _selectedDuplicateErrorsItem; public DuplicateErrorItem SelectedDuplicateErrorsItem { get => _selectedDuplicateErrorsItem; set => Set(ref _selectedDuplicateErrorsItem, value); }
        private bool _alertDirectoryMissingIsMoreThanOneMissing; public bool AlertDirectoryMissingIsMoreThanOneMissing { get => _alertDirectoryMissingIsMoreThanOneMissing; set => Set(ref _alertDirectoryMissingIsMoreThanOneMissing, value); }
        private string _alertDirectoryMissingHeader; public string AlertDirectoryMissingHeader { get => _alertDirectoryMissingHeader; set => Set(ref _alertDirectoryMissingHeader, value); }
        private string _alertDirectoryMissingTextSingle; public string AlertDirectoryMissingTextSingle { get => _alertDirectoryMissingTextSingle; set => Set(ref _alertDirectoryMissingTextSingle, value); }
        /// <summary>
        /// The subfolder the subfolder alert acts on; set to the first missing one at load.
        /// </summary>
        private DirectorySubItem _dirSubItemToChange; public DirectorySubItem DirSubItemToChange { get => _dirSubItemToChange; set => Set(ref _dirSubItemToChange, value); }
        private ObservableCollection<DirectorySubItem> _dirSubItemsToChange = new(); public ObservableCollection<DirectorySubItem> DirSubItemsToChange { get => _dirSubItemsToChange; set => Set(ref _dirSubItemsToChange, value); }
        private DirectorySubItem _selectedMissingDirectorySubItem; public DirectorySubItem SelectedMissingDirectorySubItem { get => _selectedMissingDirectorySubItem; set => Set(ref _selectedMissingDirectorySubItem, value); }
        private bool _alertSubDirectoryMissingIsMoreThanOneMissing; public bool AlertSubDirectoryMissingIsMoreThanOneMissing { get => _alertSubDirectoryMissingIsMoreThanOneMissing; set => Set(ref _alertSubDirectoryMissingIsMoreThanOneMissing, value); }
        private string _alertSubDirectoryMissingHeader; public string AlertSubDirectoryMissingHeader { get => _alertSubDirectoryMissingHeader; set => Set(ref _alertSubDirectoryMissingHeader, value); }
        private string _alertSubDirectoryMissingTextSingle; public string AlertSubDirectoryMissingTextSingle { get => _alertSubDirectoryMissingTextSingle; set => Set(ref _alertSubDirectoryMissingTextSingle, value); }
        private string _oidcErrorText1; public string OidcErrorText1 { get => _oidcErrorText1; set => Set(ref _oidcErrorText1, value); }
        private string _oidcErrorText2; public string OidcErrorText2 { get => _oidcErrorText2; set => Set(ref _oidcErrorText2, value); }
        private string _oidcErrorHyperlinkUri; public string OidcErrorHyperlinkUri { get => _oidcErrorHyperlinkUri; set => Set(ref _oidcErrorHyperlinkUri, value); }
        private string _readJsonFailedAlertHyperlinkUri; public string ReadJsonFailedAlertHyperlinkUri { get => _readJsonFailedAlertHyperlinkUri; set => Set(ref _readJsonFailedAlertHyperlinkUri, value); }
        private string _oidcErrorHyperlinkText; public string OidcErrorHyperlinkText { get => _oidcErrorHyperlinkText; set => Set(ref _oidcErrorHyperlinkText, value); }
        private string _mainUpdateAvailableTextBlockExpiryDateExists; public string MainUpdateAvailableTextBlockExpiryDateExists { get => _mainUpdateAvailableTextBlockExpiryDateExists; set => Set(ref _mainUpdateAvailableTextBlockExpiryDateExists, value); }
        private string _mainUpdateAvailableTextBlockExpiryDateExceeded; public string MainUpdateAvailableTextBlockExpiryDateExceeded { get => _mainUpdateAvailableTextBlockExpiryDateExceeded; set => Set(ref _mainUpdateAvailableTextBlockExpiryDateExceeded, value); }
        private string _alertJobImportProtocolErrorHyperlinkUri; public string AlertJobImportProtocolErrorHyperlinkUri { get => _alertJobImportProtocolErrorHyperlinkUri; set => Set(ref _alertJobImportProtocolErrorHyperlinkUri, value); }
        /// <summary>
        /// Set at load, after the folder wizard closes and after a migration. It is true only when
        /// there are no rows, and at load only when no migration is offered as well.
        /// </summary>
        private bool _emptyDataGridPopupIsOpen; public bool EmptyDataGridPopupIsOpen { get => _emptyDataGridPopupIsOpen; set => Set(ref _emptyDataGridPopupIsOpen, value); }
        /// <summary>
        /// Set at load from the legacy count; cleared after the migration has written the
        /// repository.
        /// </summary>
        private bool _migrationIsPending; public bool MigrationIsPending { get => _migrationIsPending; set => Set(ref _migrationIsPending, value); }
        /// <summary>
        /// Set true along with the popups that shade the window; nothing in this class sets it back
        /// to false.
        /// </summary>
        private bool _containerIsShaded; public bool ContainerIsShaded { get => _containerIsShaded; set => Set(ref _containerIsShaded, value); }
        /// <summary>
        /// Total of the migration progress, set at load and again when the migration starts.
        /// </summary>
        private uint _totalClientCount; public uint TotalClientCount { get => _totalClientCount; set => Set(ref _totalClientCount, value); }
        /// <summary>
        /// Done count of the migration progress, counted up per client.
        /// </summary>
        private uint _migrationClientNumber; public uint MigrationClientNumber { get => _migrationClientNumber; set => Set(ref _migrationClientNumber, value); }
        private string _installedVersion; public string InstalledVersion { get => _installedVersion; set => Set(ref _installedVersion, value); }
        /// <summary>
        /// Compared with the downloaded and the latest version; this class only reads it.
        /// </summary>
        private string _normalizedInstalledVersion; public string NormalizedInstalledVersion { get => _normalizedInstalledVersion; set => Set(ref _normalizedInstalledVersion, value); }
        private bool _showDirectoryMonitoringWindowViewOnStart = true; public bool ShowDirectoryMonitoringWindowViewOnStart { get => _showDirectoryMonitoringWindowViewOnStart; set => Set(ref _showDirectoryMonitoringWindowViewOnStart, value); }
        private bool _showDirectoryMonitoringWindowViewOnClosing = true; public bool ShowDirectoryMonitoringWindowViewOnClosing { get => _showDirectoryMonitoringWindowViewOnClosing; set => Set(ref _showDirectoryMonitoringWindowViewOnClosing, value); }
        /// <summary>
        /// The instant before which update popups wait; this class only reads it.
        /// </summary>
        private DateTime? _remindMeAfter7DaysDateTime; public DateTime? RemindMeAfter7DaysDateTime { get => _remindMeAfter7DaysDateTime; set => Set(ref _remindMeAfter7DaysDateTime, value); }
        /// <summary>
        /// Once true, EvaluateInstallFolder and the pre-date notice open nothing.
        /// </summary>
        private bool _updatePopupWasAlreadyShown; public bool UpdatePopupWasAlreadyShown { get => _updatePopupWasAlreadyShown; set => Set(ref _updatePopupWasAlreadyShown, value); }
        private bool _authenticationIsPendingPopupIsOpen; public bool AuthenticationIsPendingPopupIsOpen { get => _authenticationIsPendingPopupIsOpen; set => Set(ref _authenticationIsPendingPopupIsOpen, value); }
        private bool _userIsLoggedIn; public bool UserIsLoggedIn { get => _userIsLoggedIn; set => Set(ref _userIsLoggedIn, value); }
        /// <summary>
        /// The wish that a login starts observation; ChangeUserLoginState reads it, and a logout
        /// leaves it alone.
        /// </summary>
        private bool _turnOnAutomaticUploadOnLogin; public bool TurnOnAutomaticUploadOnLogin { get => _turnOnAutomaticUploadOnLogin; set => Set(ref _turnOnAutomaticUploadOnLogin, value); }
        private bool _isInTray; public bool IsInTray { get => _isInTray; set => Set(ref _isInTray, value); }
        private bool _showProtocolItemsGrouped; public bool ShowProtocolItemsGrouped { get => _showProtocolItemsGrouped; set => Set(ref _showProtocolItemsGrouped, value); }
        /// <summary>
        /// Read by every send; true stops TrySendOneDocumentTypeSubfolder before it lists a folder.
        /// </summary>
        private bool _expiryDateExceeded; public bool ExpiryDateExceeded { get => _expiryDateExceeded; set => Set(ref _expiryDateExceeded, value); }
        private string _duplicateErrorAlertFilename; public string DuplicateErrorAlertFilename { get => _duplicateErrorAlertFilename; set => Set(ref _duplicateErrorAlertFilename, value); }
        private string _duplicateErrorAlertHyperlinkUriFileId; public string DuplicateErrorAlertHyperlinkUriFileId { get => _duplicateErrorAlertHyperlinkUriFileId; set => Set(ref _duplicateErrorAlertHyperlinkUriFileId, value); }
        private string _fileID; public string FileID { get => _fileID; set => Set(ref _fileID, value); }
        private AppProps _appProps; public AppProps AppProps { get => _appProps; set => Set(ref _appProps, value); }
        private bool _multipleDirectoryItemsSelected; public bool MultipleDirectoryItemsSelected { get => _multipleDirectoryItemsSelected; set => Set(ref _multipleDirectoryItemsSelected, value); }

        #endregion
    }
}
