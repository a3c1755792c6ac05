/*
 * Runs a background loop that takes (retry time, document) pairs from a shared queue, waits until
 * each pair's time has come, and then hands the document to the inherited DeleteDocument for
 * another delete or move attempt. The same queue and settings are passed to DeleteConsumerBase, so
 * this class adds only the scheduling and logging around the base delete. InitializeAndStartUp
 * must be called to start the loop. The loop runs until it takes an item whose document is in the
 * EndOfQueue state, or until an exception escapes the per-item handling.
 */
#region Usings

using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;

#endregion

namespace PribeTix.Model
{
    public class RetryDeleteConsumer : DeleteConsumerBase
    {
        #region Private Data Members

        /// <summary>
        /// Shared with the base class; each tuple holds the local time at which to retry and the
        /// document to retry.
        /// </summary>
        private readonly BlockingQueue<Tuple<DateTime, DocumentInProgress>> _retryDeleteQueue;
        /// <summary>
        /// Holds the started loop task; nothing here waits on it, so the loop runs apart from the
        /// caller.
        /// </summary>
        private Task _consumerTask;
        private readonly int _retryTimeSpanSecs;

        #endregion Private Data Members

        public RetryDeleteConsumer(BlockingQueue<Tuple<DateTime, DocumentInProgress>> retryDeleteQueue,
            int deleteRetryLimit, int retryTimeSpanSecs, string finalMoveDirectory,
            IDriveMappingCacheService driveMappingCacheService)
            : base(retryDeleteQueue, deleteRetryLimit, retryTimeSpanSecs, finalMoveDirectory, driveMappingCacheService)
        {
            Logger.Details.Debug(GetType().FullName + "." + MethodBase.GetCurrentMethod()?.Name + " event=CTOR_ENTRY");
            _retryDeleteQueue = retryDeleteQueue;
            _retryTimeSpanSecs = retryTimeSpanSecs;
            Logger.Details.Debug(GetType().FullName + "." + MethodBase.GetCurrentMethod()?.Name + " event=CTOR_EXIT");
        }

        public void InitializeAndStartUp()
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ENTRY");
                // Starts the loop on a thread-pool task and returns at once; the loop catches its
                // own exceptions, so only a failure to schedule the task reaches the catch below
                // and is rethrown.
                _consumerTask = Task.Factory.StartNew(LongRunningRetryDeleteConsumer);
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_EXIT");
            }
            catch (Exception e)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(e, "Rethrown Exception");
                throw;
            }
        }

        private void LongRunningRetryDeleteConsumer()
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ENTRY");
                var processMoreItems = true;
                while (processMoreItems)
                {
                    // Items are handled strictly in queue order, so an item due earlier that sits
                    // behind a later one is not retried until the later one's time has passed.
                    var item = _retryDeleteQueue.Dequeue();
                    var whenToRetry = item.Item1;
                    var documentInProgress = item.Item2;
                    var currentTime = DateTime.Now;
                    // Example: an item due at 10:00:30 and taken at 10:00:10 blocks this thread
                    // for 20 seconds; an item whose time has already passed is retried at once.
                    if (whenToRetry > currentTime)
                    {
                        // wait for the remaining time in the retry window
                        var waitTimeSpan = whenToRetry.Subtract(currentTime);
                        // Wait holds the loop thread for the whole delay, which keeps retries
                        // strictly one at a time.
                        Task.Run(async () => { await Task.Delay(waitTimeSpan); }).Wait();
                    }

                    // do the retry
                    try
                    {
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                             " event=SCOPE_ENTRY");
                        // EndOfQueue is a marker item: it triggers no delete and ends the loop
                        // after this pass, so anything queued after it is never read.
                        if (documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.EndOfQueue)
                        {
                            processMoreItems = false;
                        }
                        else
                        {
                            // Marks the document as taken from the queue before the delete attempt
                            // runs.
                            documentInProgress.QueueState = DocumentInProgress.QueueStateEnum.FirstDeleteDequeued;
                            PerfLog.WritePerfLogEntry("RETRY - CALL_TO method=DeleteDocument",
                                documentInProgress, null, "START");
                            var stopwatch = Stopwatch.StartNew();

                            DeleteDocument(documentInProgress);
                            PerfLog.WritePerfLogEntry(
                                "RETRY - RETURN_FROM method=DeleteDocument",
                                documentInProgress, null, stopwatch.Elapsed.ToString(), string.Empty,
                                documentInProgress.FurtherDetails);
                        }
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                             " event=SCOPE_EXIT");
                    }
                    catch (Exception e)
                    {
                        // non-interrupting: note and continue
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                             " event=SCOPE_ABORT behaviour=IGNORE_EXCEPTION");
                        // A failing document is logged and dropped by this loop, and the next item
                        // is taken.
                        Logger.Details.Error(e, "Ignored Exception");
                        PerfLog.WritePerfLogEntry("RETRY - ABORT_FROM method=DeleteDocument",
                            documentInProgress, null, "", "", e.Message);
                    }
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_EXIT");
            }
            catch (Exception e)
            {
                // non-interrupting: note and return
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                // Reached only when something outside the per-item try fails, such as Dequeue; the
                // loop then stops for good and nothing is rethrown.
                Logger.Details.Error(e, "Ignored Exception");
            }
        }
    }
}
