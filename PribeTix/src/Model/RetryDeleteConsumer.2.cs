/*
 * Runs a background loop that takes (process-after time, document) pairs from a shared queue,
 * waits until each pair's time has come, and passes the document to the base class's
 * DeleteDocument for another delete attempt. The constructor keeps the queue and interval and also
 * hands them to the base. InitializeAndStartUp must then be called to start the loop on its own
 * task. An item whose DocumentState is EndOfQueue stops the loop, while a failure on one document
 * is logged and the loop moves on to the next.
 */
using System.Diagnostics;
using System.Reflection;

namespace PribeTix.Model;

public class RetryDeleteConsumer : DeleteConsumerBase
{
    #region Private Data

    /// <summary>
    /// Each item pairs the earliest local time it may be processed with the document; the same
    /// queue object is also passed to the base constructor.
    /// </summary>
    private readonly BlockingQueue<Tuple<DateTime, DocumentInProgress>> _retryDeleteQueue;
    private Task? _consumerTask;
    private readonly int _retryTimeSpanSecs;

    #endregion

    #region Constructors

    public RetryDeleteConsumer(BlockingQueue<Tuple<DateTime, DocumentInProgress>> retryDeleteQueue, int deleteRetryLimit,
        int retryTimeSpanSecs, EditableSettings editableSettings, IDriveMappingCacheService driveMappingCacheService)
        : base(retryDeleteQueue, deleteRetryLimit, retryTimeSpanSecs, editableSettings, driveMappingCacheService)
    {
        Logger.Details.Debug(GetType().FullName + '.' +  MethodBase.GetCurrentMethod()?.Name + " event=CTOR_ENTRY");

        _retryDeleteQueue = retryDeleteQueue;
        _retryTimeSpanSecs = retryTimeSpanSecs;

        Logger.Details.Debug(GetType().FullName + '.' +  MethodBase.GetCurrentMethod()?.Name + " event=CTOR_EXIT");
    }

    #endregion

    #region Public Methods

    public void InitializeAndStartUp()
    {
        try
        {
            Logger.Details.Debug(GetType().Name + '.' +  MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

            // The task is stored but not awaited, so this catch only sees failures to start it;
            // errors inside the loop are handled there.
            _consumerTask = Task.Factory.StartNew(LongRunningRetryDeleteConsumer);

            Logger.Details.Debug(GetType().Name + '.' +  MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }
        catch (Exception ex)
        {
            Logger.Details.Debug(GetType().Name + '.' +  MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=RETHROW");
            Logger.Details.Error(ex, "Rethrown Exception");
            throw;
        }
    }

    #endregion

    #region Private Methods

    private void LongRunningRetryDeleteConsumer()
    {
        try
        {
            Logger.Details.Debug(GetType().Name + '.' +  MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

            bool continueProcessing = true;
            while (continueProcessing)
            {
                Tuple<DateTime, DocumentInProgress> dpTuple = _retryDeleteQueue.Dequeue();
                var processAfter = dpTuple.Item1;
                var docInProgress = dpTuple.Item2;

                var currentDateTime = DateTime.Now;
                // Items are handled strictly in dequeue order. For example, if processAfter is
                // 10:00:30 and now is 10:00:10, the loop waits 20 seconds, and every item behind
                // this one waits too.
                if( processAfter > currentDateTime )
                {
                    var waitTimeSpan = processAfter.Subtract(currentDateTime);
                    // Waiting on the delay blocks this consumer's thread for the whole time span.
                    Task.Run(async () => await Task.Delay(waitTimeSpan)).Wait();
                }

                try
                {
                    Logger.Details.Debug(GetType().Name + '.' +  MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_ENTRY");

                    // An EndOfQueue item is a stop marker: clearing the flag ends the loop after
                    // this pass, and the marker still honours its own process-after delay first.
                    if (docInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.EndOfQueue)
                    {
                        continueProcessing = false;
                    }
                    else
                    {
                        // The document is marked as dequeued before the attempt, so its state is
                        // updated even if DeleteDocument throws.
                        docInProgress.QueueState = DocumentInProgress.QueueStateEnum.RetryDeleteDequeued;
                        PerfLog.WritePerfLogEntry("RETRY - CALL_TO method=DeleteDocument", docInProgress, null, "START",
                            string.Empty, string.Empty);

                        var stopwatch = Stopwatch.StartNew();
                        DeleteDocument(docInProgress);

                        // Logs the elapsed time of the attempt together with the document's
                        // FurtherDetails.
                        PerfLog.WritePerfLogEntry("RETRY - RETURN_FROM method=DeleteDocument", docInProgress, null, stopwatch.Elapsed.ToString(),
                            string.Empty, docInProgress.FurtherDetails);
                    }

                    Logger.Details.Debug(GetType().Name + '.' +  MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_EXIT");
                }
                catch (Exception ex)
                {
                    // Catching here keeps one failed delete from stopping the consumer; the
                    // exception message goes to the perf log.
                    Logger.Details.Debug(GetType().Name + '.' +  MethodBase.GetCurrentMethod()?.Name +
                                            " event=SCOPE_ABORT behaviour=IGNORE_EXCEPTION");
                    Logger.Details.Error(ex, "Ignored Exception");

                    PerfLog.WritePerfLogEntry("RETRY - ABORT_FROM method=DeleteDocument", docInProgress, null, string.Empty,
                        string.Empty, ex.Message);
                }
            }

            Logger.Details.Debug(GetType().Name + '.' +  MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }
        catch (Exception ex)
        {
            // Reached only if something outside the per-item try fails, such as Dequeue; the
            // consumer then stops with the error logged only.
            Logger.Details.Debug(GetType().Name + '.' +  MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
            Logger.Details.Error(ex, "Ignored Exception");
        }
    }

    #endregion
}
