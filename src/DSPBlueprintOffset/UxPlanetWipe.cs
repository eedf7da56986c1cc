/*
 * Tallies and tears down one planet's factory, then rebuilds its runtime data so the planet loads
 * as undeveloped. The collectors (CollectEntityContents and the belt-cargo scanners) only read
 * component pools and add item, count and proliferator amounts to an FdRefundAggregator. They must
 * run before teardown, because FinalizePlanetWipe replaces those pools. DeregisterStationGalactic,
 * TeardownEntityVisuals and TeardownPrebuilds remove per-object registrations. FinalizePlanetWipe
 * then closes UI, cleans drones, enemies and warnings, unloads the factory, resets the pools and
 * systems, reloads the factory and waits for it. Game members that are not public are reached by
 * reflection; if one is missing, the step is skipped with a warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// 一键清平台重置的重置核心：汇总建筑与传送带内容物、拆除并重建行星工厂数据，把行星恢复为未开发状态。
    /// 所有反射引用一律做空值守卫，缺失时仅告警。
    /// </summary>
    static class UxPlanetWipe
    {
        /// <summary>
        /// Binding flags for every reflection lookup below: instance members, both public and
        /// non-public.
        /// </summary>
        const BindingFlags BF = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Width of one byte window in a belt path buffer; CollectBeltPathCargo advances by this
        /// and stops StepLen bytes before the buffer end.
        /// </summary>
        const int StepLen = 5;
        /// <summary>
        /// Offset subtracted from each of the four base-100 digit bytes when a cargo pool index is
        /// rebuilt.
        /// </summary>
        const int IdxBase = 1;

        // ---- 反射缓存（缺失时仅告警，不抛出）----

        static readonly FieldInfo FiEntityRecycleCursor = typeof(PlanetFactory).GetField("entityRecycleCursor", BF);
        /// <summary>
        /// Each cursor/capacity pair is written through SetFi during the pool reset in
        /// FinalizePlanetWipe; a null FieldInfo only triggers the one-time warning.
        /// </summary>
        static readonly FieldInfo FiEntityCapacity      = typeof(PlanetFactory).GetField("entityCapacity", BF);
        static readonly FieldInfo FiCraftRecycleCursor  = typeof(PlanetFactory).GetField("craftRecycleCursor", BF);
        static readonly FieldInfo FiCraftCapacity       = typeof(PlanetFactory).GetField("craftCapacity", BF);
        static readonly FieldInfo FiPrebuildRecycleCursor = typeof(PlanetFactory).GetField("prebuildRecycleCursor", BF);
        static readonly FieldInfo FiPrebuildCapacity    = typeof(PlanetFactory).GetField("prebuildCapacity", BF);
        static readonly FieldInfo FiEnemyRecycleCursor  = typeof(PlanetFactory).GetField("enemyRecycleCursor", BF);
        static readonly FieldInfo FiEnemyCapacity       = typeof(PlanetFactory).GetField("enemyCapacity", BF);
        static readonly FieldInfo FiRuinRecycleCursor   = typeof(PlanetFactory).GetField("ruinRecycleCursor", BF);
        static readonly FieldInfo FiRuinCapacity        = typeof(PlanetFactory).GetField("ruinCapacity", BF);

        /// <summary>
        /// Capacity setters called with the new pool sizes after the matching capacity field is
        /// zeroed; invoked via InvokeMi so a missing method does not throw.
        /// </summary>
        static readonly MethodInfo MiSetEntityCapacity  = typeof(PlanetFactory).GetMethod("SetEntityCapacity", BF);
        static readonly MethodInfo MiSetCraftCapacity   = typeof(PlanetFactory).GetMethod("SetCraftCapacity", BF);
        static readonly MethodInfo MiSetPrebuildCapacity = typeof(PlanetFactory).GetMethod("SetPrebuildCapacity", BF);
        /// <summary>
        /// Static initializers run in textual order, so this field must stay above
        /// GetPathBufferLength, whose builder reads it.
        /// </summary>
        static readonly FieldInfo FiPathBufferLength = typeof(CargoPath).GetField("bufferLength", BF);
        /// <summary>
        /// Null when the field is missing or compilation failed; CollectBeltPathCargo then uses the
        /// whole buffer length instead.
        /// </summary>
        static readonly Func<CargoPath, int> GetPathBufferLength = BuildPathBufferLengthGetter();
        /// <summary>
        /// Looks up only the overload taking a single int; any other signature leaves this null and
        /// route removal is skipped with a warning.
        /// </summary>
        static readonly MethodInfo MiRemoveRoute1 = typeof(GalacticTransport).GetMethod("RemoveStation2StationRoute", BF, null, new Type[] { typeof(int) }, null);

        // bufferLength 的读取编译为表达式树，避免逐次反射调用的装箱开销。
        static Func<CargoPath, int> BuildPathBufferLengthGetter()
        {
            // Any failure while building or compiling the expression is swallowed, and the method
            // falls through to return null.
            try
            {
                // Without the FieldInfo there is nothing to read, so the getter stays null.
                if (FiPathBufferLength != null)
                {
                    // Builds p => p.bufferLength as a typed delegate, so each call reads the int
                    // directly with no object[] or boxing.
                    ParameterExpression p = Expression.Parameter(typeof(CargoPath), "p");
                    return Expression.Lambda<Func<CargoPath, int>>(Expression.Field(p, FiPathBufferLength), p).Compile();
                }
            }
            catch { }
            return null;
        }

        /// <summary>诊断输出（反射成员缺失等）。</summary>
        static void Warn(string msg) { FdPlugin.Warn(msg); }

        /// <summary>
        /// One flag shared by SetFi, InvokeMi and DeregisterStationGalactic: only the first missing
        /// reflection member in the process is reported, and later misses are silent.
        /// </summary>
        static bool _rfWarned;

        /// <summary>
        /// Writes an int field through reflection; when fi is null, nothing is written and the
        /// reset carries on without that field.
        /// </summary>
        static void SetFi(FieldInfo fi, object obj, int value, string name)
        {
            // fi.SetValue boxes value; the field must be declared int or SetValue throws.
            if (fi != null) { fi.SetValue(obj, value); return; }
            if (!_rfWarned) { _rfWarned = true; Warn("反射成员缺失（重置不完整）：" + name); }
        }

        /// <summary>
        /// Calls a one-int method through reflection; when mi is null, the call is skipped and the
        /// wipe continues.
        /// </summary>
        static void InvokeMi(MethodInfo mi, object obj, int value, string name)
        {
            if (mi != null) { mi.Invoke(obj, new object[] { value }); return; }
            if (!_rfWarned) { _rfWarned = true; Warn("反射方法缺失（重置不完整）：" + name); }
        }

        // ---------- 集合 ----------

        /// <summary>收集单个实体存储的全部内容物（不删除工厂对象）。</summary>
        internal static void CollectEntityContents(PlanetFactory f, EntityData ed, FdRefundAggregator agg)
        {
            // An id of 0 marks an empty entity slot, and a null aggregator means there is nowhere
            // to record; either case records nothing.
            if (agg == null || ed.id == 0) return;

            // Every component branch below uses the same guard: id above 0, owning system and pool
            // non-null, id inside the pool. Any failed check skips only that component.
            if (ed.storageId > 0 && f.factoryStorage != null && f.factoryStorage.storagePool != null
                && ed.storageId < f.factoryStorage.storagePool.Length)
            {
                StorageComponent sc = f.factoryStorage.storagePool[ed.storageId];
                if (sc != null && sc.grids != null)
                {
                    // Only the first size grids are read when size is positive and fits the array,
                    // otherwise all of them; e.g. size 30 with 40 grids reads 30, and size 0 reads
                    // all 40.
                    int gridLen = sc.size > 0 && sc.size <= sc.grids.Length ? sc.size : sc.grids.Length;
                    for (int gi = gridLen - 1; gi >= 0; gi--)
                    {
                        StorageComponent.GRID g = sc.grids[gi];
                        // Empty or zero-count grids are skipped; every stack is added with its own
                        // inc value.
                        if (g.itemId > 0 && g.count > 0) agg.Add(g.itemId, g.count, g.inc);
                    }
                }
            }

            if (ed.tankId > 0 && f.factoryStorage != null && f.factoryStorage.tankPool != null
                && ed.tankId < f.factoryStorage.tankPool.Length)
            {
                TankComponent tc = f.factoryStorage.tankPool[ed.tankId];
                // Tank contents go in as the fluid item id with its count and inc, like any other
                // item.
                if (tc.fluidId > 0 && tc.fluidCount > 0) agg.Add(tc.fluidId, tc.fluidCount, tc.fluidInc);
            }

            if (ed.minerId > 0 && f.factorySystem != null && f.factorySystem.minerPool != null
                && ed.minerId < f.factorySystem.minerPool.Length)
            {
                // Miner output buffer is refunded with an inc of 0.
                MinerComponent mcp = f.factorySystem.minerPool[ed.minerId];
                if (mcp.productId > 0 && mcp.productCount > 0)
                    agg.Add(mcp.productId, mcp.productCount, 0);
            }

            if (ed.inserterId > 0 && f.factorySystem != null && f.factorySystem.inserterPool != null
                && ed.inserterId < f.factorySystem.inserterPool.Length)
            {
                // Only the item an inserter is carrying at this moment; no inserter without an
                // item is recorded.
                InserterComponent ic = f.factorySystem.inserterPool[ed.inserterId];
                if (ic.itemId > 0 && ic.itemCount > 0) agg.Add(ic.itemId, ic.itemCount, ic.itemInc);
            }

            if (ed.assemblerId > 0 && f.factorySystem != null && f.factorySystem.assemblerPool != null
                && ed.assemblerId < f.factorySystem.assemblerPool.Length)
            {
                AssemblerComponent ac = f.factorySystem.assemblerPool[ed.assemblerId];
                // Assemblers without a recipe or execute data hold nothing to refund here.
                if (ac.recipeId > 0 && ac.recipeExecuteData != null)
                {
                    RecipeExecuteData red = ac.recipeExecuteData;
                    if (red.products != null)
                        for (int pi = red.products.Length - 1; pi >= 0; pi--)
                        {
                            // Finished products are counted only where the product id, the
                            // produced array entry and the index bounds are all valid; e.g.
                            // products [1101], produced [3] adds 3 of item 1101.
                            if (red.products[pi] > 0 && ac.produced != null && pi < ac.produced.Length && ac.produced[pi] > 0)
                                agg.Add(red.products[pi], ac.produced[pi], 0);
                        }

                    if (red.requires != null)
                        for (int ri = red.requires.Length - 1; ri >= 0; ri--)
                        {
                            // Slots with a non-positive required item id are skipped.
                            if (red.requires[ri] <= 0) continue;
                            int served = ac.served != null && ri < ac.served.Length ? ac.served[ri] : 0;
                            int incServed = ac.incServed != null && ri < ac.incServed.Length ? ac.incServed[ri] : 0;
                            // Proliferator points are capped at ten per served item; e.g. served 4
                            // with incServed 55 is recorded as 40.
                            int maxInc = served * 10;
                            // The cap is taken from served before the requireCounts bonus below,
                            // so the bonus items carry no extra inc.
                            if (incServed > maxInc) incServed = maxInc;
                            // While replicating, that slot's requireCounts entry is added to
                            // served; e.g. served 2 with requireCounts 3 records 5.
                            if (ac.replicating && red.requireCounts != null && ri < red.requireCounts.Length)
                                served += red.requireCounts[ri];
                            if (served > 0) agg.Add(red.requires[ri], served, incServed);
                        }
                }
            }

            // All three fractionator buffers share fluidId for the fluid parts; the product buffer
            // uses productId and an inc of 0.
            if (ed.fractionatorId > 0 && f.factorySystem != null && f.factorySystem.fractionatorPool != null
                && ed.fractionatorId < f.factorySystem.fractionatorPool.Length)
            {
                // 分馏塔：输入流体、输出流体、产物
                FractionatorComponent fc = f.factorySystem.fractionatorPool[ed.fractionatorId];
                // Input and output fluid are added as separate entries, each with its own inc.
                if (fc.fluidId > 0 && fc.fluidInputCount > 0)
                    agg.Add(fc.fluidId, fc.fluidInputCount, fc.fluidInputInc);
                if (fc.fluidId > 0 && fc.fluidOutputCount > 0)
                    agg.Add(fc.fluidId, fc.fluidOutputCount, fc.fluidOutputInc);
                if (fc.productId > 0 && fc.productOutputCount > 0)
                    agg.Add(fc.productId, fc.productOutputCount, 0);
            }

            if (ed.ejectorId > 0 && f.factorySystem != null && f.factorySystem.ejectorPool != null
                && ed.ejectorId < f.factorySystem.ejectorPool.Length)
            {
                // Ejector and silo ammo are refunded with their own inc values.
                EjectorComponent ec = f.factorySystem.ejectorPool[ed.ejectorId];
                if (ec.bulletId > 0 && ec.bulletCount > 0) agg.Add(ec.bulletId, ec.bulletCount, ec.bulletInc);
            }

            if (ed.siloId > 0 && f.factorySystem != null && f.factorySystem.siloPool != null
                && ed.siloId < f.factorySystem.siloPool.Length)
            {
                SiloComponent slc = f.factorySystem.siloPool[ed.siloId];
                if (slc.bulletId > 0 && slc.bulletCount > 0) agg.Add(slc.bulletId, slc.bulletCount, slc.bulletInc);
            }

            if (ed.labId > 0 && f.factorySystem != null && f.factorySystem.labPool != null
                && ed.labId < f.factorySystem.labPool.Length)
            {
                // Lab recipe slots use the same product, served, inc-cap and replicating rules as
                // the assembler branch above.
                LabComponent lc = f.factorySystem.labPool[ed.labId];
                if (lc.recipeId > 0 && lc.recipeExecuteData != null)
                {
                    RecipeExecuteData red = lc.recipeExecuteData;
                    if (red.products != null)
                        for (int pi2 = red.products.Length - 1; pi2 >= 0; pi2--)
                            if (red.products[pi2] > 0 && lc.produced != null && pi2 < lc.produced.Length && lc.produced[pi2] > 0)
                                agg.Add(red.products[pi2], lc.produced[pi2], 0);
                    if (red.requires != null)
                        for (int ri2 = red.requires.Length - 1; ri2 >= 0; ri2--)
                        {
                            if (red.requires[ri2] <= 0) continue;
                            int served = lc.served != null && ri2 < lc.served.Length ? lc.served[ri2] : 0;
                            int incServed = lc.incServed != null && ri2 < lc.incServed.Length ? lc.incServed[ri2] : 0;
                            // Same cap as assemblers: inc may not exceed ten times served, taken
                            // before the replicating bonus.
                            int maxInc = served * 10;
                            if (incServed > maxInc) incServed = maxInc;
                            if (lc.replicating && red.requireCounts != null && ri2 < red.requireCounts.Length)
                                served += red.requireCounts[ri2];
                            if (served > 0) agg.Add(red.requires[ri2], served, incServed);
                        }
                }

                // 研究站矩阵队列：matrixServed / matrixIncServed 以 3600 为一个矩阵
                if (lc.researchMode && lc.matrixServed != null && LabComponent.matrixIds != null)
                {
                    // The loop stops once mi reaches the end of the shared matrixIds table, so a
                    // longer matrixServed array is only partly read.
                    for (int mi = lc.matrixServed.Length - 1; mi >= 0; mi--)
                    {
                        if (mi >= LabComponent.matrixIds.Length) break;
                        // Integer division drops partial matrices; e.g. 7300 served becomes 2, and
                        // any amount under 3600 adds nothing.
                        int matrixCount = lc.matrixServed[mi] / 3600;
                        // Inc is divided by the same 3600, so it also rounds down per matrix.
                        int matrixInc = lc.matrixIncServed != null && mi < lc.matrixIncServed.Length
                            ? lc.matrixIncServed[mi] / 3600 : 0;
                        if (LabComponent.matrixIds[mi] > 0 && matrixCount > 0) agg.Add(LabComponent.matrixIds[mi], matrixCount, matrixInc);
                    }
                }
            }

            if (ed.dispenserId > 0 && f.transport != null && f.transport.dispenserPool != null
                && ed.dispenserId < f.transport.dispenserPool.Length)
            {
                // dispenserPool holds references, so a null entry is possible and is checked here,
                // unlike the struct pools above.
                DispenserComponent dc = f.transport.dispenserPool[ed.dispenserId];
                if (dc != null)
                {
                    // 配送器：暂存包裹 + 空闲/工作中的配送运输机（5003）
                    if (dc.holdupPackage != null)
                        for (int pi3 = dc.holdupPackage.Length - 1; pi3 >= 0; pi3--)
                        {
                            // Only package slots with an item and a positive count are added.
                            DispenserStore ds = dc.holdupPackage[pi3];
                            if (ds.itemId > 0 && ds.count > 0) agg.Add(ds.itemId, ds.count, ds.inc);
                        }

                    // Idle and working couriers are summed into one count under the constant item
                    // id 5003.
                    int couriers = dc.idleCourierCount + dc.workCourierCount;
                    if (couriers > 0) agg.Add(5003, couriers, 0);
                }
            }

            if (ed.turretId > 0 && f.defenseSystem != null && f.defenseSystem.turrets != null
                && f.defenseSystem.turrets.buffer != null && ed.turretId < f.defenseSystem.turrets.buffer.Length)
            {
                // Turret ammo is read from the defense system's turret buffer, guarded by the same
                // bounds checks.
                TurretComponent turret = f.defenseSystem.turrets.buffer[ed.turretId];
                if (turret.itemId > 0 && turret.itemCount > 0) agg.Add(turret.itemId, turret.itemCount, turret.itemInc);
            }

            if (ed.battleBaseId > 0 && f.defenseSystem != null && f.defenseSystem.battleBases != null
                && f.defenseSystem.battleBases.buffer != null && ed.battleBaseId < f.defenseSystem.battleBases.buffer.Length)
            {
                // 战场分析基站：首个舰队中的战机
                BattleBaseComponent battleBase = f.defenseSystem.battleBases.buffer[ed.battleBaseId];
                // Only moduleFleets[0] is examined, and its fighters count only when its fleetId
                // is 0.
                if (battleBase != null && battleBase.combatModule != null && battleBase.combatModule.moduleFleets != null
                    && battleBase.combatModule.moduleFleets.Length > 0)
                {
                    ModuleFleet fleet = battleBase.combatModule.moduleFleets[0];
                    if (fleet.fleetId == 0 && fleet.fighters != null)
                        for (int fi = fleet.fighters.Length - 1; fi >= 0; fi--)
                        {
                            ModuleFighter ft = fleet.fighters[fi];
                            // Fighters are refunded with an inc of 0.
                            if (ft.itemId > 0 && ft.count > 0) agg.Add(ft.itemId, ft.count, 0);
                        }
                }
            }

            if (ed.powerGenId > 0 && f.powerSystem != null && f.powerSystem.genPool != null
                && ed.powerGenId < f.powerSystem.genPool.Length)
            {
                // 发电机：燃料、伽马产物、催化剂
                PowerGeneratorComponent pg = f.powerSystem.genPool[ed.powerGenId];
                // Fuel, gamma product and catalyst are checked on their own, so a generator can
                // add up to three entries.
                if (pg.fuelId > 0 && pg.fuelCount > 0) agg.Add(pg.fuelId, pg.fuelCount, pg.fuelInc);
                // productCount is cast to int, truncating any fraction; e.g. 2.9 adds 2. It is
                // read only when gamma is set.
                if (pg.gamma && pg.productId > 0 && (int)pg.productCount > 0) agg.Add(pg.productId, (int)pg.productCount, 0);
                if (pg.catalystId > 0 && pg.catalystCount > 0) agg.Add(pg.catalystId, pg.catalystCount, pg.catalystInc);
            }

            if (ed.powerExcId > 0 && f.powerSystem != null && f.powerSystem.excPool != null
                && ed.powerExcId < f.powerSystem.excPool.Length)
            {
                // 能量枢纽：空/满蓄电器
                PowerExchangerComponent pe = f.powerSystem.excPool[ed.powerExcId];
                if (pe.emptyId > 0 && pe.emptyCount > 0) agg.Add(pe.emptyId, pe.emptyCount, pe.emptyInc);
                if (pe.fullId > 0 && pe.fullCount > 0) agg.Add(pe.fullId, pe.fullCount, pe.fullInc);
            }

            if (ed.spraycoaterId > 0 && f.cargoTraffic != null && f.cargoTraffic.spraycoaterPool != null
                && ed.spraycoaterId < f.cargoTraffic.spraycoaterPool.Length)
            {
                // 喷涂机：incCount 按增产剂 HpMax 折回个数
                SpraycoaterComponent sprc = f.cargoTraffic.spraycoaterPool[ed.spraycoaterId];
                // incCount is stored in proliferator points and is turned back into whole items
                // with the item's HpMax.
                if (sprc.incItemId > 0 && sprc.incCount > 0)
                {
                    ItemProto inkProto = LDB.items.Select(sprc.incItemId);
                    // An unknown item or an HpMax of 0 adds nothing, so there is no division by
                    // zero.
                    int hpMax = inkProto != null ? inkProto.HpMax : 0;
                    // Remainders are dropped; e.g. incCount 130 with HpMax 60 refunds 2 items.
                    if (hpMax > 0) agg.Add(sprc.incItemId, sprc.incCount / hpMax, 0);
                }
            }

            if (ed.pilerId > 0 && f.cargoTraffic != null && f.cargoTraffic.pilerPool != null
                && ed.pilerId < f.cargoTraffic.pilerPool.Length)
            {
                // 集装器双缓存
                PilerComponent pc = f.cargoTraffic.pilerPool[ed.pilerId];
                // The two piler caches are independent; each is added only when its item id and
                // stack are positive.
                if (pc.cacheItemId1 > 0 && pc.cacheCargoStack1 > 0) agg.Add(pc.cacheItemId1, pc.cacheCargoStack1, pc.cacheCargoInc1);
                if (pc.cacheItemId2 > 0 && pc.cacheCargoStack2 > 0) agg.Add(pc.cacheItemId2, pc.cacheCargoStack2, pc.cacheCargoInc2);
            }
        }

        /// <summary>
        /// 按 pathBuffer 解码单条传送带路径上的货物：标记字节（≥246）之后 4 字节编码货物池下标，
        /// 必须在路径被清理之前扫描。
        /// </summary>
        internal static void CollectBeltPathCargo(CargoTraffic ct, CargoPath path, FdRefundAggregator agg)
        {
            // Missing traffic, path or aggregator records nothing.
            if (ct == null || path == null || agg == null) return;
            byte[] buf = path.buffer;
            // Buffers shorter than 6 bytes cannot hold a marker and a 4-byte payload, so they are
            // skipped.
            if (buf == null || buf.Length < 6) return;
            int len = GetPathBufferLength != null ? GetPathBufferLength(path) : buf.Length;
            // If the getter is missing, or returns a length of 5 or less or one beyond the array,
            // the full array length is used instead.
            if (len <= StepLen || len > buf.Length) len = buf.Length;
            // stop is the last start index for a full StepLen window; e.g. len 23 gives stop 18.
            int stop = len - StepLen;
            // Cargo ids are indexes into the path's container pool, so with no pool there is
            // nothing to decode.
            Cargo[] pool = path.cargoContainer != null ? path.cargoContainer.cargoPool : null;
            if (pool == null) return;
            int i = 0;
            while (i <= stop)
            {
                byte b = buf[i];
                // Bytes below 246 are not markers, so the scan jumps one window. If the jump
                // passes stop by less than StepLen it is pulled back to stop, so the final window
                // is still read; e.g. stop 18, i 15 → 20 → 18.
                if (b < 246) { i += StepLen; if (i > stop && i < stop + StepLen) i = stop; continue; }
                // Marker bytes 246–250 shift i by 4 down to 0; e.g. byte 248 moves i forward 2
                // before the payload is read.
                int step = 250 - b;
                if (step > 0) i += step;
                // The payload needs bytes i+1 to i+4 below len; a marker too near the end ends the
                // scan.
                if (i + 4 >= len) break; // 无完整载荷
                // Four base-100 digits, low digit first, each offset by IdxBase; e.g. bytes 2, 3,
                // 1, 1 give 1 + 2·100 = 201.
                int pooledId = (buf[i + 1] - IdxBase) + (buf[i + 2] - IdxBase) * 100
                    + (buf[i + 3] - IdxBase) * 10000 + (buf[i + 4] - IdxBase) * 1000000;
                // Index 0 and indexes past the pool are ignored, as are empty cargo entries.
                if (pooledId > 0 && pooledId < pool.Length)
                {
                    Cargo cg = pool[pooledId];
                    if (cg.stack > 0 && cg.item > 0) agg.Add(cg.item, cg.stack, cg.inc);
                }
                // Moves past the marker window and the payload window together before looking for
                // the next marker.
                i += StepLen * 2;
            }
        }

        /// <summary>
        /// 实体传送带所在路径的货物扫描；按路径 id 去重（同一路径只记一次）。返回是否扫描了该路径。
        /// </summary>
        internal static bool CollectBeltEntityCargo(PlanetFactory f, EntityData ed, FdRefundAggregator agg, HashSet<int> seen)
        {
            // Entities without a belt, or whose belt id is outside beltPool, return false.
            if (ed.beltId <= 0 || f.cargoTraffic == null || f.cargoTraffic.beltPool == null) return false;
            if (ed.beltId >= f.cargoTraffic.beltPool.Length) return false;
            // Many belt entities share one path, so deduplication is by segPathId, not by belt id.
            int pid = f.cargoTraffic.beltPool[ed.beltId].segPathId;
            // seen.Add returns false for a path already seen, which prevents counting its cargo
            // twice. A null set makes every call return false.
            if (pid <= 0 || seen == null || !seen.Add(pid)) return false;
            // The id is already in seen at this point, so an out-of-range path is not retried by
            // later belts.
            if (f.cargoTraffic.pathPool == null || pid >= f.cargoTraffic.pathPool.Length) return false;
            CollectBeltPathCargo(f.cargoTraffic, f.cargoTraffic.pathPool[pid], agg);
            return true;
        }

        /// <summary>扫描行星全部传送带路径上的货物。</summary>
        internal static void CollectPlanetBeltCargo(PlanetFactory f, FdRefundAggregator agg)
        {
            if (f.cargoTraffic == null || f.cargoTraffic.pathPool == null || agg == null) return;
            // Walks path ids from the last used one down to 1; slot 0 is never scanned. Null slots
            // are handled inside CollectBeltPathCargo.
            int hi = Math.Min(f.cargoTraffic.pathCursor, f.cargoTraffic.pathPool.Length) - 1;
            for (int i = hi; i >= 1; i--) CollectBeltPathCargo(f.cargoTraffic, f.cargoTraffic.pathPool[i], agg);
        }

        // ---------- 拆除 ----------

        /// <summary>从星际运输注销物流站（回收 gid、移除航线、刷新运输），并复位站点组件。</summary>
        internal static void DeregisterStationGalactic(PlanetFactory f, StationComponent sc)
        {
            // A null station returns with no change.
            if (sc == null) return;
            GalacticTransport gt = GameMain.data != null ? GameMain.data.galacticTransport : null;
            if (gt != null)
            {
                // gid is read before sc.Reset, because Reset would clear it.
                int gid = sc.gid;
                // Deregistration runs only when gid points at a live slot in the galactic pool;
                // sc.Reset below runs in every case.
                if (gid > 0 && gt.stationPool != null && gid < gt.stationPool.Length && gt.stationPool[gid] != null)
                {
                    // The slot is cleared and gid pushed onto the recycle stack so a later station
                    // can reuse it; the push is skipped if the cursor is already at or past the
                    // array end.
                    gt.stationPool[gid] = null;
                    if (gt.stationRecycle != null)
                    {
                        int recycleCursor = gt.stationRecycleCursor;
                        if (recycleCursor >= 0 && recycleCursor < gt.stationRecycle.Length)
                        { gt.stationRecycle[recycleCursor] = gid; gt.stationRecycleCursor = recycleCursor + 1; }
                    }
                    // Routes between this station and others are removed before RefreshTraffic
                    // recomputes traffic for the gid.
                    if (MiRemoveRoute1 != null) MiRemoveRoute1.Invoke(gt, new object[] { gid });
                    else if (!_rfWarned) { _rfWarned = true; Warn("反射方法缺失：GalacticTransport.RemoveStation2StationRoute(int)"); }
                    gt.RefreshTraffic(gid);
                }
            }
            sc.Reset();
        }

        /// <summary>删除单个实体的模型/碰撞体/标记/迷你建筑/音频（前后各调用一次拆除钩子）。</summary>
        internal static void TeardownEntityVisuals(PlanetFactory f, EntityData ed)
        {
            // Id 0 is an empty slot; neither dismantle hook fires for it.
            if (ed.id == 0) return;
            // BeforeDismantleObject runs before any registration is removed, and OnDismantleObject
            // runs after all of them.
            f.BeforeDismantleObject(ed.id);
            // Each block clears its id field after removal; a zero id, or a missing owning system,
            // skips that part.
            if (ed.markerId > 0 && f.digitalSystem != null)
            {
                f.digitalSystem.RemoveMarkerComponent(ed.markerId);
                ed.markerId = 0;
            }
            if (ed.colliderId > 0 && f.planet != null && f.planet.physics != null)
            {
                // The physics layer is told about the removal after the collider data is unlinked.
                f.planet.physics.RemoveLinkedColliderData(ed.colliderId);
                f.planet.physics.NotifyObjectRemove(EObjectType.Entity, ed.id);
                ed.colliderId = 0;
            }
            // GPU instance models are removed only while this factory is the gpuiManager's active
            // one; otherwise modelId is left as it is.
            if (ed.modelId > 0 && GameMain.gpuiManager != null && GameMain.gpuiManager.activeFactory == f)
            {
                GameMain.gpuiManager.RemoveModel(ed.modelIndex, ed.modelId, true);
                ed.modelId = 0;
            }
            if (ed.mmblockId > 0 && f.blockContainer != null)
            {
                f.blockContainer.RemoveMiniBlock(ed.mmblockId);
                ed.mmblockId = 0;
            }
            if (ed.audioId > 0 && f.planet != null && f.planet.audio != null)
            {
                f.planet.audio.RemoveAudioData(ed.audioId);
                ed.audioId = 0;
            }
            f.OnDismantleObject(ed.id);
        }

        /// <summary>移除建造预览的模型与碰撞体。</summary>
        internal static void TeardownPrebuilds(PlanetFactory f)
        {
            // Removes only the visuals and colliders of pending builds; prebuildPool itself is
            // reset later in FinalizePlanetWipe.
            if (f.prebuildPool == null) return;
            int hi = Math.Min(f.prebuildCursor, f.prebuildPool.Length) - 1;
            for (int i = hi; i >= 0; i--)
            {
                // A slot whose id does not equal its index is free or recycled and is skipped.
                PrebuildData p = f.prebuildPool[i];
                if (p.id != i) continue;
                if (p.colliderId > 0 && f.planet != null && f.planet.physics != null)
                    f.planet.physics.RemoveLinkedColliderData(p.colliderId);
                // Prebuild models are removed regardless of which factory is active in
                // gpuiManager.
                if (p.modelId > 0 && GameMain.gpuiManager != null)
                    GameMain.gpuiManager.RemovePrebuildModel(p.modelIndex, p.modelId, true);
            }
        }
        // ---------- 重建 ----------

        /// <summary>卸载行星工厂、复位各数据池并重建全部工厂子系统，然后重新加载工厂。</summary>
        internal static void FinalizePlanetWipe(PlanetFactory f, PlanetData p)
        {
            // Each phase before UnloadFactory sits in its own try/catch, so a failure logs a
            // warning and the next phase still runs.
            try
            {
                UIRoot ui = UIRoot.instance;
                if (ui != null && ui.uiGame != null)
                {
                    ui.uiGame.ShutAllFunctionWindow();
                    ui.uiGame.ShutAllFullScreens();
                }
            }
            catch (Exception exUi) { Warn("关闭UI异常：" + exUi.Message); }

            // 关闭建造模式
            try
            {
                // Leaves build mode so no build preview or cursor is still aimed at the factory
                // being replaced.
                Player pl = GameMain.mainPlayer;
                PlayerAction_Build ab = pl != null && pl.controller != null ? pl.controller.actionBuild : null;
                if (ab != null) ab.Close();
            }
            catch (Exception exAb) { Warn("关闭建造模式异常：" + exAb.Message); }

            // 机甲地面舰队：停用并移除已启用的舰队
            try
            {
                Mecha mecha = GameMain.mainPlayer != null ? GameMain.mainPlayer.mecha : null;
                if (mecha != null && mecha.groundCombatModule != null && mecha.groundCombatModule.moduleFleets != null)
                {
                    ModuleFleet[] fleets = mecha.groundCombatModule.moduleFleets;
                    // Iterates backwards; each enabled fleet with an id is disabled, then removed
                    // directly at its index.
                    for (int i = fleets.Length - 1; i >= 0; i--)
                    {
                        ModuleFleet mf = fleets[i];
                        if (mf.fleetId > 0 && mf.fleetEnabled) { mf.fleetEnabled = false; mecha.groundCombatModule.RemoveFleetDirectly(i); }
                    }
                }
            }
            catch (Exception exMf) { Warn("机甲舰队回收异常：" + exMf.Message); }

            // 建造无人机：机甲所属无人机移除载具并归还空闲数，其余复位移动速度；清空建造统计与机甲建造目标
            try
            {
                ConstructionSystem csys = f.constructionSystem;
                Mecha mecha = GameMain.mainPlayer != null ? GameMain.mainPlayer.mecha : null;
                GameHistoryData hist = mecha != null ? mecha.history : null;
                if (csys != null && csys.drones != null && csys.drones.buffer != null)
                {
                    // Drone slot 0 is skipped. ResetDroneTargets works on the buffer element by
                    // ref, so dc is copied only after the targets are cleared.
                    for (int i = csys.drones.cursor - 1; i >= 1; i--)
                    {
                        csys.ResetDroneTargets(ref csys.drones.buffer[i]);
                        DroneComponent dc = csys.drones.buffer[i];
                        if (dc.id <= 0) continue;
                        // Owner 0 drones have their craft removed and add one to the mecha's idle
                        // drone count; all other drones stay and get their movement reset.
                        if (dc.owner == 0)
                        {
                            if (dc.craftId > 0) f.RemoveCraftWithComponents(dc.craftId);
                            if (mecha != null && mecha.constructionModule != null) mecha.constructionModule.droneIdleCount++;
                        }
                        else
                        {
                            // Movement comes from the mecha history, or 0 when there is no
                            // history; the copy is written back because dc is a separate value.
                            dc.movement = hist != null ? hist.constructionDroneMovement : 0;
                            csys.drones.buffer[i] = dc;
                        }
                    }
                }
                if (csys != null && csys.constructStats != null && csys.constructStats.buffer != null)
                {
                    // Every construct stat with a positive id is removed, from the cursor down to
                    // index 0.
                    for (int i = csys.constructStats.cursor - 1; i >= 0; i--)
                    {
                        ConstructStat cs = csys.constructStats.buffer[i];
                        if (cs.id > 0) csys.RemoveConstructStat(cs.id);
                    }
                }
                if (mecha != null && mecha.constructionModule != null)
                {
                    // The mecha's build, repair and auto-reconstruct targets are cleared along
                    // with their counters, so nothing still points at entities of the old factory.
                    mecha.constructionModule.autoReconstructTargetTotalCount = 0;
                    mecha.constructionModule.buildTargetTotalCount = 0;
                    mecha.constructionModule.repairTargetTotalCount = 0;
                    mecha.constructionModule.autoReconstructTargets = null;
                    mecha.constructionModule.buildTargets = null;
                    mecha.constructionModule.repairTargets = null;
                    mecha.constructionModule.tmpTargets = null;
                    mecha.constructionModule.tmpTargetsHash = null;
                    mecha.constructionModule.checkItemCursor = 0;
                }
            }
            catch (Exception exCDM) { Warn("建造无人机清理异常：" + exCDM.Message); }

            // 黑雾：解除中继站对本行星的锁定，清除地面敌人与进攻提示
            try
            {
                SpaceSector sector = GameMain.spaceSector;
                // Uses the hive of this planet's star, picked by star index; with no star, a bad
                // index or no sectors, the relay step is skipped.
                EnemyDFHiveSystem hive = sector != null && sector.dfHives != null && p.star != null
                    && p.star.index >= 0 && p.star.index < sector.dfHives.Length ? sector.dfHives[p.star.index] : null;
                if (hive != null && hive.relays != null && hive.relays.buffer != null)
                {
                    for (int ri = hive.relays.buffer.Length - 1; ri >= 0; ri--)
                    {
                        DFRelayComponent relay = hive.relays.buffer[ri];
                        // Relay slots whose id does not match their index are free and skipped.
                        if (relay == null || relay.id != ri) continue;
                        if (relay.targetAstroId == p.astroId || relay.searchAstroId == p.astroId)
                        {
                            relay.targetAstroId = 0;
                            relay.searchAstroId = 0;
                            // The neutralized counter is checked and bumped before LeaveBase is
                            // called, and only for relays that had a base.
                            if (relay.baseId > 0) hive.relayNeutralizedCounter++;
                            relay.LeaveBase();
                        }
                    }
                }
                if (f.enemyPool != null)
                {
                    // Enemy slot 0 is skipped, along with free slots whose id does not match their
                    // index.
                    for (int ei = Math.Min(f.enemyCursor, f.enemyPool.Length) - 1; ei >= 1; ei--)
                    {
                        EnemyData en = f.enemyPool[ei];
                        if (en.id != ei) continue;
                        int csId = en.combatStatId;
                        if (csId > 0 && f.skillSystem != null && f.skillSystem.combatStats != null
                            && f.skillSystem.combatStats.buffer != null && csId < f.skillSystem.combatStats.buffer.Length)
                        {
                            // The combat stat is unregistered as a skill target and removed before
                            // the enemy is killed, so no skill keeps pointing at it.
                            CombatStat stat = f.skillSystem.combatStats.buffer[csId];
                            f.skillSystem.OnRemovingSkillTarget(csId, stat.originAstroId, ETargetType.CombatStat);
                            f.skillSystem.combatStats.Remove(csId);
                        }
                        // KillEnemyFinally takes the stat by ref, so a local copy of
                        // CombatStat.empty is passed in.
                        CombatStat emptyStat = CombatStat.empty;
                        f.KillEnemyFinally(ei, ref emptyStat);
                    }
                }
                // Releases the ground enemy system before it is replaced by a new
                // EnemyDFGroundSystem further down.
                if (f.enemySystem != null) f.enemySystem.Free();
                UIRoot ui2 = UIRoot.instance;
                if (ui2 != null && ui2.uiGame != null && ui2.uiGame.dfAssaultTip != null)
                    ui2.uiGame.dfAssaultTip.ClearAllSpots();
            }
            catch (Exception exDf) { Warn("黑雾清理异常：" + exDf.Message); }

            // 成就：为每台发电机发出拆除通知
            try
            {
                // Runs before UnloadFactory and the pool reset, while entityPool still holds the
                // protoId of each generator entity.
                GameScenarioLogic scen = GameMain.gameScenario;
                if (scen != null && scen.achievementLogic != null && f.powerSystem != null
                    && f.powerSystem.genPool != null && f.entityPool != null)
                {
                    foreach (PowerGeneratorComponent gen in f.powerSystem.genPool)
                    {
                        // Free generator slots and entity ids outside entityPool are skipped.
                        if (gen.id <= 0 || gen.entityId <= 0 || gen.entityId >= f.entityPool.Length) continue;
                        int protoId = f.entityPool[gen.entityId].protoId;
                        if (protoId > 0)
                        {
                            // Both the before-dismantle and the on-dismantle notifications are
                            // sent for each generator, in that order.
                            scen.achievementLogic.NotifyBeforeDismantleEntity(p.id, protoId, gen.entityId);
                            scen.achievementLogic.NotifyOnDismantleEntity(p.id, protoId, gen.entityId);
                        }
                    }
                }
            }
            catch (Exception exAch) { Warn("成就通知异常：" + exAch.Message); }

            // Unloads the factory before its pools are reset below; the wipe ends with LoadFactory
            // to bring it back.
            p.UnloadFactory();

            // 移除属于本工厂的警告
            try
            {
                WarningSystem ws = GameMain.data != null ? GameMain.data.warningSystem : null;
                if (ws != null && ws.warningPool != null)
                {
                    // A warning is removed when its factoryId equals this factory's index, or when
                    // factoryId is -4 and its astroId equals this planet's id.
                    int factoryIndex = f.index;
                    for (int wi = Math.Min(ws.warningCursor, ws.warningPool.Length) - 1; wi >= 0; wi--)
                    {
                        WarningData wd = ws.warningPool[wi];
                        if (wd.id != wi) continue;
                        if (wd.factoryId == factoryIndex || (wd.factoryId == -4 && wd.astroId == p.id))
                            ws.RemoveWarningData(wd.id);
                    }
                }
            }
            catch (Exception exW) { Warn("警告清理异常：" + exW.Message); }

            // Combat-mode saves get 1024 slots for the enemy and ruin pools, others get 32.
            int smallCapacity = GameMain.data != null && GameMain.data.gameDesc != null && GameMain.data.gameDesc.isCombatMode ? 1024 : 32;

            // 复位各数据池
            f.entityCursor = 1;
            SetFi(FiEntityRecycleCursor, f, 0, "entityRecycleCursor");
            SetFi(FiEntityCapacity, f, 0, "entityCapacity");
            InvokeMi(MiSetEntityCapacity, f, 1024, "SetEntityCapacity");
            f.craftCursor = 1;
            SetFi(FiCraftRecycleCursor, f, 0, "craftRecycleCursor");
            SetFi(FiCraftCapacity, f, 0, "craftCapacity");
            InvokeMi(MiSetCraftCapacity, f, 128, "SetCraftCapacity");
            f.prebuildCursor = 1;
            SetFi(FiPrebuildRecycleCursor, f, 0, "prebuildRecycleCursor");
            SetFi(FiPrebuildCapacity, f, 0, "prebuildCapacity");
            InvokeMi(MiSetPrebuildCapacity, f, 256, "SetPrebuildCapacity");
            f.enemyCursor = 1;
            SetFi(FiEnemyRecycleCursor, f, 0, "enemyRecycleCursor");
            SetFi(FiEnemyCapacity, f, 0, "enemyCapacity");
            // The enemy and ruin pools use the public setters directly; only the cursor and
            // capacity fields go through reflection.
            f.SetEnemyCapacity(smallCapacity);

            // Each subsystem is replaced by a new empty instance built for this planet, which
            // drops every component pool the collectors read from.
            f.hashSystemDynamic = new HashSystem();
            f.hashSystemStatic = new HashSystem();
            f.cargoContainer = new CargoContainer();
            f.cargoTraffic = new CargoTraffic(p);
            f.blockContainer = new MiniBlockContainer();
            f.factoryStorage = new FactoryStorage(p);
            f.powerSystem = new PowerSystem(p);
            f.constructionSystem = new ConstructionSystem(p);
            // 矿脉上的采矿机登记清零
            if (f.veinPool != null)
            {
                // Vein slot 0 is skipped. Miner ids stored on veins point into the old
                // factorySystem pool, which is replaced a few lines below.
                for (int vi = f.veinPool.Length - 1; vi >= 1; vi--)
                {
                    f.veinPool[vi].minerCount = 0;
                    f.veinPool[vi].minerId0 = 0;
                    f.veinPool[vi].minerId1 = 0;
                    f.veinPool[vi].minerId2 = 0;
                    f.veinPool[vi].minerId3 = 0;
                }
            }
            // Vein and vegetation hash addresses and vein groups are rebuilt so the new hash
            // systems hold the surviving natural objects.
            f.InitVeinHashAddress();
            f.RecalculateAllVeinGroups();
            f.InitVegeHashAddress();
            f.ruinCursor = 1;
            SetFi(FiRuinRecycleCursor, f, 0, "ruinRecycleCursor");
            SetFi(FiRuinCapacity, f, 0, "ruinCapacity");
            f.SetRuinCapacity(smallCapacity);
            f.factorySystem = new FactorySystem(p);
            f.enemySystem = new EnemyDFGroundSystem(p);
            f.combatGroundSystem = new CombatGroundSystem(p);
            f.defenseSystem = new DefenseSystem(p);
            f.planetATField = new PlanetATField(p);

            GameData gd = GameMain.data;
            // PlanetTransport needs Init after it is built, before the hash refresh and the
            // factory reload.
            f.transport = new PlanetTransport(gd, p);
            f.transport.Init();

            // Runs only after every system above has been replaced, so the hashes are built from
            // the new objects.
            f.RefreshHashSystems();

            // 平台系统：新建后导入旧系统的导出数据
            try
            {
                // The old platform system's data is exported to memory and imported into a fresh
                // instance, so that data survives the wipe.
                PlatformSystem oldsys = f.platformSystem;
                MemoryStream ms = new MemoryStream();
                if (oldsys != null)
                {
                    // The writer is opened with leaveOpen set to true, so closing it keeps the
                    // stream readable for the import.
                    BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8, true);
                    oldsys.Export(bw);
                    bw.Close();
                }
                // The new instance is created even when there was no old system; in that case
                // nothing is imported.
                f.platformSystem = new PlatformSystem(p, true);
                if (oldsys != null)
                {
                    ms.Position = 0;
                    BinaryReader br = new BinaryReader(ms);
                    f.platformSystem.Import(br);
                    br.Close();
                }
                ms.Close();
            }
            catch (Exception exPs) { Warn("平台系统重置异常：" + exPs.Message); }
            f.digitalSystem = new DigitalSystem(p);

            // Reload reads the rebuilt, empty data. The loop below pumps
            // PlanetModelingManager.Update and yields the thread until factoryLoaded is set.
            p.LoadFactory();
            // 等待工厂加载完成
            int spin = 0;
            // At most 200000 passes; if the factory still is not loaded, only a warning is logged
            // and the method goes on.
            while (!p.factoryLoaded && spin < 200000) { PlanetModelingManager.Update(); Thread.Sleep(0); spin++; }
            if (!p.factoryLoaded) Warn("工厂重载等待超时（200000 帧自旋）。");

            // 触发星际物流站移除事件
            try
            {
                // Fires the galactic transport's station-removed callback once, after the reload,
                // if one is set.
                GameData gdx = GameMain.data;
                Action act = gdx != null && gdx.galacticTransport != null ? gdx.galacticTransport.OnStellarStationRemoved : null;
                if (act != null) act();
            }
            catch (Exception exEv) { Warn("星系站点事件异常：" + exEv.Message); }
        }

    }
}
