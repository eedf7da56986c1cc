/*
 * Decides, per feature, whether the mod's windows are drawn with UGUI or with the IMGUI fallback,
 * and owns the shared canvas and font that the UGUI windows use. Init runs first to read
 * configuration. EnsureCanvas later builds the canvas only when a usable font exists; otherwise it
 * returns null, which callers take as the cue to stay on IMGUI. Tick must run every frame: it
 * watches the game language, re-checks the font every 60 frames, keeps registered windows at the
 * configured scale and resets the canvas scale factor when the screen size changes. Fallback flags
 * only ever switch on during a session.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Logger = UnityEngine.Logger;
using Object = UnityEngine.Object;

namespace DSPBlueprintOffset
{
    // UGUI 宿主：
    // - 按特性记录是否回退 IMGUI（配置为 IMGUI 或渲染异常时回退）。
    // - 提供 Canvas 创建、字体 3 层降级与 60 帧字体存活自检（字形探针失败则重建字体并重挂全部 Text）。
    // - 60 帧轮询 Localization.CurrentLanguageLCID，检测游戏语言切换。
    // - 对登记的窗口每帧应用界面缩放。
    internal static class UguiHost
    {
        // 特性编号。
        internal const int FCompass = 0;
        /// <summary>
        /// Feature ids index _fallback, so each one must stay below FeatureCount. Adding a feature
        /// means raising FeatureCount too, or UseUgui and FallBack will throw an index-out-of-range
        /// exception.
        /// </summary>
        internal const int FPowerDisplay = 1;
        internal const int FMinerFilter = 2;
        internal const int FQuickOffset = 3;
        internal const int FBeltHeight = 4;
        internal const int FHoverBuild = 5;
        internal const int FHoverCoord = 6;
        internal const int FMainToolbox = 7;
        internal const int FeatureCount = 8;
        // 调用方使用的短名。
        internal const int Compass = FCompass, Power = FPowerDisplay, HoverBuild = FHoverBuild;

        /// <summary>
        /// True means the feature draws with IMGUI. All flags start false, so every feature uses
        /// UGUI until Init or FallBack marks it.
        /// </summary>
        private static readonly bool[] _fallback = new bool[FeatureCount];

        private static ConfigEntry<string> _mode;
        private static ConfigEntry<float> _uiScale;
        private static Font _font;
        private static int _healFrame = 0;
        private static int _lastLcid = int.MinValue; // 上一次观测到的游戏语言 LCID（用于检测语言切换）
        private static readonly List<Action> _fontRebuiltCbs = new List<Action>(4);
        private static RectTransform _canvasRoot;
        private static CanvasScaler _scaler;
        /// <summary>
        /// Both start at 0, so the first Tick after the canvas exists always counts as a resolution
        /// change and sets the scale factor to 1.
        /// </summary>
        private static int _lastSw;
        private static int _lastSh;
        private static readonly List<RectTransform> _scaledWindows = new List<RectTransform>(8);

        internal static Font Font { get { return _font; } }

        // 配置读取 + fallback 开关（IMGUI 模式时全部标记 fallback）。
        internal static void Init(ConfigFile cfg)
        {
            try
            {
                _mode = cfg.Bind("UI/界面", "界面渲染层", "UGUI",
                    "界面渲染方式：UGUI = Canvas 常驻 UI（性能更好，推荐）；IMGUI = 旧版即时模式 GUI。任一界面在 UGUI 模式下绘制异常会自动回退 IMGUI 并写日志；改配置需重启游戏生效。");
                // A null value is treated as empty, and the comparison ignores case and
                // surrounding spaces, so " imgui " also selects IMGUI. Any other text, including a
                // typo, keeps UGUI.
                if (string.Equals((_mode.Value ?? "").Trim(), "IMGUI", StringComparison.OrdinalIgnoreCase))
                {
                    for (int i = 0; i < FeatureCount; i++) _fallback[i] = true;
                }
                // If either Bind throws, the catch below marks every feature IMGUI and _uiScale
                // stays null, so UiScale then reports 1.
                _uiScale = cfg.Bind("UI/界面", "界面缩放/UiScale", 0.9f,
                    "全部 UGUI 窗口内容的整体缩放系数（1 = 原大小；0.9 = 整体缩小 10%）。只缩窗口本体，不改屏幕定位/拖拽/点击判定（这些保持像素 1:1）。指北针与统计覆盖层是屏幕定位覆盖层，不参与此缩放。改配置后即时生效（每帧重应用）。");
            }
            catch (Exception ex)
            {
                BlueprintOffsetPlugin.LogToolbox("[UGUI] 配置初始化失败，全部回退 IMGUI：" + ex.Message);
                for (int i = 0; i < FeatureCount; i++) _fallback[i] = true;
            }
        }

        internal static bool UseUgui(int feature) { return !_fallback[feature]; }

        /// <summary>
        /// A window calls this when its UGUI drawing throws. Nothing clears the flag afterwards, so
        /// that feature draws with IMGUI for the rest of the session.
        /// </summary>
        internal static void FallBack(int feature, string where, Exception ex)
        {
            _fallback[feature] = true;
            BlueprintOffsetPlugin.LogToolbox("[UGUI] " + where + " UGUI 渲染异常，已回退 IMGUI：" + ex.Message);
        }

        // 界面缩放系数，限制在 0.5～2；配置不可用时为 1。
        internal static float UiScale { get { try { return _uiScale != null ? Mathf.Clamp(_uiScale.Value, 0.5f, 2f) : 1f; } catch (Exception) { return 1f; } } }

        // 窗口构建时登记：把窗口根 RectTransform 纳入"每帧应用 UiScale"管理并立即套用等比缩放。
        internal static void ApplyWindowScale(RectTransform root)
        {
            if (root == null) return;
            if (!_scaledWindows.Contains(root)) _scaledWindows.Add(root);
            float s = UiScale;
            // Only x is compared because this code always writes x and y as the same value. The
            // 0.0005 tolerance avoids reassigning an already matching scale. For example, a config
            // of 0.9 against a current scale of 1 differs by 0.1, so the scale becomes (0.9, 0.9,
            // 1).
            if (Mathf.Abs(root.localScale.x - s) > 0.0005f) root.localScale = new Vector3(s, s, 1f);
        }

        private static void TickWindowScale()
        {
            if (_scaledWindows.Count == 0) return;
            float s = UiScale;
            for (int i = _scaledWindows.Count - 1; i >= 0; i--)
            {
                RectTransform w = _scaledWindows[i];
                if (w == null) { _scaledWindows.RemoveAt(i); continue; } // 窗口被销毁则摘除
                if (Mathf.Abs(w.localScale.x - s) > 0.0005f) w.localScale = new Vector3(s, s, 1f);
            }
        }

        // 取/建 Canvas 子树根；字体不可用返回 null（调用方走 IMGUI 回退）。
        internal static RectTransform EnsureCanvas()
        {
            try
            {
                if (_canvasRoot != null) return _canvasRoot;
                EnsureFont();
                // Without a font no canvas is made, and _canvasRoot stays null, so each later call
                // retries the font before giving up again.
                if (_font == null) return null;
                // 复用 UguiKit 的根 Canvas 创建。
                _canvasRoot = UguiKit.EnsureCanvas("DSPGalbevelToolbox_Ugui", 30000, out _scaler);
                return _canvasRoot;
            }
            catch (Exception ex)
            {
                BlueprintOffsetPlugin.LogToolbox("[UGUI] Canvas 创建失败：" + ex.Message);
                _canvasRoot = null;
                return null;
            }
        }

        // 每帧调用：EventSystem 兜底 + 语言/字体自检 + 窗口缩放 + 分辨率变化处理。
        internal static void Tick()
        {
            UguiKit.EnsureEventSystemOwner();

            TrackLanguageAndFontHealth();
            TickWindowScale();

            if (_canvasRoot == null || _scaler == null) return;
            if (Screen.width != _lastSw || Screen.height != _lastSh)
            {
                _lastSw = Screen.width;
                _lastSh = Screen.height;
                // A scale factor of 1 keeps one canvas unit equal to one screen pixel, which the
                // pixel arithmetic in ScreenToCanvas assumes.
                _scaler.scaleFactor = 1f; // 分辨率变化时重置为 1 单位 = 1 像素
            }
        }

        // 1) 语言切换检测：CurrentLanguageLCID 变化时写日志并通知插件。
        // 2) 字体自检（每 60 帧）：字体为空则重试建字体并重挂 Text；字形探针失败则重建字体。
        private static void TrackLanguageAndFontHealth()
        {
            try
            {
                int curLcid = Localization.CurrentLanguageLCID;
                // The MinValue sentinel skips the first reading, so the starting language is
                // recorded without being reported. For example, readings 5, 5, 7 produce one log
                // line and one OnGameLanguageChanged call, on the third.
                if (_lastLcid != int.MinValue && curLcid != _lastLcid)
                {
                    BlueprintOffsetPlugin.LogToolbox("[UGUI] 检测到游戏语言切换 LCID " + _lastLcid + " → " + curLcid);
                    BlueprintOffsetPlugin.OnGameLanguageChanged();
                }
                _lastLcid = curLcid;
            }
            catch (Exception) { }

            // The counter is pre-incremented, so the 60th call performs the check and resets the
            // count to 0.
            if (++_healFrame < 60) return;
            _healFrame = 0;
            // A font that failed to load is retried at every check. ReassignAllTexts and the
            // callbacks run even if the retry fails; ReassignAllTexts then returns without
            // changing anything.
            if (_font == null)
            {
                EnsureFont();
                ReassignAllTexts();
                RaiseFontRebuilt(); // 通知缓存字体引用者
            }
            else if (!GlyphsOk(_font, false))
            {
                BlueprintOffsetPlugin.LogToolbox("[UGUI] 字体存活自检失败（'A' 栅格化探针 False），重建字体并重挂全部 Text");
                RebuildFontAndTexts();
            }
        }

        // 屏幕左下原点坐标 → Canvas 中心锚点坐标（Y 轴翻转）。
        internal static Vector2 ScreenToCanvas(float screenX, float screenY)
        {
            // Moves the origin to the screen centre and inverts y; for example, on a 1920×1080
            // screen (0, 0) becomes (-960, 540) and (960, 540) becomes (0, 0).
            return new Vector2(screenX - Screen.width * 0.5f, Screen.height * 0.5f - screenY);
        }

        // 'A'（+ 可选 '妙'）在字体纹理中可栅格化、取得字形信息且 HasCharacter 为 True 才算字体可用。
        private static bool GlyphsOk(Font f, bool needCjk)
        {
            try
            {
                if (f == null) return false;
                // The glyph is requested first so that it is in the font texture before
                // GetCharacterInfo looks for it.
                f.RequestCharactersInTexture("A", 15, FontStyle.Normal);
                CharacterInfo ci;
                if (!f.GetCharacterInfo('A', out ci, 15)) return false;
                if (!f.HasCharacter('A')) return false;
                // Only layers 1 and 2 ask for the CJK glyph. The periodic health check and layer 3
                // probe 'A' alone, which lets the built-in font pass without Chinese glyphs.
                if (needCjk)
                {
                    f.RequestCharactersInTexture("妙", 15, FontStyle.Normal);
                    if (!f.GetCharacterInfo('妙', out ci, 15)) return false;
                    if (!f.HasCharacter('妙')) return false;
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        // --- 字体 3 层降级（每层都须通过字形探针才采纳）---
        // - 层1: CreateDynamicFontFromOSFont(OS字体名)——雅黑族优先，须含中文字形。
        // - 层2: GetPathsToOSFonts → new Font(path)——优先雅黑族路径，否则首个路径，须含中文字形。
        // - 层3: Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"/"Arial.ttf")——内置字体，无中文字形；探针失败则置 null 回退 IMGUI。
        private static void EnsureFont()
        {
            if (_font != null) return;
            // 层1：OS 字体名
            try
            {
                // Being created is not enough: the font must also pass the CJK probe, or this
                // layer is abandoned and layer 2 is tried.
                Font f1 = Font.CreateDynamicFontFromOSFont(new string[] { "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "SimSun", "Arial" }, 15);
                if (f1 != null && GlyphsOk(f1, true)) { _font = f1; BlueprintOffsetPlugin.LogToolbox("[UGUI] 字体就绪: 层1 OS字体名（雅黑族，中英文 OK）"); return; }
                BlueprintOffsetPlugin.LogToolbox("[UGUI] 层1 OS字体名字形探针失败，降级 OS 字体路径");
            }
            catch (Exception ex) { BlueprintOffsetPlugin.LogToolbox("[UGUI] 层1 OS字体名异常：" + ex.Message); }
            // 层2：GetPathsToOSFonts 路径（优先选雅黑族 msyh/simhei/simsun/arial 路径）
            try
            {
                string[] paths = Font.GetPathsToOSFonts();
                if (paths != null && paths.Length > 0)
                {
                    string chosen = null;
                    string[] preferredNames = new string[] { "msyh", "simhei", "simsun", "arial" };
                    // Preferred names are searched in priority order across all paths, so any msyh
                    // path beats a simhei path wherever it sits in the list. Matching ignores
                    // case; for example, paths [a/Arial.ttf, a/MSYH.ttc] choose a/MSYH.ttc.
                    for (int p = 0; p < preferredNames.Length && chosen == null; p++)
                        for (int i = 0; i < paths.Length; i++)
                        {
                            string lower = paths[i] != null ? paths[i].ToLowerInvariant() : null;
                            if (lower != null && lower.Contains(preferredNames[p])) { chosen = paths[i]; break; }
                        }
                    // With no preferred match, the first path is used, and it still has to pass
                    // the CJK probe. An empty or null path list skips straight to the failure log.
                    if (chosen == null) chosen = paths[0];
                    Font f2 = new Font(chosen);
                    if (f2 != null && GlyphsOk(f2, true)) { _font = f2; BlueprintOffsetPlugin.LogToolbox("[UGUI] 字体就绪: 层2 OS字体路径 " + chosen); return; }
                }
                BlueprintOffsetPlugin.LogToolbox("[UGUI] 层2 OS字体路径字形探针失败，降级内置字体");
            }
            catch (Exception ex) { BlueprintOffsetPlugin.LogToolbox("[UGUI] 层2 OS字体路径异常：" + ex.Message); }
            // 层3：内置字体（任一变体取不到均试下一个；仍 null 则 _font=null 回退 IMGUI）
            try
            {
                Font f3 = null;
                try { f3 = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch (Exception) { f3 = null; }
                if (f3 == null) { try { f3 = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch (Exception) { f3 = null; } }
                if (f3 != null && GlyphsOk(f3, false)) { _font = f3; BlueprintOffsetPlugin.LogToolbox("[UGUI] 字体就绪: 层3 内置字体（无中文字形，系统字体全灭时的保底）"); return; }
                BlueprintOffsetPlugin.LogToolbox("[UGUI] 层3 内置字体字形探针失败");
            }
            catch (Exception ex) { BlueprintOffsetPlugin.LogToolbox("[UGUI] 层3 内置字体异常：" + ex.Message); }
            // 全部失败：系统字体表探针（诊断用），字体保持 null → IMGUI 回退
            try
            {
                string[] names = Font.GetOSInstalledFontNames();
                int show = names != null ? Mathf.Min(names.Length, 12) : 0;
                var sb = new System.Text.StringBuilder("[UGUI] 三层字体全部失败！系统字体表前 12 个: ");
                for (int i = 0; i < show; i++) sb.Append(names[i]).Append("; ");
                BlueprintOffsetPlugin.LogToolbox(sb.ToString());
            }
            catch (Exception) { }
            // Reached only when all three layers failed. The null makes EnsureCanvas return null,
            // so UGUI features draw with IMGUI.
            _font = null;
        }

        internal static Font SharedFont() { EnsureFont(); return _font; }

        // 字体重建通知：登记回调（去重），字体重建后调用。
        internal static void OnFontRebuilt(Action cb) { if (cb != null && !_fontRebuiltCbs.Contains(cb)) _fontRebuiltCbs.Add(cb); }

        private static void RaiseFontRebuilt()
        {
            // Each callback runs in its own try, so one failing listener does not stop the rest.
            // Nothing removes registered callbacks.
            for (int i = 0; i < _fontRebuiltCbs.Count; i++) { try { _fontRebuiltCbs[i].Invoke(); } catch (Exception) { } }
        }

        // 字体存活自检失败时调用：置 null 后按 3 层降级重建字体，重挂全部 Text.font 并通知回调。
        internal static void RebuildFontAndTexts()
        {
            // Dropping the reference forces EnsureFont to rerun every layer instead of returning
            // at once. If all layers fail, texts keep their old font, but listeners are still
            // notified.
            _font = null;
            EnsureFont();
            ReassignAllTexts();
            RaiseFontRebuilt();
        }

        // 重挂全部 Text.font（Canvas 或当前共享字体为 null 时不动）。
        private static void ReassignAllTexts()
        {
            if (_canvasRoot == null || _font == null) return;
            try
            {
                // Passing true includes inactive objects, so hidden windows are not left on the
                // old font.
                Text[] texts = _canvasRoot.GetComponentsInChildren<Text>(true);
                for (int i = 0; i < texts.Length; i++) texts[i].font = _font;
            }
            catch (Exception ex)
            {
                BlueprintOffsetPlugin.LogToolbox("[UGUI] 重挂字体失败：" + ex.Message);
            }
        }
    }
}
