/*
 * Removes a processed document's source file and its temporary leftovers, and hands failed
 * attempts to a delayed retry queue. DeleteDocument first clears either the temporary chunk folder
 * of a job or the temporary extraction folder of a non-job zip. It then resolves the origin path
 * through the drive mapping cache service and passes it to DeleteOrMoveFile, which deletes the
 * file or, when a final move directory is set, moves it into a per-client archive folder under a
 * timestamped name. On success the document's state fields are updated. Input/output and access
 * errors re-enqueue the document with a due time until its retry count reaches the limit; after
 * that an error text is stored on the document. The queue is passed in rather than created here,
 * so the same instance can be drained elsewhere.
 */
using System;
using System.IO;
using System.Linq;

namespace PribeTix.Model;

/// <summary>
/// Only subclasses can build it, because the constructor is protected; they call DeleteDocument,
/// which is protected too.
/// </summary>
public class DeleteConsumerBase
{
    /// <summary>
    /// Each entry pairs the earliest time a retry is due with the document to retry; this class
    /// only enqueues.
    /// </summary>
    private readonly BlockingQueue<Tuple<DateTime, DocumentInProgress>> _retryDeleteQueue;
    /// <summary>
    /// Maximum number of re-enqueues per document, compared against
    /// DocumentInProgress.DeleteRetryCount.
    /// </summary>
    private readonly int _deleteRetryLimit;
    private readonly int _retryTimeSpanSecs;
    private string? _finalMoveDirectory;
    /// <summary>
    /// Write-only, so the archive target can change after construction; a null or empty value
    /// switches DeleteOrMoveFile to plain deletion.
    /// </summary>
    public string? FinalMoveDirectory { set => _finalMoveDirectory = value; }
    private IDriveMappingCacheService _driveMappingCacheService;

    protected DeleteConsumerBase(
        BlockingQueue<Tuple<DateTime, DocumentInProgress>> retryDeleteQueue,
        int deleteRetryLimit,
        int retryTimeSpanSecs,
        string? finalMoveDirectory,
        IDriveMappingCacheService driveMappingCacheService)
    {
        Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                             $"event=CTOR_ENTRY");

