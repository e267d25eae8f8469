// Stand-in for the launcher's update server, which can't be had here. `publish` writes a release
// in the form the launcher reads, signed with a throwaway key (the maker's private key is not
// here, so the launcher refuses it as it should); `serve` serves a folder over HTTP on loopback.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public static class UpdateServer
{
    private const int Chunk = 1024 * 1024;

    public static int Main(string[] args)
    {
        if (args.Length == 5 && args[0] == "publish") { Publish(args[1], args[2], args[3], args[4]); return 0; }
        if (args.Length == 3 && args[0] == "serve") { Start(args[1], int.Parse(args[2])); Thread.Sleep(Timeout.Infinite); }
        Console.Error.WriteLine("usage: UpdateServer publish CLIENT RUNTIME_DIR CACHE_MANIFEST OUT_DIR | serve DIR PORT");
        return 2;
    }

    private static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant(); }
    public static string Sha256(byte[] data) { return Sha256(data, 0, data.Length); }
    private static string Sha256(byte[] data, int offset, int count) { using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(data, offset, count)); }

    // Copies FILE into OUT_DIR as <sha256><extension> and describes it as the launcher's Artifact.
    private static Dictionary<string, object> Artifact(string file, string outDir, string extension)
    {
        byte[] data = File.ReadAllBytes(file);
        string[] chunks = new string[(data.Length + Chunk - 1) / Chunk];
        for (int i = 0; i < chunks.Length; i++)
            chunks[i] = Sha256(data, i * Chunk, Math.Min(Chunk, data.Length - i * Chunk));
        string sha256 = Sha256(data);
        File.WriteAllBytes(Path.Combine(outDir, sha256 + extension), data);
        return new Dictionary<string, object> { { "sha256", sha256 }, { "size", data.LongLength }, { "chunks", chunks } };
    }

    public static void Publish(string client, string runtimeDir, string cacheManifest, string outDir)
    {
        Directory.CreateDirectory(outDir);
        string zip = Path.Combine(outDir, "runtime.zip.tmp"), root = Path.GetFullPath(runtimeDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        File.Delete(zip);
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            StringBuilder inventory = new StringBuilder();
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string name = file.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                archive.CreateEntryFromFile(file, name);
                inventory.Append(Sha256(File.ReadAllBytes(file)) + "\t" + name + "\n");
            }
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry("runtime.inventory").Open())) writer.Write(inventory);
        }
        Dictionary<string, object> release = new Dictionary<string, object> {
            { "format", 1 }, { "sequence", 1 }, { "version", "1.0.0" }, { "cache", Sha256(File.ReadAllBytes(cacheManifest)) },
            { "client", Artifact(client, outDir, ".jar") }, { "runtime", Artifact(zip, outDir, ".zip") } };
        File.Delete(zip);
        JavaScriptSerializer json = new JavaScriptSerializer();
        byte[] manifest = Encoding.UTF8.GetBytes(json.Serialize(release)), signature;
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(3072) { PersistKeyInCsp = false })
            signature = rsa.SignData(manifest, CryptoConfig.MapNameToOID("SHA256"));
        File.WriteAllText(Path.Combine(outDir, "latest.json"), json.Serialize(new Dictionary<string, string> {
            { "manifest", Convert.ToBase64String(manifest) }, { "signature", Convert.ToBase64String(signature) } }));
    }

    // Serves the files of DIR by name on http://127.0.0.1:PORT/ until the process ends; a single
    // "Range: bytes=A-B" is answered with that part of the file.
    public static HttpListener Start(string dir, int port)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() => { while (listener.IsListening) { try { Answer(dir, listener.GetContext()); } catch (HttpListenerException) { } catch (ObjectDisposedException) { } catch (IOException) { } } }) { IsBackground = true }.Start();
        return listener;
    }

    private static void Answer(string dir, HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        using (response)
        {
            string name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')), path = Path.Combine(dir, name);
            if (name.Length == 0 || name != Path.GetFileName(name) || !File.Exists(path)) { response.StatusCode = 404; return; }
            byte[] data = File.ReadAllBytes(path);
            long from = 0, to = data.Length - 1;
            Match range = Regex.Match(context.Request.Headers["Range"] ?? "", "\\Abytes=(\\d+)-(\\d+)\\z");
            if (range.Success)
            {
                from = long.Parse(range.Groups[1].Value); to = Math.Min(long.Parse(range.Groups[2].Value), data.Length - 1);
                if (from > to) { response.StatusCode = 416; response.AddHeader("Content-Range", "bytes */" + data.Length); return; }
                response.StatusCode = 206; response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
            }
            response.ContentLength64 = to - from + 1;
            response.OutputStream.Write(data, (int)from, (int)(to - from + 1));
        }
    }
}
