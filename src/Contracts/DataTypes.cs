/*
 * Data contracts carried inside the request and response messages, all declared in the shared
 * contract namespace. DirectoryEntry is recursive, so a directory listing arrives as one tree, and
 * NewFileInfo carries file bytes both to the service and back in download results.
 */
using System;
using System.Runtime.Serialization;

namespace Renlerio.Services.Publisher.Contracts
{
    /// <summary>
    /// Failed is also the value PublishResult.SetPublishStatusFromString falls back to for text it
    /// does not recognise.
    /// </summary>
    [DataContract(Namespace = ContractNamespace.Value)]
    public enum PublishStatus
    {
        [EnumMember]
        Success,

        [EnumMember]
        Error,

        [EnumMember]
        Cancelled,

        [EnumMember]
        Failed
    }

    [DataContract(Namespace = ContractNamespace.Value)]
    public class QueuedItem
    {
        [DataMember]
        public DateTime QueuedDateTime { get; set; }

        /// <summary>
        /// Nullable, so a queued item may arrive with no processing start time.
        /// </summary>
        [DataMember]
        public DateTime? BeginProcessingDateTime { get; set; }
    }

    [DataContract(Namespace = ContractNamespace.Value)]
    public class PublishedData
    {
        [DataMember]
        public Guid PublishSetId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public DateTime DatePublished { get; set; }

        [DataMember]
        public string PublishedBy { get; set; }

        [DataMember]
        public string PublishedFrom { get; set; }

        [DataMember]
        public bool PublishRequired { get; set; }

        [DataMember]
        public string SourceDbName { get; set; }
    }

    [DataContract(Namespace = ContractNamespace.Value)]
    public class LicenseInfo
    {
        [DataMember]
        public string LicenseKey { get; set; }

        [DataMember]
        public string LicensedTo { get; set; }

        [DataMember]
        public int UserCount { get; set; }

        [DataMember]
        public string LicensedSku { get; set; }
    }

    [DataContract(Namespace = ContractNamespace.Value)]
    public class ConfigInfo
    {
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Carried as text; the client fills it with File.ReadAllText.
        /// </summary>
        [DataMember]
        public string Contents { get; set; }
    }

    [DataContract(Namespace = ContractNamespace.Value)]
    public class DirectoryEntry
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string FilePath { get; set; }

        /// <summary>
        /// The children of this node, each of which may hold children of its own; the client's
        /// print walks the whole tree recursively.
        /// </summary>
        [DataMember]
        public DirectoryEntry[] DirectoryEntries { get; set; }

        [DataMember]
        public DateTime? LastModified { get; set; }

        [DataMember]
        public long FileSize { get; set; }
    }

    [DataContract(Namespace = ContractNamespace.Value)]
    public class AvailableFile
    {
        [DataMember]
        public string SubPath { get; set; }

        [DataMember]
        public string Name { get; set; }
    }

    [DataContract(Namespace = ContractNamespace.Value)]
    public class NewFileInfo
    {
        /// <summary>
        /// The relative path; on download the client combines it with its local output folder.
        /// </summary>
        [DataMember]
        public string File { get; set; }

        [DataMember]
        public byte[] Contents { get; set; }

        /// <summary>
        /// Only the client's UploadFile command fills this, from a ';'-separated list; its
        /// UploadFiles command leaves it unset.
        /// </summary>
        [DataMember]
        public string[] Extensions { get; set; }
    }
}
