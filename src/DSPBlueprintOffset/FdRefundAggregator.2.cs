/*
 * Gathers the item amounts and proliferator points refunded during a dismantle job by item id,
 * then gives each id to the player in one package call with one popup. Add only updates the
 * dictionaries and the running totals. Flush and SafeFlush empty the pending dictionaries, while
 * TotalValue, TotalCount, LostValue and TypesTouched keep growing until ResetJob clears
 * everything.
 */
using System.Collections.Generic;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// 拆除返还聚合器。
    ///
    /// 拆下物品的数量与增产点数先按物品类型累计在 64 位累计器里，不当场返还；
    /// 一次拆除作业结束时再调用 Flush 一次性返还给玩家，每种物品只提交一次返还提示。
    /// 单类型累计超过 int 上限的部分，以及背包装不下的部分，计为未返还（LostValue）。
    /// </summary>
    internal class FdRefundAggregator
    {
        // ---- 聚合状态（作业时累计；Flush 后清空，ResetJob 全部清零）----
        // _valueByProto = 各物品类型累计的返还数量
        // _incByProto   = 各物品类型累计的增产点数
        // _typesTouched = 本次作业触及的物品类型
        private readonly Dictionary<int, long> _valueByProto = new Dictionary<int, long>();
        private readonly Dictionary<int, long> _incByProto   = new Dictionary<int, long>();
        private readonly HashSet<int> _typesTouched          = new HashSet<int>();

        private long _totalValue;   // 累计的返还数量
        private int  _totalCount;   // 累计的件数（int 口径）
        private long _lostValue;    // 未能返还的件数

        /// <summary>本次作业累计的返还数量。</summary>
        public long TotalValue => _totalValue;
        /// <summary>本次作业累计的总【件数】，用于屏幕提示。</summary>
        public int TotalCount => _totalCount;
        /// <summary>本次作业超出上限或装不下而计为【未返还】的件数。</summary>
        public long LostValue => _lostValue;
        /// <summary>本次作业触及的【物品种数】。</summary>
        public int TypesTouched => _typesTouched.Count;
        /// <summary>
        /// Ids added with a value of zero still count here, so this can be true when Flush has
        /// nothing to give.
        /// </summary>
        public bool HasPending => _valueByProto.Count > 0;

        // ---- 聚合器核心操作（纯数值；不碰游戏类型） ----

        public void Add(int protoId, int value, int inc = 0)
        {
            // Ids of zero or below are dropped entirely; negative value or inc is clamped to zero,
            // so the totals never shrink.
            if (protoId <= 0) return;
            if (value < 0) value = 0;
            if (inc < 0) inc = 0;

            // TryGetValue leaves v at 0 for a new id, so the first Add for an id simply stores
            // value.
            _valueByProto.TryGetValue(protoId, out var v);
            _valueByProto[protoId] = v + value;
            _incByProto.TryGetValue(protoId, out var iv);
            _incByProto[protoId] = iv + inc;

            _typesTouched.Add(protoId);
            _totalValue += value;
            // Same amount as _totalValue, but kept as an int for the on-screen count.
            _totalCount += value;
        }

        /// <summary>
        /// 将聚合到的所有物品一次性返还给玩家并清空聚合器。
        /// 找不到玩家或任一类型返还时出现异常则返回 false。
        /// </summary>
        public bool Flush(Player player)
        {
            // Nothing pending counts as success and needs no player.
            if (_valueByProto.Count == 0) return true;
            if (player == null)
            {
                FdPlugin.Warn("聚合返还中止：找不到玩家（本帧应返还价值 " + SumPending() + " 未入包）。");
                // Pending amounts move into LostValue and are discarded, so a later Flush cannot
                // try them again; TypesTouched keeps these ids.
                CountPendingLost();
                _valueByProto.Clear();
                _incByProto.Clear();
                return false;
            }

            bool allOk = true;
            foreach (var kv in _valueByProto)
            {
                var protoId = kv.Key;
                var v = kv.Value;
                if (v <= 0) continue;
                // The package call takes int amounts. A pending 2,147,483,700 is sent as
                // 2,147,483,647, and the extra 53 is added to LostValue.
                long clippedBase = v > int.MaxValue ? int.MaxValue : v;
                if (v > int.MaxValue) _lostValue += (v - int.MaxValue);   // 超出 int 上限的部分计为未返还
                int amount = (int)clippedBase;
                _incByProto.TryGetValue(protoId, out var ic);
                // Points above int.MaxValue are capped without being counted as lost; LostValue
                // tracks items only.
                int totalInc = ic > int.MaxValue ? int.MaxValue : (int)ic;
                try
                {
                    // As this code uses it, added is the amount the package took. If 70 of 100
                    // fit, the popup shows 70 and the other 30 go to LostValue.
                    int added = player.TryAddItemToPackage(protoId, amount, totalInc, true, 0, false);
                    if (added > 0) UIItemup.Up(protoId, added);   // 返还提示，按类型单次提交
                    if (added < amount) _lostValue += (amount - added);   // 背包装不下的部分计为未返还
                }
                catch (System.Exception e)
                {
                    // A throwing call counts the whole amount for this id as lost and makes Flush
                    // return false, but the loop goes on with the remaining ids.
                    _lostValue += amount; allOk = false;   // 遇到异常则计为未返还
                    FdPlugin.Warn("聚合返还异常（类型 " + protoId + " 共 " + amount + " 件未入包）：" + e.Message);
                }
            }
            // Cleared only after the loop, because a dictionary must not change while it is
            // enumerated.
            _valueByProto.Clear();
            _incByProto.Clear();
            return allOk;
        }

        /// <summary>取当前玩家后提交；取不到玩家时交给 Flush 的空值处理。</summary>
        public void SafeFlush()
        {
            if (_valueByProto.Count == 0) return;   // 空提交是 no-op，无需解析玩家
            Player player = null;
            // Any exception while reading the player leaves it null, which sends Flush down its
            // abort path and counts everything as lost.
            try { player = GameMain.mainPlayer; } catch { }
            Flush(player);
        }

        /// <summary>未提交前的累计数量之和。</summary>
        private long SumPending()
        {
            long s = 0;
            foreach (var kv in _valueByProto) s += kv.Value;
            return s;
        }

        /// <summary>返还中止时把本应返还的数量计为【未返还】（供 LostValue 报告）。</summary>
        private void CountPendingLost()
        {
            foreach (var kv in _valueByProto)
                _lostValue += kv.Value;
        }

        /// <summary>丢弃本次作业的返还记录，防止下一作业复用残留数据。</summary>
        public void ResetJob()
        {
            // Without this, the totals and LostValue of the previous job add into the next.
            _valueByProto.Clear();
            _incByProto.Clear();
            _typesTouched.Clear();
            _totalValue = 0;
            _totalCount = 0;
            _lostValue = 0;
        }
    }
}
