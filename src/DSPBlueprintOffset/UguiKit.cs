/*
 * Builds screen-space UI from code: rectangles positioned from the parent's top-left corner,
 * images, labels, tinted pill buttons, checkbox rows, rounded sliced textures and draggable
 * windows. Every builder goes through NewRect, so all positions share one convention: x grows
 * right and y grows down. Press bounce is kept in a static list that AttachBounce fills and
 * TickBounce must drive each frame. EnsureCanvas creates an overlay canvas and installs its own
 * event system only when the current one cannot deliver input. EnsureEventSystemOwner later puts
 * that event system back as current.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// UGUI 小工具：矩形、图片、文字、按钮、勾选框、圆角贴图、画布与事件系统。
    /// </summary>
    internal static class UguiKit
    {
        /// <summary>
        /// Scale a bounced button shrinks to while the pointer is held on it.
        /// </summary>
        private const float BouncePressScale = 0.88f;
        /// <summary>
        /// Pixels per unit for sprites made by SpriteFrom; sliced images pair it with a multiplier
        /// of 1.
        /// </summary>
        public const float PPU = 100f;

        /// <summary>
        /// Event system created by EnsureCanvas, or null when the game's own one was usable.
        /// </summary>
        internal static EventSystem OwnEs;
        /// <summary>
        /// Event system that was current when OwnEs replaced it.
        /// </summary>
        internal static EventSystem OriginalEs;

        /// <summary>
        /// Anchor and pivot sit at the parent's top-left, and y is negated so callers pass it
        /// downward. For example, y = 30 places the top edge 30 units below the parent's top. Size
        /// is absolute, not stretched.
        /// </summary>
        public static RectTransform NewRect(Transform parent, string name, float x, float y, float w, float h)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        /// <summary>
        /// Stretches to the parent's full area with zero margins, so it resizes with the parent.
        /// </summary>
        public static RectTransform FullRect(Transform parent, string name)
        {
            RectTransform rt = NewRect(parent, name, 0f, 0f, 0f, 0f);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>
        /// Sprite type is applied only when a sprite is given; with a null sprite the image draws
        /// as a flat colored rectangle. Raycasts are off by default so decorative images don't
        /// swallow clicks.
        /// </summary>
        public static Image NewImage(Transform parent, string name, float x, float y, float w, float h, Sprite spr, Color color, Image.Type type = Image.Type.Simple, bool raycast = false)
        {
            Image img = NewRect(parent, name, x, y, w, h).gameObject.AddComponent<Image>();
            if (spr != null)
            {
                img.sprite = spr;
                img.type = type;
                if (type == Image.Type.Sliced)
                    img.pixelsPerUnitMultiplier = 1f;
            }
            img.color = color;
            img.raycastTarget = raycast;
            return img;
        }

        /// <summary>
        /// Rich text is off unless asked for, so markup in the string shows literally. Text that overflows
        /// vertically is cut off. Without wrap, lines run past the rect's width.
        /// </summary>
        public static Text NewText(Transform parent, string name, float x, float y, float w, float h, int size, Color color, TextAnchor anchor, bool bold, Font font, bool wrap = false, bool rich = false)
        {
            Text t = NewRect(parent, name, x, y, w, h).gameObject.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.color = color;
            t.alignment = anchor;
            t.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            t.raycastTarget = false;
            t.supportRichText = rich;
            t.horizontalOverflow = wrap ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        /// <summary>
        /// Builds a button whose visuals come from PillHover (tint) and AttachBounce (scale), not
        /// from the Button itself. The label is a wrapping child named "label", which PillLabel
        /// depends on.
        /// </summary>
        public static Button NewPill(Transform parent, string name, float x, float y, float w, float h, string label, int size, Sprite pillSprite, Color bgColor, Font font, Action onClick)
        {
            RectTransform rt = NewRect(parent, name, x, y, w, h);
            Image bg = rt.gameObject.AddComponent<Image>();
            bg.sprite = pillSprite;
            bg.type = Image.Type.Sliced;
            bg.pixelsPerUnitMultiplier = 1f;
            bg.color = bgColor;
            bg.raycastTarget = true;
            Button btn = rt.gameObject.AddComponent<Button>();
            btn.targetGraphic = bg;
            // No built-in transition, because a color tint on the same graphic would fight
            // PillHover's colors.
            btn.transition = Selectable.Transition.None;
            NewText(rt, "label", 0f, 0f, w, h, size, Color.white, TextAnchor.MiddleCenter, false, font, true).text = label ?? string.Empty;
            if (onClick != null)
                btn.onClick.AddListener(() => onClick());
            AttachBounce(btn);
            PillHover hover = rt.gameObject.GetComponent<PillHover>();
            if (hover == null)
                hover = rt.gameObject.AddComponent<PillHover>();
            hover.Bg = bg;
            // PillHover repaints from this base color on every pointer event, so a color set later
            // through SetBg is overwritten on the next hover or press.
            hover.Base = bgColor;
            return btn;
        }

        /// <summary>
        /// Sets a pill's background color and its PillHover base, then repaints it.
        /// </summary>
        public static void SetPillColor(Button b, Color c)
        {
            if (b == null) return;
            Image bg = b.GetComponent<Image>();
            if (bg != null) bg.color = c;
            PillHover hover = b.GetComponent<PillHover>();
            if (hover == null) return;
            hover.Base = c;
            hover.Refresh();
        }

        /// <summary>
        /// Finds the child that NewPill names "label". Returns null for a null button or one built
        /// another way.
        /// </summary>
        public static Text PillLabel(Button b)
        {
            if (b == null) return null;
            Transform t = b.transform.Find("label");
            if (t == null) return null;
            return t.GetComponent<Text>();
        }

        /// <summary>
        /// Row height fits whichever is taller, the box or the text. For example, size 16 and
        /// fontSize 14 give rowH 18, so the box is offset 1 unit down to sit centered. The label
        /// starts 8 units right of the box.
        /// </summary>
        public static Toggle NewToggle(Transform parent, string name, float x, float y, float size, string label, float labelW, int fontSize, Color labelColor, Font font, bool value, Action<bool> onChanged)
        {
            float rowH = Mathf.Max(size, fontSize + 4f);
            RectTransform rt = NewRect(parent, name, x, y, size + 8f + labelW, rowH);
            // A fully transparent image that still takes raycasts, so a click anywhere on the row
            // flips the toggle.
            Image hit = rt.gameObject.AddComponent<Image>();
            hit.sprite = null;
            hit.color = new Color(0f, 0f, 0f, 0f);
            hit.raycastTarget = true;
            Toggle tog = rt.gameObject.AddComponent<Toggle>();
            tog.targetGraphic = hit;
            tog.transition = Selectable.Transition.None;
            Image box = NewImage(rt, "box", 0f, (rowH - size) * 0.5f, size, size, null, new Color(1f, 1f, 1f, 0.28f), Image.Type.Simple, false);
            box.raycastTarget = false;
            Text mark = NewText(box.transform, "mark", 0f, 0f, size, size, (int)(size * 0.9f), Color.white, TextAnchor.MiddleCenter, false, font, false);
            mark.text = "v";
            mark.fontStyle = FontStyle.Bold;
            Text lbl = NewText(rt, "label", size + 8f, 0f, labelW, rowH, fontSize, labelColor, TextAnchor.MiddleLeft, false, font, false);
            lbl.text = label ?? string.Empty;
            // The label shrinks down to 8 to fit labelW, and never grows past fontSize.
            lbl.resizeTextForBestFit = true;
            lbl.resizeTextMinSize = 8;
            lbl.resizeTextMaxSize = fontSize;
            // Shared visual update: the box turns green when on, and the check mark shows only
            // when on.
            Action<bool> apply = v =>
            {
                box.color = v ? new Color(0.2f, 0.8f, 0.3f, 0.95f) : new Color(1f, 1f, 1f, 0.28f);
                SetOn(mark, v);
            };
            tog.onValueChanged.AddListener(v =>
            {
                apply(v);
                if (onChanged != null) onChanged(v);
            });
            // Sets the initial state without firing onChanged, then paints it directly, since no
            // change event fires.
            tog.SetIsOnWithoutNotify(value);
            apply(value);
            return tog;
        }

        /// <summary>
        /// The Set helpers ignore null targets and write only when the value differs, so they can
        /// be called every frame with an unchanged value.
        /// </summary>
        public static void SetText(Text t, string s)
        {
            if (t != null && t.text != s) t.text = s;
        }

        public static void SetColor(Text t, Color c)
        {
            if (t != null && t.color != c) t.color = c;
        }

        public static void SetBg(Image img, Color c)
        {
            if (img != null && img.color != c) img.color = c;
        }

        /// <summary>
        /// Returns early when already in the requested state. Before hiding, it clears selection
        /// inside the object so a hidden input field doesn't keep focus.
        /// </summary>
        public static void SetOn(GameObject go, bool on)
        {
            if (go == null || go.activeSelf == on) return;
            if (!on) DeselectIfInside(go);
            go.SetActive(on);
        }

        public static void SetOn(Component c, bool on)
        {
            if (c != null) SetOn(c.gameObject, on);
        }

        /// <summary>
        /// Uses Transform.IsChildOf, which also matches the root itself. Any exception is
        /// swallowed, so hiding never fails because of selection cleanup.
        /// </summary>
        public static void DeselectIfInside(GameObject root)
        {
            try
            {
                if (root == null || root.transform == null) return;
                EventSystem es = EventSystem.current;
                GameObject sel = es != null ? es.currentSelectedGameObject : null;
                if (sel != null && sel.transform != null && sel.transform.IsChildOf(root.transform))
                    es.SetSelectedGameObject(null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same y-down convention as NewRect. It writes only on change.
        /// </summary>
        public static void SetPos(RectTransform rt, float x, float y)
        {
            if (rt == null) return;
            var p = new Vector2(x, -y);
            if (rt.anchoredPosition != p) rt.anchoredPosition = p;
        }

        /// <summary>
        /// Registers each RectTransform only once, so repeated calls don't stack triggers. Pointer
        /// exit counts as release, so dragging off a held button lets it spring back. Scale changes
        /// only while TickBounce runs.
        /// </summary>
        public static void AttachBounce(Button b)
        {
            if (b == null) return;
            RectTransform rt = b.transform as RectTransform;
            if (rt == null) return;
            for (int i = 0; i < _bounce.Count; i++)
                if (ReferenceEquals(_bounce[i].rt, rt)) return;

            // Reuses an existing EventTrigger so triggers from MakeDraggable on the same object
            // are kept. PillHover on the same GameObject still receives these pointer events too.
            EventTrigger trigger = b.gameObject.GetComponent<EventTrigger>();
            if (trigger == null)
                trigger = b.gameObject.AddComponent<EventTrigger>();

            var down = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
            down.callback.AddListener(_ => SetBounceHeld(rt, true));
            trigger.triggers.Add(down);

            var up = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp };
            up.callback.AddListener(_ => SetBounceHeld(rt, false));
            trigger.triggers.Add(up);

            var exit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            exit.callback.AddListener(_ => SetBounceHeld(rt, false));
            trigger.triggers.Add(exit);

            _bounce.Add(new BounceState { rt = rt, cur = 1f, vel = 0f, held = false });
        }

        /// <summary>
        /// Finds the entry for this transform and updates held. Unregistered transforms and
        /// unchanged states do nothing. BounceState is a struct, so the changed copy must be
        /// written back into the list.
        /// </summary>
        private static void SetBounceHeld(RectTransform rt, bool held)
        {
            for (int i = 0; i < _bounce.Count; i++)
            {
                if (!ReferenceEquals(_bounce[i].rt, rt)) continue;
                BounceState s = _bounce[i];
                if (s.held == held) return;
                s.held = held;
                _bounce[i] = s;
                return;
            }
        }

        /// <summary>
        /// Uses unscaled time so buttons keep bouncing while the game's time scale is zero. It
        /// iterates backwards so removing a destroyed button's entry doesn't skip the next one.
        /// </summary>
        public static void TickBounce()
        {
            if (_bounce.Count == 0) return;
            float dt = Time.unscaledDeltaTime;
            if (dt <= 0f) return;
            for (int i = _bounce.Count - 1; i >= 0; i--)
            {
                BounceState s = _bounce[i];
                if (s.rt == null)
                {
                    _bounce.RemoveAt(i);
                    continue;
                }
                float target = s.held ? BouncePressScale : 1f;
                if (s.held)
                {
                    // While held, it eases toward 0.88 without overshoot. At dt 0.016 the factor
                    // is 0.32, so scale goes from 1 to 0.9616 in one frame. Once dt reaches 0.05
                    // it jumps straight to the target.
                    s.cur = Mathf.Lerp(s.cur, target, Mathf.Min(1f, dt * 20f));
                    s.vel = 0f;
                }
                else
                {
                    // On release it runs a damped spring. From 0.88 at rest with dt 0.016,
                    // velocity becomes 0.12·260·0.016 = 0.499, then is damped by 0.776 to 0.387,
                    // which moves scale to about 0.886. The overshoot past 1 gives the bounce.
                    // Damping clamps to zero when dt exceeds 1/14, killing velocity on long
                    // frames.
                    s.vel += (target - s.cur) * 260f * dt;
                    s.vel *= Mathf.Clamp01(1f - 14f * dt);
                    s.cur += s.vel * dt;
                    // Snaps exactly to rest once close and slow, so the scale settles at exactly
                    // one.
                    if (Mathf.Abs(s.cur - target) < 0.003f && Mathf.Abs(s.vel) < 0.02f)
                    {
                        s.cur = target;
                        s.vel = 0f;
                        s.rt.localScale = Vector3.one;
                        _bounce[i] = s;
                        continue;
                    }
                }
                s.rt.localScale = new Vector3(s.cur, s.cur, 1f);
                _bounce[i] = s;
            }
        }

        /// <summary>
        /// The idle color is captured from the background at attach time, so call this after the
        /// field's final background color is set. It does nothing without an Image target graphic.
        /// The focus color keeps at least 0.95 alpha.
        /// </summary>
        public static void AttachFocusGlow(InputField inp)
        {
            if (inp == null) return;
            Image bg = inp.targetGraphic as Image;
            if (bg == null) return;
            FocusGlow glow = inp.gameObject.GetComponent<FocusGlow>();
            if (glow == null)
                glow = inp.gameObject.AddComponent<FocusGlow>();
            glow.Bg = bg;
            glow.Inp = inp;
            glow.Idle = bg.color;
            glow.Focus = new Color(0.16f, 0.42f, 0.62f, Mathf.Max(bg.color.a, 0.95f));
            inp.caretColor = new Color(1f, 0.95f, 0.6f, 1f);
            inp.selectionColor = new Color(0.3f, 0.6f, 1f, 0.35f);
            inp.caretBlinkRate = 0.85f;
        }

        /// <summary>
        /// The border gives the 9-slice edges in texture pixels. The FullRect mesh and the PPU
        /// constant match what sliced images built here expect.
        /// </summary>
        public static Sprite SpriteFrom(Texture2D tex, Vector4 border)
        {
            if (tex == null) return null;
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), PPU, 0u, SpriteMeshType.FullRect, border);
        }

        /// <summary>
        /// Draws a rounded rectangle into a new texture. The caller owns the texture.
        /// </summary>
        public static Texture2D GenRounded(int w, int h, float radius, Color fill, Color outline, float outlineWidth = 0f)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color[w * h];
            // The radius is capped at half the shorter side, so corners never overlap.
            float r = Mathf.Min(radius, Mathf.Min(w, h) * 0.5f);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // dx and dy are the distance from the pixel center to the corner circle's
                    // center. They are zero outside corner regions, so alpha stays 1 along
                    // straight edges. For 16×16 with r 4: pixel (0,0) has dist 4.95 and alpha 0,
                    // pixel (1,1) has dist 3.54 and alpha 0.96.
                    float dx = 0f;
                    float dy = 0f;
                    if (x < r) dx = r - x - 0.5f;
                    else if (x > w - r - 1f) dx = x - (w - r) + 0.5f;
                    if (y < r) dy = r - y - 0.5f;
                    else if (y > h - r - 1f) dy = y - (h - r) + 0.5f;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = Mathf.Clamp01(r - dist + 0.5f);
                    Color c = fill;
                    if (outlineWidth > 0f)
                    {
                        float t = Mathf.Clamp01(dist - (r - outlineWidth) + 0.5f);
                        c = Color.Lerp(fill, outline, t);
                    }
                    c.a *= alpha;
                    pixels[y * w + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Always creates a new overlay canvas with constant pixel size at scale 1, so one canvas
        /// unit equals one screen pixel. MakeDraggable relies on this. The returned root is the
        /// canvas object itself.
        /// </summary>
        public static RectTransform EnsureCanvas(string name, int sortingOrder, out CanvasScaler scaler)
        {
            var go = new GameObject(name, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            Canvas canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = sortingOrder;
            scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.scaleFactor = 1f;

            // 游戏自己的事件系统不可用时，才建一个自己的
            EventSystem cur = EventSystem.current;
            BaseInputModule module = cur != null ? cur.currentInputModule : null;
            // A new event system is needed when none is current, it has no active input module, or
            // its object or module is disabled.
            if (cur == null || module == null || !cur.gameObject.activeInHierarchy || !module.enabled)
            {
                var esGo = new GameObject(name + "_EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
                OriginalEs = cur;
                OwnEs = esGo.GetComponent<EventSystem>();
                EventSystem.current = OwnEs;
            }

            // Logs a diagnostic line: every event system with its module type, whether the module
            // is disabled and whether it is current, plus up to six root canvases with their
            // sorting orders. Logging errors are caught so they never stop canvas creation. The
            // "current" shown is the one found before any replacement.
            try
            {
                EventSystem[] all = UnityEngine.Object.FindObjectsOfType<EventSystem>();
                StringBuilder sb = new StringBuilder("[UGUI] ES诊断: current=")
                    .Append(cur == null ? "null" : cur.name)
                    .Append(" 共").Append(all.Length).Append("个:");
                for (int i = 0; i < all.Length; i++)
                {
                    EventSystem es = all[i];
                    BaseInputModule m = es.currentInputModule;
                    sb.Append(' ').Append(es.name).Append('(')
                      .Append(m == null ? "无模块" : m.GetType().Name + (m.enabled ? "" : ":停用"))
                      .Append(es == EventSystem.current ? ",current" : "")
                      .Append(')');
                }
                Canvas[] canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
                int shown = 0;
                for (int i = 0; i < canvases.Length && shown < 6; i++)
                {
                    Canvas c = canvases[i];
                    if (c.transform.parent != null) continue;
                    sb.Append(" | C:").Append(c.name).Append('@').Append(c.sortingOrder);
                    shown++;
                }
                BlueprintOffsetPlugin.LogToolbox(sb.ToString());
            }
            catch (Exception ex)
            {
                BlueprintOffsetPlugin.LogToolbox("[UGUI] ES诊断输出失败：" + ex.Message);
            }
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Re-asserts the event system from EnsureCanvas as current if something else took over.
        /// Does nothing if none was created.
        /// </summary>
        internal static void EnsureEventSystemOwner()
        {
            if (OwnEs != null && EventSystem.current != OwnEs)
                EventSystem.current = OwnEs;
        }

        /// <summary>
        /// An invisible full-canvas raycast target that stops clicks from reaching whatever is
        /// behind it. Siblings created after it sit above it and stay clickable.
        /// </summary>
        public static Image MakeBlocker(Transform canvasRoot)
        {
            Image img = FullRect(canvasRoot, "blocker").gameObject.AddComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0f);
            img.raycastTarget = true;
            return img;
        }

        /// <summary>
        /// Adds the pointer's per-frame delta in screen pixels straight to the target's position.
        /// This matches the cursor only on the 1:1 canvas EnsureCanvas builds. Each call adds
        /// another Drag entry.
        /// </summary>
        public static void MakeDraggable(RectTransform handle, RectTransform target)
        {
            if (handle == null || target == null) return;
            EventTrigger trigger = handle.gameObject.GetComponent<EventTrigger>();
            if (trigger == null)
                trigger = handle.gameObject.AddComponent<EventTrigger>();
            var drag = new EventTrigger.Entry { eventID = EventTriggerType.Drag };
            drag.callback.AddListener(d =>
            {
                var pe = (PointerEventData)d;
                target.anchoredPosition += pe.delta;
            });
            trigger.triggers.Add(drag);
        }

        /// <summary>
        /// Bounce state for every registered button, shared by AttachBounce, SetBounceHeld and
        /// TickBounce.
        /// </summary>
        private static readonly List<BounceState> _bounce = new List<BounceState>();

        /// <summary>
        /// Press takes priority over hover: press darkens RGB by 0.82, and hover brightens by 1.18
        /// capped at 1. Base 0.5 becomes 0.41 when pressed and 0.59 when hovered. Alpha stays
        /// unchanged.
        /// </summary>
        private class PillHover : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
        {
            internal Graphic Bg;
            internal Color Base;
            private bool _hover;
            private bool _press;

            private void Apply()
            {
                if (Bg == null) return;
                Color c = Base;
                if (_press)
                {
                    c.r *= 0.82f;
                    c.g *= 0.82f;
                    c.b *= 0.82f;
                }
                else if (_hover)
                {
                    c.r = Mathf.Min(1f, c.r * 1.18f);
                    c.g = Mathf.Min(1f, c.g * 1.18f);
                    c.b = Mathf.Min(1f, c.b * 1.18f);
                }
                Bg.color = c;
            }

            public void OnPointerEnter(PointerEventData d)
            {
                _hover = true;
                Apply();
            }

            /// <summary>
            /// Leaving also clears press, so a press dragged off the button doesn't stay dark.
            /// </summary>
            public void OnPointerExit(PointerEventData d)
            {
                _hover = false;
                _press = false;
                Apply();
            }

            public void OnPointerDown(PointerEventData d)
            {
                _press = true;
                Apply();
            }

            public void OnPointerUp(PointerEventData d)
            {
                _press = false;
                Apply();
            }

            internal void Refresh()
            {
                Apply();
            }
        }

        private class FocusGlow : MonoBehaviour, ISelectHandler, IEventSystemHandler, IDeselectHandler
        {
            internal Image Bg;
            internal InputField Inp;
            internal Color Idle;
            internal Color Focus;

            /// <summary>
            /// On select it shows the focus color. If the field is interactable, it puts the caret
            /// at the end of the text with an empty selection and refreshes the label.
            /// </summary>
            public void OnSelect(BaseEventData eventData)
            {
                Apply(true);
                if (Inp == null || !Inp.interactable) return;
                int end = (Inp.text ?? string.Empty).Length;
                Inp.caretPosition = end;
                Inp.selectionAnchorPosition = end;
                Inp.selectionFocusPosition = end;
                Inp.ForceLabelUpdate();
            }

            public void OnDeselect(BaseEventData eventData)
            {
                Apply(false);
            }

            /// <summary>
            /// Writes the color only when some channel differs by more than 0.003.
            /// </summary>
            private void Apply(bool on)
            {
                if (Bg == null) return;
                Color want = on ? Focus : Idle;
                Color cur = Bg.color;
                if (Mathf.Abs(cur.r - want.r) > 0.003f || Mathf.Abs(cur.g - want.g) > 0.003f ||
                    Mathf.Abs(cur.b - want.b) > 0.003f || Mathf.Abs(cur.a - want.a) > 0.003f)
                    Bg.color = want;
            }
        }

        /// <summary>
        /// Per-button spring state: cur is the current uniform scale, vel its rate of change, held
        /// whether the pointer is down.
        /// </summary>
        private struct BounceState
        {
            public RectTransform rt;
            public float cur;
            public float vel;
            public bool held;
        }
    }
}
