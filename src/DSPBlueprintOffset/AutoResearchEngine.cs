/*
 * Keeps the research queue filled to one below its maximum, choosing techs with PolicyComparer.
 * TryEnqueueOne gathers techs that are neither unlocked nor queued, keeps only the lowest tier,
 * sorts them, and follows unmet prerequisites and missing materials (PickReady,
 * MaterialSuggestion) back to a tech that can be enqueued now. If nothing fits,
 * TryEnqueueUpgradeFill queues a levelled tech instead. The stress tech is special: filling pauses
 * while it is current or at the queue head, and enqueuing it also queues its remaining levels.
 * Status text builds up during one Tick and is logged only when it changes.
 */
using System.Collections.Generic;
using System.Text;

namespace DSPBlueprintOffset
{
    // 自动研究队列：按策略挑选科技，持续把研究队列补满
    internal class AutoResearchEngine
    {
        /// <summary>
        /// This tech is counted by remaining levels rather than by queue presence, left out of
        /// upgrade fill, and sorted after other tier-5 techs.
        /// </summary>
        private const int StressTechId = 1523; // 应力系统

        // 材料 itemId => 解锁该材料所需的科技（任一已解锁即视为满足；首项为建议研究的科技，<=0 表示无建议）
        private static readonly Dictionary<int, int[]> MaterialUnlockRules = new Dictionary<int, int[]>
        {
            { 1000, new[] { 1120 } },
            { 1003, new[] { 1402, 2902 } },
            { 1004, new[] { 2902, 1413 } },
            { 1007, new[] { 1102 } },
            { 1011, new[] { -1 } },
            { 1012, new[] { -1 } },
            { 1013, new[] { -1 } },
            { 1014, new[] { -1 } },
            { 1015, new[] { -1 } },
            { 1016, new[] { -1 } },
            { 1114, new[] { 1102 } },
            { 1121, new[] { 1134, 1142, 1606 } },
            { 1208, new[] { 1506 } },
            { 2207, new[] { 1511 } },
        };

        /// <summary>
        /// Built on the first FindRecipeUnlockTech call and never rebuilt. For each recipe, the
        /// first official tech in data order wins.
        /// </summary>
        private Dictionary<int, int> _recipeUnlocker;

        /// <summary>
        /// Shared by TryEnqueueOne and TryEnqueueUpgradeFill. Each clears it on entry, so neither
        /// may run while the other is using it.
        /// </summary>
        private readonly List<TechProto> _buf = new List<TechProto>(256);
        private readonly IComparer<TechProto> _cmp = new PolicyComparer();
        /// <summary>
        /// _lastStatus collects messages from one Tick and is reset at its end. _lastTickLog
        /// suppresses repeated identical tick lines.
        /// </summary>
        private string _lastStatus = "";
        private string _lastTickLog = "";
        /// <summary>
        /// A visited set for the material recursion, cleared once per PickReady step and shared by
        /// all of that tech's items.
        /// </summary>
        private readonly HashSet<int> _checkedItems = new HashSet<int>();

        /// <summary>
        /// Passing false skips the stress pause, so the queue fills even while the stress tech is
        /// current or at the head.
        /// </summary>
        public void Tick(bool respectStressHold = true)
        {
            if (GameMain.data == null || GameMain.data.history == null) return;
            GameHistoryData history = GameMain.data.history;
            if (LDB.techs == null || LDB.techs.dataArray == null) return;
            if (respectStressHold && StressHold(history)) return;

            // One slot is always left free. For example, a maximum of 8 fills the queue to 7.
            int maxQueue = history.MaxTechQueueCount() - 1;
            int before = history.techQueueLength;
            while (history.techQueueLength < maxQueue)
            {
                // Upgrade fill runs only when no new tech could be enqueued. The loop ends once
                // both fail.
                if (!TryEnqueueOne(history) && !TryEnqueueUpgradeFill(history)) break;
            }

            int added = history.techQueueLength - before;
            string log = "tick: queueLen=" + history.techQueueLength + "/" + history.MaxTechQueueCount()
                + " currentTech=" + history.currentTech + " added=" + added + " lastStatus=" + _lastStatus;
            // Identical idle ticks produce the same string, so the log stays quiet until something
            // changes.
            if (log != _lastTickLog)
            {
                _lastTickLog = log;
                BlueprintOffsetPlugin.LogToolbox("[自动研究队列] " + log);
            }
            _lastStatus = "";
        }

