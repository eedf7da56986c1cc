namespace UnityEngine
{
    public static partial class Debug { }
    public partial class Logger { }
}
