/*
 * A thread-safe queue whose Dequeue blocks until an item is available. It pairs a concurrent queue
 * with a semaphore that counts the enqueued items.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace PribeTix.Model
{
    public class BlockingQueue<T>
    {
        private readonly ConcurrentQueue<T > _concurrentQueue = new ConcurrentQueue<T>();
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(0);

        public void Enqueue(T paramData)
        {
            if(paramData == null)
            {
                throw new ArgumentNullException("paramData");
            }

            _concurrentQueue.Enqueue(paramData);
            _semaphore.Release();
        }

        public T Dequeue()
        {
            // Blocks while the count is zero. Each Enqueue releases exactly once, so a completed
            // wait reserves one queued item for this caller.
            _semaphore.Wait();
            if (!_concurrentQueue.TryDequeue(out var item))
            {
                throw new Exception("Something went terrible wrong");
            }

            return item;
        }

        public bool IsEmpty {get {return _concurrentQueue.IsEmpty;}}
        public int Count {get {return _concurrentQueue.Count;}}
    }
}
