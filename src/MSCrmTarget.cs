/*
 * Adapts a target site backed by an MSCrmIntegration to ITarget. ValidateCredentials builds a
 * service proxy from the copied identifier and the given credentials, asks the host who the caller
 * is, and accepts the caller only if that user holds a fixed publisher role. IntegrationInfo
 * reports the site's configured address and organization.
 */
using System;
using System.Net;
using System.Reflection;

using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MSCrm.Core;
using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Services.Publisher
{
	internal sealed class MSCrmTarget : ITarget
	{
		private readonly TargetSite _targetSite;
		private readonly CrmIdentifier _crmIdentifier;

		public MSCrmTarget(TargetSite targetSite)
		{
			this._targetSite = targetSite;
			this._crmIdentifier = ((MSCrmIntegration)targetSite.Integration).CopyCrmIdentifier();
		}

		TargetSite ITarget.TargetSite
		{
			get { return this._targetSite; }
		}

		void ITarget.ValidateCredentials(NetworkCredential credentials)
		{
			try
			{
				// A user who lacks the role gets ArgumentException here. Exceptions wrapped in
				// TargetInvocationException are rethrown below as their inner exception.
				if (!CrmServiceProxyFactory.CreateServiceProxy(this._crmIdentifier, credentials).Helper.WhoAmI(CrmWhoAmIFlags.DoNotIncludeRoles).HasRole("Renlerio Configurator - Publisher"))
				{
					throw new ArgumentException("Unable to execute request; user is not a publisher.");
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
				var mscrm = this._targetSite.Integration as MSCrmIntegration;

				return new GetIntegrationInfoResults
				{
					IntegrationType = HostIntegrationType.MSCrm.ToStringValue(),
					CrmVersion = mscrm.CrmVersion.ToStringValue(),
					CrmUrl = mscrm.Url,
					CrmOrgId = mscrm.OrganizationId,
					CrmOrgName = mscrm.OrganizationName,
					ConfiguratorUrl = mscrm.ConfiguratorUrl
				};
			}
		}
	}
}
