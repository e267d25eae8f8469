using System.IO;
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
}
