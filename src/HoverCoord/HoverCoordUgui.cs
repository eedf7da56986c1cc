/*
 * Draws the hover coordinate text as a single uGUI label on the shared canvas. UguiTickCoord runs
 * the whole path on each call: it builds the label through Ensure when needed, pulls text and
 * visibility from the plugin's renderer, resizes only when the text's preferred size changes, then
 * places the label beside the mouse. Any exception tears the label down through DestroyRoot and
 * reports to UguiHost.FallBack, so a later tick that reaches Ensure builds it afresh.
 */
using DSPBlueprintOffset;
using UnityEngine;
using UnityEngine.UI;

namespace HoverCoord
{
    // HoverCoordRenderer 的 uGUI 实现：一块半透明黑底的只读文本标签，
    // 内容即 HoverCoordRenderer.UguiText。跟随鼠标（用 Input.mousePosition）。
    internal static class HoverCoordUgui
    {
        private const int FontSize = 14;
        private const float PadX = 7f, PadY = 5f, MarginX = 14f, MarginY = 10f;
        private const float OffsetX = 22f, OffsetY = 18f;   // 标签相对鼠标的偏移

        private static RectTransform root;
        private static Image bg;
        private static Text text;
        /// <summary>
        /// -1 never matches a real size, since every size includes a positive margin, so the first
        /// tick after a build always applies sizeDelta.
        /// </summary>
        private static float lastW = -1f, lastH = -1f;

        private static void Ensure()
        {
            if (root != null) return;
            RectTransform canvas = UguiHost.EnsureCanvas();
            // Throwing instead of returning sends a missing canvas or font into the tick's catch
            // and fallback path.
            if (canvas == null) throw new System.InvalidOperationException("共享 Canvas 不可用");
            Font font = UguiHost.Font;
            if (font == null) throw new System.InvalidOperationException("共享字体未就绪");

            root = UguiKit.NewRect(canvas, "HoverCoord_Ugui", -9999f, -9999f, MarginY, MarginY);

            bg = root.gameObject.AddComponent<Image>();
            bg.sprite = null;   // 白色兜底即可
            bg.color = new Color(0f, 0f, 0f, 0.61960787f);   // 黑色约 62%
            bg.raycastTarget = false;

            text = UguiKit.NewText(root, "text", PadX, PadY, MarginY, MarginY, FontSize,
                new Color(1f, 0.93f, 0.55f, 1f), TextAnchor.UpperLeft, false, font, false);

            lastW = lastH = -1f;
        }

        private static void DestroyRoot()
        {
            if (root != null) Object.Destroy(root.gameObject);
            root = null;
            bg = null;
            text = null;
            lastW = lastH = -1f;
        }

        internal static void UguiTickCoord()
        {
            if (!UguiHost.UseUgui(6))                 // 按项开关（探针）
            {
                UguiKit.SetOn(root, false);
                return;
            }
            try
            {
                Ensure();
                HoverCoordRenderer renderer = HoverCoordPlugin.Instance != null
                    ? HoverCoordPlugin.Instance.RendererForUgui : null;
                string content = renderer != null ? renderer.UguiText : null;
                if (renderer == null || !renderer.UguiVisible || string.IsNullOrEmpty(content))
                {
                    UguiKit.SetOn(root, false);       // 隐藏
                    return;
                }
                UguiKit.SetText(text, content);
                UguiKit.SetOn(root, true);

                // Example: preferredWidth 100 and preferredHeight 20 give w = 114 and h = 30. The
                // inner text rect gets 100 by 20 again, so the padding stays fixed as the text
                // changes.
                float w = text.preferredWidth + MarginX;    // 容器随文本变宽变窄
                float h = text.preferredHeight + MarginY;
                if (w != lastW || h != lastH)
                {
                    root.sizeDelta = new Vector2(w, h);
                    text.rectTransform.sizeDelta = new Vector2(w - MarginX, h - MarginY);
                    lastW = w; lastH = h;
                }

                float mx = Input.mousePosition.x;
                float myTop = Screen.height - Input.mousePosition.y;   // 鼠标屏幕坐标（左下原点）转左上原点
                float x = mx + OffsetX;
                // Positions are top-left origin, so this puts the label's bottom edge 18 pixels
                // above the cursor; with myTop 80 and h 30, y = 32.
                float y = myTop - OffsetY - h;
                // Example on a 1920-wide screen: mx 1850 and w 114 give x 1872, which overflows,
                // so x becomes 1850 - 22 - 114 = 1714, left of the cursor.
                if (x + w > Screen.width) x = mx - OffsetX - w; // 右侧越界 → 镜像到鼠标另一侧
                // With myTop 40 and h 30, y would be -8, so the label moves below the cursor at y
                // = 58.
                if (y < 0f) y = myTop + OffsetY;                // 越界 → 镜像到鼠标另一侧
                // Max(0, ...) keeps the upper bound non-negative, so a label larger than the
                // screen is pinned at 0.
                x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - w));
                y = Mathf.Clamp(y, 0f, Mathf.Max(0f, Screen.height - h));   // 兜底限制在屏幕内
                UguiKit.SetPos(root, x, y);
            }
            catch (System.Exception ex)
            {
                DestroyRoot();                                          // 单块隔离：坏块拆掉
                UguiHost.FallBack(6, "悬停坐标", ex);
                return;
            }
        }
    }
}
