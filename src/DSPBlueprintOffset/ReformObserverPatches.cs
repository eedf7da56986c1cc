/*
 * Harmony postfixes on PlanetFactory forward whole-planet terrain reshaping to VeinReformTracker
 * by planet id: a reshape passes its bury argument and a revert passes false.
 */
using HarmonyLib;

namespace DSPBlueprintOffset
{
    internal static class ReformObserverPatches
    {
        [HarmonyPatch(typeof(PlanetFactory))]
        internal static class PlanetReformObserver
        {
            [HarmonyPostfix]
            [HarmonyPatch("PlanetReformAll")]
            public static void PlanetReformAll_Postfix(PlanetFactory __instance, bool bury)
            {
                // Runs after the original method returns and records the same bury argument it
                // received.
                VeinReformTracker.SetBuried(__instance.planetId, bury);
            }

            [HarmonyPostfix]
            [HarmonyPatch("PlanetReformRevert")]
            public static void PlanetReformRevert_Postfix(PlanetFactory __instance)
            {
                VeinReformTracker.SetBuried(__instance.planetId, false);
            }
        }
    }
}
