// Stand-in for the maker's publishing engine (Renlerio.MPC.Utilities.Publish.Support): the manifest of a
// publish archive (PublishManifest.xml) and the selective/exclude id options it carries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Renlerio.MPC.Utilities.Publish.Support
{
    public sealed class PublishManifest
    {
        private readonly XElement _root;

        private PublishManifest(XElement root, Guid identifier)
        {
            _root = root;
            Identifier = identifier;
            ExcludePublishOptions = PublishIdsOptions<PublishSelectiveType>.FromXml(root.Element("excludePublish"));
            SelectivePublishOptions = PublishIdsOptions<PublishSelectiveType>.FromXml(root.Element("selectivePublish"));
        }

        public static PublishManifest LoadFromFile(string path)
        {
            var root = XDocument.Load(path).Root;
            Guid id;
            if (root.Name != "publishManifest" || !Guid.TryParse((string)root.Attribute("id"), out id) || id == Guid.Empty)
                throw new PublishException(path + " is not a publish manifest with a publish set id.");
            return new PublishManifest(root, id);
        }

        public int TableCount { get { return Count("tables"); } }
        public int ImageCount { get { return Count("images"); } }
        public int ImageCompositionFileCount { get { return Count("compositions"); } }
        public int TemplateCount { get { return Count("templates"); } }
        public int AuthTableCount { get { return Count("authTables"); } }
        public PublishIdsOptions<PublishSelectiveType> ExcludePublishOptions { get; private set; }
        public PublishIdsOptions<PublishSelectiveType> SelectivePublishOptions { get; private set; }

        internal Guid Identifier { get; private set; }
        internal string Name { get { return (string)_root.Attribute("name") ?? string.Empty; } }
        internal string SourceDb { get { return (string)_root.Attribute("sourceDatabase"); } }
        internal string PublishedBy { get { return (string)_root.Attribute("publishedBy") ?? Environment.UserName; } }
        internal string PublishedFrom { get { return (string)_root.Attribute("publishedFrom") ?? Environment.MachineName; } }
        internal XElement License { get { return _root.Element("license"); } }

        internal int Count(string section)
        {
            return (int?)_root.Element(section)?.Attribute("count") ?? 0;
        }

        /// <summary>The file or folder of the section's data in the archive (attribute "path", else the section's name).</summary>
        internal string DataPath(string section)
        {
            return (string)_root.Element(section)?.Attribute("path") ?? section;
        }
    }

    public sealed class PublishIdsOptions<T> where T : struct
    {
        private readonly Dictionary<T, List<string>> _ids = new Dictionary<T, List<string>>();

        public IEnumerable<T> GetPublishTypes()
        {
            return _ids.Keys;
        }

        internal List<string> GetIds(IEnumerable<T> types)
        {
            return types.Where(_ids.ContainsKey).SelectMany(t => _ids[t]).ToList();
        }

        /// <summary>Reads &lt;item type="T" id="..."/&gt; children; null when the element is missing.</summary>
        internal static PublishIdsOptions<T> FromXml(XElement element)
        {
            if (element == null)
                return null;
            var options = new PublishIdsOptions<T>();
            foreach (var item in element.Elements("item"))
            {
                T type;
                if (!Enum.TryParse((string)item.Attribute("type"), true, out type))
                    throw new PublishException("Unknown publish type '" + (string)item.Attribute("type") + "' in the publish manifest.");
                if (!options._ids.ContainsKey(type))
                    options._ids[type] = new List<string>();
                options._ids[type].Add((string)item.Attribute("id"));
            }
            return options;
        }

        public override string ToString()
        {
            return string.Join("; ", _ids.Select(p => p.Key + " (" + string.Join(", ", p.Value) + ")"));
        }
    }
}
