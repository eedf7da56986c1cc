/*
 * Builds and runs a four-tab helper panel inside a host window: cloud-orbit planning, sphere-layer
 * paste, delete and stop-rotation, ray-receiver latitude scans and orbit-ejector latitude scans,
 * plus a ranking of the system's planets. The host calls EnsureEmbedded once to lay out UGUI
 * controls in its container, then calls TickEmbedded every frame. TickEmbedded throttles to 10 Hz
 * and hands off to the visible tab's Tick* method, which only rewrites text, colours and
 * visibility. Button callbacks start the work (RunCloudPlan, RunPaste, RunDelete, CalcGamma,
 * CalcEjector, RunRank). Unity's Update moves the active scanners and the ranking forward four
 * steps per frame and polls for background pool freeing. Results come back through the shared
 * fields _status, _log and the scanners' Output, which the Tick* methods read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DSPBlueprintOffset
{
    public class OrbitCalcUI : MonoBehaviour
    {
        // 内嵌 UGUI 面板。业务方法(RunCloudPlan/RunPaste/Calc*/Tick*)与界面刷新分离；界面控件统一走 UguiKit.*。
        private string _status = "";
        /// <summary>
        /// RunRank sets this to 2 or 3 by mode rather than to _tab, because its buttons sit on
        /// those two fixed tabs. The message is then shown on that tab even if the user switches
        /// away and comes back.
        /// </summary>
        private int _statusTab = -1; // 写状态那一刻的页签；-1 = 无页签关联(控制台路径) → 任何页签都可显示

        // tab: 0 戴森云规划 / 1 戴森球生成 / 2 射线角度 / 3 弹射器计算
        private static string[] TabNames
        {
            // A fresh array is built on every read, so the labels follow the current L10n
            // language. The tab buttons read it only while EnsureEmbedded builds them, so a
            // language change shows up after the next rebuild.
            get { return new[] { L10n.T("戴森云规划", "Dyson Cloud"), L10n.T("戴森球生成", "Sphere Layers"), L10n.T("射线角度计算器", "Ray Receiver"), L10n.T("轨道弹射计算器", "Orbit Ejector") }; }
        }
        /// <summary>
        /// Index 0..3 into _subBtns, _tabPanes and TabColors. The tab buttons write it directly,
        /// and SubTab clamps it when the host sets it.
        /// </summary>
        private int _tab;

        // ---- tab 0: 戴森云规划 ----
        internal static string CloudDescText
        {
            get
            {
                // Assigned once to the cloud pane's description label at build time. The button
                // label, by contrast, is rewritten by TickCloud on every refresh.
                return L10n.T("规划说明：规划全部 20 条轨道（槽位 1..20），含官方轨道 #1（m01860）；\n法向按斐波那契球面均匀分布，半径统一取当前星系最大轨道半径（自动钳制避开行星轨道）；\n效果：行星任意位置、任意时刻都有轨道帆在天顶附近，弹射器与接收器可见窗口最大化。\n安全：只创建空槽位/编辑空轨道；已有帆的轨道（含 #1）自动跳过并记日志，绝不覆盖清空。",
                              "Plan: creates all 20 orbits (slots 1..20), including the official orbit #1 (m01860);\nnormals follow a Fibonacci-sphere uniform distribution; radii all use the system's largest orbit radius (auto-clamped to clear planetary orbits);\nEffect: sail orbits stay near the zenith from anywhere on the planet at any time — maximizes the visibility window of ejectors and receivers.\nSafety: only empty slots are created / only empty orbits are edited; orbits already holding sails (incl. #1) are skipped and logged — nothing is ever overwritten or wiped.");
            }
        }

        // ---- 扩展说明：什么是斐波那契分布？----
        internal static string CloudFibText
        {
            get
            {
                return L10n.T("什么是斐波那契分布？\n斐波那契数列 1,1,2,3,5,8,13…（每项=前两项之和），相邻两项之比无限逼近黄金比例 ≈1.618。\n由此得到\"黄金角\"≈137.5°：每新增一个点，就在球面上转过 137.5°——这个角度是黄金比例的产物，\n转任何别的角度都会让点开始成串堆积，唯有 137.5° 让点永远不重叠、永远均匀铺开（向日葵籽、松果就是这么长的）。\n本模组 20 条轨道即按此排布：第 k 条轨道的高度取 (2k−1)/20，方位角取 k×137.5°——\n结果是从行星上任何位置、任何时刻望向天空，附近总有轨道帆，接收器与弹射器的可见窗口最大化。",
                              "What is a Fibonacci distribution?\nThe Fibonacci sequence 1,1,2,3,5,8,13… (each term = the sum of the previous two); the ratio of neighboring terms converges to the golden ratio ≈ 1.618.\nThis yields the \"golden angle\" ≈ 137.5°: each new point turns another 137.5° around the sphere — a product of the golden ratio itself.\nAny other angle makes the points start clumping; only 137.5° keeps them never overlapping, always evenly spread (that is how sunflower seeds and pinecone scales grow).\nThis mod's 20 orbits follow the same layout: orbit k takes height (2k−1)/20 and azimuth k×137.5° —\nso from any spot on the planet, at any moment, a sail orbit is always nearby, maximizing the visibility window of receivers and ejectors.");
            }
        }

        // ---- tab 1: 戴森球生成 ----
        internal static string SphereDescText
        {
            get
            {
                return L10n.T("说明：选好空层级后点击 = 把蓝图粘贴到该新建层（官方 FromBase64String 路径）。\n半径规则：先看已规划层是否已占住最大轨道半径——已占住则 −1000 m，否则直接用最大轨道半径；\n官方 QueryLayerRadius 钳制后创建。失败自动回滚新建层，绝不覆盖已有层（● 为已占用）。\n删除：主线程摘层（官方 RemoveLayer 同序）→ 后台线程释放节点/框架/球壳池（IL 取证无 Unity API）\n→ 完成后主线程重建模型，期间可继续游玩。删除不可恢复，选层后单击即删。",
                              "Usage: pick an empty layer, then click = paste the blueprint onto that new layer (official FromBase64String path).\nRadius rule: if a planned layer already occupies the max orbit radius, the new layer goes to maxRadius − 1000 m; otherwise it takes the max orbit radius;\ncreated through the official QueryLayerRadius clamp. On failure the new layer is rolled back — existing layers are never overwritten (● = occupied).\nDelete: layers are removed on the main thread (same order as official RemoveLayer) → node/frame/shell pools are freed on a background thread (IL-verified: no Unity API)\n→ the model is rebuilt on the main thread afterwards; you can keep playing meanwhile. Deletion is irreversible — select a layer and click to delete.");
            }
        }

        // ---- 扫描状态 ----
        private readonly CloudPlanner _cloudPlanner = new CloudPlanner();
        /// <summary>
        /// Holds blueprintPath, which SphereInfoText shows, and the pending pool-free work whose
        /// completion Update polls.
        /// </summary>
        private readonly SphereBlueprintPlanner _spherePaster = new SphereBlueprintPlanner();
        /// <summary>
        /// Result text of paste, delete and stop-rotation, or the message from a finished
        /// background free. TickSphere shows it unless the stress warning takes the same label.
        /// </summary>
        private string _log = "";
        /// <summary>
        /// True while any calculator scan is running. The first idle Update after that clears the
        /// progress text once and resets this flag.
        /// </summary>
        private bool _scanning;
        /// <summary>
        /// The sample set handed to the most recent calculator scan. Each CalcGamma or CalcEjector
        /// call replaces it.
        /// </summary>
        private ScanSamples _samples;
        /// <summary>
        /// CalcGamma sets this and clears _ejector, and CalcEjector does the reverse, so after a
        /// Calc call at most one of the two is live.
        /// </summary>
        private GammaScanner _gamma;
        private EjectorScanner _ejector;

        // ---- tab 1: 戴森球生成 — 层级控制 ----
        private int _sphereLayerSel;            // 0 = 未选；1~10 = 层级

        // ---- tab 3: 弹射器 ----
        private int _orbitSel;                  // 当前已规划戴森帆轨道的选中下标
        /// <summary>
        /// _orbitNames, _orbitIds, _orbitRadii and _orbitUps are parallel lists: the same index
        /// means the same orbit. RefreshOrbitPills fills them in swarm order from enabled orbits
        /// with id &gt; 0, and _orbitSel indexes into all four.
        /// </summary>
        private readonly List<string> _orbitNames = new List<string>();
        private readonly List<int> _orbitIds = new List<int>();
        private readonly List<float> _orbitRadii = new List<float>();
        private readonly List<Vector3> _orbitUps = new List<Vector3>();
        /// <summary>
        /// One pill per entry in the parallel lists, in the same order. They are destroyed and
        /// recreated together whenever the list is rebuilt.
        /// </summary>
        private readonly List<Button> _orbitBtns = new List<Button>();
        /// <summary>
        /// Last selection painted onto the pills. -1 forces a full recolour on the next TickEjector
        /// after the pills are recreated.
        /// </summary>
        private int _lastSelDrawn = -1;
        private bool _occlusionOn = true;
        private bool _allOrbitsOn = true;

        // ---- 公开接口（供内嵌容器界面绘制用） ----
        // 内嵌版需要直接塞进自己的滚动区。宿主(内嵌容器)只通过以下接口使用本界面，
        // 不接触任何私有字段 / 绘制细节。
        public static OrbitCalcUI Instance { get; private set; }
        /// <summary>
        /// Publishes this component for the host. OnDestroy clears Instance only while it still
        /// points at this object, so destroying an older instance cannot unset a newer one.
        /// </summary>
        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        // 扫描推进、戴森球池释放完成轮询与星系评分推进（仅在工具窗打开且位于本页时）
        private void Update()
        {
            var plugin = BlueprintOffsetPlugin.Instance;
            // Scans, ranking and free polling move forward only while the host window is open on
            // its tab 1. Closing the window or switching tabs pauses them where they are instead
            // of cancelling them.
            if (plugin == null || !plugin._showWindow || plugin._uiTab != 1) return;
            if (!InGame()) return;
            try
            {
                // A non-null result is the message from a finished background free. It replaces
                // _log so the sphere tab shows it on its next refresh.
                string freed = _spherePaster.PollFreeCompletion();
                if (freed != null) _log = freed;
                // Each running scanner takes four steps per frame. The code allows both to run at
                // once, although each Calc call clears the other scanner.
                if (_gamma != null && !_gamma.Finished) _gamma.Step(4);
                if (_ejector != null && !_ejector.Finished) _ejector.Step(4);
                // Progress text is claimed for the current tab so TickUi shows it where the user
                // is. The latitude is capped at 90° for display.
                bool busy = (_gamma != null && !_gamma.Finished) || (_ejector != null && !_ejector.Finished);
                if (busy)
                {
                    _statusTab = _tab;
                    if (_gamma != null && !_gamma.Finished && _ejector != null && !_ejector.Finished)
                        _status = string.Format(L10n.T("接收器扫描中… 纬度 {0:F0}° ／ 弹射器扫描中… 纬度 {1:F0}°", "Receiver scanning… lat {0:F0}° ／ Ejector scanning… lat {1:F0}°"), Mathf.Min(90f, (float)_gamma.CurrentLat), Mathf.Min(90f, (float)_ejector.CurrentLat));
                    else if (_gamma != null && !_gamma.Finished)
                        _status = string.Format(L10n.T("接收器扫描中… 纬度 {0:F0}°", "Receiver scanning… lat {0:F0}°"), Mathf.Min(90f, (float)_gamma.CurrentLat));
                    else
                        _status = string.Format(L10n.T("弹射器扫描中… 纬度 {0:F0}°", "Ejector scanning… lat {0:F0}°"), Mathf.Min(90f, (float)_ejector.CurrentLat));
                }
                else if (_scanning)
                {
                    _scanning = false;
                    if (_status != null && (_status.Contains("扫描中") || _status.Contains("scanning") || _status.Contains(L10n.T("戴森云为空", "Dyson cloud is empty"))))
                        _status = "";
                }
                // Setting the flag while busy is what lets the branch above fire on the first idle
                // frame.
                if (busy) _scanning = true;
                // Ranking is stepped on every qualifying frame whatever the calculator scanners
                // are doing, so a ranking and a calculator scan can move forward together.
                TickRankStep();
            }
            catch (Exception e)
            {
                // Any exception from polling or stepping lands in the log and in the status line.
                // _statusTab keeps its previous value.
                Debug.LogError("[DSPGalbevelToolbox][Orbit] Update 异常：" + e);
                _status = L10n.T("内部异常：", "Internal error: ") + e.Message;
            }
        }

        /// <summary>
        /// Requires a local planet that has a star. Update, TickUi, PlanetInfoText and RunRank all
        /// use this as their gate before touching GameMain.data.
        /// </summary>
        private static bool InGame()
        {
            return GameMain.instance != null && GameMain.data != null && GameMain.data.localPlanet != null && GameMain.data.localPlanet.star != null;
        }

        /// <summary>
        /// Clamping keeps a host-supplied value within the four panes that TickUi indexes.
        /// </summary>
        public int SubTab { get { return _tab; } set { _tab = Mathf.Clamp(value, 0, 3); } }
        public string StatusText { get { return _status; } }
        public string LogText { get { return _log; } }
        /// <summary>
        /// Stays null until the scan has marked its output done, so a partly filled output is never
        /// drawn. TickGamma hides the result area while this is null.
        /// </summary>
        public ScanOutput GammaOutput { get { return (_gamma != null && _gamma.Output != null && _gamma.Output.done) ? _gamma.Output : null; } }
        public ScanOutput EjectorOutput { get { return (_ejector != null && _ejector.Output != null && _ejector.Output.done) ? _ejector.Output : null; } }
        public IReadOnlyList<string> OrbitLabels { get { return _orbitNames; } }
        /// <summary>
        /// The setter does not clamp. TickEjector, CalcEjector and StartRankPlanet clamp against
        /// _orbitIds before using it.
        /// </summary>
        public int OrbitSel { get { return _orbitSel; } set { _orbitSel = value; } }
        public bool AllOrbits { get { return _allOrbitsOn; } set { _allOrbitsOn = value; } }
        public bool OcclusionOn { get { return _occlusionOn; } set { _occlusionOn = value; } }
        public int SphereLayerSel { get { return _sphereLayerSel; } set { _sphereLayerSel = value; } }
        public int LayerMax { get { return 10; } }
        /// <summary>
        /// layersIdBased is indexed by layer id, and index 0 is unused. The 1..10 range check runs
        /// before the array is indexed.
        /// </summary>
        public bool LayerOccupied(int n)
        {
            var sph = CloudPlanner.LocalSphere();
            return sph != null && n >= 1 && n <= 10 && sph.layersIdBased[n] != null;
        }
        public string PlanetInfoText()
        {
            if (!InGame())
                return L10n.T("请先进入游戏并降落在一颗行星上。", "Enter the game and land on a planet first.");
            var planet = GameMain.data.localPlanet;
            var star = planet.star;
            // A planet counts as tidally locked when its rotation and orbital periods are equal
            // within float tolerance after both are narrowed to float.
            var locked = Mathf.Approximately((float)planet.rotationPeriod, (float)planet.orbitalPeriod);
            return string.Format(L10n.T("行星：{0}    恒星：{1}（光度 {2:F2}）\n地轴倾角 {3:F1}°    轨道倾角 {4:F1}°    公转周期 {5:F0}s    自转周期 {6:F0}s{7}", "Planet: {0}    Star: {1} (luminosity {2:F2})\nAxial tilt {3:F1}°    Orbit incl {4:F1}°    Orbit period {5:F0}s    Rotation period {6:F0}s{7}"),
                planet.displayName, star.displayName, star.luminosity,
                planet.obliquity, planet.orbitInclination, planet.orbitalPeriod, planet.rotationPeriod,
                locked ? L10n.T("（潮汐锁定）", " (tidally locked)") : "");
        }
        /// <summary>
        /// Returns null when there is no sphere or swarm; TickCloud then shows its placeholder
        /// text. Only orbits with id &gt; 0 that are enabled are counted, and their sail counts are
        /// summed into a long.
        /// </summary>
        public string CloudInfoText()
        {
            var sph = CloudPlanner.LocalSphere();
            if (sph == null || sph.swarm == null || sph.swarm.orbits == null) return null;
            var swarm = sph.swarm;
            int active = 0; long sails = 0;
            for (int i = 0; i < swarm.orbits.Length; i++)
            {
                var o = swarm.orbits[i];
                if (o.id > 0 && o.enabled) { active++; sails += o.count; }
            }
            float min = 0f;
            // QuerySwarmRadius writes the minimum orbit radius into min. It is shown as the lower
            // bound for cloud orbits.
            sph.QuerySwarmRadius(ref min);
            // Power is the per-tick figure times 60, divided by 1e6 and then by 1e3. For example,
            // 1e9 per tick becomes 60 GW. The orbit total 20 is fixed, not read from the swarm.
            return string.Format(L10n.T("当前戴森云：{0}/{1} 条轨道启用，共 {2} 面太阳帆，功率 {3:F2} GW\n安全最小轨道半径：{4:F0} m（恒星 Dyson 半径 {5:F0} m）", "Current cloud: {0}/{1} orbits enabled, {2} solar sails total, {3:F2} GW\nSafe minimum orbit radius: {4:F0} m (star Dyson radius {5:F0} m)"),
                active, 20, sails, swarm.energyGenCurrentTick * 60.0 / 1e6 / 1e3, min, sph.starData.dysonRadius * 40000.0);
        }
        /// <summary>
        /// Returns null when there is no sphere or star data. The layer total 10 and the 1000 m gap
        /// are fixed in the text. An empty blueprintPath is shown as the built-in blueprint.
        /// </summary>
        public string SphereInfoText()
        {
            var sph = CloudPlanner.LocalSphere();
            if (sph == null || sph.starData == null) return null;
            return string.Format(L10n.T("戴森球：{0}/{1} 层    轨道半径范围 {2:F0} ~ {3:F0} m（层间距 {4:F0} m）\n蓝图：{5}", "Sphere: {0}/{1} layers    orbit radius range {2:F0} ~ {3:F0} m (layer gap {4:F0} m)\nBlueprint: {5}"),
                sph.layerCount, 10,
                sph.minOrbitRadius, sph.maxOrbitRadius, 1000f,
                string.IsNullOrEmpty(_spherePaster.blueprintPath) ? L10n.T("内置蓝图（60节点足球）", "Built-in blueprint (60-node geodesic)") : _spherePaster.blueprintPath);
        }
        // 比例 → 百分比文字（一位小数）
        internal static string Pct(float v) { return (v * 100f).ToString("F1") + "%"; }
        // 单台估算 = (最优纬度带平均光度) × 单台额定发电。
        public string GammaEstimateText()
        {
            var o = GammaOutput;
            if (o == null) return null;
            float rated = GammaProtoMw(); // 射线接收器原型一次发电(MW)
            if (rated <= 0f) return null;
            float per = rated * 20f; // 光子模式单台功率
            return string.Format(L10n.T("单台接收器（无透镜、满预热、光子模式）估算：平均 {0:F1} MW / 峰值 {1:F1} MW", "Single receiver estimate (no lens, fully warmed, photon mode): avg {0:F1} MW / peak {1:F1} MW"), o.bestBandScore * per, per);
        }
        // 应力科技等级 = 节点纬度上限 / 10°。GameMain 不可用(主菜单等)返回 -1。
        public static int StressTechLevel()
        {
            // For example, a latitude cap of 40 rounds to level 4, and 60 gives level 6, which
            // turns off the warning below.
            if (GameMain.instance == null || GameMain.data == null || GameMain.data.history == null) return -1;
            return Mathf.RoundToInt(GameMain.data.history.dysonNodeLatitude * 0.1f);
        }
        public static string StressWarnText()
        {
            int lv = StressTechLevel();
            // Returns null when the data is unavailable (level -1) or at level 6 and above.
            // TickSphere then shows _log in the same label instead.
            if (lv < 0 || lv >= 6) return null;
            return string.Format(L10n.T("⚠ 戴森球应力系统仅 {0} 级（节点纬度上限 {1}°，满级 6 级 = 60°）——全球分布蓝图的高纬度节点超出上限，粘贴后无法形成完整戴森球。请先把应力系统研究到 6 级。", "⚠ Dyson sphere stress system is only level {0} (node latitude cap {1}°; max level 6 = 60°) — high-latitude nodes of the global-layout blueprint exceed the cap and cannot form a complete sphere after pasting. Research the stress system to level 6 first."), lv, lv * 10);
        }
        // 太阳帆寿命科技的当前值（秒数取整，并换算分钟保留一位小数）
        public static string SailLifeText()
        {
            if (GameMain.instance == null || GameMain.data == null || GameMain.data.history == null) return null;
            // For example, a lifetime of 1200 s is shown as 1200 seconds and 20.0 minutes.
            float life = GameMain.data.history.solarSailLife;
            return string.Format(L10n.T("当前太阳帆寿命科技：戴森云帆寿命 {0:F0} 秒（约 {1} 分钟）。", "Current solar-sail lifetime tech: cloud sail lifetime {0:F0} s (≈ {1} min)."), life, (life / 60f).ToString("F1"));
        }

        // 强制重建弹射器轨道列表
        public void RefreshOrbitList()
        {
            // Replacing the id list with a single invalid id makes the cached count or the first
            // enabled orbit fail the comparison in RefreshOrbitPills. That forces a rebuild of all
            // four lists and the pills instead of an early return.
            _orbitIds.Clear();
            _orbitIds.Add(-1);
            RefreshOrbitPills();
        }

        // 戴森云规划（一键式，含 #1）
        // _status 不改 _statusTab：归属为写它的那个页签（_tab = 当前页签，正落在它上面）
        public void RunCloudPlan()
        {
            // The data is created through the official path if it is missing. Only a missing
            // sphere or swarm stops the plan here.
            var sph = CloudPlanner.EnsureLocalSphere();
            if (sph == null || sph.swarm == null)
            {
                _status = L10n.T("无法创建戴森球数据（需先进入游戏并降落在一颗行星上）", "Cannot create Dyson sphere data (enter the game and land on a planet first)");
                _statusTab = _tab;
                return;
            }
            // Three planner passes run over the same swarm in a fixed order: create missing
            // orbits, enable the planned ones, then trim extras. Only the trim pass reports a
            // count, which is added to the status when it is non-zero.
            _cloudPlanner.CreateMissingOrbits(sph);
            _cloudPlanner.EnablePlannedOrbits(sph.swarm);
            int cleaned = _cloudPlanner.TrimExcessOrbits(sph.swarm);
            _orbitSel = 0; // 云规划改了 20 条轨道：重置弹射器目标条目，避免索引漂移
            float min = 0f;
            // The minimum radius is read after all three passes, so the status reports the radius
            // bound that applies after planning.
            sph.QuerySwarmRadius(ref min);
            _status = string.Format(L10n.T("云规划完成：全部 {0} 条轨道（含官方#1），半径 ≥ {1:F0} m", "Cloud planning done: all {0} orbits (incl. official #1), radius ≥ {1:F0} m"), 20, min);
            if (cleaned > 0)
                _status += string.Format(L10n.T("；清理 {0} 条超限空轨道", "; cleaned {0} over-limit empty orbits"), cleaned);
            _statusTab = _tab;
            // Skips the 0.1 s throttle so the next TickEmbedded shows the new status right away.
            ForceUi();
        }

        internal static string BandsHeaderGamma
        {
            get { return L10n.T("<color=#FF7369>纬度带</color>单日平均光度（当前季节 · 720 时刻，+90° → −90°）", "<color=#FF7369>Latitude band</color> single-day avg light rate (current season · 720 ticks, +90° → −90°)"); }
        }
        internal static string BandsHeaderEjector
        {
            get { return L10n.T("<color=#FF7369>纬度带</color>全年平均发射窗口（回归线摆动 · 720 时刻，+90° → −90°）", "<color=#FF7369>Latitude band</color> year-average launch window (tropic swing · 720 ticks, +90° → −90°)"); }
        }
        // 戴森球生成：粘贴蓝图
        public void RunPaste()
        {
            var sph = CloudPlanner.EnsureLocalSphere();   // 官方空戴森球
            if (sph == null) { _log = L10n.T("无法创建戴森球数据（需先进入游戏并降落在一颗行星上）", "Cannot create Dyson sphere data (enter the game and land on a planet first)"); ForceUi(); return; }
            int lc = 10;
            if (_sphereLayerSel < 1) { _log = L10n.T("请先在上方层级格点选一个空白层级（1~", "Pick an empty layer in the grid above first (1~") + lc + L10n.T("）", ")"); }
            else
            {
                // The paster receives the picked layer number directly. Whether that layer is free
                // is decided by PasteBlueprintLayer, not here.
                _log = _spherePaster.PasteBlueprintLayer(sph, _sphereLayerSel);
                if (_log.StartsWith(L10n.T("粘贴成功", "Paste OK"))) _sphereLayerSel = 0;
            }
            ForceUi();
        }

        // 戴森球生成：删除所选层级（摘层立即完成，池释放异步，见 RemoveBlueprintLayer）
        public void RunDelete()
        {
            var sph = CloudPlanner.EnsureLocalSphere();
            if (sph == null) { _log = L10n.T("无法创建戴森球数据（需先进入游戏并降落在一颗行星上）", "Cannot create Dyson sphere data (enter the game and land on a planet first)"); ForceUi(); return; }
            if (_sphereLayerSel < 1) { _log = L10n.T("请先在上方层级格点选一个要删除的层级（● 为已占用层）", "Pick a layer to delete in the grid above first (● = occupied)"); }
            else
            {
                _log = _spherePaster.RemoveBlueprintLayer(sph, _sphereLayerSel);
                // Success is recognised by the localized "Layer " prefix together with the
                // localized "removed" text. Any other message keeps the pick so the user can retry
                // or read the reason.
                if (_log.StartsWith(L10n.T("第", "Layer ")) && _log.Contains(L10n.T("已摘除", "removed"))) _sphereLayerSel = 0; // 删除成功 → 清空选择(对齐粘贴)
            }
            ForceUi();
        }

        // 戴森球生成：一键角速度清零（戴森球停止旋转）。对所有已生成层生效；纯数据编辑，
        // 主线程单帧完成；未生成戴森球层给提示。
        public void RunStopRotation()
        {
            var sph = CloudPlanner.EnsureLocalSphere();
            if (sph == null) { _log = L10n.T("无法创建戴森球数据（需先进入游戏并降落在一颗行星上）", "Cannot create Dyson sphere data (enter the game and land on a planet first)"); ForceUi(); return; }
            int cleared = 0;
            // layersIdBased 为 1-based，下标 0 未用
            for (int i = 1; i < sph.layersIdBased.Length; i++)
            {
                var layer = sph.layersIdBased[i];
                if (layer != null) { layer.orbitAngularSpeed = 0f; cleared++; }
            }
            _log = cleared > 0 ? L10n.T("已将 ", "Zeroed the angular velocity of ") + cleared + L10n.T(" 层角速度清零，戴森球不再旋转", " layers — the sphere no longer rotates")
                               : L10n.T("当前没有已生成的戴森球层", "No generated sphere layers");
            ForceUi();
        }

        // ============================================================
        // 内嵌 UGUI 面板：页签行 + 4 个页签面板。
        // ============================================================
        private const float PW = 480f; // 面板宽
        private const float GY = 4f;   // 控件纵向间隙

        /// <summary>
        /// The host container the panel was last built into. EnsureEmbedded compares against it to
        /// decide whether to reuse the panel or rebuild it.
        /// </summary>
        private RectTransform _embRoot;
        private bool _embBuilt;
        private Font _embFont;
        /// <summary>
        /// Rounded sprite shared by every pill in the panel, including popup rows and orbit pills.
        /// TeardownEmbedded destroys it.
        /// </summary>
        private Sprite _pillSpr;
        private Text _txtPlanet, _txtStatus;
        private Text _cloudInfo, _cloudDesc, _txtSailLife;
        private Button _btnCloud;
        private Text _sphereInfo, _sphereDesc, _txtSphereLog;
        private Button _btnPaste, _btnDelete, _btnStopRot;
        private RectTransform _gammaResult;
        private LatBands _gammaBars;
        private Text _gammaAdvice, _gammaEstimate;
        private Button _btnGammaCalc;
        private RectTransform _orbitGrid, _ejResult;
        private LatBands _ejBars;
        private Text _ejAdvice, _ejEmpty;
        private Button _btnEjCalc;

        // 星系评分
        private Button _btnGammaRank, _btnEjRank;
        private RectTransform _rankGammaRect, _rankEjRect;
        private RankBoard _rankGammaBoard, _rankEjBoard;
        /// <summary>
        /// True from RunRank until the last planet is finished or an exception stops the run.
        /// TickRankStep does nothing while it is false.
        /// </summary>
        private bool _rankRunning;
        private bool _rankGammaMode;
        /// <summary>
        /// Planets queued for the current run. _rankIdx points at the one being scanned and
        /// _rankScan is its scanner.
        /// </summary>
        private List<PlanetData> _rankPlanets;
        private int _rankIdx;
        private SteppedGridScanner _rankScan;
        /// <summary>
        /// Sorted results kept per mode, so a receiver ranking does not overwrite an ejector
        /// ranking. TeardownEmbedded leaves them in place.
        /// </summary>
        private List<RankEntry> _rankGammaResult, _rankEjResult;

        private readonly Button[] _subBtns = new Button[4];
        private readonly RectTransform[] _tabPanes = new RectTransform[4];
        private readonly List<Button> _layerBtns = new List<Button>();       // 10 个层级方块
        private readonly List<RankEntry> _rankEntries = new List<RankEntry>();   // 星系评分原始结果(未排序)
        /// <summary>
        /// Starts far in the past so the first TickEmbedded refreshes at once instead of waiting
        /// 0.1 s.
        /// </summary>
        private float _lastUi = -10f;
        private const float UiInterval = 0.1f; // 内嵌刷新节流间隔，也是每次刷新直方图动画推进的时长
        private float _lastPills = -10f; // 上次刷新弹射器轨道按钮增删的时刻(限频，免每帧重建)

        /// <summary>
        /// Score is the mean of the planet's bandAvg values, and stays 0 when its scan produced no
        /// finished output.
        /// </summary>
        private class RankEntry { public string Name; public float Score; }

        // 面板调色
        private static readonly Color PanelBg = new Color(0.2f, 0.24f, 0.29f, 0.95f); // 已占用层底色
        private static readonly Color Neutral = new Color(0.28f, 0.33f, 0.38f, 0.95f);
        private static readonly Color Accent  = new Color(0.85f, 0.45f, 0.1f, 0.97f); // 选中
        private static readonly Color GreenOp = new Color(0.16f, 0.52f, 0.24f, 0.97f); // 操作
        private static readonly Color RedOp   = new Color(0.62f, 0.16f, 0.14f, 0.97f); // 删除(危险)
        private static readonly Color YellowOp = new Color(0.72f, 0.56f, 0.1f, 0.97f); // 戴森球不旋转(警示黄)
        private static readonly Color BarBg   = new Color(0.08f, 0.1f, 0.13f, 0.6f);  // 直方图底(克制)
        // 统一正文文字色：主文字近白，段落说明字灰蓝。
        private static readonly Color TextMain = new Color(0.92f, 0.95f, 1f);    // 主文字(近白)
        private static readonly Color TextSub = new Color(0.7f, 0.76f, 0.84f);   // 段落/说明/空态字
        private static readonly Color WarnRed = new Color(1f, 0.45f, 0.42f);    // 高纬度节点超出应力等级的警告
        private static readonly Color SailGreen = new Color(0.45f, 0.92f, 0.5f); // 太阳帆寿命
        // 页签底色：选中态用 TabColors[i]，非选中态用 Neutral（见 TickUi）
        private static readonly Color[] TabColors = {
            new Color(0.16f, 0.42f, 0.78f, 0.97f), new Color(0.52f, 0.30f, 0.75f, 0.97f),
            new Color(0.16f, 0.52f, 0.24f, 0.97f), new Color(0.85f, 0.45f, 0.1f, 0.97f) };

        // 目标行星选择器(射线计算器/弹射器旁)：默认 null = 读 GameMain.data.localPlanet(当前星球)。
        // 持有的是本次来自 localStar.planets 的直接引用。
        private PlanetData _calcTargetPlanet;
        private Button _gammaTargetBtn, _ejTargetBtn;
        private RectTransform _gammaPopRect, _ejPopRect;
        /// <summary>
        /// Each tab's popup has its own open flag, but every toggle rebuilds both popups from these
        /// flags.
        /// </summary>
        private bool _gammaPopOpen, _ejPopOpen;

        // 内嵌根布局高(构建后 sizeDelta.y 回填)。
        private float _embH;

        /// <summary>
        /// Thin wrapper that creates upper-left-anchored text in the shared colour palette. Word
        /// wrap is off unless asked for.
        /// </summary>
        private static Text NewLabel(Transform parent, string name, float x, float y, float w, float h, int size, Color c, Font font, bool wrap = false)
        {
            return UguiKit.NewText(parent, name, x, y, w, h, size, c, TextAnchor.UpperLeft, false, font, wrap, false);
        }

        /// <summary>内嵌 480px 面板构建：行星信息 / 页签栏 / 4 个页签面板 / 状态行。
        /// 返回实际内容高(供宿主滚动条)，失败返回 -1(清理重建)。</summary>
        public float EnsureEmbedded(RectTransform container, Font font)
        {
            if (container == null || font == null) return -1f;
            if (_embBuilt && _embRoot == container) { container.sizeDelta = new Vector2(PW, _embH); return _embH; }
            TeardownEmbedded();
            _embRoot = container; _embFont = font;
            try
            {
                // A 32×32 white rounded texture with a radius of 8 is sliced with 10 px borders,
                // so one sprite stretches to every pill size in the panel.
                _pillSpr = UguiKit.SpriteFrom(UguiKit.GenRounded(32, 32, 8f, Color.white, Color.clear, 0f), new Vector4(10, 10, 10, 10));
                float y = 0f;
                _txtPlanet = NewLabel(container, "orbPlanet", 8f, y, 464f, 50f, 12, TextSub, font, true);
                y += 50f + GY;
                for (int t = 0; t < 4; t++)
                {
                    string nm = TabNames[t];
                    // C# for-loops share one variable across iterations. Without this copy, every
                    // tab lambda would read t after the loop ends and set _tab to 4.
                    int idx = t;
                    // For example, tab 2 sits at x = 8 + 2·114 = 236 with width 110. The four tabs
                    // span x = 8 to 460.
                    _subBtns[t] = UguiKit.NewPill(container, "osub" + t, 8f + t * 114f, y, 110f, 24f, nm, 12, _pillSpr, Neutral, font, () => { _tab = idx; ForceUi(); });
                }
                y += 28f;
                // 四个页签 pane 是 container 的直接子节点：出现/消失靠各自 SetOn
                float paneY = y, maxY = 0f;
                // Panes are created with a placeholder height of 100 and resized below, once the
                // builders have reported their content heights.
                for (int t = 0; t < 4; t++) _tabPanes[t] = UguiKit.NewRect(container, "opane" + t, 0f, paneY, PW, 100f);
                maxY = Mathf.Max(maxY, BuildCloudPane(_tabPanes[0], _pillSpr, font));
                maxY = Mathf.Max(maxY, BuildSpherePane(_tabPanes[1], _pillSpr, font));
                maxY = Mathf.Max(maxY, BuildGammaPane(_tabPanes[2], _pillSpr, font));
                maxY = Mathf.Max(maxY, BuildEjectorPane(_tabPanes[3], _pillSpr, font));
                // Every pane gets the same height, maxY, so the status line below stays at one
                // position for all tabs.
                for (int t = 0; t < 4; t++) _tabPanes[t].sizeDelta = new Vector2(PW, maxY);
                y = paneY + maxY;
                _txtStatus = NewLabel(container, "orbStatus", 8f, y, 464f, 18f, 12, TextSub, font, true);
                y += 20f;
                _embH = y; container.sizeDelta = new Vector2(PW, y);
                _embBuilt = true; _lastUi = -10f;
                return y;
            }
            catch (Exception e)
            {
                Debug.LogError("[DSPGalbevelToolbox][Orbit][UGUI] 内嵌构建失败：" + e);
                // A partial build is torn down and -1 tells the host the panel is not usable, so
                // it can try again later.
                TeardownEmbedded(); return -1f;
            }
        }

        /// <summary>
        /// Drops references to every control and stops any ranking run, but destroys only the pill
        /// sprite and its texture. The UGUI objects under the container are not destroyed here. Scanner outputs and
        /// rank results are kept for a later rebuild.
        /// </summary>
        public void TeardownEmbedded()
        {
            _embBuilt = false; _embRoot = null; _embH = 0; _embFont = null;
            _txtPlanet = null; _txtStatus = null;
            for (int t = 0; t < 4; t++) { _subBtns[t] = null; _tabPanes[t] = null; }
            _cloudInfo = null; _cloudDesc = null; _btnCloud = null; _txtSailLife = null;
            _layerBtns.Clear();
            _sphereInfo = null; _sphereDesc = null; _btnPaste = null; _btnDelete = null; _btnStopRot = null; _txtSphereLog = null;
            _gammaResult = null; _gammaBars = null; _gammaAdvice = null; _gammaEstimate = null; _btnGammaCalc = null;
            _gammaTargetBtn = null; _gammaPopRect = null; _gammaPopOpen = false;
            _btnGammaRank = null; _rankGammaRect = null; _rankGammaBoard = null;
            _orbitGrid = null; _orbitBtns.Clear(); _lastSelDrawn = -1;
            _ejResult = null; _ejBars = null; _ejAdvice = null; _ejEmpty = null; _btnEjCalc = null;
            _ejTargetBtn = null; _ejPopRect = null; _ejPopOpen = false;
            _btnEjRank = null; _rankEjRect = null; _rankEjBoard = null;
            _rankRunning = false; _rankScan = null; _rankPlanets = null;
            if (_pillSpr != null) { if (_pillSpr.texture != null) Destroy(_pillSpr.texture); Destroy(_pillSpr); _pillSpr = null; }
            _lastUi = -10f;
        }

        /// <summary>内嵌面板刷新（10Hz 节流），文字与颜色更新走 UguiKit.SetText/SetPillColor（不逐帧 new）。</summary>
        public void TickEmbedded(bool visible)
        {
            // realtimeSinceStartup ignores Time.timeScale, so the 10 Hz throttle keeps refreshing
            // while the game is paused.
            if (!visible || !_embBuilt || _embRoot == null) return;
            float now = Time.realtimeSinceStartup;
            if (now - _lastUi < UiInterval) return; // 10Hz 节流
            _lastUi = now;
            TickUi();
        }

        // 强制下一个 TickUi 立即重述(页签切换用：免等 0.1s 节流，视觉灵敏)
        private void ForceUi() { _lastUi = -10f; }

        /// <summary>一帧的内嵌界面重述(各页签互斥，仅 _tab 当前页签 pane 可见；
        /// 状态消息显示门控保留 _statusTab 逻辑；行星信息常显)。</summary>
        private void TickUi()
        {
            if (!_embBuilt) return;
            UguiKit.SetText(_txtPlanet, PlanetInfoText());
            UguiKit.SetText(_txtStatus, (_statusTab == -1 || _statusTab == _tab) ? _status : "");
            // 状态消息作用域：页签 A 触发的状态不在页签 B 显示；_statusTab == -1 的消息对所有页签可见。
            if (!InGame())
            {
                for (int t = 0; t < 4; t++) UguiKit.SetOn(_tabPanes[t], false);
                return;
            }
            for (int t = 0; t < 4; t++)
            {
                UguiKit.SetOn(_tabPanes[t], _tab == t); // 互斥页签面板
                UguiKit.SetPillColor(_subBtns[t], _tab == t ? TabColors[t] : Neutral); // 激活页签用主题色，其余中性色
            }
            // Tab 1, the sphere tab, is the fall-through case. Only the visible tab's Tick* runs,
            // so hidden panes are not updated.
            if (_tab == 2) { TickGamma(); return; }
            if (_tab == 3) { TickEjector(); return; }
            if (_tab == 0) { TickCloud(); return; }
            TickSphere();
        }

        // ---- 内嵌构建：页签0 戴森云规划 ----
        private float BuildCloudPane(RectTransform pane, Sprite pillSpr, Font font)
        {
            float y = 0f;
            _cloudInfo = NewLabel(pane, "cloudInfo", 8f, y, 464f, 46f, 12, TextMain, font, true);
            y += 46f + GY;
            // The button is created with an empty label. TickCloud writes the localized text on
            // every refresh.
            _btnCloud = UguiKit.NewPill(pane, "btnCloud", 8f, y, 464f, 26f, "", 12, pillSpr, GreenOp, font, RunCloudPlan);
            y += 26f + GY;
            _cloudDesc = NewLabel(pane, "cloudDesc", 8f, y, 464f, 118f, 12, TextSub, font, true);
            _cloudDesc.text = CloudDescText;
            y += 118f + GY;
            _txtSailLife = NewLabel(pane, "sailLife", 8f, y, 464f, 20f, 12, SailGreen, font, false);
            y += 20f + GY;
            var fibText = NewLabel(pane, "cloudFib", 8f, y, 464f, 150f, 12, TextSub, font, true);
            fibText.text = CloudFibText;
            y += 150f + GY;
            return y;
        }

        /// <summary>
        /// The cloud button's label comes from PillLabel. If that returns null, the first Text
        /// child (inactive ones included) is used instead.
        /// </summary>
        private void TickCloud()
        {
            string info = CloudInfoText();
            UguiKit.SetOn(_btnCloud.gameObject, true);
            UguiKit.SetText(_txtSailLife, SailLifeText());
            var lbl = UguiKit.PillLabel(_btnCloud);
            if (lbl == null) lbl = _btnCloud.GetComponentInChildren<Text>(true);
            UguiKit.SetText(lbl, L10n.T("一键生成 20 轨道均匀戴森云（斐波那契分布，含官方轨道 #1，单击直接执行）", "One-click: generate 20 uniform cloud orbits (Fibonacci layout, incl. official orbit #1 — single click runs it)"));
            // A null result means there is no sphere or swarm yet. The placeholder tells the user
            // that clicking the button creates the data.
            if (info == null)
                UguiKit.SetText(_cloudInfo, L10n.T("当前恒星还没有戴森云数据——直接点下方按钮即可一键生成（首次会自动创建戴森球数据）。\n若提示无法创建，请先进游戏降落到一颗行星上。", "This star has no Dyson cloud data yet — just click the button below to generate in one click (the first time auto-creates sphere data).\nIf it says creation failed, enter the game and land on a planet first."));
            else
                UguiKit.SetText(_cloudInfo, info);
        }

        // ---- 内嵌构建：页签1 戴森球生成（层级方块 2 行格点）----
        private float BuildSpherePane(RectTransform pane, Sprite pillSpr, Font font)
        {
            float y = 0f;
            NewLabel(pane, "lblLayer", 8f, y, 464f, 16f, 12, TextSub, font, false).text = L10n.T("层级选择（空层=粘贴目标，● 层=删除目标，均可点选）", "Layer picker (empty layer = paste target, ● layer = delete target — both clickable)");
            y += 16f + GY;
            int rows = 2; // 10 层 = 2 行格点
            for (int n = 1; n <= 10; n++)
            {
                // Copy of n for the lambda. Without it, every pill would select layer 11, because
                // the loop variable is shared.
                int layer = n;
                var b = UguiKit.NewPill(pane, "layer" + n, 8f + ((n - 1) % 5) * 92f, y + ((n - 1) / 5) * 26f, 88f, 22f, n.ToString(), 12, pillSpr, Neutral, font, () => { _sphereLayerSel = layer; ForceUi(); });
                _layerBtns.Add(b);
            }
            y += rows * 26f + 4f;
            _sphereInfo = NewLabel(pane, "sphereInfo", 8f, y, 464f, 48f, 12, TextMain, font, true);
            y += 48f + GY;
            _btnPaste = UguiKit.NewPill(pane, "btnPaste", 8f, y, 464f, 26f, "", 12, pillSpr, GreenOp, font, RunPaste);
            y += 26f + GY;
            _btnDelete = UguiKit.NewPill(pane, "btnDelete", 8f, y, 464f, 26f, "", 12, pillSpr, RedOp, font, RunDelete);
            y += 26f + GY;
            _btnStopRot = UguiKit.NewPill(pane, "btnStopRot", 8f, y, 464f, 26f, "", 12, pillSpr, YellowOp, font, RunStopRotation); // 戴森球不旋转(警示黄)
            y += 26f + GY;
            _sphereDesc = NewLabel(pane, "sphereDesc", 8f, y, 464f, 148f, 12, TextSub, font, true);
            _sphereDesc.text = SphereDescText;
            y += 148f + GY;
            _txtSphereLog = NewLabel(pane, "sphereLog", 8f, y, 464f, 48f, 12, TextSub, font, true);
            y += 48f + GY;
            return y;
        }

        private void TickSphere()
        {
            string info = SphereInfoText();
            UguiKit.SetOn(_btnPaste.gameObject, true);
            UguiKit.SetOn(_btnDelete.gameObject, true);
            UguiKit.SetOn(_btnStopRot.gameObject, true); // 戴森球不旋转（主线程同步，不走异步状态）
            for (int n = 0; n < _layerBtns.Count; n++)
            {
                int layer = n + 1;
                bool occupied = LayerOccupied(layer);
                UguiKit.SetOn(_layerBtns[n].gameObject, true);
                UguiKit.SetText(UguiKit.PillLabel(_layerBtns[n]), layer + (occupied ? " ●" : "")); // 内容显示「第几层」
                // Colour priority: the picked layer is highlighted, otherwise an occupied layer
                // uses PanelBg, otherwise the pill is neutral. Occupied layers also get a " ●"
                // suffix on their number.
                UguiKit.SetPillColor(_layerBtns[n], _sphereLayerSel == layer ? Accent : (occupied ? PanelBg : Neutral)); // 选谁谁亮
            }
            if (info == null)
                UguiKit.SetText(_sphereInfo, L10n.T("当前恒星还没有戴森球数据——选好层级直接点下方按钮即可（首次粘贴会自动创建戴森球数据）。", "This star has no Dyson sphere data yet — pick a layer and click a button below (the first paste auto-creates sphere data)."));
            else
                UguiKit.SetText(_sphereInfo, info);
            UguiKit.SetText(UguiKit.PillLabel(_btnPaste), L10n.T("粘贴蓝图生成戴森球层（60节点足球，单击直接执行）", "Paste blueprint as a new sphere layer (60-node geodesic — single click runs it)"));
            UguiKit.SetText(UguiKit.PillLabel(_btnDelete), L10n.T("删除所选层（点选 ● 层后单击执行，后台线程释放防卡顿，不返还太阳帆）", "Delete selected layer (pick a ● layer then click; freed on a background thread to avoid stutter — sails are NOT refunded)"));
            UguiKit.SetText(UguiKit.PillLabel(_btnStopRot), L10n.T("戴森球不旋转（角速度=0，对所有已生成层生效）", "Stop sphere rotation (ω=0 — applies to all generated layers)"));
            string warn = StressWarnText();
            // The stress warning takes over the log label and turns it red. Any paste or delete
            // message stays hidden until the stress level reaches 6.
            if (warn != null)
            {
                UguiKit.SetText(_txtSphereLog, warn);
                _txtSphereLog.color = WarnRed;
            }
            else
            {
                UguiKit.SetText(_txtSphereLog, _log);
                _txtSphereLog.color = TextSub;
            }
        }

        // ---- 内嵌构建：页签2 射线计算器 ----
        private float BuildGammaPane(RectTransform pane, Sprite pillSpr, Font font)
        {
            float y = 0f;
            // 目标行星选择器(默认当前星球)
            BuildTargetPicker(pane, pillSpr, font, ref _gammaTargetBtn, ref _gammaPopRect, ref _gammaPopOpen, y);
            y += 28f;
            // BuildTargetPicker creates the button with no callback. The listener is added here so
            // this tab's button toggles the receiver popup.
            _gammaTargetBtn.onClick.AddListener(() => ToggleTargetPop(true));
            _btnGammaCalc = UguiKit.NewPill(pane, "btnGamma", 8f, y, 464f, 26f, L10n.T("计算目标行星射线接收器最优经纬度（单日平均·当前季节，720 时刻）", "Calc the target planet's optimal ray-receiver lat/long (single-day avg · current season, 720 ticks)"), 12, pillSpr, GreenOp, font, CalcGamma);
            y += 30f;
            _gammaResult = UguiKit.NewRect(pane, "gammaResult", 8f, y, 464f, 364f);
            _gammaBars = LatBands.Build(_gammaResult, font);
            _gammaAdvice = NewLabel(_gammaResult, "advice", 0f, 250f, 464f, 90f, 12, TextMain, font, true);
            _gammaEstimate = NewLabel(_gammaResult, "estimate", 0f, 344f, 464f, 16f, 12, TextSub, font, false);
            y += 368f;
            // 星系评分：与目标行星无关，计算器页直接调 RunRank
            _btnGammaRank = UguiKit.NewPill(pane, "btnGammaRank", 8f, y, 464f, 26f, RankBtnText(), 12, pillSpr, GreenOp, font, () => RunRank(true));
            y += 30f;                                                               // 26 + 4 间隙
            _rankGammaRect = UguiKit.NewRect(pane, "rankGamma", 8f, y, 464f, 176f);
            _rankGammaBoard = RankBoard.Build(_rankGammaRect, font);
            y += 180f;                                                              // 176 + 4
            return y;
        }

        private void TickGamma()
        {
            var o = GammaOutput;
            // The result area follows GammaOutput, so it stays hidden while a scan is running.
            // Hiding it resets the bar animation, so the next finished result grows from zero.
            UguiKit.SetOn(_gammaResult, o != null);
            if (o != null)
            {
                _gammaBars.Set(o, BandsHeaderGamma);                                // 生长期间用屏显插值(文字与条同帧变化)
                _gammaBars.Tick(UiInterval);
                UguiKit.SetText(_gammaAdvice, o.advice);
                string est = GammaEstimateText();
                UguiKit.SetOn(_gammaEstimate.gameObject, est != null);
                if (est != null) UguiKit.SetText(_gammaEstimate, est);
            }
            else
                _gammaBars.ResetAnim();                                             // 结果隐藏即复位
            // Once a receiver ranking exists, its area is switched on and is not hidden again.
            // With a null result, Set hides the rows and header itself.
            if (_rankGammaResult != null) UguiKit.SetOn(_rankGammaRect.gameObject, true);
            _rankGammaBoard.Set(_rankGammaResult, L10n.T("── 星系评分：射线接收器（全纬度带均分÷带数，从高到低） ──", "── Galaxy rank: ray receiver (avg over latitude bands ÷ band count, high → low) ──"));
            _rankGammaBoard.Tick(UiInterval);
        }

        // ---- 内嵌构建：页签3 弹射器 ----
        private float BuildEjectorPane(RectTransform pane, Sprite pillSpr, Font font)
        {
            float y = 0f;
            NewLabel(pane, "lblOrbit", 8f, y, 464f, 16f, 12, TextSub, font, false).text = L10n.T("目标轨道（点选单个轨道计算）：", "Target orbits (click one orbit to calculate):");
            y += 16f + GY;
            // 轨道按钮池：42×16 方块，10 枚/行；最多 20 轨道 = 2 行。
            _orbitGrid = UguiKit.NewRect(pane, "orbitGrid", 8f, y, 464f, 62f);
            // Sits over the top of the orbit grid. RefreshOrbitPills shows it only when no enabled
            // orbits were found.
            _ejEmpty = NewLabel(pane, "ejEmpty", 8f, y, 464f, 16f, 12, TextSub, font, false);
            _ejEmpty.text = L10n.T("（戴森云为空——先到『戴森云规划』生成轨道）", "(Dyson cloud is empty — generate orbits on the Dyson Cloud tab first)");
            y += 62f + GY;
            // 两个行内 toggle
            UguiKit.NewToggle(pane, "tgAllOrbits", 8f, y, 16f, L10n.T("综合已规划全部轨道计算（任一轨道开窗即可发射，忽略上方单选；默认）", "Calculate over ALL planned orbits (any orbit's window allows launch; ignores the single pick above; default)"), 440f, 12, TextMain, font, _allOrbitsOn, v => _allOrbitsOn = v);
            y += 20f;
            UguiKit.NewToggle(pane, "tgOcclusion", 8f, y, 16f, L10n.T("考虑行星遮挡（包络 半径+120 m，与游戏本体一致）", "Account for planet occlusion (envelope radius+120 m, same as the vanilla game)"), 440f, 12, TextMain, font, _occlusionOn, v => _occlusionOn = v);
            y += 20f + GY;
            // 目标行星选择器(轨道行下方独占一行)
            BuildTargetPicker(pane, pillSpr, font, ref _ejTargetBtn, ref _ejPopRect, ref _ejPopOpen, y);
            y += 28f;
            _ejTargetBtn.onClick.AddListener(() => ToggleTargetPop(false));
            _btnEjCalc = UguiKit.NewPill(pane, "btnEj", 8f, y, 464f, 26f, L10n.T("计算目标行星轨道弹射器最优经纬度（全年窗口占比，720 时刻）", "Calc the target planet's optimal orbit-ejector lat/long (year window share, 720 ticks)"), 12, pillSpr, GreenOp, font, CalcEjector);
            y += 30f;
            _ejResult = UguiKit.NewRect(pane, "ejResult", 8f, y, 464f, 350f);
            _ejBars = LatBands.Build(_ejResult, font);
            _ejAdvice = NewLabel(_ejResult, "advice", 0f, 250f, 464f, 96f, 12, TextMain, font, true);
            y += 354f;                                                              // 350 + 4 间隙
            // 星系评分：与目标行星无关，复用弹射器页轨道选中态与开关
            _btnEjRank = UguiKit.NewPill(pane, "btnEjRank", 8f, y, 464f, 26f, RankBtnText(), 12, pillSpr, GreenOp, font, () => RunRank(false));
            y += 30f;                                                               // 26 + 4 间隙
            _rankEjRect = UguiKit.NewRect(pane, "rankEj", 8f, y, 464f, 176f);
            _rankEjBoard = RankBoard.Build(_rankEjRect, font);
            y += 180f;                                                              // 176 + 4
            return y;
        }

        private static string RankBtnText()
        {
            return L10n.T("星系评分：全行星排行榜（可建造行星，气巨/冰巨除外，从高到低）", "Rank planets: full-system leaderboard (buildable planets only, gas/ice giants excluded, high → low)");
        }

        // 目标行星选择器（射线/弹射器共用）的按钮文字
        private string TargetLabel()
        {
            var t = _calcTargetPlanet;
            var cur = (GameMain.data != null) ? GameMain.data.localPlanet : null;
            if (t == null || t == cur)
                return L10n.T("目标行星：当前星球 ▾", "Target planet: current ▾");
            return L10n.T("目标行星：", "Target planet: ") + t.displayName + " ▾";
        }

        private void BuildTargetPicker(RectTransform pane, Sprite pillSpr, Font font, ref Button btn, ref RectTransform pop, ref bool open, float y)
        {
            // The refs write the created controls into the caller's fields. The popup container
            // starts hidden with zero height, 26 px below the button, and BuildPop sizes it when
            // opened.
            btn = UguiKit.NewPill(pane, "btnTarget", 8f, y, 464f, 24f, TargetLabel(), 12, pillSpr, Neutral, font, null);
            pop = UguiKit.NewRect(pane, "targetPop", 8f, y + 26f, 464f, 0f); // 下拉行容器：位于选择器下方
            UguiKit.SetOn(pop.gameObject, false);
        }

        private void ToggleTargetPop(bool gamma)
        {
            // Only the clicked tab's flag changes. Both popups are then rebuilt from their own
            // flags, which leaves the other tab's popup as it was.
            if (gamma) _gammaPopOpen = !_gammaPopOpen; else _ejPopOpen = !_ejPopOpen;
            RefreshTargetPop(); // 按各自开关重建两个下拉
        }

        private void RefreshTargetPop()
        {
            var ps = BuildablePlanets();
            BuildPop(_gammaPopRect, ps, _gammaPopOpen);
            BuildPop(_ejPopRect, ps, _ejPopOpen);
        }

        // 可建造行星（气巨/冰巨除外）。
        private System.Collections.Generic.List<PlanetData> BuildablePlanets()
        {
            var list = new System.Collections.Generic.List<PlanetData>();
            var star = (GameMain.data != null) ? GameMain.data.localStar : null;
            if (star != null && star.planets != null)
            {
                for (int i = 0; i < star.planetCount; i++)
                {
                    var p = star.planets[i];
                    if (p != null && p.type != EPlanetType.Gas) list.Add(p); // 气巨/冰巨除外
                }
            }
            return list;
        }

        // 固定下拉行高 24（首行为当前星球默认项）。
        private void BuildPop(RectTransform pop, System.Collections.Generic.List<PlanetData> ps, bool open)
        {
            if (pop == null) return;
            // 清空旧项
            for (int i = pop.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(pop.GetChild(i).gameObject);
            UguiKit.SetOn(pop.gameObject, open);
            if (!open) return;
            // Moving the popup to the end of its sibling list draws it after, and therefore over,
            // the controls that share its parent.
            pop.SetAsLastSibling(); // 浮层置顶绘制，盖在同级内容之上
            var cur = (GameMain.data != null) ? GameMain.data.localPlanet : null;
            AddPickRow(pop, null, (cur != null) ? (L10n.T("当前星球：", "Current planet: ") + cur.displayName + L10n.T("（默认）", " (default)")) : L10n.T("当前星球（默认）", "Current planet (default)"), 0);
            int row = 1;
            for (int i = 0; i < ps.Count; i++)
            {
                var p = ps[i];
                if (p == cur) continue; // 当前星球只有"当前星球（默认）"一项
                AddPickRow(pop, p, p.displayName, row++);
            }
            pop.sizeDelta = new Vector2(464f, row * 24f);
        }

        private void AddPickRow(RectTransform pop, PlanetData p, string label, int row)
        {
            // With no explicit target, the null row 0 matches the null _calcTargetPlanet, so the
            // default entry is the highlighted one.
            bool sel = (p == _calcTargetPlanet);
            // The click stores the chosen planet, which may be null for current, and closes both
            // popups. The next Calc* call reads _calcTargetPlanet.
            var b = UguiKit.NewPill(pop, "row" + row, 0f, row * 24f, 464f, 22f, label, 11, _pillSpr, (sel ? Accent : Neutral), _embFont, () => { _calcTargetPlanet = p; CloseTargetPops(); });
            UguiKit.SetPillColor(b, sel ? Accent : Neutral);
        }

        private void CloseTargetPops()
        {
            _gammaPopOpen = false; _ejPopOpen = false;
            // The target is shared by both calculators, so both button labels are rewritten even
            // though only one popup was used.
            if (_gammaTargetBtn != null) UguiKit.SetText(UguiKit.PillLabel(_gammaTargetBtn), TargetLabel());
            if (_ejTargetBtn != null) UguiKit.SetText(UguiKit.PillLabel(_ejTargetBtn), TargetLabel());
            if (_gammaPopRect != null) UguiKit.SetOn(_gammaPopRect.gameObject, false);
            if (_ejPopRect != null) UguiKit.SetOn(_ejPopRect.gameObject, false);
        }

        // 弹射器：按可能变化的戴森轨道列表重建选项（≤2Hz）。比较前值，无变化不重建（防止按钮被反复摧毁）
        private void RefreshOrbitPills()
        {
            var sph = CloudPlanner.LocalSphere(); var swarm = sph != null ? sph.swarm : null;
            int count = 0; bool changed = false;
            if (swarm != null && swarm.orbits != null)
                for (int i = 0; i < swarm.orbits.Length; i++)
                {
                    var oo = swarm.orbits[i];
                    if (oo.id <= 0 || !oo.enabled) continue;
                    if (count < _orbitIds.Count && _orbitIds[count] == oo.id && Mathf.Approximately(_orbitRadii[count], oo.radius) && _orbitUps[count] == oo.up)
                        { count++; continue; }
                    changed = true; break; // 轨道 id/半径/法向变化才重建
                }
            if (count != _orbitIds.Count) changed = true;
            if (!changed) return;
            _orbitIds.Clear(); _orbitRadii.Clear(); _orbitUps.Clear(); _orbitNames.Clear();
            if (swarm != null && swarm.orbits != null)
                for (int i = 0; i < swarm.orbits.Length; i++) { var oo = swarm.orbits[i]; if (oo.id > 0 && oo.enabled) { _orbitIds.Add(oo.id); _orbitRadii.Add(oo.radius); _orbitUps.Add(oo.up); _orbitNames.Add("#" + oo.id); } }
            // Destroying every old pill and resetting _lastSelDrawn makes TickEjector recolour the
            // new set on its next pass.
            for (int i = 0; i < _orbitBtns.Count; i++) UnityEngine.Object.Destroy(_orbitBtns[i].gameObject);
            _orbitBtns.Clear(); _lastSelDrawn = -1;
            UguiKit.SetOn(_ejEmpty, _orbitIds.Count == 0); // 无轨道时显示空态提示
            for (int i = 0; i < _orbitNames.Count; i++)
            {
                var nm = _orbitNames[i]; int idx = i;
                // Ten pills per row on a 46 px pitch. For example, orbit index 13 sits at x = 4 +
                // 3·46 = 142 and y = 2 + 20 = 22.
                var b = UguiKit.NewPill(_orbitGrid, "orbit" + i, 4f + (i % 10) * 46f, 2f + (i / 10) * 20f, 42f, 16f, nm, 10, _pillSpr, Neutral, _embFont, () => { _orbitSel = idx; ForceUi(); });
                _orbitBtns.Add(b);
            }
        }

        private void TickEjector()
        {
            float now = Time.realtimeSinceStartup;
            // The orbit list is checked at most every 0.5 s rather than on every 10 Hz refresh.
            if (now - _lastPills > 0.5f)
            {
                _lastPills = now;
                RefreshOrbitPills();
            }
            // Keeps the pick inside the current list after orbits are added or removed, and falls
            // back to 0 when the list is empty.
            _orbitSel = _orbitIds.Count > 0 ? Mathf.Clamp(_orbitSel, 0, _orbitIds.Count - 1) : 0;
            // Pills are recoloured only when the pick changes or after a rebuild, not on every
            // refresh.
            if (_orbitSel != _lastSelDrawn)
            {
                for (int i = 0; i < _orbitBtns.Count; i++)
                    UguiKit.SetPillColor(_orbitBtns[i], i == _orbitSel ? Accent : Neutral);
                _lastSelDrawn = _orbitSel;
            }
            var o = EjectorOutput;
            UguiKit.SetOn(_ejResult, o != null);
            if (o != null)
            {
                _ejBars.Set(o, BandsHeaderEjector);
                _ejBars.Tick(UiInterval);
                UguiKit.SetText(_ejAdvice, o.advice);
            }
            else
                _ejBars.ResetAnim();
            // Same reveal rule as the receiver tab: the area appears once an ejector ranking
            // exists, and the board hides its own rows while the result is null.
            if (_rankEjResult != null) UguiKit.SetOn(_rankEjRect.gameObject, true);
            _rankEjBoard.Set(_rankEjResult, L10n.T("── 星系评分：轨道弹射器（全纬度带均分÷带数，从高到低） ──", "── Galaxy rank: orbit ejector (avg over latitude bands ÷ band count, high → low) ──"));
            _rankEjBoard.Tick(UiInterval);
        }

        // 射线接收器原型的额定发电(MW)；取不到返回 0
        private static float GammaProtoMw()
        {
            try
            {
                foreach (var item in LDB.items.dataArray)
                {
                    if (item != null && item.prefabDesc != null && item.prefabDesc.gammaRayReceiver)
                        return item.prefabDesc.genEnergyPerTick / 1e6f * 60f;
                }
            }
            catch (Exception) { }
            return 0f;
        }

        public void CalcGamma()
        {
            // 射线「计算基础」= 当前星系被选行星(目标行星选择器)
            var planet = _calcTargetPlanet != null ? _calcTargetPlanet : GameMain.data.localPlanet;
            _ejector = null; // 与弹射器互斥
            // The arguments follow the same order StartRankPlanet uses: 720 samples, occlusion
            // flag off and receiver-mode flag on.
            _samples = ScanSamples.SampleCache.Get(planet, OrbitMath.SampleCount, false, true);
            _gamma = new GammaScanner();
            _gamma.target = planet;
            // The reset comes before Start, so the bars grow from zero when this scan's output is
            // first shown.
            _gammaBars.ResetAnim(); // 新扫描 → 直方图从 0 重新生长
            _gamma.Start(_samples);
        }

        /// <summary>弹射器计算器：打分复用 ScanSamples；目标轨道默认「全部已规划轨道」(任一轨道开窗即可发射)，
        /// 关闭 allOrbits 后切回上方单选的单条轨道。</summary>
        public void CalcEjector()
        {
            var planet = _calcTargetPlanet != null ? _calcTargetPlanet : GameMain.data.localPlanet; // 弹射器「计算基础」= 当前星系被选行星
            // The emptiness check uses the cached orbit list, which is refreshed only by
            // TickEjector and RefreshOrbitList, not the live swarm.
            if (_orbitIds.Count == 0)
            {
                _status = L10n.T("戴森云为空：请先发射太阳帆（或在戴森云规划页一键生成轨道）再计算", "Dyson cloud is empty: launch solar sails first (or one-click generate orbits on the Dyson Cloud tab), then calculate.");
                _statusTab = _tab;
                return;
            }
            _gamma = null;
            // Occlusion follows the tab's toggle, and the receiver-mode flag is off.
            _samples = ScanSamples.SampleCache.Get(planet, OrbitMath.SampleCount, _occlusionOn, false);
            _ejector = new EjectorScanner();
            _ejector.planet = planet;
            // ToArray copies the lists, so a later pill refresh cannot change the arrays of a scan
            // already running. With all orbits off, the clamped single pick supplies id, normal
            // and radius.
            if (_allOrbitsOn) { _ejector.multiUps = _orbitUps.ToArray(); _ejector.multiRadii = _orbitRadii.ToArray(); }
            else { _orbitSel = Mathf.Clamp(_orbitSel, 0, _orbitIds.Count - 1); _ejector.orbitId = _orbitIds[_orbitSel]; _ejector.orbitUp = _orbitUps[_orbitSel]; _ejector.orbitRadius = _orbitRadii[_orbitSel]; }
            _ejector.occlusionOn = _occlusionOn;
            // 目标为当前星球时传入玩家所在纬度，否则传 999（无当前纬度）
            bool onHome = (planet == GameMain.data.localPlanet);
            Vector3 playerPos = (GameMain.mainPlayer != null) ? GameMain.mainPlayer.position : Vector3.zero;
            float playerDist = playerPos.magnitude;
            // The player position is treated as a vector from the planet centre: latitude = asin(y
            // / length). For example, (0, 100, 100) gives asin(0.707) = 45°. 999 marks "no current
            // latitude" when the target is another planet or the position is within 1 unit of the
            // origin.
            _ejector.currentLatDeg = (onHome && playerDist > 1f) ? Mathf.Asin(Mathf.Clamp(playerPos.y / playerDist, -1f, 1f)) * Mathf.Rad2Deg : 999f;
            _ejBars.ResetAnim(); // 新扫描 → 直方图从 0 重新生长
            _ejector.Start(_samples);
        }

        /// <summary>星系评分：遍历 localStar 的可建造行星（跳过气巨），逐颗串行扫描并取全纬度带平均得分。
        /// 与目标行星选择器无关；弹射器模式按 _occlusionOn 决定遮挡。</summary>
        public void RunRank(bool gamma)
        {
            if (!InGame()) return;
            var star = GameMain.data.localStar;
            if (star == null || star.planets == null)
            {
                _status = L10n.T("当前不在恒星系内", "Not inside a star system");
                _statusTab = gamma ? 2 : 3;
                return;
            }
            // The ejector mode needs at least one cached orbit, because StartRankPlanet indexes
            // _orbitIds when building each ejector scanner.
            if (!gamma && _orbitIds.Count == 0)
            {
                _status = L10n.T("戴森云为空：请先发射太阳帆（或在戴森云规划页一键生成轨道）再评分", "Dyson cloud is empty: launch solar sails first (or one-click generate orbits on the Dyson Cloud tab), then rank.");
                _statusTab = 3;
                ForceUi();
                return;
            }
            var list = new System.Collections.Generic.List<PlanetData>();
            for (int i = 0; i < star.planetCount; i++)
            {
                var q = star.planets[i];
                if (q != null && q.type != EPlanetType.Gas) list.Add(q); // 排行榜=可建造行星，气巨/冰巨除外
            }
            if (list.Count == 0)
            {
                _status = L10n.T("本恒星系没有可建造行星", "No buildable planets in this system");
                _statusTab = gamma ? 2 : 3;
                ForceUi();
                return;
            }
            // All run state is reset together, so FinishRankPlanet and StartRankPlanet see a
            // consistent index, list and entry set.
            _rankGammaMode = gamma; _rankPlanets = list; _rankIdx = 0; _rankEntries.Clear(); _rankScan = null; _rankRunning = true;
            _statusTab = gamma ? 2 : 3;
            _status = string.Format(L10n.T("星系评分 0/{0}…", "Ranking 0/{0}…"), list.Count);
            StartRankPlanet();
            ForceUi();
        }

        private void StartRankPlanet() // 主线程：为当前行星建立扫描器并取样(有缓存直接取)
        {
            var p = _rankPlanets[_rankIdx];
            bool occOn = !_rankGammaMode && _occlusionOn;
            var samples = ScanSamples.SampleCache.Get(p, OrbitMath.SampleCount, occOn, _rankGammaMode);
            SteppedGridScanner scan;
            if (_rankGammaMode) { scan = new GammaScanner() { target = p }; }
            else
            {
                var e = new EjectorScanner { planet = p };
                if (_allOrbitsOn) { e.multiUps = _orbitUps.ToArray(); e.multiRadii = _orbitRadii.ToArray(); } // 复用当前「综合」选择
                else
                {
                    int sel = Mathf.Clamp(_orbitSel, 0, _orbitIds.Count - 1);
                    e.orbitId = _orbitIds[sel]; e.orbitUp = _orbitUps[sel]; e.orbitRadius = _orbitRadii[sel];
                }
                e.occlusionOn = occOn;
                scan = e;
            }
            scan.Start(samples);
            _rankScan = scan;
            _status = string.Format(L10n.T("星系评分 {0}/{1}：{2} 扫描中…", "Ranking {0}/{1}: {2} scanning…"), _rankIdx + 1, _rankPlanets.Count, p.displayName);
        }

        // 每帧在主线程推进当前行星的扫描器。
        private void TickRankStep()
        {
            if (!_rankRunning || _rankPlanets == null || _rankPlanets.Count == 0) return;
            try
            {
                if (_rankScan == null || _rankScan.Finished)
                {
                    FinishRankPlanet();
                    if (!_rankRunning) return; // 全部完成
                }
                _rankScan.Step(4);
            }
            catch (Exception e)
            {
                _rankRunning = false;
                _status = L10n.T("星系评分失败：", "Ranking failed: ") + e.Message;
                Debug.LogError("[DSPGalbevelToolbox][Orbit] 星系评分异常：" + e);
            }
        }

        // 一颗行星的扫描完成：记平均得分；完成时排序(从高到低)，否则接着下一颗。
        private void FinishRankPlanet()
        {
            var p = _rankPlanets[_rankIdx];
            var o = _rankScan != null ? _rankScan.Output : null;
            var entry = new RankEntry { Name = p.displayName };
            if (o != null && o.done && o.bandAvg != null && o.bandAvg.Length > 0)
            {
                float sum = 0f;
                for (int i = 0; i < o.bandAvg.Length; i++) sum += o.bandAvg[i];
                entry.Score = sum / o.bandAvg.Length; // 全纬度带均分÷带数 = 全行星平均
            }
            _rankEntries.Add(entry);
            _rankIdx++;
            if (_rankIdx >= _rankPlanets.Count)
            {
                var sorted = new System.Collections.Generic.List<RankEntry>(_rankEntries);
                sorted.Sort((a, b) => b.Score.CompareTo(a.Score));
                if (_rankGammaMode) _rankGammaResult = sorted; else _rankEjResult = sorted;
                _rankRunning = false; _rankScan = null;
                _status = string.Format(L10n.T("星系评分完成：共 {0} 颗可建造行星", "Ranking done: {0} buildable planets"), _rankEntries.Count);
                ForceUi();
            }
            else StartRankPlanet();
        }

        // ---- 内嵌构建：通用纬度带图（12 格，射线计算器与弹射器共用）----
        private class LatBands
        {
            private Image[] _fills = new Image[12];
            private Text[] _labels = new Text[12];
            private Text[] _pcts = new Text[12];
            private Text _header;
            // 直方图动画状态(新结果从 0 生长到位)：Target* 是最终形状，Shown* 是当前屏显插值；
            // 生长 0.55s easeOut。
            private readonly float[] _targetW = new float[12], _targetV = new float[12];
            private readonly float[] _fromW = new float[12], _fromV = new float[12];
            private readonly float[] _shownW = new float[12], _shownV = new float[12];
            private float _animT;
            private bool _animActive;
            private bool _forceAnim; // 结果被隐藏后再出现 → 重播生长
            private bool _everShown; // 首次显示一定从 0 生长
            private const float GrowTime = 0.55f;

            /// <summary>建 12 纬度带(+90°~−90°，15° 步长)。</summary>
            public static LatBands Build(RectTransform parent, Font font)
            {
                var lb = new LatBands();
                lb._header = UguiKit.NewText(parent, "hdr", 0f, 0f, 464f, 16f, 12, TextSub, TextAnchor.MiddleLeft, false, font, false, true);
                for (int i = 0; i < 12; i++)
                {
                    // For example, row 3 covers 45° to 30°. The {0,3} padding renders it as " 45~
                    // 30", which lines the rows up.
                    int start = 90 - i * 15;
                    int end = start - 15;
                    float rowY = 16f + i * 19f;
                    lb._labels[i] = UguiKit.NewText(parent, "lb" + i, 0f, rowY, 56f, 16f, 11, TextMain, TextAnchor.MiddleLeft, false, font, false, false);
                    lb._labels[i].text = string.Format("{0,3}~{1,3}", start, end); // 等宽格式
                    UguiKit.NewImage(parent, "barBg" + i, 60f, rowY + 1f, 246f, 13f, null, BarBg, Image.Type.Simple, false).raycastTarget = false; // 底框
                    lb._fills[i] = UguiKit.NewImage(parent, "bar" + i, 60f, rowY + 1f, 10f, 13f, null, Accent, Image.Type.Simple, false);
                    lb._fills[i].raycastTarget = false;
                    lb._pcts[i] = UguiKit.NewText(parent, "pc" + i, 312f, rowY, 56f, 16f, 11, TextSub, TextAnchor.MiddleLeft, false, font, false, false);
                }
                return lb;
            }

            /// <summary>装入最新结果。目标条宽变化(或需要重播)时开动画：
            /// 条从 0 生长到位，每格数值文字与条同帧插值。</summary>
            public void Set(ScanOutput o, string header)
            {
                UguiKit.SetText(_header, header);
                float max = 0f;
                // The maximum runs over every bandAvg entry, including any beyond the 12 drawn
                // rows.
                for (int r = 0; r < o.bandAvg.Length; r++) if (o.bandAvg[r] > max) max = o.bandAvg[r];
                bool diff = false;
                for (int r = 0; r < 12 && r < o.bandAvg.Length; r++)
                {
                    float w = (max > 0f) ? (10f + (472f - 236f) * o.bandAvg[r] / max) : 10f; // 最短 10px，最长 246px
                    if (Mathf.Abs(w - _targetW[r]) > 0.5f) diff = true;
                    // Targets are written even while an animation runs, so Tick converges on the
                    // newest values without restarting.
                    _targetW[r] = w; _targetV[r] = o.bandAvg[r];
                }
                if (!_animActive && (diff || _forceAnim))
                {
                    bool fromZero = !_everShown || _forceAnim;
                    for (int r = 0; r < 12; r++)
                    {
                        _fromW[r] = fromZero ? 0f : _shownW[r];
                        _fromV[r] = fromZero ? 0f : _shownV[r]; // 文字同方向生长
                    }
                    _animT = 0f; _animActive = true; _everShown = true; _forceAnim = false;
                }
            }

            /// <summary>结果被隐藏：下次出现前重置，新数据从 0 生长。</summary>
            public void ResetAnim()
            {
                _animActive = false; _everShown = false; _forceAnim = true;
                for (int r = 0; r < 12; r++)
                {
                    _shownW[r] = 0f; _shownV[r] = 0f;
                    _fills[r].rectTransform.sizeDelta = new Vector2(0f, 13f);
                }
            }

            /// <summary>推进生长动画（easeOut 三次）；动画收束后停止写入。</summary>
            public void Tick(float dt)
            {
                if (!_animActive) return;
                _animT += dt;
                bool allDone = true;
                for (int r = 0; r < 12; r++)
                {
                    float t = Mathf.Clamp01(_animT / GrowTime);
                    if (t < 1f) allDone = false;
                    float e = 1f - (1f - t) * (1f - t) * (1f - t);
                    _shownW[r] = (t >= 1f) ? _targetW[r] : Mathf.Lerp(_fromW[r], _targetW[r], e);
                    _shownV[r] = (t >= 1f) ? _targetV[r] : Mathf.Lerp(_fromV[r], _targetV[r], e);
                    if (Mathf.Abs(_fills[r].rectTransform.sizeDelta.x - _shownW[r]) > 0.3f)
                        _fills[r].rectTransform.sizeDelta = new Vector2(_shownW[r], 13f);
                    UguiKit.SetText(_pcts[r], Pct(_shownV[r]));
                }
                if (allDone) _animActive = false;
            }
        }

        // ---- 星系评分排行榜：射线页/弹射页各一份(结果存 _rankGammaResult/_rankEjResult)；
        // 结果出现或变化时条从 0 生长。名字在 x=0，彩柱在 x=124，百分比在 x=376。----
        private class RankBoard
        {
            private Text[] _names = new Text[RankMaxRows];
            private Image[] _fills = new Image[RankMaxRows];
            private Text[] _pcts = new Text[RankMaxRows];
            private float[] _targetW = new float[RankMaxRows];
            private float[] _targetV = new float[RankMaxRows];
            private string[] _lastName = new string[RankMaxRows];
            private float[] _lastPct = new float[RankMaxRows];
            private Text _header;
            // 出现动画(镜像 LatBands)：结果装入时条从 0 生长 0.55s easeOut，文字与条同帧插值；
            // 动画收束后恢复"仅在值变化时就地写条宽/文字"。无结果时行隐藏。
            private float _animT;
            private bool _animActive;
            private const int RankMaxRows = 8;
            private const float GrowTime = 0.55f;

            // 构建一份排行榜(parent 是 464 宽的结果区)：8 行。
            public static RankBoard Build(RectTransform parent, Font font)
            {
                var rb = new RankBoard();
                rb._header = UguiKit.NewText(parent, "rankHdr", 0f, 0f, 464f, 16f, 12, TextSub, TextAnchor.MiddleLeft, false, font, false, false);
                for (int r = 0; r < RankMaxRows; r++)
                {
                    float rowY = 18f + r * 19f; // 顶部 16px 标题 + 2px 间隙、行距 19
                    rb._names[r] = UguiKit.NewText(parent, "rankName" + r, 0f, rowY, 120f, 16f, 11, TextMain, TextAnchor.MiddleLeft, false, font, false, false);
                    UguiKit.NewImage(parent, "rankBg" + r, 124f, rowY + 1f, 246f, 13f, null, BarBg, Image.Type.Simple, false).raycastTarget = false;
                    rb._fills[r] = UguiKit.NewImage(parent, "rankBar" + r, 124f, rowY + 1f, 10f, 13f, null, Accent, Image.Type.Simple, false);
                    rb._fills[r].raycastTarget = false;
                    rb._pcts[r] = UguiKit.NewText(parent, "rankPct" + r, 376f, rowY, 88f, 16f, 11, TextSub, TextAnchor.MiddleLeft, false, font, false, false);
                }
                // Starts with the header and all rows hidden until a ranking result arrives.
                rb.Set(null, "");
                return rb;
            }

            /// <summary>装入当前结果(null/空=隐藏)。目标条宽变化 → 起动画；动画收束后
            /// 按 ±0.5px / 0.01% 变化判据就地写条宽与百分比。</summary>
            public void Set(List<RankEntry> entries, string header)
            {
                bool show = entries != null && entries.Count > 0;
                UguiKit.SetOn(_header.gameObject, show);
                if (!show)
                {
                    for (int r = 0; r < RankMaxRows; r++) { _targetW[r] = 0f; _targetV[r] = 0f; SetRow(r, null, 0f, false); }
                    _animActive = false;
                    return;
                }
                UguiKit.SetText(_header, header);
                float best = 0f;
                for (int k = 0; k < entries.Count; k++) if (entries[k].Score > best) best = entries[k].Score;
                bool diff = false;
                for (int r = 0; r < RankMaxRows; r++)
                {
                    var e = (r < entries.Count) ? entries[r] : null;
                    float w = (e != null && best > 0f) ? (10f + (472f - 236f) * e.Score / best) : 0f; // 不足 8 行时空行条宽为 0
                    if (Mathf.Abs(w - _targetW[r]) > 0.5f) diff = true;
                    _targetW[r] = w; _targetV[r] = (e != null) ? e.Score : 0f;
                }
                if (!_animActive && diff) { _animT = 0f; _animActive = true; }
                for (int r = 0; r < RankMaxRows; r++)
                    SetRow(r, (r < entries.Count) ? entries[r] : null, best, _animActive);
            }

            // 单行内容(文本按变化写)；动画生长期间条宽/百分比由 Tick 插值。
            private void SetRow(int r, RankEntry e, float best, bool animHold)
            {
                bool has = (e != null);
                UguiKit.SetOn(_names[r].gameObject, has);
                UguiKit.SetOn(_fills[r].gameObject, has);
                UguiKit.SetOn(_pcts[r].gameObject, has);
                if (!has) { _lastName[r] = null; return; }
                if (e.Name != _lastName[r]) { UguiKit.SetText(_names[r], (r + 1) + ". " + e.Name); _lastName[r] = e.Name; }
                if (animHold) return; // 生长期间由 Tick 推进条宽 + 文字
                float barW = (best > 0f) ? (10f + (472f - 236f) * e.Score / best) : 10f;
                if (Mathf.Abs(_fills[r].rectTransform.sizeDelta.x - barW) > 0.5f)
                    _fills[r].rectTransform.sizeDelta = new Vector2(barW, 13f);
                if (Mathf.Abs(e.Score - _lastPct[r]) > 0.0001f) { UguiKit.SetText(_pcts[r], Pct(e.Score)); _lastPct[r] = e.Score; }
            }

            /// <summary>推进生长动画(镜像 LatBands.Tick)。</summary>
            public void Tick(float dt)
            {
                if (!_animActive) return;
                _animT += dt;
                bool allDone = true;
                for (int r = 0; r < RankMaxRows; r++)
                {
                    if (_targetW[r] <= 0f) continue;
                    float t = Mathf.Clamp01(_animT / GrowTime);
                    if (t < 1f) allDone = false;
                    float e = 1f - (1f - t) * (1f - t) * (1f - t);
                    if (Mathf.Abs(_fills[r].rectTransform.sizeDelta.x - _targetW[r]) > 0.3f || t < 1f)
                        _fills[r].rectTransform.sizeDelta = new Vector2(Mathf.Lerp(0f, _targetW[r], e), 13f);
                    UguiKit.SetText(_pcts[r], Pct(Mathf.Lerp(0f, _targetV[r], e)));
                }
                if (allDone) _animActive = false;
            }
        }
    }
}