        // 应力系统正在研究或排在队首时暂停补队
        private static bool StressHold(GameHistoryData h)
        {
            // There is no pause when the stress tech does not exist or is already unlocked.
            if (LDB.techs.Select(StressTechId) == null || h.TechUnlocked(StressTechId)) return false;
            if (h.currentTech == StressTechId) return true;
            if (h.techQueueLength > 0 && h.techQueue[0] == StressTechId) return true;
            return false;
        }

        /// <summary>
        /// This gives the levels still to queue. For example, MaxLevel 5, curLevel 2, currently
        /// researching, with one in the queue gives 5-2-1-1 = 1. The result can go negative;
        /// callers only test it against 0.
        /// </summary>
        private static int StressLevelsNeeded(GameHistoryData h)
        {
            TechProto proto = LDB.techs.Select(StressTechId);
            if (proto == null) return 0;
            TechState state = h.TechState(StressTechId);
            int needed = proto.MaxLevel - state.curLevel;
            if (h.currentTech == StressTechId) needed--;
            for (int i = 0; i < h.techQueueLength; i++)
            {
                if (h.techQueue[i] == StressTechId) needed--;
            }
            return needed;
        }

        /// <summary>
        /// Adds stress levels until the queue reaches max-1, CanEnqueueTech refuses, or no level is
        /// left.
        /// </summary>
        private static void TopUpStressLevels(GameHistoryData h)
        {
            int maxQueue = h.MaxTechQueueCount() - 1;
            while (h.techQueueLength < maxQueue && h.CanEnqueueTech(StressTechId) && StressLevelsNeeded(h) > 0)
            {
                h.EnqueueTech(StressTechId);
                BlueprintOffsetPlugin.LogToolbox("[自动研究队列] enqueue=1523 (应力系统下一级) OK");
            }
        }

        // 没有可解锁的新科技时，用可升级科技补位
        private bool TryEnqueueUpgradeFill(GameHistoryData h)
        {
            // Candidates are official, non-task, non-dark-fog, not unlocked, and not the stress
            // tech. maxLevel <= 0 counts as uncapped. Only the first enqueueable tech in sorted
            // order is queued per call.
            _buf.Clear();
            foreach (TechProto tech in LDB.techs.dataArray)
            {
                if (tech.ID == StressTechId) continue;
                if (AutoResearchPolicy.TaskTechs.Contains(tech.ID)) continue;
                if (AutoResearchPolicy.IsDarkFogTech(tech)) continue;
                if (!AutoResearchPolicy.IsOfficialTech(tech.ID)) continue;
                if (h.TechUnlocked(tech.ID)) continue;
                TechState state = h.TechState(tech.ID);
                if (state.maxLevel <= 0 || state.curLevel < state.maxLevel) _buf.Add(tech);
            }
            if (_buf.Count == 0) return false;

            _buf.Sort(_cmp);
            for (int i = 0; i < _buf.Count; i++)
            {
                TechProto tech = _buf[i];
                if (!h.CanEnqueueTech(tech.ID)) continue;

                h.EnqueueTech(tech.ID);
                // Success is judged by the resulting queue state, not by anything EnqueueTech
                // returns.
                bool ok = h.TechQueuedCount(tech.ID) > 0 || h.currentTech == tech.ID;
                TechState state = h.TechState(tech.ID);
                // For example, curLevel 3 with 2 queued and maxLevel 10 gives "Lv5/10". Uncapped
                // techs show 无限.
                string level = state.maxLevel > 0
                    ? "Lv" + (state.curLevel + h.TechQueuedCount(tech.ID)) + "/" + state.maxLevel
                    : "无限";
                string msg = "enqueue=" + tech.ID + " (升级补位 " + level + ")" + (ok ? " OK" : " FAIL");
                BlueprintOffsetPlugin.LogToolbox("[自动研究队列] " + msg);
                _lastStatus = _lastStatus + " " + msg;
                return ok;
            }
            // Reached only when every candidate was refused by CanEnqueueTech.
            _lastStatus = _lastStatus + " upgradeFill=null(" + _buf.Count + ")";
            return false;
        }

