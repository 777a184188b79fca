using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Together.Tests
{
    /// <summary>
    /// Runs host/ (dotnet host.dll) as its own process, as a player starts the game, with a time limit, and keeps
    /// what it printed. Multiplayer tests start two: one hosts on a free loopback port, the other joins it.
    /// </summary>
    public sealed class HostProcess : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();
        readonly string data;

        public HostProcess(params string[] args)
        {
            data = Path.Combine(Path.GetTempPath(), "together-mp-" + Guid.NewGuid().ToString("N"));
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "host.dll"));
            info.ArgumentList.Add("--data");
            info.ArgumentList.Add(data);
            foreach (string a in args) info.ArgumentList.Add(a);
            process = new Process { StartInfo = info };
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>A UDP port on the loopback address that nothing uses now.</summary>
        public static int FreePort()
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)s.LocalEndPoint).Port;
        }

        /// <summary>The option at every step frames from first to last: a report repeated until the state a test waits for shows.</summary>
        public static string[] Every(string option, int first, int last, int step)
        {
            var args = new List<string>();
            for (int f = first; f <= last; f += step) { args.Add(option); args.Add(f.ToString()); }
            return args.ToArray();
        }

        /// <summary>Waits until the condition holds (false at the time limit).</summary>
        public static bool Until(Func<bool> condition, int milliseconds)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > milliseconds) return false;
                System.Threading.Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>What it printed so far, one string.</summary>
        public string Output { get { lock (lines) return string.Join("\n", lines); } }

        /// <summary>Waits until a printed line contains text (false at the time limit).</summary>
        public bool WaitFor(string text, int milliseconds)
        {
            Until(() => Output.Contains(text) || process.HasExited, milliseconds);
            if (process.HasExited) process.WaitForExit();
            return Output.Contains(text);
        }

        /// <summary>Waits for the process to end (killing it at the time limit); true when it ended by itself with code 0.</summary>
        public bool WaitForExit(int milliseconds)
        {
            if (process.WaitForExit(milliseconds)) { process.WaitForExit(); return process.ExitCode == 0; }
            process.Kill(true);
            return false;
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
            try { Directory.Delete(data, true); } catch (Exception) { }
        }
    }
}
