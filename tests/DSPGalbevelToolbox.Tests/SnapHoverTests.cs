using System;
using System.IO;
using System.Linq;
using DSPBPColliderSnap;
using DSPGalbevelToolbox;
using HoverCoord;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DSPGalbevelToolbox.Tests
{
    /// <summary>Blueprint collider snap (S3) and hover coordinates (S4), driven through the host's frames.</summary>
    [Collection("host")]
    public class SnapHoverTests
    {
        private readonly HostFixture _host;
        public SnapHoverTests(HostFixture host) { _host = host; _host.Reset(); }

        private const float R = 200f;
        private static readonly float LngPerGrid = Mathf.PI * 2f / 1000f;   // equator cell of a segment-200 planet
        private static PlanetData Planet => GameMain.mainPlayer.planetData;
        private static BuildTool_BlueprintPaste Paste => GameMain.mainPlayer.controller.actionBuild.blueprintPasteTool;
        private static string SnapCfgPath => Path.Combine(Path.GetDirectoryName(typeof(BPColliderSnapPlugin).Assembly.Location), "DSPBPColliderSnap.cfg");

        /// <summary>A storage (build collider half width 1.425 m) at the corner and a tesla tower (0.57 m) 3 cells east and dy rows north.</summary>
        private static BlueprintData TwoBuildings(int dy)
        {
            var bp = new BlueprintData
            {
                areas = new[] { new BlueprintArea { width = 4, height = 1 + dy } },
                buildings = new[]
                {
                    new BlueprintBuilding { itemId = 2101, modelIndex = 51 },
                    new BlueprintBuilding { itemId = 2201, modelIndex = 44, localOffset_x = 3, localOffset_y = dy, localOffset_x2 = 3, localOffset_y2 = dy },
                },
            };
            bp.CheckBuildingData();
            return bp;
        }

        private static void Aim(float lng, float lat) => Planet.physics.raycastLogic.AimAt(BlueprintUtils.GetDir(lng, lat) * R);

        private static float Lng(Vector3 v) => BlueprintUtils.GetLongitudeRad(v.normalized);
        private static float Lat(Vector3 v) => BlueprintUtils.GetLatitudeRad(v.normalized);

        /// <summary>Snap on by its hotkey (tip, cfg beside the DLL), then the paste tool opened with the blueprint.</summary>
        private static void SnapOnAndPaste(BlueprintData bp)
        {
            var inst = BPColliderSnapPlugin.Instance;
            if (inst.GetEnableSnap()) inst.SetEnableSnap(false);
            Assert.True(Host.HostProgram.Press("LeftControl + LeftShift + J"));
            Assert.True(inst.GetEnableSnap());
            GameMain.mainPlayer.controller.OpenBlueprintPasteMode(bp, "", false);
        }

        private static void SnapOff()
        {
            Host.HostProgram.Press("LeftControl + LeftShift + J");
            Assert.False(BPColliderSnapPlugin.Instance.GetEnableSnap());
        }

        private static BepInEx.Configuration.ConfigEntry<bool> DebugSwitch() =>
            (BepInEx.Configuration.ConfigEntry<bool>)typeof(BPColliderSnapPlugin).GetField("_debugDump", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(BPColliderSnapPlugin.Instance);

        private static void Drag(float lng0, float lat0, float lng1, float lat1)
        {
            Aim(lng0, lat0);
            EngineHost.RunFrame();
            EngineHost.Hold(KeyCode.LeftShift);
            EngineHost.SetMouseButton(0, true);
            EngineHost.RunFrame();
            EngineHost.SetMouseButton(0, false);
            EngineHost.Release(KeyCode.LeftShift);
            Aim(lng1, lat1);
            EngineHost.RunFrame();
        }

        [Fact]
        public void SnapHotkeyThenDragSpacesCopiesByTheirColliders()
        {
            SnapOnAndPaste(TwoBuildings(0));
            Assert.Contains(UIRealtimeTip.StandInHistory, t => t.Contains("蓝图碰撞盒对齐") || t.Contains("BP collider snap"));
            string cfg = File.ReadAllText(SnapCfgPath).Replace("\r", "");
            Assert.Contains("\n启用碰撞盒对齐 = true", cfg);
            Assert.Contains("\n配置版本 = 3", cfg);

            var debug = DebugSwitch();
            debug.Value = true;
            EngineHost.RunFrames(100);   // the check logs at most every 1.5 s
            float start = 1.5f;
            Drag(start, 0f, start + 0.1f, 0f);
            debug.Value = false;
            string check = BepInEx.Logging.Logger.Snapshot().Last(l => l.Contains("实摆验证"));
            // the debug check: predicted against actual footprints of both buildings, no deviation
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(check, @"偏差 dE=\(0\.000,0\.000\) dN=\(0\.000,0\.000\)").Count);
            var tool = Paste;
            // by hand: storage west edge atan(1.425/200.2) left of the anchor, tower east edge 3 cells + atan(0.57/200.2) right,
            // plus the 2.5 mm redundancy
            float stride = 3 * LngPerGrid + Mathf.Atan(0.57f / 200.2f) + Mathf.Atan(1.425f / 200.2f) + 0.0025f / R;
            Assert.True(tool.dotsCursor >= 3, "copies: " + tool.dotsCursor);
            for (int i = 1; i < tool.dotsCursor; i++)
            {
                Assert.Equal(stride, Lng(tool.dotsSnapped[i]) - Lng(tool.dotsSnapped[i - 1]), 4);
                Assert.Equal(0f, Lat(tool.dotsSnapped[i]), 5);
            }
            SnapOff();
        }

        private static readonly float A = Mathf.Atan(1.425f / 200.2f);   // storage half width, in radians at the ground
        private static readonly float B = Mathf.Atan(0.57f / 200.2f);    // tesla tower half width

        /// <summary>
        /// Rows that share no latitude band interlock (the stride is the storage's own width, not the whole span);
        /// a north-south drag steps by the latitude extent plus the 1 cm north-south redundancy.
        /// </summary>
        [Theory]
        [InlineData(3, false)]
        [InlineData(0, true)]
        public void StrideFollowsOverlappingCollidersPerAxis(int dy, bool northSouth)
        {
            SnapOnAndPaste(TwoBuildings(dy));
            float start = 1.5f;
            Drag(start, 0f, northSouth ? start : start + 0.1f, northSouth ? 0.1f : 0f);
            var tool = Paste;
            float stride = 2 * A + (northSouth ? 0.01f : 0.0025f) / R;
            Assert.True(tool.dotsCursor >= 3, "copies: " + tool.dotsCursor);
            for (int i = 1; i < tool.dotsCursor; i++)
            {
                Vector3 a = tool.dotsSnapped[i - 1], b = tool.dotsSnapped[i];
                Assert.Equal(stride, northSouth ? Lat(b) - Lat(a) : Lng(b) - Lng(a), 5);
                Assert.Equal(0f, northSouth ? Lng(b) - Lng(a) : Lat(b), 5);
            }
            SnapOff();
        }

        private static void AddStorage(float lng)
        {
            Vector3 dir = BlueprintUtils.GetDir(lng, 0f);
            Planet.factory.AddEntityDataWithComponents(new EntityData { protoId = 2101, modelIndex = 51, pos = dir * 200.2f, rot = Maths.SphericalRotation(dir, 0f) }, 0);
        }

        /// <summary>
        /// Storages stand west and east of the drag start with gaps (m) to the blueprint's colliders: the first copy moves
        /// flush (2.5 mm) against the one needing the shorter move.
        /// </summary>
        [Theory]
        [InlineData(3f, 5f)]
        [InlineData(5f, 2f)]
        public void MagnetMovesTheFirstCopyFlushAgainstTheNearerBuilding(float westGap, float eastGap)
        {
            float anchor = 300 * LngPerGrid;
            AddStorage(anchor - 2 * A - westGap / R);
            AddStorage(anchor + 3 * LngPerGrid + B + eastGap / R + A);
            SnapOnAndPaste(TwoBuildings(0));
            Drag(anchor, 0f, anchor + 0.1f, 0f);
            var tool = Paste;
            float expected = westGap < eastGap ? anchor - westGap / R + 0.0025f / R : anchor + eastGap / R - 0.0025f / R;
            Assert.Equal(expected, Lng(tool.dotsSnapped[0]), 5);
            Assert.Equal(0f, Lat(tool.dotsSnapped[0]), 5);
            SnapOff();
        }
    
        private static int AddEntity(int protoId, int modelIndex, float lng, float lat)
        {
            Vector3 dir = BlueprintUtils.GetDir(lng, lat);
            return Planet.factory.AddEntityDataWithComponents(new EntityData { protoId = (short)protoId, modelIndex = (short)modelIndex, pos = dir * 200.2f, rot = Maths.SphericalRotation(dir, 0f) }, 0);
        }

        private static Text HoverLabel() => GameObject.Find("HoverCoord_Ugui").transform.Find("text").GetComponent<Text>();

        /// <summary>
        /// Tesla towers (build collider half width 0.57 m) 6 cells east and 6 rows north of the hovered one; also across the
        /// ±180° seam (cell 497: the east one is at -497). By hand: gaps (6 cells - 2 x 0.57 m) / 1.2566 m - 0.005 = 5.0878 cells each way, tower spacing
        /// 3.5 m = 2.7852 cells.
        /// </summary>
        [Theory]
        [InlineData(240, "X轴 5.0878格    Y轴 5.0878格")]
        [InlineData(497, "X轴 5.0878格")]   // the world's own buildings stand near the seam, north of it
        public void PointingAtABuildingDescribesItBesideThePointer(int cell, string gaps)
        {
            Localization.zhcnTable["Tesla tower"] = "电力感应塔";
            bool on = false;
            try
            {
                _host.Reset();
                float lng = cell * LngPerGrid;
                int id = AddEntity(2201, 44, lng, 0f);
                AddEntity(2201, 44, lng + 6 * LngPerGrid, 0f);
                AddEntity(2201, 44, lng, 6 * LngPerGrid);
                Assert.True(Host.HostProgram.Press("K + LeftControl + LeftShift"));
                on = true;
                Planet.physics.raycastLogic.AimAtEntity(id);
                EngineHost.mousePosition = new Vector3(400f, 300f, 0f);
                EngineHost.RunFrames(80);   // the toast goes, the next detection reads the pointer
                Text label = HoverLabel();
                string text = label.text;
                Assert.True(label.gameObject.activeInHierarchy);
                Assert.StartsWith("电力感应塔 #" + id + "\n", text);
                Assert.Contains("X " + cell + ".0000    Y 0.0000", text);
                Assert.Contains(gaps, text);
                Assert.Contains("电力设施 最小间距 2.7852格", text);

                // IMGUI render mode: the renderer draws the same text
                var fallback = (bool[])typeof(DSPBlueprintOffset.UguiHost).GetField("_fallback", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
                fallback[DSPBlueprintOffset.UguiHost.FHoverCoord] = true;
                try
                {
                    EngineHost.RunFrame();
                    Assert.Contains(text, GUI.StandInDrawn);
                }
                finally { fallback[DSPBlueprintOffset.UguiHost.FHoverCoord] = false; }

                Planet.physics.raycastLogic.AimAt(BlueprintUtils.GetDir(lng + 0.2f, 0f) * R);   // bare ground
                EngineHost.RunFrames(50);
                Assert.False(label.gameObject.activeInHierarchy);
            }
            finally
            {
                if (on) Host.HostProgram.Press("K + LeftControl + LeftShift");
                Localization.zhcnTable.Remove("Tesla tower");
                _host.Reset();
            }
        }
    
        /// <summary>
        /// A fresh start of the host from a plug-in folder without the cfg: the newest same-named cfg of a sibling folder is
        /// copied in (its own value kept) and its version entry migrates the old hotkey (LeftAlt + B, then N) to J.
        /// </summary>
        [Fact]
        public void SnapConfigIsRestoredFromTheNewestSiblingAndMigratedAtStart()
        {
            string hostDir = Path.GetDirectoryName(typeof(Host.HostProgram).Assembly.Location).Replace(
                Path.Combine("tests", "DSPGalbevelToolbox.Tests"), Path.Combine("examples", "Host"));
            string tmp = Path.Combine(Path.GetTempPath(), "snapcfg-" + Guid.NewGuid().ToString("N"));
            string now = Path.Combine(tmp, "plugins", "Now");
            try
            {
                Directory.CreateDirectory(now);
                foreach (string f in Directory.GetFiles(hostDir)) if (!f.EndsWith(".cfg")) File.Copy(f, Path.Combine(now, Path.GetFileName(f)));
                void Old(string folder, float radius, int minutesAgo)
                {
                    string p = Path.Combine(tmp, "plugins", folder, "DSPBPColliderSnap.cfg");
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    File.WriteAllText(p, "[对齐/Align]\n磁吸半径(米) = " + radius + "\n[快捷键/Hotkey]\n快捷键 = LeftAlt + B\n[内部/Internal]\n配置版本 = 1\n");
                    File.SetLastWriteTimeUtc(p, DateTime.UtcNow.AddMinutes(-minutesAgo));
                }
                Old("Older", 9.5f, 60);
                Old("Newer", 4.5f, 10);
                var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
                psi.ArgumentList.Add(Path.Combine(now, "Host.dll"));
                psi.ArgumentList.Add("--root");
                psi.ArgumentList.Add(Path.Combine(tmp, "root"));
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    p.StandardInput.WriteLine("quit");
                    string output = p.StandardOutput.ReadToEnd();
                    Assert.True(p.WaitForExit(60000));
                    Assert.Contains("DSPBPColliderSnap v2.2.0 已加载", output);
                }
                string cfg = File.ReadAllText(Path.Combine(now, "DSPBPColliderSnap.cfg")).Replace("\r", "");
                Assert.Contains("\n磁吸半径(米) = 4.5\n", cfg);
                Assert.Contains("\n快捷键 = LeftControl + LeftShift + J\n", cfg);
                Assert.Contains("\n配置版本 = 3\n", cfg);
            }
            finally { Directory.Delete(tmp, true); }
        }

        /// <summary>Newest same-named file of a sibling folder wins (folders starting with '.' or '_' are skipped); an existing cfg is never overwritten.</summary>
        [Fact]
        public void CfgMigratorTakesTheNewestSiblingAndKeepsAnExistingFile()
        {
            string root = Path.Combine(Path.GetTempPath(), "cfgmig-" + Guid.NewGuid().ToString("N"));
            string target = Path.Combine(root, "Now", "X.cfg");
            void Put(string folder, string text, int minutesAgo)
            {
                string p = Path.Combine(root, folder, "X.cfg");
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, text);
                File.SetLastWriteTimeUtc(p, DateTime.UtcNow.AddMinutes(-minutesAgo));
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                Put("A", "older", 60);
                Put("B", "newest", 10);
                Put("C", "old", 30);
                Put("_backup", "hidden", 1);
                Put(".cache", "hidden", 1);
                CfgMigrator.RestorePluginCfg(target, "X.cfg");
                Assert.Equal("newest", File.ReadAllText(target));
                File.WriteAllText(target, "mine");
                CfgMigrator.RestorePluginCfg(target, "X.cfg");
                Assert.Equal("mine", File.ReadAllText(target));
            }
            finally { Directory.Delete(root, true); }
        }

        /// <summary>
        /// The hotkey table's rows hand on to the plug-ins: the hover row rebinds its toggle; resetting the collider-snap
        /// row to its default gives the plug-in's own J.
        /// </summary>
        [Fact]
        public void HotkeyRowsReachHoverAndSnapPlugins()
        {
            var mods = new[] { KeyCode.LeftControl, KeyCode.LeftShift };
            var hover = HotkeyHub.Entries.Single(e => e.LabelEn == "Hover coordinates");
            Assert.Equal("K + LeftControl + LeftShift", hover.GetText());
            Assert.Equal("L + LeftControl + LeftShift", hover.TrySet(KeyCode.L, mods));
            try
            {
                Assert.Contains("L + LeftControl + LeftShift", _host.ConfigText("dsh.hovercoord.cfg"));
                Host.HostProgram.Press("L + LeftControl + LeftShift");
                Assert.Contains("指针坐标：开", HoverLabel().text);
                Host.HostProgram.Press("L + LeftControl + LeftShift");
                Assert.Contains("指针坐标：关", HoverLabel().text);
            }
            finally { hover.TrySet(KeyCode.K, mods); }

            var inst = BPColliderSnapPlugin.Instance;
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var entry = (BepInEx.Configuration.ConfigEntry<string>)typeof(BPColliderSnapPlugin).GetField("_hotkey", flags).GetValue(inst);
            string before = entry.Value;
            try
            {
                var snap = HotkeyHub.Entries.Single(e => e.LabelEn == "BP drag min spacing");
                KeyCode m; KeyCode[] ms;
                Assert.True(HotkeyHub.TryParse(snap.Default, out m, out ms));   // what "reset all" does for this row
                Assert.NotNull(snap.TrySet(m, ms));
                Assert.Equal("J + LeftControl + LeftShift", inst.GetHotkeyText());
            }
            finally
            {
                entry.Value = before;
                typeof(BPColliderSnapPlugin).GetMethod("SaveQuiet", flags).Invoke(inst, null);
            }
        }

        [Theory]
        [InlineData("LeftAlt + 5", "5 + LeftAlt")]                          // bare digit is Alpha5; main key first
        [InlineData("ctrl+shift+k", "K + LeftControl + LeftShift")]          // aliases, any case, no spaces
        [InlineData("LeftAlt + LeftShift", "LeftShift + LeftAlt")]           // only modifiers: the last is the main key
        [InlineData("LeftShift + F5 + LeftShift", "F5 + LeftShift")]         // a repeated modifier counts once
        [InlineData("A + B", null)]                                          // two main keys
        [InlineData("None", null)]
        [InlineData("LeftAlt + Foo", null)]
        public void HotkeyTextParsesAndFormatsBack(string text, string formatted)
        {
            KeyCode m; KeyCode[] mods;
            bool ok = HotkeyHub.TryParse(text, out m, out mods);
            Assert.Equal(formatted != null, ok);
            if (!ok) { Assert.Equal(KeyCode.None, m); Assert.Empty(mods); return; }
            Assert.Equal(formatted, HotkeyHub.Format(m, mods));
        }
    }
}
