using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web.Script.Serialization;

namespace System.Runtime.CompilerServices { [AttributeUsage(AttributeTargets.Method)] internal sealed class ModuleInitializerAttribute : Attribute { } }

// One stand-in release, published and served on loopback by the stand-in update server, with the
// launcher's origin pointed at it.
internal static class StandIn
{
    private static int port;
    private static readonly Lazy<string> published = new Lazy<string>(Publish);

    // The launcher reads CYVALIO_UPDATE_ORIGIN once, when its class is first used, so the origin is
    // set as this assembly loads, before any test reaches the launcher.
    [ModuleInitializer]
    internal static void PointLauncherHere()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Environment.SetEnvironmentVariable("CYVALIO_UPDATE_ORIGIN", "http://127.0.0.1:" + port + "/");
    }

    // The folder that the stand-in server publishes the release into and serves.
    internal static string Served { get { return published.Value; } }

    // The release read straight out of latest.json: the signature check refuses it, so tests of
    // what follows the check start from here.
    internal static Release Release
    {
        get
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            Envelope envelope = json.Deserialize<Envelope>(File.ReadAllText(Path.Combine(Served, "latest.json")));
            return json.Deserialize<Release>(Encoding.UTF8.GetString(Convert.FromBase64String(envelope.manifest)));
        }
    }

    private static string Publish()
    {
        string work = NewFolder(), runtime = Path.Combine(work, "runtime", "bin");
        Directory.CreateDirectory(runtime);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "javaw.exe"), Path.Combine(runtime, "javaw.exe"));
        byte[] client = new byte[2500000]; new Random(7).NextBytes(client);
        File.WriteAllBytes(Path.Combine(work, "client.jar"), client);
        File.WriteAllText(Path.Combine(work, "cache.manifest"), "cache");
        string served = Path.Combine(work, "release");
        UpdateServer.Publish(Path.Combine(work, "client.jar"), Path.Combine(work, "runtime"), Path.Combine(work, "cache.manifest"), served);
        UpdateServer.Start(served, port);
        return served;
    }

    internal static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "cyvalio-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder); return folder;
    }

    // A new data folder with a report begun in it, as the launcher's start makes them.
    internal static string Begin()
    {
        CyvaLioUpdater.root = NewFolder(); CyvaLioUpdater.BeginReport(); return CyvaLioUpdater.root;
    }

    internal static string Report() { return File.ReadAllText(CyvaLioUpdater.reportPath); }
}
