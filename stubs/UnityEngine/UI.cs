// Stand-in for the Unity engine's UGUI components (UnityEngine.UI: Graphic, Text, Image, Button, Toggle, InputField, ScrollRect, layout ...) (plain replacement, see README).
// Components keep their state and nothing is rendered. Events invoke their listeners: a test or the host clicks
// with GameObject.Find(name).GetComponent<Button>().onClick.Invoke(), or through the pointer handlers
// (Button.OnPointerClick, Toggle.OnPointerClick) which honour interactable and active like the real ones.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    // ---------------------------------------------------------------- graphics

    public abstract class Graphic : UIBehaviour
    {
        private Color m_Color = Color.white;
        private bool m_RaycastTarget = true;

        public virtual Color color { get { return m_Color; } set { m_Color = value; } }
        public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }

        /// <summary>This component's transform as a RectTransform.</summary>
        public RectTransform rectTransform { get { return transform as RectTransform; } }

        /// <summary>The nearest Canvas at or above this graphic.</summary>
        public Canvas canvas { get { return gameObject != null ? GetComponentInParent<Canvas>() : null; } }

        /// <summary>Position among the graphics drawn by the canvas (here: the transform's sibling index).</summary>
        public int depth { get { return transform != null ? transform.GetSiblingIndex() : -1; } }

        public virtual Texture mainTexture { get { return null; } }

        /// <summary>Plain rect test of a screen point against this graphic's rect.</summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            // This stub asks no ICanvasRaycastFilter or CanvasGroup on the parents, unlike Unity,
            // where a mask or a group that blocks raycasts can reject the point.
            return isActiveAndEnabled && raycastTarget && RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        private string m_Text = "";

        public virtual string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        public override Texture mainTexture { get { return null; } }

        /// <summary>Width of the widest line at fontSize (fontSize*0.6 per narrow character, fontSize per CJK one).</summary>
        public virtual float preferredWidth
        {
            // The font is not read here. The size comes only from character counts and fontSize,
            // while Unity measures the font's glyphs.
            get { return StandInTextMeasure.Measure(m_Text, fontSize, supportRichText, 0f).x; }
        }

        /// <summary>Height of the text, wrapped at the rect's width when horizontalOverflow is Wrap.</summary>
        public virtual float preferredHeight
        {
            get
            {
                float wrap = 0f;
                if (horizontalOverflow == HorizontalWrapMode.Wrap && rectTransform != null) wrap = rectTransform.rect.width;
                return StandInTextMeasure.Measure(m_Text, fontSize, supportRichText, wrap).y * lineSpacing;
            }
        }

        public float pixelsPerUnit { get { Canvas c = canvas; return c != null ? c.scaleFactor : 1f; } }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum OriginHorizontal { Left = 0, Right = 1 }
        public enum OriginVertical { Bottom = 0, Top = 1 }
        public enum Origin90 { BottomLeft = 0, TopLeft = 1, TopRight = 2, BottomRight = 3 }
        public enum Origin180 { Bottom = 0, Left = 1, Top = 2, Right = 3 }
        public enum Origin360 { Bottom = 0, Right = 1, Top = 2, Left = 3 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public override Texture mainTexture { get { return texture; } }
    }

    // ---------------------------------------------------------------- selectables

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    normalColor = new Color(1f, 1f, 1f, 1f),
                    highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
                    pressedColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 1f),
                    selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
                    disabledColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 0.5019608f),
                    colorMultiplier = 1f,
                    fadeDuration = 0.1f,
                };
            }
        }
    }

    public class Selectable : UIBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }

        private bool m_Interactable = true;
        private Graphic m_TargetGraphic;

        public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }
        public Transition transition { get; set; } = Transition.ColorTint;
        /// <summary>
        /// The colors are only stored. No state change tints targetGraphic here, unlike Unity's
        /// ColorTint transition.
        /// </summary>
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get { return m_TargetGraphic; } set { m_TargetGraphic = value; } }
        public Image image { get { return m_TargetGraphic as Image; } set { m_TargetGraphic = value; } }

        /// <summary>Interactable and not inside a CanvasGroup that turns interaction off.</summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            if (gameObject == null) return true;
            CanvasGroup[] groups = GetComponentsInParent<CanvasGroup>();
            for (int i = 0; i < groups.Length; i++)
            {
                if (groups[i].enabled && !groups[i].interactable) return false;
                if (groups[i].ignoreParentGroups) break;
            }
            return true;
        }

        /// <summary>Makes this the selected object of the current event system.</summary>
        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        /// <summary>
        /// Any mouse button selects here, while Unity's handler returns early for buttons other
        /// than the left one.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { if (IsActive() && IsInteractable()) Select(); }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A click: onClick runs when the button is active and interactable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // A null eventData counts as a left click, so code can call the handler directly.
            // Unity reads eventData.button and throws on null. Toggle.OnPointerClick does the
            // same.
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        public virtual void OnSubmit(BaseEventData eventData) { Press(); }

        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        private bool m_IsOn;

        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        /// <summary>Setting a different value fires onValueChanged with it.</summary>
        public bool isOn { get { return m_IsOn; } set { Set(value, true); } }

        /// <summary>Sets the value without firing onValueChanged.</summary>
        public void SetIsOnWithoutNotify(bool value) { Set(value, false); }

        private void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            // The value does not show or hide graphic here, unlike Unity, which fades graphic in
            // or out.
            m_IsOn = value;
            if (notify) onValueChanged.Invoke(m_IsOn);
        }

        /// <summary>A click flips the value when the toggle is active and interactable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            InternalToggle();
        }

        public virtual void OnSubmit(BaseEventData eventData) { InternalToggle(); }

        private void InternalToggle()
        {
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }
    }

    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler, IUpdateSelectedHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum InputType { Standard = 0, AutoCorrect = 1, Password = 2 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }
        [Serializable]
        public class EndEditEvent : UnityEvent<string> { }
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        private string m_Text = "";
        private int m_CharacterLimit;
        private Text m_TextComponent;
        private Graphic m_Placeholder;
        private bool m_Focused;

        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public ContentType contentType { get; set; }
        public InputType inputType { get; set; }
        public LineType lineType { get; set; }
        public bool multiLine { get { return lineType != LineType.SingleLine; } }
        public char asteriskChar { get; set; } = '*';
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public float caretBlinkRate { get; set; } = 0.85f;
        public bool shouldActivateOnSelect { get; set; } = true;
        public int caretPosition { get; set; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }
        public bool isFocused { get { return m_Focused; } }
        public bool wasCanceled { get; private set; }

        /// <summary>0 means no limit; a smaller limit cuts the current text.</summary>
        public int characterLimit
        {
            get { return m_CharacterLimit; }
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) SetText(m_Text.Substring(0, m_CharacterLimit), true);
            }
        }

        public Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get { return m_Placeholder; } set { m_Placeholder = value; UpdateLabel(); } }

        /// <summary>Setting a different text (cut to characterLimit) fires onValueChanged and shows it in textComponent.</summary>
        public string text { get { return m_Text; } set { SetText(value, true); } }

        private void SetText(string value, bool notify)
        {
            string v = value ?? "";
            // Characters are not checked against contentType here, so IntegerNumber text may hold
            // letters. Unity drops the characters that the content type does not allow.
            if (!multiLine) v = v.Replace("\n", "").Replace("\r", "");
            if (m_CharacterLimit > 0 && v.Length > m_CharacterLimit) v = v.Substring(0, m_CharacterLimit);
            if (v == m_Text) return;
            m_Text = v;
            if (caretPosition > m_Text.Length) caretPosition = m_Text.Length;
            if (selectionAnchorPosition > m_Text.Length) selectionAnchorPosition = m_Text.Length;
            if (selectionFocusPosition > m_Text.Length) selectionFocusPosition = m_Text.Length;
            UpdateLabel();
            if (notify) onValueChanged.Invoke(m_Text);
        }

        /// <summary>Shows the text in textComponent (asterisks for passwords) and the placeholder only while the text is empty.</summary>
        public void ForceLabelUpdate() { UpdateLabel(); }

        private void UpdateLabel()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = contentType == ContentType.Password || inputType == InputType.Password ? new string(asteriskChar, m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }

        /// <summary>Focuses the field (and selects it in the current event system).</summary>
        public void ActivateInputField()
        {
            if (m_Focused) return;
            // Focus starts at once here, while Unity sets it only on the field's next update.
            m_Focused = true;
            wasCanceled = false;
            Select();
        }

        /// <summary>Leaves the field; when it was focused, onEndEdit fires with the text.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_Focused) return;
            m_Focused = false;
            if (clearSelection) { selectionAnchorPosition = caretPosition; selectionFocusPosition = caretPosition; }
            onEndEdit.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) ActivateInputField(); }

        /// <summary>Enter on the field: onSubmit then onEndEdit fire with the text and the field leaves focus.</summary>
        public virtual void OnSubmit(BaseEventData eventData)
        {
            // Unity's handler instead starts editing an unfocused field and fires neither event.
            // Its onSubmit comes from Enter pressed while editing.
            if (!IsActive() || !IsInteractable()) return;
            onSubmit.Invoke(m_Text);
            if (m_Focused) DeactivateInputField();
            else onEndEdit.Invoke(m_Text);
        }

        public virtual void OnUpdateSelected(BaseEventData eventData) { }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            if (shouldActivateOnSelect && !m_Focused) { m_Focused = true; wasCanceled = false; }
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }
    }

    // ---------------------------------------------------------------- scrolling

    public class ScrollRect : UIBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        private Vector2 m_Normalized = new Vector2(0f, 1f);

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        /// <summary>Scroll position, 0..1 per axis (x 0 = left, y 1 = top); setting it fires onValueChanged.</summary>
        public Vector2 normalizedPosition
        {
            get { return m_Normalized; }
            set
            {
                Vector2 v = movementType == MovementType.Unrestricted ? value : new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
                if (v == m_Normalized) return;
                // Only the stored value changes and content is never moved, while Unity places
                // content from this position.
                m_Normalized = v;
                onValueChanged.Invoke(m_Normalized);
            }
        }

        public float verticalNormalizedPosition { get { return m_Normalized.y; } set { normalizedPosition = new Vector2(m_Normalized.x, value); } }

        /// <summary>A wheel step moves the vertical position by scrollSensitivity over the scrollable height.</summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || data == null) return;
            float range = ScrollRange();
            if (range <= 0f) return;
            Vector2 d = data.scrollDelta * scrollSensitivity / range;
            Vector2 p = m_Normalized;
            if (vertical) p.y += d.y;
            if (horizontal) p.x -= d.x;
            normalizedPosition = p;
        }

        private float ScrollRange()
        {
            RectTransform view = viewport != null ? viewport : transform as RectTransform;
            if (content == null || view == null) return 0f;
            return content.rect.height - view.rect.height;
        }

        public virtual void OnBeginDrag(PointerEventData eventData) { }
        /// <summary>
        /// Dragging does nothing in this stub, while Unity's ScrollRect moves content with the
        /// pointer.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
    }

    // ---------------------------------------------------------------- layout

    public abstract class LayoutGroup : UIBehaviour
    {
        /// <summary>
        /// Nothing lays out children in this stub and these values are only stored, while Unity's
        /// layout groups size and place the child rects.
        /// </summary>
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        private int m_ConstraintCount = 2;

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        /// <summary>At least 1.</summary>
        public int constraintCount { get { return m_ConstraintCount; } set { m_ConstraintCount = Math.Max(1, value); } }
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }

        public FitMode verticalFit { get; set; }
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    // ---------------------------------------------------------------- masks, effects, scaler, raycaster

    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic { get { return GetComponent<Graphic>(); } }
    }

    public class Shadow : BaseMeshEffect
    {
    }

    public class Outline : Shadow { }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

        private float m_ScaleFactor = 1f;

        public ScaleMode uiScaleMode { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        /// <summary>Setting it (at least 0.01) also sets the Canvas on the same GameObject.</summary>
        public float scaleFactor
        {
            get { return m_ScaleFactor; }
            set
            {
                m_ScaleFactor = Mathf.Max(0.01f, value);
                Canvas c = gameObject != null ? GetComponent<Canvas>() : null;
                // The Canvas is set at once and only in ConstantPixelSize. Unity's scaler applies
                // its factor on update and works one out for the other modes too.
                if (c != null && uiScaleMode == ScaleMode.ConstantPixelSize) c.scaleFactor = m_ScaleFactor;
            }
        }
    }

    public class GraphicRaycaster : BaseRaycaster
    {
        public override Camera eventCamera
        {
            get
            {
                Canvas c = gameObject != null ? GetComponent<Canvas>() : null;
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay) return null;
                // This can return null for a world-space canvas without a camera, where Unity
                // falls back to Camera.main.
                return c.worldCamera;
            }
        }
    }
}
