namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : UnityEngine.MonoBehaviour { }
    public partial interface IEventSystemHandler { }
    public partial interface IPointerUpHandler : IEventSystemHandler { }
    public partial interface IPointerExitHandler : IEventSystemHandler { }
    public partial interface IPointerEnterHandler : IEventSystemHandler { }
    public partial interface IPointerDownHandler : IEventSystemHandler { }
    public partial interface ISelectHandler : IEventSystemHandler { }
    public partial interface IDeselectHandler : IEventSystemHandler { }
    public partial class BaseEventData { }
    public partial class PointerEventData : BaseEventData { }
    public partial class EventSystem : UIBehaviour { }
    public partial class EventTrigger : UnityEngine.MonoBehaviour { }
    public enum EventTriggerType { }
    public partial class BaseInputModule : UIBehaviour { }
    public partial class StandaloneInputModule : BaseInputModule { }
}
