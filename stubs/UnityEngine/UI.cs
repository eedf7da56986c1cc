namespace UnityEngine.UI
{
    public partial class Graphic : UnityEngine.EventSystems.UIBehaviour { }
    public partial class MaskableGraphic : Graphic { }
    public partial class Text : MaskableGraphic { }
    public partial class Image : MaskableGraphic { }
    public partial class RawImage : MaskableGraphic { }
    public partial class Selectable : UnityEngine.EventSystems.UIBehaviour { }
    public partial class Button : Selectable { }
    public partial class Toggle : Selectable { }
    public partial class InputField : Selectable { }
    public partial class ScrollRect : UnityEngine.EventSystems.UIBehaviour { }
    public partial class CanvasScaler : UnityEngine.EventSystems.UIBehaviour { }
    public partial class GridLayoutGroup : UnityEngine.EventSystems.UIBehaviour { }
    public partial class ContentSizeFitter : UnityEngine.EventSystems.UIBehaviour { }
    public partial class RectMask2D : UnityEngine.EventSystems.UIBehaviour { }
    public partial class LayoutElement : UnityEngine.EventSystems.UIBehaviour { }
    public partial class Outline : Shadow { }
    public partial class Shadow : UnityEngine.EventSystems.UIBehaviour { }
    public partial class GraphicRaycaster : UnityEngine.EventSystems.UIBehaviour { }
}
