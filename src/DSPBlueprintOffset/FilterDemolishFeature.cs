/*
 * Binds the batch-demolish settings into the shared config file and calls the filter window's
 * per-frame update, wrapping it so repeated exceptions cannot spam the log. Init must run before
 * Tick: it decides once whether to sleep, by looking for another loaded plugin with the key below,
 * and it fills FdPlugin's config entries. Tick then does nothing while asleep or after it has shut
 * itself down.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DSPBlueprintOffset
{
    // 工具箱接入层：配置 + 每帧驱动。
    internal static class FilterDemolishFeature
    {
        /// <summary>
        /// Init looks this key up in Chainloader.PluginInfos, and a match sets _sleep.
        /// </summary>
        private const string StandaloneGuid = "com.lantu.filterdemolish";
        private static bool _sleep;
        private static int _tickFails;
        private static bool _unloaded;

        internal static bool Asleep { get { return _sleep; } }

        internal static void Init(ConfigFile cfg)
        {
            // If reading the loaded-plugin table throws, the feature stays awake rather than going
            // to sleep.
            try { _sleep = BepInEx.Bootstrap.Chainloader.PluginInfos != null
                         && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(StandaloneGuid); }
            catch (Exception) { _sleep = false; }

            // Entries are bound even when asleep, so the settings still appear in the config file.
            FdPlugin.CfgBatchPerFrame = cfg.Bind("筛选删除/FilterDemolish", "单帧最多拆除数", 1000,
                "拆除泵每帧最多执行的 DoDismantleObject 次数（安全上限，真正限速看时间预算）。");
            FdPlugin.CfgMsPerFrame = cfg.Bind("筛选删除/FilterDemolish", "拆除每帧耗时预算(ms)", 6.0f,
                "批量拆除阶段每帧允许消耗的毫秒数。到时即停，下一帧继续——保证不卡顿。宁可调大，卡顿调小。");
            FdPlugin.CfgParallelScan = cfg.Bind("筛选删除/FilterDemolish", "多线程扫描", true,
                "扫描当前星球建筑统计/收集拆除目标时使用多核并行（实体数 < 4096 自动退回串行）。");
            FdPlugin.CfgAggregateRefund = cfg.Bind("筛选删除/FilterDemolish", "聚合返还", true,
                "批量拆除时物资按类型合并入包（1000 次→几次），弹字也按类型汇总。物资 100% 返还，只省调用次数。关闭后走原版逐对象返还路径。");
            FdPlugin.CfgTurbo = cfg.Bind("筛选删除/FilterDemolish", "极速模式", true,
                "批量拆除期间用大时间预算换速度——帧率会掉（可能明显卡顿），拆完自动恢复。十万级建筑必备；少量拆除不受影响（预算用不满）。");
            FdPlugin.CfgTurboBudget = cfg.Bind("筛选删除/FilterDemolish", "极速每帧耗时预算(ms)", 45.0f,
                "极速模式下每帧允许用于拆除的毫秒数。45≈帧率降到20；追求极限可调到100+（接近幻灯片，但最快）。");
            FdPlugin.CfgTurboBatch = cfg.Bind("筛选删除/FilterDemolish", "极速单帧上限", 4000,
                "极速模式下每帧最多拆的建筑数（安全上限，真正限速看极速时间预算）。");

            if (_sleep)
                BlueprintOffsetPlugin.LogToolbox("[筛选删除] 检测到独立版 FilterDemolish 已安装，工具箱内置功能自动休眠（二者留一即可）。");
        }

        internal static void Tick()
        {
            if (_sleep || _unloaded) return;
            try { FilterWindow.TickStatic(); _tickFails = 0; }
            catch (Exception ex)
            {
                // A successful tick resets the count to zero, so only ten failures in a row trip
                // this. The first nine are swallowed silently. Using == means the warning is
                // logged exactly once, and _unloaded then stops every later tick.
                if (++_tickFails == 10)
                {
                    _unloaded = true;
                    BlueprintOffsetPlugin.LogToolboxWarning("[筛选删除] 插件每帧驱动连续异常，已自动停用：" + ex);
                }
            }
        }
    }

    // 工具箱侧日志：转发到工具箱日志。
    internal static class FdPlugin
    {
        /// <summary>
        /// These stay null until Init binds them.
        /// </summary>
        internal static ConfigEntry<int> CfgBatchPerFrame;
        internal static ConfigEntry<float> CfgMsPerFrame;
        internal static ConfigEntry<bool> CfgParallelScan;
        internal static ConfigEntry<bool> CfgAggregateRefund;
        internal static ConfigEntry<bool> CfgTurbo;
        internal static ConfigEntry<float> CfgTurboBudget;
        internal static ConfigEntry<int> CfgTurboBatch;

        internal static void Info(string msg)
        {
            BlueprintOffsetPlugin.LogToolbox(msg);
        }
        internal static void Warn(string msg)
        { BlueprintOffsetPlugin.LogToolboxWarning(msg); }
        /// <summary>
        /// Errors go to the same warning log as Warn.
        /// </summary>
        internal static void Error(string msg)
        { BlueprintOffsetPlugin.LogToolboxWarning(msg); }
    }

    // ============ UI 类型 ============
    internal class RowData
    {
        public int protoId;
        public string name;
        public int count;
        public bool selected;
        public Sprite icon;
    }

    internal class RowUI
    {
        /// <summary>
        /// Holds the row's background image and hover handler alongside the RowData it shows.
        /// </summary>
        public Image bg;
        public FdHover hover;
        public RowData data;
    }
}
