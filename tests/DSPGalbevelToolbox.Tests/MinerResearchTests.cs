/*
 * Exercises the giant-miner placer, vein burying, the dispenser finalizer, the dark-fog pen and
 * two research-queue features by pressing hotkeys and clicking buttons through the host, then
 * checking factory pools, the player's package, saved config text, tips and log lines. The shared
 * helpers are used throughout: Factory resolves the current local planet, RunUntil pumps frames
 * for jobs that span several frames, Prebuilds scans the prebuild pool, and AddVeinBlob seeds
 * extra veins. Every test belongs to the "host" collection, so all tests share one host and xUnit
 * runs them one after another. Each constructor resets that host before the test starts. Tests
 * that change global switches, patches or planets put them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DSPBlueprintOffset;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DSPGalbevelToolbox.Tests
{
    /// <summary>Giant miners (G1-G3) and veins, dispenser shield, dark-fog pen, research queues (V1-V5), driven from the host.</summary>
    [Collection("host")]
    public class MinerResearchTests
    {
        private readonly HostFixture _host;
        /// <summary>
        /// xUnit builds a new instance for each test, so this Reset runs before every test in the
        /// class.
        /// </summary>
        public MinerResearchTests(HostFixture host) { _host = host; _host.Reset(); }

        /// <summary>
        /// This is read again on every access, so after a test swaps the local planet it already
        /// points at the new factory. With no local planet it throws, which is why the not-landed
        /// test reads Factory0 instead.
        /// </summary>
        internal static PlanetFactory Factory => GameMain.localPlanet.factory;
        /// <summary>
        /// GameObject.Find only returns active objects, so clicking a hidden or missing button
        /// fails with a null reference rather than doing nothing.
        /// </summary>
        internal static void Click(string name) => GameObject.Find(name).GetComponent<Button>().onClick.Invoke();
        internal static bool RunUntil(Func<bool> done, int frames = 600)
        {
            // The condition is checked before each frame, so a condition that already holds runs
            // no frames. At most `frames` frames are run.
            for (int i = 0; i < frames && !done(); i++) EngineHost.RunFrame();
            // The final check is made after the loop, so a condition that first holds on the last
            // allowed frame still counts as success.
            return done();
        }
        internal static List<PrebuildData> Prebuilds(int protoId) =>
            Enumerable.Range(1, Factory.prebuildCursor - 1).Select(i => Factory.prebuildPool[i]).Where(p => p.id > 0 && p.protoId == protoId).ToList();
        internal static int AddVeinBlob(EVeinType type, int group, float lat, float lon, float spacingDeg)
        {
            int first = 0;
            // The four veins form a 2×2 grid. k&1 steps the latitude and k>>1 steps the longitude,
            // giving offsets (0,0), (s,0), (0,s) and (s,s).
            for (int k = 0; k < 4; k++)
            {
                int id = Factory.AddVeinData(new VeinData { type = type, productId = 1004, amount = 9000, groupIndex = (short)group, modelIndex = (short)(100 + (int)type),
                    pos = StandInWorld.SurfacePoint(lat + (k & 1) * spacingDeg, lon + (k >> 1) * spacingDeg, 200f) });
                // Only the id from k = 0 is kept. G2G3 then expects the blob's ids to be first to
                // first+3, so it relies on AddVeinData handing out consecutive ids.
                if (first == 0) first = id;
            }
            // Groups are rebuilt after all four veins are added, so the new veins count in their
            // group before the placer reads them.
            Factory.RecalculateAllVeinGroups();
            return first;
        }

        [Fact]
        public void G1_FilterWindowListsVeinTypesWithCountsAndSavesTheTicks()
        {
            Assert.True(Host.HostProgram.Press("LeftControl + LeftShift + T"));
            Assert.True(GameObject.Find("GMP_FilterWin").activeInHierarchy);
            Toggle[] rows = { GameObject.Find("vt0").GetComponent<Toggle>(), GameObject.Find("vt1").GetComponent<Toggle>() };
            // The last Text under each toggle, inactive ones included, is taken as its label. That
            // label carries the vein type and its count on this planet.
            Assert.Equal(new[] { "Iron vein ×4", "Copper vein ×4" }, rows.Select(t => t.GetComponentsInChildren<Text>(true).Last().text));
            rows[0].isOn = false;
            // The config is written as soon as a row is unticked, while the window is still open.
            // After that the saved entry lists only the type still ticked.
            Assert.Contains("筛选窗口勾选的矿脉类型 = 2", _host.ConfigText("DSPGalbevelToolbox.cfg"));
            Host.HostProgram.Press("LeftControl + LeftShift + T");
            // Find returns null once the window is inactive, so this accepts either a destroyed
            // window or a hidden one.
            Assert.False(GameObject.Find("GMP_FilterWin") != null && GameObject.Find("GMP_FilterWin").activeInHierarchy);
            // Reopening restores the saved ticks.
            Host.HostProgram.Press("LeftControl + LeftShift + T");
            Assert.False(GameObject.Find("vt0").GetComponent<Toggle>().isOn);
            Assert.True(GameObject.Find("vt1").GetComponent<Toggle>().isOn);
            Click("allBtn");
            Host.HostProgram.Press("LeftControl + LeftShift + T");
            // Ticking all rows and then closing the window is expected to save the entry with no
            // value. Carriage returns are stripped so the check does not depend on line endings.
            Assert.Contains("筛选窗口勾选的矿脉类型 = \n", _host.ConfigText("DSPGalbevelToolbox.cfg").Replace("\r", ""));
        }

        [Fact]
        public void G2G3_ConfirmPlacesMinersAsPrebuildsWithSubstationsRelaysAndNormalisedSpeed()
        {
            // Both proto ids are added to the unlocked list before the placer runs.
            GameMain.history.itemUnlocked.Add(2316);
            GameMain.history.itemUnlocked.Add(2212);
            int firstTi = AddVeinBlob(EVeinType.Titanium, 3, -8f, -45f, 0.55f);
            StorageComponent pack = GameMain.mainPlayer.package;
            // The package counts are taken first, so the later asserts can show that each placed
            // prebuild took one item.
            int miners0 = pack.GetItemCount(2316), subs0 = pack.GetItemCount(2212);
            // Only tips shown after this point are searched, so tips left over from earlier tests
            // cannot satisfy the wait.
            int tips0 = UIRealtimeTip.StandInHistory.Count;

            Host.HostProgram.Press("LeftControl + LeftShift + T");
            Click("okBtn");
            // Placement is a job that advances over frames, so the test waits up to 1200 frames
            // for the tip that says it finished.
            Assert.True(RunUntil(() => UIRealtimeTip.StandInHistory.Skip(tips0).Any(t => t.StartsWith("已摆放")), 1200));

            // Copper (group 2) and titanium (group 3) get a miner each; iron is already mined.
            List<PrebuildData> miners = Prebuilds(2316);
            Assert.Equal(2, miners.Count);
            // From index 2048 on, each miner's parameters hold vein ids ending at the first 0.
            // Each list is sorted, and the miners are ordered by their smallest id, so copper (ids
            // 2, 4, 6, 8) comes before the titanium blob.
            var covered = miners.Select(m => m.parameters.Skip(2048).TakeWhile(v => v > 0).OrderBy(v => v).ToArray()).OrderBy(a => a[0]).ToList();
            Assert.Equal(new[] { 2, 4, 6, 8 }, covered[0]);
            Assert.Equal(Enumerable.Range(firstTi, 4), covered[1]);
            // itemRequired being 0 goes with the package drop checked just below: the miners were
            // paid for at placement. Index 329 carries the speed, 30000, which the comment further
            // down calls 300%.
            Assert.All(miners, m => { Assert.Equal(0, m.itemRequired); Assert.Equal(30000, m.parameters[329]); });
            Assert.Equal(miners0 - 2, pack.GetItemCount(2316));

            // A substation on the 21 m ring beside each miner, and relays between the two.
            List<PrebuildData> subs = Prebuilds(2212);
            foreach (PrebuildData m in miners)
                Assert.Contains(subs, s => Mathf.Abs(Vector3.Distance(s.pos.normalized * 200f, m.pos.normalized * 200f) - 21f) < 1.5f);
            Assert.True(subs.Count >= 3, "substations and relays: " + subs.Count);
            // Every substation or relay prebuild found here must have taken exactly one item from
            // the package.
            Assert.Equal(subs0 - subs.Count, pack.GetItemCount(2212));

            // Built, a miner set to 100% is brought back to the configured 300% by the window's speed button.
            int pbId = Enumerable.Range(1, Factory.prebuildCursor - 1).First(i => Factory.prebuildPool[i].protoId == 2316);
            // BuildFinally turns the prebuild into a real entity, which has a miner component to
            // edit.
            int eid = Factory.BuildFinally(GameMain.mainPlayer, pbId);
            int mid = Factory.entityPool[eid].minerId;
            // 10000 is the 100% value named in the comment above, so the button has to raise it
            // back to 30000.
            Factory.factorySystem.minerPool[mid].speed = 10000;
            Host.HostProgram.Press("LeftControl + LeftShift + T");
            Click("speedBtn");
            Assert.Equal(30000, Factory.factorySystem.minerPool[mid].speed);
            // A second press closes the window again, so later tests start with it shut.
            Host.HostProgram.Press("LeftControl + LeftShift + T");
        }
    
        internal static BepInEx.Configuration.ConfigFile ToolboxConfig => BepInEx.Bootstrap.Chainloader.PluginInfos["DSPGalbevelToolbox"].Instance.Config;
        /// <summary>
        /// Empty queue slots are left out, so Queue holds only the techs actually queued, in order.
        /// </summary>
        internal static int[] Queue => GameMain.history.techQueue.Where(t => t > 0).ToArray();

        [Fact]
        public void V1_HotkeyBuriesThenRestoresVeinsAndTheObserverKeepsTheFlag()
        {
            PlanetFactory f = Factory;
            Host.HostProgram.Press("LeftControl + LeftShift + M");
            Assert.True(f.veinPool[1].buried);
            // Besides the buried flag on the veins, the tracker has to report this factory as
            // buried.
            Assert.True(VeinReformTracker.IsBuried(f));
            Host.HostProgram.Press("LeftControl + LeftShift + M");
            Assert.False(f.veinPool[1].buried);
            // A reform started by the game itself is seen by the observer patch: the next press restores.
            f.PlanetReformAll(0, 0, true);
            Assert.True(VeinReformTracker.IsBuried(f));
            // Because the tracker now says buried, this press restores the veins instead of
            // burying them.
            Host.HostProgram.Press("LeftControl + LeftShift + M");
            Assert.False(f.veinPool[1].buried);
            Assert.False(VeinReformTracker.IsBuried(f));
        }

        /// <summary>
        /// This list is static so the dynamic assemblies are defined once per process. Assemblies
        /// built with AssemblyBuilderAccess.Run cannot be unloaded, so the "not patched" case can
        /// only be checked on the first run.
        /// </summary>
        static readonly List<System.Reflection.Emit.AssemblyBuilder> FakeMods = new List<System.Reflection.Emit.AssemblyBuilder>();

        [Fact]
        public void V2_ShieldPatchesOnlyWithBothModsLoadedThenSwallowsOnlyNullReferences()
        {
            var tick = HarmonyLib.AccessTools.Method(typeof(DispenserComponent), "InternalTick");
            var harmony = new HarmonyLib.Harmony("test.dispenser-shield");
            // This counts only finalizers owned by this test's Harmony id, so patches from the
            // toolbox itself are ignored.
            bool Patched() { var info = HarmonyLib.Harmony.GetPatchInfo(tick); return info != null && info.Finalizers.Any(p => p.owner == harmony.Id); }
            try
            {
                if (FakeMods.Count == 0)
                {
                    DispenserNreShield.TryInstall(harmony, ToolboxConfig);
                    Assert.False(Patched());
                    // Assemblies with these two names are defined in the running AppDomain. After
                    // that, the same TryInstall call is expected to add the finalizer.
                    foreach (string n in new[] { "SampleAndHoldSim", "NebulaMultiplayerMod" })
                        FakeMods.Add(System.Reflection.Emit.AssemblyBuilder.DefineDynamicAssembly(new System.Reflection.AssemblyName(n), System.Reflection.Emit.AssemblyBuilderAccess.Run));
                }
                DispenserNreShield.TryInstall(harmony, ToolboxConfig);
                // If the patch is missing, the shield's log lines are shown as the failure
                // message.
                Assert.True(Patched(), string.Join("\n", BepInEx.Logging.Logger.Snapshot().Where(l => l.Contains("[护盾]"))));

                var dc = new DispenserComponent { id = 1, entityId = 1, holdupPackage = null };
                var pool = new[] { default(EntityData), new EntityData { id = 1 } };
                // The null holdupPackage makes the tick throw a NullReferenceException. The
                // finalizer swallows it, so the call returns normally and leaves a log line.
                dc.InternalTick(Factory, pool, new[] { null, dc }, 0L);   // null package: NRE swallowed
                Assert.Equal(1, dc.tickCount);
                Assert.Contains(BepInEx.Logging.Logger.Snapshot(), l => l.Contains("已拦截补货器 tick 空引用"));
                dc.entityId = 5;                                            // entity out of the pool: passes
                // Entity id 5 is past the two-slot pool, so the IndexOutOfRangeException passes
                // through the finalizer untouched.
                Assert.Throws<IndexOutOfRangeException>(() => dc.InternalTick(Factory, pool, new[] { null, dc }, 0L));
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }

        /// <summary>
        /// A slot counts only when its id equals its index, which skips freed or reused slots.
        /// </summary>
        static int CountEntities(int protoId) => Enumerable.Range(1, Factory.entityCursor - 1).Count(i => Factory.entityPool[i].id == i && Factory.entityPool[i].protoId == protoId);

        [Fact]
        public void V3_PenBuildsBeaconPylonsAndFortyTurretsThenSkipsOccupiedSpots()
        {
            int turrets0 = CountEntities(3002), beacons0 = CountEntities(2401), pylons0 = CountEntities(2201), pre0 = Factory.prebuildCount;
            int turretItems0 = GameMain.mainPlayer.package.GetItemCount(3002);
            // The pen builds within the press itself, because the counts are checked with no
            // frames run in between.
            Host.HostProgram.Press("LeftControl + LeftShift + Y");
            Assert.Equal(turrets0 + 40, CountEntities(3002));
            Assert.Equal(beacons0 + 1, CountEntities(2401));
            Assert.True(CountEntities(2201) > pylons0);
            Assert.Equal(turretItems0 - 40, GameMain.mainPlayer.package.GetItemCount(3002));
            int entities = Factory.entityCursor;
            // All spots are now taken, so a second press must add no entities and no prebuilds,
            // and must show a tip saying so.
            Host.HostProgram.Press("LeftControl + LeftShift + Y");
            Assert.Equal(entities, Factory.entityCursor);
            Assert.Equal(pre0, Factory.prebuildCount);
            Assert.Contains(UIRealtimeTip.StandInHistory, t => t.Contains("点位已全部占用"));
        }

        [Fact]
        public void V3_EmptyPackageLeavesGhostsAndFiveFailuresDisableThePen()
        {
            Player pl = GameMain.mainPlayer;
            // Up to 1000 beacons, pylons and turrets are removed, leaving the package without
            // them.
            foreach (int id in new[] { 2401, 2201, 3002 }) pl.package.TakeItem(id, 1000, out _);
            int pre0 = Factory.prebuildCount, turrets0 = CountEntities(3002);
            Host.HostProgram.Press("LeftControl + LeftShift + Y");
            Assert.Equal(turrets0, CountEntities(3002));
            // Without items the pen leaves ghosts instead. At least 42 are expected: 40 turrets,
            // the beacon, and at least one pylon.
            Assert.True(Factory.prebuildCount >= pre0 + 42, "ghosts: " + (Factory.prebuildCount - pre0));

            // Five failed runs in a row switch the pen off for the session (a zero radius fails every run).
            _host.Reset();
            PlanetData planet = GameMain.localPlanet;
            try
            {
                // A scale of 0 gives a zero radius, which per the comment above makes every run
                // fail.
                planet.scale = 0f;
                for (int i = 0; i < 5; i++) Host.HostProgram.Press("LeftControl + LeftShift + Y");
                planet.scale = 1f;
                int pre1 = Factory.prebuildCount, ent1 = Factory.entityCursor;
                // The scale is normal again, yet this sixth press must change nothing, because the
                // pen has switched itself off.
                Host.HostProgram.Press("LeftControl + LeftShift + Y");
                Assert.Equal(pre1, Factory.prebuildCount);
                Assert.Equal(ent1, Factory.entityCursor);
                Assert.Contains(BepInEx.Logging.Logger.Snapshot(), l => l.Contains("连续失败 5 次"));
            }
            finally { planet.scale = 1f; AutoFogPenFeature.SetEnable(true); }
        }

        [Fact]
        public void V4_ResearchQueueFillsByRankingWhenSwitchedOnAndResortRebuildsIt()
        {
            Assert.False(AutoResearchQueueFeature.GetEnable());
            Host.HostProgram.Press("LeftControl + LeftShift + H");
            try
            {
                Assert.True(AutoResearchQueueFeature.GetEnable());
                // The queue is filled over frames, so the test waits for seven entries and prints
                // the queue if that never happens.
                Assert.True(RunUntil(() => Queue.Length == 7, 400), string.Join(",", Queue));
                Assert.Equal(new[] { 2101, 1101, 1102, 1201, 1401, 1402, 1120 }, Queue);
            }
            finally { if (AutoResearchQueueFeature.GetEnable()) Host.HostProgram.Press("LeftControl + LeftShift + H"); }
            Assert.False(AutoResearchQueueFeature.GetEnable());
            // A queue put together by hand is rebuilt in ranking order.
            while (GameMain.history.techQueueLength > 0) GameMain.history.DequeueTech();
            GameMain.history.EnqueueTech(1120);
            GameMain.history.EnqueueTech(1101);
            // ResortAll is expected to return 7, and to rebuild the queue into the same order that
            // the automatic fill produced.
            Assert.Equal(7, AutoResearchQueueFeature.ResortAll());
            Assert.Equal(new[] { 2101, 1101, 1102, 1201, 1401, 1402, 1120 }, Queue);
        }

        [Fact]
        public void V5_TechQueueFillsWhenSwitchedOnAndReorderKeepsTheQueuedTechs()
        {
            Assert.False(AutoTechQueueFeature.GetEnable());
            Host.HostProgram.Press("LeftControl + LeftShift + I");
            try
            {
                Assert.Contains("自动科技队列：开", UIRealtimeTip.StandInHistory.Last());
                Assert.True(RunUntil(() => Queue.Length > 0, 400));
            }
            finally { Host.HostProgram.Press("LeftControl + LeftShift + I"); }
            Assert.False(AutoTechQueueFeature.GetEnable());
            // Once the feature is switched off, the queue holds only the single tech it filled in.
            Assert.Equal(new[] { 2101 }, Queue);   // the frontier group: semi-item techs first
            // Queued by hand in the wrong order; the reorder keeps them and sorts them.
            GameMain.history.EnqueueTech(1402);
            GameMain.history.EnqueueTech(1101);
            // ReorderAll is expected to return 8. Both hand-queued techs must stay in the queue,
            // with 1101 placed before 1402.
            Assert.Equal(8, AutoTechQueueFeature.ReorderAll());
            int[] q = Queue;
            Assert.Contains(1402, q);
            Assert.True(Array.IndexOf(q, 1101) >= 0 && Array.IndexOf(q, 1101) < Array.IndexOf(q, 1402), string.Join(",", q));
        }

        [Fact]
        public void G2_CancelStopsTheJobBeforeAnyMinerLands()
        {
            Host.HostProgram.Press("LeftControl + LeftShift + T");
            Click("okBtn");
            // The cancel happens in the same frame as the confirm, so it must stop the job before
            // any miner has been placed.
            Click("cancelBtn");   // same frame: the window is still up, the job not yet advanced
            EngineHost.RunFrames(60);
            Assert.Contains(UIRealtimeTip.StandInHistory, t => t.StartsWith("大矿机布局已取消"));
            Assert.Empty(Prebuilds(2316));
        }

        [Fact]
        public void G_RefusesWithNoTypeTickedAndOnAGasGiant()
        {
            int tips0 = UIRealtimeTip.StandInHistory.Count;
            Host.HostProgram.Press("LeftControl + LeftShift + T");
            // noneBtn unticks every row, so the confirm must be refused with a tip and place
            // nothing.
            Click("noneBtn");
            Click("okBtn");
            EngineHost.RunFrames(30);
            Assert.Contains(UIRealtimeTip.StandInHistory.Skip(tips0), t => t.Contains("至少选择一种矿脉类型"));
            Assert.Empty(Prebuilds(2316));
            Click("cancelBtn");

            PlanetData gas = GameMain.galaxy.stars[0].planets[1];
            // A factory is built by hand for the first star's second planet, and that planet is
            // made local. The Factory property then follows this gas planet.
            var gf = new PlanetFactory { planet = gas, planetId = gas.id, index = 1 };
            gf.Init(GameMain.data, gas, 1);
            gas.factory = gf;
            GameMain.data.localPlanet = gas;
            Host.HostProgram.Press("LeftControl + LeftShift + T");
            Assert.Contains("气态行星", GameObject.Find("GMP_FilterWin").transform.Find("viewport/content/empty").GetComponent<Text>().text);
            // On this planet the window shows only its empty message, and has no vein rows at all.
            Assert.Null(GameObject.Find("vt0"));
            Click("cancelBtn");
        }

        [Theory]
        [InlineData("LeftControl + LeftShift + M", "需要降落到行星表面")]
        [InlineData("LeftControl + LeftShift + Y", "请先降落到行星表面")]
        public void BuryAndPenRefuseWhenNotLanded(string combo, string tip)
        {
            GameMain.data.localPlanet = null;
            // With localPlanet set to null, the Factory property would throw, so the first factory
            // is read directly from the game data.
            int entities = Factory0.entityCursor, prebuilds = Factory0.prebuildCursor;
            Host.HostProgram.Press(combo);
            Assert.Contains(UIRealtimeTip.StandInHistory, t => t.Contains(tip));
            Assert.False(Factory0.veinPool[1].buried);
            Assert.Equal(entities, Factory0.entityCursor);
            Assert.Equal(prebuilds, Factory0.prebuildCursor);
        }
        static PlanetFactory Factory0 => GameMain.data.factories[0];

        /// <summary>
        /// Init is run again for every feature, so each one re-checks the loader's plugin list.
        /// </summary>
        static void InitAll()
        {
            var cfg = ToolboxConfig;
            GiantMinerPlacerFeature.Init(cfg); VeinBurierFeature.Init(cfg); AutoFogPenFeature.Init(cfg);
            AutoResearchQueueFeature.Init(cfg); AutoTechQueueFeature.Init(cfg);
        }
        static string State()
        {
            GameObject win = GameObject.Find("GMP_FilterWin");
            // The entity and prebuild cursors, the bury flag, the window's visibility and both
            // queue switches are joined into one string. If the string is equal before and after a
            // press, that press changed none of them.
            return string.Join("|", Factory.entityCursor, Factory.prebuildCursor, Factory.veinPool[1].buried, win != null && win.activeInHierarchy,
                AutoResearchQueueFeature.GetEnable(), AutoTechQueueFeature.GetEnable());
        }

        [Theory]
        [InlineData("DSPGiantMinerPlacer", "LeftControl + LeftShift + T")]
        [InlineData("planetveinburier", "LeftControl + LeftShift + M")]
        [InlineData("valribex.AutoFogPen", "LeftControl + LeftShift + Y")]
        [InlineData("com.valribex.DSPAutoResearchQueue", "LeftControl + LeftShift + H")]
        [InlineData("valribex.DSPAutoTechQueue", "LeftControl + LeftShift + I")]
        public void EachFeatureSleepsWhenTheLoaderListsItsStandalonePlugin(string guid, string combo)
        {
            var infos = BepInEx.Bootstrap.Chainloader.PluginInfos;
            try
            {
                // An empty PluginInfo is registered under the standalone plugin's guid. The
                // finally block removes it and runs Init again so the feature wakes up for later
                // tests.
                infos[guid] = new BepInEx.PluginInfo();
                InitAll();
                string before = State();
                Host.HostProgram.Press(combo);
                Assert.Equal(before, State());
            }
            finally { infos.Remove(guid); InitAll(); }
        }
}
}
