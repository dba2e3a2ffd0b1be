/*
 * Defines the data-maintenance queue item and the parameters it carries. The item keeps its
 * parameters in the base class's untyped holder and casts them back on read. The parameters copy a
 * DataMaintParameters request when the item is built, resolving the service credentials at that
 * point, so the worker reads only this copy.
 */
using System;
using System.Net;
using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Services.Publisher.PubQueue
{
    sealed class DataMaintQueueItem : QueueItemBase
    {
        internal DataMaintQueueItem(DataMaintQueueParameters parameters)
        {
            Parameters = parameters;
        }

        public DataMaintQueueParameters Parameters {
            get { return (DataMaintQueueParameters)ParametersObj; }
            set { ParametersObj = value; }
        }
    }

    sealed class DataMaintQueueParameters
    {
        internal DataMaintQueueParameters(DataMaintParameters initParameters)
        {
            // Integrated requests get the process's default network credentials. Otherwise the
            // encrypted name and password are decrypted, and a decryption failure throws from this
            // constructor.
            ServiceCredentials = initParameters.UseIntegratedCredentials
                                     ? CredentialCache.DefaultNetworkCredentials
                                     : Util.ResolveCredentials(initParameters);

            PublishSetId = initParameters.PublishSetId;
            Compile = initParameters.Compile;
            Optimize = initParameters.Optimize;
            NotificationRecipients = initParameters.NotificationRecipients;
        }


        public NetworkCredential ServiceCredentials { get; private set; }

        public Guid PublishSetId { get; set; }

        public bool Compile { get; set; }

        public bool Optimize { get; set; }

        public string[] NotificationRecipients { get; set; }
    }
}
