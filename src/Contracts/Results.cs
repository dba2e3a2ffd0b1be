/*
 * Response message contracts returned by IPublish. Most are wrapped in the contract namespace with
 * their values as body members. GetLogsResults is unwrapped so that its Stream can be the only
 * body member, with its counts in headers. PublishResult also has a helper that maps status text
 * onto the PublishStatus enum.
 */
using System;
using System.IO;
using System.ServiceModel;

namespace Renlerio.Services.Publisher.Contracts
{
    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class VerifyTargetSiteResults
    {
        [MessageBodyMember]
        public string Message { get; set; }

        [MessageBodyMember]
        public bool Result { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class GetIntegrationInfoResults
    {
        /// <summary>
        /// Holds one group of fields for each prefix; the client prints every property, whether it
        /// is filled or not.
        /// </summary>
        [MessageBodyMember]
        public string IntegrationType { get; set; }

        [MessageBodyMember]
        public string ConfiguratorUrl { get; set; }

        [MessageBodyMember]
        public string CrmVersion { get; set; }

        [MessageBodyMember]
        public string CrmUrl { get; set; }

        [MessageBodyMember]
        public Guid CrmOrgId { get; set; }

        [MessageBodyMember]
        public string CrmOrgName { get; set; }

        [MessageBodyMember]
        public string NavVersion { get; set; }

        [MessageBodyMember]
        public string NavUrl { get; set; }

        [MessageBodyMember]
        public string NavCompany { get; set; }

        [MessageBodyMember]
        public string MSAxVersion { get; set; }

        [MessageBodyMember]
        public string MSAxUrl { get; set; }

        /// <summary>
        /// A plain int, so an unset port reads 0.
        /// </summary>
        [MessageBodyMember]
        public int MSAxNetTcpPort { get; set; }

        [MessageBodyMember]
        public string OAuthClientId { get; set; }

        [MessageBodyMember]
        public string OAuthUri { get; set; }

        [MessageBodyMember]
        public string NetSuiteVersion { get; set; }

        [MessageBodyMember]
        public string NetSuiteAccount { get; set; }

        [MessageBodyMember]
        public bool NetSuiteIsSandbox { get; set; }

        [MessageBodyMember]
        public bool NetSuiteIsBeta { get; set; }

        [MessageBodyMember]
        public string SalesforceVersion { get; set; }

        [MessageBodyMember]
        public bool SalesforceIsSandbox { get; set; }

        [MessageBodyMember]
        public string SalesforceAppId { get; set; }

        [MessageBodyMember]
        public string SalesforceAppSecret { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class GetPublishedInfoResults
    {
        [MessageBodyMember]
        public string DatabaseName { get; set; }

        [MessageBodyMember]
        public string DatabaseVersion { get; set; }

        /// <summary>
        /// Each entry describes one publish set, identified by its PublishSetId.
        /// </summary>
        [MessageBodyMember]
        public PublishedData[] PublishedData { get; set; }

        [MessageBodyMember]
        public LicenseInfo LicenseInfo { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class OperationStatus
    {
        /// <summary>
        /// Returned by Publish, Unpublish and DataMaint, which report a place in the queue rather
        /// than an outcome.
        /// </summary>
        [MessageBodyMember]
        public int QueuePosition { get; set; }

        [MessageBodyMember]
        public QueuedItem RequestBeingProcessed { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class PublishResult
    {
        [MessageBodyMember]
        public PublishStatus PublishStatus { get; set; }

        [MessageBodyMember]
        public string Message { get; set; }

        /// <summary>
        /// Trims the text and upper-cases it invariantly, so ' success ' gives Success and
        /// 'Cancelled' gives Cancelled; null is treated as an empty string.
        /// </summary>
        public void SetPublishStatusFromString(string status)
        {
            switch ((status ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "SUCCESS":
                    PublishStatus = PublishStatus.Success;
                    break;
                case "ERROR":
                    PublishStatus = PublishStatus.Error;
                    break;
                case "CANCELLED":
                    PublishStatus = PublishStatus.Cancelled;
                    break;
                // Empty text, 'FAILED' and any unknown text all land here, so unrecognised input
                // becomes Failed and never Error.
                default:
                    PublishStatus = PublishStatus.Failed;
                    break;
            }
        }
    }

    /// <summary>
    /// Unwrapped so that the Logs Stream is the only body member; Length and LogFileCount therefore
    /// travel as headers.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class GetLogsResults
    {
        /// <summary>
        /// The client copies this stream to disk before it aborts the factory.
        /// </summary>
        [MessageBodyMember]
        public Stream Logs { get; set; }

        [MessageHeader]
        public int Length { get; set; }

        [MessageHeader]
        public int LogFileCount { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class GetConfigsResults
    {
        [MessageBodyMember]
        public ConfigInfo[] Configs { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class GetDirectoryEntryResults
    {
        [MessageBodyMember]
        public DirectoryEntry DirectoryEntry { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class GetFileExistsResults
    {
        [MessageBodyMember]
        public string FileName { get; set; }

        [MessageBodyMember]
        public long FileSize { get; set; }

        /// <summary>
        /// Nullable, so a missing modification time arrives as null.
        /// </summary>
        [MessageBodyMember]
        public DateTime? FileLastModified { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class GetAvailableFilesResults
    {
        [MessageBodyMember]
        public AvailableFile[] Files { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class DownloadFilesResults
    {
        /// <summary>
        /// The client writes each entry's Contents to its output folder under the entry's File
        /// name.
        /// </summary>
        [MessageBodyMember]
        public NewFileInfo[] FileInfos { get; set; }
    }
}
