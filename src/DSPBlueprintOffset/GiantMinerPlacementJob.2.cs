/*
 * Plans and places giant vein miners over a planet's solid ore using a state machine that runs one
 * bounded step per Advance call. It collects vein nodes and groups them into clusters. For each
 * cluster it enumerates candidate poses in batches and scores them greedily over several passes.
 * It then commits at most one miner through the game's own build validation into prebuild data,
 * and can afterwards add a substation beside each placed miner. The phase methods share the
 * cluster cursor, the probe arrays and the claimed/covered flags, so BeginCluster and NextCluster
 * reset the per-cluster state. Other-type vein points inside a chosen fan are moved underground
 * only while one validation runs, and are moved back after it and again on abort, error or finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace DSPBlueprintOffset
{
    // 矿脉大型采矿机全球自动摆放的跨帧状态机 + 摆放后卫星配电站铺设。
    // 每帧耗时有上限、可中止（离开星球/Cancel），最终放行由原生验证决定。
    internal sealed class GiantMinerPlacementJob
    {
        /// <summary>
        /// Read by RunProbeBatch and DoClusterSolve; when false, both probing and scoring run on
        /// the calling thread.
        /// </summary>
        internal static bool ParallelEnable = true; // 纯数学可并行化阶段的全局开关
        private static bool _parallelPhysics = true; // 并发 Physics.Raycast 是否可用；失败 → 永久串行回退
        private const int ParamOffset = 2048; // 新建造的大矿机矿脉数据从 2048 槽起存
        private const int MinCoverage = 3; // 单台大矿机最少覆盖矿点数
        private const float Scale = 200f; // 归一化球半径
        /// <summary>
        /// FanF and FanS are the half-length along the machine's facing and the half-width of the
        /// fan rectangle, and FanMax2 is its squared radius limit. InFan tests them on the
        /// 200-radius normalized sphere, so they do not change with the planet's real radius.
        /// </summary>
        private const float FanF = 7.75f;
        private const float FanS = 6.25f;
        private const float FanMax2 = 100f;
        private const float CenterBack = 10f; // 机体中心在前缘之后
        private const float QueryRadius = 18f;   // 落地/障碍探测半径
        private const float Eps = 0.001f;
        /// <summary>
        /// 24 yaw steps of 15° cover a full turn; the grid, the centre-first probes and the station
        /// search all use this spacing.
        /// </summary>
        private const int YawCount = 24;
        private const int YawStep = 15;
        /// <summary>
        /// Pass 0 scores without jitter and passes 1 to 23 multiply each score by its candidate's
        /// Jitter, so some lower-ranked poses can win a pass.
        /// </summary>
        private const int MaxPasses = 24;
        private const int EnumPerCall = 512;     // 评分/枚举子批大小
        /// <summary>
        /// Counts loop iterations, not candidates: each iteration either scores a chunk of up to
        /// EnumPerCall candidates or closes a pass.
        /// </summary>
        private const int SolvePerCall = 4096;   // 单帧挑位总预算
        /// <summary>
        /// At most three candidates are visited per Advance call in ClusterCommit, because each
        /// TryPlace runs the full native validation.
        /// </summary>
        private const int CommitPerCall = 3;
        /// <summary>
        /// Caps grid cells × YawCount in InitGrid; the 24 centre-first probes and three
        /// node-aligned probes per node come on top of this cap.
        /// </summary>
        private const int MaxCandidatesPerCluster = 6000;
        /// <summary>
        /// 900 is 30 m squared: loose same-type nodes closer than 30 m are joined into one
        /// pseudo-cluster.
        /// </summary>
        private const float ClusterLinkDist2 = 900f;
        private const int MaxWorksetNodes = 128;     // 簇作业节点上限
        private const int MaxClusterObstacles = 8192; // 簇障碍上限

        /// <summary>
        /// Advance dispatches on this value; Gather through Commit repeat once per workset before
        /// PlaceStations or Finish.
        /// </summary>
        private enum Phase
        {
            FindNodes,        // 收集固体矿脉节点 + 标记既有矿机/大矿机已覆盖
            MakeWorksets,     // 按组/类型成簇并切片
            ClusterGather,    // 簇内候选与障碍收集（跨帧）
            ClusterEnumerate, // 簇内候选快扫枚举（跨帧）
            ClusterSolve,     // 簇内贪心挑位
            ClusterCommit,    // 簇内逐台摆放
            PlaceStations,    // 卫星阶段：按已摆矿机位置枚举卫星位并放站（站用完则静默跳过）
        }

        /// <summary>
        /// A node's index in _nodes, not its Id, is the "global node index" used by the
        /// claimed/covered arrays, Reach and the buried sets; Id is the veinPool slot.
        /// </summary>
        private sealed class VeinNode
        {
            public int Id;
            public EVeinType Type;
            public int GroupIndex;
            public Vector3 Pos;   // 世界球心（星球 transform 内坐标）
            public Vector3 SPos;  // 归一化球半径 200
        }

        /// <summary>
        /// Center is the centroid projected to the surface, Right/Forward span its tangent plane,
        /// and the Min/Max bounds are node extents in that plane already widened by the margin from
        /// DoMakeWorksets.
        /// </summary>
        private sealed class Workset
        {
            public EVeinType Type;
            public int GroupId;
            public List<int> Nodes;
            public Vector3 Center;
            public Vector3 Right;
            public Vector3 Forward;
            public float MinX, MaxX, MinY, MaxY;
            public float Radius;
        }

        /// <summary>
        /// Reach lists the same-type cluster nodes inside this pose's fan; Buried is null when no
        /// other-type point has to be pushed down first.
        /// </summary>
        private sealed class Candidate
        {
            public Vector3 Pos;
            public Quaternion Rot;
            public EVeinType Type;
            public int[] Reach;   // 全局节点索引
            public float Jitter;  // pass1 的随机打散因子
            public List<int> Buried; // 待压住的他型矿点全局索引
        }

        /// <summary>
        /// X and Y are tangent-plane offsets from the workset Center along Right and Forward, and
        /// Yaw is in whole degrees.
        /// </summary>
        private struct ProbeReq { public float X, Y; public int Yaw; }

        /// <summary>
        /// Each factor scales the original collider extents, not the previous ones, so the second
        /// retry uses 0.32 of the original size.
        /// </summary>
        private static readonly float[] BcRelaxSteps = { 0.55f, 0.32f }; // 违例压缩档（原生验证仍是唯一放行判据）

        // —— 入参 / 公共状态 ————————————————————————————————
        private readonly Player _player;
        private readonly PlanetData _planet;
        private readonly PlanetFactory _factory;
        private readonly ItemProto _item;
        private readonly PrefabDesc _desc;
        private readonly ItemProto _stationItem;
        private readonly PrefabDesc _stationDesc;
        private readonly float _realRadius;
        private readonly float _kScale;
        /// <summary>
        /// When the item is not unlocked or there is no history, no item is ever taken and the
        /// prebuild is written with itemRequired = 1.
        /// </summary>
        private readonly bool _ghostOnlyMiner;
        private readonly bool _ghostOnlyStation;
        private Phase _phase;
        private bool _cancelled;
        private bool _finished;
        private string _result;

        // —— 阶段间持久数据 ————————————————————————————————
        private readonly List<VeinNode> _nodes = new List<VeinNode>(1024);
        /// <summary>
        /// Maps veinPool id to _nodes index; filled in DoFindNodes and used to turn vein ids from
        /// prebuild parameters back into node flags.
        /// </summary>
        private readonly Dictionary<int, int> _veinIndexById = new Dictionary<int, int>(1024);
        /// <summary>
        /// Set only in DoFindNodes for veins already mined or held by an existing miner prebuild;
        /// ProbeMath never schedules a claimed other-type node for burying.
        /// </summary>
        private bool[] _claimed;
        /// <summary>
        /// Holds indices into the current cluster's _candidates that failed TryPlace, so the
        /// fallback round does not retry them; StartSolve clears it.
        /// </summary>
        private readonly HashSet<int> _failedCand = new HashSet<int>();
        /// <summary>
        /// Starts as a copy of the claims, and TryPlace then sets it for every vein a new miner
        /// actually bound; scoring, AddsCoverage and the cluster skip all read it.
        /// </summary>
        private bool[] _coveredGlobal;
        private const int MaxMinersPerCluster = 1; // 每簇最多摆机数
        private readonly List<Workset> _worksets = new List<Workset>(64);
        /// <summary>
        /// Ejector entity positions collected once in the constructor; Restricted rejects poses
        /// near any of them.
        /// </summary>
        private readonly List<Vector3> _ejectors = new List<Vector3>(16);
        private GmpBox[] _buildBoxes;
        /// <summary>
        /// _footprintRadius bounds all build boxes from the pose origin (at least 1) for the
        /// broadphase; _halfDiagonal comes from the main collider's x/z extents and widens the
        /// ejector keep-out.
        /// </summary>
        private float _footprintRadius;
        private float _halfDiagonal;
        /// <summary>
        /// Machine land points with a single origin point as default, and the landing tolerance
        /// passed to LandPointOk.
        /// </summary>
        private Vector3[] _landPoints;
        private float _landOffset;

        // —— 簇循环状态 ————————————————————————————————
        private int _clusterIdx;
        private Workset _ws;
        /// <summary>
        /// Squared gather radius of the current workset; both obstacle and other-type node
        /// collection compare squared distances from Center against it.
        /// </summary>
        private float _clusterR2;
        private readonly List<GmpBox> _clusterObstacles = new List<GmpBox>(256);
        /// <summary>
        /// Indices of other-type nodes within the cluster radius; they are not counted for
        /// coverage, only considered for burying.
        /// </summary>
        private readonly List<int> _clusterOthers = new List<int>(64);
        /// <summary>
        /// Vein type ids to collect; null collects every solid type.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _typeFilter;
        private int _scanI;
        private List<GmpBox> _planetObstacles; // 整星障碍缓存（所有簇共用一次过滤）
        /// <summary>
        /// Mean tangent-plane coordinates of the current cluster's nodes, set by InitGrid and used
        /// as the hub of the centre-first probes.
        /// </summary>
        private float _centerLx, _centerLy;
        /// <summary>
        /// Grid cell size and dimensions from InitGrid; _gridTotal is cells × YawCount and bounds
        /// _enumIdx.
        /// </summary>
        private float _dw, _dh;
        private int _gridCols, _gridRows, _gridTotal;
        private int _enumIdx;
        private int _centEnumIdx;     // 簇心优先子阶段的扫描游标（前 24 个）
        private int _nodeEnumIdx;     // 节点对齐子阶段的扫描游标
        private int _nodeCur = -1;    // 当前对齐的节点（-1=空闲）
        private int _nodeK;           // 当前节点的 yaw 步计数（0/1/2=-30/0/+30）
        /// <summary>
        /// The probe arrays form one slot per batch item: ProbeMath writes slot i, possibly on a
        /// worker thread, and RunProbeBatch reads the slots back on the calling thread after the
        /// batch completes.
        /// </summary>
        private readonly ProbeReq[] _probeReq = new ProbeReq[EnumPerCall];
        private readonly byte[] _probeVerdict = new byte[EnumPerCall];
        // 0 候选 / 1 扇形<3 / 2 禁建区 / 3 障碍 / 4 地形无实体 / 5 需主线程地面点测试
        private readonly Vector3[] _probePos = new Vector3[EnumPerCall];
        private readonly Quaternion[] _probeRot = new Quaternion[EnumPerCall];
        private readonly int[][] _probeReach = new int[EnumPerCall][];
        private readonly List<int>[] _probeBuried = new List<int>[EnumPerCall];
        private readonly float[] _probeJitter = new float[EnumPerCall];
        private int _enumBatch = EnumPerCall >> 3; // 按上一批实测耗时动态调批量（初始 64）
        /// <summary>
        /// Set by any worker whose ProbeMath throws; RunProbeBatch then reruns the whole batch
        /// serially.
        /// </summary>
        private bool _physicsError;
        private readonly Stopwatch _callSw = new Stopwatch();
        /// <summary>
        /// _sw runs for the whole job and feeds the timing logs; _callSw times a single Advance
        /// call and the enumerate batch adaptation.
        /// </summary>
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        private readonly List<Candidate> _candidates = new List<Candidate>(4096);
        /// <summary>
        /// Holds at most one candidate index: the pass winner with the most uncovered nodes;
        /// _clusterBestUnique is that count, -1 before any pass.
        /// </summary>
        private int[] _clusterBestPicks;
        private int _clusterBestUnique = -1;

        // —— 摆放阶段共用的临时工具 ————————————————————————
        private BuildTool_Click _tool;
        /// <summary>
        /// One preview is reused for every miner and station check; it is the only entry in the
        /// tool's preview list.
        /// </summary>
        private BuildPreview _preview;
        private bool _toolReady;
        /// <summary>
        /// -1 means the build area was never saved, so CleanupTool leaves it alone.
        /// </summary>
        private float _savedBuildArea = -1f;

        private int _commitIdx;
        private int _commitMode; // 0=主选 1=兜底
        /// <summary>
        /// _fallbackPlaced and _placed are totals for the job, while _clusterPlaced, _clusterFailed
        /// and _fallbackCluster are reset per cluster.
        /// </summary>
        private int _fallbackIdx;
        private int _fallbackPlaced;
        private int _fallbackCluster;
        private int _placed;
        private int _coveredTotal;
        private int _failed;
        private int _clusterPlaced;
        private int _clusterFailed;
        private const bool _diagVerbose = false;
        /// <summary>
        /// _placedPos drives the station phase, one satellite search per entry; _placedMinerPoses
        /// keeps rotation too so stations can be tested against each miner's oriented boxes.
        /// </summary>
        private readonly List<Vector3> _placedPos = new List<Vector3>(64);
        /// <summary>
        /// _buriedNow blocks double burying, _buriedOrigin keeps each point's position before its
        /// first move, and _buriedPending lists what RestoreBuriedVeins must move back.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _buriedNow = new System.Collections.Generic.HashSet<int>();
        private readonly System.Collections.Generic.Dictionary<int, UnityEngine.Vector3> _buriedOrigin = new System.Collections.Generic.Dictionary<int, UnityEngine.Vector3>();
        private readonly System.Collections.Generic.List<int> _buriedPending = new System.Collections.Generic.List<int>();
        private readonly List<Pose> _placedMinerPoses = new List<Pose>(64);

        // ——【卫星配电站】——
        private GmpBox[] _stationBoxes;
        private float _stationFootprint;
        private Vector3[] _stationLandPoints;
        private float _stationLandOffset;
        private const int StationYawCount = 24;
        private const float StationDistStep = 3f;
        private const float StationDistMax = 9f;   // 卫星距机心的默认距离
        private const int StationProbesPerCall = 16;
        /// <summary>
        /// _stationIdx is the miner currently served, _stationTry counts yaw attempts for it, and
        /// _stationYawHint is the yaw that last succeeded, where the next miner starts.
        /// </summary>
        private int _stationIdx;
        private int _stationTry;
        private int _stationYawHint;
        private int _stationPlaced;
        private int _stationFailed;
        private readonly List<Vector3> _stationDonePos = new List<Vector3>(64);
        private readonly List<Pose> _stationDonePoses = new List<Pose>(64);

        // —— 诊断统计 ————————————————————————————————
        private int _rejFan, _rejMixed, _rejRestrict, _rejObstacle, _rejGround, _skipCovered;
        private readonly List<string> _diag = new List<string>(64);
        /// <summary>
        /// Counts of native build-condition failures by condition code, for the whole job and for
        /// the current cluster.
        /// </summary>
        private readonly Dictionary<int, int> _condFails = new Dictionary<int, int>(16);
        private readonly Dictionary<int, int> _condFailsCluster = new Dictionary<int, int>(16);
        /// <summary>
        /// A buried point is moved to realRadius − 50 along its own direction.
        /// </summary>
        private const float BuryDepth = 50f;
        private int _buryCount, _buryCluster;

        /// <summary>
        /// Formats the per-cluster failure counts as space-prefixed "code=count" pairs, e.g. code
        /// 34 failing twice gives " 34=2"; it returns an empty string when nothing failed.
        /// </summary>
        private string CondFailStr()
        {
            if (_condFailsCluster.Count == 0) { return ""; }
            var sb = new StringBuilder();
            foreach (KeyValuePair<int, int> kv in _condFailsCluster)
            {
                sb.Append(' ').Append(kv.Key).Append('=').Append(kv.Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only the first bury of a point records its origin, so repeated candidates in one
        /// validation still restore to the true surface position.
        /// </summary>
        private void BuryIfNeeded(int idx)
        {
            if (_buriedNow.Contains(idx)) { return; }
            var vein = _factory.veinPool[_nodes[idx].Id];
            _buriedOrigin[idx] = vein.pos;
            _buriedNow.Add(idx);
            _buriedPending.Add(idx);
            // 压住：移到碰撞范围之外的地心方向
            MoveVein(idx, vein.pos, vein.pos.normalized * (_realRadius - BuryDepth));
            _buryCount++;
            _buryCluster++;
        }
        /// <summary>
        /// Moves every pending point back to its recorded origin, then marks colliders dirty and
        /// syncs transforms once for the whole set before clearing all three bookkeeping
        /// collections.
        /// </summary>
        private void RestoreBuriedVeins()
        {
            if (_buriedPending.Count == 0) { return; }
            for (int i = 0; i < _buriedPending.Count; i++)
            {
                int idx = _buriedPending[i];
                Vector3 origin;
                if (!_buriedOrigin.TryGetValue(idx, out origin)) { continue; }
                MoveVein(idx, _factory.veinPool[_nodes[idx].Id].pos, origin);
            }
            _planet.physics.SetPlanetPhysicsColliderDirty();
            Physics.SyncTransforms();
            _buriedPending.Clear();
            _buriedNow.Clear();
            _buriedOrigin.Clear();
        }

        // 沿 VeinData.colliderId 链直接改写碰撞体缓存位置 + 模型 AlterModel 传送
        private void MoveVein(int idx, Vector3 oldPos, Vector3 newPos)
        {
            // Collider positions are rewritten in place in the physics chunk pools, and the vein
            // record and its rendered model are updated to match.
            int id = _nodes[idx].Id;
            var physics = _planet.physics;
            float r = newPos.magnitude;
            int cid = _factory.veinPool[id].colliderId;
            // Each linked collider keeps its own direction but is set 0.4 above the vein's new
            // radius.
            float t = r + 0.4f;
            // At most 16 links are followed, so a malformed chain cannot loop forever.
            int guard = 0;
            while (cid > 0 && guard++ < 16)
            {
                ColliderData col = physics.GetColliderData(cid);
                Vector3 np = col.pos.normalized * t;
                // A collider id packs the chunk in the bits above 20 and the pool index in the low
                // 20 bits; out-of-range pairs are skipped.
                int chunk = cid >> 20, mi = cid & 0xFFFFF;
                var chunks = physics.colChunks;
                if (chunk >= 0 && chunk < chunks.Length && mi >= 0 && mi < chunks[chunk].colliderPool.Length)
                {
                    chunks[chunk].colliderPool[mi].pos = np;
                }
                cid = col.link;
            }
            _factory.veinPool[id].pos = newPos;
            // The model is moved only for a shift above 0.1 m (squared 0.01).
            if ((newPos - oldPos).sqrMagnitude > 0.01f)
            {
                Quaternion to = Maths.SphericalRotation(newPos, 0f);
                GameMain.gpuiManager.AlterModel(_factory.veinPool[id].modelIndex, _factory.veinPool[id].modelId, id, newPos, to, false);
            }
            physics.SetPlanetPhysicsColliderDirty();
        }

        public bool IsFinished { get { return _finished; } }
        public string Result { get { return _result ?? string.Empty; } }
        /// <summary>
        /// True when at least one miner was placed; stations do not count.
        /// </summary>
        public bool PlacementSucceeded { get { return _placed > 0; } }

        /// <summary>
        /// Geometry for the machine, the ejector zones and the optional station is computed once
        /// here, so the build collider arrays must be readable when the job is created.
        /// </summary>
        public GiantMinerPlacementJob(Player player, PlanetData planet, ItemProto item,
            ItemProto stationItem = null, System.Collections.Generic.HashSet<int> typeFilter = null)
        {
            _player = player;
            _planet = planet;
            _factory = planet.factory;
            _item = item;
            _desc = item.prefabDesc;
            _stationItem = stationItem;
            _stationDesc = stationItem == null ? null : stationItem.prefabDesc;
            _typeFilter = typeFilter;
            GameHistoryData hist = GameMain.history;
            // Ghost-only is decided once at construction; unlocking the item later does not change
            // this job.
            _ghostOnlyMiner = hist == null || !hist.ItemUnlocked(item.ID);
            _ghostOnlyStation = stationItem != null && (hist == null || !hist.ItemUnlocked(stationItem.ID));
            _realRadius = planet.realRadius;
            // Scale / realRadius, e.g. 1 on a 200 m planet and 2 on a 100 m one; it is used only
            // for the workset margin.
            _kScale = Scale / _realRadius;
            InitBuildGeometry();
            InitProtectors();
            InitStationGeometry();
        }

        // 返回 true = 已完成（结果在 Result）
        public bool Advance()
        {
            // After finishing, further calls do no work and keep returning true.
            if (_finished) { return true; }
            try
            {
                // The phase is captured first so a change can be logged as a transition; a call
                // taking over 200 ms without a transition is logged as slow instead.
                Phase phaseBefore = _phase;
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
                    default: Finish(); break;
                }
                if (_phase != phaseBefore)
                {
                    BlueprintOffsetPlugin.LogToolbox(string.Format("[阶段] {0}→{1} @ {2}ms 簇{3}/{4}",
                        phaseBefore, _phase, _sw.ElapsedMilliseconds, _clusterIdx, _worksets.Count));
                }
                else if (_callSw.ElapsedMilliseconds > 200)
                {
                    BlueprintOffsetPlugin.LogToolbox(string.Format("[慢调用] {0} 耗时={1}ms 簇{2}/{3} gatherPhase={4} 候选={5} 障碍={6}",
                        phaseBefore, _callSw.ElapsedMilliseconds, _clusterIdx, _worksets.Count, _gatherPhase, _candidates.Count, _clusterObstacles.Count));
                }
            }
            catch (Exception ex)
            {
                // Any exception in a step ends the job: the temporary tool is released, buried
                // points are moved back and the error text becomes Result.
                BlueprintOffsetPlugin.LogToolbox("布局任务异常: " + ex);
                CleanupTool();
                RestoreBuriedVeins();
                _result = L10n.T("大矿机布局发生异常: ", "Giant miner layout error: ") + ex.Message;
                _finished = true;
            }
            return _finished;
        }

        /// <summary>
        /// Abort ends immediately in every phase and always sets the aborted text, replacing any
        /// result set earlier.
        /// </summary>
        internal void Abort()
        {
            if (_finished) { return; }
            _cancelled = true;
            CleanupTool();
            RestoreBuriedVeins();
            _result = L10n.T("大矿机布局已中止", "Giant miner layout aborted");
            _finished = true;
        }

        // —— 诊断只读访问器 ————————————————————————
        internal PlanetData Planet { get { return _planet; } }
        internal int ClusterIdx { get { return _clusterIdx; } }
        internal int WorksetCount { get { return _worksets == null ? 0 : _worksets.Count; } }
        internal int PlacedCount { get { return _placed; } }
        internal string PhaseName { get { return _phase.ToString(); } }
        /// <summary>
        /// Time spent on the current cluster since BeginCluster stamped it.
        /// </summary>
        internal long ClusterElapsedMs { get { return _sw.ElapsedMilliseconds - _clusterStartMs; } }

        /// <summary>
        /// Outside ClusterCommit the job finishes at once through Finish; during commit only the
        /// flag is set, and the next DoClusterCommit call sees it and finishes.
        /// </summary>
        public void Cancel()
        {
            if (_finished) { return; }
            _cancelled = true;
            if (_phase != Phase.ClusterCommit) { Finish(); }
        }

        // —— FindNodes：单遍收集 + 既有覆盖标记 ————————————
        private void DoFindNodes()
        {
            // Collection and claim marking share one pass over the pool, so _nodes order follows
            // veinPool order.
            VeinData[] pool = _factory.veinPool;
            // Points more than 40 below the nominal surface are not collected; this also keeps
            // points buried at realRadius − 50 by an earlier run out of the node list.
            float minDist = _realRadius - 40f; // 深埋地下的矿点不收集

            for (int i = 1; i < pool.Length; i++)
            {
                VeinData v = pool[i];
                // A slot whose id differs from its index is free; oil is skipped because only
                // solid veins are placed on.
                if (v.id != i || v.type == EVeinType.Oil)
                {
                    continue;
                }
                if (_typeFilter != null && !_typeFilter.Contains((int)v.type))
                {
                    continue; // 只收指定类型
                }
                if (v.pos.magnitude < minDist)
                {
                    continue;
                }
                var node = new VeinNode
                {
                    Id = i,
                    Type = v.type,
                    GroupIndex = v.groupIndex,
                    Pos = v.pos,
                    SPos = v.pos.normalized * Scale,
                };
                _veinIndexById[i] = _nodes.Count;
                _nodes.Add(node);
            }
            if (_nodes.Count == 0)
            {
                _result = L10n.T("当前星球没有可开采的固体矿脉", "No mineable solid veins on this planet");
                Finish();
                return;
            }
            // Both flag arrays are sized to _nodes and indexed by node index, not vein id.
            _claimed = new bool[_nodes.Count];
            _coveredGlobal = new bool[_nodes.Count];
            _coveredTotal = 0;

            // 既有物理覆盖（minerCount>0）标记「已覆盖」不参与重复摆放
            for (int i = 1; i < pool.Length; i++)
            {
                VeinData v = pool[i];
                int ni;
                if (v.id == i && v.minerCount > 0 && _veinIndexById.TryGetValue(i, out ni))
                {
                    _claimed[ni] = true;
                    _coveredGlobal[ni] = true;
                }
            }
            // 既有预建矿机（大矿机从 2048 槽起存矿脉）所占矿点同样标记
            PrebuildData[] preAll = _factory.prebuildPool;
            var prefabCache = new Dictionary<int, PrefabDesc>();
            var itemSel = LDB.items;
            for (int i = 1; i < preAll.Length; i++)
            {
                PrebuildData pre = preAll[i];
                if (pre.protoId <= 0 || pre.parameters == null)
                {
                    continue;
                }
                PrefabDesc pdesc;
                if (!prefabCache.TryGetValue(pre.protoId, out pdesc))
                {
                    ItemProto proto = itemSel.Select(pre.protoId);
                    pdesc = proto == null ? null : proto.prefabDesc;
                    prefabCache[pre.protoId] = pdesc;
                }
                if (pdesc == null || !pdesc.veinMiner)
                {
                    continue;
                }
                // Vein collectors keep their vein ids from slot ParamOffset on, other miners from
                // slot 0. If paramCount is below the offset, count is negative and nothing is
                // read.
                int offs = pdesc.isVeinCollector ? ParamOffset : 0;
                int count = pre.paramCount - offs;
                for (int j = 0; j < count; j++)
                {
                    if (offs + j >= pre.parameters.Length) { break; }
                    int vi = pre.parameters[offs + j];
                    int ni;
                    if (vi > 0 && _veinIndexById.TryGetValue(vi, out ni))
                    {
                        _claimed[ni] = true;
                        _coveredGlobal[ni] = true;
                    }
                }
            }
            _phase = Phase.MakeWorksets;
        }

        // —— MakeWorksets：按 groupIndex 成簇，无组矿点按类型与距离连通成簇 → 切片
        private void DoMakeWorksets()
        {
            VeinGroup[] groups = _factory.veinGroups;
            int groupLen = groups == null ? 0 : groups.Length;
            var byGroup = new Dictionary<int, List<int>>();
            var noGroup = new List<int>();
            for (int i = 0; i < _nodes.Count; i++)
            {
                // Group indices from 1 to groupLen − 1 form clusters directly; index 0 or
                // out-of-range nodes go to the loose list.
                int gi = _nodes[i].GroupIndex;
                if (gi >= 1 && gi < groupLen)
                {
                    List<int> cl;
                    if (!byGroup.TryGetValue(gi, out cl))
                    {
                        cl = new List<int>();
                        byGroup[gi] = cl;
                    }
                    cl.Add(i);
                }
                else
                {
                    noGroup.Add(i);
                }
            }
            // Margin covers CenterBack plus the fan radius scaled by _kScale plus 2, e.g. (10 +
            // 10) × 1 + 2 = 22 on a 200 m planet.
            float margin = (CenterBack + Mathf.Sqrt(FanMax2)) * _kScale + 2f;
            foreach (KeyValuePair<int, List<int>> kv in byGroup)
            {
                // A group takes the type of its first node, since all nodes of a group are filed
                // together.
                AddWorksetsSplit(kv.Value, _nodes[kv.Value[0]].Type, kv.Key, margin);
            }
            if (noGroup.Count > 0)
            {
                // 无组矿点按(类型,距离连通)聚成伪簇
                var byType = new Dictionary<EVeinType, List<int>>();
                for (int i = 0; i < noGroup.Count; i++)
                {
                    EVeinType tp = _nodes[noGroup[i]].Type;
                    List<int> cl;
                    if (!byType.TryGetValue(tp, out cl)) { cl = new List<int>(); byType[tp] = cl; }
                    cl.Add(noGroup[i]);
                }
                foreach (KeyValuePair<EVeinType, List<int>> kv in byType)
                {
                    List<int> pool = kv.Value;
                    int n = pool.Count;
                    int[] parent = new int[n];
                    for (int i = 0; i < n; i++) { parent[i] = i; }
                    // Union-find with path halving over indices into this type's pool list; pairs
                    // are compared all against all, so cost grows with the square of the loose
                    // count.
                    int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
                    for (int i = 0; i < n; i++)
                    {
                        for (int j = i + 1; j < n; j++)
                        {
                            if ((_nodes[pool[i]].Pos - _nodes[pool[j]].Pos).sqrMagnitude <= ClusterLinkDist2)
                            {
                                int ri = Find(i), rj = Find(j);
                                // The root of j's set is attached under the root of i's set;
                                // already-joined pairs are left alone.
                                if (ri != rj) { parent[rj] = ri; }
                            }
                        }
                    }
                    var comps = new Dictionary<int, List<int>>();
                    for (int i = 0; i < n; i++)
                    {
                        int r = Find(i);
                        List<int> cl;
                        if (!comps.TryGetValue(r, out cl)) { cl = new List<int>(); comps[r] = cl; }
                        cl.Add(pool[i]);
                    }
                    foreach (List<int> comp in comps.Values)
                    {
                        AddWorksetsSplit(comp, kv.Key, -1, margin);
                    }
                }
            }
            // 确定性簇顺序：节点多优先，保证"第 1 簇"是最大连通块
            _worksets.Sort((a, b) => b.Nodes.Count.CompareTo(a.Nodes.Count));
            _clusterIdx = 0;
            // -1 makes the first DoClusterGather call run BeginCluster.
            _gatherPhase = -1;
            // With no worksets the job finishes here and never enters the cluster phases.
            if (_worksets.Count == 0) { Finish(); return; }
            GiantMinerPlacerFeature.ShowTip("[GM] " + L10n.T("规划中 1/" + _worksets.Count + " 簇，已摆 0 台…",
                "Planning 1/" + _worksets.Count + " clusters, 0 placed…"));
            _phase = Phase.ClusterGather;
        }

        // 大簇切片：每片 ≤ MaxWorksetNodes 个矿点
        private void AddWorksetsSplit(List<int> cl, EVeinType type, int gid, float margin)
        {
            // Slices follow list order, e.g. 300 nodes give slices of 128, 128 and 44; a list of
            // 128 or fewer is used as is, without copying.
            for (int s = 0; s < cl.Count; s += MaxWorksetNodes)
            {
                int n = Math.Min(MaxWorksetNodes, cl.Count - s);
                AddWorkset(n == cl.Count ? cl : cl.GetRange(s, n), type, gid, margin);
            }
        }

        private void AddWorkset(List<int> cl, EVeinType type, int gid, float margin)
        {
            // The centroid direction is the sum of unit node directions. If they cancel out, for
            // example two opposite nodes, the first node's direction is used instead.
            Vector3 dir = Vector3.zero;
            float mr = 0f;
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            for (int k = 0; k < cl.Count; k++)
            {
                dir += _nodes[cl[k]].Pos.normalized;
            }
            Vector3 centroid = (dir.sqrMagnitude > 1e-8f ? dir.normalized : _nodes[cl[0]].Pos.normalized) * _realRadius;
            // The tangent frame comes from the game's surface rotation at the centroid, so Right
            // and Forward lie flat at Center.
            Quaternion rot = Maths.SphericalRotation(centroid, 0f);
            Vector3 right = rot * Vector3.right;
            Vector3 forward = rot * Vector3.forward;
            // Bounds and radius are measured from the surface centroid on straight-line offsets;
            // the radius then gains margin, QueryRadius and 4 m more to cover obstacles around the
            // fan.
            for (int k = 0; k < cl.Count; k++)
            {
                Vector3 d = _nodes[cl[k]].Pos - centroid;
                float x = Vector3.Dot(d, right);
                float y = Vector3.Dot(d, forward);
                if (x < minX) { minX = x; }
                if (x > maxX) { maxX = x; }
                if (y < minY) { minY = y; }
                if (y > maxY) { maxY = y; }
                float m = d.magnitude;
                if (m > mr) { mr = m; }
            }
            _worksets.Add(new Workset
            {
                Type = type,
                GroupId = gid,
                Nodes = cl,
                Center = centroid,
                Right = right,
                Forward = forward,
                MinX = minX - margin,
                MaxX = maxX + margin,
                MinY = minY - margin,
                MaxY = maxY + margin,
                Radius = mr + margin + QueryRadius + 4f,
            });
        }

        private long _clusterStartMs;

        // —— 簇初始化 ————————————————————————————————
        private void BeginCluster()
        {
            // Clears every per-cluster list and cursor; _gatherPhase 0 makes the same Advance call
            // continue straight into obstacle gathering.
            _clusterStartMs = _sw.ElapsedMilliseconds;
            _ws = _worksets[_clusterIdx];
            _clusterObstacles.Clear();
            _clusterOthers.Clear();
            _candidates.Clear();
            _clusterBestPicks = null;
            _clusterBestUnique = -1;
            _clusterR2 = _ws.Radius * _ws.Radius;
            // 退化输入（NaN/无穷半径）→ 按 50m 兜底
            if (float.IsNaN(_clusterR2) || float.IsInfinity(_clusterR2))
            {
                BlueprintOffsetPlugin.LogToolbox(string.Format("[异常簇] 簇{0} 半径异常 R={1} 矿点={2}（按 50m 兜底）",
                    _clusterIdx, _ws.Radius, _ws.Nodes.Count));
                _ws.Radius = 50f; _clusterR2 = 2500f;
            }
            BlueprintOffsetPlugin.LogToolbox(string.Format("[簇开始] #{0}/{1} 矿点={2} 半径={3:F1}m 中心=({4:F0},{5:F0},{6:F0})",
                _clusterIdx, _worksets.Count, _ws.Nodes.Count, _ws.Radius, _ws.Center.x, _ws.Center.y, _ws.Center.z));
            _rejFan = _rejMixed = _rejRestrict = _rejObstacle = _rejGround = 0;
            _clusterPlaced = _clusterFailed = 0;
            _scanI = 0;
            _gatherPhase = 0; // 0=障碍 1=混型矿点
        }

        // ClusterGather 分两段跨帧推进，扫描游标保存在 _gatherPhase/_scanI。
        private int _gatherPhase = -1; // -1=未启动 0=收集障碍 1=收集混型矿点并初始化网格

        private void DoClusterGather()
        {
            // BeginCluster runs only on the first call for a cluster; later calls resume at the
            // saved gather sub-phase.
            if (_gatherPhase < 0) { BeginCluster(); }
            if (_gatherPhase == 0)
            {
                // 整星 isForBuild 碰撞体只过滤一次并缓存，之后每簇只扫描缓存列表
                if (_planetObstacles == null)
                {
                    // The cache is built on the first cluster only: colliders with idType 0 or not
                    // marked isForBuild are dropped, and later clusters reuse the filtered list.
                    var cols = GmpCompat.GetColliderObjs(_planet.physics.nearColliderLogic);
                    _planetObstacles = new List<GmpBox>();
                    if (cols != null)
                    {
                        foreach (var kv in cols)
                        {
                            ColliderData c = _planet.physics.GetColliderData(kv.Key);
                            if (c.idType == 0 || !c.isForBuild) { continue; }
                            _planetObstacles.Add(GmpBox.FromColliderData(c));
                        }
                    }
                    BlueprintOffsetPlugin.LogToolbox(string.Format("[障碍缓存] 全星球 isForBuild={0}（注册总数={1}）", _planetObstacles.Count, cols == null ? 0 : cols.Count));
                }
                // Obstacles are chosen by centre distance within the cluster radius, at most
                // MaxClusterObstacles of them.
                for (int i = 0; i < _planetObstacles.Count && _clusterObstacles.Count < MaxClusterObstacles; i++)
                {
                    GmpBox ob = _planetObstacles[i];
                    if ((ob.Center - _ws.Center).sqrMagnitude <= _clusterR2) { _clusterObstacles.Add(ob); }
                }
                // Returning here puts obstacle and mixed-node gathering in separate Advance calls.
                _gatherPhase = 1;
                BlueprintOffsetPlugin.LogToolbox(string.Format("[簇收集0完] 簇{0} 障碍={1} 缓存={2}",
                    _clusterIdx, _clusterObstacles.Count, _planetObstacles.Count));
                return;
            }
            if (_gatherPhase == 1)
            {
                // The scan covers every planet node, not only this cluster's, so other-type points
                // from other groups within the radius count too.
                while (_scanI < _nodes.Count) { // 异型矿点扫描一次性做完
                    int i = _scanI++;
                    var n = _nodes[i];
                    if (n.Type == _ws.Type) { continue; }
                    if ((n.Pos - _ws.Center).sqrMagnitude <= _clusterR2) { _clusterOthers.Add(i); }
                }
                InitGrid();
                BlueprintOffsetPlugin.LogToolbox(string.Format("[簇收集完] 簇{0} 混型={1} 网格候选={2} 耗时={3}ms",
                    _clusterIdx, _clusterOthers.Count, _gridTotal, _sw.ElapsedMilliseconds - _clusterStartMs));
                _phase = Phase.ClusterEnumerate;
            }
        }

        // 网格步长 ≥2.5m，候选总数（格点 × 24 yaw）超过上限时按比例放大步长
        private void InitGrid()
        {
            float sx = Mathf.Max(1f, _ws.MaxX - _ws.MinX);
            float sy = Mathf.Max(1f, _ws.MaxY - _ws.MinY);
            // Example: a 60 × 40 area gives sqrt(2400/1200) ≈ 1.41, so the step stays 2.5, making
            // 24 × 16 = 384 cells and 9216 probes. That is over 6000, so the step grows by
            // sqrt(9216/6000) ≈ 1.24 to about 3.10, giving 20 × 13 cells and 6240 probes; ceiling
            // rounding can leave the total just above the cap.
            float step = Mathf.Max(2.5f, Mathf.Sqrt(sx * sy / 1200f));
            int cols = Mathf.Max(1, Mathf.CeilToInt(sx / step));
            int rows = Mathf.Max(1, Mathf.CeilToInt(sy / step));
            if (cols * rows * YawCount > MaxCandidatesPerCluster)
            {
                float grow = Mathf.Sqrt(cols * rows * YawCount / (float)MaxCandidatesPerCluster);
                step *= grow;
                cols = Mathf.Max(1, Mathf.CeilToInt(sx / step));
                rows = Mathf.Max(1, Mathf.CeilToInt(sy / step));
            }
            // Cells divide the area exactly, e.g. 60/20 = 3.0 and 40/13 ≈ 3.08; probe points sit
            // at cell centres.
            _dw = sx / cols;
            _dh = sy / rows;
            _gridCols = cols;
            _gridRows = rows;
            _gridTotal = cols * rows * YawCount;
            _enumIdx = 0;
            _nodeEnumIdx = 0;
            _centEnumIdx = 0;

            // 本地坐标质心
            float sr = 0f, sf = 0f;
            // Mean node position in the tangent frame, used by the first 24 probes.
            for (int i = 0; i < _ws.Nodes.Count; i++)
            {
                Vector3 d = _nodes[_ws.Nodes[i]].Pos - _ws.Center;
                sr += Vector3.Dot(d, _ws.Right);
                sf += Vector3.Dot(d, _ws.Forward);
            }
            _centerLx = sr / _ws.Nodes.Count;
            _centerLy = sf / _ws.Nodes.Count;
        }

        // —— ClusterEnumerate：yaw-first 快扫（扇形计数 → 硬障碍 → 落地射线） ——
        private void DoClusterEnumerate()
        {
            // 簇内矿点已全部覆盖：跳过
            bool needEnum = false;
            var nodes = _ws.Nodes;
            // Checked on every call, so a cluster whose nodes were all covered by earlier
            // placements is dropped without probing.
            for (int i = 0; i < nodes.Count; i++) { if (!_coveredGlobal[nodes[i]]) { needEnum = true; break; } }
            if (!needEnum) { _skipCovered++; NextCluster(); return; }

            int filled = 0;
            // Requests are drawn until the adaptive batch is full or the enumeration order runs
            // out.
            while (filled < _enumBatch && NextProbeReq(out ProbeReq r))
            {
                _probeReq[filled++] = r;
            }
            // An empty batch means every grid, centroid and node-aligned probe has been run, so
            // scoring begins in the same call.
            if (filled == 0)
            {
                _phase = Phase.ClusterSolve;
                StartSolve();
                return;
            }
            long ms = _callSw.ElapsedMilliseconds;
            RunProbeBatch(filled);
            long dt = _callSw.ElapsedMilliseconds - ms;
            // A batch taking 6 ms or more shrinks to 3/8 with a floor of 32, e.g. 64 → 32; one
            // taking 1 ms or less doubles up to 512, e.g. 64 → 128.
            if (dt >= 6 && _enumBatch > 32) { _enumBatch = Math.Max(32, _enumBatch * 3 / 8); }
            else if (dt <= 1 && _enumBatch < EnumPerCall) { _enumBatch = Math.Min(EnumPerCall, _enumBatch * 2); }
        }

        // 枚举顺序：簇心优先（24 个朝向）→ 网格 × yaw → 逐节点对齐（-30/0/+30°）
        private bool NextProbeReq(out ProbeReq req)
        {
            // Each centre-first probe sits CenterBack from the node centroid at bearing k × 15° in
            // the tangent plane, with yaw set to that bearing plus 180°.
            if (_centEnumIdx < YawCount)
            {
                int k = _centEnumIdx++;
                float a = k * YawStep * Mathf.Deg2Rad;
                float s = Mathf.Sin(a), c = Mathf.Cos(a);
                req = new ProbeReq
                {
                    X = _centerLx + s * CenterBack,
                    Y = _centerLy + c * CenterBack,
                    Yaw = Mathf.RoundToInt(Mathf.Repeat(k * YawStep + 180f, 360f)),
                };
                return true;
            }
            if (_enumIdx < _gridTotal)
            {
                // Yaw varies fastest: e = 50 with 20 columns gives yaw index 2 (30°), cell 2,
                // column 2, row 0.
                int e = _enumIdx++;
                int yawIdx = e % YawCount;
                int cell = e / YawCount;
                int col = cell % _gridCols;
                int row = cell / _gridCols;
                req = new ProbeReq
                {
                    X = _ws.MinX + (col + 0.5f) * _dw,
                    Y = _ws.MinY + (row + 0.5f) * _dh,
                    Yaw = yawIdx * YawStep,
                };
                return true;
            }
            // Node-aligned probes start only after the grid is exhausted and take nodes in workset
            // order.
            if (_nodeCur < 0 && _nodeEnumIdx < _ws.Nodes.Count)
            {
                _nodeCur = _ws.Nodes[_nodeEnumIdx++];
                _nodeK = 0;
            }
            if (_nodeCur >= 0)
            {
                Vector3 d = _nodes[_nodeCur].Pos - _ws.Center;
                float lx = Vector3.Dot(d, _ws.Right);
                float ly = Vector3.Dot(d, _ws.Forward);
                float len = Mathf.Sqrt(lx * lx + ly * ly);
                float dx = len > 0.01f ? lx / len : 0f;
                float dy = len > 0.01f ? ly / len : 1f;
                // _nodeK 0, 1, 2 rotate the node's bearing from Center by −30°, 0° and +30°. The
                // probe sits CenterBack beyond the node along that direction, and its yaw is the
                // direction angle plus 180°.
                float a = (_nodeK - 1) * 30f * Mathf.Deg2Rad;
                float ox = dx * Mathf.Cos(a) - dy * Mathf.Sin(a);
                float oy = dx * Mathf.Sin(a) + dy * Mathf.Cos(a);
                req = new ProbeReq
                {
                    X = lx + ox * CenterBack,
                    Y = ly + oy * CenterBack,
                    Yaw = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(ox, oy) * Mathf.Rad2Deg + 180f, 360f)),
                };
                if (++_nodeK >= 3) { _nodeCur = -1; }
                return true;
            }
            req = default(ProbeReq);
            return false;
        }

        private void RunProbeBatch(int n)
        {
            if (ParallelEnable)
            {
                // Each worker records only its own slot. The outer catch covers a failure of the
                // parallel call itself, and either kind of failure leads to the serial rerun
                // below.
                _physicsError = false;
                bool ok = true;
                try { System.Threading.Tasks.Parallel.For(0, n, i =>
                {
                    try { ProbeMath(i); }
                    catch { _probeVerdict[i] = 4; _physicsError = true; }
                }); }
                catch (System.Exception) { ok = false; } // 并发失败 → 主线程串行重跑
                // After a worker error the static switch turns off for the rest of the process, so
                // the serial rerun and all later probes defer their ground rays with verdict 5.
                if (_physicsError && _parallelPhysics) { _parallelPhysics = false; BlueprintOffsetPlugin.LogToolbox("[大矿机摆放] 多线程物理查询不可用，永久降级为串行射线"); }
                if (!ok || _physicsError) { for (int i = 0; i < n; i++) { ProbeMath(i); } }
            }
            else { for (int i = 0; i < n; i++) { ProbeMath(i); } }
            // Tallies run on the calling thread only, and verdict 5 rays are cast here, so the
            // shared counters and candidate list are touched by one thread.
            for (int i = 0; i < n; i++)
            {
                switch (_probeVerdict[i])
                {
                    case 1: _rejFan++; break;
                    case 2: _rejRestrict++; break;
                    case 3: _rejObstacle++; break;
                    case 4: _rejGround++; break;
                    case 5:
                        if (!HasGround(_probePos[i], _probeRot[i])) { _rejGround++; }
                        else { RecordCandidate(i); }
                        break;
                    default: RecordCandidate(i); break;
                }
            }
        }

        /// <summary>
        /// The candidate shares the probe slot's Reach array and buried list, which the next batch
        /// replaces with new ones rather than reusing.
        /// </summary>
        private void RecordCandidate(int i)
        {
            _candidates.Add(new Candidate
            {
                Pos = _probePos[i],
                Rot = _probeRot[i],
                Type = _ws.Type,
                Reach = _probeReach[i],
                Jitter = _probeJitter[i],
                Buried = _probeBuried[i],
            });
        }

        // 切平面坐标 → 球面位姿，依次做扇形计数、禁建区、障碍与落地判定
        private void ProbeMath(int i)
        {
            // The verdict starts as fan failure, so every early return before the restricted check
            // reports too few nodes.
            _probeVerdict[i] = 1;
            _probeBuried[i] = null;
            ProbeReq r = _probeReq[i];
            float lx = r.X, ly = r.Y;
            int yaw = r.Yaw;
            // The tangent-plane point is pushed back onto the real-radius sphere, so far probes
            // fall slightly short of their plane offsets.
            Vector3 pos = (_ws.Center + _ws.Right * lx + _ws.Forward * ly).normalized * _realRadius;
            Vector3 up = pos.normalized;
            // Yaw rotates the workset's Forward about the local up.
            Quaternion rot = Quaternion.LookRotation(Quaternion.AngleAxis(yaw, up) * _ws.Forward, up);
            Vector3 fwd = rot * Vector3.forward;
            Vector3 rgt = rot * Vector3.right;
            // The fan centre is computed on the 200-radius sphere to match each node's SPos.
            Vector3 fanCenter = pos.normalized * Scale + fwd * CenterBack;

            // 扇形内同型矿点计数
            var nodes = _ws.Nodes; int count = 0;
            for (int j = 0; j < nodes.Count; j++)
            {
                if (InFan(_nodes[nodes[j]].SPos, fanCenter, fwd, rgt)) { count++; }
            }
            // Fewer than three same-type nodes in the fan rejects the pose before any of the
            // costlier checks.
            if (count < MinCoverage) { return; }

            // 扇形内未认领且未压住的他型矿点，摆放前需压住
            System.Collections.Generic.List<int> pending = null;
            // Buried points are only listed here; they move in TryPlace, and only for the accepted
            // candidate's validation.
            for (int j = 0; j < _clusterOthers.Count; j++)
            {
                int ni = _clusterOthers[j];
                if (_claimed[ni] || _buriedNow.Contains(ni)) { continue; }
                if (!InFan(_nodes[ni].SPos, fanCenter, fwd, rgt)) { continue; }
                if (pending == null) { pending = new System.Collections.Generic.List<int>(4); }
                pending.Add(ni);
            }

            // 禁建区
            if (Restricted(pos))
            {
                // Restricted poses keep the buried list computed above, but nothing reads it
                // because the verdict is not a candidate.
                _probeVerdict[i] = 2;
                return;
            }

            // Boxes are bound into a fresh local array per probe, so parallel workers never share
            // them.
            int boxCount = _buildBoxes.Length;
            GmpBox[] boxes = new GmpBox[boxCount];
            for (int j = 0; j < boxCount; j++)
            {
                boxes[j] = _buildBoxes[j].BindToPose(new Pose(pos, rot));
            }
            // 机体 OBB 与簇内障碍逐个检测，包围球宽相早返回
            for (int j = 0; j < _clusterObstacles.Count; j++)
            {
                GmpBox ob = _clusterObstacles[j];
                // Obstacles whose centre lies outside the summed bounding radii plus 0.5 skip the
                // oriented box test.
                if ((ob.Center - pos).sqrMagnitude > BroadphaseR2(ob)) { continue; }
                for (int k = 0; k < boxCount; k++)
                {
                    if (GmpGeometry.ObbObb(boxes[k], ob))
                    {
                        _probeVerdict[i] = 3;
                        return;
                    }
                }
            }
            // With parallel physics available the ground rays run here on the worker; otherwise
            // the result is stored with verdict 5 for the calling thread to cast.
            if (_parallelPhysics)
            {
                if (!HasGround(pos, rot))
                {
                    _probeVerdict[i] = 4;
                    return;
                }
            }
            else
            {
                _probePos[i] = pos;
                _probeRot[i] = rot;
                _probeReach[i] = BuildReach(nodes, fanCenter, fwd, rgt, count);
                _probeJitter[i] = JitterOf(pos, yaw);
                _probeBuried[i] = pending;
                _probeVerdict[i] = 5; // 地面点射线留给主线程
                return;
            }
            _probePos[i] = pos;
            _probeRot[i] = rot;
            _probeReach[i] = BuildReach(nodes, fanCenter, fwd, rgt, count);
            _probeJitter[i] = JitterOf(pos, yaw);
            _probeBuried[i] = pending;
            _probeVerdict[i] = 0;
        }

        /// <summary>
        /// Reruns the same fan test over the same inputs as the count, so exactly count entries are
        /// filled in cluster order.
        /// </summary>
        private int[] BuildReach(System.Collections.Generic.List<int> nodes, UnityEngine.Vector3 sc, UnityEngine.Vector3 fS, UnityEngine.Vector3 rS, int count)
        {
            int[] reach = new int[count];
            int k = 0;
            for (int j = 0; j < nodes.Count; j++)
            {
                if (InFan(_nodes[nodes[j]].SPos, sc, fS, rS)) { reach[k++] = nodes[j]; }
            }
            return reach;
        }

        // 扇形判定，各边界带 0.001 容差
        private static bool InFan(Vector3 sp, Vector3 sc, Vector3 fS, Vector3 rS)
        {
            // A point must pass the radius test and both rectangle limits, so the corners of the
            // 15.5 × 12.5 box are cut off. An offset of 8 along facing fails the 7.75 limit even
            // though 64 < 100.
            Vector3 d = sp - sc;
            if (d.sqrMagnitude > FanMax2 + Eps)
            {
                return false;
            }
            if (Mathf.Abs(Vector3.Dot(d, -fS)) > FanF + Eps)
            {
                return false;
            }
            if (Mathf.Abs(Vector3.Dot(d, rS)) > FanS + Eps)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Distance to any ejector below 7.2 plus the machine's half diagonal marks the pose as
        /// restricted.
        /// </summary>
        private bool Restricted(Vector3 pos)
        {
            for (int i = 0; i < _ejectors.Count; i++)
            {
                if ((pos - _ejectors[i]).magnitude < 7.2f + _halfDiagonal)
                {
                    return true;
                }
            }
            return false;
        }

        // 包围球宽相
        private float BroadphaseR2(GmpBox b)
        {
            // Sum of the machine's bounding radius, the obstacle's bounding radius and 0.5,
            // squared for comparison with squared distance.
            float r = _footprintRadius + b.BoundRadius + 0.5f;
            return r * r;
        }

        // 机体各落地点向星心方向射线探测地面，并排除浅水
        private bool HasGround(Pose pose)
        {
            // Each land point has its height zeroed before rotation, so all points are tested on
            // the pose's ground plane; the first failing point rejects the pose.
            return HasGround(pose.position, pose.rotation);
        }
        private bool HasGround(Vector3 position, Quaternion rotation)
        {
            for (int k = 0; k < _landPoints.Length; k++)
            {
                Vector3 lp = _landPoints[k];
                lp.y = 0f;
                if (!LandPointOk(position + rotation * lp, _landOffset))
                {
                    return false;
                }
            }
            return true;
        }

        private bool LandPointOk(Vector3 p, float landOffset)
        {
            Vector3 up = p.normalized;
            // Rays start 3 above the point and go toward the planet centre, ignoring triggers.
            Vector3 origin = p + up * 3f;
            RaycastHit hit;
            // No hit within 18 of the start fails the point.
            if (!Physics.Raycast(origin, -up, out hit, QueryRadius, 8704, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // A hit below realRadius − 0.3 − landOffset is too deep, e.g. under 199.7 on a 200 m
            // planet with offset 0.
            if (hit.point.magnitude < _realRadius - 0.3f - landOffset)
            {
                return false;
            }
            // The second ray, with mask 16 and a 20 range, measures the distance to its own first
            // hit; with no hit, 1000 keeps the difference negative so the check passes.
            float wd = 1000f;
            RaycastHit wh;
            if (Physics.Raycast(origin, -up, out wh, 20f, 16, QueryTriggerInteraction.Ignore))
            {
                wd = wh.distance;
            }
            // Fails when the first ray travelled more than 0.27 + landOffset beyond the second ray's hit,
            // e.g. 3.5 against 3.0 with landOffset 0.
            if (hit.distance - wd > 0.27f + landOffset)
            {
                return false;
            }
            return true;
        }

        private static float JitterOf(Vector3 pos, int yawDeg)
        {
            // Position is quantized to thousandths and mixed with yaw, so the same pose always
            // gets the same factor in every run and pass.
            uint h = unchecked(
                ((uint)(int)(pos.x * 1000f) * 73856093u) ^
                ((uint)(int)(pos.y * 1000f) * 19349663u) ^
                ((uint)(int)(pos.z * 1000f) * 83492791u) ^
                ((uint)yawDeg * 2654435761u));
            h ^= h >> 16;
            h *= 0x7feb352du;
            h ^= h >> 15;
            h *= 0x846ca68bu;
            h ^= h >> 16;
            // The low 16 bits map linearly to 0.65 up to 1.35, e.g. 0 gives 0.65 and 32768 gives
            // about 1.05.
            return 0.65f + 0.7f * (float)(h & 0xFFFFu) / 65535f;
        }

        // —— ClusterSolve：逐轮贪心（最大覆盖优先，pass>0 加打散因子） ——
        private float[] _scores;

        private void StartSolve()
        {
            _pass = 0; _scanIdx = 0;
            _bestIdx = -1; _bestScore = 0f;
            _clusterBestPicks = null;
            _clusterBestUnique = -1;
            _failedCand.Clear();
            // Sorting by reach size puts the widest fans first, which also sets the order of the
            // fallback commit round.
            _candidates.Sort((a, b) => b.Reach.Length.CompareTo(a.Reach.Length));
            // At least one slot is allocated so the array exists even with no candidates.
            _scores = new float[Mathf.Max(_candidates.Count, 1)];
        }

        private int _scanIdx;
        private int _bestIdx;
        private float _bestScore;
        private int _pass;

        private void DoClusterSolve()
        {
            // No candidates skips scoring, and EndClusterSolve sends the cluster to an empty
            // fallback round.
            if (_candidates.Count == 0) { EndClusterSolve(); return; }
            int budget = SolvePerCall;
            while (budget-- > 0)
            {
                if (_scanIdx < _candidates.Count)
                {
                    int end = Math.Min(_scanIdx + EnumPerCall, _candidates.Count);
                    bool jit = _pass > 0;
                    // Chunks of 256 or more are scored in parallel; every worker writes only its
                    // own score slot, and the best is then picked serially.
                    if (ParallelEnable && end - _scanIdx >= 256 && _scores != null)
                    {
                        System.Threading.Tasks.Parallel.For(_scanIdx, end, i => _scores[i] = ScoreOf(i, jit));
                    }
                    else
                    {
                        for (int i = _scanIdx; i < end; i++) { _scores[i] = ScoreOf(i, jit); }
                    }
                    while (_scanIdx < end)
                    {
                        // The comparison is strictly greater and starts from zero, so a zero-score
                        // candidate never wins, and on ties the earlier, wider candidate is kept.
                        if (_scores[_scanIdx] > _bestScore) { _bestScore = _scores[_scanIdx]; _bestIdx = _scanIdx; }
                        _scanIdx++;
                    }
                    continue;
                }
                // 一轮结束：保存本簇最佳挑定位点
                if (_bestIdx >= 0)
                {
                    // The pass winner is kept only if its uncovered count beats the kept pick; the
                    // kept set never holds more than one candidate.
                    var c = _candidates[_bestIdx];
                    int unique = 0;
                    for (int j = 0; j < c.Reach.Length; j++)
                    {
                        if (!_coveredGlobal[c.Reach[j]]) { unique++; }
                    }
                    if (unique > _clusterBestUnique)
                    {
                        _clusterBestUnique = unique;
                        _clusterBestPicks = new int[] { _bestIdx };
                    }
                }
                // After 24 passes the solve ends even if budget remains; otherwise the cursors
                // reset for the next jittered pass.
                if (++_pass >= MaxPasses) { EndClusterSolve(); return; }
                _scanIdx = 0; _bestIdx = -1; _bestScore = 0f;
            }
        }

        // 未覆盖矿点数计分，需压住的他型矿点扣分
        private float ScoreOf(int idx, bool jitter)
        {
            var c = _candidates[idx];
            int[] reach = c.Reach;
            int unique = 0;
            for (int j = 0; j < reach.Length; j++)
            {
                if (!_coveredGlobal[reach[j]]) { unique++; }
            }
            // Fewer than three uncovered nodes scores zero, so the pose cannot win a pass.
            if (unique < MinCoverage) { return 0f; }
            // Example: 5 uncovered nodes with one point to bury gives 5000 − 300 = 4700; a jitter
            // of 0.9 makes it 4230.
            float score = unique * 1000f - (c.Buried == null ? 0f : c.Buried.Count * 300f);
            if (jitter) { score *= c.Jitter; }
            return score;
        }

        private void EndClusterSolve()
        {
            // With no pick, commit starts straight in fallback mode over the sorted candidates.
            if (_clusterBestPicks == null || _clusterBestPicks.Length == 0)
            {
                _commitMode = 1;
                _commitIdx = 0;
                _fallbackIdx = 0;
                _phase = Phase.ClusterCommit;
                return;
            }
            _commitMode = 0;
            _commitIdx = 0;
            _phase = Phase.ClusterCommit;
        }

        private void InitTool()
        {
            // Builds a detached click tool on the current planet with a one-slot temporary
            // package, so the native checks run against this job's preview.
            _tool = new BuildTool_Click();
            _tool._Init(GameMain.data);
            _tool.planet = _planet;
            _tool.factory = _factory;
            _tool.handItem = _item;
            _tool.handPrefabDesc = _desc;
            GmpCompat.SetTmpPackage(_tool, new StorageComponent(1));
            _preview = new BuildPreview();
            _tool.buildPreviews.Add(_preview);
            // The player's build area is saved and set to 1e9 until CleanupTool restores it.
            _savedBuildArea = _player.mecha.buildArea;
            _player.mecha.buildArea = 1e9f;
            _toolReady = true;
        }

        // —— ClusterCommit：先摆主选，再按候选顺序兜底（每簇上限 MaxMinersPerCluster） ——
        private void DoClusterCommit()
        {
            // Checks the cancel flag left by Cancel during commit and ends the job before placing
            // more.
            if (_cancelled) { Finish(); return; }
            if (!_toolReady) { InitTool(); }
            int done = 0;
            if (_commitMode == 0)
            {
                // Primary picks are tried first, up to three per call; when they are used up the
                // next call switches to fallback.
                while (_commitIdx < _clusterBestPicks.Length && done < CommitPerCall)
                {
                    int ci = _clusterBestPicks[_commitIdx++];
                    Candidate c = _candidates[ci];
                    if (TryPlace(c))
                    {
                        _placed++;
                        _clusterPlaced++;
                        _placedPos.Add(c.Pos);
                        _placedMinerPoses.Add(new Pose(c.Pos, c.Rot));
                    }
                    else
                    {
                        _failed++;
                        _clusterFailed++;
                        _failedCand.Add(ci);
                    }
                    done++;
                }
                if (_commitIdx >= _clusterBestPicks.Length)
                {
                    _commitMode = 1;
                    _fallbackIdx = 0;
                }
                return;
            }
            while (_fallbackIdx < _candidates.Count && done < CommitPerCall)
            {
                // Once the cluster holds MaxMinersPerCluster miners the cursor jumps to the end. A
                // successful primary pick therefore leads straight to NextCluster on the following
                // call.
                if (_clusterPlaced >= MaxMinersPerCluster)
                {
                    _fallbackIdx = _candidates.Count;
                    break;
                }
                int fi = _fallbackIdx++;
                Candidate c = _candidates[fi];
                // Skipped candidates count toward the per-call limit too, so one call visits at
                // most three candidates.
                done++;
                // Candidates that failed earlier, or whose fan holds only covered nodes, are
                // passed over without validation.
                if (!_failedCand.Contains(fi) && AddsCoverage(c))
                {
                    if (TryPlace(c))
                    {
                        _placed++;
                        _clusterPlaced++;
                        _fallbackPlaced++;
                        _fallbackCluster++;
                        _placedPos.Add(c.Pos);
                        _placedMinerPoses.Add(new Pose(c.Pos, c.Rot));
                    }
                    else
                    {
                        _failed++;
                        _failedCand.Add(fi);
                    }
                }
            }
            // The cluster ends only when the fallback cursor reaches the end, whether by
            // exhaustion, the cap or an empty list.
            if (_fallbackIdx >= _candidates.Count)
            {
                NextCluster();
            }
        }

        /// <summary>
        /// True if any reached node is still uncovered; coverage changes as miners are placed, so
        /// this is checked at commit time.
        /// </summary>
        private bool AddsCoverage(Candidate c)
        {
            int[] reach = c.Reach;
            for (int i = 0; i < reach.Length; i++)
            {
                if (!_coveredGlobal[reach[i]]) { return true; }
            }
            return false;
        }

        private void NextCluster()
        {
            // The cluster's diagnostic line is built before any per-cluster counter is reset.
            _diag.Add(string.Format("簇#{0} 组={1} type={2} 矿点={3} 候选={4} 耗时={5}ms 淘汰:扇形不足={6} 掩埋={7} 保护区={8} 压建筑={9} 地形/水面={10} → 落地 {11} 台(兜底 {12}, 簇限{13})/失败 {14} 条件分布[{15}]",
                _clusterIdx, _ws.GroupId >= 0 ? _ws.GroupId.ToString() : "散", _ws.Type, _ws.Nodes.Count, _candidates.Count,
                _sw.ElapsedMilliseconds - _clusterStartMs, _rejFan, _buryCluster, _rejRestrict, _rejObstacle, _rejGround,
                _clusterPlaced, _fallbackCluster, MaxMinersPerCluster, _clusterFailed, CondFailStr()));
            // Restoring here also catches points still pending from this cluster.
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
                // Stations are planned only when a station item was given and at least one miner
                // was placed in this job.
                if (_stationItem != null && _placedPos.Count > 0)
                {
                    _phase = Phase.PlaceStations;
                    return;
                }
                Finish();
                return;
            }
            // Resetting the gather phase makes the next Advance call begin the next cluster.
            _gatherPhase = -1;
            _phase = Phase.ClusterGather;
        }

        // 经原生 CheckBuildConditions 验证后写入预建数据
        private bool TryPlace(Candidate c)
        {
            int inc;
            // Listed other-type points move below the surface before validation, so native checks
            // do not see them in the fan; the finally block moves them back.
            if (c.Buried != null)
            {
                for (int i = 0; i < c.Buried.Count; i++)
                {
                    BuryIfNeeded(c.Buried[i]);
                }
            }
            BuildPreview bp = _preview;
            bp.ResetAll();
            bp.item = _item;
            bp.desc = _desc;
            bp.lpos = c.Pos;
            bp.lrot = c.Rot;
            bp.lpos2 = c.Pos;
            bp.lrot2 = c.Rot;
            bp.condition = EBuildCondition.Ok;
            // The tool's in-hand item is set to one unit of the miner for the native check.
            GmpCompat.SetTmpInhand(_tool, _item.ID, 1);
            CommandState cmd = _player.controller.cmd;
            // Command test point and cursor state are saved because the native check uses them;
            // the finally block puts them back whether validation passes or fails.
            Vector3 savedTest = cmd.test;
            BuildModel model = _player.controller.actionBuild.model;
            int savedCursorState = model.cursorState;
            string savedCursorText = model.cursorText;
            int savedCursorIndex = GmpCompat.GetCursorIndex();
            cmd.test = c.Pos;
            try
            {
                // Colliders near the site are activated, and the reached veins' colliders are
                // registered, before syncing transforms, so the native check works on current
                // positions.
                _planet.physics.nearColliderLogic.ActiveCollidersInArea(c.Pos, _footprintRadius + 16f);
                for (int i = 0; i < c.Reach.Length; i++)
                {
                    InjectVeinColliders(c.Reach[i]);
                }
                Physics.SyncTransforms();
                ColliderData[] savedColliders = null;
                int relax = 0;
                bool ok = false;
                try
                {
                    while (true)
                    {
                        // Success needs the native check, an Ok preview condition, no covered
                        // object and non-null preview parameters, which are read below as the
                        // bound vein ids.
                        ok = _tool.CheckBuildConditions() && bp.condition == EBuildCondition.Ok && bp.coverObjId == 0 && bp.parameters != null;
                        // 仅对该条件按档压缩碰撞体重试
                        if (ok || (int)bp.condition != 34 || relax >= BcRelaxSteps.Length)
                        {
                            break;
                        }
                        // The shared prefab collider extents are copied once before the first
                        // shrink; the finally block writes them back, so later checks and other
                        // users see the original sizes.
                        if (savedColliders == null)
                        {
                            savedColliders = new ColliderData[_desc.buildColliders.Length];
                            Array.Copy(_desc.buildColliders, savedColliders, savedColliders.Length);
                        }
                        float factor = BcRelaxSteps[relax];
                        ColliderData[] cols = _desc.buildColliders;
                        for (int i = 0; i < cols.Length; i++)
                        {
                            ColliderData cd = cols[i];
                            cd.ext = savedColliders[i].ext * factor;
                            cols[i] = cd;
                        }
                        relax++;
                        bp.condition = EBuildCondition.Ok;
                    }
                }
                finally
                {
                    if (savedColliders != null)
                    {
                        Array.Copy(savedColliders, _desc.buildColliders, savedColliders.Length);
                    }
                }
                // Failure counts go to both the job and cluster tallies by condition code, then
                // the caller records the candidate as failed.
                if (!ok)
                {
                    int cond = (int)bp.condition;
                    int n;
                    _condFails.TryGetValue(cond, out n);
                    _condFails[cond] = n + 1;
                    int nc;
                    _condFailsCluster.TryGetValue(cond, out nc);
                    _condFailsCluster[cond] = nc + 1;
                    return false;
                }
                VeinData[] pool = _factory.veinPool;
                var veins = new List<int>(c.Reach.Length);
                var seen = new HashSet<int>();
                // Only live veins of the candidate's type are kept, each once, in preview order;
                // this set, not Reach, decides coverage.
                for (int i = 0; i < bp.paramCount && i < bp.parameters.Length; i++)
                {
                    int vid = bp.parameters[i];
                    if (vid > 0 && vid < pool.Length)
                    {
                        VeinData vd = pool[vid];
                        if (vd.id == vid && vd.type == c.Type && seen.Add(vid))
                        {
                            veins.Add(vid);
                        }
                    }
                }
                // The native result must itself bind at least three veins, or the spot is rejected
                // without a failure code.
                if (veins.Count < MinCoverage)
                {
                    return false;
                }
                bool paid = false;
                // The held stack is tried first and any exception there is ignored; otherwise one
                // item is taken from the package, which counts as paid when count comes back
                // above 0.
                if (!_ghostOnlyMiner)
                {
                    try
                    {
                        if (_player.inhandItemId == _item.ID && _player.inhandItemCount > 0 && _player.UseHandItems(1, out inc) > 0)
                        {
                            paid = true;
                        }
                    }
                    catch (Exception) { }
                    if (!paid && _player.package != null)
                    {
                        int itemId = _item.ID;
                        int count = 1;
                        _player.package.TakeTailItems(ref itemId, ref count, out inc, false);
                        paid = count > 0;
                    }
                }
                PrebuildData pd = default(PrebuildData);
                pd.protoId = (short)_item.ID;
                pd.modelIndex = (short)_desc.modelIndex;
                pd.pos = c.Pos;
                pd.pos2 = c.Pos;
                pd.rot = c.Rot;
                pd.rot2 = c.Rot;
                // Unpaid placements are written as needing one item.
                pd.itemRequired = paid ? 0 : 1;
                // The product filter comes from the first bound vein.
                pd.filterId = pool[veins[0]].productId;
                // Vein ids are stored from slot ParamOffset, which is where DoFindNodes looks when
                // it reads existing collectors.
                pd.InitParametersArray(ParamOffset + veins.Count);
                for (int i = 0; i < veins.Count; i++)
                {
                    pd.parameters[ParamOffset + i] = veins[i];
                }
                // A zero id means the prebuild was not added; a paid item is returned to the
                // package.
                if (_factory.AddPrebuildDataWithComponents(pd) == 0)
                {
                    if (paid)
                    {
                        _player.TryAddItemToPackage(_item.ID, 1, 0, true, 0, false);
                    }
                    return false;
                }
                // Only veins that map to collected nodes and were still uncovered raise the
                // covered total, so each point is counted once.
                for (int i = 0; i < veins.Count; i++)
                {
                    int ni;
                    if (_veinIndexById.TryGetValue(veins[i], out ni) && !_coveredGlobal[ni])
                    {
                        _coveredGlobal[ni] = true;
                        _coveredTotal++;
                    }
                }
                return true;
            }
            finally
            {
                cmd.test = savedTest;
                model.cursorState = savedCursorState;
                model.cursorText = savedCursorText;
                GmpCompat.SetCursorIndex(savedCursorIndex);
                RestoreBuriedVeins();
            }
        }

        // 把矿脉碰撞体链登记进近场碰撞逻辑，保证原生验证能看到
        private void InjectVeinColliders(int nodeIdx)
        {
            NearColliderLogic logic = _planet.physics.nearColliderLogic;
            int cid = _factory.veinPool[_nodes[nodeIdx].Id].colliderId;
            int guard = 0;
            // Follows the same link chain as MoveVein, with the same 16-link cap.
            while (cid > 0 && guard++ < 16)
            {
                ColliderData col = _planet.physics.GetColliderData(cid);
                var objs = GmpCompat.GetColliderObjs(logic);
                if (objs != null)
                {
                    ColliderObject obj;
                    // Missing colliders are added as new objects; existing ones are marked live.
                    if (!objs.TryGetValue(cid, out obj))
                    {
                        objs[cid] = new ColliderObject(cid, col);
                    }
                    else
                    {
                        obj.live = true;
                    }
                }
                cid = col.link;
            }
        }

        private void InitBuildGeometry()
        {
            ColliderData[] cols = _desc.buildColliders;
            var boxes = new List<GmpBox>(cols != null ? cols.Length : 0);
            float reach = 0f;
            ColliderData main = _desc.buildCollider;
            // The half diagonal stays 0 when the main collider has idType 0.
            if (main.idType != 0)
            {
                _halfDiagonal = Mathf.Sqrt(main.ext.x * main.ext.x + main.ext.z * main.ext.z);
            }
            if (cols != null)
            {
                for (int i = 0; i < cols.Length; i++)
                {
                    ColliderData cd = cols[i];
                    if (cd.idType == 0) { continue; }
                    GmpBox box = GmpBox.FromColliderData(cd);
                    boxes.Add(box);
                    // Reach is the farthest box corner from the pose origin, bounded by centre
                    // length plus extent length.
                    reach = Mathf.Max(reach, box.Center.magnitude + box.Ext.magnitude);
                }
            }
            _buildBoxes = boxes.ToArray();
            _footprintRadius = Mathf.Max(reach, 1f);
            Vector3[] lp = _desc.landPoints;
            // A prefab without land points is tested at its origin only.
            _landPoints = lp != null && lp.Length != 0 ? lp : new Vector3[] { Vector3.zero };
            _landOffset = _desc.landOffset;
        }

        // 记录星球上既有弹射器位置作为禁建区
        private void InitProtectors()
        {
            // Ejector prototypes are found by the isEjector flag, then entities of those
            // prototypes supply the keep-out centres; entities built later are not included.
            var ejectorIds = new HashSet<int>();
            foreach (ItemProto proto in LDB.items.dataArray)
            {
                if (proto != null && proto.prefabDesc != null && proto.prefabDesc.isEjector)
                {
                    ejectorIds.Add(proto.ID);
                }
            }
            EntityData[] pool = _factory.entityPool;
            for (int i = 1; i < pool.Length; i++)
            {
                if (pool[i].protoId > 0 && ejectorIds.Contains(pool[i].protoId))
                {
                    _ejectors.Add(pool[i].pos);
                }
            }
        }

        private void InitStationGeometry()
        {
            // Without a station item the station geometry stays null; NextCluster never enters
            // PlaceStations in that case.
            if (_stationItem == null || _stationDesc == null) { return; }
            ColliderData[] cols = _stationDesc.buildColliders;
            var boxes = new List<GmpBox>(cols != null ? cols.Length : 0);
            float reach = 0f;
            if (cols != null)
            {
                for (int i = 0; i < cols.Length; i++)
                {
                    ColliderData cd = cols[i];
                    if (cd.idType == 0) { continue; }
                    GmpBox box = GmpBox.FromColliderData(cd);
                    boxes.Add(box);
                    reach = Mathf.Max(reach, box.Center.magnitude + box.Ext.magnitude);
                }
            }
            _stationBoxes = boxes.ToArray();
            _stationFootprint = Mathf.Max(reach, 1f);
            Vector3[] lp = _stationDesc.landPoints;
            _stationLandPoints = lp != null && lp.Length != 0 ? lp : new Vector3[] { Vector3.zero };
            _stationLandOffset = _stationDesc.landOffset;
        }

        // —— PlaceStations：每台已摆矿机旁按 yaw 轮询找一个合法卫星位 ——
        private void DoPlaceStations()
        {
            if (_cancelled) { Finish(); return; }
            if (!_toolReady) { InitTool(); }
            // The shared tool switches its hand item to the station once, because miners are no
            // longer placed after this point.
            if (_tool.handItem != _stationItem)
            {
                _tool.handItem = _stationItem;
                _tool.handPrefabDesc = _stationDesc;
            }
            // Default distance is 9; a prefab covering more uses coverRadius − 1.5 capped at 21,
            // e.g. 12 gives 10.5 and 30 gives 21.
            float dist = StationDistMax;
            if (_stationDesc != null && _stationDesc.powerCoverRadius > dist)
            {
                dist = Mathf.Min(21f, _stationDesc.powerCoverRadius - 1.5f);
            }
            int maxTry = StationYawCount;
            int probes = 0;
            while (_stationIdx < _placedPos.Count && probes < StationProbesPerCall)
            {
                Vector3 minerPos = _placedPos[_stationIdx];
                // Attempts start at the yaw that worked for the previous miner and step 15° at a
                // time, up to 24 tries per miner and 16 probes per call.
                int yawIdx = (_stationYawHint + _stationTry) % StationYawCount;
                Vector3 spot = StationSpot(minerPos, yawIdx * 15f, dist);
                bool ok = TryPlaceStation(spot);
                probes++;
                _stationTry++;
                // After a success or 24 failed tries the search moves to the next miner; a miner
                // may get no station.
                if (ok || _stationTry >= maxTry)
                {
                    if (ok)
                    {
                        _stationPlaced++;
                        _stationYawHint = yawIdx;
                        _stationDonePos.Add(spot);
                        _stationDonePoses.Add(new Pose(spot, Maths.SphericalRotation(spot, 0f)));
                    }
                    else
                    {
                        _stationFailed++;
                    }
                    _stationIdx++;
                    _stationTry = 0;
                }
            }
            if (_stationIdx >= _placedPos.Count)
            {
                Finish();
            }
        }

        private Vector3 StationSpot(Vector3 mpos, float yawDeg, float dist)
        {
            Vector3 up = mpos.normalized;
            // The tangent frame is built from world up at the miner; near the poles the cross
            // product vanishes and world right is used instead.
            Vector3 right = Vector3.Cross(Vector3.up, up).normalized;
            if (right.sqrMagnitude < 1e-6f)
            {
                right = Vector3.Cross(up, Vector3.right).normalized;
            }
            Vector3 forward = Vector3.Cross(up, right);
            float a = yawDeg * Mathf.Deg2Rad;
            Vector3 p = mpos + right * (Mathf.Sin(a) * dist) + forward * (Mathf.Cos(a) * dist);
            // The offset point is projected back onto the real-radius sphere.
            return p.normalized * _realRadius;
        }

        private bool TryPlaceStation(Vector3 p)
        {
            // Stations use the surface rotation with yaw 0, so only their position varies between
            // attempts.
            Quaternion rot = Maths.SphericalRotation(p, 0f);
            Pose pose = new Pose(p, rot);
            GmpBox[] boxes = new GmpBox[_stationBoxes.Length];
            for (int i = 0; i < boxes.Length; i++)
            {
                boxes[i] = _stationBoxes[i].BindToPose(pose);
            }
            // 不与本次已摆的矿机重叠
            for (int m = 0; m < _placedMinerPoses.Count; m++)
            {
                Pose mp = _placedMinerPoses[m];
                for (int k = 0; k < _buildBoxes.Length; k++)
                {
                    GmpBox mb = _buildBoxes[k].BindToPose(mp);
                    for (int j = 0; j < boxes.Length; j++)
                    {
                        if (GmpGeometry.ObbObb(mb, boxes[j])) { return false; }
                    }
                }
            }
            // 不与本次已摆的卫星站重叠
            for (int s = 0; s < _stationDonePoses.Count; s++)
            {
                Pose sp = _stationDonePoses[s];
                for (int k = 0; k < _stationBoxes.Length; k++)
                {
                    GmpBox sb = _stationBoxes[k].BindToPose(sp);
                    for (int j = 0; j < boxes.Length; j++)
                    {
                        if (GmpGeometry.ObbObb(sb, boxes[j])) { return false; }
                    }
                }
            }
            // Station land points are flattened and tested with the same ray rule as miners, using
            // the station's own offset.
            for (int k = 0; k < _stationLandPoints.Length; k++)
            {
                Vector3 lp = _stationLandPoints[k];
                lp.y = 0f;
                if (!LandPointOk(pose.position + pose.rotation * lp, _stationLandOffset)) { return false; }
            }
            BuildPreview bp = _preview;
            bp.ResetAll();
            bp.item = _stationItem;
            bp.desc = _stationDesc;
            bp.lpos = p;
            bp.lrot = rot;
            bp.lpos2 = p;
            bp.lrot2 = rot;
            bp.condition = EBuildCondition.Ok;
            GmpCompat.SetTmpInhand(_tool, _stationItem.ID, 1);
            CommandState cmd = _player.controller.cmd;
            Vector3 savedTest = cmd.test;
            BuildModel model = _player.controller.actionBuild.model;
            int savedCursorState = model.cursorState;
            string savedCursorText = model.cursorText;
            int savedCursorIndex = GmpCompat.GetCursorIndex();
            cmd.test = p;
            int inc;
            try
            {
                // No vein colliders are registered and nothing is buried for stations; the native
                // check sees the current scene.
                _planet.physics.nearColliderLogic.ActiveCollidersInArea(p, _stationFootprint + 16f);
                Physics.SyncTransforms();
                // Failures count only in the job-wide tally, not the per-cluster one.
                if (!(_tool.CheckBuildConditions() && bp.condition == EBuildCondition.Ok && bp.coverObjId == 0))
                {
                    int cond = (int)bp.condition;
                    int n;
                    _condFails.TryGetValue(cond, out n);
                    _condFails[cond] = n + 1;
                    return false;
                }
                bool paid = false;
                if (!_ghostOnlyStation)
                {
                    try
                    {
                        if (_player.inhandItemId == _stationItem.ID && _player.inhandItemCount > 0 && _player.UseHandItems(1, out inc) > 0)
                        {
                            paid = true;
                        }
                    }
                    catch (Exception) { }
                    if (!paid && _player.package != null)
                    {
                        int itemId = _stationItem.ID;
                        int count = 1;
                        _player.package.TakeTailItems(ref itemId, ref count, out inc, false);
                        paid = count > 0;
                    }
                }
                PrebuildData pd = default(PrebuildData);
                pd.protoId = (short)_stationItem.ID;
                pd.modelIndex = (short)_stationDesc.modelIndex;
                pd.pos = p;
                pd.pos2 = p;
                pd.rot = rot;
                pd.rot2 = rot;
                // Payment and refund follow the miner rule; the prebuild carries no parameters.
                pd.itemRequired = paid ? 0 : 1;
                if (_factory.AddPrebuildDataWithComponents(pd) == 0)
                {
                    if (paid)
                    {
                        _player.TryAddItemToPackage(_stationItem.ID, 1, 0, true, 0, false);
                    }
                    return false;
                }
                return true;
            }
            finally
            {
                cmd.test = savedTest;
                model.cursorState = savedCursorState;
                model.cursorText = savedCursorText;
                GmpCompat.SetCursorIndex(savedCursorIndex);
            }
        }

        private void Finish()
        {
            // Finish runs at most once; later calls return at once, even though Cancel and the
            // phase methods can reach it again.
            if (_finished) { return; }
            CleanupTool();
            RestoreBuriedVeins();
            var sb = new StringBuilder();
            for (int i = 0; i < _diag.Count; i++)
            {
                sb.AppendLine("[诊断] " + _diag[i]);
            }
            if (_condFails.Count > 0)
            {
                sb.Append("[诊断] 原生验证失败 condition 分布: ");
                bool first = true;
                foreach (KeyValuePair<int, int> kv in _condFails)
                {
                    if (!first) { sb.Append(", "); }
                    sb.Append(kv.Key).Append("×").Append(kv.Value);
                    first = false;
                }
            }
            if (sb.Length > 0)
            {
                BlueprintOffsetPlugin.LogToolbox("[大矿机全球自动摆放]\n" + sb.ToString());
            }
            BlueprintOffsetPlugin.LogToolbox(string.Format("[大矿机全球自动摆放] 完成: 矿点总数={0} 摆放={1}(其中兜底轮 {2}) 失败={3} 覆盖矿点={4} 簇数={5}(已覆盖跳过={6}) 总耗时={7}ms 掩埋混型点={8} 卫星配电站: 成功={9} 失败={10}",
                _nodes.Count, _placed, _fallbackPlaced, _failed, _coveredTotal, _worksets.Count, _skipCovered,
                _sw.ElapsedMilliseconds, _buryCount, _stationPlaced, _stationFailed));
            // A result set earlier, such as the no-vein message, is kept; otherwise the text
            // depends on whether miners were placed, then on cancellation.
            if (_result == null)
            {
                if (_placed > 0)
                {
                    _result = L10n.T("已摆放 " + _placed + " 台大型采矿机，覆盖 " + _coveredTotal + " 个矿点",
                        "Placed " + _placed + " giant miner(s), covering " + _coveredTotal + " vein point(s)");
                    if (_stationPlaced > 0)
                    {
                        _result += L10n.T("，配套 " + _stationPlaced + " 座卫星配电站",
                            ", plus " + _stationPlaced + " satellite substation(s)");
                    }
                    if (_failed > 0)
                    {
                        _result += L10n.T("（另有 " + _failed + " 个位置未通过原生验证）",
                            " (" + _failed + " spot(s) failed vanilla validation)");
                    }
                }
                else if (_cancelled)
                {
                    _result = L10n.T("大矿机布局已取消", "Giant miner layout cancelled");
                }
                else
                {
                    _result = L10n.T("未找到可摆放大型采矿机的位置（每台需覆盖≥3 个矿点，且不与建筑/地形冲突）",
                        "No valid spot for a giant miner (each needs ≥3 vein points, clear of buildings/terrain)");
                }
            }
            // Mining speeds on the planet are normalized after every finish that reaches this
            // point, including cancelled or empty runs.
            GiantMinerPlacerFeature.NormalizeMiningSpeeds(_planet);
            _finished = true;
        }

        private void CleanupTool()
        {
            if (!_toolReady) { return; }
            // Each cleanup step catches its own exceptions, so a failure restoring the build area
            // still lets the tool be freed and the ready flag cleared.
            try
            {
                if (_savedBuildArea >= 0f)
                {
                    _player.mecha.buildArea = _savedBuildArea;
                }
            }
            catch (Exception) { }
            try
            {
                _tool._Free();
            }
            catch (Exception) { }
            _toolReady = false;
        }
    }
}
