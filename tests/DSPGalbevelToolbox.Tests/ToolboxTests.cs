/*
 * Tests drive the toolbox through the shared host. Key combos go through Host.HostProgram.Press,
 * buttons are found by GameObject name and invoked, and EngineHost.RunFrame advances one frame so
 * the UI catches up with each change. The constructor resets the host and closes the window, so
 * every test starts with the toolbox hidden. The window tests check tab contents, config writes,
 * hotkey rebinding and once-per-press toggling. The transform tests call LinearTransformBlueprint
 * directly on a three-building blueprint and compare every offset and yaw.
 */
using DSPBlueprintOffset;
using DSPGalbevelToolbox;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DSPGalbevelToolbox.Tests
{
    /// <summary>The toolbox window (T1), hotkey combos (T3) and the blueprint linear transform of BlueprintOffsetPlugin.</summary>
    [Collection("host")]
    public class ToolboxTests
    {
        private readonly HostFixture _host;
        /// <summary>
        /// Reset must come first, because Close reads the plugin instance that the reset leaves in
        /// place.
        /// </summary>
        public ToolboxTests(HostFixture host) { _host = host; _host.Reset(); Close(); }

        /// <summary>
        /// Re-reads the static Instance on every use, so it always sees the instance the host
        /// currently holds.
        /// </summary>
        private static BlueprintOffsetPlugin P => BlueprintOffsetPlugin.Instance;
        /// <summary>
        /// Toggles only when the window is shown, so calling it twice never reopens it. The extra
        /// frame lets the UI finish tearing down.
        /// </summary>
        private static void Close() { if (P._showWindow) BlueprintOffsetPlugin.ToggleToolboxWindow(); EngineHost.RunFrame(); }
        /// <summary>
        /// GameObject.Find returns only active objects, so clicking a hidden or missing button
        /// fails the test with a null reference instead of passing silently.
        /// </summary>
        private static void Click(string name) { GameObject.Find(name).GetComponent<Button>().onClick.Invoke(); EngineHost.RunFrame(); }
        /// <summary>
        /// A tab's rows count as shown only while they are active, so a null from Find means the
        /// row is hidden or was never built.
        /// </summary>
        private static bool Shown(string name) => GameObject.Find(name) != null;

        [Fact]
        public void HotkeyAndPlanetCardButtonOpenTheWindowAndEachTabShowsItsRows()
        {
            Assert.True(Host.HostProgram.Press("LeftAlt + Alpha5"));
            Assert.True(Shown("TB_ToolboxWin"));
            Click("TB_Tab0");
            Assert.True(Shown("TB_Sw_BuilderMode") && Shown("TB_Act_CollectDecorations") && Shown("TB_MinerSpeedApply"));
            Click("TB_Tab1");
            Assert.False(Shown("TB_Sw_BuilderMode"));
            Assert.NotEmpty(GameObject.Find("TB_CalcHost").GetComponentsInChildren<Text>());
            Click("TB_Tab2");
            // Row 0 of the hotkeys tab must show the same text as GetHotkeyText, which ties row 0
            // to the toolbox combo.
            Assert.Equal(P.GetHotkeyText(), GameObject.Find("TB_HkText0").GetComponent<Text>().text);
            // The apply buttons are numbered from 0, so with n entries the last one is
            // TB_HkApply(n-1).
            Assert.True(Shown("TB_HkApply" + (HotkeyHub.Entries.Length - 1)) && Shown("TB_HkResetAll"));
            Host.HostProgram.Press("LeftAlt + Alpha5");
            Assert.False(Shown("TB_ToolboxWin"));
            EngineHost.RunFrames(61);   // the planet card button is (re)made once a second
            // The button comes from the timed rebuild, so it can only be found after the frames
            // above.
            Click("galbevel-toolbox-button");
            Assert.True(Shown("TB_ToolboxWin"));
            // A second click on the same button closes the window, so the button toggles rather
            // than only opens.
            Click("galbevel-toolbox-button");
            Assert.False(Shown("TB_ToolboxWin"));
        }

        [Fact]
        public void SwitchRowWritesItsConfigEntryAndActionButtonCollectsDecorations()
        {
            Host.HostProgram.Press("LeftAlt + Alpha5");
            Click("TB_Tab0");
            Toggle t = GameObject.Find("TB_Sw_BuilderMode").GetComponent<Toggle>();
            bool before = BuildFeatures.BuilderModeOn;
            t.isOn = !t.isOn;
            // Flipping the toggle must update the ConfigEntry at once, with no Apply step.
            Assert.Equal(!before, BuildFeatures.BuilderModeEnable.Value);
            // Stripping \r makes the check independent of line endings. The leading \n makes the
            // key match only at the start of a line in the saved file.
            Assert.Contains("\n建造师模式 = " + (!before).ToString().ToLowerInvariant(), _host.ConfigText("DSPGalbevelToolbox.cfg").Replace("\r", ""));
            // Flipping back restores the original mode, so later tests see the value they started
            // with.
            t.isOn = !t.isOn;
            Assert.Equal(before, BuildFeatures.BuilderModeOn);
            // This precondition ensures at least one decoration is still uncollected, so the click
            // below has something to change.
            Assert.Contains(GameMain.gameScenario.doodadManager.messages, m => m != null && !m.decorationCollected);
            Click("TB_Act_CollectDecorations");
            // Null slots in the message list are allowed. Every non-null message must be marked as
            // collected.
            Assert.All(GameMain.gameScenario.doodadManager.messages, m => Assert.True(m == null || m.decorationCollected));
            Close();
        }

        [Fact]
        public void HotkeysTabMovesAComboRefusesBadTextAndResetsAll()
        {
            Host.HostProgram.Press("LeftAlt + Alpha5");
            Click("TB_Tab2");
            string before = P.GetHotkeyText();
            InputField f = GameObject.Find("TB_HkField0").GetComponent<InputField>();
            f.text = "LeftAlt + Nope";
            // The unknown key name "Nope" must be refused and leave the combo unchanged.
            Click("TB_HkApply0");
            Assert.Equal(before, P.GetHotkeyText());
            f.text = "LeftAlt + Q";
            Click("TB_HkApply0");
            // The entered "LeftAlt + Q" is shown as "Q + LeftAlt": main key first, then the
            // modifier.
            Assert.Equal("Q + LeftAlt", GameObject.Find("TB_HkText0").GetComponent<Text>().text);
            Assert.EndsWith("(Q + LeftAlt)", GameObject.Find("TB_TitleText").GetComponent<Text>().text);
            Assert.Contains("Q + LeftAlt", _host.ConfigText("DSPGalbevelToolbox.cfg"));
            // The window is still open from the start of the test. It stays open here, which shows
            // the old combo no longer toggles it.
            Host.HostProgram.Press("LeftAlt + Alpha5");
            Assert.True(P._showWindow);
            Host.HostProgram.Press("LeftAlt + Q");
            Assert.False(P._showWindow);
            // Reopens the window, so the reset-all button can be found and clicked.
            Host.HostProgram.Press("LeftAlt + Q");
            Click("TB_HkResetAll");
            Host.HostProgram.Press("LeftAlt + Alpha5");   // back on the default combo
            Assert.False(P._showWindow);
        }

        [Fact]
        public void HoldingTheComboTogglesOncePerPress()
        {
            EngineHost.Hold(KeyCode.LeftAlt);
            EngineHost.Hold(KeyCode.Alpha5);
            // Four frames with both keys held must give a single toggle, which opens the window.
            EngineHost.RunFrames(4);
            Assert.True(P._showWindow);
            EngineHost.Release(KeyCode.Alpha5);
            EngineHost.RunFrame();
            // Releasing Alpha5 and pressing it again counts as a new press, so the window closes.
            EngineHost.Hold(KeyCode.Alpha5);
            EngineHost.RunFrames(2);
            EngineHost.ReleaseAll();
            Assert.False(P._showWindow);
            // LeftAlt + W is read only in a game; ComboTick still sees its release out of one, so the next press counts.
            bool nc = BuildFeatures.NoCollideEnable.Value;
            EngineHost.Hold(KeyCode.LeftAlt);
            EngineHost.Hold(KeyCode.W);
            EngineHost.RunFrame();
            GameData data = GameMain.data;
            // With GameMain.data cleared, the release frame runs as if no game were loaded. The
            // data is put back before the next press.
            GameMain.data = null;
            EngineHost.ReleaseAll();
            EngineHost.RunFrame();
            GameMain.data = data;
            Host.HostProgram.Press("LeftAlt + W");
            // The held press flipped the flag and the full press flipped it back. Equality
            // therefore shows both presses counted, including the one after a release seen outside
            // a game.
            Assert.Equal(nc, BuildFeatures.NoCollideEnable.Value);
        }

        // Three buildings: A (0,0) yaw 0; B (4,0) z 1 yaw 90; C from (2,2) to (4,2) yaw 270. Box x 0..4, y 0..2, centre (2,1).
        private static BlueprintData Three() => new BlueprintData { buildings = new[]
        {
            new BlueprintBuilding { index = 0 },
            new BlueprintBuilding { index = 1, localOffset_x = 4, localOffset_x2 = 4, localOffset_z = 1, localOffset_z2 = 1, yaw = 90, yaw2 = 90 },
            new BlueprintBuilding { index = 2, localOffset_x = 2, localOffset_y = 2, localOffset_x2 = 4, localOffset_y2 = 2, yaw = 270, yaw2 = 270 },
        } };

        /// <summary>
        /// The order is x, y, x2, y2, z, yaw, yaw2. The second height, z2, is not compared.
        /// </summary>
        private static float[] Pts(BlueprintBuilding b) => new[] { b.localOffset_x, b.localOffset_y, b.localOffset_x2, b.localOffset_y2, b.localOffset_z, b.yaw, b.yaw2 };

        [Fact]
        public void ScaleTwoAndQuarterTurnAboutTheCentre()
        {
            // Scaled by 2 about (2,1), then turned 90° counter-clockwise about (2,1): (x,y) -> (2-2(y-1), 1+2(x-2)); yaw -90.
            Assert.Null(BlueprintOffsetPlugin.LinearTransformBlueprint(Three(), 2, 2, 2, 90, 1, 0, 0, 0, out BlueprintData r));
            // For A at (0,0): (2-2(-1), 1+2(-2)) = (4,-3). Its yaw 0 - 90 = -90 comes back as 270,
            // so yaws wrap into 0..360.
            Assert.Equal(new float[] { 4, -3, 4, -3, 0, 270, 270 }, Pts(r.buildings[0]));
            // For B at (4,0): (4,5). Its height 1 is scaled by the z factor 2 to give 2, and its
            // yaw 90 - 90 = 0.
            Assert.Equal(new float[] { 4, 5, 4, 5, 2, 0, 0 }, Pts(r.buildings[1]));
            // C's two ends (2,2) and (4,2) map to (0,1) and (0,5), and its yaw 270 - 90 = 180.
            Assert.Equal(new float[] { 0, 1, 0, 5, 0, 180, 180 }, Pts(r.buildings[2]));
        }

        [Theory]
        [InlineData(2, 0, 0, 0, 0, 0, 0, 0, 8, 0, 90)]      // X anchor leftmost: x 0 stays
        [InlineData(2, 0, 2, 0, 0, 0, -4, 0, 4, 0, 90)]     // X anchor rightmost: x 4 stays
        [InlineData(1, 180, 1, 1, 0, 0, 0, 2, -4, 2, 270)]  // about left-middle (0,1)
        [InlineData(1, 180, 1, 2, 0, 0, 8, 2, 4, 2, 270)]   // about right-middle (4,1)
        [InlineData(1, 90, 1, 3, 0, 0, 0, 0, 0, 4, 0)]      // about the origin, counter-clockwise
        [InlineData(1, 90, 1, 3, 1, 0, 0, 0, 0, -4, 180)]   // clockwise
        [InlineData(1, 90, 1, 3, 0, 1, 0, 0, 0, 4, 180)]    // facing opposite
        public void AnchorsDirectionAndFacing(float sx, float rot, int xA, int yA, int dir, int face, float ax, float ay, float bx, float by, float byaw)
        {
            // Only x is scaled by sx. For example, in the rightmost-anchor row, A's x 0 becomes 4
            // + 2(0-4) = -4. In the 180° rows, B's yaw goes from 90 to 270.
            Assert.Null(BlueprintOffsetPlugin.LinearTransformBlueprint(Three(), sx, 1, 1, rot, xA, yA, dir, face, out BlueprintData r));
            Assert.Equal(new[] { ax, ay, bx, by, byaw }, new[] { r.buildings[0].localOffset_x, r.buildings[0].localOffset_y, r.buildings[1].localOffset_x, r.buildings[1].localOffset_y, r.buildings[1].yaw });
        }

        [Theory]
        [InlineData(0f, 1f, 0f, false)]          // zero scale
        [InlineData(float.NaN, 1f, 0f, false)]   // not a number
        [InlineData(1f, 60f, 0f, false)]         // B's height 1 -> 60, past 48.1
        [InlineData(1f, 1f, 90f, true)]          // no buildings
        public void RefusesAndLeavesTheBlueprintAsItWas(float s, float sz, float rot, bool empty)
        {
            BlueprintData d = empty ? new BlueprintData() : Three();
            // The scale s is used for both x and y. Every refusal case uses anchor 1, 0, direction
            // 0 and facing 0.
            string why = BlueprintOffsetPlugin.LinearTransformBlueprint(d, s, s, sz, rot, 1, 0, 0, 0, out BlueprintData r);
            Assert.False(string.IsNullOrEmpty(why));
            // On refusal the output is the very input object, not a copy.
            Assert.Same(d, r);
            // Comparing against a freshly built Three() exposes any in-place write made before the
            // refusal.
            if (!empty) Assert.Equal(Pts(Three().buildings[1]), Pts(d.buildings[1]));
        }
    }
}
