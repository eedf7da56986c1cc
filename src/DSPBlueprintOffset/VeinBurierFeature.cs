/*
 * Binds a hotkey that, on a landed planet, resurfaces the whole planet through the game's own
 * PlanetReformAll with bury set, and on the next press calls PlanetReformRevert to bring the veins
 * back. VeinBurierFeature reads the config and polls the key chord. VeinReformService picks the
 * ground type and colour and runs the reform. VeinReformTracker keeps an in-memory per-planet
 * buried flag that is wiped whenever the loaded game data changes, and Harmony postfixes on both
 * native methods update that flag. Init must run before Mount and Tick, because both read
 * StandalonePresent, which Init sets; when it is true, neither the patches nor the hotkey are
 * active.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DSPGalbevelToolbox;
using HarmonyLib;
using UnityEngine;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// 一键填埋矿脉：按快捷键对当前行星执行原生整星改造（PlanetReformAll，bury=true），
    /// 再按一次 = PlanetReformRevert 恢复矿脉。
    /// 检测到独立版 PlanetVeinBurier 时本功能休眠。
    /// </summary>
    internal static class VeinBurierFeature
    {
        // === 配置（复用 PlanetVeinBurier 配置节名与键名） ===
        internal static ConfigEntry<string> BuryHotkey;  // 「填埋矿脉」+「恢复矿脉」（再按一次恢复）
        /// <summary>
        /// -1 means keep the planet's current ground type; values of 0 or more are used directly
        /// only when GroundColor is also 0 or more, otherwise ResolveStyle may override them.
        /// </summary>
        internal static ConfigEntry<int>    GroundType;
        internal static ConfigEntry<int>    GroundColor;

        // 内置默认快捷键
        private const string PbDefaultHotkey = "LeftControl + LeftShift + M";

        /// <summary>
        /// Parsed form of BuryHotkey read by Tick; the initial values match PbDefaultHotkey, so the
        /// chord works even before ParseHotkeys runs.
        /// </summary>
        internal static KeyCode pbMain = KeyCode.M;
        internal static KeyCode[] pbMods = new[] { KeyCode.LeftControl, KeyCode.LeftShift };

        // 独立版 PlanetVeinBurier 是否也在运行（运行则本功能内置版休眠，防与独立版的 PlanetReformAll/Revert 撞车）
        internal static bool StandalonePresent;

        /// <summary>
        /// Binds the three entries first, since ParseHotkeys reads BuryHotkey.Value, then records
        /// whether the standalone plugin is loaded; an exception while checking counts as not
        /// present.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            string sec = "填埋/Bury";
            BuryHotkey = cfg.Bind(sec, "快捷键", PbDefaultHotkey,
                "一键填埋/恢复当前行星全部矿脉的快捷键。第一次按=填埋，第二次按=恢复。" +
                "键名用 KeyCode 枚举名、+ 分隔、顺序随意，必须有且只有一个主键。示例：LeftControl + LeftShift + M");
            GroundType = cfg.Bind(sec, "地面类型", -1,
                "填埋后的地面类型：-1=自动保持当前地面外观（推荐）；0=原生地面；其他值=沙盒改造界面的地面类型编号。");
            GroundColor = cfg.Bind(sec, "地面颜色", -1,
                "填埋后的地面颜色：-1=自动保持当前地面颜色（推荐）；>=0 为沙盒改造界面的颜色编号。");

            // 检测独立版 PlanetVeinBurier 是否在运行：若在，本功能内置版休眠，
            // 避免两边同时对「整星改造」发起/恢复而撞车。
            try { StandalonePresent = Chainloader.PluginInfos.ContainsKey("planetveinburier"); }
            catch { StandalonePresent = false; }

            ParseHotkeys();
        }

        /// <summary>当前快捷键的可读文本。</summary>
        internal static string HotkeyDisplay { get { return BuildFeatures.GetHotkeyText(4); } }

        /// <summary>
        /// Falls back to M with LeftControl and LeftShift, the same keys as PbDefaultHotkey,
        /// whenever the text cannot be parsed; a parsed null modifier set becomes an empty array,
        /// so pbMods is never null.
        /// </summary>
        internal static void ParseHotkeys()
        {
            if (HotkeyHub.TryParse(BuryHotkey?.Value, out var m, out var mods))
            {
                pbMain = m; pbMods = mods ?? new KeyCode[0];
            }
            else
            {
                pbMain = KeyCode.M;
                pbMods = new[] { KeyCode.LeftControl, KeyCode.LeftShift };
            }
        }

        /// <summary>挂载观察补丁。检测到独立版 PlanetVeinBurier 运行时不挂补丁。</summary>
        internal static void Mount(Harmony harmony)
        {
            // Without a Harmony instance nothing is patched, and the tracker then learns only of
            // reforms run through VeinReformService itself.
            if (harmony == null) return;
            if (StandalonePresent)
            {
                BlueprintOffsetPlugin.LogToolbox("[BF] 检测到独立版 PlanetVeinBurier 正在运行，内置「一键填埋矿脉」功能自动休眠（不挂补丁、不响应快捷键）。");
                return;
            }
            // A failed PatchAll is logged as a warning rather than rethrown, so the hotkey still
            // works; only reforms started outside VeinReformService then go unrecorded.
            try
            {
                // 观察原生整星改造/还原，记录填埋状态
                harmony.PatchAll(typeof(ReformObserverPatches.PlanetReformObserver));
                BlueprintOffsetPlugin.LogToolbox($"[BF] 一键填埋矿脉已就绪（快捷键={GetHotkeyText()}，复用沙盒原生整星改造/还原逻辑，观察补丁已挂载）。");
            }
            catch (Exception e)
            {
                BlueprintOffsetPlugin.LogToolboxWarning("[BF] 一键填埋矿脉补丁挂载失败：" + e.Message);
            }
        }

        /// <summary>
        /// Returns the raw configured text, or the built-in default when the entry is missing or
        /// reading it throws.
        /// </summary>
        internal static string GetHotkeyText()
        {
            try { return BuryHotkey?.Value ?? PbDefaultHotkey; }
            catch { return PbDefaultHotkey; }
        }

        /// <summary>设置「填埋/恢复矿脉」快捷键：写回配置项并重新解析、保存。
        /// 成功返回最终快捷键字符串，否则返回 null。</summary>
        internal static string TrySetHotkey(KeyCode main, KeyCode[] mods)
        {
            try
            {
                string text = HotkeyHub.Format(main, mods);
                if (BuryHotkey == null) return null; // 无配置项则无法持久化
                // Writes, re-parses and saves only when the formatted text differs ordinally from
                // the stored one; an unchanged chord still returns the text, so callers can treat
                // null alone as failure.
                if (!string.Equals(BuryHotkey.Value, text, StringComparison.Ordinal))
                {
                    BuryHotkey.Value = text;
                    ParseHotkeys();
                    BuildFeatures.SaveQuiet();
                }
                return text;
            }
            catch { return null; }
        }

        /// <summary>
        /// Checks the cheap conditions first (standalone present, no game loaded, chord not
        /// pressed); only a pressed chord reaches the planet check, which shows a notice when there
        /// is no local planet with a factory.
        /// </summary>
        internal static void Tick()
        {
            // 独立版运行时整体休眠
            if (StandalonePresent) return;
            if (GameMain.data == null) return;
            if (!BuildFeatures.KeyDownWithMods(pbMain, pbMods)) return;

            PlanetData planet = GameMain.localPlanet;
            PlanetFactory factory = planet?.factory;
            if (factory == null)
            {
                // 必须降落到行星表面
                Notify(L10n.T("需要降落到行星表面，才能填埋 / 恢复矿脉", "Land on a planet to bury / restore its veins"));
                return;
            }

            VeinReformService.ToggleCurrentPlanet();
        }

        /// <summary>
        /// Logs the message, then shows it as an on-screen tip; any exception from the popup is
        /// swallowed, so a notice never interrupts a reform that has already run.
        /// </summary>
        internal static void Notify(string message)
        {
            BlueprintOffsetPlugin.LogToolbox("[提示] " + message);
            try { UIRealtimeTip.Popup(message, false, 0); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Holds the buried flag per planet id for the current session only; nothing is written to the
    /// save, so after a load every planet reads as not buried until a reform is seen.
    /// </summary>
    internal static class VeinReformTracker
    {
        // 按行星记录本插件所知的填埋状态（不写入存档）
        public static void SetBuried(int planetId, bool buried)
        {
            SyncSaveSwitch();
            BuriedState[planetId] = buried;
        }

        /// <summary>
        /// Unknown planets and a null factory or planet read as not buried, which makes the first
        /// press on such a planet a bury.
        /// </summary>
        public static bool IsBuried(PlanetFactory factory)
        {
            if (factory == null || factory.planet == null) return false;
            int planetId = factory.planet.id;
            SyncSaveSwitch();

            if (BuriedState.TryGetValue(planetId, out bool state)) return state;

            return false;
        }

        /// <summary>
        /// Keyed by planet id; entries are set by the service and by the Harmony postfixes, and the
        /// whole table is cleared by SyncSaveSwitch.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, bool> BuriedState = new System.Collections.Generic.Dictionary<int, bool>();
        private static GameData _lastGameData;

        // 存档切换（读档/新游戏）时整张清空状态表：
        // 只要 GameMain.data 这个根实例换了（引用不相等），就把表作废，之后默认视为未填埋。
        private static void SyncSaveSwitch()
        {
            // Compares by reference, not contents: once GameMain.data holds a different instance,
            // the first read or write empties the table. If reading GameMain.data throws, null is
            // taken as the current instance.
            GameData current = null;
            try { current = GameMain.data; } catch (Exception) { }
            if (!ReferenceEquals(_lastGameData, current))
            {
                BuriedState.Clear();
                _lastGameData = current;
            }
        }
    }

    /// <summary>
    /// Chooses between bury and restore from the tracker flag, calls the game's own whole-planet
    /// methods, then updates the flag and notifies the player.
    /// </summary>
    internal static class VeinReformService
    {
        /// <summary>当前行星：未填埋时填埋矿脉，已填埋时用原生 factory.PlanetReformRevert() 恢复矿脉。</summary>
        public static void ToggleCurrentPlanet()
        {
            PlanetData planet = GameMain.localPlanet;
            PlanetFactory factory = planet?.factory;
            if (factory == null) return;

            if (!VeinReformTracker.IsBuried(factory))
            {
                BuryVeins(planet, factory);
                return;
            }

            RestoreVeins(planet, factory);
        }

        public static void BuryVeins(PlanetData planet, PlanetFactory factory)
        {
            // The style is resolved before the reform, because PlanetReformAll repaints every
            // cell, and counting afterwards would only see the new style.
            ResolveStyle(factory, out int type, out int color);

            BlueprintOffsetPlugin.LogToolbox($"[填埋] {planet.displayName} (id={planet.id}) PlanetReformAll(type={type}, color={color}, bury=true)");

            // 按选定的地面类型+颜色整星改造并填埋矿脉
            factory.PlanetReformAll(type, color, true);
            // The observer postfix records the same flag when it is mounted; setting it here as
            // well keeps the toggle correct when the patch failed to mount.
            VeinReformTracker.SetBuried(planet.id, true);
            VeinBurierFeature.Notify(L10n.T("已填埋「" + planet.displayName + "」的矿脉，再按 " + VeinBurierFeature.HotkeyDisplay + " 恢复矿脉",   "Veins of \"" + planet.displayName + "\" buried — press " + VeinBurierFeature.HotkeyDisplay + " to restore"));
        }

        public static void RestoreVeins(PlanetData planet, PlanetFactory factory)
        {
            BlueprintOffsetPlugin.LogToolbox($"[恢复] {planet.displayName} (id={planet.id}) PlanetReformRevert()");
            factory.PlanetReformRevert();
            // Clearing the flag makes the next press a bury again; the revert postfix, when
            // mounted, writes the same value.
            VeinReformTracker.SetBuried(planet.id, false);
            VeinBurierFeature.Notify(L10n.T("已恢复「" + planet.displayName + "」的矿脉，再按 " + VeinBurierFeature.HotkeyDisplay + " 填埋矿脉", "Veins of \"" + planet.displayName + "\" restored — press " + VeinBurierFeature.HotkeyDisplay + " to bury"));
        }

        /// <summary>决定填埋时给 PlanetReformAll 的 type/color。
        /// ① 配置的地面类型与地面颜色均 >= 0 → 直接使用；
        /// ② 否则若超过半数地面格已改造 → 取出现最多的类型/颜色组合；
        /// ③ 否则用配置值，未配置（-1）则为 0。</summary>
        static void ResolveStyle(PlanetFactory factory, out int outType, out int outColor)
        {
            // 配置项的 -1 = 自动
            int userType  = VeinBurierFeature.GroundType  != null ? VeinBurierFeature.GroundType.Value  : -1;
            int userColor = VeinBurierFeature.GroundColor != null ? VeinBurierFeature.GroundColor.Value : -1;
            if (userType >= 0 && userColor >= 0)
            {
                outType  = userType;
                outColor = userColor;
                return;
            }

            // 自动判断：统计当前地面格的改造类型与颜色
            PlatformSystem ps = factory.platformSystem;
            if (ps == null || ps.reformData == null)
            {
                outType  = userType  >= 0 ? userType  : 0;
                outColor = userColor >= 0 ? userColor : 0;
                return;
            }

            int total = ps.reformData.Length;
            // An empty grid yields 0 and 0 without consulting the configured values.
            if (total <= 0)
            {
                outType  = 0;
                outColor = 0;
                return;
            }

            int nonZero = 0;
            var counts = new System.Collections.Generic.Dictionary<int, int>();
            bool parallelDone = false;

            // GetReformType(i) 只读且互不干扰，格子多时最多 8 路并行按段分别累计再合并
            if (total >= 65536 && Environment.ProcessorCount > 1)
            {
                try
                {
                    int workers = Math.Min(8, Environment.ProcessorCount);
                    // Rounds up so the slices cover every cell: a total of 100000 with 8 workers
                    // gives a chunk of 12500, and worker 7 covers 87500 up to 100000; when the
                    // total does not divide evenly, the last slice is shorter.
                    int chunk = (total + workers - 1) / workers;
                    var partCounts = new System.Collections.Generic.Dictionary<int, int>[workers];
                    int[] partNonzero = new int[workers];
                    System.Threading.Tasks.Parallel.For(0, workers, w =>
                    {
                        var local = new System.Collections.Generic.Dictionary<int, int>();
                        int begin = w * chunk;
                        int end = Math.Min(total, begin + chunk);
                        int nz = 0;
                        for (int i = begin; i < end; i++)
                        {
                            int type = ps.GetReformType(i);
                            int color = ps.GetReformColor(i);
                            if (type != 0 || color != 0)
                            {
                                nz++;
                                int key = type * 1000 + color;
                                local.TryGetValue(key, out int lc);
                                local[key] = lc + 1;
                            }
                        }
                        partNonzero[w] = nz;
                        partCounts[w] = local;
                    });
                    for (int w = 0; w < workers; w++)
                    {
                        nonZero += partNonzero[w];
                        if (partCounts[w] != null)
                        {
                            foreach (var kv in partCounts[w])
                            {
                                counts.TryGetValue(kv.Key, out int cc);
                                counts[kv.Key] = cc + kv.Value;
                            }
                        }
                    }
                    parallelDone = true;
                }
                catch (Exception)
                {
                    // Partial totals are discarded so the sequential loop below recounts every
                    // cell from zero.
                    nonZero = 0;
                    counts.Clear();
                }
            }
            if (!parallelDone)
            {
                for (int i = 0; i < total; i++)
                {
                    int type = ps.GetReformType(i);
                    int color = ps.GetReformColor(i);
                    if (type != 0 || color != 0)
                    {
                        nonZero++;
                        int key = type * 1000 + color;
                        counts.TryGetValue(key, out int c);
                        counts[key] = c + 1;
                    }
                }
            }

            // 超过半数地面格已改造时，取出现最多的组合作为目标样式。
            if (nonZero * 2 > total && counts.Count > 0)
            {
                // Needs a strict majority: with 10 cells, 6 styled cells qualify (12 > 10) but 5
                // do not (10 is not > 10). The loop keeps the first key that reaches the highest
                // count, so a tie goes to whichever key the dictionary enumerates first.
                int bestKey = 0;
                int bestCount = 0;
                foreach (var kv in counts)
                {
                    if (kv.Value > bestCount)
                    {
                        bestCount = kv.Value;
                        bestKey = kv.Key;
                    }
                }
                outType  = bestKey / 1000;
                outColor = bestKey % 1000;
                return;
            }

            // 星球尚无一致的改造样式，用户有填就优先用
            outType  = userType  >= 0 ? userType  : 0;
            outColor = userColor >= 0 ? userColor : 0;
        }
    }

    /// <summary>观察原生整星改造/还原，记录填埋状态的补丁。</summary>
    internal static class ReformObserverPatches
    {
        /// <summary>
        /// Harmony binds the bury argument by parameter name, so the postfix must keep the name
        /// bury. Each postfix runs after the native method returns, for every call to it and not
        /// only those made by VeinReformService.
        /// </summary>
        [HarmonyPatch(typeof(PlanetFactory))]
        internal static class PlanetReformObserver
        {
            // 原生整星改造完成 → 记下是否填埋
            [HarmonyPostfix]
            [HarmonyPatch(nameof(PlanetFactory.PlanetReformAll))]
            public static void PlanetReformAll_Postfix(PlanetFactory __instance, bool bury)
            {
                VeinReformTracker.SetBuried(__instance.planetId, bury);
            }

            // 原生还原完成 → 记录"已恢复"状态
            [HarmonyPostfix]
            [HarmonyPatch(nameof(PlanetFactory.PlanetReformRevert))]
            public static void PlanetReformRevert_Postfix(PlanetFactory __instance)
            {
                VeinReformTracker.SetBuried(__instance.planetId, false);
            }
        }
    }
}
