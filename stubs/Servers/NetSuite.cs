// Stand-in for the NetSuite server: accounts from the stand-in data file.
using System;
using System.Net;
using Renlerio.MPC.Common.Integration.NetSuite;
using Renlerio.StandIns;

namespace Renlerio.NetSuite.Core
{
    public sealed class NsServiceCredential
    {
        public NsServiceCredential(NetSuiteIdentifier identifier, string userName, string password)
        {
            Credential = new NetworkCredential(userName, password);
        }

        internal NetworkCredential Credential { get; private set; }
    }

    public static class NsServiceFactory
    {
        public static NsServiceProxy CreateServiceProxy(NsServiceCredential credential)
        {
            StandInData.CheckAccount("NetSuite", credential.Credential);
            return new NsServiceProxy();
        }
    }

    public sealed class NsServiceProxy : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
