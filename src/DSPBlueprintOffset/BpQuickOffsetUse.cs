/*
 * Opens a transform dialog while the blueprint copy tool holds a selection, then turns the entered
 * move, scale and rotation into a modified clone of that blueprint and hands it to paste mode.
 * Tick runs each frame: it opens the window on the configured key combo, and closes it on Esc or
 * when copy mode ends. The dialog is drawn either by IMGUI (OnGUIWindow/DrawWindow) or by a lazily
 * built UGUI panel (UguiTickOffset), and both read and write the same static input strings.
 * ApplyInputBlock marks game input as consumed while the pointer is over whichever panel is
 * active. Confirm parses the strings, runs the linear transform and then OffsetBlueprint on the
 * clone, checks the game's own blocking conditions, closes the window and opens paste mode with
 * the clone.
 */
using System;
using BepInEx.Configuration;
using DSPGalbevelToolbox;
using UnityEngine;
using UnityEngine.UI;

namespace DSPBlueprintOffset
{
    // 蓝图框选模式下弹出偏移对话框：输入 X/Y/Z 平移（单位：格，精确到小数点后 4 位）及缩放/旋转，
    // 回车（= 游戏原版蓝图面板的「立即使用」按钮）把变换后的蓝图注入剪贴板并进入粘贴模式。
    // 只改一份克隆出来的 BlueprintData，原框选数据不动。
    //
    // 偏移时建筑两端（localOffset_x/y/z 与 localOffset_x2/y2/z2）加同一个偏移，
    // 再 CheckBuildingData() 重算派生字段；高度须在 (-0.1, 48.1) 之内，否则回滚并取消。
    internal static class BpQuickOffsetUse
    {
        /// <summary>
        /// Config-backed hotkey text; null until Init binds it, in which case GetHotkeyText and
        /// TrySetHotkey fall back to the default or to null.
        /// </summary>
        internal static ConfigEntry<string> HotkeyEntry;
        /// <summary>
        /// Parsed main key and modifier keys that Tick passes to HotkeyHub.ComboPressed; these
        /// initial values are used only until ParseHotkey runs.
        /// </summary>
        internal static KeyCode bqMain = KeyCode.LeftAlt;
        internal static KeyCode[] bqMods = { KeyCode.V };

        private const string DefaultHotkey = "LeftAlt + V";

        /// <summary>
        /// Exclusive bounds on each building's localOffset_z and localOffset_z2 after an offset; a
        /// value equal to either bound is rejected.
        /// </summary>
        private const float MinOffsetZ = -0.1f;
        private const float MaxOffsetZ = 48.1f;

        // ---- 小窗窗口状态 ----
        private static bool _windowOpen;
        /// <summary>
        /// Fixed IMGUI window id passed to GUI.Window every frame, so the window keeps its identity
        /// across repaints.
        /// </summary>
        private const int WindowId = 16980;
        /// <summary>
        /// Control names set with GUI.SetNextControlName; DrawWindow compares the focused control
        /// against them to decide whether Enter should confirm.
        /// </summary>
        private const string FieldX = "bq_field_x", FieldY = "bq_field_y", FieldZ = "bq_field_z";
        private const string FieldSX = "bq_field_sx", FieldSY = "bq_field_sy", FieldSZ = "bq_field_sz", FieldRot = "bq_field_rot";
        /// <summary>
        /// Raw text of the seven inputs, shared by the IMGUI and UGUI paths; Confirm parses them
        /// only when it runs, so any text can be typed. Open and close reset only the move fields
        /// and the status, so scale and rotation text carries over between openings.
        /// </summary>
        private static string _inX = "0", _inY = "0", _inZ = "0", _lsx = "1.0", _lsy = "1.0", _lsz = "1.0", _lrot = "0", _status = "";
        /// <summary>
        /// Selected indexes of the three segment rows: X anchor 0..2, Y/rotation anchor 0..3, and a
        /// direction/facing combo 0..3 that Confirm splits into two bits.
        /// </summary>
        private static int _lxAnchor, _lyAnchor, _lrotCombo;
        private static Rect _winRect;
        private static bool _winPlaced;
        /// <summary>
        /// Latched after any IMGUI drawing exception; nothing in this class clears it, so the IMGUI
        /// dialog stays off from then on.
        /// </summary>
        private static bool _guiBroken;
        /// <summary>
        /// Set by OpenWindow and cleared once GUI.FocusControl has been called on the X field.
        /// </summary>
        private static bool _pendingFocusX;
        private static RectTransform _ugRoot;
        private static Text _ugCountText;
        private static Text _ugStatusText;
        /// <summary>
        /// Index order must match the vals array in SyncUguiFieldValues.
        /// </summary>
        private static InputField[] _ugFields; // 0..6 = X,Y,Z,SX,SY,SZ,R
        private static System.Collections.Generic.List<Toggle> _ugSegX, _ugSegY, _ugSegR;
        /// <summary>
        /// Scratch buffer that GetWorldCorners fills each frame, reused rather than reallocated.
        /// </summary>
        private static readonly Vector3[] _ugCorners = new Vector3[4];
        /// <summary>
        /// Panel bounds in unflipped screen pixels, refreshed every frame in UguiTickOffset so
        /// dragging the panel moves the input-blocking area with it.
        /// </summary>
        private static Rect _ugScreenRect;
        private static bool _ugBuilt;
        private static bool _ugSyncPending; // true=下一帧把 _inX 等同步回控件（清零/打开）
        // UGUI 面板几何（宽 340，高 540）：
        private const float UgLabelX = 8f, UgLabelW = 44f, UgKeyW = 16f, UgFieldW = 80f, UgRowH = 22f;

        internal static bool WindowOpen { get { return _windowOpen; } }

