/*
 * Adapts a target site backed by an MSNavIntegration to ITarget. The constructor copies the
 * identifier and builds OAuth parameters from the integration's client, authority and resource
 * settings only when the online auth type is OAUTH2. ValidateCredentials creates a fresh context
 * on each call, attaches an acquired OAuth token in that same case, and runs a connection test
 * with the credentials.
 */
using System.Net;
using System.Reflection;

using Renlerio.Common.Diagnostics;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSNav;
using Renlerio.MSNav.Core;
using Renlerio.MSNav.Core.Sdk;
using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Services.Publisher
{
	internal sealed class MSNavTarget : ITarget
	{
		private readonly TargetSite _targetSite;
		private readonly NavIdentifier _navIdentifier;
		private readonly NavOAuthParams _oauthParams;

		public MSNavTarget(TargetSite targetSite)
		{
			this._targetSite = targetSite;

			var msnav = (MSNavIntegration)targetSite.Integration;
			this._navIdentifier = msnav.CopyNavIdentifier();
			// Left null for other auth types. ValidateCredentials reads it under the same OAUTH2
			// check, so the two conditions must stay in step.
			this._oauthParams = this._navIdentifier.OnlineAuthType != NavOnlineAuthType.OAUTH2 ? null : new NavOAuthParams(msnav.OAuthClientId) { AuthorityUri = msnav.OAuthAuthorityUri, ResourceUri = msnav.OAuthResourceUri };
		}

		TargetSite ITarget.TargetSite
		{
			get { return this._targetSite; }
		}

		void ITarget.ValidateCredentials(NetworkCredential credentials)
		{
			try
			{
				var context = new NavContext(this._navIdentifier, new DiagLog());

				if (this._navIdentifier.OnlineAuthType == NavOnlineAuthType.OAUTH2)
				{
					context.OAuthHeaderToken = OAuthHelper.AcquireOAuthToken(this._oauthParams, credentials);
				}

				MSNavProxiesManager.TestConnection(context, credentials);
			}
			catch (TargetInvocationException tiex)
			{
				// Unwraps the reflection wrapper to expose the real failure. A wrapper without an
				// inner exception is rethrown as is.
				if (tiex.InnerException != null)
				{
					throw tiex.InnerException;
				}

				throw;
			}
		}

		GetIntegrationInfoResults ITarget.IntegrationInfo
		{
			get
			{
				var msnav = this._targetSite.Integration as MSNavIntegration;

				return new GetIntegrationInfoResults
				{
					IntegrationType = HostIntegrationType.MSNav.ToStringValue(),
					NavVersion = NavIdentifier.GetNavVersionString(msnav.NavVersion),
					NavUrl = msnav.Url,
					NavCompany = msnav.CompanyName,
					ConfiguratorUrl = msnav.ConfiguratorUrl
				};
			}
		}
	}
}
