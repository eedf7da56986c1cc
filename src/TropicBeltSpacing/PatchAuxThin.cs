/*
 * Two Harmony hooks on PlanetAuxData.SnapLineNonAlloc. The postfix forwards every argument,
 * including the ref result count, to BeltSpacingCore.Postfix. The prefix moves the end point to
 * the start point's radius before the game computes the path, but only while DSPBlueprintOffset's
 * keep-height flag is set.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TropicBeltSpacing
{
    /// <summary>
    /// Postfix：在 PlanetAuxData.SnapLineNonAlloc 之后处理路径点与返回值（垂直抽稀），
    /// 返回值通过 ref int __result 改写。
    /// </summary>
    internal static class PatchAuxThin
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetAuxData), "SnapLineNonAlloc")]
        private static void Postfix(PlanetAuxData __instance, Vector3 begin, Vector3 end, int path,
                                    bool geodesic, bool begin_flat, Vector3[] snaps,
                                    bool forceVertical, ref float maxGridSlope, bool useOldPath, ref int __result)
        {
            BeltSpacingCore.Postfix(__instance, begin, end, path, geodesic, begin_flat, snaps,
                                    forceVertical, ref maxGridSlope, useOldPath, ref __result);
        }
    }

    /// <summary>
    /// Prefix：PlanetAuxData.SnapLineNonAlloc 之前，若保持高度模式生效
    /// （DSPBlueprintOffset.Patch_BeltKeepHeight.KeepHeightActive），
    /// 且终点与起点的高度差超过 0.01，就把终点沿自身方向缩放到起点的高度。
    /// </summary>
    [HarmonyPatch(typeof(PlanetAuxData), "SnapLineNonAlloc")]
    internal static class PatchAuxKeepHeight
    {
        [HarmonyPrefix]
        private static void Prefix(Vector3 begin, ref Vector3 end)
        {
            try
            {
                if (!DSPBlueprintOffset.Patch_BeltKeepHeight.KeepHeightActive) return;
                float h1 = begin.magnitude;
                float h2 = end.magnitude;
                // Example: a begin at radius 200.0 and an end at 201.3 leave the end scaled to
                // radius 200.0 along its own direction. Differences of 0.01 or less, or a begin
                // within 0.001 of the centre, are left unchanged; any exception is ignored.
                if (Mathf.Abs(h2 - h1) > 0.01f && h1 > 0.001f)
                    end = end.normalized * h1;
            }
            catch (Exception) { }
        }
    }
}
