// Stand-in for the maker's Renlerio.Common.Network library: building a credential from a user and password.
using System.Net;

namespace Renlerio.Common.Network
{
    public static class NetworkHelper
    {
        /// <summary>Never null; "DOMAIN\user" splits into Domain and UserName, null parts become "".</summary>
        public static NetworkCredential BuildCredentials(string user, string password)
        {
            user = user ?? string.Empty;
            var slash = user.IndexOf('\\');
            return slash < 0
                ? new NetworkCredential(user, password ?? string.Empty)
                : new NetworkCredential(user.Substring(slash + 1), password ?? string.Empty, user.Substring(0, slash));
        }
    }
}
