/*
 * Static helpers for the publisher service. They resolve the configured target site and its
 * integration-specific target, validate and decrypt request credentials, and build WCF-aware error
 * messages. They also package and clear logs from disk and the log database, read and write
 * web.config with a follow-up copy of CRM credentials into a federation config, list folder trees,
 * and check upload extensions. Init must run first, because TargetSite and Target load by the site
 * name it stores from app settings. TargetSite reloads through TargetSiteManager on each access,
 * and Target builds a new ITarget from it each time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web.Configuration;
using System.Xml;

using Renlerio.Common.Archive;
using Renlerio.Common.Configuration;
using Renlerio.Common.IO;
using Renlerio.Common.Network;
using Renlerio.Common.Utility;
using Renlerio.Services.Publisher.Contracts;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MPC.Common.Integration.MSNav;
using Renlerio.MPC.Common.Integration.NetSuite;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MPC.Common.Integration.Salesforce;
using ICSharpCode.SharpZipLib.Zip;

namespace Renlerio.Services.Publisher
{
    static class Util
    {
        /// <summary>
        /// Set by Init and null until then; TargetSite passes it straight to
        /// TargetSiteManager.Load.
        /// </summary>
        private static string _targetSiteName;


        #region Init
        /// <summary>
        /// Fails when TargetSiteName is missing or empty. The getTarget result is discarded, so the
        /// call only forces the site to load and a target to be built, letting failures surface
        /// from Init.
        /// </summary>
        public static void Init()
        {
            var name = WebConfigurationManager.AppSettings["TargetSiteName"];

            if (string.IsNullOrEmpty(name))
                throw new InvalidOperationException("Unable to load target site; not specified.");

            _targetSiteName = name;
            getTarget(TargetSiteManager.Load(name));
        }
        #endregion Init


        #region Target/TargetSite
        /// <summary>
        /// Loads on every access, so callers get whatever TargetSiteManager.Load returns at that
        /// moment rather than a stored instance.
        /// </summary>
        public static TargetSite TargetSite
        {
            get { return TargetSiteManager.Load(_targetSiteName); }
        }

        public static ITarget Target
        {
            get
            {
                return getTarget(TargetSite);
            }
        }
        #endregion Target/TargetSite


        #region GetErrorMessage
        public static string GetErrorMessage()
        {
            // StackTrace(1) skips this method, so frame 0 is the caller. When called from
            // QueueWorker.publish, meth is "publish".
            string meth = new System.Diagnostics.StackTrace(1).GetFrame(0).GetMethod().Name;
            RequestContext rc = OperationContext.Current == null ? null : OperationContext.Current.RequestContext;
            // Outside a WCF operation there is no request context, so the message omits the
            // request URL.
            if (rc == null)
                return string.Format("Error detected in {0}().", meth);
            string url = rc.RequestMessage.Headers.To.OriginalString;
            return string.Format("Error detected in {0}().\r\nRequest URL: {1}", meth, url);
        }
        #endregion GetErrorMessage


        /// <summary>Copies the specified stream to the specified file.</summary>
        public static void CopyStreamToFile(Stream src, string targetFileName)
        {
            // Copies in 256-byte chunks until Read returns 0. The source is read from its current
            // position and is not closed here.
            var bytes = new byte[256];
            // FileMode.Create truncates an existing file, such as the empty temp file made by
            // Path.GetTempFileName.
            using (var tgt = new FileStream(targetFileName, FileMode.Create, FileAccess.Write))
            {
                int bytesRead = src.Read(bytes, 0, bytes.Length);
                while (bytesRead > 0)
                {
                    tgt.Write(bytes, 0, bytesRead);
                    bytesRead = src.Read(bytes, 0, bytes.Length);
                }
                tgt.Close();
            }
        }


        #region ValidateCredentials
        public static void ValidateCredentials(ParametersBase parameters)
        {
            // Both name and password empty is the anonymous case. It is allowed only when
            // AllowAnonymousAccess parses as true; a missing or unparsable setting leaves
            // allowAnon false.
            if (string.IsNullOrEmpty(parameters.ServiceAccountUserName) && string.IsNullOrEmpty(parameters.ServiceAccountPassword))
            {
                bool allowAnon;
                bool.TryParse(WebConfigurationManager.AppSettings["AllowAnonymousAccess"], out allowAnon);
                if (allowAnon) return;

                throw new ArgumentException("No credentials provided and anonmyous authentication is not enabled on the Publisher Service; Integrated authentication is not supported by the Publisher Service.");
            }
            if (parameters.UseIntegratedCredentials)
                throw new ArgumentException("Integrated authentication is not currently supported with the Publisher Service.  You must provide explicit credentials.");
            // Rejects a pair where one part is present and the other is blank or whitespace-only,
            // e.g. a user name with an empty password.
            if (string.IsNullOrWhiteSpace(parameters.ServiceAccountUserName) || string.IsNullOrWhiteSpace(parameters.ServiceAccountPassword))
                throw new ArgumentException("Invalid credentials provided to Publisher Service.");

            // Target loads the site and builds a fresh ITarget; the actual credential check is
            // left to that integration's ValidateCredentials.
            var target = Target;
            if (target == null)
                throw new ArgumentException("Publish target integration not specified; verify your server targetsite.");

            var crd = (parameters.UseIntegratedCredentials)
                ? CredentialCache.DefaultNetworkCredentials
                : ResolveCredentials(parameters);

            target.ValidateCredentials(crd);
        }

        /// <summary>
        /// Both values arrive encrypted. Any failure while decrypting or building the credential is
        /// logged with its detail and rethrown as a generic "Invalid service credentials."
        /// exception, so the caller sees no decryption detail.
        /// </summary>
        public static NetworkCredential ResolveCredentials(ParametersBase parameters)
        {
            try
            {
                var username = StringEncryptor.Decrypt(parameters.ServiceAccountUserName);
                var passwd = StringEncryptor.Decrypt(parameters.ServiceAccountPassword);

                return NetworkHelper.BuildCredentials(username, passwd);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, "Unable to decrypt username and/or password.");
                throw new Exception("Invalid service credentials.");
            }
        }
        #endregion ValidateCredentials


        #region CompressLogFiles
        /// <summary>
        /// Zips every *.xml file in the log folder, plus the first page of up to 2000 database log
        /// entries, into toStream. fileCount counts both sources before zipping; when it is 0,
        /// nothing is written, not even an empty archive. A failed database read is logged and
        /// leaves that part empty.
        /// </summary>
        public static void CompressLogFiles(Stream toStream, out int fileCount)
        {
            var fileNames = Directory.GetFiles(SharedSettings.LogPath, "*.xml");
            var dbLogItems = new List<DatabaseLogEntryInfo>();

            var cs = SharedSettings.LogDatabaseConnectionString;
            if (!string.IsNullOrEmpty(cs))
            {
                try
                {
                    var opts = new LogReaderOptions { ConnectionString = cs, PageIndex = 0, PageSize = 2000 };
                    dbLogItems = new DatabaseLogReader().ReadPage(opts).ToList();
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex, "Unable to get database logs.");
                }
            }

            fileCount = fileNames.Length + dbLogItems.Count;
            if (fileCount == 0)
                return;

            var zipStream = new ZipOutputStream(toStream);
            try
            {
                foreach (string filename in fileNames)
                {
                    var entry = new ZipEntry(Path.GetFileName(filename));
                    zipStream.PutNextEntry(entry);
                    using (FileStream reader = File.OpenRead(filename))
                    {
                        byte[] buffer = new byte[reader.Length];
                        reader.Read(buffer, 0, buffer.Length);
                        zipStream.Write(buffer, 0, buffer.Length);
                    }
                }

                foreach (var logItem in dbLogItems)
                {
                    var msgBytes = System.Text.Encoding.UTF8.GetBytes(logItem.MessageXml);

                    // Each database entry becomes "<EntryName>.xml", stamped with the log entry's
                    // date.
                    var entry = new ZipEntry(logItem.EntryName + ".xml") { DateTime = logItem.Date };
                    zipStream.PutNextEntry(entry);
                    zipStream.Write(msgBytes, 0, msgBytes.Length);
                }
            }
            catch (Exception ex)
            {
                // A failure partway through is logged, not thrown; Finish below still runs over
                // the entries written so far.
                Log.WriteException(ex, "Unable to zip the log entries.");
            }
            finally
            {
                // Finish writes the archive's closing directory without closing toStream, which
                // stays open for the caller.
                zipStream.Finish();
            }
        }
        #endregion CompressLogFiles


        #region ClearLogs
        /// <summary>
        /// Clears the log folder first, then the database logs when a connection string is
        /// configured. A database clear that returns false only logs a warning.
        /// </summary>
        public static void ClearLogs()
        {
            DirectoryExt.Clear(SharedSettings.LogPath);

            var connectStr = SharedSettings.LogDatabaseConnectionString;
            if (!string.IsNullOrEmpty(connectStr))
            {
                var opts = new LogReaderOptions { ConnectionString = connectStr };
                var cleared = new DatabaseLogReader().Clear(opts);
                if (!cleared)
                    Log.WriteWarning("Unable to clear database logs.");
            }
        }
        #endregion ClearLogs


        #region getTarget
        /// <summary>
        /// Tested in order with "is", so an integration object maps to the first type it matches.
        /// Anything unmatched, including a null Integration, falls through to CustomTarget.
        /// </summary>
        private static ITarget getTarget(TargetSite targetSite)
        {
            if (targetSite.Integration is MSCrmIntegration)
                return new MSCrmTarget(targetSite);
            if (targetSite.Integration is NetSuiteIntegration)
                return new NetSuiteTarget(targetSite);
            if (targetSite.Integration is MSNavIntegration)
                return new MSNavTarget(targetSite);
            if (targetSite.Integration is MSAxIntegration)
                return new MSAxTarget(targetSite);
            if (targetSite.Integration is SalesforceIntegration)
                return new SalesforceTarget(targetSite);
            return new CustomTarget(targetSite);
        }
        #endregion getTarget


        #region GetConfigFilePaths
        /// <summary>
        /// Returns full paths of the allowed *.config files directly inside each web path, in input
        /// order; isAllowedConfigFile admits only the name web.config.
        /// </summary>
        internal static List<string> GetConfigFilePaths(IEnumerable<string> webPaths)
        {
            var files = new List<string>();
            foreach (var webPath in webPaths)
            {
                IEnumerable<string> filesToAdd = Directory.GetFiles(webPath, "*.config").Where(f => isAllowedConfigFile(Path.GetFileName(f)));
                files.AddRange(filesToAdd);
            }

            return files;
        }
        #endregion GetConfigFilePaths


        #region GetConfigFileInfo
        internal static ConfigInfo GetConfigFileInfo(string configFilePath)
        {
            return new ConfigInfo {
                Name = Path.GetFileName(configFilePath),
                Contents = File.ReadAllText(configFilePath)
            };
        }
        #endregion GetConfigFileInfo


        #region SaveConfigFile
        /// <summary>
        /// The name check limits writes to the one allowed file name. The whole file is
        /// overwritten, then its CRM settings are copied to a federation config when one applies.
        /// </summary>
        internal static void SaveConfig(string webPath, SaveConfigParameters parameters)
        {
            if (!isAllowedConfigFile(parameters.Config.Name))
                throw new ArgumentException("Invalid config file name: " + parameters.Config.Name);
            var configPath = Path.Combine(webPath, parameters.Config.Name);
            File.WriteAllText(configPath, parameters.Config.Contents);
            updateFederationWebConfig(webPath, configPath);
        }

        /// <summary>
        /// Reloads the file just written. When CRM federation applies and the federation web.config
        /// exists, it copies auth_domain, auth_userName and auth_password from
        /// mscrmIntegratorSettings into the same section there; a missing source node is copied as
        /// an empty string.
        /// </summary>
        private static void updateFederationWebConfig(string webPath, string configPath)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(configPath);
            if (!useCrmFederation(xmlDoc))
                return;

            // The location depends on the web path's last folder name. When it matches the
            // literal, the target is a sibling folder of the web path; otherwise it is a subfolder
            // of the web path.
            var federationWebConfigPath = Path.Combine(webPath, Path.GetFileName(webPath).AreEqual("renlerio") ? @"../experlogix.federation/web.config" : @"renlerio.federation/web.config");
            if (!File.Exists(Path.GetFullPath(federationWebConfigPath)))
                return;

            var nodes = new[] { "auth_domain", "auth_userName", "auth_password" };
            ConfigUtil.UpdateConfigSettings(Path.GetFullPath(federationWebConfigPath), nodes.Select(node => new ConfigSetting { SectionXPath = "//configuration/Renlerio/mscrmIntegratorSettings", Name = node, Value = getSettingValue(xmlDoc, "//configuration/Renlerio/mscrmIntegratorSettings", node)}).ToArray());
        }

        /// <summary>
        /// True only when crmVersion converts to a value of at least 1 and crmRootUrl is present
        /// with non-empty text. A missing crmVersion node counts as 0.
        /// </summary>
        private static bool useCrmFederation(XmlDocument doc)
        {
            XmlNode node = doc.SelectSingleNode("//configuration/Renlerio/mscrmIntegratorSettings/crmVersion");
            var crmVersion = node != null ? (int)CrmIdentifier.GetCrmVersionFromString(node.InnerText) : 0;
            if (crmVersion < 1)
                return false;

            node = doc.SelectSingleNode("//configuration/Renlerio/mscrmIntegratorSettings/crmRootUrl");
            if (node == null)
                return false;

            node = doc.SelectSingleNode("//configuration/Renlerio/mscrmIntegratorSettings/crmRootUrl");
            return node != null && !string.IsNullOrEmpty(node.InnerText);
        }

        private static string getSettingValue(XmlDocument doc, string section, string setting)
        {
            XmlNode node = doc.SelectSingleNode(section + "/" + setting);
            if (node == null)
                return string.Empty;
            return node.InnerText;
        }

        private static bool isAllowedConfigFile(string filename)
        {
            return filename.AreEqual("web.config");
        }
        #endregion SaveConfigFile


        #region GetEntry
        /// <summary>
        /// Only the first web path is used, and an empty webPaths throws from First. Returns null
        /// when the resolved folder does not exist; otherwise returns a Folder entry whose children
        /// come from getEntries.
        /// </summary>
        internal static DirectoryEntry GetEntry(IEnumerable<string> webPaths, Dictionary<string, string> filters, string rootDirectory)
        {
            var directory = new DirectoryInfo(getPath(webPaths.First(), rootDirectory));
            if (!directory.Exists)
                return null;

            return new DirectoryEntry
            {
                Name = directory.Name,
                Type = "Folder",
                FilePath = directory.FullName,
                DirectoryEntries = getEntries(directory, filters)
            };
        }

        private static string getPath(string webPath, string rootDirectory)
        {//The web path passed may not be correct if remote, so must determine the path to use for disk location.
            // For bin, falls back to the web path's parent when the web path has no bin folder,
            // e.g. C:\site\web without bin gives C:\site\bin.
            if (rootDirectory == "bin")
            {
                if (!Directory.Exists(Path.Combine(webPath, rootDirectory)))
                      return Path.Combine(Directory.GetParent(webPath).ToString(), rootDirectory);
                return Path.Combine(webPath, rootDirectory);
            }
            // Any other root is resolved to a full path and must be the web path or lie inside it.
            // Appending a separator to both sides stops "web" from matching "website", and a root
            // such as "..\other" that climbs out throws.
            var path = Path.GetFullPath(Path.Combine(webPath, rootDirectory));
            if (!(path + Path.DirectorySeparatorChar).StartsWith(Path.GetFullPath(webPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new ArgumentException("RootDirectory parameter must name a folder inside the configurator folder.");
            return path;
        }

        /// <summary>
        /// Lists subfolders first, without FilePath. Each subfolder is recursed into only when it
        /// has files or folders, so an empty one keeps a null DirectoryEntries. Files from this
        /// folder level follow.
        /// </summary>
        private static DirectoryEntry[] getEntries(DirectoryInfo directory, Dictionary<string, string> filters)
        {
            var entries = new List<DirectoryEntry>();
            var dirs = directory.GetDirectories();
            foreach (var dir in dirs)
            {
                var entry = new DirectoryEntry { Name = dir.Name, Type = "Folder" };
                DirectoryInfo[] deeperSubDirs = dir.GetDirectories();
                FileInfo[] subDirFiles = dir.GetFiles();
                if (deeperSubDirs.Length > 0 || subDirFiles.Length > 0)
                {
                    entry.DirectoryEntries = getEntries(dir, filters);
                }
                entries.Add(entry);
            }
            // Each filter value, e.g. "*.dll;*.xml", becomes one GetFiles pattern per part. File
            // entries carry the full path, size and last-write time.
            entries.AddRange(from filterSet in filters.Values.Select(filterValues => new { filterStrings = filterValues, filters = filterValues.Split(';') })
                             from filter in filterSet.filters
                             from subFile in directory.GetFiles(filter)
                             let entry = new DirectoryEntry { Name = subFile.Name,
                                                              FilePath = subFile.FullName,
                                                              Type = "File", LastModified = subFile.LastWriteTime, FileSize = subFile.Length }
                             select entry);

            return entries.ToArray();
        }
        #endregion GetEntry


        #region ValidateFile
        /// <summary>
        /// Each allowed-extension string is split on ';' and reduced to the text after its last
        /// dot, then compared case-insensitively with the uploaded file's extension. For example,
        /// "*.DLL" becomes ".DLL" and matches "lib.dll". An entry without a dot is used whole,
        /// because LastIndexOf returns -1.
        /// </summary>
        internal static bool ValidateFile(UploadFileParameters parameters)
        {
            var cnt = parameters.FileInfo.Extensions.SelectMany(exts => exts.Split(';'))
                .Count(ext => string.Equals("." + ext.Substring(ext.LastIndexOf(".", StringComparison.OrdinalIgnoreCase) + 1), Path.GetExtension(parameters.FileInfo.File), StringComparison.OrdinalIgnoreCase));
            return cnt != 0;
        }
        #endregion ValidateFile
    }
}
