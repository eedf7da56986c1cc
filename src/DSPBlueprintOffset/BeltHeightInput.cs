/*
 * Lets the player type a height for conveyor belts, then applies it by pushing belt preview
 * endpoints away from the origin after the game computes them. TickKeys runs every frame: it opens
 * or closes an input window on the hotkey and disarms when the belt tool is left. The window is
 * drawn either by OnGUIWindow with IMGUI or by UguiTickBeltHeight with Unity UI, and both feed the
 * shared _inputText into Confirm. Confirm parses the text through TryParseHeight into metres and
 * stores it with the armed flag, which Patch_BeltHeightAltitude reads in its Postfix on
 * DeterminePreviews. The patch also records the last preview end so a following segment can start
 * unlifted where the previous one ended. Patch_BeltHeightEscGuard keeps the tool's Esc handling
 * away while a window is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DSPBlueprintOffset
{
    // ============================================================
    // 传送带拉高（手动输入定高）
    // ------------------------------------------------------------
    // 在传送带拉线预览生成后，把各预览端点沿径向（远离星球中心）外推输入的定高距离（米）。
    //
    // 输入方式【手动输入定高】：按快捷键（默认 左Alt+C，可在配置里改）打开输入框，输入高度 → 回车 / 点【应用】：
    //   · 0 / 空          → 恢复贴地
    //   · 数字（默认单位=格，可在配置改为米）  → 1 格 = 1.333333 米
    //   · 数字 + 「格」/c/layer/「层」 → 本次输入按格解释
    //   · 数字 + m / 「米」 → 本次输入按米解释
    //   · 数值可正可负（负值 = 向下拉低），保留小数点后 4 位，按格数上限夹紧
    // 输入框 Esc / 再按快捷键 → 关闭；退出传送带工具时定高自动解除。
    // 拉线时按住 Shift 临时不抬升；起点/终点接在已有物体上时该端保持原位。
    // ============================================================
    /// <summary>
    /// 传送带拉高输入框（快捷键弹出 · 手动输入定高距离）：
    ///   · 仅在传送带建造工具（BuildTool_Path）中可打开；
    ///   · 输入框格式：0/空=复位，数字=默认单位，数字+「格」或「米」后缀可切换单位；
    ///   · 应用后若非 0，定高距离写入 HeightMeters，由 Patch_BeltHeightAltitude 在预览中生效。
    /// </summary>
    internal static class BeltHeightInput
    {
        // ---- 层间距（原版传送带垂直间距，米）----
        internal const float LayerMeters = 1.3333334f; // = 1.333333（BuildTool_Path）

        // ---- 快捷键（默认 左Alt+C，由配置解析；使用通用绑定 Hub）----
        internal static KeyCode bhMain = KeyCode.LeftAlt;
        /// <summary>
        /// Modifier keys that go with bhMain. ParseHotkey replaces a null result with an empty
        /// array, and TickKeys only lets the hotkey close the window when this has at least one
        /// entry.
        /// </summary>
        internal static KeyCode[] bhMods = new KeyCode[0];
        /// <summary>
        /// Text form of the hotkey, turned into bhMain and bhMods by ParseHotkey, which Init and
        /// TrySetHotkey call.
        /// </summary>
        internal static ConfigEntry<string> HotkeyEntry;   // 配置项
        const string BhDefaultHotkey = "LeftAlt + C";

        // ---- 配置 ----
        internal static ConfigEntry<string> UnitEntry;          // 输入数值的默认单位：格（= 默认） / 米；后缀可临时覆盖
        /// <summary>
        /// Confirm writes the trimmed applied text here and saves quietly on each successful apply.
        /// </summary>
        internal static ConfigEntry<string> LastInputEntry;     // 上次输入（含后缀），预填复用
        /// <summary>
        /// Read on every parse. Zero or negative values fall back to 64 layers, and the cap applies
        /// to both signs, so 64 layers allows ±85.3333 m.
        /// </summary>
        internal static ConfigEntry<int> MaxLayersEntry;        // 允许输入上限（正负同限，格数）

        // ---- 窗口（IMGUI 输入框，屏幕坐标）----
        const int WindowId = 16977;
        /// <summary>
        /// Control name that lets OnGUIWindow check and restore keyboard focus on the text field,
        /// and lets DrawWindow confirm on Enter only while that field has focus.
        /// </summary>
        const string FieldControl = "bh_height_field";

        /// <summary>
        /// The single open/closed switch read by both window paths, ApplyInputBlock and the Esc
        /// guard patch.
        /// </summary>
        static bool _windowOpen;
        static Rect _winRect;
        /// <summary>
        /// Makes the default position apply only once, so after a drag the window reopens where it
        /// was left.
        /// </summary>
        static bool _winPlaced;
        /// <summary>
        /// Live field text shared by both UI paths. CloseWindow clears it, while _lastInput keeps
        /// the last applied text for OpenWindow to prefill.
        /// </summary>
        static string _inputText = "";
        static string _lastInput = "";

        // ---- 定高状态 ----
        static bool _armed;
        /// <summary>
        /// Confirm sets _armed true exactly when the parsed height is non-zero, and Disarm clears
        /// both together.
        /// </summary>
        static float _heightMeters;            // 线性定高距离（米）；正=往上、负=往下
        /// <summary>
        /// Set only by the patch while armed, so Disarm can zero the altitude of the last belt tool
        /// that was lifted.
        /// </summary>
        static BuildTool_Path _lastTool;       // 最近一次传送带建造工具（用于复位 altitude=0）

        // ---- 拉线续接（上一段预览的终点）----
        static Vector3 _prevEnd;                               // 前一段预览的【终点】lpos2
        /// <summary>
        /// Says whether _prevEnd is valid. ClearContinuation resets it so an end left under an
        /// earlier height can't pin a new segment.
        /// </summary>
        static bool _hasPrevEnd;

        /// <summary>
        /// Guards the one-time startup log in TickKeys.
        /// </summary>
        static bool _tickLogged;
        /// <summary>
        /// Once set by a drawing exception, nothing in this class clears it, so the IMGUI window
        /// stays disabled from then on.
        /// </summary>
        static bool _guiBroken;

        /// <summary>
        /// Read-only views for the patches; all changes go through Confirm, Disarm and the window
        /// methods.
        /// </summary>
        internal static bool WindowOpen { get { return _windowOpen; } }
        internal static bool Armed { get { return _armed; } }
        internal static float HeightMeters { get { return _heightMeters; } }

        // ---- 工具引用（Postfix 侧写入；复位时用）----
        internal static void NoteTool(BuildTool_Path tool)
        {
            _lastTool = tool;
        }

        internal static void NotePreviewEnd(Vector3 pos)
        {
            // Called by the patch with the final lpos2 after lifting, so the stored point is where
            // the next drag's first lpos is compared.
            _prevEnd = pos;
            _hasPrevEnd = true;
        }

        // 判 pos 是否与前一段 lpos2 重合
        internal static bool IsPinnedBegin(Vector3 beginPos)
        {
            // Matches within 0.01 m (squared distance under 1e-4). A new segment that starts on
            // the previous lifted end is therefore treated as connected and keeps its start.
            if (_hasPrevEnd)
                return (beginPos - _prevEnd).sqrMagnitude < 1e-4f;
            return false;
        }

        // 清空续接记忆
        static void ClearContinuation()
        {
            _hasPrevEnd = false;
            _prevEnd = Vector3.zero;
        }

        // ============================================================
        // 配置初始化（Plugin.Awake 调用）
        // ============================================================
        internal static void Init(ConfigFile cfg)
        {
            // Section and key names are the persisted config identifiers; renaming them would
            // leave saved values behind.
            HotkeyEntry = cfg.Bind("传送带定高/BeltHeightInput", "快捷键",
                BhDefaultHotkey,
                "拉传送带时按该键打开高度输入框，再按一次关闭；输入高度 → 回车应用。"
              + "键名用 KeyCode 枚举名、+ 分隔、顺序随意，必须有且只有一个主键。"
              + "示例：LeftAlt + C、LeftAlt + H");
            UnitEntry = cfg.Bind("传送带定高/BeltHeightInput", "输入单位", "格",
                "输入框数值的单位：格（原版传送带高度格，1 格 = 1.333333 米）或 米。"
              + "高度按输入值精确生效（支持小数点后 4 位，不取整到层）。"
              + "输入时可加后缀临时切换：4格=4格高、4c=4格、5m=5米。");
            LastInputEntry = cfg.Bind("传送带定高/BeltHeightInput", "上次输入", "",
                "记住上次输入框的内容（含单位后缀），下次打开输入框时自动预填，直接回车即可重复使用。");
            MaxLayersEntry = cfg.Bind("传送带定高/BeltHeightInput", "格数上限", 64,
                "允许输入的最大格数（正负同限），防止误输入离谱数值。原版 1 格 = 1.333333 米。");
            // Parses the just-bound text so bhMain and bhMods reflect the saved setting before the
            // first TickKeys.
            ParseHotkey();
        }

        internal static void ParseHotkey()
        {
            KeyCode main;
            KeyCode[] mods;
            if (DSPGalbevelToolbox.HotkeyHub.TryParse(HotkeyEntry != null ? HotkeyEntry.Value : null,
                    out main, out mods))
            {
                bhMain = main;
                bhMods = mods ?? new KeyCode[0];
            }
            else
            {
                // On failure the keys become C with LeftAlt, matching BhDefaultHotkey, while
                // HotkeyEntry keeps the text that failed.
                bhMain = KeyCode.C;                 // 解析失败退回默认
                bhMods = new KeyCode[] { KeyCode.LeftAlt };
            }
        }

        internal static string GetHotkeyText()
        {
            // Returns the configured text even if it failed to parse, so labels show what was
            // configured, not the fallback keys in use.
            try { return HotkeyEntry != null ? HotkeyEntry.Value : BhDefaultHotkey; }
            catch { return BhDefaultHotkey; }
        }

        /// <summary>热键中心设置入口：解析并持久化；返回实际绑定文本（失败 null）。</summary>
        internal static string TrySetHotkey(KeyCode main, KeyCode[] modifiers)
        {
            try
            {
                if (HotkeyEntry == null) return null;
                string vSet = DSPGalbevelToolbox.HotkeyHub.Format(main, modifiers);
                // Writes and saves only when the formatted text differs by ordinal comparison.
                // Either way the formatted text is returned as the binding in effect.
                if (!string.Equals(HotkeyEntry.Value, vSet, StringComparison.Ordinal))
                {
                    HotkeyEntry.Value = vSet;
                    // Re-parse before saving so the live keys match the new value at once.
                    ParseHotkey();
                    BuildFeatures.SaveQuiet();
                }
                return vSet;
            }
            catch { return null; }
        }

        // ============================================================
        // 快捷键监听
        //   传送带工具中按一次快捷键：打开输入框；再按一次（带修饰键的组合）：关闭输入框。
        //   离开传送带工具时关闭输入框并解除定高。
        //   输入框/悬停面板打开时 BuildTool_Path.EscLogic 被跳过（见下方 Patch_BeltHeightEscGuard）。
        // ============================================================
        /// <summary>每帧轮询快捷键与工具状态。</summary>
        internal static void TickKeys()
        {
            if (!_tickLogged)
            {
                _tickLogged = true;
                try { BlueprintOffsetPlugin.LogToolbox("[BH] 传送带定高监听已启动：快捷键="
                    + GetHotkeyText() + "（按一次打开输入框、再按一次关闭），单位="
                    + (UnitEntry != null ? UnitEntry.Value : "格")); } catch { }
            }
            try
            {
                // Looked up once per frame. Null means the active tool is not BuildTool_Path or
                // the player objects are missing.
                BuildTool_Path beltTool = ActiveBeltTool();
                if (_windowOpen)
                {
                    // Leaving the belt tool while the window is open both discards the input and
                    // removes the height.
                    if (beltTool == null) { CloseWindow(false); Disarm(true, "退出传送带建造"); return; }
                    // 快捷键关窗：工具内再按下同一快捷键
                    if (bhMods != null && bhMods.Length > 0 && KeyDownWithMods(bhMain, bhMods))
                        CloseWindow(false);
                    // Returning here keeps the open check below from reopening the window in the
                    // same frame.
                    return;
                }
                // With no window open, leaving the belt tool removes an active height and zeroes
                // the last tool's altitude.
                if (_armed && beltTool == null) { Disarm(true, "退出传送带建造"); return; }
                // VFInput.inputing is checked so the hotkey isn't taken while the game reports
                // text input in progress.
                if (beltTool != null && !VFInput.inputing && KeyDownWithMods(bhMain, bhMods))
                    OpenWindow();
            }
            catch { }
        }

        // ★ 输入框打开且鼠标位于其上时压 VFInput.inputing 等标志，屏蔽游戏对鼠标/键盘的处理
        internal static void ApplyInputBlock()
        {
            if (!_windowOpen) return;
            try
            {
                // UGUI path: _ugScreenRect comes from the root's world corners in
                // UguiTickBeltHeight and is compared against the raw mouse position, whose origin
                // is bottom-left.
                if (UguiHost.UseUgui(4))
                {
                    Vector2 uiPos = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
                    if (_ugScreenRect.Contains(uiPos))
                    {
                        VFInput.inputing = true;
                        VFInput.onGUI = true;
                        VFInput.onGUIOperate = true;
                    }
                    return;
                }
                // IMGUI rects use a top-left origin, so mouse Y is flipped with Screen.height
                // before the test.
                Vector2 guiPos = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                if (_winRect.Contains(guiPos))
                {
                    VFInput.inputing = true;
                    // Only this IMGUI branch also resets input axes.
                    Input.ResetInputAxes();
                    VFInput.onGUI = true;
                    VFInput.onGUIOperate = true;
                }
            }
            catch { }
        }

        // ============================================================
        // IMGUI 输入框窗口（UGUI 路线下不绘制）
        // ============================================================
        internal static void OnGUIWindow()
        {
            if (UguiHost.UseUgui(4)) return;
            if (!_windowOpen || _guiBroken) return;
            try
            {
                if (!_winPlaced)
                {
                    // Default spot is a 330x172 window centred horizontally with its top at 62% of
                    // the screen height; on 1920x1080 that puts its corner at (795, 669.6).
                    _winRect = new Rect(Screen.width * 0.5f - 165f, Screen.height * 0.62f, 330f, 172f);
                    _winPlaced = true;
                }
                // GUI.Window returns the dragged rect, so assigning it back is what lets
                // GUI.DragWindow in DrawWindow move the window.
                _winRect = GUI.Window(WindowId, _winRect, DrawWindow, L10n.T("传送带定高", "Belt Height"));
                // Refocusing on Layout events keeps keystrokes going to the field even after a
                // click elsewhere in the window.
                if (Event.current != null && Event.current.type == EventType.Layout
                    && GUI.GetNameOfFocusedControl() != FieldControl)
                    GUI.FocusControl(FieldControl);
            }
            catch (Exception ex)
            {
                _guiBroken = true;                       // 输入框窗口绘制异常 → 标记停用 + 关闭
                CloseWindow(false);
                BlueprintOffsetPlugin.LogToolbox("[BH] 输入框绘制异常已停用：" + ex.Message);
            }
        }

        static void DrawWindow(int id)
        {
            // Shows the applied height in metres and layers; for example 4 m gives 4 / 1.3333334 =
            // 2.99999985, printed as 3 layers.
            GUILayout.Label(_armed
                ? string.Format(L10n.T("生效中：{0:0.####} 米（{1:0.####} 格）—— 新拉的传送带都在这个高度", "Active: {0:0.####} m ({1:0.####} grid) — newly pulled belts will use this height"), _heightMeters, _heightMeters / LayerMeters)
                : L10n.T("未启用（传送带贴地）", "Inactive (belts snap to ground)"));

            GUILayout.BeginHorizontal();
            GUILayout.Label(L10n.T("高度", "Height"), GUILayout.Width(48f));
            GUI.SetNextControlName(FieldControl);
            // The field accepts at most 24 characters.
            _inputText = GUILayout.TextField(_inputText ?? string.Empty, 24, GUILayout.Width(120f));
            // The label shows the configured default unit, not a unit implied by a typed suffix.
            GUILayout.Label(CurrentUnitMode() == 0 ? L10n.T("米", "m") : L10n.T("格", "grid"), GUILayout.Width(34f));
            GUILayout.EndHorizontal();

            // The hint re-parses the text on every GUI event, so it follows typing.
            GUILayout.Label(ParseHint());

            var vPrevCol = GUI.backgroundColor;
            GUI.backgroundColor = BlueprintOffsetPlugin.ApplyGreen;
            if (GUILayout.Button(L10n.T("应 用", "Apply"), GUILayout.Height(28f))) Confirm();
            GUI.backgroundColor = vPrevCol;

            GUILayout.Label(L10n.T("Esc=取消   " + GetHotkeyText() + " 再按一次=关闭",
                                   "Esc = cancel   " + GetHotkeyText() + " again = close"));

            GUILayout.Space(2f);
            // With no rect argument, DragWindow makes the whole window draggable.
            GUI.DragWindow();

            Event e = Event.current;
            if (e == null) return;
            // Esc is consumed here. Together with Patch_BeltHeightEscGuard, this closes only the
            // window and leaves the belt preview alone.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                e.Use();
                CloseWindow(false);
                return;
            }
            // Enter is accepted whether the event is still KeyDown or already marked Used, but
            // only while the field has focus.
            if ((e.type == EventType.Used || e.type == EventType.KeyDown) &&
                (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
            {
                if (GUI.GetNameOfFocusedControl() == FieldControl) Confirm();
            }
        }

        static string ParseHint()
        {
            float v;
            if (TryParseHeight(_inputText, out v))
            {
                // Zero also covers empty input, which TryParseHeight reports as success with 0.
                if (v == 0f)
                    return L10n.T("空 / 0 = 恢复贴地；高度按输入精确生效（最多 4 位小数），1 格 = 1.333333 米",
                                  "Empty / 0 = back to ground; height is applied exactly (up to 4 decimals), 1 grid = 1.333333 m");
                // The hint always shows metres; typing 3 with grid as the default unit shows 4 m
                // (3 grid).
                return L10n.T("将精确抬升 ", "Will lift exactly ") + v.ToString("0.####", CultureInfo.InvariantCulture) + L10n.T(" 米（", " m (")
                     + (v / LayerMeters).ToString("0.####", CultureInfo.InvariantCulture) + L10n.T(" 格），点【应用】生效", " grid), press Apply");
            }
            return L10n.T("请输入数字（最多 4 位小数）；后缀切单位：4格=4格高，5m=5米",
                          "Enter a number (up to 4 decimals); unit suffix: 4c = 4 grid high, 5m = 5 m");
        }

        // ============================================================
        // 输入框提交：0/空 → 复位；数值 → 定高距离（格/米）
        // ============================================================
        static void Confirm()
        {
            float v;
            // Unparsable text leaves the window open and the current height unchanged.
            if (!TryParseHeight(_inputText, out v))
            {
                Tip(L10n.T("高度格式无法识别：「" + _inputText + "」，请重新输入",
                           "Unrecognised height: \"" + _inputText + "\", please re-enter"));
                return;
            }
            // Keeps the armed state from before this apply, for the tip chosen below.
            bool wasArmed = _armed;
            _heightMeters = v;
            _armed = !(v == 0f);
            // The trimmed text, unit suffix included, is kept so reopening prefills exactly what
            // was applied.
            _lastInput = (_inputText ?? "").Trim();
            if (LastInputEntry != null)
            {
                try { LastInputEntry.Value = _lastInput; BuildFeatures.SaveQuiet(); } catch { }
            }
            // confirmed=true keeps CloseWindow from logging a discard.
            CloseWindow(true);                    // 先关输入框再提示
            if (v == 0f)
            {
                // Disarm also clears the continuation point and zeroes the last tool's altitude.
                // _armed is put back first, so an active height set to 0 gets Disarm's tip.
                _armed = wasArmed;
                Disarm(true, L10n.T("输入 0", "input 0"));
                if (!wasArmed)
                    Tip(L10n.T("传送带定高：已是贴地状态", "Belt height: already at ground level"));
            }
            else
            {
                Tip(string.Format(L10n.T("传送带定高：精确抬升 {0:0.####} 米（{1:0.####} 格）已应用", "Belt height: lifted exactly {0:0.####} m ({1:0.####} grid) applied"), v, v / LayerMeters));
                BlueprintOffsetPlugin.LogToolbox("[BH] 定高已应用：精确 "
                    + v.ToString("0.####", CultureInfo.InvariantCulture)
                    + " 米（快捷键=" + GetHotkeyText() + "）");
            }
        }

        /// <summary>解除定高，回到贴地状态。</summary>
        static void Disarm(bool resetTool, string reason)
        {
            // wasArmed limits the tip and log to a real armed-to-off change; calling Disarm when
            // already off only resets state.
            bool wasArmed = _armed;
            _armed = false;
            _heightMeters = 0f;
            // Clearing the continuation keeps a later height from pinning its first segment to an
            // end left by an earlier one.
            ClearContinuation();
            if (resetTool && _lastTool != null)
            {
                // Puts the vanilla altitude back to 0 on the last tool the patch saw.
                try { _lastTool.altitude = 0; } catch { }
            }
            if (wasArmed)
            {
                Tip(L10n.T("传送带定高已解除（" + reason + "），恢复贴地", "Belt height removed (" + reason + "), belts snap to ground again"));
                BlueprintOffsetPlugin.LogToolbox("[BH] 定高已解除（" + reason + "）");
            }
        }

        static void CloseWindow(bool confirmed)
        {
            // Logs only when an open window is dismissed without applying; the field text is
            // dropped either way.
            if (_windowOpen && !confirmed) BlueprintOffsetPlugin.LogToolbox("[BH] 输入框已关闭（未应用的输入作废）");
            _windowOpen = false;
            _inputText = "";
        }

        static void OpenWindow()
        {
            _windowOpen = true;
            // Prefills with the last applied text so Enter alone reapplies it.
            _inputText = _lastInput ?? string.Empty;    // 预填上次输入，回车即复用
            // Tells the UGUI path to copy _inputText into its InputField on the next tick.
            _ugSyncPending = true;
            // Same one-time default placement as OnGUIWindow.
            if (!_winPlaced)
            {
                _winRect = new Rect(Screen.width * 0.5f - 165f, Screen.height * 0.62f, 330f, 172f);
                _winPlaced = true;
            }
            BlueprintOffsetPlugin.LogToolbox("[BH] 输入框已打开（快捷键=" + GetHotkeyText()
                + (_armed ? "，当前定高 " + _heightMeters.ToString("0.####", CultureInfo.InvariantCulture) + " 米" : "，未启用") + "）");
        }

        // ============================================================
        // 输入解析：单位 = 输入语义（格/米）；最终定高距离 = 语义值 × (1 或 1.333333)
        //   · 格/c/layer 等后缀把输入语义切到「格」（传送带高度格，1 格 = 1.333333 米）；
        //   · m / 米 后缀把输入切到「米」；
        //   · 0 / 空 = 恢复贴地。
        //   · 数值四舍五入到小数点后 4 位，并按格数上限夹紧。
        // ============================================================
        static bool TryParseHeight(string text, out float meters)
        {
            meters = 0f;
            // Text is normalised first. An empty result counts as 0 and returns success with
            // meters still 0.
            string src = NumericParse.NormalizeInput(text ?? "");
            if (src.Length == 0) return true;   // 空 = 0 = 复位（meters 初始即 0）

            // The configured unit is the default; a trailing suffix overrides it for this parse
            // only.
            int mode = CurrentUnitMode();        // 0=米 / 1=格（默认，可被输入后缀覆盖）
            string low = src.ToLowerInvariant();
            // Metre suffixes are checked first, with m matched case-insensitively, so 5M and 5米
            // both mean 5 metres.
            if (EndsWith(low, "m") || EndsWith(src, "米"))
            {
                mode = 0;
                src = src.Substring(0, src.Length - 1).Trim();
            }
            else if (EndsWith(low, "c") || EndsWith(low, "layer") || EndsWith(src, "层") || EndsWith(src, "格"))
            {
                mode = 1;
                // 层, 格 and c are one character and layer is five, so 2.5layer leaves 2.5 to parse.
                if (EndsWith(src, "层") || EndsWith(src, "格")) src = src.Substring(0, src.Length - 1);
                else if (EndsWith(low, "layer")) src = src.Substring(0, src.Length - 5);
                else src = src.Substring(0, src.Length - 1);
                src = src.Trim();
            }

            float v;
            // Invariant culture makes the decimal separator always a dot. NumberStyles.Float also
            // accepts exponent forms such as 1e1.
            if (!float.TryParse(src,
                    System.Globalization.NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v))
                return false;

            // The typed value is rounded to 4 decimals before unit conversion; 1.23456 becomes
            // 1.2346.
            v = Mathf.Round(v * 10000f) / 10000f;   // 最多 4 位小数
            int maxLayers = 64;
            try { if (MaxLayersEntry != null && MaxLayersEntry.Value > 0) maxLayers = MaxLayersEntry.Value; } catch { }
            // With the default cap of 64 layers, 3 layers gives 4 m. By contrast, 100 layers gives
            // 133.33 m, which is clamped to 64 × 1.3333334 = 85.3333376 and rounded to 85.3333.
            meters = (mode == 0) ? v : v * LayerMeters;
            float capMeters = maxLayers * LayerMeters;
            meters = Mathf.Clamp(meters, -capMeters, capMeters);
            meters = Mathf.Round(meters * 10000f) / 10000f;   // 夹紧后再落盘到 4 位，防乘性误差漂到 ±capMeters±ulp
            return true;
        }

        static bool EndsWith(string s, string suffix)
        {
            return !string.IsNullOrEmpty(s) && s.EndsWith(suffix, StringComparison.Ordinal);
        }

        static int CurrentUnitMode()
        {
            // Only 格 or 层 selects layers. Any other configured value, or a failed read, means
            // metres.
            try { string v = UnitEntry != null ? UnitEntry.Value : null; return (v == "格" || v == "层") ? 1 : 0; }
            catch { return 0; }
        }

        // ============================================================
        // 快捷键轮询（组合判定交给 HotkeyHub）
        // ============================================================
        static bool KeyDownWithMods(KeyCode main, KeyCode[] mods)
        {
            // Any exception from HotkeyHub counts as not pressed.
            try { return DSPGalbevelToolbox.HotkeyHub.ComboPressed(main, mods); }
            catch { return false; }
        }

        /// <summary>当前若处于传送带工具（BuildTool_Path）返回之，否则 null</summary>
        internal static BuildTool_Path ActiveBeltTool()
        {
            try
            {
                // Each link in the player chain may be null outside normal play, and any such gap
                // returns null, which callers treat as no belt tool.
                Player vPlayer = GameMain.mainPlayer;
                if (vPlayer == null) return null;
                PlayerController vCtrl = vPlayer.controller;
                if (vCtrl == null || vCtrl.actionBuild == null) return null;
                // The as-cast yields null for every other build tool, which TickKeys treats as
                // leaving the belt tool.
                return vCtrl.actionBuild.activeTool as BuildTool_Path;
            }
            catch { return null; }
        }

        static void Tip(string msg)
        {
            // Failures are swallowed so a popup problem never interrupts the state change that
            // called it.
            try { UIRealtimeTip.Popup(msg, true, 0); } catch { }
        }

        // ============================================================
        // UGUI 窗口（传送带定高输入框）
        //   UGUI 路线下 OnGUIWindow 直接 return；输入框开着时以 _ugScreenRect 命中区
        //   压 inputing（同 OnGUI 路线 _winRect 区）；Esc 在 UguiTickBeltHeight 内关窗，
        //   快捷键走 TickKeys。
        // ============================================================
        static RectTransform _ugRoot;
        /// <summary>
        /// References kept so text can be updated each tick without searching the hierarchy.
        /// </summary>
        static Text _ugStatusText, _ugUnitText, _ugHintText, _ugTailText;
        static InputField _ugInput;
        /// <summary>
        /// Screen-space hit area of the UGUI window, refreshed every tick and read by
        /// ApplyInputBlock.
        /// </summary>
        static Rect _ugScreenRect;
        /// <summary>
        /// _ugBuilt makes the build happen once; _ugSyncPending requests a one-time copy of
        /// _inputText into the InputField.
        /// </summary>
        static bool _ugBuilt, _ugSyncPending;
        /// <summary>
        /// Reused buffer for GetWorldCorners, avoiding an allocation every frame.
        /// </summary>
        private static readonly Vector3[] _ugCorners = new Vector3[4];

        static void EnsureUguiBeltHeight()
        {
            // Builds the whole window once; the catch in UguiTickBeltHeight resets _ugBuilt so a
            // rebuild can happen.
            if (_ugBuilt) return;
            RectTransform vCanvas = UguiHost.EnsureCanvas();
            if (vCanvas == null) return;
            Font vFont = UguiHost.Font;
            var vPanelCol = new Color(0.13f, 0.13f, 0.14f, 0.96f);
            Sprite vRound10 = UguiKit.SpriteFrom(UguiKit.GenRounded(32, 32, 8f, Color.white, Color.clear, 0f),
                                                 new Vector4(8f, 8f, 8f, 8f));
            _ugRoot = UguiKit.NewRect(vCanvas, "BH_HeightWin", 0f, 0f, 330f, 172f);
            _ugRoot.anchorMin = new Vector2(0.5f, 0.5f); _ugRoot.anchorMax = new Vector2(0.5f, 0.5f);
            _ugRoot.pivot = new Vector2(0.5f, 0.5f);
            // Placed at the same default spot as the IMGUI window, converted through
            // UguiHost.ScreenToCanvas.
            _ugRoot.anchoredPosition = UguiHost.ScreenToCanvas(Screen.width * 0.5f - 165f,
                                                               Screen.height * 0.62f);
            UguiKit.NewImage(_ugRoot, "bg", 0f, 0f, 330f, 172f, vRound10, vPanelCol, Image.Type.Sliced, true);
            RectTransform vDrag = UguiKit.NewRect(_ugRoot, "title", 0f, 0f, 330f, 26f);
            // A transparent image with raycastTarget on gives the title strip something to receive
            // pointer events for dragging.
            Image vDragImg = vDrag.gameObject.AddComponent<Image>();
            vDragImg.color = new Color(0f, 0f, 0f, 0f); vDragImg.raycastTarget = true;
            UguiKit.MakeDraggable(vDrag, _ugRoot);
            UguiKit.NewText(vDrag, "t", 8f, 0f, 314f, 26f, 15, Color.white,
                            TextAnchor.MiddleLeft, true, vFont, false).text = L10n.T("传送带定高", "Belt Height");

            _ugStatusText = UguiKit.NewText(_ugRoot, "status", 8f, 30f, 314f, 32f, 12,
                new Color(1f, 0.85f, 0.4f), TextAnchor.MiddleLeft, false, vFont, true);
            UguiKit.NewText(_ugRoot, "hLb", 8f, 66f, 48f, 22f, 14, Color.white,
                            TextAnchor.MiddleLeft, false, vFont, false).text = L10n.T("高度", "Height");
            _ugInput = NewUguiInputField(_ugRoot, "hField", 58f, 66f, 120f, 22f, vFont);
            _ugUnitText = UguiKit.NewText(_ugRoot, "hUnit", 182f, 66f, 40f, 22f, 14,
                new Color(0.85f, 0.85f, 0.85f), TextAnchor.MiddleLeft, false, vFont, false);
            _ugHintText = UguiKit.NewText(_ugRoot, "hint", 8f, 92f, 314f, 28f, 12,
                new Color(0.8f, 0.8f, 0.8f), TextAnchor.MiddleLeft, false, vFont, true);
            // The Apply pill calls Confirm directly, the same entry as the IMGUI button and Enter.
            UguiKit.NewPill(_ugRoot, "applyBtn", 90f, 124f, 150f, 26f, L10n.T("应 用", "Apply"), 14,
                            vRound10, BlueprintOffsetPlugin.ApplyGreen, vFont, Confirm);
            _ugTailText = UguiKit.NewText(_ugRoot, "tail", 8f, 154f, 314f, 16f, 12,
                new Color(0.7f, 0.7f, 0.7f), TextAnchor.MiddleLeft, false, vFont, false);
            _ugBuilt = true;
            // A fresh build copies the current text into the new field on its first tick.
            _ugSyncPending = true;
        }

        static InputField NewUguiInputField(Transform parent, string name, float x, float y,
                                            float w, float h, Font font)
        {
            RectTransform vRt = UguiKit.NewRect(parent, name, x, y, w, h);
            Image vImg = vRt.gameObject.AddComponent<Image>();
            vImg.color = new Color(0f, 0.2f, 0.28f, 0.9f);                     // 按窗体面板蓝色系
            vImg.raycastTarget = true;
            InputField vInput = vRt.gameObject.AddComponent<InputField>();
            vInput.targetGraphic = vImg;
            vInput.transition = Selectable.Transition.ColorTint;
            vInput.lineType = InputField.LineType.SingleLine;
            Text vText = UguiKit.NewText(vRt, "text", 6f, 0f, w - 12f, h, 14, Color.white,
                TextAnchor.MiddleLeft, false, font, false);
            vInput.textComponent = vText;
            vInput.text = string.Empty;
            // Typing updates the shared _inputText, so ParseHint and Confirm read the same text on
            // both UI paths.
            vInput.onValueChanged.AddListener(delegate(string s) { _inputText = s; });
            // The _windowOpen check keeps a submit that arrives after closing from applying
            // anything.
            vInput.onSubmit.AddListener(delegate(string s) { if (_windowOpen) Confirm(); });
            UguiKit.AttachFocusGlow(vInput);   // 获焦发光（只改装饰层）
            return vInput;
        }

        internal static void UguiTickBeltHeight()
        {
            // When the UGUI path is off or the window is closed, the root is hidden rather than
            // destroyed.
            if (!UguiHost.UseUgui(4) || !_windowOpen)
            {
                UguiKit.SetOn(_ugRoot, false);
                return;
            }
            try
            {
                if (UguiHost.EnsureCanvas() == null) return;
                EnsureUguiBeltHeight();
                if (_ugRoot == null) return;
                UguiKit.SetOn(_ugRoot, true);
                // Corners 0 and 2 are bottom-left and top-right, which gives the rect used by
                // ApplyInputBlock.
                _ugRoot.GetWorldCorners(_ugCorners);
                _ugScreenRect = Rect.MinMaxRect(_ugCorners[0].x, _ugCorners[0].y,
                                                _ugCorners[2].x, _ugCorners[2].y);
                if (_ugSyncPending)
                {
                    _ugSyncPending = false;
                    // Copied only on request, so per-frame updates don't overwrite what is being
                    // typed.
                    if (_ugInput != null) _ugInput.text = _inputText ?? string.Empty;
                }
                UguiKit.SetText(_ugStatusText, _armed
                    ? string.Format(L10n.T("生效中：{0:0.####} 米（{1:0.####} 格）—— 新拉的传送带都在这个高度",
                                           "Active: {0:0.####} m ({1:0.####} grid) — newly pulled belts will use this height"),
                                    _heightMeters, _heightMeters / LayerMeters)
                    : L10n.T("未启用（传送带贴地）", "Inactive (belts snap to ground)"));
                UguiKit.SetText(_ugUnitText, CurrentUnitMode() == 0 ? L10n.T("米", "m") : L10n.T("格", "grid"));
                UguiKit.SetText(_ugHintText, ParseHint());
                UguiKit.SetText(_ugTailText, L10n.T("Esc=取消   " + GetHotkeyText() + " 再按一次=关闭",
                                                    "Esc = cancel   " + GetHotkeyText() + " again = close"));
                // Esc is polled here because this path has no IMGUI event; the root is hidden on
                // the next tick.
                if (Input.GetKeyDown(KeyCode.Escape)) CloseWindow(false);
            }
            catch (Exception ex)
            {
                UguiHost.FallBack(4, "传送带定高输入框", ex);
                // After FallBack, the UI is destroyed and every reference cleared, so a later call
                // rebuilds from scratch.
                if (_ugRoot != null) { UnityEngine.Object.Destroy(_ugRoot.gameObject); _ugRoot = null; }
                _ugBuilt = false;
                _ugStatusText = _ugUnitText = _ugHintText = _ugTailText = null;
                _ugInput = null;
            }
        }
    }

    // ============================================================
    // 拉线定高：在 DeterminePreviews 预览生成完毕后，把各预览的 lpos / lpos2 沿径向
    //   （远离星球中心）外推定高距离（米）。
    //   · 按住 Shift 时本帧不抬升；
    //   · 起点接在已有物体上（startObjectId）或与上一段终点重合时，首段起点保持原位；
    //   · 终点接在已有物体上（castObjectId）时，末段终点保持原位。
    // ============================================================
    [HarmonyPatch(typeof(BuildTool_Path), "DeterminePreviews")]
    internal static class Patch_BeltHeightAltitude
    {
        /// <summary>
        /// Runs after the game has built the previews for the current drag, so lifted positions
        /// replace the vanilla ones.
        /// </summary>
        static void Postfix(BuildTool_Path __instance)
        {
            try
            {
                if (!BeltHeightInput.Armed) return;
                // Holding Shift returns before altitude is touched. This frame's previews stay as
                // the game made them, and the continuation point is not updated.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) return;

                // 原版 altitude 归零，高度完全由定高距离决定
                __instance.altitude = 0;
                // Recording the tool lets Disarm put its altitude back to 0 later.
                BeltHeightInput.NoteTool(__instance);
                float vLift = BeltHeightInput.HeightMeters;
                if (vLift == 0f) return;

                List<BuildPreview> vPreviews = __instance.buildPreviews;
                if (vPreviews == null || vPreviews.Count == 0) return;

                // The first segment keeps its start when it begins on an existing object or on the
                // end of the previous lifted segment.
                bool vPinBegin = __instance.startObjectId != 0 || BeltHeightInput.IsPinnedBegin(vPreviews[0].lpos);
                bool vPinEnd = __instance.castObjectId != 0;
                // Inner endpoints are always lifted; only preview 0's lpos and the last preview's
                // lpos2 can keep their original height.
                for (int i = 0; i < vPreviews.Count; i++)
                {
                    BuildPreview vBp = vPreviews[i];
                    if (vBp == null) continue;
                    bool vLast = i == vPreviews.Count - 1;
                    if (!(i == 0 && vPinBegin))
                        vBp.lpos = Lift(vBp.lpos, vLift);
                    if (!(vLast && vPinEnd))
                        vBp.lpos2 = Lift(vBp.lpos2, vLift);
                }
                // Records the final end as placed, lifted or pinned, so IsPinnedBegin can match
                // the next drag's start.
                BeltHeightInput.NotePreviewEnd(vPreviews[vPreviews.Count - 1].lpos2);
            }
            catch { }
        }

        // 沿径向把位置外推 lift 米（负值 = 向内）
        static Vector3 Lift(Vector3 v, float lift)
        {
            // Scales the vector from the origin so its length changes by lift; length 200 with
            // lift 4 becomes length 204 in the same direction. Vectors of length 0.001 or less are
            // returned unchanged, avoiding division by zero.
            float vMag = v.magnitude;
            if (!(vMag > 0.001f)) return v;
            return v * ((vMag + lift) / vMag);
        }
    }

    // ============================================================
    // 输入框或悬停面板打开时跳过 BuildTool_Path.EscLogic：Esc 只关窗口，不取消预览。
    // ============================================================
    [HarmonyPatch(typeof(BuildTool_Path), "EscLogic")]
    internal static class Patch_BeltHeightEscGuard
    {
        static bool Prefix()
        {
            // Returning false makes Harmony skip EscLogic, so while either window is shown, Esc
            // only closes the window.
            return !BeltHeightInput.WindowOpen && !BeltHoverBuild.WindowOpen;
        }
    }
}
