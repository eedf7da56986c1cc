namespace UnityEngine
{
    public partial class Canvas : Behaviour { }
    public enum RenderMode { }
    public static partial class RectTransformUtility { }
}
