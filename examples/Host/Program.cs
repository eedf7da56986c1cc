// The host's part, standing in for the game and its mod loader: loads the stand-in world, runs the
// BepInEx chainloader stand-in over the plug-in assembly, then runs frames. Each line typed on
// standard input is a key combo ("LeftAlt + W") held for one frame; an empty line runs one frame;
// "quit" ends.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    public static class HostProgram
    {
        public const string PluginAssembly = "DSPGalbevelToolbox";

        /// <summary>Loads the world and starts every plug-in of the plug-in assembly, then runs one frame.</summary>
        public static void Start(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            StandInWorld.Load();
            Chainloader.LoadPlugins(Assembly.Load(new AssemblyName(PluginAssembly)));
            EngineHost.RunFrame();
        }

        /// <summary>Holds the keys of a combo for one frame, then releases them. False when a key name is unknown.</summary>
        public static bool Press(string combo)
        {
            var keys = new System.Collections.Generic.List<KeyCode>();
            foreach (string part in combo.Split('+'))
            {
                KeyCode k;
                if (!Enum.TryParse(part.Trim(), true, out k)) return false;
                keys.Add(k);
            }
            foreach (KeyCode k in keys) EngineHost.Hold(k);
            EngineHost.RunFrame();
            foreach (KeyCode k in keys) EngineHost.Release(k);
            EngineHost.RunFrame();
            return true;
        }

        public static void Main(string[] args)
        {
            string root = Path.Combine(AppContext.BaseDirectory, "GameRoot");
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--root") root = Path.GetFullPath(args[i + 1]);
            Start(root);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length == 0) EngineHost.RunFrame();
                else if (!Press(line)) Console.WriteLine("[Host] unknown key in: " + line);
            }
        }
    }
}
