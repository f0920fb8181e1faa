using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiroRia.Tests
{
    // Pumps the WinForms message loop in tests and records exceptions that would show an error dialog.
    public static class Ui
    {
        public static readonly List<Exception> Errors = new List<Exception>();
        static bool hooked;

        public static void Hook()
        {
            if (hooked) return;
            hooked = true;
            Application.ThreadException += (s, e) => { lock (Errors) Errors.Add(e.Exception); };
        }

        // While armed, closes every modal dialog (message boxes, file and folder pickers) that opens on this thread with
        // the given result, and records its caption and text in Seen.
        public static readonly List<string> Seen = new List<string>();
        public static IDisposable Answer(DialogResult r)
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += delegate
            {
                foreach (Form f in new List<Form>(Application.OpenForms.Cast<Form>()))
                {
                    if (!f.Modal || f.DialogResult != DialogResult.None) continue;
                    var fi = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    lock (Seen) Seen.Add(f.Text + ": " + (fi != null ? fi.GetValue(f) : ""));
                    f.DialogResult = r;
                }
            };
            t.Start();
            return new Disarm(t);
        }
        sealed class Disarm : IDisposable
        {
            readonly System.Windows.Forms.Timer t;
            public Disarm(System.Windows.Forms.Timer t) { this.t = t; }
            public void Dispose() { t.Stop(); t.Dispose(); }
        }

        public static bool Pump(Func<bool> until, int ms = 10000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                if (until()) return true;
                Thread.Sleep(15);
            }
            return until();
        }
    }

    // Every test class is in this collection, so its fixture is made before the first test and disposed after the last.
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<DataFolder> { }

    // Keeps the program's data folder as the tests found it: its files are put back, and what the tests added is
    // removed. Meanwhile the settings name a closed port on 127.0.0.1 as the catalog server, so that main windows
    // reach this machine only.
    public sealed class DataFolder : IDisposable
    {
        readonly string dir = AppConfig.DataDir;
        readonly Dictionary<string, byte[]> files;
        readonly string[] dirs;

        public DataFolder()
        {
            if (Directory.Exists(dir))
            {
                files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).ToDictionary(p => p, File.ReadAllBytes);
                dirs = Directory.GetDirectories(dir, "*", SearchOption.AllDirectories);
            }
            AppConfig c = AppConfig.Load();
            c.CatalogUrl = "http://127.0.0.1:9/software-catalog.json";
            c.Save();
        }

        public void Dispose()
        {
            if (files == null) { Directory.Delete(dir, true); return; }
            foreach (string p in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) if (!files.ContainsKey(p)) File.Delete(p);
            foreach (string d in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories).Reverse()) if (!dirs.Contains(d)) Directory.Delete(d);
            foreach (var kv in files) File.WriteAllBytes(kv.Key, kv.Value);
        }
    }

    // An HTTP server on 127.0.0.1 at a free port, standing in for the catalog server, vendors and Microsoft.
    public sealed class LocalServer : IDisposable
    {
        public readonly string Url;
        readonly HttpListener listener = new HttpListener();

        public LocalServer(Action<HttpListenerContext> handle)
        {
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int port = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch { return; }
                    try { handle(c); } catch { c.Response.StatusCode = 500; }
                    try { c.Response.Close(); } catch { }
                }
            }) { IsBackground = true }.Start();
        }

        public static void Send(HttpListenerContext c, byte[] body, string type = "application/octet-stream")
        {
            c.Response.ContentType = type;
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }
    }
}
