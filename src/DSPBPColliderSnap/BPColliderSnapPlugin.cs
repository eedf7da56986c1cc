/*
 * Rearranges the copies that the game lays out while a blueprint is dragged. A Harmony postfix on
 * DetermineDragDots rewrites tool.dotsSnapped in four steps. It rebuilds every blueprint
 * building's collider interval in longitude and latitude relative to the first copy's anchor, may
 * shift that anchor flush against an existing entity, derives per-axis copy strides from the
 * intervals, and regenerates the copies along one axis. The steps share static scratch lists
 * (ReuseColliderList, BpRects, NearbyEntities), so they must run in this order on one thread. A
 * second postfix logs predicted versus actual placement when debug output is on; Awake binds and
 * migrates the config, and Update toggles the feature by hotkey.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DSPBPColliderSnap
{
    // DSPBPColliderSnap —— 蓝图拖拽「碰撞盒对齐 + 磁吸已有建筑」模组
    //
    // 【背景】
    // 原版拖拽蓝图时按地面网格格数推进每一份拷贝的原点，完全不考虑建筑真实碰撞盒，
    // 于是拷贝之间要么留大缝、要么互相套壳。
    //
    // 【本模组做什么】（挂在 BuildTool_BlueprintPaste.DetermineDragDots 的 Postfix 上，重排拷贝落点）
    // 1) 碰撞盒对齐：读取 PrefabDesc 的建造碰撞体，按游戏摆放公式逐栋重建每栋建筑的经纬度区间，
    //    拷贝步距 = 逐楼两两约束下的最小经/纬度跨度 + 紧贴间距 + 吸附冗余（东西向 / 南北向分开配置），
    //    与地面格数无关；
    // 2) 磁吸已有建筑：落点靠近已建成建筑时，整组拷贝平移贴合其碰撞盒经纬度区间边缘。
    //
    // 【开关 / 总入口】
    // - 启用碰撞盒对齐（总开关，默认 false；进游戏按快捷键 Ctrl+Shift+J 切换）
    // - 磁吸已有建筑（默认 true）、磁吸半径、横向对齐阈值
    // - 紧贴间距 / 吸附冗余（东西向）/ 南北吸附冗余
    // - 拖拽份数上限、高纬度放宽 + 放宽建筑ID列表
    // - 输出碰撞盒核实数据（调试）
    // - 快捷键

    [BepInPlugin(GUID, NAME, VERSION)]
    public class BPColliderSnapPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so UnpatchSelf in OnDestroy removes only the
        /// patches made here.
        /// </summary>
        public const string GUID = "dsp.bpcollidersnap";
        public const string NAME = "DSPBPColliderSnap";
        public const string VERSION = "2.2.0";

        /// <summary>
        /// Set in Awake; the static patch methods reach the config through Instance and return
        /// early while it is null.
        /// </summary>
        internal static ManualLogSource Log;
        internal static BPColliderSnapPlugin Instance;
        /// <summary>
        /// Filled by CreatePluginConfig and used only in the load message.
        /// </summary>
        private string _cfgPath = "";
        private Harmony _harmony;
        private ConfigFile _cfg;

        /// <summary>
        /// RealignmentCore reads this first; when false it returns before touching any tool array,
        /// leaving the game's own drag dots in place.
        /// </summary>
        private ConfigEntry<bool> _enableSnap;      // EnableBPAlign（总开关）
        private ConfigEntry<bool> _magnetEnable;    // MagnetToExisting
        private ConfigEntry<float> _gap;            // GapMeters
        private ConfigEntry<float> _snapRedundancy; // SnapRedundancyMeters
        /// <summary>
        /// The effective north-south redundancy is the larger of this and _snapRedundancy, so it
        /// never drops below the east-west value.
        /// </summary>
        private ConfigEntry<float> _snapRedundancyLat; // 南北吸附冗余（米），默认 0.01m
        private ConfigEntry<float> _magnetRadius;   // MagnetRadiusMeters（米，默认 7.0）
        /// <summary>
        /// Zero or negative falls back to the magnet radius in TryMagnetSnap.
        /// </summary>
        private ConfigEntry<float> _lateralAlign;   // LateralAlignMeters（米，默认 0=跟随半径）
        /// <summary>
        /// Every read clamps this to 15..255, whatever the stored value is.
        /// </summary>
        private ConfigEntry<int> _dragLimit;        // BPDragLimit（拖拽拷贝份数上限，默认 99）
        /// <summary>
        /// Scaled by latitude in RealignmentCore into the clearance that BuildExactFootprint adds
        /// to the tangent-plane Footprint of listed buildings.
        /// </summary>
        private ConfigEntry<float> _hiLatSlack;     // HighLatSlackMeters（高纬度放宽留缝，米）
        private ConfigEntry<string> _relaxItemIds;  // RelaxItemIds（享受高纬度放宽的建筑物品ID）
        private ConfigEntry<bool> _debugDump;       // DebugDumpCollider
        private ConfigEntry<string> _hotkey;        // HotkeyToggle
        /// <summary>
        /// Migration in Awake stamps 2 and then 3, so each block runs at most once per config file.
        /// </summary>
        private ConfigEntry<int> _cfgVersion;       // 内部：配置版本（用于迁移）

        /// <summary>
        /// Compared by reference, so the collider dump is logged once per blueprint object rather
        /// than every frame.
        /// </summary>
        private BlueprintData _dumpedBp;
        /// <summary>
        /// The values in this group only apply until ParseHotkey overwrites them from the config.
        /// </summary>
        private string _hotkeyText = "LeftControl + LeftShift + J";
        private KeyCode _mainKey = KeyCode.J;
        private KeyCode[] _modifierKeys = new KeyCode[] { KeyCode.LeftControl, KeyCode.LeftShift };

        /// <summary>
        /// North-south stepping stops before a copy's absolute latitude would exceed this many
        /// radians.
        /// </summary>
        private const float MaxLayoutLatitudeRad = 1.4835f;
        /// <summary>
        /// Float 2π and π, used to wrap longitude differences into [-π, π) via Mathf.Repeat.
        /// </summary>
        private const float TwoPi = 6.2831855f;
        private const float PiF = 3.1415927f;

        // 调试日志节流
        private static float _lastPlacementLog;
        /// <summary>
        /// Both throttles use Time.unscaledTime, so game speed has no effect. Magnet logs are
        /// limited to one per 0.5 s and placement logs to one per 1.5 s.
        /// </summary>
        private static float _lastMagnetLog;

        // 「放宽建筑ID列表」解析结果
        private static readonly HashSet<short> RelaxIds = new HashSet<short>();

        /// <summary>
        /// Reusable scratch buffers. ReuseColliderList is overwritten by every
        /// CollectForBuildColliders call, so each caller must finish with it before the next call.
        /// BpRects is refilled by BuildExactFootprint (and by the placement debug postfix) and read
        /// by the stride, magnet, centering and collision helpers.
        /// </summary>
        private static readonly List<ColliderData> ReuseColliderList = new List<ColliderData>(32);
        private static readonly List<BpRect> BpRects = new List<BpRect>(64);
        private static readonly List<EntityIntervalInfo> NearbyEntities = new List<EntityIntervalInfo>(64);
        private static readonly List<int> MagnetCandIndices = new List<int>(64);
        /// <summary>
        /// Axis (0 = east-west, 1 = north-south) chosen by the previous magnet snap. Scoring favors
        /// repeating it, and it resets to -1 whenever no snap is found.
        /// </summary>
        private static int _lastMagnetAxis = -1;

        /// <summary>
        /// One blueprint building's collider bounds in radians: longitude and latitude offsets from
        /// the anchor's lng0/lat0, with longitude already wrapped to [-π, π).
        /// </summary>
        internal struct BpRect
        {
            public float lngMin;
            public float lngMax;
            public float latMin;
            public float latMax;
        }

        /// <summary>
        /// An existing entity's collider bounds, in the same anchor-relative radians as BpRect,
        /// plus its entity pool index so the collision test can skip the snap target itself.
        /// </summary>
        private struct EntityIntervalInfo
        {
            public int poolIndex;
            public float lngMin;
            public float lngMax;
            public float latMin;
            public float latMax;
        }

        /// <summary>
        /// Bounds in meters on the anchor's tangent plane, measured along the east and north unit
        /// vectors from the anchor point.
        /// </summary>
        internal struct Footprint
        {
            public float minE;
            public float maxE;
            public float minN;
            public float maxN;
        }

        /// <summary>
        /// Order matters: create config, bind, first save, parse hotkey, migrate, re-parse, rebuild
        /// relax IDs, save, subscribe to changes, then patch. Any exception is logged, and the
        /// final load line is still written.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            try
            {
                _cfg = CreatePluginConfig(out _cfgPath);
                // With auto-save off, assigning .Value only changes memory; every path that
                // changes a setting calls SaveQuiet itself.
                _cfg.SaveOnConfigSet = false; // 统一在结尾一次性落盘，避免逐项写入

                // ---------------------------------------------------------------
                // 对齐 / Align
                // ---------------------------------------------------------------
                _enableSnap = _cfg.Bind("对齐/Align", "启用碰撞盒对齐", false,
                    "v2.1.9 起默认关闭：进游戏后按快捷键【Ctrl+Shift+N】开启（游戏内会弹出“已开启/已关闭”提示）。开启后拖拽铺设蓝图时，拷贝间距按建筑真实碰撞盒排布（忽略地面网格格数），并磁吸最近建筑。false = 完全恢复原版行为。");
                _magnetEnable = _cfg.Bind("对齐/Align", "磁吸已有建筑", true,
                    "拖拽蓝图时，落点靠近已建成建筑会自动贴合其碰撞盒边缘（整组拷贝一起平移）。");
                _gap = _cfg.Bind("对齐/Align", "紧贴间距(米)", 0.0f,
                    "拷贝之间、以及磁吸贴合时的留缝，单位米。0 = 完全紧贴（碰撞盒边缘对碰撞盒边缘）。");
                _snapRedundancy = _cfg.Bind("对齐/Align", "吸附冗余(米)", 0.0025f,
                    "磁吸与拷贝步距在“经纬度区间恰好相接”之外额外留的安全余量。v2.1.3 起默认 0.0025 m（2.5 mm）：0 间距实测在部分坡地/浮点场景仍会临界判红；2.5 mm 肉眼不可见。想完全零容错可设 0。");
                _snapRedundancyLat = _cfg.Bind("对齐/Align", "南北吸附冗余(米)", 0.01f,
                    "南北向（Y 轴：上下拖拽 / 纵向贴合）额外留的冗余。v2.2.0 起默认 0.01 m（1 cm）：纵向贴合时相邻结构的纬度位置会随经度格宽取档轻微跳动，1 cm 更稳；东西向仍用“吸附冗余(米)”。");
                _magnetRadius = _cfg.Bind("对齐/Align", "磁吸半径(米)", 7.0f,
                    "落点与已有建筑碰撞盒边缘的距离小于该值时触发贴合（跨小空隙也能吸过去）。0 = 关闭磁吸。");
                _lateralAlign = _cfg.Bind("对齐/Align", "横向对齐阈值(米)", 0.0f,
                    "贴合时若横向错位小于该值则强制对齐到同一条线。0 = 自动取磁吸半径。");
                _dragLimit = _cfg.Bind("对齐/Align", "拖拽份数上限", 99,
                    "拖拽铺设的最大拷贝份数（默认 99）。原版上限 15（dotsSnapped 数组容量），本模组放宽到最多 255；受游戏蓝图建筑总量上限（默认 15000）约束，份数×蓝图建筑数超限后游戏会拒绝粘贴。范围自动收敛到 15~255。");
                _hiLatSlack = _cfg.Bind("对齐/Align", "高纬度放宽(米)", 0f,
                    "v2.1.2 起已无实际作用（保留兼容）：碰撞足迹按游戏本体摆放公式逐栋精确重建，曲率外扩与分拣器 pitch/tilt 旋转已自动计入，拷贝间距与磁吸都按经纬度区间恰好相接（0 间距）计算。");
                _relaxItemIds = _cfg.Bind("对齐/Align", "放宽建筑ID列表", "2310,2318,2309,2317",
                    "享受高纬度放宽的建筑物品ID（逗号分隔）。2310 = 微型粒子对撞机，2309 = 化工厂，2317 = 量子化工厂（化工厂模型的两个ID）。列表为空 = 不放宽任何建筑。");

                // ---------------------------------------------------------------
                // 调试 / Debug
                // ---------------------------------------------------------------
                _debugDump = _cfg.Bind("调试/Debug", "输出碰撞盒核实数据", false,
                    "v2.1.9 起默认关闭。开启后，拖拽时会在日志输出实摆验证（游戏实际摆放 vs 模组预测的逐楼偏差）、极限拷贝步距与磁吸决策，供核对问题；平时关闭以免日志刷屏。");

                // ---------------------------------------------------------------
                // 快捷键 / Hotkey
                // ---------------------------------------------------------------
                _hotkey = _cfg.Bind("快捷键/Hotkey", "快捷键", "LeftControl + LeftShift + J",
                    "运行时开启/关闭本模组对齐功能的快捷键（开关时游戏内会弹出提示）。格式与原版键名一致，例如 LeftControl + LeftShift + J、None + F8。v3.3.7 起默认改为 LeftControl + LeftShift + J：原 N 键与工具箱「蓝图拖拽最小间隔」默认键冲突（两功能同时触发）。");

                // A freshly created file also reads 0 here and runs the migration blocks. Those
                // blocks only rewrite values equal to the listed old ones, so newly bound defaults
                // survive.
                _cfgVersion = _cfg.Bind("内部/Internal", "配置版本", 0, "内部使用：记录配置默认值迁移版本，请勿手动修改。");

                // 首次落盘，便于玩家找到配置文件
                SaveQuiet();

                // Parsed once before migration so _hotkeyText is valid even if a later step
                // throws.
                ParseHotkey();

                // 迁移：从旧版本配置文件升级时，自动把过时的默认值改到新版本的默认值。
                // 已经自定义过的值不会被覆盖。
                if (_cfgVersion.Value < 2)
                {
                    // 旧默认快捷键一并迁移
                    if (_hotkey.Value == "LeftAlt + B" || _hotkey.Value == "LeftControl + LeftShift + M")
                    {
                        _hotkey.Value = "LeftControl + LeftShift + N";
                    }
                    // 磁吸半径旧默认 3m / 5m → 7m
                    if (Mathf.Abs(_magnetRadius.Value - 3f) < 0.0001f || Mathf.Abs(_magnetRadius.Value - 5f) < 0.0001f)
                    {
                        _magnetRadius.Value = 7.0f;
                    }
                    // 吸附冗余旧默认 → 2.5mm（0.0025m）
                    if (Mathf.Abs(_snapRedundancy.Value - 0.05f) < 0.0001f ||
                        Mathf.Abs(_snapRedundancy.Value - 0.005f) < 0.0001f ||
                        Mathf.Abs(_snapRedundancy.Value) < 1e-6f)
                    {
                        _snapRedundancy.Value = 0.0025f;
                    }
                    // 高纬度放宽旧默认 → 0m
                    if (Mathf.Abs(_hiLatSlack.Value - 0.75f) < 0.0001f ||
                        Mathf.Abs(_hiLatSlack.Value - 0.25f) < 0.0001f ||
                        Mathf.Abs(_hiLatSlack.Value - 0.45f) < 0.0001f)
                    {
                        _hiLatSlack.Value = 0f;
                    }
                    // 放宽建筑ID列表加入量子化工厂(2317)
                    if (_relaxItemIds.Value == "2310,2318,2309")
                    {
                        _relaxItemIds.Value = "2310,2318,2309,2317";
                    }
                    // v2.1.9 起默认全部关闭
                    if (_cfgVersion.Value < 1)
                    {
                        _enableSnap.Value = false;
                        _debugDump.Value = false;
                    }
                    // v2.2.0 南北吸附冗余默认 5mm→1cm
                    if (Mathf.Abs(_snapRedundancyLat.Value - 0.005f) < 0.0001f)
                    {
                        _snapRedundancyLat.Value = 0.01f;
                    }
                    // Stamping 2 lets the next block run in the same pass, so a hotkey just
                    // rewritten to the N combination is rewritten again to the J combination.
                    _cfgVersion.Value = 2;
                }
                // v3.3.7 起：原 N 键与工具箱「蓝图拖拽最小间隔」默认键冲突（两功能同时触发）；
                // 旧配置仍为 N 键时，自动改为 LeftControl + LeftShift + J。
                if (_cfgVersion.Value < 3)
                {
                    if (_hotkey.Value == "LeftControl + LeftShift + N")
                    {
                        _hotkey.Value = "LeftControl + LeftShift + J";
                    }
                    _cfgVersion.Value = 3;
                }

                // Re-parsed because migration may have changed the hotkey string. The
                // SettingChanged handlers are attached only afterwards, so migration writes do not
                // fire them.
                ParseHotkey();
                RefreshRelaxIds();
                SaveQuiet();

                _hotkey.SettingChanged += (s, e) => { ParseHotkey(); };
                _relaxItemIds.SettingChanged += (s, e) => { RefreshRelaxIds(); };

                // Targets are found by name through reflection. A missing DetermineDragDots logs
                // an error and leaves the mod inactive, while a missing DeterminePreviewsPrestage
                // only disables the placement debug log.
                _harmony = new Harmony(GUID);
                var target = AccessTools.Method(typeof(BuildTool_BlueprintPaste), "DetermineDragDots");
                if (target != null)
                {
                    _harmony.Patch(target, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(BPColliderSnapPlugin), nameof(DetermineDragDots_Postfix))));
                    Log.LogInfo("已挂载补丁：BuildTool_BlueprintPaste.DetermineDragDots（拖拽落点重排）。");
                }
                else
                {
                    Log.LogError("找不到 BuildTool_BlueprintPaste.DetermineDragDots，本模组无法工作（游戏版本不匹配？）。");
                }

                var preTarget = AccessTools.Method(typeof(BuildTool_BlueprintPaste), "DeterminePreviewsPrestage");
                if (preTarget != null)
                {
                    _harmony.Patch(preTarget, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(BPColliderSnapPlugin), nameof(DeterminePreviewsPrestage_Postfix))));
                    Log.LogInfo("已挂载补丁：BuildTool_BlueprintPaste.DeterminePreviewsPrestage（实摆位置验证）。");
                }
            }
            catch (Exception e)
            {
                Log.LogError("初始化失败：" + e);
            }

            Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "{0} v{1} 已加载（默认关闭，进游戏按 {2} 开启）。快捷键：{2}；配置文件：{3}",
                NAME, VERSION, _hotkeyText, _cfgPath));
        }

        /// <summary>
        /// Removes this instance's patches; any failure is swallowed so unload always clears
        /// Instance.
        /// </summary>
        private void OnDestroy()
        {
            try { if (_harmony != null) _harmony.UnpatchSelf(); } catch { }
            Instance = null;
        }

        private void Update()
        {
            try
            {
                // Skips hotkey checks while a text field has input focus, so typing the
                // combination does not toggle the feature.
                if (VFInput.inputing) return;
                if (DSPGalbevelToolbox.HotkeyHub.ComboPressed(_mainKey, _modifierKeys))
                {
                    // Flipped and saved at once because auto-save is off; the same message is
                    // shown as a popup and written to the log.
                    _enableSnap.Value = !_enableSnap.Value;
                    SaveQuiet();
                    string tipText = DSPBlueprintOffset.L10n.T(
                        "蓝图碰撞盒对齐 v" + VERSION + " 已" + (_enableSnap.Value ? "开启" : "关闭"),
                        "BP collider snap v" + VERSION + " turned " + (_enableSnap.Value ? "ON" : "OFF"));
                    Tip(tipText);
                    Log.LogInfo(tipText);
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // 配置（官方 ConfigFile 格式，方便玩家看注释直接改）
        // ------------------------------------------------------------------

        /// <summary>与 BpCopySpacing 同理：插件装在目录 Apps\GalbevelToolBox_3.2.2_\plugins，
        /// 但 BepInEx.Paths.PluginPath 可能仍指向 BepInEx\plugins，配置文件会落盘到错误路径，
        /// 导致首启默认 false 且用户改 cfg 后重启无效。配置必须跟随 DLL 所在的子目录。</summary>
        private ConfigFile CreatePluginConfig(out string path)
        {
            string dir = null;
            try
            {
                if (Info != null && !string.IsNullOrEmpty(Info.Location))
                {
                    dir = Path.GetDirectoryName(Info.Location);
                }
            }
            catch { }

            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                dir = Path.Combine(Paths.PluginPath, NAME);
            }

            // BepInEx 5 加载顶层DLL（DirectoryName=plugins）时 Info.Location 常退化成 plugins，
            // 必须再回退到 plugins\<NAME>，禁止写到 plugins 根目录
            string trimmedDir = dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(Path.GetFileName(trimmedDir), "plugins", StringComparison.OrdinalIgnoreCase))
            {
                dir = Path.Combine(trimmedDir, NAME);
            }

            try { Directory.CreateDirectory(dir); } catch { }

            path = Path.Combine(dir, "DSPBPColliderSnap.cfg");
            // Runs before the ConfigFile is opened, so whatever file it leaves at this path is
            // what Bind reads.
            DSPGalbevelToolbox.CfgMigrator.RestorePluginCfg(path, "DSPBPColliderSnap.cfg");
            try
            {
                return new ConfigFile(path, true);
            }
            catch (Exception ex)
            {
                Log.LogWarning("插件目录无法写入配置（" + ex.Message + "），改用 BepInEx/config。");
                path = Path.Combine(Paths.ConfigPath, "dsp.bpcollidersnap.cfg");
                return new ConfigFile(path, true);
            }
        }

        /// <summary>
        /// Any IO error is swallowed, and the method does nothing before _cfg exists.
        /// </summary>
        private void SaveQuiet()
        {
            try
            {
                if (_cfg != null)
                {
                    _cfg.Save();
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // 快捷键解析（如 "LeftControl + LeftShift + J"）
        // ------------------------------------------------------------------
        private static bool IsModifierKey(KeyCode key)
        {
            // Used only by the fallback parser, to sort keys into modifiers and the main key.
            return key == KeyCode.LeftShift || key == KeyCode.RightShift ||
                   key == KeyCode.LeftControl || key == KeyCode.RightControl ||
                   key == KeyCode.LeftAlt || key == KeyCode.RightAlt ||
                   key == KeyCode.LeftCommand || key == KeyCode.RightCommand ||
                   key == KeyCode.LeftWindows || key == KeyCode.RightWindows;
        }

        /// <summary>
        /// Tries HotkeyHub.TryParse first. Otherwise it splits on '+', trims each part, and skips
        /// empty, "None" and unknown names; the first non-modifier becomes the main key, later
        /// non-modifiers are ignored, and duplicate modifiers are dropped. Example: "None + F8"
        /// gives main F8 with no modifiers.
        /// </summary>
        private void ParseHotkey()
        {
            if (!string.IsNullOrEmpty(_hotkey?.Value) && DSPGalbevelToolbox.HotkeyHub.TryParse(_hotkey.Value, out var parsedMain, out var parsedMods))
            {
                _mainKey = parsedMain;
                _modifierKeys = parsedMods ?? new KeyCode[0];
                var hotkeyDisplay = new List<string> { _mainKey.ToString() };
                for (int i = 0; i < _modifierKeys.Length; i++) hotkeyDisplay.Add(_modifierKeys[i].ToString());
                // The display text is sorted by name, so it can differ from the config order:
                // LeftControl, LeftShift and J display as "J + LeftControl + LeftShift".
                hotkeyDisplay.Sort();
                _hotkeyText = string.Join(" + ", hotkeyDisplay.ToArray());
                return;
            }
            var modifiers = new List<KeyCode>();
            var main = KeyCode.None;
            var s = _hotkey?.Value;
            if (!string.IsNullOrEmpty(s))
            {
                var parts = s.Split('+');
                for (int i = 0; i < parts.Length; i++)
                {
                    var name = parts[i].Trim();
                    if (name.Length == 0 || string.Equals(name, "None", StringComparison.OrdinalIgnoreCase)) continue;
                    KeyCode k;
                    if (!Enum.TryParse(name, true, out k)) continue;
                    if (IsModifierKey(k))
                    {
                        if (!modifiers.Contains(k)) modifiers.Add(k);
                    }
                    else if (main == KeyCode.None)
                    {
                        main = k;
                    }
                }
            }
            // With only modifiers, the last one becomes the main key: "LeftShift + LeftControl"
            // gives main LeftControl with modifier LeftShift.
            if (main == KeyCode.None && modifiers.Count > 0)
            {
                main = modifiers[modifiers.Count - 1];
                modifiers.RemoveAt(modifiers.Count - 1);
            }
            // 默认 LeftControl + LeftShift + J
            if (main == KeyCode.None)
            {
                main = KeyCode.J;
                modifiers.Clear();
                modifiers.Add(KeyCode.LeftControl);
                modifiers.Add(KeyCode.LeftShift);
            }
            _mainKey = main;
            _modifierKeys = modifiers.ToArray();

            var display = new List<string> { _mainKey.ToString() };
            for (int i = 0; i < _modifierKeys.Length; i++) display.Add(_modifierKeys[i].ToString());
            display.Sort();
            _hotkeyText = string.Join(" + ", display.ToArray());
        }

        // ------------------------------------------------------------------
        // 对外读写接口
        // ------------------------------------------------------------------

        internal string GetHotkeyText()
        {
            // Returns the raw config string, not the sorted display text held in _hotkeyText.
            try { return _hotkey != null ? _hotkey.Value : "LeftControl + LeftShift + J"; }
            catch { return "LeftControl + LeftShift + J"; }
        }

        /// <summary>
        /// Returns null when the entry is unbound or anything throws. An unchanged value returns
        /// the current display text; otherwise it writes and saves, and SettingChanged re-runs
        /// ParseHotkey.
        /// </summary>
        internal string TrySetHotkey(KeyCode main, KeyCode[] modifiers)
        {
            try
            {
                if (_hotkey == null) return null;
                string text = DSPGalbevelToolbox.HotkeyHub.Format(main, modifiers);
                if (string.Equals(_hotkey.Value, text, StringComparison.Ordinal))
                {
                    return _hotkeyText;
                }
                _hotkey.Value = text;
                SaveQuiet();
                return text;
            }
            catch { return null; }
        }

        internal bool GetEnableSnap()
        {
            // False when the entry is not bound yet.
            try { return _enableSnap != null && _enableSnap.Value; }
            catch { return false; }
        }

        internal void SetEnableSnap(bool value)
        {
            try
            {
                // Returns without a popup when the value is already the requested one, so only
                // real changes are announced.
                if (_enableSnap == null || _enableSnap.Value == value) return;
                _enableSnap.Value = value;
                SaveQuiet();
                string tipText = DSPBlueprintOffset.L10n.T(
                    "蓝图碰撞盒对齐 v" + VERSION + " 已" + (value ? "开启" : "关闭"),
                    "BP collider snap v" + VERSION + " turned " + (value ? "ON" : "OFF"));
                Tip(tipText);
                Log.LogInfo(tipText);
            }
            catch { }
        }

        internal int GetDragLimit()
        {
            // Falls back to 255 when the entry is not bound or reading throws.
            try { return _dragLimit != null ? Mathf.Clamp(_dragLimit.Value, 15, 255) : 255; }
            catch { return 255; }
        }

        internal int TrySetDragLimit(int value)
        {
            try
            {
                if (_dragLimit == null) return -1;
                // Out-of-range requests are clamped before storing: 500 becomes 255 and 3 becomes
                // 15. The clamped value is returned, or -1 on failure.
                int v = Mathf.Clamp(value, 15, 255);
                if (_dragLimit.Value != v)
                {
                    _dragLimit.Value = v;
                    SaveQuiet();
                }
                return v;
            }
            catch { return -1; }
        }

        // ------------------------------------------------------------------
        // 放宽标记（「放宽建筑ID列表」解析）
        // ------------------------------------------------------------------
        private static void RefreshRelaxIds()
        {
            // Cleared first, so an empty or missing setting leaves no building relaxed. Entries
            // that do not parse as a positive short are skipped: "2310, abc, -5" yields only 2310.
            RelaxIds.Clear();
            var inst = Instance;
            if (inst == null || inst._relaxItemIds == null || string.IsNullOrEmpty(inst._relaxItemIds.Value)) return;
            var parts = inst._relaxItemIds.Value.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                short v;
                if (short.TryParse(parts[i].Trim(), out v) && v > 0) RelaxIds.Add(v);
            }
        }

        private static bool IsRelaxItem(short itemId)
        {
            // Non-positive IDs never match, which also matches the filter RefreshRelaxIds applies.
            return itemId > 0 && RelaxIds.Contains(itemId);
        }

        // ------------------------------------------------------------------
        // 磁吸候选缓存：锚点移动不大、建筑数量未变时复用上次扫描结果
        // ------------------------------------------------------------------
        private static int _magnetCacheCursor = -1;  // 上次扫描时所用的 entityCursor（用于建筑变动判定）
        /// <summary>
        /// The candidate cache is keyed by factory reference, entity cursor, search radius and
        /// anchor position; TryMagnetSnap checks all four before reusing MagnetCandIndices.
        /// </summary>
        private static Vector3 _magnetCacheAnchor;
        private static PlanetFactory _magnetCacheFactory;
        private static float _magnetCacheScanRadius;

        private static float Round2Int(float d)
        {
            // Rounds half away from zero through an int cast: 2.5 becomes 3, -2.5 becomes -3, and
            // 2.4 becomes 2.
            return d > 0f ? (int)(d + 0.5f) : (int)(d - 0.5f);
        }

        /// <summary>
        /// True at most once per 0.5 s and only with debug dump on. Calling it updates the
        /// timestamp, so each true result uses up the slot.
        /// </summary>
        private static bool MagnetLogDue()
        {
            var inst = Instance;
            if (inst == null || !inst._debugDump.Value) return false;
            if (Time.unscaledTime < _lastMagnetLog + 0.5f) return false;
            _lastMagnetLog = Time.unscaledTime;
            return true;
        }

        // ------------------------------------------------------------------
        // Harmony 后置补丁
        // ------------------------------------------------------------------

        internal static void DetermineDragDots_Postfix(BuildTool_BlueprintPaste __instance)
        {
            try
            {
                RealignmentCore(__instance);
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogWarning("拖拽落点对齐失败（已退回原版行为）：" + e.Message);
            }
        }

        private static void RealignmentCore(BuildTool_BlueprintPaste tool)
        {
            var inst = Instance;
            if (inst == null || tool == null) return;
            // Checked on every call, so toggling takes effect on the next drag update.
            if (!inst._enableSnap.Value) return;

            var bp = tool.blueprint;
            if (bp == null || bp.buildings == null || bp.buildings.Length == 0) return;

            var planet = tool.planet;
            if (planet == null || !planet.factoryLoaded) return;
            var factory = planet.factory;
            if (factory == null || factory.entityPool == null) return;

            var dots = tool.dotsSnapped;
            // Needs at least one game-placed dot; a cursor beyond the array is clamped to its
            // length.
            if (dots == null || dots.Length == 0 || tool.dotsCursor <= 0) return;
            if (tool.dotsCursor > dots.Length) tool.dotsCursor = dots.Length;

            // v2.1.4 起：上限配置化（默认 99）
            int limit = Mathf.Clamp(inst._dragLimit.Value, 15, 255);
            // 拷贝坐标数组：原 15 格扩容至 limit
            if (dots.Length < limit)
            {
                Array.Resize(ref tool.dotsSnapped, limit);
                dots = tool.dotsSnapped;
            }
            if (tool.bpGratBoxArr == null || tool.bpGratBoxArr.Length < limit) {
                tool.bpGratBoxArr = new BPGratBox[limit]; tool.gratBoxCursor = 0;
            }
            if (tool.bpGratBoxConditionArr == null || tool.bpGratBoxConditionArr.Length < limit)
                tool.bpGratBoxConditionArr = new IntVector4[limit];

            // ------- 锚点（dotsSnapped[0] 即第一份拷贝的落点） -------
            var cursor = dots[0];
            // A zero-length dots[0] has no direction, so no latitude or longitude can be derived
            // from it.
            if (cursor.sqrMagnitude < 1e-8f) return;

            float radius = planet.realRadius;
            if (radius <= 1f) return;

            // The east and north vectors are the unit derivatives of the surface direction with
            // respect to longitude and latitude, under the atan2(x, -z) longitude convention that
            // ExactBuildingRect and EntityInterval also use.
            Vector3 upDir = cursor.normalized;
            float lat0 = BlueprintUtils.GetLatitudeRad(upDir);
            float lng0 = BlueprintUtils.GetLongitudeRad(upDir);

            // 切平面基向量：东、北
            float sLat = Mathf.Sin(lat0), cLat = Mathf.Cos(lat0);
            float sLng = Mathf.Sin(lng0), cLng = Mathf.Cos(lng0);
            Vector3 east = new Vector3(cLng, 0f, sLng);
            Vector3 north = new Vector3(-sLat * sLng, cLat, sLat * cLng);

            int seg = tool.segment;
            float latRadPerGrid = BlueprintUtils.GetLatitudeRadPerGrid(seg);

            // 旋转象限（0~3 对应 0/90/180/270 度）
            int yawQ = Mathf.FloorToInt(tool.yaw / 89.9f);
            yawQ = ((yawQ % 4) + 4) % 4;
            // In quadrants 1 and 2 grid offsets are mirrored along longitude, and in 2 and 3 along
            // latitude, so ExactBuildingRect counts from the opposite corner.
            bool lngNeg = yawQ == 1 || yawQ == 2;
            bool latNeg = yawQ == 2 || yawQ == 3;

            var area = bp.areas != null && bp.areas.Length > 0
                ? bp.areas[Mathf.Clamp(bp.primaryAreaIdx, 0, bp.areas.Length - 1)]
                : null;
            if (area == null) return;

            // 多区域蓝图不修正
            if (bp.areas.Length > 1) return;

            // The area's width and height for this yaw, passed on as awh to mirror grid offsets.
            Vector2 layoutWH = BlueprintUtils.TransitionWidthAndHeight(tool.yaw, area.width, area.height);

            // 高纬度放宽：纬度 15°~35° 之间线性生效
            float slack = Mathf.Max(0f, inst._hiLatSlack.Value);
            float absLatDeg = Mathf.Abs(lat0) * Mathf.Rad2Deg;
            // Example with slack 0.4 m: at 25° latitude the factor is (25-15)/20 = 0.5, so
            // clearance is 0.2 m; at 10° it is 0 and at 40° it is the full 0.4 m.
            float clearance = slack * Mathf.Clamp((absLatDeg - 15f) / 20f, 0f, 1f);
            // Radians of longitude per grid cell at the anchor latitude; it widens toward the
            // poles, so every building is placed with this one anchor value.
            float lngStep = BlueprintUtils.GetLongitudeRadPerGrid(lat0, seg);

            Footprint footprint;
            float lngSpanRad, latSpanRad;
            // Fails when no building yields colliders or a span is zero; the method then returns
            // with the game's dots untouched.
            if (!BuildExactFootprint(tool, bp, factory, cursor, east, north, lat0, lng0, radius, latRadPerGrid, lngStep,
                    yawQ, layoutWH, lngNeg, latNeg, clearance, out footprint, out lngSpanRad, out latSpanRad))
            {
                return;
            }

            // Logged once per blueprint object while debug is on, using the BpRects just filled
            // above.
            if (inst._debugDump.Value && inst._dumpedBp != bp)
            {
                inst._dumpedBp = bp;
                DumpBlueprintColliders(bp, factory, footprint, lngSpanRad, latSpanRad, radius, lat0, seg);
            }

            // ------- 拖拽方向：锚点 → 当前光标 -------
            float anchorMag = cursor.magnitude;
            Vector3 anchorDir = cursor.normalized;
            float anchorLat = BlueprintUtils.GetLatitudeRad(anchorDir);
            float anchorLng = BlueprintUtils.GetLongitudeRad(anchorDir);
            // The drag end is the snapped ground cursor passed through the game's cursor
            // recalculation; when it coincides with the anchor, the raw cursor difference is used
            // instead.
            Vector3 dragTarget = BlueprintUtils.RecalculateCursorPos(tool.castGroundPosSnapped, tool.yaw, bp, tool.anchorType, seg);
            Vector3 dragVec = dragTarget - anchorDir * anchorMag;
            if (dragVec.sqrMagnitude < 1e-8f)
            {
                dragVec = tool.castGroundPosSnapped - cursor;
            }
            if (dragVec.sqrMagnitude < 1e-8f) return;

            float targetLng = BlueprintUtils.GetLongitudeRad(dragTarget.normalized);
            float targetLat = BlueprintUtils.GetLatitudeRad(dragTarget.normalized);
            // Wraps the longitude difference the short way round: anchor 3.1 and target -3.1 give
            // raw -6.2, which becomes about 0.083 rad, eastward across the seam.
            float dLng = Mathf.Repeat(targetLng - anchorLng + PiF, TwoPi) - PiF;
            float dLat = targetLat - anchorLat;
            // Uses the smaller cosine of the two latitudes, floored at 0.0001 so the product never
            // reaches zero near a pole.
            float cosMin = Mathf.Min(Mathf.Max(Mathf.Abs(cLat), 0.0001f), Mathf.Max(Mathf.Abs(Mathf.Cos(targetLat)), 0.0001f));
            // Horizontal wins when scaled east-west travel times 1.2 is at least the north-south
            // travel, so near-diagonal drags lean east-west. Example: dLng 0.01 at cos 0.5 gives
            // 0.006, which beats dLat 0.0055.
            bool horizontal = Mathf.Abs(dLng) * cosMin * 1.2f >= Mathf.Abs(dLat);
            int preferAxis = horizontal ? 0 : 1;

            // ------- 磁吸已有建筑：整组平移 -------
            if (inst._magnetEnable.Value && inst._magnetRadius.Value > 0f)
            {
                // BpRects and the spans were computed against the unshifted anchor; the snap moves
                // the whole group by one offset in longitude and latitude.
                TryMagnetSnap(factory, cursor, lat0, lng0, radius, lngSpanRad, latSpanRad, preferAxis, ref cursor);
            }
            // Written even for a single copy, so a lone paste also snaps.
            dots[0] = cursor;
            // Only one copy: done after the magnet step, with no stride needed.
            if (tool.dotsCursor <= 1) return;

            // ------- 拷贝步距：逐楼两两约束的最小经/纬度跨度 + 间距 + 冗余 -------
            float gap = Mathf.Max(0f, inst._gap.Value);
            float redundancyLng = Mathf.Max(0f, inst._snapRedundancy.Value);
            float redundancyLat = Mathf.Max(Mathf.Max(0f, inst._snapRedundancy.Value), Mathf.Max(0f, inst._snapRedundancyLat.Value));
            float strideLng = ChainStrideLng();
            float strideLat = ChainStrideLat();
            // Meters per step. Example: strideLng 0.002 rad, R 200 m, equator, gap 0, redundancy
            // 0.0025 gives 0.4025 m; strideLat 0.003 rad with lat redundancy 0.01 gives 0.61 m.
            float stepLngMeters = gap + redundancyLng + strideLng * radius * Mathf.Max(Mathf.Abs(cLat), 0.0001f);
            float stepLatMeters = gap + redundancyLat + strideLat * radius;
            // Both steps under 5 cm: returns, leaving only the snapped dots[0] rewritten.
            if (stepLngMeters < 0.05f && stepLatMeters < 0.05f) return;

            // Anchor values are recomputed because the magnet step may have moved cursor.
            anchorMag = cursor.magnitude;
            anchorDir = cursor.normalized;
            anchorLat = BlueprintUtils.GetLatitudeRad(anchorDir);
            anchorLng = BlueprintUtils.GetLongitudeRad(anchorDir);
            int maxCount = Mathf.Min(dots.Length, limit);
            dots[0] = anchorDir * anchorMag;
            int count = 1;

            if (horizontal)
            {
                // 东西向：同纬度，沿经度推进
                float cosA = Mathf.Max(Mathf.Abs(Mathf.Cos(anchorLat)), 0.0001f);
                if (cosA <= 0.0001f) return;
                // Converts meters to longitude radians at the anchor latitude. Copies sit at
                // i*stepRad until past |dLng| plus 0.0001: dLng 0.01 and step 0.0025 give offsets
                // up to 0.01, five dots in all. dLng still refers to the pre-snap anchor.
                float stepRad = stepLngMeters / (radius * cosA);
                if (stepRad < 1e-6f) return;
                int sign = dLng >= 0f ? 1 : -1;
                float reach = Mathf.Abs(dLng) + 0.0001f;
                for (int i = 1; i < maxCount; i++)
                {
                    float offset = i * stepRad;
                    if (offset > reach) break;
                    float lng = anchorLng + sign * offset;
                    dots[count++] = BlueprintUtils.GetDir(lng, anchorLat) * anchorMag;
                }
            }
            else
            {
                // 南北向：同经度，沿纬度推进
                float stepRad = stepLatMeters / radius;
                if (stepRad < 1e-6f) return;
                int sign = dLat >= 0f ? 1 : -1;
                float lat = anchorLat;
                float travelled = 0f;
                float reach = Mathf.Abs(dLat) + 0.0001f;
                for (int i = 1; i < maxCount; i++)
                {
                    lat += sign * stepRad;
                    travelled += stepRad;
                    if (travelled > reach || Mathf.Abs(lat) > MaxLayoutLatitudeRad) break;
                    dots[count++] = BlueprintUtils.GetDir(anchorLng, lat) * anchorMag;
                }
            }
            // Replaces the game's count, so any dots the game left past count are no longer used.
            tool.dotsCursor = count;
        }

        // ------------------------------------------------------------------
        // 精确碰撞足迹：按游戏摆放公式逐栋重建
        // ------------------------------------------------------------------

        private static bool ExactBuildingRect(BuildTool_BlueprintPaste tool, PlanetFactory factory, BlueprintBuilding b,
            Vector3 anchor, Vector3 east, Vector3 north, float lat0, float lng0, float radius, float latRadPerGrid,
            float lngStep, int yawQ, Vector2 awh, bool lngNeg, bool latNeg, out Footprint rect,
            out float lngMin, out float lngMax, out float latMin, out float latMax)
        {
            rect = default(Footprint);
            rect.minE = float.MaxValue;
            rect.minN = float.MaxValue;
            rect.maxE = float.MinValue;
            rect.maxN = float.MinValue;
            lngMin = float.MaxValue;
            lngMax = float.MinValue;
            latMin = float.MaxValue;
            latMax = float.MinValue;
            if (b == null) return false;

            PrefabDesc desc = GetPrefabDesc(b.modelIndex, factory);
            if (desc == null) return false;
            CollectForBuildColliders(desc);
            if (ReuseColliderList.Count == 0) return false;

            Vector2 offset = BlueprintUtils.TransitionWidthAndHeight(tool.yaw, b.localOffset_x, b.localOffset_y);
            // Example of mirroring: with awh.x 10 and offset.x 2, gridX becomes -(10 - 1 + 2) =
            // -11.
            float gridX = lngNeg ? -(awh.x - 1f + offset.x) : offset.x;
            float gridY = latNeg ? -(awh.y - 1f + offset.y) : offset.y;
            float lat = lat0 + gridY * latRadPerGrid;
            Vector3 dir = BlueprintUtils.GetDir(lng0 + gridX * lngStep, lat);
            Vector3 origin = dir * (radius + 0.2f + b.localOffset_z * 1.333333f);
            // Removes the quadrant's turn from the building's own yaw, since the grid offset above
            // is already rotated by the tool yaw.
            float localYaw = b.yaw - yawQ * 90f;
            Quaternion rot = desc.isInserter
                ? Maths.SphericalRotation(dir, 0f) * Quaternion.Euler(b.pitch, localYaw, b.tilt)
                : Maths.SphericalRotation(dir, localYaw);

            for (int ci = 0; ci < ReuseColliderList.Count; ci++)
            {
                ColliderData col = ReuseColliderList[ci];
                Vector3 half = ColliderHalf(col);
                // Visits the eight corners of the collider's model-space box (from ColliderHalf)
                // and transforms each one by the placement rotation and origin.
                for (int sx = -1; sx <= 1; sx += 2)
                {
                    for (int sy = -1; sy <= 1; sy += 2)
                    {
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            Vector3 local = col.pos + new Vector3(sx * half.x, sy * half.y, sz * half.z);
                            Vector3 world = origin + rot * local;
                            Vector3 rel = world - anchor;
                            float e = Vector3.Dot(rel, east);
                            float n = Vector3.Dot(rel, north);
                            if (e < rect.minE) rect.minE = e;
                            if (e > rect.maxE) rect.maxE = e;
                            if (n < rect.minN) rect.minN = n;
                            if (n > rect.maxN) rect.maxN = n;
                            // Longitude is taken relative to lng0 and wrapped, so a building
                            // straddling the ±π seam gets continuous small offsets. Latitude is
                            // asin of the normalized height, clamped against rounding past ±1.
                            float lng = Mathf.Repeat(Mathf.Atan2(world.x, -world.z) - lng0 + PiF, TwoPi) - PiF;
                            float la = Mathf.Asin(Mathf.Clamp(world.y / world.magnitude, -1f, 1f)) - lat0;
                            if (lng < lngMin) lngMin = lng;
                            if (lng > lngMax) lngMax = lng;
                            if (la < latMin) latMin = la;
                            if (la > latMax) latMax = la;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Unions the per-building results into the blueprint footprint and the total spans, and
        /// fills BpRects with one entry per building that produced colliders. Skipped buildings
        /// leave no entry, so BpRects indices need not match bp.buildings.
        /// </summary>
        private static bool BuildExactFootprint(BuildTool_BlueprintPaste tool, BlueprintData bp, PlanetFactory factory,
            Vector3 anchor, Vector3 east, Vector3 north, float lat0, float lng0, float radius, float latRadPerGrid,
            float lngStep, int yawQ, Vector2 awh, bool lngNeg, bool latNeg, float clearance,
            out Footprint fp, out float lngSpanRad, out float latSpanRad)
        {
            fp = default(Footprint);
            fp.minE = float.MaxValue;
            fp.minN = float.MaxValue;
            fp.maxE = float.MinValue;
            fp.maxN = float.MinValue;
            lngSpanRad = 0f;
            latSpanRad = 0f;
            float allLngMin = float.MaxValue;
            float allLngMax = float.MinValue;
            float allLatMin = float.MaxValue;
            float allLatMax = float.MinValue;
            float relax = Mathf.Max(0f, clearance);
            bool any = false;
            BpRects.Clear();

            BlueprintBuilding[] buildings = bp != null ? bp.buildings : null;
            if (buildings == null) return false;

            for (int i = 0; i < buildings.Length; i++)
            {
                BlueprintBuilding building = buildings[i];
                Footprint rect;
                float lngMin, lngMax, latMin, latMax;
                if (!ExactBuildingRect(tool, factory, building, anchor, east, north, lat0, lng0, radius, latRadPerGrid,
                        lngStep, yawQ, awh, lngNeg, latNeg, out rect, out lngMin, out lngMax, out latMin, out latMax))
                {
                    continue;
                }
                // Widens only the tangent-plane rect; the longitude/latitude intervals stored in
                // BpRects are left unchanged.
                if (relax > 0f && IsRelaxItem(building.itemId))
                {
                    rect.minE -= relax;
                    rect.maxE += relax;
                    rect.minN -= relax;
                    rect.maxN += relax;
                }
                if (rect.minE < fp.minE) fp.minE = rect.minE;
                if (rect.maxE > fp.maxE) fp.maxE = rect.maxE;
                if (rect.minN < fp.minN) fp.minN = rect.minN;
                if (rect.maxN > fp.maxN) fp.maxN = rect.maxN;
                if (lngMin < allLngMin) allLngMin = lngMin;
                if (lngMax > allLngMax) allLngMax = lngMax;
                if (latMin < allLatMin) allLatMin = latMin;
                if (latMax > allLatMax) allLatMax = latMax;

                BpRect r;
                r.lngMin = lngMin;
                r.lngMax = lngMax;
                r.latMin = latMin;
                r.latMax = latMax;
                BpRects.Add(r);
                any = true;
            }
            // Fails if nothing was collected or either span is not positive, which stops
            // RealignmentCore.
            if (!any || fp.maxE < fp.minE || fp.maxN < fp.minN) return false;

            lngSpanRad = allLngMax - allLngMin;
            latSpanRad = allLatMax - allLatMin;
            return lngSpanRad > 0f && latSpanRad > 0f;
        }

        // 东西向极限步距：纬度区间重叠的楼两两约束；楼数过多时退化为整组经度跨度
        private static float ChainStrideLng()
        {
            // Each ordered pair (a building with itself included) whose latitude bands strictly
            // overlap needs a.lngMax - b.lngMin, which puts b's next copy just past a. Example: A
            // at lng [0, 0.002], lat [0, 0.001] and B at lng [0.003, 0.005], lat [0.002, 0.003]
            // never overlap, so the stride is 0.002 rather than the 0.005 span and the copies
            // interlock.
            int count = BpRects.Count;
            if (count == 0) return 0f;
            // Above 160 rectangles the pairwise scan is replaced by the plain longitude span of
            // all rects.
            if (count > 160)
            {
                float min = float.MaxValue;
                float max = float.MinValue;
                for (int i = 0; i < count; i++)
                {
                    if (BpRects[i].lngMin < min) min = BpRects[i].lngMin;
                    if (BpRects[i].lngMax > max) max = BpRects[i].lngMax;
                }
                return max - min;
            }
            float stride = 0f;
            for (int i = 0; i < count; i++)
            {
                BpRect a = BpRects[i];
                for (int j = 0; j < count; j++)
                {
                    BpRect b = BpRects[j];
                    // Bands that only touch (a.latMax equal to b.latMin) do not constrain each
                    // other.
                    if (a.latMax <= b.latMin || a.latMin >= b.latMax) continue;
                    float need = a.lngMax - b.lngMin;
                    if (need > stride) stride = need;
                }
            }
            return stride;
        }

        // 南北向极限步距：经度区间重叠的楼两两约束；楼数过多时退化为整组纬度跨度
        private static float ChainStrideLat()
        {
            // Mirror of ChainStrideLng: pairs whose longitude ranges strictly overlap need
            // a.latMax - b.latMin, each building with itself included, and above 160 rects it
            // falls back to the whole latitude span.
            int count = BpRects.Count;
            if (count == 0) return 0f;
            if (count > 160)
            {
                float min = float.MaxValue;
                float max = float.MinValue;
                for (int i = 0; i < count; i++)
                {
                    if (BpRects[i].latMin < min) min = BpRects[i].latMin;
                    if (BpRects[i].latMax > max) max = BpRects[i].latMax;
                }
                return max - min;
            }
            float stride = 0f;
            for (int i = 0; i < count; i++)
            {
                BpRect a = BpRects[i];
                for (int j = 0; j < count; j++)
                {
                    BpRect b = BpRects[j];
                    if (a.lngMax <= b.lngMin || a.lngMin >= b.lngMax) continue;
                    float need = a.latMax - b.latMin;
                    if (need > stride) stride = need;
                }
            }
            return stride;
        }

        // ------------------------------------------------------------------
        // 磁吸已有建筑
        // ------------------------------------------------------------------

        private static void TryMagnetSnap(PlanetFactory factory, Vector3 anchor, float lat0, float lng0, float planetRadius,
            float lngSpanRad, float latSpanRad, int preferAxis, ref Vector3 snappedAnchor)
        {
            var inst = Instance;
            float magnetR = Mathf.Max(0f, inst._magnetRadius.Value);
            if (magnetR <= 0f) return;

            float lateral = inst._lateralAlign.Value > 0f ? inst._lateralAlign.Value : magnetR;
            float gap = Mathf.Max(0f, inst._gap.Value);
            // The gap in radians per axis. Example: redundancy 0.0025 m at R 200 and 60° latitude
            // gives 100 m per radian of longitude, so 0.000025 rad.
            float gapLngMeters = gap + Mathf.Max(0f, inst._snapRedundancy.Value);
            float gapLatMeters = gap + Mathf.Max(Mathf.Max(0f, inst._snapRedundancy.Value), Mathf.Max(0f, inst._snapRedundancyLat.Value));
            float cosLat = Mathf.Max(Mathf.Abs(Mathf.Cos(lat0)), 0.0001f);
            float metersPerLng = planetRadius * cosLat;
            float gapLngRad = gapLngMeters / Mathf.Max(metersPerLng, 0.0001f);
            float gapLatRad = gapLatMeters / Mathf.Max(planetRadius, 0.0001f);
            // Search radius: the larger group span in meters, plus the magnet radius, 2% of the
            // planet radius and 2 m. A 20 m group with a 7 m magnet on R 200 gives 33 m.
            float searchR = Mathf.Max(lngSpanRad * metersPerLng, latSpanRad * planetRadius) + magnetR + planetRadius * 0.02f + 2f;

            int rectCount = BpRects.Count;
            if (rectCount == 0) return;

            EntityData[] pool = factory.entityPool;
            // Scans the pool only up to entityCursor, clamped to the array length; slot 0 is
            // skipped below.
            int poolEnd = factory.entityCursor;
            if (pool == null || poolEnd > pool.Length)
            {
                poolEnd = pool != null ? pool.Length : 0;
            }
            // The cache is reused only for the same factory and entity cursor, a search circle
            // that still lies inside the scanned one, and an anchor moved less than max(2 m,
            // searchR/4); for searchR 33 that is 8.25 m.
            float moveTolerance = searchR * 0.25f;
            if (moveTolerance < 2f) moveTolerance = 2f;

            bool cacheValid = _magnetCacheFactory == factory && _magnetCacheCursor == poolEnd;
            if (cacheValid)
            {
                Vector3 moved = anchor - _magnetCacheAnchor;
                if (moved.sqrMagnitude > moveTolerance * moveTolerance) cacheValid = false;
                else if (moved.magnitude + searchR > _magnetCacheScanRadius) cacheValid = false;
            }
            if (!cacheValid)
            {
                MagnetCandIndices.Clear();
                float scanR = searchR + moveTolerance;
                float scanR2 = scanR * scanR;
                // Candidates are selected by entity center distance only; exact intervals are
                // computed in the next loop.
                for (int i = 1; i < poolEnd; i++)
                {
                    EntityData ent = pool[i];
                    if (ent.id == 0 || ent.modelIndex <= 0) continue;
                    if ((ent.pos - anchor).sqrMagnitude > scanR2) continue;
                    MagnetCandIndices.Add(i);
                }
                _magnetCacheAnchor = anchor;
                _magnetCacheCursor = poolEnd;
                _magnetCacheFactory = factory;
                _magnetCacheScanRadius = scanR;
            }

            NearbyEntities.Clear();
            for (int i = 0; i < MagnetCandIndices.Count; i++)
            {
                int idx = MagnetCandIndices[i];
                if (idx >= poolEnd) continue;
                EntityData ent = pool[idx];
                // Cached indices are revalidated each frame, so entities removed since the scan
                // are dropped.
                if (ent.id == 0 || ent.modelIndex <= 0) continue;
                PrefabDesc desc = GetPrefabDesc(ent.modelIndex, factory);
                if (desc == null) continue;
                EntityIntervalInfo info;
                info.poolIndex = idx;
                info.lngMin = 0f;
                info.lngMax = 0f;
                info.latMin = 0f;
                info.latMax = 0f;
                // Intervals are relative to the same lng0/lat0 as BpRects, so the two sets compare
                // directly.
                if (EntityInterval(ent, desc, lng0, lat0, ref info.lngMin, ref info.lngMax, ref info.latMin, ref info.latMax))
                {
                    NearbyEntities.Add(info);
                }
            }
            if (NearbyEntities.Count == 0)
            {
                _lastMagnetAxis = -1;
                if (MagnetLogDue()) Log.LogInfo("[磁吸] 本帧无候选（附近实体 0 个满足重叠/半径条件）");
                return;
            }

            // 整组蓝图经纬度包围
            float bpLngMin = float.MaxValue, bpLngMax = float.MinValue;
            float bpLatMin = float.MaxValue, bpLatMax = float.MinValue;
            for (int i = 0; i < rectCount; i++)
            {
                BpRect r = BpRects[i];
                if (r.lngMin < bpLngMin) bpLngMin = r.lngMin;
                if (r.lngMax > bpLngMax) bpLngMax = r.lngMax;
                if (r.latMin < bpLatMin) bpLatMin = r.latMin;
                if (r.latMax > bpLatMax) bpLatMax = r.latMax;
            }

            float bestScore = float.MaxValue;
            float bestLng = 0f;
            float bestLat = 0f;
            int bestAxis = -1;
            bool found = false;

            for (int ei = 0; ei < NearbyEntities.Count; ei++)
            {
                EntityIntervalInfo ent = NearbyEntities[ei];
                float eLngMin = ent.lngMin;
                float eLngMax = ent.lngMax;
                float eLatMin = ent.latMin;
                float eLatMax = ent.latMax;

                // 与该实体纬度区间重叠的楼的经度范围
                float rowLngMin = float.MaxValue;
                float rowLngMax = float.MinValue;
                bool rowAny = false;
                for (int i = 0; i < rectCount; i++)
                {
                    BpRect r = BpRects[i];
                    if (r.latMax <= eLatMin || r.latMin >= eLatMax) continue;
                    rowAny = true;
                    if (r.lngMin < rowLngMin) rowLngMin = r.lngMin;
                    if (r.lngMax > rowLngMax) rowLngMax = r.lngMax;
                }
                if (!rowAny)
                {
                    rowLngMin = bpLngMin;
                    rowLngMax = bpLngMax;
                }
                bool lngOverlap = rowLngMin < eLngMax && rowLngMax > eLngMin;

                // 与该实体经度区间重叠的楼的纬度范围
                float colLatMin = float.MaxValue;
                float colLatMax = float.MinValue;
                bool colAny = false;
                for (int i = 0; i < rectCount; i++)
                {
                    BpRect r = BpRects[i];
                    if (r.lngMax <= eLngMin || r.lngMin >= eLngMax) continue;
                    colAny = true;
                    if (r.latMin < colLatMin) colLatMin = r.latMin;
                    if (r.latMax > colLatMax) colLatMax = r.latMax;
                }
                if (!colAny)
                {
                    colLatMin = bpLatMin;
                    colLatMax = bpLatMax;
                }
                bool latOverlap = colLatMin < eLatMax && colLatMax > eLatMin;

                // 实体完全落在蓝图包围内：不吸
                if (bpLngMin <= eLngMin && bpLngMax >= eLngMax && bpLatMin <= eLatMin && bpLatMax >= eLatMax) continue;

                bool latCovers = bpLatMin <= eLatMin && bpLatMax >= eLatMax;
                bool lngCovers = bpLngMin <= eLngMin && bpLngMax >= eLngMax;

                // 东西向贴边
                float shiftLng = 0f;
                float bestLngDist = float.MaxValue;
                bool hasLng = false;
                // toEast moves the row's west edge to the entity's east edge plus gap. Example:
                // eLngMax 0.01, gap 0.0001, rowLngMin -0.002 gives a shift of 0.0121 rad.
                float toEast = eLngMax + gapLngRad - rowLngMin;
                float toWest = eLngMin - gapLngRad - rowLngMax;
                float toEastM = Mathf.Abs(toEast) * metersPerLng;
                float toWestM = Mathf.Abs(toWest) * metersPerLng;
                // A side qualifies within the magnet radius, or at any distance when the row
                // already overlaps the entity without covering it; of the two sides, the shorter
                // shift is kept.
                if (toEastM <= magnetR || (lngOverlap && !lngCovers))
                {
                    if (toEastM < bestLngDist)
                    {
                        bestLngDist = toEastM;
                        shiftLng = toEast;
                        hasLng = true;
                    }
                }
                if (toWestM <= magnetR || (lngOverlap && !lngCovers))
                {
                    if (toWestM < bestLngDist)
                    {
                        bestLngDist = toWestM;
                        shiftLng = toWest;
                        hasLng = true;
                    }
                }

                // 南北向贴边
                float shiftLat = 0f;
                float bestLatDist = float.MaxValue;
                bool hasLat = false;
                // Same rules as east-west, in latitude radians, converted to meters with the
                // planet radius.
                float toNorth = eLatMax + gapLatRad - colLatMin;
                float toSouth = eLatMin - gapLatRad - colLatMax;
                float toNorthM = Mathf.Abs(toNorth) * planetRadius;
                float toSouthM = Mathf.Abs(toSouth) * planetRadius;
                if (toNorthM <= magnetR || (latOverlap && !latCovers))
                {
                    if (toNorthM < bestLatDist)
                    {
                        bestLatDist = toNorthM;
                        shiftLat = toNorth;
                        hasLat = true;
                    }
                }
                if (toSouthM <= magnetR || (latOverlap && !latCovers))
                {
                    if (toSouthM < bestLatDist)
                    {
                        bestLatDist = toSouthM;
                        shiftLat = toSouth;
                        hasLat = true;
                    }
                }

                if (!hasLng && !hasLat) continue;

                bool noLngOverlap = !lngOverlap;
                bool noLatOverlap = !latOverlap;
                // With both axes available, the axis with no current overlap wins when the other
                // overlaps, because the shapes sit side by side along it; otherwise the drag
                // direction decides.
                int axis;
                if (hasLng && !hasLat) axis = 0;
                else if (hasLat && !hasLng) axis = 1;
                else if (noLngOverlap && !noLatOverlap) axis = 0;
                else if (noLatOverlap && !noLngOverlap) axis = 1;
                else axis = preferAxis;

                float moveLng, moveLat;
                // The non-snapping axis gets a centering shift when one is within the lateral
                // threshold, and none otherwise.
                if (axis == 0)
                {
                    moveLng = shiftLng;
                    moveLat = CenterShiftLatImpl(rectCount, eLatMin, eLatMax, planetRadius, lateral);
                }
                else
                {
                    moveLat = shiftLat;
                    moveLng = CenterShiftLngImpl(rectCount, eLngMin, eLngMax, metersPerLng, lateral);
                }
                if (CollidesOtherImpl(rectCount, ent.poolIndex, moveLng, moveLat)) continue;

                // Score is the total move in meters, with a 15% discount for the previous frame's
                // axis. A 4 m move on the same axis scores 3.4 and beats 3.5 m on the other axis,
                // which damps flipping between axes.
                float score = Mathf.Abs(moveLng) * metersPerLng + Mathf.Abs(moveLat) * planetRadius;
                if (_lastMagnetAxis == axis) score *= 0.85f;
                if (score < bestScore)
                {
                    bestScore = score;
                    bestLng = moveLng;
                    bestLat = moveLat;
                    bestAxis = axis;
                    found = true;
                }
            }

            if (!found)
            {
                _lastMagnetAxis = -1;
                if (MagnetLogDue()) Log.LogInfo("[磁吸] 本帧无候选（附近实体 0 个满足重叠/半径条件）");
                return;
            }
            _lastMagnetAxis = bestAxis;
            if (MagnetLogDue())
            {
                Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "[磁吸] 平移 东 {0:F3} m / 北 {1:F3} m（贴边轴={2}，经/纬度区间对齐）",
                    bestLng * metersPerLng, bestLat * planetRadius, bestAxis == 0 ? "东西" : "南北"));
            }
            // The new anchor is rebuilt from the shifted longitude and latitude while keeping the
            // anchor's original length.
            snappedAnchor = BlueprintUtils.GetDir(lng0 + bestLng, lat0 + bestLat) * snappedAnchor.magnitude;
        }

        /// <summary>
        /// Finds the blueprint rect whose latitude center is nearest the entity's center and
        /// returns the shift aligning them. Example: centers 0.0100 and 0.0095 on R 200 give 0.0005
        /// rad = 0.1 m, kept under a 7 m threshold. Larger shifts, or a NaN shift (the negated
        /// comparison), return 0.
        /// </summary>
        private static float CenterShiftLatImpl(int count, float entityMin, float entityMax, float planetRadius, float lateral)
        {
            float center = (entityMin + entityMax) * 0.5f;
            float nearest = 0f;
            float nearestDist = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                float c = (BpRects[i].latMin + BpRects[i].latMax) * 0.5f;
                float dist = Mathf.Abs(c - center);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = c;
                }
            }
            float shift = center - nearest;
            if (!(Mathf.Abs(shift) * planetRadius <= lateral)) return 0f;
            return shift;
        }

        /// <summary>
        /// Longitude counterpart of CenterShiftLatImpl, measuring the threshold with meters per
        /// radian of longitude at the anchor.
        /// </summary>
        private static float CenterShiftLngImpl(int count, float entityMin, float entityMax, float metersPerLng, float lateral)
        {
            float center = (entityMin + entityMax) * 0.5f;
            float nearest = 0f;
            float nearestDist = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                float c = (BpRects[i].lngMin + BpRects[i].lngMax) * 0.5f;
                float dist = Mathf.Abs(c - center);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = c;
                }
            }
            float shift = center - nearest;
            if (!(Mathf.Abs(shift) * metersPerLng <= lateral)) return 0f;
            return shift;
        }

        private static bool CollidesOtherImpl(int count, int targetPoolIndex, float dLng, float dLat)
        {
            // Above 30000 rect-entity pairs (e.g. 200 rects by 160 entities) no pairs are tested
            // and false is returned.
            if ((long)count * NearbyEntities.Count > 30000L) return false;
            for (int i = 0; i < count; i++)
            {
                BpRect r = BpRects[i];
                float lngMin = r.lngMin + dLng;
                float lngMax = r.lngMax + dLng;
                float latMin = r.latMin + dLat;
                float latMax = r.latMax + dLat;
                for (int j = 0; j < NearbyEntities.Count; j++)
                {
                    if (NearbyEntities[j].poolIndex == targetPoolIndex) continue;
                    EntityIntervalInfo other = NearbyEntities[j];
                    // Overlap is strict on all four sides, so a group shifted exactly edge to edge
                    // with another entity does not count as colliding.
                    if (!(latMax <= other.latMin) && !(latMin >= other.latMax) &&
                        !(lngMax <= other.lngMin) && !(lngMin >= other.lngMax))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same eight-corner projection as ExactBuildingRect, but it uses the entity's stored
        /// position and rotation directly. It overwrites ReuseColliderList and returns false when
        /// the prefab has no colliders or the bounds stay at their sentinels.
        /// </summary>
        private static bool EntityInterval(EntityData e, PrefabDesc desc, float lng0, float lat0,
            ref float tLngMin, ref float tLngMax, ref float tLatMin, ref float tLatMax)
        {
            CollectForBuildColliders(desc);
            if (ReuseColliderList.Count == 0) return false;
            tLngMin = float.MaxValue;
            tLngMax = float.MinValue;
            tLatMin = float.MaxValue;
            tLatMax = float.MinValue;
            for (int ci = 0; ci < ReuseColliderList.Count; ci++)
            {
                ColliderData col = ReuseColliderList[ci];
                Vector3 half = ColliderHalf(col);
                for (int sx = -1; sx <= 1; sx += 2)
                {
                    for (int sy = -1; sy <= 1; sy += 2)
                    {
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            Vector3 local = col.pos + new Vector3(sx * half.x, sy * half.y, sz * half.z);
                            Vector3 world = e.pos + e.rot * local;
                            float lng = Mathf.Repeat(Mathf.Atan2(world.x, -world.z) - lng0 + PiF, TwoPi) - PiF;
                            float lat = Mathf.Asin(Mathf.Clamp(world.y / world.magnitude, -1f, 1f)) - lat0;
                            if (lng < tLngMin) tLngMin = lng;
                            if (lng > tLngMax) tLngMax = lng;
                            if (lat < tLatMin) tLatMin = lat;
                            if (lat > tLatMax) tLatMax = lat;
                        }
                    }
                }
            }
            return tLngMin <= tLngMax && tLatMin <= tLatMax;
        }

        private static void Tip(string text)
        {
            // Popup failures are swallowed so toggling never throws from here.
            try { UIRealtimeTip.Popup(text, true, 0); } catch { }
        }

        // ------------------------------------------------------------------
        // 碰撞体工具
        // ------------------------------------------------------------------

        private static void CollectForBuildColliders(PrefabDesc desc)
        {
            ReuseColliderList.Clear();
            if (desc.colliders != null)
            {
                for (int i = 0; i < desc.colliders.Length; i++)
                {
                    ColliderData col = desc.colliders[i];
                    if (col.isForBuild) ReuseColliderList.Add(col);
                }
                if (ReuseColliderList.Count > 0) return;
            }
            if (desc.hasBuildCollider)
            {
                ReuseColliderList.Add(desc.buildCollider);
            }
            if (ReuseColliderList.Count == 0 && desc.colliders != null)
            {
                for (int i = 0; i < desc.colliders.Length; i++)
                {
                    ReuseColliderList.Add(desc.colliders[i]);
                }
            }
        }

        // 碰撞体在自身局部坐标系下的轴对齐半尺寸
        private static Vector3 ColliderHalf(ColliderData c)
        {
            // Box: builds the rotation matrix from the quaternion and sums |matrix| times extents
            // per axis, giving the half size of the axis-aligned box around the rotated one.
            // Example: 45° about y with ext (1, 0.5, 1) gives x half 0.707 + 0.707, about 1.414.
            if (c.shape == EColliderShape.Box)
            {
                Quaternion q = c.q;
                float x2 = q.x + q.x;
                float y2 = q.y + q.y;
                float z2 = q.z + q.z;
                float m00 = 1f - q.y * y2 - q.z * z2;
                float m01 = q.x * y2 - q.w * z2;
                float m02 = q.x * z2 + q.w * y2;
                float m10 = q.x * y2 + q.w * z2;
                float m11 = 1f - q.x * x2 - q.z * z2;
                float m12 = q.y * z2 - q.w * x2;
                float m20 = q.x * z2 - q.w * y2;
                float m21 = q.y * z2 + q.w * x2;
                float m22 = 1f - q.x * x2 - q.y * y2;
                return new Vector3(
                    Mathf.Abs(m00) * c.ext.x + Mathf.Abs(m01) * c.ext.y + Mathf.Abs(m02) * c.ext.z,
                    Mathf.Abs(m10) * c.ext.x + Mathf.Abs(m11) * c.ext.y + Mathf.Abs(m12) * c.ext.z,
                    Mathf.Abs(m20) * c.ext.x + Mathf.Abs(m21) * c.ext.y + Mathf.Abs(m22) * c.ext.z);
            }
            // Capsule: extents grown by the radius on every axis; any other shape is treated as a
            // radius-sized cube.
            if (c.shape == EColliderShape.Capsule)
            {
                return new Vector3(Mathf.Abs(c.ext.x) + c.radius, Mathf.Abs(c.ext.y) + c.radius, Mathf.Abs(c.ext.z) + c.radius);
            }
            return new Vector3(c.radius, c.radius, c.radius);
        }

        private static void ColliderModelAABB(ColliderData c, out Vector3 mn, out Vector3 mx)
        {
            // Axis-aligned min and max corners in the model frame, centered on the collider
            // position.
            Vector3 half = ColliderHalf(c);
            mn = c.pos - half;
            mx = c.pos + half;
        }

        private static PrefabDesc GetPrefabDesc(short modelIndex, PlanetFactory factory)
        {
            // The PrefabDescByModelIndex table comes first, LDB model prototypes second;
            // non-positive or unknown indices give null.
            if (modelIndex <= 0) return null;
            PrefabDesc[] table = PlanetFactory.PrefabDescByModelIndex;
            if (table != null && modelIndex < table.Length)
            {
                PrefabDesc desc = table[modelIndex];
                if (desc != null) return desc;
            }
            ModelProto proto = LDB.models.Select(modelIndex);
            if (proto == null) return null;
            return proto.prefabDesc;
        }

        // ------------------------------------------------------------------
        // 调试输出
        // ------------------------------------------------------------------

        private static void DumpBlueprintColliders(BlueprintData bp, PlanetFactory factory, Footprint fp,
            float lngSpanRad, float latSpanRad, float radius, float lat0, int seg)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("========== 蓝图碰撞盒核实数据（来源：PrefabDesc.colliders 运行时实测） ==========");
                // Clamped like the placement code, so longitude meters match the stride conversion
                // there.
                float cosLat = Mathf.Max(Mathf.Abs(Mathf.Cos(lat0)), 0.0001f);
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "星球半径 R={0:F2} m；锚点纬度={1:F2}°；1 格北向={2:F3} m；1 格东向(锚点)={3:F3} m{4}",
                    radius, lat0 * Mathf.Rad2Deg, BlueprintUtils.GetLatitudeRadPerGrid(seg) * radius,
                    BlueprintUtils.GetLongitudeRadPerGrid(lat0, seg) * radius * cosLat, Environment.NewLine);

                BlueprintBuilding[] buildings = bp.buildings;
                for (int i = 0; i < buildings.Length; i++)
                {
                    BlueprintBuilding building = buildings[i];
                    if (building == null) continue;
                    PrefabDesc desc = GetPrefabDesc(building.modelIndex, factory);
                    if (desc == null) continue;
                    CollectForBuildColliders(desc);
                    sb.AppendFormat(CultureInfo.InvariantCulture,
                        "建筑#{0} modelIndex={1} itemId={2} 建造碰撞体数={3}{4}",
                        i, building.modelIndex, building.itemId, ReuseColliderList.Count, Environment.NewLine);
                    for (int j = 0; j < ReuseColliderList.Count; j++)
                    {
                        ColliderData col = ReuseColliderList[j];
                        Vector3 mn, mx;
                        ColliderModelAABB(col, out mn, out mx);
                        sb.AppendFormat(CultureInfo.InvariantCulture,
                            "  [{0}] shape={1} pos=({2:F3},{3:F3},{4:F3}) ext=({5:F3},{6:F3},{7:F3}) radius={8:F3} q=({9:F3},{10:F3},{11:F3},{12:F3}) → 包围盒 min=({13:F3},{14:F3},{15:F3}) max=({16:F3},{17:F3},{18:F3}){19}",
                            j, (int)col.shape, col.pos.x, col.pos.y, col.pos.z, col.ext.x, col.ext.y, col.ext.z, col.radius,
                            col.q.x, col.q.y, col.q.z, col.q.w, mn.x, mn.y, mn.z, mx.x, mx.y, mx.z, Environment.NewLine);
                    }
                }

                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "整组蓝图精确碰撞足迹（相对锚点，米）：东 [{0:F3}, {1:F3}]  北 [{2:F3}, {3:F3}]；尺寸 东 {4:F3} × 北 {5:F3}{6}",
                    fp.minE, fp.maxE, fp.minN, fp.maxN, fp.maxE - fp.minE, fp.maxN - fp.minN, Environment.NewLine);
                float strideLng = ChainStrideLng();
                float strideLat = ChainStrideLat();
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "整组经/纬度跨度：经度 {0:F5} rad（{1:F4} m）/ 纬度 {2:F5} rad（{3:F4} m）{4}",
                    lngSpanRad, lngSpanRad * radius * cosLat, latSpanRad, latSpanRad * radius, Environment.NewLine);
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "极限拷贝步距（逐楼两两约束，0 间距、不含配置间距）：东西向 {0:F4} m / 南北向 {1:F4} m{2}",
                    strideLng * radius * cosLat, strideLat * radius, Environment.NewLine);
                Log.LogInfo(sb.ToString());
            }
            catch (Exception e)
            {
                Log.LogWarning("输出碰撞盒核实数据失败：" + e.Message);
            }
        }

        /// <summary>
        /// Debug-only check. For the first copy's buildings it compares the game's actual previews
        /// (collider box corners moved by preview.lpos and lrot) with ExactBuildingRect's
        /// prediction, both in meters on the anchor's tangent plane. Runs at most every 1.5 s.
        /// </summary>
        internal static void DeterminePreviewsPrestage_Postfix(BuildTool_BlueprintPaste __instance)
        {
            try
            {
                var inst = Instance;
                if (inst == null || !inst._debugDump.Value) return;
                if (Time.unscaledTime < _lastPlacementLog + 1.5f) return;
                _lastPlacementLog = Time.unscaledTime;

                var tool = __instance;
                var bp = tool.blueprint;
                if (bp == null || bp.buildings == null || bp.buildings.Length == 0) return;
                if (tool.bpPool == null) return;
                var dots = tool.dotsSnapped;
                if (dots == null || dots.Length == 0 || tool.dotsCursor <= 0 || dots[0].sqrMagnitude < 1e-8f) return;
                var planet = tool.planet;
                if (planet == null || !planet.factoryLoaded) return;
                var factory = planet.factory;
                if (factory == null) return;

                Vector3 anchor = dots[0];
                Vector3 upDir = anchor.normalized;
                float lat0 = BlueprintUtils.GetLatitudeRad(upDir);
                float lng0 = BlueprintUtils.GetLongitudeRad(upDir);
                float sLat = Mathf.Sin(lat0), cLat = Mathf.Cos(lat0);
                float sLng = Mathf.Sin(lng0), cLng = Mathf.Cos(lng0);
                Vector3 east = new Vector3(cLng, 0f, sLng);
                Vector3 north = new Vector3(-sLat * sLng, cLat, sLat * cLng);
                int seg = tool.segment;
                float latRadPerGrid = BlueprintUtils.GetLatitudeRadPerGrid(seg);
                float lngStep = BlueprintUtils.GetLongitudeRadPerGrid(lat0, seg);
                int yawQ = Mathf.FloorToInt(tool.yaw / 89.9f);
                yawQ = ((yawQ % 4) + 4) % 4;
                bool lngNeg = yawQ == 1 || yawQ == 2;
                bool latNeg = yawQ == 2 || yawQ == 3;

                var area = bp.areas != null && bp.areas.Length > 0
                    ? bp.areas[Mathf.Clamp(bp.primaryAreaIdx, 0, bp.areas.Length - 1)]
                    : null;
                if (area == null) return;
                if (bp.areas.Length > 1) return;
                Vector2 layoutWH = BlueprintUtils.TransitionWidthAndHeight(tool.yaw, area.width, area.height);

                var sb = new StringBuilder();
                sb.AppendLine("========== 实摆验证 v2.2.0：精确几何预测 vs 游戏实际摆放（第1份拷贝，锚点切平面米） ==========");
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "yaw={0:F0}(象限{1}) 纬度={2:F2}° 每格北向={3:F3}m 每格经度={4:F6}rad{5}",
                    tool.yaw, yawQ, lat0 * Mathf.Rad2Deg, latRadPerGrid * planet.realRadius, lngStep, Environment.NewLine);

                // Capped at the preview count and at 20 buildings; bpPool entry i is paired with
                // bp.buildings[i].
                int count = Mathf.Min(tool.bpCursor, bp.buildings.Length);
                if (count > 20) count = 20;

                float actMinE = float.MaxValue, actMaxE = float.MinValue;
                float actMinN = float.MaxValue, actMaxN = float.MinValue;
                float predMinE = float.MaxValue, predMaxE = float.MinValue;
                float predMinN = float.MaxValue, predMaxN = float.MinValue;
                float radius = planet.realRadius;
                // Refills BpRects with only these buildings, so the strides logged below cover
                // that subset. RealignmentCore rebuilds BpRects before its next use.
                BpRects.Clear();

                for (int i = 0; i < count; i++)
                {
                    BuildPreview preview = tool.bpPool[i];
                    BlueprintBuilding building = bp.buildings[i];
                    if (preview == null || preview.desc == null || building == null) continue;

                    CollectForBuildColliders(preview.desc);
                    float minE = float.MaxValue, maxE = float.MinValue;
                    float minN = float.MaxValue, maxN = float.MinValue;
                    for (int ci = 0; ci < ReuseColliderList.Count; ci++)
                    {
                        Vector3 mn, mx;
                        ColliderModelAABB(ReuseColliderList[ci], out mn, out mx);
                        for (int ix = 0; ix < 2; ix++)
                        {
                            for (int iy = 0; iy < 2; iy++)
                            {
                                for (int iz = 0; iz < 2; iz++)
                                {
                                    Vector3 corner = new Vector3(ix == 0 ? mn.x : mx.x, iy == 0 ? mn.y : mx.y, iz == 0 ? mn.z : mx.z);
                                    // Actual corners: model-space box corners rotated by the
                                    // preview's rotation and offset by its position, then measured
                                    // from the anchor.
                                    Vector3 rel = preview.lpos + preview.lrot * corner - anchor;
                                    float e = Vector3.Dot(rel, east);
                                    float n = Vector3.Dot(rel, north);
                                    if (e < minE) minE = e;
                                    if (e > maxE) maxE = e;
                                    if (n < minN) minN = n;
                                    if (n > maxN) maxN = n;
                                }
                            }
                        }
                    }

                    Footprint pred;
                    float lngMin, lngMax, latMin, latMax;
                    if (!ExactBuildingRect(tool, factory, building, anchor, east, north, lat0, lng0, radius, latRadPerGrid,
                            lngStep, yawQ, layoutWH, lngNeg, latNeg, out pred, out lngMin, out lngMax, out latMin, out latMax))
                    {
                        continue;
                    }
                    BpRect r;
                    r.lngMin = lngMin;
                    r.lngMax = lngMax;
                    r.latMin = latMin;
                    r.latMax = latMax;
                    BpRects.Add(r);

                    if (minE < actMinE) actMinE = minE;
                    if (maxE > actMaxE) actMaxE = maxE;
                    if (minN < actMinN) actMinN = minN;
                    if (maxN > actMaxN) actMaxN = maxN;
                    if (pred.minE < predMinE) predMinE = pred.minE;
                    if (pred.maxE > predMaxE) predMaxE = pred.maxE;
                    if (pred.minN < predMinN) predMinN = pred.minN;
                    if (pred.maxN > predMaxN) predMaxN = pred.maxN;

                    sb.AppendFormat(CultureInfo.InvariantCulture,
                        "楼{0} idx={1} 实际 E[{2:F3},{3:F3}] N[{4:F3},{5:F3}]  预测 E[{6:F3},{7:F3}] N[{8:F3},{9:F3}]  偏差 dE=({10:F3},{11:F3}) dN=({12:F3},{13:F3}){14}",
                        i, building.modelIndex, minE, maxE, minN, maxN, pred.minE, pred.maxE, pred.minN, pred.maxN,
                        minE - pred.minE, maxE - pred.maxE, minN - pred.minN, maxN - pred.maxN, Environment.NewLine);
                }

                // Converted to meters the same way RealignmentCore does, and combined with the
                // configured gap and redundancies to show the step that would be used.
                float strideLngM = ChainStrideLng() * radius * Mathf.Max(Mathf.Abs(Mathf.Cos(lat0)), 0.0001f);
                float strideLatM = ChainStrideLat() * radius;
                float gap = Mathf.Max(0f, inst._gap.Value);
                float redundancyLng = Mathf.Max(0f, inst._snapRedundancy.Value);
                float redundancyLat = Mathf.Max(Mathf.Max(0f, inst._snapRedundancy.Value), Mathf.Max(0f, inst._snapRedundancyLat.Value));
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "整组：实际 E[{0:F3},{1:F3}] N[{2:F3},{3:F3}]  预测 E[{4:F3},{5:F3}] N[{6:F3},{7:F3}]{8}",
                    actMinE, actMaxE, actMinN, actMaxN, predMinE, predMaxE, predMinN, predMaxN, Environment.NewLine);
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "极限拷贝步距（逐楼两两约束，0 间距）：东西向 {0:F4} m / 南北向 {1:F4} m；加间距 {2:F3} + 冗余(东西 {3:F4} / 南北 {4:F4}) 后实际步距 东西 {5:F4} / 南北 {6:F4} m{7}",
                    strideLngM, strideLatM, gap, redundancyLng, redundancyLat,
                    strideLngM + gap + redundancyLng, strideLatM + gap + redundancyLat, Environment.NewLine);
                Log.LogInfo(sb.ToString());
            }
            catch (Exception e)
            {
                Log.LogWarning("实摆验证输出失败：" + e.Message);
            }
        }
    }
}
