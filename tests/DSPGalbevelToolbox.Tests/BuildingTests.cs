/*
 * Drives each building feature of the toolbox through the host's frames and hotkeys, then reads
 * the game state back to check the effect. A new instance is built for every test and resets the
 * shared host fixture. Most tests turn a feature on by hotkey or by the switches tab, assert, and
 * then turn it back off in a finally block so the next test starts from the same state. The Switch
 * helper and RawCount are shared by several tests. The DeliverySlotsTweaks class at the end gives
 * builder mode's compatibility hook three methods to find by type name.
 */
using System;
using System.Linq;
using DSPBlueprintOffset;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DSPGalbevelToolbox.Tests
{
    /// <summary>Building features B1-B8 of the toolbox, driven from the host's frames.</summary>
    [Collection("host")]
    public class BuildingTests
    {
        /// <summary>
        /// The fixture is shared by every class in the "host" collection, and xUnit runs the tests
        /// in that collection one at a time.
        /// </summary>
        private readonly HostFixture _host;
        public BuildingTests(HostFixture host) { _host = host; _host.Reset(); }

        /// <summary>
        /// These read through GameMain each time they are used, so they follow the player and
        /// planet that Reset sets up.
        /// </summary>
        private static Player P => GameMain.mainPlayer;
        private static PlanetFactory F => GameMain.localPlanet.factory;
        private static RaycastLogic Ray => GameMain.localPlanet.physics.raycastLogic;

        /// <summary>Flips a toolbox switch as the window does: open it on the switches tab, click the toggle, close it.</summary>
        private static void Switch(string name, bool on)
        {
            // The first press opens the window. The matching press at the end closes it again.
            Host.HostProgram.Press("LeftAlt + Alpha5");
            GameObject.Find("TB_Tab0").GetComponent<Button>().onClick.Invoke();
            // A frame runs so the switches tab is drawn before its toggle is looked up by name.
            EngineHost.RunFrame();
            // Unity raises onValueChanged only when the value actually changes, so setting a
            // toggle to the state it already has does nothing.
            GameObject.Find(name).GetComponent<Toggle>().isOn = on;
            Host.HostProgram.Press("LeftAlt + Alpha5");
        }

        /// <summary>
        /// Sums the grid slots directly and skips GetItemCount, so builder mode's reported count
        /// can be checked against what the storage really holds.
        /// </summary>
        private static int RawCount(StorageComponent s, int itemId) => s.grids.Where(g => g.itemId == itemId).Sum(g => g.count);

        [Theory]
        [InlineData(2101, 2101, EBuildCondition.Collide, EBuildCondition.Ok)]                 // box onto a box: collision cleared
        [InlineData(2103, 2103, EBuildCondition.Collide, EBuildCondition.TowerTooClose)]      // station onto a station: spacing re-checked
        public void NoCollideHotkeyClearsCollisionsButKeepsStationSpacing(int handItem, int onProto, EBuildCondition before, EBuildCondition after)
        {
            // The hand holds five of the item and aims at an existing entity of the same kind, so
            // the first preview is built on top of it.
            P.SetHandItems(handItem, 5, 0);
            Ray.AimAt(F.entityPool[HostFixture.Entity(onProto)].pos);
            EngineHost.RunFrames(2);
            Assert.Equal(before, P.controller.actionBuild.activeTool.buildPreviews[0].condition);
            // Alt+W toggles the mode on and off, so the finally block presses it a second time to
            // undo it even when an assert fails.
            try
            {
                Host.HostProgram.Press("LeftAlt + W");
                EngineHost.RunFrames(31);   // the mecha layers follow the switch at most every 0.5 s
                Assert.True(BuildFeatures.NoCollideEnable.Value);
                Assert.Equal(after, P.controller.actionBuild.activeTool.buildPreviews[0].condition);
                // Turning the mode on also makes physics ignore collisions between the mecha's
                // layer and layer 12, and it deactivates the collider pool.
                Assert.True(Physics.GetIgnoreLayerCollision(P.controller.gameObject.layer, 12));
                Assert.False(ColliderPool.instance.gameObject.activeSelf);
                // Only the station case checks the cursor text, because there the spacing rule
                // still blocks the build.
                if (after == EBuildCondition.TowerTooClose)
                    Assert.Equal("物流运输站相隔太近", P.controller.actionBuild.model.cursorText);
            }
            finally { Host.HostProgram.Press("LeftAlt + W"); EngineHost.RunFrames(31); }
            // These asserts run after the second toggle and check that each of the three effects
            // is undone.
            Assert.False(BuildFeatures.NoCollideEnable.Value);
            Assert.False(Physics.GetIgnoreLayerCollision(P.controller.gameObject.layer, 12));
            Assert.True(ColliderPool.instance.gameObject.activeSelf);
        }

        [Fact]
        public void HideHotkeyCyclesBuildingsSortersAndShowAll()
        {
            // The box, the sorter and the belt come from the host's prepared entities. Each one
            // uses its own renderer, so hiding can be seen per kind.
            int box = HostFixture.Entity(2101), sorter = HostFixture.Entity(2011), belt = HostFixture.Entity(2001);
            GPUInstancingManager gpui = GameMain.gpuiManager;
            ObjectRenderer boxR = gpui.GetObjectRenderer(F.entityPool[box].modelIndex);
            ObjectRenderer sorterR = gpui.GetObjectRenderer(F.entityPool[sorter].modelIndex);
            ObjectRenderer beltR = gpui.GetObjectRenderer(F.entityPool[belt].modelIndex);
            Ray.AimAt(F.entityPool[box].pos);
            try
            {
                Host.HostProgram.Press("LeftAlt + A");   // hide buildings
                Assert.Equal(0, BuildFeatures.HideModeIndex());
                // A renderer whose lastRenderFrame is not the current frame was not drawn this
                // frame, so that category is hidden.
                Assert.NotEqual(Time.frameCount, boxR.lastRenderFrame);
                Assert.Equal(Time.frameCount, sorterR.lastRenderFrame);
                Assert.Equal(Time.frameCount, beltR.lastRenderFrame);
                Assert.Equal(Time.frameCount, gpui.vegeRenderer.lastRenderFrame);   // vegetation keeps showing
                // A hidden building must not catch the raycast either, otherwise the build tools
                // would still hit it.
                Assert.NotEqual(box, Ray.castEntityId);
                Host.HostProgram.Press("LeftAlt + A");   // hide sorters too
                Assert.Equal(1, BuildFeatures.HideModeIndex());
                Assert.NotEqual(Time.frameCount, sorterR.lastRenderFrame);
                Assert.Equal(Time.frameCount, beltR.lastRenderFrame);
            }
            finally { Host.HostProgram.Press("LeftAlt + A"); }   // show all
            // The third press wraps the cycle from 0 to 1 to 2, which shows everything again. The
            // box is then drawn and caught by the raycast again.
            Assert.Equal(2, BuildFeatures.HideModeIndex());
            Assert.Equal(Time.frameCount, boxR.lastRenderFrame);
            Assert.Equal(box, Ray.castEntityId);
        }

        [Fact]
        public void ShiftKeepsBeltPreviewsOnTheFirstPreviewsHeight()
        {
            Assert.True(BuildFeatures.BeltKeepHeightEnable.Value);
            int belt = HostFixture.Entity(2001, 5);
            // The belt's radius is raised to 204.2 while its direction is kept. The path that
            // starts from it then has a height to either keep or lose.
            F.entityPool[belt].pos = F.entityPool[belt].pos.normalized * 204.2f;   // a raised belt end
            P.SetHandItems(2001, 50, 0);
            Ray.AimAt(F.entityPool[belt].pos);
            EngineHost.RunFrame();
            // One press and release of the left mouse button starts the belt path at the raised
            // end.
            EngineHost.SetMouseButton(0, true); EngineHost.RunFrame(); EngineHost.SetMouseButton(0, false);
            Ray.AimAt(StandInWorld.SurfacePoint(5f, 8f, 200f));
            EngineHost.RunFrame();
            var bps = P.controller.actionBuild.pathTool.buildPreviews;
            Assert.True(bps.Count > 2);
            // Without Shift the last preview sits more than 1 m lower than the first.
            Assert.True(bps.Last().lpos.magnitude < bps[0].lpos.magnitude - 1f);   // slopes down without Shift
            // Shift is held for one frame only, and the flattening has to take effect in that
            // frame.
            EngineHost.Hold(KeyCode.LeftShift);
            EngineHost.RunFrame();
            EngineHost.Release(KeyCode.LeftShift);
            // Every preview's radius must match the first one's to 3 decimal places.
            Assert.All(bps, bp => Assert.Equal(bps[0].lpos.magnitude, bp.lpos.magnitude, 3));
        }

        [Fact]
        public void CompassHotkeyShowsAndHidesTheMinimapArrow()
        {
            Assert.True(BuildFeatures.CompassEnable.Value);
            EngineHost.RunFrames(61);   // the planet card is looked up again at most once a second
            GameObject compass = GameObject.Find("ugui_compass");
            // Unity's GameObject.Find returns only active objects, so finding the compass already
            // shows that it is visible.
            Assert.True(compass != null && compass.activeInHierarchy);
            Assert.Equal("N", compass.transform.Find("ugui_compass_n").GetComponent<Text>().text);
            try
            {
                Host.HostProgram.Press("LeftAlt + N");
                Assert.False(BuildFeatures.CompassEnable.Value);
                Assert.False(compass.activeInHierarchy);
            }
            finally { Host.HostProgram.Press("LeftAlt + N"); }
            // The object is looked up again by name after the finally block, which proves the
            // toggle made it active again.
            Assert.True(GameObject.Find("ugui_compass").activeInHierarchy);
        }

        [Fact]
        public void StatisticsHotkeyShowsPlanetPowerOverlay()
        {
            // The starting state is saved so the finally block presses the hotkey only when the
            // state really changed, and the test leaves the setting as it found it.
            bool was = BuildFeatures.PowerDisplayEnable.Value;
            try
            {
                if (!was) Host.HostProgram.Press("LeftAlt + M");
                EngineHost.RunFrames(61);   // the planet card is looked up again at most once a second
                GameObject root = GameObject.Find("ugui_power");
                Assert.True(root != null && root.activeInHierarchy);
                string gen = root.GetComponentsInChildren<Text>().Select(t => t.text).FirstOrDefault(s => s.Contains("发电"));
                Assert.NotNull(gen);
                // The generation figure must start with a digit from 1 to 9, so an output of zero
                // fails the test.
                Assert.Matches("发电 [1-9]", gen);   // the wind turbine's output
                root.transform.Find("scopeBtn").GetComponent<Button>().onClick.Invoke();   // scope dropdown: pick the whole cluster
                EngineHost.RunFrame();
                // Item 0 of the scope popup sets the statistics window's astro filter to -1.
                root.transform.Find("scopePopup/item0").GetComponent<Button>().onClick.Invoke();
                Assert.Equal(-1, UIRoot.instance.uiGame.statWindow.astroFilter);
                Host.HostProgram.Press("LeftAlt + M");
                Assert.False(BuildFeatures.PowerDisplayEnable.Value);
                Assert.False(root.activeInHierarchy);
            }
            finally { if (BuildFeatures.PowerDisplayEnable.Value != was) Host.HostProgram.Press("LeftAlt + M"); }
        }

        [Fact]
        public void BeltCutterCutsTheHoveredBeltFromTheNextOne()
        {
            int e = HostFixture.Entity(2001, 2);
            int b = F.entityPool[e].beltId;
            // The hovered belt is the third prepared belt. Its outputId is the belt it currently
            // feeds, and it must exist before the cut.
            int next = F.cargoTraffic.beltPool[b].outputId;
            Assert.True(next > 0);
            Ray.AimAt(F.entityPool[e].pos);
            bool was = BuildFeatures.BeltCutEnable.Value;
            try
            {
                // The first press happens with the switch off, and the link must survive it. This
                // shows the hotkey is gated by the switch.
                Switch("TB_Sw_BeltCut", false);
                Host.HostProgram.Press("LeftAlt + X");   // switched off: nothing is cut
                Assert.Equal(next, F.cargoTraffic.beltPool[b].outputId);
                Switch("TB_Sw_BeltCut", true);
                Host.HostProgram.Press("LeftAlt + X");
            }
            finally { Switch("TB_Sw_BeltCut", was); }
            // The cut remains after the switch is restored, because restoring the switch does not
            // relink belts.
            Assert.Equal(0, F.cargoTraffic.beltPool[b].outputId);
            // The next belt keeps its own id, so only the link was removed and the belt itself is
            // still there.
            Assert.Equal(next, F.cargoTraffic.beltPool[next].id);
            int nextE = F.cargoTraffic.beltPool[next].entityId;
            // All 16 connection slots of the cut belt's entity are read, and none of them may
            // still point at the next belt's entity.
            for (int s = 0; s < 16; s++)
            {
                F.ReadObjectConn(e, s, out bool _, out int other, out int _);
                Assert.NotEqual(nextE, other);
            }
        }

        [Fact]
        public void BuilderModeBuildsWithoutTakingFromThePackage()
        {
            int before = RawCount(P.package, 2101);
            // The tip history length is taken before the switch, so only tips raised by switching
            // on are counted.
            int tips = UIRealtimeTip.StandInHistory.Count;
            try
            {
                Switch("TB_Sw_BuilderMode", true);
                // Exactly one new tip must name the mode.
                Assert.Single(UIRealtimeTip.StandInHistory.Skip(tips), t => t.Contains("建造师模式"));
                Assert.Equal(888, P.package.GetItemCount(2101));
                Assert.Equal("888", UIRoot.instance.uiGame.buildMenu.childNumTexts[0].text);
                P.SetHandItems(2101, 1, 0);
                Ray.AimAt(StandInWorld.SurfacePoint(3f, 2f, 200f));
                EngineHost.RunFrame();
                // prebuildCursor grows by one for each prebuild placed, so the click must add
                // exactly one.
                int prebuilds = F.prebuildCursor;
                EngineHost.SetMouseButton(0, true); EngineHost.RunFrame(); EngineHost.SetMouseButton(0, false);
                EngineHost.RunFrame();
                Assert.Equal(prebuilds + 1, F.prebuildCursor);
                // The hand count stays at 1 and the raw package count is unchanged, so the
                // building was placed without using up the held or stored items.
                Assert.Equal(1, P.inhandItemCount);
                Assert.Equal(before, RawCount(P.package, 2101));
            }
            finally { Switch("TB_Sw_BuilderMode", false); }
        }

        [Theory]
        [InlineData(true, 888)]     // the player's package reports 888 and gives without taking
        [InlineData(false, 20)]     // any other storage keeps its real count
        public void BuilderModeCountsOnlyThePlayersPackage(bool package, int expected)
        {
            // The package case uses the player's package with item 2101. The other case uses the
            // storage of the prepared 2101 entity with item 1101.
            StorageComponent s = package ? P.package : F.factoryStorage.storagePool[F.entityPool[HostFixture.Entity(2101)].storageId];
            int item = package ? 2101 : 1101;
            int raw = RawCount(s, item);
            try
            {
                Switch("TB_Sw_BuilderMode", true);
                Assert.Equal(expected, s.GetItemCount(item));
                // The DeliverySlotsTweaks method sums the grids raw, yet it must also report 888
                // for the package. This means builder mode hooks that method as well.
                Assert.Equal(expected, DeliverySlotsTweaks.DeliveryPackagePatch.GetItemCount(s, item));
                int inc;
                // TakeItem reports 5 taken in both cases. Only the raw sum shows that the package
                // gave them without losing any.
                Assert.Equal(5, s.TakeItem(item, 5, out inc));
                Assert.Equal(package ? raw : raw - 5, RawCount(s, item));
                if (package) Assert.Equal(888, P.packageUtility.GetPackageItemCount(item));
            }
            finally { Switch("TB_Sw_BuilderMode", false); }
            // The log line must report three hooked methods, which matches the three methods that
            // DeliveryPackagePatch declares.
            Assert.Contains(BepInEx.Logging.Logger.Snapshot(), l => l.Contains("检测到 DeliverySlotsTweaks") && l.Contains("（3 个）"));
        }

        [Fact]
        public void CosmicMessagesAreFoundReadyShownAndCollected()
        {
            DoodadManager dm = GameMain.gameScenario.doodadManager;
            EngineHost.RunFrame();
            // Message 0 is skipped, and every later message must be marked found after a single
            // frame.
            Assert.All(dm.messages.Skip(1), m => Assert.True(dm.IsDoodadObjFounded(m)));
            Assert.True(dm.messages[3].decorationReadyTick <= GameMain.gameTick);
            // Message 3 is ready and found but not yet collected, so it shows on the starmap
            // before the collect button is pressed.
            Assert.True(dm.IsDoodadObjVisibleInStarmap(dm.messages[3]));   // found, not read
            Host.HostProgram.Press("LeftAlt + Alpha5");
            GameObject.Find("TB_Act_CollectDecorations").GetComponent<Button>().onClick.Invoke();
            Host.HostProgram.Press("LeftAlt + Alpha5");
            // The collect button, clicked while the window is open, must mark every message after
            // index 0 as collected.
            Assert.All(dm.messages.Skip(1), m => Assert.True(m.decorationCollected));
            try
            {
                Switch("TB_Sw_MsgStarmap", false);
                // With the switch off, message 3 is hidden but message 2 stays visible. The switch
                // therefore does not simply hide every message.
                Assert.False(dm.IsDoodadObjVisibleInStarmap(dm.messages[3]));
                Assert.True(dm.IsDoodadObjVisibleInStarmap(dm.messages[2]));
            }
            finally { Switch("TB_Sw_MsgStarmap", true); }
        }
    }
}

namespace DeliverySlotsTweaks
{
    using System.Linq;

    /// <summary>Stands for the other mod's package patch: the builder-mode compatibility hook looks this type up by name.</summary>
    public static class DeliveryPackagePatch
    {
        /// <summary>
        /// NoInlining keeps each method a separate call, so a patch placed on it by builder mode is
        /// not bypassed by inlining.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int GetItemCount(StorageComponent storage, int itemId) => storage.grids.Where(g => g.itemId == itemId).Sum(g => g.count);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int TakeItem(StorageComponent storage, int itemId, int count, out int inc) => storage.TakeItem(itemId, count, out inc);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void TakeTailItems(StorageComponent storage, ref int itemId, ref int count, out int inc, bool useBan) { inc = 0; int i = 0; storage.TakeTailItems(ref itemId, ref count, ref i, useBan); inc = i; }
    }
}
