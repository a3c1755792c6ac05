/*
 * Adjusts how many uploads may run at once by adding or withdrawing permits on a shared semaphore.
 * Upload code records each outgoing call through RequestCallTo and marks its return through
 * RequestReturnFrom. A background loop started by Initialize ages these records out and compares
 * the recent count with the intended request rate and the backlog in the first-upload and retry
 * queues. It adds a permit when requests are below the rate and the backlog is large. It takes one
 * back when either condition fails and free permits exceed the base limit. Initialize must run
 * before the loop has a semaphore and queues to use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Serilog;

namespace PribeTix.Model
{
    public class DynamicUploadFlowControllerService : IUploadFlowControllerService
    {
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Written by upload callers and pruned by the loop; entries leave only by age, whether or
        /// not the call has returned.
        /// </summary>
        private readonly List<OutgoingRequestItem> _outgoingRequestItems;

        /// <summary>
        /// Supplied by the caller; the loop raises or lowers its free count by one permit per cycle
        /// at most.
        /// </summary>
        private SemaphoreSlim _parallelUploadAvailable;
        private BlockingQueue<DocumentInProgress> _firstUploadQueue;
        private BlockingQueue<Tuple<DateTime, DocumentInProgress>> _retryUploadQueue;
        /// <summary>
        /// Permits the loop has added above ParallelUploadLimit and not yet taken back.
        /// </summary>
        private int _addedPermits;

        public DynamicUploadFlowControllerService(IOptions<AppSettings> appSettings)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_ENTRY");
            _appSettings = appSettings.Value;
            _outgoingRequestItems = new List<OutgoingRequestItem>();
            Logger.Details.Debug($"{GetType().FullName}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_EXIT");
        }

        /// <summary>
        /// Stores the shared objects before starting the loop, because the loop reads them on its
        /// first cycle.
        /// </summary>
        public void Initialize(SemaphoreSlim parallelUploadAvailable, BlockingQueue<DocumentInProgress> firstUploadQueue, BlockingQueue<Tuple<DateTime, DocumentInProgress>> retryUploadQueue)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                _parallelUploadAvailable = parallelUploadAvailable;
                _firstUploadQueue = firstUploadQueue;
                _retryUploadQueue = retryUploadQueue;
                _ = Task.Factory.StartNew(UploadFlowControllerTask);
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
        /// Each cycle sleeps for UpdateRequestsTimeSpanMilliSecs and then decides once. Example:
        /// intended rate 60, 40 recent requests, queues 5 + 3 = 8 above dynamicLimit 5, 2 permits
        /// in all below max 4: one permit is released, giving 3. On a later cycle with only 2
        /// queued and base limit 2, one permit is taken back, giving 2.
        /// </summary>
        void UploadFlowControllerTask()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                var deleteRequestsTimeSpanSecs = _appSettings.DeleteRequestsTimeSpanSecs;
                var updateRequestsTimeSpanMilliSecs = _appSettings.UpdateRequestsTimeSpanMilliSecs;
                var dynamicLimit = _appSettings.MinimumNumberOfWaitingUploadsForAdditionalThread;
                var parallelUploadLimit = _appSettings.ParallelUploadLimit;
                var parallelMaxUploadLimit = _appSettings.ParallelMaxUploadLimit;
                var intendedRequestCountPerMinute = _appSettings.IntendedRequestCountPerMinute;
                var keepOnRunning = true;
                // keepOnRunning is never cleared, so the loop ends only when an exception is
                // logged below.
                while (keepOnRunning)
                {
                    Task.Run(async () =>
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(updateRequestsTimeSpanMilliSecs));
                    }).Wait();
                    Logger.Details.Verbose($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY"
                        + $"_parallelUploadAvailable.CurrentCount={_parallelUploadAvailable.CurrentCount} "
                        + $"_outgoingRequestItems.Count={_outgoingRequestItems.Count}");
                    // Records at least DeleteRequestsTimeSpanSecs old are dropped, so
                    // countRequests is the number of calls started within that window.
                    int countRemoved;
                    int countRequests;
                    long uploadSizePerMinute;
                    lock (_outgoingRequestItems)
                    {
                        countRemoved = _outgoingRequestItems.RemoveAll(item => (DateTime.Now - item.EntryTime).TotalSeconds >= deleteRequestsTimeSpanSecs);
                        countRequests = _outgoingRequestItems.Count;
                        uploadSizePerMinute = _outgoingRequestItems.Sum(item => item.UploadSize);
                    }
                    Logger.Details.Verbose($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT1" +
                        $"countRemoved={countRemoved} " +
                        $"countRequests={countRequests} " +
                        $"intendedRequestCountPerMinute={intendedRequestCountPerMinute} " +
                        $"uploadSizePerMinute={uploadSizePerMinute}");
                    if (countRequests < intendedRequestCountPerMinute)
                    {
                        if (_firstUploadQueue.Count + _retryUploadQueue.Count > dynamicLimit)
                        {
                            // CurrentCount is the number of free permits only, so the maximum
                            // is checked against all permits, those held by running uploads too.
                            if (parallelUploadLimit + _addedPermits < parallelMaxUploadLimit)
                            {
                                _parallelUploadAvailable.Release(1);
                                _addedPermits++;
                                Logger.Details.Verbose($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name}, Thread released: " +
                                    $"_parallelUploadAvailable.CurrentCount: {_parallelUploadAvailable.CurrentCount}, countRequests: {countRequests}");
                            }
                        }
                        else if (_parallelUploadAvailable.CurrentCount > parallelUploadLimit)
                        {
                            // Taking one free permit withdraws a slot; since free permits exceed
                            // the limit, one is normally available and this does not block long.
                            _parallelUploadAvailable.Wait();
                            _addedPermits--;
                            Logger.Details.Verbose($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name}, Thread removed: " +
                                $"_parallelUploadAvailable.CurrentCount: {_parallelUploadAvailable.CurrentCount}, countRequests: {countRequests}");
                        }
                    }
                    else if (_parallelUploadAvailable.CurrentCount > parallelUploadLimit)
                    {
                        // Same withdrawal as above, applied when the request rate has been reached
                        // regardless of backlog.
                        _parallelUploadAvailable.Wait();
                        _addedPermits--;
                        Logger.Details.Verbose($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name}, Thread removed: " +
                            $"_parallelUploadAvailable.CurrentCount: {_parallelUploadAvailable.CurrentCount}, countRequests: {countRequests}");
                    }
                    Logger.Details.Verbose($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT"
                        + $"_parallelUploadAvailable.CurrentCount={_parallelUploadAvailable.CurrentCount} "
                        + $"countRequests after Remove older than 60s: {countRequests}");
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
        /// Every call counts toward the rate from its entry time; the returned item is meant to be
        /// passed back to RequestReturnFrom.
        /// </summary>
        public OutgoingRequestItem RequestCallTo()
        {
            Logger.Details.Verbose($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            var item = new OutgoingRequestItem
            {
                EntryTime = DateTime.Now
            };
            lock (_outgoingRequestItems)
            {
                _outgoingRequestItems.Add(item);
            }
            Logger.Details.Verbose($"{GetType().FullName}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            return item;
        }

        /// <summary>
        /// Stamps only the return time; a null item is ignored.
        /// </summary>
        public void RequestReturnFrom(OutgoingRequestItem outgoingRequestItem, bool isToManyRequest)
        {
            Logger.Details.Verbose($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            if (outgoingRequestItem != null)
            {
                outgoingRequestItem.ExitOrAbortTime = DateTime.Now;
            }
            Logger.Details.Verbose($"{GetType().FullName}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }

        /// <summary>
        /// Stamps the return time and the uploaded size, 0 when omitted; a null item is ignored.
        /// </summary>
        public void RequestReturnFrom(OutgoingRequestItem outgoingRequestItem, long uploadSize = 0)
        {
            Logger.Details.Verbose($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            if (outgoingRequestItem != null)
            {
                outgoingRequestItem.ExitOrAbortTime = DateTime.Now;
                outgoingRequestItem.UploadSize = uploadSize;
            }
            Logger.Details.Verbose($"{GetType().FullName}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
    }
}
