/*
 * Plans swarm orbits around the local star and rates launch sites against them. CloudPlanner lays
 * out twenty orbit slots at the sphere's maxOrbitRadius, each tilted toward a fixed
 * spiral-distributed normal. It creates missing orbits, re-aims empty ones and never touches
 * orbits that carry sails. It can also enable planned orbits, trim enabled orbits beyond twenty
 * and preview the layout without changing anything. EjectorScanner plugs into the stepped grid
 * scanner: Start captures the chosen planet, its swarm and the muzzle height, and SamplePoint
 * scores each sample position and time as an open or closed launch window against one orbit or any
 * of several. FinishScan then turns the scan output plus its own latitude sweeps into advice text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DSPBlueprintOffset
{
    // 戴森云轨道规划：在以恒星为中心、统一半径（sphere.maxOrbitRadius）的球面上
    // 规划最多 20 条轨道，轨道法向按 Fibonacci 球面散点均匀分布；已有帆的轨道不动。
    public class CloudPlanner
    {
        /// <summary>
        /// Returns null rather than creating anything when no game, local star or sphere is loaded;
        /// the sphere array is indexed by the local star's index.
        /// </summary>
        public static DysonSphere LocalSphere()
        {
            GameData data = GameMain.data;
            if (data == null || data.dysonSpheres == null || data.localStar == null) return null;
            DysonSphere sphere = data.dysonSpheres[data.localStar.index];
            if (sphere == null || sphere.starData == null) return null;
            return sphere;
        }

        public static DysonSphere EnsureLocalSphere()
        {
            DysonSphere local = LocalSphere();
            if (local != null) return local;
            GameData data = GameMain.data;
            if (data == null || data.dysonSpheres == null || data.localStar == null) return null;
            // Only reached when the local slot is empty, so an existing sphere is never replaced.
            return data.CreateDysonSphere(data.localStar.index);
        }

        // 在统一半径上为空缺的轨道位创建轨道（斐波那契散点法向）。
        // 已有帆的轨道绝不重算（那会挪动已存在的帆），只统计跳过数。
        public List<string> CreateMissingOrbits(DysonSphere sphere)
        {
            List<string> messages = new List<string>();
            DysonSwarm swarm = sphere != null ? sphere.swarm : null;
            if (swarm == null)
            {
                messages.Add(L10n.T("戴森云不存在", "Dyson swarm does not exist"));
                return messages;
            }
            float minimum = 0f;
            // QuerySwarmRadius writes the lower bound into minimum; a plan below it is refused
            // before any orbit is changed.
            sphere.QuerySwarmRadius(ref minimum);
            float radius = sphere.maxOrbitRadius;
            int created = 0, skipped = 0, recalibrated = 0;
            if (radius < minimum)
            {
                messages.Add(string.Format(L10n.T("规划半径 {0:F0} m 低于最小活动半径 {1:F0} m，中止规划", "Planned radius {0:F0} m is below the minimum activity radius {1:F0} m — planning aborted"), radius, minimum));
                return messages;
            }

            // Every slot from 1 to 20 lands in exactly one of skip, create or recalibrate, so the
            // three counters always sum to 20 after the loop.
            for (int slot = 1; slot <= 20; slot++)
            {
                SailOrbit info = default(SailOrbit);
                bool exist = swarm.OrbitExist(slot);
                if (exist)
                {
                    bool found = false;
                    // The orbit record is looked up by id among the first orbitCursor entries; if
                    // no id matches, the slot is treated as missing and a new orbit is created at
                    // that index.
                    for (int c = 0; c < swarm.orbitCursor; c++)
                        if (swarm.orbits[c].id == slot) { info = swarm.orbits[c]; found = true; break; }
                    if (!found) exist = false;
                }
                // Rotates the up axis onto the slot's normal, so the orbit plane faces that
                // normal; it is computed for every slot, including ones that end up skipped.
                Quaternion q = Quaternion.FromToRotation(Vector3.up, FibonacciNormal(slot));
                if (exist && info.count > 0)
                {
                    skipped++;          // 已有帆：原样不动（重算会挪动已存在的帆）
                }
                else if (!exist)
                {
                    swarm.NewOrbitAtIndex(slot, radius, q);
                    created++;
                }
                else
                {
                    // 空轨道：无条件按当前规划重算半径+角度（含已启用的空轨道），避免与新规划不符
                    swarm.EditOrbit(slot, radius, q);
                    recalibrated++;
                }
            }
            if (created > 0) swarm.CalibrateOrbitCursor();
            if ((created + recalibrated + skipped) > 0)
            {
                messages.Add(string.Format(L10n.T("轨道规划：新建 {0} 条，校准 {1} 条（半径+角度，含已启用空轨道），跳过已有帆 {2} 条（统一半径 {3:F0} m）", "Orbit planning: {0} created, {1} calibrated (radius+angle, incl. enabled empty orbits), {2} skipped for having sails (uniform radius {3:F0} m)"), created, recalibrated, skipped, radius));
            }
            return messages;
        }

        // 启用「已规划且尚无帆」的未启用轨道（不新建、不触碰已有帆的轨道）。
        public int EnablePlannedOrbits(DysonSwarm swarm)
        {
            int enabled = 0;
            if (swarm == null) return 0;
            for (int slot = 1; slot <= 20; slot++)
            {
                // Slots without an orbit are skipped rather than created, and already enabled
                // orbits and any orbit with sails are left as they are.
                if (!swarm.OrbitExist(slot)) continue;
                if (swarm.OrbitEnabled(slot)) continue;
                if (swarm.SailCountOnOrbit(slot) > 0) continue; // 已有帆：绝不触碰
                swarm.SetOrbitEnable(slot, true);
                enabled++;
            }
            return enabled;
        }

        // 已启用轨道数超过 20 时，反复删除 id 最大的无帆已启用轨道，直到不超过 20 或无可删轨道。
        // 带帆的轨道不删。返回：本次实际删除的轨道条数。
        public int TrimExcessOrbits(DysonSwarm swarm)
        {
            // Returns 0 without scanning when there is no swarm or orbit array.
            if (swarm == null || swarm.orbits == null) return 0;
            int removed = 0;
            while (true)
            {
                // 每轮重新扫描：RemoveOrbit 后 orbits[] 内容会变化
                int enabledNow = 0;
                int bestId = -1;
                int bestIdx = -1;
                // Scans the whole orbits array, ignoring entries with id 0 or below and disabled
                // ones; among enabled orbits with no sails it keeps the one with the highest id.
                for (int i = 0; i < swarm.orbits.Length; i++)
                {
                    var o = swarm.orbits[i];
                    if (o.id <= 0 || !o.enabled) continue;
                    enabledNow++;
                    if (swarm.SailCountOnOrbit(o.id) == 0)
                    {
                        if (bestId < 0 || o.id > bestId) { bestId = o.id; bestIdx = i; }
                    }
                }
                // Example: 23 enabled orbits whose sail-free ones are ids 21, 22 and 25 lose 25,
                // then 22, then 21, one per round, ending at 20.
                if (enabledNow <= 20) break;
                // If every remaining enabled orbit carries sails, the loop stops even with more
                // than 20 still enabled.
                if (bestIdx < 0) break; // 没有可删的空轨
                swarm.RemoveOrbit(swarm.orbits[bestIdx].id);
                removed++;
            }
            return removed;
        }

        // 规划预览（不创建、不启用）
        public List<PlanRow> Preview(DysonSphere sphere)
        {
            List<PlanRow> rows = new List<PlanRow>();
            DysonSwarm swarm = sphere != null ? sphere.swarm : null;
            // An empty list, not 20 rows, is returned when there is no swarm or the radius is
            // below the minimum, matching the abort in CreateMissingOrbits.
            if (swarm == null) return rows;
            float minimum = 0f;
            sphere.QuerySwarmRadius(ref minimum);
            float radius = sphere.maxOrbitRadius;
            if (radius < minimum) return rows;
            for (int slot = 1; slot <= 20; slot++)
            {
                PlanRow row = new PlanRow();
                row.slot = slot;
                row.radius = radius;
                row.normal = FibonacciNormal(slot);
                // Both flags stay false for slots that have no orbit.
                row.hasSails = swarm.OrbitExist(slot) && swarm.SailCountOnOrbit(slot) > 0;
                row.enabled = swarm.OrbitExist(slot) && swarm.OrbitEnabled(slot);
                rows.Add(row);
            }
            return rows;
        }

        // 确定性 Fibonacci 球面散点：黄金角螺旋，20 个点
        public static Vector3 FibonacciNormal(int slot)
        {
            // Golden angle in radians, π(3−√5).
            const double GoldenAngle = 2.39996322972865332;
            double k = slot;
            double count = 20.0;
            // z runs from 0.95 at slot 1 down to -0.95 at slot 20 in steps of 0.1, so no normal
            // sits exactly on a pole; slot 1 gives ring = sqrt(1 − 0.9025) ≈ 0.312.
            double z = 1.0 - (2.0 * k - 1.0) / count;
            double ring = Math.Sqrt(Math.Max(0.0, 1.0 - z * z));
            // Longitude advances by the golden angle per slot, so neighbouring height bands are
            // not stacked at the same longitude.
            double longitude = GoldenAngle * k;
            return new Vector3((float)(ring * Math.Cos(longitude)), (float)z, (float)(ring * Math.Sin(longitude)));
        }
    }

    /// <summary>
    /// One preview line per orbit slot, filled by Preview.
    /// </summary>
    public class PlanRow
    {
        public int slot;
        public float radius;
        public Vector3 normal;
        public bool hasSails;
        public bool enabled;
    }

    /// <summary>
    /// Start must run before any sampling because it sets planet, swarm and localAlt; orbitUp,
    /// orbitRadius, the multi arrays, occlusionOn and currentLatDeg are not set here and keep
    /// whatever values they hold when the scan runs.
    /// </summary>
    public class EjectorScanner : SteppedGridScanner
    {
        public PlanetData planet;
        public DysonSwarm swarm;
        public int orbitId;
        public Vector3 orbitUp;
        public float orbitRadius;
        public float localAlt;            // 弹射器出口到星球中心的距离（读原型数据）
        public Vector3[] multiUps;        // 非空时：综合全部已规划轨道，任一条开窗即可发射
        /// <summary>
        /// Radius for each entry of multiUps; multi mode is used only when both arrays are
        /// non-empty and equal in length, otherwise scoring falls back to the single orbit.
        /// </summary>
        public float[] multiRadii;
        public bool occlusionOn = true;   // 是否做其它行星遮挡判定
        public bool OcclusionEnabled { get { return occlusionOn; } }
        // 当前纬度；>90 = 未指定，收益表不标当前档
        public float currentLatDeg = 999f;

        public override void Start(ScanSamples s)
        {
            // The base class starts first, then the chosen planet (the local one when none was
            // set) and the local star's sphere are read; a null local star throws.
            base.Start(s);
            planet = planet != null ? planet : GameMain.localPlanet;
            DysonSphere sphere = GameMain.data.dysonSpheres[GameMain.data.localStar.index];
            swarm = sphere != null ? sphere.swarm : null;
            // 弹射器出口海拔 = 星球半径 + 枢纽高 + 炮口高（原型数据）
            float pivot = 0f, muzzle = 0f;
            // Without this item's prototype, pivot and muzzle stay 0 and the muzzle sits right on
            // the planet surface.
            ItemProto proto = LDB.items.Select(2311);
            if (proto != null && proto.prefabDesc != null)
            {
                pivot = proto.prefabDesc.ejectorPivotY;
                muzzle = proto.prefabDesc.ejectorMuzzleY;
            }
            localAlt = planet.realRadius + pivot + muzzle;
        }

        // 弹射器出口 = 星球心 + zenith × localAlt
        public VectorLF3 MuzzleWorld(VectorLF3 planetPos, Vector3 zenith)
        {
            return planetPos + (VectorLF3)(zenith * localAlt);
        }

        // 采样接口实现 = 弹射器发射窗口评分
        protected override float SamplePoint(int i, Vector3 zenith, float lon)
        {
            // Passes the scanner's own samples, so grid sampling and LatScore share one scoring
            // path.
            return SamplePointOn(samples, i, zenith, lon);
        }

        // 多轨模式：任一条轨道开窗即计 1；单轨模式：按选定轨道评分。
        private float SamplePointOn(ScanSamples snap, int i, Vector3 zenith, float lon)
        {
            // Returns as soon as any orbit's window is open, so each multi-orbit sample scores 0
            // or 1: a union, not an average.
            if (multiUps != null && multiUps.Length > 0 && multiRadii != null && multiRadii.Length == multiUps.Length)
            {
                for (int ri = 0; ri < multiUps.Length; ri++)
                {
                    if (WindowScore(snap, multiUps[ri], multiRadii[ri], i, zenith) > 0f) return 1f;
                }
                return 0f;
            }
            // An orbit radius of zero or less falls back to 40000.
            float r = orbitRadius > 0f ? orbitRadius : 40000f;
            return WindowScore(snap, orbitUp, r, i, zenith);
        }

        // 纬度评分：给定经纬度方向在全部采样时刻上的平均窗口评分
        private float LatScore(float latDeg, float lonDeg)
        {
            Vector3 zen = OrbitMath.LatLonToDir(latDeg, lonDeg);
            float sum = 0f;
            // Averages the per-sample scores over every sample time: with 720 samples of which 180
            // are open, it returns 0.25; zero samples give 0.
            for (int i = 0; i < samples.count; i++) sum += SamplePointOn(samples, i, zen, lonDeg);
            return samples.count > 0 ? sum / samples.count : 0f;
        }

        // 单采样点单轨道：仰角在 5°~60° 之间才算开窗；开启遮挡时，发射器→目标点射线
        // 被其它行星挡住则不算。
        private float WindowScore(ScanSamples snap, Vector3 up, float radius, int i, Vector3 zenith)
        {
            VectorLF3 muzzle = MuzzleWorld(snap.planetPos[i], snap.rot[i] * zenith);
            VectorLF3 target = OrbitMath.SailTargetPoint(snap.starPos, up, radius, muzzle);
            float raw = OrbitMath.EjectorElevSin(snap.rot[i], target, muzzle, zenith);
            // 0.08715574 and 0.8660254 are the sines of 5° and 60°; values exactly on either bound
            // still count as open.
            if (raw < OrbitMath.SinMinElev || raw > OrbitMath.SinMaxElev) return 0f;   // 仰角窗口
            // Without occlusion or without other bodies, an open elevation window is enough.
            if (!occlusionOn || snap.othersPerSample == 0) return 1f;
            // 射线遮挡判定（方向=发射器→帆轨目标点）
            VectorLF3 dir = target - muzzle;
            double d = dir.magnitude;
            // A target within 1 m of the muzzle counts as open, which also keeps the normalisation
            // below from dividing by a near-zero length.
            if (d < 1.0) return 1f;
            Vector3 ray = new Vector3((float)(dir.x / d), (float)(dir.y / d), (float)(dir.z / d));
            // The other bodies for sample i sit in flat arrays starting at OtherStart(i),
            // othersPerSample entries long; any single hit closes the window.
            int otherStart = snap.OtherStart(i);
            for (int oi = 0; oi < snap.othersPerSample; oi++)
            {
                if (OrbitMath.Occluded(muzzle, ray, snap.otherPos[otherStart + oi], snap.otherRadius[otherStart + oi])) return 0f;
            }
            return 1f;
        }

        protected override void FinishScan()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            ScanOutput o = Output;
            bool multi = multiUps != null && multiUps.Length > 0 && multiRadii != null && multiRadii.Length == multiUps.Length;
            // Reference radius for the text: the first planned orbit in multi mode, otherwise the
            // single orbit radius with the same 40000 fallback used in scoring.
            float refRadius = multi ? multiRadii[0] : (orbitRadius > 0f ? orbitRadius : 40000f);
            if (multi)
            {
                sb.AppendFormat(L10n.T("综合 {0} 条已规划轨道（任一轨道开窗即可发射，与游戏自动换轨一致）：纬度 {1:F1}°，经度 {2:F2}°（期望可发射 {3:P1} 的公转时间）",
                    "Combining {0} planned orbits (launch whenever any orbit's window opens, like the game's auto-switching): lat {1:F1}°, lon {2:F2}° (expect launchable {3:P1} of the orbit period)"),
                    multiUps.Length, o.best.latDeg, o.best.lonDeg, o.best.score);
            }
            else
            {
                sb.AppendFormat(L10n.T("发射窗口占比最优：纬度 {0:F1}°，经度 {1:F1}°（窗口开启 {2:P1} 的公转时间）",
                    "Best launch-window share: lat {0:F1}°, lon {1:F1}° (windows open {2:P1} of the orbit period)"),
                    o.best.latDeg, o.best.lonDeg, o.best.score);
            }
            sb.AppendLine();
            sb.AppendFormat(L10n.T("最优纬度带：{0}{1:F0}°~{2:F0}°（带内平均 {3:P1}）；赤道均值 {4:P1}；极区均值 {5:P1}",
                "Best latitude band: {0}{1:F0}°~{2:F0}° (band avg {3:P1}); equator avg {4:P1}; polar avg {5:P1}"),
                o.bestBandBot < -0.01f ? L10n.T("南纬 ", "S ") : L10n.T("北纬 ", "N "),
                Mathf.Abs(o.bestBandBot), Mathf.Abs(o.bestBandTop), o.bestBandScore,
                o.equatorScore, o.polarScore);
            sb.AppendLine();
            // 纬度可弹射收益表：0°~90° 每 5° 一档，以赤道为基准计算相对收益
            sb.AppendLine();
            sb.Append(L10n.T("纬度可弹射收益表（按当前戴森云 ", "Latitude launch-yield table (for the current swarm "));
            sb.Append(multi ? multiUps.Length + L10n.T(" 条轨道", " orbits") : L10n.T("选定 1 条轨道", "the selected 1 orbit"));
            sb.Append(L10n.T("，全年 720 时刻平均的每昼夜工作时间占比）：", ", share of working time per day-night cycle averaged over all 720 samples of the year):"));
            sb.AppendLine();
            // The equator score at longitude 0 is the baseline for every relative gain below; all
            // table entries also use longitude 0.
            float equatorScore = LatScore(0f, 0f);
            float bestLat = 0f, gainBest = float.NegativeInfinity, gainWorst = float.PositiveInfinity;
            // 当前纬度标记
            bool currentOn = currentLatDeg <= 90f;
            for (int hemi = 0; hemi < 2; hemi++)
            {
                sb.Append(hemi == 0 ? L10n.T("北纬 ", "N ") : L10n.T("南纬 ", "S "));
                // Line breaks after 15, 35, 55 and 75 split each hemisphere into rows of 4, 4, 4,
                // 4 and 3 entries.
                for (int a = 0; a <= 90; a += 5)
                {
                    float s = hemi == 0 ? 1f : -1f;
                    float sc = LatScore(s * a, 0f);
                    // Each entry covers ±2.5° around its step using the absolute latitude: a
                    // current latitude of 12° or -12° marks the 10° entry in both hemisphere rows,
                    // and 12.5° marks 15°.
                    bool mark = currentOn && Mathf.Abs(currentLatDeg) >= a - 2.5f && Mathf.Abs(currentLatDeg) < a + 2.5f;
                    if (mark) sb.Append('【');
                    sb.AppendFormat("{0}°:{1:P0}", a, sc);
                    if (mark) sb.Append('】'); else if (a < 90) sb.Append(' ');
                    // The gain skips the 0° entries and needs a nonzero baseline: an equator score
                    // of 0.40 and 0.50 at 30° gives +25%; with a zero baseline, best and worst
                    // keep their infinite starting values.
                    if (a > 0 && equatorScore > 0.0001f)
                    {
                        float gain = sc / equatorScore - 1f;
                        if (gain > gainBest) { gainBest = gain; bestLat = s * a; }
                        if (gain < gainWorst) gainWorst = gain;
                    }
                    if (a == 15 || a == 35 || a == 55 || a == 75) sb.AppendLine();
                }
            }
            sb.AppendLine();
            if (currentOn)
            {
                float currentVal = LatScore(currentLatDeg, 0f);
                float cgain = equatorScore > 0.0001f ? currentVal / equatorScore - 1f : 0f;
                // The two-section format forces an explicit sign, e.g. 0.125 prints as +12.5% and
                // -0.05 as -5.0%.
                sb.AppendFormat(L10n.T("当前位置（{0}纬 {1:F1}°）全年可弹射 {2:P0}，相对赤道 {3:+0.0%;-0.0%}；表中【】为当前纬度档。",
                    "Current position ({0} lat {1:F1}°) launches {2:P0} of the year, {3:+0.0%;-0.0%} vs the equator; 【】 in the table marks the current latitude band."),
                    currentLatDeg >= 0f ? L10n.T("北", "N") : L10n.T("南", "S"), Mathf.Abs(currentLatDeg), currentVal, cgain);
                sb.AppendLine();
            }
            sb.AppendFormat(L10n.T("相对赤道收益：最高 {0:+0.0%;-0.0%}（纬度 {1:F0}°），最低 {2:+0.0%;-0.0%}；",
                "Gain vs equator: best {0:+0.0%;-0.0%} (lat {1:F0}°), worst {2:+0.0%;-0.0%};"),
                gainBest, bestLat, gainWorst);
            // 回归线：全部采样时刻中太阳在星球局部系下的最大纬度
            float tropic = 0f;
            // Assumes at least 720 samples; takes the largest absolute latitude of the star
            // direction in the planet's rotating frame, found by applying invRot to the world
            // direction.
            for (int ti = 0; ti < OrbitMath.SampleCount; ti++)
            {
                Vector3 sunDirWorld = (Vector3)(samples.starPos - samples.planetPos[ti]).normalized;
                float latSun = Mathf.Abs(Mathf.Asin(Mathf.Clamp((samples.invRot[ti] * sunDirWorld).y, -1f, 1f)) * Mathf.Rad2Deg);
                if (latSun > tropic) tropic = latSun;
            }
            sb.AppendFormat(L10n.T("回归线 ≈ ±{0:F1}°；", "Tropic ≈ ±{0:F1}°;"), tropic);
            sb.AppendLine();
            // 背阳说明：目标帆位偏离太阳方向 ≈ atan(轨道半径 / 日距)
            VectorLF3 sunVec = samples.starPos - samples.planetPos[360];
            float sunDist = (float)System.Math.Sqrt(sunVec.x * sunVec.x + sunVec.y * sunVec.y + sunVec.z * sunVec.z);
            float backangle = (float)(System.Math.Atan2((double)refRadius, (double)sunDist) * (180.0 / System.Math.PI));
            sb.AppendFormat(L10n.T("背阳说明：目标帆位偏离太阳方向约 {0:F0}°（云轨道半径 {1:F0} m ÷ 日距 {2:F0} m）；太阳低于地平线超过该角+5° 的时段全夜无窗口——背向阳光位置不能弹射，与游戏一致。",
                "Anti-sun note: the target sail position deviates from the sun direction by about {0:F0}° (swarm orbit radius {1:F0} m ÷ star distance {2:F0} m); while the sun sits more than that angle + 5° below the horizon there is no window all night — positions facing away from the sun cannot launch, same as the game."),
                backangle, refRadius, sunDist);
            sb.AppendLine();
            sb.AppendFormat(L10n.T("评估基准：{0}帆轨道半径 {1:F0} m，窗口仰角 5°~60°（闭区间，与游戏本体一致）；遮挡判定含其它行星（包络 半径+120 m）。",
                "Evaluation basis: {0}sail orbit radius {1:F0} m, window elevation 5°~60° (closed interval, matching the game); occlusion checks include other planets (envelope radius+120 m)."),
                multi ? string.Format(L10n.T("已规划云轨道（首条 R{0:F0}），任一开窗即计（并集，非均值）；", "planned swarm orbits (first R{0:F0}), counted if any window opens (union, not average); "), multiRadii[0]) : "",
                refRadius);
            sb.AppendLine();
            // The whole report is stored on the scan output as a single string.
            o.advice = sb.ToString();
        }
    }

}
