/*
 * Checks the host's start: the four plug-in GUIDs are present, each plug-in logged its start-up
 * line, and no line contains a failure. It then checks that hotkeys pressed through the host reach
 * their plug-ins. Each hotkey test presses its key a second time so the toggled state returns to
 * where it began.
 */
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DSPGalbevelToolbox.Tests
{
    /// <summary>The host's start: every plug-in loads; the plug-ins' own hotkeys reach them through the host's frames.</summary>
    [Collection("host")]
    public class HostStartTests
    {
        private readonly HostFixture _host;
        public HostStartTests(HostFixture host) { _host = host; _host.Reset(); }

        [Fact]
        public void EveryPluginStartsAndLogsItsStartUpLine()
        {
            // The ordinal sort fixes the expected order, so upper-case names come before
            // lower-case ones.
            Assert.Equal(new[] { "DSPGalbevelToolbox", "TropicBeltSpacing", "dsh.hovercoord", "dsp.bpcollidersnap" },
                Chainloader.PluginInfos.Keys.OrderBy(k => k, System.StringComparer.Ordinal));
            string[] log = BepInEx.Logging.Logger.Snapshot();
            Assert.Contains(log, l => l.Contains("Tropic Belt Spacing 1.7.0 已加载"));
            Assert.Contains(log, l => l.Contains("HoverCoord 1.10.11 loaded"));
            Assert.Contains(log, l => l.Contains("DSPBPColliderSnap v2.2.0 已加载"));
            Assert.Contains(log, l => l.Contains("DSPGalbevelToolbox 2.5.2 已加载"));
            Assert.DoesNotContain(log, l => l.Contains("FAILED"));
        }

        [Fact]
        public void F9FlipsTropicSpacingAndSavesItsConfig()
        {
            bool before = TropicBeltSpacing.ModConfig.EnableSpacing.Value;
            Assert.True(Host.HostProgram.Press("F9"));
            Assert.Equal(!before, TropicBeltSpacing.ModConfig.EnableSpacing.Value);
            Assert.Contains("[Spacing 间距]", _host.ConfigText("TropicBeltSpacing.cfg"));
            // Carriage returns are stripped so the check matches either line ending, and the bool
            // is lower-cased as it appears in the file.
            Assert.Contains("\nEnable = " + (!before).ToString().ToLowerInvariant(), _host.ConfigText("TropicBeltSpacing.cfg").Replace("\r", ""));
            Assert.Contains(UIRealtimeTip.StandInHistory, t => t.Contains("回归线传送带间距"));
            Host.HostProgram.Press("F9");
            Assert.Equal(before, TropicBeltSpacing.ModConfig.EnableSpacing.Value);
        }

        [Fact]
        public void HoverCoordHotkeyShowsItsToast()
        {
            Assert.True(Host.HostProgram.Press("K + LeftControl + LeftShift"));
            GameObject label = GameObject.Find("HoverCoord_Ugui");
            Assert.NotNull(label);
            string text = label.transform.Find("text").GetComponent<Text>().text;
            // The toast may be in either language, and its text is passed as the failure message.
            Assert.True(text.Contains("指针坐标：开") || text.Contains("Pointer coords: ON"), text);
            Host.HostProgram.Press("K + LeftControl + LeftShift");
        }
    }
}
