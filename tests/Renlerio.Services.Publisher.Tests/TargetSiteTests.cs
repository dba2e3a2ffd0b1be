/*
 * Checks how the service reads the sample site's target configuration: which integration it
 * reports, whether it reaches the site database, and how it validates service-account credentials
 * for each integration type. Each constant is an integration element that UseIntegration puts into
 * TargetSites.xml in place of the site's own, and Dispose restores the original file after each
 * test. Credentials go through ServiceFixture.As, which encrypts them, and the tests expect faults
 * for wrong, half-empty, unencrypted, integrated or missing credentials.
 */
using System;
using System.ServiceModel;

using Renlerio.Services.Publisher.Contracts;
using Xunit;

namespace Renlerio.Services.Publisher.Tests
{
    /// <summary>
    /// Shares the fixture with PublishingTests and runs one test at a time with it, since both
    /// rewrite TargetSites.xml.
    /// </summary>
    [Collection("Service")]
    public sealed class TargetSiteTests : IDisposable
    {
        /// <summary>
        /// Each constant replaces the site's integration element whole; the identifying attribute
        /// is the value GetIntegrationInfo is expected to return.
        /// </summary>
        private const string Crm = "<integration type='MSCrm' Url='http://crm/SampleOrg' OrganizationName='SampleOrg' CrmVersion='Crm2016'/>";
        private const string NavBasic = "<integration type='MSNav' Url='http://nav/' CompanyName='CRONUS' NavVersion='Nav2018'/>";
        private const string NavOAuth = "<integration type='MSNav' Url='http://nav/' CompanyName='CRONUS' OnlineAuthType='OAUTH2' OAuthClientId='client' OAuthAuthorityUri='http://login/' OAuthResourceUri='http://nav/'/>";
        /// <summary>
        /// Only Ax2012 carries a net.tcp port, which the integration info returns as
        /// MSAxNetTcpPort.
        /// </summary>
        private const string Ax2012 = "<integration type='MSAxapta' Url='net.tcp://ax/' Version='v2012' NetTcpEndpointPort='8201'/>";
        private const string Ax7 = "<integration type='MSAxapta' Url='https://ax7/' Version='v365Ax7'/>";
        private const string NetSuite = "<integration type='NetSuite' Account='TSTDRV1' IsSandbox='true'/>";
        private const string Salesforce = "<integration type='Salesforce' VersionString='45.0' AppId='app'/>";
        /// <summary>
        /// Custom has no attributes, so its theory row passes a null detail and checks only the
        /// type.
        /// </summary>
        private const string Custom = "<integration type='Custom'/>";

        private readonly ServiceFixture _fixture;

        public TargetSiteTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        public void Dispose() => _fixture.RestoreSite();

        [Theory]
        [InlineData(Crm, "MSCrm", "SampleOrg")]
        [InlineData(NavBasic, "MSNav", "CRONUS")]
        [InlineData(Ax2012, "MSAxapta", "8201")]
        [InlineData(NetSuite, "NetSuite", "TSTDRV1")]
        [InlineData(Salesforce, "Salesforce", "45.0")]
        [InlineData(Custom, "Custom", null)]
        public void GetIntegrationInfo_AnswersTheSitesIntegrationThroughItsTarget(string integration, string type, string detail)
        {
            _fixture.UseIntegration(integration);

            var info = _fixture.Service.GetIntegrationInfo();

            Assert.Equal(type, info.IntegrationType);
            // Collects every type-specific field, the port turned to text so the row can match
            // "8201"; only the field of the current type needs to match, because Contains searches
            // the whole array.
            var details = new[] { info.CrmOrgName, info.NavCompany, info.MSAxNetTcpPort.ToString(), info.NetSuiteAccount, info.SalesforceVersion };
            if (detail != null) Assert.Contains(detail, details);
        }

        [Fact]
        public void VerifyTargetSite_ReportsWhetherTheSiteDatabaseIsReached()
        {
            // The default site is reachable; after renaming its database the call returns Result
            // false with the name in the message rather than faulting.
            Assert.True(_fixture.Service.VerifyTargetSite(new VerifyTargetSiteParameters()).Result);

            _fixture.ChangeSite("database=\"renlerio_sample\"", "database=\"no_such_database\"");
            var results = _fixture.Service.VerifyTargetSite(new VerifyTargetSiteParameters());

            Assert.False(results.Result);
            Assert.Contains("no_such_database", results.Message);
        }

        [Fact]
        public void VerifyTargetSite_RefusesASiteThatUsesAPublisherService()
        {
            // A site that itself uses a publisher service is refused with a fault instead of a
            // false result.
            _fixture.ChangeSite("usesPublisherService=\"false\"", "usesPublisherService=\"true\"");

            var fault = Assert.ThrowsAny<FaultException>(() => _fixture.Service.VerifyTargetSite(new VerifyTargetSiteParameters()));
            Assert.Contains("targets another Publisher Service", fault.Message);
        }

