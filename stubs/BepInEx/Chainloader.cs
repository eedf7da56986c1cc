// Stand-in for the BepInEx chainloader (plain replacement, see README): finds [BepInPlugin] classes in an assembly and starts them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The GameObject that holds every plug-in component.</summary>
        public static UnityEngine.GameObject ManagerObject { get; private set; }

        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        /// <summary>
        /// Starts every non-abstract BaseUnityPlugin subclass with [BepInPlugin] in ASSEMBLY (ordered by GUID) as a
        /// component of the "BepInEx_Manager" object; AddComponent runs its Awake.
        /// </summary>
        public static void LoadPlugins(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

            var plugins = types
                .Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t))
                .Select(t => new { Type = t, Meta = t.GetCustomAttribute<BepInPlugin>(false) })
                .Where(p => p.Meta != null)
                .OrderBy(p => p.Meta.GUID, StringComparer.Ordinal)
                .ToList();

            Log.LogMessage(plugins.Count + " plugins to load");
            if (ManagerObject == null)
            {
                ManagerObject = new UnityEngine.GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            foreach (var p in plugins)
            {
                if (PluginInfos.ContainsKey(p.Meta.GUID))
                {
                    Log.LogWarning("Skipping [" + p.Meta.Name + " " + p.Meta.Version + "] because a plugin with GUID " + p.Meta.GUID + " is already loaded");
                    continue;
                }
                var info = new PluginInfo { Metadata = p.Meta, Location = assembly.Location };
                PluginInfos[p.Meta.GUID] = info;
                Log.LogInfo("Loading [" + p.Meta.Name + " " + p.Meta.Version + "]");
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(p.Type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(p.Meta.GUID);
                    Log.LogError("Error loading [" + p.Meta.Name + " " + p.Meta.Version + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        /// <summary>Forgets every loaded plug-in (the manager object stays).</summary>
        public static void Reset()
        {
            PluginInfos.Clear();
        }
    }
}
