/*
 * Deletes or archives a processed document's source file together with its temporary chunk or
 * zip-extraction folder, and queues it for a later retry when the file system refuses. Subclasses
 * call DeleteDocument, which clears the temporary folders, then hands the resolved source path to
 * DeleteOrMoveFile. DeleteOrMoveFile reads the shared EditableSettings to choose between deleting
 * the file and moving it into a per-client archive folder. Its exceptions come back to
 * DeleteDocument, where IO and access errors are queued for retry until the document's retry count
 * reaches the limit; after that, or for any other error, the document is marked DeleteOrMoveFailed
 * with a readable message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using PribeTix.ViewModel;
// ReSharper disable InvertIf

namespace PribeTix.Model
{
    public class DeleteConsumerBase
    {
        /// <summary>
        /// Receives (due time, document) pairs for documents whose delete failed with a retryable
        /// error; this class only enqueues into it.
        /// </summary>
        private readonly BlockingQueue<Tuple<DateTime, DocumentInProgress>> _retryDeleteQueue;
        private readonly int _deleteRetryLimit;
        private readonly int _retryTimeSpanSecs;
        /// <summary>
        /// Shared with the setter-only properties below, which write into it. DeleteOrMoveFile
        /// reads it on every call, so a change applies from the next delete or move.
        /// </summary>
        private EditableSettings _editableSettings;
        private IDriveMappingCacheService _driveMappingCacheService;

        public string FinalMoveDirectory
        {
            set => _editableSettings.FinalMoveDirectory = value;
        }

        public string FinalMoveDirectoryNpa
        {
            set => _editableSettings.FinalMoveDirectoryNpa = value;
        }

        public bool MoveFinal
        {
            set => _editableSettings.MoveFinal = value;
        }


        #region Constructor
        /// <summary>
        /// Protected, so only subclasses create it; the queue, retry limit and retry delay are kept
        /// as given and not checked here.
        /// </summary>
        protected DeleteConsumerBase(BlockingQueue<Tuple<DateTime, DocumentInProgress>> retryDeleteQueue, int deleteRetryLimit, int retryTimeSpanSecs, EditableSettings editableSettings, IDriveMappingCacheService driveMappingCacheService)
        {
            Logger.Details.Debug(GetType().Name + "." +MethodBase.GetCurrentMethod()?.Name + " event=CTOR_ENTRY");
            _retryDeleteQueue = retryDeleteQueue;
            _deleteRetryLimit = deleteRetryLimit;
            _retryTimeSpanSecs = retryTimeSpanSecs;
            _editableSettings = editableSettings;
            _driveMappingCacheService = driveMappingCacheService;
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=CTOR_EXIT");
        }
        #endregion

        #region Public Interface
        #endregion

        #region Private and Protected Methods
        /// <summary>
        /// On success the document ends with state FileDeletedOrMoved and queue state
        /// FirstDeleteFinished. On a retryable failure below the limit its states are not set to
        /// failure; it is only re-enqueued.
        /// </summary>
        protected void DeleteDocument(DocumentInProgress documentInProgress)
        {
            var startTime = DateTime.Now;
            // Computed before any work, so the time spent in this attempt counts toward the wait;
            // with a 30 second span, a start at t gives a due time of t+30s however long the
            // delete took.
            var retryTime = startTime.AddSeconds(_retryTimeSpanSecs);

            try
            {
                Logger.Details.Debug(GetType().Name + "." +MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                var isJob = documentInProgress.IsJob;
                // Only jobs with a chunk folder go here, and only non-job .zip files with an
                // extraction folder take the next branch; any other document skips straight to the
                // source file.
                if (isJob && !string.IsNullOrEmpty(documentInProgress.TempPathOfChunks))
                {
                    // delete all chunk files of a chunked Job
                    if (Directory.Exists(documentInProgress.TempPathOfChunks))
                    {
                        Logger.Details.Debug(GetType().Name + "." +MethodBase.GetCurrentMethod()?.Name + $" event=CALL_TO target=Directory.GetFiles dir={documentInProgress.TempPathOfChunks}");
                        var files = Directory.GetFiles(documentInProgress.TempPathOfChunks);
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=RETURN_FROM target=Directory.GetFiles");
                        files
                            .ToList()
                            .ForEach(
                                f =>
                                {
                                    // Files that vanished between GetFiles and here are only
                                    // logged, not treated as errors.
                                    if (File.Exists(f))
                                    {
                                        Logger.Details.Debug(GetType().Name + "." +MethodBase.GetCurrentMethod()?.Name + $" event=CALL_TO target=File.Delete file={f}");
                                        File.Delete(f);
                                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=RETURN_FROM target=File.Delete");

                                    }
                                    else
                                    {
                                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $"  event=Directory.Exists == false dir={documentInProgress.TempPathOfZipContent}");

                                    }
                                }
                            );
                        Logger.Details.Debug(GetType().Name + "." +MethodBase.GetCurrentMethod()?.Name + $" event=CALL_TO target=Directory.Delete dir={documentInProgress.TempPathOfChunks}");
                        // Directory.Delete without the recursive flag throws IOException if
                        // anything is left in the folder, such as subfolders that GetFiles does
                        // not list; that exception then takes the retry path.
                        Directory.Delete(documentInProgress.TempPathOfChunks);
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=RETURN_FROM target=Directory.Delete");

                    }
                    else
                    {
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $"  event=Directory.Exists == false dir={documentInProgress.TempPathOfChunks}");
                    }
                }
                else if (!isJob && documentInProgress.FileName.EndsWith(".zip", StringComparison.CurrentCultureIgnoreCase)
                    && !string.IsNullOrEmpty(documentInProgress.TempPathOfZipContent))
                {
                    // delete all extracted files of a zip file to be uploaded
                    if (Directory.Exists(documentInProgress.TempPathOfZipContent))
                    {
                        Logger.Details.Debug(GetType().Name + "." +MethodBase.GetCurrentMethod()?.Name + $" event=CALL_TO target=Directory.GetFiles dir={documentInProgress.TempPathOfZipContent}");
                        var files = Directory.GetFiles(documentInProgress.TempPathOfZipContent);
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=RETURN_FROM target=Directory.GetFiles");
                        // Each path from GetFiles passes through
                        // FilterUtils.RemoveIllegalPathCharsInFileName first, and both the
                        // existence check and the delete use that filtered path rather than the
                        // one returned.
                        files
                          .ToList()
                            .Select(p => FilterUtils.RemoveIllegalPathCharsInFileName(p,false))
                            .ToArray().ToList().ForEach(
                                f =>
                                {
                                    if (File.Exists(f))
                                    {
                                        Logger.Details.Debug(GetType().Name + "." +MethodBase.GetCurrentMethod()?.Name +
                                                             $" event=CALL_TO target=File.Delete file={f}");
                                        File.Delete(f);
                                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=RETURN_FROM target=File.Delete");

                                    }
                                    else
                                    {
                                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $"  event=File.Exists == false file={f}");

                                    }
                                }
                            );
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=CALL_TO target=Directory.Delete dir={documentInProgress.TempPathOfZipContent}");
                        Directory.Delete(documentInProgress.TempPathOfZipContent);
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=RETURN_FROM target=Directory.Delete");

                    }
                    else
                    {
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $"  event=Directory.Exists == false dir={documentInProgress.TempPathOfZipContent}");
                    }
                }
                // The path from TryBuildToughPath, not FullPath itself, is what gets deleted or
                // moved.
                string toughPath = _driveMappingCacheService.TryBuildToughPath(documentInProgress.FullPath);
                Logger.Details.Debug(GetType().Name + "." +MethodBase.GetCurrentMethod()?.Name + $" event=CALL_TO target=File.Delete");
                DeleteOrMoveFile(toughPath, documentInProgress.Parent);
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=RETURN_FROM target=File.Delete");
                // Reached only when every step above succeeded, since any exception jumps to the
                // catch block.
                documentInProgress.DocumentState = DocumentInProgress.DocumentStateEnum.FileDeletedOrMoved;
                documentInProgress.QueueState = DocumentInProgress.QueueStateEnum.FirstDeleteFinished;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=ABORT_FROM behaviour=IGNORE_EXCEPTION exception=IOException");
                Logger.Details.Error(ex, "Ignored Exception");

                // IOException also matches its subclasses, such as DirectoryNotFoundException and
                // FileNotFoundException. With a limit of 3, counts 0, 1 and 2 are re-enqueued and
                // the fourth failure, at count 3, falls through to the failure marking.
                if (ex is DirectoryNotFoundException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    if (documentInProgress.DeleteRetryCount < _deleteRetryLimit)
                    {
                        documentInProgress.QueueState = DocumentInProgress.QueueStateEnum.RetryDeleteEnqueued;
                        _retryDeleteQueue.Enqueue(new Tuple<DateTime, DocumentInProgress>(retryTime, documentInProgress));
                        // Incremented after the enqueue, so the queued document already carries
                        // the count of attempts made.
                        documentInProgress.DeleteRetryCount++;
                        return;
                    }
                }
                // The user message is chosen by matching the exception text. Any exception that is
                // neither a locked file nor an access-denied path gets its raw message instead.
                if (ex is IOException && ex.Message.Contains("The process cannot access the file"))
                {
                    documentInProgress.FurtherDetails = $"{Resources.DefaultErrorPrefix} {Resources.ErrorTextFileAccessErrorPart1} {documentInProgress.FileName} {Resources.ErrorTextFileAccessErrorPart2}";
                }
                else
                    if (ex is UnauthorizedAccessException && ex.Message.Contains("Access to the path"))
                {
                    documentInProgress.FurtherDetails = $"{Resources.DefaultErrorPrefix} {Resources.ErrorTextAccessDeniedErrorPart1} {documentInProgress.FileName} {Resources.ErrorTextAccessDeniedErrorPart2}";
                }
                else
                {
                    documentInProgress.FurtherDetails = ex.Message;
                }
                // Every non-retried exception ends here, including retryable ones once the limit
                // is reached.
                documentInProgress.DocumentState = DocumentInProgress.DocumentStateEnum.DeleteOrMoveFailed;
            }
        }

        /// <summary>
        /// Logs and rethrows every exception, so DeleteDocument alone decides between retry and
        /// failure.
        /// </summary>
        private void DeleteOrMoveFile(string sourcePath, DocumentTypeSubfolder documentTypeSubfolder)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=METHOD_ENTRY sourcePath={sourcePath}");

                var finalMoveDirectory = _editableSettings.FinalMoveDirectory;
                bool moveFinal = _editableSettings.MoveFinal;
                // Personalakte clients archive under FinalMoveDirectoryNpa, while the MoveFinal
                // switch stays shared by all clients.
                if (documentTypeSubfolder.Parent.Client.EndpointToUse == EndpointToUse.Personalakte)
                {
                    finalMoveDirectory = _editableSettings.FinalMoveDirectoryNpa;
                }

                // Deletes when moving is switched off or the chosen archive folder is empty, so
                // MoveFinal alone is not enough to archive.
                if (false ==moveFinal || string.IsNullOrEmpty(finalMoveDirectory))
                {
                    
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=CALL_TO method=File.Delete sourcePath={sourcePath}");
                    File.Delete(sourcePath);
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=RETURN_FROM method=File.Delete sourcePath={sourcePath}");
                }
                else
                {
                    var file = Path.GetFileNameWithoutExtension(sourcePath);
                    var fileExtension = Path.GetExtension(sourcePath);
                    var consultantNumber = documentTypeSubfolder.Parent.Client.ConsultantNumber.ToString();
                    var clientNumber = documentTypeSubfolder.Parent.Client.ClientNumber.ToString();
                    // With finalMoveDirectory D:\Final, consultant 1234, client 56 and document
                    // type Invoices, this gives D:\Final\1234-56-Archiv\Invoices-Archiv.
                    // Separators are fixed backslashes.
                    var workDir = finalMoveDirectory
                                           + "\\" + consultantNumber + "-" + clientNumber + "-Archiv"
                                           + "\\" + documentTypeSubfolder.DocumentType.Name + "-Archiv";
                    var now = DateTime.Now;
                    var dateTimeString = now.ToString("yyMMdd-HHmmss");
                    // Continuing the example, scan.pdf becomes
                    // D:\Final\1234-56-Archiv\Invoices-Archiv\scan-yyMMdd-HHmmss.pdf. The stamp
                    // has one-second resolution, so the same name archived twice within one second
                    // targets the same path.
                    var destPath = workDir + "\\" + file + "-"+ dateTimeString + fileExtension;
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=CALL_TO method=Directory.Exists destFolder={workDir}");
                    var dirExists = Directory.Exists(workDir);
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=RETURN_FROM method=Directory.Exists destFolder={workDir}");
                    if (false == dirExists)
                    {
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=CALL_TO method=Directory.CreateDirectory destFolder={workDir}");
                        // CreateDirectory also creates any missing parent folders, such as the
                        // client Archiv level.
                        Directory.CreateDirectory(workDir);
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=RETURN_FROM method=Directory.CreateDirectory destFolder={workDir}");
                    }
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=CALL_TO method=File.Move sourcePath={sourcePath} destPath={destPath}");
                    // With overwrite false an existing destination makes File.Move throw
                    // IOException, which DeleteDocument treats as retryable; the retry builds a
                    // fresh timestamp.
                    File.Move(sourcePath, destPath, false);
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=RETURN_FROM method=File.Move sourcePath={sourcePath} destPath={destPath}");
                    
                }
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }
        #endregion

        #region Private Properties and Methods
        #endregion
    }
}
