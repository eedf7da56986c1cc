/*
 * Left-clicking a belt under the cursor while both configured modifier keys are held empties that
 * belt into the player's inventory, then walks breadth-first to further belts, emptying each in
 * turn. A belt is reached through its back/left/right inputs, or when an inserter places items
 * onto the current belt and takes them from that belt. Those inserters can also have the cargo
 * they hold sent to the player. Two lookup tables are cached and rebuilt whenever the factory,
 * traffic object, belt or inserter cursor, or entity recycle cursor no longer matches the snapshot
 * taken at the last rebuild, and on every click while inserters exist. Init must run before Tick so the config entries exist.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DSPBlueprintOffset
{
    // 拿取传送带货物
    // --------------------------------------------------------------
    // 交互方式：按住 修饰键1(默认 Shift) + 修饰键2(默认 Ctrl)，
    // 然后用鼠标左键点击一条传送带。该传送带上的全部物品会直接
    // 进入背包，并且（开关开启时）沿着输入连接递归拿取所有
    // “上游”传送带上的货物。
    //
    // 为了达到等效效果，直接复用游戏自带的：
    //   CargoTraffic.PickupBeltItems(Player player, int beltId, bool raycast)
    //
    // 上游遍历：沿每条带的 back/left/right 输入连接入队；
    // 另外，往该带放货的分拣器（爪子）若是从另一条传送带取货，
    // 也把那条源带当作上游入队（开关开启时顺便拿走爪子上的在途货物）。
    // 索引（entityId -> beltId、insertTarget -> 爪子列表）带 factory + traffic + cursor 缓存，
    // cursor 变化或存在爪子时每次点击都会重建，避免使用过期索引。
    internal static class BeltGrabFeature
    {
        // 配置项（在 Init 中绑定）
        internal static ConfigEntry<bool> Enable;
        /// <summary>
        /// Tick skips a modifier key check when its entry is null.
        /// </summary>
        internal static ConfigEntry<KeyCode> Modifier1;
        internal static ConfigEntry<KeyCode> Modifier2;
        internal static ConfigEntry<bool> IncludeUpstream;
        /// <summary>
        /// Tick uses 2000 when this is zero or negative. The limit counts belts actually emptied,
        /// not belts discovered.
        /// </summary>
        internal static ConfigEntry<int> MaxBelts;
        internal static ConfigEntry<bool> IncludeInserterCargo;

        /// <summary>
        /// These are one-shot flags. The startup line is written on the first Tick, and only the
        /// first exception message is ever logged; later exceptions are swallowed silently.
        /// </summary>
        private static bool _logOnce;
        private static bool _errLogged;

        /// <summary>
        /// These hold the factory and traffic the indexes were built from. They are compared by
        /// reference, so a different planet's factory forces a rebuild.
        /// </summary>
        private static PlanetFactory _idxFactory;
        private static CargoTraffic _idxTraffic;

        /// <summary>
        /// ToString(3) keeps three version components, for example 1.2.3 from 1.2.3.0.
        /// </summary>
        internal static readonly string VersionText = typeof(BeltGrabFeature).Assembly.GetName().Version.ToString(3);

        internal static void Init(ConfigFile cfg)
        {
            Enable = cfg.Bind("拿取传送带货物/BeltGrab", "启用", true,
                "按住修饰键 + 鼠标左键点击传送带时，一次性拿取该带及上游传送带上的全部货物（直接进背包）。");
            Modifier1 = cfg.Bind("拿取传送带货物/BeltGrab", "修饰键1", KeyCode.LeftShift,
                "拿取货物的修饰键 1（需按住）。默认 LeftShift。");
            Modifier2 = cfg.Bind("拿取传送带货物/BeltGrab", "修饰键2", KeyCode.LeftControl,
                "拿取货物的修饰键 2（需按住）。默认 LeftControl。");
            IncludeUpstream = cfg.Bind("拿取传送带货物/BeltGrab", "包含上游传送带", true,
                "开启后除被点击的传送带外，还会沿输入连接递归拿取全部上游传送带上的货物。");
            MaxBelts = cfg.Bind("拿取传送带货物/BeltGrab", "上游遍历上限", 2000,
                "上游链遍历的最大传送带条数（防环形/超长链死循环的安全上限，一般不用改）。");
            IncludeInserterCargo = cfg.Bind("拿取传送带货物/BeltGrab", "包含爪子上货物", true,
                "开启后，正被分拣器（爪子）送入这些传送带的在途货物（夹爪上夹着的那个）也会一并拿取。");
        }

        /// <summary>
        /// This must run every frame, because GetMouseButtonDown is true only on the frame the
        /// button goes down, so a held button grabs once.
        /// </summary>
        internal static void Tick()
        {
            if (!_logOnce)
            {
                _logOnce = true;
                BlueprintOffsetPlugin.LogToolbox("[拿取货物] 监听已启动 v" + VersionText +
                    "（按住 " + Modifier1.Value + " + " + Modifier2.Value + " + 左键点击传送带拿取全部货物" +
                    (IncludeUpstream != null && IncludeUpstream.Value ? "，含上游" : "") + "）");
            }

            try
            {
                if (!GetEnable()) return;
                // Clicks are ignored while text input is active or the pointer is over GUI, so
                // clicking a panel never empties a belt behind it.
                if (VFInput.inputing || VFInput.onGUI) return;
                if (!Input.GetMouseButtonDown(0)) return;
                if (Modifier1 != null && !Input.GetKey(Modifier1.Value)) return;
                if (Modifier2 != null && !Input.GetKey(Modifier2.Value)) return;

                PlanetData planet = GameMain.localPlanet;
                if (planet == null || !planet.factoryLoaded) return;
                PlanetFactory factory = planet.factory;
                if (factory == null || factory.cargoTraffic == null) return;

                PlanetPhysics physics = planet.physics;
                // When castSucceed is false nothing is under the cursor, and castEntity is not
                // read.
                if (physics == null || physics.raycastLogic == null || !physics.raycastLogic.castSucceed) return;

                // 当前准星命中的实体；只有点击到“传送带”才响应，避免误伤其它建筑
                EntityData targetEntity = physics.raycastLogic.castEntity;
                if (targetEntity.id <= 0) return;
                int clickedBeltId = targetEntity.beltId;
                // The bounds check comes before indexing beltPool. A slot whose id is 0 is a freed
                // belt and is rejected.
                if (clickedBeltId <= 0 || clickedBeltId >= factory.cargoTraffic.beltPool.Length) return;
                if (factory.cargoTraffic.beltPool[clickedBeltId].id == 0) return;

                Player player = GameMain.mainPlayer;
                if (player == null) return;

                // 玩家手上已有物品时不拿
                try
                {
                    // An item held in hand blocks the grab. If reading it throws, the empty catch
                    // lets the grab go ahead anyway.
                    if (player.inhandItemId != 0) return;
                }
                catch { /* 读取手持物品失败时不阻断拿取 */ }

                CargoTraffic traffic = factory.cargoTraffic;
                FactorySystem fs = factory.factorySystem;
                InserterComponent[] inserters = fs != null ? fs.inserterPool : null;
                // int.MinValue means the private field could not be read. The condition below then
                // rebuilds on every click, because the cursor cannot be compared.
                int entityCursorNow = GetEntityRecycleCursor(factory);
                // Any change in factory, traffic, belt cursor, inserter cursor (-1 without a
                // factory system) or entity recycle cursor makes the cached indexes stale.
                if (!ReferenceEquals(_idxFactory, factory) || !ReferenceEquals(_idxTraffic, traffic)
                    || _idxBeltCursor != traffic.beltCursor
                    || _idxInsCursor != (fs != null ? fs.inserterCursor : -1)
                    || entityCursorNow == int.MinValue || _idxEntityRecycle != entityCursorNow
                    // Inserter slots can be reused without any cursor moving, so any inserters
                    // force a rebuild on each click.
                    || inserters != null)
                {
                    RebuildGrabIndexes(factory, traffic, fs);
                }

                // For example, a configured 0 or -5 becomes 2000.
                int maxBelts = MaxBelts != null && MaxBelts.Value > 0 ? MaxBelts.Value : 2000;

                // The static set and queue still hold the previous click's data. The clicked belt
                // is marked visited before it is enqueued, so a loop back to it does not queue it
                // twice.
                _visited.Clear();
                _queue.Clear();
                HashSet<int> visited = _visited;
                Queue<int> queue = _queue;
                visited.Add(clickedBeltId);
                queue.Enqueue(clickedBeltId);

                int picked = 0;              // 拿取过货物的传送带数量
                int pickedInserterItems = 0; // 从爪子上额外拿到的货物数
                int pickedInserters = 0;     // 拿到过货物的爪子数

                // The walk stops when the queue empties or the limit is hit, leaving any
                // still-queued belts untouched. For example, with a limit of 2000 on a 3000-belt
                // chain, only the first 2000 valid belts dequeued are emptied.
                while (queue.Count > 0 && picked < maxBelts)
                {
                    int beltId = queue.Dequeue();
                    if (beltId <= 0 || beltId >= traffic.beltPool.Length) continue;

                    BeltComponent belt = traffic.beltPool[beltId];
                    // belt.id != beltId rejects a slot whose stored id does not match its index.
                    if (belt.id == 0 || belt.id != beltId) continue;

                    // This is the game's own belt pickup, called with raycast set to true.
                    traffic.PickupBeltItems(player, beltId, true);
                    picked++;

                    // The entity id, not the belt id, keys both ClawsByTarget and inserter pick
                    // targets.
                    int beltEid = belt.entityId;

                    // 继续沿输入连接向上游遍历
                    if (IncludeUpstream == null || IncludeUpstream.Value)
                    {
                        // A null entry counts as enabled, here and in the inserter checks below.
                        EnqueueInputs(traffic, beltId, visited, queue);
                    }

                    // 往本带放货的爪子：其取货源带作为上游入队，并拿走爪子上的在途货物
                    if (inserters != null && ClawsByTarget.TryGetValue(beltEid, out List<int> claws))
                    {
                        foreach (int idx in claws)
                        {
                            InserterComponent ins = inserters[idx];
                            // The index may be older than this inserter's current target when no
                            // cursor moved, so the target is checked again.
                            if (ins.id == 0 || ins.insertTarget != beltEid) continue;

                            if (IncludeUpstream == null || IncludeUpstream.Value)
                            {
                                // The pick target maps to a belt only if it is a belt entity. The
                                // entity id is rechecked, and visited.Add lets each source belt
                                // enter the queue at most once.
                                if (EntityToBelt.TryGetValue(ins.pickTarget, out int srcBeltId))
                                {
                                    BeltComponent srcBelt = traffic.beltPool[srcBeltId];
                                    if (srcBelt.id == srcBeltId && srcBelt.entityId == ins.pickTarget && visited.Add(srcBeltId))
                                        queue.Enqueue(srcBeltId);
                                }
                            }

                            if ((IncludeInserterCargo == null || IncludeInserterCargo.Value)
                                && ins.itemId > 0 && ins.itemCount > 0)
                            {
                                int itemId = ins.itemId;
                                int count = ins.itemCount;
                                int inc = ins.itemInc;
                                // The code treats the values written back into count and inc as
                                // what the player could not take. For example, an inserter holding
                                // 4 with room for 3 leaves count = 1, so takenCount = 4 - 1 = 3.
                                player.SendItemToPlayer(ref itemId, ref count, ref inc, true, null);

                                // The id is read from ins, not from itemId, because the call can
                                // change itemId.
                                int takenItemId = ins.itemId;
                                int takenCount = ins.itemCount - count;
                                // If everything was delivered, all cargo fields are cleared.
                                // Otherwise the remainder is stored as short, and stackCount is
                                // clamped so it never exceeds itemCount.
                                if (itemId <= 0 || count <= 0)
                                {
                                    ins.itemId = 0;
                                    ins.stackCount = 0;
                                    ins.itemCount = 0;
                                    ins.itemInc = 0;
                                }
                                else
                                {
                                    ins.itemCount = (short)count;
                                    ins.itemInc = (short)inc;
                                    if (ins.stackCount > ins.itemCount) ins.stackCount = ins.itemCount;
                                }
                                // The edits made to ins are stored back into its pool slot.
                                inserters[idx] = ins;

                                if (takenCount > 0)
                                {
                                    // The pickup popup and counters update only when at least one
                                    // item actually moved.
                                    UIItemup.Up(takenItemId, takenCount);
                                    pickedInserterItems += takenCount;
                                    pickedInserters++;
                                }
                            }
                        }
                    }
                }

                // The message says how much inserter cargo was taken only when some was.
                if (pickedInserterItems > 0)
                    Notify("已拿取传送带货物入背包（含爪子上在途 " + pickedInserterItems + " 件 / " + pickedInserters + " 个爪）");
                else
                    Notify("已拿取当前传送带全部货物入背包");
            }
            catch (Exception e)
            {
                // Every failure in the grab lands here; only the first message is logged.
                if (!_errLogged)
                {
                    _errLogged = true;
                    BlueprintOffsetPlugin.LogToolbox("[拿取货物] 运行异常（仅报告一次）：" + e.Message);
                }
            }
        }

        // 索引的建立条件（factory + traffic + cursor），任一变化即触发重建。
        private static int _idxBeltCursor = -1;
        /// <summary>
        /// This is -1 when there is no factory system, the same value Tick compares against in that
        /// case.
        /// </summary>
        private static int _idxInsCursor = -1;

        /// <summary>
        /// It starts at int.MinValue, so the first click always rebuilds.
        /// </summary>
        private static int _idxEntityRecycle = int.MinValue; // factory.entityRecycleCursor 快照

        // 传送带 entityId => beltId
        private static readonly Dictionary<int, int> EntityToBelt = new Dictionary<int, int>();
        // 爪子 insertTarget => 爪子 idx 列表
        private static readonly Dictionary<int, List<int>> ClawsByTarget = new Dictionary<int, List<int>>();
        /// <summary>
        /// These are reused across clicks and cleared at the start of each traversal.
        /// </summary>
        private static readonly HashSet<int> _visited = new HashSet<int>();
        private static readonly Queue<int> _queue = new Queue<int>();

        /// <summary>
        /// This scans both pools in full, then snapshots the factory, traffic and cursors, so the
        /// next Tick can tell whether one of them changed.
        /// </summary>
        private static void RebuildGrabIndexes(PlanetFactory factory, CargoTraffic traffic, FactorySystem fs)
        {
            // 1) 传送带索引：entityId => beltId
            EntityToBelt.Clear();
            BeltComponent[] belts = traffic.beltPool;
            // Slot 0 is skipped, in line with Tick rejecting ids <= 0. Slots whose id differs from
            // their index are left out.
            for (int i = 1; i < belts.Length; i++)
            {
                BeltComponent b = belts[i];
                if (b.id == 0 || b.id != i) continue;
                // If two belts report the same entity id, the later slot wins.
                EntityToBelt[b.entityId] = i;
            }

            // 2) 爪子索引：insertTarget => 爪子 idx 列表（正在往该实体放货的爪子）
            ClawsByTarget.Clear();
            InserterComponent[] inserters = fs != null ? fs.inserterPool : null;
            if (inserters != null)
            {
                for (int i = 1; i < inserters.Length; i++)
                {
                    InserterComponent c = inserters[i];
                    if (c.id == 0) continue;
                    // Inserters are grouped by any insert target, including non-belt entities, but
                    // Tick only looks up belt entity ids.
                    if (!ClawsByTarget.TryGetValue(c.insertTarget, out List<int> il))
                        ClawsByTarget[c.insertTarget] = il = new List<int>();
                    il.Add(i);
                }
            }

            _idxFactory = factory;
            _idxTraffic = traffic;
            _idxBeltCursor = traffic.beltCursor;
            _idxInsCursor = fs != null ? fs.inserterCursor : -1;
            // Taken after the rebuild, so it matches what Tick reads on the next click unless
            // entities are added or removed.
            _idxEntityRecycle = GetEntityRecycleCursor(factory);
        }

        /// <summary>
        /// This reads the non-public entityRecycleCursor by reflection, caching the FieldInfo. It
        /// returns int.MinValue when the field is missing or the read throws.
        /// </summary>
        private static int GetEntityRecycleCursor(PlanetFactory f)
        {
            try
            {
                if (_fiEntityRecycleCursor == null)
                    _fiEntityRecycleCursor = typeof(PlanetFactory).GetField("entityRecycleCursor",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                return _fiEntityRecycleCursor != null ? (int)_fiEntityRecycleCursor.GetValue(f) : int.MinValue;
            }
            catch { return int.MinValue; }
        }

        /// <summary>
        /// This is null until first looked up. If the lookup finds nothing, it is retried on every
        /// call.
        /// </summary>
        private static FieldInfo _fiEntityRecycleCursor;

        /// <summary>
        /// An input id of 0 means no input; TryEnqueue drops it.
        /// </summary>
        private static void EnqueueInputs(CargoTraffic traffic, int beltId, HashSet<int> visited, Queue<int> queue)
        {
            BeltComponent belt = traffic.beltPool[beltId];
            TryEnqueue(traffic, belt.backInputId, visited, queue);
            TryEnqueue(traffic, belt.leftInputId, visited, queue);
            TryEnqueue(traffic, belt.rightInputId, visited, queue);
        }

        /// <summary>
        /// This returns false before Init has bound the entry, or if reading it throws.
        /// </summary>
        internal static bool GetEnable()
        {
            try
            {
                return Enable != null && Enable.Value;
            }
            catch { return false; }
        }

        /// <summary>
        /// The value is written and saved only when the entry exists, but the log line is written
        /// either way. Exceptions are swallowed.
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
        /// This rejects out-of-range ids and freed slots. visited.Add both tests and marks the
        /// belt, so each belt is queued at most once per click.
        /// </summary>
        private static void TryEnqueue(CargoTraffic traffic, int upId, HashSet<int> visited, Queue<int> queue)
        {
            if (upId <= 0 || upId >= traffic.beltPool.Length) return;
            if (traffic.beltPool[upId].id == 0) return;
            if (!visited.Add(upId)) return;
            queue.Enqueue(upId);
        }

        /// <summary>
        /// A popup failure is ignored, so it cannot reach Tick's catch after the items have already
        /// moved.
        /// </summary>
        private static void Notify(string message)
        {
            try
            {
                UIRealtimeTip.Popup(message, true, 0);
            }
            catch { }
        }
    }
}
