/*
 * Wraps one QueuedItem and stamps it in UTC: the queued time when the owning queue item is
 * created, and the begin time when the worker starts processing it.
 */
using System;
using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Services.Publisher.PubQueue
{
    public class QueuedRequestInfo
    {
        private readonly QueuedItem _queuedItem = new QueuedItem();

        public QueuedRequestInfo()
        {
            _queuedItem.QueuedDateTime = DateTime.UtcNow;
        }


        /// <summary>
        /// Fills out the 'BeginProcessingDateTime' field of the publishQueue.
        /// </summary>
        public void BeginProcessing()
        {
            _queuedItem.BeginProcessingDateTime = DateTime.UtcNow;
        }

        public QueuedItem GetQueuedItem()
        {
            return _queuedItem;
        }
    }
}
