using System;
using System.IO;
using Xunit;

namespace DSPGalbevelToolbox.Tests
{
    /// <summary>Starts the host once per test process: Harmony patches and the plug-ins' statics are process-wide.</summary>
    public sealed class HostFixture
    {
        public string Root { get; }

        public HostFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "dspgt-" + Guid.NewGuid().ToString("N"));
            Host.HostProgram.Start(Root);
        }

        /// <summary>Releases every key, closes the toolbox window and loads the stand-in world afresh; the plug-ins keep running.</summary>
        public void Reset()
        {
            UnityEngine.EngineHost.ReleaseAll();
            if (DSPBlueprintOffset.BlueprintOffsetPlugin.Instance._showWindow) DSPBlueprintOffset.BlueprintOffsetPlugin.ToggleToolboxWindow();
            StandInWorld.Load();
            UnityEngine.EngineHost.RunFrame();
        }

        /// <summary>Id of the nth live entity of that proto in the local factory, or 0.</summary>
        public static int Entity(int protoId, int nth = 0)
        {
            PlanetFactory f = GameMain.localPlanet.factory;
            for (int i = 1; i < f.entityCursor; i++)
                if (f.entityPool[i].id == i && f.entityPool[i].protoId == protoId && nth-- == 0) return i;
            return 0;
        }

        public string ConfigText(string file) => File.ReadAllText(Path.Combine(Root, "BepInEx", "config", file));
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
