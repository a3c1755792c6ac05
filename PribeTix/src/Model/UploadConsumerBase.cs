/*
 * The upload step shared by FirstUploadConsumer and RetryUploadConsumer. UploadOneFileOrStartOrProceedJob
 * takes one document and uploads it through IDcoUploadService: a plain file in one call, a zip entry
 * by entry, or a job (create, attach each chunk, finalize, then status and protocol). A document
 * taken from the retry queue proceeds where it stopped: entries and chunks already delivered are
 * not sent again. On success the document goes to the uploaded-documents queue, which feeds the
 * delete consumers. A recoverable failure (no connection, server temporarily unavailable, file
 * still in use) puts it on the retry queue until the retry limit; anything else sets a failed
 * state with its details. The first document of a package is uploaded alone; the server id it
 * gets becomes the sequence id of the package's other documents, which are then released to the
 * first upload queue. Every call releases one slot of the upload semaphore, taken by the caller.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using PribeTix.Model.DCO;
using static PribeTix.Model.DocumentInProgress;

namespace PribeTix.Model
{
    public class UploadConsumerBase
    {
        private readonly IDcoUploadService _dcoUploadService;
        private readonly IDriveMappingCacheService _driveMappingCacheService;
        private readonly BlockingQueue<DocumentInProgress> _firstUploadQueue;
        private readonly BlockingQueue<Tuple<DateTime, DocumentInProgress>> _retryUploadQueue;
        /// <summary>
        /// Locked by TransferPoint while it parks documents and here while a package is released.
        /// </summary>
        private readonly Dictionary<Guid, List<DocumentInProgress>> _packageStorageDictionary;
        private readonly BlockingQueue<DocumentInProgress> _uploadedDocumentsQueue;
        private readonly SemaphoreSlim _parallelUploadAvailable;
        private readonly SemaphoreSlim _parallelUploadAvailableFilesInZips;
        private readonly ThreadCounter _threadCounterFilesInZip;
        private readonly int _retryTimeSpanSecs;
        private readonly int _retryLimit;

        protected UploadConsumerBase(IDcoUploadService dcoUploadService,
            IDriveMappingCacheService driveMappingCacheService, AppSettings appSettings, ISettingsService settingsService,
            IUploadFlowControllerService uploadFlowControllerService,
            BlockingQueue<DocumentInProgress> firstUploadQueue,
            BlockingQueue<Tuple<DateTime, DocumentInProgress>> retryUploadQueue,
            Dictionary<Guid, List<DocumentInProgress>> packageStorageDictionary,
            BlockingQueue<DocumentInProgress> uploadedDocumentsQueue, SemaphoreSlim parallelUploadAvailable,
            ThreadCounter threadCounter, SemaphoreSlim parallelUploadAvailableFilesInZips,
            ThreadCounter threadCounterFilesInZip, int retryTimeSpanSecs, int retryLimit)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_ENTRY");
            _dcoUploadService = dcoUploadService;
            _driveMappingCacheService = driveMappingCacheService;
            _firstUploadQueue = firstUploadQueue;
            _retryUploadQueue = retryUploadQueue;
            _packageStorageDictionary = packageStorageDictionary;
            _uploadedDocumentsQueue = uploadedDocumentsQueue;
            _parallelUploadAvailable = parallelUploadAvailable;
            _parallelUploadAvailableFilesInZips = parallelUploadAvailableFilesInZips;
            _threadCounterFilesInZip = threadCounterFilesInZip;
            _retryTimeSpanSecs = retryTimeSpanSecs;
            _retryLimit = retryLimit;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_EXIT");
        }

        /// <summary>
        /// Never throws, and releases the slot of _parallelUploadAvailable that the caller took.
        /// </summary>
        protected void UploadOneFileOrStartOrProceedJob(DocumentInProgress documentInProgress)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY " +
                                     $"fileName={documentInProgress.FileName} isJob={documentInProgress.IsJob} " +
                                     $"documentState={documentInProgress.DocumentState} uploadRetryCount={documentInProgress.UploadRetryCount}");
                DocumentStateEnum? canceledState = CanceledStateOrNull(documentInProgress);
                if (canceledState != null)
                {
                    ReleasePackage(documentInProgress, null);
                    documentInProgress.DocumentState = canceledState.Value;
                }
                else if (documentInProgress.IsJob)
                {
                    UploadJob(documentInProgress);
                }
                else if (documentInProgress.ZipContentInProgress.Count > 0)
                {
                    UploadZipContent(documentInProgress);
                }
                else
                {
                    UploadFile(documentInProgress);
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT " +
                                     $"fileName={documentInProgress.FileName} documentState={documentInProgress.DocumentState}");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(ex, "Ignored Exception");
                documentInProgress.FurtherDetails ??= ex.Message;
            }
            finally
            {
                try
                {
                    _parallelUploadAvailable.Release();
                }
                catch (SemaphoreFullException ex)
                {
                    // The flow controller may already have raised the count to its maximum.
                    Logger.Details.Error(ex, "Ignored Exception");
                }
            }
        }

        private void UploadFile(DocumentInProgress documentInProgress)
        {
            documentInProgress.DocumentState = documentInProgress.UploadRetryCount == 0 ? DocumentStateEnum.Uploading : DocumentStateEnum.RetryUploading;
            try
            {
                PackagedUploadControlBlock block = documentInProgress.PackagedUploadControlBlock;
                documentInProgress.Document = _dcoUploadService.UploadDocument(
                    _driveMappingCacheService.TryBuildToughPath(documentInProgress.FullPath),
                    documentInProgress.Parent.Parent.Client, documentInProgress.Parent.DocumentType, "",
                    block?.DcoGuidOfPackageOrNull, block?.DcoGuidOfPackageOrNull == null ? 0 : block.SequenceNumberInPackage);
            }
            catch (Exception ex)
            {
                Logger.Details.Error(ex, "Ignored Exception");
                if (!RetryLater(documentInProgress, ex))
                {
                    ReleasePackage(documentInProgress, null);
                    SetFailed(documentInProgress, ex, DocumentStateEnum.UploadFailed);
                }
                return;
            }
            // Taken by the server: what follows does not turn it into a failure.
            documentInProgress.DocumentState = DocumentStateEnum.UploadSucceeded;
            EnqueueUploaded(documentInProgress);
            ReleasePackage(documentInProgress, documentInProgress.Document?.Id);
        }

        /// <summary>
        /// The entries run in parallel up to the files-in-zip limit, except the first entry of a
        /// package, whose server id the others need as their sequence id.
        /// </summary>
        private void UploadZipContent(DocumentInProgress documentInProgress)
        {
            List<ZipContentInProgress> pending = documentInProgress.ZipContentInProgress
                .Where(z => z.ZipContentState == ZipContentInProgress.ZipContentStateEnum.ZipContentReadyForUpload ||
                            z.ZipContentState == ZipContentInProgress.ZipContentStateEnum.ZipContentUploadFailedRecoverable).ToList();
            bool someDone = pending.Count < documentInProgress.ZipContentInProgress.Count;
            documentInProgress.DocumentState = documentInProgress.UploadRetryCount == 0 ? DocumentStateEnum.Uploading
                : someDone ? DocumentStateEnum.RetryUploadingPartially : DocumentStateEnum.RetryUploading;
            documentInProgress.OneZipContentInTaskFailedRecoverable = false;

            ZipContentInProgress first = pending.FirstOrDefault(z => z.PackagedUploadControlBlock?.IsFirstInPackage == true);
            if (first != null)
            {
                UploadOneZipContent(first);
                pending.Remove(first);
                // A first entry that did not get through leaves the rest of the package without
                // its sequence id, so they wait for the retry as well.
                if (first.ZipContentState != ZipContentInProgress.ZipContentStateEnum.ZipContentUploadSucceeded &&
                    first.ZipContentState != ZipContentInProgress.ZipContentStateEnum.ZipContentUploadFailedFatal)
                {
                    pending.Clear();
                }
                pending.ForEach(z => z.PackagedUploadControlBlock.DcoGuidOfPackageOrNull = first.PackagedUploadControlBlock.DcoGuidOfPackageOrNull);
            }

            Task.WaitAll(pending.Select(z =>
            {
                _parallelUploadAvailableFilesInZips.Wait();
                return Task.Run(() =>
                {
                    try
                    {
                        _threadCounterFilesInZip?.Increase();
                        UploadOneZipContent(z);
                    }
                    finally
                    {
                        _threadCounterFilesInZip?.Decrease();
                        _parallelUploadAvailableFilesInZips.Release();
                    }
                });
            }).ToArray());

            List<ZipContentInProgress> all = documentInProgress.ZipContentInProgress;
            bool anySucceeded = all.Any(z => z.ZipContentState == ZipContentInProgress.ZipContentStateEnum.ZipContentUploadSucceeded);
            bool anyFatal = all.Any(z => z.ZipContentState == ZipContentInProgress.ZipContentStateEnum.ZipContentUploadFailedFatal);
            ZipContentInProgress anyRecoverable = all.FirstOrDefault(z => z.ZipContentState == ZipContentInProgress.ZipContentStateEnum.ZipContentUploadFailedRecoverable);
            ZipContentInProgress firstFailed = all.FirstOrDefault(z => z.ZipContentState == ZipContentInProgress.ZipContentStateEnum.ZipContentUploadFailedFatal) ?? anyRecoverable;
            DocumentStateEnum? canceledState = CanceledStateOrNull(documentInProgress);

            if (anyRecoverable != null && canceledState == null && documentInProgress.UploadRetryCount < _retryLimit)
            {
                documentInProgress.OneZipContentInTaskFailedRecoverable = true;
                if (anyFatal)
                {
                    documentInProgress.DocumentState = DocumentStateEnum.UploadFailedFatalPartially;
                }
                EnqueueRetry(documentInProgress, DocumentStateEnum.UploadFailedRecoverable);
                return;
            }

            ReleasePackage(documentInProgress, all.FirstOrDefault(z => z.PackagedUploadControlBlock?.IsFirstInPackage == true)?.PackagedUploadControlBlock.DcoGuidOfPackageOrNull);
            if (canceledState != null && anyRecoverable != null)
            {
                documentInProgress.DocumentState = canceledState == DocumentStateEnum.UploadCanceledByLogout && anySucceeded
                    ? DocumentStateEnum.UploadCanceledPartiallyByLogout : canceledState.Value;
            }
            else if (firstFailed == null)
            {
                documentInProgress.DocumentState = DocumentStateEnum.UploadSucceeded;
                EnqueueUploaded(documentInProgress);
            }
            else
            {
                // Entries still recoverable after the last retry count as failed for good.
                all.Where(z => z.ZipContentState == ZipContentInProgress.ZipContentStateEnum.ZipContentUploadFailedRecoverable).ToList()
                    .ForEach(z => z.ZipContentState = ZipContentInProgress.ZipContentStateEnum.ZipContentUploadFailedFatal);
                documentInProgress.FurtherDetails = $"{firstFailed.FileName}: {firstFailed.FurtherDetails}";
                documentInProgress.FurtherDetailsForNotifyIcon = firstFailed.FurtherDetailsForNotifyIcon;
                documentInProgress.DocumentState = anySucceeded ? DocumentStateEnum.UploadFailedPartially : DocumentStateEnum.UploadFailed;
            }
        }

        private void UploadOneZipContent(ZipContentInProgress zipContent)
        {
            DocumentInProgress documentInProgress = zipContent.Parent;
            if (documentInProgress.IsCanceledByLogout || documentInProgress.IsCanceledByUser || documentInProgress.IsCanceledBySilentUpdate)
            {
                // Left recoverable, so the document's cancel state is decided from it afterwards.
                zipContent.ZipContentState = ZipContentInProgress.ZipContentStateEnum.ZipContentUploadFailedRecoverable;
                return;
            }
            zipContent.ZipContentState = ZipContentInProgress.ZipContentStateEnum.ZipContentUploading;
            try
            {
                PackagedUploadControlBlock block = zipContent.PackagedUploadControlBlock;
                Document document = _dcoUploadService.UploadDocument(zipContent.FullPath,
                    documentInProgress.Parent.Parent.Client, documentInProgress.Parent.DocumentType, "",
                    block?.DcoGuidOfPackageOrNull, block?.DcoGuidOfPackageOrNull == null ? 0 : block.SequenceNumberInPackage);
                if (block != null && block.IsFirstInPackage)
                {
                    block.DcoGuidOfPackageOrNull = document?.Id;
                }
                zipContent.ZipContentState = ZipContentInProgress.ZipContentStateEnum.ZipContentUploadSucceeded;
            }
            catch (Exception ex)
            {
                Logger.Details.Error(ex, "Ignored Exception");
                zipContent.FurtherDetails = DetailsOf(ex);
                zipContent.FurtherDetailsForNotifyIcon = $"{Resources.DefaultErrorPrefix} {zipContent.FileName}";
                zipContent.ZipContentState = IsRecoverable(ex)
                    ? ZipContentInProgress.ZipContentStateEnum.ZipContentUploadFailedRecoverable
                    : ZipContentInProgress.ZipContentStateEnum.ZipContentUploadFailedFatal;
            }
        }

        /// <summary>
        /// Start or proceed: a job from the retry queue keeps its DxsoJob and its attached chunks.
        /// After finalizing, the job file goes to the delete consumers; once they are done, the
        /// job's status is read until the server has processed it, then its protocol.
        /// </summary>
        private void UploadJob(DocumentInProgress documentInProgress)
        {
            Client client = documentInProgress.Parent.Parent.Client;
            DocumentType documentType = documentInProgress.Parent.DocumentType;
            if (documentInProgress.DxsoJob == null)
            {
                documentInProgress.DocumentState = DocumentStateEnum.JobCreating;
                try
                {
                    documentInProgress.DxsoJob = _dcoUploadService.DxsoCreateJob(client, new DxsoJobCreationInfo());
                    documentInProgress.DocumentState = DocumentStateEnum.JobCreated;
                }
                catch (Exception ex)
                {
                    Logger.Details.Error(ex, "Ignored Exception");
                    if (!RetryLater(documentInProgress, ex))
                    {
                        SetFailed(documentInProgress, ex, DocumentStateEnum.JobCreationFailed);
                    }
                    return;
                }
            }

            // Uploading while the chunks are attached, so a cancel reaches the job between them.
            documentInProgress.DocumentState = documentInProgress.UploadRetryCount == 0 ? DocumentStateEnum.Uploading : DocumentStateEnum.RetryUploading;
            documentInProgress.OneChunkInTaskFailed = false;
            foreach (ChunkInProgress chunk in documentInProgress.ChunksInProgress.Where(c =>
                         c.ChunkState == ChunkInProgress.ChunkStateEnum.ReadyForUpload ||
                         c.ChunkState == ChunkInProgress.ChunkStateEnum.FileAttachmentFailedRecoverable))
            {
                if (documentInProgress.IsCanceledByLogout)
                {
                    chunk.ChunkState = ChunkInProgress.ChunkStateEnum.FileAttachmentCanceledByLogout;
                    continue;
                }
                // A cancel by the user or for a silent update stops the job here as well; its
                // remaining chunks stay ready.
                if (documentInProgress.IsCanceledByUser || documentInProgress.IsCanceledBySilentUpdate)
                {
                    break;
                }
                chunk.ChunkState = ChunkInProgress.ChunkStateEnum.FileAttaching;
                try
                {
                    _dcoUploadService.DxsoAttachFileToJob(chunk.FullPath, client, documentInProgress.DxsoJob, documentType, "", chunk.OriginalFilename);
                    chunk.ChunkState = ChunkInProgress.ChunkStateEnum.FileAttached;
                }
                catch (Exception ex)
                {
                    Logger.Details.Error(ex, "Ignored Exception");
                    chunk.FurtherDetails = DetailsOf(ex);
                    bool recoverable = IsRecoverable(ex) && documentInProgress.UploadRetryCount < _retryLimit;
                    documentInProgress.OneChunkInTaskFailed |= recoverable;
                    chunk.ChunkState = recoverable ? ChunkInProgress.ChunkStateEnum.FileAttachmentFailedRecoverable
                        : ChunkInProgress.ChunkStateEnum.FileAttachmentFailedFatal;
                }
            }

            if (documentInProgress.IsCanceledByLogout)
            {
                documentInProgress.DocumentState = DocumentStateEnum.UploadCanceledPartiallyByLogout;
                return;
            }
            DocumentStateEnum? canceledState = CanceledStateOrNull(documentInProgress);
            if (canceledState != null)
            {
                documentInProgress.DocumentState = canceledState.Value;
                return;
            }
            if (documentInProgress.OneChunkInTaskFailed)
            {
                EnqueueRetry(documentInProgress, DocumentStateEnum.UploadFailedRecoverable);
                return;
            }

            documentInProgress.DocumentState = DocumentStateEnum.JobFinalizing;
            try
            {
                _dcoUploadService.DxsoFinalizeJob(client, documentInProgress.DxsoJob);
                documentInProgress.DocumentState = DocumentStateEnum.JobFinalized;
            }
            catch (Exception ex)
            {
                Logger.Details.Error(ex, "Ignored Exception");
                if (!RetryLater(documentInProgress, ex, DocumentStateEnum.JobFinalizingFailedRecoverable))
                {
                    SetFailed(documentInProgress, ex, DocumentStateEnum.JobFinalizingFailedFatal);
                }
                return;
            }

            // A chunk that failed for good leaves the job partly delivered: reported as such, and
            // its file stays in the folder.
            ChunkInProgress failedChunk = documentInProgress.ChunksInProgress.FirstOrDefault(c => c.ChunkState == ChunkInProgress.ChunkStateEnum.FileAttachmentFailedFatal);
            if (failedChunk != null)
            {
                documentInProgress.FurtherDetails = $"{failedChunk.FileName}: {failedChunk.FurtherDetails}";
                documentInProgress.FurtherDetailsForNotifyIcon = $"{Resources.DefaultErrorPrefix} {documentInProgress.FileName}";
                documentInProgress.DocumentState = DocumentStateEnum.UploadFailedPartially;
                return;
            }

            // The delete reports FileDeletedOrMoved or DeleteOrMoveFailed; the job's final report
            // below reads WasErrorInDeletingJobFile, so it waits for that.
            EnqueueUploaded(documentInProgress);
            while (documentInProgress.DocumentState != DocumentStateEnum.FileDeletedOrMoved &&
                   documentInProgress.DocumentState != DocumentStateEnum.DeleteOrMoveFailed)
            {
                Thread.Sleep(100);
            }
            ReadJobStatusAndProtocol(documentInProgress, client);
        }

        private void ReadJobStatusAndProtocol(DocumentInProgress documentInProgress, Client client)
        {
            DocumentStateEnum finalState;
            try
            {
                DxsoJobStatus status = _dcoUploadService.DxsoGetJobStatus(client, documentInProgress.DxsoJob);
                // Still open or in progress on the server: asked again up to the retry limit.
                for (int i = 0; i < _retryLimit && status != null && status.Status <= (int)DxsoJobStatusEnum.StartedAndStillInProgress; i++)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(_retryTimeSpanSecs));
                    status = _dcoUploadService.DxsoGetJobStatus(client, documentInProgress.DxsoJob);
                }
                if (status == null || status.Status <= (int)DxsoJobStatusEnum.StartedAndStillInProgress)
                {
                    documentInProgress.FurtherDetails = $"status={status?.Status}";
                    finalState = DocumentStateEnum.JobTimeOut;
                }
                else
                {
                    documentInProgress.DocumentState = DocumentStateEnum.JobGetStatusSucceeded;
                    ProtocolEntry[] protocolEntries = _dcoUploadService.DxsoGetJobProtocolEntries(client, documentInProgress.DxsoJob) ?? new ProtocolEntry[0];
                    // Duplicates found by the server are kept for the protocol.
                    documentInProgress.DuplicateFileIds.AddRange(protocolEntries.Where(p => p.Text?.Contains("#DCO01253") == true).Select(p => p.Filename));
                    documentInProgress.FurtherDetails = string.Join("; ", protocolEntries.Select(p => $"{p.Filename}: {p.Text}"));
                    finalState = status.Status == (int)DxsoJobStatusEnum.ProcessedSuccessfully
                        ? DocumentStateEnum.JobProtocolEntriesSuccess : DocumentStateEnum.JobProtocolEntriesError;
                }
            }
            catch (Exception ex)
            {
                Logger.Details.Error(ex, "Ignored Exception");
                documentInProgress.FurtherDetails = DetailsOf(ex);
                finalState = DocumentStateEnum.JobGetStatusFailed;
            }
            documentInProgress.DocumentState = finalState;
        }

        private static DocumentStateEnum? CanceledStateOrNull(DocumentInProgress documentInProgress)
        {
            if (documentInProgress.IsCanceledByLogout) return DocumentStateEnum.UploadCanceledByLogout;
            if (documentInProgress.IsCanceledByUser) return DocumentStateEnum.UploadCanceledByUser;
            if (documentInProgress.IsCanceledBySilentUpdate) return DocumentStateEnum.UploadCanceledBySilentUpdate;
            return null;
        }

        /// <summary>
        /// No connection, host not found, server temporarily unavailable or still rate-limited, or
        /// the file still in use: worth another try. A rejection by the server is not.
        /// </summary>
        private static bool IsRecoverable(Exception ex)
        {
            return ex is IOException ||
                   (ex is HttpRequestException httpRequestException && ex is not HttpResponseException &&
                    (httpRequestException.StatusCode == null ||
                     httpRequestException.StatusCode == HttpStatusCode.ServiceUnavailable ||
                     httpRequestException.StatusCode == HttpStatusCode.TooManyRequests));
        }

        /// <summary>
        /// The server's error code and description, or the exception's message. A rejected token
        /// ends the session, as any other token failure does.
        /// </summary>
        private string DetailsOf(Exception ex)
        {
            if (ex is HttpResponseException { Error: not null } httpResponseException)
            {
                if (httpResponseException.Error.Error == "invalid_token")
                {
                    _dcoUploadService.TryLogout("invalid-token");
                }
                return $"{httpResponseException.Error.Error} {httpResponseException.Error.ErrorDescription}".Trim();
            }
            return ex.Message;
        }

        /// <summary>
        /// Puts a recoverably failed document on the retry queue while the retry limit allows;
        /// false when it does not, and the caller then sets the failed state.
        /// </summary>
        private bool RetryLater(DocumentInProgress documentInProgress, Exception ex,
            DocumentStateEnum failedState = DocumentStateEnum.UploadFailedRecoverable)
        {
            if (!IsRecoverable(ex) || documentInProgress.UploadRetryCount >= _retryLimit)
            {
                return false;
            }
            documentInProgress.FurtherDetails = DetailsOf(ex);
            EnqueueRetry(documentInProgress, failedState);
            return true;
        }

        private void EnqueueRetry(DocumentInProgress documentInProgress, DocumentStateEnum failedState)
        {
            if (documentInProgress.DocumentState != DocumentStateEnum.UploadFailedFatalPartially)
            {
                documentInProgress.DocumentState = failedState;
            }
            documentInProgress.UploadRetryCount++;
            documentInProgress.Parent?.PendingDocumentFailedRecoverable(documentInProgress.FileName);
            documentInProgress.QueueState = QueueStateEnum.RetryUploadEnqueued;
            _retryUploadQueue.Enqueue(new Tuple<DateTime, DocumentInProgress>(DateTime.Now.AddSeconds(_retryTimeSpanSecs), documentInProgress));
        }

        private void SetFailed(DocumentInProgress documentInProgress, Exception ex, DocumentStateEnum failedState)
        {
            documentInProgress.FurtherDetails = DetailsOf(ex);
            documentInProgress.FurtherDetailsForNotifyIcon = $"{Resources.DefaultErrorPrefix} {documentInProgress.FileName}";
            documentInProgress.DocumentState = failedState;
        }

        private void EnqueueUploaded(DocumentInProgress documentInProgress)
        {
            documentInProgress.QueueState = QueueStateEnum.UploadedDocumentsEnqueued;
            _uploadedDocumentsQueue.Enqueue(documentInProgress);
        }

        /// <summary>
        /// Counts a packaged document as done; when it opened its package, hands the package's
        /// parked documents to the first upload queue, in order, with the server id of this one
        /// as their sequence id (null when it failed, so they go without a sequence).
        /// </summary>
        private void ReleasePackage(DocumentInProgress documentInProgress, string dcoGuidOfPackageOrNull)
        {
            PackagedUploadControlBlock block = documentInProgress.PackagedUploadControlBlock;
            if (block == null)
            {
                return;
            }
            documentInProgress.Parent?.DocumentOfPackageInProgress?.DecreaseCount(block.BtGuidOfPackage);
            if (!block.IsFirstInPackage)
            {
                return;
            }
            lock (_packageStorageDictionary)
            {
                // From now on the package's list holds only this document, which tells
                // TransferPoint to queue the package's later documents at once.
                block.DcoGuidOfPackageOrNull = dcoGuidOfPackageOrNull;
                _packageStorageDictionary.Remove(block.BtGuidOfPackage, out List<DocumentInProgress> parked);
                _packageStorageDictionary.Add(block.BtGuidOfPackage, new List<DocumentInProgress> { documentInProgress });
                foreach (DocumentInProgress document in parked ?? new List<DocumentInProgress>())
                {
                    document.SetDcoGuidOfPackage(dcoGuidOfPackageOrNull);
                    _firstUploadQueue.Enqueue(document);
                }
            }
        }
    }
}