        _retryDeleteQueue = retryDeleteQueue;
        _deleteRetryLimit = deleteRetryLimit;
        _retryTimeSpanSecs = retryTimeSpanSecs;
        _finalMoveDirectory = finalMoveDirectory;
        _driveMappingCacheService = driveMappingCacheService;

        Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                             $"event=CTOR_EXIT");
    }

    protected void DeleteDocument(DocumentInProgress documentInProgress)
    {
        // The due time is computed before the try so the catch can use it. Example: a retry span
        // of 30 seconds at 10:00:00 gives 10:00:30.
        DateTime now = DateTime.Now;
        DateTime dateAndTimeForRetry = now.AddSeconds(_retryTimeSpanSecs);
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                 $"event=METHOD_ENTRY");

            bool docIsJob = documentInProgress.IsJob;

            // A job with a chunk folder has that folder emptied and removed. A non-job zip with an
            // extraction folder has that folder emptied and removed instead. Every other document
            // goes straight to the origin file.
            if (docIsJob && !String.IsNullOrEmpty(documentInProgress.TempPathOfChunks))
            {
                if (Directory.Exists(documentInProgress.TempPathOfChunks))
                {
                    Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                         $"event=CALL_TO target=Directory.GetFiles " +
                                         $"dir={documentInProgress.TempPathOfChunks}");
                    // Directory.GetFiles lists only the files directly in the folder, not
                    // subfolders.
                    string[] tempPathOfChunkFiles = Directory.GetFiles(documentInProgress.TempPathOfChunks);
                    Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                         $"event=RETURN_FROM target=Directory.GetFiles");

                    // A file that disappears between the listing and the deletion is logged and
                    // skipped, not treated as an error.
                    tempPathOfChunkFiles.ToList().ForEach(f =>
                    {
                        if (File.Exists(f))
                        {
                            Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                                 $"event=CALL_TO target=File.Delete " +
                                                 $"file={f}");
                            File.Delete(f);
                            Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                                 $"event=RETURN_FROM target=File.Delete");
                        }
                        else
                            Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name}  " +
                                                 $"event=Directory.Exists == false " +
                                                 $"dir={documentInProgress.TempPathOfZipContent}");
                    });

                    Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                         $"event=CALL_TO target=Directory.Delete " +
                                         $"dir={documentInProgress.TempPathOfChunks}");
                    // Directory.Delete without the recursive flag needs an empty directory; any
                    // subfolder left inside throws IOException, which the catch turns into a
                    // retry.
                    Directory.Delete(documentInProgress.TempPathOfChunks);
                    Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                         $"event=RETURN_FROM target=Directory.Delete");
                }
                else
                    Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name}  " +
                                         $"event=Directory.Exists == false " +
                                         $"dir={documentInProgress.TempPathOfChunks}");
            }
            else if (!docIsJob && documentInProgress.FileName.EndsWith(".zip", StringComparison.CurrentCultureIgnoreCase) && !String.IsNullOrEmpty(documentInProgress.TempPathOfZipContent))
            {
                // Reached only for a non-job whose FileName ends in .zip in any letter case, such
                // as REPORT.ZIP, and whose extraction path is set; a missing folder is only
                // logged.
                if (Directory.Exists(documentInProgress.TempPathOfZipContent))
                {
                    Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                         $"event=CALL_TO target=Directory.GetFiles " +
                                         $"dir={documentInProgress.TempPathOfZipContent}");
                    string[] tempPathOfZipContentFiles = Directory.GetFiles(documentInProgress.TempPathOfZipContent);
                    Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                         $"event=RETURN_FROM target=Directory.GetFiles");

                    // Each listed path goes through FilterUtils.RemoveIllegalPathCharsInFileName
                    // before the existence check, and the path it returns is the one that is
                    // checked and deleted.
                    tempPathOfZipContentFiles.ToList().Select(p => FilterUtils.RemoveIllegalPathCharsInFileName(p)).ToArray().ToList().ForEach(f =>
                    {
                        if (File.Exists(f))
                        {
                            Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                                 $"event=CALL_TO target=File.Delete " +
                                                 $"file={f}");
                            File.Delete(f);
                            Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                                 $"event=RETURN_FROM target=File.Delete");
                        }
                        else
                            Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name}  " +
                                                 $"event=File.Exists == false " +
                                                 $"file={f}");
                    });

                    Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                         $"event=CALL_TO target=Directory.Delete " +
                                         $"dir={documentInProgress.TempPathOfZipContent}");
                    // The same empty-directory rule applies as for the chunk folder.
                    Directory.Delete(documentInProgress.TempPathOfZipContent);
                    Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                         $"event=RETURN_FROM target=Directory.Delete");
                }
                else
                    Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name}  " +
                                         $"event=Directory.Exists == false " +
                                         $"dir={documentInProgress.TempPathOfZipContent}");
            }

            // The origin file is handled after the temp folders, so an exception during cleanup
            // leaves the origin in place and the whole document is retried. The path that is
            // deleted or moved is the one TryBuildToughPath returns, not FullPath itself.
            string originFilePath = _driveMappingCacheService.TryBuildToughPath(documentInProgress.FullPath);
            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                             $"event=CALL_TO target=File.Delete");
            DeleteOrMoveFile(originFilePath, documentInProgress.Parent);
            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                             $"event=RETURN_FROM target=File.Delete");
            // These states are set only when every step above succeeded; after an exception they
            // keep their earlier values unless the catch changes them.
            documentInProgress.DocumentState = DocumentInProgress.DocumentStateEnum.FileDeletedOrMoved;
            documentInProgress.QueueState = DocumentInProgress.QueueStateEnum.FirstDeleteFinished;
            Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                 $"event=METHOD_EXIT");
        }
        catch (Exception ex)
        {
            Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                 $"event=ABORT_FROM " +
                                 $"behaviour=IGNORE_EXCEPTION " +
                                 $"exception=IOException");
            Logger.Details.Error(ex, "Ignored Exception");
            // DirectoryNotFoundException derives from IOException, so in effect every IOException
            // and UnauthorizedAccessException is retried while DeleteRetryCount is below the
            // limit. Example with a limit of 3: counts 0, 1 and 2 enqueue, and the failure at
            // count 3 is reported.
            if ((ex is DirectoryNotFoundException || ex is IOException || ex is UnauthorizedAccessException) &&
                documentInProgress.DeleteRetryCount < _deleteRetryLimit)
            {
                // The queue state is set before the document is enqueued, so whoever takes the
                // entry sees RetryDeleteEnqueued.
                documentInProgress.QueueState = DocumentInProgress.QueueStateEnum.RetryDeleteEnqueued;
                _retryDeleteQueue.Enqueue(new Tuple<DateTime, DocumentInProgress>(dateAndTimeForRetry, documentInProgress));
                documentInProgress.DeleteRetryCount++;
            }
            else
            {
                // The final failure becomes text for the user: a locked-file message, an
                // access-denied message built around FileName, or else the raw exception message.
                // Any other exception type never retries and ends here on the first failure.
                if (ex is IOException && ex.Message.Contains("The process cannot access the file"))
                {
                    documentInProgress.FurtherDetails = $@"{Resources.DefaultErrorPrefix} {Resources.ErrorTextFileAccessErrorPart1} {documentInProgress.FileName} {Resources.ErrorTextFileAccessErrorPart2}";
                }
                else if (ex is UnauthorizedAccessException && ex.Message.Contains("Access to the path"))
                {
                    documentInProgress.FurtherDetails = $@"{Resources.DefaultErrorPrefix} {Resources.ErrorTextAccessDeniedErrorPart1} {documentInProgress.FileName} {Resources.ErrorTextAccessDeniedErrorPart2}";
                }
                else
                {
                    documentInProgress.FurtherDetails = ex.Message;
                }
                // On failure QueueState is left as it was; only DocumentState records the outcome.
                documentInProgress.DocumentState = DocumentInProgress.DocumentStateEnum.DeleteOrMoveFailed;
            }
        }
    }

    /// <summary>
    /// Errors are logged and rethrown, so the catch in DeleteDocument decides between a retry and a
    /// failure.
    /// </summary>
    private void DeleteOrMoveFile(string sourcePath, DocumentTypeSubfolder documentTypeSubfolder)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                 $"event=METHOD_ENTRY sourcePath={sourcePath}");
            // An unset or empty final move directory means the origin file is deleted outright.
            if (string.IsNullOrEmpty(_finalMoveDirectory))
            {
                Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                     $"event=CALL_TO method=File.Delete " +
                                     $"sourcePath={sourcePath}");
                File.Delete(sourcePath);
                Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                     $"event=RETURN_FROM method=File.Delete " +
                                     $"sourcePath={sourcePath}");
            }
            else
            {
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(sourcePath);
                string ext = Path.GetExtension(sourcePath);
                // The consultant and client numbers are read through the subfolder's
                // Parent.Client, so archive mode needs documentTypeSubfolder set; plain deletion
                // never touches it.
                string consultantNumberAsString = documentTypeSubfolder.Parent.Client.ConsultantNumber.ToString();
                string clientNumberAsString = documentTypeSubfolder.Parent.Client.ClientNumber.ToString();
                // Example: move directory D:\Archive, consultant 1234, client 567 and type name
                // Invoices give D:\Archive\1234-567-Archiv\Invoices-Archiv.
                string destFolder = _finalMoveDirectory + @"\" + consultantNumberAsString + "-" + clientNumberAsString + "-Archiv\\" + documentTypeSubfolder.DocumentType.Name + "-Archiv";
                DateTime now = DateTime.Now;
                // The stamp is a two-digit year, month and day, then 24-hour hours, minutes and
                // seconds, so scan.pdf becomes scan-<stamp>.pdf in that folder.
                string nowAsString = now.ToString("yyMMdd-HHmmss");
                string destPath;
                destPath = destFolder + @"\" + fileNameWithoutExtension + "-" + nowAsString + ext;

                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                                         $"event=CALL_TO method=Directory.Exists " +
                                                         $"destFolder={destFolder}");
                bool destFolderExists = Directory.Exists(destFolder);
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                                         $"event=RETURN_FROM method=Directory.Exists " +
                                                         $"destFolder={destFolder}");
                // Directory.CreateDirectory also creates missing parents, so the client folder and
                // the type folder appear together on first use.
                if (!destFolderExists)
                {
                    Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                                             $"event=CALL_TO method=Directory.CreateDirectory " +
                                                             $"destFolder={destFolder}");
                    Directory.CreateDirectory(destFolder);
                    Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                                             $"event=RETURN_FROM method=Directory.CreateDirectory " +
                                                             $"destFolder={destFolder}");
                }

                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                     $"event=CALL_TO method=File.Move sourcePath={sourcePath} destPath={destPath}");
                // Overwrite is false, so File.Move throws IOException if the target name already
                // exists, such as the same file name archived twice within one second; that
                // exception reaches the retry path.
                File.Move(sourcePath, destPath, false);
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                     $"event=RETURN_FROM method=File.Move sourcePath={sourcePath} destPath={destPath}");
            }

            Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                 $"event=METHOD_EXIT");
        }
        catch (Exception ex)
        {
            Logger.Details.Debug($"{GetType().Name}.{ System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                 $"event=METHOD_ABORT");
            Logger.Details.Error(ex, "Rethrown Exception");
            // A bare throw keeps the original stack trace for the caller's log.
            throw;
        }
    }
}
