/*
 * Harmony patches that make building free and permissive, keep belts at one height, hide buildings
 * from drawing and picking, and help with collectible cosmic messages. The free-building patches
 * skip the game's inventory reads and takes for storages accepted by
 * BuildFeatures.IsPlayerPackage, reporting a fixed count of 888 and full takes. Two postfixes on
 * each build tool's CheckBuildConditions clear research or collision conditions and set the result
 * to true only when no other condition still fails. The no-collide postfix then re-checks station
 * spacing itself. CosmicMsgGuideFeature needs Init to bind its config before Tick and its starmap
 * postfix do anything.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// Harmony passes parameters by position here: __0 is the requested count and __1 the by-ref
    /// second argument.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UseHandItems")]
    internal static class Patch_BuilderMode
    {
        /// <summary>
        /// Returning false skips the original, so nothing is deducted and the caller is told the
        /// full requested amount was used.
        /// </summary>
        private static bool Prefix(ref int __result, int __0, ref int __1)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            __1 = 0;
            __result = __0;
            return false;
        }
    }

    /// <summary>
    /// Changes only the text of the build bar's count labels; the stored item counts are left
    /// alone.
    /// </summary>
    [HarmonyPatch(typeof(UIBuildMenu), "_OnUpdate")]
    internal static class Patch_BuilderModeBuildBarCount
    {
        private static void Postfix(UIBuildMenu __instance)
        {
            try
            {
                // Reads the config entry directly instead of BuilderModeOn. A null entry, which
                // means config was never bound, turns the patch off.
                if (BuildFeatures.BuilderModeEnable == null || !BuildFeatures.BuilderModeEnable.Value) return;
                Text[] texts = __instance.childNumTexts;
                if (texts == null) return;
                for (int i = 0; i < texts.Length; i++)
                {
                    Text t = texts[i];
                    // Runs after every _OnUpdate, so any value the original wrote this frame is
                    // replaced with the fixed 888.
                    if (t != null) t.text = "888";
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Targets only the single-int overload. The out-parameter overload is handled by the next
    /// patch.
    /// </summary>
    [HarmonyPatch(typeof(StorageComponent), "GetItemCount", new Type[] { typeof(int) })]
    internal static class Patch_BuilderModeItemCount
    {
        private static bool Prefix(StorageComponent __instance, ref int __result)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            // Storages that IsPlayerPackage rejects fall through to the original count, so free
            // building never inflates other containers.
            if (!BuildFeatures.IsPlayerPackage(__instance)) return true;
            __result = BuildFeatures.BuilderTakeOverCount;
            return false;
        }
    }

    /// <summary>
    /// Found at runtime so that, if this overload does not exist, no target is yielded and the
    /// patch stays inert instead of failing to apply.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_BuilderModeItemCountInc
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodBase m = AccessTools.Method(typeof(StorageComponent), "GetItemCount", new Type[] { typeof(int), typeof(int).MakeByRefType() }, null);
            if (m != null) yield return m;
        }
        /// <summary>
        /// __1 is the by-ref second argument; it is zeroed because the original, which would set
        /// it, is skipped.
        /// </summary>
        private static bool Prefix(StorageComponent __instance, ref int __1, ref int __result)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            if (!BuildFeatures.IsPlayerPackage(__instance)) return true;
            __1 = 0;
            __result = BuildFeatures.BuilderTakeOverCount;
            return false;
        }
    }

    /// <summary>
    /// Checks ownership by comparing the utility's player with GameMain.data.mainPlayer. Any null
    /// along that path, or any exception, lets the original run.
    /// </summary>
    [HarmonyPatch(typeof(PlayerPackageUtility), "GetPackageItemCount")]
    internal static class Patch_BuilderModePpuItemCount
    {
        private static bool Prefix(PlayerPackageUtility __instance, ref int __result)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            try
            {
                if (GameMain.data == null || GameMain.data.mainPlayer == null) return true;
                if (__instance.player != GameMain.data.mainPlayer) return true;
            }
            catch { return true; }
            __result = BuildFeatures.BuilderTakeOverCount;
            return false;
        }
    }

    /// <summary>
    /// Matches the TakeTailItems overload with three by-ref ints and a bool, and patches nothing if
    /// that overload is absent.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_BuilderModeTakeTailItems
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodBase m = AccessTools.Method(typeof(StorageComponent), "TakeTailItems", new Type[] { typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(bool) }, null);
            if (m != null) yield return m;
        }
        /// <summary>
        /// Only the third by-ref argument (__2) is zeroed. The first two keep whatever the caller
        /// passed, so the caller sees its requested amount as taken in full.
        /// </summary>
        private static bool Prefix(StorageComponent __instance, ref int __2)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            if (!BuildFeatures.IsPlayerPackage(__instance)) return true;
            __2 = 0;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class Patch_BuilderModeTakeItem
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodBase m = AccessTools.Method(typeof(StorageComponent), "TakeItem", new Type[] { typeof(int), typeof(int), typeof(int).MakeByRefType() }, null);
            if (m != null) yield return m;
        }
        /// <summary>
        /// __1 is the requested count and is returned unchanged as the amount taken. __2 is the
        /// by-ref third argument and is zeroed.
        /// </summary>
        private static bool Prefix(StorageComponent __instance, int __1, ref int __2, ref int __result)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            if (!BuildFeatures.IsPlayerPackage(__instance)) return true;
            __2 = 0;
            __result = __1;
            return false;
        }
    }

    /// <summary>
    /// Shares its target list with Patch_BuildFeatureNoCollide. Each postfix sets the result to
    /// true only when no condition it does not clear remains, so a success needs both of them
    /// satisfied.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_BuilderModeNoItemCheck
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(BuildTool_Click), "CheckBuildConditions", null, null);
            yield return AccessTools.Method(typeof(BuildTool_Inserter), "CheckBuildConditions", null, null);
            yield return AccessTools.Method(typeof(BuildTool_Path), "CheckBuildConditions", null, null);
            yield return AccessTools.Method(typeof(BuildTool_BlueprintPaste), "CheckBuildConditions", null, null);
            yield return AccessTools.Method(typeof(BuildTool_Addon), "CheckBuildConditions", null, null);
        }
        /// <summary>
        /// Only NeedResearch is cleared here. Any other failed condition left on a preview keeps
        /// the original false result.
        /// </summary>
        private static void Postfix(BuildTool __instance, ref bool __result)
        {
            try
            {
                if (!BuildFeatures.BuilderModeOn) return;
                List<BuildPreview> bps = __instance.buildPreviews;
                if (bps == null || bps.Count == 0) return;
                bool anyFail = false;
                for (int i = 0; i < bps.Count; i++)
                {
                    BuildPreview bp = bps[i];
                    if (bp == null) continue;
                    EBuildCondition c = bp.condition;
                    if (c == EBuildCondition.NeedResearch)
                    {
                        bp.condition = EBuildCondition.Ok;
                    }
                    else if (c != EBuildCondition.Ok)
                    {
                        anyFail = true;
                    }
                }
                // Never turns a true result to false. If the original had already failed for a
                // reason that is now cleared, the result becomes true.
                if (!__result && !anyFail)
                {
                    __result = true;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Has no HarmonyPatch attribute. Parameters are by position, so the patched method must take
    /// the StorageComponent first and return the count.
    /// </summary>
    internal static class Patch_BuilderModeDstGic
    {
        public static bool Prefix(StorageComponent __0, ref int __result)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            if (!BuildFeatures.IsPlayerPackage(__0)) return true;
            __result = BuildFeatures.BuilderTakeOverCount;
            return false;
        }
    }

    /// <summary>
    /// By position, __2 is the requested count, which is returned as fully taken, and __3 is a
    /// by-ref value that is zeroed, all without running the original.
    /// </summary>
    internal static class Patch_BuilderModeDstTakeItem
    {
        public static bool Prefix(StorageComponent __0, int __2, ref int __3, ref int __result)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            if (!BuildFeatures.IsPlayerPackage(__0)) return true;
            __3 = 0;
            __result = __2;
            return false;
        }
    }

    /// <summary>
    /// By position, __0 is the storage and __3 a by-ref value that is zeroed. The original is
    /// skipped, leaving __2 at the caller's value.
    /// </summary>
    internal static class Patch_BuilderModeDstTakeTailItems
    {
        public static bool Prefix(StorageComponent __0, ref int __2, ref int __3)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            if (!BuildFeatures.IsPlayerPackage(__0)) return true;
            __3 = 0;
            return false;
        }
    }

    /// <summary>
    /// Runs independently of builder mode and is gated only by NoCollideEnable. That entry has no
    /// null check, but an unbound entry throws inside the try, which makes the patch do nothing.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_BuildFeatureNoCollide
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(BuildTool_Click), "CheckBuildConditions", null, null);
            yield return AccessTools.Method(typeof(BuildTool_Inserter), "CheckBuildConditions", null, null);
            yield return AccessTools.Method(typeof(BuildTool_Path), "CheckBuildConditions", null, null);
            yield return AccessTools.Method(typeof(BuildTool_BlueprintPaste), "CheckBuildConditions", null, null);
            yield return AccessTools.Method(typeof(BuildTool_Addon), "CheckBuildConditions", null, null);
        }

        private static void Postfix(BuildTool __instance, ref bool __result)
        {
            try
            {
                if (!BuildFeatures.NoCollideEnable.Value) return;
                List<BuildPreview> bps = __instance.buildPreviews;
                if (bps == null || bps.Count == 0) return;
                bool isPaste = __instance is BuildTool_BlueprintPaste;
                bool anyOtherFail = false;
                bool clearedThisCall = false;
                for (int i = 0; i < bps.Count; i++)
                {
                    BuildPreview bp = bps[i];
                    if (bp == null) continue;
                    EBuildCondition c = bp.condition;
                    // TransportTooClose is cleared only for blueprint pastes. For the other tools
                    // it counts as a remaining failure.
                    if (c == EBuildCondition.Collide ||
                        c == EBuildCondition.ColliderWhenWalking ||
                        c == EBuildCondition.TooClose ||
                        (isPaste && c == EBuildCondition.TransportTooClose))
                    {
                        bp.condition = EBuildCondition.Ok;
                        clearedThisCall = true;
                    }
                    else if (c != EBuildCondition.Ok)
                    {
                        anyOtherFail = true;
                    }
                }
                // Example: three previews, two marked Collide and one Ok. Both Collide conditions
                // become Ok, nothing else failed, so a false result becomes true.
                if (!__result && !anyOtherFail)
                {
                    __result = true;
                }

                EBuildCondition stationBlock = EBuildCondition.Ok;
                // Station spacing is re-checked only when this call actually cleared a condition.
                // Otherwise the original result stands untouched.
                if (clearedThisCall)
                {
                    CheckStationTooClose(__instance, bps, ref __result, ref anyOtherFail, out stationBlock);
                }

                PlayerAction_Build pab = __instance.actionBuild;
                BuildModel model = pab != null ? pab.model : null;
                if (model != null)
                {
                    // Overwrites the cursor hint so the player sees the spacing reason instead of
                    // a collision message the patch has cleared.
                    if (stationBlock != EBuildCondition.Ok)
                    {
                        model.cursorState = -1;
                        model.cursorText = stationBlock == EBuildCondition.MinerTooClose
                            ? L10n.T("距离大型采矿机太近", "Too close to MK2 miner")
                            : L10n.T("物流运输站相隔太近", "Logistics stations are too close");
                    }
                    else if (clearedThisCall && !anyOtherFail)
                    {
                        // Clears a leftover error hint only when every failure was a cleared one.
                        // Any other failure keeps the game's own cursor text.
                        model.cursorState = 0;
                        model.cursorText = "";
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Compares each Ok station preview with existing stations and station prebuilds of the
        /// same vein-collector kind. On a hit it marks that preview too close and forces the result
        /// to false; hitCondition reports the last preview hit.
        /// </summary>
        private static void CheckStationTooClose(BuildTool __instance, List<BuildPreview> bps, ref bool __result, ref bool anyOtherFail, out EBuildCondition hitCondition)
        {
            hitCondition = EBuildCondition.Ok;
            PlanetFactory factory = __instance.factory;
            if (factory == null || factory.transport == null || factory.transport.stationPool == null) return;
            StationComponent[] pool = factory.transport.stationPool;
            int transportCursor = factory.transport.stationCursor;
            EntityData[] entityPool = factory.entityPool;
            PrebuildData[] prebuilds = factory.prebuildPool;
            int prebuildCursor = factory.prebuildCursor;
            for (int i = 0; i < bps.Count; i++)
            {
                BuildPreview bp = bps[i];
                if (bp == null || bp.condition != EBuildCondition.Ok) continue;
                PrefabDesc d = bp.desc;
                if (d == null || !d.isStation) continue;
                bool isVeins = d.isVeinCollector;
                bool newStellar = d.isStellarStation;
                // Distances are compared squared to avoid square roots. Example: two planetary
                // stations 20 apart give 400, which is not under 225, so there is no hit; if
                // either is stellar, 400 is under 841 and it is a hit.
                float minDistSq = isVeins ? (25f * 25f) : (15f * 15f);
                float minValidStellarDistSq = d.isCollectStation ? 14297f : (29f * 29f);
                Vector3 npos = bp.lpos;
                bool hit = false;
                if (pool != null)
                {
                    int limit = Mathf.Min(transportCursor, pool.Length);
                    for (int k = 1; k < limit; k++)
                    {
                        StationComponent other = pool[k];
                        // Slot 0 is skipped and only slots whose id matches their index count,
                        // which leaves out pool entries not matching their slot.
                        if (other == null || other.id != k) continue;
                        if (other.isVeinCollector != isVeins) continue;
                        float thresholdSq = other.isStellar || newStellar ? minValidStellarDistSq : minDistSq;
                        // The existing station's position comes from its entity record, and only
                        // when its entityId is within the entity pool.
                        if (entityPool != null && other.entityId > 0 && other.entityId < entityPool.Length)
                        {
                            if ((entityPool[other.entityId].pos - npos).sqrMagnitude < thresholdSq) { hit = true; break; }
                        }
                    }
                }
                // Station prebuilds are not yet in the station pool, so they are checked through
                // their item prototype's prefab description.
                if (!hit && prebuilds != null)
                {
                    int limit = Mathf.Min(prebuildCursor, prebuilds.Length);
                    for (int k = 1; k < limit; k++)
                    {
                        PrebuildData pb = prebuilds[k];
                        if (pb.protoId == 0) continue;
                        ItemProto ip = LDB.items.Select(pb.protoId);
                        if (ip == null || ip.prefabDesc == null || !ip.prefabDesc.isStation) continue;
                        if (ip.prefabDesc.isVeinCollector != isVeins) continue;
                        bool othStellar = ip.prefabDesc.isStellarStation;
                        // A zero threshold means a vein-collector preview next to a stellar
                        // prebuild never counts as too close, because a squared distance is never
                        // below zero.
                        float thresholdSq = isVeins && othStellar ? 0f
                                   : othStellar || newStellar ? minValidStellarDistSq : minDistSq;
                        if ((pb.pos - npos).sqrMagnitude < thresholdSq) { hit = true; break; }
                    }
                }
                // A hit makes anyOtherFail true, which keeps the caller from clearing the cursor
                // error afterwards.
                if (hit)
                {
                    bp.condition = isVeins ? EBuildCondition.MinerTooClose : EBuildCondition.TowerTooClose;
                    hitCondition = bp.condition;
                    anyOtherFail = true;
                    __result = false;
                }
            }
        }
    }

    /// <summary>
    /// Runs every walk update while no-collide is on. A vertical speed beyond ±0.05 forces the
    /// player out of the grounded state.
    /// </summary>
    [HarmonyPatch(typeof(PlayerMove_Walk), "AlwaysUpdate")]
    internal static class Patch_NoCollideWalkGrounding
    {
        private static void Postfix(PlayerMove_Walk __instance)
        {
            try
            {
                if (!BuildFeatures.NoCollideEnable.Value) return;
                if (__instance.controller == null) return;
                float vy = __instance.controller.vertSpeed;
                if (vy > 0.05f || vy < -0.05f)
                {
                    __instance.isGrounded = false;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// While Shift is held, pulls every belt preview point onto the same distance from the local
    /// origin as the first preview.
    /// </summary>
    [HarmonyPatch(typeof(BuildTool_Path), "DeterminePreviews")]
    internal static class Patch_BeltKeepHeight
    {
        /// <summary>
        /// Refreshed on every DeterminePreviews call even when the feature is off, so
        /// KeepHeightActive reflects the key state at the last path preview.
        /// </summary>
        internal static bool ShiftHeldLastFrame = false;
        private const int VK_LSHIFT = 0xA0;
        private const int VK_RSHIFT = 0xA1;

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        internal static bool KeepHeightActive
        {
            get
            {
                if (BuildFeatures.BeltKeepHeightEnable == null || !BuildFeatures.BeltKeepHeightEnable.Value) return false;
                return ShiftHeldLastFrame;
            }
        }

        private static bool ShiftPhysicallyHeld()
        {
            // Reads both Shift keys through the Win32 GetAsyncKeyState call, whose high bit 0x8000
            // is set while a key is down. It does not depend on Unity's input focus.
            return (GetAsyncKeyState(VK_LSHIFT) & 0x8000) != 0 || (GetAsyncKeyState(VK_RSHIFT) & 0x8000) != 0;
        }

        private static void Postfix(BuildTool __instance)
        {
            try
            {
                bool shiftNow = ShiftPhysicallyHeld();
                // A change of key state is logged at most once every 3 seconds of unscaled time.
                // _flipLogAt starts at -99, so the first change is always logged.
                if (shiftNow != ShiftHeldLastFrame && Time.unscaledTime - _flipLogAt >= 3f)
                {
                    _flipLogAt = Time.unscaledTime;
                    try { BlueprintOffsetPlugin.LogToolbox("[保持高度] Shift 状态翻转: " + ShiftHeldLastFrame + " → " + shiftNow); } catch { }
                }
                ShiftHeldLastFrame = shiftNow;
                if (BuildFeatures.BeltKeepHeightEnable == null || !BuildFeatures.BeltKeepHeightEnable.Value) return;
                if (!shiftNow) return;
                List<BuildPreview> bps = __instance.buildPreviews;
                if (bps == null || bps.Count == 0) return;
                BuildPreview first = bps[0];
                if (first == null) return;
                // The first preview's distance from the origin is the anchor. Below 1 it is
                // treated as unusable and the previews are left as they were.
                float anchorLen = first.lpos.magnitude;
                if (anchorLen < 1.0f) return;
                for (int i = 0; i < bps.Count; i++)
                {
                    BuildPreview bp = bps[i];
                    if (bp == null) continue;
                    float len = bp.lpos.magnitude;
                    if (len > 0.001f)
                    {
                        // Keeps the direction but scales the length. Example: anchor 200.5 and a
                        // point at 202 gives a factor of about 0.9926, moving the point to 200.5.
                        bp.lpos = bp.lpos * (anchorLen / len);
                    }
                    float len2 = bp.lpos2.magnitude;
                    if (len2 > 0.001f)
                    {
                        bp.lpos2 = bp.lpos2 * (anchorLen / len2);
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Time of the last logged Shift change, in unscaled seconds.
        /// </summary>
        private static float _flipLogAt = -99f;
    }

    [HarmonyPatch]
    internal static class Patch_HideBuildingsUnpickable
    {
        /// <summary>
        /// Shared by all three outcomes of the transpiler, so only the first message is ever
        /// logged.
        /// </summary>
        private static bool _matchLogged = false;

        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodBase m = AccessTools.Method(typeof(RaycastLogic), "GameTick");
            if (m != null) yield return m;
        }

        /// <summary>
        /// With hiding on, only belts, and inserters unless HideAlsoInserter is set, stay pickable.
        /// Everything else returns false and is skipped by the pick ray.
        /// </summary>
        private static bool IsVisibleEntity(ref EntityData entity)
        {
            if (BuildFeatures.HideEnable == null || !BuildFeatures.HideEnable.Value) return true;
            if (entity.beltId > 0) return true;
            if (!(BuildFeatures.HideAlsoInserter != null && BuildFeatures.HideAlsoInserter.Value) && entity.inserterId > 0) return true;
            return false;
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> RaycastLogic_GameTick_Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            CodeMatcher matcher = new CodeMatcher(instructions, generator);

            // The pick loop is recognised by its RayCastOBB call. If that call is not found, the
            // method is returned unchanged.
            matcher.MatchForward(false, new CodeMatch(OpCodes.Call, AccessTools.Method(typeof(Phys), nameof(Phys.RayCastOBB))));
            if (matcher.IsInvalid)
            {
                if (!_matchLogged)
                {
                    _matchLogged = true;
                    BlueprintOffsetPlugin.LogToolboxWarning("[BF] 隐藏建筑：RaycastLogic.GameTick 中未找到 RayCastOBB 调用，隐藏对象不可选定功能未生效。");
                }
                return matcher.InstructionEnumeration();
            }
            // Takes the branch target of the instruction right after RayCastOBB as the label that
            // skips the current candidate. Hidden entities jump there as if the ray had missed.
            Label skipLabel = (Label)matcher.InstructionAt(1).operand;

            // Searches after the RayCastOBB call for the pattern that loads entityPool, indexes it
            // by a local, takes the element address and then reads modelIndex.
            matcher.MatchForward(false,
                new CodeMatch(i => i.opcode == OpCodes.Ldfld && i.operand is FieldInfo && ((FieldInfo)i.operand).Name == "entityPool" && ((FieldInfo)i.operand).DeclaringType.Name == "PlanetFactory"),
                new CodeMatch(i => i.opcode == OpCodes.Ldloc_S || i.opcode == OpCodes.Ldloc),
                new CodeMatch(i => i.opcode == OpCodes.Ldelema && i.operand is Type && ((Type)i.operand).Name == "EntityData"),
                new CodeMatch(i => i.opcode == OpCodes.Ldfld && i.operand is FieldInfo && ((FieldInfo)i.operand).Name == "modelIndex" && ((FieldInfo)i.operand).DeclaringType.Name == "EntityData"));
            if (matcher.IsInvalid)
            {
                if (!_matchLogged)
                {
                    _matchLogged = true;
                    BlueprintOffsetPlugin.LogToolboxWarning("[BF] 隐藏建筑：RaycastLogic.GameTick 中未找到 entityPool[i].modelIndex 读取点，隐藏对象不可选定功能未生效。");
                }
                return matcher.InstructionEnumeration();
            }
            // Lands on the modelIndex load, when the EntityData address is on the evaluation
            // stack.
            matcher.Advance(3);

            Label keepLabel = generator.DefineLabel();
            // Duplicates the address, passes it by ref to IsVisibleEntity, and goes on to the
            // modelIndex load when the entity is visible. Otherwise it pops the address to balance
            // the stack and branches to the skip label.
            CodeInstruction[] filter = new CodeInstruction[]
            {
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Patch_HideBuildingsUnpickable), nameof(IsVisibleEntity))),
                new CodeInstruction(OpCodes.Brtrue, keepLabel),
                new CodeInstruction(OpCodes.Pop),
                new CodeInstruction(OpCodes.Br, skipLabel),
            };
            // Moves any labels off the modelIndex load so that jumps landing there now enter
            // through the filter first.
            filter[0].MoveLabelsFrom(matcher.Instruction);
            matcher.InsertAndAdvance(filter);
            // The visible branch resumes at the original modelIndex load with the address still on
            // the stack.
            matcher.Labels.Add(keepLabel);

            if (!_matchLogged)
            {
                _matchLogged = true;
                BlueprintOffsetPlugin.LogToolbox("[BF] 隐藏建筑：拾取射线已注入可见性过滤（隐藏的建筑/爪子不可选定，传送带照常）。");
            }
            return matcher.InstructionEnumeration();
        }
    }

    /// <summary>
    /// Skips drawing of every entity-type model except belts and, unless HideAlsoInserter is set,
    /// inserters. The instance parameter is typed ObjectRenderer, so every listed renderer is
    /// handled through the same fields.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_BuildFeatureHideBuildings
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ObjectRenderer), "Render", null, null);
            yield return AccessTools.Method(typeof(InserterRenderer), "Render", null, null);
            yield return AccessTools.Method(typeof(LabRenderer), "Render", null, null);
            yield return AccessTools.Method(typeof(DynamicRenderer), "Render", null, null);
            yield return AccessTools.Method(typeof(VegeRenderer), "Render", null, null);
        }

        private static bool Prefix(ObjectRenderer __instance)
        {
            try
            {
                if (!BuildFeatures.HideEnable.Value) return true;
                // Preview renderers always draw, so build ghosts stay visible while buildings are
                // hidden.
                if (__instance.isPreview) return true;
                GPUInstancingManager mgr = __instance.manager;
                if (mgr == null) return true;
                EObjectType[] types = mgr.objectTypes;
                int idx = __instance.modelId;
                if (types == null || idx < 0 || idx >= types.Length) return true;
                if (types[idx] != EObjectType.Entity) return true;
                PrefabDesc pd = __instance.objectDesc;
                if (pd != null && pd.isBelt) return true;
                // With HideAlsoInserter off, inserters render normally. With it on, they are
                // hidden like other buildings.
                if (pd != null && pd.isInserter)
                    return !(BuildFeatures.HideAlsoInserter != null && BuildFeatures.HideAlsoInserter.Value);
                return false;
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// Applies regardless of any config. When the manager or its active factory is missing, it
    /// returns 0 without adding an instance.
    /// </summary>
    [HarmonyPatch(typeof(VegeRenderer), "AddInst")]
    internal static class Patch_VegeRendererAddInstGuard
    {
        private static bool Prefix(VegeRenderer __instance, ref int __result)
        {
            try
            {
                GPUInstancingManager mgr = __instance.manager;
                if (mgr == null || mgr.activeFactory == null)
                {
                    __result = 0;
                    return false;
                }
            }
            catch { }
            return true;
        }
    }

    /// <summary>
    /// Cosmic message helpers. Init must bind the three config entries first; until then every
    /// getter returns false and Tick, Set and the starmap postfix do nothing.
    /// </summary>
    internal static class CosmicMsgGuideFeature
    {
        internal static ConfigEntry<bool> ClearCooldown;

        internal static ConfigEntry<bool> StarmapAlwaysShow;

        internal static ConfigEntry<bool> MarkAllFound;

        private static bool _errLogged;

        /// <summary>
        /// Each entry defaults to true. Only the configuration file and the Set methods below
        /// change them.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            ClearCooldown = cfg.Bind<bool>("宇宙讯息引导/CosmicMessageGuide", "领取冷却立即完成", true,
                "开启后，宇宙讯息装饰的领取冷却立即结束（原版机制：冷却存在 DoodadData.decorationReadyTick，靠近后要等约 1 小时才能领取装饰；本功能每帧把还没到期的冷却时间归零）。领取完成后的状态不受影响。默认开启，可在工具箱开关行关闭。");
            StarmapAlwaysShow = cfg.Bind<bool>("宇宙讯息引导/CosmicMessageGuide", "星图常亮显示已找到讯息", true,
                "开启后，已找到（靠近领过装饰）的宇宙讯息在星图里按原版「宇宙讯息」标记常亮显示，不受距离/星图显示模式门控；未找到的保持原版行为（显示「?」或隐藏，不会被强制刷出）。默认开启，工具箱开关页「一键领取全部讯息装饰」按钮左侧的开关或 cfg 可调，无快捷键。");
            MarkAllFound = cfg.Bind<bool>("宇宙讯息引导/CosmicMessageGuide", "讯息全部标记为已找到", true,
                "开启后，把全部宇宙讯息按原版「找到」流程标记为已找到（调用原版 RegisterDoodadObjFounded：记已探测/已找到旗标、记录装饰原型、按原版偏好自动钉选；不发放任何物品，装饰仍需靠近后按原版「获取物品」领取）。星图上的未知「?」会全部变成原版「宇宙讯息」标记。默认开启，仅 cfg 可调。");

            BlueprintOffsetPlugin.LogToolbox("[宇宙讯息] 已加载：全部讯息按原版流程标记为已找到（默认开）、领取冷却立即完成（默认开）、已找到的讯息星图常亮（默认开，开关页一键领取按钮左侧可切换）。一键领取/星图常亮均无快捷键。");
        }

        /// <summary>
        /// Clears cooldowns before marking messages found. Only the first exception is logged, and
        /// later ones are caught without output.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                ClearDecorationCooldowns();
                MarkAllMessagesFound();
            }
            catch (Exception ex)
            {
                if (!_errLogged)
                {
                    _errLogged = true;
                    BlueprintOffsetPlugin.LogToolbox("[宇宙讯息] Tick 异常（只报一次，功能本次会话停用以免刷屏）: " + ex);
                }
            }
        }

        internal static bool GetClearCooldown()
        {
            return ClearCooldown != null && ClearCooldown.Value;
        }

        internal static void SetClearCooldown(bool v)
        {
            try
            {
                // Writes the value only when it differs from the current one, but saves in either
                // case.
                if (ClearCooldown != null && ClearCooldown.Value != v) ClearCooldown.Value = v;
                BuildFeatures.SaveQuiet();
            }
            catch { }
        }

        internal static bool GetStarmapAlways()
        {
            return StarmapAlwaysShow != null && StarmapAlwaysShow.Value;
        }

        internal static void SetStarmapAlways(bool v)
        {
            try
            {
                if (StarmapAlwaysShow != null && StarmapAlwaysShow.Value != v) StarmapAlwaysShow.Value = v;
                BuildFeatures.SaveQuiet();
            }
            catch { }
        }

        /// <summary>
        /// Tries every message with a positive proto id and object id and counts those
        /// TryCollectDecoration accepts. It returns -1 when the scenario, its manager or the
        /// message array is missing.
        /// </summary>
        internal static int CollectAllDecorations()
        {
            GameScenarioLogic gsl = GameMain.gameScenario;
            if (gsl == null || gsl.doodadManager == null) return -1;
            DoodadManager mgr = gsl.doodadManager;
            DoodadData[] all = mgr.messages;
            if (all == null) return -1;
            int collected = 0;
            // Starts at 1, skipping slot 0 of the message array.
            for (int i = 1; i < all.Length; i++)
            {
                DoodadData dd = all[i];
                if (dd == null) continue;
                if (dd.cosmicMsgProtoId <= 0) continue;
                if (dd.objId <= 0) continue;
                try
                {
                    // A failure on one message is swallowed, so the rest are still tried and only
                    // successes are counted.
                    if (mgr.TryCollectDecoration(dd, true)) collected++;
                }
                catch { }
            }
            return collected;
        }

        private static void ClearDecorationCooldowns()
        {
            if (ClearCooldown == null || !ClearCooldown.Value) return;
            GameScenarioLogic gsl = GameMain.gameScenario;
            if (gsl == null || gsl.doodadManager == null) return;
            DoodadData[] all = gsl.doodadManager.messages;
            if (all == null) return;
            long now = GameMain.gameTick;
            for (int i = 1; i < all.Length; i++)
            {
                DoodadData dd = all[i];
                if (dd == null) continue;
                long ready = dd.decorationReadyTick;
                // long.MaxValue is left as it is. Only finite ready ticks later than now are
                // changed.
                if (ready == long.MaxValue) continue;
                // Example: ready at tick 5000 and now at 3000 gives 3000, so the decoration is
                // collectable from this tick onward.
                if (ready > now) dd.decorationReadyTick = now;
            }
        }

        /// <summary>
        /// The method is looked up by reflection once and cached. The failure flag stops repeated
        /// lookups and repeated log lines for the rest of the session.
        /// </summary>
        private static MethodInfo _regFounded;
        private static bool _regFoundedFailed = false;

        private static void MarkAllMessagesFound()
        {
            if (MarkAllFound == null || !MarkAllFound.Value) return;
            GameScenarioLogic gsl = GameMain.gameScenario;
            if (gsl == null || gsl.doodadManager == null) return;
            DoodadManager mgr = gsl.doodadManager;
            DoodadData[] all = mgr.messages;
            if (all == null || all.Length <= 1) return;
            if (_regFounded == null)
            {
                if (_regFoundedFailed) return;
                _regFounded = AccessTools.Method(typeof(DoodadManager), "RegisterDoodadObjFounded");
                if (_regFounded == null)
                {
                    _regFoundedFailed = true;
                    BlueprintOffsetPlugin.LogToolbox("[宇宙讯息] 未找到原版 RegisterDoodadObjFounded（游戏版本变动?），「全部标记为已找到」已停用（本局不再重试）。");
                    return;
                }
            }
            for (int i = 1; i < all.Length; i++)
            {
                DoodadData dd = all[i];
                if (dd == null || dd.cosmicMsgProtoId <= 0 || dd.objId <= 0) continue;
                // Messages already counted as found are skipped, so each message goes through the
                // game's found routine at most once while it stays found.
                if (mgr.IsDoodadObjFounded(dd)) continue;
                try { _regFounded.Invoke(mgr, new object[] { dd }); }
                catch { }
            }
        }

        /// <summary>
        /// Nested inside the feature class but still a Harmony patch, and it reads the feature's
        /// StarmapAlwaysShow entry.
        /// </summary>
        [HarmonyPatch(typeof(DoodadManager), "IsDoodadObjVisibleInStarmap")]
        internal static class Patch_StarmapAlwaysShow
        {
            [HarmonyPostfix]
            internal static void Postfix(DoodadManager __instance, DoodadData doodad, ref bool __result)
            {
                // Only turns a hidden result into a visible one and never hides a message the game
                // shows.
                if (__result) return;
                if (StarmapAlwaysShow == null || !StarmapAlwaysShow.Value) return;
                try
                {
                    // Needs a cosmic message, a completed guide and the game already counting the
                    // message as found. Messages not found keep the game's own visibility.
                    if (doodad != null && doodad.cosmicMsgProtoId > 0
                        && GameMain.data != null
                        && GameMain.data.guideComplete
                        && __instance.IsDoodadObjFounded(doodad))
                    {
                        __result = true;
                    }
                }
                catch { }
            }
        }
    }
}
