/*
 * Runs publish, unpublish and data-maintenance jobs against a target site through an Orchestrator,
 * and turns each run into a text report and a status. Each public operation builds PublishOptions,
 * writes a settings preamble, then hands the orchestrator call to run. run attaches the feedback
 * handler, times the call and catches its exceptions. All report text goes through Console, which
 * the constructor redirects into an in-memory writer, so progress lines, errors and the timing
 * footer end up in one string. Errors and cancellations set two lock-guarded flags, which the
 * finally blocks read to choose ERROR, CANCELLED or SUCCESS before notifying.
 */
namespace Renlerio.Services.Publisher
{
    using Common.Archive;
    using Common.IO;
    using Common.Utility;
    using Contracts;
    using Renlerio.MPC.Common.Integration;
    using Renlerio.MPC.Common.Integration.MSCrm;
    using Renlerio.MPC.Utilities.Publish.Support;
    using Renlerio.MPC.Utilities.Publish.Support.IdLists;
    using Renlerio.MPC.Utilities.Publish.Support.Configuration;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Xml.XPath;

    /// <summary>
    /// Output text and the error and cancelled flags are never cleared. A later call on the same
    /// instance therefore reports everything written, and every flag set, by earlier calls.
    /// </summary>
    internal class PublishWorker
    {
        /// <summary>
        /// Set to true in the constructor and never changed, so every ProcessError event leads
        /// feedbackHandler to cancel the run.
        /// </summary>
        private readonly bool _failOnError;
        /// <summary>
        /// Static, so the one lock serializes flag access across every PublishWorker instance, not
        /// just this one.
        /// </summary>
        private static readonly object _syncObj = new object();
        /// <summary>
        /// Holds DateTime.Now.Ticks from when run starts the orchestrator call; getTimeDiff and
        /// logAndNotify both measure from it.
        /// </summary>
        private long _startTimestamp;
        private readonly TextWriter _writer;

        private bool _error;
        private bool _cancelled;
        private const string SEPARATOR = "---------------------------------------------------";

        public PublishWorker()
        {
            this._failOnError = true;
            this._writer = new StringWriter(new StringBuilder());
            this._writer.WriteLine("Publisher Results");
            this._writer.WriteLine(SEPARATOR);
            // Redirects process-wide Console output into this buffer, so every Console.WriteLine
            // in this class, including feedback lines, becomes part of the returned report.
            Console.SetOut(this._writer);
        }

        public PublishResult Publish(TargetSite targetSite, ArchiveFile publishArchive, bool purge, NotificationWorker notificationWorker)
        {
            PublishResult publishResult = new PublishResult();
            // Starts as Error and is overwritten in finally from the flags, so an exception thrown
            // before finally still leaves an Error status set.
            publishResult.PublishStatus = PublishStatus.Error;

            try
            {
                using (var directoryProvisioner = new DirectoryProvisioner())
                {
                    // Extraction must succeed before the manifest can be read, because
                    // PublishManifest.xml is expected at the root of the extracted folder.
                    StagedDataSource stagedDataSource = new StagedDataSource(extractArchiveToTempFolder(publishArchive, directoryProvisioner));
                    string publishManifestPath = Path.Combine(stagedDataSource.SourcePath, "PublishManifest.xml");
                    PublishManifest publishManifest = PublishManifest.LoadFromFile(publishManifestPath);
                    PublishOptions options = new PublishOptions(stagedDataSource)
                    {
                        PurgeOption = purge ? PurgeOption.AllPurge : PurgeOption.NoPurge,
                        CompileOption = CompileOption.NoCompile,
                        UpdateServerDbRef = false,
                        Verbosity = Verbosity.Normal,
                        DisplayCoercedData = true,
                        PublishInclude = getIncludeOptions(publishManifest, publishManifestPath),
                        ExcludePublishOptions = publishManifest.ExcludePublishOptions,
                        SelectivePublishOptions = publishManifest.SelectivePublishOptions
                    };
                    // SelectivePublishOptions may be null, which yields null here and skips the
                    // scan.
                    IEnumerable<PublishSelectiveType> publishTypes = options.SelectivePublishOptions?.GetPublishTypes();
                    if (publishTypes != null)
                    {
                        foreach (PublishSelectiveType type in publishTypes)
                        {
                            if (type == PublishSelectiveType.ConsumerTemplate)
                            {
                                // One ConsumerTemplate entry is enough to switch on image
                                // validation before compile, so the loop stops at the first match.
                                options.PreCompileOption = PreCompileOption.ValidateImages;
                                break;
                            }
                        }
                    }

                    StringBuilder preamble = getPreamble("PUBLISH", targetSite, options);
                    this._writer.WriteLine(preamble.ToString());
                    Orchestrator orch = new Orchestrator();
                    // run catches every orchestrator exception itself, so the catch below sees
                    // only failures from extraction, manifest loading, option building or the
                    // preamble.
                    run("Publish", orch, () => orch.Publish(targetSite, options));
                }
            }
            catch (Exception ex)
            {
                this.reportError(ex.Message);
                // The error flag is set first, so the finally block reports ERROR and sends the
                // notification before the exception leaves this method.
                throw;
            }
            finally
            {
                this._writer.Flush();
                string output = this._writer.ToString();
                // Error takes precedence over cancellation: a run that logged an error and was
                // then cancelled reports ERROR.
                string status = this.error ? "ERROR" : (this.cancelled ? "CANCELLED" : "SUCCESS");
                publishResult.SetPublishStatusFromString(status);
                publishResult.Message = output;
                notificationWorker.Notify("PUBLISH", targetSite, status, output);
            }

            return publishResult;
        }

