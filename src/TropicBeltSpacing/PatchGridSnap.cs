/*
 * A Harmony prefix on PlanetGrid.SnapLineNonAlloc hands every argument to BeltSpacingCore.Prefix,
 * whose boolean result decides whether the game's own path routine still runs.
 */
using HarmonyLib;
using UnityEngine;

namespace TropicBeltSpacing
{
    /// <summary>
    /// Prefix：替换 PlanetGrid.SnapLineNonAlloc（用户拖动传送带时的路径函数）。
    /// 返回 false = 跳过原函数。
    /// </summary>
    internal static class PatchGridSnap
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlanetGrid), "SnapLineNonAlloc")]
        private static bool Prefix(PlanetGrid __instance, Vector3 begin, Vector3 end, int path,
                                   Vector3[] snaps, ref int swerveIndex, ref int __result)
        {
            return BeltSpacingCore.Prefix(__instance, begin, end, path, snaps, ref swerveIndex, ref __result);
        }
    }
}
