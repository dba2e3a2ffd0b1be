/*
 * Adapts a target site backed by an MSAxIntegration to ITarget. The constructor copies the
 * integration's identifier once. ValidateCredentials probes the host with one read, chosen by the
 * identifier's version, and lets any failure propagate, unwrapping reflection wrappers.
 * IntegrationInfo reads current values from the site's integration rather than from the copy.
 */
using System;
using System.Net;
using System.Reflection;

using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MSAx.Core;
using Renlerio.MSAx.Core.Sdk;
using Renlerio.MSAx.Core.Sdk.Ax2012.ProxyDefinitions;
using Renlerio.MSAx.Core.Sdk.Ax7;
using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Services.Publisher
{
	internal sealed class MSAxTarget : ITarget
	{
		private readonly TargetSite _targetSite;
		private readonly AxIdentifier _axIdentifier;

		public MSAxTarget(TargetSite targetSite)
		{
			this._targetSite = targetSite;
			// The cast throws if the site carries another integration type.
			this._axIdentifier = ((MSAxIntegration)targetSite.Integration).CopyAxIdentifier();
		}

		TargetSite ITarget.TargetSite
		{
			get { return this._targetSite; }
		}

		void ITarget.ValidateCredentials(NetworkCredential credentials)
		{
			try
			{
				switch (this._axIdentifier.AxVersion)
				{
					// Any version other than v365Ax7 takes this path. Listing company names is
					// only a probe, and its result is dropped.
					case MSAxVersion.v2012:
					default:
					{
						new AxSystemProxy(this._axIdentifier, credentials).GetCompanyNames();
						break;
					}
					case MSAxVersion.v365Ax7:
					{
						// Stores the credentials on the copied identifier, where they remain after
						// this call.
						this._axIdentifier.ServiceCredential = credentials;

						var executionContext = new WebIntegratorExecutionContext();
						AxProxiesManager.GetEntities(new DynamicServiceContext(null, executionContext, this._axIdentifier, new Ax7DataBridge()), MSAxConfigurableType.Company);
						break;
					}
				}
			}
			catch (TargetInvocationException tiex)
			{
				throw tiex.InnerException;
			}
		}

		GetIntegrationInfoResults ITarget.IntegrationInfo
		{
			get
			{
				var msax = this._targetSite.Integration as MSAxIntegration;

				return new GetIntegrationInfoResults
				{
					IntegrationType = HostIntegrationType.MSAxapta.ToStringValue(),
					MSAxVersion = msax.Version.ToStringValue(),
					MSAxUrl = msax.Url,
					MSAxNetTcpPort = msax.NetTcpEndpointPort,
					ConfiguratorUrl = msax.ConfiguratorUrl,
					OAuthClientId = msax.OAuth_ClientId,
					OAuthUri = msax.OAuth_AuthUri
				};
			}
		}
	}
}
