// Stand-in for the maker's publishing engine (Renlerio.MPC.Utilities.Publish.Support): what is published in a
// target database, read from the tables the Orchestrator stand-in writes (src/Schema.sql).
using System;
using System.Collections.Generic;
using System.Data;
using Renlerio.Common.DataAccess;

namespace Renlerio.MPC.Utilities.Publish.Support
{
    public sealed class PublishSetInfo
    {
        public Guid Identifier { get; private set; }
        public string Name { get; private set; }
        public DateTime Date { get; private set; }
        public string User { get; private set; }
        public string Machine { get; private set; }
        public bool PublishRequired { get; private set; }
        public string SourceDb { get; private set; }

        public static PublishSetInfo[] GetPublishedPublishSets(DatabaseCredentials creds)
        {
            var sets = new List<PublishSetInfo>();
            using (var cmd = new DataCommand("SELECT Identifier, Name, PublishDate, PublishedBy, PublishedFrom, PublishRequired, SourceDb FROM PublishSet ORDER BY PublishDate", CommandType.Text) { Credentials = creds })
            using (var reader = Data.GetDataReader(cmd))
            {
                while (reader.Read())
                {
                    sets.Add(new PublishSetInfo
                    {
                        Identifier = reader.GetGuid(0),
                        Name = reader.GetString(1),
                        Date = reader.GetDateTime(2),
                        User = reader.GetString(3),
                        Machine = reader.GetString(4),
                        PublishRequired = reader.GetBoolean(5),
                        SourceDb = reader.GetValue(6) as string
                    });
                }
            }
            return sets.ToArray();
        }
    }

    public sealed class PublishedLicenseInfo
    {
        public string LicenseKey { get; private set; }
        public string LicensedTo { get; private set; }
        public int UserCount { get; private set; }
        public string LicensedSku { get; private set; }

        /// <summary>The published licence row, null when none was published.</summary>
        public static PublishedLicenseInfo GetPublishedLicenseInfo(DatabaseCredentials creds)
        {
            using (var cmd = new DataCommand("SELECT LicenseKey, LicensedTo, UserCount, LicensedSku FROM PublishedLicense", CommandType.Text) { Credentials = creds })
            using (var reader = Data.GetDataReader(cmd))
            {
                if (!reader.Read())
                    return null;
                return new PublishedLicenseInfo { LicenseKey = reader.GetString(0), LicensedTo = reader.GetString(1), UserCount = reader.GetInt32(2), LicensedSku = reader.GetString(3) };
            }
        }
    }
}
