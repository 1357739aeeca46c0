using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace WalkMate.Tests
{
    /// <summary>
    /// The wand stand-in on one end of a socat pty pair; Port is the end for the service's adapter.
    /// </summary>
    internal class WandProcess : IDisposable
    {
        internal string Port;
        string _wandEnd;
        Process _socat, _wand;

        internal WandProcess()
        {
            string name = Path.Combine(Path.GetTempPath(), "wm-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Port = name + "-com";
            _wandEnd = name + "-wand";
        }

        /// <summary>Starts (again) the wand with that number and the keys touched, as KEY@TIME[!].</summary>
        internal WandProcess Start(int number, params string[] keys)
        {
            Stop();
            _socat = Process.Start(new ProcessStartInfo("socat", string.Format("pty,rawer,link={0} pty,rawer,link={1}", Port, _wandEnd)) { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(_wandEnd)); i++) Thread.Sleep(50);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Wand.exe");
            _wand = Process.Start(new ProcessStartInfo("mono", string.Join(" ", new[] { exe, _wandEnd, number.ToString() }.Concat(keys))) { UseShellExecute = false });
            return this;
        }

        internal void Stop()
        {
            foreach (Process p in new[] { _wand, _socat })
                if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(); }
            File.Delete(Port);
            File.Delete(_wandEnd);
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
