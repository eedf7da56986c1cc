/*
 * A Harmony postfix on BuildTool_Path.DeterminePreviews runs Flatten.Apply on that tool's freshly
 * built previews.
 */
using HarmonyLib;
using UnityEngine;

namespace TropicBeltSpacing
{
    /// <summary>
    /// Postfix：在 DeterminePreviews 后调用自动拉平，把竖直拉带的传送带 tilt 清零（见 Flatten）。
    /// </summary>
    internal static class PatchFlatten
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BuildTool_Path), "DeterminePreviews")]
        private static void Postfix(BuildTool_Path __instance)
        {
            Flatten.Apply(__instance);
        }
    }
}
