/*
 * Request message contracts for IPublish. ParametersBase puts the service account name, the
 * password and the integrated-credentials switch into SOAP headers, and every request type
 * inherits them. Most types are wrapped in the contract namespace with their data as body members;
 * PublishParameters is unwrapped because its body is a single Stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;

namespace Renlerio.Services.Publisher.Contracts
{
    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class ParametersBase
    {
        /// <summary>
        /// The client fills both values with the output of StringEncryptor.Encrypt.
        /// </summary>
        [MessageHeader]
        public string ServiceAccountUserName { get; set; }

        [MessageHeader]
        public string ServiceAccountPassword { get; set; }

        /// <summary>
        /// The client sets this from its --integrated flag.
        /// </summary>
        [MessageHeader]
        public bool UseIntegratedCredentials { get; set; }
    }

    /// <summary>
    /// These empty subclasses still give their operations a distinct message type that carries only
    /// the credential headers.
    /// </summary>
    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class VerifyTargetSiteParameters : ParametersBase
    {
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class GetPublishedInfoParameters : ParametersBase
    {
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class LogParameters : ParametersBase
    {
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class GetConfigsParameters : ParametersBase
    {
    }

    /// <summary>
    /// In WCF, a message contract with a Stream body member can have no other body members, so the
    /// archive forms the whole body and the remaining values travel as headers.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class PublishParameters : ParametersBase
    {
        [MessageBodyMember]
        public Stream PublishArchive { get; set; }

        /// <summary>
        /// A header here, but a body member in UnpublishParameters, which has no Stream.
        /// </summary>
        [MessageHeader]
        public bool PurgeAll { get; set; }

        [MessageHeader]
        public string[] NotificationRecipients { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class UnpublishParameters : ParametersBase
    {
        /// <summary>
        /// The client sends Guid.Empty when it is given '-' in place of an id.
        /// </summary>
        [MessageBodyMember]
        public Guid PublishSetId { get; set; }

        [MessageBodyMember]
        public bool PurgeAll { get; set; }

        [MessageBodyMember]
        public string[] NotificationRecipients { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class DataMaintParameters : ParametersBase
    {
        [MessageBodyMember]
        public Guid PublishSetId { get; set; }

        [MessageBodyMember]
        public bool Compile { get; set; }

        [MessageBodyMember]
        public bool Optimize { get; set; }

        [MessageBodyMember]
        public string[] NotificationRecipients { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class SaveConfigParameters : ParametersBase
    {
        [MessageBodyMember]
        public ConfigInfo Config { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class GetDirectoryEntryParameters : ParametersBase
    {
        /// <summary>
        /// The client sends one entry, keyed 'files', holding a ';'-separated list of patterns.
        /// </summary>
        [MessageBodyMember]
        public Dictionary<string, string> Filters { get; set; }

        [MessageBodyMember]
        public string RootDirectory { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class GetFileExistsParameters : ParametersBase
    {
        [MessageBodyMember]
        public string File { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class UploadFileParameters : ParametersBase
    {
        [MessageBodyMember]
        public NewFileInfo FileInfo { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class GetAvailableFilesParameters : ParametersBase
    {
        /// <summary>
        /// The client sets this from its --delete flag.
        /// </summary>
        [MessageBodyMember]
        public bool RequestingDelete { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class DownloadFilesParameters : ParametersBase
    {
        /// <summary>
        /// The client sends every argument after the output folder, each as SUBPATH/NAME.
        /// </summary>
        [MessageBodyMember]
        public string[] Files { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class DeleteFilesParameters : ParametersBase
    {
        [MessageBodyMember]
        public string[] Files { get; set; }
    }

    [MessageContract(WrapperNamespace = ContractNamespace.Value)]
    public class UploadFilesParameters : ParametersBase
    {
        [MessageBodyMember]
        public NewFileInfo[] FileInfos { get; set; }
    }
}