        /// <summary>
        /// Returns true only if a tech was enqueued and then seen in the queue or as current.
        /// </summary>
        private bool TryEnqueueOne(GameHistoryData h)
        {
            _buf.Clear();
            TechProto[] techs = LDB.techs.dataArray;
            int done = 0;
            int queued = 0;
            int lowestOpen = int.MaxValue;
            for (int i = 0; i < techs.Length; i++)
            {
                TechProto tech = techs[i];
                if (AutoResearchPolicy.TaskTechs.Contains(tech.ID)) continue;
                if (AutoResearchPolicy.IsDarkFogTech(tech)) continue;
                if (!AutoResearchPolicy.IsOfficialTech(tech.ID)) continue;

                if (h.TechUnlocked(tech.ID))
                {
                    done++;
                    continue;
                }

                // The stress tech counts as queued only once no levels are left to queue, so it
                // stays a candidate while more levels remain.
                bool alreadyQueued = tech.ID == StressTechId
                    ? StressLevelsNeeded(h) <= 0
                    : h.TechQueuedCount(tech.ID) > 0 || h.currentTech == tech.ID;
                if (alreadyQueued)
                {
                    queued++;
                    continue;
                }

                // lowestOpen ends as the minimum tier among remaining candidates and acts as the
                // gate for this call.
                int tier = AutoResearchPolicy.Tier(tech.Items);
                if (tier < lowestOpen) lowestOpen = tier;
                _buf.Add(tech);
            }

            _lastStatus = "cand=" + _buf.Count + " done=" + done + " queued=" + queued
                + " tierGate=" + (lowestOpen == int.MaxValue ? "-" : lowestOpen.ToString());
            if (_buf.Count == 0)
            {
                _lastStatus += " frontier=null";
                return false;
            }

            // 只保留最低矩阵档位的候选
            if (lowestOpen < int.MaxValue)
                _buf.RemoveAll(t => AutoResearchPolicy.Tier(t.Items) > lowestOpen);
            // Whenever this runs, _buf is non-empty, so lowestOpen is a real tier and only that
            // tier's candidates are sorted.
            _buf.Sort(_cmp);

            // Only the first 96 sorted candidates are traced, which bounds the cost of PickReady.
            for (int i = 0; i < _buf.Count && i < 96; i++)
            {
                TechProto ready = PickReady(h, _buf[i], out string path);
                // A chain can end at a tech of a higher tier than the gate. That result is skipped
                // so the gate holds.
                if (ready == null || AutoResearchPolicy.Tier(ready.Items) > lowestOpen) continue;

                // A refused tech is logged with DescribeBlock's state dump, and the next candidate
                // is tried.
                if (!h.CanEnqueueTech(ready.ID))
                {
                    BlueprintOffsetPlugin.LogToolbox("[自动研究队列] reject=" + ready.ID + "(" + path + ") reason=" + DescribeBlock(h, ready));
                    continue;
                }

                h.EnqueueTech(ready.ID);
                // Enqueuing the stress tech also queues its further levels at once.
                if (ready.ID == StressTechId) TopUpStressLevels(h);
                bool ok = h.TechQueuedCount(ready.ID) > 0 || h.currentTech == ready.ID;
                // For example, "enqueue=B (for A chain=A→pre:B) OK" when the chain moved from A to
                // its prerequisite B.
                string msg = "enqueue=" + ready.ID
                    + (ready.ID != _buf[i].ID ? " (for " + _buf[i].ID + " chain=" + path + ")" : " chain=self")
                    + (ok ? " OK" : " FAIL");
                BlueprintOffsetPlugin.LogToolbox("[自动研究队列] " + msg);
                _lastStatus = _lastStatus + " " + msg;
                return ok;
            }

            // Nothing could be enqueued, so the first ten candidates are logged as id:tier.
            _lastStatus += " frontier=null";
            StringBuilder top = new StringBuilder();
            for (int i = 0; i < _buf.Count && i < 10; i++)
            {
                if (i > 0) top.Append(',');
                top.Append(_buf[i].ID).Append(':').Append(AutoResearchPolicy.Tier(_buf[i].Items));
            }
            BlueprintOffsetPlugin.LogToolbox("[自动研究队列] 本轮无科技可入队 gate=" + (lowestOpen == int.MaxValue ? "-" : lowestOpen.ToString())
                + " 候选=" + _buf.Count + " 前10=" + top);
            return false;
        }

        /// <summary>
        /// Returns the unmet prerequisite, explicit or implicit, that PolicyComparer ranks first,
        /// or null when all are unlocked, queued, current or filtered out.
        /// </summary>
        private TechProto BestUnmetPre(GameHistoryData h, TechProto tech)
        {
            TechProto best = null;
            UpdateBestUnmetPre(h, tech, tech.PreTechs, ref best);
            UpdateBestUnmetPre(h, tech, tech.PreTechsImplicit, ref best);
            return best;
        }

