/*
 * Supplies the automatic research-queue feature's switch, hotkey and timer, plus the static
 * ranking tables and helpers behind its tech ordering. Init binds the config entries, parses the
 * hotkey and decides once whether the feature sleeps. Tick is then called repeatedly: it toggles
 * the feature on the hotkey and runs the shared AutoResearchEngine each time the accumulated
 * unscaled time reaches the check interval. The UI reads and writes the same `_on` flag and Hotkey
 * entry through GetEnable, SetEnable, GetHotkeyText and TrySetHotkey, and ResortAll clears the
 * queue and refills it through the same engine. AutoResearchPolicy holds the ID tables and pure
 * ranking functions over TechProto data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using UnityEngine;

namespace DSPBlueprintOffset
{
    static class AutoResearchQueueFeature
    {
        /// <summary>
        /// Bound in Init; all readers null-check them, so calls made before Init fall back to
        /// defaults.
        /// </summary>
        internal static ConfigEntry<bool> Enable;
        internal static ConfigEntry<string> Hotkey;
        internal static ConfigEntry<float> CheckInterval;

        /// <summary>
        /// Parsed hotkey combo, kept in sync with Hotkey by ParseHotkeys; these initial values
        /// equal the fallback used when parsing fails.
        /// </summary>
        internal static KeyCode arqMain = KeyCode.H;
        internal static KeyCode[] arqMods = new KeyCode[] { KeyCode.LeftControl, KeyCode.LeftShift };

        /// <summary>
        /// `_on` is the live switch, written by SetEnable, Enable's SettingChanged handler and the
        /// hotkey toggle; `_timer` accumulates seconds since the last engine run.
        /// </summary>
        static bool _on;
        static float _timer;
        static bool _sleep;
        /// <summary>
        /// One-shot log guards, so the sleep notice and the first exception are each logged at most
        /// once per session.
        /// </summary>
        static bool _sleepLogged;
        static bool _errLogged;

        // 重制版引擎
        static readonly AutoResearchEngine Engine = new AutoResearchEngine();

        // 检测到独立版插件时休眠
        const string GuidNew = "com.valribex.DSPAutoResearchQueue";
        /// <summary>
        /// If either GUID is present at Init, `_sleep` stays true for the session and Tick returns
        /// before any other work.
        /// </summary>
        const string GuidLegacy = "valribex.DSPAutoTechQueue";

        internal static bool Asleep { get { return _sleep; } }

        internal static void Init(ConfigFile cfg)
        {
            // Decided once at Init; a plugin registered after this call is not noticed.
            _sleep = Chainloader.PluginInfos != null
                     && (Chainloader.PluginInfos.ContainsKey(GuidNew)
                         || Chainloader.PluginInfos.ContainsKey(GuidLegacy));

            Enable = cfg.Bind("自动研究队列/AutoResearchQueue", "自动补队列", false,
                "每 3 秒自动把科技加入研究队列，最多占 7 槽（留 1 格手动）。"
                + "前置优先、材料链自动回退、开局生产科技优先、蓝-红-黄-紫-绿-白分层排队、糖层屏障（低层没研究或在队列里接管前不排高层，已排队/在研不算堵门）、层内按矩阵种类数与消耗量排序、黑雾科技与非官方科技排除、旧版遗留科技（分拣器货物叠加3301-3306）排除、戴森球应力系统1523 绿糖最后："
                + "1 级入队即自动补排到满级（等级上限跟随游戏当前版本，不固定 6 级），独占队列直至满级完成才排其它科技；"
                + "常规候选全部卡住时，自动把还能升级的多级/无限科技补进空位，不空转。"
                + "默认关闭，可用 Ctrl+Shift+H 或工具箱开关行打开。");
            Hotkey = cfg.Bind("自动研究队列/AutoResearchQueue", "开关快捷键", "H + LeftShift + LeftControl",
                "切换「自动补队列」开/关。格式：键名用 KeyCode 枚举名、+ 分隔，顺序随意，例如 H + LeftShift + LeftControl。");
            CheckInterval = cfg.Bind("自动研究队列/AutoResearchQueue", "检查间隔（秒）", 3.0f,
                "自动补队列的检查间隔，最小 1 秒。");
            // Writing back the clamped value persists it, so a stored 0.5 becomes 1 in the config.
            if (CheckInterval.Value < 1f) CheckInterval.Value = 1f;

            _on = Enable.Value;
            // Keeps `_on` in step when the entry is changed elsewhere, for example in a config
            // editor.
            Enable.SettingChanged += delegate { _on = (Enable != null) && Enable.Value; };
            ParseHotkeys();

            // When asleep, the startup message is suppressed; Tick logs the sleep notice instead.
            if (!_sleep)
                BlueprintOffsetPlugin.LogToolbox("[自动研究队列] 已合并加载（重制版引擎）：每 "
                    + CheckInterval.Value.ToString("0.#", CultureInfo.InvariantCulture)
                    + " 秒自动补队列至 7 槽（留 1 格）："
                    + "官方前置语义 + 官方材料链建议 + 开局生产科技优先 + 材料-蓝-红-黄-紫-绿-白分层 "
                    + "+ 糖层屏障（低层没接管完才不排高层：已排队/在研视为接管） "
                    + "+ 层内种类数/消耗量排序 + 层内优先表 + 黑雾科技排除，快捷键 " + Hotkey.Value + " 切换开关。");
        }

        /// <summary>
        /// Re-run whenever Hotkey.Value changes; an unparsable string silently restores the default
        /// combo.
        /// </summary>
        internal static void ParseHotkeys()
        {
            KeyCode main; KeyCode[] mods;
            // A null modifier array from the parser is replaced with an empty one, so the main key
            // alone then triggers.
            if (Hotkey != null && DSPGalbevelToolbox.HotkeyHub.TryParse(Hotkey.Value, out main, out mods))
            { arqMain = main; arqMods = mods ?? new KeyCode[0]; return; }
            arqMain = KeyCode.H; arqMods = new KeyCode[] { KeyCode.LeftControl, KeyCode.LeftShift };
        }

        // ---------- UI 同步（返回标准化组合描述/true开/false关） ----------
        internal static string GetHotkeyText()
        {
            // Returns the stored text as written, falling back to the default combo if the entry
            // is missing or unreadable.
            try { return Hotkey != null ? Hotkey.Value : "H + LeftShift + LeftControl"; }
            catch { return "H + LeftShift + LeftControl"; }
        }
        // 设置新组合并落盘；返回标准化文本（null=失败）
        internal static string TrySetHotkey(KeyCode main, KeyCode[] modifiers)
        {
            try
            {
                // Formatting happens before the null check, so the returned text is the normalized
                // form even when it equals the stored value.
                string text = DSPGalbevelToolbox.HotkeyHub.Format(main, modifiers);
                if (Hotkey == null) return null;
                // The ordinal comparison skips reparsing and saving when the normalized text is
                // unchanged; the text is still returned.
                if (!string.Equals(Hotkey.Value, text, StringComparison.Ordinal))
                {
                    Hotkey.Value = text;
                    ParseHotkeys();
                    BuildFeatures.SaveQuiet();
                }
                return text;
            }
            catch { return null; }
        }
        internal static bool GetEnable() { return _on; }
        /// <summary>
        /// The flag is set before the write to Enable, so a failing config save still leaves the
        /// feature switched as requested.
        /// </summary>
        internal static void SetEnable(bool v)
        {
            _on = v;
            try { if (Enable != null) { Enable.Value = v; BuildFeatures.SaveQuiet(); } } catch { }
            if (v) _timer = 0f; // 立即排一次
        }

        internal static void Tick()
        {
            // Sleeping also disables the hotkey, so the feature cannot be switched on while
            // another GUID is loaded.
            if (_sleep)
            {
                if (!_sleepLogged) { _sleepLogged = true; BlueprintOffsetPlugin.LogToolbox("[自动研究队列] 检测到独立版 DSPAutoResearchQueue/DSPAutoTechQueue 已安装，工具箱内置功能自动休眠（二者留一即可）。"); }
                return;
            }
            try
            {
                // The hotkey check runs before the `_on` test, which lets the combo turn the
                // feature on while it is off; it is skipped while VFInput.inputing is true.
                if (!VFInput.inputing)
                {
                    if (DSPGalbevelToolbox.HotkeyHub.ComboPressed(arqMain, arqMods))
                    {
                        SetEnable(!_on); // 立即落盘，关游戏不丢
                        string msg = L10n.T("自动研究队列：" + (_on ? "开" : "关"), "Auto research queue: " + (_on ? "ON" : "OFF"));
                        BlueprintOffsetPlugin.LogToolbox("[自动研究队列] " + msg);
                        ShowTip(msg);
                    }
                }
                if (!_on) return;

                // Unscaled time keeps the interval independent of Time.timeScale; at 60 fps and a
                // 3 s interval the engine runs about every 180 frames.
                _timer += Time.unscaledDeltaTime;
                if (_timer >= IntervalSeconds())
                {
                    // Resetting to zero rather than subtracting drops any overshoot, so runs are
                    // at least one interval apart.
                    _timer = 0f;
                    Engine.Tick(true);
                }
            }
            catch (Exception ex)
            {
                // Only the first exception is logged; later ones are caught silently, and Tick
                // keeps running on each call.
                if (!_errLogged) { _errLogged = true; BlueprintOffsetPlugin.LogToolbox("[自动研究队列] Tick 异常（只报一次，功能本次会话停用以免刷屏）: " + ex); }
            }
        }

        /// <summary>
        /// Clamps again because CheckInterval.Value can be lowered after Init; for example, 0.5
        /// yields 1.
        /// </summary>
        static float IntervalSeconds()
        {
            float s = CheckInterval != null ? CheckInterval.Value : 3f;
            return s < 1f ? 1f : s;
        }

        static void ShowTip(string msg)
        {
            // Any failure to find or show the tip is swallowed, so the toggle itself is never
            // interrupted.
            try { var tips = UnityEngine.Object.FindObjectOfType<UIGeneralTips>(); if (tips != null) tips.InvokeRealtimeTipAhead(msg); } catch { }
        }

        /// <summary>调试接口「按优先级重排研究队列」：清掉当前队列后重新排，
        /// 让队列里已有的科技也按优先级重排。</summary>
        internal static int ResortAll()
        {
            try
            {
                // Returns -1 when no game data is loaded, the same value used for an exception.
                if (GameMain.data == null || GameMain.data.history == null) return -1;
                GameHistoryData h = GameMain.data.history;
                int guard = 0;
                while (h.techQueueLength > 0 && guard++ < 16) h.DequeueTech();
                h.VerifyTechQueue(); h.VerifyCurrentTech();
                // The length is measured after clearing, so the return value is the net number the
                // engine added; clearing 5 and refilling 7 returns 7.
                int before = h.techQueueLength;
                Engine.Tick(false);
                return h.techQueueLength - before;
            }
            catch (Exception) { return -1; }
        }
    }

    /// <summary>
    /// Stateless lookup tables and ranking helpers; lower return values mean higher priority
    /// throughout.
    /// </summary>
    static class AutoResearchPolicy
    {
        public static readonly HashSet<int> TaskTechs = new HashSet<int> { 1 };
        /// <summary>
        /// Whitelist read through IsOfficialTech; any ID not listed here is reported as unofficial.
        /// </summary>
        public static readonly HashSet<int> OfficialTechIds = new HashSet<int>
        {
            1001,1002,1101,1102,1103,1104,1105,1111,1112,1113,1114,1120,1121,1122,1123,1124,1125,1126,
            1131,1132,1133,1134,1141,1142,1143,1144,1145,1151,1152,1153,1201,1202,1203,1302,1303,1304,
            1305,1311,1312,1401,1402,1403,1411,1412,1413,1414,1415,1416,1417,1501,1502,1503,1504,1505,
            1506,1507,1508,1509,1511,1512,1513,1521,1522,1523,1601,1602,1603,1604,1605,1606,1607,1608,
            1701,1702,1703,1704,1705,1711,1712,1801,1802,1803,1804,1805,1806,1807,1808,1809,1810,1811,
            1812,1813,1814,1815,1816,1817,1818,1819,1820,1821,1822,1823,1824,1826,1901,1902,1903,1904,
            2101,2102,2103,2104,2105,2106,2201,2202,2203,2204,2205,2206,2207,2208,2301,2302,2303,2304,
            2305,2306,2307,2401,2402,2403,2404,2405,2406,2407,2501,2502,2503,2504,2505,2506,2601,2602,
            2603,2604,2605,2606,2701,2702,2703,2704,2705,2706,2801,2802,2803,2804,2805,2806,2807,2901,
            2902,2903,2904,2906,2951,2952,2953,2954,2955,2956,3101,3102,3103,3104,3105,3106,3201,3202,
            3203,3204,3205,3206,3207,3208,3311,3312,3313,3314,3315,3316,3401,3402,3403,3404,3405,3406,
            3407,3501,3502,3503,3504,3505,3506,3507,3508,3509,3510,3601,3602,3603,3604,3605,3606,3701,
            3702,3703,3704,3705,3706,3801,3802,3803,3901,3902,3903,3904,4001,4002,4003,4004,4005,4101,
            4102,4103,4104,4201,4202,4203,4204,4205,4206,5001,5002,5003,5004,5005,5006,5101,5102,5103,
            5104,5105,5106,5201,5202,5203,5204,5205,5206,5301,5302,5303,5304,5305,5401,5402,5403,5404,
            5405,5601,5602,5603,5604,5605,5701,5702,5703,5704,5705,5801,5802,5803,5804,5805,5806,5807,
            5901,5902,5903,5904,5905,5906,5907,6001,6002,6003,6004,6005,6006
        };

        /// <summary>
        /// A tech whose direct Items contain this item ID is treated as dark-fog by IsDarkFogTech.
        /// </summary>
        public const int DarkFogItem = 5201;

        // 优先级覆盖表（排序码越小越优先）
        static readonly Dictionary<int, int> TierPriority = new Dictionary<int, int>
        {
            { 2102, 200 },
            { 2703, 201 },
            { 1103, 202 },
            { 1414, 300 },
            { 1605, 301 },
            { 1607, 302 },
            { 2103, 303 },
            { 2704, 304 },
            { 1132, 305 },
            { 1416, 306 },
            { 1512, 307 },
            { 1606, 308 },
            { 1521, 309 },
            { 3401, 310 },
            { 3402, 311 },
            { 3403, 312 },
            { 3501, 313 },
            { 3502, 314 },
            { 3503, 315 },
            { 3504, 316 },
            { 3311, 317 },
            { 3312, 318 },
            { 3313, 319 },
            { 3314, 320 },
            { 3315, 321 },
            { 2303, 322 },
            { 2304, 323 },
            { 2305, 324 },
            { 2104, 400 },
            { 2904, 401 },
            { 2705, 402 },
            { 3404, 403 },
            { 1304, 500 },
            { 3316, 501 },
            { 4104, 502 },
        };

        public static bool IsOfficialTech(int tid) { return OfficialTechIds.Contains(tid); }

        /// <summary>
        /// Maps four fixed ID ranges to ranks 0–3 and everything else to 4; for example, 3505
        /// returns 1 and 2701 returns 4.
        /// </summary>
        public static int GroupRank(int tid)
        {
            if (tid >= 3401 && tid <= 3406) return 0;
            if (tid >= 3501 && tid <= 3510) return 1;
            if (tid >= 2102 && tid <= 2106) return 2;
            if (tid >= 2702 && tid <= 2706) return 3;
            return 4;
        }

        // 开局优先：常用起点科技优先，后续建筑材料后排
        public static int EarlyRank(TechProto t)
        {
            // The matrix-item check comes first, so a tech that needs any of items 6001–6006 ranks
            // 50 even when its ID appears in the switch below.
            if (t == null || t.Items == null) return 50;
            for (int i = 0; i < t.Items.Length; i++)
                if (t.Items[i] >= 6001 && t.Items[i] <= 6006) return 50;
            switch (t.ID)
            {
                case 1001: return 0; case 1002: return 1; case 1201: return 2; case 1401: return 3;
                case 1601: return 4; case 2101: return 5; case 2701: return 6; default: return 50;
            }
        }

        public static int TierPriorityRank(int tid)
        {
            int r;
            // Unlisted IDs get int.MaxValue, so every listed tech sorts before them.
            return TierPriority.TryGetValue(tid, out r) ? r : int.MaxValue;
        }

        // 矩阵种类数（items 中 distinct 矩阵，0-6）
        public static int MatrixKindCount(int[] items)
        {
            if (items == null) return 0;
            int mask = 0;
            for (int i = 0; i < items.Length; i++)
            {
                int m = items[i];
                // Each matrix item sets one bit, so duplicates count once; {6001, 6002, 6002}
                // gives mask 0b11 and a count of 2.
                if (m >= 6001 && m <= 6006) mask |= (1 << (m - 6001));
            }
            // popcount
            int c = 0;
            // Each pass clears the lowest set bit, so the loop runs once per distinct kind.
            while (mask != 0) { mask &= (mask - 1); c++; }
            return c;
        }

        public static int Tier(int[] items)
        {
            int best = 0;
            // Unlike MatrixKindCount, this has no null check; items must be non-null here.
            for (int i = 0; i < items.Length; i++)
            {
                int m = items[i];
                // Keeps the highest matrix index; {6001, 6003} gives tier 3, and items with no
                // matrix give 0.
                if (m >= 6001 && m <= 6006 && (m - 6000) > best) best = m - 6000;
            }
            return best; // 0 无 / 1..6
        }

        public static int TierRank(int tid, int tier)
        {
            // Ranks a tech within its tier; unlisted IDs return 10, and tiers 4 and 6 have no
            // special cases.
            if (tier == 1)
            {
                if (tid == 4101 || tid == 4102) return 9;
                return 10;
            }
            if (tier == 2)
            {
                if (tid == 2102) return 0;
                if (tid == 2703) return 1;
                if (tid == 1103) return 2;
                return 10;
            }
            if (tier == 3)
            {
                if (tid == 1414) return 0;
                if (tid == 1605) return 1;
                // The ranges map to consecutive ranks; for example, 3402 gives 3 and 3503 gives 7,
                // continuing after 1414 and 1605.
                if (tid >= 3401 && tid <= 3403) return 2 + (tid - 3401);
                if (tid >= 3501 && tid <= 3504) return 5 + (tid - 3501);
                if (tid >= 3311 && tid <= 3315) return 9;
                if (tid == 4103) return 9;
                return 10;
            }
            if (tier == 5)
            {
                if (tid == 1304) return 0;
                if (tid == 3316) return 1;
                if (tid == 4104) return 2;
                // 1000 is far above the default of 10, so this tech sorts after every other tier-5
                // tech.
                if (tid == 1523) return 1000; // 戴森球应力系统最后
                return 10;
            }
            return 10;
        }

        // tech.ItemPoints[] = 各 item 每级消耗数
        public static long Consumption(TechProto t)
        {
            if (t == null || t.ItemPoints == null) return 0;
            // Summed as long, so large per-item point values cannot overflow an int; {10, 10}
            // gives 20.
            long sum = 0;
            for (int i = 0; i < t.ItemPoints.Length; i++) sum += t.ItemPoints[i];
            return sum;
        }

        public static bool UnlocksRecipes(TechProto t) { return t != null && t.UnlockRecipes != null && t.UnlockRecipes.Length > 0; }

        /// <summary>
        /// Unlike the other helpers, this dereferences `t` and `t.Items` without a null check, so
        /// callers must pass a tech with Items set.
        /// </summary>
        public static bool IsDarkFogTech(TechProto t)
        {
            // 黑雾科技仅用"直接 items 含 5201"判定
            for (int j = 0; j < t.Items.Length; j++)
                if (t.Items[j] == DarkFogItem) return true;
            return false;
        }
    }
}
