/*
 * Keeps a set of in-game switches as BepInEx config entries, runs a few one-time migrations on
 * startup, and turns parsed hotkey combos into per-frame toggles that write back to the cfg and
 * pop a localized tip. TickKeys is the per-frame driver. It keeps mecha/building layer collision
 * and the ColliderPool host in step with the no-collision switch, retries a prefix hook on an
 * external DeliveryPackagePatch type, and cuts the hovered belt. The minimap overlays (north
 * compass, and the power plus favourites statistics panel) each have an IMGUI path and a UGUI
 * path, and UguiHost picks one per feature. Both paths share the cached UIPlanetGlobe, one corner
 * scratch array and the text that RefreshPowerStats rebuilds at most every 0.5 s. A
 * once-per-second tick clones a planet-card button into a toolbox toggle. Init must run before any
 * tick; until then every reader null-checks the entries and falls back to defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using DSPGalbevelToolbox;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DSPBlueprintOffset
{
    /// <summary>妙妙蓝图工具箱 —— 建造功能集：
    ///  1) 无碰撞摆放：快捷键 Alt+W 开关；开启时机甲也对建筑实心层（12）忽略碰撞，并停用 ColliderPool；
    ///  2) 隐藏建筑：快捷键 Alt+A 在 隐藏建筑 → 隐藏爪子 → 显示全部 三个模式间循环；
    ///  3) 星球指北针、星球统计信息（发电/耗电/收藏行）、传送带切割、建造师模式、工具箱按钮。
    /// 各项均为 cfg 开关并可在游戏内切换。全部 try/catch 隔离。</summary>
    internal static class BuildFeatures
    {
        /// <summary>
        /// Read every frame by UpdateMechaCollision and flipped by the no-collision hotkey. Its
        /// SettingChanged subscription pops a tip unless _suppressTip is set. The hotkey string
        /// entries below are only text: ParseHotkeys turns each into a KeyCode main key plus
        /// modifier array, and TickKeys checks those pairs, not the strings.
        /// </summary>
        internal static ConfigEntry<bool> NoCollideEnable;      // 启用无碰撞摆放
        internal static ConfigEntry<string> NoCollideHotkey;    // "LeftAlt + W"
        /// <summary>
        /// Together with HideAlsoInserter this encodes the three hide modes that HideModeIndex
        /// derives: HideEnable off gives 2, HideEnable on alone gives 0, and both on give 1. While
        /// HideEnable is off, HideAlsoInserter has no effect on the index, though it keeps its
        /// stored value.
        /// </summary>
        internal static ConfigEntry<bool> HideEnable;           // 启用隐藏建筑模型
        internal static ConfigEntry<string> HideHotkey;         // "LeftAlt + A"
        internal static ConfigEntry<bool> HideAlsoInserter;     // 隐藏建筑模型时连爪子一起隐藏
        internal static ConfigEntry<bool> BeltKeepHeightEnable; // 拉带时按 Shift 保持传送带高度
        internal static ConfigEntry<bool> CompassEnable;        // 启用星球指北针
        internal static ConfigEntry<string> CompassHotkey;      // 指北针独立快捷键，默认 "LeftAlt + N"
        /// <summary>
        /// Migration markers: Init compares these integers with 1, 2 and 3 and raises them after
        /// each step, so every step runs once per cfg file. If the entry is removed from the file,
        /// Bind returns the default 0 and all steps run again on the next start.
        /// </summary>
        internal static ConfigEntry<int> CompassCfgVersion;     // 指北针 cfg 迁移标记
        internal static ConfigEntry<bool> CompassFlip;          // 方向翻转：若指北针方向反了勾选本项
        internal static ConfigEntry<bool> CompassDebug;         // 调试显示：小地图上叠加调试标记（校准用）
        internal static ConfigEntry<bool> PowerDisplayEnable;   // 启用星球统计信息（发电+耗电+收藏行）
        internal static ConfigEntry<string> PowerDisplayHotkey; // 统计信息独立快捷键，默认 "LeftAlt + M"
        /// <summary>
        /// Index 0..5 into the time tabs. Every reader clamps values outside that range to 0. Level
        /// 5 is the total tab, which RefreshFavoriteRows and CollectKillRows handle with divisor 1
        /// instead of a FavLevelDivisors lookup.
        /// </summary>
        internal static ConfigEntry<int> PowerTimeLevel;        // 收藏行统计时间档
        internal static ConfigEntry<bool> ToolboxButtonEnable;  // 启用工具箱按钮（星球卡片上的「妙」按钮）
        internal static ConfigEntry<string> HoverBuildHotkey;   // 悬浮传送带快捷键，默认 "LeftAlt + V"
        /// <summary>
        /// Bound after the belt-cut migration but before the SettingChanged hookup in Init, so its
        /// tip handler sees every later write. Readers go through BuilderModeOn, which reports
        /// false while the entry is still unbound.
        /// </summary>
        internal static ConfigEntry<bool> BuilderModeEnable;    // 启用建造师模式（建造免费，不耗库存）
        internal static ConfigEntry<bool> BeltCutEnable;        // 启用传送带切割
        internal static ConfigEntry<string> BeltCutHotkey;      // 切割快捷键，默认 "LeftAlt + X"
        internal static ConfigEntry<int> BeltCutCfgVersion;     // 传送带切割 cfg 迁移标记

        /// <summary>
        /// Binds every entry, runs the one-shot migrations, initialises the three sibling features
        /// on the same file, hooks the tip handler and parses hotkeys. ParseHotkeys must come after
        /// the hotkey entries are bound because it reads their values. Before Init runs, the
        /// KeyCode fields keep their Alt+letter initialisers, so the defaults already work.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            NoCollideEnable = cfg.Bind(
                "无碰撞/NoCollide",
                "启用无碰撞摆放",
                false,
                "开启后摆放建筑时忽略碰撞体积（可以重叠放置），机甲行走时同样无视建筑碰撞（可穿过建筑）。游戏内按快捷键切换（默认 Alt+W），切换后自动写回本 cfg。");
            // The default strings passed here are the same constants that GetHotkeyText returns
            // when an entry is missing. ParseHotkeys falls back to the matching KeyCode pairs, so
            // a missing entry and an unparsable entry behave like the default.
            NoCollideHotkey = cfg.Bind(
                "无碰撞/NoCollide",
                "快捷键",
                NcDefaultHotkey,
                "切换无碰撞摆放的快捷键。键名用 KeyCode 枚举名、+ 分隔、顺序随意，必须有且只有一个主键。示例：LeftAlt + W");
            HideEnable = cfg.Bind(
                "隐藏建筑/HideBuildings",
                "启用隐藏建筑",
                false,
                "隐藏所有建筑模型显示（只隐藏建筑；传送带、矿脉、植被照常显示）。游戏内按快捷键循环切换三个模式：隐藏建筑 → 隐藏爪子 → 显示全部（默认 Alt+A），切换后自动写回本 cfg。");
            HideHotkey = cfg.Bind(
                "隐藏建筑/HideBuildings",
                "快捷键",
                HbDefaultHotkey,
                "循环切换 隐藏建筑/隐藏爪子/显示全部 三个模式的快捷键。格式同上。示例：LeftAlt + A");
            HideAlsoInserter = cfg.Bind(
                "隐藏建筑/HideBuildings",
                "同时隐藏爪子",
                false,
                "配合「启用隐藏建筑」使用：开启后隐藏建筑时连爪子/分拣器一起隐藏（对应快捷键循环的第二档「隐藏爪子」）。游戏内也可在工具窗口「快捷键修改」页勾选。");
            BeltKeepHeightEnable = cfg.Bind(
                "传送带/Belt",
                "拉带时按Shift保持高度",
                true,
                "拉传送带时按住 Shift 键不松：整条传送带保持在起点的高度（水平拉，不随地形起伏）；松开 Shift 恢复原版贴地行为。可在工具窗口「快捷键修改」页开关。");
            CompassEnable = cfg.Bind(
                "指北针/Compass",
                "启用指北针",
                true,
                "开启后在左下角星球缩略图上显示紫色 N 指北针（箭头+N 字，随视角实时旋转，标记星球北极方向）。游戏内按快捷键切换（默认 Alt+N），切换后自动写回本 cfg。");
            CompassHotkey = cfg.Bind(
                "指北针/Compass",
                "快捷键",
                CpDefaultHotkey,
                "切换星球指北针的快捷键（独立于统计信息显示）。格式同上。示例：LeftAlt + N");
            // Bound before CompassCfgVersion. The compass migration below compares the compass key
            // with the PdDefaultHotkey constant, not with this entry's stored value.
            PowerDisplayHotkey = cfg.Bind(
                "电力显示/PowerDisplay",
                "快捷键",
                PdDefaultHotkey,
                "切换星球电力/统计信息显示（发电性能/实时耗电数字/收藏夹筛选行）的快捷键（独立于指北针）。格式同上。示例：LeftAlt + M");
            CompassCfgVersion = cfg.Bind(
                "指北针/Compass",
                "配置版本",
                0,
                "内部迁移标记，不需要手动改。");
            CompassFlip = cfg.Bind(
                "指北针/Compass",
                "方向翻转",
                false,
                "若指北针指向南极了，勾选本项即可反转 180°（cfg 修改后立即生效）。");
            CompassDebug = cfg.Bind(
                "指北针/Compass",
                "调试显示",
                false,
                "在小地图上叠加调试标记：P=玩家投影点（应与白色玩家点重合）、+Y/-Y=行星本地系两极投影。用于校准指北针方向。");
            PowerDisplayEnable = cfg.Bind(
                "电力显示/PowerDisplay",
                "启用电力显示",
                true,
                "开启后在左下角小地图（星球卡片）的左下角显示当前星球的实时电力数据：发电性能（青色，同统计面板）/ 实时耗电（橙色，电网当下实际送达的耗电）。默认快捷键（Alt+M）与指北针同开同关，也可在工具窗口「快捷键修改」页单独开关。");
            PowerTimeLevel = cfg.Bind(
                "电力显示/PowerDisplay",
                "统计时间档",
                0,
                "收藏夹行的统计时间档：0=1分钟，1=10分钟，2=1小时，3=10小时，4=100小时，5=总计。显示中的时间选项卡可即时切换并写回本 cfg。（统计范围已改为与游戏统计面板的选项动态同步，不再走本 cfg）");
            ToolboxButtonEnable = cfg.Bind(
                "工具箱按钮/ToolboxButton",
                "启用工具箱按钮",
                true,
                "在星球卡片右侧边缘（季节倒计时文字旁）显示一个圆形「妙」字按钮（风格同卡片圆形图标），点击即可开关工具箱窗口（与 Alt+5 等效）。");
            HoverBuildHotkey = cfg.Bind(
                "悬浮传送带/HoverBuild",
                "快捷键",
                HbbDefaultHotkey,
                "手持传送带悬停另一格传送带时触发：弹出窗口输入 Z 偏移（格，可正负），在悬停带上生成一格手持同等级的悬浮传送带，完全免料。格式同上。示例：LeftAlt + V");
            BeltCutEnable = cfg.Bind(
                "切割/BeltCut",
                "启用传送带切割",
                true,
                "开启后将鼠标悬停在传送带上按快捷键，即可断开该传送带与前后两段的连接（物品在此堆积，前后两截独立运转）。游戏内按快捷键触发（默认 Alt+X），可在工具窗口「快捷键修改」页修改快捷键或开关。");
            BeltCutHotkey = cfg.Bind(
                "切割/BeltCut",
                "快捷键",
                BcDefaultHotkey,
                "切割悬停传送带的快捷键。格式同上。示例：LeftAlt + X");
            BeltCutCfgVersion = cfg.Bind(
                "切割/BeltCut",
                "配置版本",
                0,
                "内部迁移标记，不需要手动改。");
            // 迁移 v1：传送带切割默认开启（只做一次）。
            if (BeltCutCfgVersion.Value < 1)
            {
                // Whenever the marker is below 1, the switch is set on regardless of its stored
                // value, and the marker is then raised. Later starts skip this block, so a user
                // who turns the cutter off afterwards keeps that choice.
                BeltCutEnable.Value = true;
                BeltCutCfgVersion.Value = 1;
            }
            BuilderModeEnable = cfg.Bind(
                "建造/Build",
                "建造师模式",
                false,
                "开启后建造免费：开启期间背包数量判定接管为 888（物品不足检查全部放行，背包为空也能建造），实际不消耗、不改动背包物品；底部建造栏数量恒显示 888。关闭后恢复原版背包判定。游戏内可在工具窗口「快捷键修改」页开关。");
            // v1：指北针默认开启一次，之后尊重玩家自行选择。
            if (CompassCfgVersion.Value < 1)
            {
                // Same one-shot pattern as the belt cutter: enable once at marker 0, then respect
                // the stored value from version 1 onward.
                CompassEnable.Value = true;
                CompassCfgVersion.Value = 1;
            }
            // v2：快捷键仍为 Alt+N 时改为 Alt+M；自定义快捷键不动。
            if (CompassCfgVersion.Value < 2)
            {
                // Step 2 rewrites an Alt+N key into Alt+M. The comparison ignores case, so a
                // stored "leftalt + n" also matches. Any other text, including a different key, is
                // left untouched.
                if (CompassHotkey != null && string.Equals(CompassHotkey.Value, CpDefaultHotkey, StringComparison.OrdinalIgnoreCase))
                {
                    CompassHotkey.Value = PdDefaultHotkey;
                }
                CompassCfgVersion.Value = 2;
            }
            // v3：指北针与统计信息拆为各自的快捷键，指北针仍为默认或历史值时统一回 "LeftAlt + N"；
            // 不动用户自定义的快捷键。
            if (CompassCfgVersion.Value < 3)
            {
                // Trace for a file at version 0 with the default key: step 2 turns "LeftAlt + N"
                // into "LeftAlt + M", and step 3 turns it back into "LeftAlt + N", so the net
                // result is no change. A file already at version 2 holding Alt+M gets Alt+N. A
                // custom key such as "LeftAlt + K" survives all three steps.
                if (CompassHotkey != null)
                {
                    if (string.Equals(CompassHotkey.Value, PdDefaultHotkey, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(CompassHotkey.Value, CpDefaultHotkey, StringComparison.OrdinalIgnoreCase))
                    {
                        CompassHotkey.Value = CpDefaultHotkey;
                    }
                }
                CompassCfgVersion.Value = 3;
            }
            // Each sibling feature receives the same ConfigFile, so their entries land in the same
            // cfg as the sections bound above.
            VeinBurierFeature.Init(cfg);
            InserterAdvance.Init(cfg);
            InstantBuildFeature.Init(cfg);
            // cfg 被手动改动时弹提示（快捷键切换期间由 _suppressTip 跳过）
            NoCollideEnable.SettingChanged += OnEnableSettingChanged;
            // Writes made inside a _suppressTip window skip this tip. Other writes, such as an
            // edited cfg being reloaded, show it. The hotkey paths use the window and pop their
            // own text instead.
            HideEnable.SettingChanged += OnEnableSettingChanged;
            BuilderModeEnable.SettingChanged += OnEnableSettingChanged;
            // Runs last so the parsed pairs reflect the values that survived binding and
            // migration.
            ParseHotkeys();
        }

        /// <summary>工具窗口「快捷键修改」页分拣器伸入的读写入口。</summary>
        internal static bool InserterAdvanceOn
        {
            // Reports false while the sibling feature's entry is not yet bound, so the tool window
            // can read it before Init.
            get { return InserterAdvance.Enable != null && InserterAdvance.Enable.Value; }
        }
        internal static void SetInserterAdvance(bool value)
        {
            try
            {
                // Returns early when the entry is missing or already holds the value, so repeated
                // UI calls neither save nor pop a tip. The tip shows the configured hotkey text,
                // or LeftCtrl when the hotkey entry is absent.
                if (InserterAdvance.Enable == null || InserterAdvance.Enable.Value == value) return;
                InserterAdvance.Enable.Value = value;
                SaveQuiet();
                string msg = value ? L10n.T("分拣器伸入：已开启（连建筑时按住 " + (InserterAdvance.Hotkey != null ? InserterAdvance.Hotkey.Value : "LeftCtrl") + " 生效）", "Sorter advance: ON (hold " + (InserterAdvance.Hotkey != null ? InserterAdvance.Hotkey.Value : "LeftCtrl") + " while connecting)")
                                   : L10n.T("分拣器伸入：已关闭", "Sorter advance: OFF");
                try { UIRealtimeTip.Popup(msg); } catch { }
            }
            catch { }
        }

        /// <summary>无碰撞摆放 / 隐藏建筑 / 建造师模式 的 cfg 改动提示（_suppressTip 期间跳过）。</summary>
        private static void OnEnableSettingChanged(object sender, EventArgs e)
        {
            // The ConfigEntry setter raises SettingChanged synchronously, so a _suppressTip value
            // set by the caller around that setter is still true here.
            if (_suppressTip) return;
            try
            {
                ConfigEntry<bool> ce = sender as ConfigEntry<bool>;
                if (ce == null) return;
                string msg;
                // Any sender other than NoCollideEnable or BuilderModeEnable is treated as the
                // hide switch. That matches the three subscriptions made in Init; subscribing a
                // fourth entry would also show the hide text.
                if (ce == NoCollideEnable) msg = NoCollideTipText();
                else if (ce == BuilderModeEnable) msg = BuilderModeTipText();   // 建造师模式
                else msg = HideTipText();
                try { UIRealtimeTip.Popup(msg); } catch { }
            }
            catch { }
        }

        // 隐藏建筑三态：0=隐藏建筑（HideEnable=true）、1=隐藏爪子+建筑（HideAlsoInserter=true）、2=显示全部（HideEnable=false）。
        internal static string[] HideModeLabels
        {
            // Builds a new array on every read. Its order must match the HideModeIndex values 0,
            // 1, 2, and TickKeys uses its Length (3) as the cycle modulus.
            get
            {
                if (!L10n.IsChinese)
                    return new string[] { "Hide buildings", "Hide sorters", "Show all" };
                return new string[] { "隐藏建筑", "隐藏爪子", "显示全部" };
            }
        }
        /// <summary>无碰撞摆放的本地化反馈：无碰撞【开】/无碰撞【关】。</summary>
        private static string NoCollideTipText()
        {
            bool on = NoCollideEnable != null && NoCollideEnable.Value;
            if (!L10n.IsChinese) return on ? "No collision [ON]" : "No collision [OFF]";
            return on ? "无碰撞【开】" : "无碰撞【关】";
        }
        /// <summary>建造师模式的本地化反馈（【开启】/【关闭】）。</summary>
        private static string BuilderModeTipText()
        {
            bool on = BuilderModeEnable != null && BuilderModeEnable.Value;
            if (!L10n.IsChinese) return on ? "Builder mode [ON]" : "Builder mode [OFF]";
            return on ? "建造师模式【开启】" : "建造师模式【关闭】";
        }
        /// <summary>按 cfg 推导当前所处模式下标（0/1/2）。</summary>
        internal static int HideModeIndex()
        {
            // A missing HideAlsoInserter entry counts as off, so mode 1 is reachable only when
            // both entries exist and are true.
            if (HideEnable == null || !HideEnable.Value) return 2;      // 显示全部
            if (HideAlsoInserter == null || !HideAlsoInserter.Value) return 0; // 隐藏建筑
            return 1;                                                    // 隐藏爪子（含建筑）
        }

        /// <summary>隐藏建筑当前模式的本地化反馈。</summary>
        private static string HideTipText()
        {
            int m = HideModeIndex();
            // Defensive clamp: an index outside the label array falls back to the first label
            // instead of throwing.
            if (m < 0 || m >= HideModeLabels.Length) m = 0;
            string label = HideModeLabels[m];
            if (!L10n.IsChinese) return "[" + label + "]";
            return "【" + label + "】";
        }

        /// <summary>
        /// Makes TickKeys write its startup log line once per session; nothing in this class resets
        /// it.
        /// </summary>
        private static bool _tickLogged;

        // ───── 建造师模式 ─────
        // 开启期间背包数量判定读视图值 888，实际不消耗、不改动背包物品。

        internal const string BuilderBarCountText = "888"; // 底部建造栏数量始终显示 888
        /// <summary>
        /// Count used while builder mode is on. The bar text and the count are separate constants,
        /// one a display string and one an integer.
        /// </summary>
        internal const int BuilderTakeOverCount = 888;       // 背包视图值

        /// <summary>是否为「玩家背包」容器（满足任一即视为背包）：
        /// ① 等于玩家自身背包（player.package）；
        /// ② 当前建造工具的临时背包（BuildTool.tmpPackage）。</summary>
        internal static bool IsPlayerPackage(StorageComponent storage)
        {
            // Matches by object identity only: a storage counts when it is the very same object as
            // the main player's package or as the active build tool's tmpPackage. Any exception,
            // including one from the field accessor, yields false instead of propagating.
            try
            {
                if (storage == null) return false;
                if (GameMain.data == null || GameMain.data.mainPlayer == null) return false;
                Player player = GameMain.data.mainPlayer;
                if (player.package == storage) return true;
                try
                {
                    PlayerController pc = player.controller;
                    if (pc != null && pc.actionBuild != null)
                    {
                        BuildTool tool = pc.actionBuild.activeTool;
                        if (tool != null)
                        {
                            // The accessor can be null when the tmpPackage field lookup failed. In
                            // that case only the player.package comparison can succeed.
                            AccessTools.FieldRef<BuildTool, StorageComponent> rf = TmpPackageRef;
                            if (rf != null && rf.Invoke(tool) == storage) return true;
                        }
                    }
                }
                catch { }
                return false;
            }
            catch { return false; }
        }

        private static AccessTools.FieldRef<BuildTool, StorageComponent> _tmpPackageRef;
        /// <summary>
        /// _tmpRefInit is raised before the lookup. A failed lookup is therefore attempted once,
        /// and the accessor stays null for the rest of the session instead of being retried on
        /// every call.
        /// </summary>
        private static bool _tmpRefInit;
        private static AccessTools.FieldRef<BuildTool, StorageComponent> TmpPackageRef
        {
            get
            {
                if (!_tmpRefInit)
                {
                    _tmpRefInit = true;
                    try { _tmpPackageRef = AccessTools.FieldRefAccess<BuildTool, StorageComponent>("tmpPackage"); }
                    catch { _tmpPackageRef = null; }
                }
                return _tmpPackageRef;
            }
        }

        // ───── DeliverySlotsTweaks 兼容 ─────
        // 装有 DeliverySlotsTweaks 时，它替换了建造路径上的 GetItemCount / TakeItem / TakeTailItems，
        // 这里运行时查找 DeliverySlotsTweaks.DeliveryPackagePatch，给这三个静态方法挂上前缀，让建造师模式仍然生效。
        // 未安装时类型查不到，直接跳过。
        internal static Harmony DstCompatHarmony;
        /// <summary>
        /// Set true both after patching and when giving up, so it means "stop trying" rather than
        /// "hooked".
        /// </summary>
        private static bool _dstMounted;
        /// <summary>
        /// Earliest unscaled time for the next attempt. It starts at 0, so the first eligible call
        /// tries immediately.
        /// </summary>
        private static float _dstNextTryAt;
        /// <summary>
        /// -1 marks that no attempt has happened yet. The first attempt stores its time here, and
        /// the 600-second window is measured from it.
        /// </summary>
        private static float _dstFirstTryAt = -1f; // 首次尝试时间，10 分钟后放弃（用户可能没装 DST）

        /// <summary>
        /// Called from TickKeys every frame while game data exists. It forwards to
        /// TryMountDeliveryCompat, which does its own throttling.
        /// </summary>
        private static void UpdateBuilderFeatures()
        {
            try
            {
                TryMountDeliveryCompat();

                bool on = BuilderModeEnable != null ? BuilderModeEnable.Value : false;
            }
            catch { }
        }

        /// <summary>挂上 DeliverySlotsTweaks 兼容前缀（只挂一次）。两次尝试间隔 2s，10 分钟内查不到即放弃。</summary>
        private static void TryMountDeliveryCompat()
        {
            // Needs DstCompatHarmony to be assigned first. Until then every call returns at once
            // without starting the 600-second clock.
            if (_dstMounted) return;
            if (DstCompatHarmony == null) return;          // 生命周期未就绪
            if (Time.unscaledTime < _dstNextTryAt) return;
            // Timing trace: the first eligible call at time T records T and tries. Later tries run
            // at about T+2, T+4 and so on. The first call after T+600 marks the hook done without
            // patching, so an absent target costs roughly 300 assembly scans in total.
            if (_dstFirstTryAt < 0f) _dstFirstTryAt = Time.unscaledTime;
            else if (Time.unscaledTime - _dstFirstTryAt > 600f) { _dstMounted = true; return; }
            // The next slot is booked before the attempt, so a failing or empty attempt still
            // waits 2 s before the next one.
            _dstNextTryAt = Time.unscaledTime + 2f;
            try
            {
                Type dstType = null;
                // Scans every loaded assembly by full type name, so the target is found whenever
                // its assembly loads within the window. Per-assembly exceptions are swallowed so
                // one bad assembly does not stop the scan.
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        Type t = asm.GetType("DeliverySlotsTweaks.DeliveryPackagePatch", false);
                        if (t != null) { dstType = t; break; }
                    }
                    catch { }
                }
                if (dstType == null) return; // 没装 DST，跳过（不标记成功，10 分钟内继续尝试）

                // Each of the three methods is matched by exact parameter types, with by-ref int
                // standing for the out parameters. A signature mismatch skips only that method,
                // and the logged count shows how many of the three were patched.
                int mounted = 0;
                // GetItemCount(storage, itemId)
                System.Reflection.MethodInfo giM = AccessTools.Method(dstType, "GetItemCount",
                    new Type[] { typeof(StorageComponent), typeof(int) });
                if (giM != null)
                {
                    DstCompatHarmony.Patch(
                        original: giM,
                        prefix: new HarmonyMethod(typeof(Patch_BuilderModeDstGic), "Prefix"));
                    mounted++;
                }
                // TakeItem(storage, itemId, count, out inc)
                System.Reflection.MethodInfo tiM = AccessTools.Method(dstType, "TakeItem",
                    new Type[] { typeof(StorageComponent), typeof(int), typeof(int), typeof(int).MakeByRefType() });
                if (tiM != null)
                {
                    DstCompatHarmony.Patch(
                        original: tiM,
                        prefix: new HarmonyMethod(typeof(Patch_BuilderModeDstTakeItem), "Prefix"));
                    mounted++;
                }
                // TakeTailItems(storage, out itemId, out count, out inc, includeSilo)
                System.Reflection.MethodInfo ttiM = AccessTools.Method(dstType, "TakeTailItems",
                    new Type[] { typeof(StorageComponent), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(bool) });
                if (ttiM != null)
                {
                    DstCompatHarmony.Patch(
                        original: ttiM,
                        prefix: new HarmonyMethod(typeof(Patch_BuilderModeDstTakeTailItems), "Prefix"));
                    mounted++;
                }

                // Marked done even when the count is 0, so a found type with no matching
                // signatures is not rescanned.
                _dstMounted = true;
                BlueprintOffsetPlugin.LogToolbox("[BF] 检测到 DeliverySlotsTweaks，建造师模式已接管其 GetItemCount/TakeItem/TakeTailItems 静态替换（" + mounted + " 个）——点击建造栏不再误报物品不足。");
            }
            catch (Exception ex)
            {
                // A patch failure also ends the attempts, so the warning is logged once instead of
                // every 2 s.
                _dstMounted = true; // 兼容失败不影响其它，避免反复报错刷屏
                BlueprintOffsetPlugin.LogToolboxWarning("[BF] DeliverySlotsTweaks 兼容补丁挂载失败（不影响其它功能）：" + ex.Message);
            }
        }

        // ───── 机甲无碰撞：随「无碰撞摆放」开关联动 ─────
        private static bool _mechaApplied;
        private static float _mechaRetryAt;
        private static readonly List<int> MechaAppliedLayers = new List<int>();

        /// <summary>开关变化时对玩家碰撞体所在层与建筑实心层（12）切换 IgnoreLayerCollision，并同步 ColliderPool 的启停。</summary>
        private static void UpdateMechaCollision()
        {
            try
            {
                // Called every frame. When the applied state already matches the switch, it only
                // re-asserts the ColliderPool state. Otherwise it retries at most every 0.5 s
                // until the player controller and its rigidbody exist, then toggles the layer
                // pairs.
                bool want = NoCollideEnable != null && NoCollideEnable.Value;
                if (_mechaApplied == want)
                {
                    ApplyColliderPoolState(want);
                    return;
                }
                if (Time.unscaledTime < _mechaRetryAt) return;
                _mechaRetryAt = Time.unscaledTime + 0.5f;
                if (GameMain.data == null || GameMain.data.mainPlayer == null) return;
                Player player = GameMain.data.mainPlayer;
                if (player.controller == null || player.controller.rigid == null) return;
                if (want)
                {
                    // Layers are gathered only when turning on, including colliders on inactive
                    // children. Turning off reuses the list from the last turn-on, so exactly the
                    // same layer pairs get collision back.
                    MechaAppliedLayers.Clear();
                    foreach (Collider col in player.controller.GetComponentsInChildren<Collider>(true))
                    {
                        int layer = col.gameObject.layer;
                        if (!MechaAppliedLayers.Contains(layer)) MechaAppliedLayers.Add(layer);
                    }
                    // If the controller has no colliders at all, the rigidbody's own layer is
                    // used, so the list is never empty when the pairs are applied.
                    if (MechaAppliedLayers.Count == 0)
                    {
                        int rigidLayer = player.controller.rigid.gameObject.layer;
                        if (!MechaAppliedLayers.Contains(rigidLayer)) MechaAppliedLayers.Add(rigidLayer);
                    }
                }
                // Physics.IgnoreLayerCollision changes the global layer matrix, so every object on
                // these layers stops colliding with layer 12, not only the player.
                for (int i = 0; i < MechaAppliedLayers.Count; i++)
                    Physics.IgnoreLayerCollision(MechaAppliedLayers[i], 12, want);   // 12 = 建筑实心层
                // Recorded only after the layer matrix was written. A missing player leaves it
                // unchanged, and the next retry tries again.
                _mechaApplied = want;
                ApplyColliderPoolState(want);
                BlueprintOffsetPlugin.LogToolbox("[BF] 机甲无碰撞=" + (want ? "开" : "关") + "（玩家碰撞体层=[" + string.Join(",", MechaAppliedLayers) + "] ↔ 建筑实心层=12；ColliderPool 宿主=" + (want ? "关" : "开") + "）");
            }
            catch { }
        }

        /// <summary>无碰撞开启时停用 ColliderPool 宿主物体，关闭时恢复。</summary>
        private static void ApplyColliderPoolState(bool want)
        {
            try
            {
                // Keeps the pool host active exactly when no-collision is off. SetActive(!want) is
                // called only when activeSelf equals want, which means the two disagree, so a
                // matching state costs one property read per frame.
                ColliderPool pool = ColliderPool.instance;
                if (pool == null || pool.gameObject == null) return;
                if (pool.gameObject.activeSelf == want) pool.gameObject.SetActive(!want);
            }
            catch { }
        }

        // 主键 + 显式必需修饰键（如 LeftAlt/LeftControl/LeftShift）
        internal static KeyCode ncMain = KeyCode.W;
        /// <summary>
        /// The initial values equal the default combinations, so the hotkeys work before
        /// ParseHotkeys runs. ParseHotkeys replaces each pair as a whole, and every branch assigns
        /// a non-null modifier array.
        /// </summary>
        internal static KeyCode[] ncMods = new[] { KeyCode.LeftAlt };
        internal static KeyCode hbMain = KeyCode.A;
        internal static KeyCode[] hbMods = new[] { KeyCode.LeftAlt };
        internal static KeyCode cpMain = KeyCode.N;
        internal static KeyCode[] cpMods = new[] { KeyCode.LeftAlt };
        internal static KeyCode pdMain = KeyCode.M;
        internal static KeyCode[] pdMods = new[] { KeyCode.LeftAlt };
        internal static KeyCode bcMain = KeyCode.X;
        internal static KeyCode[] bcMods = new[] { KeyCode.LeftAlt };
        internal static KeyCode hbbMain = KeyCode.V;
        internal static KeyCode[] hbbMods = new[] { KeyCode.LeftAlt };
        /// <summary>
        /// Raised only for the duration of a ConfigEntry write and cleared in finally, so an
        /// exception in a SettingChanged subscriber cannot leave the tips muted.
        /// </summary>
        private static bool _suppressTip;

        /// <summary>
        /// Default hotkey texts in the "Mod + Key" form given to HotkeyHub. The compass migration
        /// compares stored values with CpDefaultHotkey and PdDefaultHotkey, so changing these
        /// strings changes which stored values count as defaults.
        /// </summary>
        private const string NcDefaultHotkey = "LeftAlt + W";
        private const string HbDefaultHotkey = "LeftAlt + A";
        private const string CpDefaultHotkey = "LeftAlt + N";
        private const string PdDefaultHotkey = "LeftAlt + M";
        private const string BcDefaultHotkey = "LeftAlt + X";
        private const string HbbDefaultHotkey = "LeftAlt + V";

        /// <summary>
        /// Each slot is handled the same way. A successful HotkeyHub.TryParse replaces the pair. A
        /// failed parse, including one on a null entry, restores the hard-coded Alt+letter default
        /// instead of keeping the previous combo.
        /// </summary>
        internal static void ParseHotkeys()
        {
            KeyCode m; KeyCode[] mods;

            // 无碰撞摆放快捷键
            if (HotkeyHub.TryParse(NoCollideHotkey != null ? NoCollideHotkey.Value : null, out m, out mods))
            {
                ncMain = m;
                // A null modifier array from the parser becomes an empty array, so KeyDownWithMods
                // never receives null.
                ncMods = mods ?? new KeyCode[0];
            }
            else
            {
                ncMain = KeyCode.W;
                ncMods = new[] { KeyCode.LeftAlt };
            }
            // 隐藏建筑模型快捷键
            if (HotkeyHub.TryParse(HideHotkey != null ? HideHotkey.Value : null, out m, out mods))
            {
                hbMain = m;
                hbMods = mods ?? new KeyCode[0];
            }
            else
            {
                hbMain = KeyCode.A;
                hbMods = new[] { KeyCode.LeftAlt };
            }
            // 星球指北针（独立快捷键，默认 Alt+N）
            if (HotkeyHub.TryParse(CompassHotkey != null ? CompassHotkey.Value : null, out m, out mods))
            {
                cpMain = m;
                cpMods = mods ?? new KeyCode[0];
            }
            else
            {
                cpMain = KeyCode.N;
                cpMods = new[] { KeyCode.LeftAlt };
            }
            // 星球统计信息显示（独立快捷键，默认 Alt+M）
            if (HotkeyHub.TryParse(PowerDisplayHotkey != null ? PowerDisplayHotkey.Value : null, out m, out mods))
            {
                pdMain = m;
                pdMods = mods ?? new KeyCode[0];
            }
            else
            {
                pdMain = KeyCode.M;
                pdMods = new[] { KeyCode.LeftAlt };
            }
            // 传送带切割（默认 Alt+X）
            if (HotkeyHub.TryParse(BeltCutHotkey != null ? BeltCutHotkey.Value : null, out m, out mods))
            {
                bcMain = m;
                bcMods = mods ?? new KeyCode[0];
            }
            else
            {
                bcMain = KeyCode.X;
                bcMods = new[] { KeyCode.LeftAlt };
            }
            // 悬浮传送带（默认 Alt+V）
            if (HotkeyHub.TryParse(HoverBuildHotkey != null ? HoverBuildHotkey.Value : null, out m, out mods))
            {
                hbbMain = m;
                hbbMods = mods ?? new KeyCode[0];
            }
            else
            {
                hbbMain = KeyCode.V;
                hbbMods = new[] { KeyCode.LeftAlt };
            }
        }

        // 每帧调用：监听快捷键翻转开关并写回 cfg。
        internal static void TickKeys()
        {
            // Logs the current combos and switch states once, at the first tick.
            if (!_tickLogged)
            {
                _tickLogged = true;
                try
                {
                    BlueprintOffsetPlugin.LogToolbox(
                        "BuildFeatures 快捷键监听已启动：无碰撞摆放=" + GetHotkeyText(0)
                        + "【" + (NoCollideEnable != null && NoCollideEnable.Value ? "开" : "关") + "】；隐藏建筑模型=" + GetHotkeyText(1)
                        + "【" + (HideEnable != null && HideEnable.Value ? "开" : "关") + "】；星球指北针=" + GetHotkeyText(2)
                        + "【" + (CompassEnable != null && CompassEnable.Value ? "开" : "关") + "】");
                }
                catch { }
            }

            try
            {
                // 快捷键监听仅在玩家已进入存档时生效。
                try { if (GameMain.data == null) return; } catch { }           // 尚未进存档则不监听
                // Collision sync and the mount attempt run before key handling, so a no-collision
                // toggle made this frame reaches the physics layers on the next frame's call.
                UpdateMechaCollision();  // 机甲无碰撞随开关联动

                UpdateBuilderFeatures(); // 建造师模式：挂 DST 兼容前缀（未装 DST 自动跳过）
                // 无碰撞摆放（默认 Alt+W）
                if (NoCollideEnable != null && KeyDownWithMods(ncMain, ncMods))
                {
                    // Pattern shared by the toggle hotkeys: compute the new value, write it inside
                    // a _suppressTip window, request a save, then pop this method's own tip and
                    // log. Each combo is checked independently, so several can fire in the same
                    // frame.
                    bool nv = !NoCollideEnable.Value;
                    _suppressTip = true;
                    try { NoCollideEnable.Value = nv; } finally { _suppressTip = false; }
                    SaveQuiet();
                    string nc = NoCollideTipText();
                    try { UIRealtimeTip.Popup(nc); } catch { }
                    BlueprintOffsetPlugin.LogToolbox(
                        "[BF] 无碰撞摆放切换为 " + (nv ? "开" : "关"));
                }
                // 隐藏建筑显示（默认 Alt+A，循环切换 3 个模式）
                if (HideEnable != null && KeyDownWithMods(hbMain, hbMods))
                {
                    // Cycle trace: show all (2) becomes (2+1)%3 = 0, hide buildings; 0 becomes 1,
                    // hide sorters; 1 becomes 2, show all again.
                    int nextMode = (HideModeIndex() + 1) % HideModeLabels.Length;
                    _suppressTip = true;
                    try
                    {
                        // HideEnable is true for modes 0 and 1, and HideAlsoInserter is true only
                        // for mode 1. Both are written in one suppressed window, so no tip appears
                        // for the intermediate state between the two writes.
                        HideEnable.Value = !(nextMode == 2);
                        if (HideAlsoInserter != null) HideAlsoInserter.Value = nextMode == 1;
                    }
                    finally { _suppressTip = false; }
                    SaveQuiet();
                    string hb = HideTipText();
                    try { UIRealtimeTip.Popup(hb); } catch { }
                    BlueprintOffsetPlugin.LogToolbox(
                        "[BF] 隐藏建筑模型切换为 " + HideModeLabels[nextMode]);
                }
                // 星球指北针显示（默认 Alt+N）
                if (CompassEnable != null && KeyDownWithMods(cpMain, cpMods))
                {
                    // Compass toggle: same suppress, save and tip pattern, with a compass-specific
                    // tip instead of the shared handler's text.
                    bool cv = !CompassEnable.Value;
                    _suppressTip = true;
                    try { CompassEnable.Value = cv; } finally { _suppressTip = false; }
                    SaveQuiet();
                    string ncm = cv ? L10n.T("星球指北针：已开启", "Planet compass: ON")
                                   : L10n.T("星球指北针：已关闭", "Planet compass: OFF");
                    try { UIRealtimeTip.Popup(ncm); } catch { }
                    BlueprintOffsetPlugin.LogToolbox(
                        "[BF] 指北针切换为 " + (cv ? "开" : "关"));
                }
                // 星球统计信息显示（默认 Alt+M）
                if (PowerDisplayEnable != null && KeyDownWithMods(pdMain, pdMods))
                {
                    // The statistics overlay switch has no SettingChanged subscription in Init;
                    // suppression here only matters if something else subscribes.
                    bool pv = !PowerDisplayEnable.Value;
                    _suppressTip = true;
                    try { PowerDisplayEnable.Value = pv; } finally { _suppressTip = false; }
                    SaveQuiet();
                    string npm = pv ? L10n.T("统计信息：开", "Stats overlay: ON")
                                   : L10n.T("统计信息：关", "Stats overlay: OFF");
                    try { UIRealtimeTip.Popup(npm); } catch { }
                    BlueprintOffsetPlugin.LogToolbox(
                        "[BF] 统计信息显示切换为 " + (pv ? "开" : "关"));
                }
                // 传送带切割（默认 Alt+X，悬停传送带直接触发）
                if (BeltCutEnable != null && BeltCutEnable.Value && KeyDownWithMods(bcMain, bcMods))
                {
                    // Unlike the toggles above, this combo does nothing while BeltCutEnable is
                    // off. It performs an action on the hovered belt instead of flipping a switch.
                    TryCutHoveredBelt();
                }
                // Runs inside the same try, so an exception thrown earlier in this tick skips it
                // for that frame.
                VeinBurierFeature.Tick();
            }
            catch { }
        }


        /// <summary>建造师模式当前开关（UI/判定共用）。</summary>
        internal static bool BuilderModeOn { get { return BuilderModeEnable != null && BuilderModeEnable.Value; } }

        /// <summary>
        /// Changes only the inserter flag. With HideEnable off the mode index stays 2, so the tip
        /// then shows the show-all label.
        /// </summary>
        internal static void SetHideAlsoInserter(bool value)
        {
            try
            {
                if (HideAlsoInserter == null) return;
                if (HideAlsoInserter.Value == value) return;
                _suppressTip = true;
                try { HideAlsoInserter.Value = value; } finally { _suppressTip = false; }
                SaveQuiet();
                string ht = HideTipText();
                try { UIRealtimeTip.Popup(ht); } catch { }
            }
            catch { }
        }
        /// <summary>
        /// This entry has no tip subscription, so it is written without _suppressTip and this
        /// method's own tip is the only one shown.
        /// </summary>
        internal static void SetBeltKeepHeight(bool value)
        {
            try
            {
                if (BeltKeepHeightEnable == null || BeltKeepHeightEnable.Value == value) return;
                BeltKeepHeightEnable.Value = value;
                SaveQuiet();
                string btmsg = value ? L10n.T("保持传送带高度：已开启（拉带时按住 Shift）", "Belt keep-height: ON (hold Shift while dragging belts)")
                                     : L10n.T("保持传送带高度：已关闭", "Belt keep-height: OFF");
                try { UIRealtimeTip.Popup(btmsg); } catch { }
            }
            catch { }
        }
        /// <summary>
        /// Same guard as the other setters: no write, save or tip when the value already matches.
        /// </summary>
        internal static void SetCompassEnable(bool value)
        {
            try
            {
                if (CompassEnable == null || CompassEnable.Value == value) return;
                _suppressTip = true;
                try { CompassEnable.Value = value; } finally { _suppressTip = false; }
                SaveQuiet();
                string m = value ? L10n.T("星球指北针：已开启", "Planet compass: ON")
                                 : L10n.T("星球指北针：已关闭", "Planet compass: OFF");
                try { UIRealtimeTip.Popup(m); } catch { }
            }
            catch { }
        }
        /// <summary>统计信息显示开关（窗口 UI，弹本地化提示）。</summary>
        internal static void SetPowerDisplay(bool value)
        {
            // Called from the tool window. It uses the same guard and suppression pattern as the
            // compass setter.
            try
            {
                if (PowerDisplayEnable == null || PowerDisplayEnable.Value == value) return;
                _suppressTip = true;
                try { PowerDisplayEnable.Value = value; } finally { _suppressTip = false; }
                SaveQuiet();
                string m = value ? L10n.T("星球电力显示：已开启", "Stats overlay: ON")
                                 : L10n.T("星球电力显示：已关闭", "Stats overlay: OFF");
                try { UIRealtimeTip.Popup(m); } catch { }
            }
            catch { }
        }
        /// <summary>传送带切割开关（窗口 UI）。</summary>
        internal static void SetBeltCutEnable(bool value)
        {
            // The cutter switch has no tip subscription either, so its value is written directly.
            try
            {
                if (BeltCutEnable == null || BeltCutEnable.Value == value) return;
                BeltCutEnable.Value = value;
                SaveQuiet();
                string m = value ? L10n.T("传送带切割：已开启", "Belt cutter: ON")
                                 : L10n.T("传送带切割：已关闭", "Belt cutter: OFF");
                try { UIRealtimeTip.Popup(m); } catch { }
            }
            catch { }
        }

        /// <summary>建造师模式开关（窗口 UI）。</summary>
        internal static void SetBuilderMode(bool value)
        {
            // BuilderModeEnable is subscribed to OnEnableSettingChanged, so the write is made
            // inside a _suppressTip window and only this method's tip is shown.
            try
            {
                if (BuilderModeEnable == null || BuilderModeEnable.Value == value) return;
                _suppressTip = true;
                try { BuilderModeEnable.Value = value; } finally { _suppressTip = false; }
                SaveQuiet();
                string m = BuilderModeTipText();
                try { UIRealtimeTip.Popup(m); } catch { }
            }
            catch { }
        }

        /// <summary>主键 + 全部必需修饰键与给定快捷键一致。</summary>
        internal static bool KeyDownWithMods(KeyCode main, KeyCode[] mods)
        {
            // Thin wrapper so every hotkey check goes through HotkeyHub.ComboPressed with the
            // parsed pair.
            return HotkeyHub.ComboPressed(main, mods);
        }

        /// <summary>请求保存配置（调用 SaveRequested）；失败静默。</summary>
        internal static Action SaveRequested;

        /// <summary>
        /// SaveRequested is a delegate assigned from outside this class. Until it is set, toggles
        /// change only the in-memory entries. Exceptions from it are swallowed, so a failed save
        /// never interrupts a hotkey path.
        /// </summary>
        internal static void SaveQuiet()
        {
            try
            {
                if (SaveRequested != null) SaveRequested();
            }
            catch { }
        }

        // ───────────── 快捷键修改支持 ─────────────

        /// <summary>返回 which 槽的当前配置文本（0=无碰撞摆放，1=隐藏建筑模型，2=指北针，4=矿物复方春种，5=悬浮传送带，6=统计信息，其余=传送带切割）。</summary>
        internal static string GetHotkeyText(int which)
        {
            // Slot numbers: 0 no-collision, 1 hide, 2 compass, 4 handled by VeinBurierFeature, 5
            // hover belt, 6 statistics. Slot 3 and any other number fall through to the belt-cut
            // text. The catch path repeats the same mapping with the default constants.
            try
            {
                if (which == 0) return NoCollideHotkey != null ? NoCollideHotkey.Value : NcDefaultHotkey;
                if (which == 1) return HideHotkey != null ? HideHotkey.Value : HbDefaultHotkey;
                if (which == 2) return CompassHotkey != null ? CompassHotkey.Value : CpDefaultHotkey;
                if (which == 4) return VeinBurierFeature.GetHotkeyText();
                if (which == 5) return HoverBuildHotkey != null ? HoverBuildHotkey.Value : HbbDefaultHotkey;
                if (which == 6) return PowerDisplayHotkey != null ? PowerDisplayHotkey.Value : PdDefaultHotkey;
                return BeltCutHotkey != null ? BeltCutHotkey.Value : BcDefaultHotkey;
            }
            catch { }
            if (which == 6) return PdDefaultHotkey;
            if (which == 2) return CpDefaultHotkey;
            if (which == 5) return HbbDefaultHotkey;
            if (which == 1) return HbDefaultHotkey;
            if (which == 0) return NcDefaultHotkey;
            if (which == 4) return VeinBurierFeature.GetHotkeyText();
            return BcDefaultHotkey;
        }

        /// <summary>设置 which 槽快捷键：值变化时写 cfg、重新解析并保存。返回标准化文本，失败返回 null。</summary>
        internal static string TrySetHotkey(int which, KeyCode main, KeyCode[] modifiers)
        {
            try
            {
                // Formatting happens first, so the returned text is always the normalised form.
                // The ordinal comparison means a stored value that differs only in case is still
                // rewritten, unlike the case-insensitive migration checks.
                string txt = HotkeyHub.Format(main, modifiers);
                if (which == 4) return VeinBurierFeature.TrySetHotkey(main, modifiers);
                // Same slot mapping as GetHotkeyText, with every unlisted number, including 3,
                // resolving to the belt-cut entry.
                ConfigEntry<string> ce = which == 0 ? NoCollideHotkey : which == 1 ? HideHotkey
                                       : which == 2 ? CompassHotkey : which == 5 ? HoverBuildHotkey
                                       : which == 6 ? PowerDisplayHotkey : BeltCutHotkey;
                if (ce == null) return null;
                if (!string.Equals(ce.Value, txt, StringComparison.Ordinal))
                {
                    ce.Value = txt;
                    // Reparsed before saving, so the new combo is live from the next TickKeys call
                    // even if the save fails.
                    ParseHotkeys();
                    SaveQuiet();
                }
                return txt;
            }
            catch { return null; }
        }

        // ───────────── 星球指北针 ─────────────
        // 读 UIPlanetGlobe 小地图相机与玩家位置，把本地北极投影到小地图上，画紫色箭头与 N 标记。
        // 「CompassFlip」可反转 180°。

        internal static readonly Color CompassColor = new Color(0.70f, 0.35f, 1f, 1f);     // 紫色（与图标一致）
        /// <summary>
        /// Throttle shared by the globe lookups in the compass and statistics paths, IMGUI and UGUI
        /// alike. Together they search for UIPlanetGlobe at most once per second while it is
        /// missing.
        /// </summary>
        private static float _compassFindAt = -99f;
        private static GUIStyle _compassLabelStyle;
        /// <summary>
        /// Scratch array for GetWorldCorners, reused by every overlay path. Each call overwrites
        /// all four entries before reading them.
        /// </summary>
        private static Vector3[] _compassCorners;
        private static Texture2D _arrowTex;
        /// <summary>
        /// Cached globe shared by all overlay paths. Unity's overloaded null check makes a
        /// destroyed globe compare equal to null, which triggers a new throttled search.
        /// </summary>
        private static UIPlanetGlobe _globe;

        // ───────────── 电力显示 ─────────────
        //   发电性能（青色）= ProductionStatistics.totalGenCapacity（与统计面板同源）。
        //   实时耗电（橙色）= 范围内全部电网 PowerNetwork.energyServed 之和 × 60。
        //   收藏行：统计面板收藏的物品（产出青 / 消耗橙）与击杀（青），按统计时间档取值。

        /// <summary>「发电性能」颜色。</summary>
        internal static readonly Color PowerGenColor = new Color(0.59f, 1f, 1f, 1f);
        /// <summary>耗电橙色。</summary>
        internal static readonly Color PowerConColor = new Color(1f, 0.88f, 0.59f, 1f);
        private static GUIStyle _powerLabelStyle;
        private static float _powerRefreshAt = -99f;
        private static GUIStyle _powerDdStyle;
        private static GUIStyle _powerDdItemStyle;
        private static Texture2D _darkTex;
        /// <summary>
        /// At most one of the two dropdowns is open, because each button opens its own menu and
        /// closes the other. Both flags are shared by the IMGUI and UGUI paths.
        /// </summary>
        private static bool _powerScopeOpen;
        private static bool _powerTimeOpen;
        /// <summary>
        /// Placeholder dropdown texts shown until the first refresh replaces them with localized
        /// text.
        /// </summary>
        private static string _scopeDdText = "统计范围  ▼";
        private static string _timeDdText = "1 分钟  ▼";
        private static string _powerGenText;
        private static string _powerConText;
        private static string _genLineText = "发电 0 W";      // 刷新时预拼，绘制段不再拼接
        private static string _conLineText = "耗电 0 W";
        /// <summary>
        /// The widths are recomputed when this differs from _favTextVersion. Starting at -1
        /// guarantees a measurement on the first draw, since the text version starts at 0.
        /// </summary>
        private static int _favWidthsVersion = -1;             // 收藏行宽度缓存版本（文本变化才重算 CalcSize）
        private static int _favTextVersion;                    // 收藏行文本版本：每次刷新 +1
        internal const float StatsUiScale = 2.0f;
        internal static readonly Color FavProdColor = new Color(0.35f, 0.85f, 1f, 1f);
        internal static readonly Color FavConsColor = new Color(1f, 0.72f, 0.25f, 1f);
        internal static readonly Color FavKillColor = new Color(0.35f, 0.9f, 0.9f, 1f);
        /// <summary>
        /// _favProdWArr and the other width arrays are sized FavMaxItems, while favRows is capped
        /// at FavRowsPerColumn, so both caps must stay in step. FavMaxColumns also sizes
        /// _favColXArr.
        /// </summary>
        private const int FavRowsPerColumn = 15;
        private const int FavMaxColumns = 1;   // 只留一列
        private const int FavMaxItems = 15;
        private const float FavLineH = 38f;
        private const float FavIconSize = 32f;
        private const float FavNumGap = 32f;
        private const float FavColGap = 28f;
        private const int FavTimeLevelCount = 6;
        /// <summary>
        /// One divisor per time level 0..4. Level 5 bypasses this table with divisor 1, which is
        /// why there are five entries for six levels.
        /// </summary>
        private static readonly double[] FavLevelDivisors = { 1.0, 10.0, 60.0, 600.0, 6000.0 };
        /// <summary>
        /// Output lists for the displayed rows, kept index-aligned: entry i of each list describes
        /// row i. Items come first, then kill rows.
        /// </summary>
        private static List<int> _favItemIds = new List<int>(FavMaxItems + 4);
        private static List<Sprite> _favIcons = new List<Sprite>(FavMaxItems + 4);
        private static List<string> _favNames = new List<string>(FavMaxItems + 4);
        private static List<string> _favProdTexts = new List<string>(FavMaxItems + 4);
        private static List<string> _favConsTexts = new List<string>(FavMaxItems + 4);
        private static List<bool> _favKills = new List<bool>(FavMaxItems + 4);
        /// <summary>
        /// Scratch lists for one favourites scan. They are cleared at the start of every refresh
        /// and reused to avoid allocation.
        /// </summary>
        private static List<int> _favScanIds = new List<int>(64);
        private static List<ItemProto> _favScanProtos = new List<ItemProto>(64);
        private static List<double> _favScanProd = new List<double>(64);
        private static List<double> _favScanCons = new List<double>(64);
        private static List<int> _favScopeIdx = new List<int>(64);
        private static List<FactoryProductionStat> _favValidStats = new List<FactoryProductionStat>(64);
        private static List<int> _favOrd = new List<int>(64);
        // ───── 击杀统计 ─────
        private static readonly List<AstroKillStat> _killGroups = new List<AstroKillStat>(16);
        /// <summary>
        /// Kill-scan scratch lists, index-aligned with each other and cleared by CollectKillRows
        /// before each use.
        /// </summary>
        private static readonly List<int> _killScanIds = new List<int>(64);
        private static readonly List<ModelProto> _killScanProtos = new List<ModelProto>(64);
        private static readonly List<double> _killScanRate = new List<double>(64);
        private static readonly List<int> _killOrd = new List<int>(64);
        private static readonly float[] _favProdWArr  = new float[FavMaxItems];
        private static readonly float[] _favConsWArr  = new float[FavMaxItems];
        private static readonly float[] _favRowWArr   = new float[FavMaxItems];
        private static readonly float[] _favColXArr   = new float[FavMaxColumns];
        /// <summary>
        /// _astroNames and _astroValues are parallel: name i is shown for filter value i.
        /// _astroSelIdx points into both, or is -1 when the current filter is not among the values.
        /// </summary>
        private static readonly List<string> _astroNames = new List<string>(16);
        private static readonly List<int> _astroValues = new List<int>(16);
        /// <summary>
        /// Effective filter after the no-planet fallback, stored by RefreshPowerStats.
        /// </summary>
        private static int _astroEff = -1;
        private static int _astroSelIdx = -1;
        private static readonly List<int> _astroScopeIdx = new List<int>(64);
        /// <summary>
        /// Reused for CalcSize so width measurement does not allocate a GUIContent per row.
        /// </summary>
        private static readonly GUIContent _guiContent = new GUIContent();  // CalcSize 复用，避免每次分配
        private static float _tbUGUICheckAt = -99f; // 上次检查工具箱按钮的时间
        /// <summary>
        /// Throttle for fetching the player's gizmo in TryCutHoveredBelt. It is reset to 0 when the
        /// game data object changes.
        /// </summary>
        private static float _gizmoFindAt = -99f;   // 上次查找 PlayerControlGizmo 的时间

        /// <summary>
        /// Runs from an OnGUI callback. It finds the globe, reads the minimap camera's local pose,
        /// and projects a north point on a sphere around the globe body into the camera's 0..1
        /// viewport. That viewport point is mapped onto the minimap's screen box in GUI
        /// coordinates, where a rotated arrow and an N label are drawn.
        /// </summary>
        internal static void OnGUICompass()
        {
            // Returns when UGUI is selected for the compass, so the two paths never draw the
            // compass in the same frame.
            if (UguiHost.UseUgui(UguiHost.Compass)) return;   // UGUI 模式下由 UguiTickCompass 绘制
            try
            {
                if (CompassEnable == null || !CompassEnable.Value) return;
                if (GameMain.localPlanet == null) return;

                if (_globe == null)
                {
                    // 每秒最多查找一次
                    if (Time.unscaledTime < _compassFindAt) return;
                    _compassFindAt = Time.unscaledTime + 1.0f;
                    _globe = UnityEngine.Object.FindObjectOfType<UIPlanetGlobe>();
                    if (_globe == null) return;
                }
                // The compass uses only the planet minimap. Unlike the statistics panel, it does
                // not fall back to the space minimap.
                RawImage minimap = _globe.minimap;
                UIMinimap3DControl mc = _globe.minimapControl;
                if (minimap == null || !minimap.enabled || mc == null || mc.cam == null || mc.globeBodyRenderer == null) return;
                if (!minimap.gameObject.activeInHierarchy) return;

                // 只读小地图相机的 localPosition / localRotation
                Transform camTr = mc.cam.transform;
                Vector3 camLocal = camTr.localPosition;
                Quaternion camLocalRot = camTr.localRotation;
                Vector3 bodyLocal = mc.globeBodyRenderer.transform.localPosition;

                Player mp = (GameMain.data != null && GameMain.data.mainPlayer != null) ? GameMain.data.mainPlayer : null;
                if (mp == null) return;
                // R is the player's distance from the origin in minimap units, so the north marker
                // sits on a sphere of the player's radius. R below 0.01 is replaced by 0.5 to keep
                // the marker away from the centre.
                Vector3 pLocal = mp.position * (float)mc.scaleRatio;
                float R = pLocal.magnitude;
                if (R < 0.01f) R = 0.5f;                                           // 玩家贴近星心极端保护

                // 北极方向：朝相机一侧直接用，背向相机时投影到视平面上
                Vector3 upPreferLocal = Vector3.up;
                if (CompassFlip != null && CompassFlip.Value) upPreferLocal = -upPreferLocal;

                // If the preferred pole faces the camera (positive dot product with the
                // body-to-camera direction), it is used as is. Otherwise it is projected onto the
                // plane facing the camera, which puts it on the visible rim. When the pole points
                // straight away from the camera, the projection is near zero and nothing is drawn.
                Vector3 toCamTarget = (camLocal - bodyLocal).normalized;
                Vector3 upL;
                if (Vector3.Dot(upPreferLocal, toCamTarget) > 0f) {
                    upL = upPreferLocal;
                } else {
                    Vector3 planeNormal = -toCamTarget;
                    Vector3 f = upPreferLocal - planeNormal * Vector3.Dot(upPreferLocal, planeNormal);  // ProjectOnPlane
                    if (f.sqrMagnitude < 1e-6f) return;
                    upL = f.normalized;
                }

                Vector2 nT, pL;
                // nT is the north point and pL the player point, both as 0..1 viewport
                // coordinates. pL is drawn only in the debug overlay.
                ProjectMinimapLocal(bodyLocal + upL * R, camLocal, camLocalRot, mc.cam.fieldOfView, mc.cam.aspect, out nT);
                ProjectMinimapLocal(pLocal, camLocal, camLocalRot, mc.cam.fieldOfView, mc.cam.aspect, out pL);

                // 小地图在屏幕上的包围盒（GUI 坐标 y 向下）
                RectTransform mapRt = minimap.rectTransform;
                // Screen-space bounding box of the minimap's four world corners, taken with the
                // canvas camera (null for overlay canvases, which RectTransformUtility accepts).
                // Screen y grows upward, so GUI positions below are flipped with Screen.height.
                if (_compassCorners == null) _compassCorners = new Vector3[4];
                Vector3[] cs = _compassCorners;
                mapRt.GetWorldCorners(cs);
                Camera uiCam = minimap.canvas != null ? minimap.canvas.worldCamera : null;
                for (int i = 0; i < 4; i++) cs[i] = (Vector3)RectTransformUtility.WorldToScreenPoint(uiCam, cs[i]);
                float minX = Mathf.Min(Mathf.Min(cs[0].x, cs[1].x), Mathf.Min(cs[2].x, cs[3].x));
                float maxX = Mathf.Max(Mathf.Max(cs[0].x, cs[1].x), Mathf.Max(cs[2].x, cs[3].x));
                float minY = Mathf.Min(Mathf.Min(cs[0].y, cs[1].y), Mathf.Min(cs[2].y, cs[3].y));
                float maxY = Mathf.Max(Mathf.Max(cs[0].y, cs[1].y), Mathf.Max(cs[2].y, cs[3].y));
                float mapW = maxX - minX;
                float mapH = maxY - minY;
                if (mapW < 8f || mapH < 8f) return;
                // Example: box minX 100, minY 50, size 200×200, Screen.height 1080, nT (0.5, 0.9).
                // Then N = (200, 1080 − 230) = (200, 850) and C = (200, 1080 − 150) = (200, 930),
                // so dir points up on screen.
                Vector2 C = new Vector2((minX + maxX) * 0.5f, Screen.height - (minY + maxY) * 0.5f);
                Vector2 N = new Vector2(minX + nT.x * mapW, Screen.height - (minY + nT.y * mapH));

                if (_compassLabelStyle == null)
                {
                    _compassLabelStyle = new GUIStyle { fontSize = 16, fontStyle = FontStyle.Bold,
                        alignment = TextAnchor.MiddleCenter };
                    _compassLabelStyle.normal.textColor = CompassColor;
                }

                // 箭头：方向 = 小地图中心 → 北极投影点，画在北极点内侧 12px 处，随视角实时旋转。
                Vector2 dir = N - C;
                // Guards the normalisation: when N lands on the centre, the arrow points right
                // instead of producing NaN.
                if (dir.sqrMagnitude < 1f) dir = Vector2.right;
                dir.Normalize();
                Vector2 arrowEdge = N - dir * 12f;
                Texture2D arrowTex = ArrowTexture();
                Color prevCol = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 1f);   // 保留箭头原色
                if (arrowTex != null) {
                    Matrix4x4 savedMatrix = GUI.matrix;
                    float angA = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
                    // The matrix moves the origin to arrowEdge, rotates by dir's angle, then
                    // shifts by −12,−12 so the 24px texture is centred on arrowEdge. The texture's
                    // tip points along +x, so rotating by the angle of dir aims it at N.
                    // GUI.matrix is restored right after the draw.
                    GUI.matrix = Matrix4x4.TRS(arrowEdge, Quaternion.Euler(0f, 0f, angA), Vector3.one)
                               * Matrix4x4.TRS(new Vector3(-12f, -12f, 0f), Quaternion.identity, Vector3.one);
                    GUI.DrawTexture(new Rect(0f, 0f, 24f, 24f), arrowTex, ScaleMode.StretchToFill);
                    GUI.matrix = savedMatrix;
                }

                // 北极 N 紫标记
                Color prevNCol = _compassLabelStyle.normal.textColor;
                _compassLabelStyle.normal.textColor = CompassColor;
                GUI.Label(new Rect(N.x + 2f, N.y - 9f, 26f, 22f), "N", _compassLabelStyle);
                _compassLabelStyle.normal.textColor = prevNCol;
                GUI.color = prevCol;
                // 调试叠加（CompassDebug 开）：玩家投影点 P 与本地系 ±Y 两极投影。
                if (CompassDebug != null && CompassDebug.Value) {
                    Vector2 P2 = new Vector2(minX + pL.x * mapW, Screen.height - (minY + pL.y * mapH));
                    Color prevDCol = GUI.color;
                    GUI.color = Color.white;
                    GUI.Label(new Rect(P2.x - 8f, P2.y - 9f, 20f, 20f), "P");
                    GUI.color = prevDCol;

                    Vector2 nU, nS;
                    ProjectMinimapLocal(bodyLocal + Vector3.up * R,   camLocal, camLocalRot, mc.cam.fieldOfView, mc.cam.aspect, out nU);
                    ProjectMinimapLocal(bodyLocal + Vector3.down * R, camLocal, camLocalRot, mc.cam.fieldOfView, mc.cam.aspect, out nS);
                    Color prevDCol2 = GUI.color;
                    GUI.color = new Color(0.3f, 1f, 0.3f);
                    GUI.Label(new Rect(minX + nU.x * mapW - 10f,
                        Screen.height - (minY + nU.y * mapH) - 9f, 40f, 20f), "+Y");
                    GUI.color = new Color(1f, 0.6f, 0.2f);
                    GUI.Label(new Rect(minX + nS.x * mapW - 10f,
                        Screen.height - (minY + nS.y * mapH) - 9f, 40f, 20f), "-Y");
                    GUI.color = prevDCol2;

                    // Invariant culture keeps decimal points stable in the debug line whatever the
                    // system locale is.
                    string dbgTxt =
                        string.Format(CultureInfo.InvariantCulture,
                        "P.pos={0}  P.local={1}  cam.local={2}  R={3:F3}  flip={4}",
                        mp.position.ToString("F2"), pLocal.ToString("F3"), camLocal.ToString("F2"), R,
                        CompassFlip != null && CompassFlip.Value);
                    GUI.Label(new Rect(20f, 150f, 1000f, 40f), dbgTxt);
                }
            }
            catch { }
        }

        /// <summary>按小地图相机的 localPosition / localRotation 做透视投影，得到 0..1 的视口坐标；
        /// 点落在相机身后时钳到视口边缘。</summary>
        private static void ProjectMinimapLocal(Vector3 pLocal, Vector3 camLocal, Quaternion camLocalRot,
                                                float fovDeg, float aspect, out Vector2 uv)
        {
            // Builds a camera basis from the rotation (right = up × forward in Unity's left-handed
            // frame), takes depth and lateral offsets, and divides by depth for a pinhole
            // projection. Example: fov 60 gives halfH = tan 30° ≈ 0.577, so a point with py/depth
            // 0.577 maps to uv.y 1 (top edge), 0 maps to 0.5, and anything beyond is clamped into
            // 0..1.
            Vector3 v = pLocal - camLocal;
            Vector3 camFwd = camLocalRot * Vector3.forward;
            Vector3 camUp = camLocalRot * Vector3.up;
            Vector3 camRight = Vector3.Cross(camUp, camFwd);
            if (camRight.sqrMagnitude > 1e-10f) camRight.Normalize();
            float depth = Vector3.Dot(v, camFwd);
            float px = Vector3.Dot(v, camRight);
            float py = Vector3.Dot(v, camUp);
            // Clamping the field of view to 1..170 degrees keeps the tangent finite and positive.
            float halfH = Mathf.Tan(Mathf.Clamp(fovDeg, 1f, 170f) * 0.5f * Mathf.Deg2Rad);
            // Points behind the camera, or nearly on its plane, cannot be divided by depth. Those
            // behind get x 0.5; those within 0.001 in front get the right or left edge by the sign
            // of px; y is 0.5 in both cases.
            if (depth <= 0.001f)
            {
                uv = new Vector2(depth < 0f ? 0.5f : (px >= 0f ? 1f : 0f), 0.5f);   // 落相机身后
                return;
            }
            // The horizontal half-extent is halfH times aspect. Aspect is floored at 0.05 to avoid
            // dividing by zero on a degenerate camera.
            uv.x = Mathf.Clamp01((px / depth) / (halfH * Mathf.Max(0.05f, aspect)) * 0.5f + 0.5f);
            uv.y = Mathf.Clamp01((py / depth) / halfH * 0.5f + 0.5f);
        }

        /// <summary>指北针箭头贴图：首次调用时生成并缓存的 24px 紫色三角（HideAndDontSave）；失败返回 null。</summary>
        private static Texture2D ArrowTexture()
        {
            // Shape trace: columns x < 4 stay clear. At x = 4 the half-height is 9 around row
            // 11.5, so rows 3..20 are filled, and it shrinks linearly to nothing near x = 23. The
            // result is a triangle pointing toward +x, which both compass paths rotate toward N.
            if (_arrowTex != null) return _arrowTex;
            try
            {
                int sz = 24;
                // HideAndDontSave keeps the generated texture out of the hierarchy, out of saves
                // and out of unused-asset unloading, so the cached instance stays valid for the
                // session.
                Texture2D t = new Texture2D(sz, sz, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                const float half = 9f;   // 三角底边半宽
                for (int y = 0; y < sz; y++)
                    for (int x = 0; x < sz; x++)
                    {
                        float along = (x - 4f) / 19f;
                        float halfHeight = (1f - along) * half;
                        bool inside = x >= 4f && Mathf.Abs(y - 11.5f) <= halfHeight;
                        t.SetPixel(x, y, inside ? CompassColor : Color.clear);
                    }
                t.Apply();
                _arrowTex = t;
            }
            catch { _arrowTex = null; }
            return _arrowTex;
        }

        /// <summary>
        /// Levels 0..5 map to the six tab labels. Any other value shows the Total label.
        /// </summary>
        private static string TimeName(int i)
        {
            switch (i)
            {
                case 0: return L10n.T("1 分钟", "1 min");
                case 1: return L10n.T("10 分钟", "10 min");
                case 2: return L10n.T("1 小时", "1 h");
                case 3: return L10n.T("10 小时", "10 h");
                case 4: return L10n.T("100 小时", "100 h");
                default: return L10n.T("总计", "Total");
            }
        }

        private static string FallbackScopeName(int kind)
        {
            switch (kind)
            {
                case 0: return L10n.T("统计全星区", "All galaxy");
                case 1: return L10n.T("当前星球", "Local planet");
                default: return L10n.T("当前星系", "Local system");
            }
        }

        private static System.Reflection.FieldInfo _fiPanelAstroBox;
        /// <summary>
        /// Reads the astroBox field of the statistics window by reflection and caches the
        /// FieldInfo. A failed lookup stays null and is tried again on the next call.
        /// </summary>
        private static UIComboBox GetPanelAstroBox(UIStatisticsWindow win)
        {
            if (win == null) return null;
            try
            {
                if (_fiPanelAstroBox == null)
                    _fiPanelAstroBox = AccessTools.Field(typeof(UIStatisticsWindow), "astroBox");
                return _fiPanelAstroBox != null ? _fiPanelAstroBox.GetValue(win) as UIComboBox : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// IMGUI statistics panel: refreshes the cached text at most every 0.5 s, lays out two
        /// dropdown buttons and the generation/load lines above the minimap, draws favourite rows
        /// below them, and draws any open dropdown last. Selections are written back to the game's
        /// statistics window (scope) or to PowerTimeLevel (time).
        /// </summary>
        internal static void OnGUIPowerDisplay()
        {
            // Same exclusivity as the compass: the UGUI path owns the panel when it is selected.
            if (UguiHost.UseUgui(UguiHost.Power)) return;     // UGUI 模式下由 UguiTickPower 绘制
            try
            {
                if (PowerDisplayEnable == null || !PowerDisplayEnable.Value) return;
                PlanetData planet = GameMain.localPlanet;
                if (GameMain.data == null || GameMain.data.statistics == null
                    || GameMain.data.statistics.production == null) return;

                if (_globe == null)
                {
                    // 每秒最多查找一次，同指北针。
                    if (Time.unscaledTime < _compassFindAt) return;
                    _compassFindAt = Time.unscaledTime + 1.0f;
                    _globe = UnityEngine.Object.FindObjectOfType<UIPlanetGlobe>();
                    if (_globe == null) return;
                }
                // Falls back to the space minimap when the planet minimap is hidden, so the panel
                // also shows while no planet minimap is active.
                RawImage minimap = _globe.minimap;            // 优先普通小地图，否则用太空小地图
                if (minimap == null || !minimap.enabled || !minimap.gameObject.activeInHierarchy)
                    minimap = _globe.spaceMinimap;
                if (minimap == null || !minimap.enabled || !minimap.gameObject.activeInHierarchy) return;

                UIRoot ur = UIRoot.instance;
                UIStatisticsWindow statWin = ur != null && ur.uiGame != null ? ur.uiGame.statWindow : null;
                // Out-of-range stored levels are treated as 0 here and in every other reader.
                int timeLevel = PowerTimeLevel != null ? PowerTimeLevel.Value : 0;
                if (timeLevel < 0 || timeLevel > 5) timeLevel = 0;
                // Throttled internally, so calling it on every OnGUI event costs little between
                // refreshes.
                RefreshPowerStats(planet, statWin, timeLevel);

                // 位置用小地图 RectTransform 世界 4 角的屏幕包围盒。
                RectTransform rt = minimap.rectTransform;
                if (_compassCorners == null) _compassCorners = new Vector3[4];
                Vector3[] c = _compassCorners;
                rt.GetWorldCorners(c);
                Camera cam = minimap.canvas != null ? minimap.canvas.worldCamera : null;
                for (int i = 0; i < 4; i++) c[i] = (Vector3)RectTransformUtility.WorldToScreenPoint(cam, c[i]);
                float minX = Mathf.Min(Mathf.Min(c[0].x, c[1].x), Mathf.Min(c[2].x, c[3].x));
                float maxX = Mathf.Max(Mathf.Max(c[0].x, c[1].x), Mathf.Max(c[2].x, c[3].x));
                float minY = Mathf.Min(Mathf.Min(c[0].y, c[1].y), Mathf.Min(c[2].y, c[3].y));   // 屏幕坐标 y 向上
                float maxY = Mathf.Max(Mathf.Max(c[0].y, c[1].y), Mathf.Max(c[2].y, c[3].y));
                // Draws nothing when the box is under 60px wide, or when its bottom edge is within
                // 60px of the screen top. Screen.height − minY is the distance from the top of the
                // screen to the box's bottom edge.
                if (maxX - minX < 60f || Screen.height - minY < 60f) return;                   // 太小不画

                if (_powerLabelStyle == null)
                {
                    _powerLabelStyle = new GUIStyle
                    {
                        fontSize = 28,
                        fontStyle = FontStyle.Bold,
                        alignment = TextAnchor.MiddleLeft,
                    };
                }
                // Dropdown buttons have null backgrounds in every state, so only their text shows,
                // with a green tint on hover.
                if (_powerDdStyle == null)
                {
                    // 下拉按钮：透明底，仅文字
                    _powerDdStyle = new GUIStyle(GUI.skin.button)
                    {
                        fontSize = 28,
                        fontStyle = FontStyle.Bold,
                        alignment = TextAnchor.MiddleLeft,
                        padding = new RectOffset(0, 0, 0, 0),
                        margin = new RectOffset(0, 0, 0, 0),
                    };
                    _powerDdStyle.normal.background = null;
                    _powerDdStyle.hover.background = null;
                    _powerDdStyle.active.background = null;
                    _powerDdStyle.focused.background = null;
                    _powerDdStyle.normal.textColor = Color.white;
                    _powerDdStyle.hover.textColor = new Color(0.55f, 1f, 0.65f, 1f);
                    _powerDdStyle.active.textColor = Color.white;
                    _powerDdStyle.focused.textColor = Color.white;
                }
                if (_powerDdItemStyle == null)
                {
                    _powerDdItemStyle = new GUIStyle(GUI.skin.button)
                    {
                        fontSize = 26,
                        fontStyle = FontStyle.Bold,
                        alignment = TextAnchor.MiddleLeft,
                        padding = new RectOffset(0, 0, 0, 0),
                        margin = new RectOffset(0, 0, 0, 0),
                    };
                    // Menu items share one 1×1 dark texture. IMGUI tints backgrounds by
                    // GUI.backgroundColor, which is why the loop below sets that colour per item
                    // to mark the selected one.
                    _powerDdItemStyle.normal.background = DarkPanelTex();
                    _powerDdItemStyle.hover.background = DarkPanelTex();
                    _powerDdItemStyle.active.background = DarkPanelTex();
                    _powerDdItemStyle.focused.background = DarkPanelTex();
                    _powerDdItemStyle.normal.textColor = Color.white;
                    _powerDdItemStyle.hover.textColor = new Color(0.85f, 1f, 0.9f, 1f);
                    _powerDdItemStyle.active.textColor = Color.white;
                    _powerDdItemStyle.focused.textColor = Color.white;
                }
                float fx = minX + 8f;                 // 绘制左起：小地图左缘 +8px
                // Trace with Screen.height 1080 and minimap top maxY 400: 1080 − 400 − 8 − 608 =
                // 64. The group is 2×40 + 2×38 = 156 tall, so the floor below lifts groupBottom to
                // 156 and groupY becomes 0.
                float groupBottom = Screen.height - maxY - 8f - 608f;  // 组底：小地图上缘之上（GUI 坐标）
                float lh = FavLineH;          // 每行行高
                float ddH = 40f;          // 下拉按钮高度
                float scopeDdW = 296f;        // 统计范围下拉宽
                float timeDdW = scopeDdW - 60f;        // 统计时间下拉宽（236px）
                float groupH = ddH * 2f + lh * 2f;    // 两个下拉 + 发电/耗电两行
                float groupTotalH = groupH;                // 整组高度
                if (groupBottom < groupTotalH) groupBottom = groupTotalH;   // 屏幕太矮时保底
                float groupY = groupBottom - groupTotalH;

                // timeBtnRect holds the time button on the upper row and is
                // timeDdW wide. scopeBtnRect holds the scope button one row lower, the scope menu
                // opens 4px under it, and the time popup sits directly above the time button.
                Rect timeBtnRect = new Rect(fx, groupY, timeDdW, ddH);
                Rect scopeBtnRect = new Rect(fx, groupY + ddH, scopeDdW, ddH);
                Rect scopeMenuRect = new Rect(scopeBtnRect.x, scopeBtnRect.yMax + 4f, scopeDdW,
                        ddH * Mathf.Max(1, _astroNames.Count) + 8f);
                // Six 40px items plus 10px padding.
                float timePopH = ddH * FavTimeLevelCount + 10f;
                Rect timePopRect = new Rect(timeBtnRect.x, timeBtnRect.y - timePopH, timeDdW, timePopH);
                Color prevBg = GUI.backgroundColor;
                GUI.backgroundColor = Color.white;
                {
                    // 下拉按钮文字（先画 2px 阴影）
                    string bcScopeText = _scopeDdText;
                    string bcTimeText = _timeDdText;
                    Color prevNc = _powerDdStyle.normal.textColor;
                    _powerDdStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
                    // Shadow labels are drawn 2px down-right before the buttons, so the button
                    // text sits on top of its own shadow.
                    GUI.Label(new Rect(scopeBtnRect.x + 2f, scopeBtnRect.y + 2f, scopeDdW, ddH), bcScopeText, _powerDdStyle);
                    GUI.Label(new Rect(timeBtnRect.x + 2f, timeBtnRect.y + 2f, timeDdW, ddH), bcTimeText, _powerDdStyle);
                    _powerDdStyle.normal.textColor = prevNc;
                    // Clicking one dropdown button toggles its menu and closes the other.
                    if (GUI.Button(scopeBtnRect, bcScopeText, _powerDdStyle))
                    { _powerScopeOpen = !_powerScopeOpen; _powerTimeOpen = false; }
                    if (GUI.Button(timeBtnRect, bcTimeText, _powerDdStyle))
                    { _powerTimeOpen = !_powerTimeOpen; _powerScopeOpen = false; }
                    Rect genRect = new Rect(fx, groupBottom - lh * 2f, 400f, lh);
                    Rect conRect = new Rect(fx, groupBottom - lh * 1f, 400f, lh);
                    DrawPowerLine(genRect, _genLineText, PowerGenColor);
                    DrawPowerLine(conRect, _conLineText, PowerConColor);

                    // ── 收藏行 ──
                    int favRows = Mathf.Min(_favItemIds.Count, FavRowsPerColumn);
                    Color prevFavCol = GUI.color;
                    // Widths depend only on the row texts. They are measured only after a refresh
                    // bumps _favTextVersion, and each number is at least 48px. Kill rows have no
                    // consumption column, so their consumption width stays 0.
                    if (_favWidthsVersion != _favTextVersion && _powerLabelStyle != null)
                    {
                        for (int i = 0; i < favRows; i++)
                        {
                            _guiContent.text = _favProdTexts[i];
                            float pw = Mathf.Max(48f, _powerLabelStyle.CalcSize(_guiContent).x);
                            float cw = 0f;
                            if (!_favKills[i])
                            {
                                _guiContent.text = _favConsTexts[i];
                                cw = Mathf.Max(48f, _powerLabelStyle.CalcSize(_guiContent).x);
                            }
                            _favProdWArr[i] = pw;
                            _favConsWArr[i] = cw;
                            // Example: production width 60 and consumption width 70 give a row
                            // width of 32 + 8 + 60 + 32 + 70 = 202px.
                            _favRowWArr[i] = FavIconSize + 8f + pw + (_favKills[i] ? 0f : FavNumGap + cw);
                        }
                        _favWidthsVersion = _favTextVersion;
                    }
                    _favColXArr[0] = fx;                              // 列0左对齐小地图
                    // Each column starts FavColGap to the right of the widest row in the previous
                    // column. With FavMaxColumns at 1 the loop body does not run, and every row
                    // uses column 0 at fx.
                    for (int col = 1; col < FavMaxColumns; col++)
                    {
                        int start = (col - 1) * FavRowsPerColumn;           // 上一列行范围
                        int end = Mathf.Min(start + FavRowsPerColumn, favRows);
                        float colW = 0f;
                        for (int i = start; i < end; i++)
                            if (_favRowWArr[i] > colW) colW = _favRowWArr[i];
                        _favColXArr[col] = _favColXArr[col - 1] + colW + FavColGap;
                    }
                    // Rows start 4px below groupBottom and step by 38px. Row j of a column is at
                    // groupBottom + 4 + 38·j in GUI coordinates.
                    for (int i = 0; i < favRows; i++)
                    {
                        int col = i / FavRowsPerColumn;                 // 列号
                        int j = i % FavRowsPerColumn;                 // 列内行号
                        float x = _favColXArr[col];
                        float y = groupBottom + 4f + j * lh;           // 收藏行从组底下方 4px 开始

                        // ① 图标（按 Sprite 在图集中的 rect 取 UV）
                        Sprite icon = _favIcons[i];
                        if (icon != null)
                        {
                            GUI.color = Color.white;
                            Rect rr = icon.rect;
                            // Icons are sprites in an atlas, so the sprite rect is divided by the
                            // texture size to get normalised UVs for DrawTextureWithTexCoords.
                            Rect uvR = new Rect(rr.x / icon.texture.width, rr.y / icon.texture.height,
                                                rr.width / icon.texture.width, rr.height / icon.texture.height);
                            GUI.DrawTextureWithTexCoords(new Rect(x, y + 3f, FavIconSize, FavIconSize),
                                icon.texture, uvR, alphaBlend: true);
                        }
                        // ② 数值：图标右侧 8px
                        float tx = x + FavIconSize + 8f;
                        DrawPowerLine(new Rect(tx, y, _favProdWArr[i] + 4f, lh), _favProdTexts[i],
                            _favKills[i] ? FavKillColor : FavProdColor);
                        if (!_favKills[i])
                            DrawPowerLine(new Rect(tx + _favProdWArr[i] + FavNumGap, y, _favConsWArr[i] + 4f, lh),
                                _favConsTexts[i], FavConsColor);
                    }
                    GUI.color = prevFavCol;
                }
                
                // ── 下拉菜单 ──
                    if (_powerScopeOpen || _powerTimeOpen)
                    {
                        Event cev0 = Event.current;
                        // A mouse-down outside all four rects (both buttons, the scope menu and
                        // the time popup) closes both menus. Clicks inside them are left to the
                        // buttons.
                        if (cev0 != null && cev0.type == EventType.MouseDown
                            && !scopeBtnRect.Contains(cev0.mousePosition) && !scopeMenuRect.Contains(cev0.mousePosition)
                            && !timeBtnRect.Contains(cev0.mousePosition) && !timePopRect.Contains(cev0.mousePosition))
                        { _powerScopeOpen = false; _powerTimeOpen = false; }   // 点下拉外收起
                        if (_powerScopeOpen)
                        {
                            for (int i = 0; i < _astroNames.Count; i++)
                            {
                                Rect ir = new Rect(scopeMenuRect.x, scopeMenuRect.y + i * ddH, scopeDdW, ddH);
                                bool sel = i == _astroSelIdx;
                                GUI.backgroundColor = sel ? BlueprintOffsetPlugin.ApplyGreen : new Color(0.2f, 0.23f, 0.28f, 0.96f);
                                // Selecting a different scope updates the statistics window's
                                // combo index and astroFilter, then calls RefreshAll so the game's
                                // own panel follows. The cached stats are then forced to refresh
                                // on this frame.
                                if (GUI.Button(ir, _astroNames[i], _powerDdItemStyle))
                                {
                                    if (!sel)
                                    {
                                        try
                                        {
                                            if (statWin != null)
                                            {
                                                UIComboBox box = GetPanelAstroBox(statWin);
                                                // The combo index is found by value, because the
                                                // menu list can be the local fallback list whose
                                                // order differs from the box.
                                                int si = box != null && box.ItemsData != null
                                                    ? box.ItemsData.IndexOf(_astroValues[i]) : -1;
                                                if (box != null && si >= 0) box.itemIndex = si;
                                                if (statWin.astroFilter != _astroValues[i])
                                                {
                                                    statWin.astroFilter = _astroValues[i];
                                                    statWin.RefreshAll();
                                                }
                                            }
                                        }
                                        catch { }
                                        _powerRefreshAt = -99f;   // 立即刷新
                                    }
                                    _powerScopeOpen = false;
                                }
                            }
                        }
                        if (_powerTimeOpen)
                        {
                            // Items are stacked in reverse: level 0 ends at the bottom next to the
                            // button (fy 5) and Total at the top (fy 0).
                            for (int i = 0; i < FavTimeLevelCount; i++)
                            {
                                float fy = 5 - i;   // 5,4,…,0（从上到下）
                                Rect ir = new Rect(timePopRect.x, timePopRect.y + 4f + fy * ddH, timeDdW, ddH);
                                bool sel = i == timeLevel;
                                GUI.backgroundColor = sel ? BlueprintOffsetPlugin.ApplyGreen : new Color(0.2f, 0.23f, 0.28f, 0.96f);
                                if (GUI.Button(ir, TimeName(i), _powerDdItemStyle))
                                {
                                    if (!sel)
                                    {
                                        // Stored immediately with a save, and the forced refresh
                                        // recomputes rows for the new level.
                                        if (PowerTimeLevel != null) { PowerTimeLevel.Value = i; SaveQuiet(); }
                                        _powerRefreshAt = -99f;   // 立即刷新
                                    }
                                    _powerTimeOpen = false;
                                }
                            }
                        }
                    }
                // Restores the background colour changed by the menu items, so later OnGUI drawing
                // is not tinted.
                GUI.backgroundColor = prevBg;
            }
            catch { }
        }

        /// <summary>统计信息刷新（每 0.5s 一次）：① 统计范围选项与游戏统计面板同步；② 发电性能 = RefreshPowerGenerationCapacites 后的 totalGenCapacity；
        /// ③ 耗电 = 范围内全部电网 energyServed 之和 × 60；④ 收藏行。</summary>
        private static void RefreshPowerStats(PlanetData planet, UIStatisticsWindow statWin, int timeLevel)
        {
            // Throttled to once per 0.5 s; setting _powerRefreshAt to -99 forces the next call
            // through. It rebuilds the scope list, generation capacity, summed load, the line
            // texts and finally the favourite rows. The draw paths read only these cached strings
            // and lists.
            try
            {
                if (Time.unscaledTime >= _powerRefreshAt)
                {
                    _powerRefreshAt = Time.unscaledTime + 0.5f;

                    // ① 统计范围：读游戏统计面板的范围下拉
                    _astroNames.Clear();
                    _astroValues.Clear();
                    UIComboBox box = GetPanelAstroBox(statWin);
                    int astroFilter;
                    long cap;
                    ProductionStatistics prod;
                    long consumed;
                    PlanetFactory[] factories;
                    // The scope list mirrors the statistics window's combo box, pairing each label
                    // with its data value. Only the first min(Items, ItemsData) entries are
                    // copied, so mismatched lengths cannot misalign names and values.
                    if (box != null && box.Items != null && box.ItemsData != null)
                    {
                        int n = Mathf.Min(box.Items.Count, box.ItemsData.Count);
                        for (int i = 0; i < n; i++) { _astroNames.Add(box.Items[i]); _astroValues.Add(box.ItemsData[i]); }
                    }
                    // Fallback list: all galaxy (-1), local planet (0) and, when a local star
                    // exists, that star's astroId.
                    if (_astroNames.Count == 0)   // 面板下拉尚无数据时用本地默认项
                    {
                        _astroNames.Add(FallbackScopeName(0)); _astroValues.Add(-1);
                        _astroNames.Add(FallbackScopeName(1)); _astroValues.Add(0);
                        if (GameMain.data.localStar != null)
                        { _astroNames.Add(FallbackScopeName(2)); _astroValues.Add(GameMain.data.localStar.astroId); }
                    }
                    // The filter comes from the statistics window, or -1 when there is none.
                    // Filter 0 with no current planet becomes -1, so an empty scope falls back to
                    // all-galaxy numbers.
                    astroFilter = statWin != null ? statWin.astroFilter : -1;
                    if (astroFilter == 0 && planet == null) astroFilter = -1;   // 无当前星球时退回全星区
                    _astroEff = astroFilter;
                    _astroSelIdx = _astroValues.IndexOf(astroFilter);

                    // ② 发电性能
                    cap = 0L;
                    prod = GameMain.data.statistics.production;
                    {
                        // Mapping for the capacity call: -1 becomes 0, 0 becomes the local
                        // planet's astroId (or 0 without a planet), and any other filter is passed
                        // as is. Example: filter 0 on a planet with astroId 305 calls
                        // RefreshPowerGenerationCapacites(305).
                        int powerAstro = astroFilter == -1 ? 0 : astroFilter == 0 ? (planet != null ? planet.astroId : 0) : astroFilter;
                        if (prod != null) { prod.RefreshPowerGenerationCapacites(powerAstro); cap = prod.totalGenCapacity; }
                    }

                    // ③ 耗电：范围内全部电网 energyServed 之和 × 60
                    consumed = 0L;
                    // The load sums energyServed over every power network of the factories in
                    // scope. Indexes outside the factories array and null factories are skipped.
                    BuildAstroFactoryList(planet, astroFilter, _astroScopeIdx);
                    factories = GameMain.data.factories;
                    for (int i = 0; i < _astroScopeIdx.Count; i++)
                    {
                        int fi = _astroScopeIdx[i];
                        if (fi < 0 || fi >= factories.Length) continue;
                        PlanetFactory fac = factories[fi];
                        if (fac == null) continue;
                        consumed += SumNetworkServed(fac.powerSystem);
                    }

                    _powerGenText = FormatPowerW(cap);
                    // Example: an energyServed sum of 50 000 becomes 3 000 000 W, which
                    // FormatPowerW shows as "3.00 MW".
                    _powerConText = FormatPowerW(consumed * 60L);
                    // When the current filter is not among the listed values, the button shows the
                    // generic Scope label.
                    _scopeDdText = (_astroSelIdx >= 0 && _astroSelIdx < _astroNames.Count ? _astroNames[_astroSelIdx] : L10n.T("统计范围", "Scope")) + "  ▼";
                    _timeDdText = TimeName(timeLevel) + "  ▼";
                    _genLineText = L10n.T("发电", "Gen") + " " + _powerGenText;
                    _conLineText = L10n.T("耗电", "Load") + " " + _powerConText;

                    // Bumping the text version tells the IMGUI draw to remeasure row widths.
                    _favTextVersion++;
                    RefreshFavoriteRows(planet, astroFilter, timeLevel);
                }
            }
            catch { }
        }

        /// <summary>收藏行：统计面板收藏的物品按（产出+消耗）降序取前 15 项，剩余行数用收藏的击杀填充。
        /// 数值为所选时间档内的每分钟速率（总计档为累计值）。</summary>
        private static void RefreshFavoriteRows(PlanetData planet, int astroFilter, int timeLevel)
        {
            // All output lists are cleared before any check, so every early return leaves an
            // empty, consistent set of rows rather than stale ones.
            _favTextVersion++;
            _favItemIds.Clear(); _favIcons.Clear(); _favNames.Clear();
            _favProdTexts.Clear(); _favConsTexts.Clear(); _favKills.Clear();
            _favScanIds.Clear(); _favScanProtos.Clear();
            _favScanProd.Clear(); _favScanCons.Clear();
            _favScopeIdx.Clear(); _favOrd.Clear();
            try
            {
                GameData gd = GameMain.data;
                ProductionStatistics ps = gd != null && gd.statistics != null ? gd.statistics.production : null;
                if (ps == null || ps.favoriteIds == null) return;
                UIRoot ur = UIRoot.instance;
                UIStatisticsWindow statWin = ur != null && ur.uiGame != null ? ur.uiGame.statWindow : null;
                // With no statistics window the favourite mask is 0, and any nonzero favourite
                // entry counts.
                int favMask = statWin != null ? statWin.favoriteMask : 0;
                double div;
                int fi, fj;
                // Slot trace: level 2 reads production from total[3] and consumption from
                // total[10] and divides by 60. The Total tab reads total[6] and total[13]
                // undivided. Slots past the array length add nothing.
                if (timeLevel == 5) { fi = 6; fj = 13; div = 1.0; }
                else { fi = timeLevel + 1; fj = timeLevel + 8; div = FavLevelDivisors[timeLevel]; }
                BuildAstroFactoryList(planet, astroFilter, _favScopeIdx);
                bool maskOn = favMask != 0;
                int favCount = ps.favoriteIds.Length;
                {
                    for (int f = 1; f < favCount; f++)   // favoriteIds[0] 不使用
                    {
                        int iv = ps.favoriteIds[f];
                        // With a mask, an entry counts when its bits overlap the mask: mask 2
                        // accepts 3 but skips 1. Without a mask, any nonzero entry counts. Index 0
                        // is skipped and ids without an item prototype are dropped.
                        if (maskOn ? (iv & favMask) == 0 : iv == 0) continue;
                        ItemProto it = LDB.items.Select(f);
                        if (it == null) continue;
                        _favScanIds.Add(f); _favScanProtos.Add(it);
                    }
                }
                // Only factory stats within the scope that have both index and pool arrays are
                // kept, so the per-item loop needs no further null checks on those arrays.
                FactoryProductionStat[] stats = ps.factoryStatPool;
                _favValidStats.Clear();
                if (stats != null)
                    for (int s = 0; s < _favScopeIdx.Count; s++)
                    {
                        int fx = _favScopeIdx[s];
                        if (fx < 0 || fx >= stats.Length) continue;
                        FactoryProductionStat st = stats[fx];
                        if (st == null || st.productIndices == null || st.productPool == null) continue;
                        _favValidStats.Add(st);
                    }
                // 对每个收藏物品累加范围内各工厂的产出/消耗
                for (int k = 0; k < _favScanIds.Count; k++)
                {
                    int id = _favScanIds[k];
                    double prod = 0.0, cons = 0.0;
                    for (int s = 0; s < _favValidStats.Count; s++)
                    {
                        FactoryProductionStat st = _favValidStats[s];
                        // productIndices maps an item id to a pool slot. Slot 0 or out-of-range
                        // slots mean no record, and a slot whose itemId differs from the id is
                        // ignored.
                        if (id >= st.productIndices.Length) continue;
                        int pi = st.productIndices[id];
                        if (pi <= 0 || pi >= st.productPool.Length) continue;
                        ProductStat pst = st.productPool[pi];
                        if (pst == null || pst.itemId != id || pst.total == null) continue;
                        if (fi < pst.total.Length) prod += pst.total[fi];
                        if (fj < pst.total.Length) cons += pst.total[fj];
                    }
                    _favScanProd.Add(prod / div);
                    _favScanCons.Add(cons / div);
                }
                // 按（产出+消耗）降序
                for (int k = 0; k < _favScanIds.Count; k++) _favOrd.Add(k);
                // Sorted by production plus consumption, largest first. The comparator indexes the
                // scan lists, so _favOrd holds positions, not item ids.
                _favOrd.Sort((a, b) =>
                {
                    double av = _favScanProd[a] + _favScanCons[a];
                    return (_favScanProd[b] + _favScanCons[b]).CompareTo(av);   // 降序
                });
                {
                    // At most 15 item rows. Values use the "0.#" format, so 12.34 shows as 12.3
                    // and 5 shows as 5.
                    int n = Mathf.Min(_favOrd.Count, FavRowsPerColumn);   // 最多 15 行（1 列）
                    for (int k = 0; k < n; k++)
                    {
                        int p = _favOrd[k];
                        ItemProto it = _favScanProtos[p];
                        _favItemIds.Add(_favScanIds[p]);
                        _favIcons.Add(it.iconSprite);
                        _favNames.Add(it.name);
                        _favProdTexts.Add(_favScanProd[p].ToString("0.#"));
                        _favConsTexts.Add(_favScanCons[p].ToString("0.#"));
                        _favKills.Add(false);
                    }
                }
                // Kill rows fill whatever is left of the 15 rows: 12 item rows leave room for at
                // most 3 kill rows, 15 leave none, and no favourite items leave all 15.
                CollectKillRows(planet, astroFilter, timeLevel,
                    statWin != null ? statWin.killFavoriteMask : 0, FavRowsPerColumn - _favItemIds.Count);   // 剩余行放击杀
            }
            catch { }
        }

        /// <summary>合并范围内的击杀统计，按收藏的击杀模型取所选时间档的数值，降序输出至多 maxRows 行。</summary>
        private static void CollectKillRows(PlanetData planet, int astroFilter, int timeLevel, int killMask, int maxRows)
        {
            // Appends to the shared row lists instead of clearing them, so item rows already added
            // stay first. A non-positive maxRows returns before any work.
            if (maxRows <= 0) return;
            _killGroups.Clear(); _killScanIds.Clear(); _killScanProtos.Clear();
            _killScanRate.Clear(); _killOrd.Clear();
            try
            {
                GameData gd = GameMain.data;
                KillStatistics ks = gd != null && gd.statistics != null ? gd.statistics.kill : null;
                if (ks == null || ks.favoriteIds == null) return;
                bool maskOn = killMask != 0;
                BuildAstroKillGroups(planet, astroFilter, _killGroups);
                // Kills use a single slot per level: level l reads total[l+1] divided by that
                // level's divisor, and Total reads total[6] undivided.
                int fi = timeLevel == 5 ? 6 : timeLevel + 1;
                double div = timeLevel == 5 ? 1.0 : FavLevelDivisors[timeLevel];
                int favCount = ks.favoriteIds.Length;
                {
                    for (int f = 1; f < favCount; f++)   // favoriteIds[0] 不使用
                    {
                        int iv = ks.favoriteIds[f];
                        if (maskOn ? (iv & killMask) == 0 : iv == 0) continue;
                        ModelProto mp = LDB.models.Select(f);
                        // Models with HpMax of 1 or less are skipped. So are favourites whose
                        // summed count in scope is zero or less, so zero-kill entries do not take
                        // rows.
                        if (mp == null || mp.HpMax <= 1) continue;
                        double total = 0.0;
                        for (int g = 0; g < _killGroups.Count; g++)
                        {
                            KillStat[] pool = _killGroups[g].killStatPool;
                            if (pool == null || f >= pool.Length) continue;
                            KillStat st = pool[f];
                            if (st == null || st.total == null || fi >= st.total.Length) continue;
                            total += st.total[fi];
                        }
                        if (total <= 0.0) continue;
                        _killScanIds.Add(f); _killScanProtos.Add(mp);
                        _killScanRate.Add(total / div);
                    }
                }
                if (_killScanIds.Count == 0) return;
                for (int k = 0; k < _killScanIds.Count; k++) _killOrd.Add(k);
                _killOrd.Sort((a, b) => _killScanRate[b].CompareTo(_killScanRate[a]));   // 降序
                int n = Mathf.Min(_killOrd.Count, maxRows);
                for (int k = 0; k < n; k++)
                {
                    int p = _killOrd[k];
                    ModelProto mp = _killScanProtos[p];
                    _favItemIds.Add(_killScanIds[p]);
                    _favIcons.Add(mp.iconSprite);
                    _favNames.Add(mp.name);
                    _favProdTexts.Add(_killScanRate[p].ToString("0.#"));
                    _favConsTexts.Add(string.Empty);
                    _favKills.Add(true);
                }
            }
            catch { }
        }

        /// <summary>按统计范围（-1=全星区，0=当前星球，星系 id，星球 id）收集击杀统计组。</summary>
        private static void BuildAstroKillGroups(PlanetData planet, int astroFilter, List<AstroKillStat> outGroups)
        {
            // Uses the same filter codes as BuildAstroFactoryList but collects kill-stat groups.
            // AddKillGroup removes duplicates, so overlapping sources are counted once.
            outGroups.Clear();
            GameData gd = GameMain.data;
            KillStatistics ks = gd != null && gd.statistics != null ? gd.statistics.kill : null;
            if (ks == null) return;
            // All-galaxy collects every factory planet, every star and the group for id 0.
            // AddKillGroup routes id 0 through its star branch because 0 % 100 == 0.
            if (astroFilter == -1)   // 全星区：所有工厂星球 + 所有恒星 + 星际空间
            {
                if (gd.factories != null)
                {
                    int n = Mathf.Min(gd.factoryCount, gd.factories.Length);
                    for (int i = 0; i < n; i++)
                    {
                        PlanetFactory fac = gd.factories[i];
                        if (fac != null && fac.planet != null) AddKillGroup(ks, fac.planet.astroId, outGroups);
                    }
                }
                if (gd.galaxy != null && gd.galaxy.stars != null)
                    for (int si = 0; si < gd.galaxy.stars.Length; si++)
                    {
                        StarData star = gd.galaxy.stars[si];
                        if (star != null) AddKillGroup(ks, star.astroId, outGroups);
                    }
                AddKillGroup(ks, 0, outGroups);
                return;
            }
            if (astroFilter == 0)   // 当前星球
            {
                if (planet != null) AddKillGroup(ks, planet.astroId, outGroups);
                return;
            }
            // Filter values that are multiples of 100 are treated as stars with id filter/100. For
            // example, 300 selects star 3, each of its planets and the star's own group. Any other
            // positive value is looked up as a planet id.
            if (astroFilter % 100 == 0)   // 星系：全部行星 + 恒星
            {
                StarData star = gd.galaxy != null ? gd.galaxy.StarById(astroFilter / 100) : null;
                if (star != null && star.planets != null)
                    for (int pi = 0; pi < star.planets.Length; pi++)
                    {
                        PlanetData pl = star.planets[pi];
                        if (pl != null) AddKillGroup(ks, pl.astroId, outGroups);
                    }
                AddKillGroup(ks, star != null ? star.astroId : astroFilter, outGroups);
                return;
            }
            {
                PlanetData pl = gd.galaxy != null ? gd.galaxy.PlanetById(astroFilter) : null;
                if (pl != null) AddKillGroup(ks, pl.astroId, outGroups);
            }
        }

        /// <summary>恒星取 starKillStatPool，行星取其工厂的 factoryKillStatPool；去重加入。</summary>
        private static void AddKillGroup(KillStatistics ks, int astroId, List<AstroKillStat> outGroups)
        {
            // Ids divisible by 100 go to the star pool indexed by star.id. Other ids resolve to a
            // planet whose factory index selects the factory pool entry. Planets without a factory
            // add nothing, and a group already in the list is not added again.
            if (ks == null) return;
            if (astroId % 100 == 0)   // 恒星
            {
                StarData star = GameMain.data != null && GameMain.data.galaxy != null
                    ? GameMain.data.galaxy.StarById(astroId / 100) : null;
                if (star != null && ks.starKillStatPool != null && star.id >= 0 && star.id < ks.starKillStatPool.Length)
                {
                    AstroKillStat g = ks.starKillStatPool[star.id];
                    if (g != null && !outGroups.Contains(g)) outGroups.Add(g);
                }
                return;
            }
            PlanetData pl = GameMain.data != null && GameMain.data.galaxy != null
                ? GameMain.data.galaxy.PlanetById(astroId) : null;
            PlanetFactory factory = pl != null ? pl.factory : null;
            if (factory != null && ks.factoryKillStatPool != null && factory.index >= 0 && factory.index < ks.factoryKillStatPool.Length)
            {
                AstroKillStat g = ks.factoryKillStatPool[factory.index];
                if (g != null && !outGroups.Contains(g)) outGroups.Add(g);
            }
        }

        /// <summary>下拉项暗底纹理（0.1,0.11,0.13; α0.93），首次按需生成并缓存。</summary>
        private static Texture2D DarkPanelTex()
        {
            // A 1×1 dark tile, stretched by IMGUI to the item size and cached for the session.
            if (_darkTex != null) return _darkTex;
            try
            {
                Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                t.SetPixel(0, 0, new Color(0.1f, 0.11f, 0.13f, 0.93f));
                t.Apply();
                _darkTex = t;
            }
            catch { _darkTex = null; }
            return _darkTex;
        }

        /// <summary>PowerSystem.netPool 中各有效电网 energyServed 之和。</summary>
        private static long SumNetworkServed(PowerSystem ps)
        {
            // Slot 0 is skipped and the scan stops at netCursor, capped at the pool length.
            // Entries with id 0 are treated as empty and add nothing.
            if (ps == null || ps.netPool == null) return 0L;
            long sum = 0L;
            int cur = ps.netCursor;
            if (cur > ps.netPool.Length) cur = ps.netPool.Length;
            for (int i = 1; i < cur; i++)
            {
                PowerNetwork n = ps.netPool[i];
                if (n != null && n.id != 0) sum += n.energyServed;
            }
            return sum;
        }

        /// <summary>按统计范围（-1=全星区，0=当前星球，星系 id，星球 id）收集工厂下标。</summary>
        private static void BuildAstroFactoryList(PlanetData planet, int astroFilter, List<int> outIdx)
        {
            // Returns factory indexes rather than factories. All-galaxy is bounded by both
            // factoryCount and the array length; the other scopes add a planet's factoryIndex only
            // when that planet has a factory.
            outIdx.Clear();
            GameData gd = GameMain.data;
            if (gd == null || gd.factories == null) return;
            if (astroFilter == -1)   // 全星区
            {
                int n = Mathf.Min(gd.factoryCount, gd.factories.Length);
                for (int i = 0; i < n; i++) if (gd.factories[i] != null) outIdx.Add(i);
                return;
            }
            if (astroFilter == 0)   // 当前星球
            {
                if (planet != null && planet.factory != null) outIdx.Add(planet.factoryIndex);
                return;
            }
            if (astroFilter % 100 == 0)   // 星系
            {
                StarData star = gd.galaxy != null ? gd.galaxy.StarById(astroFilter / 100) : null;
                if (star != null && star.planets != null)
                    for (int i = 0; i < star.planets.Length; i++)
                    {
                        PlanetData p = star.planets[i];
                        if (p != null && p.factory != null) outIdx.Add(p.factoryIndex);
                    }
                return;
            }
            {
                PlanetData p = gd.galaxy != null ? gd.galaxy.PlanetById(astroFilter) : null;
                if (p != null && p.factory != null) outIdx.Add(p.factoryIndex);
            }
        }

        /// <summary>
        /// Draws a 2px offset dark shadow and then the coloured text with the shared label style.
        /// The style colour and GUI.color are restored, so callers can reuse the style.
        /// _powerLabelStyle must already exist before this is called.
        /// </summary>
        private static void DrawPowerLine(Rect rect, string text, Color color)
        {
            GUIStyleState st = _powerLabelStyle.normal;
            Color prevCol = st.textColor;
            Color prevGui = GUI.color;
            GUI.color = Color.white;
            st.textColor = new Color(0f, 0f, 0f, 0.85f);   // 投影藏于文本后方
            GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), text, _powerLabelStyle);
            st.textColor = color;
            GUI.Label(rect, text, _powerLabelStyle);
            st.textColor = prevCol;
            GUI.color = prevGui;
        }

        /// <summary>功率格式化：小于 10000 显示 W，否则按 KW/MW/GW/TW/PW 取 3 位有效数字。</summary>
        private static string FormatPowerW(long watt)
        {
            // Traces: 9 999 gives "9999 W"; 12 345 gives v 12.345, so "12.3 KW"; 1 234 567 gives v
            // 1.234567, so "1.23 MW"; 250 000 000 gives "250 MW". Digits are truncated, not
            // rounded, and negative input shows as 0 W.
            if (watt < 0) watt = 0;
            if (watt < 10000) return watt + " W";
            long div;
            string unit;
            if (watt < 1000000L) { div = 1000L; unit = "KW"; }
            else if (watt < 1000000000L) { div = 1000000L; unit = "MW"; }
            else if (watt < 1000000000000L) { div = 1000000000L; unit = "GW"; }
            else if (watt < 1000000000000000L) { div = 1000000000000L; unit = "TW"; }
            else { div = 1000000000000000L; unit = "PW"; }
            double v = (double)watt / div;
            if (v >= 100.0) return ((long)v) + " " + unit;
            if (v >= 10.0) { long t = (long)v; long d1 = (long)(v * 10) % 10; return t + "." + d1 + " " + unit; }
            long t2 = (long)v;
            // Two truncated decimals padded with D2, so 1.05 MW shows "1.05" and not "1.5".
            long d = (long)(v * 100) % 100;
            return t2 + "." + d.ToString("D2") + " " + unit;
        }

        // ───────────── 工具箱按钮（星球卡片上的「妙」按钮）─────────────
        // 克隆星球卡片的 button2，替换为「妙」字，点击开关工具箱窗口。

        /// <summary>每秒检查一次：开关关闭时隐藏按钮，开启时显示，尚未创建则创建。</summary>
        internal static void TickToolboxButton()
        {
            // Runs at most once per second. When the switch is off, an existing button is
            // deactivated but kept. When it is on, an existing button is reactivated, or one is
            // created if none exists.
            if (Time.unscaledTime < _tbUGUICheckAt) return;
            _tbUGUICheckAt = Time.unscaledTime + 1.0f;
            try
            {
                if (ToolboxButtonEnable != null && !ToolboxButtonEnable.Value)
                {
                    if (_tbUGUIButton != null) _tbUGUIButton.SetActive(false);
                    return;
                }
                if (_tbUGUIButton != null)
                {
                    if (!_tbUGUIButton.activeSelf) _tbUGUIButton.SetActive(true);
                    return;
                }
                CreateToolboxUGUIButton();
            }
            catch { _tbUGUIButton = null; }
        }

        /// <summary>
        /// Holds the clone once creation succeeded. Creation failures leave it null, so the next
        /// tick tries again.
        /// </summary>
        private static GameObject _tbUGUIButton;

        /// <summary>克隆 UIPlanetGlobe.button2 作为工具箱按钮，缩放 0.6，放在星球卡片右缘、与 geoInfoText 同高。</summary>
        private static void CreateToolboxUGUIButton()
        {
            // Clones the globe's button2 under the same parent, scales it to 0.6, places it at the
            // card's right edge, replaces its icon with a text glyph and rewires its click to the
            // toolbox toggle. Each failure after the clone destroys the clone.
            UIRoot ur = UIRoot.instance;
            if (ur == null || ur.uiGame == null || ur.uiGame.planetGlobe == null) return;
            UIPlanetGlobe globe = ur.uiGame.planetGlobe;
            UnityEngine.UI.Button src = globe.button2;
            if (src == null || src.transform == null) return;
            Transform parent = src.transform.parent;
            if (parent == null) return;
            UnityEngine.UI.Button button = UnityEngine.Object.Instantiate<UnityEngine.UI.Button>(src, parent);
            GameObject go = button.gameObject;
            go.name = "galbevel-toolbox-button";
            try
            {
                RectTransform rt = (RectTransform)go.transform;
                rt.localScale = new Vector3(0.6f, 0.6f, 0.6f);
                Rect br = rt.rect;
                // The width is taken from the clone's rect times 0.6, since localScale does not
                // change rect.width.
                float btnSize = br.width * 0.6f;
                RectTransform globeRT = globe.transform as RectTransform;
                if (globeRT == null) { UnityEngine.Object.Destroy(go); return; }
                Vector3[] gp = new Vector3[4];
                globeRT.GetWorldCorners(gp);
                Canvas mcv = globe.GetComponentInParent<Canvas>();
                Camera mcam = mcv != null ? mcv.worldCamera : null;
                for (int i = 0; i < 4; i++)
                    gp[i] = (Vector3)RectTransformUtility.WorldToScreenPoint(mcam, gp[i]);
                float xMax = Mathf.Max(Mathf.Max(gp[0].x, gp[1].x), Mathf.Max(gp[2].x, gp[3].x));
                float yMin = Mathf.Min(Mathf.Min(gp[0].y, gp[1].y), Mathf.Min(gp[2].y, gp[3].y));
                float yMax = Mathf.Max(Mathf.Max(gp[0].y, gp[1].y), Mathf.Max(gp[2].y, gp[3].y));
                // 屏幕位置：卡片右缘略向内；高度默认取卡片自上而下 80% 处，有 geoInfoText 时与其中心同高
                float screenX = xMax - btnSize * 0.15f;
                // Default height is 80% of the way down from the card's top. When geoInfoText
                // exists, the average y of its four screen corners replaces it, which aligns the
                // button with that text's centre.
                float screenY = yMax - (yMax - yMin) * 0.8f;
                try
                {
                    if (globe.geoInfoText != null)
                    {
                        RectTransform gitRT = globe.geoInfoText.transform as RectTransform;
                        if (gitRT != null)
                        {
                            Vector3[] gip = new Vector3[4];
                            gitRT.GetWorldCorners(gip);
                            float gitY = 0f;
                            for (int i = 0; i < 4; i++)
                            {
                                Vector3 sp = (Vector3)RectTransformUtility.WorldToScreenPoint(mcam, gip[i]);
                                gitY += sp.y;
                            }
                            screenY = gitY / 4f;
                        }
                    }
                }
                catch { }
                RectTransform parentRt = parent as RectTransform;
                if (parentRt == null) { UnityEngine.Object.Destroy(go); return; }
                Canvas parentCanvas = parentRt.GetComponentInParent<Canvas>();
                Camera parentCam = parentCanvas != null ? parentCanvas.worldCamera : null;
                Vector2 localPos;
                // Converts the chosen screen point into the parent's local space. If the point
                // cannot be mapped, the clone is destroyed and the next tick retries.
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRt, new Vector2(screenX, screenY), parentCam, out localPos))
                { UnityEngine.Object.Destroy(go); return; }
                // 换算为相对锚点的 anchoredPosition
                Rect pr = parentRt.rect;
                // anchoredPosition is measured from the anchor reference point, which is the
                // anchor box lerped by the pivot. Example: anchors both at (1,0) in a parent rect
                // spanning -100..100 by -50..50 give pivotLocal (100,-50); a local point (90,-20)
                // then yields anchoredPosition (-10,30).
                Vector2 pivotLocal = new Vector2(Mathf.LerpUnclamped(pr.x, pr.xMax, Mathf.Lerp(rt.anchorMin.x, rt.anchorMax.x, rt.pivot.x)),
                                                 Mathf.LerpUnclamped(pr.y, pr.yMax, Mathf.Lerp(rt.anchorMin.y, rt.anchorMax.y, rt.pivot.y)));
                rt.anchoredPosition = localPos - pivotLocal;
                // 隐藏原图标，换成「妙」字
                Transform iconTr = go.transform.Find("button-2/icon");
                // The icon is looked up at either child path; whichever is found is deactivated so
                // only the text glyph shows.
                if (iconTr == null) iconTr = go.transform.Find("icon");
                if (iconTr != null) iconTr.gameObject.SetActive(false);
                GameObject txtGo = new GameObject("galbevel-text", typeof(RectTransform), typeof(UnityEngine.UI.Text));
                txtGo.transform.SetParent(go.transform, false);
                UnityEngine.UI.Text txt = txtGo.GetComponent<UnityEngine.UI.Text>();
                txt.text = "妙";
                if (globe.geoInfoText != null) txt.font = globe.geoInfoText.font;
                txt.fontSize = 24;
                txt.fontStyle = FontStyle.Bold;
                txt.alignment = TextAnchor.MiddleCenter;
                txt.color = new Color(0.92f, 0.95f, 0.97f, 1f);
                // The glyph does not take raycasts, so clicks on it reach the button underneath.
                txt.raycastTarget = false;
                RectTransform txtRT = (RectTransform)txtGo.transform;
                txtRT.anchorMin = Vector2.zero;
                txtRT.anchorMax = Vector2.one;
                txtRT.offsetMin = Vector2.zero;
                txtRT.offsetMax = Vector2.zero;
                // 去掉克隆来的原点击事件，改为开关工具箱窗口
                button.onClick.RemoveAllListeners();
                // The listeners on the UnityEngine.UI.Button are cleared and the click is wired to
                // the game's UIButton event, which passes an index. The tooltip fields also come
                // from that component.
                UIButton uiBtn = go.GetComponent<UIButton>();
                if (uiBtn != null) {
                    uiBtn.onClick += OnToolboxUGUIButtonClick;
                    uiBtn.tips.tipTitle = L10n.T("妙妙蓝图工具箱", "Galbevel Blueprint Toolbox");
                    uiBtn.tips.tipText = L10n.T("点击打开 / 关闭工具箱窗口（与 Alt+5 等效）", "Click to open / close the toolbox window (same as Alt+5)");
                    uiBtn.tips.corner = 9;
                    uiBtn.tips.offset = new Vector2(-20f, -20f);
                }
                go.SetActive(true);
            }
            catch { UnityEngine.Object.Destroy(go); return; }
            // Stored only after every step succeeded. The early-return paths that destroy the
            // clone never reach this assignment.
            _tbUGUIButton = go;
        }

        /// <summary>工具箱按钮点击：开关工具箱窗口。</summary>
        private static void OnToolboxUGUIButtonClick(int index)
        {
            // Ignores the index and toggles the toolbox window.
            BlueprintOffsetPlugin.ToggleToolboxWindow();
        }

        /// <summary>
        /// Popup wrapper that swallows exceptions, like the inline popup calls above.
        /// </summary>
        private static void Tip(string msg) { try { UIRealtimeTip.Popup(msg); } catch { } }

        // ───────────── 传送带切割（默认 Alt+X）─────────────
        // 读 PlayerControlGizmo 的鼠标悬停目标，若为传送带则断开它与下游传送带的连接，
        // 刷新两段的渲染并标记物理碰撞需重建，再清除两实体之间的对象连接。

        private static PlayerControlGizmo _pcGizmo;
        /// <summary>
        /// Reflected fields for the gizmo's hover target. They are looked up when the gizmo is
        /// fetched, and a failed lookup makes every cut attempt return early.
        /// </summary>
        private static System.Reflection.FieldInfo _fiMOTType;
        private static System.Reflection.FieldInfo _fiMOTId;
        /// <summary>
        /// The game data object the cached gizmo belongs to. A different object means a new save,
        /// so the cache is dropped.
        /// </summary>
        private static GameData _pcGizmoData;

        /// <summary>
        /// Reads the hovered entity from the gizmo, follows it to its belt and that belt's
        /// downstream belt, sets the hovered belt's output to 0 while keeping its three inputs,
        /// refreshes both belts' renderers and paths, marks planet colliders dirty, and clears the
        /// object connections between the two entities. Any failed check returns without changes.
        /// </summary>
        private static void TryCutHoveredBelt()
        {
            try
            {
                if (GameMain.localPlanet == null || GameMain.localPlanet.factory == null) return;
                PlanetFactory f = GameMain.localPlanet.factory;
                CargoTraffic ct = f.cargoTraffic;
                if (ct == null || ct.beltPool == null) return;
                GameData gd = GameMain.data;
                // Resetting _gizmoFindAt to 0 allows an immediate lookup after a save change
                // instead of waiting out the old throttle.
                if (!ReferenceEquals(_pcGizmoData, gd)) { _pcGizmo = null; _fiMOTType = null; _fiMOTId = null; _gizmoFindAt = 0f; _pcGizmoData = gd; }   // 换存档后重新获取
                if (_pcGizmo == null)
                {
                    if (Time.unscaledTime < _gizmoFindAt) return;   // 每秒最多查找一次
                    _gizmoFindAt = Time.unscaledTime + 1.0f;
                    Player mp = GameMain.data != null ? GameMain.data.mainPlayer : null;
                    if (mp == null) return;
                    _pcGizmo = mp.gizmo;
                    if (_pcGizmo == null) return;
                    // Fields are requested with public and non-public instance flags, so they are
                    // found whatever their access level.
                    _fiMOTType = typeof(PlayerControlGizmo).GetField("mouseOverTargetType", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    _fiMOTId = typeof(PlayerControlGizmo).GetField("mouseOverTargetId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                }
                if (_fiMOTType == null || _fiMOTId == null) return;
                EObjectType mot = (EObjectType)_fiMOTType.GetValue(_pcGizmo);
                // Only entity targets are handled; hovering other object types does nothing.
                if (mot != EObjectType.Entity) return;                      // 只处理实体
                int entityId = (int)_fiMOTId.GetValue(_pcGizmo);
                if (entityId <= 0 || entityId >= f.entityPool.Length) return;
                int b1 = f.entityPool[entityId].beltId;                     // 悬停的传送带
                // A belt counts as live only when its pool slot's id equals its index. That
                // rejects freed slots, which would otherwise pass the range check.
                if (b1 <= 0 || b1 >= ct.beltPool.Length || ct.beltPool[b1].id != b1) return;
                BeltComponent bc1 = ct.beltPool[b1];
                int b2 = bc1.outputId;                                      // 下游传送带
                if (b2 <= 0 || b2 >= ct.beltPool.Length || ct.beltPool[b2].id != b2) return;
                // The downstream entity id is read before the connection change, so the entity
                // connection between the two can still be found and cleared afterwards.
                int entityId2 = ct.beltPool[b2].entityId;
                // 输出置 0，保留三路输入
                ct.AlterBeltConnections(b1, 0,
                    bc1.backInputId,
                    bc1.leftInputId,
                    bc1.rightInputId,
                    false);
                EntityData[] pool = f.entityPool;
                PlanetPhysics pp = GameMain.localPlanet.physics;
                ColliderContainer[] colliders = pp != null ? pp.colChunks : null;
                // Each belt is refreshed only if its slot is still live after the connection
                // change; each refresh covers its belt renderer, its path renderer and its path
                // UVs.
                if (ct.beltPool[b1].id == b1) { ct.AlterBeltRenderer(b1, pool, colliders, false); ct.AlterPathRenderer(ct.beltPool[b1].segPathId, false); ct.RefreshPathUV(ct.beltPool[b1].segPathId); }
                if (ct.beltPool[b2].id == b2) { ct.AlterBeltRenderer(b2, pool, colliders, false); ct.AlterPathRenderer(ct.beltPool[b2].segPathId, false); ct.RefreshPathUV(ct.beltPool[b2].segPathId); }
                // The collider-dirty flag is set so the planet's physics colliders are rebuilt for
                // the changed belts.
                if (pp != null) pp.isPlanetPhysicsColliderDirty = true;
                try { ClearEntityConnBetween(f, entityId, entityId2); } catch { }
                BlueprintOffsetPlugin.LogToolbox("[BF] 传送带切割：传送带 " + b1 + " 与下游 " + b2 + " 的连接已断开");
            }
            catch { }
        }

        /// <summary>清除实体 A、B 之间的对象连接（双方各扫描 16 个槽位）。</summary>
        private static void ClearEntityConnBetween(PlanetFactory factory, int entityIdA, int entityIdB)
        {
            // Both entities must be in range and have a positive id. Each side scans 16 connection
            // slots and clears those pointing at the other entity, so links recorded in either
            // direction are removed.
            if (factory == null || factory.entityPool == null || entityIdA <= 0 || entityIdB <= 0) return;
            if (entityIdA >= factory.entityPool.Length || entityIdB >= factory.entityPool.Length) return;
            if (factory.entityPool[entityIdA].id <= 0 || factory.entityPool[entityIdB].id <= 0) return;
            for (int pass = 0; pass < 2; pass++)
            {
                int cur = pass == 0 ? entityIdA : entityIdB;
                int other = pass == 0 ? entityIdB : entityIdA;
                for (int slot = 0; slot < 16; slot++)
                {
                    bool isOutput; int otherId; int otherSlot;
                    factory.ReadObjectConn(cur, slot, out isOutput, out otherId, out otherSlot);
                    if (otherId == other)
                        factory.ClearObjectConn(cur, slot);
                }
            }
        }

        // ───────────── UGUI 模式：指北针 ─────────────
        private static RectTransform _ugCompassRoot;
        /// <summary>
        /// Widgets of the UGUI compass under one root, created by EnsureUguiCompass and released
        /// together by DestroyUguiCompass.
        /// </summary>
        private static UnityEngine.UI.Image _ugCompassArrow;
        private static UnityEngine.UI.Text _ugCompassN;
        private static Sprite _ugCompassArrowSprite;
        /// <summary>
        /// MinValue sentinels for the last written arrow position, angle and N position. No real
        /// value equals them, so the first frame after a reset always writes all three.
        /// </summary>
        private static Vector2 _ugCompassArrowPos = new Vector2(float.MinValue, float.MinValue);
        private static float _ugCompassAng = float.MinValue;
        private static Vector2 _ugCompassNPos = new Vector2(float.MinValue, float.MinValue);

        /// <summary>
        /// Hides the root and resets the sentinels, so the next visible frame rewrites every widget
        /// value.
        /// </summary>
        private static void UguiCompassHide()
        {
            UguiKit.SetOn(_ugCompassRoot, false);
            _ugCompassArrowPos = new Vector2(float.MinValue, float.MinValue);
            _ugCompassAng = float.MinValue;
            _ugCompassNPos = new Vector2(float.MinValue, float.MinValue);
        }

        /// <summary>
        /// Releases the root object and clears every reference. The next tick rebuilds the widgets
        /// through EnsureUguiCompass.
        /// </summary>
        private static void DestroyUguiCompass()
        {
            if (_ugCompassRoot != null) UnityEngine.Object.Destroy(_ugCompassRoot.gameObject);
            _ugCompassRoot = null;
            _ugCompassArrow = null;
            _ugCompassN = null;
            _ugCompassArrowSprite = null;
            UguiCompassHide();
        }

        /// <summary>
        /// Builds the widgets once: a full-canvas root, a centred 24px arrow image using the shared
        /// arrow texture as a sprite, and the N text. None of them take raycasts.
        /// </summary>
        private static void EnsureUguiCompass(RectTransform canvas)
        {
            if (_ugCompassRoot != null) return;
            _ugCompassRoot = UguiKit.FullRect(canvas, "ugui_compass");
            GameObject arrowGo = new GameObject("ugui_compass_arrow", typeof(RectTransform));
            RectTransform arrowRt = (RectTransform)arrowGo.transform;
            arrowRt.SetParent(_ugCompassRoot, false);
            arrowRt.anchorMin = new Vector2(0.5f, 0.5f);
            arrowRt.anchorMax = new Vector2(0.5f, 0.5f);
            arrowRt.pivot = new Vector2(0.5f, 0.5f);
            arrowRt.sizeDelta = new Vector2(24f, 24f);
            if (_ugCompassArrowSprite == null && ArrowTexture() != null)
                _ugCompassArrowSprite = UguiKit.SpriteFrom(ArrowTexture(), Vector4.zero);
            UnityEngine.UI.Image img = arrowGo.AddComponent<UnityEngine.UI.Image>();
            img.sprite = _ugCompassArrowSprite;
            img.raycastTarget = false;
            _ugCompassArrow = img;
            _ugCompassN = UguiKit.NewText(_ugCompassRoot, "ugui_compass_n", 0f, 0f, 26f, 22f, 16, CompassColor, TextAnchor.MiddleCenter, true, UguiHost.Font, false);
        }

        /// <summary>UGUI 模式下的指北针：与 OnGUICompass 同样的投影，只在位置/角度变化时更新控件。</summary>
        internal static void UguiTickCompass()
        {
            // UGUI counterpart of OnGUICompass with the same projection maths. Every early exit
            // hides the root instead of leaving stale widgets. Widget properties are written only
            // when the arrow position, angle (beyond 0.05°) or label position changed.
            try
            {
                if (!UguiHost.UseUgui(UguiHost.Compass)) { UguiCompassHide(); return; }
                if (CompassEnable == null || !CompassEnable.Value) { UguiCompassHide(); return; }
                if (GameMain.localPlanet == null) { UguiCompassHide(); return; }
                if (_globe == null)
                {
                    // While the globe lookup is throttled, the compass stays hidden instead of
                    // showing the last position.
                    if (Time.unscaledTime < _compassFindAt) { UguiCompassHide(); return; }
                    _compassFindAt = Time.unscaledTime + 1.0f;
                    _globe = UnityEngine.Object.FindObjectOfType<UIPlanetGlobe>();
                    if (_globe == null) { UguiCompassHide(); return; }
                }
                RawImage minimap = _globe.minimap;
                UIMinimap3DControl mc = _globe.minimapControl;
                if (minimap == null || !minimap.enabled || mc == null || mc.cam == null || mc.globeBodyRenderer == null) { UguiCompassHide(); return; }
                if (!minimap.gameObject.activeInHierarchy) { UguiCompassHide(); return; }

                Transform camTr = mc.cam.transform;
                Vector3 camLocal = camTr.localPosition;
                Quaternion camLocalRot = camTr.localRotation;
                Vector3 bodyLocal = mc.globeBodyRenderer.transform.localPosition;
                Player mp = (GameMain.data != null && GameMain.data.mainPlayer != null) ? GameMain.data.mainPlayer : null;
                if (mp == null) { UguiCompassHide(); return; }
                Vector3 pLocal = mp.position * (float)mc.scaleRatio;
                float R = pLocal.magnitude;
                if (R < 0.01f) R = 0.5f;

                Vector3 upPreferLocal = Vector3.up;
                if (CompassFlip != null && CompassFlip.Value) upPreferLocal = -upPreferLocal;
                Vector3 toCamTarget = (camLocal - bodyLocal).normalized;
                Vector3 upL;
                if (Vector3.Dot(upPreferLocal, toCamTarget) > 0f)
                {
                    upL = upPreferLocal;
                }
                else
                {
                    Vector3 planeNormal = -toCamTarget;
                    Vector3 f = upPreferLocal - planeNormal * Vector3.Dot(upPreferLocal, planeNormal);
                    if (f.sqrMagnitude < 1e-6f) { UguiCompassHide(); return; }
                    upL = f.normalized;
                }
                Vector2 nT;
                ProjectMinimapLocal(bodyLocal + upL * R, camLocal, camLocalRot, mc.cam.fieldOfView, mc.cam.aspect, out nT);

                RectTransform mapRt = minimap.rectTransform;
                if (_compassCorners == null) _compassCorners = new Vector3[4];
                Vector3[] cs = _compassCorners;
                mapRt.GetWorldCorners(cs);
                Camera uiCam = minimap.canvas != null ? minimap.canvas.worldCamera : null;
                for (int i = 0; i < 4; i++) cs[i] = (Vector3)RectTransformUtility.WorldToScreenPoint(uiCam, cs[i]);
                float minX = Mathf.Min(Mathf.Min(cs[0].x, cs[1].x), Mathf.Min(cs[2].x, cs[3].x));
                float maxX = Mathf.Max(Mathf.Max(cs[0].x, cs[1].x), Mathf.Max(cs[2].x, cs[3].x));
                float minY = Mathf.Min(Mathf.Min(cs[0].y, cs[1].y), Mathf.Min(cs[2].y, cs[3].y));
                float maxY = Mathf.Max(Mathf.Max(cs[0].y, cs[1].y), Mathf.Max(cs[2].y, cs[3].y));
                float mapW = maxX - minX;
                float mapH = maxY - minY;
                if (mapW < 8f || mapH < 8f) { UguiCompassHide(); return; }
                Vector2 C = new Vector2((minX + maxX) * 0.5f, Screen.height - (minY + maxY) * 0.5f);
                Vector2 N = new Vector2(minX + nT.x * mapW, Screen.height - (minY + nT.y * mapH));

                // The canvas is ensured only after all the geometry checks passed, so a hidden
                // compass does not create UI.
                RectTransform canvas = UguiHost.EnsureCanvas();
                if (canvas == null) { UguiCompassHide(); return; }
                EnsureUguiCompass(canvas);

                Vector2 dir = N - C;
                if (dir.sqrMagnitude < 1f) dir = Vector2.right;
                dir.Normalize();
                Vector2 arrowEdge = N - dir * 12f;
                float angA = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
                UguiKit.SetOn(_ugCompassRoot, true);
                // arrowEdge is in GUI coordinates, the same value the IMGUI path draws at.
                // UguiHost.ScreenToCanvas turns it into the canvas position.
                Vector2 arrowPos = UguiHost.ScreenToCanvas(arrowEdge.x, arrowEdge.y);
                if (arrowPos != _ugCompassArrowPos)
                {
                    _ugCompassArrow.rectTransform.anchoredPosition = arrowPos;
                    _ugCompassArrowPos = arrowPos;
                }
                // The canvas rotates counter-clockwise with y up, while the angle was measured in
                // GUI space with y down, so the sign is flipped.
                float rot = -angA;   // 画布 y 向上，与 GUI 坐标相反
                // DeltaAngle compares the angles across the ±180° wrap, so a change from 179.99 to
                // -179.99 counts as 0.02° and does not trigger a rewrite.
                if (_ugCompassAng == float.MinValue || Mathf.Abs(Mathf.DeltaAngle(rot, _ugCompassAng)) > 0.05f)
                {
                    _ugCompassArrow.rectTransform.localRotation = Quaternion.Euler(0f, 0f, rot);
                    _ugCompassAng = rot;
                }
                if (_ugCompassNPos.x != N.x + 2f || _ugCompassNPos.y != N.y - 9f)
                {
                    UguiKit.SetPos(_ugCompassN.rectTransform, N.x + 2f, N.y - 9f);
                    _ugCompassNPos = new Vector2(N.x + 2f, N.y - 9f);
                }
                UguiKit.SetText(_ugCompassN, "N");
                UguiKit.SetColor(_ugCompassN, CompassColor);
                // The arrow is shown only when both the sprite and the texture exist. The N label
                // still shows if texture creation failed.
                bool arrowOk = _ugCompassArrowSprite != null && ArrowTexture() != null;
                UguiKit.SetOn(_ugCompassArrow, arrowOk);
            }
            catch (Exception ex)
            {
                // On any exception, UguiHost is told about the failure for this feature and the
                // widgets are destroyed. A later tick builds them from scratch.
                UguiHost.FallBack(UguiHost.Compass, "指北针", ex);
                DestroyUguiCompass();
            }
        }

        // ───────────── UGUI 模式：统计信息 ─────────────
        private const float UgFavNumW = 96f;
        /// <summary>
        /// Widgets of the UGUI statistics panel, all under _ugPowerRoot, built once by
        /// EnsureUguiPower and cleared together by DestroyUguiPower.
        /// </summary>
        private static RectTransform _ugPowerRoot;
        private static UnityEngine.UI.Image _ugPowerBg;
        private static UnityEngine.UI.Text _ugGenShadow;
        private static UnityEngine.UI.Text _ugGenText;
        private static UnityEngine.UI.Text _ugConShadow;
        private static UnityEngine.UI.Text _ugConText;
        private static UnityEngine.UI.Text _ugScopeBtnShadow;
        private static UnityEngine.UI.Text _ugScopeBtnText;
        private static UnityEngine.UI.Text _ugTimeBtnShadow;
        private static UnityEngine.UI.Text _ugTimeBtnText;
        private static UnityEngine.UI.Button _ugScopeBtn;
        private static UnityEngine.UI.Button _ugTimeBtn;
        private static RectTransform _ugFavRoot;
        private static RectTransform _ugScopePopup;
        private static RectTransform _ugTimePopup;
        /// <summary>
        /// Content keys for the three rebuildable parts. MinValue forces a rebuild on the first
        /// sync after creation or destruction.
        /// </summary>
        private static int _ugScopeKey = int.MinValue;
        private static int _ugTimeKey = int.MinValue;
        private static int _ugFavKey = int.MinValue;
        private static readonly List<UgFavRow> _ugFavRows = new List<UgFavRow>(15);

        /// <summary>
        /// Widgets for one favourite row: an icon plus shadowed production and consumption texts.
        /// The consumption pair is hidden for kill rows.
        /// </summary>
        private sealed class UgFavRow
        {
            public UnityEngine.UI.Image Icon;
            public UnityEngine.UI.Text ProdShadow;
            public UnityEngine.UI.Text ProdText;
            public UnityEngine.UI.Text ConsShadow;
            public UnityEngine.UI.Text ConsText;
        }

        /// <summary>
        /// Only hides the root, unlike the compass hide, because the panel keeps no position
        /// sentinels.
        /// </summary>
        private static void UguiPowerHide()
        {
            UguiKit.SetOn(_ugPowerRoot, false);
        }

        /// <summary>
        /// Besides the widgets, the content keys are reset, so a rebuilt panel repopulates its
        /// menus and rows.
        /// </summary>
        private static void DestroyUguiPower()
        {
            if (_ugPowerRoot != null) UnityEngine.Object.Destroy(_ugPowerRoot.gameObject);
            _ugPowerRoot = null;
            _ugPowerBg = null;
            _ugGenText = null;
            _ugGenShadow = null;
            _ugConText = null;
            _ugConShadow = null;
            _ugScopeBtnText = null;
            _ugScopeBtnShadow = null;
            _ugTimeBtnText = null;
            _ugTimeBtnShadow = null;
            _ugFavRoot = null;
            _ugScopePopup = null;
            _ugTimePopup = null;
            _ugScopeKey = int.MinValue;
            _ugTimeKey = int.MinValue;
            _ugFavKey = int.MinValue;
            _ugFavRows.Clear();
        }

        /// <summary>以左上为原点设置位置与大小（仅在变化时写入）。</summary>
        private static void UgSetRect(RectTransform rt, float x, float y, float w, float h)
        {
            // Positions from the top-left: y is negated, so y 100 becomes anchoredPosition.y -100.
            // Position and size are written only when they differ, which avoids layout work on
            // unchanged frames.
            if (rt == null) return;
            Vector2 pos = new Vector2(x, -y);
            if (rt.anchoredPosition != pos) rt.anchoredPosition = pos;
            Vector2 size = new Vector2(w, h);
            if (rt.sizeDelta != size) rt.sizeDelta = size;
        }

        /// <summary>创建一对文本：阴影（黑色）+ 正文（白色）。</summary>
        private static void UgPowerTextPair(RectTransform parent, string name, float w, float h, int size, out UnityEngine.UI.Text shadow, out UnityEngine.UI.Text main)
        {
            // The shadow is created before the main text, so the main text draws on top in sibling
            // order.
            shadow = UguiKit.NewText(parent, name + "_shadow", 0f, 0f, w, h, size, new Color(0f, 0f, 0f, 0.85f), TextAnchor.MiddleLeft, false, UguiHost.Font, false);
            main = UguiKit.NewText(parent, name, 0f, 0f, w, h, size, Color.white, TextAnchor.MiddleLeft, false, UguiHost.Font, false);
        }

        private static void UgPowerPairPos(UnityEngine.UI.Text shadow, UnityEngine.UI.Text main, float x, float y)
        {
            // The shadow is placed 2px right and down of the main text, matching the IMGUI shadow
            // offset.
            UguiKit.SetPos(shadow != null ? shadow.rectTransform : null, x + 2f, y + 2f);
            UguiKit.SetPos(main != null ? main.rectTransform : null, x, y);
        }

        /// <summary>透明可点击按钮。</summary>
        private static UnityEngine.UI.Button UgPowerButton(RectTransform parent, string name, float x, float y, float w, float h)
        {
            // An invisible image with raycastTarget on gives the button a clickable area without
            // drawing anything. Transition None avoids colour tinting.
            RectTransform rt = UguiKit.NewRect(parent, name, x, y, w, h);
            UnityEngine.UI.Image img = rt.gameObject.AddComponent<UnityEngine.UI.Image>();
            img.color = new Color(0f, 0f, 0f, 0f);
            img.raycastTarget = true;
            UnityEngine.UI.Button btn = rt.gameObject.AddComponent<UnityEngine.UI.Button>();
            btn.targetGraphic = img;
            btn.transition = Selectable.Transition.None;
            UguiKit.AttachBounce(btn);
            return btn;
        }

        /// <summary>下拉菜单项：选中项绿底，其余暗底。</summary>
        private static UnityEngine.UI.Button UgDdItem(RectTransform parent, string name, float x, float y, float w, float h, string label, bool sel, Action onClick)
        {
            // Green background for the selected item and dark for the others. The colour is fixed
            // at creation, so a selection change needs a rebuild, which the popup keys trigger.
            RectTransform rt = UguiKit.NewRect(parent, name, x, y, w, h);
            UnityEngine.UI.Image bg = rt.gameObject.AddComponent<UnityEngine.UI.Image>();
            bg.color = sel ? BlueprintOffsetPlugin.ApplyGreen : new Color(0.2f, 0.23f, 0.28f, 0.96f);
            bg.raycastTarget = true;
            UnityEngine.UI.Button btn = rt.gameObject.AddComponent<UnityEngine.UI.Button>();
            btn.targetGraphic = bg;
            btn.transition = Selectable.Transition.None;
            UguiKit.NewText(rt, "label", 4f, 0f, w - 8f, h, 26, Color.white, TextAnchor.MiddleLeft, true, UguiHost.Font, false).text = label ?? string.Empty;
            // The lambda wraps the Action because UnityEvent listeners take UnityAction.
            btn.onClick.AddListener(() => onClick());
            UguiKit.AttachBounce(btn);
            return btn;
        }

        /// <summary>
        /// Destroys the children from last to first. Unity's Destroy is deferred to the end of the
        /// frame, so items created right after still coexist with the old ones until then.
        /// </summary>
        private static void UgClearChildren(RectTransform rt)
        {
            if (rt == null) return;
            for (int i = rt.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(rt.GetChild(i).gameObject);
        }

        private static void EnsureUguiPower(RectTransform canvas)
        {
            // Builds the panel once: a transparent background, the two invisible buttons with
            // their text pairs, the generation and load pairs, the favourites container and both
            // popups, which start hidden. The button listeners toggle the same open flags as the
            // IMGUI path.
            if (_ugPowerRoot != null) return;
            _ugPowerRoot = UguiKit.FullRect(canvas, "ugui_power");
            int fontSize = 28;
            _ugPowerBg = UguiKit.NewRect(_ugPowerRoot, "bg", 0f, 0f, 100f, 100f).gameObject.AddComponent<UnityEngine.UI.Image>();
            _ugPowerBg.color = new Color(0f, 0f, 0f, 0f);
            _ugPowerBg.raycastTarget = false;
            UnityEngine.UI.Button scopeBtn = UgPowerButton(_ugPowerRoot, "scopeBtn", 0f, 0f, 296f, 40f);
            _ugScopeBtn = scopeBtn;
            UgPowerTextPair(_ugPowerRoot, "scopeTxt", 296f, 40f, fontSize, out _ugScopeBtnShadow, out _ugScopeBtnText);
            scopeBtn.onClick.AddListener(() => { _powerScopeOpen = !_powerScopeOpen; _powerTimeOpen = false; });
            UnityEngine.UI.Button timeBtn = UgPowerButton(_ugPowerRoot, "timeBtn", 0f, 0f, 236f, 40f);
            _ugTimeBtn = timeBtn;
            UgPowerTextPair(_ugPowerRoot, "timeTxt", 236f, 40f, fontSize, out _ugTimeBtnShadow, out _ugTimeBtnText);
            timeBtn.onClick.AddListener(() => { _powerTimeOpen = !_powerTimeOpen; _powerScopeOpen = false; });
            UgPowerTextPair(_ugPowerRoot, "gen", 400f, FavLineH, fontSize, out _ugGenShadow, out _ugGenText);
            UgPowerTextPair(_ugPowerRoot, "con", 400f, FavLineH, fontSize, out _ugConShadow, out _ugConText);
            _ugFavRoot = UguiKit.NewRect(_ugPowerRoot, "fav", 0f, 0f, 0f, 0f);
            _ugScopePopup = UguiKit.NewRect(_ugPowerRoot, "scopePopup", 0f, 0f, 100f, 10f);
            _ugTimePopup = UguiKit.NewRect(_ugPowerRoot, "timePopup", 0f, 0f, 100f, 10f);
            UguiKit.SetOn(_ugScopePopup, false);
            UguiKit.SetOn(_ugTimePopup, false);
        }

        /// <summary>UGUI 模式下的统计信息：组底固定在屏幕高度 38% 处，其余布局同 OnGUIPowerDisplay。</summary>
        internal static void UguiTickPower()
        {
            // UGUI counterpart of OnGUIPowerDisplay. It shares RefreshPowerStats and the cached
            // texts, but pins the group bottom at 38% of the screen height. Positions are written
            // each frame, and popups and rows are rebuilt only when their content keys change. Any
            // exception hands the feature back through UguiHost and destroys the widgets.
            try
            {
                if (!UguiHost.UseUgui(UguiHost.Power)) { UguiPowerHide(); return; }
                if (PowerDisplayEnable == null || !PowerDisplayEnable.Value) { UguiPowerHide(); return; }
                PlanetData planet = GameMain.localPlanet;
                if (GameMain.data == null || GameMain.data.statistics == null
                    || GameMain.data.statistics.production == null) { UguiPowerHide(); return; }
                if (_globe == null)
                {
                    if (Time.unscaledTime < _compassFindAt) { UguiPowerHide(); return; }
                    _compassFindAt = Time.unscaledTime + 1.0f;
                    _globe = UnityEngine.Object.FindObjectOfType<UIPlanetGlobe>();
                    if (_globe == null) { UguiPowerHide(); return; }
                }
                RawImage minimap = _globe.minimap;
                if (minimap == null || !minimap.enabled || !minimap.gameObject.activeInHierarchy)
                    minimap = _globe.spaceMinimap;
                if (minimap == null || !minimap.enabled || !minimap.gameObject.activeInHierarchy) { UguiPowerHide(); return; }

                UIRoot ur = UIRoot.instance;
                UIStatisticsWindow statWin = ur != null && ur.uiGame != null ? ur.uiGame.statWindow : null;
                int timeLevel = PowerTimeLevel != null ? PowerTimeLevel.Value : 0;
                if (timeLevel < 0 || timeLevel > 5) timeLevel = 0;
                RefreshPowerStats(planet, statWin, timeLevel);

                RectTransform mapRt = minimap.rectTransform;
                if (_compassCorners == null) _compassCorners = new Vector3[4];
                Vector3[] cs = _compassCorners;
                mapRt.GetWorldCorners(cs);
                Camera uiCam = minimap.canvas != null ? minimap.canvas.worldCamera : null;
                for (int i = 0; i < 4; i++) cs[i] = (Vector3)RectTransformUtility.WorldToScreenPoint(uiCam, cs[i]);
                float minX = Mathf.Min(Mathf.Min(cs[0].x, cs[1].x), Mathf.Min(cs[2].x, cs[3].x));
                float maxX = Mathf.Max(Mathf.Max(cs[0].x, cs[1].x), Mathf.Max(cs[2].x, cs[3].x));
                float minY = Mathf.Min(Mathf.Min(cs[0].y, cs[1].y), Mathf.Min(cs[2].y, cs[3].y));
                if (maxX - minX < 60f || Screen.height - minY < 60f) { UguiPowerHide(); return; }

                float left = minX + 8f;
                // Trace at Screen.height 1080: groupBottom = 410.4. The group is 156 tall, so
                // groupY = 254.4, the time button sits at 254.4 and the scope button at 294.4.
                float groupBottom = Screen.height * 0.38f;
                float lh = FavLineH;
                float ddH = 40f;
                float scopeDdW = 296f;
                float timeDdW = 236f;
                float groupH = ddH * 2f + lh * 2f;
                if (groupBottom < groupH) groupBottom = groupH;
                float groupY = groupBottom - groupH;
                int favRows = Mathf.Min(_favItemIds.Count, FavRowsPerColumn);
                // The background extends below the group to cover every favourite row: 4px plus
                // 38px per row.
                float bgBottom = groupBottom + 4f + favRows * FavLineH;

                RectTransform canvas = UguiHost.EnsureCanvas();
                if (canvas == null) { UguiPowerHide(); return; }
                EnsureUguiPower(canvas);
                UguiKit.SetOn(_ugPowerRoot, true);
                // The background starts 8px left of the content and 4px above the group, is 416px
                // wide, and adds 4px below the last row.
                UgSetRect(_ugPowerBg.rectTransform, left - 8f, groupY - 4f, 416f, bgBottom - groupY + 8f);

                // 统计时间按钮（上）
                UgPowerPairPos(_ugTimeBtnShadow, _ugTimeBtnText, left + 2f, groupY + 2f);
                // The time button sits on top and the scope button below, matching the IMGUI
                // layout.
                UguiKit.SetText(_ugTimeBtnShadow, _timeDdText);
                UguiKit.SetText(_ugTimeBtnText, _timeDdText);
                if (_ugTimeBtn != null) UgSetRect(_ugTimeBtn.transform as RectTransform, left, groupY, timeDdW, ddH);
                // 统计范围按钮（下）
                UgPowerPairPos(_ugScopeBtnShadow, _ugScopeBtnText, left + 2f, groupY + ddH + 2f);
                UguiKit.SetText(_ugScopeBtnShadow, _scopeDdText);
                UguiKit.SetText(_ugScopeBtnText, _scopeDdText);
                if (_ugScopeBtn != null) UgSetRect(_ugScopeBtn.transform as RectTransform, left, groupY + ddH, scopeDdW, ddH);
                // 发电 / 耗电
                UgPowerPairPos(_ugGenShadow, _ugGenText, left, groupBottom - lh * 2f);
                UguiKit.SetText(_ugGenShadow, _genLineText);
                UguiKit.SetText(_ugGenText, _genLineText);
                UguiKit.SetColor(_ugGenText, PowerGenColor);
                UgPowerPairPos(_ugConShadow, _ugConText, left, groupBottom - lh);
                UguiKit.SetText(_ugConShadow, _conLineText);
                UguiKit.SetText(_ugConText, _conLineText);
                UguiKit.SetColor(_ugConText, PowerConColor);

                // 点在 UI 之外时收起下拉
                if (_powerScopeOpen || _powerTimeOpen)
                {
                    // Outside clicks are detected through the EventSystem: a left press over no UI
                    // object closes both menus. Clicks on the panel's own widgets are handled by
                    // their listeners instead.
                    if (Input.GetMouseButtonDown(0))
                    {
                        UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
                        if (es == null || !es.IsPointerOverGameObject())
                        {
                            _powerScopeOpen = false;
                            _powerTimeOpen = false;
                        }
                    }
                }
                // The scope popup opens below both buttons at groupY + 84, and the time popup is
                // placed above the time button.
                SyncScopePopup(left, groupY + ddH * 2f + 4f, scopeDdW, ddH);
                SyncTimePopup(left, groupY, timeDdW, ddH);
                SyncFavRows(left, groupBottom, favRows);
            }
            catch (Exception ex)
            {
                UguiHost.FallBack(UguiHost.Power, "统计覆盖层", ex);
                DestroyUguiPower();
            }
        }

        /// <summary>统计范围下拉：内容变化（按键值）时才重建菜单项。</summary>
        private static void SyncScopePopup(float x, float y, float w, float ddH)
        {
            // Shows or hides the popup every call, but rebuilds its items only when the list or
            // the selection changes.
            UguiKit.SetOn(_ugScopePopup, _powerScopeOpen);
            if (!_powerScopeOpen) return;
            float popH = ddH * Mathf.Max(1, _astroNames.Count) + 8f;
            UgSetRect(_ugScopePopup, x, y, w, popH);
            // The key mixes the count, the selected index, and each value and name hash. A change
            // in selection alone yields a new key, so the green highlight is rebuilt.
            int key = _astroNames.Count * 7919 + _astroSelIdx + 7;
            for (int i = 0; i < _astroNames.Count; i++)
                key = key * 31 + _astroValues[i] + _astroNames[i].GetHashCode();
            if (key != _ugScopeKey)
            {
                _ugScopeKey = key;
                UgClearChildren(_ugScopePopup);
                for (int i = 0; i < _astroNames.Count; i++)
                {
                    // A copy of the loop variable is taken for the lambda, because a closure over
                    // i itself would see its final value.
                    int idx = i;
                    bool sel = i == _astroSelIdx;
                    UgDdItem(_ugScopePopup, "item" + i, 0f, 4f + i * ddH, w, ddH, _astroNames[i], sel, () => UgScopePicked(idx));
                }
            }
        }

        /// <summary>
        /// Mirrors the IMGUI scope selection: out-of-range indexes only close the menu. A new
        /// selection syncs the statistics window's combo and filter, then forces a refresh.
        /// </summary>
        private static void UgScopePicked(int i)
        {
            if (i < 0 || i >= _astroValues.Count)
            {
                _powerScopeOpen = false;
                return;
            }
            if (i != _astroSelIdx)
            {
                try
                {
                    UIRoot ur = UIRoot.instance;
                    UIStatisticsWindow statWin = ur != null && ur.uiGame != null ? ur.uiGame.statWindow : null;
                    if (statWin != null)
                    {
                        UIComboBox box = GetPanelAstroBox(statWin);
                        int si = box != null && box.ItemsData != null ? box.ItemsData.IndexOf(_astroValues[i]) : -1;
                        if (box != null && si >= 0) box.itemIndex = si;
                        if (statWin.astroFilter != _astroValues[i])
                        {
                            statWin.astroFilter = _astroValues[i];
                            statWin.RefreshAll();
                        }
                    }
                }
                catch { }
                _powerRefreshAt = -99f;
            }
            _powerScopeOpen = false;
        }

        /// <summary>统计时间下拉：向上弹出，选中档变化时才重建菜单项。</summary>
        private static void SyncTimePopup(float x, float timeY, float w, float ddH)
        {
            // Popup height is six 40px items plus 10px, placed so its bottom meets the time
            // button. Items are stacked in reverse as in the IMGUI menu.
            UguiKit.SetOn(_ugTimePopup, _powerTimeOpen);
            if (!_powerTimeOpen) return;
            float popH = ddH * FavTimeLevelCount + 10f;
            UgSetRect(_ugTimePopup, x, timeY - popH, w, popH);
            int level = PowerTimeLevel != null ? PowerTimeLevel.Value : 0;
            if (level < 0 || level > 5) level = 0;
            // The key depends only on the selected level, since the labels are fixed, so the items
            // are rebuilt only when the level changes.
            int key = level + 11;
            if (key != _ugTimeKey)
            {
                _ugTimeKey = key;
                UgClearChildren(_ugTimePopup);
                for (int i = 0; i < FavTimeLevelCount; i++)
                {
                    int idx = i;
                    float fy = 5 - i;   // 5,4,…,0（从上到下）
                    UgDdItem(_ugTimePopup, "item" + i, 0f, 4f + fy * ddH, w, ddH, TimeName(i), i == level, () => UgTimePicked(idx));
                }
            }
        }

        /// <summary>
        /// Writes and saves the level only when it changed; either way the menu closes.
        /// </summary>
        private static void UgTimePicked(int i)
        {
            int cur = PowerTimeLevel != null ? PowerTimeLevel.Value : 0;
            if (i != cur)
            {
                if (PowerTimeLevel != null) { PowerTimeLevel.Value = i; SaveQuiet(); }
                _powerRefreshAt = -99f;
            }
            _powerTimeOpen = false;
        }

        /// <summary>收藏行：条目组成变化时重建控件，每帧更新位置、文本与颜色。</summary>
        private static void SyncFavRows(float left, float groupBottom, int favRows)
        {
            // The key combines the row count with each row's id and kill flag, so rows are rebuilt
            // when the composition or order changes. Updated numbers alone reuse the widgets.
            int key = favRows + 3;
            for (int i = 0; i < favRows; i++)
                key = key * 31 + _favItemIds[i] * 2 + (_favKills[i] ? 1 : 0);
            if (key != _ugFavKey)
            {
                _ugFavKey = key;
                UgClearChildren(_ugFavRoot);
                _ugFavRows.Clear();
                int fontSize = 28;
                for (int i = 0; i < favRows; i++)
                {
                    UgFavRow row = new UgFavRow();
                    UnityEngine.UI.Image icon = UguiKit.NewRect(_ugFavRoot, "icon" + i, 0f, 0f, FavIconSize, FavIconSize).gameObject.AddComponent<UnityEngine.UI.Image>();
                    icon.raycastTarget = false;
                    icon.preserveAspect = true;
                    row.Icon = icon;
                    UgPowerTextPair(_ugFavRoot, "favp" + i, UgFavNumW, FavLineH, fontSize, out row.ProdShadow, out row.ProdText);
                    UgPowerTextPair(_ugFavRoot, "favc" + i, UgFavNumW, FavLineH, fontSize, out row.ConsShadow, out row.ConsText);
                    _ugFavRows.Add(row);
                }
            }
            for (int i = 0; i < favRows; i++)
            {
                UgFavRow row = _ugFavRows[i];
                // Rows start 4px below groupBottom and step by 38px, the same spacing as the IMGUI
                // path.
                float y = groupBottom + 4f + i * FavLineH;
                Sprite sp = _favIcons[i];
                if (sp != null)
                {
                    UguiKit.SetOn(row.Icon, true);
                    if (row.Icon.sprite != sp) row.Icon.sprite = sp;
                    UgSetRect(row.Icon.transform as RectTransform, left, y, FavIconSize, FavIconSize);
                }
                else
                {
                    UguiKit.SetOn(row.Icon, false);
                }
                float tx = left + FavIconSize + 8f;
                UgPowerPairPos(row.ProdShadow, row.ProdText, tx, y);
                UguiKit.SetText(row.ProdShadow, _favProdTexts[i]);
                UguiKit.SetText(row.ProdText, _favProdTexts[i]);
                UguiKit.SetColor(row.ProdText, _favKills[i] ? FavKillColor : FavProdColor);
                bool showCons = !_favKills[i];
                UguiKit.SetOn(row.ConsShadow, showCons);
                UguiKit.SetOn(row.ConsText, showCons);
                if (showCons)
                {
                    // The consumption text uses a fixed column 96px plus 32px after the production
                    // text, unlike the IMGUI path, which measures each text's width.
                    UgPowerPairPos(row.ConsShadow, row.ConsText, tx + UgFavNumW + FavNumGap, y);
                    UguiKit.SetText(row.ConsShadow, _favConsTexts[i]);
                    UguiKit.SetText(row.ConsText, _favConsTexts[i]);
                    UguiKit.SetColor(row.ConsText, FavConsColor);
                }
            }
        }
    }
}
