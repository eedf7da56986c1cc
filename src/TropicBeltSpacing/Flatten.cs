/*
 * Clears the tilt of every node in a belt-path preview when the whole preview is belts and the
 * drag counts as vertical; PatchFlatten calls it right after the path tool builds its previews.
 */
using UnityEngine;

namespace TropicBeltSpacing
{
    /// <summary>
    /// 自动拉平：在 DeterminePreviews 之后，若整条预览都是传送带且被判定为竖直拉带
    /// （forceVertical，或两端夹角不超过容差且高度差不小于下限），把每节传送带的 tilt 清零。
    /// 本模块默认关闭（EnableFlatten）。
    /// </summary>
    internal static class Flatten
    {
        public static void Apply(BuildTool_Path tool)
        {
            if (!ModConfig.EnableFlatten.Value || tool == null) return;

            // ---------------- 清除倾角开关 ----------------
            if (!ModConfig.ClearTilt.Value) return;

            var list = tool.buildPreviews;
            if (list == null) return;
            int n = list.Count;
            // Fewer than two previews give nothing to measure. A single null or non-belt preview
            // in the loop below ends the whole pass rather than being skipped.
            if (n < 2) return;
            for (int i = 0; i < n; i++)
            {
                var bp = list[i];
                if (bp == null || bp.desc == null || !bp.desc.isBelt) return;
            }
            Vector3 head = list[0].lpos, tail = list[n - 1].lpos;
            // Height difference in levels. For example, radii that differ by 2.6667 m give 2
            // levels. Vector3.Angle measures the angle between the two ends as seen from the
            // planet centre.
            float dh = Mathf.Abs(tail.magnitude - head.magnitude) / 1.3333333f;
            bool vertical = tool.forceVertical ||
                            (Vector3.Angle(head, tail) <= ModConfig.VerticalAngleTolerance.Value &&
                             dh >= ModConfig.VerticalMinHeightCells.Value);
            if (!vertical) return;
            // Only tilt is written; node positions are never moved, so both ends stay where
            // existing connections expect them.
            for (int i = 0; i < n; i++) list[i].tilt = 0f;
        }
    }
}
