using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;

using Renlerio.Common.Utility;
using Renlerio.Services.Publisher.Contracts;
using Xunit;

namespace Renlerio.Services.Publisher.Tests
{
    /// <summary>
    /// A WCF client of the hosted service that `run.sh test` starts (nginx + fastcgi-mono-server4, MariaDB, the mail sink).
    /// The service cannot run in the test process: under Mono, appSettings vanish there once QueueWorker registers with the host.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        private readonly ChannelFactory<IPublish> _factory;
        private readonly ChannelFactory<IPublish> _strictFactory;
        private readonly string _originalTargetSites;

        public ServiceFixture()
        {
            // These variables are set by `./run.sh test`. Without PUBLISHER_SITE the fixture fails
            // at once.
            SitePath = Environment.GetEnvironmentVariable("PUBLISHER_SITE") ?? throw new InvalidOperationException("Run the tests with: ./run.sh test");
            MailDir = Environment.GetEnvironmentVariable("PUBLISHER_MAILDIR");
            // 104857600 bytes is 100 MiB. The same limit is applied to array and string quotas so
            // that file contents and archives fit.
            var binding = new BasicHttpBinding { TransferMode = TransferMode.Streamed, MaxReceivedMessageSize = 104857600, SendTimeout = TimeSpan.FromMinutes(2) };
            binding.ReaderQuotas.MaxArrayLength = binding.ReaderQuotas.MaxStringContentLength = 104857600;
            _factory = new ChannelFactory<IPublish>(binding, new EndpointAddress(Environment.GetEnvironmentVariable("PUBLISHER_URL")));
            _strictFactory = new ChannelFactory<IPublish>(binding, new EndpointAddress(Environment.GetEnvironmentVariable("PUBLISHER_STRICT_URL")));
            // Kept so that RestoreSite and UseIntegration always start from the unchanged file.
            _originalTargetSites = File.ReadAllText(TargetSitesPath);
        }

        public string SitePath { get; }

        public string MailDir { get; }

        public string TargetSitesPath => Path.Combine(SitePath, "App_Data", "TargetSites.xml");

        public string StandInDataPath => Path.Combine(SitePath, "App_Data", "StandInAccounts.xml");

        public string ConfiguratorRoot => Path.Combine(SitePath, "..", "Configurator");

        /// <summary>
        /// Each get creates a new channel.
        /// </summary>
        public IPublish Service => _factory.CreateChannel();

        /// <summary>The same site served with AllowAnonymousAccess false and CustomerImprovement true.</summary>
        public IPublish StrictService => _strictFactory.CreateChannel();

        /// <summary>Rewrites the sample site, `to` in place of `from` (the service reads the file on every call).</summary>
        public void ChangeSite(string from, string to)
        {
            var sites = File.ReadAllText(TargetSitesPath);
            // Asserting that the text is present keeps a replace that matches nothing from passing
            // silently.
            Assert.Contains(from, sites);
            File.WriteAllText(TargetSitesPath, sites.Replace(from, to));
        }

        /// <summary>Gives the sample site another integration element.</summary>
        public void UseIntegration(string integration)
        {
            // This starts from the original file, so earlier ChangeSite edits are dropped. The
            // pattern matches a self-closing integration element.
            File.WriteAllText(TargetSitesPath, Regex.Replace(_originalTargetSites, "<integration[^>]*/>", integration));
        }

        public void RestoreSite() => File.WriteAllText(TargetSitesPath, _originalTargetSites);

        public static T As<T>(T parameters, string user, string password) where T : ParametersBase
        {
            parameters.ServiceAccountUserName = StringEncryptor.Encrypt(user);
            parameters.ServiceAccountPassword = StringEncryptor.Encrypt(password);
            return parameters;
        }

        /// <summary>A publish archive: a zip holding PublishManifest.xml and the given files.</summary>
        public static Stream Archive(string manifest, params string[] files)
        {
            var stream = new MemoryStream();
            // leaveOpen keeps the stream usable after the zip is disposed, which writes the
            // central directory. Position is then reset so the service reads from the start.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var entry in new[] { "PublishManifest.xml" }.Concat(files))
                    using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                        writer.Write(entry == "PublishManifest.xml" ? manifest : "<data />");
            }
            stream.Position = 0;
            return stream;
        }

        /// <summary>An address of its own for each test, so that its mails are told from earlier ones.</summary>
        public static string NewRecipient() => Guid.NewGuid().ToString("N") + "@test.example";

        /// <summary>The messages the mail sink received for a recipient, waiting a while for the first.</summary>
        public string[] MailsTo(string recipient, int atLeast = 1)
        {
            string[] mails = new string[0];
            // Up to 30 tries are made, each followed by a 500 ms wait, so the wait lasts about 15
            // s at most.
            for (var i = 0; i < 30 && mails.Length < atLeast; i++, Thread.Sleep(500))
            {
                // Delivered mails sit in the maildir "new" folder. They are matched on the
                // recipient text, which is why each test uses its own address.
                var folder = Path.Combine(MailDir, "new");
                mails = Directory.Exists(folder)
                    ? Directory.GetFiles(folder).Select(File.ReadAllText).Where(m => m.Contains(recipient)).ToArray()
                    : new string[0];
            }
            return mails;
        }

        public void Dispose()
        {
            RestoreSite();
            _factory.Abort();
            _strictFactory.Abort();
        }
    }

    /// <summary>
    /// One ServiceFixture is shared by all classes in the "Service" collection, and xUnit runs
    /// those classes one at a time. The file rewrites depend on this.
    /// </summary>
    [CollectionDefinition("Service")]
    public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
