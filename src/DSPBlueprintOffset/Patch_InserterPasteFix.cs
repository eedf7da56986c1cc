/*
 * Fixes inserter previews when a blueprint is pasted, and finishes pending constructions at once
 * using items from the player's package. After the game checks a paste, each inserter preview
 * whose two ends are built entities gets its start and end poses snapped to the slots, then
 * indented; if that clears one specific blocking condition on every preview, the paste is allowed.
 * For instant build, a tick prefix scans the prebuild pool one slice at a time, takes items from
 * the package and completes any prebuild that is fully paid. Completions run inside a batch window
 * opened by the first build and closed afterwards. While the window is open, static flags make the
 * cargo prefixes defer belt renderer refreshes, which are replayed when it closes. Init must run
 * before any other member, because it creates the config entries everything else reads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using DSPGalbevelToolbox;
using HarmonyLib;
using UnityEngine;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// 蓝图粘贴检查条件之后：对两端实体都已存在的机械臂预览，按两端槽位重新计算起止位姿并做两端内缩；
    /// 内缩生效且预览处于可修正的阻挡状态时改判为可建，若全部预览均可建则放行粘贴。
    /// </summary>
    [HarmonyPatch(typeof(BuildTool_BlueprintPaste), "CheckBuildConditions")]
    internal static class Patch_InserterPasteFix
    {
        /// <summary>
        /// Only this one condition value is treated as fixable by the indent; previews blocked for
        /// any other reason keep their condition and still block the paste.
        /// </summary>
        private const EBuildCondition IndentFixableCondition = (EBuildCondition)13;

        /// <summary>
        /// Runs after the game's own check and can only raise __result to true, never lower it; any
        /// exception is swallowed, so the game's verdict stands.
        /// </summary>
        private static void Postfix(BuildTool_BlueprintPaste __instance, ref bool __result)
        {
            try
            {
                if (!InserterAdvance.FeatureOn) return; // 总开关静默：插入器蓝图处理全部跳过
                PlanetFactory factory = __instance.factory;
                if (factory == null || factory.entityPool == null) return;
                BuildPreview[] bpPool = __instance.bpPool;
                if (bpPool == null) return;
                int cursor = __instance.bpCursor;
                // Only entries below bpCursor are live previews; the clamp keeps both loops inside
                // the pool when the cursor runs past its length.
                if (cursor > bpPool.Length) cursor = bpPool.Length;

                PlanetGrid grid = null;
                // A missing grid is tolerated: grid stays null and is passed on as is to
                // ApplyBothEndIndent.
                try { grid = __instance.actionBuild.planetAux.mainGrid; } catch { }

                bool anyFlipped = false;
                for (int i = 0; i < cursor; i++)
                {
                    BuildPreview bp = bpPool[i];
                    if (bp == null || bp.desc == null || !bp.desc.isInserter) continue;
                    // Ids of zero or below and negative slot numbers mean an end is not tied to an
                    // entity slot, so there is nothing to snap to.
                    if (bp.inputObjId <= 0 || bp.outputObjId <= 0) continue;
                    if (bp.inputFromSlot < 0 || bp.outputToSlot < 0) continue;
                    EntityData inEd = factory.entityPool[bp.inputObjId];
                    EntityData outEd = factory.entityPool[bp.outputObjId];
                    if (inEd.id != bp.inputObjId || outEd.id != bp.outputObjId) continue; // 端点未建成
                    if (inEd.modelIndex < 0 || outEd.modelIndex < 0) continue;
                    // Model indices are range-checked before indexing the prefab table, so a bad
                    // index skips this preview instead of throwing and ending the whole pass.
                    if (inEd.modelIndex >= PlanetFactory.PrefabDescByModelIndex.Length ||
                        outEd.modelIndex >= PlanetFactory.PrefabDescByModelIndex.Length) continue;
                    PrefabDesc inDesc = PlanetFactory.PrefabDescByModelIndex[inEd.modelIndex];
                    PrefabDesc outDesc = PlanetFactory.PrefabDescByModelIndex[outEd.modelIndex];
                    if (inDesc == null || outDesc == null) continue;
                    if (inDesc.slotPoses == null || outDesc.slotPoses == null) continue;
                    if (bp.inputFromSlot >= inDesc.slotPoses.Length ||
                        bp.outputToSlot >= outDesc.slotPoses.Length) continue;

                    // 按两端实体的槽位位姿重写机械臂起止位姿
                    Pose inPose = __instance.GetObjectPose(bp.inputObjId);
                    Pose outPose = __instance.GetObjectPose(bp.outputObjId);
                    Pose inSlot = inDesc.slotPoses[bp.inputFromSlot];
                    Pose outSlot = outDesc.slotPoses[bp.outputToSlot];
                    // The slot offset is rotated into the entity's frame and then added to its
                    // position. For example, an entity at (10,0,0) with identity rotation and a
                    // slot at (0,0,1) puts lpos at (10,0,1). The rotation is entity rotation times
                    // slot rotation, in that order.
                    bp.lpos = inPose.position + inPose.rotation * inSlot.position;
                    bp.lrot = inPose.rotation * inSlot.rotation;
                    bp.lpos2 = outPose.position + outPose.rotation * outSlot.position;
                    bp.lrot2 = outPose.rotation * outSlot.rotation;

                    // 两端内缩
                    float moved = InserterAdvance.ApplyBothEndIndent(bp, grid, 0.4f);

                    // 内缩生效且处于可修正的阻挡状态时改判为可建
                    if (moved > 0f && bp.condition == IndentFixableCondition)
                    {
                        bp.condition = EBuildCondition.Ok;
                        // Without this flag the final all-Ok sweep is skipped, and the result is
                        // left to the game.
                        anyFlipped = true;
                    }
                }

                if (anyFlipped)
                {
                    bool stillBlocked = false;
                    // The sweep covers every live preview, not only inserters, so one blocked
                    // building of any kind keeps the paste refused.
                    for (int i = 0; i < cursor; i++)
                    {
                        BuildPreview bp = bpPool[i];
                        if (bp != null && bp.condition != EBuildCondition.Ok) { stillBlocked = true; break; }
                    }
                    if (!stillBlocked) __result = true;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// All state is static and shared by the tick scan, the placement and load hooks and the cargo
    /// prefixes; the batch flags below link Start/EndBatchBuilding to those prefixes.
    /// </summary>
    internal static class InstantBuildFeature
    {
        /// <summary>
        /// Copies of the config values, refreshed only by ApplySettings, so the per-tick path reads
        /// plain fields.
        /// </summary>
        private static bool _enable = false;
        private static bool _finishReady = true;
        private static long _intervalTicks = 6;

        internal static ConfigEntry<bool> EnableEntry;
        internal static ConfigEntry<bool> FinishReadyEntry;
        internal static ConfigEntry<int> IntervalEntry;
        internal static ConfigEntry<string> ToggleHotkeyEntry;

        /// <summary>
        /// Parsed toggle hotkey; these defaults hold until ParseHotkey runs and are also what it
        /// falls back to.
        /// </summary>
        internal static KeyCode ibMain = KeyCode.B;
        internal static KeyCode[] ibMods = new KeyCode[] { KeyCode.LeftAlt };

        private const string IbDefaultHotkey = "LeftAlt + B";

        internal static bool Enabled { get { return _enable; } }

        /// <summary>
        /// Creates the entries, subscribes to changes of three of them, loads the cached values and
        /// the hotkey, and resolves the reflection field used by batch mode. The hotkey entry is
        /// not subscribed, so a change to it takes effect only through ParseHotkey, which
        /// TrySetToggleHotkey calls.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            EnableEntry = cfg.Bind("建造秒完成/InstantBuild", "启用建造秒完成", false,
                "开启后：待建建筑只要背包里有对应建筑就立即完工；背包没有时保持原版逻辑（白影等待，可长按左键手动建造）。" +
                "游戏内按开关快捷键（默认 LeftAlt + B）切换，也可在工具窗口「快捷键修改」页开关。");
            ToggleHotkeyEntry = cfg.Bind("建造秒完成/InstantBuild", "开关快捷键", IbDefaultHotkey,
                "开关「建造秒完成」的快捷键。键名用 KeyCode 枚举名、+ 分隔、顺序随意，必须有且只有一个主键。示例：LeftAlt + B");
            FinishReadyEntry = cfg.Bind("建造秒完成/InstantBuild", "放置粘贴后立即完成已付料建筑", true,
                "手动放置或粘贴蓝图时，已经用手上材料付清的建筑（不需要再补料）立即完工，不再等无人机飞过来。");
            IntervalEntry = cfg.Bind("建造秒完成/InstantBuild", "扫描间隔（Tick）",
                6, "每隔多少个游戏 Tick 扫描一次待建建筑（1~120，默认 6，越小响应越快、开销略增）。");
            EnableEntry.SettingChanged += OnSettingChanged;
            FinishReadyEntry.SettingChanged += OnSettingChanged;
            IntervalEntry.SettingChanged += OnSettingChanged;
            ApplySettings();
            ParseHotkey();
            // A null field handle is allowed: batch mode then skips reading and writing it.
            try
            {
                _fiBatchBufferNoRefresh = AccessTools.Field(typeof(CargoTraffic), "_batch_buffer_no_refresh");
                if (_fiBatchBufferNoRefresh == null)
                    BlueprintOffsetPlugin.LogToolbox("[秒建] 找不到 CargoTraffic._batch_buffer_no_refresh（游戏版本变动？），批量完工时传送带渲染刷新将逐条执行（只是略慢，不影响功能）。");
            }
            catch { }
        }

        internal static void ParseHotkey()
        {
            KeyCode main; KeyCode[] mods;
            // A null entry passes null to the parser; on failure the fixed LeftAlt + B combination
            // is used, and a null modifier list becomes an empty array.
            if (HotkeyHub.TryParse(ToggleHotkeyEntry != null ? ToggleHotkeyEntry.Value : null, out main, out mods))
            { ibMain = main; ibMods = mods ?? new KeyCode[0]; }
            else
            { ibMain = KeyCode.B; ibMods = new KeyCode[] { KeyCode.LeftAlt }; }
        }

        /// <summary>
        /// Returns the stored text, not the parsed keys, and falls back to the default when the
        /// entry is missing.
        /// </summary>
        internal static string GetToggleHotkeyText()
        {
            try { return ToggleHotkeyEntry != null ? ToggleHotkeyEntry.Value : IbDefaultHotkey; }
            catch { return IbDefaultHotkey; }
        }

        /// <summary>
        /// Returns the formatted text, or null when the entry is missing or anything throws. The
        /// value is written, reparsed and saved only when it differs ignoring case, so setting the
        /// same combination again saves nothing.
        /// </summary>
        internal static string TrySetToggleHotkey(KeyCode main, KeyCode[] modifiers)
        {
            try
            {
                if (ToggleHotkeyEntry == null) return null;
                string text = HotkeyHub.Format(main, modifiers);
                if (!string.Equals(ToggleHotkeyEntry.Value, text, StringComparison.OrdinalIgnoreCase))
                {
                    ToggleHotkeyEntry.Value = text;
                    ParseHotkey();
                    BuildFeatures.SaveQuiet();
                }
                return text;
            }
            catch { return null; }
        }

        /// <summary>
        /// A missing entry counts as on. The interval is clamped to 1..120, so 0 becomes 1 and 500
        /// becomes 120; this also keeps the modulo in GameTickPrefix from dividing by zero.
        /// </summary>
        private static void ApplySettings()
        {
            _enable = EnableEntry == null || EnableEntry.Value;
            _finishReady = FinishReadyEntry == null || FinishReadyEntry.Value;
            long t = IntervalEntry != null ? IntervalEntry.Value : 6;
            if (t < 1) t = 1;
            if (t > 120) t = 120;
            _intervalTicks = t;
        }

        /// <summary>
        /// Shared by all three subscribed entries. When both switches end up on, already paid
        /// prebuilds on the player's current factory are finished at once instead of waiting for a
        /// scan.
        /// </summary>
        private static void OnSettingChanged(object sender, EventArgs e)
        {
            ApplySettings();
            if (_enable && _finishReady)
            {
                try
                {
                    Player player = GameMain.mainPlayer;
                    PlanetFactory factory = player != null ? player.factory : null;
                    if (factory != null) FinishReadyPrebuilds(factory);
                }
                catch (Exception ex)
                {
                    if (++_errCount <= 5) BlueprintOffsetPlugin.LogToolbox("[秒建] 应用设置时出错：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Counts every call of GameTickPrefix, enabled or not, and drives both the interval gate
        /// and which slice is scanned.
        /// </summary>
        private static long _tickCounter;
        private static int _diagCount;
        /// <summary>
        /// _errCount caps error logs at five and _diagCount caps per-item logs at thirty; neither
        /// is ever reset.
        /// </summary>
        private static int _errCount;
        private static bool _hotkeyLogged;
        /// <summary>
        /// True between StartBatchBuilding and EndBatchBuilding; the cargo prefixes read it to
        /// decide whether to defer a refresh.
        /// </summary>
        private static bool _batchBuilding;
        // 本批次含传送带（itemProto.prefabDesc.isBelt）
        private static bool _anyBelt;
        // CargoTraffic._batch_buffer_no_refresh 字段句柄（找不到时为 null）
        private static FieldInfo _fiBatchBufferNoRefresh;
        // 批量开始前的 PlanetFactory.batchBuild，结束时恢复
        private static bool _prevBatchBuild;
        // 批量开始前的 _batch_buffer_no_refresh，结束时恢复
        private static bool _prevBufferNoRefresh;
        /// <summary>
        /// Ids whose renderer refresh was deferred during a batch. Sets keep each id once however
        /// often it was hit, and EndBatchBuilding replays and then clears them.
        /// </summary>
        private static readonly HashSet<int> AlterBeltRendererIds = new HashSet<int>();
        private static readonly HashSet<int> AlterPathRendererIds = new HashSet<int>();
        private static readonly HashSet<int> RefreshPathUVIds = new HashSet<int>();

        // 开关切换的快捷键检测与输入保护
        internal static void TickToggle()
        {
            // Logs the settings once, ignores the combination while text input is active, and
            // flips the enable entry when it is pressed.
            try
            {
                if (!_hotkeyLogged)
                {
                    _hotkeyLogged = true;
                    BlueprintOffsetPlugin.LogToolbox("[秒建] 开关快捷键=" + GetToggleHotkeyText() + "，启用=" + (_enable ? "开" : "关") + "，放置秒完成=" + (_finishReady ? "开" : "关"));
                }
                if (VFInput.inputing) return;
                if (!KeyDownWithMods(ibMain, ibMods)) return;
                try { if (GameMain.data == null) return; } catch { }
                // Assigning the entry raises SettingChanged, so ApplySettings and the finish pass
                // in OnSettingChanged run through the subscription, not here.
                bool value = EnableEntry == null || !EnableEntry.Value;
                EnableEntry.Value = value;
                BuildFeatures.SaveQuiet();
                string text = value ? L10n.T("建造秒完成：已开启（按背包判定秒建成）", "Instant build: ON (auto-refill from inventory)") : L10n.T("建造秒完成：已关闭", "Instant build: OFF");
                try { UIRealtimeTip.Popup(text, true, 0); } catch { }
                BlueprintOffsetPlugin.LogToolbox("[秒建] " + text);
            }
            catch { }
        }

        internal static void SetEnable(bool value)
        {
            try
            {
                // Writes and saves only on a real change, so repeated calls with the same value
                // raise no event.
                if (EnableEntry != null && EnableEntry.Value != value)
                {
                    EnableEntry.Value = value;
                    BuildFeatures.SaveQuiet();
                }
            }
            catch { }
        }

        private static bool KeyDownWithMods(KeyCode main, KeyCode[] mods)
        {
            try { return HotkeyHub.ComboPressed(main, mods); }
            catch { return false; }
        }

        // 建造系统每帧调用前：按间隔分片扫描待建建筑，从背包取料，料齐即完工
        internal static void GameTickPrefix()
        {
            try
            {
                _tickCounter++;
                if (!_enable) return;
                if (DSPGame.IsMenuDemo) return;
                GameData data = GameMain.data;
                // Nothing runs until the guide is complete and the local planet's factory is
                // loaded.
                if (data == null || !data.guideComplete) return;
                PlanetData planet = GameMain.localPlanet;
                if (planet == null || !planet.factoryLoaded) return;
                PlanetFactory factory = planet.factory;
                if (factory == null || factory.prebuildCount <= 0) return;
                Player player = GameMain.mainPlayer;
                if (player == null || player.package == null) return;
                // The gate comes after the cheap checks; with the default interval of 6, a scan
                // happens on every sixth call.
                if (_tickCounter % _intervalTicks != 0) return;
                // Slots 1 through prebuildCursor - 1 are scanned; index 0 is always skipped.
                int cursor = factory.prebuildCursor - 1;
                if (cursor <= 0) return;
                // 待建数量越多，分成越多片，每次只扫描其中一片
                int numSlices = cursor < 256 ? 1 : cursor < 2048 ? 3 : cursor < 16384 ? 10 : 20;
                // Example: 1000 prebuilds give 3 slices. Slice 0 scans 1..333, slice 1 scans
                // 334..666 and slice 2 scans 667..1000, since end is exclusive and the last end is
                // cursor + 1. The long products keep cursor × sliceIndex from overflowing int.
                // With 20 slices and interval 6, a given slot comes up every 120 calls.
                long sliceIndex = (_tickCounter / _intervalTicks) % numSlices;
                int start = 1 + (int)((long)cursor * sliceIndex / numSlices);
                int end = 1 + (int)((long)cursor * (sliceIndex + 1) / numSlices);
                StorageComponent package = player.package;
                try
                {
                    for (int i = start; i < end; i++)
                    {
                        TryTakeAndBuild(factory, package, i);
                    }
                    // _batchBuilding is set only if this slice completed something; the extra
                    // loops then scan the rest of the pool inside the same batch, so all
                    // completions share one deferred refresh.
                    if (_batchBuilding)
                    {
                        // 本片已有建筑完工时，顺带扫完其余部分
                        for (int i = start - 1; i > 0; i--) TryTakeAndBuild(factory, package, i);
                        for (int i = end; i <= cursor; i++) TryTakeAndBuild(factory, package, i);
                    }
                }
                finally
                {
                    // Closing in finally restores the global flags and replays deferred refreshes
                    // even when a build throws.
                    if (_batchBuilding) EndBatchBuilding(factory);
                }
            }
            catch (Exception ex)
            {
                if (++_errCount <= 5) BlueprintOffsetPlugin.LogToolbox("[秒建] 扫描待建建筑时出错：" + ex.Message);
            }
        }

        // 返回 true 代表本次材料扣满、立即完工
        private static bool TryTakeAndBuild(PlanetFactory factory, StorageComponent package, int index)
        {
            // Skips slots that were reused (id mismatch), destroyed or already paid. After
            // TakeTailItems the code treats count as the amount taken. If 5 are needed and the
            // package holds 3, itemRequired drops to 2, the method returns false and a later scan
            // takes the rest.
            PrebuildData pd = factory.prebuildPool[index];
            if (pd.id != index || pd.isDestroyed || pd.itemRequired <= 0) return false;
            int protoId = pd.protoId, count = pd.itemRequired, inc = 0;
            package.TakeTailItems(ref protoId, ref count, ref inc, false);
            if (count <= 0) return false;
            // Writes through the pool, not the copy pd, so the lowered requirement persists.
            factory.prebuildPool[index].itemRequired -= count;
            if (++_diagCount <= 30)
            {
                ItemProto ip = LDB.items.Select(protoId);
                string nm = ip != null ? ip.name : protoId.ToString();
                BlueprintOffsetPlugin.LogToolbox(string.Format("[秒建] {0}：从背包取料 {1} 个{2}", nm, count, factory.prebuildPool[index].itemRequired > 0 ? "，还差 " + factory.prebuildPool[index].itemRequired + " 个" : "，材料已齐，立即完工"));
            }
            if (factory.prebuildPool[index].itemRequired > 0) return false;
            // Only a slot whose requirement reaches zero here is completed; slots that were
            // already at zero are left to FinishReadyPrebuilds.
            InstantBuild(GameMain.mainPlayer, factory, index);
            return true;
        }

        // 在批量模式下调用 BuildFinally 完工
        private static void InstantBuild(Player player, PlanetFactory factory, int prebuildId)
        {
            // The first completion opens the batch, so a scan that finishes nothing never touches
            // the global flags. _anyBelt stays true once set, until EndBatchBuilding clears it.
            if (!_batchBuilding) StartBatchBuilding(factory);
            if (!_anyBelt)
            {
                ItemProto proto = LDB.items.Select(factory.prebuildPool[prebuildId].protoId);
                _anyBelt = proto != null && proto.prefabDesc != null && proto.prefabDesc.isBelt;
            }
            factory.BuildFinally(player, prebuildId, false, true);
        }

        // 完工所有材料已付清的待建建筑
        private static void FinishReadyPrebuilds(PlanetFactory factory)
        {
            // Completes only prebuilds with nothing left to pay; nothing is taken from the
            // package.
            if (factory == null || !_enable || !_finishReady) return;
            if (factory.prebuildCount <= 0) return;
            Player player = GameMain.mainPlayer;
            if (player == null) return;
            try
            {
                // 倒序遍历
                for (int i = factory.prebuildCursor - 1; i > 0; i--)
                {
                    PrebuildData p = factory.prebuildPool[i];
                    if (p.id != i || p.isDestroyed || p.itemRequired > 0) continue;
                    InstantBuild(player, factory, i);
                }
            }
            catch (Exception ex)
            {
                if (++_errCount <= 5) BlueprintOffsetPlugin.LogToolbox("[秒建] 完工已付料建筑时出错：" + ex.Message);
            }
            finally
            {
                if (_batchBuilding) EndBatchBuilding(factory);
            }
        }

        // —— 批量模式 begin/end ——
        private static void StartBatchBuilding(PlanetFactory factory)
        {
            // Previous values are saved so that EndBatchBuilding restores them instead of forcing
            // false. If the field handle is missing or the value is not a bool, false is saved.
            // _batchBuilding is set before any build runs, so the prefixes defer from the first
            // BuildFinally.
            _prevBatchBuild = PlanetFactory.batchBuild;
            bool prev = false;
            if (factory.cargoTraffic != null && _fiBatchBufferNoRefresh != null)
            {
                object o = _fiBatchBufferNoRefresh.GetValue(factory.cargoTraffic);
                if (o is bool) prev = (bool)o;
            }
            _prevBufferNoRefresh = prev;
            _batchBuilding = true;
            PlanetFactory.batchBuild = true;
            // Paired with EndFlattenTerrain in EndBatchBuilding.
            factory.BeginFlattenTerrain();
            if (factory.cargoTraffic != null && _fiBatchBufferNoRefresh != null)
                _fiBatchBufferNoRefresh.SetValue(factory.cargoTraffic, true);
        }

        private static void EndBatchBuilding(PlanetFactory factory)
        {
            // Cleared first so that the replayed AlterBeltRenderer, AlterPathRenderer,
            // RefreshPathUV and RefreshBeltBatchesBuffers calls below run for real instead of
            // being caught by the prefixes again.
            _batchBuilding = false;
            PlanetFactory.batchBuild = _prevBatchBuild;
            if (factory == null) return;
            if (factory.cargoTraffic != null && _fiBatchBufferNoRefresh != null)
                _fiBatchBufferNoRefresh.SetValue(factory.cargoTraffic, _prevBufferNoRefresh);
            factory.EndFlattenTerrain();
            // 补做批量期间被拦下的传送带渲染刷新
            CargoTraffic ct = factory.cargoTraffic;
            if (ct != null)
            {
                PlanetPhysics phys = factory.planet != null ? factory.planet.physics : null;
                EntityData[] ents = factory.entityPool;
                ColliderContainer[] cols = phys != null ? phys.colChunks : null;
                foreach (int beltId in AlterBeltRendererIds) ct.AlterBeltRenderer(beltId, ents, cols, false);
                foreach (int pathId in AlterPathRendererIds) ct.AlterPathRenderer(pathId, false);
                foreach (int pathId in RefreshPathUVIds) ct.RefreshPathUV(pathId);
                AlterBeltRendererIds.Clear(); AlterPathRendererIds.Clear(); RefreshPathUVIds.Clear();
                // The whole-buffer refreshes run only when the batch built a belt, as recorded by
                // InstantBuild.
                if (_anyBelt)
                {
                    ct.RefreshBeltBatchesBuffers();
                    ct.RefreshPathBatchesBuffers();
                }
            }
            _anyBelt = false;
            PlanetData planet = factory.planet;
            if (planet != null)
            {
                if (planet.physics != null && planet.physics.raycastLogic != null)
                    planet.physics.raycastLogic.NotifyBatchObjectRemove();
                if (planet.audio != null)
                    planet.audio.SetPlanetAudioDirty();
            }
        }

        // —— 批量期间拦下传送带渲染刷新，记录 id，结束时统一补做 ——
        internal static bool CargoAlterBeltPrefix(int beltId)
        {
            // Harmony skips the original method when a prefix returns false; outside a batch the
            // call goes through unchanged.
            if (!_batchBuilding) return true;
            AlterBeltRendererIds.Add(beltId);
            return false;
        }

        internal static bool CargoAlterPathPrefix(int pathId)
        {
            if (!_batchBuilding) return true;
            AlterPathRendererIds.Add(pathId);
            return false;
        }

        internal static bool CargoRefreshPathUVPrefix(int pathId)
        {
            if (!_batchBuilding) return true;
            RefreshPathUVIds.Add(pathId);
            return false;
        }

        /// <summary>
        /// Has no id to record; EndBatchBuilding calls RefreshBeltBatchesBuffers itself when a belt
        /// was built.
        /// </summary>
        internal static bool CargoRefreshBatchesPrefix()
        {
            return !_batchBuilding;
        }

        // 放置/粘贴建筑后完工已付料建筑
        internal static void CreatePrebuildsPostfix(BuildTool __instance)
        {
            try
            {
                // Runs after a placement or paste has created prebuilds, so anything already paid
                // from hand is finished within the same action.
                if (__instance == null || __instance.factory == null) return;
                if (!GameMain.isRunning || DSPGame.IsMenuDemo) return;
                FinishReadyPrebuilds(__instance.factory);
            }
            catch (Exception ex)
            {
                if (++_errCount <= 5) BlueprintOffsetPlugin.LogToolbox("[秒建] 放置建筑后处理出错：" + ex.Message);
            }
        }

        // 星球工厂加载完成时完工已付料建筑
        internal static void NotifyFactoryLoadedPostfix(PlanetData __instance)
        {
            try
            {
                if (__instance == null || __instance.factory == null) return;
                if (!GameMain.isRunning || DSPGame.IsMenuDemo) return;
                FinishReadyPrebuilds(__instance.factory);
            }
            catch (Exception ex)
            {
                if (++_errCount <= 5) BlueprintOffsetPlugin.LogToolbox("[秒建] 星球工厂载入后处理出错：" + ex.Message);
            }
        }
    }

    [HarmonyPatch]
    internal static class Patch_InstantBuildGameTick
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Yields the method only if it exists, so a missing target leaves the tick hook
            // unpatched.
            MethodBase m = AccessTools.Method(typeof(GameLogic), "FactoryConstructionSystemGameTick");
            if (m != null) yield return m;
        }
        private static void Prefix()
        {
            InstantBuildFeature.GameTickPrefix();
        }
    }

    [HarmonyPatch(typeof(CargoTraffic), "AlterBeltRenderer")]
    internal static class Patch_InstantBuildCargoAlterBelt
    {
        private static bool Prefix(int beltId)
        {
            return InstantBuildFeature.CargoAlterBeltPrefix(beltId);
        }
    }

    [HarmonyPatch(typeof(CargoTraffic), "AlterPathRenderer")]
    internal static class Patch_InstantBuildCargoAlterPath
    {
        private static bool Prefix(int pathId)
        {
            return InstantBuildFeature.CargoAlterPathPrefix(pathId);
        }
    }

    [HarmonyPatch(typeof(CargoTraffic), "RefreshPathUV")]
    internal static class Patch_InstantBuildCargoRefreshUV
    {
        private static bool Prefix(int pathId)
        {
            return InstantBuildFeature.CargoRefreshPathUVPrefix(pathId);
        }
    }

    [HarmonyPatch(typeof(CargoTraffic), "RefreshBeltBatchesBuffers")]
    internal static class Patch_InstantBuildCargoRefreshBatches
    {
        private static bool Prefix()
        {
            return InstantBuildFeature.CargoRefreshBatchesPrefix();
        }
    }

    [HarmonyPatch]
    internal static class Patch_InstantBuildCreatePrebuilds
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Each tool type is patched on its own; the postfix takes the common BuildTool base,
            // so one method serves all of them.
            Type[] ts = new Type[] { typeof(BuildTool_Click), typeof(BuildTool_Path), typeof(BuildTool_Inserter), typeof(BuildTool_Addon), typeof(BuildTool_BlueprintPaste) };
            for (int i = 0; i < ts.Length; i++)
            {
                MethodBase m = AccessTools.Method(ts[i], "CreatePrebuilds");
                if (m != null) yield return m;
            }
        }
        private static void Postfix(BuildTool __instance)
        {
            InstantBuildFeature.CreatePrebuildsPostfix(__instance);
        }
    }

    [HarmonyPatch]
    internal static class Patch_InstantBuildFactoryLoaded
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodBase m = AccessTools.Method(typeof(PlanetData), "NotifyFactoryLoaded");
            if (m != null) yield return m;
        }
        private static void Postfix(PlanetData __instance)
        {
            InstantBuildFeature.NotifyFactoryLoadedPostfix(__instance);
        }
    }

    internal static class L10n
    {
        public static bool IsChinese
        {
            get
            {
                try
                {
                    int lcid = Localization.CurrentLanguageLCID;
                    // Any of the four listed locale ids or the isZHCN flag selects Chinese; if the
                    // lookup throws, Chinese is the default.
                    return lcid == 2052 || lcid == 1028 || lcid == 3092 || lcid == 4100 || Localization.isZHCN;
                }
                catch { return true; }
            }
        }
        public static string T(string zh, string en) { return IsChinese ? zh : en; }
    }

    internal static class NumericParse
    {
        /// <summary>
        /// Marker returned by MapChar for characters to drop; a literal NUL in the input is a
        /// control character and is dropped as well.
        /// </summary>
        private const char InvisibleMark = '\0';

        /// <summary>
        /// Example: "１．２３４５６" normalizes to "1.23456", parses with the invariant culture and rounds
        /// to 1.2346. NaN, infinities and magnitudes above one million are rejected and leave value
        /// at 0.
        /// </summary>
        public static bool TryParseFloat4(string text, out float value)
        {
            value = 0f;
            if (string.IsNullOrEmpty(text)) return false;
            string normalized = NormalizeInput(text);
            if (normalized.Length == 0) return false;
            float parsed;
            if (!float.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed)) return false;
            if (float.IsNaN(parsed) || float.IsInfinity(parsed)) return false;
            if (System.Math.Abs(parsed) > 1000000f) return false;
            value = Round4(parsed);
            return true;
        }

        public static bool TryParseInt(string text, out int value)
        {
            value = 0;
            if (string.IsNullOrEmpty(text)) return false;
            string normalized = NormalizeInput(text);
            if (normalized.Length == 0) return false;
            // Uses the same normalization but no range check; a number outside int's range makes
            // int.TryParse fail.
            return int.TryParse(normalized, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Runs of dots collapse to one, so "3..5" and "3.…5" both become "3.5". Dots separated by
        /// digits are kept, so "1.2.3" survives and fails to parse later. Dropped invisible
        /// characters do not break a run of dots. Trimming happens after mapping.
        /// </summary>
        public static string NormalizeInput(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new System.Text.StringBuilder(text.Length);
            bool dotSeen = false;
            foreach (char raw in text)
            {
                char c = MapChar(raw);
                if (c == InvisibleMark) continue;
                if (c == '.')
                {
                    if (dotSeen) continue;
                    dotSeen = true;
                }
                else
                {
                    dotSeen = false;
                }
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        public static string DescribeRaw(string text)
        {
            if (string.IsNullOrEmpty(text)) return "(空)";
            var sb = new System.Text.StringBuilder(text.Length + 12);
            foreach (char c in text)
            {
                bool special = c < 0x20 || (c >= 0x7f && c <= 0x9f) || IsInvisible(c);
                if (special) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rounds through double with midpoints away from zero; the cast back to float may not hold
        /// the rounded value exactly.
        /// </summary>
        public static float Round4(float v) { return (float)System.Math.Round((double)v, 4, System.MidpointRounding.AwayFromZero); }

        private static char MapChar(char c)
        {
            // Fullwidth forms U+FF01..U+FF5E shift down by 65248 to ASCII, so U+FF11 becomes '1'
            // and U+FF0E becomes '.'.
            if (c >= '\uff01' && c <= '\uff5e') return (char)(c - 65248);
            switch (c)
            {
                case '…': return '.';
                case '\u2212': return '-';
                case '\u3002': return '.';
            }
            // Control and C1 characters, and those matched by IsInvisible, map to the drop marker.
            if (c < ' ' || (c >= 127 && c <= 159)) return InvisibleMark;
            if (IsInvisible(c)) return InvisibleMark;
            return c;
        }

        private static bool IsInvisible(char c)
        {
            // Covers zero-width and other invisible format characters, the byte order mark and the
            // soft hyphen.
            if (c >= 0x200b && c <= 0x200f) return true;
            if (c >= 0x2060 && c <= 0x2064) return true;
            if (c == 0xfeff) return true;
            if (c == 0x00ad) return true;
            return false;
        }
    }
}
