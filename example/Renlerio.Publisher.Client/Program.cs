/*
 * Command-line client for the IPublish service. run splits the arguments into a URL, a command
 * name, further positionals, -- flags and a user and password, then opens one channel over a
 * streamed BasicHttpBinding and maps the command onto one operation. Every request except the
 * parameterless GetIntegrationInfo first passes through the local credentials function. Byte
 * results from GetLogs and DownloadFiles are written to local files, and then print dumps the
 * answer by reflection. Exit code 0 means success, 1 a service fault or communication failure and
 * 2 a usage error, and the factory is aborted on every way out of run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;

using Renlerio.Common.Utility;
using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Publisher.Client
{
    /// <summary>Calls a hosted Publisher Service: one command per IPublish operation; the answer is printed.</summary>
    internal static class Program
    {
        /// <summary>
        /// Written to standard error when there are too few positionals, when the command is
        /// unknown, and when an IndexOutOfRangeException reaches Main.
        /// </summary>
        private const string Usage =
            "usage: Renlerio.Publisher.Client.exe URL COMMAND [ARGS] [--user DOMAIN\\user --password PW] [--integrated]\n" +
            "  VerifyTargetSite | GetIntegrationInfo | GetPublishedInfo | ClearLogs | GetConfigs\n" +
            "  Publish|PublishSynchronous ARCHIVE.zip RECIPIENT[,RECIPIENT] [--purge]\n" +
            "  Unpublish|UnpublishSynchronous PUBLISHSETID|- RECIPIENT[,RECIPIENT] [--purge]\n" +
            "  DataMaint PUBLISHSETID|- RECIPIENT[,RECIPIENT] [--compile] [--optimize]\n" +
            "  GetLogs OUT.zip | SaveConfig NAME LOCALFILE | GetDirectoryEntry ROOTDIR FILTER(*.dll;*.config) | FileExists PATH\n" +
            "  UploadFile PATH LOCALFILE EXTENSIONS(.js;.css) | GetAvailableFiles [--delete]\n" +
            "  DownloadFiles OUTDIR SUBPATH/NAME... | DeleteFiles SUBPATH/NAME... | UploadFiles SUBPATH/NAME=LOCALFILE...";

        /// <summary>Too few arguments: the usage, exit 2. No service at the URL: one line, exit 1.</summary>
        private static int Main(string[] args)
        {
            try
            {
                return run(args);
            }
            catch (IndexOutOfRangeException)
            {
                // Index errors land here and get the usage text: a missing a[0], a[1] or a[2], a
                // --user or --password with nothing after it, or an UploadFiles argument without
                // '='.
                Console.Error.WriteLine(Usage);
                return 2;
            }
            catch (CommunicationException ex)
            {
                // FaultException also derives from CommunicationException, but run catches it
                // first, so this handler only sees transport failures such as an unreachable
                // endpoint; GetBaseException gives the innermost message.
                Console.Error.WriteLine("ERROR: " + ex.GetBaseException().Message);
                return 1;
            }
        }

        private static int run(string[] args)
        {
            var flags = new HashSet<string>(args.Where(a => a.StartsWith("--") && a != "--user" && a != "--password"));
            var positional = new List<string>();
            string user = null, password = null;
            for (var i = 0; i < args.Length; i++)
            {
                // ++i takes the next argument as the value, so that argument is not also collected
                // as a positional.
                if (args[i] == "--user") user = args[++i];
                else if (args[i] == "--password") password = args[++i];
                else if (!args[i].StartsWith("--")) positional.Add(args[i]);
            }
            // Only the URL and the command are checked here; per-command arguments are checked
            // just by indexing into a.
            if (positional.Count < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // Streamed transfer lets the archive and log Streams flow without full buffering; a
            // received message is capped at 104857600 bytes (100 × 1024 × 1024), and each send or
            // receive may take ten minutes.
            var binding = new BasicHttpBinding { TransferMode = TransferMode.Streamed, MaxReceivedMessageSize = 104857600, SendTimeout = TimeSpan.FromMinutes(10), ReceiveTimeout = TimeSpan.FromMinutes(10) };
            // The reader quotas are raised to the same size, so large byte[] file contents and
            // config strings are not rejected by the default limits.
            binding.ReaderQuotas.MaxArrayLength = binding.ReaderQuotas.MaxStringContentLength = 104857600;
            var factory = new ChannelFactory<IPublish>(binding, new EndpointAddress(positional[0]));
            var service = factory.CreateChannel();
            // a holds what follows the URL and the command, so a[0] is the command's first
            // argument.
            var a = positional.Skip(2).ToArray();

            // Sets the shared credential headers on any request type and returns the same object,
            // so it can wrap a constructor inline. The user and password are passed to
            // StringEncryptor.Encrypt as they are, even when --user or --password was not given.
            T credentials<T>(T parameters) where T : ParametersBase
            {
                parameters.ServiceAccountUserName = StringEncryptor.Encrypt(user);
                parameters.ServiceAccountPassword = StringEncryptor.Encrypt(password);
                parameters.UseIntegratedCredentials = flags.Contains("--integrated");
                return parameters;
            }
            // A lone '-' stands for Guid.Empty; any other text must parse as a GUID.
            Guid publishSetId(string text) => text == "-" ? Guid.Empty : Guid.Parse(text);
            // Splits on commas without trimming, so 'r1, r2' gives 'r1' and ' r2' with a leading
            // space.
            string[] recipients(string text) => text.Split(',');

            try
            {
                object answer = null;
                // Command names must match exactly, including case; anything else goes to the
                // default branch.
                switch (positional[1])
                {
                    case "VerifyTargetSite": answer = service.VerifyTargetSite(credentials(new VerifyTargetSiteParameters())); break;
                    case "GetIntegrationInfo": answer = service.GetIntegrationInfo(); break;
                    case "GetPublishedInfo": answer = service.GetPublishedInfo(credentials(new GetPublishedInfoParameters())); break;
                    case "Publish":
                    case "PublishSynchronous":
                        // The file stays open until the call returns, because streamed transfer
                        // reads the archive while the request is being sent.
                        using (var archive = File.OpenRead(a[0]))
                        {
                            var parameters = credentials(new PublishParameters { PublishArchive = archive, NotificationRecipients = recipients(a[1]), PurgeAll = flags.Contains("--purge") });
                            // Both commands share one request; the object cast gives the
                            // conditional a common type for OperationStatus and PublishResult.
                            answer = positional[1] == "Publish" ? (object)service.Publish(parameters) : service.PublishSynchronous(parameters);
                        }
                        break;
                    case "Unpublish":
                    case "UnpublishSynchronous":
                        var unpublish = credentials(new UnpublishParameters { PublishSetId = publishSetId(a[0]), NotificationRecipients = recipients(a[1]), PurgeAll = flags.Contains("--purge") });
                        answer = positional[1] == "Unpublish" ? (object)service.Unpublish(unpublish) : service.UnpublishSynchronous(unpublish);
                        break;
                    case "DataMaint":
                        answer = service.DataMaint(credentials(new DataMaintParameters { PublishSetId = publishSetId(a[0]), NotificationRecipients = recipients(a[1]), Compile = flags.Contains("--compile"), Optimize = flags.Contains("--optimize") }));
                        break;
                    case "GetLogs":
                        var logs = service.GetLogs(credentials(new LogParameters()));
                        // The Logs stream is copied to OUT.zip while the channel is still open;
                        // the printed answer then holds only the two header values and the path.
                        using (var file = File.Create(a[0])) logs.Logs.CopyTo(file);
                        answer = new { logs.LogFileCount, logs.Length, SavedTo = a[0] };
                        break;
                    // Void operations leave answer null, which prints as OK.
                    case "ClearLogs": service.ClearLogs(credentials(new LogParameters())); break;
                    case "GetConfigs": answer = service.GetConfigs(credentials(new GetConfigsParameters())); break;
                    case "SaveConfig": service.SaveConfig(credentials(new SaveConfigParameters { Config = new ConfigInfo { Name = a[0], Contents = File.ReadAllText(a[1]) } })); break;
                    case "GetDirectoryEntry":
                        // The filter text is sent unchanged under the single key 'files', for
                        // example '*.dll;*.config'.
                        answer = service.GetDirectoryEntry(credentials(new GetDirectoryEntryParameters { RootDirectory = a[0], Filters = new Dictionary<string, string> { { "files", a[1] } } }));
                        break;
                    case "FileExists": answer = service.FileExists(credentials(new GetFileExistsParameters { File = a[0] })); break;
                    case "UploadFile":
                        // EXTENSIONS is split on ';', so '.js;.css' becomes two entries.
                        service.UploadFile(credentials(new UploadFileParameters { FileInfo = new NewFileInfo { File = a[0], Contents = File.ReadAllBytes(a[1]), Extensions = a[2].Split(';') } }));
                        break;
                    case "GetAvailableFiles": answer = service.GetAvailableFiles(credentials(new GetAvailableFilesParameters { RequestingDelete = flags.Contains("--delete") })); break;
                    case "DownloadFiles":
                        var downloaded = service.DownloadFiles(credentials(new DownloadFilesParameters { Files = a.Skip(1).ToArray() }));
                        // Each returned name is combined with OUTDIR. File.WriteAllBytes does not
                        // create folders, so any subpath in info.File needs an existing folder
                        // under OUTDIR.
                        foreach (var info in downloaded.FileInfos) File.WriteAllBytes(Path.Combine(a[0], info.File), info.Contents);
                        answer = downloaded;
                        break;
                    case "DeleteFiles": service.DeleteFiles(credentials(new DeleteFilesParameters { Files = a })); break;
                    case "UploadFiles":
                        // Each argument is split on '='. 'Custom/site.js=local.js' sends File
                        // 'Custom/site.js' with the bytes of local.js; an argument without '='
                        // makes p[1] out of range.
                        var infos = a.Select(f => f.Split('=')).Select(p => new NewFileInfo { File = p[0], Contents = File.ReadAllBytes(p[1]) }).ToArray();
                        service.UploadFiles(credentials(new UploadFilesParameters { FileInfos = infos }));
                        break;
                    default:
                        // The finally block still aborts the factory before this exit with 2.
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
                print(answer ?? "OK", string.Empty);
                return 0;
            }
            catch (FaultException ex)
            {
                // Faults returned by the service are caught here, so they never reach the
                // CommunicationException handler in Main.
                Console.Error.WriteLine("FAULT: " + ex.Message);
                return 1;
            }
            finally
            {
                // Abort drops the factory and its channel without a close exchange, on the
                // success, fault, usage and exception paths alike.
                factory.Abort();
            }
        }

        /// <summary>
        /// Prints scalars on the current line and byte arrays as their length only. Other
        /// collections print one '- ' line per item; other objects print each public property as
        /// 'Name: value', with each nested level indented two more spaces.
        /// </summary>
        private static void print(object value, string indent)
        {
            // string is tested before IEnumerable because a string is also a sequence of
            // characters; a null value prints an empty line.
            if (value == null || value is string || value.GetType().IsPrimitive || value is Guid || value is DateTime || value is Enum)
            {
                Console.WriteLine(value);
                return;
            }
            // Tested before IEnumerable so that file contents show as, for example, '2048 bytes'
            // rather than one line per byte.
            if (value is byte[] bytes)
            {
                Console.WriteLine(bytes.Length + " bytes");
                return;
            }
            if (value is IEnumerable items)
            {
                Console.WriteLine();
                foreach (var item in items)
                {
                    Console.Write(indent + "- ");
                    print(item, indent + "  ");
                }
                return;
            }
            // A nested object starts on a fresh line after its 'Name: ' label; at top level, where
            // indent is empty, the first property stays on the first line.
            if (indent.Length > 0) Console.WriteLine();
            foreach (var property in value.GetType().GetProperties())
            {
                Console.Write(indent + property.Name + ": ");
                print(property.GetValue(value), indent + "  ");
            }
        }
    }
}
