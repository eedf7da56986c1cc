namespace UnityEngine
{
    public static partial class GUI { }
    public static partial class GUILayout { }
    public partial class GUIStyle { }
    public partial class GUIStyleState { }
    public partial class GUIContent { }
    public partial class Event { }
    public enum EventType { }
    public partial class RectOffset { }
    public enum TextAnchor { }
    public enum FontStyle { }
    public enum ScaleMode { }
}
namespace UnityEngine.UI { public partial class Image { public enum Type { Simple, Sliced, Tiled, Filled } } }
