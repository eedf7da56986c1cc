/*
 * Gives a UI element hover and press feedback by tinting its background Image and, optionally,
 * enlarging it while hovered.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DSPBlueprintOffset
{
    internal class FdHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public Image Bg;
        public Color Base = Color.white;
        public float Scale = 1f;

        /// <summary>
        /// In Apply, press takes priority over hover; OnDisable clears both flags, and
        /// OnPointerExit does too.
        /// </summary>
        private bool _hover, _press;

        private void OnEnable() { Apply(); }
        private void OnDisable() { _hover = _press = false; Apply(); }   // 隐藏时重置，防止侧栏快速隐藏错过 Exit 卡在悬停态

        public void Refresh() { Apply(); }   // 恢复原始 Base 后调用

        private void Apply()
        {
            if (Bg != null)
            {
                Color c = Base;
                // Press scales RGB to 82% and hover scales it to 118% capped at 1, leaving alpha
                // alone. For example, a channel of 0.5 becomes 0.41 when pressed and 0.59 when
                // hovered.
                if (_press) { c.r *= 0.82f; c.g *= 0.82f; c.b *= 0.82f; }
                else if (_hover) { c.r = Mathf.Min(1f, c.r * 1.18f); c.g = Mathf.Min(1f, c.g * 1.18f); c.b = Mathf.Min(1f, c.b * 1.18f); }
                Bg.color = c;
            }
            // With Scale at 1 or below, localScale is never written and stays as it was; pressing
            // never changes the scale.
            if (Scale > 1f)
            {
                float s = _hover ? Scale : 1f;
                transform.localScale = new Vector3(s, s, 1f);
            }
        }

        public void OnPointerEnter(PointerEventData d) { _hover = true; Apply(); }
        /// <summary>
        /// Exit clears press as well, so releasing the pointer outside the element doesn't leave it
        /// darkened.
        /// </summary>
        public void OnPointerExit(PointerEventData d) { _hover = false; _press = false; Apply(); }
        public void OnPointerDown(PointerEventData d) { _press = true; Apply(); }
        public void OnPointerUp(PointerEventData d) { _press = false; Apply(); }
    }
}
