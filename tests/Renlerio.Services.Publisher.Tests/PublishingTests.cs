using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;

using Renlerio.Services.Publisher.Contracts;
using Xunit;

namespace Renlerio.Services.Publisher.Tests
{
    /// <summary>
    /// Joining the "Service" collection shares one ServiceFixture with TargetSiteTests, and xUnit
    /// does not run tests of one collection in parallel, so the on-disk edits of the two classes
    /// cannot interleave.
    /// </summary>
    [Collection("Service")]
    public sealed class PublishingTests : IDisposable
    {
        private readonly ServiceFixture _fixture;

        public PublishingTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// xUnit builds a new instance per test and disposes it afterwards, so this runs after
        /// every test and undoes the SMTP switch even when the test that flips it fails its
        /// assertion.
        /// </summary>
        public void Dispose()
        {
            _fixture.RestoreSite();
            // When the flag is already off the Replace finds nothing and the file is written back
            // unchanged.
            File.WriteAllText(_fixture.StandInDataPath, File.ReadAllText(_fixture.StandInDataPath).Replace("\"smtp-Enabled\" value=\"true\"", "\"smtp-Enabled\" value=\"false\""));
        }

        /// <summary>
        /// The default sections declare three tables and two templates, which match the two default
        /// archive entries in publish; sourceDatabase and publishedBy are what the first test reads
        /// back from GetPublishedInfo.
        /// </summary>
        private static string manifest(Guid id, string sections = "<tables count='3'/><templates count='2'/>") =>
            $"<publishManifest id='{id}' name='Set {id:N}' sourceDatabase='RenlerioDev' publishedBy='CONTOSO\\jsmith' publishedFrom='BUILD01'>{sections}</publishManifest>";

        /// <summary>
        /// The recipient is listed twice plus a blank entry, and the tests still expect exactly one
        /// mail per address through MailsTo(...).Single(), so every publish also checks how
        /// duplicates and blanks are handled. With no files given, the archive holds
        /// tables/items.xml and templates/t.xml.
        /// </summary>
        private PublishResult publish(Guid id, string recipient, bool purge = false, string sections = "<tables count='3'/><templates count='2'/>", params string[] files) =>
            _fixture.Service.PublishSynchronous(new PublishParameters
            {
                PublishArchive = ServiceFixture.Archive(manifest(id, sections), files.Length > 0 ? files : new[] { "tables/items.xml", "templates/t.xml" }),
                NotificationRecipients = new[] { recipient, " ", recipient },
                PurgeAll = purge
            });

        /// <summary>
        /// Returns null when the set is not listed; SingleOrDefault throws if the same id appears
        /// twice.
        /// </summary>
        private PublishedData published(Guid id) =>
            _fixture.Service.GetPublishedInfo(new GetPublishedInfoParameters()).PublishedData.SingleOrDefault(p => p.PublishSetId == id);

        /// <summary>
        /// Notifications go to a fixed address that no test reads, so the unpublish tests never
        /// wait for mail.
        /// </summary>
        private UnpublishParameters unpublish(Guid id, bool purge = false) =>
            new UnpublishParameters { PublishSetId = id, PurgeAll = purge, NotificationRecipients = new[] { "unpublish@test.example" } };

        [Fact]
        public void PublishSynchronous_PublishesTheArchiveIntoTheSiteDatabaseAndMailsTheResult()
        {
            var to = ServiceFixture.NewRecipient();
            var id = Guid.NewGuid();
            // Images are marked not selected and templates have count 0 but are selected, and the
            // expected include specification lists Tables and Templates, so inclusion follows the
            // selection flag rather than the count.
            var result = publish(id, to, sections: "<tables count='3'/><images count='4' selectedForPublish='false'/><templates count='0' selectedForPublish='true'/>" +
                                                                    "<license key='ABCD-1234' licensedTo='Contoso Ltd' userCount='25' sku='Enterprise'/>");

            Assert.Equal(PublishStatus.Success, result.PublishStatus);
            Assert.Contains("Include specification:      Tables, Templates", result.Message);
            Assert.Contains("Published 3 tables.", result.Message);
            Assert.Contains("Operation completed.", result.Message);
            var set = published(id);
            Assert.Equal("RenlerioDev", set.SourceDbName);
            Assert.Equal("CONTOSO\\jsmith", set.PublishedBy);
            // The license element in the manifest is what GetPublishedInfo returns as the licence
            // holder.
            Assert.Equal("Contoso Ltd", _fixture.Service.GetPublishedInfo(new GetPublishedInfoParameters()).LicenseInfo.LicensedTo);
            var mail = _fixture.MailsTo(to).Single();
            Assert.Contains("Subject: SUCCESS: Renlerio Publisher PUBLISH execution results - Sample", mail);
            // Carriage returns are stripped so the header check holds whatever line endings the
            // sink writes.
            Assert.Contains($"To: {to}\n", mail.Replace("\r", ""));
            // The plain endpoint has customer improvement off, so the improvement copy must not be
            // sent; Notification_IsCopiedToTheImprovementAddressWhenCustomerImprovementIsOn checks
            // the opposite case.
            Assert.DoesNotContain("notify@improvement.example", mail);
        }

