// Stand-in for the Dynamics CRM server: accounts, roles and settings from the stand-in data file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MSCrm.Core.Sys;
using Renlerio.StandIns;

namespace Renlerio.MSCrm.Core
{
    public enum CrmWhoAmIFlags
    {
        DoNotIncludeRoles
    }

    public static class CrmServiceProxyFactory
    {
        public static CrmServiceProxy CreateServiceProxy(CrmIdentifier identifier, NetworkCredential credential)
        {
            return new CrmServiceProxy(StandInData.List(StandInData.CheckAccount("MSCrm", credential), "roles"));
        }

        // The service's own connection: no sign-in, no roles.
        public static CrmServiceProxy CreateServiceProxy(CrmIdentifier identifier)
        {
            return new CrmServiceProxy(new string[0]);
        }
    }

    public sealed class CrmServiceProxy
    {
        internal CrmServiceProxy(string[] roles)
        {
            Helper = new CrmHelper(roles);
            Sys = new CrmSysService();
        }

        public CrmHelper Helper { get; private set; }
        public CrmSysService Sys { get; private set; }
    }

    public sealed class CrmHelper
    {
        private readonly string[] _roles;

        internal CrmHelper(string[] roles)
        {
            _roles = roles;
        }

        // The signed-in user; HasRole sees the account's roles whatever the flags.
        public CrmUserInfo WhoAmI(CrmWhoAmIFlags flags)
        {
            return new CrmUserInfo(_roles);
        }
    }

    public sealed class CrmUserInfo
    {
        private readonly string[] _roles;

        internal CrmUserInfo(string[] roles)
        {
            _roles = roles;
        }

        public bool HasRole(string role)
        {
            return _roles.Any(r => string.Equals(r, role, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Renlerio.MSCrm.Core.Sys
{
    public sealed class CrmSysService
    {
        public CrmSettings LoadSettings()
        {
            return new CrmSettings(StandInData.Server("MSCrm").Elements("setting").ToDictionary(s => (string)s.Attribute("name"), s => (string)s.Attribute("value")));
        }
    }

    public sealed class CrmSettings
    {
        private readonly Dictionary<string, string> _values;

        internal CrmSettings(Dictionary<string, string> values)
        {
            _values = values;
        }

        public string this[string key]
        {
            get { return _values[key]; }
        }

        public bool Contains(string key)
        {
            return _values.ContainsKey(key);
        }

        public string GetSettingValue(string key, string defaultValue = null)
        {
            string value;
            return _values.TryGetValue(key, out value) ? value : defaultValue;
        }
    }
}
