using System;
using System.Threading;
using Microsoft.Extensions.Options;
using PribeTix.Model;
using Xunit;

namespace PribeTix.Tests
{
    public class UploadFlowControllerTests
    {
        /// <summary>
        /// A controller between base limit 1 and maximum 3 over a backlog of three first uploads.
        /// </summary>
        private static (SemaphoreSlim Semaphore, BlockingQueue<DocumentInProgress> FirstUploadQueue) StartWithBacklog()
        {
            var controller = new DynamicUploadFlowControllerService(Options.Create(new AppSettings
            {
                ParallelUploadLimit = 1,
                ParallelMaxUploadLimit = 3,
                MinimumNumberOfWaitingUploadsForAdditionalThread = 2,
                IntendedRequestCountPerMinute = 100,
                DeleteRequestsTimeSpanSecs = 60,
                UpdateRequestsTimeSpanMilliSecs = 10,
            }));
            var semaphore = new SemaphoreSlim(1, 3);
            var firstUploadQueue = new BlockingQueue<DocumentInProgress>();
            for (var i = 0; i < 3; i++)
                firstUploadQueue.Enqueue(new DocumentInProgress($"f{i}.pdf", false));

            controller.Initialize(semaphore, firstUploadQueue, new BlockingQueue<Tuple<DateTime, DocumentInProgress>>());
            return (semaphore, firstUploadQueue);
        }

        [Fact]
        public void Dynamic_controller_adds_threads_for_a_backlog_and_takes_them_back_when_it_is_gone()
        {
            var (semaphore, firstUploadQueue) = StartWithBacklog();

            Assert.True(SpinWait.SpinUntil(() => semaphore.CurrentCount == 3, 10000), "raised to the maximum");
            while (!firstUploadQueue.IsEmpty)
                firstUploadQueue.Dequeue();
            Assert.True(SpinWait.SpinUntil(() => semaphore.CurrentCount == 1, 10000), "lowered to the base limit");
        }

        [Fact]
        public void Dynamic_controller_adds_no_threads_beyond_the_maximum_while_uploads_hold_them_all()
        {
            var (semaphore, _) = StartWithBacklog();

            // Uploads that never finish take every free permit, as a sustained backlog does.
            // A busy machine may start the loop late, so the permits up to the maximum get time.
            for (var runningUploads = 0; runningUploads < 3; runningUploads++)
                Assert.True(semaphore.Wait(10000), "raised to the maximum");
            Assert.False(semaphore.Wait(1000), "no permit beyond the maximum");
        }
    }
}
