/*
 * Drives each belt and blueprint feature end to end through the shared host: the tests aim the
 * planet raycast, set the hand item or hold keys, run engine frames, then read the factory pools,
 * the player package, window objects and tip history. Every test starts from the host's reset
 * state, so hand items, windows and hotkey toggles carry over between steps only inside one test.
 * Helpers turn a click, a typed field or a button press into engine input followed by frames,
 * because most features react only when a frame runs. Several tests close windows, tools or
 * toggles at their end, or in a finally block, so the reset does not have to undo them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DSPGalbevelToolbox.Tests
{
    /// <summary>Belt and blueprint jobs P1-P7, each driven from its hotkey, click or the game's own call.</summary>
    [Collection("host")]
    public class BeltBlueprintTests
    {
        /// <summary>
        /// The host is shared by every class in the "host" collection, which xUnit runs one at a
        /// time. The constructor resets it and empties the recorded tips, so assertions on tip text
        /// see only what the current test produced.
        /// </summary>
        private readonly HostFixture _host;
        public BeltBlueprintTests(HostFixture host) { _host = host; _host.Reset(); UIRealtimeTip.StandInHistory.Clear(); }

        /// <summary>
        /// These three are read fresh on each access rather than cached, so they follow whatever
        /// planet and player the latest reset left in place.
        /// </summary>
        static PlanetFactory Factory => GameMain.localPlanet.factory;
        static Player Me => GameMain.mainPlayer;
        static RaycastLogic Ray => GameMain.localPlanet.physics.raycastLogic;

        /// <summary>
        /// Returns live belt entities in pool-index order, so the first element has the lowest
        /// index and the last element the highest. Slot 0 is skipped, and a slot counts as live
        /// only when its stored id equals its index.
        /// </summary>
        static List<int> BeltEntities()
        {
            var f = Factory; var l = new List<int>();
            for (int i = 1; i < f.entityCursor; i++) if (f.entityPool[i].id == i && f.entityPool[i].beltId > 0) l.Add(i);
            return l;
        }

        /// <summary>
        /// Counts live entities with the same id-equals-index rule, so tests can check that nothing
        /// was built.
        /// </summary>
        static int Entities() { var f = Factory; int n = 0; for (int i = 1; i < f.entityCursor; i++) if (f.entityPool[i].id == i) n++; return n; }

        /// <summary>
        /// The button goes down in one frame and up in the next, with the modifiers still held
        /// during the first frame. Features that read a click together with its modifier keys
        /// therefore see both in the same frame.
        /// </summary>
        static void Click(params KeyCode[] held)
        {
            foreach (var k in held) EngineHost.Hold(k);
            EngineHost.SetMouseButton(0, true);
            EngineHost.RunFrame();
            EngineHost.SetMouseButton(0, false);
            foreach (var k in held) EngineHost.Release(k);
            EngineHost.RunFrame();
        }

        /// <summary>
        /// Returns null when the window is missing or inactive, so Assert.Null means the window is
        /// closed.
        /// </summary>
        static Transform Win(string name) { var go = GameObject.Find(name); return go != null && go.activeInHierarchy ? go.transform : null; }
        /// <summary>
        /// Only sets the field text and runs no frame; the value is read when the window's button
        /// handler runs.
        /// </summary>
        static void Type(Transform win, string field, string text) { win.Find(field).GetComponent<InputField>().text = text; }
        /// <summary>
        /// Invokes the button handler directly and then runs one frame, so any closing or building
        /// done by the handler is visible afterwards.
        /// </summary>
        static void Press(Transform win, string button) { win.Find(button).GetComponent<Button>().onClick.Invoke(); EngineHost.RunFrame(); }

        static void HoldBelt()
        {
            // The frame afterwards lets the build controller switch to the belt path tool for the
            // held item.
            Me.SetHandItems(2001, 50, 0);
            EngineHost.RunFrame();
        }

        // ---------------- P1 ----------------
        [Fact]
        public void P1_ShiftCtrlClickOnLastBeltGrabsUpstreamCargoAndSorterHand()
        {
            List<int> belts = BeltEntities();
            // Package counts are taken before the click so the assertions check gains, not totals.
            int iron = Me.package.GetItemCount(1001), ingot = Me.package.GetItemCount(1101), copper = Me.package.GetItemCount(1002);
            Ray.AimAtEntity(belts[belts.Count - 1]);
            EngineHost.RunFrame();
            // Both modifiers plus a click with an empty hand on the last belt by index is the case
            // that collects cargo.
            Click(KeyCode.LeftShift, KeyCode.LeftControl);
            Assert.Equal(iron + 7, Me.package.GetItemCount(1001));
            Assert.Equal(copper + 1, Me.package.GetItemCount(1002));
            // Afterwards, no live sorter may still hold anything, so every hand that fed the belt
            // chain was emptied.
            Assert.Equal(ingot + 3 + 1, Me.package.GetItemCount(1101));   // 3 on the belt, 1 in sorter B's hand
            Assert.DoesNotContain(Factory.factorySystem.inserterPool, c => c.id > 0 && c.itemCount > 0);
        }

        // A sorter slot the game hands to a new sorter leaves every cursor as it was; the next click still finds its cargo.
        [Fact]
        public void P1_SorterSlotReusedForAnotherBeltIsFoundOnTheNextClick()
        {
            List<int> belts = BeltEntities();
            int last = belts[belts.Count - 1];
            Ray.AimAtEntity(last);
            EngineHost.RunFrame();
            Click(KeyCode.LeftShift, KeyCode.LeftControl);
            InserterComponent[] pool = Factory.factorySystem.inserterPool;
            // Picks the first live sorter whose insert target is not the first belt, then points
            // it at the last belt carrying 2 of item 1002.
            int k = System.Array.FindIndex(pool, c => c.id > 0 && c.insertTarget != belts[0]);
            pool[k].insertTarget = last; pool[k].itemId = 1002; pool[k].itemCount = 2; pool[k].stackCount = 2;
            int copper = Me.package.GetItemCount(1002);
            Click(KeyCode.LeftShift, KeyCode.LeftControl);
            Assert.Equal(copper + 2, Me.package.GetItemCount(1002));
            // The sorter's own count must drop to zero; gaining items in the package alone would
            // not show which source paid.
            Assert.Equal(0, pool[k].itemCount);
        }

        [Fact]
        public void P1_ClickWithoutModifiersOrWithItemInHandTakesNothing()
        {
            List<int> belts = BeltEntities();
            int iron = Me.package.GetItemCount(1001);
            Ray.AimAtEntity(belts[1]);
            EngineHost.RunFrame();
            // A Shift-only click, and then a full-modifier click with something in hand, must both
            // leave the package unchanged.
            Click(KeyCode.LeftShift);
            Me.SetHandItems(1101, 1, 0);
            Click(KeyCode.LeftShift, KeyCode.LeftControl);
            Assert.Equal(iron, Me.package.GetItemCount(1001));
        }

        // ---------------- P2 ----------------
        [Fact]
        public void P2_TypedHeightLiftsBeltPreviewAndZeroRestoresGround()
        {
            // Aiming 6 up over a belt gives the path tool a preview to measure; the preview's
            // distance from the planet centre is its height.
            Ray.AimAt(Factory.entityPool[BeltEntities()[0]].pos + Vector3.up * 6f);
            HoldBelt();
            var tool = Me.controller.actionBuild.pathTool;
            Assert.Same(tool, Me.controller.actionBuild.activeTool);
            float ground = tool.buildPreviews[0].lpos.magnitude;

            // Press returns true when a registered hotkey handled the keys.
            Assert.True(Host.HostProgram.Press("LeftAlt + C"));
            Transform win = Win("BH_HeightWin");
            Assert.NotNull(win);
            Type(win, "hField", "3");
            Press(win, "applyBtn");
            EngineHost.RunFrame();
            // One layer is 4/3 m, so 3 layers raise the preview by 3 × 1.3333 = 4 m.
            Assert.Equal(ground + 4f, tool.buildPreviews[0].lpos.magnitude, 3);   // 3 layers = 4 m
            Assert.Null(Win("BH_HeightWin"));

            // Esc with the window open closes only the window; the belt tool keeps the hand item.
            Host.HostProgram.Press("LeftAlt + C");
            Host.HostProgram.Press("Escape");
            Assert.Null(Win("BH_HeightWin"));
            Assert.Equal(2001, Me.inhandItemId);

            // Setting an active height back to 0 restores the ground and says so.
            Host.HostProgram.Press("LeftAlt + C");
            win = Win("BH_HeightWin");
            Type(win, "hField", "0");
            UIRealtimeTip.StandInHistory.Clear();
            Press(win, "applyBtn");
            EngineHost.RunFrame();
            Assert.Equal(ground, tool.buildPreviews[0].lpos.magnitude, 3);
            // Success is judged by the tip text matching either of two strings, not by a fixed
            // message.
            Assert.Contains(UIRealtimeTip.StandInHistory, t => t.Contains("贴地") || t.Contains("ground"));
        }

        /// <summary>
        /// Plain numbers are read as layers and suffixes switch the unit. For example, "1.5格" gives
        /// 1.5 × 4/3 = 2 m, and "100" is clamped to 64 layers, which is 64 × 4/3 ≈ 85.3333 m.
        /// </summary>
        [Theory]
        [InlineData("3", 4f)]          // default unit: layers
        [InlineData("5m", 5f)]
        [InlineData("2.5米", 2.5f)]
        [InlineData("1.5格", 2f)]
        [InlineData("3c", 4f)]
        [InlineData("-1layer", -1.3333f)]
        [InlineData("１．５m", 1.5f)]   // full-width digits
        [InlineData("100", 85.3333f)]  // clamped to 64 layers
        [InlineData("-100m", -85.3333f)]
        public void P2_HeightParsingAndUnits(string typed, float metres)
        {
            Ray.AimAt(Factory.entityPool[BeltEntities()[0]].pos + Vector3.up * 6f);
            HoldBelt();
            var tool = Me.controller.actionBuild.pathTool;
            float ground = tool.buildPreviews[0].lpos.magnitude;
            Host.HostProgram.Press("LeftAlt + C");
            Transform win = Win("BH_HeightWin");
            Type(win, "hField", typed);
            Press(win, "applyBtn");
            EngineHost.RunFrame();
            Assert.Equal(ground + metres, tool.buildPreviews[0].lpos.magnitude, 3);
            // Emptying the hand leaves the belt tool, and the height must then be disarmed so it
            // is not applied to the next build.
            Me.SetHandItems(0, 0, 0);   // leaving the belt tool drops the height
            EngineHost.RunFrame();
            Assert.False(DSPBlueprintOffset.BeltHeightInput.Armed);
        }

        [Fact]
        public void P2_RefusesWithoutBeltToolAndOnUnreadableHeight()
        {
            // With nothing in hand the hotkey does not open the height window.
            Host.HostProgram.Press("LeftAlt + C");
            Assert.Null(Win("BH_HeightWin"));

            Ray.AimAt(Factory.entityPool[BeltEntities()[0]].pos + Vector3.up * 6f);
            HoldBelt();
            Host.HostProgram.Press("LeftAlt + C");
            Transform win = Win("BH_HeightWin");
            Type(win, "hField", "abc");
            Press(win, "applyBtn");
            // Unreadable input keeps the window open, leaves the height disarmed and echoes the
            // typed text in a tip.
            Assert.NotNull(Win("BH_HeightWin"));
            Assert.False(DSPBlueprintOffset.BeltHeightInput.Armed);
            Assert.Contains(UIRealtimeTip.StandInHistory, t => t.Contains("abc"));
            // Closes the window so the test ends with nothing open.
            Host.HostProgram.Press("Escape");
        }

        // ---------------- P3 ----------------
        [Fact]
        public void P3_AltVOverBeltBuildsCopyTwoLayersUp_EmptyInputRefused()
        {
            int hovered = BeltEntities()[2];
            Ray.AimAtEntity(hovered);
            HoldBelt();
            Host.HostProgram.Press("LeftAlt + V");
            Transform win = Win("HB_HoverWin");
            Assert.NotNull(win);
            int entities = Entities();

            // Pressing build with an empty field must neither add an entity nor close the window.
            Press(win, "buildBtn");                        // empty field: nothing is built
            Assert.Equal(entities, Entities());
            Assert.NotNull(Win("HB_HoverWin"));

            Type(win, "zField", "2");
            Press(win, "buildBtn");
            Assert.Null(Win("HB_HoverWin"));
            // A new entity takes the highest used slot, so entityCursor − 1 is the copy just
            // built.
            int built = Factory.entityCursor - 1;
            Vector3 p = Factory.entityPool[built].pos, h = Factory.entityPool[hovered].pos;
            Assert.True(Factory.entityPool[built].beltId > 0);
            Assert.Equal(2001, Factory.entityPool[built].protoId);
            // Two layers up is 2 × 1.3333334 ≈ 2.667 m farther from the planet centre, and an
            // angle under 0.01° between the two position vectors puts the copy straight above the
            // hovered belt.
            Assert.Equal(h.magnitude + 2f * 1.3333334f, p.magnitude, 2);   // the hovered belt stands on the ground (layer 0)
            Assert.True(Vector3.Angle(p, h) < 0.01f);
        }

        [Fact]
        public void P3_ImguiFallbackWindowRefusesEmptyInputAndBuildsTypedLayers()
        {
            // Reads the private static fallback flags by reflection; setting the HoverBuild slot
            // makes the hover window open as an immediate-mode GUI instead of a uGUI object. The
            // finally block clears the flag and any pending click so later tests get the uGUI path
            // again.
            var fallback = (bool[])typeof(DSPBlueprintOffset.UguiHost).GetField("_fallback", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            fallback[DSPBlueprintOffset.UguiHost.HoverBuild] = true;
            try
            {
                int hovered = BeltEntities()[3];
                Ray.AimAtEntity(hovered);
                HoldBelt();
                Host.HostProgram.Press("LeftAlt + V");
                Assert.True(DSPBlueprintOffset.BeltHoverBuild.WindowOpen);
                int entities = Entities();
                // The click is queued by button label and consumed during the next frame, which is
                // why it reads null afterwards.
                GUI.StandInClick = "生成";
                EngineHost.RunFrame();
                Assert.Null(GUI.StandInClick);
                Assert.Equal(entities, Entities());
                Assert.True(DSPBlueprintOffset.BeltHoverBuild.WindowOpen);
                // The refusal tip quotes the input, and for an empty field that is an empty pair
                // of brackets.
                Assert.Contains(UIRealtimeTip.StandInHistory, t => t.Contains("「」"));

                GUI.StandInTyped["hoverbuild-field"] = "-0.5";
                // One frame lets the window read the typed value before the click is queued.
                EngineHost.RunFrame();
                GUI.StandInClick = "生成";
                EngineHost.RunFrame();
                Assert.False(DSPBlueprintOffset.BeltHoverBuild.WindowOpen);
                Vector3 h = Factory.entityPool[hovered].pos, p = Factory.entityPool[Factory.entityCursor - 1].pos;
                // Negative layers go down: −0.5 × 1.3333334 ≈ −0.667 m below the hovered belt.
                Assert.Equal(h.magnitude - 0.5f * 1.3333334f, p.magnitude, 2);
            }
            finally { fallback[DSPBlueprintOffset.UguiHost.HoverBuild] = false; GUI.StandInClick = null; }
        }

        [Fact]
        public void P3_RefusesWithoutBeltInHand()
        {
            // Only the aim is set here and the hand stays empty, so the hotkey must not open the
            // hover window.
            Ray.AimAtEntity(BeltEntities()[2]);
            EngineHost.RunFrame();
            Host.HostProgram.Press("LeftAlt + V");
            Assert.Null(Win("HB_HoverWin"));
        }

        // ---------------- P4 ----------------
        static BuildTool_BlueprintCopy SelectAroundFirstBelt()
        {
            // Opening copy mode and aiming at the first belt only prepares the selection. The
            // caller's Click makes the selection, and the helper returns the copy tool so callers
            // can read its blueprint.
            Me.controller.OpenBlueprintCopyMode();
            Ray.AimAt(Factory.entityPool[BeltEntities()[0]].pos);
            EngineHost.RunFrame();
            var copy = Me.controller.actionBuild.blueprintCopyTool;
            Assert.Same(copy, Me.controller.actionBuild.activeTool);
            return copy;
        }

        [Fact]
        public void P4_AltVInCopyModeMovesScalesAndOpensPaste()
        {
            var copy = SelectAroundFirstBelt();
            Click();
            Assert.NotNull(copy.blueprint);
            // The buildings are cloned before the hotkey, so the expected values cannot be
            // affected by any change made to the copy's own buildings.
            BlueprintBuilding[] src = copy.blueprint.buildings.Select(b => b.Clone()).ToArray();
            // The leftmost point is the smallest of every building's two x ends, which is the
            // anchor chosen by segX_0.
            float minX = src.Min(b => Mathf.Min(b.localOffset_x, b.localOffset_x2));

            Host.HostProgram.Press("LeftAlt + V");
            Transform win = Win("BQ_OffsetWin");
            Assert.NotNull(win);
            Type(win, "fX", "2");
            Type(win, "fZ", "1");
            Type(win, "fSX", "2");
            win.Find("segX_0").GetComponent<Toggle>().isOn = true;   // scale X from the leftmost point
            Press(win, "okBtn");

            var paste = Me.controller.actionBuild.blueprintPasteTool;
            Assert.True(paste.isOpen);
            Assert.Same(paste, Me.controller.actionBuild.activeTool);
            Assert.Null(Win("BQ_OffsetWin"));
            BlueprintBuilding[] got = paste.blueprint.buildings;
            Assert.Equal(src.Length, got.Length);
            for (int i = 0; i < src.Length; i++)
            {
                // Scaling by 2 about minX and then shifting by 2 gives minX + (x − minX) × 2 + 2.
                // For example, with minX 0 a building at 1 lands at 4.
                Assert.Equal(minX + (src[i].localOffset_x - minX) * 2f + 2f, got[i].localOffset_x, 0.002f);
                Assert.Equal(src[i].localOffset_y, got[i].localOffset_y, 3);
                Assert.Equal(src[i].localOffset_z + 1f, got[i].localOffset_z, 3);
            }
            // The copy tool's blueprint keeps its original offsets; only the paste tool's
            // blueprint is transformed.
            Assert.Equal(src[0].localOffset_x, copy.blueprint.buildings[0].localOffset_x);   // the selection is left alone
            // Closes the paste tool opened by the offset window.
            Me.controller.actionBuild.Close();
        }

        [Fact]
        public void P4_RefusesWithoutSelectionAndOnTooHighOffset()
        {
            var copy = SelectAroundFirstBelt();
            // Before any click there is no selection, so the offset window stays closed.
            Host.HostProgram.Press("LeftAlt + V");
            Assert.Null(Win("BQ_OffsetWin"));

            Click();
            Host.HostProgram.Press("LeftAlt + V");
            Transform win = Win("BQ_OffsetWin");
            // A Z offset of 60 exceeds the limit; the tip names 48.1, the paste tool stays shut
            // and the window stays open for correction.
            Type(win, "fZ", "60");
            Press(win, "okBtn");
            Assert.False(Me.controller.actionBuild.blueprintPasteTool.isOpen);
            Assert.NotNull(Win("BQ_OffsetWin"));
            Assert.Contains(UIRealtimeTip.StandInHistory, t => t.Contains("48.1"));
            Host.HostProgram.Press("Escape");
            Me.controller.actionBuild.Close();
        }

        /// <summary>
        /// The two buildings sit at x 0 and x 4. Scaling by 2 about 0 gives 0 and 8, about the
        /// centre 2 gives 2 + (0 − 2) × 2 = −2 and 6, and about 4 gives −4 and 4. A 90° turn about
        /// (2, 0) sends both to x 2, and about (4, 0) sends both to x 4.
        /// </summary>
        [Theory]
        [InlineData(0, 3, 0f, 0f, 8f)]     // X scale 2 from the leftmost point
        [InlineData(1, 3, 0f, -2f, 6f)]    // from the centre
        [InlineData(2, 3, 0f, -4f, 4f)]    // from the rightmost point
        [InlineData(1, 3, 90f, 0f, 0f)]    // turn 90 about the origin: x span goes to y
        [InlineData(1, 0, 90f, 2f, 2f)]    // turn 90 about the centre (2, 0)
        [InlineData(1, 2, 90f, 4f, 4f)]    // turn 90 about the right middle (4, 0)
        public void P4_AnchorMaths(int xAnchor, int yAnchor, float rot, float minX, float maxX)
        {
            var bp = new BlueprintData
            {
                buildings = new[]
                {
                    new BlueprintBuilding { itemId = 2101, localOffset_x = 0f, localOffset_x2 = 0f, localOffset_y = 0f, localOffset_y2 = 0f, yaw = 0f },
                    new BlueprintBuilding { itemId = 2101, index = 1, localOffset_x = 4f, localOffset_x2 = 4f, localOffset_y = 0f, localOffset_y2 = 0f, yaw = 0f },
                }
            };
            // Rotation cases keep scale 1 so only the turn moves the points.
            float sx = rot == 0f ? 2f : 1f;
            BlueprintData res;
            // A null return means no refusal message; the result comes back through the out
            // parameter.
            Assert.Null(DSPBlueprintOffset.BlueprintOffsetPlugin.LinearTransformBlueprint(bp, sx, 1f, 1f, rot, xAnchor, yAnchor, 0, 0, out res));
            Assert.Equal(minX, res.buildings.Min(b => b.localOffset_x), 3);
            Assert.Equal(maxX, res.buildings.Max(b => b.localOffset_x), 3);
            Assert.Equal(0f, bp.buildings[1].localOffset_y);   // the source is left alone
            // A 90° turn takes the first building's yaw from 0 to 270.
            if (rot != 0f) Assert.Equal(270f, res.buildings[0].yaw, 3);
        }

        // ---------------- P5 ----------------
        [Theory]
        [InlineData(false)]   // belt -> box: the whole sorter slides 0.27 toward the box
        [InlineData(true)]    // box -> box: both ends stretch 0.4 into the boxes
        public void P5_HoldingAltCtrlSlidesOrStretchesSorterPreview(bool boxAtBothEnds)
        {
            int storage = HostFixture.Entity(2101);
            Vector3 s = Factory.entityPool[storage].pos;
            // One grid is a 200-radius circumference split into 1000, about 1.2566.
            float grid = 2f * Mathf.PI * 200f / 1000f;
            // North is world up projected onto the tangent plane at the box, so steps along it
            // stay on the surface.
            Vector3 north = Vector3.ProjectOnPlane(Vector3.up, s.normalized).normalized;
            if (boxAtBothEnds)
            {
                Vector3 s2 = (s + north * 3f * grid).normalized * s.magnitude;
                Factory.AddEntityDataWithComponents(new EntityData { protoId = 2101, modelIndex = 51, pos = s2, rot = Factory.entityPool[storage].rot }, 0);
            }
            // With two boxes the aim is midway between them, 1.5 grids north of the first box.
            // With one box the aim is one grid south, so the sorter ends at the box.
            Ray.AimAt(boxAtBothEnds ? s + north * 1.5f * grid : s - north * grid);
            Me.SetHandItems(2011, 10, 0);
            EngineHost.RunFrame();
            var tool = Me.controller.actionBuild.inserterTool;
            Assert.Same(tool, Me.controller.actionBuild.activeTool);
            BuildPreview bp = tool.buildPreviews[0];
            Assert.Equal(storage, boxAtBothEnds ? bp.inputObjId : bp.outputObjId);
            // u runs from the preview's start to its end and gives the direction for the expected
            // shifts.
            Vector3 a = bp.lpos, b = bp.lpos2, u = (b - a).normalized;

            EngineHost.Hold(KeyCode.LeftAlt); EngineHost.Hold(KeyCode.LeftControl);
            EngineHost.RunFrame();
            bp = tool.buildPreviews[0];
            // Belt to box: both ends move 0.27 along u. Box to box: the start moves 0.4 back into
            // its box and the end moves 0.4 forward into its box.
            Vector3 da = boxAtBothEnds ? -u * 0.4f : u * 0.27f, db = boxAtBothEnds ? u * 0.4f : u * 0.27f;
            Assert.Equal(0f, (bp.lpos - (a + da)).magnitude, 3);
            Assert.Equal(0f, (bp.lpos2 - (b + db)).magnitude, 3);
            // Releasing the keys must put the preview back where it started.
            EngineHost.ReleaseAll();
            EngineHost.RunFrame();
            Assert.Equal(0f, (tool.buildPreviews[0].lpos - a).magnitude, 3);
        }

        // ---------------- P6 ----------------
        [Fact]
        public void P6_PastedSorterBetweenTwoBoxesSnapsToTheirSlotsAndIsBuilt()
        {
            // A blueprint holding one sorter four grids long, pasted where two storage boxes stand at its ends.
            var sorter = new BlueprintBuilding { itemId = 2011, modelIndex = (short)LDB.items.Select(2011).prefabDesc.modelIndex, localOffset_x2 = 4f };
            // A single-row area 5 wide holds the sorter from x 0 to its second end at x 4.
            var bp = new BlueprintData { areas = new[] { new BlueprintArea { width = 5, height = 1 } }, buildings = new[] { sorter } };
            Vector3 spot = StandInWorld.SurfacePoint(5f, -8f, 200f);
            Ray.AimAt(spot);
            Me.controller.OpenBlueprintPasteMode(bp, "", false);
            EngineHost.RunFrame();
            var paste = Me.controller.actionBuild.blueprintPasteTool;
            BuildPreview pv = paste.buildPreviews[0];
            // The boxes are placed after paste mode opens, at the preview's two ends, so the
            // pasted sorter already spans them.
            int s1 = Factory.AddEntityDataWithComponents(new EntityData { protoId = 2101, modelIndex = 51, pos = pv.lpos, rot = StandInWorld.SurfaceRotation(pv.lpos, Vector3.up) }, 0);
            int s2 = Factory.AddEntityDataWithComponents(new EntityData { protoId = 2101, modelIndex = 51, pos = pv.lpos2, rot = StandInWorld.SurfaceRotation(pv.lpos2, Vector3.up) }, 0);
            Pose[] slots = LDB.items.Select(2101).prefabDesc.slotPoses;
            // A slot's world position is the entity position plus the entity rotation applied to
            // the slot's local position.
            Vector3 SlotPos(int e, int k) => Factory.entityPool[e].pos + Factory.entityPool[e].rot * slots[k].position;
            // For each box, the slot chosen is the one nearest the sorter's far end, so the slots
            // face each other across the sorter.
            sorter.inputFromSlot = Enumerable.Range(0, slots.Length).OrderBy(k => (SlotPos(s1, k) - pv.lpos2).magnitude).First();
            sorter.outputToSlot = Enumerable.Range(0, slots.Length).OrderBy(k => (SlotPos(s2, k) - pv.lpos).magnitude).First();
            int prebuilds = Factory.prebuildCount;

            // The click pastes and must add exactly one prebuild, the sorter.
            Click();

            Assert.Equal(prebuilds + 1, Factory.prebuildCount);
            PrebuildData pd = Factory.prebuildPool[Factory.prebuildCursor - 1];
            Vector3 a = SlotPos(s1, sorter.inputFromSlot), b = SlotPos(s2, sorter.outputToSlot), u = (b - a).normalized;
            Assert.Equal(2011, pd.protoId);
            // The end positions are measured from the chosen slots, not from the preview points,
            // with each end pushed 0.4 into its box along the slot-to-slot line.
            Assert.Equal(0f, (pd.pos - (a - u * 0.4f)).magnitude, 3);    // snapped to the slots, each end pushed 0.4 in
            Assert.Equal(0f, (pd.pos2 - (b + u * 0.4f)).magnitude, 3);
            // Leaves paste mode so the next test starts with no active tool.
            Me.controller.actionBuild.Close();
        }

        // ---------------- P7 ----------------
        [Fact]
        public void P7_AltBTurnsOnInstantBuildAndTheUnpaidTowerIsFinishedFromThePackage()
        {
            // Instant build starts off, and the host provides at least one unfinished building.
            Assert.False(DSPBlueprintOffset.InstantBuildFeature.Enabled);
            int towers = Me.package.GetItemCount(2201);
            int prebuilds = Factory.prebuildCount;
            Assert.True(prebuilds > 0);
            Assert.True(Host.HostProgram.Press("LeftAlt + B"));
            try
            {
                Assert.True(DSPBlueprintOffset.InstantBuildFeature.Enabled);
                // Twelve frames give the feature time to finish every prebuild; one item of 2201
                // is taken from the package to pay for it.
                EngineHost.RunFrames(12);
                Assert.Equal(0, Factory.prebuildCount);
                Assert.Equal(towers - 1, Me.package.GetItemCount(2201));
                // The batch flag must be off again once the instant build finishes.
                Assert.False(PlanetFactory.batchBuild);

                // Belts placed from the hand are paid, so they are finished at once in one batch:
                // each belt's renderer refresh is replayed after it, the batch buffers refresh once per buffer.
                Vector3 start = StandInWorld.SurfacePoint(8f, -1f, 200f);
                Ray.AimAt(start);
                HoldBelt();
                // The first click starts the belt path and the second click, after moving the aim,
                // places it.
                Click();
                Ray.AimAt(StandInWorld.SurfacePoint(8f, -3f, 200f));
                EngineHost.RunFrame();
                int belts = BeltEntities().Count;
                CargoTraffic ct = Factory.cargoTraffic;
                // Both refresh counters are read just before the placing click, so the assertions
                // count only that batch.
                int beltRefresh = ct.beltRendererRefreshCount, batches = ct.batchesRefreshCount;
                Click();
                int built = BeltEntities().Count - belts;
                Assert.True(built >= 3, "belts built: " + built);
                Assert.Equal(0, Factory.prebuildCount);
                // Each belt built adds one renderer refresh, while the batch buffers refresh
                // exactly twice for the whole batch. For example, 4 belts give +4 and +2.
                Assert.Equal(beltRefresh + built, ct.beltRendererRefreshCount);
                Assert.Equal(batches + 2, ct.batchesRefreshCount);
            }
            finally { Host.HostProgram.Press("LeftAlt + B"); }
            Assert.False(DSPBlueprintOffset.InstantBuildFeature.Enabled);
        }
    }
}
