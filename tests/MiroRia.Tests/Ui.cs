using System;
using System.Collections.Generic;
using System.Diagnostics;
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
}
