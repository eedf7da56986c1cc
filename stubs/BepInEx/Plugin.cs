namespace BepInEx
{
    public partial class BepInPlugin : System.Attribute { }
    public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
    public partial class PluginInfo { }
    public static partial class Paths { }
}
namespace BepInEx { public partial class BepInPlugin { public BepInPlugin(string GUID, string Name, string Version) {} } }