        /// <summary>
        /// Each row gives a user with the right and a wrong password; in the NavBasic row the wrong
        /// one differs only by case, so the check is expected to be case-sensitive.
        /// </summary>
        [Theory]
        [InlineData(Crm, "CONTOSO\\publisher", "Publisher#1", "Publisher#2")]
        [InlineData(NavBasic, "CONTOSO\\navpublisher", "Nav#1", "nav#1")]
        [InlineData(NavOAuth, "CONTOSO\\navpublisher", "Nav#1", "Nav#2")]
        [InlineData(Ax2012, "CONTOSO\\axpublisher", "Ax#1", "Ax#2")]
        [InlineData(Ax7, "CONTOSO\\axpublisher", "Ax#1", "Ax#2")]
        [InlineData(NetSuite, "publisher@contoso.example", "NetSuite#1", "NetSuite#2")]
        [InlineData(Salesforce, "publisher@contoso.example", "Salesforce#1", "Salesforce#2")]
        public void Credentials_AreCheckedByTheSitesServer(string integration, string user, string password, string wrongPassword)
        {
            _fixture.UseIntegration(integration);

            Assert.True(_fixture.Service.VerifyTargetSite(ServiceFixture.As(new VerifyTargetSiteParameters(), user, password)).Result);
            // A wrong password raises a fault rather than returning Result false.
            Assert.ThrowsAny<FaultException>(() => _fixture.Service.VerifyTargetSite(ServiceFixture.As(new VerifyTargetSiteParameters(), user, wrongPassword)));
        }

        [Fact]
        public void Credentials_OfACrmUserWithoutThePublisherRoleAreRefused()
        {
            // Runs against the site's default integration; this account is refused for lacking the
            // publisher role.
            var fault = Assert.ThrowsAny<FaultException>(() => _fixture.Service.GetPublishedInfo(ServiceFixture.As(new GetPublishedInfoParameters(), "CONTOSO\\salesperson", "Sales#1")));
            Assert.Contains("user is not a publisher", fault.Message);
        }

        [Fact]
        public void Credentials_AreAlwaysRefusedByACustomSite()
        {
            _fixture.UseIntegration(Custom);

            // A Custom site refuses any credentials, yet the anonymous call that follows still
            // succeeds.
            var fault = Assert.ThrowsAny<FaultException>(() => _fixture.Service.VerifyTargetSite(ServiceFixture.As(new VerifyTargetSiteParameters(), "CONTOSO\\publisher", "Publisher#1")));
            Assert.Contains("anonymous publishing", fault.Message);
            Assert.True(_fixture.Service.VerifyTargetSite(new VerifyTargetSiteParameters()).Result);
        }

        [Fact]
        public void Credentials_AreRequiredWhenAnonymousAccessIsOff()
        {
            // Without credentials the strict endpoint faults; the same call with encrypted
            // credentials passes.
            var fault = Assert.ThrowsAny<FaultException>(() => _fixture.StrictService.VerifyTargetSite(new VerifyTargetSiteParameters()));
            Assert.Contains("No credentials provided", fault.Message);
            Assert.True(_fixture.StrictService.VerifyTargetSite(ServiceFixture.As(new VerifyTargetSiteParameters(), "CONTOSO\\publisher", "Publisher#1")).Result);
        }

        [Fact]
        public void Credentials_ThatAreIntegratedHalfEmptyOrNotEncryptedAreRefused()
        {
            var integrated = ServiceFixture.As(new VerifyTargetSiteParameters(), "CONTOSO\\publisher", "Publisher#1");
            // Asking for integrated authentication is refused even though encrypted credentials
            // are also supplied.
            integrated.UseIntegratedCredentials = true;
            Assert.Contains("Integrated authentication", Assert.ThrowsAny<FaultException>(() => _fixture.Service.VerifyTargetSite(integrated)).Message);

            // A user with a null password passed through As is refused as invalid credentials.
            var halfEmpty = ServiceFixture.As(new VerifyTargetSiteParameters(), "CONTOSO\\publisher", null);
            Assert.Contains("Invalid credentials", Assert.ThrowsAny<FaultException>(() => _fixture.Service.VerifyTargetSite(halfEmpty)).Message);

            // Credentials set directly, without the encryption in As, are refused as invalid
            // service credentials.
            var plain = new VerifyTargetSiteParameters { ServiceAccountUserName = "CONTOSO\\publisher", ServiceAccountPassword = "Publisher#1" };
            Assert.Contains("Invalid service credentials", Assert.ThrowsAny<FaultException>(() => _fixture.Service.VerifyTargetSite(plain)).Message);
        }
    }
}
