// Stand-in for the Salesforce server and its SDK's dependency container: accounts from the stand-in data file.
using System;
using System.Collections.Concurrent;
using Renlerio.MPC.Common.Integration.Salesforce;
using Renlerio.Salesforce.Core.Sdk;
using Renlerio.Salesforce.Core.Sdk.Contracts;
using Renlerio.Salesforce.Core.Sdk.Inject;
using Renlerio.Salesforce.Core.Sdk.Schema;
using Renlerio.StandIns;

namespace Renlerio.Salesforce.Core.Contracts
{
    public interface IUserSessionState
    {
    }

    public interface ISessionVariables
    {
    }
}

namespace Renlerio.Salesforce.Core.Sdk.Contracts
{
    public interface ISalesforceServiceProxy
    {
        SalesforceIdentifier SalesforceIdentifier { get; set; }
        SalesforceUserInfo GetUserInfo();
    }
}

namespace Renlerio.Salesforce.Core.Sdk.Schema
{
    public sealed class SalesforceUserInfo
    {
    }
}

namespace Renlerio.Salesforce.Core.Sdk
{
    internal sealed class SalesforceServiceProxy : ISalesforceServiceProxy
    {
        public SalesforceIdentifier SalesforceIdentifier { get; set; }

        // The signed-in user, or null when the identifier's ServiceCredential is no Salesforce account.
        public SalesforceUserInfo GetUserInfo()
        {
            return StandInData.FindAccount("Salesforce", SalesforceIdentifier == null ? null : SalesforceIdentifier.ServiceCredential) == null ? null : new SalesforceUserInfo();
        }
    }
}

namespace Renlerio.Salesforce.Core.Sdk.Inject
{
    public sealed class InjectContainer
    {
        private readonly ConcurrentDictionary<Type, Func<InjectContainer, object>> _factories = new ConcurrentDictionary<Type, Func<InjectContainer, object>>();

        public static readonly InjectContainer SingletonContainer = new InjectContainer();

        public void Register<T>(Func<InjectContainer, T> factory)
        {
            _factories[typeof(T)] = c => factory(c);
        }

        public T GetInstance<T>()
        {
            Func<InjectContainer, object> factory;
            if (!_factories.TryGetValue(typeof(T), out factory))
                throw new InvalidOperationException("No " + typeof(T).Name + " is registered.");
            return (T)factory(this);
        }
    }
}

namespace Renlerio.Salesforce.Core.Sdk.Utility
{
    public static class Helpers
    {
        public static void RegisterDefaultDependencies()
        {
            InjectContainer.SingletonContainer.Register<ISalesforceServiceProxy>(c => new SalesforceServiceProxy());
        }
    }
}
