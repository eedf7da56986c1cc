/*
 * Counts and collects the entities of one planet factory by scanning entityPool from id 1 up to
 * entityCursor, clamped to the pool length. Both methods follow the same pattern. When parallel is
 * off or there are fewer than 4096 slots, one loop runs. Otherwise the range is cut into 2 to 16
 * contiguous buckets, each Task fills its own container, and the containers are merged after
 * Task.WaitAll. ScanCounts returns a protoId-to-count map and CollectTargets returns matching
 * entity ids sorted high to low; neither writes to the factory.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DSPBlueprintOffset
{
    // 拆除模式 — 惰性扫描
    //
    //   这个类只放两件纯数据活 —— 数索引数量、收集索引。
    //   cursor 以内的 entityPool 全扫一遍；实体多且允许并行时，按核数分桶用 Task 并发扫描。
    internal static class DemolishEngine
    {
        /// <summary>把 cursor 内的实体按 protoId 计数（用于对账与进度条）。
        /// 仅当允许并行且实体数 ≥4096 才走并行；
        /// 小集合单跑，省掉 fork/join 开销。</summary>
        internal static Dictionary<int, int> ScanCounts(PlanetFactory factory, bool parallel)
        {
            // This dictionary is returned on every path, so callers get an empty map rather than
            // null when the factory or pool is missing.
            Dictionary<int, int> total = new Dictionary<int, int>(128);
            if (factory == null || factory.entityPool == null) return total;

            EntityData[] pool = factory.entityPool;
            int end = factory.entityCursor;
            // A negative cursor becomes an empty scan instead of a negative loop bound.
            if (end < 0) end = 0;
            if (end > pool.Length) end = pool.Length;   // cursor 可能略大于容量

            if (!parallel || end < 4096)
            {
                // Slot 0 is never scanned, and a protoId of 0 or below marks an empty slot that is
                // skipped.
                for (int id = 1; id < end; id++)
                {
                    int p = pool[id].protoId;
                    if (p <= 0) continue;
                    int cur;
                    // For a new key TryGetValue leaves cur at 0, so the first hit stores 1.
                    total.TryGetValue(p, out cur);
                    total[p] = cur + 1;
                }
                return total;
            }

            // 按核数分桶：不上 AsParallel，避免 LINQ 的装箱与动态分区开销。
            int buckets = Math.Max(2, Math.Min(16, Environment.ProcessorCount));
            // Ceiling division makes the buckets reach end together. For example, end 5000 with 8
            // buckets gives step 625: bucket 0 covers ids 1–625, and bucket 7 covers 4376–4999
            // because to clamps 5001 down to 5000. A trailing bucket whose from lies past end runs
            // no iterations.
            int step = (end + buckets - 1) / buckets;
            Dictionary<int, int>[] locals = new Dictionary<int, int>[buckets];
            Task[] tasks = new Task[buckets];
            for (int b = 0; b < buckets; b++)
            {
                // from, to and part are declared inside the loop so each lambda captures its own
                // copies rather than the shared b.
                int from = 1 + b * step;
                int to = Math.Min(end, from + step);
                // Each task writes only to its own dictionary because Dictionary does not support
                // concurrent writers; the pool itself is only read.
                Dictionary<int, int> part = new Dictionary<int, int>(64);
                locals[b] = part;
                tasks[b] = Task.Run(() =>
                {
                    for (int id = from; id < to; id++)
                    {
                        int p = pool[id].protoId;
                        if (p <= 0) continue;
                        int cur;
                        part.TryGetValue(p, out cur);
                        part[p] = cur + 1;
                    }
                });
            }
            try
            {
                // If any task faults, WaitAll throws before merging starts, so the catch recount
                // begins from an empty total.
                Task.WaitAll(tasks);
                // The buckets cover disjoint id ranges, so summing each key across them gives the
                // same counts as the single loop.
                for (int b = 0; b < buckets; b++)
                {
                    foreach (KeyValuePair<int, int> kv in locals[b])
                    {
                        int cur;
                        total.TryGetValue(kv.Key, out cur);
                        total[kv.Key] = cur + kv.Value;
                    }
                }
            }
            catch (Exception)
            {
                // 并行出异常：回退单核重算一遍（正确性优先）。
                for (int id = 1; id < end; id++)
                {
                    int p = pool[id].protoId;
                    if (p <= 0) continue;
                    int cur;
                    total.TryGetValue(p, out cur);
                    total[p] = cur + 1;
                }
            }
            return total;
        }

        /// <summary>收集 protoFilter 命中的所有 entityId（从大到小排序）。</summary>
        internal static List<int> CollectTargets(PlanetFactory factory, HashSet<int> protoFilter, bool parallel)
        {
            List<int> all = new List<int>(256);
            // A null or empty filter can match nothing, so the scan is skipped.
            if (factory == null || factory.entityPool == null || protoFilter == null || protoFilter.Count == 0)
                return all;

            EntityData[] pool = factory.entityPool;
            int end = factory.entityCursor;
            if (end < 0) end = 0;
            if (end > pool.Length) end = pool.Length;

            if (!parallel || end < 4096)
            {
                for (int id = 1; id < end; id++)
                    if (protoFilter.Contains(pool[id].protoId)) all.Add(id);
            }
            else
            {
                int buckets = Math.Max(2, Math.Min(16, Environment.ProcessorCount));
                int step = (end + buckets - 1) / buckets;
                List<int>[] locals = new List<int>[buckets];
                Task[] tasks = new Task[buckets];
                for (int b = 0; b < buckets; b++)
                {
                    int from = 1 + b * step;
                    int to = Math.Min(end, from + step);
                    List<int> part = new List<int>(64);
                    locals[b] = part;
                    tasks[b] = Task.Run(() =>
                    {
                        for (int id = from; id < to; id++)
                            if (protoFilter.Contains(pool[id].protoId)) part.Add(id);
                    });
                }
                try
                {
                    Task.WaitAll(tasks);
                    // Appending buckets in order keeps the ids ascending, since bucket b holds
                    // lower ids than bucket b+1.
                    for (int b = 0; b < buckets; b++) all.AddRange(locals[b]);
                }
                catch (Exception)
                {
                    // This is the same linear scan as the small-pool path; all is still empty here
                    // when WaitAll was what threw.
                    for (int id = 1; id < end; id++)
                        if (protoFilter.Contains(pool[id].protoId)) all.Add(id);
                }
            }

            // 升序 → 从大到小。
            all.Sort((a, b) => b.CompareTo(a));
            // Because of the descending sort, a caller walking the list front to back reaches
            // higher ids first; for example, matches 3, 7 and 10 come back as 10, 7, 3.
            return all;
        }
    }
}
