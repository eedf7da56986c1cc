/*
 * Runs a hotkey-driven vein-type filter window and a per-frame giant-miner placement job on the
 * local planet, and sleeps entirely when a plugin with the standalone GUID is loaded. Init binds
 * the config and parses the hotkey, and Tick polls that hotkey to open or close the window. The
 * window is drawn either through uGUI by UguiTickFilter or through IMGUI by OnGUIWindow, never
 * both; it scans vein types, restores the saved checks and, on confirm, calls StartJob, which
 * stores a GiantMinerPlacementJob in _job. LateTick then advances that job within a 12 ms budget
 * each frame, shows progress tips, writes a heartbeat log and re-applies mining speeds until the
 * job ends, aborts or throws. All state is static and shared by both window versions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// 大矿机全球摆放（工具箱内置功能）。
    /// - 快捷键弹出「矿脉类型筛选」窗口，勾选类型并确认后在当前星球启动摆放任务；
    /// - 摆放任务每帧推进，单帧预算 12ms，进度以提示和日志心跳输出；
    /// - 可选为大矿机自动配套卫星配电站；
    /// - 可把当前星球大矿机的开采速度统一为配置值；
    /// - 检测到独立版 DSPGiantMinerPlacer 已安装则功能自动休眠；
    /// 日志走 BlueprintOffsetPlugin.LogToolbox。
    /// </summary>
    internal static class GiantMinerPlacerFeature
    {
        /// <summary>
        /// Plugin GUID looked up in the BepInEx chainloader; when it is present the whole feature
        /// sleeps.
        /// </summary>
        private const string StandaloneGuid = "DSPGiantMinerPlacer";

        /// <summary>独立版已安装 → 休眠。</summary>
        private static bool _sleep;
        /// <summary>
        /// Read-only view of _sleep, which is set once in Init; every per-frame entry point returns
        /// early when it is true.
        /// </summary>
        internal static bool Asleep { get { return _sleep; } }

        // ---- 配置（工具箱包装器通过 internal 字段读写）----
        internal static ConfigEntry<string> ToggleHotkey;
        /// <summary>
        /// Target mining speed in percent, read only through ClampMiningSpeedPct, which pins it to
        /// 100..300; a resulting 100 turns speed normalisation off.
        /// </summary>
        internal static ConfigEntry<int> PlacedMiningSpeed;
        /// <summary>
        /// When true, StartJob looks up a power-node item and hands it to the job;
        /// GetAutoPowerStation also treats a null entry as on.
        /// </summary>
        internal static ConfigEntry<bool> AutoPowerStation;
        /// <summary>筛选窗口上次勾选的矿脉类型（EVeinType 序号，逗号分隔；空=全选）。</summary>
        internal static ConfigEntry<string> VeinFilterSelection;

        /// <summary>
        /// The running placement job, or null when idle. Only StartJob sets it; LateTick clears it
        /// on completion, on a session change or on an exception. Cancel in the window calls Cancel
        /// on the job but leaves this field set.
        /// </summary>
        private static GiantMinerPlacementJob _job;

        /// <summary>
        /// Must run before Tick and LateTick: it decides sleep mode, binds the four config entries
        /// and fills _main/_mods. Binding happens even when asleep, so the toolbox wrappers still
        /// find the entries.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            // Any failure while reading the chainloader counts as "not installed", so the feature
            // stays active.
            try
            {
                _sleep = Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(StandaloneGuid);
            }
            catch (Exception) { _sleep = false; }

            // The section and key text identify the stored setting; changing either binds a new
            // entry, and values users already saved would no longer be read.
            ToggleHotkey = cfg.Bind("大矿机全球摆放/GiantMinerPlacer", "全球自动摆放快捷键", "LeftControl + LeftShift + T",
                "在星球上按该快捷键：弹出「矿脉类型筛选」窗口，勾选类型并确认后开始自动摆放大型采矿机；窗口内「取消」可停止剩余摆放。格式：键名用 KeyCode 枚举名、+ 分隔，例如 LeftControl + LeftShift + T。若安装了独立版 DSPGiantMinerPlacer，本功能自动休眠。");
            // 迁移：旧默认值 LeftShift+LeftAlt+T 与游戏原生虚影功能快捷键(LeftAlt+T)
            // 按下时两键都在 → 摆放任务误触发。仅当保留旧默认时改为新默认，自定义不动。
            if (ToggleHotkey.Value == "LeftShift + LeftAlt + T")
            {
                // Only the exact old default string is migrated. Any other value, including the
                // same keys in a different order or spacing, is left as the user wrote it.
                ToggleHotkey.Value = "LeftControl + LeftShift + T";
                // A failed save is ignored; the new default is already in memory for this session.
                try { BuildFeatures.SaveQuiet(); } catch (Exception) { }
            }
            PlacedMiningSpeed = cfg.Bind("大矿机全球摆放/GiantMinerPlacer", "摆放后开采速度(%)", 300,
                "本模组摆放的大矿机建成后，物流站设置里的「开采速度」默认值（游戏滑条范围 100%~300%）。仅影响模组摆放的矿机，手动摆放/蓝图粘贴的不动；设为 100 则保持游戏原生 100%。");
            AutoPowerStation = cfg.Bind("大矿机全球摆放/GiantMinerPlacer", "大矿机旁自动摆放卫星配电站", true,
                "全球摆放完成后，为每台已落地的大矿机在旁约 6 格自动再摆一座卫星配电站（36 方位环形探测，原生验证通过即落地、缺料自动转虚影；全部点位失败则跳过该台，不影响已摆矿机）。");
            // An empty string means all types are checked. SaveVeinSelection writes empty when
            // every box is checked, and ApplySavedSelection returns early on empty, keeping the
            // all-checked list from the scan.
            VeinFilterSelection = cfg.Bind("大矿机全球摆放/GiantMinerPlacer", "筛选窗口勾选的矿脉类型", "",
                "筛选窗口上次勾选的矿脉类型（EVeinType 序号，逗号分隔），关闭窗口或确认摆放时自动保存，下次打开窗口自动恢复该勾选组合（列表里没有的类型忽略）。留空 = 每次默认全选。");
            // Logs the stored selection at startup; the fallback text appears only if Bind
            // returned null.
            BlueprintOffsetPlugin.LogToolbox("[筛选持久化] 启动读取: \"" + (VeinFilterSelection != null ? VeinFilterSelection.Value : "（绑定失败）") + "\"");

            // Parsing runs after the migration, so _main/_mods reflect the migrated value.
            ParseHotkeys();

            // When asleep Init only logs here; it still completes, so the config entries exist for
            // the toolbox.
            if (_sleep)
            {
                BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 检测到独立版 DSPGiantMinerPlacer 已安装，工具箱内置功能自动休眠（二者留一即可）。");
            }
        }

        /// <summary>
        /// Turns the hotkey text into the main key and modifier array that Tick passes to
        /// ComboPressed. On a null entry or unparsable text it falls back to T with LeftControl and
        /// LeftShift, the same combo as the field initialisers, so a bad config never leaves the
        /// hotkey unset.
        /// </summary>
        internal static void ParseHotkeys()
        {
            KeyCode main;
            KeyCode[] mods;
            if (ToggleHotkey != null && DSPGalbevelToolbox.HotkeyHub.TryParse(ToggleHotkey.Value, out main, out mods))
            {
                _main = main;
                // A null modifier array is replaced with an empty one, so ComboPressed always gets
                // an array.
                _mods = mods != null ? mods : new KeyCode[0];
            }
            else
            {
                _main = KeyCode.T;
                _mods = new[] { KeyCode.LeftControl, KeyCode.LeftShift };
            }
        }

        /// <summary>工具箱热键面板用：当前快捷键文本。</summary>
        internal static string GetHotkeyText()
        {
            // Returns the default text when the entry is null or reading it throws.
            try { return ToggleHotkey != null ? ToggleHotkey.Value : "LeftControl + LeftShift + T"; }
            catch { return "LeftControl + LeftShift + T"; }
        }

        /// <summary>工具箱热键面板用：设置快捷键。返回规范化文本；失败返回 null。</summary>
        internal static string TrySetHotkey(KeyCode main, KeyCode[] modifiers)
        {
            try
            {
                // Formats the combo, stores it, re-parses it and saves. When the formatted text
                // already equals the stored value, nothing is written but the text is still
                // returned. Returns null when the entry is missing or any step throws.
                string text = DSPGalbevelToolbox.HotkeyHub.Format(main, modifiers);
                if (ToggleHotkey == null) return null;
                if (!string.Equals(ToggleHotkey.Value, text, StringComparison.Ordinal))
                {
                    ToggleHotkey.Value = text;
                    // Re-parsing comes before the save, so the new combo is live at once, even if
                    // the save then throws and the method returns null.
                    ParseHotkeys();
                    BuildFeatures.SaveQuiet();
                }
                return text;
            }
            catch { return null; }
        }

        /// <summary>每帧轮询快捷键。</summary>
        internal static void Tick()
        {
            // The sleep check comes before the one-time log, so nothing is logged while asleep.
            if (_sleep) return;
            if (!_logOnce)
            {
                _logOnce = true;
                BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 监听已启动（按 " + GetHotkeyText() + " 弹出矿脉类型筛选窗口；确认后开始摆放，窗口内取消可停止剩余摆放）");
            }
            try
            {
                // 习惯：矿脉筛选窗口弹着时再按一次即关闭。
                bool trig = false;
                // An exception from the combo check is swallowed and counts as "not pressed" for
                // this frame.
                try { trig = DSPGalbevelToolbox.HotkeyHub.ComboPressed(_main, _mods); }
                catch (Exception) { }
                // The same combo opens and closes the window. Closing through the hotkey saves the
                // checks but leaves a running job alone.
                if (trig) ToggleFilterWindow();
            }
            catch (Exception ex)
            {
                BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 轮询异常：" + ex.Message);
            }
        }

        /// <summary>每帧摆放推进。</summary>
        internal static void LateTick()
        {
            if (_sleep) return;
            // Local copy, so the code below still holds the job after _job has been set to null.
            GiantMinerPlacementJob job = _job;
            if (job == null) return;
            try
            {
                // Session guard: the job is dropped when the game stops, the save data is gone, or
                // the player is no longer on the job's planet. _job is cleared before Abort, so no
                // later frame touches this job.
                if (!GameMain.isRunning || GameMain.data == null || GameMain.localPlanet != job.Planet)
                {
                    BlueprintOffsetPlugin.LogToolbox(string.Format(
                        "[布局中止] 会话守卫触发：isRunning={0} data={1} localPlanet={2} job.Planet={3}",
                        GameMain.isRunning, GameMain.data == null ? "null" : "ok",
                        GameMain.localPlanet == null ? "null" : GameMain.localPlanet.id.ToString(), job.Planet.id));
                    _job = null;
                    job.Abort();
                    return;
                }
                // Calls Advance repeatedly until it reports done or 12 ms of wall-clock time have
                // passed. Advance is always called at least once per frame, so a single slow step
                // can run past the budget.
                Stopwatch sw = Stopwatch.StartNew();
                bool done;
                for (; ; )
                {
                    done = job.Advance();
                    if (done) break;
                    if (sw.Elapsed.TotalMilliseconds >= FrameBudgetMs) break;
                }
                if (done)
                {
                    // On completion the field is cleared first; then the final Result is shown as
                    // a tip and logged.
                    _job = null;
                    ShowTip(job.Result);
                    BlueprintOffsetPlugin.LogToolbox("布局结束: " + job.Result);
                }
                else
                {
                    // The first progress tip shows at once, when _tipSw is still null. Later ones
                    // need more than 5000 ms on the stopwatch and a non-zero WorksetCount. The
                    // heartbeat below uses its own stopwatch.
                    if (_tipSw == null || (_tipSw.Elapsed.TotalMilliseconds > TipIntervalMs && job.WorksetCount > 0))
                    {
                        if (_tipSw == null) _tipSw = Stopwatch.StartNew(); else _tipSw.Restart();
                        // ClusterIdx is zero-based, so +1 gives a 1-based count, capped at
                        // WorksetCount; for example, ClusterIdx 9 of 10 clusters shows 10/10, and
                        // an index past the end still shows 10/10.
                        int clusterNow = Math.Min(job.ClusterIdx + 1, job.WorksetCount);
                        string progress = "规划中 " + clusterNow.ToString() + "/" + job.WorksetCount.ToString()
                            + " 簇，已摆 " + job.PlacedCount.ToString() + " 台…";
                        ShowTip("[GM] " + L10n.T(
                            progress,
                            "Planning " + clusterNow.ToString() + "/" + job.WorksetCount.ToString()
                            + " clusters, " + job.PlacedCount.ToString() + " placed…"));
                    }
                }
                // 日志心跳：每 2s 写一行阶段/进度，最后一次心跳的簇序号/阶段即故障点。
                if (_hbSw == null || _hbSw.Elapsed.TotalMilliseconds > 2000)
                {
                    // The heartbeat stopwatch is created on first use, and each heartbeat restarts
                    // it. The heartbeat also runs on the frame the job finishes, which logs the
                    // job's final phase.
                    if (_hbSw == null) _hbSw = Stopwatch.StartNew(); else _hbSw.Restart();
                    BlueprintOffsetPlugin.LogToolbox(string.Format(
                        "[心跳] 阶段={0} 簇={1}/{2} 已摆={3} 簇耗时={4}ms",
                        job.PhaseName, job.ClusterIdx + 1, job.WorksetCount, job.PlacedCount, job.ClusterElapsedMs));
                    // 随心跳同时归一化一次开采速度：扫描只读两个池 + 仅写差异项，成本可忽略。
                    NormalizeMiningSpeeds(job.Planet);
                }
            }
            catch (Exception ex)
            {
                // Any exception drops and aborts the job, so it is not retried every frame; the
                // full message goes only to the log.
                _job = null;
                job.Abort();
                BlueprintOffsetPlugin.LogToolbox("布局任务异常: " + ex.Message);
                ShowTip(L10n.T("大矿机布局发生异常，详见 BepInEx 日志", "Giant miner placement hit an error — see the BepInEx log"));
            }
        }

        // ---------------- 布局任务入口 ----------------

        /// <summary>筛选窗口确认触发：按选中的矿脉类型启动摆放任务。</summary>
        private static void StartJob(HashSet<int> typeFilter)
        {
            // Preconditions are a running game outside the menu demo, a player with a build
            // action, a local planet with a loaded factory, and a planet that is not a gas giant.
            // Any failure returns without creating a job; only the gas-giant and missing-miner
            // cases tell the player.
            if (!GameMain.isRunning) return;
            if (DSPGame.IsMenuDemo) return; // 避免在主界面原型对局中误触发
            Player player = GameMain.mainPlayer;
            PlanetData planet = GameMain.localPlanet;
            if (player == null || planet == null || planet.factory == null) return;
            if (player.controller == null || player.controller.actionBuild == null) return;
            if (planet.type == EPlanetType.Gas)
            {
                ShowTip(L10n.T("气态行星没有可开采的矿脉", "Gas giants have no mineable veins"));
                return;
            }
            ItemProto mineItem = GiantMinerResolver.Find();
            if (mineItem == null)
            {
                ShowTip(L10n.T("未找到大型采矿机（可能尚未解锁相关科技）", "No Advanced Mining Machine found (technology may not be unlocked yet)"));
                return;
            }
            ItemProto stationItem = null;
            // With auto power on but no power-node item found, the job is still created, with a
            // null station item.
            if (AutoPowerStation != null && AutoPowerStation.Value)
            {
                stationItem = FindStation();
                if (stationItem == null)
                {
                    BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 未找到卫星配电站（isPowerNode 建筑），本轮跳过自动配电");
                }
            }
            // Existing vein collectors on this planet are normalised before the job begins.
            NormalizeMiningSpeeds(planet);
            // The job keeps its own planet reference, which LateTick compares with localPlanet
            // every frame.
            _job = new GiantMinerPlacementJob(player, planet, mineItem, stationItem, typeFilter);
            ShowTip("[GM] " + L10n.T(
                "正在规划「" + planet.displayName + "」的大型采矿机布局…",
                "Planning giant miner layout for \"" + planet.displayName + "\"…") + (typeFilter != null ? L10n.T("（已按矿脉类型筛选）", " (vein types filtered)") : ""));
            BlueprintOffsetPlugin.LogToolbox("开始摆放: planet=" + planet.name + "(" + planet.id + ") item=" + mineItem.ID + " " + mineItem.name + (stationItem != null ? " + 配套卫星配电站 " + stationItem.ID : ""));
        }

        /// <summary>选卫星配电站：ItemProto 中 prefabDesc.isPowerNode 且供电半径最大的一种。</summary>
        internal static ItemProto FindStation()
        {
            // Scans every item proto and keeps the power node with the largest powerCoverRadius.
            // The comparison is strict, so on a tie the first proto found wins. Because bestRadius
            // starts at 0, a radius of 0 or less is never chosen. Returns null when no power node
            // qualifies.
            ItemProto best = null;
            float bestRadius = 0f;
            foreach (ItemProto proto in LDB.items.dataArray)
            {
                if (proto == null || proto.prefabDesc == null) continue;
                PrefabDesc desc = proto.prefabDesc;
                if (!desc.isPowerNode) continue;
                if (desc.powerCoverRadius <= bestRadius) continue; // 严格大于
                best = proto;
                bestRadius = desc.powerCoverRadius;
            }
            if (best != null)
            {
                BlueprintOffsetPlugin.LogToolbox("卫星配电站 = item " + best.ID + " " + best.name + " (coverRadius=" + bestRadius + ")");
            }
            return best;
        }

        internal static void ShowTip(string text)
        {
            // Null or empty text is dropped. After the popup, the UIRealtimeTip found in the scene
            // gets a 6-second life, and any UI exception is swallowed so that a failed tip never
            // breaks the caller.
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                UIRealtimeTip.Popup(text, false, 0);
                UIRealtimeTip existing = UnityEngine.Object.FindObjectOfType<UIRealtimeTip>();
                if (existing != null) GmpCompat.SetTipLife(existing, 6f); // 提示停留 6 秒
            }
            catch (Exception) { }
        }
        /// <summary>
        /// 把当前星球上所有大矿机（采矿型物流站）的「开采速度」统一为配置值（"摆放后开采速度(%)"）。
        /// 只动当前星球；配置为 100% 时不做修正。
        /// </summary>
        internal static void NormalizeMiningSpeeds(PlanetData planet)
        {
            try
            {
                // Walks station slots 1..stationCursor-1 and keeps only vein collectors whose id
                // matches their slot and whose minerId points at a miner slot with a matching id.
                // Each such miner's speed is set to pct×100 where it differs. Example: a config
                // value of 250 gives want 25000; a miner already at 25000 is skipped, and one at
                // 10000 is rewritten and counted. It logs and shows a tip only when something
                // changed, so repeated heartbeat calls stay silent once all miners match.
                int pct = ClampMiningSpeedPct();
                // ClampMiningSpeedPct never returns less than 100, so this return means exactly
                // the 100% setting. In that case no miner is touched, including any already above
                // 100%.
                if (pct <= 100) return; // 100% 时保持游戏原生速度
                if (planet == null || planet.factory == null) return;
                PlanetTransport transport = planet.factory.transport;
                FactorySystem factorySystem = planet.factory.factorySystem;
                if (transport == null || factorySystem == null || factorySystem.minerPool == null) return;
                int fixedCount = 0;
                // Slot 0 is skipped, and the `station.id != i` test filters out slots whose stored
                // id no longer matches their position.
                for (int i = 1; i < transport.stationCursor; i++)
                {
                    StationComponent station = transport.stationPool[i];
                    if (station == null || !station.isVeinCollector || station.id != i) continue;
                    int minerId = station.minerId;
                    // The range check against minerCursor keeps the minerPool index in bounds
                    // before the read.
                    if (minerId <= 0 || minerId >= factorySystem.minerCursor) continue;
                    MinerComponent miner = factorySystem.minerPool[minerId];
                    if (miner.id != minerId) continue;
                    int want = pct * 100; // 游戏档位为"开采速度(%)×100"
                    if (miner.speed == want) continue;
                    miner.speed = want;
                    factorySystem.minerPool[minerId] = miner; // 结构体写回（值语义，读出来改了不写回=没改）
                    fixedCount++;
                }
                if (fixedCount > 0)
                {
                    BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 存量速度修正: 本星球 " + fixedCount.ToString() + " 台大矿机开采速度统一为 " + pct.ToString() + "%");
                    ShowTip(L10n.T(
                        "已将本星球 " + fixedCount.ToString() + " 台大矿机的开采速度统一为 " + pct.ToString() + "%",
                        "Mining speed of " + fixedCount.ToString() + " giant miner(s) on this planet set to " + pct.ToString() + "%"));
                }
            }
            catch (Exception ex)
            {
                BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 存量速度修正异常: " + ex.Message);
            }
        }

        // ---------------- 矿脉类型筛选窗口 ----------------

        /// <summary>快捷键打开筛选窗口（弹出时再按一次保存勾选并关闭）。</summary>
        internal static void ToggleFilterWindow()
        {
            if (_sleep) return;
            // When the window is already open, the hotkey saves the checks and closes it; nothing
            // else is reset.
            if (_filterOpen)
            {
                SaveVeinSelection();
                _filterOpen = false;
                return;
            }
            if (!GameMain.isRunning || GameMain.data == null) return;
            // Opening while on a planet always rescans, so the window shows the current veins with
            // the saved checks applied. Off a planet the lists are emptied, and planet id 0 makes
            // the windows rescan as soon as a local planet with any other id is present.
            if (GameMain.localPlanet != null)
            {
                ScanVeinTypes(GameMain.localPlanet);
            }
            else
            {
                _filterVeinTypes.Clear();
                _filterNames.Clear();
                _filterSel.Clear();
                _filterPlanetId = 0;        // 强制下次（飞回星球后）重新扫描
                _needsRescan = false;
            }
            // The window opens even with empty lists; both versions then show the loading or
            // no-veins text.
            _filterOpen = true;
        }

        /// <summary>把当前勾选的类型序号落盘到 VeinFilterSelection（逗号分隔）；
        /// 全部勾选写空串（空=全选），这样加载回来仍然默认全选。
        /// 仅在值变化时写盘——每次点击都会调，避免反复刷配置文件。</summary>
        private static void SaveVeinSelection()
        {
            try
            {
                if (VeinFilterSelection == null) return;
                // Builds the comma list from the checked entries in type-list order. Example:
                // types [1,3,6] with checks [true,false,true] give "1,6", while all three checked
                // give an empty string.
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                bool allSelected = true;
                for (int k = 0; k < _filterVeinTypes.Count && k < _filterSel.Count; k++)
                {
                    if (!_filterSel[k]) { allSelected = false; continue; }
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(_filterVeinTypes[k]);
                }
                string value = allSelected ? string.Empty : sb.ToString();
                if (VeinFilterSelection.Value != value)
                {
                    VeinFilterSelection.Value = value;
                    try { BuildFeatures.SaveQuiet(); } catch (Exception) { }
                    BlueprintOffsetPlugin.LogToolbox("[筛选持久化] 已保存勾选: \"" + value + "\"（all=" + allSelected + "）");
                }
            }
            catch (Exception ex) { BlueprintOffsetPlugin.LogToolbox("[筛选持久化] 保存异常: " + ex.Message); }
        }

        /// <summary>扫描完类型列表后，若 cfg 里有上次保存的勾选则恢复
        /// （配置里没有的类型不勾选）。</summary>
        private static void ApplySavedSelection()
        {
            try
            {
                // An empty value returns at once, keeping the all-checked default from the scan.
                // Otherwise each token that parses as an int after trimming joins the saved set,
                // and other tokens are ignored. Each listed type is then checked exactly when it
                // is in the set. Example: "1, 6" on a planet listing types 1 and 2 gives checks
                // [true,false] and logs hit 1/2.
                if (VeinFilterSelection == null || string.IsNullOrEmpty(VeinFilterSelection.Value)) return;
                HashSet<int> saved = new HashSet<int>();
                foreach (string tok in VeinFilterSelection.Value.Split(','))
                {
                    int t;
                    if (int.TryParse(tok.Trim(), out t)) saved.Add(t);
                }
                int hit = 0;
                for (int k = 0; k < _filterVeinTypes.Count && k < _filterSel.Count; k++)
                {
                    _filterSel[k] = saved.Contains(_filterVeinTypes[k]);
                    if (_filterSel[k]) hit++;
                }
                BlueprintOffsetPlugin.LogToolbox("[筛选持久化] 恢复勾选: cfg=\"" + VeinFilterSelection.Value + "\" → 本星球命中 " + hit.ToString() + "/" + _filterVeinTypes.Count.ToString() + " 类");
            }
            catch (Exception ex) { BlueprintOffsetPlugin.LogToolbox("[筛选持久化] 恢复异常: " + ex.Message); }
        }

        /// <summary>
        /// 扫描当前星球矿脉类型（所有真实矿脉，按类型聚合计数；排除原油）。
        /// 工厂尚未加载时标记 _needsRescan、不缓存，由窗口在就绪后自动重扫。
        /// </summary>
        private static bool ScanVeinTypes(PlanetData planet)
        {
            // With no factory, the lists are left unchanged and _needsRescan is set so both
            // windows retry on their next frame. The warning is logged only once until a scan
            // succeeds.
            if (planet == null || planet.factory == null)
            {
                _needsRescan = true;
                if (!_scanFailLogged)
                {
                    _scanFailLogged = true;
                    BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 星球工厂尚未加载，矿脉类型扫描稍后自动重试");
                }
                return false;
            }
            try
            {
                VeinData[] veins = planet.factory.veinPool;
                // A vein counts only when its slot id matches its index, its type is not oil, and
                // its position is at least realRadius − 40 from the planet centre; counts are
                // grouped by type.
                float solidR = planet.realRadius - 40f;
                Dictionary<int, int> typeCount = new Dictionary<int, int>();
                // Starting at 1 skips slot 0.
                for (int i = 1; i < veins.Length; i++)
                {
                    VeinData v = veins[i];
                    if (v.id != i || v.type == EVeinType.Oil || v.pos.magnitude < solidR) continue;
                    int key = (int)v.type;
                    if (!typeCount.ContainsKey(key)) typeCount[key] = 0;
                    typeCount[key]++;
                }
                _filterVeinTypes.Clear();
                _filterNames.Clear();
                _filterSel.Clear();
                // The list order follows Dictionary enumeration. All three lists are appended
                // together, so index k in each refers to the same vein type.
                foreach (KeyValuePair<int, int> kv in typeCount)
                {
                    int typeVal = kv.Key;
                    _filterVeinTypes.Add(typeVal);
                    VeinProto vp = LDB.veins.Select(typeVal);
                    // Falls back to the enum name when no vein proto is found; the label carries
                    // the count, so a type with 12 veins shows its name followed by ×12.
                    string nm = vp != null ? vp.name : ((EVeinType)(byte)typeVal).ToString();
                    _filterNames.Add(nm + " ×" + kv.Value);
                    _filterSel.Add(true); // 默认全选
                }
                // Restoring runs after the lists are rebuilt, so saved types that are absent on
                // this planet are ignored.
                ApplySavedSelection(); // 恢复上次勾选（存在则覆盖默认全选）
                // Recording the planet id and clearing _needsRescan stops both windows from
                // rescanning every frame.
                _filterPlanetId = planet.id;
                _needsRescan = false;
                _scanFailLogged = false;
                return true;
            }
            catch (Exception ex)
            {
                // A scan that throws leaves _needsRescan set, so it is tried again on the next
                // window frame while a local planet exists.
                _needsRescan = true;
                BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 矿脉类型扫描异常: " + ex.Message);
                return false;
            }
        }

        // ---- 筛选窗口 uGUI 版 ----
        private static bool _ugBuilt;
        /// <summary>
        /// Key of the last toggle list that was built; −1 forces a rebuild.
        /// </summary>
        private static int _ugListKey = -1;
        /// <summary>
        /// Toggle widgets, index-aligned with _filterSel.
        /// </summary>
        private static readonly List<Toggle> _ugToggles = new List<Toggle>(8);

        /// <summary>
        /// Per-frame driver for the uGUI window. It hides the window when uGUI mode is off or the
        /// window is closed, builds it once, and rescans on a planet change or a pending rescan. It
        /// rebuilds the toggle list only when the list key changes and refreshes the status text at
        /// most every 0.25 s of unscaled time. On any exception it reports through
        /// UguiHost.FallBack, destroys the panel, and resets the built flag, toggles and key, so a
        /// later frame can rebuild from scratch.
        /// </summary>
        internal static void UguiTickFilter()
        {
            try
            {
                if (!UguiHost.UseUgui(2) || !_filterOpen) { UguiKit.SetOn(_ugRoot, false); return; }
                if (UguiHost.EnsureCanvas() == null) return;
                EnsureUguiFilter();
                if (_ugRoot == null) return;
                if (GameMain.localPlanet != null &&
                    (GameMain.localPlanet.id != _filterPlanetId || _needsRescan))
                {
                    ScanVeinTypes(GameMain.localPlanet);
                }
                UguiKit.SetOn(_ugRoot, true);
                RebuildUguiList();
                float now = Time.unscaledTime;
                if (now >= _ugStatusNextAt)
                {
                    _ugStatusNextAt = now + 0.25f;
                    string status = _job != null
                        ? L10n.T("摆放进行中：已摆 " + _job.PlacedCount.ToString() + " 台（点「取消」停止剩余摆放）",
                                 "Placement running: " + _job.PlacedCount.ToString() + " placed (click Cancel to stop)")
                        : string.Empty;
                    UguiKit.SetText(_ugStatusLabel, status);
                }
            }
            catch (Exception ex)
            {
                UguiHost.FallBack(2, "大矿机筛选窗口", ex);
                if (_ugRoot != null) { UnityEngine.Object.Destroy(_ugRoot.gameObject); _ugRoot = null; }
                _ugBuilt = false;
                _ugToggles.Clear();
                _ugListKey = -1;
            }
        }

        /// <summary>
        /// Builds the panel once under the shared canvas: centred and 320×480, with a draggable
        /// title strip, a masked 304×280 list viewport, and the button rows. _ugBuilt prevents a
        /// second build. The list content is anchored to the viewport's top edge with a top-left
        /// pivot.
        /// </summary>
        private static void EnsureUguiFilter()
        {
            if (_ugBuilt) return;
            RectTransform cv = UguiHost.EnsureCanvas();
            if (cv == null) return;
            Font font = UguiHost.Font;
            Color panelBg = new Color(0.13f, 0.13f, 0.14f, 0.96f);
            Color btnBg = new Color(0.4f, 0.4f, 0.45f, 1f);
            Sprite round = UguiKit.SpriteFrom(UguiKit.GenRounded(32, 32, 8f, Color.white, Color.clear, 0f), new Vector4(8, 8, 8, 8));
            _ugRoot = UguiKit.NewRect(cv, "GMP_FilterWin", 0f, 0f, 320f, 480f);
            _ugRoot.anchorMin = new Vector2(0.5f, 0.5f); _ugRoot.anchorMax = new Vector2(0.5f, 0.5f); _ugRoot.pivot = new Vector2(0.5f, 0.5f);
            UguiKit.NewImage(_ugRoot, "bg", 0f, 0f, 320f, 480f, round, panelBg, Image.Type.Sliced, true);
            RectTransform title = UguiKit.NewRect(_ugRoot, "title", 0f, 0f, 320f, 28f);
            // The fully transparent Image gives the title strip a raycast target, so drag input
            // reaches MakeDraggable.
            Image dragArea = title.gameObject.AddComponent<Image>(); dragArea.color = new Color(0, 0, 0, 0f); dragArea.raycastTarget = true;
            UguiKit.MakeDraggable(title, _ugRoot);
            Text tt = UguiKit.NewText(title, "t", 8f, 0f, 304f, 28f, 15, Color.white, TextAnchor.MiddleLeft, true, font); tt.text = L10n.T("大矿机摆放 · 矿脉类型筛选 (Ctrl+Shift+T)", "Giant Miner Placement · Vein Type Filter (Ctrl+Shift+T)");
            Text hint = UguiKit.NewText(_ugRoot, "hint", 8f, 32f, 304f, 22f, 14, new Color(0.9f, 0.9f, 0.9f), TextAnchor.MiddleLeft, false, font); hint.text = L10n.T("勾选要摆放的矿脉类型（默认全选）：", "Select vein types to place on (all on by default):");
            RectTransform viewport = UguiKit.NewRect(_ugRoot, "viewport", 8f, 56f, 304f, 280f);
            viewport.gameObject.AddComponent<RectMask2D>();
            Image vp = viewport.gameObject.AddComponent<Image>(); vp.color = new Color(0, 0, 0, 0.25f); vp.raycastTarget = false;
            _ugListContent = UguiKit.NewRect(viewport, "content", 0f, 0f, 304f, 280f);
            _ugListContent.anchorMin = new Vector2(0f, 1f); _ugListContent.anchorMax = new Vector2(1f, 1f); _ugListContent.pivot = new Vector2(0f, 1f);
            UguiKit.NewPill(_ugRoot, "allBtn", 8f, 344f, 148f, 26f, L10n.T("全选", "All"), 13, round, btnBg, font, delegate {
                // All and None set every flag, push the flags to the existing toggle widgets, then
                // save; the list itself is not rebuilt.
                for (int k = 0; k < _filterSel.Count; k++) _filterSel[k] = true;
                SyncUguiToggleMarks(); SaveVeinSelection();
            });
            UguiKit.NewPill(_ugRoot, "noneBtn", 164f, 344f, 148f, 26f, L10n.T("全不选", "None"), 13, round, btnBg, font, delegate {
                for (int k = 0; k < _filterSel.Count; k++) _filterSel[k] = false;
                SyncUguiToggleMarks(); SaveVeinSelection();
            });
            UguiKit.NewPill(_ugRoot, "speedBtn", 8f, 380f, 304f, 26f, L10n.T("自动配置开采速率 300%", "Auto-set mining speed to 300%"), 13, round, btnBg, font, delegate {
                // Applies the configured speed from ClampMiningSpeedPct to the current planet, so
                // with a configured 100 it changes nothing.
                if (GameMain.localPlanet != null) NormalizeMiningSpeeds(GameMain.localPlanet);
            });
            UguiKit.NewPill(_ugRoot, "okBtn", 8f, 432f, 148f, 26f, L10n.T("确认开始摆放", "Confirm & Start"), 13, round, BlueprintOffsetPlugin.ApplyGreen, font, OnUguiConfirm);
            UguiKit.NewPill(_ugRoot, "cancelBtn", 164f, 432f, 148f, 26f, L10n.T("取消", "Cancel"), 13, round, new Color(0.75f, 0.34f, 0.34f, 1f), font, OnUguiCancel);
            _ugStatusLabel = UguiKit.NewText(_ugRoot, "status", 8f, 462f, 304f, 18f, 13, new Color(1f, 0.85f, 0.4f), TextAnchor.MiddleLeft, false, font);
            _ugBuilt = true;
        }

        private static void RebuildUguiList()
        {
            // Example: planet id 5 with 3 types and no pending rescan gives 5×10000 + 3×2 + 0 =
            // 50006, and a pending rescan makes it 50007. When the key matches and the widget
            // count equals the type count, nothing is rebuilt. Check changes alone never rebuild,
            // which is why All/None call SyncUguiToggleMarks.
            int key = _filterPlanetId * 10000 + _filterVeinTypes.Count * 2 + (_needsRescan ? 1 : 0);
            if (key == _ugListKey && _ugToggles.Count == _filterVeinTypes.Count) return;
            _ugListKey = key;
            // Old toggles and the empty label are destroyed before new ones are made, so the
            // content never holds two sets.
            for (int k = 0; k < _ugToggles.Count; k++)
                if (_ugToggles[k] != null) UnityEngine.Object.Destroy(_ugToggles[k].gameObject);
            _ugToggles.Clear();
            if (_ugEmptyLabel != null) { UnityEngine.Object.Destroy(_ugEmptyLabel.gameObject); _ugEmptyLabel = null; }
            Font f = UguiHost.Font;
            if (_filterVeinTypes.Count == 0)
            {
                // "Loading" means a local planet exists but its factory is missing or a rescan is
                // pending; otherwise the empty list is reported as having no minable veins.
                bool loading = GameMain.localPlanet != null &&
                               (GameMain.localPlanet.factory == null || _needsRescan);
                _ugEmptyLabel = UguiKit.NewText(_ugListContent, "empty", 8f, 8f, 288f, 40f, 13, new Color(0.8f, 0.8f, 0.8f), TextAnchor.MiddleLeft, false, f, true);
                _ugEmptyLabel.text = L10n.T(
                    loading ? "（星球数据加载中，矿脉列表稍后自动刷新…）" : "（当前星球没有可开采的固体矿脉——气态行星或无矿数据，无法在此摆放）",
                    loading ? "(Planet data still loading — the vein list will refresh automatically…)" : "(No minable solid veins on this planet — gas giant or no vein data; placement unavailable here)");
                return;
            }
            for (int i = 0; i < _filterVeinTypes.Count; i++)
            {
                // idx is copied on each pass so that each callback writes its own slot; a for-loop
                // variable captured directly would be shared by every callback. The bounds check
                // covers a callback that fires after the lists have shrunk.
                int idx = i;
                // Rows start at 6 and are placed 24 units apart; each toggle starts from the
                // current checked flag.
                Toggle t = UguiKit.NewToggle(_ugListContent, "vt" + i, 4f, 6f + i * 24f, 18f, _filterNames[i], 260f, 14, Color.white, f, _filterSel[i], delegate(bool v) {
                    if (idx < _filterSel.Count) { _filterSel[idx] = v; SaveVeinSelection(); }
                });
                _ugToggles.Add(t);
            }
        }

        private static void SyncUguiToggleMarks()
        {
            // Only toggles that differ are assigned. Setting isOn fires the toggle's callback,
            // which writes the same value back and calls SaveVeinSelection; that call finds the
            // value unchanged.
            for (int k = 0; k < _ugToggles.Count && k < _filterSel.Count; k++)
                if (_ugToggles[k] != null && _ugToggles[k].isOn != _filterSel[k])
                    _ugToggles[k].isOn = _filterSel[k];
        }

        private static void OnUguiConfirm()
        {
            // Refuses to start while the factory is not loaded or when no type is checked, and
            // leaves the window open. Otherwise it saves, closes, and passes the checked types to
            // StartJob, which can still return without starting a job after the window is already
            // closed.
            if (GameMain.localPlanet == null || GameMain.localPlanet.factory == null)
            {
                ShowTip(L10n.T("星球数据尚未加载完成，请稍候再试", "Planet data still loading — please wait"));
                return;
            }
            HashSet<int> sel = new HashSet<int>();
            // _filterSel is indexed by the type list's count, which relies on both lists being
            // filled together in ScanVeinTypes.
            for (int i = 0; i < _filterVeinTypes.Count; i++)
                if (_filterSel[i]) sel.Add(_filterVeinTypes[i]);
            if (sel.Count == 0)
            {
                ShowTip(L10n.T("至少选择一种矿脉类型", "Select at least one vein type"));
                return;
            }
            SaveVeinSelection();
            _filterOpen = false;
            StartJob(sel);
        }

        private static void OnUguiCancel()
        {
            // Cancel asks a running job to stop and closes the window; with no job it only saves
            // and closes.
            if (_job != null) { _job.Cancel(); ShowTip(L10n.T("大矿机布局已取消", "Giant miner layout cancelled")); }
            SaveVeinSelection();
            _filterOpen = false;
        }

        /// <summary>OnGUI 绘制「矿脉类型筛选」窗口（IMGUI 版，id = 16981；uGUI 启用时跳过）。</summary>
        internal static void OnGUIWindow()
        {
            // Once an exception has set _filterGuiBroken, nothing is drawn; no code here clears it
            // again. It also returns whenever uGUI mode is active, so only one version of the
            // window is drawn.
            if (!_filterOpen || _filterGuiBroken) return;
            if (UguiHost.UseUgui(2)) return; // UGUI 窗口已搬迁
            try
            {
                // The rect is centred only once; after that the rect returned by GUI.Window is
                // kept, so later opens reuse it.
                if (!_filterWinPlaced)
                {
                    // The top-left corner is half the screen size minus 160 and 260; for example,
                    // on a 1920×1080 screen the window sits at (800, 280), sized 320×480.
                    _filterWinRect = new Rect(Screen.width * 0.5f - 160f, Screen.height * 0.5f - 260f, 320f, 480f);
                    _filterWinPlaced = true;
                }
                _filterWinRect = GUI.Window(FilterWindowId, _filterWinRect,
                    DrawFilterWindow, L10n.T("大矿机摆放 · 矿脉类型筛选 (Ctrl+Shift+T)", "Giant Miner Placement · Vein Type Filter (Ctrl+Shift+T)"));
            }
            catch (Exception ex)
            {
                _filterGuiBroken = true;
                _filterOpen = false;
                BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 筛选窗口绘制异常已停用: " + ex.Message);
            }
        }

        private static void DrawFilterWindow(int id)
        {
            // 池就绪后自动重扫（见 ScanVeinTypes 注释）；切星球也触发。
            if (GameMain.localPlanet != null)
            {
                if (GameMain.localPlanet.id != _filterPlanetId || _needsRescan)
                    ScanVeinTypes(GameMain.localPlanet);
            }
            GUILayout.Label(L10n.T("勾选要摆放的矿脉类型（默认全选）：", "Select vein types to place on (all on by default):"));
            // The list scrolls inside a fixed height of 280.
            _filterScroll = GUILayout.BeginScrollView(_filterScroll, GUILayout.Height(280));
            if (_filterVeinTypes.Count == 0)
            {
                bool loading = GameMain.localPlanet != null && (GameMain.localPlanet.factory == null || _needsRescan);
                GUILayout.Label(L10n.T(
                    loading ? "（星球数据加载中，矿脉列表稍后自动刷新…）"
                            : "（当前星球没有可开采的固体矿脉——气态行星或无矿数据，无法在此摆放）",
                    loading ? "(Planet data still loading — the vein list will refresh automatically…)"
                            : "(No minable solid veins on this planet — gas giant or no vein data; placement unavailable here)"));
            }
            for (int i = 0; i < _filterVeinTypes.Count; i++)
            {
                // Only a real change writes the flag back and saves, so redraws without clicks
                // leave the config alone.
                bool v = GUILayout.Toggle(_filterSel[i], _filterNames[i]);
                if (v != _filterSel[i]) { _filterSel[i] = v; SaveVeinSelection(); }
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L10n.T("全选", "All"))) { for (int i = 0; i < _filterSel.Count; i++) _filterSel[i] = true; SaveVeinSelection(); }
            if (GUILayout.Button(L10n.T("全不选", "None"))) { for (int i = 0; i < _filterSel.Count; i++) _filterSel[i] = false; SaveVeinSelection(); }
            GUILayout.EndHorizontal();
            GUILayout.Space(6);
            // wordWrap 按钮：窄窗口装不下整句时自动折行。
            if (_wrapButtonStyle == null)
            {
                // The style is created lazily inside the GUI callback because GUI.skin is only
                // available during OnGUI.
                _wrapButtonStyle = new GUIStyle(GUI.skin.button) { wordWrap = true };
            }
            if (GUILayout.Button(L10n.T("自动配置当前行星大型采矿机\n的开采速率300%", "Auto-set mining speed of all giant\nminers on this planet to 300%"), _wrapButtonStyle, GUILayout.Height(44)))
            {
                if (GameMain.localPlanet != null) NormalizeMiningSpeeds(GameMain.localPlanet);
            }
            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L10n.T("确认开始摆放", "Confirm & Start"), GUILayout.Height(28)))
            {
                // Same checks and order as the uGUI confirm: loaded factory, at least one checked
                // type, then save, close and StartJob.
                if (GameMain.localPlanet == null || GameMain.localPlanet.factory == null)
                {
                    ShowTip(L10n.T("星球数据尚未加载完成，请稍候再试", "Planet data still loading — please wait"));
                }
                else
                {
                    HashSet<int> sel = new HashSet<int>();
                    for (int i = 0; i < _filterVeinTypes.Count; i++)
                        if (_filterSel[i]) sel.Add(_filterVeinTypes[i]);
                    if (sel.Count == 0)
                    {
                        ShowTip(L10n.T("至少选择一种矿脉类型", "Select at least one vein type"));
                    }
                    else
                    {
                        SaveVeinSelection();
                        _filterOpen = false;
                        StartJob(sel);
                    }
                }
            }
            if (GUILayout.Button(L10n.T("取消", "Cancel"), GUILayout.Height(28)))
            {
                // Mirrors the uGUI Cancel, differing only in the tip text.
                if (_job != null) { _job.Cancel(); ShowTip(L10n.T("大矿机布局已取消（再按一次重新开始摆放）", "Giant miner layout cancelled (press again to restart)")); }
                SaveVeinSelection();
                _filterOpen = false;
            }
            GUILayout.EndHorizontal();
            // The status line is drawn only while a job exists and is redrawn with the current
            // PlacedCount.
            if (_job != null) GUILayout.Label(L10n.T("摆放进行中：已摆 " + _job.PlacedCount.ToString() + " 台（点「取消」停止剩余摆放）", "Placement running: " + _job.PlacedCount.ToString() + " placed (click Cancel to stop)"));
        }

        /// <summary>
        /// Defaults match the fallback in ParseHotkeys, which Init calls to overwrite them.
        /// </summary>
        private static KeyCode _main = KeyCode.T;
        private static KeyCode[] _mods = new[] { KeyCode.LeftControl, KeyCode.LeftShift };

        // ---- 工具箱命令用 ----
        internal static int ClampMiningSpeedPct()
        {
            // Clamps to 100..300; for example, 50 becomes 100, 450 becomes 300, and a null entry
            // gives 300.
            int v = PlacedMiningSpeed != null ? PlacedMiningSpeed.Value : 300;
            if (v < 100) v = 100; if (v > 300) v = 300; return v;
        }
        internal static bool GetAutoPowerStation()
        {
            // A missing entry or a failed read counts as enabled.
            try { return AutoPowerStation == null || AutoPowerStation.Value; } catch { return true; }
        }
        internal static void SetAutoPowerStation(bool value)
        {
            try
            {
                // Without a bound entry the call does nothing; a failed write or save is only
                // logged.
                if (AutoPowerStation != null)
                {
                    AutoPowerStation.Value = value;
                    BuildFeatures.SaveQuiet();
                }
            }
            catch (Exception ex) { BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 写卫星配电站开关失败: " + ex.Message); }
        }

        // ---------------- 矿脉类型筛选窗口状态 ----------------
        private const int FilterWindowId = 16981;
        /// <summary>
        /// Open flag shared by both window versions. The hotkey sets it; confirm, cancel, a hotkey
        /// close or an IMGUI draw failure clear it.
        /// </summary>
        private static bool _filterOpen;
        private static bool _filterWinPlaced;
        private static bool _filterGuiBroken;
        private static Rect _filterWinRect;
        private static Vector2 _filterScroll;
        private static GUIStyle _wrapButtonStyle;
        /// <summary>
        /// Planet the current lists were scanned for; it is 0 after opening off-planet.
        /// </summary>
        private static int _filterPlanetId;
        /// <summary>
        /// Set while the factory was missing or a scan threw; both windows rescan while it is set.
        /// </summary>
        private static bool _needsRescan;
        private static bool _scanFailLogged;
        /// <summary>
        /// The three lists are index-aligned: vein type number, display label and checked flag.
        /// </summary>
        private static readonly List<int> _filterVeinTypes = new List<int>();
        private static readonly List<string> _filterNames = new List<string>();
        private static readonly List<bool> _filterSel = new List<bool>();
        private static RectTransform _ugRoot;
        private static RectTransform _ugListContent;
        private static Text _ugStatusLabel;
        private static Text _ugEmptyLabel;
        /// <summary>
        /// Unscaled time at which the uGUI status text is next refreshed.
        /// </summary>
        private static float _ugStatusNextAt;

        /// <summary>
        /// Created lazily by LateTick and never reset; it times the progress tip.
        /// </summary>
        private static Stopwatch _tipSw;                // 摆放进度提示间隔
        private static Stopwatch _hbSw;                 // 日志心跳间隔
        private const float TipIntervalMs = 5000f;      // 每 5 秒更新一次
        /// <summary>
        /// Each frame may run past this by up to one Advance call.
        /// </summary>
        private const double FrameBudgetMs = 12.0;      // 每帧摆放工作预算

        // 监听启动日志只写一次
        private static bool _logOnce;
    }
}
