/*
 * Carries a finished queue item and its PublishResult to SynchronousOperationComplete handlers.
 */
using System;
using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Services.Publisher.PubQueue
{
    class SyncOperationCompleteEventArgs : EventArgs
    {
        public QueueItemBase QueueItem { get; set; }

        public PublishResult Result { get; set; }
    }
}
