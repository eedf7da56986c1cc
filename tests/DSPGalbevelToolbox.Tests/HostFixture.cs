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

        public string ConfigText(string file) => File.ReadAllText(Path.Combine(Root, "BepInEx", "config", file));
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
