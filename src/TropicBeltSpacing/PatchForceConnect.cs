/*
 * A Harmony postfix on BuildTool_Path.CheckBuildConditions turns TooClose previews into Ok and, if
 * no other preview failed, makes the whole check succeed.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace TropicBeltSpacing
{
    /// <summary>
    /// Postfix：强制连接「太近了」不能连接的传送带。
    ///
    /// 游戏的传送带连接下限是 0.4m，距离更近的预览会被判为 TooClose。
    /// CheckBuildConditions 之后，把所有 TooClose 的预览改为 Ok；
    /// 只有当其余预览全部为 Ok 时才放行整条路径（__result = true）。
    /// 碰撞、占用等其它报错不受影响，仍然拦截。
    /// 总开关（EnableSpacing）或强制连接开关（ForceConnectTooClose）关闭时不做任何改动。
    /// </summary>
    [HarmonyPatch(typeof(BuildTool_Path), "CheckBuildConditions")]
    internal static class PatchForceConnect
    {
        private static void Postfix(BuildTool_Path __instance, ref bool __result)
        {
            if (!ModConfig.EnableSpacing.Value) return;
            if (!ModConfig.ForceConnectTooClose.Value) return;

            List<BuildPreview> list = __instance.buildPreviews;
            if (list == null || list.Count == 0) return;

            bool changed = false;
            int patched = 0;
            // Stays true only while every non-null preview is Ok or TooClose; null entries are
            // skipped rather than counted as errors.
            bool restValid = true;
            for (int i = 0; i < list.Count; i++)
            {
                BuildPreview bp = list[i];
                if (bp == null) continue;
                if (bp.condition == EBuildCondition.TooClose)     // 只解除「太近了」；碰撞等仍拦截
                {
                    // Relabelled even when another error later keeps __result false, so every
                    // former TooClose preview reads Ok afterwards.
                    bp.condition = EBuildCondition.Ok;
                    changed = true;
                    patched++;
                }
                else if (bp.condition != EBuildCondition.Ok)
                {
                    restValid = false;                        // 同条路径还有别的错误 → 不能放过
                }
            }

            // Example: previews TooClose, Ok, TooClose have two cleared, and the path passes.
            // TooClose together with any other error has the TooClose set to Ok, but __result
            // stays unchanged.
            if (changed && restValid)
            {
                if (!__result) __result = true;
                if (BeltSpacingCore.RareLogDue())
                    BeltSpacingCore.LogRare("[TropicBeltSpacing] 强制连接：已清除 " + patched + " 个「太近了」判定（TooClose→Ok），连接放行");
            }
        }
    }
}
