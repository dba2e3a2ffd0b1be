/*
 * Represents a target site with a custom integration. It returns the site it was built with,
 * reports only the integration type, and throws on every credential validation with a message that
 * anonymous publishing is required.
 */
using System;
using System.Net;

using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration;
using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Services.Publisher
{
	internal sealed class CustomTarget : ITarget
	{
		private readonly TargetSite _targetSite;

		public CustomTarget(TargetSite targetSite)
		{
			this._targetSite = targetSite;
		}

		TargetSite ITarget.TargetSite
		{
			get { return this._targetSite; }
		}

		void ITarget.ValidateCredentials(NetworkCredential credentials)
		{
			throw new Exception("Custom integration currently requires that the publisher service allow anonymous publishing.");
		}

		GetIntegrationInfoResults ITarget.IntegrationInfo
		{
			get
			{
				return new GetIntegrationInfoResults
				{
					IntegrationType = HostIntegrationType.Custom.ToStringValue()
				};
			}
		}
	}
}
