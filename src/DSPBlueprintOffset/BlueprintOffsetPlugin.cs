/*
 * The toolbox's BepInEx entry point. Awake binds the config, hands the save delegate and the
 * Harmony instance to BuildFeatures, initialises every feature under DSPBlueprintOffset,
 * BPTropicFree and DSPGalbevelToolbox one step at a time, patches the Harmony classes one type at
 * a time (PatchSafe) and adds the embedded calculator component. Update drives the hotkey hub, the
 * UGUI host, the window hotkey and every feature's per-frame tick; LateUpdate the late ticks and
 * the UGUI windows; OnGUI the IMGUI windows. The toolbox window has three tabs: feature switches,
 * the calculator (OrbitCalcUI embedded) and the hotkey table of HotkeyHub. It is drawn with UGUI on
 * UguiHost's canvas, or with IMGUI when UguiHost says so for FMainToolbox. LinearTransformBlueprint
 * is the scale/rotate step of the blueprint quick offset dialog.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DSPGalbevelToolbox;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DSPBlueprintOffset
{
    /// <summary>妙妙蓝图工具箱 —— 主插件：启动全部功能、挂补丁、每帧驱动，并提供工具箱窗口（开关 / 计算器 / 快捷键）。</summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class BlueprintOffsetPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// GUID is also the id of the Harmony instance made in Awake, so UnpatchSelf in OnDestroy
        /// removes only the patches made through that instance and leaves other plug-ins' patches
        /// alone.
        /// </summary>
        public const string GUID = "DSPGalbevelToolbox";
        public const string NAME = "DSPGalbevelToolbox";
        public const string VERSION = "2.5.2";

        /// <summary>
        /// Set first thing in Awake and cleared in OnDestroy only if it still points at this
        /// object; the static entry points (ToggleToolboxWindow, OnGameLanguageChanged) return
        /// doing nothing while it is null.
        /// </summary>
        internal static BlueprintOffsetPlugin Instance;

        /// <summary>「应用」类按钮的底色（各窗口共用）。</summary>
        internal static readonly Color ApplyGreen = new Color(0.18f, 0.56f, 0.28f, 0.97f);

        /// <summary>
        /// One Harmony instance owns every patch: PatchSafe applies them through it,
        /// BuildFeatures.DstCompatHarmony gets the same object, and OnDestroy unpatches it.
        /// </summary>
        private Harmony _harmony;

        // ───── 日志（Awake 前与工作线程里也可用）─────
        private static ManualLogSource _log;
        /// <summary>
        /// Guards only the creation and the swap of _log; the lock-free read in Log() relies on the
        /// field being written just under this lock.
        /// </summary>
        private static readonly object _logLock = new object();

        /// <summary>
        /// Returns the current source without locking when one exists; otherwise it takes the lock
        /// and re-checks, so two early callers still end up with a single created source.
        /// </summary>
        private static ManualLogSource Log()
        {
            // Read once into a local so the null check and the return use the same reference even
            // if Awake swaps _log in between.
            ManualLogSource l = _log;
            if (l != null) return l;
            lock (_logLock)
            {
                // Before Awake the plug-in's own source does not exist yet, so a source of the
                // same name is made once and replaced by the plug-in's Logger in Awake.
                if (_log == null) _log = BepInEx.Logging.Logger.CreateLogSource(NAME);
                return _log;
            }
        }

        /// <summary>
        /// Any exception from logging is dropped, so callers in ticks and worker threads can log
        /// without guarding the call.
        /// </summary>
        internal static void LogToolbox(string msg)
        {
            try { Log().LogInfo(msg); } catch { }
        }

        internal static void LogToolboxWarning(string msg)
        {
            try { Log().LogWarning(msg); } catch { }
        }

        // ───── 窗口状态（OrbitCalcUI 经 Instance 读取）─────
        internal bool _showWindow;
        /// <summary>0 = 功能开关，1 = 计算器（OrbitCalcUI 内嵌），2 = 快捷键。</summary>
        internal int _uiTab;

        // ───── 窗口快捷键（默认 LeftAlt + Alpha5）─────
        private const string WindowDefaultHotkey = "LeftAlt + Alpha5";
        /// <summary>
        /// Stays null until Awake binds it; GetHotkeyText and TrySetHotkey check for that and fall
        /// back to the default text or to null.
        /// </summary>
        private ConfigEntry<string> _windowHotkey;
        /// <summary>
        /// The initial main key and modifier match WindowDefaultHotkey, so the combo works even if
        /// ParseWindowHotkey never ran.
        /// </summary>
        private KeyCode _hkMain = KeyCode.Alpha5;
        private KeyCode[] _hkMods = new[] { KeyCode.LeftAlt };

        /// <summary>
        /// Order matters: Instance and the logger come first so any Init that logs or reads
        /// Instance sees them, the window hotkey is parsed before features start, and the Harmony
        /// classes are patched only after every Init has run, so the Asleep checks below read what
        /// the Init calls left.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            lock (_logLock) { _log = Logger; }
            _harmony = new Harmony(GUID);
            // Until these two are set, SaveQuiet saves nothing and the DeliverySlotsTweaks hook
            // never mounts.
            BuildFeatures.SaveRequested = () => Config.Save();
            BuildFeatures.DstCompatHarmony = _harmony;

            _windowHotkey = Config.Bind("工具箱/Toolbox", "窗口快捷键", WindowDefaultHotkey,
                "开关工具箱窗口（功能开关 / 计算器 / 快捷键修改）的快捷键。键名用 KeyCode 枚举名、+ 分隔、顺序随意，必须有且只有一个主键。示例：LeftAlt + Alpha5");
            // Must follow Config.Bind, since it reads _windowHotkey.Value; an unreadable value
            // falls back to LeftAlt + Alpha5.
            ParseWindowHotkey();

            // 各功能逐个初始化：一个失败不影响其它
            InitStep("UguiHost", () => UguiHost.Init(Config));
            // BuildFeatures.Init 内已初始化 VeinBurierFeature / InserterAdvance / InstantBuildFeature
            InitStep("BuildFeatures", () => BuildFeatures.Init(Config));
            // Each InitStep catches its own exception, so a failing feature is logged and the
            // remaining steps still run in the listed order.
            InitStep("VeinBurierFeature.Mount", () => VeinBurierFeature.Mount(_harmony));
            InitStep("DispenserNreShield", () => DispenserNreShield.TryInstall(_harmony, Config));
            InitStep("BeltGrabFeature", () => BeltGrabFeature.Init(Config));
            InitStep("BeltHeightInput", () => BeltHeightInput.Init(Config));
            InitStep("BpQuickOffsetUse", () => BpQuickOffsetUse.Init(Config));
            InitStep("GiantMinerPlacerFeature", () => GiantMinerPlacerFeature.Init(Config));
            InitStep("FilterDemolishFeature", () => FilterDemolishFeature.Init(Config));
            InitStep("HideSurfaceFeature", () => HideSurfaceFeature.Init(Config));
            InitStep("AutoFogPenFeature", () => AutoFogPenFeature.Init(Config));
            InitStep("AutoResearchQueueFeature", () => AutoResearchQueueFeature.Init(Config));
            InitStep("AutoTechQueueFeature", () => AutoTechQueueFeature.Init(Config));
            InitStep("CosmicMsgGuideFeature", () => CosmicMsgGuideFeature.Init(Config));
            InitStep("TropicFreeFeature", () => BPTropicFree.TropicFreeFeature.Init());

            // 补丁逐类挂载（不对整个程序集 PatchAll：其它插件的补丁类会被挂两次）
            PatchSafe(typeof(Patch_BuilderMode), "Player.UseHandItems (建造师模式)");
            PatchSafe(typeof(Patch_BuilderModeBuildBarCount), "UIBuildMenu._OnUpdate (建造栏 888)");
            PatchSafe(typeof(Patch_BuilderModeItemCount), "StorageComponent.GetItemCount (建造师模式)");
            PatchSafe(typeof(Patch_BuilderModeItemCountInc), "StorageComponent.GetItemCount+inc (建造师模式)");
            PatchSafe(typeof(Patch_BuilderModePpuItemCount), "PlayerPackageUtility.GetPackageItemCount (建造师模式)");
            PatchSafe(typeof(Patch_BuilderModeTakeTailItems), "TakeTailItems (建造师模式)");
            PatchSafe(typeof(Patch_BuilderModeTakeItem), "TakeItem (建造师模式)");
            PatchSafe(typeof(Patch_BuilderModeNoItemCheck), "CheckBuildConditions (建造师模式)");
            PatchSafe(typeof(Patch_BuildFeatureNoCollide), "CheckBuildConditions (无碰撞摆放)");
            PatchSafe(typeof(Patch_NoCollideWalkGrounding), "PlayerMove_Walk.AlwaysUpdate (无碰撞行走)");
            PatchSafe(typeof(Patch_BeltKeepHeight), "BuildTool_Path.DeterminePreviews (Shift 保持高度)");
            PatchSafe(typeof(Patch_BuildFeatureHideBuildings), "渲染 (隐藏建筑)");
            PatchSafe(typeof(Patch_HideBuildingsUnpickable), "RaycastLogic.GameTick (隐藏建筑不可点)");
            PatchSafe(typeof(Patch_VegeRendererAddInstGuard), "VegeRenderer.AddInst (植被守护)");
            PatchSafe(typeof(CosmicMsgGuideFeature.Patch_StarmapAlwaysShow), "DoodadManager.IsDoodadObjVisibleInStarmap (星图常亮)");
            PatchSafe(typeof(Patch_BeltHeightAltitude), "BuildTool_Path.DeterminePreviews (传送带定高)");
            PatchSafe(typeof(Patch_BeltHeightEscGuard), "BuildTool_Path.EscLogic (定高 Esc 守护)");
            PatchSafe(typeof(Patch_InserterAdvance), "BuildTool_Inserter.DeterminePreviews (分拣器伸入)");
            PatchSafe(typeof(Patch_InserterPasteFix), "BuildTool_BlueprintPaste.CheckBuildConditions (粘贴分拣器修正)");
            PatchSafe(typeof(Patch_InstantBuildGameTick), "GameLogic.FactoryConstructionSystemGameTick (建造秒完成)");
            PatchSafe(typeof(Patch_InstantBuildCargoAlterBelt), "CargoTraffic.AlterBeltRenderer (建造秒完成)");
            PatchSafe(typeof(Patch_InstantBuildCargoAlterPath), "CargoTraffic.AlterPathRenderer (建造秒完成)");
            PatchSafe(typeof(Patch_InstantBuildCargoRefreshUV), "CargoTraffic.RefreshPathUV (建造秒完成)");
            PatchSafe(typeof(Patch_InstantBuildCargoRefreshBatches), "CargoTraffic.RefreshBeltBatchesBuffers (建造秒完成)");
            PatchSafe(typeof(Patch_InstantBuildCreatePrebuilds), "BuildTool.CreatePrebuilds (建造秒完成)");
            PatchSafe(typeof(Patch_InstantBuildFactoryLoaded), "PlanetData.NotifyFactoryLoaded (建造秒完成)");
            // Feature classes that report Asleep after their Init are not patched at all, so their
            // hooks never run.
            if (!FilterDemolishFeature.Asleep)
                PatchSafe(typeof(FdPatches), "UIBuildMenu (筛选删除)");
            if (!HideSurfaceFeature.Asleep)
                PatchSafe(typeof(HideSurfaceFeature.Patch_HideSurfaceXray), "RaycastLogic.GameTick (星球透视拾取射线)");
            PatchSafe(typeof(BPTropicFree.TropicFreePatch), "BlueprintUtils (蓝图回归线自由摆放)");

            // 计算器页（工具箱窗口 tab 1）的内嵌组件
            InitStep("OrbitCalcUI", () => { if (GetComponent<OrbitCalcUI>() == null) gameObject.AddComponent<OrbitCalcUI>(); });

            // GetHotkeyText shows the configured text, not the parsed combo, so an unreadable
            // value is printed as typed even though the default combo is in force.
            Logger.LogInfo(NAME + " " + VERSION + " 已加载 / loaded. 工具箱窗口快捷键 / toolbox window hotkey = " + GetHotkeyText());
        }

        /// <summary>
        /// Wraps one start-up call so its exception becomes a logged error line tagged with the
        /// label instead of aborting Awake.
        /// </summary>
        private void InitStep(string label, Action init)
        {
            try
            {
                init();
                Logger.LogInfo("  初始化成功 / init OK: " + label);
            }
            catch (Exception e)
            {
                Logger.LogError("  初始化失败 / init FAILED: " + label + " -> " + e);
            }
        }

        /// <summary>
        /// PatchAll with a type applies only the patch methods of that one class, so each class
        /// succeeds or fails alone and the label tells which one failed.
        /// </summary>
        private void PatchSafe(Type patchType, string label)
        {
            try
            {
                _harmony.PatchAll(patchType);
                Logger.LogInfo("  补丁成功 / patch OK: " + label);
            }
            catch (Exception e)
            {
                // 补丁失败不影响其它补丁与其它功能
                Logger.LogError("  补丁失败 / patch FAILED: " + label + " -> " + e);
            }
        }

        // ───── 每帧驱动 ─────

        /// <summary>
        /// Names of ticks that already threw once; each is logged only the first time, so a
        /// failing feature cannot flood the log while the others keep running.
        /// </summary>
        private readonly HashSet<string> _tickErrLogged = new HashSet<string>();

        /// <summary>
        /// Every per-frame call goes through here; an exception is swallowed each frame, but
        /// HashSet.Add returns true only for a new name, so each failing name is logged once per
        /// session.
        /// </summary>
        private void Run(string name, Action tick)
        {
            try { tick(); }
            catch (Exception e)
            {
                if (_tickErrLogged.Add(name)) LogToolboxWarning("[工具箱] " + name + " 异常（只报一次）：" + e);
            }
        }

        /// <summary>
        /// Runs every frame in a fixed order: the combo edge update first, then the UGUI host, then
        /// the window hotkey, the feature ticks, and finally the input blocks of the input-box
        /// windows.
        /// </summary>
        private void Update()
        {
            // ComboTick 必须最先：同帧所有 ComboPressed 读同一份边沿
            Run("HotkeyHub.ComboTick", HotkeyHub.ComboTick);
            Run("UguiHost.Tick", UguiHost.Tick);
            // Reads the edges ComboTick produced this frame; a press held over several frames
            // toggles the window only as often as ComboPressed reports it.
            Run("WindowHotkey", () => { if (HotkeyHub.ComboPressed(_hkMain, _hkMods)) ToggleToolboxWindow(); });

            Run("BuildFeatures.TickKeys", BuildFeatures.TickKeys);
            Run("BuildFeatures.TickToolboxButton", BuildFeatures.TickToolboxButton);
            Run("BeltGrabFeature.Tick", BeltGrabFeature.Tick);
            Run("BeltHeightInput.TickKeys", BeltHeightInput.TickKeys);
            Run("BeltHoverBuild.Tick", BeltHoverBuild.Tick);
            Run("BpQuickOffsetUse.Tick", BpQuickOffsetUse.Tick);
            Run("InstantBuildFeature.TickToggle", InstantBuildFeature.TickToggle);
            Run("GiantMinerPlacerFeature.Tick", GiantMinerPlacerFeature.Tick);
            Run("FilterDemolishFeature.Tick", FilterDemolishFeature.Tick);
            Run("HideSurfaceFeature.Tick", HideSurfaceFeature.Tick);
            Run("AutoFogPenFeature.Tick", AutoFogPenFeature.Tick);
            Run("AutoResearchQueueFeature.Tick", AutoResearchQueueFeature.Tick);
            Run("AutoTechQueueFeature.Tick", AutoTechQueueFeature.Tick);
            Run("CosmicMsgGuideFeature.Tick", CosmicMsgGuideFeature.Tick);
            Run("TropicFreeFeature.TickKey", BPTropicFree.TropicFreeFeature.TickKey);

            // 输入框窗口在鼠标下时屏蔽游戏输入
            Run("BeltHeightInput.ApplyInputBlock", BeltHeightInput.ApplyInputBlock);
            Run("BeltHoverBuild.ApplyInputBlock", BeltHoverBuild.ApplyInputBlock);
            Run("BpQuickOffsetUse.ApplyInputBlock", BpQuickOffsetUse.ApplyInputBlock);
        }

        /// <summary>
        /// Late ticks run after every Update, so UGUI labels and windows read state that the Update
        /// ticks of this same frame already changed.
        /// </summary>
        private void LateUpdate()
        {
            Run("GiantMinerPlacerFeature.LateTick", GiantMinerPlacerFeature.LateTick);
            Run("HideSurfaceFeature.LateTick", HideSurfaceFeature.LateTick);
            Run("BuildFeatures.UguiTickCompass", BuildFeatures.UguiTickCompass);
            Run("BuildFeatures.UguiTickPower", BuildFeatures.UguiTickPower);
            Run("BeltHeightInput.UguiTickBeltHeight", BeltHeightInput.UguiTickBeltHeight);
            Run("BeltHoverBuild.UguiTickHoverBuild", BeltHoverBuild.UguiTickHoverBuild);
            Run("BpQuickOffsetUse.UguiTickOffset", BpQuickOffsetUse.UguiTickOffset);
            Run("GiantMinerPlacerFeature.UguiTickFilter", GiantMinerPlacerFeature.UguiTickFilter);
            // HoverCoord 插件自身不驱动它的 UGUI 标签，由这里统一驱动
            Run("HoverCoordUgui.UguiTickCoord", HoverCoord.HoverCoordUgui.UguiTickCoord);
            // Drawn last, after all other UGUI ticks of the frame.
            Run("ToolboxWindow.Ugui", UguiTickWindow);
        }

        /// <summary>
        /// Unity may call OnGUI several times per frame, so every call here must cope with being
        /// repeated.
        /// </summary>
        private void OnGUI()
        {
            Run("BeltHeightInput.OnGUIWindow", BeltHeightInput.OnGUIWindow);
            Run("BeltHoverBuild.OnGUIWindow", BeltHoverBuild.OnGUIWindow);
            Run("BpQuickOffsetUse.OnGUIWindow", BpQuickOffsetUse.OnGUIWindow);
            Run("GiantMinerPlacerFeature.OnGUIWindow", GiantMinerPlacerFeature.OnGUIWindow);
            Run("BuildFeatures.OnGUICompass", BuildFeatures.OnGUICompass);
            Run("BuildFeatures.OnGUIPowerDisplay", BuildFeatures.OnGUIPowerDisplay);
            Run("ToolboxWindow.Imgui", OnGUIWindow);
        }

        /// <summary>
        /// Each cleanup step has its own try, so a failing FilterWindow shutdown still lets the
        /// Harmony patches be removed.
        /// </summary>
        private void OnDestroy()
        {
            try { FilterWindow.Shutdown(); } catch (Exception e) { Logger.LogError(e); }
            try { if (_harmony != null) _harmony.UnpatchSelf(); } catch (Exception e) { Logger.LogError(e); }
            // Cleared only when it still points at this object, so a newer plug-in object that has
            // already taken over keeps its reference.
            if (Instance == this) Instance = null;
        }

        // ───── 窗口快捷键（HotkeyHub 第 0 行）─────

        private void ParseWindowHotkey()
        {
            // On success the parsed combo replaces the current one; a null modifier array becomes
            // an empty one so ComboPressed never gets null.
            KeyCode main; KeyCode[] mods;
            if (HotkeyHub.TryParse(_windowHotkey != null ? _windowHotkey.Value : null, out main, out mods))
            {
                _hkMain = main;
                _hkMods = mods ?? new KeyCode[0];
            }
            else
            {
                // 解析失败退回默认 LeftAlt + Alpha5
                _hkMain = KeyCode.Alpha5;
                _hkMods = new[] { KeyCode.LeftAlt };
            }
        }

        /// <summary>
        /// The catch covers a failing config read; either way the caller gets a displayable string.
        /// </summary>
        internal string GetHotkeyText()
        {
            try { return _windowHotkey != null ? _windowHotkey.Value : WindowDefaultHotkey; }
            catch { return WindowDefaultHotkey; }
        }

        /// <summary>设置窗口快捷键：值变化时写 cfg、重新解析并保存。返回标准化文本，失败返回 null。</summary>
        internal string TrySetHotkey(KeyCode main, KeyCode[] modifiers)
        {
            // The combo is formatted first so the comparison and the stored value use one standard
            // text; e.g. the same keys typed in another order or spacing yield one text and cause
            // no write.
            try
            {
                string txt = HotkeyHub.Format(main, modifiers);
                if (_windowHotkey == null) return null;
                // Ordinal comparison: only a real change writes the config, re-parses the combo
                // and saves; an unchanged combo still returns its text as success.
                if (!string.Equals(_windowHotkey.Value, txt, StringComparison.Ordinal))
                {
                    _windowHotkey.Value = txt;
                    ParseWindowHotkey();
                    BuildFeatures.SaveQuiet();
                }
                // A non-null return means success; ApplyHotkey treats null or empty as failure.
                return txt;
            }
            catch { return null; }
        }

        /// <summary>
        /// Static so hotkey handlers and buttons can call it without a reference; before Awake or
        /// after OnDestroy it does nothing.
        /// </summary>
        internal static void ToggleToolboxWindow()
        {
            BlueprintOffsetPlugin p = Instance;
            if (p == null) return;
            p._showWindow = !p._showWindow;
            LogToolbox("[工具箱] 窗口" + (p._showWindow ? "已打开" : "已关闭"));
        }

        /// <summary>游戏语言切换：窗口文字在构建时定下，拆掉重建（内嵌计算器一并拆除）。</summary>
        internal static void OnGameLanguageChanged()
        {
            BlueprintOffsetPlugin p = Instance;
            if (p == null) return;
            // Only the UGUI window is torn down; UguiTickWindow sees _ugRoot as null and rebuilds
            // it with the new texts on the next frame the window is shown, while IMGUI builds its
            // texts every frame anyway.
            p.DestroyUguiWindow();
            LogToolbox("[工具箱] 游戏语言已切换，工具箱窗口将按新语言重建");
        }

        // ═════════════════════ 工具箱窗口 ═════════════════════

        /// <summary>
        /// One row of the switches tab: a switch (Get/Set) or, when Act is set, an action button
        /// that reports its count in a tip.
        /// </summary>
        private sealed class SwitchItem
        {
            /// <summary>
            /// Name is the GameObject name of the UGUI control; Zh and En are the two label texts.
            /// </summary>
            internal string Name, Zh, En;
            internal Func<bool> Get;
            internal Action<bool> Set;
            /// <summary>
            /// When Act is set the row is drawn as a button and Get and Set stay null; a negative
            /// count means nothing was there to process.
            /// </summary>
            internal Func<int> Act;
            /// <summary>
            /// Set only for switch rows built by BuildSwitchesPane; DestroyUguiWindow clears it
            /// again, and TickSwitchesPane skips rows where it is null.
            /// </summary>
            internal Toggle Tg;
        }

        /// <summary>
        /// Cached once and kept across UGUI rebuilds; only the Tg references in it are cleared on
        /// teardown.
        /// </summary>
        private List<SwitchItem> _items;

        private static void AddSwitch(List<SwitchItem> l, string name, string zh, string en, Func<bool> get, Action<bool> set)
        {
            l.Add(new SwitchItem { Name = name, Zh = zh, En = en, Get = get, Set = set });
        }

        private static void AddAction(List<SwitchItem> l, string name, string zh, string en, Func<int> act)
        {
            l.Add(new SwitchItem { Name = name, Zh = zh, En = en, Act = act });
        }

        /// <summary>
        /// Built once, after Awake has run every Init, so the sleep flags are final. Rows of a
        /// sleeping feature are left out.
        /// </summary>
        private List<SwitchItem> Items()
        {
            // Later calls get the same list, so rows of a feature that changes its Asleep flag
            // after the first call are neither added nor removed.
            if (_items != null) return _items;
            var l = new List<SwitchItem>();
            AddSwitch(l, "TB_Sw_BuilderMode", "建造师模式（建造免费，不耗背包）", "Builder mode (free building)",
                () => BuildFeatures.BuilderModeOn, BuildFeatures.SetBuilderMode);
            AddSwitch(l, "TB_Sw_HideSorters", "隐藏建筑时连爪子一起隐藏", "Hide sorters along with buildings",
                () => BuildFeatures.HideAlsoInserter != null && BuildFeatures.HideAlsoInserter.Value, BuildFeatures.SetHideAlsoInserter);
            AddSwitch(l, "TB_Sw_BeltKeepHeight", "拉带时按住 Shift 保持传送带高度", "Keep belt height while Shift is held",
                () => BuildFeatures.BeltKeepHeightEnable != null && BuildFeatures.BeltKeepHeightEnable.Value, BuildFeatures.SetBeltKeepHeight);
            AddSwitch(l, "TB_Sw_Compass", "星球指北针", "Planet compass",
                () => BuildFeatures.CompassEnable != null && BuildFeatures.CompassEnable.Value, BuildFeatures.SetCompassEnable);
            AddSwitch(l, "TB_Sw_PowerDisplay", "星球统计信息（发电 / 耗电 / 收藏行）", "Planet statistics overlay",
                () => BuildFeatures.PowerDisplayEnable != null && BuildFeatures.PowerDisplayEnable.Value, BuildFeatures.SetPowerDisplay);
            AddSwitch(l, "TB_Sw_BeltCut", "传送带切割", "Belt cutter",
                () => BuildFeatures.BeltCutEnable != null && BuildFeatures.BeltCutEnable.Value, BuildFeatures.SetBeltCutEnable);
            AddSwitch(l, "TB_Sw_InserterAdvance", "分拣器伸入", "Sorter advance",
                () => BuildFeatures.InserterAdvanceOn, BuildFeatures.SetInserterAdvance);
            AddSwitch(l, "TB_Sw_BeltGrab", "拿取传送带货物", "Belt cargo grab",
                BeltGrabFeature.GetEnable, BeltGrabFeature.SetEnable);
            AddSwitch(l, "TB_Sw_InstantBuild", "建造秒完成", "Instant build",
                () => InstantBuildFeature.Enabled, InstantBuildFeature.SetEnable);
            AddSwitch(l, "TB_Sw_TropicFree", "蓝图回归线自由摆放", "Free placement across tropics",
                () => BPTropicFree.TropicFreeFeature.Enabled, BPTropicFree.TropicFreeFeature.SetEnable);
            AddSwitch(l, "TB_Sw_TropicIgnore", "无视回归线限制", "Ignore tropic limits",
                () => BPTropicFree.TropicFreeFeature.IgnoreLimits, BPTropicFree.TropicFreeFeature.SetIgnoreLimits);
            AddSwitch(l, "TB_Sw_TropicUniform", "锁死蓝图大小（统一刚性摆放）", "Lock blueprint size (rigid grid)",
                () => BPTropicFree.TropicFreeFeature.UniformGrid, BPTropicFree.TropicFreeFeature.SetUniformGrid);
            AddSwitch(l, "TB_Sw_MsgCooldown", "宇宙讯息领取冷却立即完成", "Cosmic messages: no collect cooldown",
                CosmicMsgGuideFeature.GetClearCooldown, CosmicMsgGuideFeature.SetClearCooldown);
            AddSwitch(l, "TB_Sw_MsgStarmap", "星图常亮显示已找到讯息", "Starmap always shows found messages",
                CosmicMsgGuideFeature.GetStarmapAlways, CosmicMsgGuideFeature.SetStarmapAlways);
            AddAction(l, "TB_Act_CollectDecorations", "一键领取全部讯息装饰", "Collect all message decorations",
                CosmicMsgGuideFeature.CollectAllDecorations);
            if (!AutoFogPenFeature.Asleep)
                AddSwitch(l, "TB_Sw_AutoFogPen", "自动圈养黑雾", "Auto dark-fog pen",
                    AutoFogPenFeature.GetEnable, AutoFogPenFeature.SetEnable);
            if (!AutoResearchQueueFeature.Asleep)
            {
                AddSwitch(l, "TB_Sw_AutoResearch", "自动研究队列", "Auto research queue",
                    AutoResearchQueueFeature.GetEnable, AutoResearchQueueFeature.SetEnable);
                AddAction(l, "TB_Act_ResortResearch", "研究队列一键重排", "Re-sort research queue",
                    AutoResearchQueueFeature.ResortAll);
            }
            if (!AutoTechQueueFeature.Asleep)
            {
                AddSwitch(l, "TB_Sw_AutoTech", "自动科技队列", "Auto tech queue",
                    AutoTechQueueFeature.GetEnable, AutoTechQueueFeature.SetEnable);
                AddAction(l, "TB_Act_ReorderTech", "科技队列一键重排", "Reorder tech queue",
                    AutoTechQueueFeature.ReorderAll);
            }
            if (!GiantMinerPlacerFeature.Asleep)
                AddSwitch(l, "TB_Sw_MinerStation", "大矿机旁自动摆放卫星配电站", "Substation beside each giant miner",
                    GiantMinerPlacerFeature.GetAutoPowerStation, GiantMinerPlacerFeature.SetAutoPowerStation);
            // The list is stored only once fully built.
            _items = l;
            return l;
        }

        /// <summary>
        /// Shared by the UGUI button and the IMGUI button; the count picks the message, e.g. 3
        /// gives the done-with-3-items text and -1 the nothing-to-process text, and the result goes
        /// to both the tip and the log.
        /// </summary>
        private static void RunAction(SwitchItem it)
        {
            int n = it.Act();
            string label = L10n.T(it.Zh, it.En);
            string msg = n < 0 ? L10n.T(label + "：当前没有可处理的数据", label + ": nothing to process now")
                               : L10n.T(label + "：完成 " + n + " 项", label + ": done, " + n + " item(s)");
            Tip(msg);
            LogToolbox("[工具箱] " + msg);
        }

        /// <summary>
        /// The mining speed row appears only when the giant miner feature is awake, like its switch
        /// row.
        /// </summary>
        private static bool MinerSpeedRow { get { return !GiantMinerPlacerFeature.Asleep; } }

        /// <summary>写大矿机摆放后开采速度（%，夹到游戏滑条范围 100~300）。无法识别的文本不改动。</summary>
        private void ApplyMinerSpeed(string text)
        {
            int v;
            // A percent sign is stripped before parsing, so "250%" and "250" both give 250.
            if (!NumericParse.TryParseInt((text ?? "").Replace("%", ""), out v))
            {
                Tip(L10n.T("开采速度无法识别：「" + text + "」，请输入 100~300 的整数", "Mining speed not recognised: \"" + text + "\" — enter a whole number 100~300"));
                return;
            }
            // Text that cannot be parsed still gets a tip above, but with no config entry the call
            // returns silently.
            if (GiantMinerPlacerFeature.PlacedMiningSpeed == null) return;
            // Out-of-range values are clamped rather than refused: 50 becomes 100 and 400 becomes
            // 300.
            v = Mathf.Clamp(v, 100, 300);
            GiantMinerPlacerFeature.PlacedMiningSpeed.Value = v;
            BuildFeatures.SaveQuiet();
            // Both field buffers are rewritten so the IMGUI and UGUI fields show the clamped
            // value, not the typed text.
            _imSpeed = v.ToString();
            if (_ugSpeed != null) _ugSpeed.text = _imSpeed;
            Tip(L10n.T("大矿机摆放后开采速度：" + v + "%", "Giant miner mining speed after placing: " + v + "%"));
        }

        // ───── 快捷键页 ─────
        private string _hkStatus = "";

        /// <summary>按 HotkeyHub 的文本格式解析并提交到第 i 行；解析失败时拒绝且不改动任何东西。</summary>
        private void ApplyHotkey(int i, string text)
        {
            // Rows come from HotkeyHub.Entries; a row index out of range or a null entry is
            // ignored without any status message.
            HotkeyHub.Entry[] all = HotkeyHub.Entries;
            if (i < 0 || i >= all.Length || all[i] == null) return;
            HotkeyHub.Entry e = all[i];
            string label = L10n.T(e.Label, e.LabelEn);
            KeyCode main; KeyCode[] mods;
            if (!HotkeyHub.TryParse(text, out main, out mods))
            {
                _hkStatus = L10n.T("「" + label + "」：无法识别的组合「" + text + "」，未修改", "\"" + label + "\": unrecognised combo \"" + text + "\" — nothing changed");
                return;
            }
            string r = null;
            // A row without a setter, a setter that throws, or one that returns null or empty
            // counts as not loaded; only a non-empty return is treated as success.
            try { r = e.TrySet != null ? e.TrySet(main, mods) : null; } catch { r = null; }
            if (string.IsNullOrEmpty(r))
            {
                _hkStatus = L10n.T("「" + label + "」：修改失败（该功能未加载）", "\"" + label + "\": could not set (feature not loaded)");
                return;
            }
            _hkStatus = L10n.T("「" + label + "」已改为 " + r, "\"" + label + "\" set to " + r);
            // On success the typed text is cleared in both field sets so the row falls back to
            // showing the current combo.
            if (_imHk != null && i < _imHk.Length) _imHk[i] = "";
            if (_ugHkFields != null && i < _ugHkFields.Length && _ugHkFields[i] != null) _ugHkFields[i].text = "";
            LogToolbox("[工具箱] 快捷键：" + e.Label + " = " + r);
        }

        private void ResetAllHotkeys()
        {
            // Reads the count from HotkeyHub.ResetAll and puts it into the status line that both
            // window layers show.
            int n = HotkeyHub.ResetAll();
            _hkStatus = L10n.T("已恢复默认快捷键 " + n + " 项", "Restored " + n + " default hotkey(s)");
            LogToolbox("[工具箱] 快捷键全部恢复默认（" + n + " 项）");
        }

        private static string[] TabNames()
        {
            // The order matches _uiTab: 0 switches, 1 calculator, 2 hotkeys.
            return new[] { L10n.T("功能开关", "Switches"), L10n.T("计算器", "Calculator"), L10n.T("快捷键修改", "Hotkeys") };
        }

        private string WindowTitle()
        {
            // The hotkey text is appended, and both window layers call this every frame, so a
            // changed combo shows in the title at once.
            return L10n.T("妙妙蓝图工具箱", "Galbevel Blueprint Toolbox") + " (" + GetHotkeyText() + ")";
        }

        private static void Tip(string msg)
        {
            // Any exception from the popup is dropped, so a tip can never break the action that
            // asked for it.
            try { UIRealtimeTip.Popup(msg, true, 0); } catch { }
        }

        // ───── UGUI 窗口 ─────
        private const float WinW = 520f, TabsY = 36f, PaneY = 68f, RowH = 26f;
        /// <summary>
        /// Colours of the window body, inactive and active tab pills and the main and secondary
        /// text.
        /// </summary>
        private static readonly Color WinBg = new Color(0.12f, 0.13f, 0.15f, 0.96f);
        private static readonly Color TabOff = new Color(0.28f, 0.33f, 0.38f, 0.95f);
        private static readonly Color TabOn = new Color(0.16f, 0.42f, 0.78f, 0.97f);
        private static readonly Color TextMain = new Color(0.92f, 0.95f, 1f);
        private static readonly Color TextSub = new Color(0.7f, 0.76f, 0.84f);

        /// <summary>
        /// Null means no UGUI window exists; UguiTickWindow builds one whenever it finds it null
        /// while the window should be shown.
        /// </summary>
        private RectTransform _ugRoot;
        private readonly Button[] _ugTabs = new Button[3];
        private readonly RectTransform[] _ugPanes = new RectTransform[3];
        /// <summary>
        /// Height of each pane's content; the window height is PaneY + this + 8, e.g. a 272 high
        /// switches pane gives 68 + 272 + 8 = 348.
        /// </summary>
        private readonly float[] _paneH = new float[3];
        private Sprite _pillSpr;
        private RectTransform _calcHost;
        private InputField _ugSpeed;
        private Text[] _ugHkTexts;
        private InputField[] _ugHkFields;
        private Text _ugHkStatus;
        private Text _ugTitle;

        /// <summary>
        /// Hides the window when UGUI is not in use for FMainToolbox or the window is closed,
        /// builds it on first need, shows only the active pane, ticks that pane and then resizes
        /// the window to the pane height.
        /// </summary>
        private void UguiTickWindow()
        {
            if (!UguiHost.UseUgui(UguiHost.FMainToolbox) || !_showWindow)
            {
                UguiKit.SetOn(_ugRoot, false);
                return;
            }
            try
            {
                RectTransform canvas = UguiHost.EnsureCanvas();
                // Returning here leaves the UGUI window hidden; OnGUIWindow draws it with IMGUI,
                // because it also checks EnsureCanvas.
                if (canvas == null) return;       // 无字体：OnGUI 走 IMGUI
                if (_ugRoot == null) BuildUguiWindow(canvas);
                UguiKit.SetOn(_ugRoot, true);
                UguiKit.SetText(_ugTitle, WindowTitle());   // 标题带窗口快捷键，改键后跟着变
                // Clamped the same way as in the IMGUI toolbar, so an out-of-range tab index shows
                // the nearest tab instead of indexing past the arrays.
                int tab = Mathf.Clamp(_uiTab, 0, 2);
                for (int t = 0; t < 3; t++)
                {
                    UguiKit.SetOn(_ugPanes[t], t == tab);
                    UguiKit.SetPillColor(_ugTabs[t], t == tab ? TabOn : TabOff);
                }
                if (tab == 0) TickSwitchesPane();
                else if (tab == 1) TickCalcPane();
                else TickHotkeysPane();
                // The size is only written when it changed, so a steady window does not mark its
                // layout dirty every frame.
                Vector2 size = new Vector2(WinW, PaneY + _paneH[tab] + 8f);
                if (_ugRoot.sizeDelta != size) _ugRoot.sizeDelta = size;
                if (_ugPanes[tab].sizeDelta.y != _paneH[tab]) _ugPanes[tab].sizeDelta = new Vector2(WinW, _paneH[tab]);
            }
            catch (Exception e)
            {
                // Any failure hands FMainToolbox back to UguiHost via FallBack and removes the
                // half-built window, so the window is not rebuilt every frame.
                UguiHost.FallBack(UguiHost.FMainToolbox, "工具箱窗口", e);
                DestroyUguiWindow();
            }
        }

        private void BuildUguiWindow(RectTransform canvas)
        {
            Font f = UguiHost.Font;
            // One generated rounded sprite serves as the sliced background of the window and of
            // every pill; DestroyUguiWindow releases it together with its texture.
            _pillSpr = UguiKit.SpriteFrom(UguiKit.GenRounded(32, 32, 8f, Color.white, Color.clear, 0f), new Vector4(10, 10, 10, 10));
            // 画布中心锚点居中
            _ugRoot = UguiKit.NewRect(canvas, "TB_ToolboxWin", 0f, 0f, WinW, 600f);
            // Centre anchors and pivot with a zero position put the window in the middle of the
            // canvas; the 600 height is replaced on the first tick.
            _ugRoot.anchorMin = new Vector2(0.5f, 0.5f); _ugRoot.anchorMax = new Vector2(0.5f, 0.5f); _ugRoot.pivot = new Vector2(0.5f, 0.5f);
            _ugRoot.anchoredPosition = Vector2.zero;
            Image bg = UguiKit.FullRect(_ugRoot, "TB_Bg").gameObject.AddComponent<Image>();
            bg.sprite = _pillSpr; bg.type = Image.Type.Sliced; bg.color = WinBg; bg.raycastTarget = true;

            RectTransform bar = UguiKit.NewRect(_ugRoot, "TB_Title", 0f, 0f, WinW, 30f);
            Image tb = bar.gameObject.AddComponent<Image>(); tb.color = new Color(0f, 0f, 0f, 0f); tb.raycastTarget = true;
            UguiKit.MakeDraggable(bar, _ugRoot);
            _ugTitle = UguiKit.NewText(bar, "TB_TitleText", 12f, 0f, WinW - 60f, 30f, 15, Color.white, TextAnchor.MiddleLeft, true, f, false);
            // The close button only clears _showWindow; the next tick hides the window instead of
            // destroying it.
            UguiKit.NewPill(_ugRoot, "TB_Close", WinW - 40f, 4f, 32f, 22f, "X", 13, _pillSpr, new Color(0.75f, 0.34f, 0.34f), f, () => { _showWindow = false; });

            string[] names = TabNames();
            for (int t = 0; t < 3; t++)
            {
                int idx = t;   // 每个按钮各自的页签号
                // Each closure captures its own copy of the loop index, so every tab button sets
                // its own page number.
                _ugTabs[t] = UguiKit.NewPill(_ugRoot, "TB_Tab" + t, 12f + t * 128f, TabsY, 122f, 24f, names[t], 13, _pillSpr, TabOff, f, () => { _uiTab = idx; });
                _ugPanes[t] = UguiKit.NewRect(_ugRoot, "TB_Pane" + t, 0f, PaneY, WinW, 100f);
            }
            _paneH[0] = BuildSwitchesPane(_ugPanes[0], f);
            // A placeholder height for the calculator page; TickCalcPane replaces it with the
            // embedded panel's reported height.
            _paneH[1] = 100f;
            _paneH[2] = BuildHotkeysPane(_ugPanes[2], f);
            // Applied once at build time; a rebuild after teardown applies it again.
            UguiHost.ApplyWindowScale(_ugRoot);
        }

        private float BuildSwitchesPane(RectTransform pane, Font f)
        {
            // Rows start 6 below the pane top and advance by RowH; e.g. 10 rows and no speed row
            // give 6 + 10 × 26 + 6 = 272.
            float y = 6f;
            List<SwitchItem> items = Items();
            for (int i = 0; i < items.Count; i++)
            {
                SwitchItem it = items[i];
                if (it.Act != null)
                {
                    UguiKit.NewPill(pane, it.Name, 12f, y, 300f, 22f, L10n.T(it.Zh, it.En), 13, _pillSpr, ApplyGreen, f, () => RunAction(it));
                }
                else
                {
                    SwitchItem s = it;
                    // The toggle starts from the feature's current value and calls Set on user
                    // changes; s is a per-row copy so each handler reaches its own item.
                    s.Tg = UguiKit.NewToggle(pane, it.Name, 12f, y + 2f, 16f, L10n.T(it.Zh, it.En), 440f, 14, TextMain, f, SafeGet(s),
                        v => { s.Set(v); });
                }
                y += RowH;
            }
            if (MinerSpeedRow)
            {
                UguiKit.NewText(pane, "TB_MinerSpeedLabel", 12f, y, 250f, 22f, 14, TextMain, TextAnchor.MiddleLeft, false, f, false).text = L10n.T("大矿机摆放后开采速度(%)", "Giant miner mining speed (%)");
                // The field starts from the clamped value the feature reports, not from the raw
                // config text.
                _ugSpeed = NewField(pane, "TB_MinerSpeed", 270f, y, 80f, 22f, f, GiantMinerPlacerFeature.ClampMiningSpeedPct().ToString());
                UguiKit.NewPill(pane, "TB_MinerSpeedApply", 356f, y, 100f, 22f, L10n.T("应用", "Apply"), 13, _pillSpr, ApplyGreen, f, () => ApplyMinerSpeed(_ugSpeed != null ? _ugSpeed.text : null));
                y += RowH;
            }
            // The bottom margin matches the top one.
            return y + 6f;
        }

        private float BuildHotkeysPane(RectTransform pane, Font f)
        {
            // The text and field arrays are sized to the entry count, so TickHotkeysPane and
            // ApplyHotkey can index them by row number.
            HotkeyHub.Entry[] all = HotkeyHub.Entries;
            _ugHkTexts = new Text[all.Length];
            _ugHkFields = new InputField[all.Length];
            float y = 6f;
            UguiKit.NewText(pane, "TB_HkHint", 12f, y, WinW - 24f, 20f, 12, TextSub, TextAnchor.MiddleLeft, false, f, false).text =
                L10n.T("输入组合（如 LeftAlt + Q），点「应用」生效", "Type a combo (e.g. LeftAlt + Q), then Apply");
            y += 24f;
            for (int i = 0; i < all.Length; i++)
            {
                HotkeyHub.Entry e = all[i];
                int idx = i;
                // A null entry still gets a row with an empty label, so row numbers stay aligned
                // with HotkeyHub.Entries.
                UguiKit.NewText(pane, "TB_HkLabel" + i, 12f, y, 180f, 22f, 13, TextMain, TextAnchor.MiddleLeft, false, f, false).text = e != null ? L10n.T(e.Label, e.LabelEn) : "";
                _ugHkTexts[i] = UguiKit.NewText(pane, "TB_HkText" + i, 196f, y, 140f, 22f, 13, TextSub, TextAnchor.MiddleLeft, false, f, false);
                _ugHkFields[i] = NewField(pane, "TB_HkField" + i, 340f, y, 110f, 22f, f, "");
                // The field text is read when the button is clicked, not when the row is built.
                UguiKit.NewPill(pane, "TB_HkApply" + i, 456f, y, 52f, 22f, L10n.T("应用", "Apply"), 12, _pillSpr, ApplyGreen, f,
                    () => ApplyHotkey(idx, _ugHkFields != null && _ugHkFields[idx] != null ? _ugHkFields[idx].text : null));
                y += RowH;
            }
            // The reset button and the status text, 40 high, sit below the last row; adding 44
            // leaves room for two status lines.
            y += 4f;
            UguiKit.NewPill(pane, "TB_HkResetAll", 12f, y, 160f, 24f, L10n.T("全部恢复默认", "Reset all to defaults"), 13, _pillSpr, new Color(0.72f, 0.56f, 0.1f, 0.97f), f, ResetAllHotkeys);
            _ugHkStatus = UguiKit.NewText(pane, "TB_HkStatus", 180f, y, WinW - 192f, 40f, 12, new Color(1f, 0.85f, 0.4f), TextAnchor.UpperLeft, false, f, true);
            y += 44f;
            return y;
        }

        private static InputField NewField(Transform parent, string name, float x, float y, float w, float h, Font font, string initial)
        {
            // Builds a single-line input on a dark box that is also its target graphic; the text
            // child is inset 6 on each side.
            RectTransform r = UguiKit.NewRect(parent, name, x, y, w, h);
            Image bg = r.gameObject.AddComponent<Image>();
            bg.color = new Color(0f, 0.2f, 0.28f, 0.9f); bg.raycastTarget = true;
            InputField inp = r.gameObject.AddComponent<InputField>();
            inp.targetGraphic = bg;
            inp.lineType = InputField.LineType.SingleLine;
            inp.textComponent = UguiKit.NewText(r, "text", 6f, 0f, w - 12f, h, 13, Color.white, TextAnchor.MiddleLeft, false, font, false);
            inp.text = initial ?? string.Empty;
            UguiKit.AttachFocusGlow(inp);
            return inp;
        }

        /// <summary>
        /// A Get that throws counts as off, so one broken switch cannot break the drawing of the
        /// others.
        /// </summary>
        private static bool SafeGet(SwitchItem s)
        {
            try { return s.Get(); } catch { return false; }
        }

        /// <summary>开关状态可能被快捷键 / cfg 改动：按 Get 回显（不触发 Set），并重画勾选框。</summary>
        private void TickSwitchesPane()
        {
            List<SwitchItem> items = Items();
            for (int i = 0; i < items.Count; i++)
            {
                SwitchItem s = items[i];
                // Action rows and rows built without a toggle are skipped.
                if (s.Tg == null || s.Get == null) continue;
                bool v = SafeGet(s);
                if (s.Tg.isOn == v) continue;
                // Sets the value without firing the change callback, so mirroring a change made by
                // a hotkey or the config never calls Set back.
                s.Tg.SetIsOnWithoutNotify(v);
                // 与 UguiKit.NewToggle 相同的外观：开=绿框 + 勾
                Transform box = s.Tg.transform.Find("box");
                if (box == null) continue;
                UguiKit.SetBg(box.GetComponent<Image>(), v ? new Color(0.2f, 0.8f, 0.3f, 0.95f) : new Color(1f, 1f, 1f, 0.28f));
                Transform mark = box.Find("mark");
                if (mark != null) UguiKit.SetOn(mark.gameObject, v);
            }
        }

        private void TickCalcPane()
        {
            // Without the embedded calculator component the page stays empty at its last height.
            OrbitCalcUI calc = OrbitCalcUI.Instance;
            if (calc == null) return;
            // The host rect is made once inside pane 1 and is destroyed together with the window;
            // DestroyUguiWindow then nulls the reference so it is made again.
            if (_calcHost == null) _calcHost = UguiKit.NewRect(_ugPanes[1], "TB_CalcHost", 20f, 4f, 480f, 100f);
            float h = calc.EnsureEmbedded(_calcHost, UguiHost.Font);
            // A zero or negative height keeps the previous pane height; e.g. a 300 high panel
            // gives a pane 312 high.
            if (h > 0f) _paneH[1] = h + 12f;
            calc.TickEmbedded(true);
        }

        private void TickHotkeysPane()
        {
            HotkeyHub.Entry[] all = HotkeyHub.Entries;
            // Loops only over rows present in both the entries and the texts built at window build
            // time, so a changed entry count cannot index past either array.
            if (_ugHkTexts != null)
                for (int i = 0; i < all.Length && i < _ugHkTexts.Length; i++)
                {
                    string cur = null;
                    try { cur = all[i] != null && all[i].GetText != null ? all[i].GetText() : null; } catch { }
                    UguiKit.SetText(_ugHkTexts[i], cur ?? "");
                }
            UguiKit.SetText(_ugHkStatus, _hkStatus);
        }

        /// <summary>拆除 UGUI 窗口：先拆内嵌计算器，再销毁窗口（容器随之销毁）；窗口打开时下一帧重建。</summary>
        private void DestroyUguiWindow()
        {
            // The embedded calculator is torn down before the window that contains its host is
            // destroyed.
            try { if (OrbitCalcUI.Instance != null) OrbitCalcUI.Instance.TeardownEmbedded(); } catch { }
            if (_ugRoot != null) UnityEngine.Object.Destroy(_ugRoot.gameObject);
            // The sprite's texture is destroyed as well, since the sprite was built on a texture
            // generated in BuildUguiWindow.
            if (_pillSpr != null) { if (_pillSpr.texture != null) UnityEngine.Object.Destroy(_pillSpr.texture); UnityEngine.Object.Destroy(_pillSpr); }
            _ugRoot = null; _pillSpr = null; _calcHost = null;
            for (int t = 0; t < 3; t++) { _ugTabs[t] = null; _ugPanes[t] = null; }
            // Toggle references are cleared because the cached items outlive the destroyed
            // controls.
            if (_items != null) for (int i = 0; i < _items.Count; i++) _items[i].Tg = null;
            _ugSpeed = null; _ugHkTexts = null; _ugHkFields = null; _ugHkStatus = null; _ugTitle = null;
        }

        // ───── IMGUI 回退（UguiHost：FMainToolbox 走 IMGUI，或画布不可用）─────
        private const int ImWindowId = 16970;
        /// <summary>
        /// Kept between frames, so the position the user drags the window to persists.
        /// </summary>
        private Rect _imRect = new Rect(80f, 80f, 560f, 640f);
        /// <summary>
        /// One typed-text buffer per hotkey row; rebuilt empty when the entry count changes.
        /// </summary>
        private string[] _imHk;
        private string _imSpeed;
        /// <summary>
        /// Once set, the IMGUI window stays off for the rest of the session.
        /// </summary>
        private bool _imBroken;

        private void OnGUIWindow()
        {
            // Its condition is the complement of UguiTickWindow's, so exactly one of the two
            // layers draws the window in a frame.
            if (!_showWindow || _imBroken) return;
            // Skips IMGUI only when UGUI is selected and a canvas exists; with no font the canvas
            // is null and IMGUI takes over.
            if (UguiHost.UseUgui(UguiHost.FMainToolbox) && UguiHost.EnsureCanvas() != null) return;
            try
            {
                _imRect = GUI.Window(ImWindowId, _imRect, DrawImguiWindow, WindowTitle());
            }
            catch (Exception e)
            {
                // 绘制异常：本会话停用 IMGUI 窗口，避免每帧刷屏
                _imBroken = true;
                LogToolbox("[工具箱] IMGUI 窗口绘制异常已停用：" + e.Message);
            }
        }

        private void DrawImguiWindow(int id)
        {
            // The toolbar both shows and sets the tab index, clamped to 0..2 first.
            _uiTab = GUILayout.Toolbar(Mathf.Clamp(_uiTab, 0, 2), TabNames());
            if (_uiTab == 0)
            {
                List<SwitchItem> items = Items();
                for (int i = 0; i < items.Count; i++)
                {
                    SwitchItem it = items[i];
                    string label = L10n.T(it.Zh, it.En);
                    if (it.Act != null)
                    {
                        // The background colour is reset right after the button, so only the
                        // action buttons are drawn green.
                        GUI.backgroundColor = ApplyGreen;
                        if (GUILayout.Button(label)) RunAction(it);
                        GUI.backgroundColor = Color.white;
                        continue;
                    }
                    bool v = SafeGet(it);
                    bool nv = GUILayout.Toggle(v, label);
                    // Set is called only when the toggle's value differs from Get, so drawing
                    // alone never writes a switch.
                    if (nv != v) it.Set(nv);
                }
                if (MinerSpeedRow)
                {
                    // The buffer is filled once from the feature; later frames keep whatever the
                    // user typed until Apply.
                    if (_imSpeed == null) _imSpeed = GiantMinerPlacerFeature.ClampMiningSpeedPct().ToString();
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(L10n.T("大矿机摆放后开采速度(%)", "Giant miner mining speed (%)"), GUILayout.Width(220));
                    GUI.SetNextControlName("TB_MinerSpeed");
                    _imSpeed = GUILayout.TextField(_imSpeed ?? "", 8, GUILayout.Width(80));
                    if (GUILayout.Button(L10n.T("应用开采速度", "Apply mining speed"), GUILayout.Width(140))) ApplyMinerSpeed(_imSpeed);
                    GUILayout.EndHorizontal();
                }
            }
            else if (_uiTab == 1)
            {
                // 计算器只有内嵌 UGUI 面板
                GUILayout.Label(L10n.T("计算器需要 UGUI 界面（配置 UI/界面 → 界面渲染层 = UGUI）", "The calculator needs the UGUI layer (config UI/界面 → 界面渲染层 = UGUI)"));
            }
            else
            {
                HotkeyHub.Entry[] all = HotkeyHub.Entries;
                // A changed entry count replaces the buffers, discarding typed text.
                if (_imHk == null || _imHk.Length != all.Length) _imHk = new string[all.Length];
                GUILayout.Label(L10n.T("输入组合（如 LeftAlt + Q），点「应用」生效", "Type a combo (e.g. LeftAlt + Q), then Apply"));
                for (int i = 0; i < all.Length; i++)
                {
                    HotkeyHub.Entry e = all[i];
                    // Unlike the UGUI pane, null entries get no row here.
                    if (e == null) continue;
                    string cur = null;
                    try { cur = e.GetText != null ? e.GetText() : null; } catch { }
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(L10n.T(e.Label, e.LabelEn), GUILayout.Width(190));
                    GUILayout.Label(cur ?? "", GUILayout.Width(150));
                    GUI.SetNextControlName("TB_HkField" + i);
                    _imHk[i] = GUILayout.TextField(_imHk[i] ?? "", 48, GUILayout.Width(120));
                    // 按钮文字带行号：每行一个可区分的按钮
                    if (GUILayout.Button(L10n.T("应用", "Apply") + " " + (i + 1), GUILayout.Width(70))) ApplyHotkey(i, _imHk[i]);
                    GUILayout.EndHorizontal();
                }
                if (GUILayout.Button(L10n.T("全部恢复默认", "Reset all to defaults"))) ResetAllHotkeys();
                if (!string.IsNullOrEmpty(_hkStatus)) GUILayout.Label(_hkStatus);
            }
            // Closing only clears _showWindow; the window rectangle keeps its position for the
            // next opening.
            if (GUILayout.Button(L10n.T("关闭工具箱", "Close toolbox"))) _showWindow = false;
            // Called last so the controls above get mouse events first; a drag anywhere else moves
            // the window.
            GUI.DragWindow();
        }

        // ═════════════════════ 蓝图线性变换（快速偏移对话框的缩放 / 旋转）═════════════════════

        /// <summary>
        /// 在蓝图局部网格平面 (x, y) 上先缩放、再绕基准点旋转每个建筑的两个端点（local 与 local2），
        /// 高度 z 以地面 0 为基准缩放；建筑朝向 yaw / yaw2 随旋转转动。结果是一份克隆，原数据不动。
        /// 成功返回 null（result = 变换后的克隆）；失败返回本地化原因（result = 原 data）。
        /// </summary>
        /// <param name="xAnchor">X 缩放基准：0 最左（最小 x）、1 中心、2 最右（最大 x）。</param>
        /// <param name="yAnchor">Y 缩放与旋转基准点：0 中心、1 左中（最小 x，中间 y）、2 右中（最大 x，中间 y）、3 原点 (0, 0)。</param>
        /// <param name="rotDir">0 = 逆时针（角度正 = 逆时针），1 = 顺时针（角度取反）。</param>
        /// <param name="facing">0 = 朝向随旋转同转，1 = 再加 180°（朝向相反）。</param>
        internal static string LinearTransformBlueprint(BlueprintData data, float sx, float sy, float sz, float rotDeg, int xAnchor, int yAnchor, int rotDir, int facing, out BlueprintData result)
        {
            // Set to the input first, so every early return leaves result pointing at the
            // untouched data.
            result = data;
            if (data == null || data.buildings == null || data.buildings.Length == 0)
                return L10n.T("变换异常：蓝图建筑列表为空", "Transform error: building list is empty");
            // NaN or infinite values are refused before any work.
            if (!Finite(sx) || !Finite(sy) || !Finite(sz) || !Finite(rotDeg))
                return L10n.T("缩放/旋转数值无效", "Scale/rotation value is not a valid number");
            // A zero scale would collapse every building onto the anchor, so it is refused;
            // negative scales are allowed.
            if (sx == 0f || sy == 0f || sz == 0f)
                return L10n.T("缩放比例不能为 0", "Scale cannot be 0");

            BlueprintData bp;
            // All changes go to the clone; a failure message from clone reaches the caller and the
            // original is never touched.
            try { bp = data.Clone(); }
            catch (Exception e) { return L10n.T("蓝图克隆失败：", "Could not clone blueprint: ") + e.Message; }
            BlueprintBuilding[] bs = bp.buildings;

            // 两端点的包围盒
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            for (int i = 0; i < bs.Length; i++)
            {
                BlueprintBuilding b = bs[i];
                if (b == null) continue;
                minX = Math.Min(minX, Math.Min(b.localOffset_x, b.localOffset_x2));
                maxX = Math.Max(maxX, Math.Max(b.localOffset_x, b.localOffset_x2));
                minY = Math.Min(minY, Math.Min(b.localOffset_y, b.localOffset_y2));
                maxY = Math.Max(maxY, Math.Max(b.localOffset_y, b.localOffset_y2));
            }
            // Reached only when every building is null, because the non-empty case was checked
            // above.
            if (minX > maxX) return L10n.T("变换异常：蓝图建筑列表为空", "Transform error: building list is empty");
            double midX = (minX + maxX) * 0.5, midY = (minY + maxY) * 0.5;
            // Any xAnchor other than 0 or 2 falls back to the centre; e.g. with x from 2 to 10,
            // anchor 0 gives 2 and scale 2 moves x = 10 to 2 + 8 × 2 = 18.
            double ax = xAnchor == 0 ? minX : xAnchor == 2 ? maxX : midX;
            double px, py;
            switch (yAnchor)
            {
                case 1: px = minX; py = midY; break;   // 左中
                case 2: px = maxX; py = midY; break;   // 右中
                case 3: px = 0.0; py = 0.0; break;     // 原点
                default: px = midX; py = midY; break;  // 中心
            }
            // 逆时针为正；顺时针取反。yaw 是从北向顺时针量的角度（东 = +x，北 = +y），
            // 所以布局逆时针转 θ 时朝向 yaw 减 θ；「朝向相反」再加 180°。
            double deg = rotDir == 1 ? -rotDeg : rotDeg;
            // Converted once, so each building only does multiplications with the shared cosine
            // and sine.
            double rad = deg * Math.PI / 180.0;
            double c = Math.Cos(rad), s = Math.Sin(rad);
            // Example: 90 clockwise gives deg = -90 and a yaw turn of +90; with facing 1 the turn
            // is 270.
            double yawTurn = -deg + (facing == 1 ? 180.0 : 0.0);

            for (int i = 0; i < bs.Length; i++)
            {
                BlueprintBuilding b = bs[i];
                if (b == null) continue;
                // Both end points of a building go through the same transform, so two-point
                // buildings keep their relation to each other.
                Vector2 p1 = ScaleRotate(b.localOffset_x, b.localOffset_y, sx, sy, ax, px, py, c, s);
                Vector2 p2 = ScaleRotate(b.localOffset_x2, b.localOffset_y2, sx, sy, ax, px, py, c, s);
                b.localOffset_x = p1.x; b.localOffset_y = p1.y;
                b.localOffset_x2 = p2.x; b.localOffset_y2 = p2.y;
                // Height scales about ground 0 with no anchor; e.g. z = 4 with sz = 1.5 gives 6.
                b.localOffset_z = Round4((double)b.localOffset_z * sz);
                b.localOffset_z2 = Round4((double)b.localOffset_z2 * sz);
                // Both yaws turn by the same amount and are wrapped back into 0..360.
                b.yaw = TurnYaw(b.yaw, yawTurn);
                b.yaw2 = TurnYaw(b.yaw2, yawTurn);
                // 高度护栏同 OffsetBlueprint：开区间 (-0.1, 48.1)
                float h0 = b.localOffset_z, h2 = b.localOffset_z2;
                // The negated comparisons also catch NaN; e.g. z = 20 with sz = 3 gives 60, which
                // cancels the whole transform and discards the partly changed clone.
                if (!(h0 > -0.1f) || !(h0 < 48.1f) || !(h2 > -0.1f) || !(h2 < 48.1f))
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        L10n.T("第 {0} 个建筑变换后高度超出游戏接受范围（z={1:F4} / z2={2:F4}，需在 -0.1~48.1 之间），已取消", "Building {0} height after transform exceeds game range (z={1:F4} / z2={2:F4}, must be -0.1~48.1) — cancelled"),
                        i, h0, h2);
            }
            try
            {
                // Runs on the whole clone after all buildings are moved; a false result or an
                // exception cancels and result stays the original.
                if (!bp.CheckBuildingData())
                    return L10n.T("变换后蓝图数据校验失败", "Blueprint data check failed after transform");
            }
            catch (Exception e)
            {
                return L10n.T("变换异常：", "Transform error: ") + e.Message;
            }
            // Only a transform that passed every check replaces result.
            result = bp;
            return null;
        }

        /// <summary>
        /// True only for real numbers: NaN and both infinities are false.
        /// </summary>
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        /// <summary>
        /// x scales about ax, y about py; then (x, y) turns about (px, py) by the angle whose cosine
        /// and sine are c and s. Example: scale 2, 90°, pivot and ax at 0: (1, 0) → (2, 0) → (0, 2).
        /// </summary>
        private static Vector2 ScaleRotate(float x, float y, float sx, float sy, double ax, double px, double py, double c, double s)
        {
            // x scales about ax while y scales about the pivot's y, so for a left-middle or
            // right-middle pivot the x anchor can differ from the pivot's x.
            double x1 = ax + (x - ax) * sx;
            double y1 = py + (y - py) * sy;
            double dx = x1 - px, dy = y1 - py;
            return new Vector2(Round4(px + dx * c - dy * s), Round4(py + dx * s + dy * c));
        }

        private static float TurnYaw(float yaw, double turn)
        {
            // The sum is rounded to 4 decimals before the modulo; e.g. 350 + 30 gives 380 and then
            // 20.
            double v = Math.Round(yaw + turn, 4, MidpointRounding.AwayFromZero) % 360.0;
            // C#'s % keeps the sign of the dividend, so -20 becomes 340.
            if (v < 0) v += 360.0;
            if (v >= 360.0) v -= 360.0;
            return (float)v;
        }

        /// <summary>精确到小数点后 4 位（同 OffsetBlueprint），并把 -0 归成 0。</summary>
        private static float Round4(double v)
        {
            // Ties round away from zero: 0.00005 becomes 0.0001.
            double r = Math.Round(v, 4, MidpointRounding.AwayFromZero);
            // A tiny negative such as -0.00001 rounds to -0, which compares equal to 0 and is
            // stored as plain 0.
            return r == 0.0 ? 0f : (float)r;
        }
    }
}
