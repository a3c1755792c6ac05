/*
 * Keeps the application's data: the document repository, read at start from its JSON file in the
 * DATA folder and written back carefully (to a temporary file first, the previous file kept as
 * the last readable copy), and the login state of the document server. A repository file that
 * cannot be read falls back to the last readable copy (LastReadableJsonUsed); when neither can be
 * read, DocumentRepository stays null and nothing is written over the files. Login, logout and
 * the restored credential go through IDcoUploadService, whose user-name event is passed on as
 * CurrentlyLoggedInDcoUserName.
 */
using System.Reflection;
using PribeTix.Model.DCO;
using PribeTix.ViewModel;

namespace PribeTix.Model
{
    public class AppDataService : IAppDataService
    {
        private readonly IDcoUploadService _dcoUploadService;
        private readonly ISettingsService _settingsService;
        private readonly IDriveMappingCacheService _driveMappingCacheService;
        private readonly object _writeLock = new object();
        /// <summary>
        /// True once the repository file was read or written in this run; only then is it copied
        /// over the last readable copy.
        /// </summary>
        private bool _repositoryFileIsReadable;

        /// <summary>
        /// %APPDATA%\TORDEREL\DATEN\BTTnext\DATA, beside DirListWinProps.json.
        /// </summary>
        public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"TORDEREL\DATEN\BTTnext\DATA");
        /// <summary>
        /// The repository's temp path (extracted zips and jobs); the window empties it at start.
        /// </summary>
        public static string TempDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"TORDEREL\DATEN\BTTnext\TEMP");
        public static string RepositoryFile => Path.Combine(DataDirectory, "DocumentRepository.json");
        public static string LastReadableRepositoryFile => Path.Combine(DataDirectory, "DocumentRepository.lastreadable.json");

        public AppDataService(IDcoUploadService dcoUploadService, ISettingsService settingsService, IDriveMappingCacheService driveMappingCacheService)
        {
            _dcoUploadService = dcoUploadService;
            _settingsService = settingsService;
            _driveMappingCacheService = driveMappingCacheService;
            _dcoUploadService.CurrentlyLoggedInUserName += DcoUploadService_CurrentlyLoggedInUserName;
        }

        public event EventHandler<Tuple<string, string>> CurrentlyLoggedInDcoUserName;

        public DocumentRepository DocumentRepository { get; private set; }

        /// <summary>
        /// Null until the document server first reports a login or logout.
        /// </summary>
        public bool? DcoUserIsCurrentlyLoggedIn { get; private set; }

        /// <summary>
        /// The repository file could not be read and its last readable copy was used instead.
        /// </summary>
        public bool LastReadableJsonUsed { get; private set; }

        private void DcoUploadService_CurrentlyLoggedInUserName(object sender, Tuple<string, string> e)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY user={e.Item1} info={e.Item2}");
            DcoUserIsCurrentlyLoggedIn = e.Item1 != null;
            CurrentlyLoggedInDcoUserName?.Invoke(this, e);
        }

        public void Initialize()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY file={RepositoryFile}");
                EditableSettings settings = _settingsService.GetSettings();
                if (!File.Exists(RepositoryFile) && !File.Exists(LastReadableRepositoryFile))
                {
                    DocumentRepository = new DocumentRepository(_settingsService, settings.BaseDirectory, TempDirectory, null, _driveMappingCacheService);
                }
                else
                {
                    DocumentRepository repository = ReadOrNull(RepositoryFile);
                    _repositoryFileIsReadable = repository != null;
                    if (repository == null)
                    {
                        repository = ReadOrNull(LastReadableRepositoryFile);
                        LastReadableJsonUsed = repository != null;
                    }
                    // The paths are not read from JSON; the window's view model sets the
                    // repository up with them and itself (LoadExistingDocumentRepository).
                    DocumentRepository = repository;
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT " +
                                     $"read={DocumentRepository != null} lastReadableJsonUsed={LastReadableJsonUsed}");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        private DocumentRepository ReadOrNull(string file)
        {
            try
            {
                return File.Exists(file) ? DocumentRepository.DeserializeAndRemoveInvalidDocTypes(File.ReadAllText(file)) : null;
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE file={file}");
                Logger.Details.Error(ex, "Ignored Exception");
                return null;
            }
        }

        /// <summary>
        /// Writes to a temporary file and then replaces the repository file, keeping the previous
        /// one as the last readable copy. A failure opens the save-failed popup, except while the
        /// window closes.
        /// </summary>
        public void WriteDocumentRepositoryCarefully(IDirectoryListWindowViewModel directoryListWindowViewModel, bool calledByClosingRoutine = false)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY calledByClosingRoutine={calledByClosingRoutine}");
                // Written after every change of its folders: observation follows them.
                directoryListWindowViewModel?.FollowObservedFolders();
                if (DocumentRepository == null)
                {
                    // Nothing was read, so the unreadable files stay as they are.
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT repository=null");
                    return;
                }
                lock (_writeLock)
                {
                    string json = DocumentRepository.SerializeAndRemoveInvalidDocTypes(DocumentRepository);
                    string tempFile = RepositoryFile + ".tmp";
                    Directory.CreateDirectory(DataDirectory);
                    File.WriteAllText(tempFile, json);
                    if (_repositoryFileIsReadable)
                    {
                        File.Copy(RepositoryFile, LastReadableRepositoryFile, true);
                    }
                    File.Move(tempFile, RepositoryFile, true);
                    _repositoryFileIsReadable = true;
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
                if (!calledByClosingRoutine && directoryListWindowViewModel != null)
                {
                    directoryListWindowViewModel.RepoJsonSaveFailedPopupIsOpen = true;
                    directoryListWindowViewModel.ContainerIsShaded = true;
                }
            }
        }

        public void TryCancelAllUploadingDocumentsBySilentUpdate()
        {
            DocumentRepository?.TryCancelAllUploadingDocumentsBySilentUpdate();
        }

        public bool ReadAndValidateCredential()
        {
            return _dcoUploadService.ReadAndValidateCredential();
        }

        public void StartDcoUserLogoutTask(string reason)
        {
            Task.Run(() =>
            {
                try
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY reason={reason}");
                    _dcoUploadService.TryLogout(reason);
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
                }
                catch (Exception ex)
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                    Logger.Details.Error(ex, "Ignored Exception");
                }
            });
        }
    }
}
