/*
 * Gathers what has been published to a target site's database. It resolves which database to read,
 * lists that database's published publish sets, records the database name and version, and adds
 * license details when any are published. When the site points at the shared configuration
 * database, resolveCredentials first looks up the organization's own database through two stored
 * procedures and returns admin-role credentials for it.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using Renlerio.Common.DataAccess;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MPC.Common.Integration.MSNav;
using Renlerio.MPC.Common.Integration.Salesforce;
using Renlerio.MPC.Utilities.Publish.Support;
using Renlerio.MSAx.Core;
using Renlerio.MSAx.Core.Sdk;
using Renlerio.MSCrm.Core.Sys;
using Renlerio.MSNav.Core;
using Renlerio.MSNav.Core.Sdk;
using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Services.Publisher
{
	internal static class PublishedDataWorker
	{
		public static GetPublishedInfoResults GetPublishedInfo(TargetSite targetSite, string orgName)
		{
			// Resolve the credentials to the assoc.
			var creds = targetSite.DatabaseName.AreEqual("Renlerio_CONFIG") ? resolveCredentials(targetSite.CopyDatabaseCredentials(), orgName) : targetSite.CopyDatabaseCredentials();

			// Query the database for publish information
			var results = new GetPublishedInfoResults();
			// Each publish set maps one-to-one, by index, onto a PublishedData entry. An empty
			// result gives an empty array.
			var psInfos = PublishSetInfo.GetPublishedPublishSets(creds);
			var publishData = new PublishedData[psInfos.Length];
			for (var i = 0; i < psInfos.Length; i++)
			{
				var psInfo = psInfos[i];
				publishData[i] = new PublishedData
				{
					PublishSetId = psInfo.Identifier,
					Name = psInfo.Name,
					DatePublished = psInfo.Date,
					PublishedBy = psInfo.User,
					PublishedFrom = psInfo.Machine,
					PublishRequired = psInfo.PublishRequired,
					SourceDbName = psInfo.SourceDb
				};
			}
			results.DatabaseName = creds.Database;
			results.DatabaseVersion = DataUtil.GetDatabaseVersion(creds);
			results.PublishedData = publishData;

			var liInfo = PublishedLicenseInfo.GetPublishedLicenseInfo(creds);
			// LicenseInfo stays null when no license information has been published.
			if (liInfo != null)
			{
				results.LicenseInfo = new LicenseInfo
				{
					LicenseKey = liInfo.LicenseKey,
					LicensedTo = liInfo.LicensedTo,
					UserCount = liInfo.UserCount,
					LicensedSku = liInfo.LicensedSku
				};
			}

			return results;
		}

		private static DatabaseCredentials resolveCredentials(DatabaseCredentials creds, string orgName)
		{
			var dbMapID = -1;
			using (var cmd = new DataCommand("GetDatabaseMap", CommandType.StoredProcedure))
			{
				cmd.AddParameter("@AssociationID", DataType.VarChar, 32).Value = orgName;
				cmd.Credentials = creds;

				using (var reader = Data.GetDataReader(cmd))
				{
					// The first procedure maps the organization name to a database map ID. Only
					// the first row is read, and no row means the name has no mapping.
					if (!reader.Read())
					{
						throw new ArgumentException("Unable to retrieve database map for '" + orgName + ".");
					}

					dbMapID = reader.GetInt32(0);
				}
			}

			using (var cmd = new DataCommand("GetConnectionInfoByMapID", CommandType.StoredProcedure))
			{
				cmd.AddParameter("@DatabaseMapID", DataType.Integer).Value = dbMapID;
				// Requests the connection info registered for the DbAdminUser role under that map
				// ID.
				cmd.AddParameter("@Role", DataType.VarChar, 128).Value = "DbAdminUser";
				cmd.Credentials = creds;

				using (var reader = Data.GetDataReader(cmd))
				{
					if (!reader.Read())
					{
						throw new ArgumentException("Unable to retrieve database connection information for '" + orgName + ".");
					}

					// Columns 0 to 2 are required strings. Column 3 may be NULL and passes through
					// as null.
					return new DatabaseCredentials(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3));
				}
			}
		}
	}
}
