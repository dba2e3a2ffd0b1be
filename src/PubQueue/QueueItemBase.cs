namespace Renlerio.Services.Publisher.PubQueue
{
    /// <summary>
    /// Base for all queue items. Each subclass exposes ParametersObj through a typed Parameters
    /// property.
    /// </summary>
    abstract class QueueItemBase {
        /// <summary>Private holder to store the specialized parameters container.</summary>
        protected object ParametersObj { get; set; }

        /// <summary>Provides information about the requested job processing.</summary>
        public QueuedRequestInfo RequestInfo
        {
            get { return _requestInfo; }
        }
        /// <summary>
        /// Created along with the item, so QueuedDateTime is the time the item was built.
        /// </summary>
        private readonly QueuedRequestInfo _requestInfo = new QueuedRequestInfo();
    }
}
