/*
 * When the UseVanillaGridPath setting is on and a type named LongerBelts can be found by
 * reflection, prefixes are attached to its LongerSnapLineNonAlloc and LongerGeodesic methods. Both
 * prefixes route the work to the game's PlanetGrid.SnapLineNonAlloc instead. Install must run once
 * with the mod's Harmony instance, and it records which branch it ended in as Status text for
 * display and the log. Each prefix checks the setting again at call time. Each one returns true,
 * so the other mod's own method runs, on null input or on any exception.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TropicBeltSpacing
{
    /// <summary>
    /// 与其它模组的兼容（开关来自配置 UseVanillaGridPath）：
    /// 检测到 LongerBelts 时，用前缀替换它的 LongerSnapLineNonAlloc 与 LongerGeodesic，
    /// 改为调用游戏原版 SnapLineNonAlloc（网格折线，R 键切换始终生效）。
    /// LongerGeodesic 复用当前星球的 activeGrid（不碰 planet.grid 赋值）。
    /// 按类名 / 方法名反射查找，找不到就保持原状。
    /// </summary>
    internal static class Compat
    {
        /// <summary>
        /// Starts as the no-other-mod message; Install overwrites it with the message of whichever
        /// branch it ends in.
        /// </summary>
        public static string Status = "路径生成：原版网格折弯（R 键可切换）";

        public static void Install(Harmony harmony)
        {
            if (!ModConfig.UseVanillaGridPath.Value)
            {
                // 用户选择不接管其它模组 → 传送带路径保持原状
                Status = "路径生成：未接管其它模组（UseVanillaGridPath = false）";
                return;
            }

            Type longerBeltsType = null;
            // A throwing lookup is treated like "not found", so when there is no such type nothing
            // is patched.
            try { longerBeltsType = AccessTools.TypeByName("LongerBelts"); } catch { longerBeltsType = null; }
            if (longerBeltsType == null)
            {
                Status = "路径生成：原版网格折弯（R 键可切换）";
                return;
            }

            // Counts successful patches, from 0 to 2, and chooses between the two final status
            // messages.
            int patched = 0;
            MethodInfo snap = AccessTools.Method(longerBeltsType, "LongerSnapLineNonAlloc");
            if (snap != null)
            {
                try
                {
                    // Each target is patched inside its own try, so a failure on one still lets
                    // the other be patched.
                    harmony.Patch(snap, prefix: new HarmonyMethod(AccessTools.Method(typeof(Compat), nameof(LongerBelts_Snap_Prefix))));
                    patched++;
                }
                catch (Exception e) { Plugin.LogError("接管 LongerBelts.LongerSnapLineNonAlloc 失败: " + e.Message); }
            }
            MethodInfo geo = AccessTools.Method(longerBeltsType, "LongerGeodesic");
            if (geo != null)
            {
                try
                {
                    harmony.Patch(geo, prefix: new HarmonyMethod(AccessTools.Method(typeof(Compat), nameof(LongerBelts_Geodesic_Prefix))));
                    patched++;
                }
                catch (Exception e) { Plugin.LogError("接管 LongerBelts.LongerGeodesic 失败: " + e.Message); }
            }

            if (patched > 0)
            {
                Status = "路径生成：已接管 LongerBelts（" + patched + " 个函数），改为原版网格折弯 + R 键切换";
                Plugin.LogInfo("[TropicBeltSpacing] " + Status);
            }
            else
            {
                Status = "路径生成：检测到 LongerBelts，但没找到可接管的函数（版本不同？）";
                Plugin.LogInfo("[TropicBeltSpacing] " + Status);
            }
        }

        // LongerBelts 的 LongerSnapLineNonAlloc(PlanetGrid planetGrid, Vector3 begin, Vector3 end, int path,
        //   Vector3[] snaps, ref int swerveIndex)：
        // 这里改为直接调用游戏原版 SnapLineNonAlloc（网格折线 + R 键切换），等效绕开 LongerBelts。
        public static bool LongerBelts_Snap_Prefix(PlanetGrid planetGrid, Vector3 begin, Vector3 end, int path,
            Vector3[] snaps, ref int swerveIndex, ref int __result)
        {
            // Read again on every call because the setting can change after Install ran; returning
            // true lets the patched method run as usual.
            if (!ModConfig.UseVanillaGridPath.Value) return true; // 用户选择不动 LongerBelts
            if (planetGrid == null || snaps == null) return true;
            try
            {
                // Returning false makes Harmony skip the patched method. The vanilla count and
                // swerve index reach the caller through __result and the ref parameter.
                __result = planetGrid.SnapLineNonAlloc(begin, end, path, snaps, out swerveIndex);
                return false;
            }
            catch (Exception e)
            {
                Plugin.LogError("LongerBelts_Snap_Prefix: " + e.Message);
                return true;
            }
        }

        // LongerBelts 的 LongerGeodesic(Vector3 begin, Vector3 end, out int counts, Vector3[] snaps, ...)：
        // 这里直接复用当前星球的 activeGrid 算原版网格折线（绝不碰 planet.grid 赋值）。
        // 注意：这个输出形参是 counts，不是 swerveIndex。
        public static bool LongerBelts_Geodesic_Prefix(Vector3 begin, Vector3 end, ref int counts, Vector3[] snaps)
        {
            try
            {
                if (!ModConfig.UseVanillaGridPath.Value) return true; // 用户选择不动 LongerBelts
                PlanetGrid grid = null;
                PlanetData planet = GameMain.localPlanet;
                // The grid comes from the local planet's aux data. With no local planet or aux
                // data, the other mod's method runs.
                if (planet != null && planet.aux != null) grid = planet.aux.activeGrid;
                if (grid == null || snaps == null) return true;
                int idx;
                // This signature carries no path variant, so variant 0 is passed and the swerve
                // index produced by the vanilla call is discarded.
                counts = grid.SnapLineNonAlloc(begin, end, 0, snaps, out idx);
                return false;
            }
            catch (Exception e)
            {
                Plugin.LogError("LongerBelts_Geodesic_Prefix: " + e.Message);
                return true;
            }
        }
    }
}
