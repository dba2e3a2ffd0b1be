// Stand-in for the maker's Renlerio.MPC.Common.Integration: the five server integrations and their identifiers.
using System;
using System.Net;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    public enum CrmVersion
    {
        Unknown = 0, Crm2011 = 5, Crm2013 = 6, Crm2015 = 7, Crm2016 = 8, Crm365 = 9
    }

    public sealed class MSCrmIntegration
    {
        public MSCrmIntegration()
        {
            ServiceCredential = CredentialCache.DefaultNetworkCredentials;
        }

        public string Url { get; set; }
        public string ConfiguratorUrl { get; set; }
        public string OrganizationName { get; set; }
        public Guid OrganizationId { get; set; }
        public CrmVersion CrmVersion { get; set; }
        public NetworkCredential ServiceCredential { get; set; }

        public CrmIdentifier CopyCrmIdentifier()
        {
            return new CrmIdentifier();
        }
    }

    public sealed class CrmIdentifier
    {
        // "Crm2016", "8" or "8.2.0.1" give Crm2016; anything else gives Unknown (0).
        public static CrmVersion GetCrmVersionFromString(string text)
        {
            CrmVersion version;
            return Enum.TryParse((text ?? "").Split('.')[0].Trim(), true, out version) && Enum.IsDefined(typeof(CrmVersion), version) ? version : CrmVersion.Unknown;
        }
    }
}

namespace Renlerio.MPC.Common.Integration.MSNav
{
    public enum NavVersion
    {
        Nav2016, Nav2017, Nav2018, BusinessCentral
    }

    public enum NavOnlineAuthType
    {
        Basic, OAUTH2
    }

    public sealed class MSNavIntegration
    {
        public string Url { get; set; }
        public string ConfiguratorUrl { get; set; }
        public string CompanyName { get; set; }
        public NavVersion NavVersion { get; set; }
        public NavOnlineAuthType OnlineAuthType { get; set; }
        public string OAuthClientId { get; set; }
        public string OAuthAuthorityUri { get; set; }
        public string OAuthResourceUri { get; set; }

        public NavIdentifier CopyNavIdentifier()
        {
            return new NavIdentifier { OnlineAuthType = OnlineAuthType };
        }
    }

    public sealed class NavIdentifier
    {
        public NavOnlineAuthType OnlineAuthType { get; internal set; }

        public static string GetNavVersionString(NavVersion navVersion)
        {
            return navVersion == NavVersion.BusinessCentral ? "Business Central" : "Dynamics NAV " + navVersion.ToString().Substring(3);
        }
    }
}

namespace Renlerio.MPC.Common.Integration.MSAx
{
    public enum MSAxVersion
    {
        v2012, v365Ax7
    }

    public sealed class MSAxIntegration
    {
        public string Url { get; set; }
        public string ConfiguratorUrl { get; set; }
        public MSAxVersion Version { get; set; }
        public int NetTcpEndpointPort { get; set; }
        public string OAuth_ClientId { get; set; }
        public string OAuth_AuthUri { get; set; }

        public AxIdentifier CopyAxIdentifier()
        {
            return new AxIdentifier { AxVersion = Version };
        }
    }

    public sealed class AxIdentifier
    {
        public MSAxVersion AxVersion { get; internal set; }
        public NetworkCredential ServiceCredential { get; set; }
    }
}

namespace Renlerio.MPC.Common.Integration.NetSuite
{
    public enum NetSuiteVersion
    {
        v2017_2, v2018_2, v2019_1
    }

    public sealed class NetSuiteIntegration
    {
        public string ConfiguratorUrl { get; set; }
        public NetSuiteVersion Version { get; set; }
        public string Account { get; set; }
        public bool IsSandbox { get; set; }
        public bool IsBeta { get; set; }

        public NetSuiteIdentifier CopyNetSuiteIdentifier()
        {
            return new NetSuiteIdentifier();
        }
    }

    public sealed class NetSuiteIdentifier
    {
    }
}

namespace Renlerio.MPC.Common.Integration.Salesforce
{
    public sealed class SalesforceIntegration
    {
        public string ConfiguratorUrl { get; set; }
        public string VersionString { get; set; }
        public bool IsSandbox { get; set; }
        public string AppId { get; set; }
        public string AppSecret { get; set; }

        public SalesforceIdentifier CopySalesforceIdentifier()
        {
            return new SalesforceIdentifier();
        }
    }

    public sealed class SalesforceIdentifier
    {
        public NetworkCredential ServiceCredential { get; set; }
    }
}
