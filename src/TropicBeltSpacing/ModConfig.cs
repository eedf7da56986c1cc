/*
 * Declares and binds every setting of the mod to a BepInEx ConfigFile and migrates older files.
 * Init must run before any other code reads these static entries, since they are null until bound.
 * It first scans the raw file on disk, because after Bind the in-memory file already holds the
 * newly created keys and can no longer tell which ones the user had. That scan reports whether a
 * version marker existed and supplies legacy values as defaults for the vertical-thinning entries.
 * Migrate runs last; ApplyChanges later pushes the band settings to TropicBands and saves.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace TropicBeltSpacing
{
    /// <summary>
    /// 模组配置，写到 BepInEx/config 下的 cfg 文件，
    /// 可以用 BepInEx.ConfigurationManager 在游戏内实时修改。
    ///
    /// 每个配置项都显式带段名与字段名传给 cfg.Bind，顺序无关。
    /// 启动时直接扫描磁盘上的 cfg 原文（绕开 ConfigFile 内部缓存）：
    ///   ① 查「General 通用」区块的 ConfigVersion，没有或不一致时做一次间距方向校正并写入版本号；
    ///   ② 读旧字段 VerticalEvenSpacing / VerticalMinCells / VerticalMaxCells 作为垂直抽稀新字段的默认值。
    /// </summary>
    internal static class ModConfig
    {
        /// <summary>配置数据版本号，写在 cfg 的「通用」区块里。</summary>
        public const string ConfigVersion = "1.7.0";

        /// <summary>
        /// Kept for Save; it stays null until Init runs, and Save does nothing in that case.
        /// </summary>
        public static ConfigFile File;

        /// <summary>
        /// Its bound default is the current version, so this value alone cannot show whether an
        /// older file lacked the key.
        /// </summary>
        public static ConfigEntry<string> VersionMarker;

        public static ConfigEntry<KeyboardShortcut> ToggleHotKey;   // 快捷键（BepInEx 顺序 = 主键,修饰键），默认 F9

        public static ConfigEntry<bool> EnableSpacing;
        public static ConfigEntry<float> EquatorBandCells;
        public static ConfigEntry<float> PolarBandCells;
        public static ConfigEntry<string> SpacingPerBand;
        public static ConfigEntry<string> BandLatitudes;
        public static ConfigEntry<float> MaxSegmentMeters;
        public static ConfigEntry<float> MinSegmentMeters;
        public static ConfigEntry<bool> LogSpacing;
        public static ConfigEntry<bool> UseVanillaGridPath;
        public static ConfigEntry<bool> BlueprintSafe;
        public static ConfigEntry<bool> SkipVertical;
        public static ConfigEntry<bool> SkipClimb;
        public static ConfigEntry<float> ClimbSkipLevels;
        public static ConfigEntry<bool> VerticalThin;
        public static ConfigEntry<float> VerticalThinMinCells;
        public static ConfigEntry<float> VerticalThinMaxCells;
        public static ConfigEntry<bool> ForceConnectTooClose;
        public static ConfigEntry<bool> ExtendReach;
        public static ConfigEntry<bool> EnableFlatten;
        public static ConfigEntry<bool> ClearTilt;
        public static ConfigEntry<float> VerticalAngleTolerance;
        public static ConfigEntry<float> VerticalMinHeightCells;

        internal static void Init(ConfigFile cfg)
        {
            // The raw-file check must come before the first Bind, so that it sees only what the
            // user's file held and not keys created during this run.
            File = cfg;

            // ====================================================
            // 第一步：先扫磁盘原文判断 cfg 里是否已有版本号（绕开 ConfigFile 自身的内部缓存）
            // ====================================================
            bool hadVersionMarker = HasRawCfgValue(cfg, SectionGeneral, ConfigVersionStr);

            // ====================================================
            // 第二步：按段名 + 字段名绑定所有配置项
            // ====================================================
            ToggleHotKey = cfg.Bind(
                SectionGeneral,
                ToggleHotKeyStr,
                new KeyboardShortcut(KeyCode.F9),
                "开关本模组功能的快捷键（游戏内唯一的按键操作）。默认 F9。\n" +
                "BepInEx 写法是「最后按下的键写在前面，修饰键写在后面」，例如：\n" +
                "  F9                 = 直接按 F9（默认）\n" +
                "  Alpha4 + LeftAlt   = 按住 Alt 再按 4\n" +
                "两种顺序本模组都能识别。Hotkey to toggle this mod on/off (default F9).");

            // A missing key is created already stamped with the current version, so Migrate uses
            // hadVersionMarker to still treat such a file as not yet migrated.
            VersionMarker = cfg.Bind(
                SectionGeneral,
                ConfigVersionStr,
                ModConfig.ConfigVersion,
                "配置版本号，程序自动迁移用，不需要手动改。\nConfig version marker (used for automatic migration).");

            EnableSpacing = cfg.Bind(
                SectionSpacing,
                EnableSpacingStr,
                true,
                "按回归线分带自动调整传送带节点间距（关掉即完全恢复原版行为，含强制连接/远距离延伸等）。\n" +
                "Enable tropic-band based belt node spacing.");

            // Accepted range is 0.4 to 10 cells. The equator band is meant to be the larger of the
            // two values, and Migrate corrects the one swapped pair it recognises.
            EquatorBandCells = cfg.Bind(
                SectionSpacing,
                EquatorBandCellsStr,
                1.8f,
                new ConfigDescription(
                    "赤道侧第一带（0°~28.8°）的节点间距，单位：格（当地格）。越往极点越小。\n" +
                    "Node spacing of the equator-side band, in LOCAL grid cells (this is the largest).",
                    new AcceptableValueRange<float>(0.4f, 10f)));

            PolarBandCells = cfg.Bind(
                SectionSpacing,
                PolarBandCellsStr,
                1.6f,
                new ConfigDescription(
                    "最靠极点的带（88.2°~90°）的节点间距，单位：格（当地格）。中间各带在此区间线性插值。\n" +
                    "Node spacing of the pole-side band, in LOCAL grid cells (this is the smallest).",
                    new AcceptableValueRange<float>(0.4f, 10f)));

            // An empty string means no per-band table. ApplyChanges passes it, together with
            // BandLatitudes and the two band values, to TropicBands.Reload.
            SpacingPerBand = cfg.Bind(
                SectionSpacing,
                SpacingPerBandStr,
                "",
                "可选的逐带间距表（逗号分隔，单位：格），例如 1.8,1.78,1.76,...；留空则用上面两个值线性插值。\n" +
                "Optional explicit per-band spacing list (equator band first); empty = lerp between the two above.");

            // Thirteen boundaries by default, which gives twelve latitude intervals from 0° to
            // 90°.
            BandLatitudes = cfg.Bind(
                SectionSpacing,
                BandLatitudesStr,
                "0,28.8,46.8,55.8,64.8,70.2,75.6,79.2,82.8,84.6,86.4,88.2,90",
                "回归线纬度表（度，逗号分隔，南半球镜像使用）。这是游戏网格疏密变化的真实界线。\n" +
                "Tropic latitudes in degrees (the real DSP grid-density boundaries).");

            // 2.302172 is sqrt(5.3) rounded. The declared range stops at that same value, so the
            // limit can be lowered but not raised.
            MaxSegmentMeters = cfg.Bind(
                SectionSpacing,
                MaxSegmentMetersStr,
                2.302172f,
                new ConfigDescription(
                    "单节传送带长度上限（米）。原版判定 = sqrt(5.3) = 2.302172 m，超过就是 TooFar，蓝图无法在原版重建，\n" +
                    "因此本模组永远把实际间距钳制在这个值以内（不要改大）。当地格较大时高纬度可能因此达不到目标格数。\n" +
                    "Vanilla legal maximum of one belt segment = sqrt(5.3) m.",
                    new AcceptableValueRange<float>(0.8f, 2.302172f)));

            MinSegmentMeters = cfg.Bind(
                SectionSpacing,
                MinSegmentMetersStr,
                0.4f,
                new ConfigDescription(
                    "单节传送带长度下限（米）。原版连接判定为 0.4 m（TooClose）。\n" +
                    "Vanilla minimum belt connection distance.",
                    new AcceptableValueRange<float>(0.05f, 2.3f)));

            LogSpacing = cfg.Bind(
                SectionSpacing,
                LogSpacingStr,
                false,
                "（默认关闭）在 BepInEx 日志里输出每次计算的带号/目标间距/实测均长（每秒最多一条）；\n需要验证模组是否生效时再打开。\nLog computed band/spacing (max 1 line per second) to verify the mod works.");

            // Also read by Compat.Install and by both Compat prefixes. Turning it off after
            // startup makes those prefixes fall through to the other mod's methods while staying
            // attached.
            UseVanillaGridPath = cfg.Bind(
                SectionSpacing,
                UseVanillaGridPathStr,
                true,
                "斜拉传送带时强制使用原版网格折线（先经后纬/先纬后经，R 键可切换），\n并接管其它模组（例如 LongerBelts 的经纬线模式）的节点生成，避免它改变折弯与 R 键行为。\n" +
                "Force the vanilla grid polyline (so the bend and the R-key path variants stay vanilla), and take\nover node generation from other mods such as LongerBelts' gridline mode.");

            BlueprintSafe = cfg.Bind(
                SectionSpacing,
                BlueprintSafeStr,
                false,
                "【默认关闭 = 自由间距（省料优先，蓝图也合法）】按回归线分带做 1.6~1.8 个当地格，\n" +
                "每节硬性 ≤ √5.3−3cm = 2.2722 m，蓝图里的 belt 位置以 float 的 localOffset 保存（不取整），\n" +
                "所以只要不超 2.302 m，蓝图就能保存并在原版重建。\n\n" +
                "开启 = 整数格模式（几乎不省料，只用于需要与原版逐格一致的特殊情况）。\n");

            SkipVertical = cfg.Bind(
                SectionSpacing,
                SkipVerticalStr,
                false,
                "（默认关闭）竖直方向也交给本模组重排成严格 90° 的 L 形折线：竖的那一段是真的竖直；\n" +
                "若改成 true，竖直方向完全交给原版 —— 原版会把两端直接连成一条斜线（看着是歪的）。\n" +
                "When true, near-vertical runs are left to vanilla (vanilla draws one slanted line).");

            SkipClimb = cfg.Bind(
                SectionSpacing,
                SkipClimbStr,
                true,
                "有爬坡的路径整条交给原版。**只在 VerticalThin = false 时生效**\n" +
                "（或垂直抽稀构造失败时的兜底）—— 默认垂直抽稀开启时，斜坡带由它接管；\n" +
                "纯竖直（X/Y 相同只有 Z 不同）受 √5.3 限制保持原版每节 1 层。\n" +
                "背景：带面的 pitch/tilt 是游戏按**每一节各自爬升的高度**算出来的，\n" +
                "各节爬升量不一致时带面朝向就会不一致 —— 表现为“带面轮廓扭曲”。\n" +
                "Only used when VerticalThin = false.");

            // Threshold in levels; with one level being 1.3333 m, the default 0.25 corresponds to
            // about 0.333 m of height.
            ClimbSkipLevels = cfg.Bind(
                SectionSpacing,
                ClimbSkipLevelsStr,
                0.25f,
                new ConfigDescription(
                    "判定“有爬坡”的高度差阈值（单位：高度层，1 层 = 1.3333 m）。\n" +
                    "Height difference (in altitude levels) above which the run is left to vanilla.",
                    new AcceptableValueRange<float>(0f, 10f)));

            // ====================================================
            // 第三步：垂直抽稀的默认值取自旧字段（存在时），否则用 开启 / 1.5 / 1.45
            // ====================================================
            bool thinDefault = true;
            float thinMinDefault = 1.5f;
            float thinMaxDefault = 1.45f;
            // Records whether a legacy maximum was found, which decides below between a clamped
            // legacy value and the plain 1.45 default.
            bool hadLegacyMax = false;
            // Any exception while reading the legacy values leaves whichever defaults were already
            // set, because the catch is empty.
            try
            {
                string raw;
                float legacyMin, legacyMax;
                // The legacy switch accepts true/false text or a number, and any non-zero number
                // means on. For example, "0" gives off, "1.0" gives on, and text that cannot be
                // parsed keeps the default of on.
                if ((raw = ReadRawCfgValue(cfg, SectionSpacing, LegacyVerticalEvenSpacingStr)) != null)
                {
                    bool legacyBool;
                    if (bool.TryParse(raw, out legacyBool))
                    {
                        thinDefault = legacyBool;
                    }
                    else
                    {
                        float legacyNum;
                        if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out legacyNum))
                            thinDefault = legacyNum != 0f;
                    }
                }
                // The legacy keys are never bound here, so they can only be read from the raw file
                // text.
                if (TryGetRawCfgFloat(cfg, SectionSpacing, LegacyVerticalMinCellsStr, out legacyMin))
                    thinMinDefault = legacyMin;
                if (TryGetRawCfgFloat(cfg, SectionSpacing, LegacyVerticalMaxCellsStr, out legacyMax))
                {
                    thinMaxDefault = legacyMax;
                    hadLegacyMax = true;
                }
            }
            catch { }

            // These defaults matter only when the key is absent. Once VerticalThin is stored in
            // the file, Bind returns the stored value and the legacy keys have no further effect.
            VerticalThin = cfg.Bind(
                SectionSpacing,
                VerticalThinStr,
                thinDefault,
                "垂直抽稀传送带（默认开启）：**斜坡带和垂直带都生效**。\n" +
                "<斜坡带>：沿原版路径按弧长均分抽稀（每节 1.5~1.8 格，等长等爬升、带面不扭曲）。\n" +
                "<纯竖直>（X/Y 相同只有 Z 不同）：利用游戏「≤1.5 格高度差直接连接」的机制 ——\n" +
                "在后置补丁把高度差均分成 ≤ VerticalThinMaxCells（默认 1.45）格的节，\n" +
                "X/Y 完全不变、只有 Z 变化，每一段都被游戏直接连接 → Z 轴抽稀生效。\n" +
                "Auto-thinning for climbing belts, BOTH slope and vertical (on by default).");

            VerticalThinMinCells = cfg.Bind(
                SectionSpacing,
                VerticalThinMinCellsStr,
                thinMinDefault,
                new ConfigDescription(
                    "垂直抽稀（斜坡带）的每节最小长度（单位：当地格）。\n" +
                    "Min per-segment length (local cells) for vertical thinning.",
                    new AcceptableValueRange<float>(1f, 10f)));

            // Example: a legacy VerticalMaxCells of 2.0 becomes a default of 1.49, and 0.3 becomes
            // 0.5, which keeps the default inside the declared range and below 1.5 cells.
            VerticalThinMaxCells = cfg.Bind(
                SectionSpacing,
                VerticalThinMaxCellsStr,
                hadLegacyMax ? Mathf.Clamp(thinMaxDefault, 0.5f, 1.49f) : 1.45f,
                new ConfigDescription(
                    "垂直抽稀（Z 轴）的每节最大高度（单位：格）。游戏本体对 ≤1.5 格的 Z 轴高度差\n" +
                    "会「直接连接」，所以默认 1.45（略低于阈值）—— 每节都不超过它，整条竖直带\n" +
                    "全部按直接连接搭建，实现 X/Y 不变、只变 Z 的抽稀。不要改到 1.5 及以上。\n" +
                    "Max per-segment height (cells) for Z-axis thinning; keep below the game's 1.5 direct-connect threshold.",
                    new AcceptableValueRange<float>(0.5f, 1.49f)));

            ForceConnectTooClose = cfg.Bind(
                SectionSpacing,
                ForceConnectTooCloseStr,
                true,
                "强制连接（默认开启，随 F9 总开关关闭而同步失效）：两端传送带距离 <0.4 m 时，游戏会判「太近了」并拒绝连接；\n" +
                "开启后无视该限制，把两端的传送带强制接起来。其它错误（碰撞、占用等）仍正常拦截。\n" +
                "Force-connect belts even when the game rejects them as TooClose (<0.4 m).");

            ExtendReach = cfg.Bind(
                SectionSpacing,
                ExtendReachStr,
                true,
                "远距离延伸（默认开启，随 F9 总开关关闭而同步失效）：原版网格行走最多 256 点，1 格间距约 322m 就到顶，\n" +
                "更远的传送带拖不到、连不上。开启后从已行走路径末端沿大圆自动延伸\n" +
                "（间距 = 当前分带 1.6~1.8 格，绝不产生超过合法长度的节），最远可达约 580m ——\n" +
                "配合 ForceConnectTooClose，只要两端有传送带就能连上。\n" +
                "Extend the drag reach up to ~580 m (vanilla caps at ~322 m).");

            EnableFlatten = cfg.Bind(
                SectionFlatten,
                EnableFlattenStr,
                false,
                "自动拉平（默认关闭）。原版竖直带本来就是平直的，本模组去改它的 tilt/朝向\n" +
                "反而会把竖直带弄成歪歪扭扭的，所以默认关闭；需要时可自行开启。\n" +
                "Auto flatten (OFF by default: vanilla vertical belts are already straight).");

            ClearTilt = cfg.Bind(
                SectionFlatten,
                ClearTiltStr,
                true,
                "清除传送带倾角(tilt)，带面始终水平，不会翻转扭曲。\n" +
                "Clear belt tilt so the belt surface stays flat.");

            // Degrees, compared in Flatten.Apply with Vector3.Angle between the two end positions.
            VerticalAngleTolerance = cfg.Bind(
                SectionFlatten,
                VerticalAngleStr,
                15f,
                new ConfigDescription(
                    "判定「竖直方向拉带」的两端水平偏角容差（度）。默认 15°，即两端水平偏一点也算竖直，\n" +
                    "会被拉成一条笔直的竖带（高度层不变、两端位置不变，所以连接不会被破坏）。\n" +
                    "Angle tolerance (degrees) to treat the run as vertical and straighten it.",
                    new AcceptableValueRange<float>(0f, 90f)));

            // Levels: Flatten divides the radial difference by 1.3333333 before comparing it with
            // this value.
            VerticalMinHeightCells = cfg.Bind(
                SectionFlatten,
                VerticalMinHeightCellsStr,
                0.5f,
                new ConfigDescription(
                    "判定竖直连接所需的最小高度差（单位：高度层，1 层 = 1.3333 m）。\n" +
                    "Minimum height difference in altitude levels.",
                    new AcceptableValueRange<float>(0f, 10f)));

            // ====================================================
            // 第四步：迁移逻辑
            // ====================================================
            Migrate(cfg, hadVersionMarker);
        }

        /// <summary>
        /// Runs after every entry is bound. The check needs hadVersionMarker from the disk scan,
        /// because VersionMarker.Value already equals ConfigVersion for a file that never had the
        /// key.
        /// </summary>
        private static void Migrate(ConfigFile cfg, bool hadVersionMarker)
        {
            // 版本号缺失或不一致时做一次值校正：赤道带应为 1.8 格、极区带 1.6 格；
            // 若配置里恰好是反过来的 1.6/1.8，就交换回来。
            if (!(hadVersionMarker && VersionMarker.Value == ConfigVersion))
            {
                // Swaps only an exact 1.6/1.8 pair, within 0.001 each. For example, 1.6 and 1.8
                // become 1.8 and 1.6, while 1.6 and 1.7, or any other tuned pair, stay as they
                // are.
                if (Mathf.Abs(EquatorBandCells.Value - 1.6f) < 0.001f && Mathf.Abs(PolarBandCells.Value - 1.8f) < 0.001f)
                {
                    EquatorBandCells.Value = 1.8f;
                    PolarBandCells.Value = 1.6f;
                    Plugin.LogInfo("[TropicBeltSpacing] 已把间距方向校正为：赤道带 1.8 格 → 极区带 1.6 格（原配置 1.6/1.8 是反的）。");
                }

                // 写入版本号并保存，下次启动就不再重复校正。
                VersionMarker.Value = ConfigVersion;
                // Saved explicitly so the version key reaches the disk; the next start's raw scan
                // then finds it and skips this block.
                cfg.Save();
            }

        }

        // 区块名。
        private const string SectionGeneral = "General 通用";
        /// <summary>
        /// Section and key strings identify each stored value. Renaming one leaves the user's old
        /// value unread, and the renamed key starts from its default.
        /// </summary>
        private const string SectionSpacing = "Spacing 间距";
        private const string SectionFlatten = "Flatten 自动拉平";

        // 字段名。
        private const string ToggleHotKeyStr = "ToggleHotKey";
        private const string ConfigVersionStr = "ConfigVersion";
        private const string EnableSpacingStr = "Enable";
        private const string EquatorBandCellsStr = "EquatorBandCells";
        private const string PolarBandCellsStr = "PolarBandCells";
        private const string SpacingPerBandStr = "SpacingPerBand";
        private const string BandLatitudesStr = "BandLatitudes";
        private const string MaxSegmentMetersStr = "MaxSegmentMeters";
        private const string MinSegmentMetersStr = "MinSegmentMeters";
        private const string LogSpacingStr = "LogSpacing";
        private const string UseVanillaGridPathStr = "UseVanillaGridPath";
        private const string BlueprintSafeStr = "BlueprintSafe";
        private const string SkipVerticalStr = "SkipVertical";
        private const string SkipClimbStr = "SkipClimb";
        private const string ClimbSkipLevelsStr = "ClimbSkipLevels";
        private const string VerticalThinStr = "VerticalThin";
        private const string VerticalThinMinCellsStr = "VerticalThinMinCells";
        private const string VerticalThinMaxCellsStr = "VerticalThinMaxCells";
        private const string ForceConnectTooCloseStr = "ForceConnectTooClose";
        private const string ExtendReachStr = "ExtendReach";
        /// <summary>
        /// Uses the same key text as the spacing switch; the keys stay distinct because they are
        /// bound under different sections.
        /// </summary>
        private const string EnableFlattenStr = "Enable";
        private const string ClearTiltStr = "ClearTilt";
        private const string VerticalAngleStr = "VerticalAngleTolerance";
        private const string VerticalMinHeightCellsStr = "VerticalMinHeightCells";

        // 旧版字段名（只读，用作新字段的默认值）。
        private const string LegacyVerticalEvenSpacingStr = "VerticalEvenSpacing";
        private const string LegacyVerticalMinCellsStr = "VerticalMinCells";
        private const string LegacyVerticalMaxCellsStr = "VerticalMaxCells";

        // ============ INI 行解析 ============
        /// <summary>
        /// 直接从磁盘读 cfg 文本，按 section + key 找值（跳过 #/; 注释与空行）。
        /// ConfigFile 在构造时一次性把文件读进内存，Bind 之后内存里已有新字段；
        /// 这里读的是磁盘原文，能区分「文件里原本就有」和「刚绑定出来」的字段。
        /// 读不到（文件不存在、区块或键不存在、异常）一律返回 null。
        /// </summary>
        private static string ReadRawCfgValue(ConfigFile cfg, string section, string key)
        {
            try
            {
                string path = cfg.ConfigFilePath;
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                    return null;

                var lines = System.IO.File.ReadAllLines(path);
                bool inTarget = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    string s = lines[i].Trim();
                    // A header is any trimmed line wrapped in brackets. The name inside is trimmed
                    // and compared with an exact, case-sensitive match, and every later header
                    // resets inTarget.
                    if (s.Length >= 2 && s.StartsWith("[") && s.EndsWith("]"))   // 区块头
                    {
                        inTarget = (s.Substring(1, s.Length - 2).Trim() == section);
                        continue;
                    }
                    if (!inTarget) continue;
                    if (s.Length == 0 || s.StartsWith("#") || s.StartsWith(";")) continue;   // 空行 / 注释
                    int eq = s.IndexOf('=');
                    // eq <= 0 skips lines with no '=' and lines that start with it. The key is the
                    // trimmed text before the first '=', so a value may itself contain '='.
                    if (eq <= 0) continue;   // 没有「=」（或键为空）的行不处理
                    // The first matching key in the section wins. For example, the line
                    // "ConfigVersion = 1.7.0" returns "1.7.0".
                    if (s.Substring(0, eq).Trim() == key)
                        return s.Substring(eq + 1).Trim();
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>判断磁盘上的 cfg 里该区块下是否有这个字段。</summary>
        private static bool HasRawCfgValue(ConfigFile cfg, string section, string key)
        {
            // A key that is present with an empty value returns an empty string, not null, so it
            // still counts as present.
            return ReadRawCfgValue(cfg, section, key) != null;
        }

        // 读磁盘原文里的浮点值：先按 InvariantCulture 解析，失败再按当前区域设置解析。
        private static bool TryGetRawCfgFloat(ConfigFile cfg, string section, string key, out float value)
        {
            value = 0f;
            string raw = ReadRawCfgValue(cfg, section, key);
            if (raw == null) return false;
            float v;
            // The invariant culture is tried first so "1.5" parses on every machine. The retry
            // with the current culture accepts "1,5" on locales that use a comma as the decimal
            // separator.
            if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                value = v;
                return true;
            }
            if (float.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
            {
                value = v;
                return true;
            }
            // On failure the out value is 0 and the caller keeps its own default.
            return false;
        }

        internal static void Save()
        {
            // Does nothing if Init has not run.
            if (File != null) File.Save();
        }

        /// <summary>配置变更后立即应用。</summary>
        internal static void ApplyChanges()
        {
            TropicBands.Reload(BandLatitudes.Value, SpacingPerBand.Value, EquatorBandCells.Value, PolarBandCells.Value);
            Save();
        }
    }
}
