/*
 * Adapts a target site backed by a SalesforceIntegration to ITarget, using the singleton
 * dependency container to obtain the service proxy. Construction registers default dependencies
 * and null session providers in that container before copying the identifier. ValidateCredentials
 * then pulls a proxy from the container, points it at the identifier, and treats retrieved user
 * information as proof of a valid login.
 */
using System;
using System.Net;

using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.Salesforce;
using Renlerio.Salesforce.Core;
using Renlerio.Salesforce.Core.Contracts;
using Renlerio.Salesforce.Core.Sdk;
using Renlerio.Salesforce.Core.Sdk.Contracts;
using Renlerio.Salesforce.Core.Sdk.Inject;
using Renlerio.Salesforce.Core.Sdk.Schema;
using Renlerio.Salesforce.Core.Sdk.Utility;
using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Services.Publisher
{
	internal sealed class SalesforceTarget : ITarget
	{
		private readonly TargetSite _targetSite;
		private readonly SalesforceIdentifier _sfIdentifier;

		public SalesforceTarget(TargetSite targetSite)
		{
			Helpers.RegisterDefaultDependencies();

			// Registers factories that yield null for user session state and session variables on
			// the singleton container.
			InjectContainer.SingletonContainer.Register<IUserSessionState>(container => null);
			InjectContainer.SingletonContainer.Register<ISessionVariables>(container => null);

			this._targetSite = targetSite;
			this._sfIdentifier = ((SalesforceIntegration)targetSite.Integration).CopySalesforceIdentifier();
		}

		TargetSite ITarget.TargetSite
		{
			get { return this._targetSite; }
		}

		void ITarget.ValidateCredentials(NetworkCredential credentials)
		{
			var sfProxy = InjectContainer.SingletonContainer.GetInstance<ISalesforceServiceProxy>();

			// Null credentials keep whatever service credential the copied identifier already
			// holds. Otherwise the new credentials are stored on it and kept for later calls.
			if (credentials != null)
			{
				this._sfIdentifier.ServiceCredential = credentials;
			}
			sfProxy.SalesforceIdentifier = this._sfIdentifier;
			
			if (sfProxy.GetUserInfo() == null)
			{
				throw new InvalidOperationException("Unable to validate credentials; user information could not be retrieved.");
			}
		}

		GetIntegrationInfoResults ITarget.IntegrationInfo
		{
			get
			{
				var sf = this._targetSite.Integration as SalesforceIntegration;

				return new GetIntegrationInfoResults
				{
					IntegrationType = HostIntegrationType.Salesforce.ToStringValue(),
					SalesforceVersion = sf.VersionString,
					SalesforceIsSandbox = sf.IsSandbox,
					ConfiguratorUrl = sf.ConfiguratorUrl,
					SalesforceAppId = sf.AppId,
					SalesforceAppSecret = sf.AppSecret
				};
			}
		}
	}
}
