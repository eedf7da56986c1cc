/*
 * Patches the game through Harmony so that, while builder mode is on, the main player's inventory
 * reports the fixed count 888 and item removals succeed without taking anything. It also lets
 * build previews ignore collision-type conditions while a separate distance test still rejects
 * stations placed too close, keeps belt previews on one radius while Shift is physically held, and
 * skips non-belt buildings both when rendering and in the pick ray. Most patches read static
 * switches on BuildFeatures on every call, so toggling takes effect on the next frame without
 * repatching. DemolishEngine counts and gathers entities by prototype, optionally in parallel, and
 * FdHover tints and scales UI buttons on pointer events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DSPBlueprintOffset
{
    [HarmonyPatch(typeof(Player), "UseHandItems")]
    internal static class Patch_BuilderMode
    {
        /// <summary>
        /// Returning false skips UseHandItems entirely, so nothing leaves the hand. The result
        /// reports the requested amount (argument 0) as used, and by-ref argument 1 is zeroed.
        /// </summary>
        private static bool Prefix(ref int __result, int __0, ref int __1)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            __1 = 0;
            __result = __0;
            return false;
        }
    }

    [HarmonyPatch(typeof(UIBuildMenu), "_OnUpdate")]
    internal static class Patch_BuilderModeBuildBarCount
    {
        // 建造栏的数量文本由 UIBuildMenu._OnUpdate 每帧自行写入，
        // 这里在其后把数字文本改写为 888，不碰槽位的其他显示。
        private static void Postfix(UIBuildMenu __instance)
        {
            // Exceptions are swallowed so a failure here never reaches the menu update.
            try
            {
                if (BuildFeatures.BuilderModeEnable == null || !BuildFeatures.BuilderModeEnable.Value) return;                  // 建筑模式总开关：关了就原版显示
                var texts = __instance.childNumTexts;
                if (texts == null) return;
                for (int i = 0; i < texts.Length; i++)
                {
                    var t = texts[i];
                    // Every non-null slot text is overwritten, whatever item the slot holds. Null
                    // entries are skipped.
                    if (t != null) t.text = "888";
                }
            }
            catch { }
        }
    }


    [HarmonyPatch(typeof(StorageComponent), "GetItemCount", new Type[] { typeof(int) })]
    internal static class Patch_BuilderModeItemCount
    {
        // Handles the single-argument overload. Any storage other than the player package runs the
        // original count.
        private static bool Prefix(StorageComponent __instance, ref int __result)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            if (!BuildFeatures.IsPlayerPackage(__instance)) return true;
            __result = 888; return false;
        }
    }

    [HarmonyPatch]
    internal static class Patch_BuilderModeItemCountInc
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Yields nothing when no overload with a by-ref int second parameter exists, so no
            // null target is handed to Harmony.
            var m = AccessTools.Method(typeof(StorageComponent), "GetItemCount", new Type[] { typeof(int), typeof(int).MakeByRefType() });
            if (m != null) yield return m;
        }
        private static bool Prefix(StorageComponent __instance, ref int __1, ref int __result)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            if (!BuildFeatures.IsPlayerPackage(__instance)) return true;
            // By-ref argument 1 is zeroed alongside the fixed count.
            __1 = 0; __result = 888; return false;
        }
    }

    [HarmonyPatch(typeof(PlayerPackageUtility), "GetPackageItemCount")]
    internal static class Patch_BuilderModePpuItemCount
    {
        /// <summary>
        /// Unlike the storage patches, this one decides by owner: only the utility bound to the
        /// main player is faked.
        /// </summary>
        private static bool Prefix(PlayerPackageUtility __instance, ref int __result)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            try
            {
                // Missing game data, or an exception while checking, falls back to the original
                // method.
                if (GameMain.data == null || GameMain.data.mainPlayer == null) return true;
                if (__instance.player != GameMain.data.mainPlayer) return true;
            }
            catch { return true; }
            __result = 888; return false;
        }
    }

    [HarmonyPatch]
    internal static class Patch_BuilderModeTakeTailItems
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var m = AccessTools.Method(typeof(StorageComponent), "TakeTailItems",
                new Type[] { typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(bool) });
            if (m != null) yield return m;
        }
        /// <summary>
        /// Only by-ref argument 2 is touched. Skipping the original leaves the storage contents and
        /// the first two by-ref values as they were passed.
        /// </summary>
        private static bool Prefix(StorageComponent __instance, ref int __2)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            if (!BuildFeatures.IsPlayerPackage(__instance)) return true;
            __2 = 0; return false;
        }
    }

    [HarmonyPatch]
    internal static class Patch_BuilderModeTakeItem
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var m = AccessTools.Method(typeof(StorageComponent), "TakeItem", new Type[] { typeof(int), typeof(int), typeof(int).MakeByRefType() });
            if (m != null) yield return m;
        }
        /// <summary>
        /// Skipping TakeItem keeps the item in the package. The result claims the full requested
        /// count (argument 1) was taken, and by-ref argument 2 is zeroed.
        /// </summary>
        private static bool Prefix(StorageComponent __instance, int __1, ref int __2, ref int __result)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            if (!BuildFeatures.IsPlayerPackage(__instance)) return true;
            __2 = 0; __result = __1; return false;
        }
    }

    [HarmonyPatch]
    internal static class Patch_BuilderModeNoItemCheck
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Patch_BuildFeatureNoCollide targets the same five CheckBuildConditions methods. Each
            // postfix edits only its own conditions on the shared preview list.
            yield return AccessTools.Method(typeof(BuildTool_Click), "CheckBuildConditions");
            yield return AccessTools.Method(typeof(BuildTool_Inserter), "CheckBuildConditions");
            yield return AccessTools.Method(typeof(BuildTool_Path), "CheckBuildConditions");
            yield return AccessTools.Method(typeof(BuildTool_BlueprintPaste), "CheckBuildConditions");
            yield return AccessTools.Method(typeof(BuildTool_Addon), "CheckBuildConditions");
        }
        /// <summary>
        /// Runs after the original check and turns every NotEnoughItem preview into Ok. A false
        /// result becomes true only when no preview is left with another failing condition.
        /// Example: previews [NotEnoughItem, Ok] give true, while [NotEnoughItem, Collide] stay
        /// false here.
        /// </summary>
        private static void Postfix(BuildTool __instance, ref bool __result)
        {
            try
            {
                if (!BuildFeatures.BuilderModeOn) return;
                List<BuildPreview> previews = __instance.buildPreviews;
                if (previews == null || previews.Count == 0) return;
                bool anyFail = false;
                for (int i = 0; i < previews.Count; i++)
                {
                    BuildPreview bp = previews[i];
                    if (bp == null) continue;
                    EBuildCondition c = bp.condition;
                    if (c == EBuildCondition.NotEnoughItem) bp.condition = EBuildCondition.Ok;
                    else if (c != EBuildCondition.Ok) anyFail = true;
                }
                if (!__result && !anyFail) __result = true;
            }
            catch { }
        }
    }

    internal static class Patch_BuilderModeDstGic
    {
        /// <summary>
        /// The storage arrives as argument 0. The player package gets the fixed count, and every
        /// other storage runs the original.
        /// </summary>
        public static bool Prefix(StorageComponent __0, ref int __result)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            if (!BuildFeatures.IsPlayerPackage(__0)) return true;
            __result = 888; return false;
        }
    }

    internal static class Patch_BuilderModeDstTakeItem
    {
        /// <summary>
        /// Same as the instance TakeItem patch with every position shifted by one: argument 2 is
        /// returned as the amount taken, and by-ref argument 3 is zeroed.
        /// </summary>
        public static bool Prefix(StorageComponent __0, int __2, ref int __3, ref int __result)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            if (!BuildFeatures.IsPlayerPackage(__0)) return true;
            __3 = 0; __result = __2; return false;
        }
    }

    internal static class Patch_BuilderModeDstTakeTailItems
    {
        /// <summary>
        /// For the player package, zeroes by-ref argument 3 and skips the original. By-ref argument
        /// 2 is left as passed.
        /// </summary>
        public static bool Prefix(StorageComponent __0, ref int __2, ref int __3)
        {
            if (!BuildFeatures.BuilderModeOn) return true;
            if (!BuildFeatures.IsPlayerPackage(__0)) return true;
            __3 = 0; return false;
        }
    }



    [HarmonyPatch]
    internal static class Patch_BuildFeatureNoCollide
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(BuildTool_Click), "CheckBuildConditions");
            yield return AccessTools.Method(typeof(BuildTool_Inserter), "CheckBuildConditions");
            yield return AccessTools.Method(typeof(BuildTool_Path), "CheckBuildConditions");
            yield return AccessTools.Method(typeof(BuildTool_BlueprintPaste), "CheckBuildConditions");
            yield return AccessTools.Method(typeof(BuildTool_Addon), "CheckBuildConditions");
        }
        /// <summary>
        /// Waives Collide, Blocker and BlockDetail for every tool, and NotBuildInGas only for
        /// blueprint pasting. Any other non-Ok condition counts as a failure.
        /// </summary>
        private static void Postfix(BuildTool __instance, ref bool __result)
        {
            try
            {
                if (!BuildFeatures.NoCollideEnable.Value) return;
                List<BuildPreview> bps = __instance.buildPreviews;
                if (bps == null || bps.Count == 0) return;
                bool isPaste = __instance is BuildTool_BlueprintPaste;
                bool anyFail = false;
                // preFiltered records whether at least one condition was waived. Both the station
                // distance test and the cursor reset depend on it.
                bool preFiltered = false;
                for (int i = 0; i < bps.Count; i++)
                {
                    BuildPreview bp = bps[i];
                    if (bp == null) continue;
                    EBuildCondition c = bp.condition;
                    bool noCollide = (c == EBuildCondition.Collide || c == EBuildCondition.Blocker || c == EBuildCondition.BlockDetail || (isPaste && c == EBuildCondition.NotBuildInGas));
                    if (noCollide)
                    {
                        bp.condition = EBuildCondition.Ok;
                        preFiltered = true;
                    }
                    else if (c != EBuildCondition.Ok)
                    {
                        anyFail = true;
                    }
                }
                // A false result from the original becomes true only if no other condition
                // remains. The station test below can still turn it back to false.
                if (!__result && !anyFail) __result = true;

                EBuildCondition stationHit = EBuildCondition.Ok;
                // The distance test runs only when something was waived, and only on previews that
                // are Ok at this point.
                if (preFiltered) CheckStationTooClose(__instance, bps, ref __result, ref anyFail, out stationHit);
                if (stationHit != EBuildCondition.Ok)
                {
                    // PlayerAction_Build.currentState is derived (-1 when currentBuildTool is null),
                    // so we cannot set it directly; setting cursorState pushes state to -1 below.
                    PlayerAction_Build ab = __instance.actionBuild;
                    BuildModel model = ab != null ? ab.model : null;
                    if (model != null)
                    {
                        model.cursorState = -1;
                        // The message follows stationHit, which holds the condition of the last
                        // preview that hit.
                        model.cursorText = (stationHit == EBuildCondition.BrotherStationTooClose)
                            ? L10n.T("距离大型采矿机太近", "Too close to MK2 miner")
                            : L10n.T("物流运输站相隔太近", "Logistics stations are too close");
                    }
                }
                else if (preFiltered && !anyFail)
                {
                    // Station hit was cleared by NoCollide pre-filter; on next frame the
                    // condition no longer matches so neither texts reset: force reset here.
                    PlayerAction_Build abReset = __instance.actionBuild;
                    BuildModel modelReset = abReset != null ? abReset.model : null;
                    if (modelReset != null)
                    {
                        // Reached only when every preview passed, so clearing the warning never
                        // hides a real failure.
                        modelReset.cursorState = 0;
                        modelReset.cursorText = "";
                    }
                }
            }
            catch { }
        }

        // MK1/MK2钻机 与 物流(收集|航线)站建筑确认前距离校验。
        // 命中后中止确认；hitCondition 返回
        // 命中的具体条件（用于更新 cursorText），无命中为 Ok。
        private static void CheckStationTooClose(BuildTool __instance,
            List<BuildPreview> bps, ref bool __result, ref bool anyFail,
            out EBuildCondition hitCondition)
        {
            // Starts as Ok, so a missing factory or station pool reports no hit and leaves anyFail
            // and __result untouched.
            hitCondition = EBuildCondition.Ok;
            PlanetFactory factory = __instance.factory;
            if (factory == null || factory.transport == null
                || factory.transport.stationPool == null) return;

            StationComponent[] pool = factory.transport.stationPool;
            int stationCursor = factory.transport.stationCursor;
            EntityData[] entityPool = factory.entityPool;

            PrebuildData[] prePool = factory.prebuildPool;
            int preCursor = factory.prebuildCursor;

            for (int i = 0; i < bps.Count; i++)
            {
                BuildPreview bp = bps[i];
                if (bp == null || bp.condition != EBuildCondition.Ok) continue;
                PrefabDesc thisDesc = bp.desc;
                // Non-station previews and previews already failing are skipped.
                if (thisDesc == null || !thisDesc.isStation) continue;

                bool thisColl = thisDesc.isVeinCollector;
                bool thisStellar = thisDesc.isStellarStation;
                // Thresholds are squared distances, so they compare directly with sqrMagnitude
                // without a square root: 625 for vein collectors and 225 for other stations, or
                // stellarQ when either side is a stellar station. Example: a plain station 14
                // units from another plain one gives 196 < 225, which is a hit.
                float normalQ = thisColl ? 25f * 25f : 15f * 15f;
                float stellarQ = thisDesc.isCollectStation ? 14297f : 841f;
                Vector3 thisPos = bp.lpos;
                bool hit = false;

                if (pool != null)
                {
                    // Slot 0 is skipped, and the scan stops at the smaller of the cursor and the
                    // array length. Slots whose id no longer equals their index are ignored, as
                    // are stations of the other collector kind.
                    int maxId = Mathf.Min(stationCursor, pool.Length);
                    for (int j = 1; j < maxId; j++)
                    {
                        StationComponent s = pool[j];
                        if (s == null || s.id != j || s.isVeinCollector != thisColl) continue;
                        float thresholdSq = (s.isStellar || thisStellar) ? stellarQ : normalQ;
                        // Distance is measured to the entity's position. Entity ids outside the
                        // pool are skipped rather than indexed.
                        if (entityPool == null || s.entityId <= 0
                            || s.entityId >= entityPool.Length) continue;
                        float distSq = (entityPool[s.entityId].pos - thisPos).sqrMagnitude;
                        if (distSq < thresholdSq) { hit = true; break; }
                    }
                }

                // Pending prebuilds are checked too, so a station still waiting to be built also
                // blocks placement. A protoId of 0 marks an empty slot.
                if (!hit && prePool != null)
                {
                    int maxId = Mathf.Min(preCursor, prePool.Length);
                    for (int j = 1; j < maxId; j++)
                    {
                        PrebuildData pbd = prePool[j];
                        if (pbd.protoId == 0) continue;
                        ItemProto itemProto = LDB.items.Select(pbd.protoId);
                        if (itemProto == null || itemProto.prefabDesc == null) continue;
                        if (!itemProto.prefabDesc.isStation) continue;
                        if (itemProto.prefabDesc.isVeinCollector != thisColl) continue;
                        bool pStellar = itemProto.prefabDesc.isStellarStation;
                        // A collector next to a stellar prebuild gets threshold 0. A squared
                        // distance is never below 0, so that pair never hits.
                        float pThreshold = (thisColl && pStellar) ? 0f
                            : (pStellar || thisStellar ? stellarQ : normalQ);
                        if ((pbd.pos - thisPos).sqrMagnitude < pThreshold) { hit = true; break; }
                    }
                }

                if (hit)
                {
                    // The preview gets a condition naming its kind, anyFail is set and the result
                    // is forced false. Later previews are still checked, so hitCondition ends as
                    // the last hit.
                    bp.condition = thisColl
                        ? EBuildCondition.BrotherStationTooClose
                        : EBuildCondition.StationTooClose;
                    hitCondition = bp.condition;
                    anyFail = true;
                    __result = false;
                }
            }
        }
    }

    [HarmonyPatch(typeof(PlayerMove_Walk), "AlwaysUpdate")]
    internal static class Patch_NoCollideWalkGrounding
    {
        /// <summary>
        /// While collisions are waived, any vertical speed beyond ±0.05 clears isGrounded after the
        /// walk update, so the walk state is not grounded while the player is still rising or
        /// falling.
        /// </summary>
        private static void Postfix(PlayerMove_Walk __instance)
        {
            try
            {
                if (!BuildFeatures.NoCollideEnable.Value) return;
                if (__instance.controller == null) return;
                float vs = __instance.controller.vertSpeed;
                if (vs > 0.05f || vs < -0.05f)
                {
                    __instance.isGrounded = false;
                }
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(BuildTool_Path), "DeterminePreviews")]
    internal static class Patch_BeltKeepHeight
    {
        /// <summary>
        /// Updated on every DeterminePreviews call, even when the feature is off, so
        /// KeepHeightActive always reflects the most recent sample.
        /// </summary>
        internal static bool ShiftHeldLastFrame = false;

        private const int VK_LSHIFT = 0xA0;
        private const int VK_RSHIFT = 0xA1;

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        // BuildTool_Path 无状态跨帧 -- 用静态字段保存 Shift 上一帧状态
        internal static bool KeepHeightActive
        {
            get
            {
                // Returns the last sample, not a live key read, so it can trail the key by one
                // preview update.
                if (BuildFeatures.BeltKeepHeightEnable == null || !BuildFeatures.BeltKeepHeightEnable.Value) return false;
                return ShiftHeldLastFrame;
            }
        }


        // Player.onShiftDown/onShiftUp 不能配对拦截: 放置传送带会弹出菜单抑制后续 shift-up,
        // 静态 ref count 永久泄露 -> 改用 GetAsyncKeyState 逐帧采样物理按键
        private static bool ShiftPhysicallyHeld()
        {
            // GetAsyncKeyState sets the high bit 0x8000 while the key is down. Either Shift key
            // counts.
            return (GetAsyncKeyState(VK_LSHIFT) & 0x8000) != 0
                || (GetAsyncKeyState(VK_RSHIFT) & 0x8000) != 0;
        }

        private static void Postfix(BuildTool __instance)
        {
            try
            {
                // Sampled before any early return, so the stored state follows the key even when
                // the feature is disabled.
                bool shiftNow = ShiftPhysicallyHeld();
                // Shift 状态翻转时记日志（至多每 3 秒一次）
                if (shiftNow != ShiftHeldLastFrame
                    && UnityEngine.Time.unscaledTime - _flipLogAt >= 3.0f)
                {
                    // _flipLogAt starts at -99, so the first flip always logs. Unscaled time keeps
                    // the three-second throttle independent of game speed.
                    _flipLogAt = UnityEngine.Time.unscaledTime;
                    try { BlueprintOffsetPlugin.LogToolbox("[保持高度] Shift 状态翻转: " + ShiftHeldLastFrame + " → " + shiftNow); } catch { }
                }
                ShiftHeldLastFrame = shiftNow;

                if (BuildFeatures.BeltKeepHeightEnable == null || !BuildFeatures.BeltKeepHeightEnable.Value) return;
                // Heights are pinned only while Shift is down in this same call.
                if (!shiftNow) return;

                List<BuildPreview> bps = __instance.buildPreviews;
                if (bps == null || bps.Count == 0) return;

                // The first preview is the anchor. Its distance from the local origin becomes the
                // radius that every other point is moved to.
                BuildPreview a = bps[0];
                if (a == null) return;

                float anchorMag = a.lpos.magnitude;
                // 锚点半径 < 1（尚未初始化）不设锚，让拖拽正常从 mouseTerrainPoint 初始化
                if (anchorMag < 1f) return;

                for (int i = 0; i < bps.Count; i++)
                {
                    BuildPreview bp = bps[i];
                    if (bp == null) continue;
                    float mag = bp.lpos.magnitude;
                    // Each endpoint is scaled along its own direction to the anchor radius.
                    // Example: with anchor 200.5, a point at 201.2 is multiplied by 200.5/201.2
                    // and ends at 200.5. Vectors shorter than 1e-3 are skipped to avoid dividing
                    // by nearly zero.
                    if (mag > 1e-3f) bp.lpos = bp.lpos * (anchorMag / mag);
                    float mag2 = bp.lpos2.magnitude;
                    if (mag2 > 1e-3f) bp.lpos2 = bp.lpos2 * (anchorMag / mag2);
                }
            }
            catch { }
        }
        private static float _flipLogAt = -99f;
    }

    [HarmonyPatch]
    internal static class Patch_HideBuildingsUnpickable
    {
        /// <summary>
        /// One flag is shared by all three outcomes, so only the first transpile result of a run is
        /// logged.
        /// </summary>
        private static bool _matchLogged = false;
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var m = AccessTools.Method(typeof(RaycastLogic), "GameTick");
            if (m != null) yield return m;
        }

        // Transpiler 调用：判断一个 entityPool 条目是否可被拾取。
        // 隐藏开启时只放行传送带，以及（未勾选 HideAlsoInserter 时的）分拣器。
        // param 以 ref 方式传入，与原版读取方式一致（ldelema 直接地址访问）。
        private static bool IsVisibleEntity(ref EntityData entity)
        {
            // 总开关
            if (BuildFeatures.HideEnable == null || !BuildFeatures.HideEnable.Value) return true;
            // 传送带：常开放行
            if (entity.beltId > 0) return true;
            // 分拣器：只有在 HideAlsoInserter 勾选时才排除
            if (!(BuildFeatures.HideAlsoInserter != null && BuildFeatures.HideAlsoInserter.Value) && entity.inserterId > 0) return true;
            return false;
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> RaycastLogic_GameTick_Transpiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            // Rewrites RaycastLogic.GameTick so each candidate entity passes through
            // IsVisibleEntity before its modelIndex is read. On any failed match the instructions
            // are returned unchanged.
            var matcher = new CodeMatcher(instructions, generator);

            // 1) 定位 RayCastOBB 调用
            matcher.MatchForward(false,
                new CodeMatch(OpCodes.Call,
                    AccessTools.Method(typeof(Phys), "RayCastOBB"))
            );
            // Without the RayCastOBB call there is no anchor for the rest of the pattern, so
            // nothing is changed.
            if (matcher.IsInvalid)
            {
                if (!_matchLogged)
                {
                    _matchLogged = true;
                    BlueprintOffsetPlugin.LogToolboxWarning("[BF] 隐藏建筑：RaycastLogic.GameTick 中未找到 RayCastOBB 调用，隐藏对象不可选定功能未生效。");
                }
                return matcher.InstructionEnumeration();
            }

            // 复用原始跳转目标（RayCastOBB 后一条指令的操作数）
            Label skipLabel = (Label)matcher.InstructionAt(1).operand;

            // 2) 向前匹配读取 entityPool[j].modelIndex 的模式
            //    Ldfld entityPool / Ldloc(e) / Ldelema EntityData / Ldfld modelIndex
            matcher.MatchForward(false,
                new CodeMatch(ci => ci.opcode == OpCodes.Ldfld
                    && ci.operand is FieldInfo fi
                    && fi.Name == "entityPool"
                    && fi.DeclaringType.Name == "PlanetFactory"),
                new CodeMatch(ci => ci.opcode == OpCodes.Ldloc_S
                    || ci.opcode == OpCodes.Ldloc),
                new CodeMatch(ci => ci.opcode == OpCodes.Ldelema
                    && ci.operand is Type t
                    && t.Name == "EntityData"),
                new CodeMatch(ci => ci.opcode == OpCodes.Ldfld
                    && ci.operand is FieldInfo fi
                    && fi.Name == "modelIndex"
                    && fi.DeclaringType.Name == "EntityData")
            );
            // The second search starts from the RayCastOBB call, so only a modelIndex read after
            // it is changed.
            if (matcher.IsInvalid)
            {
                if (!_matchLogged)
                {
                    _matchLogged = true;
                    BlueprintOffsetPlugin.LogToolboxWarning("[BF] 隐藏建筑：RaycastLogic.GameTick 中未找到 entityPool[i].modelIndex 读取点，隐藏对象不可选定功能未生效。");
                }
                return matcher.InstructionEnumeration();
            }

            // 3) 匹配位置在 [entityPool, locIndex, ldelema EntityData, modelIndex]
            //    Advance(3) 定位到 ldfld modelIndex，此时栈顶 = EntityData 地址（ldelema 输出）
            matcher.Advance(3);

            // 4) 构建注入序列：
            //    dup                      栈 = [..., EntityData*, EntityData*]
            //    call IsVisibleEntity     栈 = [..., EntityData*, bool]
            //    brtrue continueLabel     若可见 → 继续原有 modelIndex 读取
            //    [fallthrough]            栈 = [..., EntityData*]
            //    pop                      清理 EntityData*
            //    br skipLabel             跳到原始跳转目标
            Label continueLabel = generator.DefineLabel();
            // brtrue consumes the bool from IsVisibleEntity. On the false path the duplicated
            // address is popped, so the stack at skipLabel has the same depth as on the original
            // jump there.
            var injected = new[]
            {
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(Patch_HideBuildingsUnpickable), nameof(IsVisibleEntity))),
                new CodeInstruction(OpCodes.Brtrue, continueLabel),
                new CodeInstruction(OpCodes.Pop),
                new CodeInstruction(OpCodes.Br, skipLabel)
            };

            // 把当前指令（ldfld modelIndex）上的 label 转移到注入首条指令
            injected[0].MoveLabelsFrom(matcher.Instruction);
            matcher.InsertAndAdvance(injected);

            // 后继指令 = 原始 ldfld modelIndex，给它打上 continueLabel
            matcher.Labels.Add(continueLabel);

            // Reached only after the injection succeeded, so success is logged once.
            if (!_matchLogged)
            {
                _matchLogged = true;
                BlueprintOffsetPlugin.LogToolbox("[BF] 隐藏建筑：拾取射线已注入可见性过滤（隐藏的建筑/爪子不可选定，传送带照常）。");
            }
            return matcher.InstructionEnumeration();
        }
    }


    [HarmonyPatch]
    internal static class Patch_BuildFeatureHideBuildings
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // The prefix takes its instance as ObjectRenderer, so every target here must be one.
            // Returning false skips the whole Render call for that renderer.
            yield return AccessTools.Method(typeof(ObjectRenderer), "Render");
            yield return AccessTools.Method(typeof(InserterRenderer), "Render");
            yield return AccessTools.Method(typeof(LabRenderer), "Render");
            yield return AccessTools.Method(typeof(DynamicRenderer), "Render");
            yield return AccessTools.Method(typeof(VegeRenderer), "Render");
        }
        private static bool Prefix(ObjectRenderer __instance)
        {
            try
            {
                // Preview renderers, renderers with no manager or an out-of-range modelId, and
                // non-entity models always draw. Exceptions also fall back to drawing.
                if (!BuildFeatures.HideEnable.Value) return true;
                if (__instance.isPreview) return true;
                var mgr = __instance.manager;
                if (mgr == null) return true;
                var types = mgr.objectTypes;
                int mid = __instance.modelId;
                if (types == null || mid < 0 || mid >= types.Length) return true;
                if (types[mid] != EObjectType.Entity) return true;
                var desc = __instance.objectDesc;
                // Belts always draw, inserters draw unless HideAlsoInserter is set, and every
                // other entity model is skipped. The pick filter makes the same choice from entity
                // fields instead of the prefab.
                if (desc != null && desc.isBelt) return true;
                if (desc != null && desc.isInserter) return BuildFeatures.HideAlsoInserter == null || !BuildFeatures.HideAlsoInserter.Value;
                return false;
            }
            catch { return true; }
        }
    }
    [HarmonyPatch(typeof(VegeRenderer), "AddInst")]
    internal static class Patch_VegeRendererAddInstGuard
    {
        private static bool Prefix(VegeRenderer __instance, ref int __result)
        {
            try
            {
                var mgr = ((ObjectRenderer)__instance).manager;
                // With no manager or active factory the add is skipped and 0 is returned. If
                // reading them throws, the original runs.
                if (mgr == null || mgr.activeFactory == null) { __result = 0; return false; }
            }
            catch { }
            return true;
        }
    }
    /// <summary>
    /// Both methods only read the entity pool and never change the factory.
    /// </summary>
    internal static class DemolishEngine
    {
        // 统计当前行星工厂里每种建筑(protoId) 的数量。
        // 遍历范围为 1..entityCursor；数量达到 4096 且允许并行时分块多线程统计。
        internal static Dictionary<int, int> ScanCounts(PlanetFactory factory, bool parallel)
        {
            // Keys are protoIds and values are counts. A null factory or pool gives an empty map.
            var result = new Dictionary<int, int>(128);
            if (factory == null || factory.entityPool == null) return result;
            var pool = factory.entityPool;
            int cursor = factory.entityCursor;
            if (cursor < 0) cursor = 0;
            // The cursor is clamped to [0, pool.Length]. Slot 0 is never counted, and a protoId <=
            // 0 marks an empty slot.
            if (cursor > pool.Length) cursor = pool.Length;
            // Pools under 4096 entries, or parallel set to false, are counted on the calling
            // thread.
            if (!parallel || cursor < 4096)
            {
                for (int i = 1; i < cursor; i++)
                {
                    int pid = pool[i].protoId;
                    if (pid <= 0) continue;
                    int c; result.TryGetValue(pid, out c); result[pid] = c + 1;
                }
                return result;
            }
            // Uses 2 to 16 tasks, each with its own dictionary so no locking is needed, and merges
            // the results after all have finished. Example: cursor 5000 with 4 tasks gives chunk
            // 1250 and half-open ranges 1..1251, 1251..2501, 2501..3751 and 3751..5000.
            int dop0 = Math.Max(2, Math.Min(16, Environment.ProcessorCount));
            int chunk0 = (cursor + dop0 - 1) / dop0;
            var locals0 = new Dictionary<int, int>[dop0];
            var tasks0 = new System.Threading.Tasks.Task[dop0];
            for (int t = 0; t < dop0; t++)
            {
                // from and to are declared inside the loop, so each task's lambda captures its own
                // pair.
                int from = 1 + t * chunk0, to = Math.Min(cursor, from + chunk0);
                var part = new Dictionary<int, int>(64);
                locals0[t] = part;
                tasks0[t] = System.Threading.Tasks.Task.Run(() =>
                {
                    for (int i = from; i < to; i++)
                    {
                        int pid = pool[i].protoId;
                        if (pid <= 0) continue;
                        int c; part.TryGetValue(pid, out c); part[pid] = c + 1;
                    }
                });
            }
            try
            {
                System.Threading.Tasks.Task.WaitAll(tasks0);
                for (int t = 0; t < dop0; t++)
                    foreach (var kv in locals0[t])
                    {
                        int c; result.TryGetValue(kv.Key, out c); result[kv.Key] = c + kv.Value;
                    }
            }
            catch (Exception)
            {
                // If waiting throws, the whole range is recounted on the calling thread.
                for (int i = 1; i < cursor; i++)
                {
                    int pid = pool[i].protoId;
                    if (pid <= 0) continue;
                    int c; result.TryGetValue(pid, out c); result[pid] = c + 1;
                }
            }
            return result;
        }

        // 收集 protoId ∈ protoFilter 的实体 ID（按 id 倒序）。
        // 并行时工作线程只读 entityPool，结果汇总后排序。
        internal static List<int> CollectTargets(PlanetFactory factory, HashSet<int> protoFilter, bool parallel)
        {
            // A null or empty filter returns no ids without scanning. Slot 0 is never included.
            var result = new List<int>(256);
            if (factory == null || factory.entityPool == null || protoFilter == null || protoFilter.Count == 0)
                return result;
            var pool = factory.entityPool;
            int cursor = factory.entityCursor;
            if (cursor < 0) cursor = 0;
            if (cursor > pool.Length) cursor = pool.Length;
            if (!parallel || cursor < 4096)
            {
                for (int i = 1; i < cursor; i++)
                {
                    if (protoFilter.Contains(pool[i].protoId)) result.Add(i);
                }
            }
            else
            {
                int dop = Math.Max(2, Math.Min(16, Environment.ProcessorCount));
                int chunk = (cursor + dop - 1) / dop;
                var locals = new List<int>[dop];
                var tasks = new System.Threading.Tasks.Task[dop];
                for (int t = 0; t < dop; t++)
                {
                    int from = 1 + t * chunk, to = Math.Min(cursor, from + chunk);
                    var part = new List<int>(64);
                    locals[t] = part;
                    tasks[t] = System.Threading.Tasks.Task.Run(() =>
                    {
                        for (int i = from; i < to; i++)
                        {
                            if (protoFilter.Contains(pool[i].protoId)) part.Add(i);
                        }
                    });
                }
                try
                {
                    System.Threading.Tasks.Task.WaitAll(tasks);
                    // Parts are appended in task order. The sort below sets the final order either
                    // way.
                    for (int t = 0; t < dop; t++) result.AddRange(locals[t]);
                }
                catch (Exception)
                {
                    // 并行失败则回退到本线程
                    for (int i = 1; i < cursor; i++)
                    {
                        if (protoFilter.Contains(pool[i].protoId)) result.Add(i);
                    }
                }
            }
            // Descending ids: for example, [3, 10, 7] becomes [10, 7, 3].
            result.Sort((a, b) => b.CompareTo(a));   // 倒序
            return result;
        }
    }

    // 悬停特效辅助
    internal class FdHover : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public Image Bg;                // 要调亮度的底图（null 则只做缩放）
        public Color Base = Color.white; // 不悬停时的底色
        public float Scale = 1f;         // 悬停放大倍率
        /// <summary>
        /// Hover and press are tracked separately. Press wins when both are set.
        /// </summary>
        private bool _hover;
        private bool _press;

        private void OnEnable() { Apply(); }
        /// <summary>
        /// Clearing both flags means a button disabled while hovered or pressed shows its base look
        /// when enabled again.
        /// </summary>
        private void OnDisable() { _hover = false; _press = false; Apply(); }
        /// 外部换了 Base 后立即刷新底色（不必等指针再移动一次）
        public void Refresh() { Apply(); }

        /// <summary>
        /// Recomputes from Base each time, so repeated calls never compound. Example: a Base grey
        /// of 0.5 shows 0.59 on hover and 0.41 when pressed, and a 0.9 channel is clamped to 1 on
        /// hover. Alpha stays as in Base.
        /// </summary>
        private void Apply()
        {
            if (Bg != null)
            {
                Color c = Base;
                if (_press)
                {
                    c.r *= 0.82f; c.g *= 0.82f; c.b *= 0.82f;            // 按下：略暗
                }
                else if (_hover)
                {
                    c.r = Mathf.Min(1f, c.r * 1.18f);                    // 悬停：一律提亮（底色本身偏暗也有反馈）
                    c.g = Mathf.Min(1f, c.g * 1.18f);
                    c.b = Mathf.Min(1f, c.b * 1.18f);
                }
                Bg.color = c;
            }
            // Scale is written only when above 1, so buttons left at 1 keep any scale set
            // elsewhere. Pressing never changes the scale.
            if (Scale > 1f)
            {
                float s = _hover ? Scale : 1f;
                transform.localScale = new Vector3(s, s, 1f);
            }
        }
        public void OnPointerEnter(PointerEventData d) { _hover = true; Apply(); }
        /// <summary>
        /// Exiting also clears the press, so dragging off a held button does not leave it dark.
        /// </summary>
        public void OnPointerExit(PointerEventData d) { _hover = false; _press = false; Apply(); }
        public void OnPointerDown(PointerEventData d) { _press = true; Apply(); }
        public void OnPointerUp(PointerEventData d) { _press = false; Apply(); }
    }
}
