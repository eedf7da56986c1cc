/*
 * Harmony postfixes forward UIBuildMenu's _OnUpdate and UpdateUXPanel to
 * FilterButtonController.OnBuildMenuTick, and its _OnClose to FilterWindow.OnBuildMenuClosed. Each
 * call is wrapped so its exceptions are logged and never reach the game's UI code.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DSPBlueprintOffset
{
    internal static class FdPatches
    {
        /// <summary>
        /// Each of the two tick hooks keeps its own next-warn time and error count, so a fault in
        /// one never mutes warnings from the other. Each hook warns at most once per 5 s, while its
        /// count keeps rising; for example, an error every frame at 60 fps logs about every 5 s,
        /// with the count up by about 300 each time.
        /// </summary>
        private const float WarnInterval = 5.0f;
        private static float _onUpdateNextWarnAt = 0f;
        private static float _uxPanelNextWarnAt = 0f;
        private static int _onUpdateErrCount = 0;
        private static int _uxPanelErrCount = 0;

        [HarmonyPostfix, HarmonyPatch(typeof(UIBuildMenu), "_OnUpdate")]
        internal static void UIBuildMenu_OnUpdate_Postfix(UIBuildMenu __instance)
        {
            try
            {
                FilterButtonController.OnBuildMenuTick(__instance);
            }
            catch (Exception ex)
            {
                _onUpdateErrCount++;
                // unscaledTime ignores Time.timeScale, so the interval still elapses while the
                // game is paused. The 0 start value means the first error always warns.
                float now = Time.unscaledTime;
                if (now >= _onUpdateNextWarnAt)
                {
                    _onUpdateNextWarnAt = now + WarnInterval;
                    FdPlugin.Warn("补丁异常（_OnUpdate 累计第 " + _onUpdateErrCount + " 次）：" + ex);
                }
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIBuildMenu), "UpdateUXPanel")]
        internal static void UIBuildMenu_UpdateUXPanel_Postfix(UIBuildMenu __instance)
        {
            try
            {
                FilterButtonController.OnBuildMenuTick(__instance);
            }
            catch (Exception ex)
            {
                _uxPanelErrCount++;
                float now = Time.unscaledTime;
                if (now >= _uxPanelNextWarnAt)
                {
                    _uxPanelNextWarnAt = now + WarnInterval;
                    FdPlugin.Warn("补丁异常（UpdateUXPanel 累计第 " + _uxPanelErrCount + " 次）：" + ex);
                }
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIBuildMenu), "_OnClose")]
        internal static void UIBuildMenu_OnClose_Postfix()
        {
            // The close hook is not throttled, so every exception raised there is warned.
            Safe(() => FilterWindow.OnBuildMenuClosed());
        }

        private static void Safe(System.Action a)
        {
            try { a(); } catch (System.Exception ex) { FdPlugin.Warn("补丁异常：" + ex); }
        }
    }
}
