namespace UnityEngine
{
    public static partial class Physics { }
    public partial class Collider : Component { }
    public partial struct RaycastHit { }
    public enum QueryTriggerInteraction { }
}
