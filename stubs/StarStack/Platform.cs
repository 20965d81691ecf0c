// Stand-in for the StarStack platform: the licence-manager plugin and its REST provider, as plain
// components that say when they start and stop.
using System;
using StarStack.Common;

namespace StarStack.Platform.Plugin.LicenseManager
{
    public class LicenseManagerPlugin : IPlatformComponent
    {
        public void Start() => Console.WriteLine($"{nameof(LicenseManagerPlugin)} started");
        public void Stop() => Console.WriteLine($"{nameof(LicenseManagerPlugin)} stopped");
    }
}

namespace StarStack.Platform.InterfaceProvider.LicenseManager
{
    public class LicenseManagerRestProvider : IPlatformComponent
    {
        public void Start() => Console.WriteLine($"{nameof(LicenseManagerRestProvider)} started");
        public void Stop() => Console.WriteLine($"{nameof(LicenseManagerRestProvider)} stopped");
    }
}
