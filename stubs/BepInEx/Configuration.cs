namespace BepInEx.Configuration
{
    public partial class ConfigFile { }
    public partial class ConfigEntry<T> { }
    public partial struct KeyboardShortcut { }
    public partial class ConfigDescription { }
    public partial class AcceptableValueRange<T> { }
}