        /// <summary>
        /// Binds the hotkey setting under a fixed section and key, then parses it at once so
        /// bqMain/bqMods match the stored value before the first Tick.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            HotkeyEntry = cfg.Bind(
                "蓝图快速偏移输出/BpQuickOffsetUse", "快捷键", DefaultHotkey,
                "蓝图框选模式下按该键打开 X/Y/Z 偏移对话框（单位：格，精确到小数点后 4 位），"
                + "回车 = 偏移并立即进入粘贴模式（等效原版蓝图面板的「立即使用」按钮）。"
                + "与「悬浮传送带」上下文互斥（蓝图框选模式优先触发本功能）。"
                + "键名用 KeyCode 枚举名、+ 分隔，示例：LeftAlt + V");
            ParseHotkey();
        }

        /// <summary>
        /// Replaces both key fields on a successful parse, turning a null modifier array into an
        /// empty one; when parsing fails it sets a fixed V main key with a LeftAlt modifier.
        /// </summary>
        internal static void ParseHotkey()
        {
            KeyCode main;
            KeyCode[] mods;
            if (HotkeyHub.TryParse(HotkeyEntry?.Value, out main, out mods)) { bqMain = main; bqMods = mods ?? new KeyCode[0]; return; }
            bqMain = KeyCode.V;
            bqMods = new[] { KeyCode.LeftAlt };
        }

        internal static string GetHotkeyText()
        {
            try { return HotkeyEntry != null ? HotkeyEntry.Value : DefaultHotkey; } catch { return DefaultHotkey; }
        }

        /// <summary>
        /// Formats the combo into its canonical text and writes it only if it differs from the
        /// stored value (ordinal comparison), then reparses it and saves. Returns the canonical
        /// text, or null if the entry is unbound or any step throws.
        /// </summary>
        internal static string TrySetHotkey(KeyCode main, KeyCode[] mods)
        {
            try
            {
                if (HotkeyEntry == null) return null;
                string canon = HotkeyHub.Format(main, mods);
                if (!string.Equals(HotkeyEntry.Value, canon, StringComparison.Ordinal)) { HotkeyEntry.Value = canon; ParseHotkey(); BuildFeatures.SaveQuiet(); }
                return canon;
            }
            catch { return null; }
        }

        // =====================================================================
        // Update 侧：快捷键检测 + Esc / 退出
        // =====================================================================

        internal static void Tick()
        {
            try
            {
                // Null whenever the active build tool is not the blueprint copy tool, which both
                // branches below treat as "not in select mode".
                BuildTool_BlueprintCopy copy = CopyTool();

                // ---- 窗口打开时：只处理退出与 Esc ----
                if (_windowOpen)
                {
                    try
                    {
                        if (Input.GetKeyDown(KeyCode.Escape))
                        { CloseWindow(false); Tip(L10n.T("偏移对话框已关闭（Esc），可重新框选", "Offset dialog closed (Esc) — frame-select again anytime")); }
                    }
                    catch { }
                    // Leaving copy mode with the window open closes it and discards the input; the
                    // return then skips the hotkey check, so the same frame cannot reopen the
                    // window.
                    if (copy == null) { CloseWindow(false); Tip(L10n.T("已退出蓝图框选模式，偏移对话框已关闭", "Left blueprint select mode — offset dialog closed")); }
                    return;
                }

                // ---- 窗口关闭时：仅在蓝图框选模式且有蓝图数据时开窗 ----
                if (VFInput.inputing) return;
                if (BeltHeightInput.WindowOpen || BeltHoverBuild.WindowOpen) return;
                if (copy == null) return;
                // Also requires a blueprint held by the tool; an exception while reading it counts
                // as having none.
                try { if (copy.blueprint == null) return; } catch { return; }

                if (KeyDownWithMods(bqMain, bqMods))
                    OpenWindow();
            }
            catch { }
        }

        private static BuildTool_BlueprintCopy CopyTool()
        {
            try
            {
                Player mp = GameMain.mainPlayer;
                if (mp == null) return null;
                PlayerController pc = mp.controller;
                if (pc == null || pc.actionBuild == null) return null;
                return pc.actionBuild.activeTool as BuildTool_BlueprintCopy;
            }
            catch { return null; }
        }

        private static bool KeyDownWithMods(KeyCode main, KeyCode[] mods)
        {
            try { return HotkeyHub.ComboPressed(main, mods); } catch { return false; }
        }

        /// <summary>
        /// Called while the window is open to mark game input as consumed when the pointer is over
        /// the panel, so typed keys do not reach game shortcuts.
        /// </summary>
        internal static void ApplyInputBlock()
        {
            if (!_windowOpen) return;
            try
            {
                // IMGUI rects use a top-down y axis, so the mouse y is flipped for _winRect; the
                // UGUI branch compares the raw mouse position against _ugScreenRect instead.
                Vector2 gp = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                if (UguiHost.UseUgui(3))
                {
                    Vector2 mp = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
                    if (_ugScreenRect.Contains(mp)) { VFInput.inputing = true; VFInput.onGUI = true; VFInput.onGUIOperate = true; } // 输入框要吃键盘 → 挡游戏快捷键
                }
                else if (_winRect.Contains(gp)) { VFInput.inputing = true; Input.ResetInputAxes(); VFInput.onGUI = true; VFInput.onGUIOperate = true; }
            }
            catch { }
        }

        internal static void OnGUIWindow()
        {
            // 对话框走 UGUI 时 IMGUI 不渲染。
            if (UguiHost.UseUgui(3)) return;
            if (!_windowOpen || _guiBroken) return;
            try
            {
                // First placement puts the 340 by 540 window horizontally centred (half width 170)
                // with its top edge at mid-screen; after that the dragged position is kept.
                if (!_winPlaced)
                {
                    _winRect = new Rect(Screen.width * 0.5f - 170f, Screen.height * 0.5f, 340f, 540f);
                    _winPlaced = true;
                }
                _winRect = GUI.Window(WindowId, _winRect, DrawWindow, L10n.T("蓝图偏移输出 (Alt+V)", "Blueprint Offset & Use (Alt+V)"));
                // 只在 Layout 事件里对焦 X
                if (_pendingFocusX && Event.current != null && Event.current.type == EventType.Layout) { GUI.FocusControl(FieldX); _pendingFocusX = false; }
            }
            catch (Exception e)
            {
                // Any drawing failure disables the IMGUI dialog for good and closes the window,
                // which stops the exception from repeating every frame.
                _guiBroken = true;
                CloseWindow(false);
                BlueprintOffsetPlugin.LogToolbox("[BQ] 偏移对话框绘制异常已停用：" + e.Message);
            }
        }

        /// <summary>
        /// Rebuilds the whole IMGUI layout on each event. Each TextField result is written straight
        /// back into the shared strings, and a null string is shown as its default.
        /// </summary>
        private static void DrawWindow(int id)
        {
            // The selection count is read fresh on every draw, and any failure while reading it
            // leaves the count at 0.
            int count = 0;
            try
            {
                BuildTool_BlueprintCopy copy = CopyTool();
                if (copy != null && copy.blueprint != null && copy.blueprint.buildings != null)
                    count = copy.blueprint.buildings.Length;
            }
            catch { }

            GUILayout.Label(L10n.T("已选建筑：" + count + " 个 —— 输出顺序：先缩放/旋转（绕基准点），再按 X/Y/Z 平移", "Selected buildings: " + count + " — order: scale/rotate around anchor first, then offset by X/Y/Z"));

            // 平移
            GUILayout.BeginHorizontal();
            GUILayout.Label(L10n.T("平移", "Move"), GUILayout.Width(UgLabelW));
            GUILayout.Label("X", GUILayout.Width(18));
            GUI.SetNextControlName(FieldX);
            _inX = GUILayout.TextField(_inX ?? "0", 24, GUILayout.Width(90));
            GUILayout.Label("Y", GUILayout.Width(18));
            GUI.SetNextControlName(FieldY);
            _inY = GUILayout.TextField(_inY ?? "0", 24, GUILayout.Width(90));
            GUILayout.Label(L10n.T("格", "grid"), GUILayout.Width(34));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("", GUILayout.Width(UgLabelW));
            GUILayout.Label("Z", GUILayout.Width(18));
            GUI.SetNextControlName(FieldZ);
            _inZ = GUILayout.TextField(_inZ ?? "0", 24, GUILayout.Width(90));
            GUILayout.Label(L10n.T("格（高度）", "grid (height)"), GUILayout.Width(90));
            GUILayout.EndHorizontal();
            // 缩放
            GUILayout.BeginHorizontal();
            GUILayout.Label(L10n.T("缩放", "Scale"), GUILayout.Width(UgLabelW));
            GUILayout.Label("X", GUILayout.Width(18));
            GUI.SetNextControlName(FieldSX);
            _lsx = GUILayout.TextField(_lsx ?? "1.0", 20, GUILayout.Width(90));
            GUILayout.Label("Y", GUILayout.Width(18));
            GUI.SetNextControlName(FieldSY);
            _lsy = GUILayout.TextField(_lsy ?? "1.0", 20, GUILayout.Width(90));
            GUILayout.Label(L10n.T("倍率", "ratio"), GUILayout.Width(34));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("", GUILayout.Width(UgLabelW));
            GUILayout.Label("Z", GUILayout.Width(18));
            GUI.SetNextControlName(FieldSZ);
            _lsz = GUILayout.TextField(_lsz ?? "1.0", 20, GUILayout.Width(90));
            GUILayout.Label(L10n.T("倍率（高度）", "ratio (height)"), GUILayout.Width(90));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(L10n.T("旋转", "Rot"), GUILayout.Width(UgLabelW));
            GUI.SetNextControlName(FieldRot);
            _lrot = GUILayout.TextField(_lrot ?? "0", 20, GUILayout.Width(90));
            GUILayout.Label(L10n.T("度（正=逆时针）", "deg (+ = CCW)"), GUILayout.Width(130));
            GUILayout.EndHorizontal();
            // 变换基准 / 方向·朝向（按此基准变换后，再加上方的 X/Y/Z 平移）
            GUILayout.BeginHorizontal();
            GUILayout.Label(L10n.T("X 基准", "X anchor"), GUILayout.Width(66));
            // The option arrays here must keep the same order and length as the UGUI rows in
            // BuildSegRows, because both write the same index fields.
            _lxAnchor = GUILayout.SelectionGrid(_lxAnchor, new[] { L10n.T("最左", "Left"), L10n.T("中心", "Center"), L10n.T("最右", "Right") }, 3);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(L10n.T("Y/旋基准", "Y/rot"), GUILayout.Width(66));
            _lyAnchor = GUILayout.SelectionGrid(_lyAnchor, new[] { L10n.T("中心", "Center"), L10n.T("左中", "Left"), L10n.T("右中", "Right"), L10n.T("原点", "Origin") }, 4);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(L10n.T("方向·朝向", "Dir·face"), GUILayout.Width(66));
            // Order matters: Confirm reads index / 2 as direction (0 counter-clockwise, 1
            // clockwise) and index % 2 as facing (0 same, 1 opposite), so index 3 becomes (1, 1) =
            // clockwise, opposite.
            _lrotCombo = GUILayout.SelectionGrid(_lrotCombo, new[] { L10n.T("逆·同", "CCW same"), L10n.T("逆·反", "CCW opp"), L10n.T("顺·同", "CW same"), L10n.T("顺·反", "CW opp") }, 4);
            GUILayout.EndHorizontal();
            GUILayout.Label(L10n.T("回车 / 点下方按钮 = 输出变换后的蓝图并进入粘贴模式", "Enter / button = apply transform and enter paste mode"));
            if (_status.Length > 0) GUILayout.Label(_status);

            GUILayout.BeginHorizontal();
            Color prev = GUI.backgroundColor;
            GUI.backgroundColor = BlueprintOffsetPlugin.ApplyGreen;
            if (GUILayout.Button(L10n.T("输出蓝图", "Use blueprint now"), GUILayout.Height(30))) Confirm();
            GUI.backgroundColor = new Color(0.40f, 0.40f, 0.45f);
            // Resets only the seven number strings; the anchor and direction selections are kept.
            if (GUILayout.Button(L10n.T("清 零", "Reset"), GUILayout.Width(56), GUILayout.Height(30)))
            {
                _inX = "0"; _inY = "0"; _inZ = "0";
                _lsx = "1.0"; _lsy = "1.0"; _lsz = "1.0"; _lrot = "0";
            }
            GUI.backgroundColor = new Color(0.75f, 0.34f, 0.34f);
            if (GUILayout.Button(L10n.T("关 闭", "Close"), GUILayout.Width(56), GUILayout.Height(30)))
            { CloseWindow(false); Tip(L10n.T("偏移对话框已关闭，可重新框选", "Offset dialog closed — frame-select again anytime")); }
            GUI.backgroundColor = prev;
            GUILayout.EndHorizontal();
            GUILayout.Label(L10n.T("Esc=取消（不偏移不粘贴）", "Esc = cancel (no offset, no paste)"));
            GUILayout.Space(2);

            GUI.DragWindow();

            Event e = Event.current;
            if (e == null) return;
            // Esc inside the window is consumed and closes it without a tip, unlike the Esc path
            // in Tick.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { e.Use(); CloseWindow(false); return; }
            // The key code is checked on Used events as well as KeyDown because a focused
            // TextField can consume the Enter keypress before this point; Confirm runs only when
            // one of the seven named fields has focus.
            if ((e.type == EventType.Used || e.type == EventType.KeyDown) &&
                (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
            {
                string focused = GUI.GetNameOfFocusedControl();
                if (focused == FieldX || focused == FieldY || focused == FieldZ
                    || focused == FieldSX || focused == FieldSY || focused == FieldSZ || focused == FieldRot) Confirm();
            }
        }

        // ==== UGUI 分支：偏移对话框 ====
        private static void EnsureUguiOffset()
        {
            // Built once and then reused: closing the window only hides _ugRoot, and the fallback
            // path in UguiTickOffset clears _ugBuilt so a later call rebuilds the panel.
            if (_ugBuilt) return;
            RectTransform host = UguiHost.EnsureCanvas();
            if (host == null) return;
            Font f = UguiHost.Font;
            Color base0 = new Color(0.13f, 0.13f, 0.14f, 0.96f);
            Sprite roundSp = UguiKit.SpriteFrom(UguiKit.GenRounded(32, 32, 8f, Color.white, Color.clear, 0f), new Vector4(8, 8, 8, 8));
            // Centre anchors and a centre pivot with zero position put the 340 by 540 panel in the
            // middle of the host canvas.
            _ugRoot = UguiKit.NewRect(host, "BQ_OffsetWin", 0, 0, 340, 540);
            _ugRoot.anchorMin = new Vector2(0.5f, 0.5f); _ugRoot.anchorMax = new Vector2(0.5f, 0.5f); _ugRoot.pivot = new Vector2(0.5f, 0.5f);
            UguiKit.NewImage(_ugRoot, "bg", 0, 0, 340, 540, roundSp, base0, Image.Type.Sliced, true);
            {
                RectTransform bar = UguiKit.NewRect(_ugRoot, "title", 0, 0, 340, 28);
                // The fully transparent image exists so the title bar receives pointer events,
                // which MakeDraggable needs in order to move the whole panel.
                Image tb = bar.gameObject.AddComponent<Image>(); tb.color = new Color(0f, 0f, 0f, 0f); tb.raycastTarget = true;
                UguiKit.MakeDraggable(bar, _ugRoot);
                UguiKit.NewText(bar, "t", 8, 0, 324, 28, 15, Color.white, TextAnchor.MiddleLeft, true, f, false).text = L10n.T("蓝图偏移输出 (Alt+V)", "Blueprint Offset & Use (Alt+V)");
            }
            _ugCountText = UguiKit.NewText(_ugRoot, "count", 8, 32, 324, 20, 13, new Color(0.9f, 0.9f, 0.9f), TextAnchor.MiddleLeft, false, f, true);
            BuildInputRows(f);
            _ugSegX = new System.Collections.Generic.List<Toggle>(3);
            _ugSegY = new System.Collections.Generic.List<Toggle>(4);
            _ugSegR = new System.Collections.Generic.List<Toggle>(4);
            BuildSegRows(f);
            UguiKit.NewText(_ugRoot, "hint", 8, 284, 324, 18, 13, new Color(0.80f, 0.80f, 0.80f), TextAnchor.MiddleLeft, false, f, true).text = L10n.T("回车 / 点下方按钮 = 输出变换后的蓝图并进入粘贴模式", "Enter / button = apply transform and enter paste mode");
            _ugStatusText = UguiKit.NewText(_ugRoot, "status", 8, 308, 324, 36, 13, new Color(1f, 0.85f, 0.4f), TextAnchor.MiddleLeft, false, f, true);
            UguiKit.NewPill(_ugRoot, "okBtn", 8, 480, 150, 26, L10n.T("输出蓝图", "Use blueprint now"), 14, roundSp, BlueprintOffsetPlugin.ApplyGreen, f, Confirm);
            UguiKit.NewPill(_ugRoot, "resetBtn", 168, 480, 56, 26, L10n.T("清 零", "Reset"), 13, roundSp, new Color(0.40f, 0.40f, 0.45f), f, UguiReset);
            UguiKit.NewPill(_ugRoot, "closeBtn", 234, 480, 98, 26, L10n.T("关 闭", "Close"), 13, roundSp, new Color(0.75f, 0.34f, 0.34f), f, () => { CloseWindow(false); Tip(L10n.T("偏移对话框已关闭，可重新框选", "Offset dialog closed — frame-select again anytime")); });
            UguiKit.NewText(_ugRoot, "tail", 8, 516, 324, 18, 12, new Color(0.70f, 0.70f, 0.70f), TextAnchor.MiddleLeft, false, f, false).text = L10n.T("Esc=取消（不偏移不粘贴）", "Esc = cancel (no offset, no paste)");
            // The new fields start empty, so a sync is queued to copy the current strings and
            // selections into them on the next tick.
            _ugBuilt = true; _ugSyncPending = true;
        }

        /// <summary>
        /// Places an optional row label at the left margin, an optional key label just left of the
        /// field (fieldX - UgKeyW), the field itself, and an optional unit label 4 units right of
        /// the field.
        /// </summary>
        private static InputField NewInputField(Transform parent, string name, float y, string rowLabel, string keyLabel, float fieldX, string unitLabel, Action<string> onWrite, Font font)
        {
            if (rowLabel != null) UguiKit.NewText(parent, name + "_lb", UgLabelX, y, UgLabelW, UgRowH, 14, Color.white, TextAnchor.MiddleLeft, false, font, false).text = rowLabel;
            if (keyLabel != null) UguiKit.NewText(parent, name + "_key", fieldX - UgKeyW, y, UgKeyW, UgRowH, 14, Color.white, TextAnchor.MiddleLeft, false, font, false).text = keyLabel;
            InputField inp = NewInputFieldCore(parent, name, fieldX, y, UgFieldW, UgRowH, font, onWrite);
            if (unitLabel != null) UguiKit.NewText(parent, name + "_unit", fieldX + UgFieldW + 4f, y, 110f, UgRowH, 14, new Color(0.85f, 0.85f, 0.85f), TextAnchor.MiddleLeft, false, font, false).text = unitLabel;
            return inp;
        }

        private static InputField NewInputFieldCore(Transform parent, string name, float x, float y, float w, float h, Font font, Action<string> onWrite)
        {
            RectTransform r = UguiKit.NewRect(parent, name, x, y, w, h);
            Image bg = r.gameObject.AddComponent<Image>();
            bg.color = new Color(0f, 0.2f, 0.28f, 0.9f); bg.raycastTarget = true;
            InputField inp = r.gameObject.AddComponent<InputField>();
            inp.targetGraphic = bg;
            inp.transition = Selectable.Transition.ColorTint;
            inp.lineType = InputField.LineType.SingleLine;
            Text txt = UguiKit.NewText(r, "text", 6f, 0f, w - 12f, h, 14, Color.white, TextAnchor.MiddleLeft, false, font, false);
            inp.textComponent = txt;
            inp.text = string.Empty;
            // Every edit is copied straight into the shared static string through onWrite, so
            // Confirm sees the same values the IMGUI path would.
            if (onWrite != null) inp.onValueChanged.AddListener(new UnityEngine.Events.UnityAction<string>(delegate(string s) { onWrite(s); }));
            inp.onSubmit.AddListener(new UnityEngine.Events.UnityAction<string>(delegate(string s)
            {
                // 回车 = 游戏「立即使用」：同 Confirm
                if (_windowOpen) Confirm();
            }));
            UguiKit.AttachFocusGlow(inp);
            return inp;
        }

        private static void BuildInputRows(Font f)
        {
            // Two field columns: colA = 52 + 16 = 68 and colB = 68 + 80 + 16 = 164, leaving room
            // for the 16-wide key label in front of each field.
            float colA = 52f + UgKeyW;
            float colB = colA + UgFieldW + UgKeyW;
            _ugFields = new InputField[7];
            _ugFields[0] = NewInputField(_ugRoot, "fX", 62f, L10n.T("平移", "Move"), "X", colA, L10n.T("格", "grid"), s => _inX = s, f);
            _ugFields[1] = NewInputField(_ugRoot, "fY", 62f, null, "Y", colB, L10n.T("格", "grid"), s => _inY = s, f);
            _ugFields[2] = NewInputField(_ugRoot, "fZ", 88f, null, "Z", colA, L10n.T("格（高度）", "grid (height)"), s => _inZ = s, f);
            _ugFields[3] = NewInputField(_ugRoot, "fSX", 114f, L10n.T("缩放", "Scale"), "X", colA, L10n.T("倍率", "ratio"), s => _lsx = s, f);
            _ugFields[4] = NewInputField(_ugRoot, "fSY", 114f, null, "Y", colB, L10n.T("倍率", "ratio"), s => _lsy = s, f);
            _ugFields[5] = NewInputField(_ugRoot, "fSZ", 140f, null, "Z", colA, L10n.T("倍率（高度）", "ratio (height)"), s => _lsz = s, f);
            _ugFields[6] = NewInputField(_ugRoot, "fRot", 166f, L10n.T("旋转", "Rot"), null, colA, L10n.T("度（正=逆时针）", "deg (+ = CCW)"), s => _lrot = s, f);
        }

        private static void BuildSegRows(Font f)
        {
            NewSeg(_ugRoot, "segX", 196, L10n.T("X 基准", "X anchor"), new[] { L10n.T("最左", "Left"), L10n.T("中心", "Center"), L10n.T("最右", "Right") }, f, () => _lxAnchor, v => _lxAnchor = v, _ugSegX);
            NewSeg(_ugRoot, "segY", 224, L10n.T("Y/旋基准", "Y/rot"), new[] { L10n.T("中心", "Center"), L10n.T("左中", "Left"), L10n.T("右中", "Right"), L10n.T("原点", "Origin") }, f, () => _lyAnchor, v => _lyAnchor = v, _ugSegY);
            NewSeg(_ugRoot, "segR", 252, L10n.T("方向·朝向", "Dir·face"), new[] { L10n.T("逆·同", "CCW same"), L10n.T("逆·反", "CCW opp"), L10n.T("顺·同", "CW same"), L10n.T("顺·反", "CW opp") }, f, () => _lrotCombo, v => _lrotCombo = v, _ugSegR);
        }

        /// <summary>
        /// Lays out one radio-style row: the options share the width from x = 74 to 332, e.g. 3
        /// options give segW = 86 and 4 give 64.5, and each option label is (int)segW - UgRowH wide
        /// (64 or 42).
        /// </summary>
        private static void NewSeg(Transform parent, string name, float y, string label, string[] options, Font font, Func<int> get, Action<int> set, System.Collections.Generic.List<Toggle> bag)
        {
            UguiKit.NewText(parent, name + "_lb", UgLabelX, y, 66f, 24, 14, Color.white, TextAnchor.MiddleLeft, false, font, false).text = label;
            float ox = 74f, segW = (332f - ox) / options.Length;
            for (int i = 0; i < options.Length; i++)
            {
                // idx is copied per iteration so each toggle's delegate keeps its own index and
                // does not read the final loop value.
                int idx = i;
                Toggle tg = UguiKit.NewToggle(parent, name + "_" + i, ox + i * segW, y, UgKeyW, options[i], (int)segW - UgRowH, 13, new Color(0.9f, 0.9f, 0.9f), font, get() == idx,
                    delegate(bool v) { if (v) set(idx); SyncSeg(bag, get()); });
                bag.Add(tg);
            }
        }

        private static void SyncSeg(System.Collections.Generic.List<Toggle> bag, int value)
        {
            // SetIsOnWithoutNotify keeps the resync from firing the toggle callbacks again.
            for (int i = 0; i < bag.Count; i++) if (bag[i] != null) bag[i].SetIsOnWithoutNotify(i == value);
        }

        /// <summary>
        /// Same reset as the IMGUI Reset button, plus a queued sync because the UGUI fields do not
        /// redraw from the strings on their own.
        /// </summary>
        private static void UguiReset()
        {
            _inX = "0"; _inY = "0"; _inZ = "0";
            _lsx = "1.0"; _lsy = "1.0"; _lsz = "1.0"; _lrot = "0";
            _ugSyncPending = true;
        }

        /// <summary>
        /// Writing .text fires onValueChanged, which writes the same value back into the strings,
        /// so nothing changes.
        /// </summary>
        private static void SyncUguiFieldValues()
        {
            if (_ugFields == null) return;
            string[] vals = new[] { _inX, _inY, _inZ, _lsx, _lsy, _lsz, _lrot };
            for (int i = 0; i < 7 && i < _ugFields.Length; i++)
                if (_ugFields[i] != null) _ugFields[i].text = vals[i] ?? "0";
            SyncSeg(_ugSegX, _lxAnchor);
            SyncSeg(_ugSegY, _lyAnchor);
            SyncSeg(_ugSegR, _lrotCombo);
        }

        // LateUpdate 侧：开关 + 同步 + Esc
        internal static void UguiTickOffset()
        {
            // Runs every LateUpdate. The panel is hidden whenever UGUI is not in use for this
            // dialog or the window is closed, so it never stays visible after CloseWindow.
            if (!UguiHost.UseUgui(3) || !_windowOpen) { UguiKit.SetOn(_ugRoot, false); return; }
            try
            {
                if (UguiHost.EnsureCanvas() == null) return;
                EnsureUguiOffset();
                if (_ugRoot == null) return;
                UguiKit.SetOn(_ugRoot, true);
                _ugRoot.GetWorldCorners(_ugCorners);
                _ugScreenRect = Rect.MinMaxRect(_ugCorners[0].x, _ugCorners[0].y, _ugCorners[2].x, _ugCorners[2].y);
                // The sync is consumed before the count and status are refreshed, so opening or
                // Reset pushes the strings into the fields exactly once.
                if (_ugSyncPending) { _ugSyncPending = false; SyncUguiFieldValues(); }
                int count = 0;
                BuildTool_BlueprintCopy copy = CopyTool();
                if (copy != null && copy.blueprint != null && copy.blueprint.buildings != null) count = copy.blueprint.buildings.Length;
                UguiKit.SetText(_ugCountText, L10n.T("已选建筑：" + count + " 个 —— 输出顺序：先缩放/旋转（绕基准点），再按 X/Y/Z 平移", "Selected buildings: " + count + " — order: scale/rotate around anchor first, then offset by X/Y/Z"));
                UguiKit.SetText(_ugStatusText, _status);
                if (Input.GetKeyDown(KeyCode.Escape)) { CloseWindow(false); Tip(L10n.T("偏移对话框已关闭（Esc），可重新框选", "Offset dialog closed (Esc) — frame-select again anytime")); }
            }
            catch (Exception e)
            {
                // On failure the panel is destroyed and every cached reference is cleared along
                // with _ugBuilt, so EnsureUguiOffset starts from scratch the next time it runs.
                UguiHost.FallBack(3, "快速偏移窗口", e);
                if (_ugRoot != null) { UnityEngine.Object.Destroy(_ugRoot.gameObject); _ugRoot = null; }
                _ugBuilt = false; _ugFields = null; _ugCountText = null; _ugStatusText = null;
                _ugSegX = null; _ugSegY = null; _ugSegR = null;
            }
        }

        // =====================================================================
        // 确定 → 解析各轴 → 变换/偏移 → 后置验证 → 注入剪贴板 → 进入粘贴模式
        // =====================================================================

        private static void Confirm()
        {
            BuildTool_BlueprintCopy copy = CopyTool();
            // Confirm can be reached from a button or Enter after copy mode has ended, so the tool
            // is looked up again here rather than cached.
            if (copy == null)
            {
                Tip(L10n.T("已不在蓝图框选模式", "Not in blueprint select mode"));
                CloseWindow(false);
                return;
            }

            // 取出当前 BuildTool_BlueprintCopy 暂存的 blueprint，之后只在它的克隆上改动。
            try { copy.RefreshBlueprintData(); } catch { }
            BlueprintData src = null;
            try { src = copy.blueprint; } catch { }
            if (src == null || src.buildings == null || src.buildings.Length == 0)
            {
                Tip(L10n.T("框选为空：请先框选建筑再偏移输出", "Empty selection: frame-select buildings first"));
                return;
            }

            float ox;
            // Each parse failure shows a tip naming the axis and the raw text, and returns with
            // the window still open so the value can be corrected.
            if (!TryParseCell(_inX, out ox)) { Tip(BadNum("X", _inX)); return; }
            float oy;
            if (!TryParseCell(_inY, out oy)) { Tip(BadNum("Y", _inY)); return; }
            float oz;
            if (!TryParseCell(_inZ, out oz)) { Tip(BadNum("Z", _inZ)); return; }

            // 缩放/旋转参数：缩放空白=1.0、旋转空白=0.0。
            float sx, sy, sz, rotDeg;
            if (!TryParseScale(_lsx, 1f, out sx)) { Tip(BadNum("缩放 X", _lsx)); return; }
            if (!TryParseScale(_lsy, 1f, out sy)) { Tip(BadNum("缩放 Y", _lsy)); return; }
            if (!TryParseScale(_lsz, 1f, out sz)) { Tip(BadNum("缩放 Z", _lsz)); return; }
            if (!TryParseScale(_lrot, 0f, out rotDeg)) { Tip(BadNum("旋转角度", _lrot)); return; }
            // Checked after rounding, so a tiny scale such as 0.00001 becomes 0.1 after * 10000,
            // rounds to 0, and is rejected here.
            if (sx == 0f || sy == 0f || sz == 0f) { Tip(L10n.T("缩放比例不能为 0", "Scale cannot be 0")); return; }

            // Any scale other than exactly 1 counts as a transform; a rotation counts only if its
            // magnitude is at least 0.0001 degrees.
            bool xform = sx != 1f || sy != 1f || sz != 1f || !(Mathf.Abs(rotDeg) < 0.0001f);
            bool offs = ox != 0f || oy != 0f || oz != 0f;

            BlueprintData data;
            // All later changes go into this clone, so the tool's own selection is never modified,
            // even when a later step fails.
            try { data = src.Clone(); }
            catch (Exception e) { Tip(L10n.T("蓝图克隆失败：", "Could not clone blueprint: ") + e.Message); return; }

            // 顺序：先旋转/缩放（绕基准点），再整体平移 X/Y/Z。
            if (xform)
            {
                // The transform returns its result through out data, which replaces the clone that
                // the offset step and the clipboard then use; a non-null string is an error
                // message and stops the whole confirm.
                string xe = BlueprintOffsetPlugin.LinearTransformBlueprint(data, sx, sy, sz, rotDeg, _lxAnchor, _lyAnchor, _lrotCombo / 2, _lrotCombo % 2, out data);
                if (xe != null) { Tip(xe); return; }
            }
            if (offs)
            {
                string oe = OffsetBlueprint(data, ox, oy, oz);
                if (oe != null) { Tip(oe); return; }
            }

            string what;
            // The summary is formatted with the invariant culture so decimals always use a dot,
            // whatever the system locale.
            if (xform && offs) what = string.Format(System.Globalization.CultureInfo.InvariantCulture, L10n.T("缩放/旋转 ({0:F2}, {1:F2}, {2:F2})×{3:F2}° + 平移 ({4:F4}, {5:F4}, {6:F4})", "scale/rot ({0:F2}, {1:F2}, {2:F2}) ×{3:F2}° + move ({4:F4}, {5:F4}, {6:F4})"), sx, sy, sz, rotDeg, ox, oy, oz);
            else if (xform) what = string.Format(System.Globalization.CultureInfo.InvariantCulture, L10n.T("线性变换 (缩放 {0:F4}, {1:F4}, {2:F4}；旋转 {3:F4}°)", "linear (scale {0:F4}, {1:F4}, {2:F4}; rot {3:F4}°)"), sx, sy, sz, rotDeg);
            else if (offs) what = string.Format(System.Globalization.CultureInfo.InvariantCulture, L10n.T("偏移 ({0:F4}, {1:F4}, {2:F4})", "offset ({0:F4}, {1:F4}, {2:F4})"), ox, oy, oz);
            else what = L10n.T("原样（未偏移未变换）", "as-is (no offset, no transform)");

            // 护栏：原版「立即使用」同样会中止的情形先挡掉，避免显示已处理却没进粘贴模式。
            Player mp = GameMain.mainPlayer;
            PlayerController pc = mp != null ? mp.controller : null;
            if (pc == null || pc.actionBuild == null)
            {
                Tip(L10n.T("玩家状态异常，无法进入粘贴模式", "Player state invalid — cannot enter paste mode"));
                return;
            }
            // Checks run in order and only the first matching reason is kept. An exception in any
            // check is ignored and does not block.
            string block = null;
            try { if (GameMain.data != null && GameMain.data.history != null && GameMain.data.history.blueprintLimit == 0) block = L10n.T("蓝图功能尚未解锁，无法进入粘贴模式（原版同样无法使用）", "Blueprint mode is not unlocked — paste mode unavailable (vanilla would abort too)"); } catch { }
            try { if (block == null && copy.hasErrorInserterData) block = L10n.T("框选蓝图含分拣器错误连线，已取消输出（原版【立即使用】同样会中止）", "The selection has sorter wiring errors — output cancelled (vanilla Use-Now would abort too)"); } catch { }
            try { if (block == null && GameMain.localPlanet != null && GameMain.localPlanet.gasItems != null && GameMain.localPlanet.gasItems.Length != 0) block = L10n.T("气态巨星无法建造，不能进入粘贴模式", "Gas giants cannot host buildings — paste mode unavailable"); } catch { }
            if (block != null) { Tip(block); return; }

            // 关窗后激活粘贴模式（等效原版蓝图面板的「立即使用」按钮）：
            // 剪贴板指向加工好的蓝图 → OpenBlueprintPasteMode → openFromCopy=true。
            CloseWindow(confirmed: true);
            try
            {
                pc.actionBuild.blueprintClipboard = data;
                pc.OpenBlueprintPasteMode(data, copy.blueprintPath, false);
                pc.actionBuild.blueprintPasteTool.openFromCopy = true;
            }
            catch (Exception e)
            {
                Tip(L10n.T("进入粘贴模式失败：", "Failed to enter paste mode: ") + e.Message);
                BlueprintOffsetPlugin.LogToolbox("[BQ] 进入粘贴模式异常：" + e);
                return;
            }

            Tip(string.Format(L10n.T("蓝图已{0}，粘贴模式已激活", "Blueprint {0} — paste mode active"), what));
            // The logged count comes from the source selection, which has the same number of
            // buildings as the clone sent to paste mode.
            BlueprintOffsetPlugin.LogToolbox("[BQ] 蓝图快速输出：" + what + "，建筑 " + src.buildings.Length + " 个，已进入粘贴模式");
        }

        // 给 BlueprintData 的建筑两端（local + local2）逐个加偏移，再重建派生数据。
        // 任何一步抛异常都回滚到调用前的数据。
        // z 合法性 = localOffset_z / localOffset_z2 在开区间 (-0.1, 48.1) 内。
        private static string OffsetBlueprint(BlueprintData bp, float ox, float oy, float oz)
        {
            // Works in place on the clone passed in. Returns null on success or a localized error
            // message, and on every error path the six offset fields are restored and
            // CheckBuildingData is run again.
            BlueprintBuilding[] bs = bp.buildings;
            if (bs == null || bs.Length == 0) return L10n.T("偏移异常：蓝图建筑列表为空", "Offset error: building list is empty");

            // 备份
            float[] backup = new float[bs.Length * 6];
            for (int i = 0; i < bs.Length; i++)
            {
                BlueprintBuilding b = bs[i];
                if (b != null)
                {
                    backup[i * 6] = b.localOffset_x;
                    backup[i * 6 + 1] = b.localOffset_y;
                    backup[i * 6 + 2] = b.localOffset_z;
                    backup[i * 6 + 3] = b.localOffset_x2;
                    backup[i * 6 + 4] = b.localOffset_y2;
                    backup[i * 6 + 5] = b.localOffset_z2;
                }
            }

            try
            {
                for (int i = 0; i < bs.Length; i++)
                {
                    BlueprintBuilding b = bs[i];
                    if (b == null) continue;
                    // Both end points get the same offset, each rounded to 4 decimals, e.g. 10.5 +
                    // 0.25 = 10.75.
                    b.localOffset_x = Round4(b.localOffset_x + ox);
                    b.localOffset_y = Round4(b.localOffset_y + oy);
                    b.localOffset_z = Round4(b.localOffset_z + oz);
                    b.localOffset_x2 = Round4(b.localOffset_x2 + ox);
                    b.localOffset_y2 = Round4(b.localOffset_y2 + oy);
                    b.localOffset_z2 = Round4(b.localOffset_z2 + oz);
                }
                // 重建派生字段
                bp.CheckBuildingData();
                // 后置护栏：高度超出 (-0.1, 48.1) 则回滚并取消
                for (int i = 0; i < bs.Length; i++)
                {
                    // Heights are read after CheckBuildingData, so the limit is applied to the
                    // rebuilt values; e.g. z = 47.5 with oz = 1 gives 48.5, which is not below
                    // 48.1, so the offset is rolled back.
                    float h0 = bs[i].localOffset_z;
                    float h2 = bs[i].localOffset_z2;
                    if (!(h0 > MinOffsetZ) || !(h0 < MaxOffsetZ) || !(h2 > MinOffsetZ) || !(h2 < MaxOffsetZ))
                    {
                        Rollback(bs, backup);
                        // After the restore, the derived data is rebuilt again so it matches the
                        // original offsets before the error returns.
                        bp.CheckBuildingData();
                        // The building index in the message is the zero-based array index.
                        return string.Format(System.Globalization.CultureInfo.InvariantCulture, L10n.T("第 {0} 个建筑高度超出游戏接受范围（z={1:F4} / z2={2:F4}，需在 {3:F1}~{4:F1} 之间），已取消", "Building {0} height exceeds game range (z={1:F4} / z2={2:F4}, must be {3:F1}~{4:F1}) — cancelled"), i, h0, h2, MinOffsetZ, MaxOffsetZ);
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                Rollback(bs, backup);
                try { bp.CheckBuildingData(); } catch { }
                return L10n.T("偏移异常：", "Offset error: ") + e.Message;
            }
        }

        private static void Rollback(BlueprintBuilding[] buildings, float[] backup)
        {
            for (int i = 0; i < buildings.Length; i++)
            {
                BlueprintBuilding b = buildings[i];
                if (b == null) continue;
                b.localOffset_x = backup[i * 6];
                b.localOffset_y = backup[i * 6 + 1];
                b.localOffset_z = backup[i * 6 + 2];
                b.localOffset_x2 = backup[i * 6 + 3];
                b.localOffset_y2 = backup[i * 6 + 4];
                b.localOffset_z2 = backup[i * 6 + 5];
            }
        }

        // "" / null => 0，"1" / "1.5" / "-1.5e-2" 等都吃；其它（"2 x 3"）返回 false
        private static bool TryParseCell(string text, out float value)
        {
            value = 0f;
            // Input goes through NumericParse.NormalizeInput first, and the invariant culture
            // means a dot is the decimal separator.
            string normalized = NumericParse.NormalizeInput(text ?? "");
            if (normalized.Length == 0) { value = 0f; return true; }
            float parsed;
            if (!float.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                return false;
            // 精确到小数点后 4 位
            value = Mathf.Round(parsed * 10000f) / 10000f;
            return true;
        }

        // 缩放/旋转用数字：空串退回默认值（缩放 1.0，旋转 0），精确到小数点后 4 位。
        private static bool TryParseScale(string text, float emptyValue, out float value)
        {
            value = emptyValue;
            string normalized = NumericParse.NormalizeInput(text ?? "");
            if (normalized.Length == 0) { value = emptyValue; return true; }
            float parsed;
            if (!float.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                return false;
            value = Mathf.Round(parsed * 10000f) / 10000f;
            return true;
        }

        /// <summary>
        /// Mathf.Round rounds halves to the nearest even value, so 0.00005 * 10000 = 0.5 rounds to
        /// 0.
        /// </summary>
        private static float Round4(float v) { return Mathf.Round(v * 10000f) / 10000f; }
        private static string BadNum(string axis, string text) { return L10n.T(axis + " 轴数值无法识别：「" + text + "」，请输入数字（最多 4 位小数）", axis + " value not recognised: \"" + text + "\" — enter a number (up to 4 decimals)"); }

        // =====================================================================
        // 关窗 / 开窗 / Tip
        // =====================================================================

        // confirmed=true：已输出蓝图并进入粘贴模式后的关窗，不记录作废日志。
        // confirmed=false：取消/退模式的关窗。
        private static void CloseWindow(bool confirmed)
        {
            // Only a cancel of an open window is logged; closing an already closed window or
            // closing after a confirm writes nothing.
            if (_windowOpen && !confirmed) BlueprintOffsetPlugin.LogToolbox("[BQ] 偏移对话框已关闭（未应用的输入作废）");
            _windowOpen = false;
            // Scale and rotation text and the anchor selections are left as they are, so they are
            // still there when the window is next opened.
            _inX = "0"; _inY = "0"; _inZ = "0"; _status = "";
            // UGUI 宿主下关窗只隐藏面板
            UguiKit.SetOn(_ugRoot, false);
        }

        private static void OpenWindow()
        {
            _windowOpen = true;
            _inX = "0"; _inY = "0"; _inZ = "0"; _status = "";
            _pendingFocusX = true;
            // Both UIs get their open-time work queued: IMGUI focuses the X field on its next
            // Layout event, and UGUI pushes the reset strings into its fields on its next tick.
            _ugSyncPending = true;
            if (!_winPlaced)
            {
                _winRect = new Rect(Screen.width * 0.5f - 170f, Screen.height * 0.5f, 340f, 540f);
                _winPlaced = true;
            }
            BlueprintOffsetPlugin.LogToolbox("[BQ] 蓝图偏移对话框已打开（快捷键=" + GetHotkeyText() + "）");
        }

        private static void Tip(string msg)
        {
            // Popup failures are ignored, so a tip can never break the calling flow.
            try { UIRealtimeTip.Popup(msg, true, 0); } catch { }
        }
    }
}
