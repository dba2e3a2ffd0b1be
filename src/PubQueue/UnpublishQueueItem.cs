/*
 * Wraps UnpublishQueueParameters as a queue item, keeping them in the base class's untyped holder
 * and casting back on read.
 */
using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Services.Publisher.PubQueue
{
    sealed class UnpublishQueueItem : QueueItemBase
    {
        internal UnpublishQueueItem(UnpublishQueueParameters  parameters)
        {
            Parameters = parameters;
        }
        
        public UnpublishQueueParameters Parameters {
            get { return (UnpublishQueueParameters)ParametersObj; }
            set { ParametersObj = value; }
        }
    }
}