        /// <summary>
        /// best is passed by ref so both prerequisite lists compete for one winner.
        /// </summary>
        private void UpdateBestUnmetPre(GameHistoryData h, TechProto tech, int[] pres, ref TechProto best)
        {
            if (pres == null) return;
            for (int i = 0; i < pres.Length; i++)
            {
                int preId = pres[i];
                if (h.TechUnlocked(preId) || h.TechQueuedCount(preId) > 0 || h.currentTech == preId) continue;
                TechProto pre = LDB.techs.Select(preId);
                if (pre == null || AutoResearchPolicy.IsDarkFogTech(pre) || !AutoResearchPolicy.IsOfficialTech(pre.ID)) continue;
                if (best == null || _cmp.Compare(pre, best) < 0) best = pre;
            }
        }

        // 沿未满足的前置科技与缺失材料回溯，找到当前可直接研究的科技
        private TechProto PickReady(GameHistoryData h, TechProto start, out string path)
        {
            // path records each hop, for example "A→pre:B→mat:C".
            path = start.ID.ToString();
            TechProto current = start;
            // Each step first moves to the best unmet prerequisite, then to a tech a missing
            // material needs. After 32 steps without settling, null is returned.
            for (int step = 0; step < 32; step++)
            {
                TechProto pre = BestUnmetPre(h, current);
                if (pre != null)
                {
                    path = path + "→pre:" + pre.ID;
                    current = pre;
                    continue;
                }

                int suggested = 0;
                if (current.Items != null)
                {
                    _checkedItems.Clear();
                    // Items are checked in order, stopping at the first one that yields a
                    // suggestion.
                    for (int i = 0; i < current.Items.Length && suggested == 0; i++)
                        suggested = MaterialSuggestion(h, current.Items[i], _checkedItems, 0);
                }
                if (suggested != 0)
                {
                    TechProto mat = LDB.techs.Select(suggested);
                    // A suggested tech is followed only if allowed and not already unlocked,
                    // queued or current. Otherwise current is returned as ready.
                    if (mat != null && !AutoResearchPolicy.TaskTechs.Contains(suggested)
                        && !AutoResearchPolicy.IsDarkFogTech(mat) && AutoResearchPolicy.IsOfficialTech(suggested)
                        && !h.TechUnlocked(suggested) && h.TechQueuedCount(suggested) <= 0 && h.currentTech != suggested)
                    {
                        path = path + "→mat:" + suggested;
                        current = mat;
                        continue;
                    }
                }
                return current;
            }
            return null;
        }

        /// <summary>
        /// Returns the id of a tech to research so itemId becomes available, or 0 when none is
        /// needed or none is found.
        /// </summary>
        private int MaterialSuggestion(GameHistoryData h, int itemId, HashSet<int> checkedItems, int depth)
        {
            // The depth cap and checkedItems stop cycles. An item already seen in this step
            // returns 0, even when reached by another path.
            if (depth > 16) return 0;
            if (!checkedItems.Add(itemId)) return 0;

            // A rule is met if any listed positive tech is unlocked. Otherwise its first entry is
            // suggested if positive. For example, for {A, B} with B unlocked the result is 0; with
            // neither unlocked it is A; {-1} always gives 0.
            if (MaterialUnlockRules.TryGetValue(itemId, out int[] rule))
            {
                for (int i = 0; i < rule.Length; i++)
                {
                    if (rule[i] > 0 && h.TechUnlocked(rule[i])) return 0;
                }
                return rule[0] <= 0 ? 0 : rule[0];
            }

            ItemProto item = LDB.items != null ? LDB.items.Select(itemId) : null;
            if (item == null) return 0;

            // For a locked item, its preTech is used, or failing that the tech unlocking its main
            // recipe.
            if (!h.ItemUnlocked(itemId))
            {
                TechProto tech = item.preTech;
                if (tech == null && item.maincraft != null) tech = FindRecipeUnlockTech(item.maincraft.ID);
                if (tech == null) return 0;
                if (AutoResearchPolicy.IsDarkFogTech(tech)) return 0;
                if (!AutoResearchPolicy.IsOfficialTech(tech.ID)) return 0;
                return tech.ID;
            }

            // An unlocked non-raw item is searched through its main recipe's ingredients,
            // returning the first suggestion found.
            if (item.isRaw) return 0;
            if (item.maincraft == null || item.maincraft.Items == null) return 0;
            for (int i = 0; i < item.maincraft.Items.Length; i++)
            {
                int found = MaterialSuggestion(h, item.maincraft.Items[i], checkedItems, depth + 1);
                if (found != 0) return found;
            }
            return 0;
        }

