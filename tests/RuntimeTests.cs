using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

public class RuntimeTests
{
    /// <summary>
    /// Field initializers run for each test instance, so every test gets its own data folder and
    /// report.
    /// </summary>
    private readonly string root = StandIn.Begin();
    private readonly Artifact artifact = StandIn.Release.runtime;
    private string Zip { get { return Path.Combine(StandIn.Served, artifact.sha256 + ".zip"); } }

    [Fact]
    public void RuntimeInstallsReusesAndRepairsTheRuntimeFolder()
    {
        string folder = CyvaLioUpdater.Runtime(Zip, artifact), javaw = Path.Combine(folder, "bin", "javaw.exe");
        Assert.Equal(Path.Combine(root, "runtime-" + artifact.sha256), folder);
        Assert.Contains("REPAIRED / INSTALLED: Java runtime verified: " + folder, StandIn.Report());
        string installed = UpdateServer.Sha256(File.ReadAllBytes(javaw));

        CyvaLioUpdater.BeginReport();
        Assert.Equal(folder, CyvaLioUpdater.Runtime(Zip, artifact));
        Assert.Contains("OK: Java runtime inventory verified (1 files): " + folder, StandIn.Report());
        Assert.DoesNotContain("Installing / repairing Java runtime", StandIn.Report());

        // Appending changes the hash of javaw.exe, so the next call must restore the original file
        // and set the damaged folder aside.
        File.AppendAllText(javaw, "damage");
        CyvaLioUpdater.BeginReport();
        Assert.Equal(folder, CyvaLioUpdater.Runtime(Zip, artifact));
        Assert.Contains("PROBLEM: Java runtime verification failed:\r\nJava file is damaged: " + javaw, StandIn.Report());
        Assert.Equal(installed, UpdateServer.Sha256(File.ReadAllBytes(javaw)));
        Assert.Single(Directory.GetDirectories(root, "runtime-" + artifact.sha256 + ".damaged-*"));
    }

    private string Package(string inventory, string entry)
    {
        string zip = Path.Combine(StandIn.NewFolder(), "runtime.zip");
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry("runtime.inventory").Open())) writer.Write(inventory);
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write("java");
        }
        return zip;
    }

    [Fact]
    public void RuntimeRefusesUnsafeAndIncompletePackages()
    {
        // Sixty-four characters give the length of a SHA-256 hex digest. The three packages differ
        // only in a path leaving the folder, a space where a tab belongs, and an inventory naming
        // a missing file.
        string digest = new string('a', 64);
        Assert.Equal("Invalid runtime path.", Assert.Throws<IOException>(() => CyvaLioUpdater.Runtime(Package("", "../x"), artifact)).Message);
        Assert.Equal("Invalid runtime inventory.", Assert.Throws<IOException>(() => CyvaLioUpdater.Runtime(Package(digest + " bin/java.exe\n", "bin/java.exe"), artifact)).Message);
        IOException missing = Assert.Throws<IOException>(() => CyvaLioUpdater.Runtime(Package(digest + "\tbin/javaw.exe\n", "bin/java.exe"), artifact));
        Assert.StartsWith("Java runtime verification failed", missing.Message);
        Assert.False(Directory.Exists(Path.Combine(root, "runtime-" + artifact.sha256)));
    }

    [Fact]
    public void GameStartsTheClientWithTheInstalledRuntime()
    {
        CyvaLioUpdater.client = CyvaLioUpdater.Download(StandIn.Release.client, ".jar", "client");
        CyvaLioUpdater.runtime = CyvaLioUpdater.Runtime(Zip, artifact);
        // With JAVA_TOOL_OPTIONS set, Game must refuse before starting Java, so no client log
        // appears; the finally clears it for later tests.
        Environment.SetEnvironmentVariable("JAVA_TOOL_OPTIONS", "-Xmx1m");
        try { Assert.Equal("Unexpected Java startup setting: JAVA_TOOL_OPTIONS", Assert.Throws<IOException>(() => CyvaLioUpdater.Game(true)).Message); }
        finally { Environment.SetEnvironmentVariable("JAVA_TOOL_OPTIONS", null); }
        Assert.Empty(Directory.GetFiles(root, "client-*.log"));

        using (Process game = CyvaLioUpdater.Game(true)) { game.WaitForExit(); Assert.Equal(0, game.ExitCode); }
        string report = StandIn.Report();
        Assert.Contains("CLIENT: javaw stand-in started with: -Xmx2048m -jar " + CyvaLioUpdater.client + " --repair", report);
        Assert.Contains("CLIENT: CYVALIO_CLIENT_READY", report);
        Assert.Contains("PASS: native client login screen loaded successfully", report);
        // FileShare.ReadWrite lets the log be read even while it is still open for writing.
        using (FileStream log = new FileStream(Directory.GetFiles(root, "client-*.log").Single(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            Assert.Contains("CYVALIO_CLIENT_READY", new StreamReader(log).ReadToEnd());
    }
}
