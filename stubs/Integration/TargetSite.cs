// Stand-in for the maker's Renlerio.MPC.Common.Integration: target sites, read from the target-site file.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MySqlConnector;
using Renlerio.Common.Configuration;
using Renlerio.Common.DataAccess;

namespace Renlerio.MPC.Common.Integration
{
    public enum HostIntegrationType
    {
        Custom, MSAxapta, MSCrm, MSNav, NetSuite, Salesforce
    }

    public sealed class CustomIntegration
    {
    }

    public sealed class TargetSite
    {
        public enum TargetAvailableStatus
        {
            TargetAvailable, TargetUnavailable
        }

        public sealed class TargetAvailableResult
        {
            private readonly string _error;

            internal TargetAvailableResult(string error)
            {
                _error = error;
            }

            public TargetAvailableStatus Status
            {
                get { return _error == null ? TargetAvailableStatus.TargetAvailable : TargetAvailableStatus.TargetUnavailable; }
            }

            public string GetErrorMessages()
            {
                return _error ?? "";
            }
        }

        private readonly XElement _site;

        internal TargetSite(XElement site)
        {
            _site = site;
            Integration = createIntegration(site.Element("integration"));
        }

        public object Integration { get; private set; }
        public string Name { get { return (string)_site.Attribute("name"); } }
        public string DatabaseName { get { return (string)_site.Attribute("database"); } }
        public bool UsesPublisherService { get { return bool.Parse((string)_site.Attribute("usesPublisherService") ?? "false"); } }
        public string WebConfiguratorRootPath { get { return fullPath((string)_site.Attribute("webConfiguratorRootPath") ?? ""); } }

        public DatabaseCredentials CopyDatabaseCredentials()
        {
            return new DatabaseCredentials((string)_site.Attribute("databaseServer"), DatabaseName, (string)_site.Attribute("user"), (string)_site.Attribute("password"));
        }

        public string[] GetRenlerioWebConfiguratorPaths()
        {
            return ((string)_site.Attribute("configuratorPaths") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(fullPath).ToArray();
        }

        // Available when a connection to the site's database opens; else the reason why not.
        public TargetAvailableResult IsTargetAvailable()
        {
            try
            {
                using (var connection = new MySqlConnection(CopyDatabaseCredentials().ConnectionString))
                    connection.Open();
                return new TargetAvailableResult(null);
            }
            catch (Exception ex)
            {
                return new TargetAvailableResult("Unable to reach database '" + DatabaseName + "': " + ex.Message);
            }
        }

        private static string fullPath(string path)
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
        }

        // The integration that "type" names (none: Custom); every other attribute sets its property.
        private static object createIntegration(XElement element)
        {
            var type = element == null ? HostIntegrationType.Custom : (HostIntegrationType)Enum.Parse(typeof(HostIntegrationType), (string)element.Attribute("type"), true);
            object integration;
            switch (type)
            {
                case HostIntegrationType.MSCrm: integration = new MSCrm.MSCrmIntegration(); break;
                case HostIntegrationType.MSNav: integration = new MSNav.MSNavIntegration(); break;
                case HostIntegrationType.MSAxapta: integration = new MSAx.MSAxIntegration(); break;
                case HostIntegrationType.NetSuite: integration = new NetSuite.NetSuiteIntegration(); break;
                case HostIntegrationType.Salesforce: integration = new Salesforce.SalesforceIntegration(); break;
                default: return new CustomIntegration();
            }

            foreach (var attribute in element.Attributes().Where(a => a.Name != "type"))
            {
                var property = integration.GetType().GetProperty(attribute.Name.LocalName);
                if (property == null)
                    throw new InvalidOperationException("A " + type + " integration has no setting '" + attribute.Name + "'.");
                property.SetValue(integration, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(attribute.Value));
            }
            return integration;
        }
    }

    public static class TargetSiteManager
    {
        public static TargetSite Load(string name)
        {
            var path = SharedSettings.GetPath("TargetSitesFile");
            var site = XDocument.Load(path).Root.Elements("site").FirstOrDefault(s => string.Equals((string)s.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
            if (site == null)
                throw new InvalidOperationException("Target site '" + name + "' is not defined in " + path + ".");
            return new TargetSite(site);
        }
    }
}
