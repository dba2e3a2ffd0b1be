/*
 * Runs one foreground thread that drains a SyncQueue of publish, unpublish and data-maintenance
 * items, and registers with the ASP.NET hosting environment so an IIS stop request can end the
 * loop. The thread dequeues items until the queue returns null, marks each one as the current
 * request under _syncObj, and dispatches it by its runtime type. For publish and unpublish items
 * it raises SynchronousOperationComplete with the PublishResult; data-maintenance items raise no
 * event. After a drain it clears the busy state and blocks on the queue's wait handle until
 * Enqueue signals. _shutdownLockObj is held for a whole drain, so Stop waits for the items in
 * progress to finish before it unregisters.
 */
using System;
using System.IO;
using System.Threading;
using System.Web.Hosting;

using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.Common.Archive;
using Renlerio.Common.Utility;
using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Services.Publisher.PubQueue
{
    sealed class QueueWorker : IRegisteredObject
    {
        public event EventHandler<SyncOperationCompleteEventArgs> SynchronousOperationComplete;

        #region Constructor
        /// <summary>
        /// Registers before starting the thread. IsBackground false keeps the process alive while
        /// the thread runs. The thread calls Dequeue first, so items enqueued before construction
        /// are processed without needing a signal.
        /// </summary>
        public QueueWorker(SyncQueue queue)
        {
            HostingEnvironment.RegisterObject(this);

            _queue = queue;
            ThreadStart ts = work;
            new Thread(ts) {
                IsBackground = false
            }
            .Start();
        }
        #endregion Constructor


        #region Stop
        void IRegisteredObject.Stop(bool immediate)
        {
            Log.Write("IIS Stop() Request" + (immediate ? "; immediate" : string.Empty));

            // locking here to ensure we don't unregister while in the middle processing something on the queue AND we won't dequeue
            //   anything new after we unregister since we've told IIS we're stopping.
            lock (_shutdownLockObj)
            {
                // The worker checks this flag only after draining the queue, and Stop sets it
                // under the same lock, so it cannot change in the middle of a drain.
                _isShuttingDown = true;

                HostingEnvironment.UnregisterObject(this);

                Log.Write("Exiting publisher service worker cycle; Completing IIS Stop() Request.");
            }
        }
        #endregion Stop



        /// <summary>
        /// Read under _syncObj, like CurrentRequest. It becomes true at the first dequeued item and
        /// is reset only once the queue is empty.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                lock (_syncObj)
                    return _isBusy;
            }
        }

        /// <summary>
        /// Returns the QueuedItem object itself, not a copy, or null between drains. During a drain
        /// it keeps pointing at the latest item until the queue empties.
        /// </summary>
        public QueuedItem CurrentRequest
        {
            get
            {
                lock (_syncObj)
                    return _currentRequest == null ? null : _currentRequest.GetQueuedItem();
            }
        }

        private void work()
        {
            while (true)
            {
                // Dequeue returns null on an empty queue, which skips the inner loop and goes
                // straight to the busy reset and the wait.
                QueueItemBase item = _queue.Dequeue();
                lock (_shutdownLockObj)
                {
                    while (item != null)
                    {
                        lock (_syncObj)
                        {
                            _isBusy = true;
                            // Stamps the begin time before the request becomes current, so
                            // CurrentRequest never shows an item without a start time.
                            item.RequestInfo.BeginProcessing();
                            _currentRequest = item.RequestInfo;
                        }

                        // Dispatches by runtime type. An item of any other QueueItemBase subclass
                        // is dequeued and dropped, with no processing and no event.
                        var publishQueueItem = item as PublishQueueItem;
                        if (publishQueueItem != null)
                        {
                            var result = publish(publishQueueItem.Parameters);
                            // Handlers run on this worker thread while the shutdown lock is held,
                            // so a slow handler delays both the next item and any Stop request.
                            if (SynchronousOperationComplete != null)
                                SynchronousOperationComplete(this, new SyncOperationCompleteEventArgs { QueueItem = item, Result = result });
                        }
                        else
                        {
                            var unpublishQueueItem = item as UnpublishQueueItem;
                            if (unpublishQueueItem != null)
                            {
                                var result = unpublish(unpublishQueueItem.Parameters);
                                if (SynchronousOperationComplete != null)
                                    SynchronousOperationComplete(this, new SyncOperationCompleteEventArgs { QueueItem = item, Result = result });
                            }
                            else
                            {
                                var dataMaintQueueItem = item as DataMaintQueueItem;
                                if (dataMaintQueueItem != null)
                                {
                                    // No completion event here: dataMaint returns nothing and logs
                                    // its own failures.
                                    dataMaint(dataMaintQueueItem.Parameters);
                                }
                            }
                        }

                        item = _queue.Dequeue();
                    }

                    // Checked only once the queue is empty, so items already queued when Stop
                    // arrives still run before the thread ends.
                    if (_isShuttingDown)
                        break;

                    lock (_syncObj)
                    {
                        _isBusy = false;
                        _currentRequest = null;
                    }
                }

                // Blocks outside the shutdown lock until Enqueue sets the event, which lets Stop
                // take the lock while the worker is idle.
                _queue.Wait();
            }
        }

        /// <summary>
        /// This method performs the query/update actions of replication.
        /// </summary>
        private static PublishResult publish(PublishQueueParameters publishParameters)
        {
            // The temp file was written when the parameters were built. The finally block deletes
            // it whatever the outcome, so each archive is processed at most once.
            var tmpArchiveFileName = publishParameters.PublishArchiveFileName;
            PublishResult result = null;
            ArchiveFile archive = null;

            try
            {
                // A missing file passes through the catch below and becomes a Failed result
                // instead of escaping the worker thread.
                if (!File.Exists(tmpArchiveFileName))
                    throw new InvalidOperationException("Unable to locate saved publish archive file: " + tmpArchiveFileName);

                // Decompress the archive file to get the entries and publishset stuff.
                archive = ArchiveFile.Open(publishParameters.PublishArchiveFileName);

                var targetSite = Util.TargetSite;

                // Only a CRM integration receives the request's credentials; they are set on the
                // TargetSite returned by Util.TargetSite before the publish runs.
                var crmIntegration = targetSite.Integration as MSCrmIntegration;
                if (crmIntegration != null)
                    crmIntegration.ServiceCredential = publishParameters.ServiceCredentials;

                var worker = new NotificationWorker(targetSite, publishParameters.NotificationRecipients);

                var publishWorker = new PublishWorker();
                result = publishWorker.Publish(targetSite, archive, publishParameters.PurgeAll, worker);
            }
            catch (Exception ex)
            {
                // Any failure becomes a Failed result carrying the exception message plus
                // Util.GetErrorMessage. Its stack-frame lookup names this method, e.g. "Error
                // detected in publish().".
                result = new PublishResult();
                result.PublishStatus=PublishStatus.Failed;
                var errorMsg = Util.GetErrorMessage();
                result.Message = string.Format("{0}\r\n{1}", ex.Message, errorMsg);
                Log.WriteException(ex, errorMsg);
            }
            finally
            {
                // Closes the archive before the delete, so the file is no longer held open by it.
                if (archive   != null) archive.Close();
                if (!string.IsNullOrEmpty(tmpArchiveFileName) && File.Exists(tmpArchiveFileName))
                    File.Delete(tmpArchiveFileName);
            }

            return result;
        }

        /// <summary>
        /// This method performs the query/update actions of replication.
        /// </summary>
        private static PublishResult unpublish(UnpublishQueueParameters unpublishParameters)
        {
            PublishResult result = null;

            try
            {
                var targetSite = Util.TargetSite;

                var crmIntegration = targetSite.Integration as MSCrmIntegration;
                if (crmIntegration != null)
                    crmIntegration.ServiceCredential = unpublishParameters.ServiceCredentials;

                var worker = new NotificationWorker(targetSite, unpublishParameters.NotificationRecipients);

                var publishWorker = new PublishWorker();
                result = publishWorker.Unpublish(targetSite, unpublishParameters.PublishSetId, unpublishParameters.PurgeAll, worker);
            }
            catch (Exception ex)
            {
                // Same failure shape as publish, so event handlers can read both results the same
                // way.
                result = new PublishResult();
                result.PublishStatus = PublishStatus.Failed;
                var errorMsg = Util.GetErrorMessage();
                result.Message = string.Format("{0}\r\n{1}", ex.Message, errorMsg);
                Log.WriteException(ex, errorMsg);
            }

            return result;
        }

        /// <summary>
        /// Errors are only logged; the caller gets no result to inspect.
        /// </summary>
        private static void dataMaint(DataMaintQueueParameters dataMaintParameters)
        {
            try
            {
                var targetSite = Util.TargetSite;

                var crmIntegration = targetSite.Integration as MSCrmIntegration;
                if (crmIntegration != null)
                    crmIntegration.ServiceCredential = dataMaintParameters.ServiceCredentials;

                var worker = new NotificationWorker(targetSite, dataMaintParameters.NotificationRecipients);

                var publishWorker = new PublishWorker();
                publishWorker.DataMaint(targetSite, dataMaintParameters.PublishSetId, dataMaintParameters.Compile, 
                                        dataMaintParameters.Optimize, worker);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, Util.GetErrorMessage());
            }
        }

        private readonly SyncQueue _queue;
        /// <summary>
        /// Written in Stop and read in work, both under _shutdownLockObj.
        /// </summary>
        private bool _isShuttingDown;
        /// <summary>
        /// This field and _currentRequest are guarded by _syncObj and are read through IsBusy and
        /// CurrentRequest.
        /// </summary>
        private bool _isBusy;
        private QueuedRequestInfo _currentRequest;
        private readonly object _syncObj = new object();
        /// <summary>
        /// Held by the worker for a whole drain and by Stop, so shutdown is serialized against
        /// processing.
        /// </summary>
        private readonly object _shutdownLockObj = new object();
    }
}
