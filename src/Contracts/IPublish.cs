/*
 * Service contract shared by client and service, in which each operation takes a message contract
 * from Parameters and returns one from Results or nothing. Publish, Unpublish and DataMaint return
 * an OperationStatus with a queue position, while their Synchronous counterparts return a
 * PublishResult.
 */
using System.ServiceModel;

namespace Renlerio.Services.Publisher.Contracts
{
    /// <summary>
    /// Namespace string used by every contract attribute here; both sides must use the same value
    /// or their messages will not match.
    /// </summary>
    internal static class ContractNamespace
    {
        public const string Value = "http://renlerio.com/services/publisher";
    }

    [ServiceContract(Namespace = ContractNamespace.Value)]
    public interface IPublish
    {
        [OperationContract]
        VerifyTargetSiteResults VerifyTargetSite(VerifyTargetSiteParameters parameters);

        /// <summary>
        /// The only operation with no request, so it carries no credential headers.
        /// </summary>
        [OperationContract]
        GetIntegrationInfoResults GetIntegrationInfo();

        [OperationContract]
        GetPublishedInfoResults GetPublishedInfo(GetPublishedInfoParameters parameters);

        [OperationContract]
        OperationStatus Publish(PublishParameters parameters);

        [OperationContract]
        PublishResult PublishSynchronous(PublishParameters parameters);

        [OperationContract]
        OperationStatus Unpublish(UnpublishParameters parameters);

        [OperationContract]
        PublishResult UnpublishSynchronous(UnpublishParameters parameters);

        [OperationContract]
        GetLogsResults GetLogs(LogParameters parameters);

        /// <summary>
        /// For void operations such as this one, the client prints OK.
        /// </summary>
        [OperationContract]
        void ClearLogs(LogParameters parameters);

        [OperationContract]
        OperationStatus DataMaint(DataMaintParameters parameters);

        [OperationContract]
        GetConfigsResults GetConfigs(GetConfigsParameters parameters);

        [OperationContract]
        void SaveConfig(SaveConfigParameters parameters);

        [OperationContract]
        GetDirectoryEntryResults GetDirectoryEntry(GetDirectoryEntryParameters parameters);

        [OperationContract]
        GetFileExistsResults FileExists(GetFileExistsParameters parameters);

        [OperationContract]
        void UploadFile(UploadFileParameters parameters);

        [OperationContract]
        GetAvailableFilesResults GetAvailableFiles(GetAvailableFilesParameters parameters);

        [OperationContract]
        DownloadFilesResults DownloadFiles(DownloadFilesParameters parameters);

        [OperationContract]
        void DeleteFiles(DeleteFilesParameters parameters);

        [OperationContract]
        void UploadFiles(UploadFilesParameters parameters);
    }
}
