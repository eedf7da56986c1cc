/*
 * Gathers refunded item counts and inc points per protoId during a demolish session and writes
 * them into the player's package in one pass per Flush. Add only updates the ledgers. Flush
 * empties the value and inc maps whatever the outcome, while TotalCount, TypesTouched and
 * LostValue last until ResetJob, which must run before a new session. Items that cannot be placed
 * are added to LostValue instead of being retried.
 */
using System;
using System.Collections.Generic;

namespace DSPBlueprintOffset
{
    // 拆除模式 — 返还聚合器
    //
    // 把逐条返还改为按 protoId 累计，再一次性写入背包（Flush）。
    //   · 计件只认 value（件数）；inc 随同入包。
    //   · 入包失败或写入不全的件数计入 LostValue，会话末向用户示警。
    internal class FdRefundAggregator
    {
        /// <summary>
        /// The sums are long so that many int-sized Adds for one type can't overflow; Flush clamps
        /// each sum to int when writing.
        /// </summary>
        private readonly Dictionary<int, long> _valueByProto = new Dictionary<int, long>();
        private readonly Dictionary<int, long> _incByProto = new Dictionary<int, long>();
        private readonly HashSet<int> _typesTouched = new HashSet<int>();
        /// <summary>
        /// Summed from every Add, including items that later end up in LostValue.
        /// </summary>
        private int _totalCount;   // 本次会话累计件数（随 UI 刷新用）
        private long _lostValue;   // 返还失败的件数，会话末向用户示警

        public int TotalCount { get { return _totalCount; } }
        public long LostValue { get { return _lostValue; } }
        public int TypesTouched { get { return _typesTouched.Count; } }
        public bool HasPending { get { return _valueByProto.Count > 0; } }

        /// <summary>把一批待拆实体按 protoId 记入待入包帐本。
        /// value：件数；inc：增产点数。负值按 0 计。</summary>
        public void Add(int protoId, int value, int inc = 0)
        {
            if (protoId <= 0) return;
            if (value < 0) value = 0;
            if (inc < 0) inc = 0;
            long cur0;
            // A value of 0 still creates an entry, so HasPending can be true with nothing to
            // write; Flush skips such entries.
            _valueByProto[protoId] = (_valueByProto.TryGetValue(protoId, out cur0) ? cur0 : 0L) + value;
            long curInc;
            _incByProto[protoId] = (_incByProto.TryGetValue(protoId, out curInc) ? curInc : 0L) + inc;
            _typesTouched.Add(protoId);
            _totalCount += value;
        }

        /// <summary>把累积的每 type value/inc 一次性写进背包。找不到玩家或入包异常时
        /// 按件记入 lostValue 并继续；写入不全的缺额同样计入 lostValue。</summary>
        public bool Flush(Player player)
        {
            if (_valueByProto.Count == 0) return true;
            if (player == null)
            {
                FdPlugin.Warn("聚合返还中止：找不到玩家（本帧应返还价值 " + SumPending() + " 未入包）。");
                // 价值未入包：计入漏入侧
                CountPendingLost();
                _valueByProto.Clear();
                _incByProto.Clear();
                return false;
            }
            bool ok = true;
            foreach (KeyValuePair<int, long> kv in _valueByProto)
            {
                int protoId = kv.Key;
                long lv = kv.Value;
                if (lv <= 0) continue;
                // For example, a pending 3000000000 writes 2147483647 and adds 852516353 to
                // LostValue.
                if (lv > int.MaxValue) _lostValue += lv - int.MaxValue;   // 钳到 int.MaxValue，超出部分记为漏入
                int v = lv > int.MaxValue ? int.MaxValue : (int)lv;
                long li;
                _incByProto.TryGetValue(protoId, out li);
                // inc is clamped the same way, but LostValue counts items only, so no inc overflow
                // is recorded.
                int inc = li > int.MaxValue ? int.MaxValue : (int)li;
                try
                {
                    // The returned rest goes to UIItemup.Up when positive, and v minus rest is
                    // added to LostValue when rest is below v; for example, v 100 with rest 60
                    // adds 40.
                    int rest = player.TryAddItemToPackage(protoId, v, inc, true, 0, false);
                    if (rest > 0) UIItemup.Up(protoId, rest);
                    if (rest < v) _lostValue += (long)(v - rest);
                }
                catch (Exception ex)
                {
                    // 入包异常：该 type 整批按件记入漏入。
                    _lostValue += v;
                    // A failing type makes the result false but does not stop the loop from
                    // writing the remaining types.
                    ok = false;
                    FdPlugin.Warn("聚合返还异常（类型 " + protoId + " 共 " + v + " 件未入包）：" + ex.Message);
                }
            }
            // Both maps are cleared even after failures, so a later Flush never writes the same
            // items twice.
            _valueByProto.Clear();
            _incByProto.Clear();
            return ok;
        }

        /// <summary>会话中止/收尾时若仍有待入包价值，就地向当前玩家入包。</summary>
        public void SafeFlush()
        {
            if (_valueByProto.Count == 0) return;
            Player p = null;
            // If reading mainPlayer throws, p stays null and Flush takes its branch that counts
            // everything pending as lost.
            try { p = GameMain.mainPlayer; } catch { }
            Flush(p);
        }

        private long SumPending()
        {
            long s = 0;
            foreach (KeyValuePair<int, long> kv in _valueByProto) s += kv.Value;
            return s;
        }

        private void CountPendingLost()
        {
            foreach (KeyValuePair<int, long> kv in _valueByProto) _lostValue += kv.Value;
        }

        /// <summary>新会话前清零（不得把上个会话的价值带入新会话）。</summary>
        public void ResetJob()
        {
            _valueByProto.Clear();
            _incByProto.Clear();
            _typesTouched.Clear();
            _totalCount = 0;
            _lostValue = 0;
        }
    }
}
