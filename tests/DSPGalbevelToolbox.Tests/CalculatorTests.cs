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
            if (BlueprintOffsetPlugin.Instance._showWindow) Host.HostProgram.Press("LeftAlt + Alpha5");
        }

        private static void Click(string name)
        {
            GameObject go = GameObject.Find(name);
            Assert.True(go != null, name + " not found");
            go.GetComponent<Button>().onClick.Invoke();
            EngineHost.RunFrames(2);
        }

        private static void OpenCalc(int sub)
        {
            if (!BlueprintOffsetPlugin.Instance._showWindow) Host.HostProgram.Press("LeftAlt + Alpha5");
            EngineHost.RunFrame();
            Click("TB_Tab1");
            Click("osub" + sub);
        }

        private static string TextOf(string path) { GameObject go = GameObject.Find(path); return go != null ? go.GetComponent<Text>().text : ""; }
        private static DysonSphere Sphere => GameMain.data.dysonSpheres[0];

        [Fact]
        public void CloudButtonLeavesTwentyEnabledOrbits()
        {
            OpenCalc(0);
            Click("btnCloud");
            Assert.Equal(20, Sphere.swarm.orbits.Count(o => o.id > 0 && o.enabled));
            Assert.Equal(120, Sphere.swarm.orbits[1].count);
        }

        [Fact]
        public void CloudButtonWithoutAStarRefuses()
        {
            OpenCalc(0);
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
            Assert.Equal(60, layer.nodeCount);
            Assert.Equal(90, layer.frameCount);
            Assert.NotEqual(0f, layer.orbitAngularSpeed);

            Click("layer3");
            Click("btnPaste");
            Assert.Contains("已被占用", OrbitCalcUI.Instance.LogText);

            Click("btnStopRot");
            Assert.Equal(0f, layer.orbitAngularSpeed);

            int rebuilds = Sphere.modelRenderer.rebuildCount;
            Click("btnDelete");
            Assert.Null(Sphere.layersIdBased[3]);
            for (int i = 0; i < 200 && !OrbitCalcUI.Instance.LogText.Contains("后台释放完成"); i++) { System.Threading.Thread.Sleep(5); EngineHost.RunFrame(); }
            Assert.Contains("后台释放完成，模型已重建", OrbitCalcUI.Instance.LogText);
            Assert.Equal(rebuilds + 2, Sphere.modelRenderer.rebuildCount);
        }

        private static void RunUntil(Func<bool> done)
        {
            for (int i = 0; i < 4000 && !done(); i++) EngineHost.RunFrame();
            Assert.True(done());
        }

        [Fact]
        public void ReceiverScanShowsBarsAdviceAndRanksRockyPlanets()
        {
            OpenCalc(2);
            Click("btnGamma");
            RunUntil(() => OrbitCalcUI.Instance.GammaOutput != null);
            EngineHost.RunFrames(40);
            Assert.True(GameObject.Find("gammaResult").activeSelf);
            Assert.False(string.IsNullOrEmpty(TextOf("gammaResult/advice")));
            Assert.Contains("%", TextOf("gammaResult/pc0"));
            Click("btnGammaRank");
            RunUntil(() => TextOf("rankGamma/rankName0").Contains("Stand-in Planet"));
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
    }
}
