/*
 * Starts the license manager host. Main picks a Windows service runner when "--as-service" is
 * among the arguments, and a plain runner otherwise. It then hands the runner the app name, the
 * raw arguments and DoPlatformConfiguration as the setup callback. That callback sets the build
 * version, registers factories for SSL certificate parameters and the user store, and binds the
 * plugin and REST provider components.
 */
using StarStack.Common;
using StarStack.Common.Authentication.Identity;
using StarStack.Common.Authentication.Identity.Stores;
using StarStack.Common.Configuration;
using StarStack.Common.Security;
using StarStack.Core;
using StarStack.Core.WindowsService;
using StarStack.Platform.InterfaceProvider.LicenseManager;
using StarStack.Platform.Plugin.LicenseManager;
using System;
using System.Linq;
using StarStack;

namespace MiveRel.LicenseManager
{
    class Program
    {
        private const string AppName = "Miverel.StarStack.LicenseManager";
        private const string RunAsServiceParameter = "--as-service";

        static void Main(string[] args)
        {
            try
            {
                // The flag must match a whole argument exactly, and args is passed on unchanged
                // with the flag still in it.
                IPlatformRunner runner = args.Contains(RunAsServiceParameter) ? new WinServicePlatformRunner() : new PlatformRunner();
                runner.Run(AppName, args, DoPlatformConfiguration);
            }
            catch (UnauthorizedAccessException)
            {
                // Any UnauthorizedAccessException from either runner is reported as a second
                // instance, and ReadKey keeps the console open until a key is pressed.
                Console.WriteLine(AppDomain.CurrentDomain.FriendlyName + " is already running as service!");
                Console.WriteLine("Only one instance of '" + AppDomain.CurrentDomain.FriendlyName + "' is allowed.");
                Console.ReadKey();
            }
        }

        private static void DoPlatformConfiguration(IPlatformConfiguration cfg)
        {
            // The version comes from the compile-time constant in ProductBuildInfo.
            cfg.BuildVersion = ProductBuildInfo.AssemblyVersion;
            // Each registration takes a factory that receives the configuration instance, which
            // these lambdas ignore.
            cfg.RegisterService<SSLCertificateParameters>(cfgInst =>
            new SSLCertificateParameters
            {
                CommonName = "MiveRel LicenseManager Local CA",
                StateOrProvinceName = "Massachusetts",
                CountryName = "US",
                EmailAddress = "noreply@licensing.example",
                OrganizationName = "MiveRel Software Inc",
                OrganizationalUnitName = "MiveRel Software Inc"
            });
            cfg.RegisterService<IPlatformUserStore>(cfgInst => new UserRuntimeStore());
            cfg.PlatformComponents.Bind<LicenseManagerPlugin>();
            cfg.PlatformComponents.Bind<LicenseManagerRestProvider>();
        }
    }
}
