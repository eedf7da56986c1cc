/*
 * Harmony postfixes on the build menu forward each update and each info-panel redraw to
 * FilterButtonController.OnBuildMenuTick, and the menu's close to FilterWindow.OnBuildMenuClosed.
 * Every exception is caught inside the postfix, so none reaches the game's own method. The two
 * tick hooks keep separate error counters and warning times, so errors in one hook cannot hold
 * back the warnings of the other.
 */
using HarmonyLib;
using UnityEngine;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// 集中挂载建造菜单相关的 Harmony Postfix：_OnUpdate、UpdateUXPanel、_OnClose。
    /// 异常兜底：每个挂载点各自累计异常次数，间隔不少于 5 秒才记一次警示，不会刷屏。
    /// </summary>
    internal static class FdPatches
    {
        private const float WarnInterval = 5f;
        /// <summary>
        /// Next unscaledTime at which a warning may be written; it starts at zero, so the first
        /// exception always logs.
        /// </summary>
        private static float _onUpdateNextWarnAt;
        private static float _uxPanelNextWarnAt;
        private static int _onUpdateErrCount;
        private static int _uxPanelErrCount;

        /// <summary>官方建造菜单每帧后调用，转发给 FilterButtonController.OnBuildMenuTick。</summary>
        [HarmonyPatch(typeof(UIBuildMenu), "_OnUpdate")]
        [HarmonyPostfix]
        internal static void UIBuildMenu_OnUpdate_Postfix(UIBuildMenu __instance)
        {
            try { FilterButtonController.OnBuildMenuTick(__instance); }
            catch (System.Exception e)
            {
                _onUpdateErrCount++;
                // Unscaled time keeps the throttle running while the game is paused or slowed.
                // Example: an error at t=10 logs and moves the next slot to 15; errors at 12 and
                // 14 only raise the count; one at 15 logs with the running total.
                var t = Time.unscaledTime;
                if (t >= _onUpdateNextWarnAt) { _onUpdateNextWarnAt = t + WarnInterval; FdPlugin.Warn("补丁异常（_OnUpdate 累计第 " + _onUpdateErrCount + " 次）：" + e); }
            }
        }

        /// <summary>官方 UX 信息面板重绘后也要再转发一次。</summary>
        [HarmonyPatch(typeof(UIBuildMenu), "UpdateUXPanel")]
        [HarmonyPostfix]
        internal static void UIBuildMenu_UpdateUXPanel_Postfix(UIBuildMenu __instance)
        {
            try { FilterButtonController.OnBuildMenuTick(__instance); }
            catch (System.Exception e)
            {
                _uxPanelErrCount++;
                var t = Time.unscaledTime;
                if (t >= _uxPanelNextWarnAt) { _uxPanelNextWarnAt = t + WarnInterval; FdPlugin.Warn("补丁异常（UpdateUXPanel 累计第 " + _uxPanelErrCount + " 次）：" + e); }
            }
        }

        /// <summary>建造菜单关闭时通知过滤窗口。</summary>
        [HarmonyPatch(typeof(UIBuildMenu), "_OnClose")]
        [HarmonyPostfix]
        internal static void UIBuildMenu_OnClose_Postfix() => Safe(() => FilterWindow.OnBuildMenuClosed());

        /// <summary>
        /// Used only by the close hook, which logs every exception with no throttle and no counter.
        /// </summary>
        private static void Safe(System.Action a)
        {
            try { a(); }
            catch (System.Exception e) { FdPlugin.Warn("补丁异常：" + e); }
        }
    }
}
