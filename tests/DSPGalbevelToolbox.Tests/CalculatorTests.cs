/*
 * Tests the toolbox calculator on window tab 1 and the UGUI host behind the window. UI tests open
 * a sub-tab with OpenCalc, press named buttons through Click (which runs two frames), and read the
 * results from GameMain data, OrbitCalcUI or named Text objects. Background scans are waited on
 * with RunUntil. Dispose closes the window after each test, and tests that change fonts, language,
 * render mode or scale restore them in finally blocks. The final group calls the planners and
 * OrbitMath directly with fixed inputs.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using DSPBlueprintOffset;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DSPGalbevelToolbox.Tests
{
    /// <summary>The calculator on toolbox tab 1 (cloud plan, sphere layers, receiver and ejector scans) and the UI host.</summary>
    [Collection("host")]
    public class CalculatorTests : IDisposable
    {
        private readonly HostFixture _host;
        public CalculatorTests(HostFixture host) { _host = host; _host.Reset(); }

        public void Dispose()
        {
            // The reset tab and the hotkey press run only when the window is open, so the next
            // test starts with the window closed on tab 0.
            if (!BlueprintOffsetPlugin.Instance._showWindow) return;
            BlueprintOffsetPlugin.Instance._uiTab = 0;
            Host.HostProgram.Press("LeftAlt + Alpha5");
        }

        private static void Click(string name)
        {
            GameObject go = GameObject.Find(name);
            Assert.True(go != null, name + " not found");
            go.GetComponent<Button>().onClick.Invoke();
            // Two frames let the button's effect and the redrawn window settle before the caller
            // reads them.
            EngineHost.RunFrames(2);
        }

        private static void OpenCalc(int sub)
        {
            if (!BlueprintOffsetPlugin.Instance._showWindow) Host.HostProgram.Press("LeftAlt + Alpha5");
            EngineHost.RunFrame();
            Click("TB_Tab1");
            Click("osub" + sub);
        }

        /// <summary>
        /// A missing object gives an empty string rather than an exception, so a Contains check
        /// inside RunUntil keeps waiting instead of failing early.
        /// </summary>
        private static string TextOf(string path) { GameObject go = GameObject.Find(path); return go != null ? go.GetComponent<Text>().text : ""; }
        private static DysonSphere Sphere => GameMain.data.dysonSpheres[0];

        [Fact]
        public void CloudButtonLeavesTwentyEnabledOrbits()
        {
            DysonSwarm swarm = Sphere.swarm;
            // Orbit 2 is made empty, disabled and aimed at identity, so the plan has to re-aim it,
            // re-enable it and move it to the outer radius.
            swarm.NewOrbitAtIndex(2, 30000f, Quaternion.identity);   // empty, mis-aimed, disabled
            swarm.SetOrbitEnable(2, false);
            // Orbits 21 and 22 are above the twenty that the plan keeps. Because they are empty,
            // the button deletes them.
            swarm.NewOrbitAtIndex(21, 30000f, Quaternion.identity);  // over the limit, empty
            swarm.NewOrbitAtIndex(22, 30000f, Quaternion.identity);
            // Orbit 1 already carries sails, and its normal must survive the planning unchanged.
            Vector3 sailedUp = swarm.orbits[1].up;
            OpenCalc(0);
            Click("btnCloud");
            Assert.Equal(20, swarm.orbits.Count(o => o.id > 0 && o.enabled));
            Assert.False(swarm.OrbitExist(21) || swarm.OrbitExist(22));
            Assert.Equal(120, swarm.orbits[1].count);
            Assert.Equal(sailedUp, swarm.orbits[1].up);
            Assert.True(Vector3.Angle(CloudPlanner.FibonacciNormal(2), swarm.orbits[2].up) < 0.1f);
            Assert.Equal(Sphere.maxOrbitRadius, swarm.orbits[2].radius);
            // The status text must report the two over-limit orbits that were removed.
            Assert.Contains("清理 2 条超限空轨道", OrbitCalcUI.Instance.StatusText);
        }

        [Fact]
        public void CloudButtonWithoutAStarRefuses()
        {
            OpenCalc(0);
            // The star is cleared after the pane opens, so the refusal comes from the button and
            // not from opening the pane.
            GameMain.data.localStar = null;
            Click("btnCloud");
            Assert.Contains("无法创建戴森球数据", OrbitCalcUI.Instance.StatusText);
        }

        [Fact]
        public void PasteDeleteAndStopRotationWorkOnTheSphere()
        {
            OpenCalc(1);
            Click("layer3");
            Click("btnPaste");
            DysonSphereLayer layer = Sphere.layersIdBased[3];
            Assert.NotNull(layer);
            // The counts 60 nodes and 90 frames fit 3 frames per node: 60 × 3 / 2 = 90. Each frame
            // spans 23 to 24.5 degrees of arc.
            Assert.Equal(60, layer.nodeCount);
            Assert.Equal(90, layer.frameCount);
            Assert.All(layer.framePool.Where(f => f != null), f => Assert.InRange(Vector3.Angle(f.nodeA.pos, f.nodeB.pos), 23f, 24.5f));
            Assert.All(layer.nodePool.Where(n => n != null), n => Assert.Equal(3, n.frames.Count));
            Assert.NotEqual(0f, layer.orbitAngularSpeed);

            Click("layer3");
            // A second paste onto the same layer id must log that the layer is taken and change
            // nothing.
            Click("btnPaste");
            Assert.Contains("已被占用", OrbitCalcUI.Instance.LogText);

            Click("btnStopRot");
            Assert.Equal(0f, layer.orbitAngularSpeed);

            int rebuilds = Sphere.modelRenderer.rebuildCount;
            Click("btnDelete");
            Assert.Null(Sphere.layersIdBased[3]);
            // Release happens in the background, so the loop polls up to 200 times, sleeping 5 ms
            // and running a frame each time, until the log reports it.
            for (int i = 0; i < 200 && !OrbitCalcUI.Instance.LogText.Contains("后台释放完成"); i++) { System.Threading.Thread.Sleep(5); EngineHost.RunFrame(); }
            Assert.Contains("后台释放完成，模型已重建", OrbitCalcUI.Instance.LogText);
            // The delete rebuilds the model twice.
            Assert.Equal(rebuilds + 2, Sphere.modelRenderer.rebuildCount);
        }

        private static void RunUntil(Func<bool> done)
        {
            // The loop allows up to 4000 frames, and the final assert fails the test if the scan
            // never finishes.
            for (int i = 0; i < 4000 && !done(); i++) EngineHost.RunFrame();
            Assert.True(done());
        }

        [Fact]
        public void ReceiverScanShowsBarsAdviceAndRanksRockyPlanets()
        {
            OpenCalc(2);
            Click("btnGamma");
            RunUntil(() => OrbitCalcUI.Instance.GammaOutput != null);
            // Forty more frames run after the output appears, so the result panel can fill in its
            // bars and advice.
            EngineHost.RunFrames(40);
            Assert.True(GameObject.Find("gammaResult").activeSelf);
            Assert.False(string.IsNullOrEmpty(TextOf("gammaResult/advice")));
            Assert.Contains("%", TextOf("gammaResult/pc0"));
            Click("btnGammaRank");
            RunUntil(() => TextOf("rankGamma/rankName0").Contains("Stand-in Planet"));
            // The second rank row must not be a gas giant, so only rocky planets are ranked.
            Assert.DoesNotContain("Gas Giant", TextOf("rankGamma/rankName1") ?? "");
        }

        [Fact]
        public void EjectorScanShowsBarsAdviceAndRanksRockyPlanets()
        {
            OpenCalc(3);
            Click("btnEj");
            RunUntil(() => OrbitCalcUI.Instance.EjectorOutput != null);
            EngineHost.RunFrames(40);
            Assert.Contains("纬度可弹射收益表", TextOf("ejResult/advice"));
            Assert.Contains("%", TextOf("ejResult/pc0"));
            Click("btnEjRank");
            RunUntil(() => TextOf("rankEj/rankName0").Contains("Stand-in Planet"));
        }

        /// <summary>Scores sample 0 of a hand-made sample set through the scanner's own scoring.</summary>
        private sealed class EjectorProbe : EjectorScanner { public float Score(Vector3 zenith) => SamplePoint(0, zenith, 0f); }

        [Fact]
        public void EjectorMuzzleIsTheRailEjectorsOnTheTurnedZenith()
        {
            Quaternion rot = Quaternion.Euler(0f, 90f, 0f);
            // Occlusion is turned off, so the score depends only on the elevation limit.
            var probe = new EjectorProbe { orbitUp = Vector3.up, orbitRadius = 1000f, occlusionOn = false };
            probe.Start(new ScanSamples { count = 1, planetPos = new[] { new VectorLF3(-300.0, 0.0, 0.0) }, rot = new[] { rot },
                invRot = new[] { Quaternion.Inverse(rot) }, sunLocal = new Vector3[1], starPos = new VectorLF3(0.0, 0.0, 0.0) });
            // The expected altitude is the planet's real radius plus 4.5 for the pivot and 2.5 for
            // the muzzle.
            Assert.Equal(GameMain.localPlanet.realRadius + 4.5f + 2.5f, probe.localAlt);   // the EM-rail ejector's pivot + muzzle
            // Muzzle 207 m out along the turned zenith (world -z): elevation sin 0.58, open. Along the
            // unturned one (world +x) it would be 0.996, above the 60° limit.
            Assert.Equal(1f, probe.Score(Vector3.right));
        }
            /// <summary>
            /// Inactive children are included, so a label inside a hidden part of the tab can still
            /// be read.
            /// </summary>
            private static string Label(string name) => GameObject.Find(name).GetComponentInChildren<Text>(true).text;

        [Fact]
        public void LanguageChangeRelocalisesTheWindow()
        {
            OpenCalc(0);
            Assert.Equal("计算器", Label("TB_Tab1"));
            try
            {
                Localization.SwitchLanguage(Localization.LCID_ENUS);
                // Three frames let the window pick up the new language before its labels are read.
                EngineHost.RunFrames(3);
                Assert.Equal("Calculator", Label("TB_Tab1"));
                Assert.Equal("Dyson Cloud", Label("osub0"));
            }
            finally { Localization.SwitchLanguage(Localization.LCID_ZHCN); EngineHost.RunFrames(3); }
            // After switching back, the Chinese label must return, so relocalising works in both
            // directions.
            Assert.Equal("戴森云规划", Label("osub0"));
        }

        /// <summary>
        /// Reads the private per-feature fallback flags through reflection, so tests can clear them
        /// afterwards.
        /// </summary>
        private static bool[] Fallback => (bool[])typeof(UguiHost).GetField("_fallback", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void UguiDrawingErrorFallsTheWindowBackToImgui()
        {
            OpenCalc(1);
            try
            {
                // A three-element layer array makes the sphere pane throw while it draws.
                Sphere.layersIdBased = new DysonSphereLayer[3];   // the sphere pane now throws while drawing
                EngineHost.RunFrames(8);
                Assert.False(UguiHost.UseUgui(UguiHost.FMainToolbox));
                // Only the failing feature falls back. The hover coordinate display stays on UGUI.
                Assert.True(UguiHost.UseUgui(UguiHost.FHoverCoord));
                Assert.Contains(BepInEx.Logging.Logger.Snapshot(), l => l.Contains("工具箱窗口 UGUI 渲染异常，已回退 IMGUI"));
                // The UGUI window object is gone, and an IMGUI window with the toolbox title is
                // drawn in its place.
                Assert.Null(GameObject.Find("TB_ToolboxWin"));
                Assert.Contains(GUI.StandInWindowTitles, t => t.StartsWith("妙妙蓝图工具箱"));
            }
            finally { Fallback[UguiHost.FMainToolbox] = false; _host.Reset(); }
        }

        [Fact]
        public void ImguiRenderModeFromConfigDrawsEveryFeatureWithImgui()
        {
            // A separate config file sets the render mode to IMGUI without changing the plugin's
            // own config.
            var cfg = new ConfigFile(System.IO.Path.Combine(_host.Root, "imgui-mode.cfg"), true);
            cfg.Bind("UI/界面", "界面渲染层", "UGUI", "").Value = "IMGUI";
            try
            {
                UguiHost.Init(cfg);
                Assert.All(Enumerable.Range(0, UguiHost.FeatureCount), f => Assert.False(UguiHost.UseUgui(f)));
                Host.HostProgram.Press("LeftAlt + Alpha5");
                Assert.Contains(GUI.StandInWindowTitles, t => t.StartsWith("妙妙蓝图工具箱"));
            }
            finally { UguiHost.Init(BlueprintOffsetPlugin.Instance.Config); Array.Clear(Fallback, 0, Fallback.Length); }
        }

        [Fact]
        public void FontHealthCheckRebuildsThroughTheChainAndRebindsEveryText()
        {
            OpenCalc(0);
            var saved = Font.StandInOSFonts.ToList();
            try
            {
                int logged = BepInEx.Logging.Logger.Snapshot().Count(l => l.Contains("字体就绪: 层3"));
                // With every CJK font removed from the OS list, the rebuild has to fall through to
                // layer 3, which does not cover CJK.
                Font.StandInOSFonts.RemoveAll(f => f.Cjk);
                UnityEngine.Object.Destroy(UguiHost.Font);
                // Sixty-one frames give the periodic health check time to notice the destroyed
                // font and rebuild it.
                EngineHost.RunFrames(61);
                Assert.True(UguiHost.Font != null);
                Assert.False(UguiHost.Font.StandInCoversCjk);
                // Exactly one new layer-3 log line must appear, so the rebuild ran once.
                Assert.Equal(logged + 1, BepInEx.Logging.Logger.Snapshot().Count(l => l.Contains("字体就绪: 层3")));
                // Every Text under the window, including inactive ones, must point at the new font
                // object.
                Assert.All(GameObject.Find("TB_ToolboxWin").GetComponentsInChildren<Text>(true), t => Assert.Same(UguiHost.Font, t.font));
            }
            finally
            {
                Font.StandInOSFonts.Clear(); Font.StandInOSFonts.AddRange(saved);
                UnityEngine.Object.Destroy(UguiHost.Font);
                // The font is destroyed again after the OS list is restored, so the health check
                // rebuilds a font that covers CJK, as checked after the block.
                EngineHost.RunFrames(61);
            }
            Assert.True(UguiHost.Font.StandInCoversCjk);
        }

        [Fact]
        public void UiScaleEntryScalesTheRegisteredWindow()
        {
            OpenCalc(0);
            var scale = BlueprintOffsetPlugin.Instance.Config.Bind("UI/界面", "界面缩放/UiScale", 0.9f, "");
            Assert.Equal(0.9f, GameObject.Find("TB_ToolboxWin").transform.localScale.x, 3);
            try
            {
                scale.Value = 1.2f;
                EngineHost.RunFrame();
                Assert.Equal(1.2f, GameObject.Find("TB_ToolboxWin").transform.localScale.x, 3);
                // A value of 5 is clamped, and the window's scale ends at 2.
                scale.Value = 5f;
                EngineHost.RunFrame();
                Assert.Equal(2f, GameObject.Find("TB_ToolboxWin").transform.localScale.x, 3);
            }
            finally { scale.Value = 0.9f; EngineHost.RunFrame(); }
        }
            private static float[] ScanEjector()
        {
            Click("osub2"); Click("btnGamma");            // a receiver scan takes the sample cache
            Click("osub3"); Click("btnEj");
            RunUntil(() => OrbitCalcUI.Instance.EjectorOutput != null);
            // Clone copies the band averages, so the comparison keeps this scan's values.
            return (float[])OrbitCalcUI.Instance.EjectorOutput.bandAvg.Clone();
        }

        [Fact]
        public void EjectorScanOfAChosenPlanetMatchesTheScanMadeStandingOnIt()
        {
            StarData star = GameMain.data.localStar;
            var far = new PlanetData { galaxy = star.galaxy, star = star, id = 103, index = 2, name = "Far Rock", displayName = "Far Rock", type = EPlanetType.Desert,
                radius = 600f, scale = 1f, orbitRadius = 1.6f, orbitalPeriod = 9000.0, rotationPeriod = 700.0, obliquity = 12f, sunDistance = 1.6 };
            star.planets = star.planets.Concat(new[] { far }).ToArray();
            star.planetCount = 3;
            // Pausing keeps the game time still, so both scans sample the same positions.
            GameMain.isPaused = true;   // both scans sample the same year
            OpenCalc(3);
            // The first scan picks row 1 while standing on the local planet.
            Click("btnTarget");
            Click("row1");
            float[] chosen = ScanEjector();
            GameMain.data.localPlanet = far;
            Click("btnTarget");
            // Once Far Rock is the local planet, row 0 is picked, and the two band-average arrays
            // must be exactly equal.
            Click("row0");
            Assert.Equal(chosen, ScanEjector());
        }

        // ───── rules ─────

        [Theory]
        [InlineData(null, false, 0)]
        [InlineData("DYBP:0,1,1,1,0 no payload here", false, 0)]
        [InlineData("DY\"BP:0,1,1,1,0\"QUJDRA==\"", false, 0)]
        [InlineData("DYBP:0,1,1,1\"QUJDREVGR0g=\"", false, 0)]
        [InlineData("DYBP:0,1,1,x,0\"QUJDREVGR0g=\"", false, 0)]
        [InlineData("DYBP:0,1,1,2,30\"QUJDREVGR0g=\"", true, 2)]
        public void TryParseHeaderReadsTypeAndRefusesBrokenHeaders(string text, bool ok, int type)
        {
            // Only the last case parses. The fourth header field gives type 2 and the fifth gives
            // latitude 30. The other cases are null, a missing quoted payload, a broken prefix,
            // only four fields, and a non-number field. Each of these fails with an error and a
            // type of 0.
            Assert.Equal(ok, SphereBlueprintPlanner.TryParseHeader(text, out int bpType, out int lat, out string error));
            Assert.Equal(type, bpType);
            Assert.Equal(ok, error == null);
            if (ok) Assert.Equal(30, lat);
        }

        [Theory]
        [InlineData(-1f, 0f)]       // no layer
        [InlineData(0f, -1000f)]    // a layer on the outer radius
        [InlineData(-999f, -1000f)]
        [InlineData(-1000f, 0f)]    // exactly one gap below: the outer radius is free
        public void PlanRadiusStepsInsideALayerCloserThanTheGap(float layerOffset, float expectedOffset)
        {
            DysonSphere sphere = Sphere;
            // An offset of -1 means no layer is added. For any other offset, layer 1 is placed
            // that far inside the outer radius.
            if (layerOffset <= 0f && layerOffset != -1f) sphere.AddLayerOnId(1, sphere.maxOrbitRadius + layerOffset, Quaternion.identity, 0f);
            // Worked cases: a layer at max - 999 is closer than the 1000 gap, so the plan steps in
            // to max - 1000. A layer at max - 1000 is a full gap below, so max itself is returned.
            Assert.Equal(sphere.maxOrbitRadius + expectedOffset, new SphereBlueprintPlanner().PlanRadius(sphere));
        }

        [Fact]
        public void OrbitNormalsAreUnitDescendingAndSpreadApart()
        {
            Vector3[] n = Enumerable.Range(1, 20).Select(CloudPlanner.FibonacciNormal).ToArray();
            Assert.All(n, v => Assert.Equal(1f, v.magnitude, 4));
            // The twenty normals run from y = 0.95 down to y = -0.95. Every pair must be more than
            // 25 degrees apart.
            Assert.Equal(0.95f, n[0].y, 4);
            Assert.Equal(-0.95f, n[19].y, 4);
            for (int i = 0; i < 20; i++)
                for (int j = i + 1; j < 20; j++) Assert.True(Vector3.Angle(n[i], n[j]) > 25f, i + "/" + j);
        }

        [Theory]
        [InlineData(0, 0, 0, 0, -1)]
        [InlineData(0, 90, 1, 0, 0)]
        [InlineData(90, 37, 0, 1, 0)]
        [InlineData(-30, 180, 0, -0.5, 0.8660254)]
        public void LatLonToDirAndBack(double lat, double lon, float x, float y, float z)
        {
            Vector3 d = OrbitMath.LatLonToDir(lat, lon);
            Assert.True((d - new Vector3(x, y, z)).magnitude < 1e-5f, d.ToString());
            // The direction is scaled by 3 before it is converted back, so the conversion must not
            // depend on vector length.
            OrbitMath.DirToLatLon(d * 3f, out float la, out float lo);
            Assert.Equal((float)lat, la, 3);
            // Longitude is checked only away from the poles, where it is undefined.
            if (Math.Abs(lat) < 90) Assert.Equal((float)lon, lo, 3);
        }

        [Fact]
        public void ElevationUsesTheRotatedZenithAndOcclusionNeedsABodyAhead()
        {
            Quaternion tilt = Quaternion.AngleAxis(90f, Vector3.forward);   // local up → world -x
            VectorLF3 muzzle = new VectorLF3(0, 0, 0);
            // With local up turned to world -x, a target at -100 on x lies straight up (sin 1) and
            // one on +y lies on the horizon (0). The target at 0.5 on x gives -1.
            Assert.Equal(1f, OrbitMath.EjectorElevSin(tilt, new VectorLF3(-100, 0, 0), muzzle, Vector3.up), 4);
            Assert.Equal(0f, OrbitMath.EjectorElevSin(tilt, new VectorLF3(0, 100, 0), muzzle, Vector3.up), 4);
            Assert.Equal(-1f, OrbitMath.EjectorElevSin(tilt, new VectorLF3(0.5, 0, 0), muzzle, Vector3.up));
            // A body ahead at 150 off the aim line blocks the shot. The same body at 200 off the
            // line does not, and a body behind the muzzle never blocks.
            Assert.True(OrbitMath.Occluded(muzzle, Vector3.right, new VectorLF3(1000, 150, 0), 50));
            Assert.False(OrbitMath.Occluded(muzzle, Vector3.right, new VectorLF3(1000, 200, 0), 50));
            Assert.False(OrbitMath.Occluded(muzzle, Vector3.right, new VectorLF3(-1000, 0, 0), 50));
            Assert.Equal(1f, OrbitMath.GammaStrength(Vector3.up, Vector3.up));
            // Strength is 1 when aligned, 0.5 at 90 degrees and 0 when opposite, which fits (1 +
            // cos) / 2.
            Assert.Equal(0.5f, OrbitMath.GammaStrength(Vector3.right, Vector3.up), 4);
            Assert.Equal(0f, OrbitMath.GammaStrength(Vector3.down, Vector3.up));
        }
    }
}