        public PublishResult Unpublish(TargetSite targetSite, Guid publishSetId, bool purgeAll, NotificationWorker notificationWorker)
        {
            PublishResult publishResult = new PublishResult();
            publishResult.PublishStatus = PublishStatus.Error;

            try
            {
                // There is no catch here, so an exception outside run propagates after the finally
                // block has notified. The status reads the flags as they stand, which may still be
                // SUCCESS.
                GuidDataSource dataSource = new GuidDataSource(publishSetId);
                PublishOptions options = new PublishOptions(dataSource)
                {
                    PurgeOption = purgeAll ? PurgeOption.AllPurge : PurgeOption.NoPurge,
                    Verbosity = Verbosity.Normal
                };
                StringBuilder preamble = getPreamble("UNPUBLISH", targetSite, options);
                this._writer.WriteLine(preamble.ToString());
                Orchestrator orch = new Orchestrator();
                run("Unpublish", orch, () => orch.Unpublish(targetSite, options));
            }
            finally
            {
                this._writer.Flush();
                string output = this._writer.ToString();
                string status = this.error ? "ERROR" : (this.cancelled ? "CANCELLED" : "SUCCESS");
                publishResult.SetPublishStatusFromString(status);
                publishResult.Message = output;
                notificationWorker.Notify("PUBLISH", targetSite, status, output);
            }

            return publishResult;
        }

        public void DataMaint(TargetSite targetSite, Guid publishSetId, bool compile, bool optimize, NotificationWorker notificationWorker)
        {
            try
            {
                // An empty Guid means no publish set, and the options get a null data source;
                // getPreamble guards against that null.
                GuidDataSource dataSource = publishSetId != Guid.Empty ? new GuidDataSource(publishSetId) : null;
                PublishOptions pubOptions = new PublishOptions(dataSource)
                {
                    Verbosity = Verbosity.Normal
                };
                StringBuilder preamble = getPreamble("DATA MAINTENANCE", targetSite, pubOptions);
                this._writer.WriteLine(preamble.ToString());
                Orchestrator orch = new Orchestrator();
                // The two booleans map to separate flag pairs, e.g. compile=true and
                // optimize=false gives Compile | NoOptimize.
                DataMaintOption dataMaintOptions = (compile ? DataMaintOption.Compile : DataMaintOption.NoCompile) | (optimize ? DataMaintOption.Optimize : DataMaintOption.NoOptimize);
                run("Data Maintenance", orch, () => orch.DataMaintenance(targetSite, pubOptions, dataMaintOptions));
            }
            finally
            {
                // Unlike Publish and Unpublish, no PublishResult is returned; the status and
                // output reach the caller only through the notification.
                this._writer.Flush();
                string output = this._writer.ToString();
                string status = this.error ? "ERROR" : (this.cancelled ? "CANCELLED" : "SUCCESS");
                notificationWorker.Notify("DATA MAINTENANCE", targetSite, status, output);
            }
        }

