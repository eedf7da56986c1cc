namespace UnityEngine
{
    public partial class Object { }
    public partial class GameObject : Object { }
    public partial class Component : Object { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public partial class Transform : Component { }
    public partial class RectTransform : Transform { }
    public enum HideFlags { }
}
