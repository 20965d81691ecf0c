// Stand-in for the StarStack platform: the configuration, security and identity types that
// the LicenseManager program uses, and no more.
using System;
using System.Collections.Generic;
using StarStack.Common.Configuration;

namespace StarStack.Common
{
    public interface IPlatformRunner
    {
        void Run(string appName, string[] args, Action<IPlatformConfiguration> configure);
    }

    /// <summary>A part of the platform that the runner starts and stops.</summary>
    public interface IPlatformComponent
    {
        void Start();
        void Stop();
    }
}

namespace StarStack.Common.Configuration
{
    public interface IPlatformConfiguration
    {
        string BuildVersion { get; set; }
        void RegisterService<T>(Func<IPlatformConfiguration, T> factory);
        ComponentBindings PlatformComponents { get; }
    }

    /// <summary>The components to start, in the order bound.</summary>
    public class ComponentBindings
    {
        public List<Type> Types { get; } = new List<Type>();

        public void Bind<T>() where T : StarStack.Common.IPlatformComponent, new() => Types.Add(typeof(T));
    }
}

namespace StarStack.Common.Security
{
    /// <summary>Identity fields of the local certificate authority.</summary>
    public class SSLCertificateParameters
    {
        public string CommonName { get; set; }
        public string StateOrProvinceName { get; set; }
        public string CountryName { get; set; }
        public string EmailAddress { get; set; }
        public string OrganizationName { get; set; }
        public string OrganizationalUnitName { get; set; }
    }
}

namespace StarStack.Common.Authentication.Identity
{
    public interface IPlatformUserStore
    {
        int Count { get; }
    }
}

namespace StarStack.Common.Authentication.Identity.Stores
{
    /// <summary>Users kept in memory only; it starts empty.</summary>
    public class UserRuntimeStore : StarStack.Common.Authentication.Identity.IPlatformUserStore
    {
        readonly Dictionary<string, string> users = new Dictionary<string, string>();

        public int Count => users.Count;
    }
}
