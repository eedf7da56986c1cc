/*
 * Keeps the research queue filled on a timer and can rebuild it on demand. Init binds the config
 * and hotkey, and decides once whether to sleep because another auto-queue plugin is loaded. Tick
 * then handles the toggle hotkey and, while the feature is on, calls FillAll every CheckInterval
 * seconds. FillAll and ReorderAll both take their candidate list from BuildSortedCandidates, which
 * sorts with CompareTech using a priority key built from HasSemiItem and TierOf. Tick reads the
 * _on flag rather than the config entry. SetEnable and the SettingChanged handler keep the two in
 * step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DSPBlueprintOffset
{
    // ======================================================================
    //  自动科技队列：
    //  每隔「检查间隔」秒检查一次研究队列，不足（上限-1）格时自动补满：
    //  需要半成品材料（ID≥1100 的非矩阵物品）的科技最高优先；其余按矩阵档位
    //  从低到高排（蓝→红→黄→紫→绿→白）；同档内消耗总量少的先点。前沿组一旦
    //  没有可排项，才排下一组。科技页与升级页一起参与；唯一的例外是「无任何
    //  矩阵成本、也不含半成品」的升级项（ID≥2000），自动队列不代排。使用暗雾
    //  矩阵的科技也不参与。始终留 1 格给玩家手动安排。
    //  默认关闭，快捷键 Ctrl+Shift+I 或工具箱里的 Toggle 切换。
    // ======================================================================
    internal static class AutoTechQueueFeature
    {
        internal static ConfigEntry<bool> Enable;
        internal static ConfigEntry<string> Hotkey;       // 切换开关，默认 I + LeftShift + LeftControl
        internal static ConfigEntry<float> CheckInterval; // 检查间隔（秒），默认 5
        /// <summary>
        /// The runtime copy of Enable that Tick checks every frame.
        /// </summary>
        private static bool _on;
        /// <summary>
        /// Seconds of unscaled time since the last fill, or since the feature was switched on.
        /// </summary>
        private static float _timer;
        private static bool _sleep;       // 独立版 DSPAutoTechQueue 已安装时休眠本功能，避免双写
        /// <summary>
        /// Makes sure the sleep notice is logged only once.
        /// </summary>
        private static bool _sleepLogged;
        /// <summary>
        /// Never cleared, so only the first Tick exception in a session is logged.
        /// </summary>
        private static bool _errLogged;
        private const int ReserveSlots = 1;  // 始终留这么多格给玩家手动排队

        internal static bool Asleep { get { return _sleep; } }

        internal static void Init(ConfigFile cfg)
        {
            try
            {
                // Checked only here and never changed afterwards. Any failure reading the plugin
                // list counts as not installed.
                _sleep = Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey("valribex.DSPAutoTechQueue");
            }
            catch { _sleep = false; }
            Enable = cfg.Bind("自动科技队列/AutoTechQueue", "自动补队列", false,
                "开启后每过「检查间隔」秒就检查一次研究队列，不足（上限-1）格时自动补满：需要半成品材料（加工产物）的科技最高优先，其余按矩阵档位从低到高（蓝→红→黄→紫→绿→白），同组内消耗少的优先，前沿组全部解锁/排队后才排下一组；科技页与升级页一起参与（纯原材料无矩阵升级项除外，例如机甲核心1、驱动引擎1——它们走机甲手动研究，不占实验室队列），始终留 1 格给玩家手动安排。默认关闭，可用 Ctrl+Shift+I 或工具箱开关行打开。");
            Hotkey = cfg.Bind("自动科技队列/AutoTechQueue", "开关快捷键", "I + LeftShift + LeftControl",
                "切换「自动补队列」开/关。格式：键名用 KeyCode 枚举名、+ 分隔，顺序随意，例如 I + LeftShift + LeftControl。");
            CheckInterval = cfg.Bind("自动科技队列/AutoTechQueue", "检查间隔（秒）", 5f,
                "每次检查研究队列的时间间隔（秒），最小 1 秒。间隔越短补队列越及时，开销可忽略。");
            // The clamped value is written back to the config, so a stored value below 1 is
            // corrected at load.
            if (CheckInterval.Value < 1f) CheckInterval.Value = 1f;
            _on = Enable.Value;
            // Keeps _on in step when Enable changes by any route other than SetEnable.
            Enable.SettingChanged += OnEnableChanged;
            ParseHotkeys();
            if (!_sleep)
            {
                BlueprintOffsetPlugin.LogToolbox("[自动科技队列] 已合并加载：每 " + CheckInterval.Value.ToString("0.#", CultureInfo.InvariantCulture)
                    + " 秒按 半成品优先→矩阵档位（蓝→红→黄→紫→绿→白）自动补满队列（留 1 格），快捷键 " + Hotkey.Value + " 切换开关。");
            }
        }
        private static void OnEnableChanged(object sender, EventArgs e)
        {
            _on = Enable != null && Enable.Value;
        }

        // 解析开关快捷键（格式如 I + LeftShift + LeftControl）。
        internal static KeyCode atqMain = KeyCode.I;
        internal static KeyCode[] atqMods = new KeyCode[] { KeyCode.LeftControl, KeyCode.LeftShift };
        internal static void ParseHotkeys()
        {
            // 解析走共享枢纽；解析失败时回退到默认 Ctrl+Shift+I。
            KeyCode main; KeyCode[] mods;
            // On success, null modifiers become an empty array. A missing entry or a failed parse
            // resets to Ctrl+Shift+I.
            if (Hotkey != null && DSPGalbevelToolbox.HotkeyHub.TryParse(Hotkey.Value, out main, out mods))
            { atqMain = main; atqMods = mods ?? new KeyCode[0]; }
            else
            { atqMain = KeyCode.I; atqMods = new KeyCode[] { KeyCode.LeftControl, KeyCode.LeftShift }; }
        }

        // 轻量快捷键接口（只提供不做决策）：
        /// <summary>当前快捷键文本，供工具箱行展示。</summary>
        internal static string GetHotkeyText()
        {
            try { return Hotkey != null ? Hotkey.Value : "I + LeftShift + LeftControl"; }
            catch { return "I + LeftShift + LeftControl"; }
        }

        /// <summary>成功则写回配置并保存，返回归一化文本；失败返回 null。</summary>
        internal static string TrySetHotkey(KeyCode main, KeyCode[] modifiers)
        {
            try
            {
                // The combo is formatted first and compared case-insensitively. The config is
                // written and the hotkeys re-parsed only when the text differs, but the formatted
                // text is returned either way.
                string text = DSPGalbevelToolbox.HotkeyHub.Format(main, modifiers);
                if (Hotkey == null) return null;
                if (!string.Equals(Hotkey.Value, text, StringComparison.OrdinalIgnoreCase))
                {
                    Hotkey.Value = text;
                    ParseHotkeys();
                    BuildFeatures.SaveQuiet();
                }
                return text;
            }
            catch { return null; }
        }

        /// <summary>工具箱开关行用：返回当前开关状态。</summary>
        internal static bool GetEnable() { return _on; }
        /// <summary>工具箱开关行用：设置开关并落盘配置。</summary>
        internal static void SetEnable(bool v)
        {
            // _on changes even if writing the config fails, so the switch takes effect for the
            // session.
            _on = v;
            try { if (Enable != null) { Enable.Value = v; BuildFeatures.SaveQuiet(); } } catch { }
            // The timer resets only when switching on, so the first fill waits a full interval.
            if (v) _timer = 0f; // 重新开启后从头计时
        }

        internal static void Tick()
        {
            // While asleep, neither the hotkey nor filling runs.
            if (_sleep)
            {
                if (!_sleepLogged)
                {
                    _sleepLogged = true;
                    BlueprintOffsetPlugin.LogToolbox("[自动科技队列] 检测到独立版 DSPAutoTechQueue 已安装，工具箱内置功能自动休眠（二者留一即可）。");
                }
                return;
            }
            try
            {
                // The hotkey is ignored while VFInput.inputing is set.
                if (!VFInput.inputing && DSPGalbevelToolbox.HotkeyHub.ComboPressed(atqMain, atqMods))
                {
                    SetEnable(!_on);
                    string msg = L10n.T("自动科技队列：" + (_on ? "开" : "关"),
                        "Auto tech queue: " + (_on ? "ON" : "OFF"));
                    BlueprintOffsetPlugin.LogToolbox("[自动科技队列] " + msg);
                    // 游戏内提示。
                    ShowTip(msg);
                }
                if (!_on) return;
                // Unscaled delta keeps the interval in real seconds whatever Time.timeScale is.
                _timer += Time.unscaledDeltaTime;
                if (_timer >= IntervalSeconds())
                {
                    // Set to zero rather than reduced by the interval, so any time past the
                    // interval is dropped.
                    _timer = 0f;
                    FillAll();
                }
            }
            catch (Exception e)
            {
                // Later exceptions stay silent, and Tick still runs again on the next frame.
                if (!_errLogged)
                {
                    _errLogged = true;
                    BlueprintOffsetPlugin.LogToolbox("[自动科技队列] Tick 异常（只报一次，功能本次会话停用以免刷屏）: " + e);
                }
            }
        }

        private static float IntervalSeconds()
        {
            // Clamped again, so a value set below 1 after Init still gives at least one second.
            float v = CheckInterval != null ? CheckInterval.Value : 5f;
            return v < 1f ? 1f : v;
        }

        private static void ShowTip(string msg)
        {
            try
            {
                // Searches for UIGeneralTips on every call. If none exists, the tip is skipped
                // without error.
                var tips = UnityEngine.Object.FindObjectOfType<UIGeneralTips>();
                if (tips != null) tips.InvokeRealtimeTipAhead(msg);
            }
            catch { }
        }

        // 矩阵物品 ID，按档位从低到高排列（下标 = 档位-1）。
        private static readonly int[] MatrixIds = { 6001, 6002, 6003, 6004, 6005, 6006 };
        private const int DarkFogMatrixId = 5201;  // 暗雾矩阵

        internal static void FillAll()
        {
            GameHistoryData history = GameMain.history;
            if (history == null || GameMain.data == null || LDB.techs == null) return;

            // Target is MaxTechQueueCount minus ReserveSlots. Example: max 8 with 5 queued gives
            // target 7, so at most 2 are added. With max 1 the target is 0 and the method returns
            // at once.
            int maxCount = history.MaxTechQueueCount();
            int target = maxCount - ReserveSlots;
            int[] queue = history.techQueue;
            int count = 0;
            if (queue != null)
            {
                // Only positive entries count as queued, so empty slots are not counted.
                for (int i = 0; i < queue.Length; i++) if (queue[i] > 0) count++;
            }
            if (count >= target) return;

            // 原队列条目不主动取消。
            List<TechProto> candidates = BuildSortedCandidates(history);
            // 本轮前沿组 = 候选中优先级键最小的组（minKey）。
            int minKey = int.MaxValue;
            List<int> keys = new List<int>(candidates.Count);
            for (int i = 0; i < candidates.Count; i++)
            {
                int k = TierKeyOf(candidates[i]);
                keys.Add(k);
                if (k < minKey) minKey = k;
            }
            List<string> added = new List<string>();
            int addedCount = 0;
            // 第一阶段：只把前沿组的科技入队（+记日志）。
            if (minKey != int.MaxValue)
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    if (count >= target) break;
                    if (keys[i] != minKey) continue;
                    TechProto p = candidates[i];
                    // An enqueue counts only after TechInQueue confirms it, so count tracks the
                    // real queue even when EnqueueTech adds nothing.
                    if (!history.CanEnqueueTech(p.ID)) continue;
                    history.EnqueueTech(p.ID);
                    if (history.TechInQueue(p.ID)) { count++; added.Add("[" + p.ID + "]" + p.name); addedCount++; }
                }
                // 第二阶段：第一阶段一项都没排上、队列仍未满，且前沿组没有项在队列中研究时，
                // 按排序依次补排其余候选，满了就停。
                if (addedCount == 0 && count < target && !FrontierGroupResearching(history, minKey))
                {
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        if (count >= target) break;
                        TechProto p = candidates[i];
                        if (!history.CanEnqueueTech(p.ID)) continue;
                        history.EnqueueTech(p.ID);
                        if (history.TechInQueue(p.ID)) { count++; added.Add("[" + p.ID + "]" + p.name); }
                    }
                }
            }
            if (added.Count > 0)
            {
                BlueprintOffsetPlugin.LogToolbox("[自动科技队列] 自动添加 " + added.Count + " 个科技（队列 " + count + "/" + maxCount + "）→ " + string.Join("、", added.ToArray()));
            }
        }

        // 候选排序：优先级键（半成品组 → 矩阵档位）；
        // 同档内按「单科研总消耗」从小到大，平手用矩阵种数、科技 ID 打破。
        private static int CompareTech(TechProto a, TechProto b)
        {
            // A semi-item tech has key 0–6, so it sorts before any matrix-only tech at 100–106.
            // Within a group the lower tier comes first. Example: a blue-plus-red tech (key 102)
            // sorts after a blue-only tech (key 101), whatever their costs.
            int ka = TierKeyOf(a), kb = TierKeyOf(b);
            if (ka != kb) return ka - kb;                       // 优先级：组（半成品0优先于矩阵组100）→ 档位
            int ca = MatrixCostOf(a), cb = MatrixCostOf(b);
            if (ca != cb) return ca - cb;            // 消耗总量小的优先
            int ua = MatrixCountOf(a), ub = MatrixCountOf(b);
            if (ua != ub) return ua - ub;
            // ID is the last tie-break, so techs that are equal on every cost measure still come
            // out in a fixed order.
            return a.ID - b.ID;
        }

        private static List<TechProto> BuildSortedCandidates(GameHistoryData history)
        {
            List<TechProto> candidates = new List<TechProto>();
            foreach (TechProto p in LDB.techs.dataArray)
            {
                // The filters drop empty or non-positive IDs, hidden or obsolete techs, dark fog
                // users, unlocked techs and techs already queued. A tech below ID 2000 with no
                // matrix and no semi item is kept with key 100, ahead of every blue-tier tech.
                if (p == null || p.ID <= 0) continue;
                if (p.IsHiddenTech || p.IsObsolete) continue;
                if (UsesDarkFogMatrix(p)) continue;
                // 无矩阵成本、也不含半成品的升级项（ID≥2000）不代排。
                if (p.ID >= 2000 && TierOf(p) == 0 && !HasSemiItem(p)) continue;
                if (history.TechUnlocked(p.ID)) continue;
                if (history.TechInQueue(p.ID)) continue;
                candidates.Add(p);
            }
            candidates.Sort(CompareTech);
            return candidates;
        }

        // 工具箱「一键重排」实现：清空当前队列，再按排序后的候选重新入队，
        // 使队列顺序符合新的排序优先级。返回重排后入队项数（<0 表示失败/历史未就绪）。
        internal static int ReorderAll()
        {
            try
            {
                var hist = GameMain.history;
                if (hist == null || GameMain.data == null || LDB.techs == null)
                    return -1;
                int guard = 0;
                // 逐个弹出队头，最多 16 次防止死循环
                while (hist.techQueueLength > 0 && guard++ < 16)
                    hist.DequeueTech();
                hist.VerifyTechQueue();
                hist.VerifyCurrentTech();                    // current 可能指向已弹出的科技
                var cands = BuildSortedCandidates(hist);    // 候选集与排序同 FillAll
                int limit = hist.MaxTechQueueCount();
                int added = 0; int t = 0;
                // Unlike FillAll, this fills up to the full MaxTechQueueCount with no reserved
                // slot and no frontier grouping. Only enqueues that TechInQueue confirms are
                // counted.
                for (int i = 0; i < cands.Count && t < limit; i++)
                {
                    TechProto p = cands[i];
                    if (!hist.CanEnqueueTech(p.ID)) continue;
                    hist.EnqueueTech(p.ID);
                    if (hist.TechInQueue(p.ID)) { t++; added++; }
                }
                BlueprintOffsetPlugin.LogToolbox("[自动科技队列] 一键重排完成：清空原队列后按 半成品优先→矩阵档位（蓝→红→黄→紫→绿→白，同档消耗少优先）重新入队 " + added + " 项。");
                return added;
            }
            catch (Exception e)
            {
                BlueprintOffsetPlugin.LogToolbox("[自动科技队列] 一键重排异常: " + e);
                return -1;
            }
        }

        // 第二阶段前置判据：前沿组（minKey 组）里是否已有项在队列里。
        private static bool FrontierGroupResearching(GameHistoryData history, int minKey)
        {
            // Queue IDs are looked up through LDB.techs.Select, and IDs that return null are
            // skipped. With no queue the answer is false.
            int[] queue = history.techQueue;
            if (queue == null || LDB.techs == null) return false;
            for (int i = 0; i < queue.Length; i++)
            {
                if (queue[i] > 0)
                {
                    TechProto tech = LDB.techs.Select(queue[i]);
                    if (tech != null && TierKeyOf(tech) == minKey) return true;
                }
            }
            return false;
        }

        private static bool UsesDarkFogMatrix(TechProto p)
        {
            int[] items = p.Items;
            if (items == null) return false;
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] == DarkFogMatrixId) return true;
            }
            return false;
        }

        // 单科研总消耗 = 各矩阵需求点数之和。
        private static int MatrixCostOf(TechProto p)
        {
            // Sums the points that sit at the same index as each matrix item. Example: Items
            // {6001,6002} with points {20,10} gives 30. A matrix with no matching point entry adds
            // 0.
            int value = 0;
            int[] items = p.Items;
            if (items != null)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    // 只算矩阵（6001～6006）；非矩阵物品不计入总消耗。
                    if (items[i] >= 6001 && items[i] <= 6006)
                        value += (p.ItemPoints != null && i < p.ItemPoints.Length) ? p.ItemPoints[i] : 0;
                }
            }
            return value;
        }

        private static int MatrixCountOf(TechProto p)
        {
            // Counts distinct matrix types, and the break stops a repeated ID from being counted
            // twice.
            int count = 0;
            int[] items = p.Items;
            if (items != null)
            {
                for (int m = 0; m < MatrixIds.Length; m++)
                {
                    for (int l = 0; l < items.Length; l++)
                    {
                        if (items[l] == MatrixIds[m]) { count++; break; }
                    }
                }
            }
            return count;
        }

        private static int TierOf(TechProto p)
        {
            // The result is the highest matrix position plus one, or 0 when the tech uses no
            // matrix. Example: {6001,6003} gives 3.
            int value = 0;
            int[] items = p.Items;
            if (items != null)
            {
                for (int l = 0; l < items.Length; l++)
                {
                    int id = items[l];
                    for (int m = 0; m < MatrixIds.Length; m++)
                    {
                        if (id == MatrixIds[m] && (m + 1) > value) value = m + 1;
                    }
                }
            }
            return value;
        }

        // 需要半成品材料（ID≥1100 的非矩阵物品）的科技项=最高优先，不按矩阵档位。
        private static bool HasSemiItem(TechProto p)
        {
            // Any item ID of 1100 or more outside 6001–6006 counts. Null Items gives false.
            int[] items = p.Items;
            if (items == null) return false;
            for (int k = 0; k < items.Length; k++)
            {
                int id = items[k];
                if (id >= 1100 && (id < 6001 || id > 6006)) return true;
            }
            return false;
        }

        // 优先级键：含半成品的科技为 0 组，其余为 100 组，再加矩阵档位。
        // FrontierGroup / Compare / FillAll 共用。
        private static int TierKeyOf(TechProto p)
        {
            // Example: a tech using a semi item and red as its highest matrix gets 2. The same
            // matrix needs without the semi item give 102.
            return (HasSemiItem(p) ? 0 : 100) + TierOf(p);
        }
    }
}
