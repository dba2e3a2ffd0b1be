/*
 * Defines the contract a target provides: its site, a way to check network credentials, and its
 * integration information.
 */
using System.Security.Cryptography;
using Renlerio.MPC.Common.Integration;
using System.Net;
using Renlerio.Services.Publisher.Contracts;

namespace Renlerio.Services.Publisher
{
    interface ITarget
    {
        TargetSite TargetSite { get; }
        void ValidateCredentials(NetworkCredential credentials);
        GetIntegrationInfoResults IntegrationInfo { get; }
    }
}
