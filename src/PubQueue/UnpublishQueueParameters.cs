/*
 * Copies an unpublish request for the queue. Credentials are resolved at construction: the default
 * network credentials when integrated, otherwise decrypted by Util.ResolveCredentials, which
 * throws on failure. The publish set id, purge flag and recipients are copied for the worker.
 */
using System;
using System.Net;
using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Services.Publisher.PubQueue
{
    sealed class UnpublishQueueParameters
    {
        internal UnpublishQueueParameters(UnpublishParameters initParameters)
        {
            ServiceCredentials = initParameters.UseIntegratedCredentials
                                     ? CredentialCache.DefaultNetworkCredentials
                                     : Util.ResolveCredentials(initParameters);

            PublishSetId = initParameters.PublishSetId;
            PurgeAll = initParameters.PurgeAll;
            NotificationRecipients = initParameters.NotificationRecipients;
        }

        public NetworkCredential ServiceCredentials { get; private set; }

        public Guid PublishSetId { get; set; }

        public bool PurgeAll { get; set; }

        public string[] NotificationRecipients { get; set; }
    }
}
