// Stand-in for the HarmonyX extras the BepInEx loader ships (plain replacement, see README): extension methods handing the work to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtras
    {
        /// <summary>Applies the [HarmonyPatch] class TYPE.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        /// <summary>Removes every patch this Harmony instance (its Id) made.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }

        /// <summary>Moves forward to the next match; leaves the position on its last instruction when useEnd, else on its first.</summary>
        public static CodeMatcher MatchForward(this CodeMatcher matcher, bool useEnd, params CodeMatch[] matches)
        {
            return useEnd ? matcher.MatchEndForward(matches) : matcher.MatchStartForward(matches);
        }
    }
}
