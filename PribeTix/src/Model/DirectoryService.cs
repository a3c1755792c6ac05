using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using PribeTix.Model.DCO;
using PribeTix.Model.UpdateService;
using PribeTix.ViewModel;
using Microsoft.Extensions.Options;
using IWshRuntimeLibrary;
using File = System.IO.File;

namespace PribeTix.Model
{
    /// <inheritdoc />
    public class DirectoryService : IDirectoryService
    {
        /// <summary>
        /// Pattern of the timestamp that ends every archived file name;
        /// DeleteFilesOlderThanGivenTimespan cuts the last 13 characters (this pattern's length)
        /// from the name without extension and parses them with it. A name ending in six digits, a
        /// dash and six digits is parsed. A name that ends any other way fails to parse and the
        /// file is kept.
        /// </summary>
        public const string DateFormatForArchive = "yyMMdd-HHmmss";
        /// <summary>
        /// The injected services below are stored once by the constructor and passed on unchanged
        /// to the consumers built in InitializeAndStartUp.
        /// </summary>
        private readonly IDcoUploadService _dcoUploadService;
        private readonly IDriveMappingCacheService _driveMappingCacheService;
        private readonly AppSettings _appSettings;
        private readonly ISettingsService _settingsService;
        private readonly IUploadFlowControllerService _uploadFlowControllerService;
        /// <summary>
        /// Entry queue of the pipeline: the transfer point puts into it, and both upload consumers
        /// and the flow controller receive this same instance.
        /// </summary>
        private BlockingQueue<DocumentInProgress> _firstUploadQueue;
        /// <summary>
        /// Each entry pairs a document with a DateTime. Both upload consumers and the flow
        /// controller share this instance.
        /// </summary>
        private BlockingQueue<Tuple<DateTime, DocumentInProgress>> _retryUploadQueue;
        /// <summary>
        /// Hand-over from the upload consumers to FirstDeleteConsumer, which is built with this
        /// queue as its input.
        /// </summary>
        private BlockingQueue<DocumentInProgress> _uploadedDocumentsQueue;
        /// <summary>
        /// Shared between FirstDeleteConsumer, which receives it alongside its input, and
        /// RetryDeleteConsumer, which receives only this queue.
        /// </summary>
        private BlockingQueue<Tuple<DateTime, DocumentInProgress>> _retryDeleteQueue;
        /// <summary>
        /// The four consumer fields and the transfer point stay null until InitializeAndStartUp
        /// runs. RefreshMoveFinal and TransferImmediate dereference them, so calling either one
        /// earlier throws NullReferenceException.
        /// </summary>
        private FirstUploadConsumer _firstUploadConsumer;
        private RetryUploadConsumer _retryUploadConsumer;
        private TransferPoint _transferPoint;
        private FirstDeleteConsumer _firstDeleteConsumer;
        private RetryDeleteConsumer _retryDeleteConsumer;
        private IDirectoryListWindowViewModel _directoryListWindowViewModel;
        /// <summary>
        /// Upload concurrency limit shared by both upload consumers and the flow controller, so
        /// every upload path draws from the same count.
        /// </summary>
        private SemaphoreSlim _parallelUploadAvailable;
        /// <summary>
        /// Both counters stay null unless ShowParallelUploadThreadCount is set, and the consumers
        /// then receive null.
        /// </summary>
        private ThreadCounter _parallelUploadCurrentCount;
        /// <summary>
        /// Separate limit for files inside zips or jobs, shared by both upload consumers like the
        /// main semaphore.
        /// </summary>
        private SemaphoreSlim _parallelUploadAvailableFilesInZips;
        private ThreadCounter _parallelUploadCurrentCountFilesInZips;

        /// <summary>
        /// The final-delete task, its source and its copied token are replaced together on every
        /// start. The loop and the stopping code must observe the same token, so they are always
        /// taken from one source.
        /// </summary>
        private Task _longRunningFinalDeleteTask;
        private CancellationTokenSource _finalDeleteCancellationTokenSource;
        private CancellationToken _finalDeleteCancellationToken;
        /// <summary>
        /// Same trio for the log cleanup task. Its token is copied from its source before the task
        /// starts, because LongRunningLogDeleter reads the field.
        /// </summary>
        private Task _longRunningLogDeleteTask;
        private CancellationTokenSource _logDeleteCancellationTokenSource;
        private CancellationToken _logDeleteCancellationToken;

        private IAppDataService _appDataService;
        private readonly ISoftwareUpdateService _softwareUpdateService;
        /// <summary>
        /// Filled from CommonVars on the first update check and reused afterwards, so later changes
        /// to that value are not seen by this instance.
        /// </summary>
        private bool? canBeAdminOrNull = null;
        /// <summary>
        /// Collects the trimmed output lines of the hotfix query. CheckOsVersion compares the
        /// required hotfix ids against this list.
        /// </summary>
        private readonly List<string> _hotfixesList = new List<string>();
        private DateTime _lastExpiryDateCheck = DateTime.MinValue;

        /// <summary>
        /// Guid-keyed package storage handed to the transfer point and both upload consumers, so
        /// all three work on one dictionary.
        /// </summary>
        private Dictionary<Guid, List<DocumentInProgress>> _packageStorageDictionary;

