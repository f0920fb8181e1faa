/*
 * Provides the app's runtime plumbing: constants and an admin check, a settings object kept as
 * JSON under the machine-wide application data folder, a daily log file, HTTP fetches and
 * downloads with progress, runs of external processes, and shortcut creation. AppConfig.Load reads
 * config.json and fills blank or out-of-range fields from Defaults, and Save writes the object
 * back. Logger, Net, Proc and Shortcut are static helpers whose only shared state is Logger's
 * lock. Logging and known-folder lookup swallow their errors, while network and process errors
 * reach the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Globalization;
using System.Web.Script.Serialization;

namespace MiroRia {

public static class AppInfo {
    public const string Name = "ObreLia Toolkit";
    public const string Version = "1.1.3";
    public const string Website = "https://obrelia.example";
    public const string DefaultCatalogUrl = "https://obrelia.example/toolkit/software-catalog.json";

    public static bool IsAdmin {
        get {
            // Any failure to read the current identity reports non-admin instead of throwing.
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }
    }
}

/// <summary>
/// JavaScriptSerializer reads and writes the public instance properties, so any property added here
/// becomes part of config.json; the static path properties are not serialized.
/// </summary>
public class AppConfig {
    [DllImport("shell32.dll")] static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

    public string CatalogUrl { get; set; }
    public bool KeepInstallers { get; set; }
    public string DownloadDir { get; set; }

    // "latest" hoặc "fixed"
    public string DefaultVersion { get; set; }
    public string TechName { get; set; }
    public string TechPhone { get; set; }
    public bool ReferralAsked { get; set; }

    /// <summary>
    /// Each path is recomputed on every access. Because it lives under the common application data
    /// folder, all users share one config, cache and log set.
    /// </summary>
    public static string DataDir {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MiroRia"); } }
    public static string ConfigPath { get { return Path.Combine(DataDir, "config.json"); } }
    public static string CachePath { get { return Path.Combine(DataDir, "catalog_cache.json"); } }
    public static string LogDir { get { return Path.Combine(DataDir, "logs"); } }
    public static string AppsDir {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"MiroRia\Apps"); } }
    public static string ExeDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

    // Thư mục Downloads thật của Windows (KnownFolders)
    public static string UserDownloads() {
        try {
            IntPtr p;
            Guid downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            // Zero means success. The returned string buffer is COM-allocated, which is why it is
            // freed with FreeCoTaskMem after being copied.
            if (SHGetKnownFolderPath(downloads, 0, IntPtr.Zero, out p) == 0) {
                string s = Marshal.PtrToStringUni(p);
                Marshal.FreeCoTaskMem(p);
                if (!string.IsNullOrEmpty(s)) return s;
            }
        } catch { /* ignore */ }
        // Reached when the shell call fails, returns an empty path or throws.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    public static AppConfig Defaults() {
        return new AppConfig {
            CatalogUrl = AppInfo.DefaultCatalogUrl,
            KeepInstallers = false,
            DownloadDir = UserDownloads(),
            DefaultVersion = "latest",
        };
    }

    /// <summary>
    /// A missing or unparsable file yields plain defaults, while a parsed file keeps its values and
    /// only gets blanks filled.
    /// </summary>
    public static AppConfig Load() {
        AppConfig c = null;
        try {
            if (File.Exists(ConfigPath)) {
                c = new JavaScriptSerializer().Deserialize<AppConfig>(File.ReadAllText(ConfigPath, Encoding.UTF8));
            }
        } catch { c = null; }
        AppConfig d = Defaults();
        if (c == null) return d;
        if (string.IsNullOrWhiteSpace(c.CatalogUrl)) c.CatalogUrl = d.CatalogUrl;
        if (string.IsNullOrWhiteSpace(c.DownloadDir)) c.DownloadDir = d.DownloadDir;
        // DownloadDir trỏ vào thư mục Downloads dưới DataDir -> đổi về mặc định
        if (!string.IsNullOrWhiteSpace(c.DownloadDir) &&
            c.DownloadDir.TrimEnd('\\').Equals(Path.Combine(DataDir, "Downloads").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            c.DownloadDir = d.DownloadDir;
        // Any value other than exactly "fixed", including null or "Fixed", is normalized to
        // "latest".
        if (c.DefaultVersion != "fixed") c.DefaultVersion = "latest";
        return c;
    }

    public void Save() {
        // The folder is created first so the write works on a fresh machine. The file is written
        // as UTF-8 without a BOM, and write errors propagate.
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(ConfigPath, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
    }
}

public static class Logger {
    static readonly object locker = new object();
    /// <summary>
    /// The lock keeps threads in this process from interleaving appends. Each day gets its own
    /// yyyyMMdd file, and any I/O error is swallowed so logging never throws.
    /// </summary>
    public static void Write(string line) {
        try {
            lock (locker) {
                Directory.CreateDirectory(AppConfig.LogDir);
                string p = Path.Combine(AppConfig.LogDir, DateTime.Now.ToString("yyyyMMdd") + ".log");
                File.AppendAllText(p, DateTime.Now.ToString("HH:mm:ss") + "  " + line + "\r\n", Encoding.UTF8);
            }
        } catch { /* ignore */ }
    }
}

// ----------------------------- Net ------------------------------
public static class Net {
    public const string UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) MiroRia/" + AppInfo.Version;

    /// <summary>
    /// Redirects are followed for up to 15 hops. The same timeout applies to getting the response
    /// and to each stream read, and gzip or deflate bodies are decoded transparently.
    /// </summary>
    public static HttpWebRequest Create(string url, int timeoutMs) {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        // SourceForge: dùng UA kiểu trình tải
        r.UserAgent = url.IndexOf("sourceforge.net", StringComparison.OrdinalIgnoreCase) >= 0
            ? "Wget/1.21 (MiroRia/" + AppInfo.Version + ")" : UserAgent;
        r.AllowAutoRedirect = true;
        r.MaximumAutomaticRedirections = 15;
        r.Timeout = timeoutMs;
        r.ReadWriteTimeout = timeoutMs;
        r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        return r;
    }

    /// <summary>
    /// The body is decoded as UTF-8 whatever charset the server declares, and an error status
    /// surfaces as a WebException from GetResponse.
    /// </summary>
    public static string GetString(string url, int timeoutMs) {
        HttpWebRequest r = Create(url, timeoutMs);
        using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
        using (Stream st = resp.GetResponseStream())
        using (StreamReader sr = new StreamReader(st, Encoding.UTF8)) {
            return sr.ReadToEnd();
        }
    }

    // progress(received, total), cancelled() -> yêu cầu dừng
    public static string Download(string url, string path, Action<long,long> progress, Func<bool> cancelled) {
        // Bytes stream into a ".part" file that replaces path only after the loop ends, so a
        // cancelled or broken transfer leaves the part file and not a truncated target.
        string part = path + ".part";
        string serverName = null;
        using (HttpWebResponse resp = (HttpWebResponse)Create(url, 60000).GetResponse()) {
            serverName = FileNameFromHeader(resp.Headers["Content-Disposition"]);
            string ct = (resp.ContentType ?? "").ToLowerInvariant();
            // An HTML content type aborts before anything is written to disk.
            if (ct.StartsWith("text/html")) throw new Exception("Máy chủ trả về trang web thay vì file cài đặt (link đã đổi hoặc hết hạn).");
            // This is -1 when the server sends no length; progress then receives -1 as the total
            // and the completeness check is skipped.
            long total = resp.ContentLength;
            using (Stream st = resp.GetResponseStream())
            using (FileStream fs = File.Create(part)) {
                byte[] buf = new byte[128 * 1024];
                long received = 0;
                int n;
                DateTime last = DateTime.MinValue;
                while ((n = st.Read(buf, 0, buf.Length)) > 0) {
                    fs.Write(buf, 0, n);
                    received += n;
                    // Cancellation is checked after each chunk of up to 128 KB is written, so a
                    // stop request takes effect within one read.
                    if (cancelled != null && cancelled()) throw new OperationCanceledException("Đã dừng theo yêu cầu.");
                    // Progress is throttled to about four calls a second. The first chunk reports
                    // at once because last starts at MinValue, and the call after the loop always
                    // reports the final count.
                    if ((DateTime.Now - last).TotalMilliseconds > 250) {
                        last = DateTime.Now;
                        if (progress != null) progress(received, total);
                    }
                }
                if (progress != null) progress(received, total);
                if (total > 0 && received < total)
                    throw new IOException("Tải thiếu dữ liệu, mạng bị ngắt giữa chừng.");
            }
        }
        // File.Move fails when the destination exists, so an older file is deleted first.
        if (File.Exists(path)) File.Delete(path);
        File.Move(part, path);
        return serverName;
    }

    // Content-Disposition: attachment; filename="VPNSetup_72195.exe"
    static string FileNameFromHeader(string cd) {
        if (string.IsNullOrEmpty(cd)) return null;
        // The RFC 5987 form is tried first and percent-decoded, so filename*=UTF-8''Setup%20v2.exe
        // gives "Setup v2.exe". If decoding throws, the plain filename= form below is used, taking
        // text up to a quote or semicolon.
        Match m = Regex.Match(cd, @"filename\*\s*=\s*(?:UTF-8|utf-8)''([^;]+)");
        if (m.Success) {
            try { return Uri.UnescapeDataString(m.Groups[1].Value.Trim().Trim('"')); }
            catch { /* ignore */ }
        }
        m = Regex.Match(cd, @"filename\s*=\s*""?([^"";]+)""?");
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// The value is divided by 1024 until it drops under 1024 or reaches TB: 1536 gives "1.5 KB"
    /// and 500 gives "500 B". Negative input, such as an unknown length of -1, shows "?", and
    /// invariant culture keeps a dot as the decimal mark.
    /// </summary>
    public static string FormatSize(long bytes) {
        if (bytes < 0) return "?";
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return v.ToString(i == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + u[i];
    }
}

// -------------------------- Process -----------------------------
public class ProcResult {
    /// <summary>
    /// Set to -1 when the process timed out.
    /// </summary>
    public int ExitCode;
    public string Output;
    public bool TimedOut;
}

public static class Proc {
    public static ProcResult Run(string file, string args, int timeoutMs) {
        return Run(file, args, timeoutMs, null);
    }

    public static ProcResult Run(string file, string args, int timeoutMs, Encoding enc) {
        ProcessStartInfo si = new ProcessStartInfo(file, args);
        si.UseShellExecute = false;
        si.CreateNoWindow = true;
        si.RedirectStandardOutput = true;
        si.RedirectStandardError = true;
        // Without an explicit encoding, output is decoded with the current culture's OEM code
        // page, falling back to Encoding.Default if that lookup throws.
        if (enc == null) {
            try { enc = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
            catch { enc = Encoding.Default; }
        }
        si.StandardOutputEncoding = enc;
        si.StandardErrorEncoding = enc;

        ProcResult r = new ProcResult();
        StringBuilder outb = new StringBuilder();
        using (Process p = new Process { StartInfo = si }) {
            // Stdout and stderr go into one buffer in arrival order; the lock is needed because
            // the two events can fire on different threads.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (outb) outb.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (outb) outb.AppendLine(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // On timeout the process is killed and the exit code forced to -1, but the output
            // gathered so far is still returned.
            if (!p.WaitForExit(timeoutMs)) {
                r.TimedOut = true;
                try { p.Kill(); } catch { /* ignore */ }
                r.ExitCode = -1;
            } else {
                p.WaitForExit();   // cho đủ async output
                r.ExitCode = p.ExitCode;
            }
        }
        // The lock guards against handlers that may still be appending after a kill.
        lock (outb) { r.Output = outb.ToString(); }
        return r;
    }

    /// <summary>
    /// Output is not redirected, so Output is always empty. The working directory is the
    /// installer's own folder, and on timeout the process is not killed.
    /// </summary>
    public static ProcResult RunInstaller(string file, string args, int timeoutMs) {
        ProcessStartInfo si = new ProcessStartInfo(file, args);
        si.UseShellExecute = false;
        si.CreateNoWindow = true;
        si.WorkingDirectory = Path.GetDirectoryName(file);
        ProcResult r = new ProcResult();
        using (Process p = Process.Start(si)) {
            if (!p.WaitForExit(timeoutMs)) {
                r.TimedOut = true;
                r.ExitCode = -1;
            } else {
                r.ExitCode = p.ExitCode;
            }
        }
        r.Output = "";
        return r;
    }
}

// --------------------------- Common -----------------------------
public static class Shortcut {
    /// <summary>
    /// The shell object is reached by late binding through its ProgID and reflection, so no interop
    /// assembly is referenced. The shortcut object returned by CreateShortcut writes nothing to
    /// disk until Save is invoked.
    /// </summary>
    public static void Create(string lnkPath, string target, string workDir) {
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
        Type st = sc.GetType();
        st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
        st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { workDir });
        st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
    }
}
}
