// Stand-in for the Dynamics NAV server and its OAuth2 sign-in: accounts from the stand-in data file.
using System;
using System.Collections.Generic;
using System.Net;
using Renlerio.Common.Diagnostics;
using Renlerio.MPC.Common.Integration.MSNav;
using Renlerio.MSNav.Core.Sdk;
using Renlerio.StandIns;

namespace Renlerio.MSNav.Core
{
    public sealed class NavContext
    {
        public NavContext(NavIdentifier identifier, DiagLog log)
        {
            Identifier = identifier;
        }

        internal NavIdentifier Identifier { get; private set; }
        public string OAuthHeaderToken { get; set; }
    }

    public static class MSNavProxiesManager
    {
        // OAuth2: only a token OAuthHelper issued passes; otherwise the credential signs in (basic).
        public static void TestConnection(NavContext context, NetworkCredential credential)
        {
            if (context.Identifier.OnlineAuthType != NavOnlineAuthType.OAUTH2)
                StandInData.CheckAccount("MSNav", credential);
            else if (!OAuthHelper.WasIssued(context.OAuthHeaderToken))
                throw new UnauthorizedAccessException("The MSNav server refused the connection: the OAuth token was not issued by its sign-in service.");
        }
    }
}

namespace Renlerio.MSNav.Core.Sdk
{
    public sealed class NavOAuthParams
    {
        public NavOAuthParams(string clientId)
        {
            ClientId = clientId;
        }

        internal string ClientId { get; private set; }
        public string AuthorityUri { get; set; }
        public string ResourceUri { get; set; }
    }

    public static class OAuthHelper
    {
        private static readonly HashSet<string> _issued = new HashSet<string>();

        // Signs in against the NAV accounts and returns a new random token, remembered as issued.
        public static string AcquireOAuthToken(NavOAuthParams oauthParams, NetworkCredential credential)
        {
            if (string.IsNullOrEmpty(oauthParams.ClientId) || string.IsNullOrEmpty(oauthParams.AuthorityUri))
                throw new ArgumentException("Unable to acquire an OAuth token; the client id or the authority URI is missing.");
            StandInData.CheckAccount("MSNav", credential);

            var token = Guid.NewGuid().ToString("N");
            lock (_issued)
                _issued.Add(token);
            return token;
        }

        internal static bool WasIssued(string token)
        {
            lock (_issued)
                return token != null && _issued.Contains(token);
        }
    }
}
