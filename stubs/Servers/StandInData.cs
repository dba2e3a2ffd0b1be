// The stand-in servers' reader of their one data file (appSettings "StandInDataFile"), read on every check.
using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Renlerio.Common.Configuration;

namespace Renlerio.StandIns
{
    internal static class StandInData
    {
        // The account of that kind of server the credential signs in as; a wrong user or password throws.
        internal static XElement CheckAccount(string kind, NetworkCredential credential)
        {
            var account = FindAccount(kind, credential);
            if (account == null)
                throw new UnauthorizedAccessException("The " + kind + " server refused the sign-in of '" + userName(credential) + "': unknown user or wrong password.");
            return account;
        }

        // User names compare as DOMAIN\user ignoring case, passwords exactly; null when none matches.
        internal static XElement FindAccount(string kind, NetworkCredential credential)
        {
            if (credential == null)
                return null;
            var user = userName(credential);
            return Server(kind).Elements("account").FirstOrDefault(a => string.Equals((string)a.Attribute("user"), user, StringComparison.OrdinalIgnoreCase) && (string)a.Attribute("password") == (credential.Password ?? ""));
        }

        internal static string[] List(XElement element, string attribute)
        {
            return ((string)element.Attribute(attribute) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
        }

        internal static XElement Server(string kind)
        {
            var path = SharedSettings.GetPath("StandInDataFile");
            var server = XDocument.Load(path).Root.Elements("server").FirstOrDefault(s => (string)s.Attribute("kind") == kind);
            if (server == null)
                throw new InvalidOperationException("The stand-in data file " + path + " lists no " + kind + " server.");
            return server;
        }

        private static string userName(NetworkCredential credential)
        {
            return credential == null ? "" : string.IsNullOrEmpty(credential.Domain) ? credential.UserName : credential.Domain + "\\" + credential.UserName;
        }
    }
}
