namespace UnityEngine
{
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class Sprite : Object { }
    public partial class Mesh : Object { }
    public partial class Renderer : Component { }
    public partial class Camera : Behaviour { }
    public enum TextureFormat { }
    public enum FilterMode { }
    public enum TextureWrapMode { }
    public enum SpriteMeshType { }
    public static partial class Resources { }
}