        /// <summary>
        /// Constructor
        /// </summary>
        public DirectoryService(IDcoUploadService dcoUploadService, IDriveMappingCacheService driveMappingCacheService,
            IOptions<AppSettings> appSettings, ISettingsService settingsService,
            IUploadFlowControllerService uploadFlowControllerService, ISoftwareUpdateService softwareUpdateService, IAppDataService appDataService)
        {
            // Entry and exit lines use the runtime type name and the current method name, so log
            // filtering works by event= markers throughout this class.
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_ENTRY");
            _dcoUploadService = dcoUploadService;
            _driveMappingCacheService = driveMappingCacheService;
            _appSettings = appSettings?.Value;
            _settingsService = settingsService;
            _uploadFlowControllerService = uploadFlowControllerService;
            _softwareUpdateService = softwareUpdateService;
            _appDataService = appDataService;
            // needed here, because InitializeAndStartUp is called first after reading user settings
            // code pages such as 858 exist on .NET only once this provider is registered
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            DocumentInProgress.DecompressCodePage = _appSettings.DecompressCodePage;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_EXIT");
        }

        /// <param name="moveFinal">von neuen Setting</param>
        /// <param name="finalMoveDirectory">von neuen Setting</param>
        public void RefreshMoveFinal(bool moveFinal, string finalMoveDirectory)
        {
            // default is moveFinal==false, only set if setting is true
            if (moveFinal)
            {
                // Pushes the new archive directory into both running delete consumers, so the
                // change takes effect without rebuilding the pipeline.
                _firstDeleteConsumer.FinalMoveDirectory = finalMoveDirectory;
                _retryDeleteConsumer.FinalMoveDirectory = finalMoveDirectory;
            }
            else
            {
                // Clears the directory on both consumers, giving them the same null they receive
                // at startup when MoveFinal is off.
                _firstDeleteConsumer.FinalMoveDirectory = null;
                _retryDeleteConsumer.FinalMoveDirectory = null;
            }
        }

        /// <summary>
        /// Initializes the ThreadCounter ViewModel and Model,
        /// initializes Semaphores,
        /// creates the upload and delete consumers as well as a TransferPoint.
        /// </summary>
        public void InitializeAndStartUp(IDirectoryListWindowViewModel directoryListWindowViewModel)
        {
            // Any failure while building or starting is logged and rethrown. A pipeline that is
            // only half built is never reported as started.
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // All limits are read from the static AppSettings once. Changing them afterwards
                // needs a new InitializeAndStartUp.
                int parallelUploadLimit = _appSettings.ParallelUploadLimit;
                int parallelUploadLimitMaxApp = _appSettings.ParallelMaxUploadLimit;
                int parallelUploadLimitOfFilesInZip = _appSettings.ParallelUploadLimitOfFilesInZipOrJob;
                int deleteRetryTimeSpanSecs = _appSettings.DeleteRetryTimeSpanSecs;
                int deleteRetryLimit = _appSettings.DeleteRetryLimit;
                bool showParallelUploadThreadCount = _appSettings.ShowParallelUploadThreadCount;
                string jobDetection = _appSettings.JobDetection;
                string excludedFileNamesStartWithOneOf = _appSettings.ExcludedFileNamesStartWithOneOf;
                // Both values are passed unchanged to both upload consumers. How they are used is
                // decided inside the consumers.
                int uploadRetryTimeSpanSecs = 5;
                int uploadRetryLimit = 5;
                _directoryListWindowViewModel = directoryListWindowViewModel;

                #region create directories
                // Failures while creating the base directory are logged and swallowed, so startup
                // continues even if the folder cannot be created.
                string baseDirectory = _settingsService.GetSettings().BaseDirectory;
                try
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY baseDirectory={baseDirectory}");
                    bool baseDirectoryExists = Directory.Exists(baseDirectory);
                    if (!baseDirectoryExists) Directory.CreateDirectory(baseDirectory);
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT baseDirectoryExists={baseDirectoryExists}");
                }
                catch (Exception ex)
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ABORT");
                    Logger.Details.Error(ex, "Ignored Exception");
                }

