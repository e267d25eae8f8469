/*
 * Downloads a signed release description and checks its RSA signature and sequence number against
 * the last installed release. It then fetches or repairs a client jar and an architecture-specific
 * Java runtime zip in 1 MiB chunks, each checked against a SHA-256 hash, extracts the runtime and
 * checks every inventoried file, and launches the client with that runtime. Main holds a named
 * mutex while Prepare runs on a worker thread behind a small progress window, and releases the
 * mutex once the game process has started. The fields root, client and runtime are set in that
 * order, first by Main and then by Prepare, and Game reads them. The status, showReport and
 * closeStartupReport callbacks start as no-ops until Main swaps in delegates that post to the
 * window thread, and every step appends to a timestamped report file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class CyvaLioUpdater
{
    /// <summary>
    /// Base address for latest.json and for artifacts named by their SHA-256 plus extension; names
    /// are appended directly, so an override from the environment must end with a slash.
    /// </summary>
    private static readonly string Origin = Environment.GetEnvironmentVariable("CYVALIO_UPDATE_ORIGIN") ?? "https://www.game-updates.example/excludecf/updates/";
    /// <summary>
    /// MaxJsonLength also serves as the byte cap Latest applies to the downloaded metadata (262144
    /// bytes).
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 262144 };
    /// <summary>
    /// XML RSA public key used by Verify; a manifest passes only if it was signed with the matching
    /// private key.
    /// </summary>
    private const string PublicKey = "<RSAKeyValue><Modulus>nnbdYBhajNalmqCAdaEVw10unxjNIK3ogihJZbcik9t61iGsIbCliM8iMbujSCByfZHTpATueVTN+HPZPxMl9AYlbGiEurGXsC+WT+ZkLmnrXKvypqtzklOp6tWzPP8lQ6wGApMNzqWXjPr+U43OJWnztURb7gnIpxhxbz92M+y56/uIwElqr1jJtRd2QqicDHeut5l0GyrMwDvAPU3wGDJElg9s8Hlp0ihSeXS7lmqFZ7oSQb9oeawh6xuLJjaPKe/3bskIUonOeisBKyLaVXr+7vLAJNh69NkVc2hwqPsVLjQAAz271UOScBxl7bnwSuoF8mro9YsrcFWr/pI06kWY1NYUQpN0apSepXU+ey6W26RVz6meH3lls9az6FfjFiLHmUDKPar2rBxL0X8Wlo+Zn64MAXqFczrxW/X/jt9n49wCmD5EZNybeJdxmioa5nT+zVyVTBNS2ouxSKSgxUJZNPypMuu8yIyEfMo77vylUTy7SCsOBmdwLX79vNIN</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// An artifact of size bytes must list ceil(size / Chunk) chunk hashes; 2,500,000 bytes gives 3
    /// chunks, the last one 402,848 bytes long.
    /// </summary>
    private const int Chunk = 1024 * 1024;
    /// <summary>
    /// root must be set by Main before Local is called; Prepare fills client and runtime, and Game
    /// reads them.
    /// </summary>
    internal static string root, client, runtime;
    /// <summary>
    /// Progress callback taking a message and a percentage; it stays a no-op in --verify-only mode.
    /// </summary>
    private static Action<string, int> status = (s, p) => { };
    internal static string reportPath;
    /// <summary>
    /// Serializes appends from the worker thread and the client's output handler threads with the
    /// report window's reads of the same file.
    /// </summary>
    private static readonly object reportGate = new object();
    private static Action showReport = () => { };
    private static Action closeStartupReport = () => { };
    /// <summary>
    /// Exchanged to 1 at most once, so only the first ready marker closes the report window.
    /// </summary>
    private static int readyObserved;
    /// <summary>
    /// Set when installed.json already records the same client or runtime digest, so a missing file
    /// is reported as a problem rather than treated as a first install.
    /// </summary>
    private static bool knownClient, knownRuntime;

    /// <summary>
    /// The icon is cloned so the returned copy stays usable after the resource stream and the
    /// source icon are disposed.
    /// </summary>
    private static Icon ApplicationIcon()
    {
        using (Stream stream = typeof(CyvaLioUpdater).Assembly.GetManifestResourceStream("CyvaLio.icon"))
        using (Icon source = new Icon(stream)) return (Icon)source.Clone();
    }
    /// <summary>
    /// The returned callback may run on any thread: it posts to owner's UI thread and closes
    /// whatever report window currentReport returns at that moment, ignoring the
    /// InvalidOperationException BeginInvoke throws when owner has no window handle.
    /// </summary>
    private static Action CloseReportWhenReady(Form owner, Func<Form> currentReport)
    {
        return delegate
        {
            try { if (!owner.IsDisposed) owner.BeginInvoke(new Action(() => { Form report = currentReport(); if (report != null && !report.IsDisposed) report.Close(); })); }
            catch (InvalidOperationException) { }
        };
    }
    private static void ObserveClientOutput(string source, string line)
    {
        // Only a stdout line exactly equal to the marker counts; stderr lines carry the source
        // "CLIENT ERROR" and never match.
        if (source == "CLIENT" && line == "CYVALIO_CLIENT_READY" && Interlocked.Exchange(ref readyObserved, 1) == 0)
        {
            Report("PASS: native client login screen loaded successfully; closing startup report.");
            closeStartupReport();
        }
    }
    private static void Report(string message)
    {
        // Until BeginReport sets the path, messages are dropped.
        if (reportPath == null) return;
        // Write failures are ignored so that reporting can never stop an update.
        try { lock (reportGate) File.AppendAllText(reportPath, DateTime.UtcNow.ToString("u") + " " + message + Environment.NewLine, Encoding.UTF8); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Logs the message, then opens the report window; showReport stays a no-op until Main installs
    /// the UI version.
    /// </summary>
    private static void Problem(string message)
    {
        Report("PROBLEM: " + message);
        showReport();
    }
    internal static void BeginReport()
    {
        // UTC time to the millisecond plus eight hex digits of a GUID keeps two runs in the same
        // millisecond from sharing a report file.
        reportPath = Local("launcher-report-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
        Report("CyvaLio startup file verification\r\nWindows: " + Environment.OSVersion + "; "
            + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + "\r\nApplication folder: " + root);
    }
    private static Form ReportWindow()
    {
        Form window = new Form { Icon = ApplicationIcon(), Text = "CyvaLio - full startup report", Width = 850, Height = 600, StartPosition = FormStartPosition.CenterScreen };
        TextBox details = new TextBox { Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
        TextBox path = new TextBox { Text = "Saved report: " + reportPath, ReadOnly = true, Dock = DockStyle.Bottom };
        window.Controls.Add(details); window.Controls.Add(path);
        // The whole file is re-read under reportGate, and the box is replaced only when the text
        // changed, so the caret jumps to the end only on new output.
        Action refresh = () => { try { string text; lock (reportGate) text = File.ReadAllText(reportPath, Encoding.UTF8); if (text != details.Text) { details.Text = text; details.SelectionStart = details.TextLength; details.ScrollToCaret(); } } catch (IOException) { } };
        // A WinForms timer ticks on the UI thread, so refresh can touch the controls directly.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 }; timer.Tick += delegate { refresh(); };
        window.Shown += delegate { refresh(); timer.Start(); };
        window.FormClosed += delegate { timer.Dispose(); };
        return window;
    }
    private static void Failure(Exception failure)
    {
        // Everything is swallowed because Failure is called from catch blocks; the error text also
        // goes atomically into launcher-error.txt together with the report path.
        try { Report("FAILED: " + failure.ToString()); AtomicText(Local("launcher-error.txt"), failure.ToString() + "\r\nFull report: " + reportPath); }
        catch { }
    }
    private static string Hash(byte[] data) { using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(data)); }
    /// <summary>
    /// Bytes 0xAB, 0x01 become "AB-01" and then "ab01"; lower case is what Digest accepts.
    /// </summary>
    private static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant(); }
    private static string FileHash(string path) { using (SHA256 h = SHA256.Create()) using (FileStream s = File.OpenRead(path)) return Hex(h.ComputeHash(s)); }
    /// <summary>
    /// Walks from the full path up through every parent to the drive root and throws if any
    /// existing component is a reparse point, such as a symbolic link or junction.
    /// </summary>
    private static void Safe(string path)
    {
        for (string current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
            if ((Directory.Exists(current) || File.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Unsupported link in application folder.");
    }
    private static string Local(string name) { string p = Path.Combine(root, name); Safe(p); return p; }
    /// <summary>
    /// The text is written to path plus ".new" and then replaced or moved over the target, so a
    /// reader sees either the old text or the complete new text; a leftover .new file is
    /// overwritten.
    /// </summary>
    private static void AtomicText(string path, string text)
    {
        Safe(path); string s = path + ".new"; Safe(s); File.WriteAllText(s, text, Encoding.UTF8);
        if (File.Exists(path)) File.Replace(s, path, null); else File.Move(s, path);
    }
    /// <summary>
    /// Exactly 64 lowercase hex characters; \A and \z anchor the whole string, so a trailing
    /// newline is rejected.
    /// </summary>
    private static bool Digest(string s) { return s != null && Regex.IsMatch(s, "\\A[a-f0-9]{64}\\z"); }
    /// <summary>
    /// Requires 1 &lt;= size &lt;= max and a chunk count equal to the rounded-up quotient; a size
    /// of exactly 1,048,576 gives (1048576 + 1048575) / 1048576 = 1 chunk.
    /// </summary>
    private static void Validate(Artifact a, long max)
    {
        if (a == null || !Digest(a.sha256) || a.size <= 0 || a.size > max || a.chunks == null || a.chunks.Length != (a.size + Chunk - 1) / Chunk) throw new IOException("Invalid update artifact.");
        foreach (string c in a.chunks) if (!Digest(c)) throw new IOException("Invalid update chunk.");
    }
    /// <summary>
    /// The signature covers the raw manifest bytes and is checked before those bytes are parsed, so
    /// a Release is only ever built from signed content; malformed base64 throws FormatException
    /// here.
    /// </summary>
    internal static Release Verify(string text)
    {
        Envelope e = Json.Deserialize<Envelope>(text);
        byte[] manifest = Convert.FromBase64String(e.manifest), signature = Convert.FromBase64String(e.signature);
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
        {
            rsa.FromXmlString(PublicKey);
            // RSACryptoServiceProvider.VerifyData checks a PKCS#1 v1.5 signature over the SHA-256
            // of the manifest.
            if (!rsa.VerifyData(manifest, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new IOException("Update signature is invalid.");
        }
        Release r = Json.Deserialize<Release>(Encoding.UTF8.GetString(manifest));
        if (r.format != 1 || r.sequence <= 0 || !Digest(r.cache) || r.version == null || !Regex.IsMatch(r.version, "\\A[A-Za-z0-9._-]{1,64}\\z")) throw new IOException("Invalid release metadata.");
        // Shifting by 20 gives MiB: a client may be up to 256 MiB and a runtime package up to 512
        // MiB.
        Validate(r.client, 256L << 20); Validate(r.runtime, 512L << 20);
        // The 32-bit runtime is optional here; SelectRuntime rejects its absence only on 32-bit
        // Windows.
        if (r.runtime_x86 != null) Validate(r.runtime_x86, 512L << 20);
        return r;
    }
    internal static Artifact SelectRuntime(Release release, bool os64)
    {
        Artifact a = os64 ? release.runtime : release.runtime_x86;
        if (a == null) throw new IOException("The update server has no Java package for this Windows architecture.");
        return a;
    }
    private static string RuntimeDigest(Artifact artifact) { return artifact == null ? null : artifact.sha256; }
    /// <summary>
    /// Redirects are off, so every response must come from Origin itself; identity encoding keeps
    /// the byte ranges equal to the raw file bytes that Download hashes.
    /// </summary>
    private static HttpWebRequest Request(string url)
    {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url); r.AllowAutoRedirect = false; r.Timeout = 15000; r.ReadWriteTimeout = 20000; r.UserAgent = "AldeTia/1";
        r.Headers[HttpRequestHeader.AcceptEncoding] = "identity"; r.Proxy = WebRequest.DefaultWebProxy; return r;
    }
    private static string Latest()
    {
        // The tick count makes each URL unique, so a cached copy of an older latest.json is not
        // returned.
        using (HttpWebResponse response = (HttpWebResponse)Request(Origin + "latest.json?t=" + DateTime.UtcNow.Ticks).GetResponse())
        {
            if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Cannot check for updates.");
            using (Stream input = response.GetResponseStream()) using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = new byte[4096]; int n;
                // The check runs before each write, so a body longer than 262144 bytes is rejected
                // without buffering the excess.
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { if (ms.Length + n > Json.MaxJsonLength) throw new IOException("Update metadata is too large."); ms.Write(buffer, 0, n); }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
    /// <summary>
    /// Read may return fewer bytes than asked, so it loops; stopping short at end of stream throws,
    /// so callers always get exactly size bytes.
    /// </summary>
    private static byte[] ReadBlock(Stream input, int size)
    {
        byte[] b = new byte[size]; int o = 0, n;
        while (o < size && (n = input.Read(b, o, size - o)) > 0) o += n;
        if (o != size) throw new EndOfStreamException("Connection interrupted. Open the launcher again to resume.");
        return b;
    }
    /// <summary>
    /// Returns the path of sha256 plus extension under root once the whole file matches its hash.
    /// It reuses a verified existing file; for a .jar it copies a matching jar shipped beside the
    /// executable; otherwise it builds a .part file chunk by chunk and downloads only the chunks
    /// not already correct in .part or in the old file.
    /// </summary>
    internal static string Download(Artifact a, string extension, string label)
    {
        status(extension == ".jar" ? "Checking client files for damage..." : "Checking saved Java download...", 0);
        string final = Local(a.sha256 + extension);
        string kind = extension == ".jar" ? "Client" : "Saved Java package";
        bool existed = File.Exists(final); long existingLength = existed ? new FileInfo(final).Length : -1;
        // The full hash is computed only when the size matches, since a different size already
        // shows damage.
        string existingHash = existed && existingLength == a.size ? FileHash(final) : null;
        if (existed && existingLength == a.size && existingHash == a.sha256)
        {
            Report("OK: " + kind + " SHA-256 verified: " + final + " (" + a.sha256 + ")"); return final;
        }
        // A first install is silent; only a damaged file, or a missing one that installed.json
        // says should exist, opens the report.
        if (existed) Problem(kind + " is damaged: " + final + "\r\nExpected: " + a.size + " bytes; SHA-256 " + a.sha256 + "\r\nFound: " + existingLength + " bytes; SHA-256 " + (existingHash == null ? "not checked because size differs" : existingHash));
        else if (extension == ".jar" ? knownClient : knownRuntime) Problem(kind + " is missing: " + final + "\r\nExpected SHA-256: " + a.sha256);
        Report("Installing / repairing latest signed " + kind + ": " + final);
        string part = Local(a.sha256 + extension + ".part");
        string current = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyvaLio.jar");
        // A jar shipped beside the executable with the exact size and hash is copied instead of
        // downloaded.
        if (extension == ".jar" && File.Exists(current) && new FileInfo(current).Length == a.size && FileHash(current) == a.sha256)
        {
            File.Copy(current, part, true);
            // Hashing the copy again catches a change to the source between the check and the
            // copy.
            if (FileHash(part) != a.sha256) throw new IOException("Local client changed while copying.");
            if (File.Exists(final)) File.Replace(part, final, null); else File.Move(part, final);
            Report("REPAIRED: verified client copied from " + current); return final;
        }
        // OpenOrCreate keeps the .part left by an interrupted run, so the download resumes;
        // FileShare.None keeps other processes from opening it meanwhile.
        using (FileStream output = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            // A .part longer than the artifact is cut back first, so leftover bytes past the end
            // are never kept.
            if (output.Length > a.size) output.SetLength(a.size);
            for (int i = 0; i < a.chunks.Length; i++)
            {
                // For 2,500,000 bytes and i = 2: offset 2,097,152, size min(1,048,576, 402,848) =
                // 402,848, and progress 209,715,200 / 2,500,000 = 83.
                long offset = (long)i * Chunk; int size = (int)Math.Min(Chunk, a.size - offset);
                status(label, (int)(offset * 100 / a.size));
                // A chunk already in .part whose hash matches is kept as it is.
                if (output.Length >= offset + size)
                {
                    output.Position = offset;
                    if (Hash(ReadBlock(output, size)) == a.chunks[i]) continue;
                }
                // Otherwise the same block is taken from the damaged final file if it still
                // matches, so only the broken blocks are fetched.
                if (File.Exists(final) && new FileInfo(final).Length >= offset + size)
                {
                    byte[] old; using (FileStream old_input = File.OpenRead(final)) { old_input.Position = offset; old = ReadBlock(old_input, size); }
                    if (Hash(old) == a.chunks[i])
                    {
                        output.Position = offset; output.Write(old, 0, old.Length); output.Flush(true); continue;
                    }
                }
                Exception last = null; byte[] data = null;
                // At most three attempts, waiting 1 s and then 2 s between them, with no wait
                // after the last.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        Report("Downloading " + kind + " bytes " + offset + "-" + (offset + size - 1) + ", attempt " + (attempt + 1));
                        // The HTTP range is inclusive, from offset to offset + size - 1.
                        HttpWebRequest request = Request(Origin + a.sha256 + extension); request.AddRange(offset, offset + size - 1);
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        {
                            // Requires a 206 response with the exact Content-Range "bytes
                            // start-end/total", a matching length and no content encoding; a
                            // server that ignores Range and answers 200 fails here.
                            if (response.StatusCode != HttpStatusCode.PartialContent || response.Headers["Content-Range"] != "bytes " + offset + "-" + (offset + size - 1) + "/" + a.size || (response.ContentLength >= 0 && response.ContentLength != size) || (!string.IsNullOrEmpty(response.ContentEncoding) && response.ContentEncoding != "identity")) throw new IOException("Invalid download range.");
                            // A further byte after the block means the server sent more than the
                            // range.
                            using (Stream input = response.GetResponseStream()) { data = ReadBlock(input, size); if (input.ReadByte() != -1) throw new IOException("Oversized download."); }
                        }
                        if (Hash(data) != a.chunks[i]) throw new IOException("Downloaded block failed verification.");
                        last = null; break;
                    }
                    catch (Exception ex)
                    {
                        // Only IO and web errors are retried; any other exception ends the
                        // download at once.
                        if (!(ex is IOException || ex is WebException)) throw;
                        // An error status's response is closed so its connection is free for the
                        // next attempt.
                        if (ex is WebException && ((WebException)ex).Response != null) ((WebException)ex).Response.Close();
                        last = ex; Problem("Download attempt failed: " + ex.ToString());
                        if (attempt < 2) Thread.Sleep(1000 * (attempt + 1));
                    }
                }
                // After three failures the .part still holds every chunk verified so far, and the
                // next run resumes from there.
                if (last != null) throw new IOException("Download paused. Open the launcher again to resume.", last);
                // Flush(true) forces the block to disk, so progress survives a crash.
                output.Position = offset; output.Write(data, 0, data.Length); output.Flush(true);
            }
            // Each chunk has been written or checked by now, so the file ends exactly at size.
            output.SetLength(a.size);
        }
        if (FileHash(part) != a.sha256) throw new IOException("Download failed final verification.");
        if (File.Exists(final)) File.Replace(part, final, null); else File.Move(part, final);
        Report("REPAIRED / INSTALLED: " + kind + " passed final SHA-256 verification: " + a.sha256);
        status(label, 100); return final;
    }
    /// <summary>
    /// Maps a relative forward-slash name into directory. It rejects backslashes, colons, a leading
    /// slash, more than 30 segments, and any result outside directory after ".." is resolved, so
    /// "bin/../../x" fails; the separator in the prefix check keeps a sibling such as
    /// "runtime-abcX" from passing as under "runtime-abc".
    /// </summary>
    private static string Child(string directory, string name)
    {
        if (string.IsNullOrEmpty(name) || name.Contains("\\") || name.Contains(":") || name.StartsWith("/") || name.Split('/').Length > 30) throw new IOException("Invalid runtime path.");
        string path = Path.GetFullPath(Path.Combine(directory, name.Replace('/', Path.DirectorySeparatorChar))); if (!path.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid runtime path."); Safe(path); return path;
    }
    /// <summary>
    /// Each inventory line is "&lt;sha256&gt;\t&lt;relative path&gt;", with an optional trailing
    /// \r. A malformed line aborts at once, while missing and damaged files are collected so that
    /// one exception lists them all; files not in the inventory are not checked.
    /// </summary>
    private static void VerifyRuntime(string directory, string inventory)
    {
        int checkedCount = 0; StringBuilder problems = new StringBuilder();
        foreach (string line in inventory.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string l = line.TrimEnd('\r'); string[] parts = l.Split('\t'); if (parts.Length != 2 || !Digest(parts[0])) throw new IOException("Invalid runtime inventory."); string path = Child(directory, parts[1]);
            if (!File.Exists(path)) problems.AppendLine("Java file is missing: " + path + "; expected SHA-256 " + parts[0]);
            else
            {
                string actual = FileHash(path);
                if (actual != parts[0]) problems.AppendLine("Java file is damaged: " + path + "; expected SHA-256 " + parts[0] + "; found " + actual);
                checkedCount++;
            }
        }
        if (problems.Length > 0) throw new IOException("Java runtime verification failed:\r\n" + problems);
        Report("OK: Java runtime inventory verified (" + checkedCount + " files): " + directory);
    }
    /// <summary>
    /// Reuses runtime-&lt;sha256&gt; if it passes the inventory. Otherwise it extracts everything
    /// into a fresh .preparing-&lt;guid&gt; folder, verifies it, moves any old folder aside as
    /// .damaged-&lt;guid&gt; and renames the new one into place, so the final name only ever holds
    /// a verified runtime.
    /// </summary>
    internal static string Runtime(string zip, Artifact artifact)
    {
        string final = Local("runtime-" + artifact.sha256); string inventory;
        using (ZipArchive archive = ZipFile.OpenRead(zip))
        {
            ZipArchiveEntry inventory_entry = archive.GetEntry("runtime.inventory");
            // Length is the uncompressed size, capped like the metadata at 262144 bytes.
            if (inventory_entry == null || inventory_entry.Length > 262144) throw new IOException("Missing runtime inventory.");
            using (StreamReader reader = new StreamReader(inventory_entry.Open(), Encoding.UTF8)) inventory = reader.ReadToEnd();
            if (Directory.Exists(final)) { try { VerifyRuntime(final, inventory); return final; } catch (IOException ex) { Problem(ex.Message); } }
            else if (knownRuntime) Problem("Java runtime folder is missing: " + final);
            Report("Installing / repairing Java runtime from verified package: " + zip);
            string temporary = Local("runtime-" + artifact.sha256 + ".preparing-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            // Entries ending in "/" are directories and are skipped; every file name goes through
            // Child, and ExtractToFile without overwrite throws if two entries target the same
            // file.
            foreach (ZipArchiveEntry entry in archive.Entries) { if (!entry.FullName.EndsWith("/", StringComparison.Ordinal)) { string target = Child(temporary, entry.FullName); Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target); } }
            VerifyRuntime(temporary, inventory);
            if (Directory.Exists(final)) Directory.Move(final, final + ".damaged-" + Guid.NewGuid().ToString("N"));
            Directory.Move(temporary, final); Report("REPAIRED / INSTALLED: Java runtime verified: " + final);
        }
        return final;
    }
    /// <summary>
    /// Refuses to start while any of these variables is set, because javaw would read extra options
    /// or a class path from them. The heap is 2048 MB on 64-bit Windows and 768 MB on 32-bit, and
    /// each output line goes to the client log, the report and the ready-marker check.
    /// </summary>
    internal static Process Game(bool repair)
    {
        foreach (string name in new string[] { "JAVA_TOOL_OPTIONS", "_JAVA_OPTIONS", "JDK_JAVA_OPTIONS", "CLASSPATH" })
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name))) throw new IOException("Unexpected Java startup setting: " + name);
        ProcessStartInfo info = new ProcessStartInfo { FileName = Path.Combine(runtime, "bin", "javaw.exe"), UseShellExecute = false, CreateNoWindow = true, Arguments = "-Xmx" + (Environment.Is64BitOperatingSystem ? "2048" : "768") + "m -jar \"" + client + "\"" + (repair ? " --repair" : ""), WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true };
        string clientLog = Local("client-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".log");
        // clientGate serializes writes from the stdout and stderr handlers, which can run on
        // different threads.
        StreamWriter clientWriter = new StreamWriter(clientLog) { AutoFlush = true }; object clientGate = new object();
        Report("Starting signed client; cache files will be verified before login. Client log: " + clientLog);
        Action<string, string> output = (source, line) =>
        {
            // A null line marks the end of that stream.
            if (line == null) return;
            lock (clientGate) clientWriter.WriteLine(line);
            Report(source + ": " + line);
            ObserveClientOutput(source, line);
            if (line.StartsWith("Installing or repairing ") || line.StartsWith("Cache preparation failed:")) Problem(line);
        };
        Process process = new Process { StartInfo = info };
        process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { output("CLIENT", e.Data); };
        process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { output("CLIENT ERROR", e.Data); };
        // Asynchronous reading must begin after Start; exit events are enabled only once the
        // Exited handler is attached.
        process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
        process.Exited += delegate { lock (clientGate) clientWriter.Flush(); };
        process.EnableRaisingEvents = true;
        return process;
    }
    /// <summary>
    /// Runs on a worker thread: fetch and verify, compare with installed.json, fetch the client,
    /// fetch and extract the runtime, and only then record the release, so a failed run leaves the
    /// previous installed.json in place.
    /// </summary>
    private static void Prepare()
    {
        status("Checking for client and cache updates...", 0);
        string current = Latest(); Release r = Verify(current); string installed = Local("installed.json");
        Report("OK: latest release signature verified. Version " + r.version + ", sequence " + r.sequence + "\r\nCache manifest identity: " + r.cache);
        // The stored release is re-verified, so an edited installed.json throws before it is used.
        if (File.Exists(installed)) { Release previous = Verify(File.ReadAllText(installed));
            // With previous sequence 7, sequence 6 is rejected; sequence 7 must match every field;
            // 8 may change anything.
            if (r.sequence < previous.sequence || (r.sequence == previous.sequence && (r.client.sha256 != previous.client.sha256 || r.runtime.sha256 != previous.runtime.sha256 || RuntimeDigest(r.runtime_x86) != RuntimeDigest(previous.runtime_x86) || r.cache != previous.cache || r.version != previous.version))) throw new IOException("The update server returned an older or conflicting release.");
            // Without installed.json both flags stay false.
            knownClient = previous.client.sha256 == r.client.sha256; knownRuntime = RuntimeDigest(Environment.Is64BitOperatingSystem ? previous.runtime : previous.runtime_x86) == SelectRuntime(r, Environment.Is64BitOperatingSystem).sha256; }
        client = Download(r.client, ".jar", "Installing / repairing latest client...");
        Artifact selected = SelectRuntime(r, Environment.Is64BitOperatingSystem); string architecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"; Report("Selected " + architecture + " Java runtime: " + selected.sha256);
        string runtimeZip = Download(selected, ".zip", "Downloading " + architecture + " Java (one-time setup)..."); status("Verifying " + architecture + " Java...", 100); runtime = Runtime(runtimeZip, selected);
        AtomicText(installed, current);
        status("Starting cache verification and automatic repair...", 100);
        Report("OK: client and Java files verified. Every normal game start also verifies and repairs the cache.");
    }
    /// <summary>
    /// Exit codes: 0 success, 1 failure, 2 unknown argument, 3 mutex not obtained within 180 s.
    /// </summary>
    [STAThread] private static int Main(string[] args)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // --data-dir= is 11 characters, so Substring(11) is the folder that follows it.
        root = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyvaLio", "updater")); bool verify = false, repairRequested = false;
        foreach (string arg in args) { if (arg == "--verify-only") verify = true; else if (arg == "--repair") repairRequested = true; else if (arg.StartsWith("--data-dir=")) root = Path.GetFullPath(arg.Substring(11)); else return 2; }
        using (Mutex mutex = new Mutex(false, @"Local\CyvaLio-Auto-Updater-1"))
        {
            // An abandoned mutex, whose owner ended without releasing it, is acquired anyway and
            // treated as owned.
            bool owns; try { owns = mutex.WaitOne(180000); } catch (AbandonedMutexException) { owns = true; }
            if (!owns) { if (!verify) MessageBox.Show("Another CyvaLio update is still preparing. Please try again shortly.", "CyvaLio"); return 3; }
            try
            {
                Safe(root); Directory.CreateDirectory(root); BeginReport();
                // No window is made in this mode, so status, showReport and closeStartupReport
                // stay no-ops.
                if (verify) { Prepare(); Report("PASS: client and Java verification complete (--verify-only; cache is checked when starting the client)."); return 0; }
                Application.EnableVisualStyles(); Form form = new Form { Icon = ApplicationIcon(), Text = "CyvaLio Launcher", Width = 530, Height = 170, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false };
                Label progress = new Label { Left = 20, Top = 20, Width = 475, Height = 40, Text = "Checking for updates..." }; ProgressBar bar = new ProgressBar { Left = 20, Top = 65, Width = 475 };
                form.Controls.Add(progress); form.Controls.Add(bar);
                LinkLabel reportLink = new LinkLabel { Left = 20, Top = 95, Width = 475, Text = "View full file verification and repair report" }; form.Controls.Add(reportLink);
                Form reportView = null;
                Action openReport = delegate { if (reportView == null || reportView.IsDisposed) { reportView = ReportWindow(); reportView.Show(); } else reportView.Activate(); };
                closeStartupReport = CloseReportWhenReady(form, delegate { return reportView; });
                reportLink.LinkClicked += delegate { openReport(); };
                // Problem calls this from the worker thread, so the report is opened by posting to
                // the form's thread.
                showReport = delegate { try { if (!form.IsDisposed) form.BeginInvoke(openReport); } catch (InvalidOperationException) { } };
                form.FormClosed += delegate { if (reportView != null && !reportView.IsDisposed) reportView.Close(); };
                // Progress is clamped to 0-100 because ProgressBar.Value throws outside its range.
                int exitCode = 0; status = delegate(string s, int p) { if (!form.IsDisposed) form.BeginInvoke(new Action(delegate { progress.Text = s; bar.Value = Math.Max(0, Math.Min(100, p)); })); };
                // Prepare runs on the thread pool to keep the window responsive; the await
                // continuations return to the WinForms context, which is Main's thread, so
                // ReleaseMutex runs on the thread that acquired the mutex.
                form.Shown += async delegate {
                    // The mutex is freed once the game is running so another launcher can prepare;
                    // owns = false stops the finally block in Main from releasing it again, and a
                    // non-zero client exit code is treated as a failure.
                    try { await System.Threading.Tasks.Task.Run(new Action(Prepare)); Process currentGame = Game(repairRequested); try { mutex.ReleaseMutex(); owns = false; form.Hide(); await System.Threading.Tasks.Task.Run(() => currentGame.WaitForExit()); currentGame.WaitForExit(); Report("Client exit code: " + currentGame.ExitCode); if (currentGame.ExitCode != 0) throw new IOException("Game startup failed (exit " + currentGame.ExitCode + "). See the full report for file, cache and download details."); }
                    finally { if (currentGame != null) currentGame.Dispose(); } Report("PASS: session completed."); form.Close(); }
                    catch (Exception ex) { exitCode = 1; Failure(ex); if (reportView != null && !reportView.IsDisposed) reportView.Close(); if (reportPath != null && File.Exists(reportPath)) { using (Form view = ReportWindow()) view.ShowDialog(); } else MessageBox.Show(ex.Message, "CyvaLio"); form.Close(); }
                };
                // Run blocks until the form closes; exitCode is whatever the Shown handler set by
                // then.
                Application.Run(form); return exitCode;
            }
            catch (Exception ex) { Failure(ex); if (!verify) { if (reportPath != null && File.Exists(reportPath)) { using (Form view = ReportWindow()) view.ShowDialog(); } else MessageBox.Show(ex.Message, "CyvaLio"); } return 1; }
            finally { if (owns) mutex.ReleaseMutex(); }
        }
    }
}
