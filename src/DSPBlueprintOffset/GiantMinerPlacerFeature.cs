// 本地图一键摆满大型采矿机：快捷键、矿脉类型筛选窗口、布局任务、速度修正、卫星配电站、电网中继。
// 筛选窗有 IMGUI（由 BlueprintOffsetPlugin.OnGUI 转发 OnGUIWindow()）与 uGUI 两种宿主。

using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DSPGalbevelToolbox;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// Lets the player fill matching ore fields on the current planet with mining machines, and
    /// keeps that tool's settings and its vein-type picker in static state shared by the IMGUI and
    /// uGUI windows. Init binds the config entries and puts the whole feature to sleep when the
    /// standalone plugin is loaded. Tick polls the hotkey, which toggles the filter window. Opening
    /// the window scans the local planet's vein types into three parallel lists and restores the
    /// saved selection, and every change is saved back at once. Confirm turns the checked types
    /// into a set and StartJob creates the single GiantMinerPlacementJob. LateTick advances that
    /// job in time slices each frame, reports progress, and every 2 seconds resets mining speeds on
    /// that planet.
    /// </summary>
    internal static class GiantMinerPlacerFeature
    {
        /// <summary>
        /// Init looks this up as a key in Chainloader.PluginInfos; when it is found, _sleep is set
        /// and Tick, LateTick and ToggleFilterWindow all return at once.
        /// </summary>
        private const string StandaloneGuid = "DSPGiantMinerPlacer";
        // 独立版 DSPGiantMinerPlacer 已安装时本功能休眠，防止两版叠加
        private static bool _sleep;
        internal static bool Asleep { get { return _sleep; } }
        /// <summary>
        /// ParseHotkeys turns this text into _main/_mods. Writing Value without calling
        /// ParseHotkeys leaves the old combo active until the next parse.
        /// </summary>
        internal static ConfigEntry<string> ToggleHotkey;
        /// <summary>
        /// Always read through ClampMiningSpeedPct, so values outside 100..300 never reach the
        /// miners.
        /// </summary>
        internal static ConfigEntry<int> PlacedMiningSpeed;
        /// <summary>
        /// When false, StartJob passes a null station to the job, and that also forces grid relay
        /// off for that run.
        /// </summary>
        internal static ConfigEntry<bool> AutoPowerStation;
        internal static ConfigEntry<bool> GridRelay;
        // 筛选窗口上次勾选的矿脉类型（EVeinType 序号，逗号分隔），开窗自动恢复
        internal static ConfigEntry<string> VeinFilterSelection;

        /// <summary>
        /// Runs once before any ticking. _sleep is decided first, and a failure while reading the
        /// plugin table leaves the feature awake. All entries share one section, then the old
        /// default hotkey is migrated and the combo is parsed.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            try
            {
                _sleep = Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(StandaloneGuid);
            }
            catch (Exception) { _sleep = false; }

            ToggleHotkey = cfg.Bind("大矿机全球摆放/GiantMinerPlacer", "全球自动摆放快捷键", "LeftControl + LeftShift + T",
                "在星球上按该快捷键：弹出「矿脉类型筛选」窗口，勾选类型并确认后开始自动摆放大型采矿机；窗口内「取消」可停止剩余摆放。" +
                "格式：键名用 KeyCode 枚举名、+ 分隔，例如 LeftControl + LeftShift + T。" +
                "若安装了独立版 DSPGiantMinerPlacer，本功能自动休眠。");
            // Only the exact old default string is rewritten, so a combo the user chose is never
            // touched.
            if (ToggleHotkey.Value == "LeftShift + LeftAlt + T")
            {
                // 旧默认键迁移到新默认键
                ToggleHotkey.Value = "LeftControl + LeftShift + T";
                try { BuildFeatures.SaveQuiet(); } catch (Exception) { }
            }
            PlacedMiningSpeed = cfg.Bind("大矿机全球摆放/GiantMinerPlacer", "摆放后开采速度(%)", 300,
                "本模组摆放的大矿机建成后，物流站设置里的「开采速度」默认值（游戏滑条范围 100%~300%）。" +
                "仅影响模组摆放的矿机，手动摆放/蓝图粘贴的不动；设为 100 则保持游戏原生 100%。");
            AutoPowerStation = cfg.Bind("大矿机全球摆放/GiantMinerPlacer", "大矿机旁自动摆放卫星配电站", true,
                "全球摆放完成后，为每台已落地的大矿机在旁约 6 格自动再摆一座卫星配电站（36 方位环形探测，原生验证通过即落地、缺料自动转虚影；全部点位失败则跳过该台，不影响已摆矿机）。");
            GridRelay = cfg.Bind("大矿机全球摆放/GiantMinerPlacer", "矿机间电网中继", true,
                "配电站落地后按最小生成树检查间距：超过原生连结距离的相邻段自动补中继配电站（缺料自动转虚影），" +
                "配电站建成时游戏自动互相连结，全星球电网合并成一张。中继会额外消耗卫星配电站；需要电源自行接入该电网。" +
                "依赖「大矿机旁自动摆放卫星配电站」。");
            VeinFilterSelection = cfg.Bind("大矿机全球摆放/GiantMinerPlacer", "筛选窗口勾选的矿脉类型", "",
                "筛选窗口上次勾选的矿脉类型（EVeinType 序号，逗号分隔），关闭窗口或确认摆放时自动保存，下次打开窗口自动恢复该勾选组合（列表里没有的类型忽略）。留空 = 每次默认全选。");
            BlueprintOffsetPlugin.LogToolbox("[筛选持久化] 启动读取: \"" +
                (VeinFilterSelection != null ? VeinFilterSelection.Value : "（绑定失败）") + "\"");

            // Parsing comes after binding and migration so that the runtime combo matches the
            // migrated text.
            ParseHotkeys();

            if (_sleep)
                BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 检测到独立版 DSPGiantMinerPlacer 已安装，工具箱内置功能自动休眠（二者留一即可）。");
        }

        /// <summary>
        /// Falls back to Ctrl+Shift+T when the entry is missing or its text does not parse, so a
        /// hotkey is always set. A null modifier array becomes an empty array so that ComboPressed
        /// always gets an array.
        /// </summary>
        internal static void ParseHotkeys()
        {
            KeyCode kc; KeyCode[] mods;
            if (ToggleHotkey != null && HotkeyHub.TryParse(ToggleHotkey.Value, out kc, out mods))
            {
                _main = kc;
                _mods = mods ?? new KeyCode[0];
            }
            else
            {
                _main = KeyCode.T;
                _mods = new[] { KeyCode.LeftControl, KeyCode.LeftShift };
            }
        }

        /// <summary>
        /// Returns the raw config text, not the parsed combo. Text that fails to parse is shown as
        /// typed even though the fallback combo is the one in effect.
        /// </summary>
        internal static string GetHotkeyText()
        {
            try { return ToggleHotkey != null ? ToggleHotkey.Value : "LeftControl + LeftShift + T"; }
            catch { return "LeftControl + LeftShift + T"; }
        }

        // 捕获到快捷键：主键 + 修饰键组合，写入配置
        // 成功返回规范化文本
        internal static string TrySetHotkey(KeyCode main, KeyCode[] modifiers)
        {
            try
            {
                // The new combo is formatted first and compared ordinally with the stored text.
                // Config is written, re-parsed and saved only on a change, yet the formatted text
                // is returned either way. Null means the entry is missing or a step threw.
                string t = HotkeyHub.Format(main, modifiers);
                if (ToggleHotkey == null) return null;
                if (!string.Equals(ToggleHotkey.Value, t, StringComparison.Ordinal))
                {
                    ToggleHotkey.Value = t;
                    ParseHotkeys();
                    BuildFeatures.SaveQuiet();
                }
                return t;
            }
            catch { return null; }
        }

        // ---------- 轮询与布局任务 ----------

        private static KeyCode _main = KeyCode.T;
        /// <summary>
        /// The three lists are parallel by index: vein type number, display label with count, and
        /// checked flag. ScanVeinTypes always rebuilds all three together, and loops that read them
        /// stop at the smaller count.
        /// </summary>
        private static readonly List<int> _filterVeinTypes = new List<int>();
        private static readonly List<string> _filterNames = new List<string>();
        private static readonly List<bool> _filterSel = new List<bool>();

        /// <summary>
        /// The one running job, if any. LateTick works on a local copy and clears this field when
        /// the job finishes, aborts or throws. StartJob simply assigns a new job here.
        /// </summary>
        private static GiantMinerPlacementJob _job;
        /// <summary>
        /// Throttles the progress tip. Both stopwatches are created on first use and carry over
        /// from one job to the next.
        /// </summary>
        private static Stopwatch _tipSw;
        /// <summary>
        /// Throttles the heartbeat log and the periodic speed reset.
        /// </summary>
        private static Stopwatch _beatSw;
        private static KeyCode[] _mods = new[] { KeyCode.LeftControl, KeyCode.LeftShift };
        /// <summary>
        /// Makes the "listening started" log appear only on the first Tick that runs while awake.
        /// </summary>
        private static bool _logOnce;

        /// <summary>
        /// Per-frame poll. An exception from ComboPressed counts as "not pressed". The hotkey only
        /// opens or closes the filter window; placement starts from the window's confirm button.
        /// </summary>
        internal static void Tick()
        {
            if (_sleep) return;
            if (!_logOnce)
            {
                _logOnce = true;
                BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 监听已启动（按 " + GetHotkeyText() + " 弹出矿脉类型筛选窗口；确认后开始摆放，窗口内取消可停止剩余摆放）");
            }
            try
            {
                bool combo = false;
                try { combo = HotkeyHub.ComboPressed(_main, _mods); } catch (Exception) { }
                if (combo) ToggleFilterWindow();
            }
            catch (Exception e)
            {
                BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 轮询异常：" + e.Message);
            }
        }

        internal static void LateTick()
        {
            if (_sleep) return;
            // Taking a local copy means later code still holds the job after _job is cleared in
            // this frame.
            GiantMinerPlacementJob job = _job;
            if (job == null) return;
            try
            {
                // Aborts when the game stops, the save data goes away, or the player leaves the
                // planet the job was created for. The job is never advanced against another
                // planet's factory.
                if (!GameMain.isRunning || GameMain.data == null || GameMain.localPlanet != job.Planet)
                {
                    BlueprintOffsetPlugin.LogToolbox("[布局中止] 会话守卫触发：isRunning=" + GameMain.isRunning + " data=" + (GameMain.data == null ? "null" : "ok") + " localPlanet=" + (GameMain.localPlanet == null ? "null" : GameMain.localPlanet.id.ToString()) + " job.Planet=" + job.Planet.id);
                    _job = null;
                    job.Abort();
                    return;
                }
                // 每帧最多推进 12ms
                Stopwatch fsw = Stopwatch.StartNew();
                bool done;
                do
                {
                    done = job.Advance();
                    if (done) break;
                }
                while (fsw.Elapsed.TotalMilliseconds < 12.0);
                if (done)
                {
                    _job = null;
                    ShowTip(job.Result);
                    BlueprintOffsetPlugin.LogToolbox("布局结束: " + job.Result);
                }
                else if (_tipSw == null || _tipSw.Elapsed.TotalMilliseconds > 5000.0 &&
                    job.WorksetCount > 0)
                {
                    if (_tipSw == null) _tipSw = Stopwatch.StartNew();
                    else _tipSw.Restart();
                    // Shows the cluster number as 1-based, capped at the total. ClusterIdx 9 of 10
                    // reads 10/10, and an index of 10 also reads 10/10.
                    int shownCluster = Math.Min(job.ClusterIdx + 1, job.WorksetCount);
                    ShowTip("[GM] " + L10n.T(
                        "规划中 " + shownCluster + "/" + job.WorksetCount +
                        " 簇，已摆 " + job.PlacedCount + " 台…",
                        "Planning " + shownCluster + "/" + job.WorksetCount +
                        " clusters, " + job.PlacedCount + " placed…"));
                }
                // 每 2 秒一条日志心跳，顺带修正本星球矿机开采速度
                if (_beatSw == null || _beatSw.Elapsed.TotalMilliseconds > 2000.0)
                {
                    if (_beatSw == null) _beatSw = Stopwatch.StartNew();
                    else _beatSw.Restart();
                    BlueprintOffsetPlugin.LogToolbox("[心跳] 阶段=" + job.PhaseName +
                        " 簇=" + (job.ClusterIdx + 1) + "/" + job.WorksetCount +
                        " 已摆=" + job.PlacedCount +
                        " 簇耗时=" + job.ClusterElapsedMs + "ms");
                    // Run again during planning so that miners built since the last pass also get
                    // the configured speed.
                    NormalizeMiningSpeeds(job.Planet);
                }
            }
            catch (Exception e)
            {
                // Any exception stops the job for good: the field is cleared, the job is aborted,
                // and the player is told to check the log.
                _job = null;
                job.Abort();
                BlueprintOffsetPlugin.LogToolbox("布局任务异常: " + e.Message);
                ShowTip(L10n.T("大矿机布局发生异常，详见 BepInEx 日志", "Giant miner placement hit an error — see the BepInEx log"));
            }
        }

        /// <summary>
        /// Returns silently when the game is not running, a menu demo is showing, or the player,
        /// planet, factory or build controller is missing. Gas planets and a missing mining machine
        /// item get a tip instead.
        /// </summary>
        private static void StartJob(HashSet<int> typeFilter)
        {
            if (!GameMain.isRunning) return;
            // 菜单演示场景不摆放
            if (DSPGame.IsMenuDemo) return;
            Player pl = GameMain.mainPlayer;
            PlanetData p = GameMain.localPlanet;
            if (pl == null || p == null || p.factory == null) return;
            if (pl.controller == null || pl.controller.actionBuild == null) return;
            if (p.type == EPlanetType.Gas)
            {
                ShowTip(L10n.T("气态行星没有可开采的矿脉", "Gas giants have no mineable veins"));
                return;
            }

            // 解析要摆的目标物品
            ItemProto target = GiantMinerResolver.Find();
            if (target == null)
            {
                ShowTip(L10n.T("未找到大型采矿机（可能尚未解锁相关科技）", "No Advanced Mining Machine found (technology may not be unlocked yet)"));
                return;
            }

            // 卫星配电站（仅在「自动摆放卫星配电站」开启时解析）
            ItemProto power = null;
            if (AutoPowerStation != null && AutoPowerStation.Value)
            {
                power = FindStation();
                if (power == null)
                    BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 未找到卫星配电站（isPowerNode 建筑），本轮跳过自动配电");
            }

            // Resets existing miners on this planet before the new job adds more.
            NormalizeMiningSpeeds(p);
            // 「电网中继」依赖「自动摆放卫星配电站」（否则无站可中继）
            bool gridRelay = power != null && GridRelay != null && GridRelay.Value;
            // Replaces _job directly. From the next frame LateTick advances this job.
            _job = new GiantMinerPlacementJob(pl, p, target, power, typeFilter, gridRelay);
            ShowTip("[GM] " + L10n.T("正在规划「" + p.displayName + "」的大型采矿机布局…",
                "Planning giant miner layout for \"" + p.displayName + "\"…") +
                (typeFilter != null ? L10n.T("（已按矿脉类型筛选）", " (vein types filtered)") : ""));
            BlueprintOffsetPlugin.LogToolbox("开始摆放: planet=" + p.name + "(" + p.id +
                ") item=" + target.ID + " " + target.name +
                (power != null ? " + 配套卫星配电站 " + power.ID : ""));
        }

        // 自动扫描卫星配电站：覆盖半径最大的非发电电力节点
        internal static ItemProto FindStation()
        {
            // Picks the power node that is not a generator and has the largest coverage radius.
            // Example: items with radius 10 and 20 give 20. On a tie the first item found is kept,
            // because equal radii are skipped. Returns null when no item has a radius above 0.
            ItemProto best = null;
            float bestRadius = 0f;
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item == null || item.prefabDesc == null) continue;
                PrefabDesc pd = item.prefabDesc;
                if (!pd.isPowerNode || pd.isPowerGen) continue; // 排除发电机
                if (pd.powerCoverRadius <= bestRadius) continue;
                best = item;
                bestRadius = pd.powerCoverRadius;
            }
            if (best != null)
                BlueprintOffsetPlugin.LogToolbox("卫星配电站 = item " + best.ID + " " + best.name + " (coverRadius=" + bestRadius + ")");
            return best;
        }

        // ---------- 提示 ----------

        internal static void ShowTip(string text)
        {
            // Empty text does nothing. Any failure in the tip UI is swallowed, so progress
            // reporting never breaks the job loop.
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                UIRealtimeTip.Popup(text, false, 0); // 游戏实时提示气泡
                // After the popup, the first UIRealtimeTip found gets its life set to 6 seconds.
                UIRealtimeTip tip = Object.FindObjectOfType<UIRealtimeTip>();
                if (tip != null)
                {
                    // 让气泡停留久一点
                    GmpCompat.SetTipLife(tip, 6f);
                }
            }
            catch (Exception) { /* 提示失败时静默 */ }
        }

        // 把本星球所有大型采矿机的开采速度统一为配置值（配置 ≤100% 时不动）
        internal static void NormalizeMiningSpeeds(PlanetData planet)
        {
            try
            {
                // Speed is stored as percent × 100: the default of 300% gives 30000. At 100% or
                // below the method returns before touching anything.
                int pct = ClampMiningSpeedPct();
                if (pct <= 100) return;
                if (planet == null || planet.factory == null) return;
                PlanetTransport transport = planet.factory.transport;
                FactorySystem fs = planet.factory.factorySystem;
                if (transport == null || fs == null || fs.minerPool == null) return;

                int minerCount = 0;
                // Slot 0 is skipped and sc.id != i filters out freed slots. Only vein-collector
                // stations whose minerId points to a live miner slot are changed, and that covers
                // every such station on the planet.
                for (int i = 1; i < transport.stationCursor; i++)
                {
                    StationComponent sc = transport.stationPool[i];
                    if (sc == null || !sc.isVeinCollector || sc.id != i) continue;
                    int mid = sc.minerId;
                    if (mid <= 0 || mid >= fs.minerCursor) continue;
                    MinerComponent mc = fs.minerPool[mid];
                    if (mc.id != mid) continue;
                    int speed = pct * 100;
                    if (mc.speed != speed)
                    {
                        mc.speed = speed;
                        fs.minerPool[mid] = mc;
                        minerCount++;
                    }
                }
                // The tip and log appear only when at least one miner changed, so the repeats
                // every 2 seconds stay quiet once all miners match.
                if (minerCount > 0)
                {
                    BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 存量速度修正: 本星球 " + minerCount +
                        " 台大矿机开采速度统一为 " + pct + "%");
                    ShowTip(L10n.T(
                        "已将本星球 " + minerCount + " 台大矿机的开采速度统一为 " + pct + "%",
                        "Mining speed of " + minerCount + " giant miner(s) on this planet set to " + pct + "%"));
                }
            }
            catch (Exception e)
            {
                BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 存量速度修正异常: " + e.Message);
            }
        }

        // ---------- 矿脉类型筛选窗口 ----------

        internal static void ToggleFilterWindow()
        {
            if (_sleep) return;
            // Closing always saves the current selection first, so a hotkey close keeps the last
            // choices.
            if (_filterOpen)
            {
                SaveVeinSelection(); // 关窗落地当前勾选
                _filterOpen = false;
                return;
            }
            if (!GameMain.isRunning || GameMain.data == null) return;
            // 当前有星球就读它的矿脉类型；取不到就开个空窗
            if (GameMain.localPlanet != null)
                ScanVeinTypes(GameMain.localPlanet);
            else
            {
                // Opens an empty window with planet id 0. The draw code rescans once a local
                // planet with a different id appears.
                _filterVeinTypes.Clear();
                _filterNames.Clear();
                _filterSel.Clear();
                _filterPlanetId = 0;
                _needsRescan = false;
            }
            _filterOpen = true;
        }

        // 落地当前勾选到配置：全选写空串（留空 = 每次默认全选），否则逗号分隔类型序号
        private static void SaveVeinSelection()
        {
            // Joins the checked type numbers with commas, or stores an empty string when every
            // listed type is checked. Example: types [1,3,6] with flags [on,off,on] give "1,6".
            // Only types listed for this planet are written, and an empty list stores the empty
            // string.
            try
            {
                if (VeinFilterSelection == null) return;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                bool all = true;
                for (int i = 0; i < _filterVeinTypes.Count && i < _filterSel.Count; i++)
                {
                    if (!_filterSel[i]) { all = false; continue; }
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(_filterVeinTypes[i]);
                }
                string val = all ? string.Empty : sb.ToString();
                // Writes and saves only when the text changed, because this runs on every toggle
                // click.
                if (VeinFilterSelection.Value != val)
                {
                    VeinFilterSelection.Value = val;
                    try { BuildFeatures.SaveQuiet(); } catch (Exception) { }
                    BlueprintOffsetPlugin.LogToolbox("[筛选持久化] 已保存勾选: \"" + val + "\"（all=" + all + "）");
                }
            }
            catch (Exception e)
            {
                BlueprintOffsetPlugin.LogToolbox("[筛选持久化] 保存异常: " + e.Message);
            }
        }

        // 恢复上次保存的勾选（配置里有且在本星球列表命中的类型打钩，其余不打钩）
        // 配置为空 = 沿用 ScanVeinTypes 的全选默认
        private static void ApplySavedSelection()
        {
            try
            {
                // Empty or missing config keeps the all-on defaults that ScanVeinTypes set.
                if (VeinFilterSelection == null || string.IsNullOrEmpty(VeinFilterSelection.Value)) return;
                HashSet<int> saved = new HashSet<int>();
                // Tokens that do not parse are dropped: "1, 6,x" gives {1,6}. Each listed type is
                // then checked only if saved. If no saved type is present on this planet, every
                // box ends up unchecked.
                foreach (string tok in VeinFilterSelection.Value.Split(','))
                {
                    int n;
                    if (int.TryParse(tok.Trim(), out n)) saved.Add(n);
                }
                int hit = 0;
                for (int i = 0; i < _filterVeinTypes.Count && i < _filterSel.Count; i++)
                {
                    _filterSel[i] = saved.Contains(_filterVeinTypes[i]);
                    if (_filterSel[i]) hit++;
                }
                BlueprintOffsetPlugin.LogToolbox("[筛选持久化] 恢复勾选: cfg=\"" + VeinFilterSelection.Value +
                    "\" → 本星球命中 " + hit + "/" + _filterVeinTypes.Count + " 类");
            }
            catch (Exception e)
            {
                BlueprintOffsetPlugin.LogToolbox("[筛选持久化] 恢复异常: " + e.Message);
            }
        }

        // 扫描星球矿脉里现有的类型（跳过石油与地表以下过深的矿脉）
        private static bool ScanVeinTypes(PlanetData planet)
        {
            // A planet without a loaded factory sets _needsRescan so the window tries again. The
            // failure is logged once until a scan succeeds.
            if (planet == null || planet.factory == null) { _needsRescan = true; if (!_scanFailLogged) { _scanFailLogged = true; BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 星球工厂尚未加载，矿脉类型扫描稍后自动重试"); } return false; }
            try
            {
                VeinData[] veins = planet.factory.veinPool;
                // A vein counts only if its distance from the planet centre is at least realRadius
                // − 40. Example: with realRadius 200, veins closer than 160 to the centre are
                // skipped. Oil is always skipped.
                float minR = planet.realRadius - 40f; // 地表 40m 内的才算可摆点
                Dictionary<int, int> counts = new Dictionary<int, int>();
                // Starts at 1 and requires v.id == vi, which skips slot 0 and freed slots.
                for (int vi = 1; vi < veins.Length; vi++)
                {
                    VeinData v = veins[vi];
                    if (v.id != vi || v.type == EVeinType.Oil || v.pos.magnitude < minR) continue;
                    int t = (int)v.type;
                    if (!counts.ContainsKey(t)) counts[t] = 0;
                    counts[t]++;
                }
                _filterVeinTypes.Clear();
                _filterNames.Clear();
                _filterSel.Clear();
                // The list order follows the dictionary's enumeration order. Each label carries
                // the vein count, for example "name ×12".
                foreach (KeyValuePair<int, int> kv in counts)
                {
                    int t = kv.Key;
                    _filterVeinTypes.Add(t);
                    VeinProto vp = LDB.veins.Select(t);
                    // Falls back to the enum name when the vein proto lookup returns null.
                    string name = vp != null ? vp.name : ((EVeinType)(byte)t).ToString();
                    _filterNames.Add(name + " ×" + kv.Value);
                    _filterSel.Add(true); // 默认全选
                }
                // Runs after every row defaults to checked, so a saved selection overrides the
                // defaults.
                ApplySavedSelection(); // 恢复上次保存的勾选
                // Recording the planet id lets the draw code detect a planet switch and rescan.
                _filterPlanetId = planet.id;
                _needsRescan = false;
                _scanFailLogged = false;
                return true;
            }
            catch (Exception e)
            {
                _needsRescan = true;
                BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 矿脉类型扫描异常: " + e.Message);
                return false;
            }
        }

        private static bool _filterOpen;
        /// <summary>
        /// The window is centred only the first time it draws. After that the dragged rect from
        /// GUI.Window is kept.
        /// </summary>
        private static bool _filterWinPlaced;
        /// <summary>
        /// Once set, OnGUIWindow never draws the IMGUI window again. Nothing in this class clears
        /// it.
        /// </summary>
        private static bool _filterGuiBroken;
        private static UnityEngine.Rect _filterWinRect;
        private static UnityEngine.Vector2 _filterScroll;
        private const int FilterWindowId = 16981;
        private static GUIStyle _wrapButtonStyle; // 可换行的按钮样式
        private static int _filterPlanetId;       // 当前扫描到的星球 id
        private static bool _needsRescan;         // 星球数据未就绪，稍后重扫
        private static bool _scanFailLogged;

        /// <summary>
        /// Parallel by index to _filterVeinTypes after RebuildUguiList has run.
        /// </summary>
        private static readonly List<Toggle> _ugToggles = new List<Toggle>(8);

        // ---------- uGUI 筛选窗 ----------

        private static RectTransform _ugRoot;
        private static RectTransform _ugListContent;
        private static Text _ugStatusLabel;
        private static Text _ugEmptyLabel;
        /// <summary>
        /// Next unscaled time at which the uGUI status line may refresh.
        /// </summary>
        private static float _ugStatusNextAt;
        // list 重建只比 (planetId, veinCount, needsRescan)
        private static int _ugListKey = -1;
        private static bool _ugBuilt;

        internal static void OnGUIWindow()
        {
            if (!_filterOpen || _filterGuiBroken) return;
            // When uGUI host slot 2 is active, UguiTickFilter draws the window instead.
            if (UguiHost.UseUgui(2)) return;
            try
            {
                if (!_filterWinPlaced)
                {
                    // 320×506 centred on screen, the same size as the uGUI window.
                    _filterWinRect = new UnityEngine.Rect(Screen.width * 0.5f - 160f, Screen.height * 0.5f - 253f, 320f, 506f);
                    _filterWinPlaced = true;
                }
                _filterWinRect = GUI.Window(FilterWindowId, _filterWinRect, DrawFilterWindow,
                    L10n.T("大矿机摆放 · 矿脉类型筛选 (Ctrl+Shift+T)", "Giant Miner Placement · Vein Type Filter (Ctrl+Shift+T)"));
            }
            catch (Exception e)
            {
                // 绘制异常时停用窗口
                _filterGuiBroken = true;
                _filterOpen = false;
                BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 筛选窗口绘制异常已停用: " + e.Message);
            }
        }

        private static void DrawFilterWindow(int id)
        {
            // 星球变化或数据未就绪时重扫
            if (GameMain.localPlanet != null &&
                (GameMain.localPlanet.id != _filterPlanetId || _needsRescan))
                ScanVeinTypes(GameMain.localPlanet);
            GUILayout.Label(L10n.T("勾选要摆放的矿脉类型（默认全选）：", "Select vein types to place on (all on by default):"));
            _filterScroll = GUILayout.BeginScrollView(_filterScroll, GUILayout.Height(280f));
            if (_filterVeinTypes.Count == 0)
            {
                bool loading = GameMain.localPlanet != null && (GameMain.localPlanet.factory == null || _needsRescan);
                GUILayout.Label(L10n.T(loading ?
                    "（星球数据加载中，矿脉列表稍后自动刷新…）" :
                    "（当前星球没有可开采的固体矿脉——气态行星或无矿数据，无法在此摆放）",
                    loading ?
                    "(Planet data still loading — the vein list will refresh automatically…)" :
                    "(No minable solid veins on this planet — gas giant or no vein data; placement unavailable here)"));
            }
            for (int i = 0; i < _filterVeinTypes.Count; i++)
            {
                bool on = GUILayout.Toggle(_filterSel[i], _filterNames[i]);
                // Every toggle click saves at once, so closing the game keeps the choice.
                if (on != _filterSel[i]) { _filterSel[i] = on; SaveVeinSelection(); }
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L10n.T("全选", "All")))
            {
                for (int i = 0; i < _filterSel.Count; i++) _filterSel[i] = true;
                SaveVeinSelection();
            }
            if (GUILayout.Button(L10n.T("全不选", "None")))
            {
                for (int i = 0; i < _filterSel.Count; i++) _filterSel[i] = false;
                SaveVeinSelection();
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            if (_wrapButtonStyle == null)
                _wrapButtonStyle = new GUIStyle(GUI.skin.button) { wordWrap = true };
            if (GUILayout.Button(L10n.T("自动配置当前行星大型采矿机\n的开采速率300%", "Auto-set mining speed of all giant\nminers on this planet to 300%"),
                _wrapButtonStyle, GUILayout.Height(44f)))
            {
                // Applies the clamped configured percentage through NormalizeMiningSpeeds. When
                // the config is 100 nothing changes.
                if (GameMain.localPlanet != null)
                    NormalizeMiningSpeeds(GameMain.localPlanet);
            }
            GUILayout.Space(4f);
            bool grOn = GridRelay != null && GridRelay.Value;
            bool grNow = GUILayout.Toggle(grOn, L10n.T("矿机间电网中继（自动补中继配电站）", "Grid relay (auto relay stations)"));
            // The relay setting is written and saved the moment it changes. StartJob reads it only
            // when a job starts, so the change affects the next run.
            if (grNow != grOn)
            {
                // 即改即落地
                if (GridRelay != null) GridRelay.Value = grNow;
                try { BuildFeatures.SaveQuiet(); } catch (Exception) { }
            }
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L10n.T("确认开始摆放", "Confirm & Start"), GUILayout.Height(28f)))
            {
                // Confirm requires a loaded factory and at least one checked type. Only then does
                // it save, close the window and start the job.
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
            if (GUILayout.Button(L10n.T("取消", "Cancel"), GUILayout.Height(28f)))
            {
                // Cancel only signals the job. _job stays set, and LateTick keeps calling Advance
                // until the job reports done.
                if (_job != null)
                {
                    _job.Cancel();
                    ShowTip(L10n.T("大矿机布局已取消（再按一次重新开始摆放）", "Giant miner layout cancelled (press again to restart)"));
                }
                SaveVeinSelection();
                _filterOpen = false;
            }
            GUILayout.EndHorizontal();
            if (_job != null)
                GUILayout.Label(L10n.T("摆放进行中：已摆 " + _job.PlacedCount + " 台（点「取消」停止剩余摆放）",
                    "Placement running: " + _job.PlacedCount + " placed (click Cancel to stop)"));
        }

        // ---------- uGUI 筛选窗 ----------

        private static void EnsureUguiFilter()
        {
            // Builds the window once. When the canvas is not ready it returns without setting
            // _ugBuilt, so the next tick tries again.
            if (_ugBuilt) return;
            RectTransform ugCanvas = UguiHost.EnsureCanvas();
            if (ugCanvas == null) return; // 画布尚未就绪
            Font font = UguiHost.Font;
            Color bg = new Color(0.13f, 0.13f, 0.14f, 0.96f);
            Color btn = new Color(0.4f, 0.4f, 0.45f, 1f);
            Sprite roundSpr = UguiKit.SpriteFrom(UguiKit.GenRounded(32, 32, 8f, Color.white,
                Color.clear, 0f), new Vector4(8, 8, 8, 8));
            const float scale = 1.0f;
            const float W = 320f;
            const float ContentW = 304f;
            _ugRoot = UguiKit.NewRect(ugCanvas, "GMP_FilterWin", 0f, 0f, W * scale, 506f * scale);
            _ugRoot.anchorMin = new Vector2(0.5f, 0.5f);
            _ugRoot.anchorMax = new Vector2(0.5f, 0.5f);
            _ugRoot.pivot = new Vector2(0.5f, 0.5f);
            UguiHost.ApplyWindowScale(_ugRoot);
            // 背景板
            UguiKit.NewImage(_ugRoot, "bg", 0f, 0f, W, 506f, roundSpr, bg, Image.Type.Sliced, true);
            // 标题栏 28（拖动柄区）
            RectTransform title = UguiKit.NewRect(_ugRoot, "title", 0f, 0f, W, 28f);
            Image hot = title.gameObject.AddComponent<Image>();
            hot.color = new Color(0f, 0f, 0f, 0f);
            hot.raycastTarget = true;
            // The transparent title image catches raycasts so the 28-high title bar works as the
            // drag handle for the whole window.
            UguiKit.MakeDraggable(title, _ugRoot);
            Text titleTxt = UguiKit.NewText(title, "t", 8f, 0f, ContentW, 28f, 15, Color.white,
                TextAnchor.MiddleLeft, true, font);
            titleTxt.text = L10n.T("大矿机摆放 · 矿脉类型筛选 (Ctrl+Shift+T)", "Giant Miner Placement · Vein Type Filter (Ctrl+Shift+T)");
            // 提示行 22
            Text hintTxt = UguiKit.NewText(_ugRoot, "hint", 8f, 32f, ContentW, 22f, 14, new Color(0.9f, 0.9f, 0.9f),
                TextAnchor.MiddleLeft, false, font);
            hintTxt.text = L10n.T("勾选要摆放的矿脉类型（默认全选）：", "Select vein types to place on (all on by default):");
            // 矿脉列表（视口 280，y=56..336）
            RectTransform viewport = UguiKit.NewRect(_ugRoot, "viewport", 8f, 56f, ContentW, 280f);
            // RectMask2D clips the list to the 280-high viewport. The content is anchored to the
            // top so rows grow downward from y=0.
            viewport.gameObject.AddComponent<RectMask2D>();
            Image vpBg = viewport.gameObject.AddComponent<Image>();
            vpBg.color = new Color(0f, 0f, 0f, 0.25f);
            vpBg.raycastTarget = false;
            _ugListContent = UguiKit.NewRect(viewport, "content", 0f, 0f, ContentW, 280f);
            _ugListContent.anchorMin = new Vector2(0f, 1f);
            _ugListContent.anchorMax = new Vector2(1f, 1f);
            _ugListContent.pivot = new Vector2(0f, 1f);
            // 全选 / 全不选 行 26（y=344..370）
            UguiKit.NewPill(_ugRoot, "allBtn", 8f, 344f, 148f, 26f, L10n.T("全选", "All"), 13, roundSpr, btn, font,
                () =>
                {
                    // Buttons change _filterSel first and then push it into the toggles, so the
                    // toggles match before the save.
                    for (int s = 0; s < _filterSel.Count; s++) _filterSel[s] = true;
                    SyncUguiToggleMarks();
                    SaveVeinSelection();
                });
            UguiKit.NewPill(_ugRoot, "noneBtn", 164f, 344f, 148f, 26f, L10n.T("全不选", "None"), 13, roundSpr, btn, font,
                () =>
                {
                    for (int s = 0; s < _filterSel.Count; s++) _filterSel[s] = false;
                    SyncUguiToggleMarks();
                    SaveVeinSelection();
                });
            // 速度配置（y=380..406，整宽 304）
            UguiKit.NewPill(_ugRoot, "speedBtn", 8f, 380f, ContentW, 26f,
                L10n.T("自动配置开采速率 300%", "Auto-set mining speed to 300%"), 13, roundSpr, btn, font,
                () =>
                {
                    if (GameMain.localPlanet != null) NormalizeMiningSpeeds(GameMain.localPlanet);
                });
            // 电网中继开关（y=410..428）
            UguiKit.NewToggle(_ugRoot, "gridTg", 8f, 410f, 18f, L10n.T("矿机间电网中继（自动补中继配电站）",
                "Grid relay (auto relay stations)"), 270f, 14, Color.white, font,
                GridRelay != null && GridRelay.Value,
                (bool v) =>
                {
                    if (GridRelay != null) GridRelay.Value = v;
                    try { BuildFeatures.SaveQuiet(); } catch (Exception) { }
                });
            // 确认 / 取消 行 26（y=436..462）
            UguiKit.NewPill(_ugRoot, "okBtn", 8f, 436f, 148f, 26f, L10n.T("确认开始摆放", "Confirm & Start"), 13, roundSpr,
                BlueprintOffsetPlugin.ApplyGreen, font, OnUguiConfirm);
            UguiKit.NewPill(_ugRoot, "cancelBtn", 164f, 436f, 148f, 26f, L10n.T("取消", "Cancel"), 13, roundSpr,
                new Color(0.75f, 0.34f, 0.34f, 1f), font, OnUguiCancel);
            // 状态行 18（摆放进度，y=466..484）
            _ugStatusLabel = UguiKit.NewText(_ugRoot, "status", 8f, 466f, ContentW, 18f, 13,
                new Color(1f, 0.85f, 0.4f), TextAnchor.MiddleLeft, false, font);
            _ugBuilt = true;
        }

        // 列表重建：planet/veinCount/needsRescan 三元键变化时销毁旧 toggle 池重建
        private static void RebuildUguiList()
        {
            // Packs planet id, type count and the rescan flag into one number. Example: planet
            // 105, 7 types, no rescan gives 1050014. The count is doubled so the flag bit never
            // collides with it.
            int key = _filterPlanetId * 10000 + _filterVeinTypes.Count * 2 + (_needsRescan ? 1 : 0);
            // Also rebuilds when the toggle pool size differs from the type count, even if the key
            // matches.
            if (key == _ugListKey && _ugToggles.Count == _filterVeinTypes.Count) return;
            _ugListKey = key;
            for (int i = 0; i < _ugToggles.Count; i++)
                if (_ugToggles[i] != null) Object.Destroy(_ugToggles[i].gameObject);
            _ugToggles.Clear();
            if (_ugEmptyLabel != null) { Object.Destroy(_ugEmptyLabel.gameObject); _ugEmptyLabel = null; }
            Font font = UguiHost.Font;
            if (_filterVeinTypes.Count == 0)
            {
                // Same loading-versus-empty rule as the IMGUI window: a missing factory or a
                // pending rescan means "loading".
                bool loading = GameMain.localPlanet != null && (GameMain.localPlanet.factory == null || _needsRescan);
                _ugEmptyLabel = UguiKit.NewText(_ugListContent, "empty", 8f, 8f, 288f, 40f, 13,
                    new Color(0.8f, 0.8f, 0.8f), TextAnchor.MiddleLeft, false, font, true);
                _ugEmptyLabel.text = L10n.T(loading ?
                    "（星球数据加载中，矿脉列表稍后自动刷新…）" :
                    "（当前星球没有可开采的固体矿脉——气态行星或无矿数据，无法在此摆放）",
                    loading ?
                    "(Planet data still loading — the vein list will refresh automatically…)" :
                    "(No minable solid veins on this planet — gas giant or no vein data; placement unavailable here)");
                return;
            }
            for (int i = 0; i < _filterVeinTypes.Count; i++)
            {
                // Copying i into idx gives each closure its own row index. The bounds check guards
                // against a list that shrank after the toggle was built.
                int idx = i;
                // Rows are 24 apart starting at y=6, so row 3 sits at y=78.
                Toggle t = UguiKit.NewToggle(_ugListContent, "vt" + i, 4f, 6f + i * 24f, 18f, _filterNames[i],
                    260f, 14, Color.white, font, _filterSel[i],
                    (bool v) =>
                    {
                        if (idx < _filterSel.Count) { _filterSel[idx] = v; SaveVeinSelection(); }
                    });
                _ugToggles.Add(t);
            }
        }

        // 「全选 / 全不选」按钮直接改 _filterSel 后同步列表里的 toggle 状态
        private static void SyncUguiToggleMarks()
        {
            // Only toggles whose state differs are changed, and only up to the shorter of the two
            // lists.
            for (int i = 0; i < _ugToggles.Count && i < _filterSel.Count; i++)
                if (_ugToggles[i] != null && _ugToggles[i].isOn != _filterSel[i])
                    _ugToggles[i].isOn = _filterSel[i];
        }

        private static void OnUguiConfirm()
        {
            if (GameMain.localPlanet == null || GameMain.localPlanet.factory == null)
            {
                ShowTip(L10n.T("星球数据尚未加载完成，请稍候再试", "Planet data still loading — please wait"));
                return;
            }
            // Same checks and order as the IMGUI confirm button: loaded factory, non-empty
            // selection, save, close, start.
            HashSet<int> sel = new HashSet<int>();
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
            if (_job != null)
            {
                _job.Cancel();
                ShowTip(L10n.T("大矿机布局已取消", "Giant miner layout cancelled"));
            }
            SaveVeinSelection();
            _filterOpen = false;
        }

        internal static void UguiTickFilter()
        {
            try
            {
                // Hides the window whenever uGUI slot 2 is off or the window is closed. This runs
                // every tick, so the root follows _filterOpen without extra calls.
                if (!UguiHost.UseUgui(2) || !_filterOpen)
                {
                    UguiKit.SetOn(_ugRoot, false);
                    return;
                }
                if (UguiHost.EnsureCanvas() == null) return;
                EnsureUguiFilter();
                if (_ugRoot == null) return;
                // 星球变化或数据未就绪时重扫（与 DrawFilterWindow 同款）
                if (GameMain.localPlanet != null &&
                    (GameMain.localPlanet.id != _filterPlanetId || _needsRescan))
                    ScanVeinTypes(GameMain.localPlanet);
                UguiKit.SetOn(_ugRoot, true);
                RebuildUguiList();
                // Time.unscaledTime ignores the game's time scale. The status text is rebuilt at
                // most every 0.25 s.
                float now = Time.unscaledTime;
                if (now >= _ugStatusNextAt)
                {
                    _ugStatusNextAt = now + 0.25f;
                    string status = _job != null ?
                        L10n.T("摆放进行中：已摆 " + _job.PlacedCount + " 台（点「取消」停止剩余摆放）",
                        "Placement running: " + _job.PlacedCount + " placed (click Cancel to stop)") : string.Empty;
                    UguiKit.SetText(_ugStatusLabel, status);
                }
            }
            catch (Exception e)
            {
                // On any error the UI falls back for slot 2 and all uGUI state is reset. The
                // window and list are then built fresh the next time uGUI is used.
                UguiHost.FallBack(2, "大矿机筛选窗口", e);
                // 回退时销毁画布上的窗口，下次重建
                if (_ugRoot != null) { Object.Destroy(_ugRoot.gameObject); _ugRoot = null; }
                _ugBuilt = false;
                _ugToggles.Clear();
                _ugListKey = -1;
            }
        }

        // ---------- 开采速度配置（限定在游戏滑条范围 100%~300%） ----------
        internal static int ClampMiningSpeedPct()
        {
            // A missing entry gives 300, and values are clamped to 100..300. Example: 50 becomes
            // 100 and 450 becomes 300.
            int pct = PlacedMiningSpeed != null ? PlacedMiningSpeed.Value : 300;
            if (pct < 100) pct = 100;
            if (pct > 300) pct = 300;
            return pct;
        }

        // ---------- 卫星配电站开关（即改即落地） ----------
        internal static bool GetAutoPowerStation()
        {
            // Reports true when the entry is missing or reading it throws, which matches the bound
            // default.
            try { return AutoPowerStation == null || AutoPowerStation.Value; } catch { return true; }
        }

        internal static void SetAutoPowerStation(bool value)
        {
            try
            {
                // Saves at once whenever the entry exists. A failure is only logged.
                if (AutoPowerStation != null) { AutoPowerStation.Value = value; BuildFeatures.SaveQuiet(); }
            }
            catch (Exception e)
            {
                BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 写卫星配电站开关失败: " + e.Message);
            }
        }
    }
}
