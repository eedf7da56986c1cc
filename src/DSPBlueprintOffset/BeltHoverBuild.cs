/*
 * Lets the player, while holding a belt build tool and pointing at an existing belt, press a
 * hotkey to open a small window, type a height in layers, and get one belt segment placed along
 * the same spherical directions as the hovered belt at a new radius, with its item requirement
 * zeroed. Tick watches the hotkey and captures the hovered object id and held item id when the
 * window opens. Either the IMGUI window (OnGUIWindow, DrawWindow) or the UGUI panel
 * (UguiTickHoverBuild) is shown, and both send the typed text through TryParseValue into Build.
 * Build reads the belt's endpoints with GetHoverBeltGeometry, rescales them to the target radius
 * and hands a PrebuildData to Commit, which adds and finalizes it. Static fields carry state
 * between the hotkey, both UIs and ApplyInputBlock, which must run while the window is open so
 * clicks on it do not build or delete behind it.
 */
using System;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// 悬浮传送带生成器：手持哪级传送带就生成哪级，快捷键独立可配。
    /// 鼠标正指向的传送带：在其「正上方/正下方」按输入层数（可负数）生成一格同向悬浮带。
    ///
    /// 核心约束（只改 Z，不动 XY）：
    ///   - 新带两端的球面方向与原带一致，只有离心距离被改写；
    ///   - 免料：预构建的 itemRequired 置零后直接 BuildFinally。
    /// </summary>
    internal static class BeltHoverBuild
    {
        /// <summary>
        /// IMGUI keys windows by this id, so it must differ from every other GUI.Window id drawn in
        /// the same frame.
        /// </summary>
        private const int WindowId = 16978;
        /// <summary>
        /// Name given to the text field through SetNextControlName, so DrawWindow can focus it and
        /// check focus before Enter submits.
        /// </summary>
        private const string FieldControl = "hoverbuild-field";
        // 生成半径下限 = 星球半径 × 此系数
        internal const float MinRadiusFactor = 0.2f;

        /// <summary>
        /// Single open flag shared by the hotkey, both UIs and the input block; it is cleared on a
        /// successful build, Cancel, Esc, a second hotkey press, or when the belt tool is no longer
        /// active.
        /// </summary>
        private static bool _windowOpen;
        /// <summary>
        /// Set once the initial IMGUI rectangle has been computed, so later openings keep wherever
        /// the player dragged the window.
        /// </summary>
        private static bool _winPlaced;
        /// <summary>
        /// Set after a drawing exception; from then on OnGUIWindow draws nothing for the rest of
        /// the session.
        /// </summary>
        private static bool _guiBroken;
        private static Rect _winRect;

        /// <summary>
        /// Captured at open time and used by Build later, so moving the cursor after opening does
        /// not change the target belt.
        /// </summary>
        private static int _hoverObjId;
        /// <summary>
        /// Item id captured at open time; it chooses the tier of the belt that gets built.
        /// </summary>
        private static int _inhandProtoId;

        /// <summary>
        /// Raw typed text; the UGUI field mirrors into it through onValueChanged, so both UIs parse
        /// the same string.
        /// </summary>
        private static string _inputText = "0";

        /// <summary>
        /// Makes the startup log line in Tick appear once only.
        /// </summary>
        private static bool _logOnce;
        /// <summary>
        /// Earliest time the next diagnostic may be logged; -99 lets the first one through at once,
        /// and any frame without the hotkey resets it, so each new failed press logs again.
        /// </summary>
        private static float _diagAt = -99f;
        /// <summary>
        /// Five-second throttle for the geometry mismatch warning in GetHoverBeltGeometry.
        /// </summary>
        private static float _geomWarnAt = -99f;

        // --- 文案缓存（OnGUI 里免去每秒多次分配）---
        private static GUIStyle _labelWrap;
        /// <summary>
        /// Help text built for the language recorded in _helpCachedZh; rebuilt when that language
        /// changes.
        /// </summary>
        private static string _helpCached;
        private static bool _helpCachedZh;

        // 版本号
        internal static readonly string VersionText =
            typeof(BeltHoverBuild).Assembly.GetName().Version.ToString(3);

        internal static bool WindowOpen { get { return _windowOpen; } }

        // ===================================================================
        // 快捷键监听
        // ===================================================================
        internal static void Tick()
        {
            try
            {
                if (!_logOnce)
                {
                    _logOnce = true;
                    BlueprintOffsetPlugin.LogToolbox("[悬浮带] 快捷键监听已启动 v" + VersionText + "（手持哪级生成哪级、免料；层数以悬停带脚下地面/地基为 0 层）");
                }

                // Hotkey test with the configured main key and modifiers; it is evaluated before
                // the open check because it serves both to open and to close the window.
                bool pressed = BuildFeatures.KeyDownWithMods(BuildFeatures.hbbMain, BuildFeatures.hbbMods);

                BuildTool_Path tool = BeltHeightInput.ActiveBeltTool();
                // While the window is open the hotkey only closes it and no new belt is captured;
                // losing the belt tool closes it without a tip.
                if (_windowOpen)
                {
                    if (tool == null)
                    {
                        _windowOpen = false;
                        return;
                    }
                    if (pressed)
                    {
                        _windowOpen = false;
                        Tip(L10n.T("悬浮传送带输入框已关闭", "Hover belt input closed"));
                    }
                    return;
                }

                if (!pressed)
                {
                    _diagAt = -99f;
                    return;
                }
                // Yields to the height input window and to any text input already in progress.
                if (BeltHeightInput.WindowOpen) return;
                if (VFInput.inputing) return;

                // Checks run in order and the first failure sets the reason: no tool, nothing
                // hovered, hovered object is not a belt.
                string reason = null;
                if (tool == null) reason = "手里未选中传送带（需手持传送带）";
                else if (tool.castObjectId == 0) reason = "鼠标未悬停在建筑上";
                else if (!tool.ObjectIsBelt(tool.castObjectId)) reason = "鼠标悬停的不是传送带";
                if (reason != null)
                {
                    // Logs the reason at most every 3 seconds while the key keeps failing.
                    if (Time.unscaledTime >= _diagAt)
                    {
                        _diagAt = Time.unscaledTime + 3f;
                        BlueprintOffsetPlugin.LogToolbox("[悬浮带] 未触发：" + reason);
                    }
                    return;
                }

                PlanetFactory factory = tool.factory;
                if (factory == null || factory.planet == null || factory.cargoTraffic == null) return;
                // castObjectId indexes entityPool directly, and the entity must carry belt data
                // for the geometry step to work.
                if (factory.entityPool[tool.castObjectId].beltId <= 0)
                {
                    if (Time.unscaledTime >= _diagAt)
                    {
                        _diagAt = Time.unscaledTime + 3f;
                        BlueprintOffsetPlugin.LogToolbox("[悬浮带] 未触发：悬停对象无传送带数据");
                    }
                    return;
                }

                // Prefers the held item; reading it may throw, and an empty hand or missing player
                // falls back to the hovered belt's own proto id, giving the same tier as the
                // hovered belt.
                int protoId = 0;
                try { if (tool.player != null) protoId = tool.player.inhandItemId; }
                catch { }
                if (protoId <= 0) protoId = factory.entityPool[tool.castObjectId].protoId;

                _hoverObjId = tool.castObjectId;
                _inhandProtoId = protoId;
                // 「离地(层)」缺省清空：玩家需要输入、不会手滑误生成；0 层 = 悬停带所在地面。
                _inputText = "";
                // Tells the UGUI tick to overwrite its input field with the cleared text on its
                // next pass.
                _ugSyncPending = true;
                _windowOpen = true;

                if (!_winPlaced)
                {
                    // Centres the 264-wide window horizontally with its top at 42% of screen
                    // height; at 1920×1080 that is (828, 453.6).
                    _winRect = new Rect(Screen.width * 0.5f - 132f, Screen.height * 0.42f, 264f, 232f);
                    _winPlaced = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// 窗口打开且光标在窗口上时置 VFInput.inputing（抑制建造/删除），
        /// IMGUI 模式下还会重置输入轴。
        /// </summary>
        internal static void ApplyInputBlock()
        {
            // Nothing is blocked while the window is closed.
            if (!_windowOpen) return;
            try
            {
                if (UguiHost.UseUgui(UguiHost.HoverBuild))
                {
                    // UGUI：光标在输入框面板上即判定遮罩。
                    Vector2 ugMouse = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
                    // _ugScreenRect is rebuilt each tick in UguiTickHoverBuild from the panel's
                    // world corners and is tested against the unflipped mouse position.
                    if (_ugScreenRect.Contains(ugMouse))
                    {
                        VFInput.inputing = true;
                        VFInput.onGUI = true;
                        VFInput.onGUIOperate = true;
                    }
                    return;
                }
                // IMGUI rectangles have a top-left origin, so the mouse Y is flipped before the
                // hit test.
                Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                if (_winRect.Contains(mouse))
                {
                    VFInput.inputing = true;
                    // Axes are reset only on the IMGUI path; the UGUI branch only sets the flags.
                    Input.ResetInputAxes();
                    VFInput.onGUI = true;
                    VFInput.onGUIOperate = true;
                }
            }
            catch { }
        }

        internal static void OnGUIWindow()
        {
            // In UGUI mode the panel replaces this window entirely.
            if (UguiHost.UseUgui(UguiHost.HoverBuild)) return;
            if (!_windowOpen || _guiBroken) return;
            try
            {
                // GUI.Window returns the possibly dragged rectangle, and storing it keeps the
                // window where the player left it.
                _winRect = GUI.Window(WindowId, _winRect, DrawWindow, L10n.T("悬浮传送带", "Hover Belt"));
            }
            catch (Exception ex)
            {
                // A single exception disables the IMGUI window for good and closes it.
                _guiBroken = true;
                _windowOpen = false;
                BlueprintOffsetPlugin.LogToolbox("[悬浮带] 窗口绘制异常已停用：" + ex.Message);
            }
        }

        // ===================================================================
        // 窗口布局（自顶向下）
        // ===================================================================
        private static void DrawWindow(int id)
        {
            // The style is created lazily because GUI.skin can only be read from inside OnGUI.
            if (_labelWrap == null)
            {
                _labelWrap = new GUIStyle(GUI.skin.label);
                _labelWrap.fontSize = 12;
                _labelWrap.wordWrap = true;
                _labelWrap.normal.textColor = new Color(0.85f, 0.9f, 0.95f, 1f);
            }

            GUILayout.Label(L10n.T("在鼠标所指传送带正上/下方生成一格同向悬浮带（只改 Z，不动 XY）。",
                                       "Creates one same-direction hover belt above/below the belt under your cursor (Z only, XY unchanged)."),
                            _labelWrap);

            GUILayout.Label(HoverInfoText() + "   v" + VersionText, _labelWrap);
            GUILayout.Label(L10n.T("手持（生成此等级）：", "In hand (built tier): ") + InhandText(), _labelWrap);

            GUILayout.BeginHorizontal();
            GUILayout.Label(L10n.T("离地(层)", "Layers"), GUILayout.Width(70f));
            GUI.SetNextControlName(FieldControl);
            // Input is limited to 24 characters, and a null text is drawn as empty.
            _inputText = GUILayout.TextField(_inputText ?? string.Empty, 24);
            GUILayout.EndHorizontal();

            // Z 变化量输入框首次绘制即抢焦点（回车直接提交，不必先点框）。
            // 仅在未持有焦点时设置（EventType.Layout 阶段，不消费事件）
            if (Event.current != null && Event.current.type == EventType.Layout
                && GUI.GetNameOfFocusedControl() != FieldControl)
            {
                GUI.FocusControl(FieldControl);
            }
            // Esc：关闭输入框
            Event escEvt = Event.current;
            // The Escape event is consumed so it does not reach other handlers, then the window
            // closes.
            if (escEvt != null && escEvt.type == EventType.KeyDown && escEvt.keyCode == KeyCode.Escape)
            {
                escEvt.Use();
                _windowOpen = false;
                BlueprintOffsetPlugin.LogToolbox("[悬浮带] 输入框已关闭（Esc）");
            }

            GUILayout.Space(4f);

            GUILayout.BeginHorizontal();
            // On a parse or build failure the window stays open so the player can correct the
            // value and retry.
            if (GUILayout.Button(L10n.T("生成", "Build"), GUILayout.Height(26f)))
            {
                float v;
                if (TryParseValue(_inputText, out v))
                {
                    if (Build(_hoverObjId, _inhandProtoId, v))
                        _windowOpen = false;
                }
                else
                {
                    Tip(L10n.T("高度格式无法识别：「" + _inputText + "」，请重新输入", "Unrecognised height: \"" + _inputText + "\", please re-enter"));
                }
            }
            if (GUILayout.Button(L10n.T("取消", "Cancel"), GUILayout.Height(26f)))
                _windowOpen = false;
            GUILayout.EndHorizontal();

            // 回车提交
            Event e = Event.current;
            // Events already marked Used are accepted as well as KeyDown, so Enter still triggers
            // after being consumed earlier in this window.
            if (e != null && (e.type == EventType.Used || e.type == EventType.KeyDown))
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    // Enter submits only while the height field has focus.
                    if (GUI.GetNameOfFocusedControl() == FieldControl)
                    {
                        e.Use();
                        float v;
                        if (TryParseValue(_inputText, out v))
                        {
                            if (Build(_hoverObjId, _inhandProtoId, v))
                                _windowOpen = false;
                        }
                        else
                        {
                            Tip(L10n.T("高度格式无法识别：「" + _inputText + "」，请重新输入", "Unrecognised height format: \"" + _inputText + "\" — please re-enter"));
                        }
                    }
                }
            }

            GUILayout.Label(HelpTextCached(), _labelWrap);
            // DragWindow with no rectangle makes the whole window a drag handle; calling it last
            // lets the controls above take their clicks first.
            GUI.DragWindow();
        }

        // 文案缓存（OnGUI 里免去每秒多次分配）
        private static string HelpTextCached()
        {
            bool zh = L10n.IsChinese;
            // Rebuilds when nothing is cached yet or the language changed since the cache was
            // filled.
            if (_helpCached == null || _helpCachedZh != zh)
            {
                _helpCached = HelpText();  // L10n.IsChinese 在 HelpText 内访问，此处捕获的是当前状态
                _helpCachedZh = zh;
            }
            return _helpCached;
        }

        private static string HoverInfoText()
        {
            try
            {
                // Reads the local planet's factory rather than the tool's, the same source Build
                // uses.
                PlanetFactory f = GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
                if (f != null && f.planet != null)
                {
                    float beltRadius; Vector3 mid; float groundRadius; Vector3 p1, p2;
                    if (GetHoverBeltGeometry(f, _hoverObjId, out beltRadius, out mid, out groundRadius, out p1, out p2))
                    {
                        // With valid ground data it shows layers above ground plus sea-level Z;
                        // for example realRadius 200, ground 200.5 and beltRadius 204.5 give 3
                        // above ground and 3.375 at sea level.
                        if (groundRadius > 0f)
                            return L10n.T("悬停带：离地 ", "Hovered: ") + F4(LayersAbove(beltRadius, groundRadius)) + L10n.T(" 层", " layers above ground") + L10n.T("（海平面 Z ", " (sea-level Z ") + F4(LayersAbove(beltRadius, f.planet.realRadius)) + L10n.T("）", ")");
                        // Without ground data only the height relative to the planet radius is
                        // shown.
                        return L10n.T("悬停带：Z ", "Hovered: Z ") + F4(LayersAbove(beltRadius, f.planet.realRadius)) + L10n.T(" 格（离地未知）", " grid (above-ground unknown)");
                    }
                }
            }
            catch { }
            // Also reached when any lookup above throws.
            return L10n.T("悬停带：（数据不可用）", "Hovered belt: (data unavailable)");
        }

        private static string InhandText()
        {
            try
            {
                // Shows the item name with its id, or just the id when the lookup fails or returns
                // nothing.
                ItemProto ip = LDB.items.Select(_inhandProtoId);
                if (ip != null) return ip.name + "（id " + _inhandProtoId + "）";
            }
            catch { }
            return "id " + _inhandProtoId;
        }

        private static string HelpText()
        {
            return L10n.T("输入 = 目标 Z 层数，0 层 = 悬停带正下方的地基面/地面（与「建造高度」显示同口径）：" +
                          "悬停贴地带输 3.63 → 建造高度 3.63；输 -0.5 → 地基面下方 0.5（可埋地隐藏走线）。" +
                          "正负不限、不钳制。生成手持等级的传送带、完全免料。回车生成。",
                          "Input = target Z layers, with 0 = the foundation/ground right under the hovered belt " +
                          "(same convention as the vanilla \"build height\" display): hovering a ground belt and typing 3.63 reads 3.63 in build height; " +
                          "-0.5 sits 0.5 below the foundation (hidden routing allowed). Positive or negative, no clamping. " +
                          "Builds the belt tier in hand, completely free. Enter to build.");
        }

        // 半径相对基准面的层数（每层 1.3333334 单位）
        private static float LayersAbove(float radius, float datum)
        {
            // Converts a radius difference into layers of BeltHeightInput.LayerMeters each; with
            // 1.3333334, radius 204 over datum 200 gives 3.
            return (radius - datum) / BeltHeightInput.LayerMeters;
        }

        private static string F4(float v)
        {
            // Up to four decimals with trailing zeros dropped and an invariant culture, so 3.0
            // prints "3" and 3.63 prints "3.63".
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }

        private static bool TryParseValue(string text, out float value)
        {
            value = 0f;
            // Input is normalised before parsing; empty text after normalising is rejected.
            string t = NumericParse.NormalizeInput(text ?? "");
            if (t.Length == 0) return false;
            float v;
            if (!float.TryParse(t, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out v)) return false;
            // NaN and infinities are rejected so they cannot reach the radius arithmetic in Build.
            if (float.IsNaN(v) || float.IsInfinity(v)) return false;
            // Rounds to four decimals, so 3.123456 becomes 3.1235.
            value = Mathf.Round(v * 10000f) / 10000f;
            return true;
        }

        // --- 鼠标正指向的传送带（物点 objId）的球面中线几何快照 ---
        private static bool GetHoverBeltGeometry(PlanetFactory factory, int hoverObjId,
                                                 out float beltRadius, out Vector3 mid,
                                                 out float groundRadius, out Vector3 p1, out Vector3 p2)
        {
            // groundRadius stays -1 unless a plausible ground height is found; Build treats any
            // value of 0 or less as no ground.
            beltRadius = 0f; mid = Vector3.zero; groundRadius = -1f;
            p1 = Vector3.zero; p2 = Vector3.zero;
            if (factory == null || factory.cargoTraffic == null || factory.planet == null) return false;
            // Each pool index is bounds-checked before use, and any miss returns false with no
            // tip.
            if (hoverObjId <= 0 || hoverObjId >= factory.entityPool.Length) return false;
            EntityData hover = factory.entityPool[hoverObjId];
            int beltId = hover.beltId;
            if (beltId <= 0 || beltId >= factory.cargoTraffic.beltPool.Length) return false;
            BeltComponent beltA = factory.cargoTraffic.beltPool[beltId];
            if (beltA.id == 0 || beltA.segPathId <= 0 || beltA.segPathId >= factory.cargoTraffic.pathPool.Length) return false;
            CargoPath path = factory.cargoTraffic.pathPool[beltA.segPathId];
            if (path == null || path.pointPos == null || path.pointRot == null) return false;
            // Start and end of this belt's span within the path's point arrays: the start is pivot
            // plus index, the end is segLength points further on.
            int i1 = beltA.segPivotOffset + beltA.segIndex;
            int i2 = beltA.segPivotOffset + beltA.segIndex + beltA.segLength;
            if (i1 < 0 || i2 < 0 || i2 >= path.pointPos.Length || i1 >= path.pointPos.Length) return false;

            Vector3 hoverPos = hover.pos;
            float radius = hoverPos.magnitude;
            // A position at the planet centre gives no usable direction.
            if (radius < 0.001f) return false;
            p1 = path.pointPos[i1];
            p2 = path.pointPos[i2];
            bool p1Ok = (p1 - hoverPos).sqrMagnitude < 0.25f;                       // < 0.5m：结点与实体位置吻合
            // The end node must be at least 0.5 away from the entity and within ±20% of its
            // radius; at radius 200 that means between 160 and 240.
            bool p2Ok = (p2 - hoverPos).sqrMagnitude >= 0.25f && p2.magnitude > radius * 0.8f && p2.magnitude < radius * 1.2f;

            if (!p1Ok || !p2Ok)
            {
                if (Time.unscaledTime >= _geomWarnAt)
                {
                    _geomWarnAt = Time.unscaledTime + 5f;
                    BlueprintOffsetPlugin.LogToolbox("[悬浮带] 路径结点与实体位置不符（起点偏差 " + F4(Mathf.Sqrt((p1 - hoverPos).sqrMagnitude)) +
                                                     "m），已改用实体链锚定（beltId=" + beltId + "）");
                }
                // Fallback: the start is anchored to the entity position and the end is taken from
                // the belt whose span starts at index i2.
                p1 = hoverPos;
                Vector3 chainEnd = FindEndFromChain(factory, beltA, path, i2);
                // A zero vector from FindEndFromChain means no such belt was found.
                if (chainEnd.sqrMagnitude > 0.0001f)
                {
                    p2 = chainEnd;
                }
                else
                {
                    // Last resort: extend along the entity's forward by segLength grid steps; with
                    // realRadius 200 and the default 200 segments one step is 2π·200/1000 ≈ 1.257,
                    // and the length is kept at least 1.
                    float seg = 200f;
                    PlanetAuxData aux = factory.planet.aux;
                    if (aux != null && aux.mainGrid != null && aux.mainGrid.segment > 0) seg = aux.mainGrid.segment;
                    float gameGrid = (2f * Mathf.PI * factory.planet.realRadius) / (seg * 5f);
                    p2 = hoverPos + (hover.rot * Vector3.forward).normalized * Mathf.Max(1f, beltA.segLength * gameGrid);
                }
            }

            // Belt radius is the mean of the two endpoint radii; mid is the chord midpoint where
            // the ground is sampled.
            beltRadius = (p1.magnitude + p2.magnitude) * 0.5f;
            mid = (p1 + p2) * 0.5f;

            PlanetData data = factory.planet;
            if (data.data != null)
            {
                // Ground height at mid is accepted only within ±20% of the planet radius,
                // otherwise groundRadius stays -1.
                float g = data.data.QueryModifiedHeight(mid);
                if (g > data.realRadius * 0.8f && g < data.realRadius * 1.2f) groundRadius = g;
            }
            return true;
        }

        private static Vector3 FindEndFromChain(PlanetFactory factory, BeltComponent belt, CargoPath path, int endIndex)
        {
            try
            {
                if (path.belts == null) return Vector3.zero;
                // Linear scan of the path's belts for the first valid one whose span starts at
                // endIndex; invalid ids are skipped and exceptions give the zero vector.
                for (int k = 0; k < path.belts.Count; k++)
                {
                    int id = path.belts[k];
                    if (id <= 0 || id >= factory.cargoTraffic.beltPool.Length) continue;
                    BeltComponent bb = factory.cargoTraffic.beltPool[id];
                    if (bb.id == 0 || bb.entityId <= 0 || bb.entityId >= factory.entityPool.Length) continue;
                    if (bb.segPivotOffset + bb.segIndex == endIndex) return factory.entityPool[bb.entityId].pos;
                }
            }
            catch { }
            return Vector3.zero;
        }

        // --- 生成（免料）---
        private static bool Build(int hoverObjId, int protoId, float value)
        {
            // The factory is re-read from the local planet at build time instead of being taken
            // from the tool.
            PlanetFactory factory = GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
            Player player = GameMain.mainPlayer;
            if (factory == null || factory.cargoTraffic == null || player == null || factory.planet == null)
            {
                Tip(L10n.T("悬浮传送带生成失败：未在星球表面", "Hover belt failed: not on a planet surface"));
                return false;
            }
            if (protoId <= 0)
            {
                Tip(L10n.T("悬浮传送带生成失败：未识别到手持传送带", "Hover belt failed: held belt not recognised"));
                return false;
            }

            float beltRadius; Vector3 mid; float groundRadius; Vector3 p1, p2;
            // A geometry failure returns false without a tip, so the window just stays open.
            if (!GetHoverBeltGeometry(factory, hoverObjId, out beltRadius, out mid,
                                      out groundRadius, out p1, out p2))
                return false;

            // === 目标半径（只改 Z）===
            // 有地面数据时以地面为 0 层，否则以悬停带自身半径为 0 层；每层 1.3333334 单位。
            float realR = factory.planet.realRadius;
            bool hasGround = groundRadius > 0f;
            // Zero layers is the ground when it is known, otherwise the hovered belt's own radius;
            // with ground 200 and input 3 the target is 200 + 3×1.3333334 ≈ 204.
            float targetR = hasGround ? groundRadius + value * BeltHeightInput.LayerMeters : beltRadius + value * BeltHeightInput.LayerMeters;
            // Raised to at least max(1, 0.2 × planet radius); on a 200-radius planet any target
            // below 40 becomes 40.
            float minR = Mathf.Max(1f, realR * MinRadiusFactor);
            if (targetR < minR) targetR = minR;
            // 无地面数据时离地层数为 NaN
            float levelAboveGround = hasGround ? LayersAbove(targetR, groundRadius) : float.NaN;
            float levelAboveSea = LayersAbove(targetR, realR);
            // Only the distance from the centre changes: each endpoint keeps its direction and is
            // rescaled to targetR.
            Vector3 n1 = p1.normalized * targetR;
            Vector3 n2 = p2.normalized * targetR;
            Vector3 radial = n1.normalized;
            Vector3 radial2 = n2.normalized;
            Vector3 tangent = n2 - n1;
            // The endpoints collapse into one point when both share a direction from the centre.
            if (tangent.magnitude < 0.0001f)
            {
                PrebuildData pd = new PrebuildData();
                pd.protoId = (short)protoId;
                // pos2 is pushed 0.001 outward so the two ends still differ, and the rotation is
                // copied from the hovered entity because no tangent exists.
                pd.pos = n1; pd.pos2 = n2 + radial * 0.001f;      // 退化（纯径向带）
                pd.rot = factory.entityPool[hoverObjId].rot;
                pd.rot2 = pd.rot;
                return Commit(factory, player, pd, protoId, value, levelAboveGround, levelAboveSea);
            }

            // Removes the radial part of the chord so the forward direction is perpendicular to
            // the start's up vector, as LookRotation expects.
            Vector3 tangentDir = (tangent - radial * Vector3.Dot(tangent, radial)).normalized;  // B-A 切向、半径面内
            PrebuildData pd2 = new PrebuildData();
            pd2.protoId = (short)protoId;
            pd2.pos = n1; pd2.pos2 = n2;
            // Both ends face the same forward direction, but each end's up is its own radial,
            // matching the curvature between them.
            pd2.rot = Quaternion.LookRotation(tangentDir, radial);
            pd2.rot2 = Quaternion.LookRotation(tangentDir, radial2);
            return Commit(factory, player, pd2, protoId, value, levelAboveGround, levelAboveSea);
        }

        // --- 提交：入队 + BuildFinally ---
        private static bool Commit(PlanetFactory factory, Player player, PrebuildData pd,
                                   int protoId, float inputValue, float resultAbove, float resultSea)
        {
            if (player == null)
            {
                Tip(L10n.T("悬浮传送带生成失败：找不到玩家", "Hover belt failed: player not found"));
                return false;
            }
            // A non-positive id means the prebuild could not be added.
            int prebuildId = factory.AddPrebuildDataWithComponents(pd);
            if (prebuildId <= 0)
            {
                Tip(L10n.T("悬浮传送带生成失败：无法创建预构建", "Hover belt failed: cannot create prebuild"));
                return false;
            }
            // Zeroed before BuildFinally so the prebuild has no outstanding item need when it is
            // finalized.
            factory.prebuildPool[prebuildId].itemRequired = 0;     // 免料兜底
            // An exception here is logged and shown, and the build counts as failed so the window
            // stays open.
            try { factory.BuildFinally(player, prebuildId, false, false); }
            catch (Exception ex)
            {
                BlueprintOffsetPlugin.LogToolbox("[悬浮带] BuildFinally 异常：" + ex.Message);
                Tip(L10n.T("悬浮传送带生成失败：", "Hover belt failed: ") + ex.Message);
                return false;
            }
            // NaN comes from Build when there was no ground data, and selects the message that
            // shows sea-level Z only.
            if (float.IsNaN(resultAbove))
            {
                Tip(string.Format(CultureInfo.InvariantCulture, L10n.T("悬浮传送带已生成：Z {0:0.####} 格", "Hover belt built: Z {0:0.####} grid"), resultSea));
                BlueprintOffsetPlugin.LogToolbox("[悬浮带] 已生成：Z " + F4(resultSea) + " 格（地面数据不可用，输入=" + F4(inputValue) +
                    "，手持等级 protoId=" + protoId + "，免料）");
            }
            else
            {
                Tip(string.Format(CultureInfo.InvariantCulture, L10n.T("悬浮传送带已生成：离地 {0:0.####} 层（海平面 Z {1:0.####}）", "Hover belt built: {0:0.####} layers above ground (sea-level Z {1:0.####})"), resultAbove, resultSea));
                BlueprintOffsetPlugin.LogToolbox("[悬浮带] 已生成：离地 " + F4(resultAbove) + " 层（海平面 Z " + F4(resultSea) + "，输入=" + F4(inputValue) +
                    "，手持等级 protoId=" + protoId + "，免料）");
            }
            return true;
        }

        private static void Tip(string msg)
        {
            // Any failure to show the popup is ignored.
            try { UIRealtimeTip.Popup(msg, true, 0); }
            catch { }
        }

        // ===================================================================
        // UGUI——UGUI 模式取代 IMGUI 窗口；含「离地(层)」输入框与「生成」按钮。
        // ===================================================================
        private static readonly Vector3[] _ugCorners = new Vector3[4];
        /// <summary>
        /// The panel is built once; with no canvas the method returns and the next tick tries
        /// again.
        /// </summary>
        private static void EnsureUguiHoverBuild()
        {
            if (_ugBuilt) return;
            RectTransform canvas = UguiHost.EnsureCanvas();
            if (canvas == null) return;
            Font font = UguiHost.Font;
            Color bg = new Color(0.13f, 0.13f, 0.14f, 0.96f), green = BlueprintOffsetPlugin.ApplyGreen;
            Sprite bgSprite = UguiKit.SpriteFrom(UguiKit.GenRounded(32, 32, 8f, Color.white, Color.clear, 0f), new Vector4(8f, 8f, 8f, 8f));
            Color textColor = new Color(0.85f, 0.9f, 0.95f, 1f);

            // The panel is 264×232, the same size as the IMGUI window.
            _ugRoot = UguiKit.NewRect(canvas, "HB_HoverWin", 0f, 0f, 264f, 232f);
            // 锚点与轴心置于画布中心。
            _ugRoot.anchorMin = new Vector2(0.5f, 0.5f);
            _ugRoot.anchorMax = new Vector2(0.5f, 0.5f);
            _ugRoot.pivot = new Vector2(0.5f, 0.5f);
            // Starts from the same screen point as the IMGUI window, converted into canvas space.
            _ugRoot.anchoredPosition = UguiHost.ScreenToCanvas(Screen.width * 0.5f - 132f, Screen.height * 0.42f);
            UguiKit.NewImage(_ugRoot, "bg", 0f, 0f, 264f, 232f, bgSprite, bg, Image.Type.Sliced, true);
            RectTransform header = UguiKit.NewRect(_ugRoot, "title", 0f, 0f, 264f, 26f);
            // A transparent image makes the header a raycast target so it can receive drags that
            // move the whole panel.
            Image headerImg = header.gameObject.AddComponent<Image>(); headerImg.color = new Color(0f, 0f, 0f, 0f); headerImg.raycastTarget = true;
            UguiKit.MakeDraggable(header, _ugRoot);
            UguiKit.NewText(header, "t", 8f, 0f, 248f, 26f, 15, Color.white, TextAnchor.MiddleLeft, true, font, false).text = L10n.T("悬浮传送带", "Hover Belt");
            UguiKit.NewText(_ugRoot, "desc", 8f, 30f, 248f, 42f, 12, textColor, TextAnchor.MiddleLeft, false, font, true).text =
                L10n.T("在鼠标所指传送带正上/下方生成一格同向悬浮带（只改 Z，不动 XY）。", "Creates one same-direction hover belt above/below the belt under your cursor (Z only, XY unchanged).");
            _ugInfoText = UguiKit.NewText(_ugRoot, "info", 8f, 74f, 248f, 30f, 12, textColor, TextAnchor.MiddleLeft, false, font, true);
            _ugInhandText = UguiKit.NewText(_ugRoot, "inhand", 8f, 106f, 248f, 18f, 12, textColor, TextAnchor.MiddleLeft, false, font, false);
            UguiKit.NewText(_ugRoot, "zLb", 8f, 130f, 70f, 22f, 14, Color.white, TextAnchor.MiddleLeft, false, font, false).text = L10n.T("离地(层)", "Layers");
            _ugInput = NewUguiInputField(_ugRoot, "zField", 80f, 130f, 176f, 22f, font);
            // The Build button runs the same parse-and-build path as Enter in the field.
            UguiKit.NewPill(_ugRoot, "buildBtn", 8f, 158f, 120f, 26f, L10n.T("生成", "Build"), 14, bgSprite, green, font, UguiTryBuild);
            UguiKit.NewPill(_ugRoot, "cancelBtn", 136f, 158f, 120f, 26f, L10n.T("取消", "Cancel"), 14, bgSprite, new Color(0.75f, 0.34f, 0.34f, 1f), font,
                () => { _windowOpen = false; });
            _ugHelpText = UguiKit.NewText(_ugRoot, "help", 8f, 190f, 248f, 40f, 11, textColor, TextAnchor.MiddleLeft, false, font, true);

            _ugBuilt = true;
            // Pushes the current _inputText into the new field on the next tick.
            _ugSyncPending = true;
        }

        // 输入框：单行，提交即生成，附聚焦发光。
        private static InputField NewUguiInputField(Transform parent, string name, float x, float y, float w, float h, Font font)
        {
            RectTransform rt = UguiKit.NewRect(parent, name, x, y, w, h);
            Image bg = rt.gameObject.AddComponent<Image>(); bg.color = new Color(0f, 0.2f, 0.28f, 0.9f); bg.raycastTarget = true;
            InputField field = rt.gameObject.AddComponent<InputField>();
            field.targetGraphic = bg; field.transition = Selectable.Transition.ColorTint; field.lineType = InputField.LineType.SingleLine;
            Text t = UguiKit.NewText(rt, "text", 6f, 0f, w - 12f, h, 14, Color.white, TextAnchor.MiddleLeft, false, font, false);
            field.textComponent = t;
            field.text = string.Empty;
            // Every edit is mirrored into _inputText, which is the text UguiTryBuild parses.
            field.onValueChanged.AddListener(s => { _inputText = s; });
            // Submitting builds only while the window is open, so a submit after closing does
            // nothing.
            field.onSubmit.AddListener(s => { if (_windowOpen) UguiTryBuild(); });
            UguiKit.AttachFocusGlow(field);
            return field;
        }

        private static void UguiTryBuild()
        {
            float v;
            // Same parse, build and retry behaviour as the IMGUI button: the window closes only on
            // success.
            if (TryParseValue(_inputText, out v))
            {
                if (Build(_hoverObjId, _inhandProtoId, v)) _windowOpen = false;
            }
            else
            {
                Tip(L10n.T("高度格式无法识别：「" + _inputText + "」，请重新输入", "Unrecognised height: \"" + _inputText + "\", please re-enter"));
            }
        }

        internal static void UguiTickHoverBuild()
        {
            // The panel is hidden whenever UGUI mode is off or the window is closed.
            if (!UguiHost.UseUgui(UguiHost.HoverBuild) || !_windowOpen)
            {
                UguiKit.SetOn(_ugRoot, false);
                return;
            }
            try
            {
                if (UguiHost.EnsureCanvas() == null) return;
                EnsureUguiHoverBuild();
                if (_ugRoot == null) return;
                UguiKit.SetOn(_ugRoot, true);
                // The screen rectangle is refreshed every tick so ApplyInputBlock sees the panel
                // where it was dragged.
                _ugRoot.GetWorldCorners(_ugCorners);
                _ugScreenRect = Rect.MinMaxRect(_ugCorners[0].x, _ugCorners[0].y, _ugCorners[2].x, _ugCorners[2].y);

                // One-shot push of the stored text after an open; otherwise the field keeps what
                // the player typed.
                if (_ugSyncPending)
                {
                    _ugSyncPending = false;
                    if (_ugInput != null) _ugInput.text = _inputText ?? string.Empty;
                }

                float now = Time.unscaledTime;
                // Text labels are refreshed at most every half second, since HoverInfoText queries
                // geometry each time.
                if (now >= _ugTextNextAt)
                {
                    _ugTextNextAt = now + 0.5f;
                    UguiKit.SetText(_ugInfoText, HoverInfoText() + "   v" + VersionText);
                    UguiKit.SetText(_ugInhandText, L10n.T("手持（生成此等级）：", "In hand (built tier): ") + InhandText());
                    UguiKit.SetText(_ugHelpText, HelpTextCached());
                }

                // Esc：关闭输入框
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    _windowOpen = false;
                    BlueprintOffsetPlugin.LogToolbox("[悬浮带] 输入框已关闭（Esc）");
                }
            }
            catch (Exception ex)
            {
                // On an exception the panel falls back and is destroyed, and every cached
                // reference is cleared so a later rebuild starts from scratch.
                UguiHost.FallBack(UguiHost.HoverBuild, "悬浮传送带输入框", ex);
                if (_ugRoot != null) { UnityEngine.Object.Destroy(_ugRoot.gameObject); _ugRoot = null; }
                _ugBuilt = false;
                _ugInfoText = null; _ugInhandText = null; _ugHelpText = null; _ugInput = null;
            }
        }

        /// <summary>
        /// _ugBuilt guards construction; _ugSyncPending requests one copy of _inputText into the
        /// field.
        /// </summary>
        private static bool _ugBuilt, _ugSyncPending;
        private static RectTransform _ugRoot;
        private static Text _ugInfoText, _ugInhandText, _ugHelpText;
        private static InputField _ugInput;
        /// <summary>
        /// Panel bounds in screen pixels, read by ApplyInputBlock for the mouse hit test.
        /// </summary>
        private static Rect _ugScreenRect;
        /// <summary>
        /// Time after which the text labels may be refreshed again.
        /// </summary>
        private static float _ugTextNextAt;
    }
}
