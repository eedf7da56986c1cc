/*
 * Toggles the local planet's ore veins between buried and restored. Burying runs the factory's
 * whole-planet reform with bury switched on, and restoring runs its revert. VeinBurierFeature
 * binds the hotkey and ground-style settings and checks the key chord each frame. It hands off to
 * VeinReformService, which picks a ground type and color, calls the factory and records the result
 * in VeinReformTracker. The tracker's per-planet flag alone decides whether the next press buries
 * or restores, and it is wiped whenever the loaded game data object changes. Init must run before
 * Mount and Tick, because it fills the key fields and the flag that makes the feature stand down
 * when a separate plugin is loaded.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using DSPGalbevelToolbox;

namespace DSPBlueprintOffset
{
    // 一键填埋当前星球矿脉。
    //
    // 复用沙盒「星球改造」的整星改造 / 还原逻辑：
    //   填埋 ⇔ factory.PlanetReformAll(type, color, bury=true, vegeSame=false)
    //   恢复 ⇔ factory.PlanetReformRevert()
    // 每颗星球的填埋状态记录在内存中，切换存档时清空。
    internal static class VeinBurierFeature
    {
        /// <summary>
        /// Raw hotkey text; pbMain and pbMods below are its parsed form and only change through
        /// ParseHotkeys.
        /// </summary>
        internal static ConfigEntry<string> BuryHotkey;
        /// <summary>
        /// Read only by ResolveStyle: the configured type is used outright only when it and
        /// GroundColor are both 0 or more; otherwise it is the fallback when no dominant tile style
        /// is found, with -1 becoming 0.
        /// </summary>
        internal static ConfigEntry<int> GroundType;
        internal static ConfigEntry<int> GroundColor;
        private const string PbDefaultHotkey = "LeftControl + LeftShift + M";
        /// <summary>
        /// Starts as Ctrl+Shift+M, matching the default text, so a key check made before Init still
        /// has a chord to test.
        /// </summary>
        internal static KeyCode pbMain = KeyCode.M;
        internal static KeyCode[] pbMods = new[] { KeyCode.LeftControl, KeyCode.LeftShift };
        /// <summary>
        /// Set once in Init; when true, Mount skips patching and Tick returns at once.
        /// </summary>
        internal static bool StandalonePresent;

        internal static string HotkeyDisplay { get { return BuildFeatures.GetHotkeyText(4); } }

        internal static void Init(ConfigFile cfg)
        {
            // Bind returns the stored value when the config file already holds this key, so the
            // default text only applies to a fresh file.
            BuryHotkey = cfg.Bind("填埋/Bury", "快捷键",
                PbDefaultHotkey,
                "一键填埋/恢复当前行星全部矿脉的快捷键。第一次按=填埋，第二次按=恢复。键名用 KeyCode 枚举名、+ 分隔、顺序随意，必须有且只有一个主键。示例：LeftControl + LeftShift + M");
            GroundType = cfg.Bind("填埋/Bury", "地面类型", -1,
                "填埋后的地面类型：-1=自动保持当前地面外观（推荐）；0=原生地面；其他值=沙盒改造界面的地面类型编号。");
            GroundColor = cfg.Bind("填埋/Bury", "地面颜色", -1,
                "填埋后的地面颜色：-1=自动保持当前地面颜色（推荐）；>=0 为沙盒改造界面的颜色编号。");
            // Any failure reading the loaded plugin table counts as no separate plugin, so the
            // built-in feature stays active.
            try { StandalonePresent = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("planetveinburier"); }
            catch { StandalonePresent = false; }
            // Parsed here so the very first Tick already uses the saved chord.
            ParseHotkeys();
        }

        internal static void ParseHotkeys()
        {
            KeyCode main; KeyCode[] mods;
            if (HotkeyHub.TryParse(BuryHotkey != null ? BuryHotkey.Value : null, out main, out mods))
            {
                // A null modifier array becomes empty, so a bare main key still works and the key
                // check never receives null.
                pbMain = main; pbMods = mods ?? new KeyCode[0];
            }
            else
            {
                // Unparseable text reverts to the default chord rather than keeping whatever was
                // parsed before.
                pbMain = KeyCode.M;
                pbMods = new[] { KeyCode.LeftControl, KeyCode.LeftShift };
            }
        }

        internal static void Mount(Harmony harmony)
        {
            if (harmony == null) return;
            if (StandalonePresent)
            {
                // 独立 PlanetVeinBurier 插件在跑：自动让出，不挂补丁、不响应快捷键
                BlueprintOffsetPlugin.LogToolbox("[BF] 检测到独立版 PlanetVeinBurier 正在运行，内置「一键填埋矿脉」功能自动休眠（不挂补丁、不响应快捷键）。");
                return;
            }
            // A patch failure is only logged as a warning and not rethrown; Tick still toggles
            // veins without the observer patch.
            try
            {
                harmony.PatchAll(typeof(ReformObserverPatches.PlanetReformObserver));
                BlueprintOffsetPlugin.LogToolbox("[BF] 一键填埋矿脉已就绪（快捷键=" + GetHotkeyText() + "，复用沙盒原生整星改造/还原逻辑，观察补丁已挂载）。");
            }
            catch (Exception e)
            {
                BlueprintOffsetPlugin.LogToolboxWarning("[BF] 一键填埋矿脉补丁挂载失败：" + e.Message);
            }
        }

        // 完整快捷键文本（供 UI 显示与设置自检）
        internal static string GetHotkeyText()
        {
            try { return BuryHotkey != null ? BuryHotkey.Value : PbDefaultHotkey; }
            catch { return PbDefaultHotkey; }
        }

        // 设置快捷键 → 写入配置 + 重新解析；返回标准化文本，失败 null
        internal static string TrySetHotkey(KeyCode main, KeyCode[] mods)
        {
            try
            {
                string txt = HotkeyHub.Format(main, mods);
                if (BuryHotkey == null) return null;
                // Only a changed value is written, reparsed and saved; an identical chord still
                // returns its text, so callers see no difference between a no-op and a change.
                if (!string.Equals(BuryHotkey.Value, txt, StringComparison.Ordinal))
                {
                    BuryHotkey.Value = txt;
                    // Reparsed right after the write so pbMain and pbMods match the new text
                    // before the next Tick.
                    ParseHotkeys();
                    BuildFeatures.SaveQuiet();
                }
                return txt;
            }
            catch { return null; }
        }

        // 每帧调用：检测快捷键并切换填埋 / 恢复
        internal static void Tick()
        {
            // Checks run cheapest first, and the landing notice is shown only when the chord was
            // actually pressed, never every frame.
            if (StandalonePresent) return;                       // 让位给独立版
            if (GameMain.data == null) return;                   // 不在对局中
            if (!BuildFeatures.KeyDownWithMods(pbMain, pbMods)) return;   // 快捷键本帧未按下
            PlanetData planet = GameMain.localPlanet;
            if (planet == null || planet.factory == null)
            {
                Notify(L10n.T("需要降落到行星表面，才能填埋 / 恢复矿脉", "Land on a planet to bury / restore its veins"));
                return;
            }
            VeinReformService.ToggleCurrentPlanet();
        }

        internal static void Notify(string message)
        {
            BlueprintOffsetPlugin.LogToolbox("[提示] " + message);
            // The log line is always written; a popup failure is swallowed so a notification
            // cannot break the frame.
            try { UIRealtimeTip.Popup(message, false, 0); } catch { }
        }
    }

    /// <summary>
    /// Remembers, per planet id, whether this feature last buried or restored that planet; a planet
    /// with no entry counts as not buried, so the first press on it always buries.
    /// </summary>
    internal static class VeinReformTracker
    {
        private static readonly Dictionary<int, bool> BuriedState = new Dictionary<int, bool>();

        // 存档切换检测：GameData 引用变化即清空填埋映射
        private static GameData _lastGameData;

        /// <summary>
        /// Compares by reference: loading another save yields a different GameData, which clears
        /// every flag; a failed read counts as null and also clears the flags when leaving a game.
        /// </summary>
        private static void SyncSaveSwitch()
        {
            GameData cur = null;
            try { cur = GameMain.data; } catch { }
            if (!ReferenceEquals(_lastGameData, cur))
            {
                BuriedState.Clear();
                _lastGameData = cur;
            }
        }

        public static void SetBuried(int planetId, bool buried)
        {
            SyncSaveSwitch();
            BuriedState[planetId] = buried;
        }

        /// <summary>
        /// A null factory or planet reads as not buried.
        /// </summary>
        public static bool IsBuried(PlanetFactory factory)
        {
            if (factory == null || factory.planet == null) return false;
            int planetId = factory.planet.id;
            SyncSaveSwitch();
            bool value;
            return BuriedState.TryGetValue(planetId, out value) ? value : false;
        }
    }

    internal static class VeinReformService
    {
        /// <summary>
        /// Reads the local planet again instead of trusting the caller, and does nothing without a
        /// factory.
        /// </summary>
        public static void ToggleCurrentPlanet()
        {
            PlanetData planet = GameMain.localPlanet;
            PlanetFactory factory = planet != null ? planet.factory : null;
            if (factory == null) return;

            if (!VeinReformTracker.IsBuried(factory)) BuryVeins(planet, factory);
            else RestoreVeins(planet, factory);
        }

        // 一键填埋矿脉 = 执行沙盒改造界面「改」按钮的同一逻辑（bury=true，vegeSame=false）。
        public static void BuryVeins(PlanetData planet, PlanetFactory factory)
        {
            int outType, outColor;
            ResolveStyle(factory, out outType, out outColor);
            BlueprintOffsetPlugin.LogToolbox($"[填埋] {planet.displayName} (id={planet.id}) PlanetReformAll(type={outType}, color={outColor}, bury=true)");
            // The flag is set only after the reform returns, so if the call throws the planet
            // stays marked as not buried and the next press tries burying again.
            factory.PlanetReformAll(outType, outColor, true, false);
            VeinReformTracker.SetBuried(planet.id, true);
            VeinBurierFeature.Notify(L10n.T($"已填埋「{planet.displayName}」的矿脉，再按 {VeinBurierFeature.HotkeyDisplay} 恢复矿脉", $"Veins of \"{planet.displayName}\" buried — press {VeinBurierFeature.HotkeyDisplay} to restore"));
        }

        // 一键恢复矿脉 = 执行沙盒改造界面「还原」按钮的同一逻辑。
        public static void RestoreVeins(PlanetData planet, PlanetFactory factory)
        {
            BlueprintOffsetPlugin.LogToolbox($"[恢复] {planet.displayName} (id={planet.id}) PlanetReformRevert()");
            factory.PlanetReformRevert();
            VeinReformTracker.SetBuried(planet.id, false);
            VeinBurierFeature.Notify(L10n.T($"已恢复「{planet.displayName}」的矿脉，再按 {VeinBurierFeature.HotkeyDisplay} 填埋矿脉", $"Veins of \"{planet.displayName}\" restored — press {VeinBurierFeature.HotkeyDisplay} to bury"));
        }

        // 地面类型/颜色解析：配置均 ≥0 直取；否则统计 reformData 中已改造地块的主导 (type,color)，
        // 改造地块超过一半才采纳，否则回退配置值（-1 时为 0）。
        private static void ResolveStyle(PlanetFactory factory, out int outType, out int outColor)
        {
            int cfgType = VeinBurierFeature.GroundType != null ? VeinBurierFeature.GroundType.Value : -1;
            int cfgColor = VeinBurierFeature.GroundColor != null ? VeinBurierFeature.GroundColor.Value : -1;
            if (cfgType >= 0 && cfgColor >= 0)
            {
                outType = cfgType; outColor = cfgColor;
                return;
            }
            PlatformSystem ps = factory.platformSystem;
            // Without reform data the config values are used directly, each -1 turning into 0.
            if (ps == null || ps.reformData == null)
            {
                outType = cfgType >= 0 ? cfgType : 0;
                outColor = cfgColor >= 0 ? cfgColor : 0;
                return;
            }
            int total = ps.reformData.Length;
            // An empty reform array yields type 0 and color 0 regardless of the config.
            if (total <= 0) { outType = 0; outColor = 0; return; }
            int nonzero = 0;
            var counts = new Dictionary<int, int>();
            // Stays false unless the parallel pass completes, which is what makes the serial loop
            // below run.
            bool parallelDone = false;
            // 地块数 ≥ 65536 时分块并行统计，key = type*1000+color 与串行一致；失败则回退串行
            if (total >= 65536 && Environment.ProcessorCount > 1)
            {
                try
                {
                    // Up to 8 workers each count one contiguous block: for 100000 tiles and 8
                    // workers, chunk = (100000+7)/8 = 12500, so worker 7 covers 87500..99999, and
                    // the last block is always cut at total.
                    int workers = Math.Min(8, Environment.ProcessorCount);
                    int chunk = (total + workers - 1) / workers;
                    var partCounts = new Dictionary<int, int>[workers];
                    var partNonzero = new int[workers];
                    // Each worker writes only its own array slot and its own dictionary, so no
                    // locking is needed; the merge happens after Parallel.For has returned.
                    System.Threading.Tasks.Parallel.For(0, workers, w =>
                    {
                        var lc = new Dictionary<int, int>();
                        int s = w * chunk, e = Math.Min(total, s + chunk), ln = 0;
                        for (int i = s; i < e; i++)
                        {
                            int t = ps.GetReformType(i);
                            int c = ps.GetReformColor(i);
                            // Tiles whose type and color are both 0 are not counted as reformed.
                            if (t != 0 || c != 0)
                            {
                                ln++;
                                // The key packs type and color together, e.g. type 3 with color 12
                                // gives 3012, unpacked later by /1000 and %1000.
                                int key = t * 1000 + c;
                                int prev; lc.TryGetValue(key, out prev);
                                lc[key] = prev + 1;
                            }
                        }
                        partNonzero[w] = ln; partCounts[w] = lc;
                    });
                    for (int w = 0; w < workers; w++)
                    {
                        nonzero += partNonzero[w];
                        if (partCounts[w] != null)
                            foreach (var kv in partCounts[w])
                            {
                                int prev; counts.TryGetValue(kv.Key, out prev);
                                counts[kv.Key] = prev + kv.Value;
                            }
                    }
                    parallelDone = true;
                }
                catch { nonzero = 0; counts.Clear(); }
            }
            // Any partial parallel totals were reset in the catch, so this recount starts from
            // zero.
            if (!parallelDone)
            {
                for (int i = 0; i < total; i++)
                {
                    int t = ps.GetReformType(i);
                    int c = ps.GetReformColor(i);
                    if (t != 0 || c != 0)
                    {
                        nonzero++;
                        int key = t * 1000 + c;
                        int prev; counts.TryGetValue(key, out prev);
                        counts[key] = prev + 1;
                    }
                }
            }
            // The dominant style is adopted only when reformed tiles are a strict majority: with
            // 10000 tiles, 5001 reformed qualifies and 5000 does not.
            if (nonzero * 2 > total && counts.Count > 0)
            {
                int bestKey = 0, bestCount = 0;
                foreach (var kv in counts)
                    if (kv.Value > bestCount) { bestCount = kv.Value; bestKey = kv.Key; }
                outType = bestKey / 1000;
                outColor = bestKey % 1000;
                return;
            }
            outType = cfgType >= 0 ? cfgType : 0;
            outColor = cfgColor >= 0 ? cfgColor : 0;
        }
    }
}
