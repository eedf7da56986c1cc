/*
 * Postfix on the inserter build tool's preview step that moves the single preview while
 * InserterAdvance.Active holds. When both ends attach to non-belt objects, it stretches both ends
 * through ApplyBothEndIndent using a fixed 0.4 rather than the configured distance. When only one
 * end does, it slides both endpoints together toward that end by the configured distance.
 */
using HarmonyLib;
using UnityEngine;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// 分拣器伸入：在 BuildTool_Inserter.DeterminePreviews 之后调整唯一预览的位置。
    ///  · 两端都连建筑：两端各向外伸出 0.4（见 InserterAdvance.ApplyBothEndIndent）。
    ///  · 只一端连建筑：整个分拣器沿连线向该建筑方向平移「伸入距离」。
    /// </summary>
    [HarmonyPatch(typeof(BuildTool_Inserter), "DeterminePreviews")]
    internal static class Patch_InserterAdvance
    {
        [HarmonyPostfix]
        public static void Postfix(BuildTool_Inserter __instance)
        {
            try
            {
                if (!InserterAdvance.Active) return;

                var list      = __instance.buildPreviews;
                // Only a lone preview is adjusted; any other preview count is left unchanged.
                if (list == null || list.Count != 1) return;
                var bp        = list[0];
                if (bp == null) return;

                float distNow = InserterAdvance.Distance != null ? InserterAdvance.Distance.Value : 0.27f;
                // A near-zero distance returns here, before the both-end case, so it turns off
                // both kinds of adjustment.
                if (Mathf.Abs(distNow) < 0.0001f) return;

                // 判定两端连接的是否为建筑（非传送带）
                bool inB  = bp.inputObjId  > 0 && !InserterAdvance.IsBelt(__instance, bp.inputObjId);
                bool outB = bp.outputObjId > 0 && !InserterAdvance.IsBelt(__instance, bp.outputObjId);

                if (inB && outB)
                {
                    // 两端都连建筑：两端各向外伸出
                    PlanetGrid mainGrid = null;
                    try { mainGrid = __instance.actionBuild.planetAux.mainGrid; } catch { }
                    InserterAdvance.ApplyBothEndIndent(bp, mainGrid, 0.4f);
                    return;
                }

                // 单端连建筑：求向该建筑的方向
                Vector3 delta = Vector3.zero;
                int used = 0;
                // The both-buildings case has already returned, so at most one branch below runs
                // and used is 0 or 1. Example: lpos (0,0,0), lpos2 (2,0,0), output a building,
                // distance 0.27. Then delta becomes (0.27,0,0) and both endpoints move by it; with
                // -0.27 they move the other way.
                if (outB)
                {
                    // 输出端：朝 lpos2 方向
                    Vector3 d = bp.lpos2 - bp.lpos;
                    if (d.sqrMagnitude > 1e-8f) { delta += d.normalized; used++; }
                }
                if (inB)
                {
                    // 输入端：朝 lpos 方向
                    Vector3 d = bp.lpos - bp.lpos2;
                    if (d.sqrMagnitude > 1e-8f) { delta += d.normalized; used++; }
                }
                if (used == 0) return;
                delta /= used;
                if (delta.sqrMagnitude < 1e-8f) return;
                delta = delta.normalized * distNow;

                // 整体平移（负距离即反向退出）
                bp.lpos  += delta;
                bp.lpos2 += delta;
            }
            catch { /* 防御：静默跳过 */ }
        }
    }
}
