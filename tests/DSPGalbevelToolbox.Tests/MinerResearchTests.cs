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
        public MinerResearchTests(HostFixture host) { _host = host; _host.Reset(); }

        internal static PlanetFactory Factory => GameMain.localPlanet.factory;
        internal static void Click(string name) => GameObject.Find(name).GetComponent<Button>().onClick.Invoke();
        internal static bool RunUntil(Func<bool> done, int frames = 600)
        {
            for (int i = 0; i < frames && !done(); i++) EngineHost.RunFrame();
            return done();
        }
        internal static List<PrebuildData> Prebuilds(int protoId) =>
            Enumerable.Range(1, Factory.prebuildCursor - 1).Select(i => Factory.prebuildPool[i]).Where(p => p.id > 0 && p.protoId == protoId).ToList();
        internal static int AddVeinBlob(EVeinType type, int group, float lat, float lon, float spacingDeg)
        {
            int first = 0;
            for (int k = 0; k < 4; k++)
            {
                int id = Factory.AddVeinData(new VeinData { type = type, productId = 1004, amount = 9000, groupIndex = (short)group, modelIndex = (short)(100 + (int)type),
                    pos = StandInWorld.SurfacePoint(lat + (k & 1) * spacingDeg, lon + (k >> 1) * spacingDeg, 200f) });
                if (first == 0) first = id;
            }
            Factory.RecalculateAllVeinGroups();
            return first;
        }

        [Fact]
        public void G1_FilterWindowListsVeinTypesWithCountsAndSavesTheTicks()
        {
            Assert.True(Host.HostProgram.Press("LeftControl + LeftShift + T"));
            Assert.True(GameObject.Find("GMP_FilterWin").activeInHierarchy);
            Toggle[] rows = { GameObject.Find("vt0").GetComponent<Toggle>(), GameObject.Find("vt1").GetComponent<Toggle>() };
            Assert.Equal(new[] { "Iron vein ×4", "Copper vein ×4" }, rows.Select(t => t.GetComponentsInChildren<Text>(true).Last().text));
            rows[0].isOn = false;
            Assert.Contains("筛选窗口勾选的矿脉类型 = 2", _host.ConfigText("DSPGalbevelToolbox.cfg"));
            Host.HostProgram.Press("LeftControl + LeftShift + T");
            Assert.False(GameObject.Find("GMP_FilterWin") != null && GameObject.Find("GMP_FilterWin").activeInHierarchy);
            // Reopening restores the saved ticks.
            Host.HostProgram.Press("LeftControl + LeftShift + T");
            Assert.False(GameObject.Find("vt0").GetComponent<Toggle>().isOn);
            Assert.True(GameObject.Find("vt1").GetComponent<Toggle>().isOn);
            Click("allBtn");
            Host.HostProgram.Press("LeftControl + LeftShift + T");
            Assert.Contains("筛选窗口勾选的矿脉类型 = \n", _host.ConfigText("DSPGalbevelToolbox.cfg").Replace("\r", ""));
        }

        [Fact]
        public void G2G3_ConfirmPlacesMinersAsPrebuildsWithSubstationsRelaysAndNormalisedSpeed()
        {
            GameMain.history.itemUnlocked.Add(2316);
            GameMain.history.itemUnlocked.Add(2212);
            int firstTi = AddVeinBlob(EVeinType.Titanium, 3, -8f, -45f, 0.55f);
            StorageComponent pack = GameMain.mainPlayer.package;
            int miners0 = pack.GetItemCount(2316), subs0 = pack.GetItemCount(2212);
            int tips0 = UIRealtimeTip.StandInHistory.Count;

            Host.HostProgram.Press("LeftControl + LeftShift + T");
            Click("okBtn");
            Assert.True(RunUntil(() => UIRealtimeTip.StandInHistory.Skip(tips0).Any(t => t.StartsWith("已摆放")), 1200));

            // Copper (group 2) and titanium (group 3) get a miner each; iron is already mined.
            List<PrebuildData> miners = Prebuilds(2316);
            Assert.Equal(2, miners.Count);
            var covered = miners.Select(m => m.parameters.Skip(2048).TakeWhile(v => v > 0).OrderBy(v => v).ToArray()).OrderBy(a => a[0]).ToList();
            Assert.Equal(new[] { 2, 4, 6, 8 }, covered[0]);
            Assert.Equal(Enumerable.Range(firstTi, 4), covered[1]);
            Assert.All(miners, m => { Assert.Equal(0, m.itemRequired); Assert.Equal(30000, m.parameters[329]); });
            Assert.Equal(miners0 - 2, pack.GetItemCount(2316));

            // A substation on the 21 m ring beside each miner, and relays between the two.
            List<PrebuildData> subs = Prebuilds(2212);
            foreach (PrebuildData m in miners)
                Assert.Contains(subs, s => Mathf.Abs(Vector3.Distance(s.pos.normalized * 200f, m.pos.normalized * 200f) - 21f) < 1.5f);
            Assert.True(subs.Count >= 3, "substations and relays: " + subs.Count);
            Assert.Equal(subs0 - subs.Count, pack.GetItemCount(2212));

            // Built, a miner set to 100% is brought back to the configured 300% by the window's speed button.
            int pbId = Enumerable.Range(1, Factory.prebuildCursor - 1).First(i => Factory.prebuildPool[i].protoId == 2316);
            int eid = Factory.BuildFinally(GameMain.mainPlayer, pbId);
            int mid = Factory.entityPool[eid].minerId;
            Factory.factorySystem.minerPool[mid].speed = 10000;
            Host.HostProgram.Press("LeftControl + LeftShift + T");
            Click("speedBtn");
            Assert.Equal(30000, Factory.factorySystem.minerPool[mid].speed);
            Host.HostProgram.Press("LeftControl + LeftShift + T");
        }
    }
}
