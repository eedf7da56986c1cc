/*
 * Places one chosen mining-machine prefab as prebuilds across the whole planet, one bounded step
 * per call to Advance, moving through the phases in the Phase enum. Solid veins go into one node
 * table. Its claimed and covered flags are shared by every cluster, so a vein is never counted by
 * two placements. For each cluster of same-type veins the job lists poses, keeps those whose fan
 * holds at least three veins and that pass the ejector, obstacle and ground tests, and scores
 * them. The best pose goes through the game's own build check before a prebuild is added.
 * Substations and grid relays can follow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// 「大矿机全球自动摆放」任务（分帧推进）：
    /// ① 收集全星球固体矿脉，按矿脉组 / 同型邻近连通块分成工作集（按矿点数降序）；
    /// ② 逐簇在矿点中心环、网格、各矿点附近枚举候选位姿，用 Scale 空间扇形求出覆盖矿集，
    ///    过滤喷射器保护区、建筑碰撞与地面接地；
    /// ③ 多轮（带抖动）打分取「净新增矿」最多的候选，交给原生 CheckBuildConditions 校验，
    ///    通过后用 PlanetFactory.AddPrebuildDataWithComponents 创建预建造；
    /// ④ 可选：为每台大矿机配卫星配电站，并按最小生成树补中继配电站。
    /// </summary>
    internal sealed class GiantMinerPlacementJob
    {
        // ---------------- 可调常量 ----------------
        private const int ParamOffset = 2048;
        /// <summary>
        /// 预建造参数区（PrebuildData.parameters）：320 = 额定功率，328 = pilerIdx 标记（-1），
        /// 329 = 开采速度（百分制 ×100）。仅在开采速度设定超过 100% 时写入。
        /// </summary>
        private const int ParamSettingsBase = 320;
        private const int ParamSlotEnergy = 320;          // int，额定功率
        private const int ParamSlotPiler = 328;           // int，pilerIdx（写 -1）
        private const int ParamSlotSpeed = 329;           // int，百分制 ×100
        /// <summary>
        /// Minimum length of a miner's parameter array. TryPlace sizes the array as max(ParamOffset
        /// + vein count, 384). With five veins that is 2048 + 5 = 2053, which is more than 384. The
        /// slots 320, 328 and 329 therefore always exist when the speed settings are written.
        /// </summary>
        private const int ParamSettingsEnd = 384;         // 参数数组最小长度
        /// <summary>
        /// 每台大矿机至少覆盖的矿点数。
        /// </summary>
        private const int MinCoverage = 3;
        /// <summary>
        /// Vein positions and fan centres are compared after being normalised and multiplied by
        /// 200. The fan limits below therefore apply in this fixed space whatever the planet
        /// radius. _kScale converts between this space and world metres.
        /// </summary>
        private const float Scale = 200f;
        // 扇形在 Scale 空间判定
        private const float FanF = 7.75f;   // |前后分量| 上限
        private const float FanS = 6.25f;   // |横向分量| 上限
        private const float FanMax2 = 100f; // sqrMagnitude 上限（10m 圆）
        private const float CenterBack = 10f; // 摆放点相对扇形中心的后移距离
        /// <summary>
        /// Used as the length of the ground rays and as extra padding on each workset radius. The
        /// padding makes obstacle and other-type vein gathering reach a little beyond the fan
        /// margin.
        /// </summary>
        private const float QueryRadius = 18f;
        private const float Eps = 0.001f;
        private const int YawCount = 24;
        private const int YawStep = 360 / YawCount;
        /// <summary>
        /// Number of scoring passes per cluster. Pass 0 is unjittered and later passes multiply
        /// scores by each candidate's jitter factor. The best candidate of every pass is compared
        /// by its count of uncovered veins.
        /// </summary>
        private const int MaxPasses = 24;                // 每簇求解轮数
        // ----- 分帧控制（避免一次性算完导致卡死）-----
        private const int EnumPerCall = 512;             // 每帧枚举候选上限
        private const int SolvePerCall = 4096;           // 每帧求解步数
        private const int CommitPerCall = 3;             // 每帧原生摆放上限
        private const int MaxCandidatesPerCluster = 6000; // 每簇网格候选上限
        /// <summary>
        /// Compared with the squared world distance between two ungrouped veins of one type. Pairs
        /// within 30 m are joined into one connected block and become one workset.
        /// </summary>
        private const float ClusterLinkDist2 = 900f;     // 无组散矿按此距离(30m)聚类
        /// <summary>
        /// A group or block with more veins is cut into slices of this size, in list order. For
        /// example 300 veins become worksets of 128, 128 and 44. Each slice is solved separately
        /// and can get its own miner.
        /// </summary>
        private const int MaxWorksetNodes = 128;
        /// <summary>
        /// Once the cluster's obstacle list reaches this size, further planet obstacles are not
        /// copied for the cluster.
        /// </summary>
        private const int MaxClusterObstacles = 8192;
        /// <summary>
        /// Depth in metres below the planet radius to which an other-type vein is moved while a
        /// placement is checked. RestoreBuriedVeins always moves it back.
        /// </summary>
        private const float BuryDepth = 50f;

        // ---------------- 构造 ----------------
        public GiantMinerPlacementJob(Player player, PlanetData planet, ItemProto item,
            ItemProto stationItem = null, HashSet<int> typeFilter = null, bool gridRelay = true)
        {
            _player = player;
            _planet = planet;
            _factory = planet.factory;
            _item = item;
            _desc = item.prefabDesc;
            _stationItem = stationItem;
            _stationDesc = stationItem != null ? stationItem.prefabDesc : null;
            _typeFilter = typeFilter;
            _gridRelay = gridRelay;  // false = 不补电网中继
            var history = GameMain.history;
            // When progress data is missing or the item is not unlocked, nothing is taken from
            // hand or inventory. Every miner prebuild then gets itemRequired = 1. The station flag
            // on the next line follows the same rule.
            _ghostOnlyMiner = history == null || !history.ItemUnlocked(item.ID);
            _ghostOnlyStation = stationItem != null && (history == null || !history.ItemUnlocked(stationItem.ID));
            _realRadius = planet.realRadius;
            // Factor from Scale space to world metres. A 200 m planet gives 1 and a 400 m planet
            // gives 0.5. DoMakeWorksets multiplies the fan extent by it to build the bounding-box
            // margin.
            _kScale = Scale / _realRadius;

            // The geometry caches must exist before any probe or placement runs. InitProtectors
            // reads the entity pool only once, here, so ejectors built while the job runs are not
            // seen as protected zones.
            InitBuildGeometry();
            InitProtectors();
            InitStationGeometry();
        }

        private readonly Player _player;
        private readonly PlanetData _planet;
        private readonly PlanetFactory _factory;
        private readonly ItemProto _item;
        private readonly PrefabDesc _desc;

        private readonly ItemProto _stationItem;                // null = 不自动放配电站
        private readonly PrefabDesc _stationDesc;
        private readonly float _realRadius;
        private readonly float _kScale;
        private Phase _phase = Phase.FindNodes;
        private bool _cancelled;
        private bool _finished;
        private string _result;

        // 全局矿脉表（跨簇共享 — 同一矿脉不会被两台重复计数）
        private readonly List<VeinNode> _nodes = new List<VeinNode>(1024);
        /// <summary>
        /// Maps a vein pool id to its index in _nodes. Prebuild parameters and native check results
        /// hold pool ids, and this map turns them back into the indices used by _claimed and
        /// _coveredGlobal. Veins filtered out in DoFindNodes are missing, so lookups skip them.
        /// </summary>
        private readonly Dictionary<int, int> _veinIndexById = new Dictionary<int, int>(1024);
        /// <summary>
        /// Set only in DoFindNodes, from existing miners and miner prebuilds. ProbeMath never plans
        /// to bury a claimed vein. _coveredGlobal starts as a copy of it and then grows with each
        /// successful placement.
        /// </summary>
        private bool[] _claimed;          // 已有大矿机（实体或预建造）采集的矿点
        private bool[] _coveredGlobal;    // 已被覆盖的矿点（含本次摆放）
        /// <summary>
        /// Together with the single-entry _clusterBestPicks and the check in the fallback loop,
        /// this limits every workset to at most one new miner.
        /// </summary>
        private const int MaxMinersPerCluster = 1;

        // 当前簇
        private float _centerLx, _centerLy;              // 当前簇矿点重心（簇本地坐标）
        private int _enumIdx;                            // 当前簇网格枚举游标
        private int _nodeEnumIdx;                        // 当前簇矿点附近枚举游标
        private int _centEnumIdx;                        // 当前簇重心环枚举游标（0..23 方位）
        private int _clusterIdx;                         // 当前簇下标（0..W-1）
        private Workset _ws;                             // 当前簇工作集
        private readonly HashSet<int> _typeFilter;       // 摆放矿脉类型过滤（null = 全部类型）
        private readonly List<Workset> _worksets = new List<Workset>(64);   // 全星球工作集（按簇大小降序）
        /// <summary>
        /// Indices into this cluster's _candidates whose placement failed in commit mode 0 or in
        /// the fallback. The fallback loop skips them. StartSolve clears the set.
        /// </summary>
        private readonly HashSet<int> _failedCand = new HashSet<int>();
        private readonly List<Vector3> _ejectors = new List<Vector3>(16);
        private readonly List<GmpBox> _clusterObstacles = new List<GmpBox>(256);
        private readonly List<int> _clusterOthers = new List<int>(64);
        /// <summary>
        /// -1 means BeginCluster has not run for the current cluster yet. 0 means the obstacle step
        /// is next. 1 means the other-type vein scan is next. NextCluster and DoMakeWorksets reset
        /// it to -1.
        /// </summary>
        private int _gatherPhase = -1;
        private readonly Stopwatch _callSw = new Stopwatch();
        /// <summary>
        /// Adaptive enumeration batch size. It starts at 64, shrinks when a batch takes 6 ms or
        /// more and doubles when a batch takes 1 ms or less. The value is kept between 32 and
        /// EnumPerCall.
        /// </summary>
        private int _enumBatch = 64;

        // 缓存的 prefab 几何
        private GmpBox[] _buildBoxes;
        /// <summary>
        /// Largest value of box-centre distance plus half-extent length over the miner's build
        /// boxes, at least 1 m. It is used for broadphase rejection and for the collider activation
        /// radius in TryPlace.
        /// </summary>
        private float _footprintRadius;
        private float _halfDiagonal;
        /// <summary>
        /// Ground contact points of the miner prefab. HasGround zeroes their height before rotating
        /// them into place. When the prefab defines none, the single origin point is used.
        /// </summary>
        private Vector3[] _landPoints;
        private float _landOffset;

        private float _clusterR2;                  // 当前簇半径平方
        private int _scanI;                        // 收集阶段进度
        /// <summary>
        /// Built once, on the first cluster's gather step, from every registered collider whose
        /// data is for building. It is not rebuilt later in the job.
        /// </summary>
        private List<GmpBox> _planetObstacles;     // 缓存的全星球 isForBuild 障碍
        private float _dw, _dh;                    // 网格步长
        private int _gridCols, _gridRows, _gridTotal;

        // 本簇求解状态
        private readonly List<Candidate> _candidates = new List<Candidate>(4096);
        private float[] _scores;
        private int _pass, _bestIdx, _scanIdx;
        private float _bestScore;
        /// <summary>
        /// Count of uncovered veins in the best pick so far, -1 when none is recorded. A pass's
        /// best replaces the pick only when its count is strictly larger.
        /// </summary>
        private int _clusterBestUnique = -1;
        private int[] _clusterBestPicks;

        // 本簇提交状态
        private BuildTool_Click _tool;
        private BuildPreview _preview;
        private bool _toolReady;
        /// <summary>
        /// Negative until InitTool saves the mecha build area. CleanupTool restores the value only
        /// when one was saved.
        /// </summary>
        private float _savedBuildArea = -1f;
        private int _commitIdx;           // 阶段1：下一个要试放的最优候选下标
        /// <summary>
        /// Mode 0 tries the solved pick or picks. Mode 1 walks all candidates in sorted order. Mode
        /// 0 always switches to mode 1 when its picks are used up, so a cluster always ends through
        /// the fallback loop.
        /// </summary>
        private int _commitMode;          // 0 = commit clusterBestPicks, 1 = 兜底逐个试放
        private int _fallbackIdx;         // 阶段2（兜底）：向后扫描起点
        private int _fallbackPlaced, _fallbackCluster;
        private int _placed, _coveredTotal, _failed;
        private int _clusterPlaced, _clusterFailed;
        private readonly List<Vector3> _placedPos = new List<Vector3>(64);
        private readonly List<Pose> _placedMinerPoses = new List<Pose>(64);
        private long _clusterStartMs;
        /// <summary>
        /// Counts veins moved below ground for checks over the whole run, and _buryCluster does the
        /// same per cluster. Every buried vein has been restored by the time TryPlace returns.
        /// </summary>
        private int _buryCount;              // 全星球：掩埋混型矿点总数（已还原）
        private int _buryCluster;            // 当前簇：掩埋矿点数
        private int _rejFan, _rejMixed, _rejRestrict, _rejObstacle, _rejGround;
        private int _skipCovered;
        /// <summary>
        /// Pool entries currently moved below ground, by _nodes index, with their original
        /// positions and the order of restoring. All three are emptied together by
        /// RestoreBuriedVeins.
        /// </summary>
        private readonly HashSet<int> _buriedNow = new HashSet<int>();
        private readonly Dictionary<int, Vector3> _buriedOrigin = new Dictionary<int, Vector3>();
        private readonly List<int> _buriedPending = new List<int>();

        // 探测批次缓冲
        private readonly ProbeReq[] _probeReq = new ProbeReq[EnumPerCall];
        private readonly byte[] _probeVerdict = new byte[EnumPerCall];
        private readonly Vector3[] _probePos = new Vector3[EnumPerCall];
        private readonly Quaternion[] _probeRot = new Quaternion[EnumPerCall];
        private readonly int[][] _probeReach = new int[EnumPerCall][];
        private readonly List<int>[] _probeBuried = new List<int>[EnumPerCall];
        private readonly float[] _probeJitter = new float[EnumPerCall];
        /// <summary>
        /// Cursor of the per-vein candidate step. It holds the _nodes index being expanded, -1
        /// between veins, and _nodeK counts the three angles tried for it.
        /// </summary>
        private int _nodeCur = -1;
        private int _nodeK;
        /// <summary>
        /// Set by any worker whose ProbeMath throws during a parallel batch. RunProbeBatch then
        /// reruns the whole batch serially and switches ground checks to the main thread.
        /// </summary>
        private bool _physicsError;

        private readonly Stopwatch _sw = Stopwatch.StartNew();
        private readonly List<string> _diag = new List<string>(64);
        private readonly Dictionary<int, int> _condFails = new Dictionary<int, int>(16);
        private readonly Dictionary<int, int> _condFailsCluster = new Dictionary<int, int>(16);
        private readonly bool _ghostOnlyMiner;        // 大型采矿机未解锁：只放虚影但不消耗手持/背包
        private readonly bool _ghostOnlyStation;      // 卫星配电站未解锁：同上

        /// <summary>
        /// Builds a string of space-separated "condition=count" pairs from this cluster's native
        /// check failures, in dictionary order. It returns an empty string when none were recorded.
        /// NextCluster adds it to the cluster's diagnostic line.
        /// </summary>
        private string CondFailStr()
        {
            // 汇总本簇原生校验拒绝原因
            if (_condFailsCluster.Count == 0) return "";
            var sb = new StringBuilder();
            foreach (var kv in _condFailsCluster) sb.Append(' ').Append(kv.Key).Append('=').Append(kv.Value);
            return sb.ToString();
        }

        // ---------------- 给统一状态窗口用的对外属性 ----------------
        public bool IsFinished { get { return _finished; } }
        /// <summary>
        /// An empty string is returned while the job runs and no message has been set.
        /// </summary>
        public string Result { get { return _result ?? string.Empty; } }
        public bool PlacementSucceeded { get { return _placed > 0; } }

        // ---------------- 主入口（每帧一次，推进固定数量的工作）----------------
        public bool Advance()
        {
            // Runs one phase step per call and returns true once the job has finished. The phase
            // may change inside the step. Such a change is logged, and otherwise a call over 200
            // ms is logged as slow.
            if (_finished) return true;
            try
            {
                var prev = _phase;
                _callSw.Restart();
                switch (_phase)
                {
                    case Phase.FindNodes: DoFindNodes(); break;
                    case Phase.MakeWorksets: DoMakeWorksets(); break;
                    case Phase.ClusterGather: DoClusterGather(); break;
                    case Phase.ClusterEnumerate: DoClusterEnumerate(); break;
                    case Phase.ClusterSolve: DoClusterSolve(); break;
                    case Phase.ClusterCommit: DoClusterCommit(); break;
                    case Phase.PlaceStations: DoPlaceStations(); break;
                    case Phase.GridLink: DoGridLink(); break;
                    default: Finish(); break;
                }
                if (_phase != prev)
                    BlueprintOffsetPlugin.LogToolbox(string.Format(
                        "[阶段] {0}→{1} @ {2}ms 簇{3}/{4}", prev, _phase, _sw.ElapsedMilliseconds, _clusterIdx, _worksets.Count));
                else if (_callSw.ElapsedMilliseconds > 200)
                    BlueprintOffsetPlugin.LogToolbox(string.Format(
                        "[慢调用] {0} 耗时={1}ms 簇{2}/{3} gatherPhase={4} 候选={5} 障碍={6}",
                        prev, _callSw.ElapsedMilliseconds, _clusterIdx, _worksets.Count,
                        _gatherPhase, _candidates.Count, _clusterObstacles.Count));
            }
            catch (Exception ex)
            {
                // Any exception in a step ends the job at once. The temporary tool is released and
                // buried veins are moved back first, so no vein stays underground and the mecha
                // build area is not left enlarged.
                BlueprintOffsetPlugin.LogToolbox("布局任务异常: " + ex);
                CleanupTool();
                RestoreBuriedVeins();
                _result = L10n.T("大矿机布局发生异常: ", "Giant miner layout error: ") + ex.Message;
                _finished = true;
            }
            return _finished;
        }

        /// <summary>
        /// Ends the job immediately in any phase, including commit. Unlike Finish it writes no
        /// summary log, does not normalise mining speeds and always sets the aborted message.
        /// </summary>
        internal void Abort()
        {
            if (_finished) return;
            _cancelled = true;
            CleanupTool();
            RestoreBuriedVeins();
            _result = L10n.T("大矿机布局已中止", "Giant miner layout aborted");
            _finished = true;
        }

        // -------- 状态查询 --------
        internal PlanetData Planet { get { return _planet; } }
        internal int ClusterIdx { get { return _clusterIdx; } }
        internal int WorksetCount { get { return _worksets == null ? 0 : _worksets.Count; } }
        internal int PlacedCount { get { return _placed; } }
        internal string PhaseName { get { return _phase.ToString(); } }
        internal long ClusterElapsedMs { get { return _sw.ElapsedMilliseconds - _clusterStartMs; } }

        /// <summary>
        /// Outside the commit phase this finishes at once. During commit only the flag is set, and
        /// the next DoClusterCommit call sees it and calls Finish. Finish reports the placed count
        /// when any miner was placed, and cancellation otherwise.
        /// </summary>
        public void Cancel()
        {
            if (_finished) return;
            _cancelled = true;
            if (_phase != Phase.ClusterCommit) Finish();
        }

        // ---------------- 阶段 1：收集全局矿脉（跳过石油、类型过滤外、埋在地下的矿）----------------
        private void DoFindNodes()
        {
            // Pool slot 0 is skipped, and a slot counts only when its stored id equals its index.
            // Other slots are treated as free.
            var pool = _factory.veinPool;
            // Veins more than 40 m below the radius are ignored. This also ignores any vein this
            // job has buried 50 m deep, though RestoreBuriedVeins always moves such veins back
            // before another scan could see them.
            float minDist = _realRadius - 40f;
            for (int i = 1; i < pool.Length; i++)
            {
                var v = pool[i];
                if (v.id != i) continue;
                if (v.type == EVeinType.Oil) continue;
                if (_typeFilter != null && !_typeFilter.Contains((int)v.type)) continue;
                float dist = v.pos.magnitude;
                if (dist < minDist) continue;
                var n = new VeinNode { Id = i, Type = v.type, GroupIndex = v.groupIndex, Pos = v.pos,
                    SPos = v.pos.normalized * Scale };
                _veinIndexById[i] = _nodes.Count;
                _nodes.Add(n);
            }

            if (_nodes.Count == 0)
            {
                _result = L10n.T("当前星球没有可开采的固体矿脉", "No mineable solid veins on this planet");
                Finish();
                return;
            }

            // Both flag arrays are parallel to _nodes. Veins that already have a runtime miner are
            // marked in the first loop, and veins named by existing miner prebuilds are marked in
            // the second.
            _claimed = new bool[_nodes.Count];
            _coveredGlobal = new bool[_nodes.Count];
            _coveredTotal = 0;
            // 1) 已有运行时矿机的矿脉：claimed + covered
            for (int i = 1; i < pool.Length; i++)
            {
                var v = pool[i];
                if (v.id != i) continue;
                if (v.minerCount <= 0) continue;
                if (!_veinIndexById.TryGetValue(i, out var idx)) continue;
                _claimed[idx] = true;
                _coveredGlobal[idx] = true;
            }
            // 2) 工厂里已有的矿机预建造：其参数中记录的矿脉也算 claimed + covered，
            //    避免新摆的大矿机与之重复
            var prebuildPool = _factory.prebuildPool;
            // 按 protoId 缓存对应的 prefabDesc
            var prefabByProto = new Dictionary<int, PrefabDesc>();
            // Vein miner prebuilds keep their vein ids from index 0, and vein collectors keep them
            // from ParamOffset. The loop reads paramCount - off entries and stops at the array
            // end. Ids that are not positive or were filtered out are skipped.
            for (int i = 1; i < prebuildPool.Length; i++)
            {
                var pd = prebuildPool[i];
                if (pd.protoId <= 0 || pd.parameters == null) continue;
                PrefabDesc pbd;
                if (!prefabByProto.TryGetValue(pd.protoId, out pbd))
                {
                    var ip = LDB.items.Select(pd.protoId);
                    pbd = ip != null ? ip.prefabDesc : null;
                    prefabByProto[pd.protoId] = pbd;
                }
                if (pbd == null || !pbd.veinMiner) continue;
                int off = pbd.isVeinCollector ? ParamOffset : 0;
                int n = pd.paramCount - off;
                for (int k = 0; k < n && off + k < pd.parameters.Length; k++)
                {
                    int vid = pd.parameters[off + k];
                    if (vid <= 0) continue;
                    if (!_veinIndexById.TryGetValue(vid, out var idx)) continue;
                    _claimed[idx] = true;
                    _coveredGlobal[idx] = true;
                }
            }
            _phase = Phase.MakeWorksets;
        }

        // ---------------- 阶段 2：分组 → 工作集（按簇大小降序）----------------
        private void DoMakeWorksets()
        {
            // Veins whose group index is a valid index into veinGroups (1 or more) are bucketed by
            // group. Any other index sends the vein to the ungrouped list, which is later split by
            // type and by distance.
            var veinGroups = _factory.veinGroups;
            int gn = veinGroups != null ? veinGroups.Length : 0;
            var byGroup = new Dictionary<int, List<int>>();
            var noGroup = new List<int>();
            for (int i = 0; i < _nodes.Count; i++)
            {
                int gi = _nodes[i].GroupIndex;
                if (gi >= 1 && gi < gn)
                {
                    List<int> l;
                    if (!byGroup.TryGetValue(gi, out l)) { l = new List<int>(); byGroup[gi] = l; }
                    l.Add(i);
                }
                else noGroup.Add(i);
            }
            // The margin added around each workset's bounding box and radius. With realRadius 200,
            // _kScale is 1 and the margin is (10 + 10) × 1 + 2 = 22 m.
            float marginAll = (CenterBack + Mathf.Sqrt(FanMax2)) * _kScale + 2f;
            foreach (var kv in byGroup)
                 AddWorksetsSplit(kv.Value, _nodes[kv.Value[0]].Type, kv.Key, marginAll);
            if (noGroup.Count > 0)
            {
                // 无组矿点：按类型分开，再按 ClusterLinkDist2 邻接聚成连通块，每块一个工作集
                var byType = new Dictionary<EVeinType, List<int>>();
                // Ungrouped veins are first separated by type, so one workset never mixes vein
                // types.
                for (int i = 0; i < noGroup.Count; i++)
                {
                    var t = _nodes[noGroup[i]].Type;
                    List<int> l;
                    if (!byType.TryGetValue(t, out l)) { l = new List<int>(); byType[t] = l; }
                    l.Add(noGroup[i]);
                }
                foreach (var pair in byType)
                {
                    var list = pair.Value;
                    int cnt = list.Count;
                    var parent = new int[cnt];
                    for (int i = 0; i < cnt; i++) parent[i] = i;
                    // Union-find with path halving. The pair loop below is quadratic in the veins
                    // of one type, and any pair within ClusterLinkDist2 merges two blocks.
                    int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
                    for (int a = 0; a < cnt; a++)
                        for (int b = a + 1; b < cnt; b++)
                            if ((_nodes[list[a]].Pos - _nodes[list[b]].Pos).sqrMagnitude <= ClusterLinkDist2)
                            { int ra = Find(a), rb = Find(b); if (ra != rb) parent[rb] = ra; }
                    // Each block is keyed by its root index, and each block becomes one or more
                    // worksets through AddWorksetsSplit.
                    var comps = new Dictionary<int, List<int>>();
                    for (int i = 0; i < cnt; i++)
                    {
                        int r = Find(i);
                        List<int> l;
                        if (!comps.TryGetValue(r, out l)) { l = new List<int>(); comps[r] = l; }
                        l.Add(list[i]);
                    }
                    foreach (var comp in comps.Values) AddWorksetsSplit(comp, pair.Key, -1, marginAll);
                }
            }
            // Larger worksets are processed first. An empty result finishes the job without
            // setting a message, so Finish reports that no spot was found.
            _worksets.Sort((a, b) => b.Nodes.Count.CompareTo(a.Nodes.Count));
            _clusterIdx = 0;
            _gatherPhase = -1;
            if (_worksets.Count == 0)
            {
                Finish();
                return;
            }
            GiantMinerPlacerFeature.ShowTip("[GM] " + L10n.T(
                "规划中 1/" + _worksets.Count + " 簇，已摆 0 台…",
                "Planning 1/" + _worksets.Count + " clusters, 0 placed…"));
            _phase = Phase.ClusterGather;

        }

        // 分组可能极大 → 先按 MaxWorksetNodes 切子集
        private void AddWorksetsSplit(List<int> cl, EVeinType type, int gid, float margin)
        {
            // When the list fits in one slice, the same list object is passed on without copying.
            // Otherwise GetRange copies each slice.
            for (int off = 0; off < cl.Count; off += MaxWorksetNodes)
            {
                int len = Math.Min(MaxWorksetNodes, cl.Count - off);
                AddWorkset(len == cl.Count ? cl : cl.GetRange(off, len), type, gid, margin);
            }
        }

        /// <summary>
        /// Builds a local tangent frame at the workset centre and records the veins' extent in that
        /// frame. The grid and the per-vein candidates use this frame. Radius covers the farthest
        /// vein in 3D plus the margin, QueryRadius and 4 m, so rr = 25 with margin 22 gives 69 m.
        /// </summary>
        private void AddWorkset(List<int> cl, EVeinType type, int gid, float margin)
        {
            Vector3 fwd = Vector3.zero;
            foreach (int ni in cl) fwd += _nodes[ni].Pos.normalized;   // 矿点单位向量求和取方向，退化时用首个矿点
            // The centre is placed on the sphere at realRadius. If the unit vectors cancel to
            // almost nothing, the first vein's direction is used.
            Vector3 center = (fwd.sqrMagnitude > 1e-8f ? fwd.normalized : _nodes[cl[0]].Pos.normalized) * _realRadius;
            float rr = 0f, minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            var rot = Maths.SphericalRotation(center, 0f);
            Vector3 rightU = rot * Vector3.right, fwdU = rot * Vector3.forward;
            foreach (int ni in cl)
            {
                // Offsets are taken from the centre point without projecting them onto the sphere.
                // The box is measured along Right and Forward in the plane tangent at the centre.
                Vector3 d = _nodes[ni].Pos - center;
                float x = Vector3.Dot(d, rightU), y = Vector3.Dot(d, fwdU);
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
                float m = d.magnitude;
                if (m > rr) rr = m;
            }
            _worksets.Add(new Workset { Type = type, GroupId = gid, Nodes = cl, Center = center,
                Right = rightU, Forward = fwdU,
                MinX = minX - margin, MaxX = maxX + margin, MinY = minY - margin, MaxY = maxY + margin,
                Radius = rr + margin + QueryRadius + 4f });
        }

        // ---------------- 阶段 3A：逐簇收集障碍与混型矿点 ----------------
        private void BeginCluster()
        {
            // Resets the per-cluster lists, the best pick and the rejection counters. The radius
            // is squared once and used for every distance filter in the gather steps.
            _clusterStartMs = _sw.ElapsedMilliseconds;
            _ws = _worksets[_clusterIdx];
            _clusterObstacles.Clear();
            _clusterOthers.Clear();
            _candidates.Clear(); _clusterBestPicks = null; _clusterBestUnique = -1;
            _clusterR2 = _ws.Radius * _ws.Radius;
            // 守护：半径为 NaN/Infinity 时距离过滤恒假 → 按 50m 兜底
            if (float.IsNaN(_clusterR2) || float.IsInfinity(_clusterR2))
            {
                BlueprintOffsetPlugin.LogToolbox(string.Format("[异常簇] 簇{0} 半径异常 R={1} 矿点={2}（按 50m 兜底）", _clusterIdx, _ws.Radius, _ws.Nodes.Count));
                _ws.Radius = 50f; _clusterR2 = 2500f;
            }
            BlueprintOffsetPlugin.LogToolbox(string.Format("[簇开始] #{0}/{1} 矿点={2} 半径={3:F1}m 中心=({4:F0},{5:F0},{6:F0})",
                _clusterIdx, _worksets.Count, _ws.Nodes.Count, _ws.Radius, _ws.Center.x, _ws.Center.y, _ws.Center.z));
            _rejFan = _rejMixed = _rejRestrict = _rejObstacle = _rejGround = 0;
            _clusterPlaced = _clusterFailed = 0;
            // Gathering is split over two Advance calls: the obstacle copy runs in this call, and
            // the other-type vein scan runs in the next.
            _scanI = 0; _gatherPhase = 0;
        }

        private void DoClusterGather()
        {
            if (_gatherPhase < 0) BeginCluster();
            if (_gatherPhase == 0)
            {
                // The planet-wide obstacle list is built lazily once. Later clusters only filter
                // it by distance from their centre.
                if (_planetObstacles == null)
                {
                    // 首次使用时缓存全星球已注册的 isForBuild 碰撞体
                    var regMap = GmpCompat.GetColliderObjs(_planet.physics.nearColliderLogic);
                    _planetObstacles = new List<GmpBox>();
                    if (regMap != null)
                        foreach (var kv in regMap)
                        {
                            var cd = _planet.physics.GetColliderData(kv.Key);
                            if (cd.idType == 0 || !cd.isForBuild) continue;
                            _planetObstacles.Add(GmpBox.FromColliderData(cd));
                        }
                    BlueprintOffsetPlugin.LogToolbox(string.Format("[障碍缓存] 全星球 isForBuild={0}（注册总数={1}）", _planetObstacles.Count, regMap != null ? regMap.Count : 0));
                }
                // Obstacles are kept when their centre lies within the cluster radius. The copy
                // stops at MaxClusterObstacles.
                for (int i = 0; i < _planetObstacles.Count && _clusterObstacles.Count < MaxClusterObstacles; i++)
                {
                    var p = _planetObstacles[i];
                    if ((p.Center - _ws.Center).sqrMagnitude <= _clusterR2) _clusterObstacles.Add(p);
                }
                _gatherPhase = 1;
                BlueprintOffsetPlugin.LogToolbox(string.Format("[簇收集0完] 簇{0} 障碍={1} 缓存={2}",
                    _clusterIdx, _clusterObstacles.Count, _planetObstacles.Count));
            }
            else
            {
                // The scan runs to the end in one call. It collects veins of every other type
                // within the cluster radius, because ProbeMath may have to bury them under a
                // candidate's fan.
                while (_scanI < _nodes.Count)
                {
                    int i = _scanI++;
                    var n = _nodes[i];
                    if (n.Type == _ws.Type) continue;
                    if ((n.Pos - _ws.Center).sqrMagnitude <= _clusterR2) _clusterOthers.Add(i);
                }
                // The grid must be set up before enumeration starts, because NextProbeReq reads
                // _gridTotal and the centroid set here.
                InitGrid();
                BlueprintOffsetPlugin.LogToolbox(string.Format("[簇收集完] 簇{0} 混型={1} 网格候选={2} 耗时={3}ms",
                    _clusterIdx, _clusterOthers.Count, _gridTotal, _sw.ElapsedMilliseconds - _clusterStartMs));
                _phase = Phase.ClusterEnumerate;
            }
        }

        // 网格候选：覆盖簇的平面包围盒（含 margin），步长 = max(2.5m, sqrt(面积/1200))，
        // 候选数（格数 × 24 方位）超过 MaxCandidatesPerCluster 时放大步长
        private void InitGrid()
        {
            // Extents are at least 1 m. Worked example: 60 × 40 m gives a step of max(2.5,
            // sqrt(2400/1200)) = 2.5 m and 24 × 16 cells. That is 9216 candidates with 24 yaws, so
            // the step is scaled by sqrt(9216/6000) to about 3.10 m, giving 20 × 13 cells.
            float dxr = Mathf.Max(1f, _ws.MaxX - _ws.MinX), dyr = Mathf.Max(1f, _ws.MaxY - _ws.MinY);
            float gridDwAbs = Mathf.Max(2.5f, Mathf.Sqrt(dxr * dyr / 1200f));
            int colsAbs = Mathf.Max(1, Mathf.CeilToInt(dxr / gridDwAbs));
            int rowsAbs = Mathf.Max(1, Mathf.CeilToInt(dyr / gridDwAbs));
            {
                // Because the column and row counts are rounded up after scaling, the total can
                // end a little above the cap. The example gives 20 × 13 × 24 = 6240.
                if (colsAbs * rowsAbs * YawCount > MaxCandidatesPerCluster)
                {
                    float sx = Mathf.Sqrt(colsAbs * rowsAbs * YawCount / (float)MaxCandidatesPerCluster);
                    gridDwAbs *= sx;
                    colsAbs = Mathf.Max(1, Mathf.CeilToInt(dxr / gridDwAbs));
                    rowsAbs = Mathf.Max(1, Mathf.CeilToInt(dyr / gridDwAbs));
                }
            }
            // The actual steps are recomputed so the cells exactly fill the box. In the example
            // that is 60/20 = 3 m and 40/13 ≈ 3.08 m.
            _dw = dxr / colsAbs;
            _dh = dyr / rowsAbs;
            _gridCols = colsAbs;
            _gridRows = rowsAbs;
            _gridTotal = colsAbs * rowsAbs * YawCount;
            _enumIdx = 0;
            _nodeEnumIdx = 0;
            _centEnumIdx = 0;
            float lxSum = 0, lySum = 0;
            for (int i = 0; i < _ws.Nodes.Count; i++)
            {
                var d = _nodes[_ws.Nodes[i]].Pos - _ws.Center;
                lxSum += Vector3.Dot(d, _ws.Right);
                lySum += Vector3.Dot(d, _ws.Forward);
            }
            // The vein centroid in the local frame is the centre of the 24-pose ring in
            // NextProbeReq.
            _centerLx = lxSum / _ws.Nodes.Count;
            _centerLy = lySum / _ws.Nodes.Count;
        }

        // 分批枚举候选并探测，批大小按耗时自适应
        private void DoClusterEnumerate()
        {
            // 本簇所有矿都已被覆盖时无需枚举 + 求解 + 提交
            bool hasGap = false;
            // A cluster whose veins are all already covered skips enumeration, solving and commit,
            // and goes straight to NextCluster. It is counted in _skipCovered.
            var wsNodes = _ws.Nodes;
            for (int i = 0; i < wsNodes.Count; i++)
                if (!_coveredGlobal[wsNodes[i]]) { hasGap = true; break; }
            if (!hasGap)
            {
                _skipCovered++;
                NextCluster();
                return;
            }
            // Once the generator is empty, solving starts in the same call, and the candidate list
            // is final from then on.
            int queued = 0;
            while (queued < _enumBatch && NextProbeReq(out _probeReq[queued])) queued++;
            if (queued == 0) { _phase = Phase.ClusterSolve; StartSolve(); return; }
            long t0 = _callSw.ElapsedMilliseconds;
            RunProbeBatch(queued);
            long dt = _callSw.ElapsedMilliseconds - t0;
            // The batch adapts to its measured time. For example 64 shrinks to max(32, 24) = 32,
            // and 512 shrinks to 192. A batch of 1 ms or less doubles up to EnumPerCall.
            if (dt >= 6 && _enumBatch > 32) _enumBatch = Math.Max(32, _enumBatch * 3 / 8);
            else if (dt <= 1 && _enumBatch < EnumPerCall) _enumBatch = Math.Min(EnumPerCall, _enumBatch * 2);
        }

        // 候选生成器（重心环 24 方位 → 网格 × 24 方位 → 每个矿点附近 3 个方向）
        private bool NextProbeReq(out ProbeReq req)
        {
            // The first 24 requests form a ring at CenterBack from the centroid. Each yaw is the
            // ring angle plus 180°, rounded and wrapped, so angle 210° gives yaw 30.
            if (_centEnumIdx < YawCount)
            {
                int yi = _centEnumIdx++;
                float ang = yi * YawStep * Mathf.Deg2Rad;
                float sx = Mathf.Sin(ang), cz = Mathf.Cos(ang);
                req = new ProbeReq { X = _centerLx + sx * CenterBack, Y = _centerLy + cz * CenterBack,
                    Yaw = Mathf.RoundToInt(Mathf.Repeat(yi * YawStep + 180f, 360f)) };
                return true;
            }
            // Grid requests run yaw-fastest within each cell and then column by column in each
            // row. Request index 50 is yaw 2 of cell 2, which is column 2 of row 0 when there are
            // more than two columns.
            if (_enumIdx < _gridTotal)
            {
                int idx = _enumIdx++;
                int yaw = idx % YawCount;
                int cell = idx / YawCount;
                int col = cell % _gridCols, row = cell / _gridCols;
                float x = _ws.MinX + (col + 0.5f) * _dw;
                float y = _ws.MinY + (row + 0.5f) * _dh;
                req = new ProbeReq { X = x, Y = y, Yaw = yaw * YawStep };
                return true;
            }
            // 矿点附近：沿矿点相对簇中心方向及其 ±30° 后移 CenterBack，朝向对准矿点
            if (_nodeCur < 0 && _nodeEnumIdx < _ws.Nodes.Count)
            {
                // Each workset vein gives three requests, at -30°, 0° and +30° around its
                // direction from the centre. The position is CenterBack beyond the vein along that
                // direction and the yaw is the direction plus 180°.
                _nodeCur = _ws.Nodes[_nodeEnumIdx++];
                _nodeK = 0;
            }
            if (_nodeCur >= 0)
            {
                Vector3 nl = _nodes[_nodeCur].Pos - _ws.Center;
                float nx = Vector3.Dot(nl, _ws.Right), ny = Vector3.Dot(nl, _ws.Forward);
                float nlen = Mathf.Sqrt(nx * nx + ny * ny);
                // A vein less than 1 cm from the centre uses the direction (0, 1) instead of
                // dividing by its near-zero length.
                float ux = nlen > 0.01f ? nx / nlen : 0f, uy = nlen > 0.01f ? ny / nlen : 1f;
                float ang = (_nodeK - 1) * 30f * Mathf.Deg2Rad;
                float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                float dx = ux * cs - uy * sn, dy = ux * sn + uy * cs;
                req = new ProbeReq { X = nx + dx * CenterBack, Y = ny + dy * CenterBack,
                    Yaw = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(dx, dy) * Mathf.Rad2Deg + 180f, 360f)) };
                // After the third angle the cursor resets, so the next call moves on to the next
                // workset vein.
                if (++_nodeK >= 3) _nodeCur = -1;
                return true;
            }
            req = default; return false;
        }

        // 并行：探测可多线程；物理查询失败时永久降级为串行，候选记录仍串行
        internal static bool ParallelEnable = true;
        /// <summary>
        /// Static, so once parallel physics fails, every later job also checks ground on the main
        /// thread until the process restarts.
        /// </summary>
        private static bool _parallelPhysics = true;   // false = 多线程物理查询不可用，地面检查留到主线程
        private void RunProbeBatch(int n)
        {
            if (ParallelEnable)
            {
                _physicsError = false;
                bool ok = true;
                // A throw inside one item only marks that slot as ground failure and flags the
                // error. A throw from Parallel.For itself clears ok. Either case reruns all n
                // slots serially, overwriting every verdict.
                try { System.Threading.Tasks.Parallel.For(0, n, i => { try { ProbeMath(i); } catch { _probeVerdict[i] = 4; _physicsError = true; } }); } catch (Exception) { ok = false; /* 非致命：退化为串行 */ }
                if (_physicsError && _parallelPhysics)
                {
                    _parallelPhysics = false;
                    BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 多线程物理查询不可用，永久降级为串行射线");
                }
                // When only Parallel.For failed, the serial rerun still checks ground inside
                // ProbeMath. After a physics error, survivors get verdict 5 and are checked by
                // HasGround in the loop below on this thread.
                if (!ok || _physicsError)
                    for (int i = 0; i < n; i++) ProbeMath(i);
            }
            else
                for (int i = 0; i < n; i++) ProbeMath(i);
            // Verdict codes: 0 accepted, 1 too few veins in the fan, 2 ejector zone, 3 obstacle
            // overlap, 4 no ground or an exception, 5 ground check deferred. Only verdicts 0 and 5
            // can add a candidate, and candidates are added serially in slot order.
            for (int i = 0; i < n; i++)
            {
                switch (_probeVerdict[i])
                {
                    case 1: _rejFan++; continue;
                    case 2: _rejRestrict++; continue;
                    case 3: _rejObstacle++; continue;
                    case 4: _rejGround++; continue;
                    case 5: if (!HasGround(_probePos[i], _probeRot[i])) { _rejGround++; continue; }
                        RecordCandidate(i); continue;
                }
                RecordCandidate(i);
            }
        }

        private void RecordCandidate(int i)
        {
            _candidates.Add(new Candidate { Pos = _probePos[i], Rot = _probeRot[i], Type = _ws.Type,
                Reach = _probeReach[i], Jitter = _probeJitter[i], Buried = _probeBuried[i] });
        }

        /// <summary>
        /// Runs in worker threads, so it writes only slot i of the batch buffers and reads shared
        /// state that does not change during enumeration. The verdict starts at 1, so every early
        /// return without an explicit verdict counts as a fan rejection.
        /// </summary>
        private void ProbeMath(int i)
        {
            _probeVerdict[i] = 1; _probeBuried[i] = null;
            var req = _probeReq[i];
            float x = req.X, y = req.Y; int yaw = req.Yaw;
            // The local request point is projected onto the sphere at realRadius. The facing is
            // the workset Forward turned by yaw degrees about the local up.
            Vector3 pos = (_ws.Center + _ws.Right * x + _ws.Forward * y).normalized * _realRadius;
            Vector3 up = pos.normalized;
            var rot = Quaternion.LookRotation(
                Quaternion.AngleAxis(yaw, up) * _ws.Forward, up);
            Vector3 f = rot * Vector3.forward, r = rot * Vector3.right;
            // The fan centre in Scale space is the normalised pose position scaled to 200 and
            // moved CenterBack units along the facing.
            Vector3 sc = pos.normalized * Scale + f * CenterBack;

            int nodesInFan = 0;
            var wsNodes = _ws.Nodes;
            for (int j = 0; j < wsNodes.Count; j++)
                if (InFan(_nodes[wsNodes[j]].SPos, sc, f, r)) nodesInFan++;
            // Only this workset's veins count toward coverage, whether or not they are already
            // covered. Coverage of still uncovered veins is judged later by ScoreOf.
            if (nodesInFan < MinCoverage) return;

            // 扇形内「其他类型」矿脉：未 claim 也未被掩埋 → 本候选摆放前先把它掩埋到地下
            List<int> buried = null;
            // Other-type veins in the fan that are neither claimed nor currently buried are listed
            // for burial. Claimed ones stay in place, and TryPlace later drops any vein of the
            // wrong type from the native result.
            for (int j = 0; j < _clusterOthers.Count; j++)
            {
                int idx = _clusterOthers[j];
                if (_claimed[idx] || _buriedNow.Contains(idx)) continue;
                if (!InFan(_nodes[idx].SPos, sc, f, r)) continue;
                if (buried == null) buried = new List<int>(4);
                buried.Add(idx);
            }

            // Tests are ordered from cheap to costly: ejector distance, then box overlap against
            // cached obstacles, then ground rays.
            if (Restricted(pos)) { _probeVerdict[i] = 2; return; }

            int nBox = _buildBoxes.Length;
            var bound = new GmpBox[nBox];
            for (int k = 0; k < nBox; k++) bound[k] = _buildBoxes[k].BindToPose(new Pose(pos, rot));
            for (int j = 0; j < _clusterObstacles.Count; j++)
            {
                var ob = _clusterObstacles[j];
                // Broadphase: an obstacle whose centre is farther than the summed bounding radii
                // plus 0.5 m cannot overlap, so the oriented-box test is skipped.
                if ((ob.Center - pos).sqrMagnitude > BroadphaseR2(ob)) continue;
                for (int k = 0; k < nBox; k++)
                    if (GmpGeometry.ObbObb(bound[k], ob)) { _probeVerdict[i] = 3; return; }
            }

            // With parallel physics unavailable, the pose is stored with verdict 5 and
            // RunProbeBatch performs HasGround on the main thread.
            if (_parallelPhysics)
            {
                if (!HasGround(pos, rot)) { _probeVerdict[i] = 4; return; }
            }
            else { _probePos[i] = pos; _probeRot[i] = rot; _probeReach[i] = BuildReach(wsNodes, sc, f, r, nodesInFan); _probeJitter[i] = JitterOf(pos, yaw); _probeBuried[i] = buried; _probeVerdict[i] = 5; return; }
            _probePos[i] = pos; _probeRot[i] = rot; _probeReach[i] = BuildReach(wsNodes, sc, f, r, nodesInFan); _probeJitter[i] = JitterOf(pos, yaw); _probeBuried[i] = buried; _probeVerdict[i] = 0;
        }

        /// <summary>
        /// Fills the exact-size array with the _nodes indices of workset veins inside the fan. The
        /// count comes from the same InFan test in ProbeMath, so the array is always filled
        /// completely.
        /// </summary>
        private int[] BuildReach(List<int> nodes, Vector3 sc, Vector3 fS, Vector3 rS, int count)
        {
            var reach = new int[count];
            int r = 0;
            for (int j = 0; j < nodes.Count; j++)
                if (InFan(_nodes[nodes[j]].SPos, sc, fS, rS)) reach[r++] = nodes[j];
            return reach;
        }

        // 扇形：Scale 空间 |f·d| ≤ 7.75、|r·d| ≤ 6.25、sqrMagnitude ≤ 100
        private static bool InFan(Vector3 sp, Vector3 sc, Vector3 fS, Vector3 rS)
        {
            // Three tests in Scale space: distance at most 10, facing component at most 7.75, and
            // side component at most 6.25, each with Eps tolerance. A vein at (side 6, facing 7)
            // passes both axis limits but fails the radius, since 36 + 49 = 85 is within 100.
            var d = sp - sc;
            if (d.sqrMagnitude > FanMax2 + Eps) return false;
            if (Mathf.Abs(Vector3.Dot(d, -fS)) > FanF + Eps) return false;
            if (Mathf.Abs(Vector3.Dot(d, rS)) > FanS + Eps) return false;
            return true;
        }

        // 粗筛半径：自身包围半径 + 障碍包围半径
        private float BroadphaseR2(GmpBox b)
        {
            // Each box's bounding radius is added to the miner's footprint plus 0.5 m, and the sum
            // is squared to compare with the squared distance between centres.
            float r = _footprintRadius + b.BoundRadius + 0.5f;
            return r * r;
        }

        /// <summary>
        /// A pose is blocked when it is closer than 7.2 m plus the miner's half-diagonal to any
        /// ejector recorded at start. Half extents of 5 by 5 give a limit of about 14.27 m.
        /// </summary>
        private bool Restricted(Vector3 pos)
        {
            for (int j = 0; j < _ejectors.Count; j++)
                if ((pos - _ejectors[j]).magnitude < 7.2f + _halfDiagonal) return true;
            return false;
        }

        private bool HasGround(Pose pose) { return HasGround(pose.position, pose.rotation); }

        /// <summary>
        /// Every ground contact point must pass LandPointOk, and the first failing point rejects
        /// the pose. The point's height is set to zero so only its footprint offset is rotated into
        /// place.
        /// </summary>
        private bool HasGround(Vector3 position, Quaternion rotation)
        {
            var lp = _landPoints;
            for (int i = 0; i < lp.Length; i++)
            {
                var pt = lp[i]; pt.y = 0;
                if (!LandPointOk(position + rotation * pt, _landOffset)) return false;
            }
            return true;
        }

        // 接地点检查：地表层射线须命中且不低于星球半径；同一点若水面明显高于地表则视为水下
        private bool LandPointOk(Vector3 p, float landOffset)
        {
            // A ray is cast from 3 m above the point downward for up to QueryRadius with the first
            // layer mask. The hit must be no lower than realRadius - 0.3 - landOffset.
            Vector3 up = p.normalized;

            // 1) 地表层射线
            RaycastHit groundHit;
            if (!Physics.Raycast(p + up * 3f, -up, out groundHit, QueryRadius,
                8704, QueryTriggerInteraction.Ignore)) return false;
            if (groundHit.point.magnitude < _realRadius - 0.3f - landOffset) return false;

            // 2) 水面层射线
            float waterDist = 1000f;
            RaycastHit waterHit;
            // A second ray with another mask is cast up to 20 m. Without a hit, waterDist stays 1000,
            // so the comparison below cannot reject.
            if (Physics.Raycast(p + up * 3f, -up, out waterHit, 20f, 16, QueryTriggerInteraction.Ignore))
                waterDist = waterHit.distance;

            // The first hit may lie at most 0.27 m plus the land offset deeper than the second.
            // With offset 0, distances of 3.5 and 3.0 reject the point and 3.2 and 3.0 pass.
            if (groundHit.distance - waterDist > 0.27f + landOffset)
                return false;
            return true;
        }

        // 水线复核：配电站所有接地点的地表均高于海平面（与星球半径取大）时返回 true，
        // 用于推翻原生 NeedGround 判定
        private bool GroundAboveSeaAll(Quaternion rot, Vector3 p)
        {
            // The limit is the larger of water height and planet radius, plus 0.05 m. Every
            // station contact point's ground hit must reach it, and any missing hit rejects.
            float minWaterR = Mathf.Max(_planet.waterHeight, _realRadius) + 0.05f;
            for (int i = 0; i < _stationLandPoints.Length; i++)
            {
                var pt = _stationLandPoints[i]; pt.y = 0;
                Vector3 wp = p + rot * pt; Vector3 up = wp.normalized;
                RaycastHit hit;
                if (!Physics.Raycast(wp + up * 3f, -up, out hit, QueryRadius,
                    8704, QueryTriggerInteraction.Ignore))
                    return false;
                if (hit.point.magnitude < minWaterR) return false;
            }
            return true;
        }

        /// <summary>
        /// The hash depends only on position, rounded to millimetres, and on yaw, so a candidate
        /// always gets the same factor. The factor lies between 0.65 and 1.35.
        /// </summary>
        private static float JitterOf(Vector3 pos, int yawDeg)
        {
            uint h = (uint)((int)(pos.x * 1000f) * 73856093 ^ (int)(pos.y * 1000f) * 19349663
                ^ (int)(pos.z * 1000f) * 83492791 ^ yawDeg * unchecked((int)0x9E3779B1));
            h ^= h >> 16; h *= 0x7FEB352D; h ^= h >> 15; h *= 0x846CA68B; h ^= h >> 16;
            return 0.65f + 0.7f * (h & 0xFFFF) / 65535f;
        }

        // ---------------- 阶段 3C：启动求解 ----------------
        private void StartSolve()
        {
            // Candidates are sorted by fan size, largest first. _scores indices refer to this
            // sorted order, and the fallback commit tries larger fans first.
            _candidates.Sort((a, b) => b.Reach.Length.CompareTo(a.Reach.Length));
            _pass = 0; _scanIdx = 0; _bestIdx = -1; _bestScore = 0f;
            _clusterBestPicks = null; _clusterBestUnique = -1; _failedCand.Clear();
            // Sized for at least one entry so the array is never empty.
            _scores = new float[Mathf.Max(_candidates.Count, 1)];
        }

        // ---------------- 阶段 3D：分块打分（每轮取最高分候选，首轮后带抖动）----------------
        private void DoClusterSolve()
        {
            // With no candidates the cluster goes straight to commit in fallback mode, which finds
            // nothing and moves on to the next cluster.
            if (_candidates.Count == 0) { EndClusterSolve(); return; }
            // Each budget unit either scores one chunk of up to EnumPerCall candidates or closes
            // one pass. For moderate candidate counts all 24 passes usually complete in a single
            // call.
            int budget = SolvePerCall;
            while (budget-- > 0)
            {
                if (_scanIdx < _candidates.Count)
                {
                    int end = Math.Min(_scanIdx + EnumPerCall, _candidates.Count);
                    bool jitter = _pass > 0;
                    // Parallel scoring is used only for chunks of 256 or more. Each worker writes
                    // only its own _scores entry and reads _coveredGlobal, which does not change
                    // while solving.
                    if (ParallelEnable && end - _scanIdx >= 256 && _scores != null)
                        System.Threading.Tasks.Parallel.For(_scanIdx, end, i => { _scores[i] = ScoreOf(i, jitter); });
                    else
                        for (int i = _scanIdx; i < end; i++) _scores[i] = ScoreOf(i, jitter);
                    while (_scanIdx < end)
                    {
                        // Only a strictly positive score can become best, because _bestScore
                        // starts at 0. If every candidate scores 0, no best is chosen in that
                        // pass.
                        if (_scores[_scanIdx] > _bestScore) { _bestScore = _scores[_scanIdx]; _bestIdx = _scanIdx; }
                        _scanIdx++;
                    }
                }
                else
                {
                    // The pass's best is judged by its plain count of uncovered veins, without
                    // jitter or burial penalty. It replaces the stored single pick only when that
                    // count is strictly larger.
                    if (_bestIdx >= 0)
                    {
                        var bc = _candidates[_bestIdx];
                        int bu = 0;
                        for (int j = 0; j < bc.Reach.Length; j++) if (!_coveredGlobal[bc.Reach[j]]) bu++;
                        if (bu > _clusterBestUnique) { _clusterBestUnique = bu; _clusterBestPicks = new[] { _bestIdx }; }
                    }
                    // Because jitter factors are fixed per candidate and coverage does not change
                    // while solving, passes 1 to 23 rank candidates the same way. Only pass 0,
                    // without jitter, can differ.
                    if (++_pass >= MaxPasses) { EndClusterSolve(); return; }
                    _scanIdx = 0; _bestIdx = -1; _bestScore = 0f;
                }
            }
        }

        /// <summary>
        /// Counts the candidate's uncovered veins and returns 0 below MinCoverage. Otherwise it
        /// scores 1000 per vein minus 300 per vein to bury: four veins and one burial give 3700,
        /// and three veins and none give 3000.
        /// </summary>
        private float ScoreOf(int idx, bool jitter)
        {
            var c = _candidates[idx];
            var reach = c.Reach; int nu = 0;
            for (int j = 0; j < reach.Length; j++) if (!_coveredGlobal[reach[j]]) nu++;
            if (nu < MinCoverage) return 0f;
            float s = nu * 1000f - (c.Buried != null ? c.Buried.Count * 300f : 0f);
            // Jitter scales the whole score. A factor of 1.2 turns 3000 into 3600, which beats an
            // unjittered 3700 scaled by 0.9 (3330).
            if (jitter) s *= c.Jitter;
            return s;
        }

        /// <summary>
        /// Chooses the commit mode. Without a pick, commit starts directly in fallback mode at the
        /// first candidate, and with a pick it starts in mode 0.
        /// </summary>
        private void EndClusterSolve()
        {
            if (_clusterBestPicks == null || _clusterBestPicks.Length == 0)
            {
                _commitMode = 1; _commitIdx = 0; _fallbackIdx = 0;
                _phase = Phase.ClusterCommit;
                return;
            }
            _commitMode = 0; _commitIdx = 0;
            _phase = Phase.ClusterCommit;
        }

        // ---------------- 阶段 3E：每轮最多摆放 CommitPerCall 台 ----------------
        private void InitTool()
        {
            // Created once and reused across clusters, stations and relays. The tool checks the
            // preview against this planet and factory.
            _tool = new BuildTool_Click();
            _tool._Init(GameMain.data);
            _tool.planet = _planet;
            _tool.factory = _factory;
            _tool.handItem = _item;
            _tool.handPrefabDesc = _desc;
            // The tool gets its own one-slot package, separate from the player's inventory.
            GmpCompat.SetTmpPackage(_tool, new StorageComponent(1));
            _preview = new BuildPreview();
            _tool.buildPreviews.Add(_preview);
            // The mecha build area is raised to 1e9 while the tool exists. CleanupTool writes the
            // saved value back.
            _savedBuildArea = _player.mecha.buildArea;
            _player.mecha.buildArea = 1e9f;
            _toolReady = true;
        }

        /// <summary>
        /// Places at most CommitPerCall miners per call. Cancellation is checked first, so a Cancel
        /// during commit finishes here on the next call.
        /// </summary>
        private void DoClusterCommit()
        {
            if (_cancelled) { Finish(); return; }
            if (!_toolReady) InitTool();
            int made = 0;
            if (_commitMode == 0)
            {
                // Mode 0 tries each pick once. Each failure is recorded in _failedCand so the
                // fallback does not retry it. When the picks are used up the mode switches to 1
                // and this call returns.
                int[] picks = _clusterBestPicks;
                while (_commitIdx < picks.Length && made < CommitPerCall)
                {
                    int idx = picks[_commitIdx++];
                    var c = _candidates[idx];
                    made++;
                    bool ok;
                    try { ok = TryPlace(c); } catch (Exception ex) { ok = false; BlueprintOffsetPlugin.LogToolbox("[候选异常跳过] pos=" + c.Pos + " : " + ex.Message); }
                    if (ok)
                    {
                        _placed++; _clusterPlaced++;
                        _placedPos.Add(c.Pos);
                        _placedMinerPoses.Add(new Pose(c.Pos, c.Rot));
                    }
                    else
                    { _failed++; _clusterFailed++; _failedCand.Add(idx); }
                }
                // The fallback starts from candidate 0 on the next call.
                if (_commitIdx >= picks.Length) { _commitMode = 1; _fallbackIdx = 0; }
                return;
            }
            // 兜底：本簇尚未落地时按候选顺序逐个试放（只试能新增覆盖的）
            while (_fallbackIdx < _candidates.Count && made < CommitPerCall)
            {
                // Once the cluster has a miner, whether from mode 0 or from the fallback, the
                // cursor jumps to the end and the cluster is closed below.
                if (_clusterPlaced >= MaxMinersPerCluster) { _fallbackIdx = _candidates.Count; break; }
                var cand = _candidates[_fallbackIdx++];
                made++;
                // The fallback skips candidates that already failed and those whose reach adds no
                // uncovered vein. TryPlace still requires at least MinCoverage same-type veins
                // from the native result.
                if (!_failedCand.Contains(_fallbackIdx - 1) && AddsCoverage(cand))
                {
                    bool ok;
                    try { ok = TryPlace(cand); } catch (Exception ex) { ok = false; BlueprintOffsetPlugin.LogToolbox("[候选异常跳过] pos=" + cand.Pos + " : " + ex.Message); }
                    if (ok)
                    {
                        _placed++; _clusterPlaced++; _fallbackPlaced++; _fallbackCluster++;
                        _placedPos.Add(cand.Pos);
                        _placedMinerPoses.Add(new Pose(cand.Pos, cand.Rot));
                    }
                    else { _failed++; _failedCand.Add(_fallbackIdx - 1); }
                }
            }
            // Commit ends only when the fallback cursor reaches the end.
            if (_fallbackIdx >= _candidates.Count) NextCluster();
        }

        // 候选是否新增至少一个未覆盖矿点
        private bool AddsCoverage(Candidate c)
        {
            // True if at least one reached vein is still uncovered. This is a weaker test than
            // ScoreOf's minimum of three.
            var reach = c.Reach;
            for (int j = 0; j < reach.Length; j++)
                if (!_coveredGlobal[reach[j]]) return true;
            return false;
        }

        // 结束当前簇：记录诊断、还原掩埋矿脉并推进到下一簇
        private void NextCluster()
        {
            // Writes the cluster's diagnostic line, moves back any buried veins and clears
            // per-cluster state before moving on. The next cluster starts with BeginCluster
            // through _gatherPhase = -1.
            int clusterIdx = _clusterIdx;
            _diag.Add(string.Format(
                "簇#{0} 组={1} type={2} 矿点={3} 候选={4} 耗时={5}ms 淘汰:扇形不足={6} 掩埋={7} 保护区={8} 压建筑={9} 地形/水面={10} → 落地 {11} 台(兜底 {12}, 簇限{13})/失败 {14} 条件分布[{15}]",
                clusterIdx, _ws.GroupId >= 0 ? _ws.GroupId.ToString() : "散", _ws.Type, _ws.Nodes.Count,
                _candidates.Count, _sw.ElapsedMilliseconds - _clusterStartMs,
                _rejFan, _buryCluster, _rejRestrict, _rejObstacle, _rejGround,
                _clusterPlaced, _fallbackCluster, MaxMinersPerCluster, _clusterFailed, CondFailStr()));
            RestoreBuriedVeins();
            _buryCluster = 0;
            _fallbackCluster = 0;
            _condFailsCluster.Clear();
            _candidates.Clear();
            _ws = null;
            _clusterIdx++;
            if (_clusterIdx < _worksets.Count)
            {
                GiantMinerPlacerFeature.ShowTip("[GM] " + L10n.T(
                    "规划中 " + (_clusterIdx + 1) + "/" + _worksets.Count + " 簇，已摆 " + _placed + " 台…",
                    "Planning " + (_clusterIdx + 1) + "/" + _worksets.Count + " clusters, " + _placed + " placed…"));
            }
            else
            {
                // After the last cluster, stations are placed only when a station item was given
                // and at least one miner was placed. Otherwise the job finishes.
                if (_stationItem != null && _placedPos.Count > 0) { _phase = Phase.PlaceStations; return; }
                Finish();
                return;
            }
            _gatherPhase = -1;
            _phase = Phase.ClusterGather;
        }

        /// <summary>
        /// Returns true only after a prebuild is added. Before the check it buries other-type veins
        /// and fills the preview. The finally block restores the controller test position, the
        /// cursor state and text, the cursor index and all buried veins, whatever the outcome.
        /// </summary>
        private bool TryPlace(Candidate c)
        {
            // 守护：BuildTool 的 factory/veinPool 未就绪时原生 CheckBuildConditions 会抛 NRE，直接跳过该候选
            if (_tool.factory == null || _tool.factory.veinPool == null)
            {
                BlueprintOffsetPlugin.LogToolbox("[摆放跳过] BuildTool.factory/veinPool 为空，跳过该候选点 pos=" + c.Pos);
                return false;
            }
            // Burial must happen before the native check, so that the check does not list those
            // veins in the preview parameters.
            if (c.Buried != null)
                for (int k = 0; k < c.Buried.Count; k++) BuryIfNeeded(c.Buried[k]);
            var preview = _preview;
            preview.ResetAll();
            preview.item = _item;
            preview.desc = _desc;
            preview.lpos = c.Pos; preview.lrot = c.Rot;
            preview.lpos2 = c.Pos; preview.lrot2 = c.Rot;
            preview.condition = EBuildCondition.Ok;
            // The tool's temporary hand holds one miner item for the check.
            GmpCompat.SetTmpInhand(_tool, _item.ID, 1);

            // 原生校验会读写指令与光标状态：先保存，结束后还原
            var cmd = _player.controller.cmd;
            var testSave = cmd.test;
            var model = _player.controller.actionBuild.model;
            int saveState = model.cursorState;
            string saveText = model.cursorText;
            int savedCursor = GmpCompat.GetCursorIndex();

            // The candidate position is written into the controller's test position for the
            // duration of the check. The saved value goes back in the outer finally.
            cmd.test = c.Pos;
            try
            {
                // Colliders near the pose are activated. The reached veins' colliders are then put
                // into the near collider table, and transforms are synced so the check sees them.
                _planet.physics.nearColliderLogic.ActiveCollidersInArea(c.Pos, _footprintRadius + 16f);
                for (int w = 0; w < c.Reach.Length; w++) InjectVeinColliders(c.Reach[w]);
                Physics.SyncTransforms();

                // 原生校验；condition 为建筑碰撞时按 BcRelaxSteps 逐档收紧 buildColliders.ext 重试，结束后还原
                ColliderData[] savedReq = null;
                // Counts the relaxation steps used. The loop runs at most 1 + BcRelaxSteps.Length
                // native checks and retries only when the failure is BlockForBuilding.
                int relaxStep = 0;
                bool condOk = false;
                try
                {
                    while (true)
                    {
                        // A pass also needs no cover object and a filled parameter array, because
                        // the parameters are read below as the vein list.
                        condOk = _tool.CheckBuildConditions()
                            && _preview.condition == EBuildCondition.Ok
                            && _preview.coverObjId == 0 && _preview.parameters != null;
                        int cond = (int)_preview.condition;
                        if (condOk || cond != (int)EBuildCondition.BlockForBuilding
                            || relaxStep >= BcRelaxSteps.Length) break;
                        // The prefab's shared collider array is copied once before the first
                        // change. The inner finally copies it back, so other users of the prefab
                        // never see the shrunk sizes.
                        if (savedReq == null)   // 保存原始尺寸
                        {
                            savedReq = new ColliderData[_desc.buildColliders.Length];
                            Array.Copy(_desc.buildColliders, savedReq, savedReq.Length);
                        }
                        float f = BcRelaxSteps[relaxStep];
                        var cols = _desc.buildColliders;
                        for (int k = 0; k < cols.Length; k++)
                        {
                            var x = cols[k];
                            // Each step scales the original extents, not the previous step's.
                            // Tries run at 1, then 0.55, then 0.32 of the saved size.
                            x.ext = savedReq[k].ext * f;
                            cols[k] = x;
                        }
                        relaxStep++;
                        _preview.condition = EBuildCondition.Ok;
                        if (_diagVerbose)
                            BlueprintOffsetPlugin.LogToolbox(string.Format("[放宽34] 罩点={0} 档位={1}(×{2}) pos={3}", c.Reach.Length, relaxStep, f, c.Pos));
                    }
                }
                catch (Exception ex)
                {
                    BlueprintOffsetPlugin.LogToolbox("[检查异常] 单点跳过 pos=" + c.Pos + " : " + ex.Message);
                    return false;
                }
                finally
                {
                    // 还原 buildColliders
                    if (savedReq != null)
                        Array.Copy(savedReq, _desc.buildColliders, savedReq.Length);
                }

                // Failures are counted by condition, for the whole run and for this cluster. Both
                // counters appear in the diagnostics.
                if (!condOk)
                {
                    int cfc = (int)_preview.condition;
                    _condFails.TryGetValue(cfc, out var cfp); _condFails[cfc] = cfp + 1;
                    _condFailsCluster.TryGetValue(cfc, out var cfpc); _condFailsCluster[cfc] = cfpc + 1;
                    if (_diagVerbose) BlueprintOffsetPlugin.LogToolbox($"[摆放失败] mode={_commitMode} 罩点={c.Reach.Length} cond={cfc} pos={c.Pos} yawRot={c.Rot.eulerAngles.y:F0}");
                    return false;
                }
                // The vein ids returned by the native check are kept only if they are in range,
                // live in the pool, of the candidate's type and not repeated. Fewer than
                // MinCoverage such veins rejects the placement before any item is taken.
                var veinPool = _factory.veinPool;
                var realParams = new List<int>(c.Reach.Length);
                var seenReal = new HashSet<int>();
                for (int i = 0; i < _preview.paramCount && i < _preview.parameters.Length; i++)
                {
                    int id = _preview.parameters[i];
                    if (id <= 0 || id >= veinPool.Length) continue;
                    var vein = veinPool[id];
                    if (vein.id != id || vein.type != c.Type) continue;   // 混型 → 不计
                    if (!seenReal.Add(id)) continue;
                    realParams.Add(id);
                }
                if (realParams.Count < MinCoverage) return false;
                bool fromInv = false;
                int inc = 0;
                // An item is taken from the hand first and otherwise from the tail of the
                // inventory. If neither gives one, or the item is locked, the prebuild is left as
                // an unbuilt ghost.
                if (!_ghostOnlyMiner)
                {
                    try
                    {
                        if (_player.inhandItemId == _item.ID && _player.inhandItemCount > 0
                            && _player.UseHandItems(1, ref inc) > 0) fromInv = true;
                    }
                    catch (Exception) { /* 失败则退为虚影 */ }
                    if (!fromInv && _player.package != null)
                    {
                        int itemId = _item.ID; int cnt = 1;
                        _player.package.TakeTailItems(ref itemId, ref cnt, ref inc, false);
                        fromInv = itemId != 0;   // 取到了物品 → 实体；否则虚影
                    }
                }
                var tempPrebuild = new PrebuildData();
                tempPrebuild.protoId = (short)_item.ID;
                tempPrebuild.modelIndex = (short)_desc.modelIndex;
                tempPrebuild.pos = c.Pos; tempPrebuild.pos2 = c.Pos;
                tempPrebuild.rot = c.Rot; tempPrebuild.rot2 = c.Rot;
                // The filter is the product of the first accepted vein, and all accepted veins
                // share the candidate's type.
                tempPrebuild.itemRequired = fromInv ? (short)0 : (short)1;  // 0 = 已消耗物品（实体）；1 = 虚影，待材料
                tempPrebuild.filterId = veinPool[realParams[0]].productId;

                // Accepted vein ids are written from ParamOffset onward, in the same layout
                // DoFindNodes reads for vein collectors.
                int psCount = ParamOffset + realParams.Count;
                if (psCount < ParamSettingsEnd) psCount = ParamSettingsEnd;
                tempPrebuild.InitParametersArray(psCount);
                for (int i = 0; i < realParams.Count; i++)
                    tempPrebuild.parameters[ParamOffset + i] = realParams[i];

                // 开采速度设定超过 100% 时写入额定功率 / pilerIdx 标记 / 开采速度
                int pct = GiantMinerPlacerFeature.ClampMiningSpeedPct();
                // The speed slots are written only when the setting is above 100% and the default
                // energy fits in an int. For example 150% stores 15000 in slot 329.
                if (pct > 100)
                {
                    long defaultE = _desc.workEnergyPerTick;
                    if (defaultE > 0 && defaultE <= int.MaxValue)
                    {
                        tempPrebuild.parameters[ParamSlotEnergy] = (int)defaultE;
                        tempPrebuild.parameters[ParamSlotPiler] = -1;
                        tempPrebuild.parameters[ParamSlotSpeed] = pct * 100;
                    }
                }

                // A result of 0 means no prebuild was created. An item taken from the player is
                // then put back into the inventory.
                int newPrebuildId = _factory.AddPrebuildDataWithComponents(tempPrebuild);
                if (newPrebuildId == 0)
                {
                    if (fromInv) _player.TryAddItemToPackage(_item.ID, 1, 0, true, 0, false);  // 退还
                    return false;
                }
                // Only the veins the native check actually covered are marked, and they affect the
                // scores of all later clusters.
                for (int i = 0; i < realParams.Count; i++)
                    if (_veinIndexById.TryGetValue(realParams[i], out var ridx) && !_coveredGlobal[ridx])
                    { _coveredGlobal[ridx] = true; _coveredTotal++; }
                if (_diagVerbose)
                    BlueprintOffsetPlugin.LogToolbox(string.Format("[摆放成功] mode={0} 理论罩点={1} 实际落地矿点={2} {3} pos={4}", _commitMode, c.Reach.Length, realParams.Count, fromInv ? "实体" : "虚影(待材料)", c.Pos));
                return true;
            }
            finally
            {
                // Always runs, including the early returns inside the try. It also restores buried
                // veins, so each placement attempt leaves the vein pool as it was.
                cmd.test = testSave;
                model.cursorState = saveState;
                model.cursorText = saveText;
                GmpCompat.SetCursorIndex(savedCursor);
                RestoreBuriedVeins();
            }
        }

        // 把矿点的碰撞体链注册进近场碰撞表（已存在则重新激活）
        private void InjectVeinColliders(int nodeIdx)
        {
            // Follows the vein's collider link chain for at most 16 links. Missing entries are
            // added to the near collider table and existing ones are set live.
            var nlogic = _planet.physics.nearColliderLogic;
            int vcid = _factory.veinPool[_nodes[nodeIdx].Id].colliderId;
            int g = 0;
            while (vcid > 0 && g++ < 16)
            {
                var vcd = _planet.physics.GetColliderData(vcid);
                var colliderObjs = GmpCompat.GetColliderObjs(nlogic);
                if (colliderObjs != null)
                {
                    ColliderObject existing;
                    if (!colliderObjs.TryGetValue(vcid, out existing))
                        colliderObjs[vcid] = new ColliderObject(vcid, vcd);
                    else
                        existing.live = true;
                }
                vcid = vcd.link;
            }
        }

        // 摆放前掩埋：把扇形内「其他类型」矿脉移到地下，避免被原生校验收录
        private void BuryIfNeeded(int idx)
        {
            // Each pool entry is buried at most once until the next restore. Its original position
            // is saved before the move.
            if (_buriedNow.Contains(idx)) return;
            var v = _factory.veinPool[_nodes[idx].Id];
            _buriedOrigin[idx] = v.pos;
            _buriedNow.Add(idx);
            _buriedPending.Add(idx);
            // The vein is moved straight down along its own direction to BuryDepth below the
            // planet radius.
            Vector3 deep = v.pos.normalized * (_realRadius - BuryDepth);
            MoveVein(idx, v.pos, deep);
            _buryCount++; _buryCluster++;
        }

        // 还原：把掩埋的矿脉恢复到原位
        private void RestoreBuriedVeins()
        {
            // Each pending vein is moved from its current pool position back to the saved one.
            // Planet colliders are marked dirty and transforms synced once for the whole batch.
            for (int i = 0; i < _buriedPending.Count; i++)
            {
                int idx = _buriedPending[i];
                Vector3 orig;
                if (_buriedOrigin.TryGetValue(idx, out orig))
                    MoveVein(idx, _factory.veinPool[_nodes[idx].Id].pos, orig);
            }
            if (_buriedPending.Count > 0)
            {
                _planet.physics.SetPlanetPhysicsColliderDirty();
                Physics.SyncTransforms();
            }
            _buriedPending.Clear();
            _buriedNow.Clear();
            _buriedOrigin.Clear();
        }

        // 把一条矿脉移到新位置：同步刷新其碰撞体链与显示模型
        private void MoveVein(int idx, Vector3 oldPos, Vector3 newPos)
        {
            // Moves the vein's colliders, pool position and model to newPos. Burying and restoring
            // both use this method.
            int id = _nodes[idx].Id;
            var physics = _planet.physics;
            float alt = newPos.magnitude;
            int cid = _factory.veinPool[id].colliderId;
            int g = 0;
            while (cid > 0 && g++ < 16)
            {
                var d = physics.GetColliderData(cid);
                // Each collider keeps its own direction and is placed 0.4 m above the new height.
                Vector3 cNew = d.pos.normalized * (alt + 0.4f);
                // The upper bits of the collider id pick the chunk and the low 20 bits index the
                // collider pool in that chunk. Out-of-range values are skipped.
                int chunkI = cid >> 20, storeI = cid & 0xFFFFF;
                var chunks = physics.colChunks;
                if (chunkI >= 0 && chunkI < chunks.Length)
                {
                    var arr = chunks[chunkI].colliderPool;
                    if (storeI >= 0 && storeI < arr.Length) arr[storeI].pos = cNew;
                }
                cid = d.link;
            }
            _factory.veinPool[id].pos = newPos;
            // The model is redrawn only when the vein moved more than 0.1 m.
            if ((newPos - oldPos).sqrMagnitude > 0.01f)
            {
                var rot = Maths.SphericalRotation(newPos, 0f);
                GameMain.gpuiManager.AlterModel(_factory.veinPool[id].modelIndex,
                    _factory.veinPool[id].modelId, id, newPos, rot, false);
            }
            physics.SetPlanetPhysicsColliderDirty();
        }

        // ---------------- 几何初始化 ----------------
        private void InitBuildGeometry()
        {
            // Collects the miner's active build boxes and derives the radius used for broadphase
            // and collider activation. The half-diagonal is taken from the single build collider's
            // x and z extents when that collider is set.
            var cols = _desc.buildColliders;
            var list = new List<GmpBox>(cols != null ? cols.Length : 0);
            float maxR = 0f;
            var bcc = _desc.buildCollider;
            if (bcc.idType != 0)
                _halfDiagonal = Mathf.Sqrt(bcc.ext.x * bcc.ext.x + bcc.ext.z * bcc.ext.z);
            if (cols != null)
                for (int i = 0; i < cols.Length; i++)
                {
                    var cd = cols[i];
                    if (cd.idType == 0) continue;
                    var box = GmpBox.FromColliderData(cd);
                    list.Add(box);
                    // A box's reach from the pose origin is bounded by its centre distance plus
                    // its half-extent length.
                    float r = box.Center.magnitude + box.Ext.magnitude;
                    if (r > maxR) maxR = r;
                }
            _buildBoxes = list.ToArray();
            _footprintRadius = Mathf.Max(maxR, 1f);
            _landPoints = _desc.landPoints;
            if (_landPoints == null || _landPoints.Length == 0) _landPoints = new[] { Vector3.zero };
            _landOffset = _desc.landOffset;
        }

        /// <summary>
        /// Marks every item whose prefab is an ejector, then records the positions of all entities
        /// of those items on this factory.
        /// </summary>
        private void InitProtectors()
        {
            // 记录星球上所有电磁弹射器的位置，其周边为保护区
            var protoIds = new HashSet<int>();
            foreach (var item in LDB.items.dataArray)
                if (item != null && item.prefabDesc != null && item.prefabDesc.isEjector) protoIds.Add(item.ID);
            var entP = _factory.entityPool;
            for (int i = 1; i < entP.Length; i++)
                if (entP[i].protoId > 0 && protoIds.Contains(entP[i].protoId))
                    _ejectors.Add(entP[i].pos);
        }

        /// <summary>
        /// Does nothing without a station item. Otherwise it builds the same box, footprint and
        /// land-point caches as for the miner, and DoPlaceStations and TryPlaceStation use them.
        /// </summary>
        private void InitStationGeometry()
        {
            if (_stationItem == null || _stationDesc == null) return;
            var cols = _stationDesc.buildColliders;
            var list = new List<GmpBox>(cols != null ? cols.Length : 0);
            float maxR = 0f;
            if (cols != null)
                for (int i = 0; i < cols.Length; i++)
                {
                    var cd = cols[i];
                    if (cd.idType == 0) continue;
                    var box = GmpBox.FromColliderData(cd);
                    list.Add(box);
                    float r = box.Center.magnitude + box.Ext.magnitude;
                    if (r > maxR) maxR = r;
                }
            _stationBoxes = list.ToArray();
            _stationFootprint = Mathf.Max(maxR, 1f);
            _stationLandPoints = _stationDesc.landPoints;
            if (_stationLandPoints == null || _stationLandPoints.Length == 0) _stationLandPoints = new[] { Vector3.zero };
            _stationLandOffset = _stationDesc.landOffset;
        }

        // ---------------- 卫星配电站 ----------------
        private GmpBox[] _stationBoxes;
        /// <summary>
        /// Bounding radius of the station boxes, at least 1 m, plus 16 m as the collider activation
        /// radius.
        /// </summary>
        private float _stationFootprint;
        private Vector3[] _stationLandPoints;
        private float _stationLandOffset;
        private const int StationYawCount = 24;
        private const float StationDistStep = 3f;
        private const float StationDistMax = 9f;
        private const int StationProbesPerCall = 16;
        /// <summary>
        /// _stationIdx points into _placedPos, and _stationTry counts tries for that miner.
        /// _stationYawHint keeps the last successful yaw, so the next miner starts its tries there.
        /// </summary>
        private int _stationIdx, _stationTry, _stationYawHint;
        private int _stationPlaced, _stationFailed;
        /// <summary>
        /// Each miner may be flattened under at most once. The flag resets when the job moves to
        /// the next miner.
        /// </summary>
        private bool _stationFlattened;
        /// <summary>
        /// Calls left to skip after flattening, so the terrain and physics refresh before the next
        /// tries.
        /// </summary>
        private int _stationFlatWait;
        private readonly List<Vector3> _stationDonePos = new List<Vector3>(64);
        private readonly List<Pose> _stationDonePoses = new List<Pose>(64);
        /// <summary>
        /// Station positions used by BuildGridWaypoints. Index 0 is the root of the spanning tree.
        /// </summary>
        private readonly List<Vector3> _stationPosList = new List<Vector3>(64);

        /// <summary>
        /// Works through placed miners in order, at most StationProbesPerCall tries per call. A
        /// miner ends on the first success, or after all yaws fail and one flattening attempt has
        /// been made.
        /// </summary>
        private void DoPlaceStations()
        {
            if (_cancelled) { Finish(); return; }
            // Returning here skips the tool setup as well, so nothing is checked until the wait
            // has run out.
            if (_stationFlatWait > 0) { _stationFlatWait--; return; }  // 铺地基后等待地形/物理刷新
            if (!_toolReady) InitTool();
            if (_tool.handItem != _stationItem) { _tool.handItem = _stationItem; _tool.handPrefabDesc = _stationDesc; }
            float distMax = StationDistMax;
            // The distance grows with the station's power cover radius. Cover 20 gives 18.5 m, and
            // any cover above 22.5 gives 21 m. A cover of 9 or less keeps 9 m.
            if (_stationDesc != null && _stationDesc.powerCoverRadius > distMax)
                distMax = Mathf.Min(21f, _stationDesc.powerCoverRadius - 1.5f);   // 距离随供电覆盖半径放大，上限 21m
            // Only one distance is tried, so each miner gets 24 tries at most.
            int dists = 1;
            int total = StationYawCount * dists;
            int probed = 0;
            while (_stationIdx < _placedPos.Count && probed < StationProbesPerCall)
            {
                var mpos = _placedPos[_stationIdx];
                // Tries wrap around the 24 yaws starting from the hint. With hint 20, the fifth
                // try uses yaw 0.
                int yaw = (_stationYawHint + _stationTry) % StationYawCount;
                float dist = distMax;
                var pSpot = StationSpot(mpos, yaw * (360f / StationYawCount), dist);
                bool ok = TryPlaceStation(pSpot);
                probed++;
                _stationTry++;
                if (ok || _stationTry >= total)
                {
                    if (ok)
                    {
                        _stationPlaced++;
                        _stationYawHint = yaw;
                        _stationDonePos.Add(pSpot);
                        _stationDonePoses.Add(new Pose(pSpot, Maths.SphericalRotation(pSpot, 0f)));
                        _stationPosList.Add(pSpot);   // 供电网中继使用
                    }
                    else
                    {
                        // 所有方位都失败：先尝试铺一次地基，再重试该台
                        if (!_stationFlattened && TryFlattenUnderStation(mpos, distMax))
                        {
                            // After a successful flatten, the tries restart at 0 for the same
                            // miner and the next two calls are skipped.
                            _stationFlattened = true;
                            _stationTry = 0;
                            _stationFlatWait = 2;   // 等 2 帧刷新
                            return;
                        }
                        _stationFailed++;
                        BlueprintOffsetPlugin.LogToolbox($"[配电站] 矿机#{_stationIdx} pos={mpos} 周边 {distMax:F1}m 环无可用位置（铺地基后仍失败/无法铺/矿脉占位），该台跳过");
                    }
                    _stationIdx++;
                    _stationTry = 0;
                    _stationFlattened = false;
                }
            }
            if (_stationIdx >= _placedPos.Count)
            {
                // Relays are planned only when enabled and at least two stations were placed. A
                // single station has nothing to connect.
                if (_gridRelay && _stationPosList.Count > 1) { _phase = Phase.GridLink; _gridInit = false; }
                else Finish();
            }
        }

        /// <summary>
        /// Builds an east vector from world up and the radial direction, with a fallback near the
        /// poles. The point is moved by sin(yaw)·dist along east and cos(yaw)·dist along the north
        /// tangent, then rescaled to realRadius.
        /// </summary>
        private Vector3 StationSpot(Vector3 mpos, float yawDeg, float dist)
        {
            Vector3 dir = mpos.normalized;
            Vector3 east = Vector3.Cross(Vector3.up, dir).normalized;
            if (east.sqrMagnitude < 1e-6f)
                east = Vector3.Cross(dir, Vector3.right).normalized;
            float a = yawDeg * Mathf.Deg2Rad;
            // Because the result is rescaled to realRadius, the returned point always lies on the
            // reference sphere.
            Vector3 far = mpos + east * (Mathf.Sin(a) * dist) + Vector3.Cross(dir, east) * (Mathf.Cos(a) * dist);
            return far.normalized * _realRadius;
        }

        // ---------------- 电网中继 ----------------
        // 已摆配电站按球面弧长建最小生成树，超过连接距离（× GridMargin）的树边按步长插入中继航点，
        // 在航点附近摆放中继配电站，使各配电站连成一片电网
        private readonly bool _gridRelay;
        /// <summary>
        /// Relay spacing as a share of the station connect distance. A connect distance of 60 gives
        /// 51 m steps.
        /// </summary>
        private const float GridMargin = 0.85f;
        private const int GridProbesPerCall = 12;
        private bool _gridInit;
        private int _relayPlaced, _relayFailed;
        private List<Vector3> _gridWalk;              // 中继航点
        /// <summary>
        /// Each waypoint records the parent station of its tree edge. TryFlattenUnderRelay raises
        /// the ground there to that station's radius.
        /// </summary>
        private List<int> _gridWalkRef;               // 每个航点对应树边上父端配电站下标
        private int _gridWalkIdx, _gridTry;
        private bool _gridFlattened;
        private int _gridFlatWait;
        private int _gridFlatOk, _gridFlatNoSand, _gridFlatNoTech;

        /// <summary>
        /// Arc length between two unit directions, at realRadius. The dot product is clamped so
        /// rounding never passes a value outside [-1, 1] to Acos.
        /// </summary>
        private float ArcLen(Vector3 a, Vector3 b)
        {
            return Mathf.Acos(Mathf.Clamp(Vector3.Dot(a, b), -1f, 1f)) * _realRadius;
        }

        /// <summary>
        /// Prim's algorithm over all station pairs by arc length, quadratic in the station count.
        /// Every tree edge longer than one step is split into equal segments, and a waypoint is
        /// placed at each inner division.
        /// </summary>
        private void BuildGridWaypoints()
        {
            _gridWalk = new List<Vector3>();
            _gridWalkRef = new List<int>();
            int cnt = _stationPosList.Count;
            if (cnt < 2) return;
            // A connect distance of 0 or less, or a missing desc, falls back to 60 m.
            float connect = _stationDesc != null && _stationDesc.powerConnectDistance > 0f ? _stationDesc.powerConnectDistance : 60f;
            float step = connect * GridMargin;
            var dirs = new Vector3[cnt];
            for (int i = 0; i < cnt; i++) dirs[i] = _stationPosList[i].normalized;
            var inTree = new bool[cnt];
            var best = new float[cnt];
            var parent = new int[cnt];
            // Only the root starts at 0. Every other station joins the tree through its nearest
            // station already in it.
            for (int i = 0; i < cnt; i++) { best[i] = float.MaxValue; parent[i] = -1; }
            best[0] = 0f;
            for (int it = 0; it < cnt; it++)
            {
                int u = -1; float bu = float.MaxValue;
                for (int j = 0; j < cnt; j++)
                    if (!inTree[j] && best[j] < bu) { bu = best[j]; u = j; }
                if (u < 0) break;
                inTree[u] = true;
                for (int j = 0; j < cnt; j++)
                {
                    if (inTree[j]) continue;
                    float d = ArcLen(dirs[u], dirs[j]);
                    if (d < best[j]) { best[j] = d; parent[j] = u; }
                }
            }
            int longEdges = 0;
            for (int i = 1; i < cnt; i++)
            {
                if (parent[i] < 0) continue;
                float len = ArcLen(dirs[parent[i]], dirs[i]);
                if (len <= step) continue;
                // For example a 120 m edge with a 51 m step gives ceil(2.35) = 3 segments.
                // Waypoints are slerped at 1/3 and 2/3, about 40 m and 80 m from the parent.
                int segs = Mathf.CeilToInt(len / step);
                for (int s = 1; s < segs; s++)
                {
                    _gridWalk.Add(Vector3.Slerp(dirs[parent[i]], dirs[i], (float)s / segs) * _realRadius);
                    _gridWalkRef.Add(parent[i]);
                }
                longEdges++;
            }
            BlueprintOffsetPlugin.LogToolbox(string.Format("[电网中继] 配电站 {0} 座，连结距离 {1:F0}m（步长 {2:F0}m），超距树边 {3} 条 → 中继航点 {4} 个",
                _stationPosList.Count, connect, step, longEdges, _gridWalk.Count));
        }

        /// <summary>
        /// The waypoints are built on the first call. Each call then tries at most
        /// GridProbesPerCall spots, and a waypoint ends on success or after all tries plus one
        /// flattening attempt.
        /// </summary>
        private void DoGridLink()
        {
            if (_cancelled) { Finish(); return; }
            if (_gridFlatWait > 0) { _gridFlatWait--; return; }
            if (!_toolReady) InitTool();
            if (!_gridInit)
            {
                _gridInit = true;
                BuildGridWaypoints();
            }
            if (_gridWalk.Count == 0) { Finish(); return; }
            if (_tool.handItem != _stationItem) { _tool.handItem = _stationItem; _tool.handPrefabDesc = _stationDesc; }
            // The distance is 1.5·(t/24) m. For the first 24 tries it is 0, so StationSpot returns
            // the waypoint itself whatever the yaw.
            const int TriesPerWaypoint = 72;          // 0/1.5/3m 三档 × 24 方位
            int probed = 0;
            while (_gridWalkIdx < _gridWalk.Count && probed < GridProbesPerCall)
            {
                var wp = _gridWalk[_gridWalkIdx];
                int t = _gridTry;
                var spot = StationSpot(wp, (t % StationYawCount) * 15f, 1.5f * (t / StationYawCount));
                bool ok = TryPlaceStation(spot);
                probed++;
                _gridTry++;
                // A waypoint that still fails after flattening is skipped and counted. The log
                // notes that the chain may be broken there.
                if (ok || _gridTry >= TriesPerWaypoint)
                {
                    if (ok) _relayPlaced++;
                    else if (!_gridFlattened && TryFlattenUnderRelay(wp))
                    { _gridFlattened = true; _gridTry = 0; _gridFlatWait = 2; return; }
                    else { _relayFailed++; BlueprintOffsetPlugin.LogToolbox($"[电网中继] 航点#{_gridWalkIdx} pos={wp} 周边无可用位置（铺地基后仍失败/无法铺），该点跳过（链路可能断开）"); }
                    _gridWalkIdx++;
                    _gridTry = 0;
                    _gridFlattened = false;
                }
            }
            if (_gridWalkIdx >= _gridWalk.Count)
            {
                BlueprintOffsetPlugin.LogToolbox($"[电网中继] 完成: 中继={_relayPlaced} 失败={_relayFailed} 自动铺地基={_gridFlatOk} 沙土不足={_gridFlatNoSand} 未解锁={_gridFlatNoTech}（配电站建成时自动互相连结成全网）");
                Finish();
            }
        }

        // ---------------- 中继铺地基：在航点处垫到父端配电站的半径 ----------------
        private bool TryFlattenUnderRelay(Vector3 wp)
        {
            // Needs foundations unlocked. The waypoint's recorded parent station must still be a
            // valid index, and its distance from the planet centre becomes the pad height.
            if (!GameMain.data.history.foundationUnlocked) { _gridFlatNoTech++; return false; }
            if (_gridWalkRef == null || _gridWalkIdx >= _gridWalkRef.Count) return false;
            int ri = _gridWalkRef[_gridWalkIdx];
            if (ri < 0 || ri >= _stationPosList.Count) return false;
            return FlattenPadAt(wp, _stationPosList[ri].magnitude);
        }

        // ---------------- 配电站铺地基：在周边地形最高的方位铺垫块，垫到矿机半径 + 0.3（不低于海平面 + 0.4）----------------
        private bool TryFlattenUnderStation(Vector3 mpos, float distMax)
        {
            // Of the 24 candidate spots at distMax, the one with the highest modified terrain
            // height is chosen as the pad site.
            if (!GameMain.data.history.foundationUnlocked) { _gridFlatNoTech++; return false; }
            Vector3 bestDir = default;
            float bestH = float.MinValue;
            for (int i = 0; i < StationYawCount; i++)
            {
                var d = StationSpot(mpos, i * (360f / StationYawCount), distMax).normalized;
                float h = _planet.data.QueryModifiedHeight(d);
                if (h > bestH) { bestH = h; bestDir = d; }
            }
            // A best height of 0 or less rejects the flattening.
            if (bestH <= 0f) return false;
            // The pad goes 0.3 m above the miner's radius. With water at 200.5 and a miner at
            // 199.8, 200.1 is raised to 200.9.
            float targetR = mpos.magnitude + 0.3f;
            float waterH = _planet.waterHeight;       // 海平面
            if (waterH > 0f && targetR < waterH + 0.4f) targetR = waterH + 0.4f;
            bool okFlat = FlattenPadAt(bestDir, targetR);
            BlueprintOffsetPlugin.LogToolbox(string.Format("[垫块诊断] 矿机#{0} 地面={1:F2} 海平面={2:F2} 垫面={3:F2} 最高地形={4:F2} 方位={5:F2} 整地化={6} 结果={7}",
                _stationIdx, mpos.magnitude, waterH, targetR, bestH, bestDir, _planet.levelized, okFlat));
            return okFlat;
        }

        /// <summary>
        /// Point and index buffers for the reform snap, allocated once on first use with room for
        /// 256 entries.
        /// </summary>
        private Vector3[] _flattenPoints;
        private int[] _flattenIndices;
        private const int FlattenBrush = 10;
        private const float FlattenRadiusFactor = 0.990946f;

        /// <summary>
        /// Snaps a brush of size FlattenBrush at wp and moves the snapped centre to targetRadius.
        /// It flattens terrain only when the player has enough sand, takes that sand afterwards,
        /// and returns true on success.
        /// </summary>
        private bool FlattenPadAt(Vector3 wp, float targetRadius)
        {
            if (_flattenPoints == null)
            {
                _flattenPoints = new Vector3[256];
                _flattenIndices = new int[256];
            }
            var platform = _factory.platformSystem;
            platform.EnsureReformData();
            int rc;
            Vector3 center = default;
            // A count of 0 or less means no reform points, and no sand is taken.
            rc = _planet.aux.ReformSnap(wp, 1, FlattenBrush, 0, 0, _flattenPoints, _flattenIndices, platform, ref center);
            if (rc <= 0) return false;
            center = center.normalized * targetRadius;  // 垫到目标半径
            float radius = FlattenRadiusFactor * FlattenBrush;
            int costSand = 0, getSand = 0;
            _factory.ComputeFlattenTerrainReform(_flattenPoints, center, radius, rc, ref costSand, ref getSand, 3f, 1f);
            // The difference between the two counts from ComputeFlattenTerrainReform is compared
            // with the player's sand before any terrain changes.
            int need = costSand - getSand;
            if (need > 0 && _player.sandCount < need) { _gridFlatNoSand++; return false; }
            _factory.FlattenTerrainReform(center, radius, FlattenBrush, false, false, 3f);
            // Sand is taken only when the difference is positive.
            if (need > 0) _player.SetSandCount(_player.sandCount - need, ESandSource.None);
            _gridFlatOk++;
            return true;
        }

        /// <summary>
        /// Runs its own overlap tests against this job's placed miners and stations, then the
        /// ground rays, and only then the native check. The check and prebuild steps mirror
        /// TryPlace, but without burial, vein collider injection or collider relaxation.
        /// </summary>
        private bool TryPlaceStation(Vector3 p)
        {
            if (_tool.factory == null)
            {
                BlueprintOffsetPlugin.LogToolbox("[配电站跳过] BuildTool.factory 为空 pos=" + p);
                return false;
            }
            var rot = Maths.SphericalRotation(p, 0f);
            var pose = new Pose(p, rot);
            // Station boxes are bound to a pose facing the sphere's default orientation at p,
            // using yaw 0.
            var stationBound = new GmpBox[_stationBoxes.Length];
            for (int i = 0; i < stationBound.Length; i++) stationBound[i] = _stationBoxes[i].BindToPose(pose);
            // Placed miners and stations are all compared box against box, with no broadphase
            // step.
            for (int i = 0; i < _placedMinerPoses.Count; i++)
            {
                var mp = _placedMinerPoses[i];
                for (int k = 0; k < _buildBoxes.Length; k++)
                {
                    var mb = _buildBoxes[k].BindToPose(mp);
                    for (int j = 0; j < stationBound.Length; j++)
                        if (GmpGeometry.ObbObb(mb, stationBound[j])) return false;
                }
            }
            for (int i = 0; i < _stationDonePoses.Count; i++)
            {
                var op = _stationDonePoses[i];
                for (int k = 0; k < _stationBoxes.Length; k++)
                {
                    var ob = _stationBoxes[k].BindToPose(op);
                    for (int j = 0; j < stationBound.Length; j++)
                        if (GmpGeometry.ObbObb(ob, stationBound[j])) return false;
                }
            }
            // Every station contact point must pass the same ray test as the miner, using the
            // station's land offset.
            for (int i = 0; i < _stationLandPoints.Length; i++)
            {
                var pt = _stationLandPoints[i]; pt.y = 0;
                if (!LandPointOk(pose.position + pose.rotation * pt, _stationLandOffset)) return false;
            }
            var preview = _preview;
            preview.ResetAll();
            preview.item = _stationItem;
            preview.desc = _stationDesc;
            preview.lpos = p; preview.lrot = rot;
            preview.lpos2 = p; preview.lrot2 = rot;
            preview.condition = EBuildCondition.Ok;
            GmpCompat.SetTmpInhand(_tool, _stationItem.ID, 1);
            var cmd = _player.controller.cmd;
            var testSave = cmd.test;
            var model = _player.controller.actionBuild.model;
            int saveState = model.cursorState;
            string saveText = model.cursorText;
            int savedCursor = GmpCompat.GetCursorIndex();
            cmd.test = p;
            try
            {
                // Nearby colliders are activated and transforms synced before the check. An
                // exception is caught and counted as a failed spot.
                _planet.physics.nearColliderLogic.ActiveCollidersInArea(p, _stationFootprint + 16f);
                Physics.SyncTransforms();
                bool condOk;
                try { condOk = _tool.CheckBuildConditions() && _preview.condition == EBuildCondition.Ok && _preview.coverObjId == 0; }
                catch (Exception ex) { BlueprintOffsetPlugin.LogToolbox("[配电站检查异常] 单探测位跳过 pos=" + p + " : " + ex.Message); return false; }
                // 原生 NeedGround：若所有接地点地表都在水线之上则推翻该判定
                if (!condOk && _preview.condition == EBuildCondition.NeedGround
                    && GroundAboveSeaAll(rot, p))
                {
                    // Only a NeedGround failure can be overturned, and only when every contact
                    // point is above the water line.
                    BlueprintOffsetPlugin.LogToolbox($"[配电站] 矿机#{_stationIdx} 原生 NeedGround 被水线复核推翻，接受该位 pos={p}");
                    condOk = true;
                }
                if (!condOk)
                {
                    int cfc = (int)_preview.condition;
                    _condFails.TryGetValue(cfc, out int cfp); _condFails[cfc] = cfp + 1;
                    return false;
                }
                // The item is taken from hand first and then from the inventory, as for miners. A
                // locked station or no item gives a ghost prebuild.
                bool fromInv = false;
                int inc = 0;
                if (!_ghostOnlyStation)
                {
                    try
                    {
                        if (_player.inhandItemId == _stationItem.ID && _player.inhandItemCount > 0
                            && _player.UseHandItems(1, ref inc) > 0) fromInv = true;
                    }
                    catch (Exception) { }
                    if (!fromInv && _player.package != null)
                    {
                        int itemId = _stationItem.ID; int cnt = 1;
                        _player.package.TakeTailItems(ref itemId, ref cnt, ref inc, false);
                        fromInv = itemId != 0;
                    }
                }
                var tempPrebuild = new PrebuildData();
                tempPrebuild.protoId = (short)_stationItem.ID;
                tempPrebuild.modelIndex = (short)_stationDesc.modelIndex;
                tempPrebuild.pos = p; tempPrebuild.pos2 = p;
                tempPrebuild.rot = rot; tempPrebuild.rot2 = rot;
                tempPrebuild.itemRequired = fromInv ? (short)0 : (short)1;
                // A result of 0 means no prebuild was created, and an item taken from the player
                // is returned.
                if (_factory.AddPrebuildDataWithComponents(tempPrebuild) == 0)
                {
                    if (fromInv) _player.TryAddItemToPackage(_stationItem.ID, 1, 0, true, 0, false);
                    return false;
                }
                if (_diagVerbose) BlueprintOffsetPlugin.LogToolbox($"[配电站成功] {(fromInv ? "实体" : "虚影(待材料)") } pos={p}");
                return true;
            }
            finally
            {
                cmd.test = testSave;
                model.cursorState = saveState;
                model.cursorText = saveText;
                GmpCompat.SetCursorIndex(savedCursor);
            }
        }

        // ---------------- 诊断开关 ----------------
        private static readonly bool _diagVerbose = false;
        /// <summary>
        /// The native check is retried with build colliders shrunk to these fractions of their
        /// saved size.
        /// </summary>
        private static readonly float[] BcRelaxSteps = new float[] { 0.55f, 0.32f };  // 校验碰撞失败时逐档收紧 buildColliders.ext 的系数

        /// <summary>
        /// Does nothing on a second call. It releases the tool, restores buried veins, logs the
        /// diagnostics and the summary, and normalises mining speeds on the planet.
        /// </summary>
        private void Finish()
        {
            if (_finished) return;
            CleanupTool();
            RestoreBuriedVeins();
            var sb = new StringBuilder();
            for (int i = 0; i < _diag.Count; i++) sb.AppendLine("[诊断] " + _diag[i]);
            if (_condFails.Count > 0)
            {
                sb.Append("[诊断] 原生验证失败 condition 分布: ");
                bool first = true;
                foreach (var kv in _condFails) { if (!first) sb.Append(", "); sb.Append(kv.Key).Append("×").Append(kv.Value); first = false; }
            }
            if (sb.Length > 0) BlueprintOffsetPlugin.LogToolbox("[大矿机全球自动摆放]\n" + sb.ToString());
            BlueprintOffsetPlugin.LogToolbox($"[大矿机全球自动摆放] 完成: 矿点总数={_nodes.Count} 摆放={_placed}(其中兜底轮 {_fallbackPlaced}) 失败={_failed} 覆盖矿点={_coveredTotal} 簇数={_worksets.Count}(已覆盖跳过={_skipCovered}) 总耗时={_sw.ElapsedMilliseconds}ms 掩埋混型点={_buryCount} 卫星配电站: 成功={_stationPlaced} 失败={_stationFailed} 电网中继: 成功={_relayPlaced} 失败={_relayFailed} 自动铺地基: 成功={_gridFlatOk} 沙土不足={_gridFlatNoSand} 未解锁={_gridFlatNoTech}");
            // An earlier message, such as "no veins", is kept. Otherwise the placed count, then
            // cancellation, then "no spot" decides the text.
            if (_result == null)
            {
                if (_placed > 0)
                {
                    _result = L10n.T("已摆放 " + _placed + " 台大型采矿机，覆盖 " + _coveredTotal + " 个矿点", "Placed " + _placed + " giant miner(s), covering " + _coveredTotal + " vein point(s)");
                    if (_stationPlaced > 0) _result += L10n.T("，配套 " + _stationPlaced + " 座卫星配电站", ", plus " + _stationPlaced + " satellite substation(s)");
                    if (_relayPlaced > 0) _result += L10n.T("，电网补 " + _relayPlaced + " 座中继配电站", ", grid relay: " + _relayPlaced + " more substation(s)");
                    if (_failed > 0) _result += L10n.T("（另有 " + _failed + " 个位置未通过原生验证）", " (" + _failed + " spot(s) failed vanilla validation)");
                }
                else if (_cancelled) { _result = L10n.T("大矿机布局已取消", "Giant miner layout cancelled"); }
                else { _result = L10n.T("未找到可摆放大型采矿机的位置（每台需覆盖≥3 个矿点，且不与建筑/地形冲突）", "No valid spot for a giant miner (each needs ≥3 vein points, clear of buildings/terrain)"); }
            }
            // Runs every time the job finishes through this method, cancellations included.
            GiantMinerPlacerFeature.NormalizeMiningSpeeds(_planet);
            _finished = true;
        }

        // 还原建造范围并释放临时建造工具
        private void CleanupTool()
        {
            // Each step is guarded on its own, so a failed restore of the build area does not stop
            // the tool from being freed.
            if (!_toolReady) return;
            try
            {
                if (_savedBuildArea >= 0f)
                    _player.mecha.buildArea = _savedBuildArea;
            }
            catch (Exception) { /* best-effort */ }
            try { _tool._Free(); } catch (Exception) { /* best-effort */ }
            _toolReady = false;
        }

        // ---------------- 内部数据类型 ----------------
        private sealed class VeinNode
        {
            /// <summary>
            /// Id is the vein pool id. Pos is the world position read from the pool, and SPos is
            /// that direction scaled to Scale for fan tests.
            /// </summary>
            public int Id;
            public EVeinType Type;
            public int GroupIndex;
            public Vector3 Pos;
            public Vector3 SPos;
        }

        /// <summary>
        /// One cluster of same-type veins with its tangent frame, its margin-padded bounding box in
        /// that frame and its search radius. Nodes holds _nodes indices.
        /// </summary>
        private sealed class Workset
        {
            public EVeinType Type;
            public int GroupId;
            public List<int> Nodes;
            public Vector3 Center;
            public Vector3 Right;
            public Vector3 Forward;
            public float MinX;
            public float MaxX;
            public float MinY;
            public float MaxY;
            public float Radius;
        }

        /// <summary>
        /// A pose that passed every pre-check. Reach holds the _nodes indices of same-type veins in
        /// its fan, and Buried holds other-type veins to bury before the check, or null.
        /// </summary>
        private sealed class Candidate
        {
            public Vector3 Pos;
            public Quaternion Rot;
            public EVeinType Type;
            public int[] Reach;
            public float Jitter;
            public List<int> Buried;
        }

        /// <summary>
        /// Advance runs these phases in order. ClusterGather to ClusterCommit repeat for each
        /// workset, and PlaceStations and GridLink are optional.
        /// </summary>
        private enum Phase
        {
            FindNodes,
            MakeWorksets,
            ClusterGather,
            ClusterEnumerate,
            ClusterSolve,
            ClusterCommit,
            PlaceStations,
            GridLink,
        }

        /// <summary>
        /// A pose request in the workset's local frame: metres along Right and Forward from the
        /// centre, and a yaw in whole degrees from Forward.
        /// </summary>
        private struct ProbeReq
        {
            public float X;
            public float Y;
            public int Yaw;
        }
    }
}
