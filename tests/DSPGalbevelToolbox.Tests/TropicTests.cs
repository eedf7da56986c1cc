/*
 * Tests cover tropic belt spacing and free placement by driving the belt path tool through host
 * frames. Each drag aims the planet raycast, clicks, moves the cursor, and then measures the
 * distance between path nodes in local grid cells. Config entries are changed only inside With,
 * which always restores them, so settings do not leak between tests that share the host
 * collection. Other tests call the planet's snap routine directly, call the hooked LongerBelts
 * methods, migrate an old config file, parse the band table, and paste a blueprint across a tropic
 * line. LongerBelts sits in the global namespace with bodies returning -1, so any other result
 * shows a hook replaced them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using TropicBeltSpacing;
using UnityEngine;
using Xunit;

/// <summary>A stand-in of the other belt mod's type, by the name Compat looks for (bodies mark that they ran).</summary>
public static class LongerBelts
{
    /// <summary>
    /// NoInlining keeps each call a real call into this method, so a hook on it is reached. The -1
    /// results let the test tell the original body from a hooked one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int LongerSnapLineNonAlloc(PlanetGrid planetGrid, Vector3 begin, Vector3 end, int path, Vector3[] snaps, ref int swerveIndex) { return -1; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LongerGeodesic(Vector3 begin, Vector3 end, out int counts, Vector3[] snaps) { counts = -1; }
}

namespace DSPGalbevelToolbox.Tests
{
    /// <summary>Tropic belt spacing (S1) and free placement across tropics (S2), driven through the host's frames.</summary>
    [Collection("host")]
    public class TropicTests
    {
        private readonly HostFixture _host;
        public TropicTests(HostFixture host) { _host = host; _host.Reset(); }

        private static PlanetData Planet => GameMain.localPlanet;
        private static PlanetGrid Grid => Planet.aux.mainGrid;
        private static BuildTool_Path PathTool => GameMain.mainPlayer.controller.actionBuild.pathTool;
        /// <summary>
        /// This is the angle of one grid row in radians. It is used to place points on given rows
        /// and to turn arc angles back into cells.
        /// </summary>
        private static readonly float LatPer = BlueprintUtils.GetLatitudeRadPerGrid(200);

        /// <summary>
        /// Longitude and latitude are given in degrees. The lift value is added to the planet
        /// radius, so 0 places the point on the surface.
        /// </summary>
        private static Vector3 At(float lngDeg, float latDeg, float lift = 0f) =>
            BlueprintUtils.GetDir(lngDeg * Mathf.Deg2Rad, latDeg * Mathf.Deg2Rad) * (Planet.realRadius + lift);

        /// <summary>A point on the parallel of latDeg, cells grid cells east of longitude 100°.</summary>
        private static Vector3 East(float latDeg, float cells) =>
            At(100f + cells * Grid.CalcLocalGridSize(At(100f, latDeg), Vector3.right) / (Planet.realRadius * Mathf.Cos(latDeg * Mathf.Deg2Rad)) * Mathf.Rad2Deg, latDeg);

        private static void Click(int button)
        {
            // Button down and button up land on separate frames, so the tool sees a full click.
            EngineHost.SetMouseButton(button, true); EngineHost.RunFrame();
            EngineHost.SetMouseButton(button, false); EngineHost.RunFrame();
        }

        /// <summary>Belt in hand, click at a, move the cursor to b: the path tool's nodes (and previews) after that frame; a right click then drops the path.</summary>
        private static Vector3[] Drag(Vector3 a, Vector3 b, List<BuildPreview> previews = null)
        {
            // Puts 500 of item 2001 in hand, so the path tool is active for the drag.
            GameMain.mainPlayer.SetHandItems(2001, 500, 0);
            RaycastLogic ray = Planet.physics.raycastLogic;
            // One frame runs after aiming, so the tool reads the cursor before the click starts
            // the path.
            ray.AimAt(a); EngineHost.RunFrame();
            Click(0);
            ray.AimAt(b); EngineHost.RunFrame();
            // The pathPoints buffer is longer than the path, so only the first pathPointCount
            // entries are nodes.
            Vector3[] nodes = PathTool.pathPoints.Take(PathTool.pathPointCount).ToArray();
            previews?.AddRange(PathTool.buildPreviews);
            // The right click discards the path, so the next Drag starts fresh.
            Click(1);
            return nodes;
        }

        /// <summary>Each segment but the last (the evened tail) in local grid cells.</summary>
        private static float[] CellsPerSegment(Vector3[] p) =>
            Enumerable.Range(1, p.Length - 2).Select(i => (p[i] - p[i - 1]).magnitude / Grid.CalcLocalGridSize(p[i - 1], p[i] - p[i - 1])).ToArray();

        /// <summary>
        /// The finally block restores the old value even when an assertion inside throws.
        /// </summary>
        private static void With<T>(ConfigEntry<T> entry, T value, Action body)
        {
            T old = entry.Value;
            entry.Value = value;
            try { body(); } finally { entry.Value = old; }
        }

        private static Vector3[] AuxPath(Vector3 begin, Vector3 end)
        {
            // 512 slots are allocated. The returned count n says how many of them hold path
            // points.
            var snaps = new Vector3[512];
            float slope = 0f;
            int n = Planet.aux.SnapLineNonAlloc(begin, end, 0, false, true, snaps, false, ref slope, false);
            return snaps.Take(n).ToArray();
        }

        [Fact]
        public void BeltDragSpacesNodesByLatitudeBandAndSpacingOffGivesGameNodesWithReminder()
        {
            float[] equator = CellsPerSegment(Drag(East(1f, 0f), East(1f, 30f)));
            float[] lat60 = CellsPerSegment(Drag(East(60f, 0f), East(60f, 30f)));
            Assert.All(equator, c => Assert.Equal(TropicBands.CellsForLatitude(1f), c, 2));
            Assert.All(lat60, c => Assert.Equal(TropicBands.CellsForLatitude(60f), c, 2));
            // Latitudes 1° and 60° must land in bands with different spacing, or the two checks
            // above would not tell the bands apart.
            Assert.NotEqual(equator[0], lat60[0], 2);

            // Clearing the history makes the reminder check below see only tips raised during the
            // disabled drag.
            UIRealtimeTip.StandInHistory.Clear();
            With(ModConfig.EnableSpacing, false, () =>
            {
                Vector3[] nodes = Drag(East(1f, 0f), East(1f, 30f));
                // With spacing off, a 30-cell drag gives one node per cell, so 31 nodes.
                Assert.Equal(31, nodes.Length);
                Assert.All(CellsPerSegment(nodes), c => Assert.Equal(1f, c, 3));
            });
            // Some tip raised during the disabled drag must contain the reminder text.
            Assert.Contains(UIRealtimeTip.StandInHistory, t => t.Contains("回归线传送带间距当前已关闭"));
            // A band setting changed while the game runs re-spaces the next drag.
            With(ModConfig.EquatorBandCells, 1.2f, () => Assert.All(CellsPerSegment(Drag(East(20f, 0f), East(20f, 30f))), c => Assert.Equal(1.2f, c, 2)));
        }

        [Fact]
        public void TooClosePreviewBesideAnExistingBeltBecomesOk()
        {
            // a meridian drag past the first belt of the world's line: one node lands 0.39 m from it
            PlanetFactory f = Planet.factory;
            // An entity slot counts only if its id equals its index and it has a belt component.
            // The first such slot gives the reference belt position.
            Vector3 belt = Enumerable.Range(1, f.entityCursor - 1).Where(i => f.entityPool[i].id == i && f.entityPool[i].beltId > 0).Select(i => f.entityPool[i].pos).First();
            float lng = BlueprintUtils.GetLongitudeRad(belt.normalized) * Mathf.Rad2Deg;
            Func<EBuildCondition> near = () =>
            {
                var previews = new List<BuildPreview>();
                // The drag runs along the belt's own meridian, from row 7 to row 20, passing the
                // belt.
                Drag(At(lng, 7 * LatPer * Mathf.Rad2Deg), At(lng, 20 * LatPer * Mathf.Rad2Deg), previews);
                // Only the preview nearest the existing belt is judged.
                return previews.OrderBy(p => (p.lpos - belt).magnitude).First().condition;
            };
            With(ModConfig.ForceConnectTooClose, false, () => Assert.Equal(EBuildCondition.TooClose, near()));
            // Outside With the default config applies, and it must turn the too-close preview into
            // Ok.
            Assert.Equal(EBuildCondition.Ok, near());
        }

        [Theory]
        [InlineData(true, 7)]    // the game's column: one level per node
        [InlineData(false, 6)]   // thinned: at most 1.45 levels per segment
        public void VerticalRunGoesToTheGameOnlyWithSkipVertical(bool skipVertical, int nodes)
        {
            Vector3 ground = At(100f, 1f);
            // This is a straight 8 m rise from a ground point at 100°, 1°.
            With(ModConfig.SkipVertical, skipVertical, () => Assert.Equal(nodes, AuxPath(ground, ground.normalized * (Planet.realRadius + 8f)).Length));
        }

        [Theory]
        [InlineData(true, 21)]   // the climb is left to the game: one node per cell
        [InlineData(false, 13)]  // spaced like a flat run
        public void ClimbGoesToTheGameWithSkipClimbWhileThinningIsOff(bool skipClimb, int nodes)
        {
            With(ModConfig.VerticalThin, false, () => With(ModConfig.SkipClimb, skipClimb, () =>
                Assert.Equal(nodes, AuxPath(East(1f, 0f), East(1f, 20f).normalized * (Planet.realRadius + 2f)).Length)));
        }

        [Fact]
        public void BlueprintSafeSpacesWholeCellsOnGridNodes()
        {
            // near 82.5° a cell along the parallel is short, so the band's 1.67 cells round to 2 whole cells
            Vector3[] free = Drag(East(82.5f, 0f), East(82.5f, 20f));
            float[] cells = CellsPerSegment(free);   // the last two segments share the remainder
            // Every segment but the last matches the band spacing at 82.5°. The last may be
            // shorter, since it takes the remainder.
            Assert.All(cells.Take(cells.Length - 1), c => Assert.Equal(TropicBands.CellsForLatitude(82.5f), c, 2));
            Assert.True(cells[cells.Length - 1] <= TropicBands.CellsForLatitude(82.5f) + 0.01f);
            With(ModConfig.BlueprintSafe, true, () =>
            {
                Vector3[] whole = Drag(East(82.5f, 0f), East(82.5f, 20f));
                Assert.All(CellsPerSegment(whole), c => Assert.Equal(2f, c, 2));
                // SnapTo moving a node by less than 1e-3 shows that every node already lies on a
                // grid point.
                Assert.All(whole, p => Assert.True((Grid.SnapTo(p, 1) - p).magnitude < 1e-3f));
            });
        }

        [Theory]
        [InlineData(true, 400f)]   // continues along the great circle to the cursor
        [InlineData(false, 255f)]  // stops where the game's 256-point walk stops
        public void LongDragReachesTheCursorOnlyWithExtendReach(bool extend, float cellsReached)
        {
            With(ModConfig.ExtendReach, extend, () =>
            {
                Vector3[] nodes = Drag(East(1f, 0f), East(1f, 400f));
                // The angle between the first and last node, divided by the row angle, gives cells
                // reached. At 1° latitude this is close to cells along the parallel, and precision
                // 0 rounds it to a whole number.
                float reached = Vector3.Angle(nodes[0], nodes[nodes.Length - 1]) * Mathf.Deg2Rad / LatPer;
                Assert.Equal(cellsReached, reached, 0);
            });
        }

        [Fact]
        public void KeepHeightPrefixFollowsTheToolboxShiftFlag()
        {
            // This is the toolbox's keep-height flag, from the other plugin's namespace.
            var keep = DSPBlueprintOffset.BuildFeatures.BeltKeepHeightEnable;
            With(keep, true, () =>
            {
                Vector3 high = East(1f, 10f).normalized * (Planet.realRadius + 4f);
                // With keep height on, the path's end stays at the cursor's 4 m height.
                Assert.Equal(Planet.realRadius + 4f, AuxPath(East(1f, 0f), high).Last().magnitude, 3);
                EngineHost.Hold(KeyCode.LeftShift);
                GameMain.mainPlayer.SetHandItems(2001, 500, 0);
                EngineHost.RunFrame();   // the path tool's preview step samples Shift
                Assert.True(DSPBlueprintOffset.Patch_BeltKeepHeight.KeepHeightActive);
                // While Shift is held, the end drops to the surface, so Shift switches keep height
                // off for the drag.
                Assert.Equal(Planet.realRadius, AuxPath(East(1f, 0f), high).Last().magnitude, 3);
                // Releasing Shift and running a frame clears the sampled flag before the entry is
                // restored.
                EngineHost.Release(KeyCode.LeftShift);
                EngineHost.RunFrame();
            });
        }

        [Fact]
        public void AutoFlattenClearsTiltOnADragDownFromARaisedBelt()
        {
            Vector3 raised = East(1f, 0f).normalized * (Planet.realRadius + 4.2f);
            // The existing belt stands 4.2 m above the surface, uses item 2001's model, and has a
            // surface rotation, so the drag below starts on a raised belt.
            Planet.factory.AddEntityDataWithComponents(new EntityData { protoId = 2001, modelIndex = (short)LDB.items.Select(2001).ModelIndex, pos = raised, rot = SurfaceRot(raised) }, 0);
            var previews = new List<BuildPreview>();
            Drag(raised, East(1f, 3f), previews);
            // Without flattening, at least one preview of the downward drag is tilted.
            Assert.Contains(previews, p => p.tilt != 0f);
            previews.Clear();
            With(ModConfig.EnableFlatten, true, () => Drag(raised, East(1f, 3f), previews));
            // Requiring more than one preview keeps the all-zero tilt check below from passing on
            // an empty list.
            Assert.True(previews.Count > 1);
            Assert.All(previews, p => Assert.Equal(0f, p.tilt));
        }

        /// <summary>
        /// The forward direction is the cross product of the point and world up, a tangent along
        /// the parallel.
        /// </summary>
        private static Quaternion SurfaceRot(Vector3 p) => StandInWorld.SurfaceRotation(p, Vector3.Cross(p, Vector3.up));

        [Fact]
        public void CompatHooksTheOtherBeltModsPathMethods()
        {
            // Compat.Status must carry the takeover text for LongerBelts before any call is
            // tested.
            Assert.Contains("已接管 LongerBelts（2", Compat.Status);
            Vector3[] snaps = new Vector3[512], game = new Vector3[512];
            int swerve = 0, gameSwerve, counts;
            int n = LongerBelts.LongerSnapLineNonAlloc(Grid, East(1f, 0f).normalized, East(1f, 5f).normalized, 0, snaps, ref swerve);
            // The hooked call must return the same node count as the game's own grid snap, not the
            // body's -1.
            Assert.Equal(Grid.SnapLineNonAlloc(East(1f, 0f).normalized, East(1f, 5f).normalized, 0, game, out gameSwerve), n);
            Assert.True(n > 1);
            LongerBelts.LongerGeodesic(East(1f, 0f).normalized, East(1f, 5f).normalized, out counts, snaps);
            // A count above 1 shows that LongerGeodesic was also replaced.
            Assert.True(counts > 1);
        }

        [Fact]
        public void OldConfigFileIsMigrated()
        {
            string path = Path.Combine(_host.Root, "old-tropic.cfg");
            // The old file stores 1.6 for the equator and 1.8 for the polar band, and it has no
            // ConfigVersion line.
            File.WriteAllText(path, "[Spacing 间距]\nEquatorBandCells = 1.6\nPolarBandCells = 1.8\nVerticalEvenSpacing = 0\nVerticalMaxCells = 2.0\n");
            try
            {
                // Passing true makes BepInEx save on creation, so migrated values and the version
                // line are written back to the file.
                ModConfig.Init(new ConfigFile(path, true));
                // Migration swaps the two band values, turns VerticalEvenSpacing 0 into
                // VerticalThin false, and turns the old 2.0 maximum into 1.49.
                Assert.Equal(1.8f, ModConfig.EquatorBandCells.Value);
                Assert.Equal(1.6f, ModConfig.PolarBandCells.Value);
                Assert.False(ModConfig.VerticalThin.Value);
                Assert.Equal(1.49f, ModConfig.VerticalThinMaxCells.Value);
                Assert.Contains("ConfigVersion = 1.7.0", File.ReadAllText(path));
            }
            finally { ModConfig.Init(Plugin.Instance.Config); }
        }

        [Fact]
        public void ToggleShortcutWithLeftCommandFiresOnLeftCommand()
        {
            var key = ModConfig.ToggleHotKey;
            bool before = ModConfig.EnableSpacing.Value;
            With(key, new KeyboardShortcut(KeyCode.F9, KeyCode.LeftCommand), () =>
            {
                // Waiting 70 frames lets the new shortcut be parsed before it is pressed.
                EngineHost.RunFrames(70);   // the shortcut is parsed again after a second
                Assert.True(Host.HostProgram.Press("F9 + LeftCommand"));
                Assert.Equal(!before, ModConfig.EnableSpacing.Value);
                // The second press toggles spacing back while the shortcut is still bound.
                Host.HostProgram.Press("F9 + LeftCommand");
            });
            Assert.Equal(before, ModConfig.EnableSpacing.Value);
            // Further frames let the restored shortcut be parsed again for later tests.
            EngineHost.RunFrames(70);
        }

        [Fact]
        public void ULeftAltTurnsTropicFreeOnAndABlueprintAcrossATropicLineHasNoTropicCondition()
        {
            // two belts three rows apart, pasted with the lower one on row 9: the upper one lies beyond the tropic line at row 10
            var bp = new BlueprintData { areas = new[] { new BlueprintArea { width = 1, height = 3 } } };
            // The y offsets 0 and 2 give indices 0 and 1, so the two belts sit three rows apart in
            // a 1×3 area.
            bp.buildings = new[] { 0, 2 }.Select(y => new BlueprintBuilding { index = y / 2, localOffset_y = y, localOffset_y2 = y, itemId = 2001, modelIndex = (short)LDB.items.Select(2001).ModelIndex }).ToArray();
            GameMain.mainPlayer.controller.OpenBlueprintPasteMode(bp, "", false);
            Planet.physics.raycastLogic.AimAt(At(BlueprintUtils.GetLongitudeRad(GameMain.mainPlayer.position.normalized) * Mathf.Rad2Deg - 3f, 9 * LatPer * Mathf.Rad2Deg));   // within reach
            EngineHost.RunFrame();
            // A preview counts as tropic-blocked when its condition number falls between 45 and
            // 48.
            Func<bool> tropic = () => PastePreviews().Any(p => (int)p.condition >= 45 && (int)p.condition <= 48);
            Assert.True(tropic());
            Vector3[] dot = { At(100.1f, 20f) };   // between two longitude lines of its band
            BlueprintUtils.SnapTropic(dot, 1, 200);
            // Before the toggle, SnapTropic moves a point lying between longitude lines.
            Assert.NotEqual(At(100.1f, 20f), dot[0]);
            Assert.True(Host.HostProgram.Press("U + LeftAlt"));
            try
            {
                Assert.True(BPTropicFree.TropicFreeFeature.Enabled);
                dot[0] = At(100.1f, 20f);
                BlueprintUtils.SnapTropic(dot, 1, 200);
                // With tropic-free on, SnapTropic leaves the same point where it was.
                Assert.Equal(At(100.1f, 20f), dot[0]);
                Assert.Contains("Enable = true", _host.ConfigText("BPTropicFree.cfg"));
                Assert.False(tropic());
            }
            finally { Host.HostProgram.Press("U + LeftAlt"); GameMain.mainPlayer.controller.actionBuild.Close(); }
            Assert.False(BPTropicFree.TropicFreeFeature.Enabled);
        }

        private static List<BuildPreview> PastePreviews() => GameMain.mainPlayer.controller.actionBuild.blueprintPasteTool.buildPreviews;

        [Theory]
        [InlineData("95, 30, -5", "", 45f, 1.7818f, true)]    // too few usable latitudes: the default table
        [InlineData("30;60", "1,2,3", -75f, 3f, false)]       // padded to 0..90, three bands, southern mirrored
        [InlineData("30 60", "1,2", 45f, 1.7f, true)]         // per-band count mismatch: interpolation
        [InlineData("45,0,90", "", 90f, 1.6f, false)]         // sorted; exactly 90 falls in the last band
        public void BandTableParsingAndFallbacks(string lats, string perBand, float latitude, float cells, bool warns)
        {
            try
            {
                // Arguments after the two table strings are 1.8 and 1.6, the values the fallback
                // rows use.
                TropicBands.Reload(lats, perBand, 1.8f, 1.6f);
                Assert.Equal(cells, TropicBands.CellsForLatitude(latitude), 3);
                Assert.Equal(warns, TropicBands.Warning.Length > 0);
                // However the input is parsed, the table always starts at 0° and ends at 90°.
                Assert.Equal(0f, TropicBands.Latitudes[0]);
                Assert.Equal(90f, TropicBands.Latitudes.Last());
            }
            finally { ModConfig.ApplyChanges(); }
        }
    }
}
