namespace PribeTix.Model
{
    /// <summary>
    /// Counts the calls to the document server and may widen or narrow the upload semaphore.
    /// </summary>
    public interface IUploadFlowControllerService
    {
        void Initialize(SemaphoreSlim parallelUploadAvailable, BlockingQueue<DocumentInProgress> firstUploadQueue, BlockingQueue<Tuple<DateTime, DocumentInProgress>> retryUploadQueue);
        OutgoingRequestItem RequestCallTo();
        void RequestReturnFrom(OutgoingRequestItem outgoingRequestItem, bool isToManyRequest);
        void RequestReturnFrom(OutgoingRequestItem outgoingRequestItem, long uploadSize = 0);
    }
}
