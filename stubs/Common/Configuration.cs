// Stand-in for the maker's Renlerio.Common.Configuration library: shared settings read from appSettings,
// and an update of settings in an XML configuration file.
using System;
using System.IO;
using System.Web.Configuration;
using System.Xml;

namespace Renlerio.Common.Configuration
{
    public static class SharedSettings
    {
        /// <summary>The folder of the XML log entries (appSettings "LogPath", relative to the site root).</summary>
        public static string LogPath
        {
            get { return Directory.CreateDirectory(GetPath("LogPath")).FullName; }
        }

        /// <summary>When set, log entries go to the Log table of that database (a MySqlConnector connection string).</summary>
        public static string LogDatabaseConnectionString
        {
            get { return WebConfigurationManager.AppSettings["LogDatabaseConnectionString"]; }
        }

        /// <summary>The path that an appSettings key names, relative to the application's base folder.</summary>
        public static string GetPath(string key)
        {
            var value = WebConfigurationManager.AppSettings[key];
            if (string.IsNullOrEmpty(value))
                throw new InvalidOperationException("The appSettings key '" + key + "' is not set.");
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value));
        }
    }

    public sealed class ConfigSetting
    {
        public string SectionXPath { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public static class ConfigUtil
    {
        /// <summary>Sets the text of element Name under SectionXPath (creating the element) and saves the file.</summary>
        public static void UpdateConfigSettings(string path, ConfigSetting[] settings)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            foreach (var setting in settings)
            {
                var section = doc.SelectSingleNode(setting.SectionXPath);
                if (section == null)
                    throw new InvalidOperationException("Section '" + setting.SectionXPath + "' not found in " + path + ".");
                var node = section.SelectSingleNode(setting.Name) ?? section.AppendChild(doc.CreateElement(setting.Name));
                node.InnerText = setting.Value ?? string.Empty;
            }
            doc.Save(path);
        }
    }
}