        public void Cancel()
        {
            throw new NotImplementedException("Cancel is not yet implemented.");
        }

        /// <summary>
        /// Builds the header written above the progress table. The action string selects the lines,
        /// so callers must pass exactly "PUBLISH", "UNPUBLISH" or "DATA MAINTENANCE".
        /// </summary>
        private StringBuilder getPreamble(string publishAction, TargetSite targetSite, PublishOptions publishOptions)
        {
            MSCrmIntegration msCrmIntegration = targetSite.Integration as MSCrmIntegration;
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("Process:                    Publisher Service");
            stringBuilder.AppendLine("Action:                     " + publishAction);
            // The user line is skipped when the integration is not MSCrmIntegration, or when its
            // credential is the default network credentials.
            if (msCrmIntegration != null && msCrmIntegration.ServiceCredential != CredentialCache.DefaultNetworkCredentials)
            {
                stringBuilder.AppendLine("Publishing user:            " + msCrmIntegration.ServiceCredential.GetDomainAndUserName());
            }
            stringBuilder.AppendLine("Target site:                " + targetSite.Name);
            if (publishAction != "DATA MAINTENANCE" && msCrmIntegration != null)
            {
                stringBuilder.AppendLine("Target CRM URL:             " + msCrmIntegration.Url);
                stringBuilder.AppendLine("Target CRM organization:    " + msCrmIntegration.OrganizationName);
            }
            // Archive and series lines appear only for a data source that exposes a source path,
            // as the staged archive in Publish does.
            if (publishOptions.SourceData != null && publishOptions.SourceData.SourcePath != null)
            {
                stringBuilder.AppendLine("Data source:                Uploaded publish archive");
                stringBuilder.AppendLine("Series specification:       " + (publishOptions.SeriesList.IsAllSeries ? "All" : publishOptions.SeriesList.CreateStringList()));
            }
            if (publishAction != "DATA MAINTENANCE")
            {
                // A selective specification replaces the include and exclude lines rather than
                // appearing beside them.
                if (publishOptions.SelectivePublishOptions == null)
                {
                    stringBuilder.AppendLine("Include specification:      " + publishOptions.PublishInclude);
                    if (publishOptions.ExcludePublishOptions != null)
                    {
                        stringBuilder.AppendLine("Exclude specification:      " + publishOptions.ExcludePublishOptions);
                    }
                }
                else
                {
                    stringBuilder.AppendLine("Selective specification:    " + publishOptions.SelectivePublishOptions);
                }
                stringBuilder.AppendLine("Purge specification:        " + publishOptions.PurgeOption);
                // Stage, batch and compile settings are listed only for PUBLISH, since the other
                // two actions return earlier in this chain.
                if (publishAction != "UNPUBLISH")
                {
                    stringBuilder.AppendLine("Stage specification:        " + publishOptions.StageOption);
                    stringBuilder.AppendLine("Batch size:                 " + PublishSupportSettings.BatchSize);
                    stringBuilder.AppendLine("Compile specification:      " + publishOptions.CompileOption);
                    stringBuilder.AppendLine("Pre-compile specification:  " + publishOptions.PreCompileOption);
                    stringBuilder.AppendLine("Update server DB ref:       " + publishOptions.UpdateServerDbRef.ToString());
                    stringBuilder.AppendLine("Display coerced data:       " + publishOptions.DisplayCoercedData.ToString());
                    stringBuilder.AppendLine("Publish empty columns:      " + publishOptions.PublishEmptyColumns.ToString());
                }
            }
            stringBuilder.AppendLine("Verbosity specification:    " + publishOptions.Verbosity);
            return stringBuilder;
        }

