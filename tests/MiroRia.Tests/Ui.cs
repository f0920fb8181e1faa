using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MiroRia.Tests")]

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
