using System;
using System.Globalization;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The start: boots the game with the plugins, enters a world and runs frames.
    /// Arguments: --data DIR (the game's folder), --frames N (stop after N frames; default 100).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "together-host");
            int frames = 100;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--data": data = args[i + 1]; break;
                    case "--frames": frames = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
                }
            }
            Game.Boot(data);
            Game.EnterWorld();
            Frames.Run(frames);
            Console.WriteLine($"host: ran {Time.frameCount} frames");
            return 0;
        }
    }
}
