using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Together.Tests
{
    /// <summary>Boots the game with the plugins once for the test process, as host/ does, and keeps what they log.</summary>
    public static class TestGame
    {
        public static readonly List<string> Log = new List<string>();
        static readonly object sync = new object();

        public static void Boot()
        {
            lock (sync)
            {
                if (Game.Root != null) return;
                Logger.LogWritten += (source, level, text) => { lock (Log) Log.Add(source + ": " + text); };
                string root = Path.Combine(Path.GetTempPath(), "together-tests-" + Environment.ProcessId);
                if (Directory.Exists(root)) Directory.Delete(root, true);
                Game.Boot(root);
            }
        }
    }
}