        [Fact]
        public void PublishSynchronous_WithPurgeAllRemovesEveryPublishSetFirst()
        {
            var to = ServiceFixture.NewRecipient();
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            publish(first, to);

            Assert.Equal(PublishStatus.Success, publish(second, to, purge: true).PublishStatus);

            // Sets left by earlier tests are also still published, so a list of only the second id
            // shows the purge removed every set, not just the first.
            Assert.Equal(new[] { second }, _fixture.Service.GetPublishedInfo(new GetPublishedInfoParameters()).PublishedData.Select(p => p.PublishSetId));
        }

        [Fact]
        public void PublishSynchronous_IsCancelledOnAnEngineErrorEvent()
        {
            var to = ServiceFixture.NewRecipient();
            var id = Guid.NewGuid();
            // The manifest still declares templates but the archive lacks their entry; that is the
            // only difference from a successful publish.
            var result = publish(id, to, files: "tables/items.xml");

            Assert.Equal(PublishStatus.Cancelled, result.PublishStatus);
            Assert.Contains("CANCELLING", result.Message);
            Assert.Null(published(id));
            Assert.Contains("Subject: CANCELLED:", _fixture.MailsTo(to).Single());
        }

        [Fact]
        public void PublishSynchronous_ReportsAnEngineExceptionOrABadManifestAsAnError()
        {
            var to = ServiceFixture.NewRecipient();
            // Called directly because the helper always puts an id in the manifest; a missing id
            // gives Failed, which is distinct from Error, yet still mails an ERROR subject.
            var noId = _fixture.Service.PublishSynchronous(new PublishParameters { PublishArchive = ServiceFixture.Archive("<publishManifest name='No id'/>"), NotificationRecipients = new[] { to } });
            Assert.Equal(PublishStatus.Failed, noId.PublishStatus);
            Assert.Contains("Subject: ERROR:", _fixture.MailsTo(to).Single());
            // Port 1 makes the site database unreachable, so the next publish fails with an
            // exception and reports Error; Dispose restores the site.
            _fixture.ChangeSite("databaseServer=\"127.0.0.1,13306\"", "databaseServer=\"127.0.0.1,1\"");

            var result = publish(Guid.NewGuid(), to);

            Assert.Equal(PublishStatus.Error, result.PublishStatus);
            Assert.Contains("Error: ", result.Message);
        }

        [Fact]
        public void Publish_QueuesTheRequestAndPublishesInTheBackground()
        {
            var to = ServiceFixture.NewRecipient();
            var id = Guid.NewGuid();
            var status = _fixture.Service.Publish(new PublishParameters
            {
                PublishArchive = ServiceFixture.Archive(manifest(id), "tables/items.xml", "templates/t.xml"),
                NotificationRecipients = new[] { to }
            });

            // Publish returns once the request is queued; MailsTo polls up to 30 times at 500 ms
            // (15 s) for the background run's mail, and only after that is the set checked.
            Assert.True(status.QueuePosition >= 1);
            Assert.Contains("SUCCESS", _fixture.MailsTo(to).Single());
            Assert.NotNull(published(id));
        }

        [Fact]
        public void Publish_WithoutRecipientsIsRefused()
        {
            var parameters = new PublishParameters { PublishArchive = ServiceFixture.Archive(manifest(Guid.NewGuid())), NotificationRecipients = new string[0] };

            Assert.Contains("notification recipient", Assert.ThrowsAny<FaultException>(() => _fixture.Service.Publish(parameters)).Message);
        }

        [Fact]
        public void UnpublishSynchronous_RemovesThePublishSetAndReportsOneThatIsNotPublished()
        {
            var to = ServiceFixture.NewRecipient();
            var id = Guid.NewGuid();
            publish(id, to);

            Assert.Equal(PublishStatus.Success, _fixture.Service.UnpublishSynchronous(unpublish(id)).PublishStatus);
            Assert.Null(published(id));

            // Unpublishing an id that is no longer published returns Error in the result instead
            // of raising a fault.
            var again = _fixture.Service.UnpublishSynchronous(unpublish(id));
            Assert.Equal(PublishStatus.Error, again.PublishStatus);
            Assert.Contains("is not published", again.Message);
        }

