/*
 * Watches for a left click on a conveyor belt while two configured modifier keys are held, then
 * moves everything on that belt, and breadth-first on the belts feeding it, into the player's
 * inventory. Tick runs the input and raycast checks and rebuilds two lookup tables whenever a
 * fingerprint of factory, traffic and cursors changes or inserters exist. It then walks a shared
 * queue and visited set, calling PickupBeltItems once per belt. Inserters whose insertTarget is a walked belt are
 * found through ClawsByTarget: their pickTarget belt joins the walk, and their held cargo goes to
 * the player and is written back. Init must run before Tick, because Tick's first log line reads
 * Modifier1 and Modifier2 without a null check.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// 按住修饰键(默认 Shift+Ctrl) + 鼠标左键，点击一条传送带：一次拿取该带及上游传送带上的全部真实货物，
    /// 走 PlanetFactory.cargoTraffic.PickupBeltItems → 进玩家背包（不是快速输送）。
    /// 上游遍历依据 BeltComponent.backInputId/leftInputId/rightInputId 以及爪子的 pickTarget。
    /// </summary>
    internal static class BeltGrabFeature
    {
        /// <summary>
        /// Gates the one-time startup log in Tick.
        /// </summary>
        private static bool _logOnce;
        /// <summary>
        /// Limits exception reports to the first one for the whole session.
        /// </summary>
        private static bool _errLogged;

        // ===== 实体→传送带 / 爪子目标映射 =====
        // 实体 id → 带槽位 id 由 beltPool[*].entityId 建表。
        // 爪子送往某带：inserterPool[*].insertTarget（实体 id）。查表为 O(1)。
        // 通过 traffic/factory 的 cursor 指纹判断失效；容器复用，避免频繁分配。
        private static PlanetFactory _idxFactory;
        /// <summary>
        /// Together with _idxFactory, these record what the tables were built from. _idxFactory
        /// starts null, so the first click always rebuilds.
        /// </summary>
        private static CargoTraffic _idxTraffic;
        private static int _idxBeltCursor = -1;
        private static int _idxInsCursor = -1;

        /// <summary>
        /// Maps a live belt's entityId to its beltPool slot, so an inserter's pickTarget can be
        /// turned into a belt. If two live slots share an entityId, the later slot wins.
        /// </summary>
        private static readonly Dictionary<int, int> EntityToBelt = new Dictionary<int, int>();            // 实体id → 带slotId
        /// <summary>
        /// Built only in RebuildGrabIndexes, so between rebuilds a list may name slots that have
        /// since changed; readers recheck id and insertTarget.
        /// </summary>
        private static readonly Dictionary<int, List<int>> ClawsByTarget = new Dictionary<int, List<int>>(); // insertTarget(实体id) → 爪子inserter槽位列表
        // 每次点击复用：避免每次 new HashSet/Queue。
        private static readonly HashSet<int> _visited = new HashSet<int>();
        /// <summary>
        /// Static scratch shared by every click; Tick clears both before seeding the clicked belt.
        /// </summary>
        private static readonly Queue<int> _queue = new Queue<int>();

        // ===== entityRecycleCursor 读取（失效指纹的补充项）=====
        private static int _idxEntityRecycle = int.MinValue;
        /// <summary>
        /// Cached after the first successful lookup; while it stays null, every call repeats the
        /// reflection lookup.
        /// </summary>
        private static FieldInfo _fiEntityRecycleCursor;

        /// <summary>
        /// Reads the factory's non-public entityRecycleCursor by reflection. Any failure, whether a
        /// missing field or a bad cast, yields int.MinValue, which Tick treats as unknown and
        /// answers with a rebuild on every click.
        /// </summary>
        private static int GetEntityRecycleCursor(PlanetFactory f)
        {
            try
            {
                if (_fiEntityRecycleCursor == null)
                    _fiEntityRecycleCursor = typeof(PlanetFactory).GetField("entityRecycleCursor",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                if (_fiEntityRecycleCursor != null) return (int)_fiEntityRecycleCursor.GetValue(f);
            }
            catch { }
            return int.MinValue; // 读不到 → 每次点击都重建索引
        }

        /// <summary>
        /// Major.minor.build of the assembly version, shown in the startup log.
        /// </summary>
        internal static readonly string VersionText = typeof(BeltGrabFeature).Assembly.GetName().Version.ToString(3);

        // ===== cfg 配置（由 Init 绑定）=====
        // 拿取需要双修饰键（默认 LeftShift+LeftControl）。
        internal static ConfigEntry<bool> Enable;
        internal static ConfigEntry<KeyCode> Modifier1;
        internal static ConfigEntry<KeyCode> Modifier2;
        internal static ConfigEntry<bool> IncludeUpstream;
        internal static ConfigEntry<int> MaxBelts;
        internal static ConfigEntry<bool> IncludeInserterCargo;

        /// <summary>
        /// Binds all six entries under one section; values already in the file override these
        /// defaults.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            Enable = cfg.Bind(
                "拿取传送带货物/BeltGrab",
                "启用",
                true,
                "按住修饰键 + 鼠标左键点击传送带时，一次性拿取该带及上游传送带上的全部货物（直接进背包）。"
            );
            Modifier1 = cfg.Bind(
                "拿取传送带货物/BeltGrab",
                "修饰键1",
                KeyCode.LeftShift,
                "拿取货物的修饰键 1（需按住）。默认 LeftShift。"
            );
            Modifier2 = cfg.Bind(
                "拿取传送带货物/BeltGrab",
                "修饰键2",
                KeyCode.LeftControl,
                "拿取货物的修饰键 2（需按住）。默认 LeftControl。"
            );
            IncludeUpstream = cfg.Bind(
                "拿取传送带货物/BeltGrab",
                "包含上游传送带",
                true,
                "开启后除被点击的传送带外，还会沿输入连接递归拿取全部上游传送带上的货物。"
            );
            // Tick replaces a value of zero or less with 2000.
            MaxBelts = cfg.Bind(
                "拿取传送带货物/BeltGrab",
                "上游遍历上限",
                2000,
                "上游链遍历的最大传送带条数（防环形/超长链死循环的安全上限，一般不用改）。"
            );
            IncludeInserterCargo = cfg.Bind(
                "拿取传送带货物/BeltGrab",
                "包含爪子上货物",
                true,
                "开启后，正被分拣器（爪子）送入这些传送带的在途货物（夹爪上夹着的那个）也会一并拿取。"
            );
        }

        /// <summary>
        /// Called every frame, but acts only on the frame of a left-button press with both
        /// modifiers held. Any exception ends the click silently after the first one is logged, so
        /// no notification appears.
        /// </summary>
        internal static void Tick()
        {
            if (!_logOnce)
            {
                _logOnce = true;
                BlueprintOffsetPlugin.LogToolbox(string.Concat(
                    "[拿取货物] 监听已启动 v", VersionText, "（按住 ", Modifier1.Value.ToString(), " + ", Modifier2.Value.ToString(),
                    " + 左键点击传送带拿取全部货物", (IncludeUpstream != null && IncludeUpstream.Value) ? "，含上游" : "", "）"));
            }
            try
            {
                if (!GetEnable()) return;
                if (VFInput.inputing || VFInput.onGUI) return; // 输入框/界面占用

                // Only the press frame counts, so holding the button grabs once. A null modifier
                // entry counts as held.
                if (!Input.GetMouseButtonDown(0)) return;
                if (Modifier1 != null && !Input.GetKey(Modifier1.Value)) return;
                if (Modifier2 != null && !Input.GetKey(Modifier2.Value)) return;

                PlanetData pd = GameMain.localPlanet;
                if (pd == null || !pd.factoryLoaded) return;
                PlanetFactory factory = pd.factory;
                if (factory == null || factory.cargoTraffic == null) return;

                PlanetPhysics physics = pd.physics;
                if (physics == null || physics.raycastLogic == null || !physics.raycastLogic.castSucceed) return; // 未指到物体

                EntityData castEntity = physics.raycastLogic.castEntity;
                // A positive entity id only shows something was hit; the positive beltId checked
                // next decides that it is a belt.
                if (castEntity.id <= 0) return;

                int beltId = castEntity.beltId;
                CargoTraffic traffic = factory.cargoTraffic;
                if (beltId <= 0 || beltId >= traffic.beltPool.Length) return;
                if (traffic.beltPool[beltId].id == 0) return; // 槽位已空

                Player player = GameMain.mainPlayer;
                if (player == null) return;
                // 手中持有物品（如正在建造）时不拿取，避免与建造操作冲突。
                try
                {
                    if (player.inhandItemId != 0) return;
                }
                catch { /* 保持原行为在不兼容版本下不崩溃 */ }

                CargoTraffic ct = factory.cargoTraffic;
                FactorySystem fs = factory.factorySystem;
                InserterComponent[] inserters = fs != null ? fs.inserterPool : null;

                // ===== 指纹复核（指针/cursor 均未变则索引仍有效，避免扫描）=====
                int erc = GetEntityRecycleCursor(factory);
                // Rebuilds when the factory or traffic is a different object, when either pool
                // cursor moved, or when the recycle cursor is unreadable or changed.
                if (!ReferenceEquals(_idxFactory, factory) || !ReferenceEquals(_idxTraffic, ct)
                    || _idxBeltCursor != ct.beltCursor
                    || _idxInsCursor != (fs != null ? fs.inserterCursor : -1)
                    || erc == int.MinValue || _idxEntityRecycle != erc
                    // Inserter slots can be reused without any cursor moving, so any inserters
                    // force a rebuild on each click.
                    || inserters != null)
                {
                    RebuildGrabIndexes(factory, ct, fs);
                }

                int cap = (MaxBelts != null && MaxBelts.Value > 0) ? MaxBelts.Value : 2000;
                _visited.Clear();   // 复用 HashSet，避免每次 new
                _queue.Clear();
                HashSet<int> visited = _visited;
                Queue<int> queue = _queue;
                visited.Add(beltId);
                queue.Enqueue(beltId);

                int beltsProcessed = 0;
                int inserterTotal = 0;
                int inserterStacks = 0;
                // Breadth-first, so the belts nearest the click are emptied first. The cap counts
                // processed belts, not queued ones, and dead slots don't use it up. Example: with
                // cap 2000 and 2500 reachable belts, the last 500 dequeued keep their cargo.
                while (queue.Count > 0 && beltsProcessed < cap)
                {
                    int cur = queue.Dequeue();
                    if (cur <= 0 || cur >= ct.beltPool.Length) continue;
                    BeltComponent belt = ct.beltPool[cur];
                    if (belt.id == 0 || belt.id != cur) continue; // 已空/早死槽位
                    ct.PickupBeltItems(player, cur, true); // 该带上全部货物进背包
                    beltsProcessed++;

                    // Read from the struct copy and used as the key into ClawsByTarget.
                    int curEntityId = belt.entityId;
                    if (IncludeUpstream == null || IncludeUpstream.Value)
                        EnqueueInputs(ct, cur, visited, queue); // 递归拿取上游传送带货物

                    // 爪子上的货物 PickupBeltItems 拿不到 → 单独处理在途货物。
                    // 查表取送往该带的爪子（再次校验 id!=0 且 insertTarget 匹配）。
                    List<int> list;
                    // Keyed by entity id, not by belt slot, because insertTarget holds entity ids.
                    if (inserters != null && ClawsByTarget.TryGetValue(curEntityId, out list))
                    {
                        foreach (int ci in list)
                        {
                            InserterComponent ins = inserters[ci];
                            if (ins.id == 0 || ins.insertTarget != curEntityId) continue; // 索引已失效则跳过
                            // 先把爪子取货的上游带入队。
                            if (IncludeUpstream == null || IncludeUpstream.Value)
                            {
                                int upSlot;
                                // pickTarget is an entity id. Only belts resolve through
                                // EntityToBelt, so an inserter picking from a building adds
                                // nothing to the walk.
                                if (EntityToBelt.TryGetValue(ins.pickTarget, out upSlot))
                                {
                                    BeltComponent upBelt = ct.beltPool[upSlot];
                                    // Rechecks that the slot still belongs to that entity.
                                    // visited.Add both tests and marks, so a belt reached by two
                                    // paths is queued once.
                                    if (upBelt.id == upSlot && upBelt.entityId == ins.pickTarget && visited.Add(upSlot))
                                        queue.Enqueue(upSlot);
                                }
                            }
                            // 再读取/清零爪子货物。
                            if (IncludeInserterCargo == null || IncludeInserterCargo.Value)
                            {
                                if (ins.itemId > 0 && ins.itemCount > 0)
                                {
                                    int itemId = ins.itemId;
                                    int count = ins.itemCount;
                                    int inc = ins.itemInc;
                                    // Works on local copies; afterwards count holds what did not
                                    // fit.
                                    player.SendItemToPlayer(ref itemId, ref count, ref inc, true, null); // itemId/count 被改写为剩余
                                    int origId = ins.itemId; // 清零前保存，供 UIItemup 用
                                    // Example: the claw holds 4, the inventory accepts 3, count
                                    // returns 1, so sent = 3 and the claw keeps 1.
                                    int sent = ins.itemCount - count; // 实拿件数
                                    // 剩余为 0 时清空爪子货物，否则只保留剩余部分。
                                    if (itemId <= 0 || count <= 0)
                                    {
                                        ins.itemId = 0;
                                        ins.stackCount = 0;
                                        ins.itemCount = 0;
                                        ins.itemInc = 0;
                                    }
                                    else
                                    {
                                        // count is never above the original itemCount, which was
                                        // already a short, so the cast cannot overflow.
                                        ins.itemCount = (short)count;
                                        ins.itemInc = (short)inc;
                                        if (ins.stackCount > ins.itemCount) ins.stackCount = ins.itemCount; // 保持 stackCount 不超过 itemCount
                                    }
                                    inserters[ci] = ins; // 结构体值语义：写回槽位
                                    if (sent > 0)
                                    {
                                        // 只有实际拿取才播放动画。
                                        UIItemup.Up(origId, sent);
                                        inserterStacks += sent;
                                        inserterTotal++;
                                    }
                                }
                            }
                        }
                    }
                }

                // Counts only inserter cargo; belt pickups are not tallied. inserterTotal counts
                // only claws that actually gave items.
                if (inserterStacks > 0)
                    Notify($"已拿取传送带货物入背包（含爪子上在途 {inserterStacks} 件 / {inserterTotal} 个爪）");
                else
                    Notify("已拿取当前传送带全部货物入背包");
            }
            catch (Exception ex)
            {
                if (!_errLogged)
                {
                    _errLogged = true;
                    BlueprintOffsetPlugin.LogToolbox("[拿取货物] 运行异常（仅报告一次）：" + ex.Message);
                }
            }
        }

        /// <summary>重建实体→传送带槽位、送入目标→爪子槽位的索引，并记录当前 cursor 指纹。</summary>
        private static void RebuildGrabIndexes(PlanetFactory factory, CargoTraffic traffic, FactorySystem fs)
        {
            // Both tables are rebuilt from scratch. A slot is live only when its id equals its
            // index.
            EntityToBelt.Clear();
            BeltComponent[] bp = traffic.beltPool; // slot0 未用
            for (int s = 1; s < bp.Length; s++)
            {
                BeltComponent b = bp[s];
                if (b.id == 0 || b.id != s) continue;
                EntityToBelt[b.entityId] = s;
            }
            ClawsByTarget.Clear();
            InserterComponent[] ip = fs != null ? fs.inserterPool : null;
            if (ip != null)
            {
                // Every live inserter is listed under its insertTarget, even when the target is
                // not a belt. Lookups by belt entity simply never reach the others.
                for (int i = 1; i < ip.Length; i++)
                {
                    InserterComponent ins = ip[i];
                    if (ins.id == 0) continue;
                    List<int> list;
                    if (!ClawsByTarget.TryGetValue(ins.insertTarget, out list))
                    {
                        list = new List<int>();
                        ClawsByTarget[ins.insertTarget] = list;
                    }
                    list.Add(i);
                }
            }
            // The fingerprint is stored only after both tables are complete. An exception
            // mid-rebuild leaves the old, mismatching fingerprint, so the next click rebuilds
            // again.
            _idxFactory = factory;
            _idxTraffic = traffic;
            _idxBeltCursor = traffic.beltCursor;
            _idxInsCursor = fs != null ? fs.inserterCursor : -1;
            _idxEntityRecycle = GetEntityRecycleCursor(factory);
        }

        /// <summary>按带槽位收集其全部输入传送带 ID，做 BFS。</summary>
        private static void EnqueueInputs(CargoTraffic traffic, int beltId, HashSet<int> visited, Queue<int> queue)
        {
            // b is a copy. Each of the three inputs may be 0 when nothing feeds that side;
            // TryEnqueue drops any id of 0 or less.
            BeltComponent b = traffic.beltPool[beltId];
            TryEnqueue(traffic, b.backInputId, visited, queue);
            TryEnqueue(traffic, b.leftInputId, visited, queue);
            TryEnqueue(traffic, b.rightInputId, visited, queue);
        }

        /// <summary>读取「拿取传送带货物」开关。</summary>
        internal static bool GetEnable()
        {
            // Returns false before Init binds the entry, and on any read error.
            try { return Enable != null && Enable.Value; } catch { return false; }
        }

        /// <summary>
        /// Writes the value and saves quietly. If Enable is unbound, it still logs but saves
        /// nothing; all errors are swallowed.
        /// </summary>
        internal static void SetEnable(bool value)
        {
            try
            {
                if (Enable != null)
                {
                    Enable.Value = value;
                    BuildFeatures.SaveQuiet();
                }
                BlueprintOffsetPlugin.LogToolbox("[拿取货物] 功能已" + (value ? "开启" : "关闭") + "（UI 开关，已写 cfg）");
            }
            catch { }
        }

        /// <summary>
        /// Checks range, then liveness, then visited. It does not compare id with upId; the main
        /// loop's check skips such slots after dequeue.
        /// </summary>
        private static void TryEnqueue(CargoTraffic traffic, int upId, HashSet<int> visited, Queue<int> queue)
        {
            if (upId <= 0 || upId >= traffic.beltPool.Length) return;
            if (traffic.beltPool[upId].id == 0) return;
            if (!visited.Add(upId)) return;
            queue.Enqueue(upId);
        }

        private static void Notify(string message)
        {
            // A failed popup is ignored; the grab has already happened.
            try { UIRealtimeTip.Popup(message, true, 0); }
            catch { /* 提示失败不影响拿取 */ }
        }
    }
}
