using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ReleaseTests
{
    [Fact]
    public void SelectRuntimeTakesTheArchitecturesPackage()
    {
        Artifact x64 = new Artifact(), x86 = new Artifact();
        Assert.Same(x64, CyvaLioUpdater.SelectRuntime(new Release { runtime = x64, runtime_x86 = x86 }, true));
        Assert.Same(x86, CyvaLioUpdater.SelectRuntime(new Release { runtime = x64, runtime_x86 = x86 }, false));
        IOException missing = Assert.Throws<IOException>(() => CyvaLioUpdater.SelectRuntime(new Release { runtime = x64 }, false));
        Assert.Contains("no Java package for this Windows architecture", missing.Message);
    }

    private static int Launcher(params string[] args)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyvaLio.exe");
        // Arguments are joined with spaces, so the caller quotes any that hold a path.
        using (Process launcher = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false }))
        {
            launcher.WaitForExit(); return launcher.ExitCode;
        }
    }

    [Fact]
    public void VerifyOnlyRefusesTheStandInReleaseSignature()
    {
        // Reading Served publishes the release and starts the server on first use.
        Assert.True(Directory.Exists(StandIn.Served));
        string data = StandIn.NewFolder();
        Assert.Equal(1, Launcher("--verify-only", "\"--data-dir=" + data + "\""));
        string report = Directory.GetFiles(data, "launcher-report-*.txt").Single();
        Assert.Contains("FAILED: System.IO.IOException: Update signature is invalid.", File.ReadAllText(report));
        Assert.Contains("Full report: " + report, File.ReadAllText(Path.Combine(data, "launcher-error.txt")));
        Assert.Equal(2, Launcher("--bogus"));
    }
}