        [Fact]
        public void Unpublish_QueuesAPurgeOfEveryPublishSetAndRefusesAnEmptyIdWithoutIt()
        {
            var to = ServiceFixture.NewRecipient();
            publish(Guid.NewGuid(), to);

            // Guid.Empty is refused unless PurgeAll is set, in which case the request is queued.
            Assert.Contains("Invalid PublishSetId", Assert.ThrowsAny<FaultException>(() => _fixture.Service.Unpublish(unpublish(Guid.Empty))).Message);
            Assert.True(_fixture.Service.Unpublish(unpublish(Guid.Empty, purge: true)).QueuePosition >= 1);

            // The purge runs in the background, so this polls up to 20 times at 500 ms (10 s) for
            // the list to empty before asserting.
            for (var i = 0; i < 20 && _fixture.Service.GetPublishedInfo(new GetPublishedInfoParameters()).PublishedData.Length > 0; i++) Thread.Sleep(500);
            Assert.Empty(_fixture.Service.GetPublishedInfo(new GetPublishedInfoParameters()).PublishedData);
        }

        [Fact]
        public void DataMaint_CompilesThePublishSetAndMailsTheResult()
        {
            var to = ServiceFixture.NewRecipient();
            var id = Guid.NewGuid();
            publish(id, to);
            // A freshly published set reports PublishRequired; the compile run is expected to
            // clear it.
            Assert.True(published(id).PublishRequired);

            _fixture.Service.DataMaint(new DataMaintParameters { PublishSetId = id, Compile = true, NotificationRecipients = new[] { to } });

            // Waits for two mails, the publish one and the maintenance one, and joins them so the
            // subject may be in either.
            Assert.Contains("Subject: SUCCESS: Renlerio Publisher DATA MAINTENANCE execution results - Sample", string.Join("", _fixture.MailsTo(to, 2)));
            Assert.False(published(id).PublishRequired);
            // No maintenance flag is set, so the request is refused with a fault.
            var nothing = new DataMaintParameters { PublishSetId = id, NotificationRecipients = new[] { to } };
            Assert.Contains("No data maintenance", Assert.ThrowsAny<FaultException>(() => _fixture.Service.DataMaint(nothing)).Message);
        }

        [Fact]
        public void GetPublishedInfoAndPublishing_MapTheCrmOrganizationThroughTheConfigDatabase()
        {
            var to = ServiceFixture.NewRecipient();
            var id = Guid.NewGuid();
            // With the site database pointed at Renlerio_CONFIG, the service is expected to look
            // the organisation up there and report renlerio_sample as the database name.
            _fixture.ChangeSite("database=\"renlerio_sample\"", "database=\"Renlerio_CONFIG\"");
            Assert.Equal("renlerio_sample", _fixture.Service.GetPublishedInfo(new GetPublishedInfoParameters()).DatabaseName);
            Assert.Equal(PublishStatus.Success, publish(id, to).PublishStatus);
            Assert.NotNull(published(id));

            // An organisation name the config database does not know makes GetPublishedInfo fault
            // and a publish return Error, both naming it.
            _fixture.ChangeSite("OrganizationName=\"SampleOrg\"", "OrganizationName=\"NoSuchOrg\"");
            Assert.Contains("NoSuchOrg", Assert.ThrowsAny<FaultException>(() => _fixture.Service.GetPublishedInfo(new GetPublishedInfoParameters())).Message);
            var failed = publish(Guid.NewGuid(), to);
            Assert.Equal(PublishStatus.Error, failed.PublishStatus);
            Assert.Contains("NoSuchOrg", failed.Message);
        }

        [Fact]
        public void Notification_IsCopiedToTheImprovementAddressWhenCustomerImprovementIsOn()
        {
            var to = ServiceFixture.NewRecipient();
            // StrictService has anonymous access off and customer improvement on, so the
            // parameters carry encrypted credentials set through ServiceFixture.As.
            var result = _fixture.StrictService.PublishSynchronous(ServiceFixture.As(new PublishParameters
            {
                PublishArchive = ServiceFixture.Archive(manifest(Guid.NewGuid()), "tables/items.xml", "templates/t.xml"),
                NotificationRecipients = new[] { to }
            }, "CONTOSO\\publisher", "Publisher#1"));

            Assert.Equal(PublishStatus.Success, result.PublishStatus);
            // The sink's X-RcptTo header line must name both the test recipient and the
            // improvement address.
            var rcptTo = _fixture.MailsTo(to).Single().Split('\n').Single(line => line.StartsWith("X-RcptTo:"));
            Assert.Contains(to, rcptTo);
            Assert.Contains("notify@improvement.example", rcptTo);
        }

        [Fact]
        public void Notification_UsesTheCrmSmtpSettingsWhenTheyAreEnabled()
        {
            var to = ServiceFixture.NewRecipient();
            File.WriteAllText(_fixture.StandInDataPath, File.ReadAllText(_fixture.StandInDataPath).Replace("\"smtp-Enabled\" value=\"false\"", "\"smtp-Enabled\" value=\"true\""));

            publish(Guid.NewGuid(), to);

            // The sender address must come from the enabled SMTP settings.
            Assert.Contains("From: publisher@contoso.example", _fixture.MailsTo(to).Single());
        }
    }
}
