/*
 * Implements the upload flow controller interface without keeping any state. Request items are
 * stamped with the current local time and handed out, and the return notifications for them are
 * only logged. Because nothing is counted or delayed between RequestCallTo and RequestReturnFrom,
 * calls pass straight through without throttling, and Initialize needs no particular order
 * relative to them.
 */
using Microsoft.Extensions.Options;
using System.Reflection;

namespace PribeTix.Model
{
    public class StaticUploadFlowControllerService : IUploadFlowControllerService
    {
        public StaticUploadFlowControllerService(IOptions<AppSettings> appSettings)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            Logger.Details.Debug($"{GetType().FullName}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_EXIT");
        }

        //-------------------------------------

        public void Initialize(
           SemaphoreSlim parallelUploadAvailable,
           BlockingQueue<DocumentInProgress> firstUploadQueue,
           BlockingQueue<Tuple<DateTime, DocumentInProgress>> retryUploadQueue
           )
        {
            // Initialize only logs entry and exit; an exception is logged as METHOD_ABORT and then
            // rethrown unchanged.
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }


        public OutgoingRequestItem RequestCallTo()
        {
            Logger.Details.Verbose($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

            // A new item is created on every call, and EntryTime holds local time from
            // DateTime.Now, not UTC.
            var outgoingRequestItem = new OutgoingRequestItem();
            outgoingRequestItem.EntryTime = DateTime.Now;

            Logger.Details.Verbose($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            return outgoingRequestItem;
        }

        /// <summary>
        /// Reports the outcome of a request issued by RequestCallTo. Only the flag is logged, and
        /// neither the item nor the flag changes any state.
        /// </summary>
        public void RequestReturnFrom(OutgoingRequestItem outgoingRequestItem, bool isToManyRequest)
        {
            Logger.Details.Verbose($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY isToManyRequest={isToManyRequest}");

            Logger.Details.Verbose($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }

        /// <summary>
        /// The size overload defaults uploadSize to zero and logs entry and exit only, without
        /// recording the item or the size.
        /// </summary>
        public void RequestReturnFrom(OutgoingRequestItem outgoingRequestItem, long uploadSize = 0)
        {
            Logger.Details.Verbose($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            Logger.Details.Verbose($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
    }
}
