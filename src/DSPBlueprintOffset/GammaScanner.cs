/*
 * Estimates how well a receiver would do at each grid point of a planet and writes bilingual
 * placement advice. Start picks the planet (target, or else the local one) and works out an
 * additive term from any Dyson sphere around its star. SamplePoint turns each sample's sun
 * direction into a score against the point's zenith using that term. FinishScan reads the base
 * class's aggregated Output and builds text. The advice covers the best spot and latitude band,
 * whether the planet spins fast, tidal locking and the sphere's effect, then stores it in
 * Output.advice.
 */
using System.Text;
using UnityEngine;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// Gamma 平均效率扫描器：每个采样点取 clamp01((dot+戴森球叠加因子)×6+0.5)，并生成选点建议。
    /// </summary>
    public class GammaScanner : SteppedGridScanner
    {
        public PlanetData planet;
        /// <summary>
        /// Added to the sun-direction dot before scaling; zero when there is no sphere or no
        /// positive sun distance.
        /// </summary>
        public float sphereFactor;

        public GammaScanner() { }

        /// <summary>
        /// Planet to scan; when null, Start falls back to GameMain.localPlanet.
        /// </summary>
        public PlanetData target;

        /// <summary>
        /// base.Start runs before planet and sphereFactor are reset, and SamplePoint and FinishScan
        /// both read the values set here.
        /// </summary>
        public override void Start(ScanSamples s)
        {
            base.Start(s);
            planet = target != null ? target : GameMain.localPlanet;
            sphereFactor = 0f;
            DysonSphere sphere = (planet != null && planet.factory != null) ? planet.factory.dysonSphere : null;
            // Without a factory there is no factory sphere, so the sphere is looked up by the
            // star's index in the game data.
            if (sphere == null && GameMain.data != null && planet != null && planet.star != null)
            {
                sphere = GameMain.data.dysonSpheres[planet.star.index];
            }
            if (sphere != null && planet != null && planet.sunDistance > 0.0)
            {
                // The sphere's grossRadius is divided by the planet's sunDistance × 40000, so a
                // bigger sphere or a closer planet gives a larger term.
                sphereFactor = (float)(sphere.grossRadius / (planet.sunDistance * 40000.0));
            }
        }  // Start

        protected override float SamplePoint(int i, Vector3 zenith, float lon)
        {
            // With a zero sphere term, dot 0 gives 0.5 and dot 0.05 gives 0.8. Dot ≥ 1/12 (about
            // 0.083) clamps to 1, and dot ≤ −1/12 clamps to 0.
            return OrbitMath.Clamp01((Vector3.Dot(samples.sunLocal[i].normalized, zenith.normalized) + sphereFactor) * OrbitMath.StrengthSlope + OrbitMath.StrengthOffset);
        }  // SamplePoint

        protected override void FinishScan()
        {
            StringBuilder sb = new StringBuilder();
            // Falls back to 0 so the tilt text still formats when no planet was resolved.
            float obliquity = planet != null ? planet.obliquity : 0f;

            ScanOutput o = Output;
            sb.AppendFormat(L10n.T("最优点位：纬度 {0:F1}°，经度 {1:F1}°（平均效率 {2:P1}）", "Best spot: lat {0:F1}°, lon {1:F1}° (avg efficiency {2:P1})"), o.best.latDeg, o.best.lonDeg, o.best.score);
            sb.AppendLine();
            // The N/S label follows only the band's bottom edge, and both edges are printed as
            // magnitudes.
            sb.AppendFormat(
                L10n.T("最优纬度带：{0}{1:F0}°~{2:F0}°（带内平均 {3:P1}）；赤道均值 {4:P1}；极区均值 {5:P1}", "Best latitude band: {0}{1:F0}°~{2:F0}° (band avg {3:P1}); equator avg {4:P1}; polar avg {5:P1}"),
                o.bestBandBot < -0.01f ? L10n.T("南纬 ", "S ") : L10n.T("北纬 ", "N "),
                Mathf.Abs(o.bestBandBot),
                Mathf.Abs(o.bestBandTop),
                o.bestBandScore,
                o.equatorScore,
                o.polarScore);
            sb.AppendLine();

            // Spins per orbit; for example, an orbital period of 100 and a rotation period of 40
            // give 2.5. It is 1.0 when the planet is missing or either period is ≤ 1.
            double spinsPerOrbit = (planet != null && planet.rotationPeriod > 1.0 && planet.orbitalPeriod > 1.0)
                ? planet.orbitalPeriod / planet.rotationPeriod
                : 1.0;
            // The example's 2.5 counts as fast; a rotation period of 80 gives 1.25 and takes the
            // tilt-based branch.
            bool fastRotator = spinsPerOrbit >= 1.5;

            if (fastRotator)
            {
                sb.AppendFormat(
                    L10n.T("快自转行星（自转 {0:F1} 圈/公转）：全年视角各纬度日照均分（≈50%）；本图按单个自转周期（当前季节）计算，差异来自地轴倾角 {1:F1}° + 轨道倾角的季节偏差，偏夏季的半球略高。这类行星纬度影响小，按上图微差选点即可；半年后季节反转，最优半球随之对调。", "Fast rotator ({0:F1} spins/orbit): over a full year every latitude gets an equal share of daylight (~50%). This chart averages one rotation period (current season): the spread comes from the seasonal bias of axial tilt {1:F1}° + orbit inclination — the summer hemisphere scores slightly higher. Latitude matters little here; follow the chart's small differences. Half a year later the seasons flip and the best hemisphere swaps."),
                    spinsPerOrbit, Mathf.Abs(obliquity));
            }
            else
            {
                sb.AppendFormat(
                    L10n.T("行星地轴倾角 {0:F1}°：按规则星球，太阳能板/接收器常设于纬度 ±{0:F0}° 附近收益最高；极点云覆盖建模未计入，结果供参考。", "Planet axial tilt {0:F1}°: on regular planets, solar panels/receivers pay best near ±{0:F0}° latitude; polar cloud coverage is not modeled — results are indicative."),
                    Mathf.Abs(obliquity));
                sb.AppendLine();
                sb.AppendLine(L10n.T("极点为何最高：本体 IL（EnergyCap_Gamma_Req）为 clamp01((dot+云+增益)×6+0.5)，太阳仰角仅 >4.8° 即满功率；极点全天连续受光，赤道却有黑夜（约 50%）。两极不对称来自回归线摆动偏南（地轴倾角+轨道倾角叠加）。", "Why the pole wins: the game's IL (EnergyCap_Gamma_Req) is clamp01((dot+cloud+lens)×6+0.5) — full power as soon as sun elevation exceeds 4.8°; the pole gets continuous daylight while the equator has nights (~50%). Polar asymmetry comes from the tropics swinging south (axial tilt + orbital inclination combined)."));
            }
            sb.AppendLine();

            // 潮汐锁定：太阳恒定于直射点，按固定几何给出建议。
            bool fullyWrapped = sphereFactor >= 1f / 12f;
            // Treated as tidally locked when the two periods differ by under 1 and rotation
            // exceeds 1; at least one sample is needed for the sun direction.
            if (planet != null && Mathf.Abs((float)(planet.rotationPeriod - planet.orbitalPeriod)) < 1f
                && planet.rotationPeriod > 1.0 && samples.count > 0)
            {
                // The middle sample's sun direction is taken as the fixed subsolar point.
                OrbitMath.DirToLatLon(samples.sunLocal[samples.count / 2].normalized, out float subsolarLat, out float subsolarLon);
                // About 85.2°, the angle from the subsolar point within which dot stays ≥ 1/12.
                float fullPowerHalfAngle = Mathf.Acos(1f / 12f) * Mathf.Rad2Deg;
                // The threshold is sphereFactor ≥ 1/12, the level at which dot 0 alone already
                // reaches score 1.
                if (fullyWrapped)
                {
                    sb.AppendFormat(
                        L10n.T("潮汐锁定 + 戴森球全包：按全包计算（加法项 {0:F3}≥1/12）——全球满效率 100%，直射点（纬度 {1:F1}°，经度 {2:F1}°）与昼夜面不影响效率，任意经纬度可建。", "Tidal lock + complete sphere: computed as fully wrapped (additive term {0:F3}≥1/12) — global 100%; the subsolar point (lat {1:F1}°, lon {2:F1}°) and the day/night split don't matter — build anywhere."),
                        sphereFactor, subsolarLat, subsolarLon);
                }
                else
                {
                    // Both edges are clamped to the poles; a subsolar latitude of 10° gives a band
                    // from −75.2° to 90°.
                    float tidalDayTop = Mathf.Min(90f, subsolarLat + fullPowerHalfAngle);
                    float tidalDayBot = Mathf.Max(-90f, subsolarLat - fullPowerHalfAngle);
                    sb.AppendFormat(
                        L10n.T("潮汐锁定：太阳恒定于直射点（纬度 {0:F1}°，经度 {1:F1}°）。向阳面纬度 {2:F1}~{3:F1}°（直射点 ±{4:F1}°，dot≥1/12 即满功率 100%）；背阳面（经度 {5:F1}±90° 的另一半球）效率 0，勿建。柱状图已按此恒定几何计算。", "Tidal lock: the sun sits fixed at the subsolar point (lat {0:F1}°, lon {1:F1}°). Day side latitudes {2:F1}~{3:F1}° (subsolar ±{4:F1}°, dot≥1/12 means full 100%); night side (the hemisphere at lon {5:F1}±90°) has 0 efficiency — don't build there. The histogram already uses this fixed geometry."),
                        subsolarLat, subsolarLon, tidalDayBot, tidalDayTop, fullPowerHalfAngle, subsolarLon);
                }
                sb.AppendLine();
            }

            // Sphere advice is appended even after the tidal-lock text.
            if (fullyWrapped)
            {
                sb.AppendFormat(
                    L10n.T("⚠ 戴森球已生效：本体在 dot 上叠加 grossRadius/(sunDistance×40000)={0:F3} ≥ 1/12，全球饱和 100%（全包机制，RequestDysonSpherePower IL_0027–0042 实证）——任何经纬度满效率，无需挑纬度。", "⚠ Dyson sphere in effect: the game adds grossRadius/(sunDistance×40000)={0:F3} ≥ 1/12 to dot, saturating the whole globe at 100% (complete-sphere mechanic, proven by RequestDysonSpherePower IL_0027–0042) — any latitude works, no need to pick one."),
                    sphereFactor);
            }
            else if (sphereFactor > 0f)
            {
                sb.AppendFormat(
                    L10n.T("戴森球已生效：叠加因子 {0:F3}（<1/12，未饱和），纬度差异仍存在；球体扩大会抬升全部纬度。", "Dyson sphere in effect: additive factor {0:F3} (<1/12, not saturated) — latitude differences remain; a bigger sphere lifts all latitudes."),
                    sphereFactor);
            }
            else
            {
                sb.Append(L10n.T("尚无戴森球：强度只由太阳方向 dot 决定，按柱状图挑纬度。", "No Dyson sphere yet: strength depends only on the sun-direction dot — pick latitudes from the histogram."));
            }

            // The finished text replaces any earlier advice on the same Output.
            o.advice = sb.ToString();
        }  // FinishScan
    }
}
