/*
 * Represents one watched-folder document on its way to the data-center service. It is either a
 * plain ZIP, whose entries are uploaded as zip contents, or an export job, whose entries become
 * chunks. The DocumentState setter is the hub: each real change is logged, and final outcomes are
 * reported to the owning DocumentTypeSubfolder through its Pending… callbacks. Before upload,
 * TryAddChunksInProgress or TryAddZipContentInProgress extracts the archive into a per-document
 * GUID folder under the repository temp path. If extraction fails, it retries with the library's
 * default name decoding, then renames entries and tries again. It then validates the contents and
 * fills the matching list; any failure removes the temp folder and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;

using Application = System.Windows.Forms.Application;

namespace PribeTix.Model
{
    // ReSharper disable once UnusedMember.Global
    public class DocumentInProgress
    {
        #region Fields
        /// <summary>
        /// Backing field of DocumentState; apart from the constructor it changes only through the
        /// setter, which logs and notifies the parent.
        /// </summary>
        private DocumentStateEnum _documentState;
        #endregion // Fields

        #region Constructor
        /// <summary>
        /// isJob fixes for the object's whole life which temp subfolder it gets; Parent starts
        /// null, so FullPath and the temp path properties yield null until the owner assigns it.
        /// </summary>
        public DocumentInProgress(string fileName, bool isJob)
        {
            Logger.Details.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_ENTRY fileName={fileName} isJob={isJob}");

            // Written to the field rather than the property, so the initial Undefined value
            // produces no state log entry and no parent callback.
            _documentState = DocumentStateEnum.Undefined;

            QueueState = QueueStateEnum.Undefined;
            FileName = fileName;

            IsJob = isJob;

            Parent = null;
            IsCanceledByUser = false;
            IsCanceledByLogout = false;
            IsCanceledBySilentUpdate = false;

            UploadRetryCount = 0;

            // A job gets a fresh GUID subfolder for its chunks, any other document one for its zip
            // contents; the other subfolder property stays null, so only the matching TempPathOf…
            // property is meant to be used for this document.
            if (isJob)
            {
                ChunksSubFolder = Guid.NewGuid().ToString();
            }
            else
            {
                ZipContentSubFolder = Guid.NewGuid().ToString();
            }

            // Both lists are always created, even though a document fills only the one matching
            // IsJob, so callers can read Count without null checks.
            ChunksInProgress = new List<ChunkInProgress>();
            ZipContentInProgress = new List<ZipContentInProgress>();
            DuplicateFileIds = new List<string>();
            Logger.Details.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_EXIT");
        }

        #endregion // Constructor

        #region Properties
        /// <summary>
        /// Assigned only in the constructor, for jobs; a fresh GUID per document keeps parallel
        /// jobs from sharing a folder.
        /// </summary>
        public string? ChunksSubFolder { get; }
        /// <summary>
        /// Assigned only in the constructor, for non-job documents.
        /// </summary>
        public string? ZipContentSubFolder { get; }

        public bool IsCanceledByUser { get; set; }
        public bool IsCanceledByLogout { get; set; }
        public bool IsCanceledBySilentUpdate { get; set; }
        /// <summary>
        /// Starts at 0 in the constructor; nothing in this class changes it.
        /// </summary>
        public int UploadRetryCount { get; set; }

        public long OldFileSize { get; set; }

        public int DeleteRetryCount { get; set; }
        public List<ChunkInProgress> ChunksInProgress { get; }
        public List<ZipContentInProgress> ZipContentInProgress { get; }

        public DCO.DxsoJob? DxsoJob { get; set; }
        /// <summary>
        /// Set by TryAddChunksInProgress: true for a job that has index.xml, _inhalt.html and
        /// job.xml but no document.xml, in which case the job is accepted without document.xml and
        /// its _inhalt.html is not added as a chunk.
        /// </summary>
        public bool IsDmsNonStandardDxsoJob { get; private set; }

        public PackagedUploadControlBlock? PackagedUploadControlBlock { get; set; }

        /// <summary>
        /// Gives the document and its zip entries the server id of their package's first document
        /// as sequence id (null when that one failed).
        /// </summary>
        public void SetDcoGuidOfPackage(string dcoGuidOfPackageOrNull)
        {
            PackagedUploadControlBlock.DcoGuidOfPackageOrNull = dcoGuidOfPackageOrNull;
            ZipContentInProgress.ForEach(z => z.PackagedUploadControlBlock.DcoGuidOfPackageOrNull = dcoGuidOfPackageOrNull);
        }

        public bool OneChunkInTaskFailed { get; set; }
        public bool OneZipContentInTaskFailedRecoverable { get; set; }

        // Duplikate Dateien und Chunks (ID) nach Upload fuer Protokoll speichern (RoundtripFile)
        public List<string> DuplicateFileIds { get; set; }

        /// <summary>
        /// Combines the parent folder's FullPath with FileName; yields null while Parent is unset
        /// or FileName is empty.
        /// </summary>
        public string FullPath
        {
            get
            {
                string? fullPath = null;

                if ((Parent != null) && !string.IsNullOrEmpty(FileName))
                {
                    fullPath = Path.Combine(Parent.FullPath, FileName);
                }

                return fullPath;
            }
        }

        /// <summary>
        /// Walks three Parent levels (the document type subfolder, its parent, and that one's
        /// parent) to reach TempPathOfRepository and appends ChunksSubFolder; null when any link is
        /// missing or the repository temp path is empty. Example: temp path C:\Temp\Repo and
        /// subfolder g give C:\Temp\Repo\g.
        /// </summary>
        public string? TempPathOfChunks
        {
            get
            {
                string? chunkPath = null;
                string? tempPath = Parent?.Parent?.Parent?.TempPathOfRepository;
                if (!string.IsNullOrEmpty(tempPath))
                {
                    chunkPath = Path.Combine(tempPath, ChunksSubFolder);
                }

                return chunkPath;
            }
        }

        /// <summary>
        /// Built like TempPathOfChunks but with ZipContentSubFolder, so a plain ZIP's entries land
        /// in their own GUID folder and never mix with another document's files.
        /// </summary>
        public string? TempPathOfZipContent
        {
            get
            {
                string? zipContentPath = null;
                string? tempPath = Parent?.Parent?.Parent?.TempPathOfRepository;
                if (!string.IsNullOrEmpty(tempPath))
                {
                    zipContentPath = Path.Combine(tempPath, ZipContentSubFolder);
                }

                return zipContentPath;
            }
        }

        /// <summary>
        /// The setter acts only when the value differs; assigning the current state again writes
        /// just the entry and exit debug lines and triggers no log entry in State or Final and no
        /// callback.
        /// </summary>
        public DocumentStateEnum DocumentState
        {
            get => _documentState;
            set
            {
                Serilog.ILogger logger = Logger.Details;
                logger.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SETTER_ENTRY fileName={FileName} _documentState={_documentState} value={value}");

                if (_documentState != value)
                {
                    // Written before the assignment below, so this State entry records the state
                    // being left, while the details entry that follows records both old and new.
                    Logger.State.Information($@"mandant={Parent?.Parent?.Client?.Id} category={Parent?.DocumentType?.Category} documentName={Parent?.DocumentType?.Name} file={FileName} state={_documentState.ToString()}");
                    Logger.Details.Information($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                            $"event=METHOD_CHECKPOINT_DOCUMENT_STATE_CHANGED " +
                            $"client={Parent?.Parent?.Client?.Id} " +
                            $"documentType={Parent?.DocumentType?.Name} " +
                            $"fileName={FileName} " +
                            $"isJob={IsJob} " +
                            $"oldDocumentState={_documentState} " +
                            $"newDocumentState={value}");

                    // Assigned before the switch so that parent callbacks which read this
                    // document's DocumentState already see the new state.
                    _documentState = value;

                    switch (_documentState)
                    {
                        // For a plain document this is the final success. A job is only logged
                        // here; its success is sent to the parent in the JobProtocolEntriesSuccess
                        // case.
                        case DocumentStateEnum.FileDeletedOrMoved:
                            if (IsJob)
                            {
                                Logger.Final.Information($"mandant={Parent?.Parent?.Client?.Id} category={Parent?.DocumentType?.Category} documentName={Parent?.DocumentType?.Name} file={FileName} state=JobDeletedOrMoved");
                            }
                            else
                            {
                                Logger.Final.Information($"mandant={Parent?.Parent?.Client?.Id} category={Parent?.DocumentType?.Category} documentName={Parent?.DocumentType?.Name} file={FileName} state={_documentState.ToString()}");
                                Parent?.PendingDocumentSucceeded(FileName);
                            }
                            break;
                        // Three fatal failures share one path; the parent receives FurtherDetails
                        // and FurtherDetailsForNotifyIcon, so both must be set before one of these
                        // states is assigned.
                        case DocumentStateEnum.JobCreationFailed:
                        case DocumentStateEnum.UploadFailed:
                        case DocumentStateEnum.JobFinalizingFailedFatal:
                            {
                                Logger.Final.Information($"mandant={Parent?.Parent?.Client?.Id} category={Parent?.DocumentType?.Category} documentName={Parent?.DocumentType?.Name} file={FileName} state={_documentState.ToString()} details={FurtherDetails}");
                                Parent?.PendingDocumentFailedFatal(FileName, FurtherDetails, FurtherDetailsForNotifyIcon);

                                break;
                            }
                        // Uses its own parent callback, so the folder can tell a partly delivered
                        // document from a total failure; the same two detail texts as in the fatal
                        // cases are passed.
                        case DocumentStateEnum.UploadFailedPartially:
                            Logger.Final.Information($"mandant={Parent?.Parent?.Client?.Id} category={Parent?.DocumentType?.Category} documentName={Parent?.DocumentType?.Name} file={FileName} state={_documentState.ToString()} details={FurtherDetails}");
                            Parent?.PendingDocumentFailedFatalPartially(FileName, FurtherDetails, FurtherDetailsForNotifyIcon);
                            break;
                        // For a job, the failure is only remembered in WasErrorInDeletingJobFile
                        // and logged; the parent hears about it when the job protocol succeeds, so
                        // the job gets one final report instead of two.
                        case DocumentStateEnum.DeleteOrMoveFailed:
                            if (IsJob)
                            {
                                WasErrorInDeletingJobFile = true;
                                Logger.Final.Information($"mandant={Parent?.Parent?.Client?.Id} category={Parent?.DocumentType?.Category} documentName={Parent?.DocumentType?.Name} file={FileName} state=JobDeleteOrMoveFailed details={FurtherDetails}");
                            }
                            else
                            {
                                Logger.Final.Information($"mandant={Parent?.Parent?.Client?.Id} category={Parent?.DocumentType?.Category} documentName={Parent?.DocumentType?.Name} file={FileName} state={_documentState.ToString()} details={FurtherDetails}");
                                Parent?.PendingDocumentDeleteOrMoveFailed(FileName, FurtherDetails);
                            }
                            break;
                        // Cancellation by the user is final for this document; the parent is told
                        // by file name only, without details.
                        case DocumentStateEnum.UploadCanceledByUser:
                            Logger.Final.Information($"mandant={Parent?.Parent?.Client?.Id} category={Parent?.DocumentType?.Category} documentName={Parent?.DocumentType?.Name} file={FileName} state={_documentState.ToString()}");
                            Parent?.PendingDocumentCanceledByUser(FileName);
                            break;
                        case DocumentStateEnum.UploadCanceledByLogout:
                            Logger.Final.Information($"mandant={Parent?.Parent?.Client?.Id} category={Parent?.DocumentType?.Category} documentName={Parent?.DocumentType?.Name} file={FileName} state={_documentState.ToString()}");
                            Parent?.PendingDocumentCanceledByLogout(FileName);
                            break;
                        // Unlike the other cancellation states, this one writes no Final log
                        // entry, only the parent callback.
                        case DocumentStateEnum.UploadCanceledBySilentUpdate:
                            Parent?.PendingDocumentCanceledBySilentUpdate(FileName);
                            break;
                        case DocumentStateEnum.UploadCanceledPartiallyByLogout:
                            Logger.Final.Information($"mandant={Parent?.Parent?.Client?.Id} category={Parent?.DocumentType?.Category} documentName={Parent?.DocumentType?.Name} file={FileName} state={_documentState.ToString()}");
                            Parent?.PendingDocumentCanceledPartiallyByLogout(FileName);
                            break;
                        // Announces the document to its folder and adds its pending item counts at
                        // the top of the Parent chain. The counts are read at this moment, so
                        // items added later are not included. Example: a job with 12 chunks and no
                        // zip contents reports 0 and then 12.
                        case DocumentStateEnum.WaitForUpload:
                            Parent?.NewDocumentPending(FileName);
                            if (ZipContentInProgress != null)
                            {
                                Parent?.Parent?.Parent?.ZipContentOrChunkPending((uint)ZipContentInProgress.Count);
                            }

                            if (ChunksInProgress != null)
                            {
                                Parent?.Parent?.Parent?.ZipContentOrChunkPending((uint)ChunksInProgress.Count);
                            }
                            break;
                        // Reported with FurtherDetails as the only text; no notify-icon text is
                        // passed.
                        case DocumentStateEnum.UploadNotPossible:
                            Logger.Final.Information($"mandant={Parent?.Parent?.Client?.Id} category={Parent?.DocumentType?.Category} documentName={Parent?.DocumentType?.Name} file={FileName} state={_documentState.ToString()} details={FurtherDetails}");
                            Parent?.NewDocumentUploadNotPossible(FileName, FurtherDetails);
                            break;
                        // Only logged to Final; no parent callback follows, so the document's
                        // processing state at the folder is unchanged.
                        case DocumentStateEnum.FileRenamed:
                            Logger.Final.Information($"mandant={Parent?.Parent?.Client?.Id} category={Parent?.DocumentType?.Category} documentName={Parent?.DocumentType?.Name} file={FileName} state={_documentState.ToString()}");
                            break;
                        // Final outcome of a job: if deleting or moving the job file failed
                        // earlier, the parent gets the delete/move failure instead of success,
                        // with FurtherDetails as its text.
                        case DocumentStateEnum.JobProtocolEntriesSuccess:
                            Logger.Final.Information($"mandant={Parent?.Parent?.Client?.Id} category={Parent?.DocumentType?.Category} documentName={Parent?.DocumentType?.Name} file={FileName} state={_documentState.ToString()}");
                            if (WasErrorInDeletingJobFile)
                            {
                                Parent?.PendingDocumentDeleteOrMoveFailed(FileName, FurtherDetails);
                            }
                            else
                            {
                                Parent?.PendingDocumentSucceeded(FileName);
                            }
                            break;
                        // Both states pass FurtherDetails as the general text and as the
                        // notify-icon text; FurtherDetailsForNotifyIcon is not used here.
                        case DocumentStateEnum.JobGetStatusFailed:
                        case DocumentStateEnum.JobProtocolEntriesError:
                            Logger.Final.Information($"mandant={Parent?.Parent?.Client?.Id} category={Parent?.DocumentType?.Category} documentName={Parent?.DocumentType?.Name} file={FileName} state={_documentState.ToString()}");
                            Parent?.PendingDocumentFailedFatal(FileName, FurtherDetails, FurtherDetails);
                            break;
                        // A job that stayed in progress too long gets its own parent callback,
                        // again with FurtherDetails for both texts.
                        case DocumentStateEnum.JobTimeOut:
                            Logger.Final.Information($"mandant={Parent?.Parent?.Client?.Id} category={Parent?.DocumentType?.Category} documentName={Parent?.DocumentType?.Name} file={FileName} state={_documentState.ToString()}");
                            Parent?.PendingDocumentJobTimeOut(FileName, FurtherDetails, FurtherDetails);
                            break;
                    }
                }

                logger = Logger.Details;
                logger.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SETTER_EXIT fileName={FileName} _documentState={_documentState}");
            }
        }

        /// <summary>
        /// Set in the setter's DeleteOrMoveFailed branch for jobs and read in the
        /// JobProtocolEntriesSuccess branch to pick the parent callback; nothing here resets it.
        /// </summary>
        public bool WasErrorInDeletingJobFile { get; set; }

        public QueueStateEnum QueueState { get; set; }

        public string? FileName { get; set; }

        /// <summary>
        /// Detail text sent with failure states; the setter reads it at the moment a state is
        /// assigned, so it has to be set first.
        /// </summary>
        public string? FurtherDetails { get; set; }

        /// <summary>
        /// Specific details for notify icon.
        /// </summary>
        public string? FurtherDetailsForNotifyIcon { get; set; }

        // ReSharper disable once MemberCanBePrivate.Global
        public DocumentTypeSubfolder? Parent { get; set; }

        public DCO.Document? Document { get; set; }

        public bool IsJob { get; }
        #endregion // Properties

        #region Enums
        /// <summary>
        /// The setter's switch handles only some of these states; the others, for example
        /// Uploading, JobCreated or UploadSucceeded, just update the field and the logs.
        /// </summary>
        public enum DocumentStateEnum
        {
            // @formatter:off
            Undefined,
            EndOfQueue,                         // inbox queue after last file

            FileDeletedOrMoved,                 // Fin. result: Upload succeeded (Parent.PendingDocumentSucceeded())
            DeleteOrMoveFailed,                 // Fin. result: Upload succeeded, but deleting/moving the original file failed (Parent.PendingDocumentDeleteOrMoveFailed())

            JobCreating,                        // Creating an export job
            JobCreated,
            JobCreationFailed,                  // Fin. result: Document failed to upload (Parent.PendingDocumentFailedFatal())

            UploadSucceeded,
            UploadFailed,                       // Fin. result: Document failed to upload (Parent.PendingDocumentFailedFatal())
            UploadSkipped,
            UploadCanceledByUser,               // Fin. result: Document upload canceled by user
            UploadCanceledByLogout,             // Fin. result: Document upload canceled by logout - cancel flag, that upload process was canceled completely
            UploadCanceledBySilentUpdate,       // Fin. result: Document upload canceled by silent update - cancel flag, that upload process was canceled completely
            UploadCanceledPartiallyByLogout,    // Fin. result: Job upload canceled by logout

            JobFinalizing,
            JobFinalized,
            JobFinalizingFailedRecoverable,     // Fin. result: Job upload finished => will try to finalize again
            JobFinalizingFailedFatal,           // Fin. result: Failure, if number of finalize steps exceeded

            JobGetStatusSucceeded,
            JobGetStatusFailed,

            JobTimeOut,                         // Fin. result: Failure, if job was too long in progress

            JobProtocolEntriesError,
            JobProtocolEntriesSuccess,

            // new for Retry
            Uploading,
            WaitForUpload,

            UploadNotPossible,                  // caused by increasing user space limitations
            UploadFailedPartially,              // Upload of chunks/zipContents failed despite retry, but rest of chunks/zipContents can be uploaded including job finalization result
            FileRenamed,                        // file has been renamed to avoid conflicts (with same filename, but different content) in dxso job at recipient side
            UploadFailedRecoverable,            // Upload failed, will be tried again from the retry queue
            RetryUploading,                     // Upload from the retry queue in progress
            UploadFailedFatalPartially,         // Upload of a part failed for good, the rest of the job/zip goes on
            RetryUploadingPartially,            // Upload of a job/zip from the retry queue in progress
            // @formatter:on
        }

        /// <summary>
        /// Held in QueueState, which this class only initializes to Undefined.
        /// </summary>
        public enum QueueStateEnum
        {
            // @formatter:off
            Undefined,
            FirstUploadEnqueued,
            FirstUploadDequeued,
            RetryUploadEnqueued,
            RetryUploadDequeued,
            RetryDeleteEnqueued,
            RetryDeleteDequeued,
            FirstDeleteEnqueued,
            FirstDeleteDequeued,
            UploadedDocumentsEnqueued,
            UploadedDocumentsDequeued,
            FirstDeleteFinished,
            // @formatter:on
        }

        /// <summary>
        /// Values are set explicitly, so their numbers stay the same if members are reordered.
        /// </summary>
        public enum DxsoJobStatusEnum
        {
            OpenAndNotFinalized = 0,                            // Job wurde eroeffnet aber bisher nicht finalisiert
            StartedAndStillInProgress = 1,                      // Job wird serverseitig derzeit verarbeitet
            ProcessedSuccessfully = 2,                          // Job wurde nach erfolgreicher Finalisierung verarbeitet
            NotProcessedAndCriticalErrors = 3,                  // Job wurde nicht verarbeitet aufgrund von Fehlern (z.B. ungueltige JobXml, fehlerhafte Authentifizierung)
            ProcessedPartiallyAndErrors = 4,                    // Job wurde fehlerhaft mit vielen Fehlerdokumenten (z.B. ungueltige Dokument-XmLs oder Inhaltsdateien) verarbeitet
            CancelledSuccessfully = 5,                          // Job wurde erfolgreich storniert. Dient der Fehlerbehandlung: Cancel bei nicht erfuellten Anforderungen. Solche Jobs werden spaeter geloescht/aufgeraeumt
            CancelledBecauseOfNotFulfilledRequirements = 6      // Job wurde (serverseitig) aufgrund nicht erfuellter Anforderungen storniert (z.B. geloscht)
        }

        #endregion

        /// <summary>
        /// Static, so setting it changes the encoding used by every later extraction of every
        /// document in the process.
        /// </summary>
        public static int DecompressCodePage { get; set; } = 858;

        /// <summary>
        /// Decompressing archive with custom code page due
        /// German Umlauts / special characters are displayed wrongly only in kombination with older PowerShell
        /// </summary>
        /// <param name="sourceArchiveFileName">Archive file name</param>
        /// <param name="destinationDirectoryName">Name of the target directory</param>
        public static void ExtractToDirectoryUsingCustomCodePage(string sourceArchiveFileName, string destinationDirectoryName)
        {
            // Extracts using the encoding for DecompressCodePage. If that fails for any reason,
            // the partly written destination is removed and extraction is repeated with ZipFile's
            // default name decoding. Only if that also fails does an exception leave the method.
            try
            {
                Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY sourceArchiveFileName={sourceArchiveFileName} destinationDirectoryName={destinationDirectoryName} DecompressCodePage={DecompressCodePage}");

                // The read-only flag is removed before extraction and is not restored afterwards,
                // so the source file stays writable.
                FileAttributes file = File.GetAttributes(sourceArchiveFileName);
                if ((file & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    file &= ~FileAttributes.ReadOnly;
                    File.SetAttributes(sourceArchiveFileName, file);
                }

                // Entry names are decoded with the encoding for DecompressCodePage; a missing code
                // page or a broken archive ends up in the catch below.
                ZipFile.ExtractToDirectory(sourceArchiveFileName, destinationDirectoryName, Encoding.GetEncoding(DecompressCodePage));

                Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT", ex);

                try
                {
                    // Deleted first so the retry starts from an empty target; ExtractToDirectory
                    // without overwrite fails with an IOException when a file it writes already
                    // exists.
                    if (!string.IsNullOrEmpty(destinationDirectoryName) && Directory.Exists(destinationDirectoryName))
                    {
                        Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=Directory.Delete dir={destinationDirectoryName}");
                        Directory.Delete(destinationDirectoryName, true);
                        Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=Directory.Delete");
                    }

                    Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY");
                    // Retry without an explicit encoding, leaving entry name decoding to the
                    // library default.
                    ZipFile.ExtractToDirectory(sourceArchiveFileName, destinationDirectoryName);
                    Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT");
                }
                catch(Exception exInner)
                {
                    Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                    Logger.Details.Error(exInner, "Rethrown Exception");
                    // Rethrows the retry's exception; the first one is only written to the debug
                    // log.
                    throw;
                }
            }
        }

        /// <summary>
        /// Extracts a plain ZIP. Only an IOException escaping both attempts of
        /// ExtractToDirectoryUsingCustomCodePage leads to renaming; other exceptions propagate
        /// unchanged. The renaming rewrites the source archive itself before extracting it once
        /// more.
        /// </summary>
        public void ExtractToDirectoryAndRenameFilesInZipIfNecessary(string sourceArchiveFileName, string destinationDirectoryName)
        {
            try
            {
                Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY sourceArchiveFileName={sourceArchiveFileName} destinationDirectoryName={destinationDirectoryName} DecompressCodePage={DecompressCodePage}");

                ExtractToDirectoryUsingCustomCodePage(sourceArchiveFileName, destinationDirectoryName);

                Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (IOException ex)
            {
                Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT", ex);

                try
                {
                    // Cleared again because the failed attempts may have left files that would
                    // block the next extraction.
                    if (!string.IsNullOrEmpty(destinationDirectoryName) && Directory.Exists(destinationDirectoryName))
                    {
                        Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=Directory.Delete dir={destinationDirectoryName}");
                        Directory.Delete(destinationDirectoryName, true);
                        Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=Directory.Delete");
                    }

                    Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY");

                    // Rewrites the original archive in place: entries whose names FilterUtils
                    // changes are replaced by renamed copies, and duplicate names abort with
                    // InvalidOperationException before anything is changed. The return value is
                    // ignored, which in this non-job mode is always null.
                    RenameZipEntriesAndCheckForDuplicates(sourceArchiveFileName);
                    ExtractToDirectoryUsingCustomCodePage(sourceArchiveFileName, destinationDirectoryName);
                    Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT");
                }
                catch(Exception exInner)
                {
                    Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                    Logger.Details.Error(exInner, "Rethrown Exception");
                    throw;
                }
            }
        }

        /// <summary>
        /// Job variant. Returns null when the first extraction works. Otherwise it returns the
        /// chunk list for the renamed entries, or null if no entry needed renaming; callers then
        /// build the chunk list from the extracted files.
        /// </summary>
        public List<ChunkInProgress>? ExtractToDirectoryAndRenameFilesInZipForDxsoJobIfNecessary(string sourceArchiveFileName, string destinationDirectoryName) // NOSONAR S2386: Used SonarQubeAnalysis, but it displays this message although it's legal!?
        {
            try
            {
                Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY sourceArchiveFileName={sourceArchiveFileName} destinationDirectoryName={destinationDirectoryName} DecompressCodePage={DecompressCodePage}");

                FileAttributes file = File.GetAttributes(sourceArchiveFileName);
                if ((file & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    file &= ~FileAttributes.ReadOnly;
                    File.SetAttributes(sourceArchiveFileName, file);
                }

                ExtractToDirectoryUsingCustomCodePage(sourceArchiveFileName, destinationDirectoryName);
                Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
                // Null tells the caller that no renaming took place and the chunk list must be
                // built from the extracted files.
                return null;        // Normalfall
            }
            catch (IOException ex)
            {
                Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT", ex);

                try
                {
                    if (!string.IsNullOrEmpty(destinationDirectoryName) && Directory.Exists(destinationDirectoryName))
                    {
                        Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=Directory.Delete dir={destinationDirectoryName}");
                        Directory.Delete(destinationDirectoryName, true);
                        Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=Directory.Delete");
                    }

                    Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY");
                    // Unlike the plain-ZIP path, the renaming works on a copy placed next to the
                    // destination folder, so the job file in the watched folder keeps its original
                    // entry names; the copy is deleted once extraction is over.
                    string newTemporaryFileNameForDxso = destinationDirectoryName + "_" + Path.GetFileName(sourceArchiveFileName);
                    // The folder was just deleted; creating it again also makes sure its parent,
                    // where the copy goes, exists, since File.Copy does not create directories.
                    Directory.CreateDirectory(destinationDirectoryName);
                    File.Copy(sourceArchiveFileName, newTemporaryFileNameForDxso);

                    try
                    {
                        List<ChunkInProgress> chunksInProgress = RenameZipEntriesAndCheckForDuplicates(newTemporaryFileNameForDxso, true);
                        ExtractToDirectoryUsingCustomCodePage(newTemporaryFileNameForDxso, destinationDirectoryName);
                        Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT");
                        // The list covers every entry of the archive, including names that the
                        // caller's filtering may drop later.
                        return chunksInProgress;     // Ausnahme
                    }
                    finally
                    {
                        if (File.Exists(newTemporaryFileNameForDxso))
                        {
                            File.Delete(newTemporaryFileNameForDxso);
                        }
                    }
                }
                catch(Exception exInner)
                {
                    Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                    Logger.Details.Error(exInner, "Rethrown Exception");
                    throw;
                }
            }
        }

        /// <summary>
        /// Renames special entries in ZIP files that contain characters that can cause errors using data center service.
        /// </summary>
        /// <param name="file">Path of the ZIP file</param>
        /// <param name="isJob">Collect the chunks of a job-zip</param>
        /// <returns>The chunks if a job-zip entry was renamed, otherwise null</returns>
        private List<ChunkInProgress>? RenameZipEntriesAndCheckForDuplicates(string file, bool isJob = false)
        {
            // Update mode writes all changes back to the file when the archive is disposed; the
            // FileStream is owned by the archive and closed with it.
            try
            {
                Logger.Details.Debug($@"{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY file={file}");
                bool chunkRenamed = false;

                using (ZipArchive archive = new(File.Open(file, FileMode.Open, FileAccess.ReadWrite), ZipArchiveMode.Update))
                {
                    // Snapshot of the entries, since the loop below creates and deletes entries
                    // and the live Entries collection must not change while it is enumerated.
                    ZipArchiveEntry[] entries = archive.Entries.ToArray();

                    // Duplicates are judged on entry.Name, the file name without folder part,
                    // ignoring case; so "a/x.pdf" and "b/X.PDF" also abort, and the message names
                    // the first duplicate found.
                    string[] duplicates = CheckForDuplicates(entries.Select(e => e.Name).ToArray());
                    if (duplicates.Any())
                    {
                        Logger.Details.Debug($"{MethodBase.GetCurrentMethod()?.Name} event=duplicate-in-zip file={file} duplicates=[{string.Join(",", duplicates)}]");
                        throw new InvalidOperationException(string.Format(Resources.ErrorTextDuplicateFilenameInZip, duplicates[0]));
                    }

                    // In job mode, one chunk per entry is created up front with its original name
                    // in archive order; renamed entries update their chunk further down.
                    List<ChunkInProgress>? chunksInProgress = null;
                    if(isJob) {
                        chunksInProgress = entries.Select(p => p.Name).ToList().Select(f => new ChunkInProgress(f)).ToList();
                    }
                    // Holds all original names; new names are appended and originals are never
                    // removed, so a new name cannot equal any earlier or existing name, even of an
                    // entry already deleted.
                    List<string> filenames = entries.Select(p => p.Name).ToList();

                    foreach (ZipArchiveEntry entry in entries)
                    {
                        // Restarts for each entry, so every renamed entry searches its suffixes
                        // from _1 again.
                        int i = 0;
                        string filteredFileName = FilterUtils.ReplaceInvalidSignsInFilename(entry.Name);
                        if (filteredFileName != entry.Name)
                        {
                            chunkRenamed = true;
                            string originalFilename = filteredFileName;
                            // _1, _2 .. n anhaengen bei vorhandenen Dateinamen bis zum ersten nicht vorhandenen Dateinamen
                            while (filenames.Contains(filteredFileName))
                            {
                                i++;
                                // The suffix goes before the first dot, not the last. Example:
                                // with "a.b.txt" and "a_1.b.txt" taken, i=1 gives "a_1.b.txt",
                                // which is taken, and i=2 gives "a_2.b.txt", which is used. A name
                                // without a dot gets the suffix at its end, so "readme" becomes
                                // "readme_1".
                                int dotIndex = originalFilename.IndexOf('.');
                                filteredFileName = dotIndex < 0 ? originalFilename + $"_{i}" : originalFilename.Insert(dotIndex, $"_{i}"); //z.B. aus myDoc.txt myDoc_1.txt
                            }

                            // Update mode has no rename, so the content is copied into a new entry
                            // under the new name and the old entry is deleted; the new entry is
                            // placed after the existing ones.
                            ZipArchiveEntry newEntry = archive.CreateEntry(filteredFileName);
                            using (Stream source = entry.Open())
                            {
                                using (Stream dest = newEntry.Open())
                                {
                                    source.CopyTo(dest);
                                }
                            }
                            entry.Delete();

                            filenames.Add(filteredFileName);
                            if (isJob)
                            {
                                // The chunk created above for this entry takes the new name, so
                                // the upload uses what will exist on disk after extraction.
                                chunksInProgress.Find(p => p.FileName == entry.Name).FileName = filteredFileName;
                            }
                            else
                            {
                                // For plain ZIPs, each rename goes to the Final log with the old
                                // name as details; for jobs the rename log is written per chunk in
                                // TryAddChunksInProgress.
                                Logger.Final.Information($"mandant={Parent?.Parent?.Client?.Id} category={Parent?.DocumentType?.Category} documentName={Parent?.DocumentType?.Name} file={filteredFileName} state=filenameChanged details={entry.Name}");
                            }
                        }
                    }

                    // In job mode, the list is returned only when at least one entry was renamed;
                    // otherwise null, and the caller builds the chunk list from the extracted
                    // files instead.
                    if (isJob & chunkRenamed)
                    {
                        Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT return chunksInProgress");
                        return chunksInProgress;
                    }

                    Logger.Details.Debug($@"DocumentInProgress.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT return null");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($@"{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }

        /// <summary>
        /// Groups names ignoring case under the current culture and keeps groups with more than one
        /// member. Example: ["a.txt","A.TXT","b.txt"] yields ["a.txt"], each key being the first
        /// name of its group; an empty input yields an empty array.
        /// </summary>
        public static string[] CheckForDuplicates(string[] names)
        {
            return names.GroupBy(name => name, StringComparer.CurrentCultureIgnoreCase).Where(name => name.Count() > 1).Select(duplicate => duplicate.Key).ToArray();
        }

        /// <summary>
        /// Fills ChunksInProgress for a job. It extracts the archive, rejects subfolders and
        /// filters names with excludedPrefixes. It then requires document.xml unless the job is the
        /// non-standard kind, drops _inhalt.html and rejects nested ZIPs or more than 5000 chunks.
        /// It does nothing when TempPathOfChunks cannot be built. Any failure deletes the chunk
        /// folder and rethrows.
        /// </summary>
        public void TryAddChunksInProgress(string excludedPrefixes)
        {
            Stopwatch stopwatch = new();
            try
            {
                Serilog.ILogger logger = Logger.Details;
                logger.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY TempPathOfChunks={TempPathOfChunks}");

                if (!string.IsNullOrEmpty(TempPathOfChunks))
                {
                    IDriveMappingCacheService? driveMappingService = Parent?.Parent?.Parent?.DriveMappingCacheService;
                    // When the drive mapping service is available, the path goes through its
                    // TryBuildToughPath; otherwise FullPath is used as it is.
                    string? fullPath = driveMappingService == null ? FullPath : driveMappingService.TryBuildToughPath(FullPath);

                    PerfLog.WritePerfLogEntry("Start: Extract and rename files in job", this, null, "START");
                    stopwatch.Start();

                    List<ChunkInProgress>? nonRfc3986Chunks = ExtractToDirectoryAndRenameFilesInZipForDxsoJobIfNecessary(fullPath, TempPathOfChunks);
                    // Any subfolder means the archive held entries inside folders, which a job may
                    // not contain.
                    string[] dirs = Directory.GetDirectories(TempPathOfChunks);
                    if (dirs.Length > 0)
                    {
                        throw new InvalidOperationException(Resources.ErrorTextFolderInZipFile);
                    }

                    // remove those files from the list of chunks whose name is generally invalid
                    string[]? filteredChunkFilenames = null;
                    // When entries were renamed, the chunk list from the archive is kept, reduced
                    // to the accepted names; otherwise chunks are built from the files in the temp
                    // folder. Either way filteredChunkFilenames holds the names used by the checks
                    // below.
                    if (nonRfc3986Chunks != null)
                    {
                        string[] fileNames = nonRfc3986Chunks.Select(f => f.FileName).ToArray();
                        filteredChunkFilenames = FilterUtils.FilterAcceptedFileNames(fileNames, excludedPrefixes);
                        nonRfc3986Chunks = nonRfc3986Chunks.FindAll(p => filteredChunkFilenames.Contains(p.FileName)).ToList();
                    }
                    else
                    {
                        // Each listed path passes through RemoveIllegalPathCharsInFileName before
                        // filtering, and the resulting names become the chunks' file names.
                        string[] filenames = Directory.GetFiles(TempPathOfChunks).Select(p => FilterUtils.RemoveIllegalPathCharsInFileName(p)).ToArray();
                        filteredChunkFilenames = FilterUtils.FilterAcceptedFileNames(filenames, excludedPrefixes);
                        nonRfc3986Chunks = filteredChunkFilenames.Select(f => new ChunkInProgress(f)).ToList();
                    }

                    PerfLog.WritePerfLogEntry("Finished: Extract and rename files in job", this, null, stopwatch.Elapsed.ToString(), nonRfc3986Chunks.Count.ToString());

                    // Example: index.xml, _inhalt.html, job.xml and a.pdf, in any case, make this
                    // true; adding document.xml makes it false, and the job is handled as a
                    // standard one.
                    IsDmsNonStandardDxsoJob = filteredChunkFilenames.Contains("index.xml", StringComparer.CurrentCultureIgnoreCase)
                                              && filteredChunkFilenames.Contains("_inhalt.html", StringComparer.CurrentCultureIgnoreCase)
                                              && filteredChunkFilenames.Contains("job.xml", StringComparer.CurrentCultureIgnoreCase)
                                              && !filteredChunkFilenames.Contains("document.xml", StringComparer.CurrentCultureIgnoreCase);

                    // A standard job without document.xml is rejected; the check ignores case,
                    // like the one above.
                    if (!filteredChunkFilenames.Contains("document.xml", StringComparer.CurrentCultureIgnoreCase) && !IsDmsNonStandardDxsoJob)
                    {
                        throw new InvalidOperationException(Resources.ErrorTextMissingDocumentXML);
                    }

                    if (IsDmsNonStandardDxsoJob)
                    {
                        // The mapping index file is not uploaded
                        ChunkInProgress indexHtmlChunk = nonRfc3986Chunks.Find(f => { return string.Equals(f.FileName, "_inhalt.html", StringComparison.CurrentCultureIgnoreCase); });
                        // Find ignores case, like the detection above; when no chunk matches, Remove
                        // receives null and returns false, which is what isRemoved shows in the
                        // log.
                        bool isRemoved = nonRfc3986Chunks.Remove(indexHtmlChunk);
                        logger = Logger.Details;
                        logger.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name}  event=Checkpoint DMS-Export, IsDmsNonStandardDxsoJob={IsDmsNonStandardDxsoJob} --> remove _inhalt.html, isRemoved={isRemoved}");
                    }
                    else
                    {
                        logger = Logger.Details;
                        logger.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=Checkpoint DMS-Export, IsDmsNonStandardDxsoJob={IsDmsNonStandardDxsoJob}");
                    }

                    // Check: ZIP in ZIP - not allowed nested in a ZIP-Archive!
                    if (nonRfc3986Chunks.Any(c => c.FileName.EndsWith(".zip", StringComparison.CurrentCultureIgnoreCase)))
                    {
                        // Any chunk name ending in .zip, in any case, rejects the whole job.
                        throw new InvalidOperationException(Resources.ErrorTextZipInZip);
                    }

                    // Check: Too much entries - not allowed for good performance!
                    if (nonRfc3986Chunks.Count > 5000)
                    {
                        // Exactly 5000 chunks pass and 5001 are rejected; the count is taken after
                        // _inhalt.html was removed, so a non-standard job may hold one more file.
                        throw new InvalidOperationException(Resources.ErrorTextTooManyFilesInJob);
                    }

                    // Each chunk is linked to this document before it is added, so its Parent
                    // chain reaches the client and document type used in the log line.
                    nonRfc3986Chunks.ForEach(c =>
                    {
                        logger = Logger.Details;
                        logger.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY chunk={c.FileName}");
                        c.Parent = this;
                        // Logged to Final only when the chunk's RenamedFileName is set and differs
                        // from its OriginalFilename, matching the rename log written for plain
                        // ZIPs.
                        if (!string.IsNullOrWhiteSpace(c.RenamedFileName) && c.RenamedFileName != c.OriginalFilename)
                        {
                            Logger.Final.Information(
                                $"mandant={c.Parent?.Parent?.Parent?.Client?.Id} " +
                                $"category={c.Parent?.Parent?.DocumentType?.Category} " +
                                $"documentName={c.Parent?.Parent?.DocumentType?.Name} " +
                                $"file={c.RenamedFileName} " +
                                $"state=filenameChanged " +
                                $"details={c.OriginalFilename}");
                        }

                        ChunksInProgress.Add(c);
                        Logger.Details.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT");
                    });
                }

                Logger.Details.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");

                // The perf log records the abort with the elapsed time and the exception message.
                PerfLog.WritePerfLogEntry("ABORT_FROM Extract and rename files in job", this, null, stopwatch.Elapsed.ToString(), string.Empty, ex.Message);

                // Removes everything extracted for the job before rethrowing; ChunksInProgress is
                // left as it is.
                if (!string.IsNullOrEmpty(TempPathOfChunks) && Directory.Exists(TempPathOfChunks))
                {
                    Logger.Details.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=Directory.Delete dir={TempPathOfChunks}");
                    Directory.Delete(TempPathOfChunks, true);
                    Logger.Details.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=Directory.Delete");
                }
                throw;
            }
        }

        /// <summary>
        /// Plain-ZIP counterpart of TryAddChunksInProgress. It has no document.xml check and no
        /// entry-count limit. Extracted files are filtered, sorted and renamed through FilterUtils,
        /// then added to ZipContentInProgress with this document as parent. A failure deletes the
        /// zip-content folder and rethrows.
        /// </summary>
        public void TryAddZipContentInProgress(string excludedPrefixes)
        {
            Stopwatch stopwatch = new();
            try
            {
                Serilog.ILogger logger = Logger.Details;
                logger.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY TempPathOfZipContent={TempPathOfZipContent}");
                if (!string.IsNullOrEmpty(TempPathOfZipContent))
                {
                    IDriveMappingCacheService? driveMappingService = Parent?.Parent?.Parent?.DriveMappingCacheService;
                    string? fullPath = driveMappingService == null ? FullPath : driveMappingService.TryBuildToughPath(FullPath);

                    PerfLog.WritePerfLogEntry("Start: Extract and rename files in zip", this, null, "START");
                    stopwatch.Start();

                    // May rewrite the source archive in place when entry names have to be renamed
                    // for extraction to succeed.
                    ExtractToDirectoryAndRenameFilesInZipIfNecessary(fullPath, TempPathOfZipContent);
                    string[] dirs = Directory.GetDirectories(TempPathOfZipContent);
                    if (dirs.Length > 0)
                    {
                        // Folder entries are rejected for plain ZIPs as well, and the temp folder
                        // is removed in the catch below.
                        throw new InvalidOperationException(Resources.ErrorTextFolderInZipFile);
                    }

                    string[] files = Directory.GetFiles(TempPathOfZipContent);
                    string[] filenames = files.Select(p => FilterUtils.RemoveIllegalPathCharsInFileName(p)).ToArray();
                    string[] filteredFilenames = FilterUtils.FilterAcceptedFileNames(filenames, excludedPrefixes);
                    // The order comes from SortFileNames, using the RealPackageMode of the
                    // parent's parent, and the zip contents are created in this order.
                    string[] sortedFilenames = FilterUtils.SortFileNames(filteredFilenames, Parent?.Parent?.RealPackageMode, TempPathOfZipContent);

                    // Works on the files in the temp folder; the FullPath passed here is the
                    // unmapped original path, not the fullPath used for extraction.
                    string[] renameFilenamesWithInvalidCharacters =  FilterUtils.RenameFilenameWithInvalidCharacters(
                        new List<string> { TempPathOfZipContent }, 
                        sortedFilenames.ToList(), 
                        this.Parent,
                        true,
                        FullPath);

                    PerfLog.WritePerfLogEntry("Finished: Extract and rename files in zip", this, null, stopwatch.Elapsed.ToString(), renameFilenamesWithInvalidCharacters.Length.ToString());
                     
                    // Check: ZIP in ZIP - not allowed nested in a ZIP-Archive!
                    if (renameFilenamesWithInvalidCharacters.Any(c => c.EndsWith(".zip", StringComparison.CurrentCultureIgnoreCase)))
                    {
                        // The check runs on the names after renaming, so a nested ZIP cannot pass
                        // by a changed name.
                        throw new InvalidOperationException(Resources.ErrorTextZipInZip);
                    }

                    // One ZipContentInProgress per remaining name; each is linked to this document
                    // before it is added to the list.
                    List<ZipContentInProgress> zipContentInProgress = renameFilenamesWithInvalidCharacters.ToList().Select(f => new ZipContentInProgress(f)).ToList();
                    zipContentInProgress.ForEach(
                            c =>
                            {
                                logger = Logger.Details;
                                logger.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY chunk={c.FileName}");
                                c.Parent = this;

                                ZipContentInProgress.Add(c);
                                Logger.Details.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT");
                            });
                }

                Logger.Details.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");

                PerfLog.WritePerfLogEntry("ABORT_FROM Extract and rename files in zip", this, null, stopwatch.Elapsed.ToString(), string.Empty, ex.Message);

                // Removes the extracted files before rethrowing, so a rejected ZIP leaves nothing
                // behind in the repository temp path.
                if (!string.IsNullOrEmpty(TempPathOfZipContent) && Directory.Exists(TempPathOfZipContent))
                {
                    Logger.Details.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=Directory.Delete dir={TempPathOfZipContent}");
                    Directory.Delete(TempPathOfZipContent, true);
                    Logger.Details.Debug($@"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=Directory.Delete");
                }
                throw;
            }
        }
    }
}
