// Stand-in for the maker's publishing engine (Renlerio.MPC.Utilities.Publish.Support.Orchestrator): publishes,
// unpublishes and maintains publish sets in the target site's database, with feedback events.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Renlerio.Common.DataAccess;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSCrm;

namespace Renlerio.MPC.Utilities.Publish.Support
{
    public enum OrchestratorResult { Success, Cancelled }

    public enum PublishEventType { Information, ProcessSuccess, ProcessSkipped, ProcessError }

    public class PublishEventArgs : CancelEventArgs
    {
        public PublishEventArgs(PublishEventType eventType, string sourcePublisher, string message, Exception exception)
        {
            EventType = eventType;
            SourcePublisher = sourcePublisher;
            Message = message;
            Exception = exception;
        }

        public PublishEventType EventType { get; private set; }
        public string SourcePublisher { get; private set; }
        public string Message { get; private set; }
        public Exception Exception { get; private set; }
    }

    public class PublishException : Exception
    {
        public PublishException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class Orchestrator
    {
        private const string ME = "Orchestrator";

        private static readonly (string Element, PublishInclude Flag, string Label, string Publisher, PublishSelectiveType[] Types)[] _sections =
        {
            ("tables", PublishInclude.Tables, "tables", "TablePublisher", new[] { PublishSelectiveType.Table }),
            ("images", PublishInclude.Images, "images", "ImagePublisher", new[] { PublishSelectiveType.Image }),
            ("compositions", PublishInclude.Compositions, "image compositions", "CompositionPublisher", new[] { PublishSelectiveType.Composition }),
            ("templates", PublishInclude.Templates, "templates", "TemplatePublisher", new[] { PublishSelectiveType.Template, PublishSelectiveType.ConsumerTemplate }),
            ("authTables", PublishInclude.AuthTables, "authorization tables", "AuthTblPublisher", new[] { PublishSelectiveType.AuthTable })
        };

        public event EventHandler<PublishEventArgs> OrchestratorFeedback;

        public OrchestratorResult Publish(TargetSite targetSite, PublishOptions options)
        {
            return onDatabase(targetSite, creds => publish(creds, options));
        }

        public OrchestratorResult Unpublish(TargetSite targetSite, PublishOptions options)
        {
            return onDatabase(targetSite, creds => unpublish(creds, options));
        }

        public OrchestratorResult DataMaintenance(TargetSite targetSite, PublishOptions options, DataMaintOption maintOptions)
        {
            return onDatabase(targetSite, creds => maintain(creds, options, maintOptions));
        }

        /// <summary>Each included section's data (file or folder) must be in the archive, else a ProcessError event.</summary>
        private bool publish(DatabaseCredentials creds, PublishOptions options)
        {
            var folder = (options.SourceData as StagedDataSource)?.SourcePath ?? throw new PublishException("Publishing needs a staged publish archive.");
            var manifest = PublishManifest.LoadFromFile(Path.Combine(folder, "PublishManifest.xml"));
            var id = manifest.Identifier.ToString();
            var set = "publish set '" + manifest.Name + "' (" + id + ")";
            var known = query(creds, "SELECT 1 FROM PublishSet WHERE Identifier = @p0", id).Count > 0;
            if (options.PurgeOption == PurgeOption.AllPurge && !raise(ME, "Purged " + execute(creds, "DELETE FROM PublishSet") + " publish set(s)."))
                return false;
            if (!raise(ME, (known ? "Replacing " : "Publishing ") + set + (manifest.SourceDb == null ? "." : " from " + manifest.SourceDb + ".")))
                return false;

            var counts = new object[_sections.Length];
            for (var i = 0; i < _sections.Length; i++)
            {
                var s = _sections[i];
                counts[i] = 0;
                var selected = options.SelectivePublishOptions?.GetIds(s.Types);
                var excluded = options.ExcludePublishOptions?.GetIds(s.Types) ?? new List<string>();
                if ((options.PublishInclude & s.Flag) == 0 || selected?.Count == 0)
                    continue;
                var path = manifest.DataPath(s.Element);
                if (!File.Exists(Path.Combine(folder, path)) && !Directory.Exists(Path.Combine(folder, path)))
                {
                    if (!raise(s.Publisher, "Unable to publish " + s.Label + ".", PublishEventType.ProcessError,
                        new PublishException("The data of the " + s.Label + " ('" + path + "') is missing from the publish archive.")))
                        return false;
                    continue;
                }
                counts[i] = selected?.Count ?? Math.Max(0, manifest.Count(s.Element) - excluded.Count);
                if (!raise(s.Publisher, "Published " + counts[i] + " " + s.Label + "." + (selected == null && excluded.Count > 0 ? " Excluded: " + string.Join(", ", excluded) + "." : "")))
                    return false;
            }

            execute(creds, "REPLACE INTO PublishSet (Identifier, Name, SourceDb, PublishedBy, PublishedFrom, PublishDate, PublishRequired, TableCount, ImageCount, " +
                "CompositionCount, TemplateCount, AuthTableCount) VALUES (@p0, @p1, @p2, @p3, @p4, NOW(3), 1, @p5, @p6, @p7, @p8, @p9)",
                new object[] { id, manifest.Name, manifest.SourceDb, manifest.PublishedBy, manifest.PublishedFrom }.Concat(counts).ToArray());
            if (!raise(ME, "Recorded " + set + "."))
                return false;
            var license = manifest.License;
            if (license == null)
                return true;
            var to = (string)license.Attribute("licensedTo") ?? "";
            var users = (int?)license.Attribute("userCount") ?? 0;
            execute(creds, "REPLACE INTO PublishedLicense VALUES (1, @p0, @p1, @p2, @p3)", (string)license.Attribute("key") ?? "", to, users, (string)license.Attribute("sku") ?? "");
            return raise("LicensePublisher", "Published the licence for " + to + " (" + users + " users).");
        }

        private bool unpublish(DatabaseCredentials creds, PublishOptions options)
        {
            if (options.PurgeOption == PurgeOption.AllPurge)
                return raise(ME, "Unpublished " + execute(creds, "DELETE FROM PublishSet") + " publish set(s).");
            var set = find(creds, options).Single();
            execute(creds, "DELETE FROM PublishSet WHERE Identifier = @p0", set[0].ToString());
            return raise(ME, "Unpublished publish set '" + set[1] + "' (" + set[0] + ").");
        }

        private bool maintain(DatabaseCredentials creds, PublishOptions options, DataMaintOption maintOptions)
        {
            var sets = find(creds, options);
            if (sets.Count == 0)
                return raise(ME, "No publish sets to maintain.");
            foreach (var set in sets)
            {
                foreach (var (flag, change, source, done) in new[] { (DataMaintOption.Compile, "LastCompiled = NOW(3), PublishRequired = 0", "Compiler", "Compiled"), (DataMaintOption.Optimize, "LastOptimized = NOW(3)", "Optimizer", "Optimized") })
                {
                    if (!maintOptions.HasFlag(flag))
                        continue;
                    execute(creds, "UPDATE PublishSet SET " + change + " WHERE Identifier = @p0", set[0].ToString());
                    if (!raise(source, done + " publish set '" + set[1] + "' (" + set[0] + ")."))
                        return false;
                }
            }
            return true;
        }

        /// <summary>The publish set the GuidDataSource names (it must be published), or all of them without a source.</summary>
        private static List<object[]> find(DatabaseCredentials creds, PublishOptions options)
        {
            var source = options.SourceData as GuidDataSource;
            var sets = query(creds, "SELECT Identifier, Name FROM PublishSet WHERE @p0 IS NULL OR Identifier = @p0 ORDER BY PublishDate", source?.Identifier.ToString());
            if (source != null && sets.Count == 0)
                throw new PublishException("Publish set " + source.Identifier + " is not published in database '" + creds.Database + "'.");
            return sets;
        }

        private static OrchestratorResult onDatabase(TargetSite targetSite, Func<DatabaseCredentials, bool> work)
        {
            var creds = targetSite.CopyDatabaseCredentials();
            try
            {
                if (string.Equals(creds.Database, "Renlerio_CONFIG", StringComparison.OrdinalIgnoreCase))
                    creds = mapped(creds, (targetSite.Integration as MSCrmIntegration)?.OrganizationName);
                return work(creds) ? OrchestratorResult.Success : OrchestratorResult.Cancelled;
            }
            catch (DbException ex)
            {
                throw new PublishException("Database '" + creds.Database + "' on '" + creds.Server + "': " + ex.Message, ex);
            }
        }

        /// <summary>The database that Renlerio_CONFIG maps the CRM organisation to, with its DbAdminUser account.</summary>
        private static DatabaseCredentials mapped(DatabaseCredentials config, string organization)
        {
            var row = query(config, "SELECT m.ServerName, m.DatabaseName, c.UserName, c.Password FROM DatabaseMap m JOIN ConnectionInfo c ON c.DatabaseMapID = m.DatabaseMapID " +
                "WHERE m.AssociationID = @p0 AND c.Role = 'DbAdminUser'", organization).SingleOrDefault()
                ?? throw new PublishException("No database is mapped to the CRM organisation '" + organization + "' in '" + config.Database + "'.");
            return new DatabaseCredentials((string)row[0], (string)row[1], (string)row[2], row[3] as string);
        }

        /// <summary>Raises a feedback event; false when a handler cancelled.</summary>
        private bool raise(string source, string message, PublishEventType eventType = PublishEventType.Information, Exception exception = null)
        {
            var args = new PublishEventArgs(eventType, source, message, exception);
            OrchestratorFeedback?.Invoke(this, args);
            return !args.Cancel;
        }

        private static int execute(DatabaseCredentials creds, string sql, params object[] values)
        {
            using (var cmd = command(creds, sql, values))
                return Data.ExecuteNonQuery(cmd);
        }

        private static List<object[]> query(DatabaseCredentials creds, string sql, params object[] values)
        {
            var rows = new List<object[]>();
            using (var cmd = command(creds, sql, values))
            using (var reader = Data.GetDataReader(cmd))
            {
                while (reader.Read())
                {
                    rows.Add(new object[reader.FieldCount]);
                    reader.GetValues(rows[rows.Count - 1]);
                }
            }
            return rows;
        }

        private static DataCommand command(DatabaseCredentials creds, string sql, object[] values)
        {
            var cmd = new DataCommand(sql, CommandType.Text) { Credentials = creds };
            for (var i = 0; i < values.Length; i++)
                cmd.Command.Parameters.AddWithValue("@p" + i, values[i]);
            return cmd;
        }
    }
}
