using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class DownloadTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own data folder and
    /// report.
    /// </summary>
    public DownloadTests() { StandIn.Begin(); }

    private static string[] Downloaded(string report)
    {
        // Gives the logged byte ranges of Client download attempts in report order; an empty array
        // means nothing was fetched.
        return Regex.Matches(report, "Downloading Client bytes (\\d+-\\d+), attempt").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
    }

    [Fact]
    public void DownloadFetchesRepairsAndResumesVerifiedBlocks()
    {
        Artifact client = StandIn.Release.client;
        string jar = CyvaLioUpdater.Download(client, ".jar", "client");
        Assert.Equal(Path.Combine(CyvaLioUpdater.root, client.sha256 + ".jar"), jar);
        Assert.Equal(client.sha256, UpdateServer.Sha256(File.ReadAllBytes(jar)));
        // The 2,500,000-byte client splits into 1 MiB blocks: two full blocks of 1,048,576 bytes
        // and a last one ending at 2,499,999.
        Assert.Equal(new[] { "0-1048575", "1048576-2097151", "2097152-2499999" }, Downloaded(StandIn.Report()));

        // Flips one bit at byte 1,048,586, inside the second block, so only that block should be
        // fetched again.
        byte[] damaged = File.ReadAllBytes(jar); damaged[1048576 + 10] ^= 1; File.WriteAllBytes(jar, damaged);
        CyvaLioUpdater.BeginReport();
        CyvaLioUpdater.Download(client, ".jar", "client");
        Assert.Equal(client.sha256, UpdateServer.Sha256(File.ReadAllBytes(jar)));
        Assert.Contains("PROBLEM: Client is damaged", StandIn.Report());
        Assert.Equal(new[] { "1048576-2097151" }, Downloaded(StandIn.Report()));

        // This is a fresh data folder whose .part holds the first two blocks, with the second
        // still damaged. The first is kept, the other two are fetched, and the .part is gone once
        // the file is whole.
        string root = StandIn.Begin();
        File.WriteAllBytes(Path.Combine(root, client.sha256 + ".jar.part"), damaged.Take(2 * 1048576).ToArray());
        CyvaLioUpdater.Download(client, ".jar", "client");
        Assert.Equal(new[] { "1048576-2097151", "2097152-2499999" }, Downloaded(StandIn.Report()));
        Assert.False(File.Exists(Path.Combine(root, client.sha256 + ".jar.part")));
    }

    [Fact]
    public void DownloadPausesWhenTheServedFileDiffersFromTheManifest()
    {
        // The manifest describes 5,000 zero bytes as one block, but the served file differs in its
        // first byte, so every fetch fails verification.
        byte[] expected = new byte[5000], served = new byte[5000]; served[0] = 1;
        Artifact artifact = new Artifact { sha256 = UpdateServer.Sha256(expected), size = 5000, chunks = new[] { UpdateServer.Sha256(expected) } };
        File.WriteAllBytes(Path.Combine(StandIn.Served, artifact.sha256 + ".jar"), served);
        IOException paused = Assert.Throws<IOException>(() => CyvaLioUpdater.Download(artifact, ".jar", "client"));
        Assert.Equal("Download paused. Open the launcher again to resume.", paused.Message);
        // Three attempts at the same block are logged before the download pauses, and the .part
        // stays for a later resume.
        Assert.Equal(new[] { "0-4999", "0-4999", "0-4999" }, Downloaded(StandIn.Report()));
        Assert.Contains("Downloaded block failed verification.", StandIn.Report());
        Assert.True(File.Exists(Path.Combine(CyvaLioUpdater.root, artifact.sha256 + ".jar.part")));
    }

    [Fact]
    public void DownloadCopiesAVerifiedClientBesideTheLauncher()
    {
        Artifact client = StandIn.Release.client;
        string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyvaLio.jar");
        // The launcher should take this copy and fetch nothing; the finally deletes it so later
        // tests don't find it.
        File.Copy(Path.Combine(StandIn.Served, client.sha256 + ".jar"), beside, true);
        try
        {
            string jar = CyvaLioUpdater.Download(client, ".jar", "client");
            Assert.Equal(client.sha256, UpdateServer.Sha256(File.ReadAllBytes(jar)));
            Assert.Contains("REPAIRED: verified client copied from " + beside, StandIn.Report());
            Assert.Empty(Downloaded(StandIn.Report()));
        }
        finally { File.Delete(beside); }
    }
}
