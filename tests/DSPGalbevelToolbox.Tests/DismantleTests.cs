using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using DSPBlueprintOffset;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DSPGalbevelToolbox.Tests
{
    /// <summary>Filtered batch dismantle (D1, D2) and the planet x-ray with its underground cleanup (D3, D4).</summary>
    [Collection("host")]
    public class DismantleTests : System.IDisposable
    {
        private readonly HostFixture _host;
        public DismantleTests(HostFixture host) { _host = host; Dispose(); }

        /// <summary>Drops the filter window (its open state sets the input flags every frame), turns x-ray off, reloads the world.</summary>
        public void Dispose()
        {
            FilterWindow.Shutdown();
            // The same hotkey toggles x-ray, so it is pressed only while x-ray is on; an
            // unconditional press would leave x-ray on for the next test.
            if (HideSurfaceFeature.XrayOn) Host.HostProgram.Press("LeftControl + LeftShift + X");
            _host.Reset();
        }

        private static PlanetFactory Factory => GameMain.localPlanet.factory;
        private static int Count(int itemId) => GameMain.mainPlayer.package.GetItemCount(itemId);
        private static int LiveEntities(int protoId = 0)
        {
            PlanetFactory f = Factory;
            int n = 0;
            // A slot counts as live only when its id equals its index. Slot 0 is skipped, and a
            // protoId of 0 means any type.
            for (int i = 1; i < f.entityCursor; i++) if (f.entityPool[i].id == i && (protoId == 0 || f.entityPool[i].protoId == protoId)) n++;
            return n;
        }
        private static Transform Window => GameObject.Find("FD_Window").transform;
        /// <summary>
        /// The handler is invoked directly instead of simulating a pointer, and one frame is run
        /// before the caller inspects the window.
        /// </summary>
        private static void Click(string path) { Window.Find(path).GetComponent<Button>().onClick.Invoke(); EngineHost.RunFrame(); }
        private static string Text(string name) => Window.Find(name).GetComponent<Text>().text;

        /// <summary>Enters dismantle mode, clicks the filter button and waits for the pool-thread scan to fill the list.</summary>
        private static void OpenFilterWindow()
        {
            UIRoot.instance.uiGame.buildMenu.isDismantleMode = true;
            // Two frames let the build menu react to dismantle mode, so the filter button exists
            // before it is looked up.
            EngineHost.RunFrames(2);
            GameObject.Find("FD_FilterButton").GetComponent<Button>().onClick.Invoke();
            // The list fills from a background scan, so this polls up to 200 times, with a short
            // sleep and a frame each time, until rows appear. If none appear it simply falls
            // through and the caller's asserts fail.
            for (int i = 0; i < 200 && Window.Find("viewport/content").childCount == 0; i++)
            { System.Threading.Thread.Sleep(2); EngineHost.RunFrame(); }
        }

        private static void RunUntilIdle()
        {
            // Pumps at most 100 frames while a job is busy and then asserts it finished, so a
            // stuck job fails here instead of in the later count checks.
            for (int i = 0; i < 100 && FilterWindow.IsBusy; i++) EngineHost.RunFrame();
            Assert.False(FilterWindow.IsBusy);
        }

        [Fact]
        public void D1_FilterButtonInDismantleModeOpensTypeListWithCountsSearchAndSelection()
        {
            UIBuildMenu menu = UIRoot.instance.uiGame.buildMenu;
            EngineHost.RunFrames(2);
            // Outside dismantle mode the filter button must not exist yet.
            Assert.Null(GameObject.Find("FD_FilterButton"));
            OpenFilterWindow();
            var btn = (RectTransform)GameObject.Find("FD_FilterButton").transform;
            Assert.Equal(menu.uxGroup.transform, btn.parent);
            // The filter button sits in the same group, 52 units to the left of the
            // single-dismantle button.
            Assert.Equal(((RectTransform)menu.uxSingleButton.transform).anchoredPosition + new Vector2(-52f, 0f), btn.anchoredPosition);

            // Expected rows come from every pool slot with a positive protoId, counted per type.
            // Unlike LiveEntities, this count does not require the id to equal the index.
            var expected = new Dictionary<int, int>();
            for (int i = 1; i < Factory.entityCursor; i++)
                if (Factory.entityPool[i].protoId > 0) { expected.TryGetValue(Factory.entityPool[i].protoId, out int c); expected[Factory.entityPool[i].protoId] = c + 1; }
            Transform content = Window.Find("viewport/content");
            // Both sides are sorted by name, so the window's display order does not matter here.
            Assert.Equal(expected.Keys.Select(k => "row_" + k).OrderBy(s => s), Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).name).OrderBy(s => s));
            // The summary must start with the number of types and the sum of their counts.
            Assert.StartsWith("共 " + expected.Count + " 类 · " + expected.Values.Sum() + " 个", Text("summary"));

            Click("viewport/content/row_2001");
            // Selecting the belt type 2001 reports one type with 6 hits, the same six belts that
            // the D2 test refunds.
            Assert.Contains("已选 1 类（命中 6）", Text("summary"));
            Window.Find("search").GetComponent<InputField>().text = "2101";
            EngineHost.RunFrames(30);
            // The search leaves only the box row visible, yet the earlier belt selection survives
            // the filter, so the summary still reports one selected type.
            Assert.Equal(new[] { "row_2101" }, Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).name));
            Assert.Contains("已选 1 类", Text("summary"));

            // Leaving dismantle mode must remove the button again.
            menu.isDismantleMode = false;
            EngineHost.RunFrames(2);
            Assert.Null(GameObject.Find("FD_FilterButton"));
        }

        private static int[] IdsOf(params int[] protoIds)
        {
            PlanetFactory f = Factory;
            // Returns live ids of the given types in descending order, which is the order the job
            // is expected to remove them within one phase.
            return Enumerable.Range(1, f.entityCursor - 1).Where(i => f.entityPool[i].id == i && protoIds.Contains(f.entityPool[i].protoId)).Reverse().ToArray();
        }

        [Fact]
        public void D2_DismantleSelectedTypesInPhaseOrderRefundsContentsCargoAndStationStockIntoThePackage()
        {
            OpenFilterWindow();
            int before1001 = Count(1001), before1002 = Count(1002), before1101 = Count(1101), beforeBox = Count(2101), beforeBelt = Count(2001), beforeSorter = Count(2011);
            // Entities of every other type must survive the job.
            int others = LiveEntities() - IdsOf(2101, 2001, 2103, 2011).Length;
            // Highest id first within each phase: plain buildings, then storage-type ones, then belts.
            int[] order = IdsOf(2011).Concat(IdsOf(2101, 2103)).Concat(IdsOf(2001)).ToArray();
            foreach (int pid in new[] { 2101, 2001, 2103, 2011 }) Click("viewport/content/row_" + pid);
            Click("btnDemolish");
            RunUntilIdle();

            Assert.Equal(others, LiveEntities());
            // entityRecycle is private, so it is read through reflection. The test expects its
            // first entries to equal the phase order built above, which checks the order of
            // removal.
            var recycle = (int[])typeof(PlanetFactory).GetField("entityRecycle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Factory);
            Assert.Equal(order, recycle.Take(order.Length));
            Assert.Equal(before1001 + 35 + 7 + 100, Count(1001));   // box, belt cargo, station stock
            Assert.Equal(before1002 + 1 + 50, Count(1002));
            Assert.Equal(before1101 + 20 + 3 + 1, Count(1101));      // box, belt cargo, sorter's hand
            Assert.Equal(beforeBox + 1, Count(2101));
            Assert.Equal(beforeBelt + 6, Count(2001));
            Assert.Equal(beforeSorter + 2, Count(2011));
            // 10 is 1 box + 6 belts + 2 sorters + 1 station, the live count of the four selected
            // types.
            Assert.Contains(BepInEx.Logging.Logger.Snapshot(), l => l.Contains("批量拆除完成：10/10，返还"));
            // The result line stays in the window, also after the rescan that follows the job.
            Assert.StartsWith("完成：拆除 10 个建筑，返还", Text("progress"));
            // Waits up to 200 polls for the rescan to drop the box row, then checks that the
            // rescan did not overwrite the result text.
            for (int i = 0; i < 200 && Window.Find("viewport/content/row_2101") != null; i++) { System.Threading.Thread.Sleep(2); EngineHost.RunFrame(); }
            Assert.Null(Window.Find("viewport/content/row_2101"));
            Assert.StartsWith("完成：拆除 10 个建筑，返还", Text("progress"));
        }

        [Fact]
        public void D2_SelectAllDismantlesTheWholePlanet()
        {
            OpenFilterWindow();
            int live = LiveEntities();
            // Select-all covers every type, so the planet ends with no live entities and the log
            // reports live/live.
            Click("btnAll");
            Click("btnDemolish");
            RunUntilIdle();
            Assert.Equal(0, LiveEntities());
            Assert.Contains(BepInEx.Logging.Logger.Snapshot(), l => l.Contains("全拆完成：" + live + "/" + live));
        }

        [Fact]
        public void D2_RefusesWithNothingSelectedOrNoFactory()
        {
            OpenFilterWindow();
            int live = LiveEntities();
            // With nothing selected, the click starts no job and removes nothing.
            Click("btnDemolish");
            Assert.False(FilterWindow.IsBusy);
            Assert.Equal(live, LiveEntities());

            Click("viewport/content/row_2101");
            PlanetFactory f = Factory;
            // Clearing the factory while a type is selected checks the second refusal path. The
            // finally block restores it so that Dispose and later tests see the factory again.
            GameMain.localPlanet.factory = null;
            try
            {
                Click("btnDemolish");
                Assert.False(FilterWindow.IsBusy);
                Assert.Equal("当前星球没有可拆除的建筑。", Text("progress"));
            }
            finally { GameMain.localPlanet.factory = f; }
            Assert.Equal(live, LiveEntities());
        }

        [Theory]
        [InlineData(100)]
        [InlineData(5000)]   // parallel buckets
        public void ScanCountsPerTypeAndCollectsTargetsHighestIdFirst(int cursor)
        {
            // The pool ids are left at 0, so these results show that the scan and target
            // collection go by protoId alone. entityCursor is set 12 slots past the pool's length.
            var f = new PlanetFactory { entityPool = new EntityData[cursor + 8], entityCursor = cursor + 20 };
            f.entityPool[0].protoId = 2001;   // slot 0 is never scanned
            // Every third slot stays empty, and the rest alternate between 2001 and 2002 by i % 3.
            // For cursor 100, slots 1 to 99 give 33 of each.
            for (int i = 1; i < cursor; i++) f.entityPool[i].protoId = (short)(i % 3 == 0 ? 0 : 2000 + i % 3);
            f.entityPool[cursor + 5].protoId = 2103;   // the cursor past the pool end is clamped to it
            Dictionary<int, int> counts = DemolishEngine.ScanCounts(f, true);
            int ones = Enumerable.Range(1, cursor - 1).Count(i => i % 3 == 1), twos = Enumerable.Range(1, cursor - 1).Count(i => i % 3 == 2);
            Assert.Equal(new Dictionary<int, int> { [2001] = ones, [2002] = twos, [2103] = 1 }, counts);

            List<int> targets = DemolishEngine.CollectTargets(f, new HashSet<int> { 2002, 2103 }, true);
            // Targets come highest id first: the 2103 at cursor+5 leads, followed by the 2002
            // slots in descending order.
            Assert.Equal(new[] { cursor + 5 }.Concat(Enumerable.Range(1, cursor - 1).Where(i => i % 3 == 2).Reverse()), targets);
            Assert.Empty(DemolishEngine.CollectTargets(f, new HashSet<int>(), true));
        }

        [Fact]
        public void RefundAggregatorSumsPerItemFlushesOncePerItemAndCountsWhatIsLost()
        {
            var agg = new FdRefundAggregator();
            agg.Add(1001, 3, 2);
            agg.Add(1001, 4, 0);
            agg.Add(1002, -5, -1);   // clamped to nothing
            agg.Add(0, 9);           // dropped
            // Only the two adds for 1001 contribute to the total, 3 + 4 = 7; the third argument
            // does not enter TotalValue.
            Assert.Equal(7, agg.TotalValue);
            Assert.Equal(2, agg.TypesTouched);
            int before = Count(1001);
            // The flush adds the 7 units of 1001 to the player's package and leaves nothing
            // pending.
            Assert.True(agg.Flush(GameMain.mainPlayer));
            Assert.Equal(before + 7, Count(1001));
            Assert.False(agg.HasPending);

            agg.Add(1001, 1000000);   // more than the package holds
            Assert.True(agg.Flush(GameMain.mainPlayer));
            // Part of the million fits into the package and the rest is counted as lost, so
            // LostValue lies strictly between 0 and the amount added.
            Assert.True(agg.LostValue > 0 && agg.LostValue < 1000000);
            long lost = agg.LostValue;
            agg.Add(1002, 5);
            // Flushing to no player fails and adds the whole pending 5 to LostValue. TotalValue
            // keeps counting everything added: 7 + 1000000 + 5.
            Assert.False(agg.Flush(null));
            Assert.Equal(lost + 5, agg.LostValue);
            Assert.Equal(1000007 + 5, agg.TotalValue);
        }

        [Fact]
        public void D3_XrayHidesSurfaceReformAndOceanOnEveryPlanetAndLengthensThePickRay()
        {
            PlanetData[] planets = GameMain.data.galaxy.stars[0].planets;
            int box = HostFixture.Entity(2101);
            RaycastLogic ray = GameMain.localPlanet.physics.raycastLogic;
            // This is the outward direction at the box, used to aim the pick ray straight down
            // from 1000 units above it.
            Vector3 up = Factory.entityPool[box].pos.normalized;

            Host.HostProgram.Press("LeftControl + LeftShift + X");
            foreach (PlanetData p in planets)
            {
                // With default settings, x-ray hides the surface, reform and ocean renderers on
                // every planet of the first star, while atmosphere, clouds and surface colliders
                // stay on.
                PlanetSimulator sim = p.gameObject.GetComponent<PlanetSimulator>();
                Assert.All(sim.surfaceRenderer, r => Assert.False(r.enabled));
                Assert.False(sim.reformRenderer.enabled);
                Assert.False(sim.oceanCollider.GetComponent<Renderer>().enabled);
                Assert.True(sim.atmoTrans1.GetComponent<Renderer>().enabled);
                Assert.True(sim.cloudSimulator.gameObject.activeSelf);
                Assert.All(sim.surfaceCollider, c => Assert.True(c.enabled));
            }
            // A ray starting 1000 units out must still reach and pick the box.
            ray.rayOrigin = Factory.entityPool[box].pos + up * 1000f;
            ray.rayDir = -up;
            ray.rayValid = true;
            EngineHost.RunFrame();
            Assert.Equal(box, ray.castEntityId);

            Host.HostProgram.Press("LeftControl + LeftShift + X");
            foreach (PlanetData p in planets)
            {
                PlanetSimulator sim = p.gameObject.GetComponent<PlanetSimulator>();
                Assert.All(sim.surfaceRenderer, r => Assert.True(r.enabled));
                Assert.True(sim.reformRenderer.enabled);
                // The ocean renderer comes back only on planets that have an ocean material.
                Assert.Equal(p.oceanMaterial != null, sim.oceanCollider.GetComponent<Renderer>().enabled);
            }
            // With x-ray off, the same long ray no longer picks anything.
            Assert.False(ray.castSucceed);
            ray.ClearAim();
        }

        [Fact]
        public void D3_SettingsAlsoHideAtmosphereCloudsAndColliders()
        {
            // All three options are set before the hotkey is pressed and reset in finally, so
            // later tests get the default x-ray.
            HideSurfaceFeature.HideAtmosphere.Value = HideSurfaceFeature.HideClouds.Value = HideSurfaceFeature.DisableColliders.Value = true;
            try
            {
                PlanetSimulator sim = GameMain.localPlanet.gameObject.GetComponent<PlanetSimulator>();
                Host.HostProgram.Press("LeftControl + LeftShift + X");
                Assert.False(sim.atmoTrans1.GetComponent<Renderer>().enabled);
                Assert.False(sim.cloudSimulator.gameObject.activeSelf);
                Assert.All(sim.surfaceCollider, c => Assert.False(c.enabled));
                Host.HostProgram.Press("LeftControl + LeftShift + X");
                Assert.True(sim.atmoTrans1.GetComponent<Renderer>().enabled);
                Assert.True(sim.cloudSimulator.gameObject.activeSelf);
                Assert.All(sim.surfaceCollider, c => Assert.True(c.enabled));
            }
            finally { HideSurfaceFeature.HideAtmosphere.Value = HideSurfaceFeature.HideClouds.Value = HideSurfaceFeature.DisableColliders.Value = false; }
        }

        private static void CleanClick()
        {
            // Holds Alt+Y for a frame, then presses and releases the left mouse button over the
            // next frames. ReleaseAll drops the held keys before the last frame.
            EngineHost.Hold(KeyCode.LeftAlt);
            EngineHost.Hold(KeyCode.Y);
            EngineHost.RunFrame();
            EngineHost.SetMouseButton(0, true);
            EngineHost.RunFrame();
            EngineHost.SetMouseButton(0, false);
            EngineHost.ReleaseAll();
            EngineHost.RunFrame();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]   // 删除时返还物品: the station comes back to the package once
        public void D4_UndergroundCleanupAsksThenRemovesBuriedBuildings(bool returnItems)
        {
            HideSurfaceFeature.ReturnItems.Value = returnItems;
            int before = Count(2103);
            int station = HostFixture.Entity(2103);
            // Adds a raise of 4 at the station's direction, which is deeper than the 2.8 threshold
            // in the depth test, so the station counts as buried.
            GameMain.localPlanet.data.modifications.Add(new KeyValuePair<Vector3, float>(Factory.entityPool[station].pos.normalized, 4f));
            int live = LiveEntities();
            Host.HostProgram.Press("LeftControl + LeftShift + X");
            CleanClick();
            UIMessageBox box = UIMessageBox.StandInLast;
            Assert.NotNull(box);
            Assert.Contains("共 1 个建筑", box.message);
            // Nothing may be removed before the box is answered.
            Assert.Equal(live, LiveEntities());
            // Button 0 confirms the removal. ReturnItems is reset straight away so the next test
            // starts from the default.
            box.Press(0);
            HideSurfaceFeature.ReturnItems.Value = false;
            Assert.Equal(0, Factory.entityPool[station].id);
            Assert.Equal(live - 1, LiveEntities());
            // The package gains one station only when item return is on.
            Assert.Equal(before + (returnItems ? 1 : 0), Count(2103));
        }

        [Theory]
        [InlineData(0f, false)]     // nothing underground: refused with a tip
        [InlineData(2.7f, false)]   // -2.1 layers = 2.8 m: not deep enough
        [InlineData(2.9f, true)]
        public void D4_DepthRuleCountsOnlyBuildingsDeeperThanTheLayers(float raise, bool found)
        {
            int station = HostFixture.Entity(2103);
            // The raise values bracket the 2.8 threshold: 2.7 is too shallow and 2.9 counts.
            GameMain.localPlanet.data.modifications.Add(new KeyValuePair<Vector3, float>(Factory.entityPool[station].pos.normalized, raise));
            Host.HostProgram.Press("LeftControl + LeftShift + X");
            // Records the tip history length first, so only tips from this click are searched.
            int tips = UIRealtimeTip.StandInHistory.Count;
            CleanClick();
            Assert.Equal(found, UIMessageBox.StandInLast != null);
            if (!found) Assert.Contains(UIRealtimeTip.StandInHistory.Skip(tips), t => t.Contains("未发现地面以下的建筑"));
            // When a box appears, button 1 is pressed, and in every case the station must still
            // exist afterward.
            if (found) UIMessageBox.StandInLast.Press(1);
            Assert.NotEqual(0, Factory.entityPool[station].id);
        }

        [Theory]
        [InlineData("com.lantu.filterdemolish")]
        [InlineData("dsphidesurface")]
        public void FeaturesSleepWhenTheirStandaloneModIsLoaded(string guid)
        {
            var cfg = Chainloader.PluginInfos["DSPGalbevelToolbox"].Instance.Config;
            // An empty PluginInfo under the standalone mod's GUID makes the matching Init put that
            // feature to sleep, while the other feature stays awake.
            Chainloader.PluginInfos[guid] = new BepInEx.PluginInfo();
            try
            {
                FilterDemolishFeature.Init(cfg);
                HideSurfaceFeature.Init(cfg);
                Assert.Equal(guid == "com.lantu.filterdemolish", FilterDemolishFeature.Asleep);
                Assert.Equal(guid == "dsphidesurface", HideSurfaceFeature.Asleep);
                Host.HostProgram.Press("LeftControl + LeftShift + X");
                // A sleeping x-ray ignores its hotkey; an awake one is switched off again on the
                // next line.
                Assert.Equal(guid != "dsphidesurface", HideSurfaceFeature.XrayOn);
                if (HideSurfaceFeature.XrayOn) Host.HostProgram.Press("LeftControl + LeftShift + X");
                OpenFilterWindow();   // asleep: the window's tick never collects the scan
                Assert.Equal(guid != "com.lantu.filterdemolish", Window.Find("viewport/content").childCount > 0);
            }
            finally
            {
                // Removing the fake entry and re-running both Init calls wakes both features for
                // later tests, which the final assert checks.
                Chainloader.PluginInfos.Remove(guid);
                FilterDemolishFeature.Init(cfg);
                HideSurfaceFeature.Init(cfg);
            }
            Assert.False(FilterDemolishFeature.Asleep || HideSurfaceFeature.Asleep);
        }
    }
}
