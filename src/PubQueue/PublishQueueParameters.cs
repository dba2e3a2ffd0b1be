using System.IO;
using System.Net;

using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Services.Publisher.PubQueue
{
    /// <summary>
    /// Snapshot of a publish request that can outlive the caller's request and stream.
    /// </summary>
    sealed class PublishQueueParameters
    {
        internal PublishQueueParameters(PublishParameters initParameters)
        {
            // Write the publish zip archive to a temporary file.  This implementation is a direct
            //   result of the problems we encountered with passing the archive stream through
            //   the process queue since the real stream may have been closed by the time the
            //   queue processor executed and tried to process the publish request.  By writing
            //   it to a temporary file we no longer need to worry about that timing issue.
            var tmpFileName = Path.GetTempFileName();
            Util.CopyStreamToFile(initParameters.PublishArchive, tmpFileName);
            // The caller's stream is closed here, so callers must not read PublishArchive after
            // building this object.
            initParameters.PublishArchive.Close();

            ServiceCredentials = initParameters.UseIntegratedCredentials
                                     ? CredentialCache.DefaultNetworkCredentials
                                     : Util.ResolveCredentials(initParameters);
            PurgeAll = initParameters.PurgeAll;
            NotificationRecipients = initParameters.NotificationRecipients;
            // The worker deletes this file once the publish finishes, whether it succeeds or
            // fails.
            PublishArchiveFileName = tmpFileName;
        }


        public NetworkCredential ServiceCredentials { get; private set; }

        public bool PurgeAll { get; set; }

        public string[] NotificationRecipients { get; set; }

        public string PublishArchiveFileName { get; set; }
    }
}
