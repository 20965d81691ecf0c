// Stand-in for the StarStack platform: the console and service runners. A runner allows one
// instance of an application, configures it, builds its local certificate authority in memory,
// starts its components and runs until Ctrl+C or the end of its standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using StarStack.Common;
using StarStack.Common.Configuration;
using StarStack.Common.Security;

namespace StarStack.Core
{
    public class PlatformRunner : IPlatformRunner
    {
        class Configuration : IPlatformConfiguration
        {
            public string BuildVersion { get; set; }
            public ComponentBindings PlatformComponents { get; } = new ComponentBindings();
            public readonly List<Func<object>> Factories = new List<Func<object>>();

            public void RegisterService<T>(Func<IPlatformConfiguration, T> factory) => Factories.Add(() => factory(this));
        }

        public virtual void Run(string appName, string[] args, Action<IPlatformConfiguration> configure)
        {
            FileStream instanceLock;
            try
            {
                instanceLock = new FileStream(Path.Combine(Path.GetTempPath(), appName + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException e)
            {
                throw new UnauthorizedAccessException(appName + " is already running", e);
            }

            using (instanceLock)
            {
                var cfg = new Configuration();
                configure(cfg);
                Console.WriteLine($"{appName} build {cfg.BuildVersion}");

                foreach (var factory in cfg.Factories)
                {
                    var service = factory();
                    Console.WriteLine($"Service: {service.GetType().Name}");
                    if (service is SSLCertificateParameters ca)
                        Console.WriteLine($"Local CA: {CreateCertificateAuthority(ca)}");
                }

                var components = new List<IPlatformComponent>();
                foreach (var type in cfg.PlatformComponents.Types)
                {
                    var component = (IPlatformComponent)Activator.CreateInstance(type);
                    component.Start();
                    components.Add(component);
                }

                WaitForStop();
                components.Reverse();
                foreach (var component in components)
                    component.Stop();
            }
        }

        static string CreateCertificateAuthority(SSLCertificateParameters p)
        {
            var subject = new X500DistinguishedNameBuilder();
            subject.AddCommonName(p.CommonName);
            subject.AddStateOrProvinceName(p.StateOrProvinceName);
            subject.AddCountryOrRegion(p.CountryName);
            subject.AddEmailAddress(p.EmailAddress);
            subject.AddOrganizationName(p.OrganizationName);
            subject.AddOrganizationalUnitName(p.OrganizationalUnitName);
            using var key = RSA.Create(2048);
            var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(10));
            return certificate.Subject;
        }

        static void WaitForStop()
        {
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            Console.WriteLine("Running; Ctrl+C or the end of input stops it.");
            stop.Wait();
        }
    }
}

namespace StarStack.Core.WindowsService
{
    /// <summary>The service runner: there is no service manager on this machine, so it runs as the console runner does.</summary>
    public class WinServicePlatformRunner : PlatformRunner
    {
        public override void Run(string appName, string[] args, Action<IPlatformConfiguration> configure)
        {
            Console.WriteLine("No Windows service manager on this machine: running in the console.");
            base.Run(appName, args, configure);
        }
    }
}