        /// <summary>
        /// Read and written under the shared lock because feedbackHandler sets it while the
        /// orchestrator call is still running.
        /// </summary>
        private bool cancelled
        {
            get
            {
                lock (_syncObj)
                    return this._cancelled;
            }
            set
            {
                lock (_syncObj)
                    this._cancelled = value;
            }
        }

        private bool error
        {
            get
            {
                lock (_syncObj)
                    return this._error;
            }
            set
            {
                lock (_syncObj)
                    this._error = value;
            }
        }

        /// <summary>
        /// On success returns the temp folder holding the extracted files plus a copy of the
        /// archive itself. For example, archive "site.zip" is copied in as "site.zip.publish".
        /// </summary>
        private static string extractArchiveToTempFolder(ArchiveFile publishArchive, DirectoryProvisioner dirProv)
        {
            try
            {
                string tempFolder = dirProv.CreateSubDirectory();
                publishArchive.ExtractAll(tempFolder);
                string archivePath = publishArchive.ArchivePath;
                File.Copy(archivePath, Path.Combine(tempFolder, Path.GetFileName(archivePath) + ".publish"));
                return tempFolder;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, "Unable to extract publish archive.");
                // The original exception reaches only the log; callers get this fixed message
                // without the underlying cause.
                throw new InvalidOperationException("Unable to extract publish archive.");
            }
        }

        /// <summary>
        /// Reads the manifest file a second time as XML, because the selectedForPublish attributes
        /// are taken from the raw document. Each of the five sections adds its flag independently.
        /// </summary>
        private static PublishInclude getIncludeOptions(PublishManifest publishManifest, string pubManFilePath)
        {
            XPathNavigator navigatorFromFile = Common.Xml.XmlCommon.GetNavigatorFromFile(pubManFilePath);
            PublishInclude publishInclude = PublishInclude.None;
            if (isSectionIncluded(navigatorFromFile, "tables", publishManifest.TableCount))
            {
                publishInclude |= PublishInclude.Tables;
            }

            if (isSectionIncluded(navigatorFromFile, "images", publishManifest.ImageCount))
            {
                publishInclude |= PublishInclude.Images;
            }

            if (isSectionIncluded(navigatorFromFile, "compositions", publishManifest.ImageCompositionFileCount))
            {
                publishInclude |= PublishInclude.Compositions;
            }

            if (isSectionIncluded(navigatorFromFile, "templates", publishManifest.TemplateCount))
            {
                publishInclude |= PublishInclude.Templates;
            }

            if (isSectionIncluded(navigatorFromFile, "authTables", publishManifest.AuthTableCount))
            {
                publishInclude |= PublishInclude.AuthTables;
            }

            return publishInclude;
        }

        /// <summary>
        /// A non-empty selectedForPublish attribute decides on its own: "True" in any case includes
        /// the section, and any other value such as "false" or "yes" excludes it. Without one, the
        /// section is included only when its count is positive, e.g. tables with no attribute and
        /// TableCount 3 is included.
        /// </summary>
        private static bool isSectionIncluded(XPathNavigator navManifestRoot, string nodeName, int sectionCount)
        {
            string attributeValue = Common.Xml.XmlCommon.GetAttributeValue(navManifestRoot.SelectSingleNode("//publishManifest/" + nodeName), "selectedForPublish", string.Empty);
            if (attributeValue.Length > 0)
            {
                return string.Compare(attributeValue, bool.TrueString, StringComparison.InvariantCultureIgnoreCase) == 0;
            }

            return sectionCount > 0;
        }