                // Stays null when MoveFinal is off. The delete consumers are built with this
                // value, so they start without an archive directory.
                string finalMoveDirectory = null;
                if (_settingsService.GetSettings().MoveFinal)
                {
                    // When MoveFinal is on, the archive directory is created up front if missing.
                    // As with the base directory, creation errors do not stop startup.
                    finalMoveDirectory = _settingsService.GetSettings().FinalMoveDirectory;
                    try
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY finalMoveDirectory={finalMoveDirectory}");
                        bool finalMoveDirectoryExists = Directory.Exists(finalMoveDirectory);
                        if (!finalMoveDirectoryExists) Directory.CreateDirectory(finalMoveDirectory);
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT finalMoveDirectoryExists={finalMoveDirectoryExists}");
                    }
                    catch (Exception ex)
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ABORT");
                        Logger.Details.Error(ex, "Ignored Exception");
                    }
                }
                #endregion
                // semaphores
                _parallelUploadAvailable = new SemaphoreSlim(parallelUploadLimit, parallelUploadLimitMaxApp);
                // No maximum is given here, so Release calls can raise this count without an upper
                // bound.
                _parallelUploadAvailableFilesInZips = new SemaphoreSlim(parallelUploadLimitOfFilesInZip);
                if (showParallelUploadThreadCount)
                {
                    _parallelUploadCurrentCount = new ThreadCounter(directoryListWindowViewModel, false);
                    _parallelUploadCurrentCountFilesInZips = new ThreadCounter(directoryListWindowViewModel, true);
                }

                // upload
                _firstUploadQueue = new BlockingQueue<DocumentInProgress>();
                _packageStorageDictionary = new Dictionary<Guid, List<DocumentInProgress>>();
                _retryUploadQueue = new BlockingQueue<Tuple<DateTime, DocumentInProgress>>();
                _uploadedDocumentsQueue = new BlockingQueue<DocumentInProgress>();
                _retryDeleteQueue = new BlockingQueue<Tuple<DateTime, DocumentInProgress>>();
                // Both upload consumers receive identical arguments: the same queues, dictionary,
                // semaphores, counters and delay values. They therefore share one state and one
                // set of limits.
                _firstUploadConsumer = new FirstUploadConsumer(_dcoUploadService, _driveMappingCacheService, _appSettings, _settingsService,
                    _uploadFlowControllerService, _firstUploadQueue, _retryUploadQueue, _packageStorageDictionary, _uploadedDocumentsQueue,
                    _parallelUploadAvailable, _parallelUploadCurrentCount,
                    _parallelUploadAvailableFilesInZips, _parallelUploadCurrentCountFilesInZips, uploadRetryTimeSpanSecs, uploadRetryLimit);
                _retryUploadConsumer = new RetryUploadConsumer(_dcoUploadService, _driveMappingCacheService, _appSettings, _settingsService,
                    _uploadFlowControllerService, _firstUploadQueue, _retryUploadQueue, _packageStorageDictionary, _uploadedDocumentsQueue,
                    _parallelUploadAvailable, _parallelUploadCurrentCount,
                    _parallelUploadAvailableFilesInZips, _parallelUploadCurrentCountFilesInZips, uploadRetryTimeSpanSecs, uploadRetryLimit);
                // The transfer point only knows the entry queue, the package dictionary and the
                // two filter strings from AppSettings.
                _transferPoint = new TransferPoint(_firstUploadQueue, _packageStorageDictionary, jobDetection, excludedFileNamesStartWithOneOf);

                // delete
                _firstDeleteConsumer = new FirstDeleteConsumer(_uploadedDocumentsQueue, _retryDeleteQueue,
                    deleteRetryLimit, deleteRetryTimeSpanSecs, finalMoveDirectory, _driveMappingCacheService);
                _retryDeleteConsumer = new RetryDeleteConsumer(_retryDeleteQueue, deleteRetryLimit,
                    deleteRetryTimeSpanSecs, finalMoveDirectory, _driveMappingCacheService);

                // Initialize helper for upload flow control
                _uploadFlowControllerService?.Initialize(_parallelUploadAvailable, _firstUploadQueue, _retryUploadQueue);

                // Consumers start only after every queue, semaphore and the flow controller are
                // wired, so none runs against an unset field. Upload consumers start before delete
                // consumers.
                _firstUploadConsumer.InitializeAndStartUp();
                _retryUploadConsumer.InitializeAndStartUp();
                _firstDeleteConsumer.InitializeAndStartUp();
                _retryDeleteConsumer.InitializeAndStartUp();
                // The archive cleanup starts only if MoveFinal and FinalDelete are both set. Log
                // cleanup always starts.
                TryStartOrStopLongRunningFinalDeleteTask();
                TryStartLongRunningLogDeleteTask();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }

        /// <summary>
        /// TransferPoint First Part - wenn DMS ein Dokumentenevent mit ImmediateUpload meldet,
        /// anstatt im DocumentChanged Ereignis.
        /// </summary>
        public void TransferImmediate(DocumentTypeSubfolder documentTypeSubfolder, string[] fileNamesToUpload,
            PackagedUploadControlBlock packagedUploadControlBlock)
        {
            try
            {
                // Logging joins the file names first, so a null array or a null subfolder throws
                // here. The outer catch logs it and rethrows.
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY fullPath={documentTypeSubfolder.FullPath} fileNameToUpload=[{string.Join(",", fileNamesToUpload)}]");
                // When a DirectorySubItem exists, files are handed over only if IsUploadPossible.
                // Otherwise nothing is queued and only WasUploadImpossible is recorded.
                if (documentTypeSubfolder.DirectorySubItem != null) // may be accessed later than construction
                {
                    if (documentTypeSubfolder.DirectorySubItem.IsUploadPossible)
                    {
                        _transferPoint.TransferImmediate(documentTypeSubfolder, fileNamesToUpload, packagedUploadControlBlock);

                        // remember that upload for previously selected DocumentTypeSubfolder is possible, for subsequent transfers
                        // see also: if (documentTypeSubfolder.DirectorySubItem == null) ... in TransferNewDocument
                        documentTypeSubfolder.DirectorySubItem.WasUploadImpossible = false;
                    }
                    else // IsUploadPossible==false
                    {
                        // remember that upload for previously selected DocumentTypeSubfolder is impossible --> subsequent transfers possible too;
                        // may apply
                        // uploadPossible == false && wasUploadImpossible == true
                        // uploadPossible == false && wasUploadImpossible == false for transfers from DCO or API,
                        //   where documents are transferred immediately, whether or not uploadPossible is set
                        // see also: if (documentTypeSubfolder.DirectorySubItem == null) ... in TransferNewDocument
                        documentTypeSubfolder.DirectorySubItem.WasUploadImpossible = true;
                    }
                }
                else
                {
                    // Without a DirectorySubItem the files are always handed to the transfer
                    // point.
                    _transferPoint.TransferImmediate(documentTypeSubfolder, fileNamesToUpload, packagedUploadControlBlock);
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }

        /// <summary>
        /// Optional start for permanent cleanup trigger
        /// </summary>
        public void TryStartOrStopLongRunningFinalDeleteTask()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // Settings are read on every call, so calling this after a settings change starts
                // or stops the task to match.
                EditableSettings settings = _settingsService.GetSettings();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT moveFinal={settings.MoveFinal} finalDelete={settings.FinalDelete}");
                // Starts only if no task exists yet. With both flags on, a second call matches
                // neither branch and leaves the running task alone.
                if ((settings.MoveFinal && settings.FinalDelete) && _longRunningFinalDeleteTask == null)
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY location=START_TASK");
                    _finalDeleteCancellationTokenSource = new CancellationTokenSource();
                    _finalDeleteCancellationToken = _finalDeleteCancellationTokenSource.Token;
                    // The token is also given to StartNew, so a source cancelled before the task
                    // is scheduled prevents LongRunningFinalDeleter from running at all.
                    _longRunningFinalDeleteTask = Task.Factory.StartNew(LongRunningFinalDeleter, _finalDeleteCancellationToken);
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT location=START_TASK");
                }
                else if (!settings.MoveFinal || !settings.FinalDelete)
                {
                    if (_longRunningFinalDeleteTask != null)
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY location=STOP_TASK");
                        // Cancel wakes the deleter out of its delay, which then ends its loop by
                        // throwing OperationCanceledException.
                        _finalDeleteCancellationTokenSource.Cancel();
                        try
                        {
                            _longRunningFinalDeleteTask.Wait(_finalDeleteCancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT location=OPERATION_CANCELED");
                        }
                        finally
                        {
                            // The finally disposes the source and clears the field whatever the
                            // wait produced, so the next call with both flags on can start a fresh
                            // task.
                            _finalDeleteCancellationTokenSource.Dispose();
                            _longRunningFinalDeleteTask = null;
                        }
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT location=STOP_TASK");
                    }
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }

        /// <summary>
        /// Frequently checks ArchiveFolder
        /// </summary>
        private void LongRunningFinalDeleter()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // Settings are read once when the task starts. A new FinalDeleteAfterDays or
                // archive directory takes effect only after the task is stopped and started again.
                EditableSettings settings = _settingsService.GetSettings();
                int finalDeleteAfterDays = settings.FinalDeleteAfterDays;
                string finalMoveDirectory = settings.FinalMoveDirectory;

                // Ends at once with OperationCanceledException if the task was cancelled before it
                // began.
                _finalDeleteCancellationToken.ThrowIfCancellationRequested();
                bool infinit = true;
                // The loop ends only through an exception. OperationCanceledException is rethrown,
                // and every other error is logged so the next pass still runs.
                while (infinit)
                {
                    try
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY location=FREQUENT_CHECK_FOLDER finalMoveDirectory={finalMoveDirectory}");
                        // One cleanup pass runs first, so expired archives are removed right at
                        // startup and not only after the first wait.
                        DeleteFilesOlderThanGivenTimespan(finalMoveDirectory, finalDeleteAfterDays);
                        // Waits 31 minutes between passes.
                        TimeSpan waitTimeSpan = TimeSpan.FromMinutes(31);
                        // The delay runs inside Task.Run and is blocked on with Wait. Its
                        // cancellation is caught inside, so Wait never throws AggregateException,
                        // and cancellation is checked just below instead.
                        Task.Run(async () =>
                        {
                            try
                            {
                                await Task.Delay(waitTimeSpan, _finalDeleteCancellationToken);
                            }
                            catch (OperationCanceledException)
                            {
                                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT location=OPERATION_CANCELED_EXCEPTION");
                            }
                        }).Wait();
                        if (_finalDeleteCancellationToken.IsCancellationRequested)
                        {
                            // Turns a cancelled delay into OperationCanceledException with the
                            // task's own token, so the catch blocks below rethrow it and the task
                            // ends as canceled.
                            _finalDeleteCancellationToken.ThrowIfCancellationRequested();
                        }
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT location=FREQUENT_CHECK_FOLDER");
                    }
                    catch (OperationCanceledException ex)
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ABORT location=FREQUENT_CHECK_FOLDER behaviour=RETHROW_EXCEPTION");
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ABORT location=FREQUENT_CHECK_FOLDER behaviour=IGNORE_EXCEPTION");
                        Logger.Details.Error(ex, "Ignored Exception");
                    }
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (OperationCanceledException ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW_EXCEPTION");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Walks exactly two directory levels below finalMoveDirectory and checks only the files at
        /// the third level. Files at any other depth are left alone.
        /// </summary>
        public void DeleteFilesOlderThanGivenTimespan(string finalMoveDirectory, int finalDeleteAfterDays)
        {
            // A null, empty or missing directory makes the whole pass a no-op.
            if (!string.IsNullOrEmpty(finalMoveDirectory) && Directory.Exists(finalMoveDirectory))
            {
                // TORDEREL BTTN client number
                var dirs = Directory.EnumerateDirectories(finalMoveDirectory);
                foreach (string dir in dirs)
                {
                    // TORDEREL BPM company number
                    var subDirs = Directory.EnumerateDirectories(dir);
                    foreach(string subDir in subDirs)
                    {
                        // Each file has its own try, so one unreadable name or locked file does
                        // not stop the rest. Errors while listing directories still escape to the
                        // caller.
                        var files = Directory.EnumerateFiles(subDir);
                        foreach(string file in files)
                        {
                            try
                            {
                                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY path={file}");
                                // A name shorter than 13 characters makes Substring throw, and a
                                // non-matching stamp makes ParseExact throw. Both are logged and
                                // the file is kept.
                                string fileName = Path.GetFileNameWithoutExtension(file);
                                // file name ends with 6 digits date of creation of zip file "yyMMdd" and 6 digits time "HHmmss"
                                var fileCreationTime = DateTime.ParseExact(fileName.Substring(fileName.Length - DateFormatForArchive.Length,
                                                    DateFormatForArchive.Length),
                                                    DateFormatForArchive, CultureInfo.InvariantCulture, DateTimeStyles.None);
                                var timeNow = DateTime.Now;
                                // Deletes once stamp plus days is at or before now, with both
                                // sides in local time. A stamp of 10:00 with 30 days is deleted
                                // from 10:00 thirty days later. With 0 days, every readable file
                                // is deleted on the next pass.
                                if (fileCreationTime.Add(TimeSpan.FromDays(finalDeleteAfterDays)) <= timeNow)
                                {
                                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO method=File.Delete path={file}");
                                    File.Delete(file);
                                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM method=File.Delete path={file} " +
                                        $"fileCreationTime={fileCreationTime} timeNow={timeNow}");
                                }
                                else
                                {
                                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SKIPPED method=File.Delete path={file} " +
                                        $"fileCreationTime={fileCreationTime} timeNow={timeNow}");
                                }
                                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT path={file}");
                            }
                            catch (Exception ex)
                            {
                                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT path={file}");
                                Logger.Details.Error(ex, "Ignored Exception");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Optional start for permanent cleanup trigger
        /// </summary>
        public void TryStartLongRunningLogDeleteTask()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // Starts the task once. No setting is checked, so log cleanup runs whenever this
                // is called with no task stored.
                if (_longRunningLogDeleteTask == null)
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY location=START_TASK");
                    _logDeleteCancellationTokenSource = new CancellationTokenSource();
                    _logDeleteCancellationToken = _logDeleteCancellationTokenSource.Token;
                    // As with the archive task, the token passed to StartNew stops the task from
                    // running if it is cancelled before it is scheduled.
                    _longRunningLogDeleteTask = Task.Factory.StartNew(LongRunningLogDeleter, _logDeleteCancellationToken);
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT location=START_TASK");
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }

        public void TryStopLongRunningLogDeleteTask()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                if (_longRunningLogDeleteTask != null)
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY location=STOP_TASK");
                    _logDeleteCancellationTokenSource.Cancel();
                    try
                    {
                        // The finally below disposes the source and clears the field whatever Wait
                        // throws, so TryStartLongRunningLogDeleteTask can create the task
                        // again.
                        _longRunningLogDeleteTask.Wait();
                    }
                    catch (OperationCanceledException)
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT location=OPERATION_CANCELED");
                    }
                    catch (AggregateException ae) when (ae.InnerExceptions.All(e => e is OperationCanceledException))
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT location=OPERATION_CANCELED");
                    }
                    finally
                    {
                        _logDeleteCancellationTokenSource.Dispose();
                        _longRunningLogDeleteTask = null;
                    }
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT location=STOP_TASK");
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }

        private void LongRunningLogDeleter()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                // log and config dir
                const int logFileExpiresAfterDays = 14;
                // Fixed relative path under the current user's roaming application data folder,
                // built once per task run.
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TORDEREL\\DATEN\\BTTnext\\LOG");

                // Ends at once with OperationCanceledException if cancelled before the first pass.
                _logDeleteCancellationToken.ThrowIfCancellationRequested();
                bool infinit = true;
                while (infinit)
                {
                    try
                    {
                        // delete expired log files, for machine and user mode
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY location=FREQUENT_CHECK_FOLDER logDir={logDir}");
                        // The folder is checked again on every pass, so a missing folder is
                        // skipped and picked up once it exists.
                        if (!string.IsNullOrEmpty(logDir) && Directory.Exists(logDir))
                        {
                            // GetFiles takes a snapshot of the top level only. Subfolders and
                            // files created during the pass are not touched.
                            Directory.GetFiles(logDir).ToList().ForEach(f =>
                            {
                                // A null value signals that reading the timestamp failed, and that
                                // file is skipped for this pass.
                                DateTime? lastModified = null;
                                try
                                {
                                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO method=File.GetLastWriteTime path={f}");
                                    lastModified = File.GetLastWriteTime(f);
                                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM method=File.GetLastWriteTime path={f}");
                                }
                                catch (Exception ex)
                                {
                                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM method=File.GetLastWriteTime path={f}");
                                    Logger.Details.Error(ex, "Ignored Exception");
                                }
                                if (lastModified != null)
                                {
                                    // Age is measured from the last write in local time, not from
                                    // creation.
                                    TimeSpan ts = DateTime.Now.Subtract((DateTime)lastModified);
                                    // The comparison is strictly greater: an age of 14.5 days is
                                    // deleted, exactly 14.0 days is kept until a later pass.
                                    if (ts.TotalDays > logFileExpiresAfterDays)
                                    {
                                        {
                                            try
                                            {
                                                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO method=File.Delete path={f}");
                                                // Delete failures, such as a log file still held
                                                // open by the logger, are logged and the next file
                                                // is tried.
                                                File.Delete(f);
                                                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM method=File.Delete path={f}");
                                            }
                                            catch (Exception ex)
                                            {
                                                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM method=File.Delete path={f}");
                                                Logger.Details.Error(ex, "Ignored Exception");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SKIPPED method=File.Delete path={f} ts={ts.TotalDays}");
                                    }
                                }
                            }
                            );
                        }
                        // Same 31-minute cancellable wait as the archive task. Cancellation during
                        // the wait is turned into OperationCanceledException just below.
                        TimeSpan waitTimeSpan = TimeSpan.FromMinutes(31);
                        Task.Run(async () =>
                        {
                            try
                            {
                                await Task.Delay(waitTimeSpan, _logDeleteCancellationToken);
                            }
                            catch (OperationCanceledException)
                            {
                                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT location=OPERATION_CANCELED_EXCEPTION");
                            }
                        }).Wait();
                        if (_logDeleteCancellationToken.IsCancellationRequested)
                        {
                            _logDeleteCancellationToken.ThrowIfCancellationRequested();
                        }
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT location=FREQUENT_CHECK_FOLDER");
                    }
                    catch (OperationCanceledException ex)
                    {
                        // Cancellation is rethrown to end the loop and the task. Any other error
                        // is logged, and the loop waits again on the next pass.
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ABORT location=FREQUENT_CHECK_FOLDER behaviour=RETHROW_EXCEPTION");
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ABORT location=FREQUENT_CHECK_FOLDER behaviour=IGNORE_EXCEPTION");
                        Logger.Details.Error(ex, "Ignored Exception");
                    }
                }

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (OperationCanceledException ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW_EXCEPTION");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        public void CheckIfNewVersionExistsAndDownload(DocumentRepository documentRepository, string normalizedInstalledVersion)
        {
            // download if the installation may be updated by the current user,
            // otherwise only show a message

            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // Installation type and admin state come from the shared CommonVars instance.
                // isAdmin is only logged and never decides anything here.
                bool userInstallationFound = CommonVars.Instance.UserInstallationFound;
                bool machineInstallationFound = CommonVars.Instance.MachineInstallationFound;
                bool isAdmin = CommonVars.Instance.IsAdministrator;
                // Read only on the first call, then kept for the lifetime of this service.
                if (canBeAdminOrNull == null) canBeAdminOrNull = CommonVars.Instance.CanBeAdministrator;
                // Nothing is checked when neither a user nor a machine installation is found.
                if (userInstallationFound || machineInstallationFound) //application is installed
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY userInstallationFound={userInstallationFound} machineInstallationFound={machineInstallationFound} isAdmin={isAdmin} canBeAdmin={canBeAdminOrNull.Value}");
                    // A user installation takes precedence when choosing the application id.
                    string applicationId = userInstallationFound ? "bttn6" : "bttnm6";
                    var latestVersionInfo = _softwareUpdateService.GetLatestVersionInfo(applicationId);

                    // If a further restricted update is offered, the restricted info for this
                    // repository's CsBnrs replaces the general info. It does so only when it is
                    // non-null and Activated, otherwise the general info stays.
                    if (UpdateUtil.IsFurtherRestrictedUpdateAvailable(latestVersionInfo))
                    {
                        string allCsBnrs = UpdateUtil.GetAllCsBnrs(documentRepository);
                        RestrictedVersionInfo restrictedVersionInfo =
                            _softwareUpdateService.GetRestrictedVersionInfo(applicationId, allCsBnrs);
                        if (restrictedVersionInfo != null && restrictedVersionInfo.Activated)
                        {
                            latestVersionInfo = restrictedVersionInfo;
                        }
                    }
                    // Downloads for a user installation, or for a machine installation when the
                    // user can become administrator. Otherwise it only shows a message about the
                    // new version.
                    if (userInstallationFound || (machineInstallationFound && canBeAdminOrNull.Value))
                    {
                        UpdateUtil.DownloadIfNewVersionIsAvailable(latestVersionInfo, normalizedInstalledVersion);
                    }
                    else
                    {
                        UpdateUtil.MessageIfNewVersionIsAvailable(latestVersionInfo, normalizedInstalledVersion);
                    }
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT userInstallationFound={userInstallationFound} machineInstallationFound={machineInstallationFound} isAdmin={isAdmin} canBeAdmin={canBeAdminOrNull.Value}");
                }
                else
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_SKIP userInstallationFound={userInstallationFound} machineInstallationFound={machineInstallationFound} isAdmin={isAdmin} canBeAdmin={canBeAdminOrNull.Value}");
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
            }
        }

        /// <summary>
        /// Returns true when the OS is supported, false when it is not, and null when support
        /// cannot be decided. Null covers a missing key, no operability info, an unknown evaluation
        /// or any exception.
        /// </summary>
        public bool? CheckOsVersion()
        {
            // BestandsInformationen
            // HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion

            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                // The key is opened read-only. A null result means the key does not exist, and
                // that leads to a null answer.
                using var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                if (regKey != null)
                {
                    string productName = regKey.GetValue("ProductName")?.ToString();
                    // Each missing registry value becomes an empty string, so the service always
                    // receives non-null strings.
                    if (string.IsNullOrEmpty(productName)) productName = string.Empty;

                    string releaseId = regKey.GetValue("ReleaseId")?.ToString();
                    if (string.IsNullOrEmpty(releaseId)) releaseId = string.Empty;

                    string currentVersionMajor = regKey.GetValue("CurrentMajorVersionNumber")?.ToString();
                    if (string.IsNullOrEmpty(currentVersionMajor)) currentVersionMajor = string.Empty;

                    string currentVersionMinor = regKey.GetValue("CurrentMinorVersionNumber")?.ToString();
                    if (string.IsNullOrEmpty(currentVersionMinor)) currentVersionMinor = string.Empty;

                    string currentBuildNumber = regKey.GetValue("CurrentBuildNumber")?.ToString();
                    if (string.IsNullOrEmpty(currentBuildNumber)) currentBuildNumber = string.Empty;

                    string ubr = regKey.GetValue("UBR")?.ToString();
                    if (string.IsNullOrEmpty(ubr)) ubr = string.Empty;

                    string majorEtcVersion = $"{currentVersionMajor}.{currentVersionMinor}.{currentBuildNumber}.{ubr}";

                    // Reports the bitness of the operating system, not of this process.
                    var version = Environment.Is64BitOperatingSystem ? "64" : "32";

                    var operabilityInfo = _softwareUpdateService.GetOperabilityInfo(productName, releaseId, majorEtcVersion, version);

                    if (operabilityInfo == null)
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT result=null operabilityInfo=Null");
                        return null;
                    }

                    // Evaluation is compared with exact, case-sensitive strings. Any other value
                    // falls through to the final return null.
                    if (operabilityInfo.Evaluation == "SUCCEEDED")
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT result=true operabilityInfo.Evaluation=CHECK_OS_SUCCEEDED");
                        return true;
                    }

                    if (operabilityInfo.Evaluation == "FAILED")
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT result=false operabilityInfo.Evaluation=CHECK_OS_FAILED");
                        return false;
                    }

                    // CONDITIONAL means support depends on hotfixes, so the installed hotfix ids
                    // are gathered with wmic before the answer is decided.
                    if (operabilityInfo.Evaluation == "CONDITIONAL")
                    {
                        // suche nach Hotfixes mit wmic
                        var command = "qfe get hotfixid";

                        // do not return before end of check for hotfixes
                        try
                        {
                            _hotfixesList.Clear();
                            using var p = new Process();
                            p.StartInfo.Arguments = string.Join(" ", command);
                            p.StartInfo.FileName = "wmic.exe";
                            p.StartInfo.CreateNoWindow = true;
                            p.StartInfo.UseShellExecute = false;
                            p.StartInfo.RedirectStandardOutput = true;
                            // Every output line goes to Hotfix. The null that marks the end of the
                            // stream is ignored there.
                            p.OutputDataReceived += (sr, args) => { Hotfix(args.Data); };
                            p.Start();
                            p.BeginOutputReadLine();
                            // WaitForExit without a timeout also waits until the redirected output
                            // has been fully delivered, so the list is complete before it is
                            // compared below.
                            p.WaitForExit();
                        }
                        catch (Exception ex)
                        {
                            // A failure starting wmic is logged, and the comparison continues with
                            // whatever the list already holds.
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                            Logger.Details.Error(ex, "Ignored Exception when checking hotfixes.");
                        }

                        // Condition is split on commas and each part is trimmed, and every part
                        // must be present. "A, B" needs both A and B in the list. An empty
                        // Condition yields one empty part, which Hotfix never adds, so the result
                        // is false. A null Condition throws and leads to the outer catch returning
                        // null.
                        if (operabilityInfo.Condition.Split(",").ToList().All(s => _hotfixesList.Contains(s.Trim())))
                        {
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT result=true operabilityInfo.Evaluation=CHECK_OS_CONDITIONAL --> true");
                            return true;
                        }
                        else
                        {
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT result=false operabilityInfo.Evaluation=CHECK_OS_CONDITIONAL --> false");
                            return false;
                        }
                    }// CONDITIONAL
                } // regKey != null
                else // regKey==null
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT result=null OpenSubKey==null");
                    return null;
                }
            } // try
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} result=null event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(ex, "Ignored Exception");
            }

            return null;
        }

        private void Hotfix(string s)
        {
            // Empty and null lines are dropped and the rest are trimmed, so the list holds bare
            // ids plus any header line wmic prints.
            if (!string.IsNullOrEmpty(s)) _hotfixesList.Add(s.Trim());
        }

        /// <summary>
        /// Deletes the company directory with its document type subfolders.
        /// </summary>
        public void DeleteCompanyDirectoryWithSubfolders(DirectoryItem selectedDirectoryItem, List<string> notDeletedCompanies, List<string> notDeletedSubfolders)
        {
            // Nothing happens when the client folder no longer exists.
            if (Directory.Exists(selectedDirectoryItem.ClientFolder.FullPath))
            {
                // Each known document type subfolder is deleted recursively. A failure is recorded
                // and the next subfolder is tried.
                foreach (DocumentTypeSubfolder documentTypeSubfolder in selectedDirectoryItem.ClientFolder.DocumentTypeSubfolders)
                {
                    if (Directory.Exists(documentTypeSubfolder.FullPath))
                    {
                        try
                        {
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=Directory.Delete dir={documentTypeSubfolder.FullPath}, recursive=true");
                            Directory.Delete(documentTypeSubfolder.FullPath, true);
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=Directory.Delete");
                        }
                        catch(Exception ex)
                        {
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE, Error in Directory.Delete of path: {documentTypeSubfolder.FullPath}");
                            Logger.Details.Error(ex, "Ignored Exception");
                            // Subfolder names are recorded only while the company list holds at
                            // most one entry, and this is checked before the current client is
                            // added. For the first failing client the count is 0, so its subfolder
                            // name is kept.
                            if (notDeletedCompanies.Count <= 1)
                            {
                                notDeletedSubfolders.Add(documentTypeSubfolder.DirectorySubItem.FolderName);
                            }
                            // The client name is taken from the subfolder's parent and added only
                            // once, however many of its subfolders fail.
                            string client = documentTypeSubfolder.Parent.Client.Name;
                            if (!notDeletedCompanies.Contains(client))
                            {
                                notDeletedCompanies.Add(client);
                            }
                        }
                    }
                }
                try
                {
                    // Remaining directories are deleted without recursion, so only empty ones go.
                    // A non-empty one is logged and left in place.
                    foreach (string workingDirectory in Directory.GetDirectories(selectedDirectoryItem.ClientFolder.FullPath))
                    {
                        try
                        {
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=Directory.Delete dir={workingDirectory}");
                            Directory.Delete(workingDirectory);
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=Directory.Delete");
                        }
                        catch (Exception ex)
                        {
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE, Error in Directory.Delete of path: {workingDirectory}");
                            Logger.Details.Error(ex, "Ignored Exception");
                        }
                    }
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=Directory.Delete dir={selectedDirectoryItem.ClientFolder.FullPath}");
                    // The client folder is also deleted without recursion. Any leftover file or
                    // subfolder makes it fail, and the outer catch then records ClientName.
                    Directory.Delete(selectedDirectoryItem.ClientFolder.FullPath);
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=Directory.Delete");
                }
                catch (Exception ex)
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE, Error in Directory.Delete of path: {selectedDirectoryItem.ClientFolder.FullPath}");
                    Logger.Details.Error(ex, "Ignored Exception");
                    // This records selectedDirectoryItem.ClientName, while subfolder failures
                    // above record Parent.Client.Name. Duplicates are avoided only by exact string
                    // match.
                    string client = selectedDirectoryItem.ClientName;
                    if (!notDeletedCompanies.Contains(client))
                    {
                        notDeletedCompanies.Add(client);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a single subfolder.
        /// </summary>
        public void DeleteSubItemDirectory(DirectorySubItem directorySubItem, List<string> notDeletedSubfolders)
        {
            // A subfolder that no longer exists is treated as already deleted and nothing is
            // recorded.
            if (Directory.Exists(directorySubItem.DocumentTypeSubfolder.FullPath))
            {
                try
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=Directory.Delete dir={directorySubItem.DocumentTypeSubfolder.FullPath}, recursive=true");
                    Directory.Delete(directorySubItem.DocumentTypeSubfolder.FullPath, true);
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=Directory.Delete");
                }
                catch (Exception ex)
                {
                    // A failure records the document type name, not the folder path, and the
                    // exception is not rethrown.
                    notDeletedSubfolders.Add(directorySubItem.DocumentTypeSubfolder.DocumentType.Name);
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE, Error in Directory.Delete of path: {directorySubItem.DocumentTypeSubfolder.FullPath}");
                    Logger.Details.Error(ex, "Ignored Exception");
                }
            }
        }
    }
}
