/*
 * Adapts a target site backed by a NetSuiteIntegration to ITarget. ValidateCredentials proves a
 * login by creating and immediately disposing a service proxy built from the copied identifier
 * plus the user name and password. IntegrationInfo reports the configured version, the account,
 * and the sandbox and beta flags.
 */
using System;
using System.Net;
using System.Reflection;

using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.NetSuite;
using Renlerio.NetSuite.Core;
using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Services.Publisher
{
	internal sealed class NetSuiteTarget : ITarget
	{
		private readonly TargetSite _targetSite;
		private readonly NetSuiteIdentifier _nsIdentifier;

		public NetSuiteTarget(TargetSite targetSite)
		{
			this._targetSite = targetSite;
			this._nsIdentifier = ((NetSuiteIntegration)targetSite.Integration).CopyNetSuiteIdentifier();
		}

		TargetSite ITarget.TargetSite
		{
			get { return this._targetSite; }
		}

		/// <summary>
		/// The credentials must not be null, because their user name and password are read
		/// directly.
		/// </summary>
		void ITarget.ValidateCredentials(NetworkCredential credentials)
		{
			try
			{
				// Basic syncronous exchange with NetSuite
				using (NsServiceFactory.CreateServiceProxy(new NsServiceCredential(this._nsIdentifier, credentials.UserName, credentials.Password))) {}
			}
			catch (TargetInvocationException tiex)
			{
				// Rethrows the inner exception so callers see the host's failure rather than the
				// reflection wrapper.
				throw tiex.InnerException;
			}
		}

		GetIntegrationInfoResults ITarget.IntegrationInfo
		{
			get
			{
				var netsuite = this._targetSite.Integration as NetSuiteIntegration;

				return new GetIntegrationInfoResults
				{
					IntegrationType = HostIntegrationType.NetSuite.ToStringValue(),
					NetSuiteVersion = netsuite.Version.ToStringValue(),
					NetSuiteAccount = netsuite.Account,
					NetSuiteIsSandbox = netsuite.IsSandbox,
					NetSuiteIsBeta = netsuite.IsBeta,
					ConfiguratorUrl = netsuite.ConfiguratorUrl
				};
			}
		}
	}
}
