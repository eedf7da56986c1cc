namespace UnityEngine
{
    public static partial class Input { }
    public static partial class Time { }
    public static partial class Screen { }
    public static partial class Application { }
}
