using System.Collections.Generic;
using System.Linq;
using DSPBlueprintOffset;
using UnityEngine;
using Xunit;

namespace DSPGalbevelToolbox.Tests
{
    /// <summary>Rules the miner, burier and research jobs rest on: vein clustering and pose coverage, ResolveStyle, the research ranking and prerequisite chase.</summary>
    [Collection("host")]
    public class MinerResearchRuleTests
    {
        private readonly HostFixture _host;
        public MinerResearchRuleTests(HostFixture host) { _host = host; _host.Reset(); }

        static PlanetFactory Factory => GameMain.localPlanet.factory;

        static void AddUngrouped(EVeinType type, float lat, float lon, int count)
        {
            for (int k = 0; k < count; k++)
                Factory.AddVeinData(new VeinData { type = type, productId = 1004, amount = 9000, groupIndex = 0, modelIndex = (short)(100 + (int)type),
                    pos = StandInWorld.SurfacePoint(lat + (k & 1) * 0.55f, lon + (k >> 1) * 0.55f, 200f) });
        }

        static GiantMinerPlacementJob RunJob(EVeinType type)
        {
            var job = new GiantMinerPlacementJob(GameMain.mainPlayer, GameMain.localPlanet, GiantMinerResolver.Find(), null, new HashSet<int> { (int)type }, false);
            for (int i = 0; i < 100000 && !job.Advance(); i++) { }
            return job;
        }

        // Ungrouped veins of one type join one workset when any two lie within 30 m; a lone pair and a
        // fan holding fewer than three veins get no miner.
        [Theory]
        [InlineData(6f, 4, 1, 1)]
        [InlineData(12f, 4, 2, 2)]
        [InlineData(12f, 2, 2, 0)]
        public void UngroupedVeinsClusterByDistanceAndAMinerNeedsThreeVeins(float apartDeg, int veinsEach, int worksets, int miners)
        {
            AddUngrouped(EVeinType.Titanium, 30f, 40f, veinsEach);
            AddUngrouped(EVeinType.Titanium, 30f, 40f + apartDeg, veinsEach);
            GiantMinerPlacementJob job = RunJob(EVeinType.Titanium);
            Assert.Equal(worksets, job.WorksetCount);
            Assert.Equal(miners, job.PlacedCount);
        }

        // Scoring keeps the pose whose fan takes in the most uncovered veins: five in a 10 m row all go to one miner.
        [Fact]
        public void PoseScoringPicksTheFanHoldingTheMostVeins()
        {
            int first = Factory.veinCursor;
            for (int k = 0; k < 5; k++)
                Factory.AddVeinData(new VeinData { type = EVeinType.Coal, productId = 1006, amount = 9000, modelIndex = 106,
                    pos = StandInWorld.SurfacePoint(-30f, 60f + k * 2.5f / 200f * Mathf.Rad2Deg, 200f) });
            GiantMinerPlacementJob job = RunJob(EVeinType.Coal);
            Assert.Equal(1, job.PlacedCount);
            PrebuildData miner = Enumerable.Range(1, Factory.prebuildCursor - 1).Select(i => Factory.prebuildPool[i]).Last(p => p.protoId == 2316);
            Assert.Equal(Enumerable.Range(first, 5), miner.parameters.Skip(2048).TakeWhile(v => v > 0).OrderBy(v => v));
        }

        // Bury style: configured type and colour win; else the style of a strict majority of cells; else 0/0.
        [Theory]
        [InlineData(-1, -1, 2500, "type=3, color=7")]
        [InlineData(-1, -1, 2048, "type=0, color=0")]
        [InlineData(2, 4, 2500, "type=2, color=4")]
        public void BuryStyleFollowsConfigThenTheMajorityOfReformedCells(int cfgType, int cfgColor, int styledCells, string expected)
        {
            PlatformSystem ps = Factory.platformSystem;
            ps.EnsureReformData();
            for (int i = 0; i < styledCells; i++) { ps.SetReformType(i, 3); ps.SetReformColor(i, 7); }
            try
            {
                VeinBurierFeature.GroundType.Value = cfgType;
                VeinBurierFeature.GroundColor.Value = cfgColor;
                int n0 = BepInEx.Logging.Logger.Snapshot().Length;
                Host.HostProgram.Press("LeftControl + LeftShift + M");
                Assert.Contains(BepInEx.Logging.Logger.Snapshot().Skip(n0), l => l.Contains("PlanetReformAll(" + expected + ", bury=true)"));
            }
            finally { VeinBurierFeature.GroundType.Value = -1; VeinBurierFeature.GroundColor.Value = -1; }
        }

        // The research engine fills from the lowest matrix tier up, ranked by its policy, and chases an unmet
        // prerequisite of a top-ranked tech (here one given to Basic logistics) before the tech itself.
        [Fact]
        public void ResearchEngineRanksLowestTierFirstAndChasesAnUnmetPrerequisite()
        {
            GameHistoryData h = GameMain.history;
            foreach (int t in new[] { 1102, 1201 }) h.UnlockTech(t);
            TechProto logistics = LDB.techs.Select(1101);
            int[] pres = logistics.PreTechs;
            logistics.PreTechs = new[] { 1002, 2701 };
            try
            {
                int n0 = BepInEx.Logging.Logger.Snapshot().Length;
                new AutoResearchEngine().Tick(false);
                string log = string.Join("\n", BepInEx.Logging.Logger.Snapshot().Skip(n0));
                Assert.Equal(new[] { 2101, 2701, 1101, 1401, 1402, 1120, 2102 }, h.techQueue.Where(t => t > 0));
                Assert.Contains("enqueue=2701 (for 1101 chain=1101→pre:2701) OK", log);
            }
            finally { logistics.PreTechs = pres; }
        }
    }
}
