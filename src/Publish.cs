/*
 * Exposes a publishing service whose operations validate their parameters and credentials, refuse
 * any target site that itself uses a publisher service, and then either act on the target site
 * directly or hand work to a shared background queue. Publish, Unpublish and DataMaint create
 * queue items, add them to one static queue, and return the value Enqueue gives back together with
 * the worker's current request. The synchronous variants register the queue item in a shared
 * dictionary and poll it until the worker's completion event stores a result there. The file
 * operations resolve request paths against the site's configurator root, and the log operations
 * work through Util. Every operation logs an exception through Log before rethrowing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MPC.Utilities.Publish.Support;

using Renlerio.Services.Publisher.Contracts;
using File = System.IO.File;

namespace Renlerio.Services.Publisher
{
    /// <summary>
    /// Implements IPublish explicitly, so the operations are reachable only through the interface.
    /// All queue state is static, so every instance of this class shares one queue, one worker and
    /// one pending-result table.
    /// </summary>
    public class Publish : IPublish
    {
        /// <summary>
        /// Single queue that holds every publish, unpublish and data maintenance item, whichever
        /// instance created it.
        /// </summary>
        private static readonly PubQueue.SyncQueue _queue;
        /// <summary>
        /// Worker built over _queue; its CurrentRequest feeds each OperationStatus, and its
        /// SynchronousOperationComplete event delivers results for the blocking calls.
        /// </summary>
        private static readonly PubQueue.QueueWorker _queueWorker;

        /// <summary>
        /// Maps each queue item submitted by a synchronous call to its result; a null value means
        /// the caller is still waiting, and the entry is removed once the caller picks up a
        /// non-null result. Access is guarded by _syncObj.
        /// </summary>
        private static readonly Dictionary<PubQueue.QueueItemBase, PublishResult> _synchronousQueue;

        const string ErrInvalidTargetSite = "Invalid target site; unable to use a Publisher Service that targets another Publisher Service.";

        #region Constructor
        /// <summary>
        /// Runs once, before the first use of the type. The worker is built over the queue created
        /// just before it. The handler is subscribed last, after the dictionary and lock object it
        /// uses exist.
        /// </summary>
        static Publish()
        {
            _queue = new PubQueue.SyncQueue();
            _queueWorker = new PubQueue.QueueWorker(_queue);
            _synchronousQueue = new Dictionary<PubQueue.QueueItemBase, PublishResult>();
            _syncObj = new object();

            Util.Init();

            _queueWorker.SynchronousOperationComplete += QueueWorkerSynchronousOperationComplete;
        }
        #endregion

        #region IPublish Members
        /// <summary>
        /// Reports whether the configured target site is reachable. Result is true only when the
        /// status is TargetAvailable, while Message carries whatever error text the check produced,
        /// even when the site is available.
        /// </summary>
        VerifyTargetSiteResults IPublish.VerifyTargetSite(VerifyTargetSiteParameters parameters)
        {
            VerifyTargetSiteResults verifyTargetSiteResults = new VerifyTargetSiteResults();

            try
            {
                Util.ValidateCredentials(parameters);

                TargetSite targetSite = Util.TargetSite;
                if (targetSite.UsesPublisherService) throw new InvalidOperationException(ErrInvalidTargetSite);

                TargetSite.TargetAvailableResult targetAvailableResult = targetSite.IsTargetAvailable();

                verifyTargetSiteResults.Message = targetAvailableResult.GetErrorMessages();
                verifyTargetSiteResults.Result = targetAvailableResult.Status == TargetSite.TargetAvailableStatus.TargetAvailable;

                return verifyTargetSiteResults;
            }
            catch (InvalidOperationException ex)
            {
                Log.WriteException(ex, Util.GetErrorMessage());
                throw;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, Util.GetErrorMessage());
                throw;
            }

        }

        /// <summary>
        /// Takes no parameters and returns the IntegrationInfo of Util.Target. It throws
        /// InvalidOperationException when no target is set.
        /// </summary>
        GetIntegrationInfoResults IPublish.GetIntegrationInfo()
        {
            try
            {
                if (Util.TargetSite.UsesPublisherService) throw new InvalidOperationException(ErrInvalidTargetSite);

                if (Util.Target == null)
                    throw new InvalidOperationException("Publish target not specified.");
                
                GetIntegrationInfoResults result = Util.Target.IntegrationInfo;
                return result;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, Util.GetErrorMessage());
                throw;
            }
        }


        GetPublishedInfoResults IPublish.GetPublishedInfo(GetPublishedInfoParameters parameters)
        {
            try
            {
                Util.ValidateCredentials(parameters);

                var targetSite = Util.TargetSite;

                if (targetSite.UsesPublisherService) throw new InvalidOperationException(ErrInvalidTargetSite);


                // The as cast together with ?. leaves organizationName null when the site's
                // integration is not an MSCrmIntegration, and that null is passed on to the
                // worker.
                var organizationName = (targetSite.Integration as MSCrmIntegration)?.OrganizationName;

                return PublishedDataWorker.GetPublishedInfo(targetSite, organizationName);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, Util.GetErrorMessage());
                throw;
            }
        }

        /// <summary>
        /// Asynchronous publish: callers get back a queue status, and the discard drops the queue
        /// item that only the synchronous path needs.
        /// </summary>
        OperationStatus IPublish.Publish(PublishParameters parameters) => publishImpl(parameters);
        private OperationStatus publishImpl(PublishParameters parameters) => publishImpl(parameters, out _);

        /// <summary>
        /// Shared by Publish and PublishSynchronous. Argument checks come first, then credentials
        /// and the target site check, so an invalid request never reaches the queue. The out
        /// parameter hands the new item to the caller, which uses it as the key in
        /// _synchronousQueue.
        /// </summary>
        private OperationStatus publishImpl(PublishParameters parameters, out PubQueue.QueueItemBase queueItem)
        {
            try
            {
                if (parameters == null)
                    throw new ArgumentNullException("parameters", "PublishParameters cannot be NULL.");

                if (parameters.PublishArchive == null)
                    throw new ArgumentException("PublishArchive cannot be NULL.");

                if (parameters.NotificationRecipients == null ||
                    parameters.NotificationRecipients.Length == 0)
                    throw new ArgumentException("At least one notification recipient must be specified.");

                Util.ValidateCredentials(parameters);

                if (Util.TargetSite.UsesPublisherService) throw new InvalidOperationException(ErrInvalidTargetSite);

                var qi = new PubQueue.PublishQueueItem(new PubQueue.PublishQueueParameters(parameters));
                // Read before Enqueue, so the status shows what the worker was handling at the
                // moment this item joined the queue.
                var currReq = _queueWorker.CurrentRequest;

                int position = _queue.Enqueue(qi);

                queueItem = qi;

                return new OperationStatus()
                {
                    QueuePosition = position,
                    RequestBeingProcessed = currReq
                };
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, Util.GetErrorMessage());
                throw;
            }
        }



        /// <summary>
        /// Blocking publish. It enqueues the item and then polls once a second until the worker's
        /// completion handler stores a result for that item.
        /// </summary>
        PublishResult IPublish.PublishSynchronous(PublishParameters parameters)
        {
            PublishResult res = null;

            try
            {
                var qi = default(PubQueue.QueueItemBase);
                // Enqueue and registration share one lock. The completion handler takes the same
                // lock, so it cannot look for this item's key until the key has been added, and a
                // result that arrives quickly still finds its entry.
                lock (_syncObj)
                {
                    publishImpl(parameters, out qi);
                    _synchronousQueue.Add(qi, null);
                }

                while (res == null)
                {
                    System.Threading.Thread.Sleep(1000);
                    lock (_syncObj)
                    {
                        // Another party took the entry out of the table, so no result can arrive;
                        // the caller gets a Failed result instead of waiting forever.
                        if (!_synchronousQueue.ContainsKey(qi))
                            return new PublishResult() { Message = "Unable to retrieve publish status.", PublishStatus = PublishStatus.Failed };

                        if (_synchronousQueue[qi] != null)
                        {
                            // The result is copied and the entry removed in the same lock, so each
                            // item's result is handed out once and the table does not keep
                            // growing.
                            res = _synchronousQueue[qi];
                            _synchronousQueue.Remove(qi);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, Util.GetErrorMessage());
                throw;
            }

            return res;
        }




        /// <summary>
        /// Raised by the worker when a queued operation finishes. It stores the result only for
        /// items that a synchronous caller registered. Results for items queued through the
        /// asynchronous calls are dropped because they have no key.
        /// </summary>
        private static void QueueWorkerSynchronousOperationComplete(object sender, PubQueue.SyncOperationCompleteEventArgs e)
        {
            lock (_syncObj)
            {
                if (_synchronousQueue.ContainsKey(e.QueueItem))
                    _synchronousQueue[e.QueueItem] = e.Result;
            }
        }








        /// <summary>
        /// Asynchronous unpublish, built the same way as Publish: the queue item is discarded and
        /// only the queue status is returned.
        /// </summary>
        OperationStatus IPublish.Unpublish(UnpublishParameters parameters) => unPublishImpl(parameters);


        /// <summary>
        /// Same register-and-poll scheme as PublishSynchronous, but it checks every 250 ms instead
        /// of every second.
        /// </summary>
        PublishResult IPublish.UnpublishSynchronous(UnpublishParameters parameters)
        {
            PublishResult res = null;

            try
            {
                var qi = default(PubQueue.QueueItemBase);
                lock (_syncObj)
                {
                    unPublishImpl(parameters, out qi);
                    _synchronousQueue.Add(qi, null);
                }

                while (res == null)
                {
                    System.Threading.Thread.Sleep(250);
                    lock (_syncObj)
                    {
                        if (!_synchronousQueue.ContainsKey(qi))
                            return new PublishResult() { Message = "Unable to retrieve unpublish status.", PublishStatus = PublishStatus.Failed };

                        if (_synchronousQueue[qi] != null)
                        {
                            res = _synchronousQueue[qi];
                            _synchronousQueue.Remove(qi);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, Util.GetErrorMessage());
                throw;
            }

            return res;
        }



        private OperationStatus unPublishImpl(UnpublishParameters parameters) => unPublishImpl(parameters, out _);

        /// <summary>
        /// Shared by Unpublish and UnpublishSynchronous. The out item becomes the key for the
        /// synchronous wait.
        /// </summary>
        private OperationStatus unPublishImpl(UnpublishParameters parameters, out PubQueue.QueueItemBase queueItem)
        {
            try
            {


                if (parameters == null)
                    throw new ArgumentNullException("parameters", "UnpublishParameters cannot be NULL.");

                // An empty PublishSetId is allowed only when PurgeAll is true. A request with an
                // empty id and PurgeAll false is rejected, while PurgeAll true with any id passes
                // this check.
                if (parameters.PublishSetId.IsEmpty() &&
                    parameters.PurgeAll == false)
                    throw new ArgumentException("Invalid PublishSetId; cannot be empty.");

                if (parameters.NotificationRecipients == null ||
                    parameters.NotificationRecipients.Length == 0)
                    throw new ArgumentException("At least one notification recipient must be specified.");

                Util.ValidateCredentials(parameters);

                if (Util.TargetSite.UsesPublisherService) throw new InvalidOperationException(ErrInvalidTargetSite);

                var qi = new PubQueue.UnpublishQueueItem(new PubQueue.UnpublishQueueParameters(parameters));
                // Captured before Enqueue for the same reason as in publishImpl.
                var currReq = _queueWorker.CurrentRequest;

                int position = _queue.Enqueue(qi);

                queueItem = qi;

                return new OperationStatus()
                {
                    QueuePosition = position,
                    RequestBeingProcessed = currReq
                };
            }
            catch (Exception e)
            {
                Log.WriteException(e, Util.GetErrorMessage());
                throw;
            }


        }


        /// <summary>
        /// Util compresses the log files into an in-memory stream, and the archive is returned with
        /// its byte length and the number of files it contains. Validation happens before the try
        /// block, so a null argument or failed credentials is not logged here.
        /// </summary>
        GetLogsResults IPublish.GetLogs(LogParameters parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters", "LogParameters cannot be NULL.");

            Util.ValidateCredentials(parameters);

            GetLogsResults results = new GetLogsResults();

            try
            {
                results.Logs = new MemoryStream();

                Util.CompressLogFiles(results.Logs, out int logCount);

                // After writing, the stream position equals the number of bytes written. If the
                // archive is 4096 bytes, for example, Position is 4096, and that becomes Length.
                results.Length = (int)results.Logs.Position;
                results.LogFileCount = logCount;

                // Without rewinding, a consumer reading from the current position would get no
                // data.
                results.Logs.Position = 0; // Reset the streams position.

                return results;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, Util.GetErrorMessage());
                throw;
            }
        }

        /// <summary>
        /// Any failure while clearing is replaced by an InvalidOperationException with a fixed
        /// message. The original exception is recorded only in the log.
        /// </summary>
        void IPublish.ClearLogs(LogParameters parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters", "LogParameters cannot be NULL.");

            Util.ValidateCredentials(parameters);

            try
            {
                Util.ClearLogs();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, Util.GetErrorMessage());
                throw new InvalidOperationException("Unable to clear log files.");
            }
        }

        /// <summary>
        /// Queues a data maintenance request. At least one of Compile or Optimize must be set.
        /// Unlike publish and unpublish, it has no synchronous variant and does not keep its queue
        /// item.
        /// </summary>
        OperationStatus IPublish.DataMaint(DataMaintParameters parameters)
        {
            try
            {
                if (parameters == null)
                    throw new ArgumentNullException("parameters", "DataMaintParameters cannot be NULL.");

                if (!parameters.Compile && !parameters.Optimize)
                    throw new ArgumentException("No data maintenance operations specified.");

                if (parameters.NotificationRecipients == null ||
                    parameters.NotificationRecipients.Length == 0)
                    throw new ArgumentException("At least one notification recipient must be specified.");

                Util.ValidateCredentials(parameters);

                if (Util.TargetSite.UsesPublisherService) throw new InvalidOperationException(ErrInvalidTargetSite);

                var qi = new PubQueue.DataMaintQueueItem(new PubQueue.DataMaintQueueParameters(parameters));
                var currReq = _queueWorker.CurrentRequest;

                int position = _queue.Enqueue(qi);

                return new OperationStatus()
                {
                    QueuePosition = position,
                    RequestBeingProcessed = currReq
                };
            }
            catch (Exception e)
            {
                Log.WriteException(e, Util.GetErrorMessage());
                throw;
            }
        }


        /// <summary>
        /// Returns file information for the configuration files that Util finds under the site's
        /// first configurator path only; Take(1) ignores any further paths.
        /// </summary>
        GetConfigsResults IPublish.GetConfigs(GetConfigsParameters parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters", "LogParameters cannot be NULL.");

            Util.ValidateCredentials(parameters);

            try
            {
                var targetSite = Util.TargetSite;
                if (targetSite.UsesPublisherService) throw new InvalidOperationException(ErrInvalidTargetSite);

                List<string> paths = Util.GetConfigFilePaths(targetSite.GetRenlerioWebConfiguratorPaths().Take(1));

                return new GetConfigsResults()
                {
                    Configs = paths.Select(p => Util.GetConfigFileInfo(p)).ToArray()
                };
            }
            catch (Exception e)
            {
                Log.WriteException(e, Util.GetErrorMessage());
                throw;
            }

        }

        /// <summary>
        /// Saves the supplied configuration through Util under the first configurator path.
        /// Indexing with paths[0] throws if the site reports no paths, and that exception is logged
        /// and rethrown.
        /// </summary>
        void IPublish.SaveConfig(SaveConfigParameters parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters", "LogParameters cannot be NULL.");

            Util.ValidateCredentials(parameters);

            try
            {
                var targetSite = Util.TargetSite;
                if (targetSite.UsesPublisherService) throw new InvalidOperationException(ErrInvalidTargetSite);

                string[] paths = targetSite.GetRenlerioWebConfiguratorPaths();

                Util.SaveConfig(paths[0], parameters);

            }
            catch (Exception e)
            {
                Log.WriteException(e, Util.GetErrorMessage());
                throw;
            }
        }


        /// <summary>
        /// Builds a directory entry for the first configurator path, filtered by the given filters
        /// and RootDirectory. Filters must be non-null and RootDirectory non-empty before
        /// credentials are checked.
        /// </summary>
        GetDirectoryEntryResults IPublish.GetDirectoryEntry(GetDirectoryEntryParameters parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters", "GetDirectoryEntryParameters cannot be NULL.");

            if (parameters.Filters == null)
                throw new ArgumentException("Filters parameter cannot be NULL.");

            if (String.IsNullOrEmpty(parameters.RootDirectory))
                throw new ArgumentException("RootDirectory parameter cannot be NULL.");

            Util.ValidateCredentials(parameters);

            try
            {
                var targetSite = Util.TargetSite;
                if (targetSite.UsesPublisherService) throw new InvalidOperationException(ErrInvalidTargetSite);

                string[] paths = targetSite.GetRenlerioWebConfiguratorPaths().Take(1).ToArray();

                var entry = Util.GetEntry(paths, parameters.Filters, parameters.RootDirectory);

                return new GetDirectoryEntryResults()
                {
                    DirectoryEntry = entry
                };
            }
            catch (Exception e)
            {
                Log.WriteException(e, Util.GetErrorMessage());
                throw;
            }
        }



        /// <summary>
        /// Looks up the path exactly as given, without combining it with the site root, so a
        /// relative path resolves against the process's current directory.
        /// </summary>
        GetFileExistsResults IPublish.FileExists(GetFileExistsParameters parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters", "GetFileExistsParameters cannot be NULL.");

            if (String.IsNullOrEmpty(parameters.File))
                throw new ArgumentException("File parameter cannot be NULL.");

            Util.ValidateCredentials(parameters);

            try
            {
                if (Util.TargetSite.UsesPublisherService) throw new InvalidOperationException(ErrInvalidTargetSite);

                // For an existing file, the size comes from reading the whole file into memory and
                // taking its length. For a missing file the result has an empty name, size 0 and a
                // null timestamp instead of an exception.
                var results = (File.Exists(parameters.File)) ?
                     new GetFileExistsResults()
                     {
                         FileName = Path.GetFileName(parameters.File),
                         FileSize = File.ReadAllBytes(parameters.File).Length,
                         FileLastModified = File.GetLastWriteTime(parameters.File)
                     } :
                     new GetFileExistsResults()
                     {
                         FileName = string.Empty,
                         FileSize = 0,
                         FileLastModified = null
                     };

                return results;
            }
            catch (Exception e)
            {
                Log.WriteException(e, Util.GetErrorMessage());
                throw;
            }
        }




        /// <summary>
        /// Writes one file's bytes to the path exactly as given, overwriting any existing file.
        /// File name, non-empty contents, a non-empty extension list and Util.ValidateFile are all
        /// checked before credentials and the target site.
        /// </summary>
        void IPublish.UploadFile(UploadFileParameters parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters", "UploadFileParameters cannot be NULL.");

            if (String.IsNullOrEmpty(parameters.FileInfo.File))
                throw new ArgumentException("File parameter cannot be NULL.");

            if (parameters.FileInfo.Contents.Length == 0)
                throw new ArgumentException("Cannot upload an empty file.");

            if (parameters.FileInfo.Extensions.Length == 0)
                throw new ArgumentException("Extensions parameter cannot be empty.");

            if (!Util.ValidateFile(parameters))
                throw new ArgumentException("Upload failed unexpectedly. Please verify parameters.");

            Util.ValidateCredentials(parameters);

            try
            {
                if (Util.TargetSite.UsesPublisherService) throw new InvalidOperationException(ErrInvalidTargetSite);

                File.WriteAllBytes(parameters.FileInfo.File, parameters.FileInfo.Contents);
            }
            catch (Exception e)
            {
                Log.WriteException(e, Util.GetErrorMessage());
                throw;
            }
        }




        /// <summary>
        /// Lists files under the site's configurator root that match patterns chosen by flags.
        /// Workflow patterns are added only when the caller is not asking in order to delete.
        /// </summary>
        GetAvailableFilesResults IPublish.GetAvailableFiles(GetAvailableFilesParameters parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters", "GetAvailableFilesParameters cannot be NULL.");

            Util.ValidateCredentials(parameters);

            try
            {
                var targetSite = Util.TargetSite;
                if (targetSite.UsesPublisherService) throw new InvalidOperationException(ErrInvalidTargetSite);

                var filePatterns = PubServiceUtil.IncludeFilePattern.All;

                // The |= only adds the Workflow bit; when RequestingDelete is true, filePatterns
                // is left as All.
                if (!parameters.RequestingDelete) filePatterns |= PubServiceUtil.IncludeFilePattern.Workflow;

                var patterns = PubServiceUtil.EnumFilePatterns(filePatterns);
                // The iterator is lazy. The directory scan only happens when ToArray below
                // enumerates it, which is still inside the try block, so scan errors are logged
                // and rethrown.
                var allAvailableFiles = this.enumAvailableFilesViaPatterns(targetSite.WebConfiguratorRootPath, patterns);

                var results = new GetAvailableFilesResults()
                {
                    Files = allAvailableFiles.ToArray()
                };

                return results;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, Util.GetErrorMessage());
                throw;
            }
        }

        /// <summary>
        /// Yields one AvailableFile per match, recording the directory part of the pattern as
        /// SubPath. If the root path cannot become a DirectoryInfo, it yields nothing.
        /// </summary>
        private IEnumerable<AvailableFile> enumAvailableFilesViaPatterns(string rootPath, IEnumerable<string> patterns)
        {
            DirectoryInfo rootInfo = null;

            if (tryCreateDirectoryInfo(rootPath, ref rootInfo))
            {
                foreach (var pattern in patterns)
                {
                    string subPath = Path.GetDirectoryName(pattern) ?? string.Empty;

                    // EnumerateFiles throws when a pattern points into a folder that does not
                    // exist. Checking first lets missing subfolders contribute no files instead of
                    // failing the whole listing.
                    if (Directory.Exists(Path.Combine(rootPath, subPath)))
                    {
                        foreach (var foundFile in rootInfo.EnumerateFiles(pattern))
                            yield return new AvailableFile()
                            {
                                SubPath = subPath,
                                Name = foundFile.Name
                            };
                    }

                }
            }
        }

        /// <summary>
        /// Wraps the DirectoryInfo constructor, which throws on null or malformed paths, and turns
        /// any such failure into false. On failure, dirInfo keeps the value passed in.
        /// </summary>
        private bool tryCreateDirectoryInfo(string rootPath, ref DirectoryInfo dirInfo)
        {
            bool isInitialized = true;

            try
            {
                dirInfo = new DirectoryInfo(rootPath);
            }
            catch (Exception) 
            {
                isInitialized = false;
            }
            return isInitialized;
        }




        /// <summary>
        /// Reads each requested file, resolved through GetTargetFileFolder relative to the
        /// configurator root, into memory. Any missing or unreadable file aborts the whole call.
        /// Only the bare file name is returned, not its subfolder.
        /// </summary>
        DownloadFilesResults IPublish.DownloadFiles(DownloadFilesParameters parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters", "DownloadFilesParameters cannot be NULL.");

            Util.ValidateCredentials(parameters);

            try
            {
                var targetSite = Util.TargetSite;
                if (targetSite.UsesPublisherService) throw new InvalidOperationException(ErrInvalidTargetSite);
                var rootPath = targetSite.WebConfiguratorRootPath;
                var fileInfos = new List<NewFileInfo>();
                foreach (var file in parameters.Files)
                {
                    var filePath = Path.Combine(rootPath, PubServiceUtil.GetTargetFileFolder(file));
                    var fileInfo = new NewFileInfo()
                    {
                        File = Path.GetFileName(filePath),
                        Contents = File.ReadAllBytes(filePath)
                    };
                    fileInfos.Add(fileInfo);
                }

                return new DownloadFilesResults()
                {
                    FileInfos = fileInfos.ToArray()
                };
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, Util.GetErrorMessage());
                throw;
            }
        }

        /// <summary>
        /// Deletes each requested file whose resolved path passes IsValidForDelete and exists, and
        /// collects the rest. Deletions already made are not undone when the call later throws for
        /// the rejected paths.
        /// </summary>
        void IPublish.DeleteFiles(DeleteFilesParameters parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters", "DeleteFilesParameters cannot be NULL.");

            Util.ValidateCredentials(parameters);

            try
            {
                var targetSite = Util.TargetSite;
                if (targetSite.UsesPublisherService) throw new InvalidOperationException(ErrInvalidTargetSite);
                var rootPath = targetSite.WebConfiguratorRootPath;
                var invalidPaths = new List<string>();

                foreach (var file in parameters.Files)
                {
                    var uriPath = PubServiceUtil.GetTargetFileFolder(file);
                    var filePath = Path.Combine(rootPath, uriPath);

                    // IsValidForDelete is applied to the relative path, before it is combined with
                    // the root.
                    if (PubServiceUtil.IsValidForDelete(uriPath) &&
                        File.Exists(filePath))
                    {
                        // The lambda defers building the message, so it is only formatted when
                        // diagnostic output at that level is enabled.
                        Log.WriteDiagIf(0, () => "Deleting file: " + filePath);
                        File.Delete(filePath);
                    }
                    else
                    {
                        Log.WriteDiagIf(0, () => "Thwarted attempt to delete file: " + filePath);
                        invalidPaths.Add(filePath);
                    }
                }

                // Raised only after every file has been tried, so one bad entry does not stop the
                // valid deletions. The message lists the full paths of the rejected files.
                if (invalidPaths.Any())
                {
                    var paths = string.Join(", ", invalidPaths);
                    throw new ArgumentException
                        ("Unable to delete the following files because they either don't exist or the folder path is invalid. \n" +
                         "Files: " + paths);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, Util.GetErrorMessage());
                throw;
            }
        }


        /// <summary>
        /// Writes each file whose name passes IsValidForUpload under the configurator root,
        /// creating folders as needed and overwriting existing files. Rejected names are collected
        /// and reported together at the end.
        /// </summary>
        void IPublish.UploadFiles(UploadFilesParameters parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters", "UploadFilesParameters cannot be NULL.");

            Util.ValidateCredentials(parameters);

            try
            {
                var targetSite = Util.TargetSite;
                if (targetSite.UsesPublisherService) throw new InvalidOperationException(ErrInvalidTargetSite);
                var rootPath = targetSite.WebConfiguratorRootPath;

                var invalidFiles = new List<string>();
                foreach (var fileInfo in parameters.FileInfos)
                {
                    string uriPath = PubServiceUtil.GetTargetFileFolder(fileInfo.File);

                    var filePath = Path.Combine(rootPath, uriPath);

                    if (PubServiceUtil.IsValidForUpload(fileInfo.File))
                    {

                        Log.WriteDiagIf(0,
                            () =>
                             string.Format("Uploading file: {0} ({1} bytes)\r\n" +
                                           "Target: {2}", fileInfo.File, fileInfo.Contents.Length, filePath));

                        if (!string.IsNullOrEmpty(filePath))
                        {
                            var fileDir = Path.GetDirectoryName(filePath);

                            // Creates the missing folders along the path and does nothing when the
                            // folder already exists, so WriteAllBytes below does not fail on a new
                            // subfolder.
                            Directory.CreateDirectory(fileDir);
                            File.WriteAllBytes(filePath, fileInfo.Contents);
                        }

                    }
                    else
                    {
                        Log.WriteDiagIf(0,
                            () => "Thwarted attempt to upload file: " + filePath);

                        invalidFiles.Add(fileInfo.File);
                    }
                }

                // As in DeleteFiles, files already written stay in place when this exception is
                // thrown. The message lists the rejected names as submitted, not the resolved
                // paths.
                if (invalidFiles.Any())
                {
                    var files = string.Join(", ", invalidFiles);
                    throw new ArgumentException
                        ("Unable to upload the following file(s) because they failed validation.  " +
                         "Files: " + files);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, Util.GetErrorMessage());
                throw;
            }
        }


        #endregion

        /// <summary>
        /// Lock that guards every read and write of _synchronousQueue, taken both by the polling
        /// callers and by the worker's completion handler. It is assigned in the static
        /// constructor.
        /// </summary>
        private static object _syncObj;
    }
}
