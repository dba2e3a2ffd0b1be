// Stand-in for the maker's Renlerio.Common.Xml library: XPath helpers over XML files.
using System.Xml.XPath;

namespace Renlerio.Common.Xml
{
    public static class XmlCommon
    {
        public static XPathNavigator GetNavigatorFromFile(string path)
        {
            return new XPathDocument(path).CreateNavigator();
        }

        /// <summary>The attribute's value, or defaultValue when node is null or has no such attribute.</summary>
        public static string GetAttributeValue(XPathNavigator node, string name, string defaultValue)
        {
            if (node == null)
                return defaultValue;
            var nav = node.Clone();
            return nav.MoveToAttribute(name, string.Empty) ? nav.Value : defaultValue;
        }
    }
}
