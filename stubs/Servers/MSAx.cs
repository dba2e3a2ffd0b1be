// Stand-in for the Dynamics AX 2012 and AX7 servers: accounts and their companies from the stand-in data file.
using System.Net;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MSAx.Core.Sdk;
using Renlerio.MSAx.Core.Sdk.Ax7;
using Renlerio.StandIns;

namespace Renlerio.MSAx.Core
{
    public enum MSAxConfigurableType
    {
        Company
    }

    public static class AxProxiesManager
    {
        // AX7: the entities of that type (companies) the identifier's ServiceCredential can see.
        public static string[] GetEntities(DynamicServiceContext context, MSAxConfigurableType type)
        {
            return StandInData.List(StandInData.CheckAccount("MSAx", context.Identifier.ServiceCredential), "companies");
        }
    }
}

namespace Renlerio.MSAx.Core.Sdk
{
    public sealed class WebIntegratorExecutionContext
    {
    }

    public sealed class DynamicServiceContext
    {
        public DynamicServiceContext(object parent, WebIntegratorExecutionContext executionContext, AxIdentifier identifier, Ax7DataBridge dataBridge)
        {
            Identifier = identifier;
        }

        internal AxIdentifier Identifier { get; private set; }
    }
}

namespace Renlerio.MSAx.Core.Sdk.Ax7
{
    public sealed class Ax7DataBridge
    {
    }
}

namespace Renlerio.MSAx.Core.Sdk.Ax2012.ProxyDefinitions
{
    public sealed class AxSystemProxy
    {
        private readonly NetworkCredential _credential;

        public AxSystemProxy(AxIdentifier identifier, NetworkCredential credential)
        {
            _credential = credential;
        }

        public string[] GetCompanyNames()
        {
            return StandInData.List(StandInData.CheckAccount("MSAx", _credential), "companies");
        }
    }
}