        private TechProto FindRecipeUnlockTech(int recipeId)
        {
            // Built once; techs that are null, have no recipes, or are unofficial are skipped.
            if (_recipeUnlocker == null)
            {
                _recipeUnlocker = new Dictionary<int, int>();
                if (LDB.techs != null && LDB.techs.dataArray != null)
                {
                    foreach (TechProto tech in LDB.techs.dataArray)
                    {
                        if (tech == null || tech.UnlockRecipes == null || !AutoResearchPolicy.IsOfficialTech(tech.ID)) continue;
                        for (int i = 0; i < tech.UnlockRecipes.Length; i++)
                        {
                            if (!_recipeUnlocker.ContainsKey(tech.UnlockRecipes[i]))
                                _recipeUnlocker[tech.UnlockRecipes[i]] = tech.ID;
                        }
                    }
                }
            }
            if (!_recipeUnlocker.TryGetValue(recipeId, out int techId)) return null;
            return LDB.techs.Select(techId);
        }

        /// <summary>
        /// Builds diagnostic text only. queueFull compares against the full maximum, not max-1.
        /// </summary>
        private string DescribeBlock(GameHistoryData h, TechProto tech)
        {
            TechState state = h.TechState(tech.ID);
            string text = "state: unlocked=" + state.unlocked + " lv" + state.curLevel + "/" + state.maxLevel
                + " q" + h.TechQueuedCount(tech.ID) + " queueFull=" + (h.techQueueLength >= h.MaxTechQueueCount());
            if (tech.PreTechs != null)
            {
                for (int i = 0; i < tech.PreTechs.Length; i++)
                {
                    int preId = tech.PreTechs[i];
                    TechState preState = h.TechState(preId);
                    text = text + " | pre" + preId + " unlocked=" + h.TechUnlocked(preId)
                        + " lv" + preState.curLevel + "/" + preState.maxLevel
                        + " inQ=" + h.TechInQueue(preId) + " maxBranch=" + tech.PreTechsMax;
                }
            }
            return text;
        }

        /// <summary>
        /// Keys are compared in order, and the lower value sorts first. The final id tie-break
        /// makes the order total, so the sort result does not depend on input order.
        /// </summary>
        private class PolicyComparer : IComparer<TechProto>
        {
            public int Compare(TechProto x, TechProto y)
            {
                int rankX = AutoResearchPolicy.EarlyRank(x);
                int rankY = AutoResearchPolicy.EarlyRank(y);
                // Rank, tier and tier priority come first, each compared by subtraction.
                if (rankX != rankY) return rankX - rankY;

                int tierX = AutoResearchPolicy.Tier(x.Items);
                int tierY = AutoResearchPolicy.Tier(y.Items);
                if (tierX != tierY) return tierX - tierY;

                int prioX = AutoResearchPolicy.TierPriorityRank(x.ID);
                int prioY = AutoResearchPolicy.TierPriorityRank(y.ID);
                if (prioX != prioY) return prioX - prioY;

                // 同为第 5 档时应力系统排后
                if (tierX == 5 && x.ID == StressTechId && y.ID != StressTechId) return 1;
                // Applied only when x is tier 5; both branches return on the same tier, since
                // unequal tiers returned earlier.
                if (tierX == 5 && y.ID == StressTechId && x.ID != StressTechId) return -1;

                int kindsX = AutoResearchPolicy.MatrixKindCount(x.Items);
                int kindsY = AutoResearchPolicy.MatrixKindCount(y.Items);
                if (kindsX != kindsY) return kindsX - kindsY;

                int group = AutoResearchPolicy.GroupRank(x.ID) - AutoResearchPolicy.GroupRank(y.ID);
                if (group != 0) return group;

                // Lower consumption sorts first.
                int consumption = AutoResearchPolicy.Consumption(x).CompareTo(AutoResearchPolicy.Consumption(y));
                if (consumption != 0) return consumption;

                // The arguments are swapped, so a larger UnlocksRecipes value sorts first.
                int recipes = AutoResearchPolicy.UnlocksRecipes(y).CompareTo(AutoResearchPolicy.UnlocksRecipes(x));
                if (recipes != 0) return recipes;

                int tierRank = AutoResearchPolicy.TierRank(x.ID, tierX) - AutoResearchPolicy.TierRank(y.ID, tierY);
                if (tierRank != 0) return tierRank;

                // Equal on every key, so the lower id comes first.
                return x.ID - y.ID;
            }
        }
    }
}