        private void run(string activity, Orchestrator orch, Func<OrchestratorResult> fn)
        {
            // Subscribed only for the duration of this call and removed in finally, so the
            // orchestrator does not keep reporting into this worker after run returns.
            orch.OrchestratorFeedback += this.feedbackHandler;
            string errorMessage = null;

            try
            {
                writeOutputHeader();
                // Taken after the header is written, so the timestamps in the table start near
                // zero.
                this._startTimestamp = DateTime.Now.Ticks;
                OrchestratorResult orchestratorResult = fn();
                // A non-success result sets neither flag; the final status depends only on whether
                // an error was reported or cancellation was requested.
                Console.WriteLine(orchestratorResult == OrchestratorResult.Success ? "Operation completed." : "Operation interrupted.");
            }
            catch (ConfigurationErrorsException ex)
            {
                errorMessage = ex.Message;
            }
            catch (PublishException ex)
            {
                errorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                // Exceptions not already expected get the full ToString, including the stack
                // trace; configuration and publish errors keep only their message.
                errorMessage = ex.ToString();
            }
            finally
            {
                if (errorMessage != null)
                    this.reportError(errorMessage);
                orch.OrchestratorFeedback -= this.feedbackHandler;
                // The footer is written even on failure and comes after the error line, so the
                // report always ends with timing information.
                logAndNotify(activity, errorMessage);
            }
        }

        private static void writeOutputHeader()
        {
            // The column widths here match the {0,-17} and {1,9} formats used in feedbackHandler.
            Console.WriteLine("\r\n\r\nPublisher         Timestamp Message\r\n================= ========= ================================");
        }

        private void feedbackHandler(object sender, PublishEventArgs e)
        {
            // An error writes two lines, the exception message and then the event message, both
            // stamped with milliseconds since start.
            if (PublishEventType.ProcessError == e.EventType)
            {
                Console.WriteLine("{0,-17} {1,9} ERROR: {2}", e.SourcePublisher, this.getTimeDiff(), e.Exception.Message);
                Console.WriteLine("{0,-17} {1,9} {2}", e.SourcePublisher, this.getTimeDiff(), e.Message);
                if (this._failOnError)
                {
                    this.cancelled = true;
                }
            }
            else if (!(PublishEventType.ProcessSuccess == e.EventType) && !(PublishEventType.ProcessSkipped == e.EventType))
            {
                Console.WriteLine("{0,-17} {1,9} {2}", e.SourcePublisher, this.getTimeDiff(), e.Message);
            }

            // Once cancelled is set, every later event is also marked Cancel, not only the one
            // that caused the error.
            if (!this.cancelled)
                return;
            Console.WriteLine("{0,-17} {1,9} CANCELLING", e.SourcePublisher, this.getTimeDiff());
            e.Cancel = true;
        }

        /// <summary>
        /// Zero hours and zero minutes are left out, and days are dropped because ts.Hours runs
        /// only 0–23. For example, 90,500 ms gives "1 minutes 30.500 seconds".
        /// </summary>
        private static string getElapsedTimeString(TimeSpan ts)
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (ts.Hours > 0)
            {
                stringBuilder.Append(ts.Hours.ToString() + " hours ");
            }

            if (ts.Minutes > 0)
            {
                stringBuilder.Append(ts.Minutes.ToString() + " minutes ");
            }
            stringBuilder.AppendFormat("{0}.{1:000} seconds", ts.Seconds, ts.Milliseconds);
            return stringBuilder.ToString();
        }

        private long getTimeDiff()
        {
            // Converts elapsed ticks to milliseconds by dividing by 10,000, e.g. 25,000,000 ticks
            // gives 2500.
            return (DateTime.Now.Ticks - this._startTimestamp) / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Writes to the redirected console so the message lands in the report. Setting the error
        /// flag is what makes the final status ERROR.
        /// </summary>
        private void reportError(string message)
        {
            Console.WriteLine(message);
            Log.WriteError(message);
            this.error = true;
        }

        private void logAndNotify(string activity, string errorMessage)
        {
            // Rebuilds the start time from its tick count, which works because the ticks came from
            // DateTime.Now and so share its local time basis.
            DateTime started = new DateTime(this._startTimestamp);
            DateTime now = DateTime.Now;
            Console.WriteLine(SEPARATOR);
            Console.WriteLine(string.Format("Started:                    {0}", started));
            Console.WriteLine(string.Format("Ended:                      {0}", now));
            Console.WriteLine(string.Format("Elapsed:                    {0}", getElapsedTimeString(now - started)));
            if (errorMessage != null)
            {
                Console.WriteLine();
                // Repeats the error below the timing lines; reportError has already written it
                // once above the footer.
                Console.WriteLine("Error: " + errorMessage);
            }
        }
    }
}
