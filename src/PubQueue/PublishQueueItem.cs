/*
 * Typed queue item for a publish request; its parameters sit in the base class's object holder and
 * are cast back on read.
 */
using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Services.Publisher.PubQueue
{
    sealed class PublishQueueItem : QueueItemBase
    {
        internal PublishQueueItem(PublishQueueParameters parameters)
        {
            Parameters = parameters;
        }

        public PublishQueueParameters Parameters {
            get { return (PublishQueueParameters)ParametersObj; }
            set { ParametersObj = value; }
        }
    }
}
