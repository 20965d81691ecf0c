/*
 * Runs the built MiveRel.LicenseManager as a child dotnet process and reads its console output. It
 * checks the start-up lines, a clean stop at end of input, and the refusal of a second instance.
 * Start finds the sibling project's output from the test's own bin folder, and ReadUntil collects
 * output up to a marker.
 */
using System.Diagnostics;

namespace MiveRel.Tests;

public class LicenseManagerTests
{
    static Process Start()
    {
        // From <root>/tests/MiveRel.Tests/bin/<config>/<framework>/, trimming the slash makes the
        // framework folder the DirectoryInfo. Five Parent steps reach <root>, and the same config
        // and framework folder names are reused under MiveRel.LicenseManager/bin.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var dll = Path.Combine(bin.Parent.Parent.Parent.Parent.Parent.FullName, "MiveRel.LicenseManager", "bin", bin.Parent.Name, bin.Name, "MiveRel.LicenseManager.dll");
        var info = new ProcessStartInfo("dotnet", [dll]) { RedirectStandardInput = true, RedirectStandardOutput = true };
        return Process.Start(info);
    }

    static string ReadUntil(Process p, string text)
    {
        var seen = "";
        // Reads line by line until the collected text holds the marker or the output ends. If
        // neither happens, ReadLine blocks.
        for (string line; !seen.Contains(text) && (line = p.StandardOutput.ReadLine()) != null;) seen += line + "\n";
        return seen;
    }

    [Fact]
    public void ServiceStartsWithItsConfigurationAndStopsAtEndOfInput()
    {
        using var service = Start();
        var started = ReadUntil(service, "LicenseManagerRestProvider started");
        Assert.Contains("build 1.0.1.2", started);
        Assert.Contains("Local CA: CN=MiveRel LicenseManager Local CA, S=Massachusetts, C=US", started);
        Assert.Contains("LicenseManagerPlugin started", started);

        // Closing standard input ends the runner's wait, and components stop in reverse start
        // order. So the REST provider, which started last, must stop first.
        service.StandardInput.Close();
        var stopped = service.StandardOutput.ReadToEnd();
        Assert.True(service.WaitForExit(30000));
        Assert.Equal(0, service.ExitCode);
        Assert.True(stopped.IndexOf("LicenseManagerRestProvider stopped") < stopped.IndexOf("LicenseManagerPlugin stopped"));
    }

    [Fact]
    public void SecondInstanceSaysOneIsAlreadyRunning()
    {
        using var first = Start();
        ReadUntil(first, "LicenseManagerRestProvider started");
        using var second = Start();
        // The first process still holds the instance lock, so the second is expected to write "is
        // already running" and exit, which lets ReadToEnd return.
        Assert.Contains("is already running", second.StandardOutput.ReadToEnd());
        first.StandardInput.Close();
        Assert.True(first.WaitForExit(30000));
    }
}
