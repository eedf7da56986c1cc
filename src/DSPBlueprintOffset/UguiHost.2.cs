/*
 * Hosts the shared screen-space canvas for the overlay panels and decides, per feature, whether to
 * draw with UGUI or the older IMGUI path. Init reads the render-mode setting once and can mark
 * every feature as fallen back, and FallBack marks a single feature after a drawing error; nothing
 * here ever clears a mark. EnsureCanvas builds the font first and creates no canvas without one.
 * Tick runs each frame: it watches the game language and probes the font every 60 calls. When the
 * probe fails, it rebuilds the font through three candidate tiers, rebinds every Text under the
 * canvas and notifies registered callbacks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace DSPBlueprintOffset
{
    internal static class UguiHost
    {
        /// <summary>
        /// Feature ids index _fallback, so they must stay within 0..FeatureCount-1; an id outside
        /// that range throws IndexOutOfRangeException in UseUgui and FallBack.
        /// </summary>
        internal const int FCompass = 0;
        internal const int FPowerDisplay = 1;
        internal const int FMinerFilter = 2;
        internal const int FQuickOffset = 3;
        internal const int FBeltHeight = 4;
        internal const int FHoverBuild = 5;
        internal const int FHoverCoord = 6;
        internal const int FMainToolbox = 7;
        internal const int FeatureCount = 8;

        private static ConfigEntry<string> _mode;

        // ===== 共享字体（层1→2→3 三层候选 + 探针）=====
        private static Font _font;
        private static int _fontTier; // 1 系统名 / 2 系统路径 / 3 内置 / 0 未初始化
        /// <summary>
        /// Counts Tick calls since the last font probe and is reset to 0 each time it reaches 60.
        /// </summary>
        private static int _healFrame;
        private static RectTransform _canvasRoot;
        private static CanvasScaler _scaler;
        /// <summary>
        /// Screen size seen at the last scale reset; both values start at 0, so the first Tick
        /// after the canvas exists always resets the scale.
        /// </summary>
        private static int _lastSw;
        private static int _lastSh;
        /// <summary>
        /// Holds one flag per feature id, where true means that feature draws with IMGUI; its size
        /// is FeatureCount.
        /// </summary>
        private static readonly bool[] _fallback = new bool[FeatureCount];
        /// <summary>
        /// Sentinel meaning no language has been read yet, so the first reading is stored without
        /// being reported as a change.
        /// </summary>
        private static int _lastLcid = int.MinValue;
        /// <summary>
        /// Holds the callbacks run after a font rebuild; nothing removes them, so registrations
        /// last for the session.
        /// </summary>
        private static readonly List<Action> _fontRebuiltCbs = new List<Action>(4);

        internal static Font Font
        {
            get { return _font; }
        }

        internal static void Init(ConfigFile cfg)
        {
            try
            {
                _mode = cfg.Bind(
                    "UI/界面", "界面渲染层", "UGUI",
                    "界面渲染方式：UGUI = Canvas 常驻 UI（性能更好，推荐）；IMGUI = 旧版即时模式 GUI。" +
                    "任一界面在 UGUI 模式下绘制异常会自动回退 IMGUI 并写日志；改配置需重启游戏生效。");

                // Only the text IMGUI, trimmed and in any letter case, selects the old path; any
                // other value, including blanks or typos, leaves UGUI on, and a null value counts
                // as empty.
                if (string.Equals((_mode.Value ?? "").Trim(), "IMGUI", StringComparison.OrdinalIgnoreCase))
                {
                    for (int i = 0; i < FeatureCount; i++)
                        _fallback[i] = true;
                }
            }
            catch (Exception ex)
            {
                // If binding throws, every feature uses IMGUI from then on.
                BlueprintOffsetPlugin.LogToolbox("[UGUI] 配置初始化失败，全部回退 IMGUI：" + ex.Message);
                for (int i = 0; i < FeatureCount; i++)
                    _fallback[i] = true;
            }
        }

        /// <summary>该功能当前应走 UGUI（未因异常回退 IMGUI）。</summary>
        internal static bool UseUgui(int feature) { return !_fallback[feature]; }

        /// <summary>
        /// UGUI 渲染抛异常时调用：置回退标志、写日志。
        /// </summary>
        internal static void FallBack(int feature, string where, Exception ex)
        {
            // The flag only ever changes from false to true, so a single failure keeps that
            // feature on IMGUI until restart.
            _fallback[feature] = true;
            BlueprintOffsetPlugin.LogToolbox("[UGUI] " + where + " UGUI 渲染异常，已回退 IMGUI：" + ex.Message);
        }

        /// <summary>
        /// 惰性创建全局 Canvas。
        /// 全程 try/catch，任何异常都返回 null（调用方回退 IMGUI）。
        /// </summary>
        internal static RectTransform EnsureCanvas()
        {
            try
            {
                // Unity's null check also catches a destroyed canvas, in which case a fresh one is
                // made below.
                if (_canvasRoot != null)
                    return _canvasRoot;

                // The font must exist before the canvas; with no usable font, no canvas is made
                // and callers get null, which sends them to IMGUI.
                EnsureFont();

                if (_font == null) return null; // 极端情况：连内置字体都创建失败

                // The scaler comes back through the out parameter and is kept for Tick's
                // resolution handling.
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

        /// <summary>每帧调用：事件系统归属、语言与字体自检、分辨率变化时复位缩放。</summary>
        internal static void Tick()
        {
            UguiKit.EnsureEventSystemOwner();
            TrackLanguageAndFontHealth();
            // The language and font checks run every frame even without a canvas; only the scale
            // reset needs one.
            if (_canvasRoot == null || _scaler == null) return;
            if (Screen.width != _lastSw || Screen.height != _lastSh)
            {
                _lastSw = Screen.width;
                _lastSh = Screen.height;
                // A scale factor of 1 keeps one canvas unit equal to one screen pixel, the unit
                // ScreenToCanvas works in.
                _scaler.scaleFactor = 1f;
            }
        }

        /// <summary>检测游戏语言切换；每 60 帧做一次字体存活自检，失效则重建字体并重挂全部 Text。</summary>
        private static void TrackLanguageAndFontHealth()
        {
            // Failures in the language lookup are swallowed so that the font probe below still
            // runs this frame.
            try
            {
                int lcid = Localization.CurrentLanguageLCID;
                // A change is reported only once a first reading exists and the id actually
                // differs; the new value is stored either way.
                if (_lastLcid != int.MinValue && lcid != _lastLcid)
                {
                    BlueprintOffsetPlugin.LogToolbox("[UGUI] 检测到游戏语言切换 LCID " + _lastLcid + " → " + lcid);
                    BlueprintOffsetPlugin.OnGameLanguageChanged();
                }
                _lastLcid = lcid;
            }
            catch (Exception) { }

            // The probe runs on every 60th call; for example, a counter at 59 becomes 60, passes
            // this check and is reset to 0.
            if (++_healFrame < 60) return;
            _healFrame = 0;

            // With no font at all, retries the tiers, rebinds texts and notifies, even if the
            // retry still yields null, in which case ReassignAllTexts does nothing.
            if (_font == null)
            {
                EnsureFont();
                ReassignAllTexts();
                RaiseFontRebuilt();
                return;
            }
            // The liveness check needs only 'A', so a tier-3 font with no Chinese glyphs is not
            // rebuilt over and over.
            if (!GlyphsOk(_font, needCjk: false))
            {
                BlueprintOffsetPlugin.LogToolbox("[UGUI] 字体存活自检失败（'A' 栅格化探针 False），重建字体并重挂全部 Text");
                RebuildFontAndTexts();
            }
        }

        /// <summary>
        /// 将屏幕坐标（IMGUI 左上角原点）转换到 Canvas 局部坐标（中心原点，Y 向上）。
        /// </summary>
        internal static Vector2 ScreenToCanvas(float screenX, float screenY)
        {
            // Moves the origin from the top-left to the screen centre and flips y; on a 1920x1080
            // screen, (0,0) gives (-960, 540) and (960,540) gives (0,0).
            return new Vector2(
                screenX - Screen.width * 0.5f,
                Screen.height * 0.5f - screenY
            );
        }

        /// <summary>
        /// 字形探针：请求栅格化 'A' 并读回字符信息；needCjk=true 时再查一个中文字符。
        /// </summary>
        private static bool GlyphsOk(Font f, bool needCjk)
        {
            try
            {
                if (f == null) return false;
                // Asks the font to rasterize 'A' at size 15 into its texture, then reads back the
                // glyph info; a failed readback or HasCharacter check counts as a dead font.
                f.RequestCharactersInTexture("A", 15, FontStyle.Normal);
                CharacterInfo info;
                if (!f.GetCharacterInfo('A', out info, 15)) return false;
                if (!f.HasCharacter('A')) return false;
                if (needCjk)
                {
                    // Repeats the same size-15 request and readback for one Chinese character;
                    // font selection asks for this, so tiers 1 and 2 must be able to show Chinese
                    // text.
                    f.RequestCharactersInTexture("妙", 15, FontStyle.Normal);
                    if (!f.GetCharacterInfo('妙', out info, 15)) return false;
                    if (!f.HasCharacter('妙')) return false;
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception from the font API counts the same as a missing glyph.
                return false;
            }
        }

        private static void EnsureFont()
        {
            // Returns at once if a font is held; RebuildFontAndTexts clears _font first to force a
            // new search.
            if (_font != null) return;

            // ---- 层1：OS 字体名（雅黑族偏好）----
            try
            {
                // Passes the names as an ordered candidate list, from the YaHei family down to
                // Arial; the Chinese probe below decides whether the result is accepted.
                Font f1 = Font.CreateDynamicFontFromOSFont(new string[]
                {
                    "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "SimSun", "Arial"
                }, 15);
                if (f1 != null && GlyphsOk(f1, needCjk: true))
                {
                    _font = f1;
                    _fontTier = 1;
                    BlueprintOffsetPlugin.LogToolbox("[UGUI] 字体就绪: 层1 OS字体名（雅黑族，中英文 OK）");
                    return;
                }
                // Reached when the font was created but failed the probe, including the Chinese
                // character check.
                BlueprintOffsetPlugin.LogToolbox("[UGUI] 层1 OS字体名字形探针失败，降级 OS 字体路径");
            }
            catch (Exception ex)
            {
                BlueprintOffsetPlugin.LogToolbox("[UGUI] 层1 OS字体名异常：" + ex.Message);
            }

            // ---- 层2：OS 字体路径（优先雅黑 msyh、其次 simhei/simsun/arial，否则首个）----
            try
            {
                string[] paths = Font.GetPathsToOSFonts();
                if (paths != null && paths.Length > 0)
                {
                    string chosen = null;
                    string[] pref = new string[] { "msyh", "simhei", "simsun", "arial" };
                    // Preference is the outer loop, so any path containing msyh wins over an
                    // earlier path containing simhei; matching is a lowercase substring test, so a
                    // path ending in msyhbd.ttc matches msyh.
                    for (int pi = 0; pi < pref.Length && chosen == null; pi++)
                    {
                        for (int i = 0; i < paths.Length; i++)
                        {
                            string lp = paths[i] != null ? paths[i].ToLowerInvariant() : null;
                            if (lp != null && lp.Contains(pref[pi]))
                            {
                                chosen = paths[i];
                                break;
                            }
                        }
                    }
                    // When no preferred name is found, takes the first path whatever it is; it
                    // still has to pass the probe below, including Chinese.
                    if (chosen == null) chosen = paths[0];

                    Font f2 = new Font(chosen);
                    if (f2 != null && GlyphsOk(f2, needCjk: true))
                    {
                        _font = f2;
                        _fontTier = 2;
                        BlueprintOffsetPlugin.LogToolbox("[UGUI] 字体就绪: 层2 OS字体路径 " + chosen);
                        return;
                    }
                }
                // This message is also logged when the system returns no font paths.
                BlueprintOffsetPlugin.LogToolbox("[UGUI] 层2 OS字体路径字形探针失败，降级内置字体");
            }
            catch (Exception ex)
            {
                BlueprintOffsetPlugin.LogToolbox("[UGUI] 层2 OS字体路径异常：" + ex.Message);
            }

            // ---- 层3：内置字体（无中文字形的保底）----
            try
            {
                Font f3 = null;
                // Tries two built-in names in turn, each lookup wrapped on its own, so a throw on
                // the first still lets the second run.
                try { f3 = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
                catch (Exception) { f3 = null; }
                if (f3 == null)
                {
                    try { f3 = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
                    catch (Exception) { f3 = null; }
                }
                // Built-in fonts are checked only for 'A', since they are the last resort.
                if (f3 != null && GlyphsOk(f3, needCjk: false))
                {
                    _font = f3;
                    _fontTier = 3;
                    BlueprintOffsetPlugin.LogToolbox("[UGUI] 字体就绪: 层3 内置字体（无中文字形，系统字体全灭时的保底）");
                    return;
                }
                BlueprintOffsetPlugin.LogToolbox("[UGUI] 层3 内置字体字形探针失败");
            }
            catch (Exception ex)
            {
                BlueprintOffsetPlugin.LogToolbox("[UGUI] 层3 内置字体异常：" + ex.Message);
            }

            // ---- 三层全部失败：记录系统字体表前 12 个便于排查 ----
            try
            {
                // Logs up to 12 installed font names so the log shows what the system offered.
                string[] names = Font.GetOSInstalledFontNames();
                int n = names != null ? Mathf.Min(names.Length, 12) : 0;
                StringBuilder sb = new StringBuilder("[UGUI] 三层字体全部失败！系统字体表前 12 个: ");
                for (int i = 0; i < n; i++)
                    sb.Append(names[i]).Append("; ");
                BlueprintOffsetPlugin.LogToolbox(sb.ToString());
            }
            catch (Exception) { }
            // Leaves _font null, so EnsureCanvas returns null and SharedFont callers receive null,
            // while the 60-call check retries later.
            _font = null;
        }

        /// <summary>共享字体句柄（懒建）。</summary>
        internal static Font SharedFont()
        {
            // The first caller triggers the tier search; later calls return the cached font, or
            // retry the search if it is still null.
            EnsureFont();
            return _font;
        }

        /// <summary>字体被重建为新引用时的回调（供非 Canvas 视图重挂字体）。</summary>
        internal static void OnFontRebuilt(Action cb)
        {
            // Ignores null and duplicate delegates; duplicates are judged by delegate equality, so
            // the same method on the same target registers only once.
            if (cb != null && !_fontRebuiltCbs.Contains(cb)) _fontRebuiltCbs.Add(cb);
        }

        private static void RaiseFontRebuilt()
        {
            for (int i = 0; i < _fontRebuiltCbs.Count; i++)
            {
                // Runs each callback in its own try block, so one that throws doesn't stop the
                // rest; the error is dropped without logging.
                try { _fontRebuiltCbs[i](); } catch (Exception) { }
            }
        }

        /// <summary>
        /// 弃用当前字体 → EnsureFont 重建 → 重挂 Canvas 内全部 Text.font → 通知回调。
        /// </summary>
        internal static void RebuildFontAndTexts()
        {
            // Clearing the font first defeats EnsureFont's early return; the order is to build the
            // font, rebind canvas texts, then notify views outside the canvas.
            _font = null;
            _fontTier = 0;
            EnsureFont();
            ReassignAllTexts();
            RaiseFontRebuilt(); // 让非 Canvas 视图重挂字体
        }

        /// <summary>
        /// 将 Canvas 下全部 Text（含未激活）的 font 重挂为当前共享字体。
        /// </summary>
        private static void ReassignAllTexts()
        {
            // Does nothing without a canvas or a font; with no font, existing Text components keep
            // whatever font they had.
            if (_canvasRoot == null || _font == null) return;
            try
            {
                // The true argument includes inactive children, so hidden panels also get the new
                // font before they are shown.
                Text[] texts = _canvasRoot.GetComponentsInChildren<Text>(true);
                for (int i = 0; i < texts.Length; i++)
                    texts[i].font = _font;
            }
            catch (Exception ex)
            {
                BlueprintOffsetPlugin.LogToolbox("[UGUI] 重挂字体失败：" + ex.Message);
            }
        }
    }
}
