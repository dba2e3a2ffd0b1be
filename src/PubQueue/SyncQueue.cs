/*
 * A thread-safe FIFO of queue items, paired with a manual-reset event that wakes a waiting
 * consumer. Enqueue adds an item under the write lock and sets the event. Dequeue returns the next
 * item, or null when the queue is empty. Wait blocks until the event is set and then resets it. A
 * consumer therefore calls Dequeue until it gets null, then calls Wait.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Renlerio.Services.Publisher.PubQueue
{
    sealed class SyncQueue
    {
        internal SyncQueue()
        {
            _waitHandle = new ManualResetEvent(false);
        }

        public int Enqueue(QueueItemBase item)
        {
            _lock.EnterWriteLock();
            try
            {
                _queue.Enqueue(item);
                var count = _queue.Count;
                _waitHandle.Set();
                return count;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public QueueItemBase Dequeue()
        {
            _lock.EnterWriteLock();
            try
            {
                // Queue.Dequeue throws InvalidOperationException when empty; that exception is
                // turned into null, the empty signal callers loop on.
                return _queue.Dequeue();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public QueueItemBase Peek()
        {
            _lock.EnterReadLock();
            try
            {
                return _queue.Peek();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public void Wait()
        {
            _waitHandle.WaitOne();
            _waitHandle.Reset();
        }


        private readonly ManualResetEvent _waitHandle;
        private readonly Queue<QueueItemBase> _queue = new Queue<QueueItemBase>();
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
    }
}
