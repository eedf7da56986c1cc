// Stand-in for the BepInEx loader's plug-in API (plain replacement, see README): attribute, base class, plug-in info, paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Marks a BaseUnityPlugin subclass as a plug-in the chainloader starts.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version v;
            this.Version = System.Version.TryParse(Version, out v) ? v : new Version(0, 0);
        }

        public override string ToString() { return Name + " " + Version; }
    }

    /// <summary>Base of every plug-in: a MonoBehaviour that knows its metadata, log source and config file.</summary>
    public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>(false);
            if (meta == null)
                throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin] attribute");

            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out info) || (info.Instance != null && info.Instance != this))
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    /// <summary>What the chainloader knows about one loaded plug-in.</summary>
    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }

        public override string ToString() { return Metadata == null ? "" : Metadata.Name + " " + Metadata.Version; }
    }

    /// <summary>The loader's folders under the game root.</summary>
    public static partial class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        static Paths()
        {
            Assign(AppContext.BaseDirectory);
        }

        /// <summary>Points every path at ROOT (ROOT/BepInEx, ROOT/BepInEx/config, ROOT/BepInEx/plugins) and creates the folders.</summary>
        public static void SetGameRoot(string root)
        {
            Assign(root);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }

        private static void Assign(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
