/*
 * Holds the client folders of one document repository and rolls up upload statistics across them,
 * pushing every change to an optional window view model. Upload code reports each event through
 * one of the statistics methods, which adjusts FolderStatistics and then calls UpdateViewModel.
 * The three TryCancel methods walk client folders, document-type subfolders and their documents,
 * and only set a cancel flag on documents that are still active. Saving and loading go through the
 * static serialize and deserialize helpers, which drop subfolders without a document type. After
 * loading, PostDeserialisationSetup must run before any statistics call, because it creates
 * FolderStatistics and wires up the services.
 */
using PribeTix.ViewModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeTix.Model
{
    public class DocumentRepository
    {
        /// <summary>
        /// Only the two paths and ClientFolders carry JSON names. Because the path setters are
        /// private, System.Text.Json does not set these paths when reading, which is why
        /// PostDeserialisationSetup receives them again.
        /// </summary>
        [JsonPropertyName("full_path")]
        public string FullPathOfRepository { get; private set; }
        [JsonPropertyName("temp_path")]
        public string TempPathOfRepository { get; private set; }
        /// <summary>
        /// System.Text.Json does not serialize fields by default, so these stay null after loading
        /// until PostDeserialisationSetup assigns them.
        /// </summary>
        private ISettingsService _settingsService;
        private IDirectoryListWindowViewModel _viewModel;
        private IDriveMappingCacheService _driveMappingCacheService;
        [JsonIgnore]
        public IDirectoryListWindowViewModel ViewModel { get { return _viewModel; } }
        [JsonIgnore]
        public IDriveMappingCacheService DriveMappingCacheService { get { return _driveMappingCacheService; } }
        [JsonPropertyName("client_folders")]
        public List<ClientFolder> ClientFolders { get; set; }

        /// <summary>
        /// Used by JsonSerializer when reading a saved repository. It sets nothing itself:
        /// ClientFolders comes from the JSON, and FolderStatistics stays null until
        /// PostDeserialisationSetup runs.
        /// </summary>
        public DocumentRepository()
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                $"event=CTOR_ENTRY");
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                $"event=CTOR_EXIT");
        }
        /// <summary>
        /// Completes a loaded repository. It stores the services and paths and starts the
        /// statistics from zero, because they are not saved. It then links every client folder back
        /// to this repository. Any exception is logged and rethrown unchanged.
        /// </summary>
        public void PostDeserialisationSetup(ISettingsService settingsService, string fullBasePathOfRepository, string fullTempPathOfRepository, IDirectoryListWindowViewModel viewModel, IDriveMappingCacheService driveMappingCacheService)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_ENTRY");
                _settingsService = settingsService;
                FullPathOfRepository = fullBasePathOfRepository;
                TempPathOfRepository = fullTempPathOfRepository;
                _viewModel = viewModel;
                _driveMappingCacheService = driveMappingCacheService;
                FolderStatistics = new FolderStatistics();
                if (_viewModel != null)
                {
                    _viewModel.FolderState = FolderStatistics.ToString();
                }
                // ClientFolders is null when the JSON had no client_folders entry, so an empty
                // list is created instead.
                if (ClientFolders == null)
                {
                    ClientFolders = new List<ClientFolder>();
                }
                else
                {
                    // Each folder receives this repository and the settings service, so it can
                    // reach the view model and the drive mapping through the public getters.
                    ClientFolders.ForEach(c =>
                    {
                        c.PostDeserialisationSetup(this, _settingsService);
                    });
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_EXIT " +
                    $"count={ClientFolders.Count}");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }
        /// <summary>
        /// Creates a new, empty repository with zero statistics. Unlike the parameterless path, it
        /// needs no further setup call before statistics methods are used.
        /// </summary>
        public DocumentRepository(ISettingsService settingsService, string fullBasePathOfRepository, string fullTempPathOfRepository, IDirectoryListWindowViewModel viewModel, IDriveMappingCacheService driveMappingCacheService)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                $"event=CTOR_ENTRY");
            _settingsService = settingsService;
            FullPathOfRepository = fullBasePathOfRepository;
            TempPathOfRepository = fullTempPathOfRepository;
            _viewModel = viewModel;
            _driveMappingCacheService = driveMappingCacheService;
            ClientFolders = new List<ClientFolder>();
            FolderStatistics = new FolderStatistics();
            if ( _viewModel != null )
            {
                _viewModel.FolderState = FolderStatistics.ToString();
            }
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                $"event=CTOR_EXIT");
        }
        /// <summary>
        /// Zeroes the statistics from the bottom up. Each client folder and its document-type
        /// subfolders are reset and their directory items refreshed. The repository totals are
        /// reset last and pushed to the view model, so the window shows the cleared values.
        /// </summary>
        public void ResetFolderStatistics()
        {
            foreach (ClientFolder clientFolder in ClientFolders)
            {
                clientFolder.FolderStatistics.ResetStatistics();
                clientFolder.UpdateDirectoryItem();
                foreach (DocumentTypeSubfolder docTypeSubfolder in clientFolder.DocumentTypeSubfolders)
                {
                    docTypeSubfolder.FolderStatistics.ResetStatistics();
                    docTypeSubfolder.UpdateDirectorySubItem();
                }
            }
            FolderStatistics.ResetStatistics();
            UpdateViewModel();
        }
        /// <summary>
        /// Not saved in JSON; both setup paths recreate it with zero counts, so counts start over
        /// after every load.
        /// </summary>
        [JsonIgnore]
        public FolderStatistics FolderStatistics { get; private set; }
        /// <summary>
        /// Copies the statistics into the view model and does nothing when no view model was given.
        /// UploadPending reflects only the current pending count, while the progress uses running
        /// totals that include zip contents and chunks.
        /// </summary>
        private void UpdateViewModel()
        {
            if (_viewModel != null)
            {
                _viewModel.FolderState = FolderStatistics.ToString();
                _viewModel.UploadPending = FolderStatistics.PendingDocumentsCount > 0;
                // Progress is recomputed only while the pending total is positive; at zero the
                // previous percentage stays as it was, which also avoids dividing by zero.
                // Example: 3 finished plus 2 zip items over 4 pending plus 6 zip items gives 5 /
                // 10 * 100 = 50.
                if (FolderStatistics.TotalPendingDocumentsCount > 0)
                {
                    _viewModel.UploadProgressPerCent = ((double)FolderStatistics.TotalFinishedDocumentsCount + 
                        (double)FolderStatistics.TotalFinishedDocumentsCountOfFilesInZip)/
                        ((double)FolderStatistics.TotalPendingDocumentsCount +
                        (double)FolderStatistics.TotalPendingDocumentsCountOfFilesInZip) * 100;
                }
                _viewModel.UploadCountWithErrors = FolderStatistics.FatalFailedDocumentsCount;
                _viewModel.IsUploadWithErrors = FolderStatistics.FatalFailedDocumentsCount > 0;
                _viewModel.UploadCountWithWarnings = FolderStatistics.DocumentsWithWarningCount;
                _viewModel.IsUploadWithWarnings = FolderStatistics.DocumentsWithWarningCount > 0;
                // True only when both warnings and fatal errors exist. It reads the two flags set
                // just above, so it must stay after them.
                _viewModel.IsUploadWithWarningsAndErrors = _viewModel.IsUploadWithWarnings && _viewModel.IsUploadWithErrors;
            }
        }
        /// <summary>
        /// When the last pending document is done, the pending and finished batch totals are set
        /// to zero. The next batch then starts its percentage from a fresh numerator and denominator.
        /// </summary>
        private void ResetBatchTotalsWhenNothingIsPending()
        {
            if (FolderStatistics.PendingDocumentsCount == 0)
            {
                FolderStatistics.TotalPendingDocumentsCount =
                    FolderStatistics.TotalPendingDocumentsCountOfFilesInZip = 0;
                FolderStatistics.TotalFinishedDocumentsCount = 0;
                FolderStatistics.TotalFinishedDocumentsCountOfFilesInZip = 0;
            }
        }
        /// <summary>
        /// Counts a run that found nothing to upload; no pending or finished count changes.
        /// </summary>
        public void NoDocumentsToUpload()
        {
            FolderStatistics.NoDocumentsToUploadCount++;
            UpdateViewModel();
        }
        /// <summary>
        /// A new document enters the queue. Both the current pending count and the batch total
        /// grow, so the progress denominator widens by one.
        /// </summary>
        public void NewDocumentPending()
        {
            FolderStatistics.PendingDocumentsCount++;
            FolderStatistics.TotalPendingDocumentsCount++;
            UpdateViewModel();
        }
        /// <summary>
        /// A pending document finished without error. It leaves the pending count and is counted as
        /// finished, which moves the progress forward.
        /// </summary>
        public void PendingDocumentSucceeded()
        {
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.SucceededDocumentsCount++;
            FolderStatistics.TotalFinishedDocumentsCount++;
            ResetBatchTotalsWhenNothingIsPending();
            UpdateViewModel();
        }
        /// <summary>
        /// Same bookkeeping as a success, but the document is counted as a fatal failure, which the
        /// view model reports as an error.
        /// </summary>
        public void PendingDocumentFailedFatal()
        {
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.FatalFailedDocumentsCount++;
            FolderStatistics.TotalFinishedDocumentsCount++;
            ResetBatchTotalsWhenNothingIsPending();
            UpdateViewModel();
        }
        /// <summary>
        /// For a document that was never counted as pending. It is counted as fatal and finished
        /// without decrementing PendingDocumentsCount, so no batch reset can happen here.
        /// </summary>
        public void NewDocumentUploadNotPossible()
        {
            FolderStatistics.FatalFailedDocumentsCount++;
            FolderStatistics.TotalFinishedDocumentsCount++;
            UpdateViewModel();
        }
        /// <summary>
        /// A timed-out job counts as finished with a warning, not as a fatal failure.
        /// </summary>
        public void PendingDocumentJobTimeOut()
        {
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.TotalFinishedDocumentsCount++;
            FolderStatistics.DocumentsWithWarningCount++;
            ResetBatchTotalsWhenNothingIsPending();
            UpdateViewModel();
        }
        /// <summary>
        /// A cancelled document counts as finished with a warning, with the same batch reset when
        /// it was the last pending one.
        /// </summary>
        public void PendingDocumentCanceledByUserOrLogoutOrSilentUpdate()
        {
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.TotalFinishedDocumentsCount++;
            FolderStatistics.DocumentsWithWarningCount++;
            ResetBatchTotalsWhenNothingIsPending();
            UpdateViewModel();
        }
        /// <summary>
        /// Makes exactly the same counter changes as the full cancel case above.
        /// </summary>
        public void PendingDocumentCanceledPartiallyByLogout()
        {
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.TotalFinishedDocumentsCount++;
            FolderStatistics.DocumentsWithWarningCount++;
            ResetBatchTotalsWhenNothingIsPending();
            UpdateViewModel();
        }
        /// <summary>
        /// Only the recoverable counter grows. The document stays in the pending count, so progress
        /// cannot reach 100 percent while it is outstanding.
        /// </summary>
        public void PendingDocumentFailedRecoverable()
        {
            FolderStatistics.RecoverableFailedDocumentsCount++;
            UpdateViewModel();
        }
        /// <summary>
        /// One zip entry or chunk is done, whether it succeeded or failed; this raises the
        /// numerator of the progress percentage.
        /// </summary>
        public void ZipContentOrChunkSucceededOrFailed()
        {
            FolderStatistics.TotalFinishedDocumentsCountOfFilesInZip++;
            UpdateViewModel();
        }
        /// <summary>
        /// Adds count items of a zip or chunked upload to the progress denominator; a count of zero
        /// only refreshes the view model.
        /// </summary>
        public void ZipContentOrChunkPending(uint count)
        {
            FolderStatistics.TotalPendingDocumentsCountOfFilesInZip += count;
            UpdateViewModel();
        }

        /// <summary>
        /// Marks every document that is still active as cancelled by the user: waiting, uploading,
        /// recoverably failed, retrying, partially failed or retrying partially. It only sets the
        /// flag and changes no counter or view model. The same six states are checked by the logout
        /// and silent-update variants, so a new active state must be added to all three.
        /// </summary>
        public void TryCancelAllUploadingDocumentsByUser()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_ENTRY");
                int cancelCount = 0;
                foreach (ClientFolder clientFolder in ClientFolders)
                {
                    foreach (DocumentTypeSubfolder docTypeSubfolder in clientFolder.DocumentTypeSubfolders)
                    {
                        foreach (DocumentInProgress documentInProgress in docTypeSubfolder.DocumentsInProgress)
                        {
                            if (documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.WaitForUpload ||
                                documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.Uploading ||
                                documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.UploadFailedRecoverable ||
                                documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.RetryUploading ||
                                documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.UploadFailedFatalPartially ||
                                documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.RetryUploadingPartially)
                            {
                                documentInProgress.IsCanceledByUser = true;
                                cancelCount++;
                            }
                        }
                    }
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_EXIT " +
                    $"cancelCount={cancelCount}");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }
        /// <summary>
        /// Same walk and state filter as the user variant, but it sets the logout flag, so the flag
        /// records which cause applied.
        /// </summary>
        public void TryCancelAllUploadingDocumentsByLogout()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_ENTRY");
                int cancelCount = 0;
                foreach (ClientFolder clientFolder in ClientFolders)
                {
                    foreach (DocumentTypeSubfolder docTypeSubfolder in clientFolder.DocumentTypeSubfolders)
                    {
                        foreach (DocumentInProgress documentInProgress in docTypeSubfolder.DocumentsInProgress)
                        {
                            if (documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.WaitForUpload ||
                                documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.Uploading ||
                                documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.UploadFailedRecoverable ||
                                documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.RetryUploading ||
                                documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.UploadFailedFatalPartially ||
                                documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.RetryUploadingPartially)
                            {
                                documentInProgress.IsCanceledByLogout = true;
                                cancelCount++;
                            }
                        }
                    }
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_EXIT " +
                    $"cancelCount={cancelCount}");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }
        /// <summary>
        /// Same walk again, setting the silent-update flag. As in the other variants, the cancel
        /// count is only logged.
        /// </summary>
        public void TryCancelAllUploadingDocumentsBySilentUpdate()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_ENTRY");
                int cancelCount = 0;
                foreach (ClientFolder clientFolder in ClientFolders)
                {
                    foreach (DocumentTypeSubfolder docTypeSubfolder in clientFolder.DocumentTypeSubfolders)
                    {
                        foreach (DocumentInProgress documentInProgress in docTypeSubfolder.DocumentsInProgress)
                        {
                            if (documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.WaitForUpload ||
                                documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.Uploading ||
                                documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.UploadFailedRecoverable ||
                                documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.RetryUploading ||
                                documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.UploadFailedFatalPartially ||
                                documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.RetryUploadingPartially)
                            {
                                documentInProgress.IsCanceledBySilentUpdate = true;
                                cancelCount++;
                            }
                        }
                    }
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_EXIT " +
                    $"cancelCount={cancelCount}");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }
        /// <summary>
        /// Builds a one-line diagnostic summary. Every document is counted twice: once by its
        /// document state name and once by its queue state name, into two maps keyed by the enum's
        /// ToString text. Example: two documents in Uploading and one queued as RetryUploadEnqueued
        /// give uploading=2 waitingOnRetryUpload=1, with every other field 0.
        /// </summary>
        [JsonIgnore]
        public string Status
        {
            get
            {
                string result = string.Empty;
                try
                { 
                    Dictionary<string, uint> mapDocumentStateToCount = new();
                    Dictionary<string, uint> mapQueueStateToCount = new();
                    // ToList copies each collection before ForEach walks it, so the walk runs over
                    // a snapshot rather than the live list.
                    ClientFolders.ToList().ForEach(c =>
                    {
                        c.DocumentTypeSubfolders.ToList().ForEach(d =>
                        {
                            foreach (var documentState in d.DocumentsInProgress.Select(p => p.DocumentState.ToString()))
                            {
                                if (mapDocumentStateToCount.ContainsKey(documentState))
                                {
                                    mapDocumentStateToCount[documentState]++;
                                }
                                else
                                {
                                    mapDocumentStateToCount.Add(documentState, 1);
                                }
                            }
                            foreach (var queueState in d.DocumentsInProgress.Select(p => p.QueueState.ToString()))
                            {
                                if (mapQueueStateToCount.ContainsKey(queueState))
                                {
                                    mapQueueStateToCount[queueState]++;
                                }
                                else
                                {
                                    mapQueueStateToCount.Add(queueState, 1);
                                }
                            }
                        });
                    });
#pragma warning disable IDE0059 // Unnecessary assignment of a value
                    // The keys are literal enum member names. If a member is renamed, its count
                    // silently reads as 0, because a missing key falls back to 0.
                    var firstUploadEnqueued = "FirstUploadEnqueued";
                    var waitingOnFirstUpload = mapQueueStateToCount.ContainsKey(firstUploadEnqueued) ?
                        mapQueueStateToCount[firstUploadEnqueued] : 0;
                    var uploading = "Uploading";
                    var uploadingCount = mapDocumentStateToCount.ContainsKey(uploading) ? 
                        mapDocumentStateToCount[uploading] : 0;
                    var uploadedDocumentsEnqueued = "UploadedDocumentsEnqueued";
                    var waitingOnFirstDelete = mapQueueStateToCount.ContainsKey(uploadedDocumentsEnqueued) ?
                        mapQueueStateToCount[uploadedDocumentsEnqueued] : 0;
                    var firstDeleteFinished = "FirstDeleteFinished";
                    var deletedCount = mapQueueStateToCount.ContainsKey(firstDeleteFinished) ? 
                        mapQueueStateToCount[firstDeleteFinished] : 0;
                    var retryUploadEnqueued = "RetryUploadEnqueued";
                    var waitingOnRetryUpload = mapQueueStateToCount.ContainsKey(retryUploadEnqueued) ?
                        mapQueueStateToCount[retryUploadEnqueued] : 0;
                    var retryDeleteEnqueued = "RetryDeleteEnqueued";
                    var waitingOnRetryDelete = mapQueueStateToCount.ContainsKey(retryDeleteEnqueued) ?
                        mapQueueStateToCount[retryDeleteEnqueued] : 0;
#pragma warning restore IDE0059 // Unnecessary assignment of a value
                    result = $"waitingOnFirstUpload={waitingOnFirstUpload} waitingOnRetryUpload={waitingOnRetryUpload} uploading={uploadingCount} waitingOnFirstDelete={waitingOnFirstDelete} waitingOnRetryDelete={waitingOnRetryDelete} deleted={deletedCount}";
                }
                catch (Exception ex)
                {
                    // Any failure is swallowed, and the exception message becomes the status text
                    // instead of the summary.
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                        $"event=METHOD_ABORT behaviour=IGNORE");
                    result = ex.Message;
                }
                return result;
            }
        }


        /// <summary>
        /// Resolves the client folder for bnr and mnr given as strings. It returns null when either
        /// one does not parse as an unsigned integer, for example when it is empty, negative or not
        /// numeric. Otherwise it returns an existing folder with the same pair, or it creates and
        /// appends one. A null allClients fails in the entry log and is rethrown.
        /// </summary>
        public ClientFolder FindOrAddClientFolder(DCO.Client[] allClients, string bnrAsString, string mnrAsString, string fullPath)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_ENTRY " +
                    $"allClients.Length={allClients.Length} " +
                    $"bnr={bnrAsString} " +
                    $"mnr={mnrAsString} " +
                    $"fullPath={fullPath}");
                // result
                ClientFolder? result = null;
                // debug branch
                string branch = "undefined";
                // consultant number
                uint bnr = 0;
                bool bParsed = !string.IsNullOrEmpty(bnrAsString) && uint.TryParse(bnrAsString, out bnr);
                // client number
                uint mnr = 0;
                bool mParsed = !string.IsNullOrEmpty(mnrAsString) && uint.TryParse(mnrAsString, out mnr);
                // relativePathInsideRepository
                string? relativePathInsideRepository = null;
                // A relative path is kept only when fullPath starts with the repository path,
                // ignoring case, and has at least two more characters. Example: repository C:\Repo
                // with fullPath C:\Repo\100-200 gives 100-200. With fullPath C:\Repo\ there is no
                // relative path, so the folder stores the absolute path instead.
                if (fullPath != null && fullPath.StartsWith(FullPathOfRepository, StringComparison.CurrentCultureIgnoreCase) && (fullPath.Length > (FullPathOfRepository.Length + 1)))
                {
                    // TrimStart drops the backslashes that separate the repository prefix from the
                    // rest.
                    relativePathInsideRepository = fullPath.Substring(FullPathOfRepository.Length).TrimStart('\\');
                }
                if (bParsed && mParsed )
                {
                    // Existing folders are matched on the number pair only; the path of a found
                    // folder is neither compared nor updated.
                    result = ClientFolders.FirstOrDefault(c => c.Client.ClientNumber == mnr && c.Client.ConsultantNumber == bnr);
                    if (result == null)
                    {
                        DCO.Client? client = allClients.FirstOrDefault(c => c.ClientNumber == mnr && c.ConsultantNumber == bnr);
                        if (client != null)
                        {
                            result = new ClientFolder()
                            {
                                Parent = this,
                                Client = client,
                                RelativePathInsideRepository = relativePathInsideRepository,
                                AbsolutePathOutsideRepository = string.IsNullOrEmpty(relativePathInsideRepository) ? fullPath : null,
                                DocTypeCache = new DCO.DocTypeCache
                                {
                                    ValidDocTypes = new List<string>(),
                                }
                            };
                            // PostCreationSetup runs before the folder is added, so a folder whose
                            // setup throws is not added to ClientFolders.
                            result.PostCreationSetup(_settingsService);
                            ClientFolders.Add(result);
                            branch = "ClientFolder new";
                        }
                        else
                        {
                            // The pair is not in allClients, so a placeholder client is built from
                            // the numbers; for example, bnr 100 and mnr 200 give the name and Id
                            // 100-200.
                            result = new ClientFolder()
                            {
                                Parent = this,
                                Client = new DCO.Client
                                {
                                    ClientNumber = mnr,
                                    ConsultantNumber = bnr,
                                    Name = $"{bnr}-{mnr}",
                                    Id = $"{bnr}-{mnr}",
                                },
                                RelativePathInsideRepository = relativePathInsideRepository,
                                AbsolutePathOutsideRepository = string.IsNullOrEmpty(relativePathInsideRepository) ? fullPath : null,
                                RealityDeviationDcoClientNotAvailable = true,
                                DocTypeCache = new DCO.DocTypeCache
                                {
                                    ValidDocTypes = new List<string>(),
                                }
                            };
                            result.PostCreationSetup(_settingsService);
                            ClientFolders.Add(result);
                            branch = "ClientFolder null by B/M not available";
                        }
                    }
                    else
                    {
                        branch = $"ClientFolder found";
                    }
                }
                else
                {
                    branch = $"ClientFolder null by bParsed={bParsed} mParsed={mParsed}";
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_EXIT " +
                    $"branch={branch}");
                return result;
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }

        /// <summary>
        /// Always creates and appends a new folder for the company's client, without looking for an
        /// existing one, and tries to create its directory first. If the directory cannot be
        /// created, the folder is still added with RealityDeviationDirectoryNotAvailable set.
        /// Relative and absolute paths are chosen as in FindOrAddClientFolder.
        /// </summary>
        public ClientFolder AddClientFolderByCompany(CompanyItem companyItem, string fullPath)
        {
            try
            {
                ClientFolder? result = null;
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_ENTRY " +
                    $"bnr={companyItem.ConsultantNr} " +
                    $"mnr={companyItem.ClientNr}");
                // relativePathInsideRepository
                string? relativePathInsideRepository = null;
                if (fullPath != null && fullPath.StartsWith(FullPathOfRepository, StringComparison.CurrentCultureIgnoreCase) && (fullPath.Length > (FullPathOfRepository.Length + 1)))
                {
                    relativePathInsideRepository = fullPath.Substring(FullPathOfRepository.Length).TrimStart('\\');
                }
                var success = FileAndDirectoryUtil.CreateDirectoryIfNotExists(fullPath);
                result = new ClientFolder()
                {
                    Parent = this,
                    Client = companyItem.AssociatedClient,
                    RelativePathInsideRepository = relativePathInsideRepository,
                    AbsolutePathOutsideRepository = string.IsNullOrEmpty(relativePathInsideRepository) ? fullPath : null,
                    RealityDeviationDirectoryNotAvailable = !success,
                    DocTypeCache = new DCO.DocTypeCache
                    {
                        ValidDocTypes = new List<string>(),
                    }
                };
                result.PostCreationSetup(_settingsService);
                ClientFolders.Add(result);
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
                return result;
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }
        /// <summary>
        /// Removes subfolders without a document type from the repository object passed in, not
        /// from a copy, and then serializes it. The caller's in-memory repository is therefore
        /// changed too. Only full_path, temp_path and client_folders are written.
        /// </summary>
        public static string SerializeAndRemoveInvalidDocTypes(DocumentRepository documentRepository)
        {
            try
            {
                Logger.Details.Debug($"{nameof(DocumentRepository)}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_ENTER ");
                RemoveInvalidDocTypes(documentRepository);
                string repoJson = JsonSerializer.Serialize(documentRepository);
                Logger.Details.Debug($"{nameof(DocumentRepository)}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_EXIT");
                return repoJson;
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{nameof(DocumentRepository)}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }
        /// <summary>
        /// Reads a saved repository through the parameterless constructor and drops subfolders
        /// without a document type. It then drops client folders that are left with no subfolders.
        /// The order matters: a folder whose subfolders were all invalid only becomes empty after
        /// the first step. The result still needs PostDeserialisationSetup before use.
        /// </summary>
        public static DocumentRepository DeserializeAndRemoveInvalidDocTypes(string repoJson)
        {
            try
            {
                Logger.Details.Debug($"{nameof(DocumentRepository)}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_ENTER ");
                // A JSON null literal yields null here, so the next call throws, and the exception
                // is logged and rethrown.
                DocumentRepository documentRepository = JsonSerializer.Deserialize<DocumentRepository>(repoJson);
                documentRepository.ClientFolders ??= new List<ClientFolder>();
                RemoveInvalidDocTypes(documentRepository);
                // Each removed folder is logged with its path and client Id; the Id is read
                // null-safely because Client may be missing from the JSON.
                documentRepository.ClientFolders.RemoveAll(c =>
                {
                    var result = c.DocumentTypeSubfolders.Count == 0;
                    if (result)
                    {
                        Logger.Details.Debug($"{nameof(DocumentRepository)}.{MethodBase.GetCurrentMethod()?.Name} " +
                            $"event=METHOD_CHECKPOINT_REMOVE_EMPTY_CLIENT_FOLDER " +
                            $"fullPath={c.FullPath} " +
                            $"id={c.Client?.Id}");
                    }
                    return result;
                });
                Logger.Details.Debug($"{nameof(DocumentRepository)}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_EXIT");
                return documentRepository;
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{nameof(DocumentRepository)}.{MethodBase.GetCurrentMethod()?.Name} " +
                    $"event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }
        /// <summary>
        /// Subfolders whose DocumentType is null are collected first and removed afterwards,
        /// because changing the collection while enumerating it would throw.
        /// </summary>
        private static void RemoveInvalidDocTypes(DocumentRepository documentRepository)
        {
            Logger.Details.Debug($"{nameof(DocumentRepository)}.{MethodBase.GetCurrentMethod()?.Name} " +
                $"event=METHOD_ENTER ");
            foreach (ClientFolder clientFolder in documentRepository.ClientFolders)
            {
                List<DocumentTypeSubfolder> removeList = new();
                foreach (DocumentTypeSubfolder docTypeSubfolder in clientFolder.DocumentTypeSubfolders)
                {
                    if (docTypeSubfolder.DocumentType == null)
                    {
                        removeList.Add(docTypeSubfolder);
                    }
                }
                foreach (DocumentTypeSubfolder docTypeSubfolder in removeList)
                {
                    clientFolder.DocumentTypeSubfolders.Remove(docTypeSubfolder);
                    Logger.Details.Information($"{nameof(DocumentRepository)}.{MethodBase.GetCurrentMethod()?.Name} " +
                        $"event=CHECKPOINT_REMOVE_INVALID_DOCTYPE " +
                        $"fullPath={docTypeSubfolder.FullPath} " +
                        $"category={docTypeSubfolder.DocumentType?.Category} " +
                        $"name={docTypeSubfolder.DocumentType?.Name} " +
                        $"debitCreditIdentifier={docTypeSubfolder.DocumentType?.DebitCreditIdentifier}");
                    Logger.Details.Information($"{nameof(DocumentRepository)}.{MethodBase.GetCurrentMethod()?.Name} "
                        + "During directory creation, information about the selected document type could not be saved because it is incorrect.");
                }
            }
            Logger.Details.Debug($"{nameof(DocumentRepository)}.{MethodBase.GetCurrentMethod()?.Name} " +
                $"event=METHOD_EXIT ");
        }
    }
}
