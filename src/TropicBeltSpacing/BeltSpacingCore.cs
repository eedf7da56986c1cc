/*
 * The spacing logic behind the patches. Prefix replaces the game's grid path routine: it keeps the
 * grid polyline of the chosen path variant (longitude first or latitude first, with its bend) and
 * places the nodes along it by the cell count of the latitude band each node lies in, every segment
 * clamped to the configured metres. Runs that the settings leave to the game, and any failure, go
 * to the game's routine. Postfix works on the finished PlanetAuxData path: it resamples geodesic
 * runs, thins slopes and vertical runs, builds the L shape of near-vertical runs, and hands climbs
 * back to the game by running its routine again with the spacing suspended. RareLogDue/LogRare are
 * a slow log channel for the other patches.
 */
using System;
using UnityEngine;

namespace TropicBeltSpacing
{
    /// <summary>
    /// 间距核心：按回归线分带重排传送带节点。
    ///   · PlanetGrid.SnapLineNonAlloc 前缀：保留原版网格折线（R 键两种折法），节点按所在纬度带的格数排布，
    ///     每节钳制在 MinSegmentMeters ~ MaxSegmentMeters（再留 3cm 余量）之间；
    ///     原版网格行走最多 256 点，ExtendReach 时从行走末端沿大圆继续延伸到终点。
    ///   · PlanetAuxData.SnapLineNonAlloc 后缀：垂直抽稀（斜坡按弧长均分、纯竖直按高度均分）、
    ///     近竖直重排成 L 形、爬坡交还原版、大圆路径（geodesic）按分带间距重采样。
    /// 总开关 EnableSpacing 关闭时两处都不做任何事（原版路径）。
    /// </summary>
    internal static class BeltSpacingCore
    {
        /// <summary>一个高度层 = 4/3 m（与 ClimbSkipLevels / VerticalThinMaxCells 的单位一致）。</summary>
        private const float LevelMeters = 1.3333334f;
        /// <summary>每节长度相对 MaxSegmentMeters 的余量：√5.3 − 3cm = 2.2722 m（见 BlueprintSafe 说明）。</summary>
        private const float SafetyMeters = 0.03f;
        /// <summary>原版网格行走的点数上限（1 格间距约 322 m 到顶）。</summary>
        private const int VanillaWalkPoints = 256;
        /// <summary>低于这个高度差（米）一律视为平路。</summary>
        private const float FlatMeters = 0.01f;
        /// <summary>首尾水平距离小于它（米）即视为纯竖直（X/Y 相同只有 Z 不同）。</summary>
        private const float SameColumnMeters = 0.05f;
        private const float SpacingLogInterval = 1f;     // LogSpacing：每秒最多一条
        private const float RareLogInterval = 30f;       // 稀有日志（强制连接等）：30 s 一条

        /// <summary>
        /// Above zero while Postfix re-runs the game's routine; both hooks then stand aside, so the
        /// nested call yields exactly the game's own path.
        /// </summary>
        [ThreadStatic] private static int _gameRoutineDepth;
        private static float _spacingLogAt = -1e9f;
        private static float _rareLogAt = -1e9f;
        private static bool _errorLogged;

        // =====================================================================
        //  PlanetGrid.SnapLineNonAlloc 前缀
        // =====================================================================

        /// <summary>
        /// 返回 false = 结果已写入 snaps / result / swerveIndex，跳过原函数；
        /// 返回 true = 交给原版（间距关闭、设置要求交还、参数无效或计算失败）。
        /// </summary>
        public static bool Prefix(PlanetGrid grid, Vector3 begin, Vector3 end, int path, Vector3[] snaps,
                                  ref int swerveIndex, ref int result)
        {
            if (_gameRoutineDepth > 0) return true;
            try
            {
                if (!ModConfig.EnableSpacing.Value) return true;
                if (grid == null || snaps == null || snaps.Length == 0) return true;
                if (begin.magnitude < 1e-4f) return true;

                // 竖直拉带（SkipVertical）与爬坡（SkipClimb，仅 VerticalThin 关闭时）交给原版
                if (ModConfig.SkipVertical.Value && IsNearVertical(begin, end)) return true;
                if (!ModConfig.VerticalThin.Value && ModConfig.SkipClimb.Value &&
                    IsClimb(Mathf.Abs(end.magnitude - begin.magnitude))) return true;

                int swerve;
                int count = BuildPath(grid, begin, end, path, snaps, out swerve);
                if (count < 1) return true;   // 起点终点重合等：原版处理
                swerveIndex = swerve;
                result = count;
                return false;
            }
            catch (Exception e)
            {
                LogErrorOnce("[TropicBeltSpacing] 间距计算失败，已交还原版路径: " + e);
                return true;
            }
        }

        /// <summary>
        /// Writes the spaced path into snaps and returns its node count (0 when the two ends share
        /// a node). All nodes lie on the sphere of begin's radius; swerve is the bend's index.
        /// Metres are measured on the planet's surface even when the game passes unit vectors.
        /// </summary>
        private static int BuildPath(PlanetGrid grid, Vector3 begin, Vector3 end, int path, Vector3[] snaps, out int swerve)
        {
            swerve = 0;
            int segment = grid.segment;
            float r = begin.magnitude;
            float rm = MetresRadius(grid, r);
            // 两端吸附到网格节点，保证与原版端点一致（接得上已有传送带）
            Vector3 b = grid.SnapTo(begin, 1).normalized;
            Vector3 e = grid.SnapTo(end.sqrMagnitude > 1e-12f ? end : begin, 1).normalized;
            if (ArcAngle(b, e) * rm < 1e-3f) return 0;

            float latB = BlueprintUtils.GetLatitudeRad(b), latE = BlueprintUtils.GetLatitudeRad(e);
            float lngB = BlueprintUtils.GetLongitudeRad(b), lngE = BlueprintUtils.GetLongitudeRad(e);
            float dLng = Mathf.Repeat(lngE - lngB + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
            float dLat = latE - latB;

            // ---------------- 路径形状 ----------------
            Leg[] legs;
            bool gridPath = ModConfig.UseVanillaGridPath.Value;
            if (!gridPath)
                legs = new[] { Leg.Great(b, e) };                                   // 不强制网格折线：两端之间的大圆
            else if ((path & 1) == 0)
                legs = new[] { Leg.Parallel(latB, lngB, dLng), Leg.Meridian(lngE, latB, dLat) };   // 先经后纬
            else
                legs = new[] { Leg.Meridian(lngB, latB, dLat), Leg.Parallel(latE, lngB, dLng) };   // 先纬后经

            // ---------------- 原版行走上限：256 点 ----------------
            // Cut the polyline after VanillaWalkPoints - 1 cells; ExtendReach then continues from
            // the cut along the great circle to the end node.
            bool truncated = false, extended = false;
            float budget = VanillaWalkPoints - 1;
            for (int i = 0; i < legs.Length; i++)
            {
                float cells = legs[i].Cells(segment);
                if (truncated) { legs[i] = null; continue; }
                if (cells <= budget + 1e-3f) { budget -= cells; continue; }
                legs[i] = legs[i].Head(budget / cells);
                truncated = true;
            }
            Leg reach = null;
            if (truncated && ModConfig.ExtendReach.Value)
            {
                Vector3 walkEnd = b;
                for (int i = legs.Length - 1; i >= 0; i--)
                    if (legs[i] != null) { walkEnd = legs[i].At(1f); break; }
                if (ArcAngle(walkEnd, e) * rm > 1e-3f) { reach = Leg.Great(walkEnd, e); extended = true; }
            }

            // ---------------- 逐段排布节点 ----------------
            bool whole = ModConfig.BlueprintSafe.Value;
            int count = 0;
            snaps[count++] = b * r;
            for (int i = 0; i < legs.Length && count < snaps.Length; i++)
            {
                if (legs[i] == null) continue;
                count = WalkLeg(grid, legs[i], rm, r, whole, snaps, count);
                if (i == 0 && gridPath) swerve = count - 1;   // 折弯点
            }
            if (reach != null && count < snaps.Length)
                count = WalkLeg(grid, reach, rm, r, whole, snaps, count);

            if (SpacingLogDue())
            {
                Vector3 p = b * rm;
                float cellsAt = TropicBands.CellsForPosition(p);
                float lat = TropicBands.LatitudeOf(p);
                int band = TropicBands.BandIndex(lat);
                Plugin.LogInfo("[TropicBeltSpacing] 纬度 " + lat.ToString("0.0") + "° 带" + band + "（" + TropicBands.BandLabel(band) +
                               "）目标 " + cellsAt.ToString("0.000") + " 格" + (whole ? "（整数格）" : "") +
                               "，实测均长 " + (MeanSegment(snaps, count) * rm / r).ToString("0.000") + " m，节点 " + count +
                               "，path=" + path + (truncated ? (extended ? "，已沿大圆延伸" : "，到达原版行走上限") : ""));
            }
            return count;
        }

        /// <summary>
        /// Places nodes along one leg from its start (already in snaps) to its end, stepping the
        /// band spacing measured at each node on the sphere of radius rm; nodes are written at
        /// radius r. The leg's end is always a node. A last piece shorter than MinSegmentMeters is
        /// evened out with the segment before it (free mode) or merged into it (whole cells, when
        /// the merged segment stays under the maximum).
        /// </summary>
        private static int WalkLeg(PlanetGrid grid, Leg leg, float rm, float r, bool whole, Vector3[] snaps, int count)
        {
            float length = leg.Meters(rm);
            if (length < 1e-3f) return count;
            int firstOnLeg = count;
            float s = 0f, sPrev = 0f;
            while (count < snaps.Length)
            {
                float t = s / length;
                float step = StepMeters(grid, leg.At(t) * rm, leg.Tangent(t), whole);
                if (s + step >= length - 1e-3f) break;
                sPrev = s;
                s += step;
                snaps[count++] = leg.At(s / length) * r;
            }
            if (count >= snaps.Length) return count;

            if (count > firstOnLeg && length - s < MinMeters())
            {
                if (!whole)
                    snaps[count - 1] = leg.At((sPrev + length) * 0.5f / length) * r;   // 与前一节平分
                else if (length - sPrev <= MaxMeters())
                    count--;                                                           // 并入前一节，节点仍在网格上
            }
            snaps[count++] = leg.At(1f) * r;
            return count;
        }

        /// <summary>
        /// Radius on which metres are measured: the positions' own when they are real planet
        /// positions, else (unit vectors from PlanetAuxData) the local planet's radius, else the
        /// grid's segment count, which equals the radius on the game's standard planets.
        /// </summary>
        private static float MetresRadius(PlanetGrid grid, float r)
        {
            if (r >= 10f) return r;
            PlanetData planet = GameMain.localPlanet;
            if (planet != null && planet.realRadius > 1f) return planet.realRadius;
            return Mathf.Max(1f, grid.segment);
        }

        /// <summary>
        /// Segment length in metres at p walking along dir: the band's cell count times the local
        /// cell, clamped to Min/MaxSegmentMeters; with BlueprintSafe a whole number of cells (at
        /// least one) that stays under the maximum.
        /// </summary>
        private static float StepMeters(PlanetGrid grid, Vector3 p, Vector3 dir, bool whole)
        {
            float cell = grid.CalcLocalGridSize(p, dir);
            if (cell < 1e-4f) cell = BlueprintUtils.GetLatitudeRadPerGrid(grid.segment) * p.magnitude;
            float cells = TropicBands.CellsForPosition(p);
            float max = MaxMeters();
            if (whole)
            {
                int n = Mathf.Max(1, Mathf.RoundToInt(cells));
                while (n > 1 && n * cell > max) n--;
                return n * cell;
            }
            return Mathf.Clamp(cells * cell, MinMeters(), max);
        }

        // =====================================================================
        //  PlanetAuxData.SnapLineNonAlloc 后缀
        // =====================================================================

        /// <summary>
        /// 在游戏算完带高度的路径之后：
        ///   geodesic（大圆）路径按分带间距重采样；
        ///   竖直：SkipVertical → 原版；纯竖直 + VerticalThin → 高度均分成 ≤ VerticalThinMaxCells 层的节；
        ///         近竖直 → 严格 90° 的 L 形（先水平、再在终点竖直）；
        ///   爬坡：VerticalThin → 沿路径按弧长均分（等长等爬升）；否则 SkipClimb 且超过 ClimbSkipLevels → 原版。
        /// </summary>
        public static void Postfix(PlanetAuxData aux, Vector3 begin, Vector3 end, int path, bool geodesic, bool begin_flat,
                                   Vector3[] snaps, bool forceVertical, ref float maxGridSlope, bool useOldPath, ref int result)
        {
            if (_gameRoutineDepth > 0) return;
            try
            {
                if (!ModConfig.EnableSpacing.Value) return;
                if (aux == null || snaps == null) return;
                int count = Mathf.Min(result, snaps.Length);
                if (count < 1 || snaps[0].magnitude < 1e-4f) return;
                PlanetGrid grid = aux.mainGrid;

                // 大圆路径不经过网格前缀，这里兜底按分带间距重采样
                if (geodesic && grid != null && count >= 2)
                    count = ResampleGreatCircle(grid, snaps, count);

                Vector3 first = snaps[0], last = snaps[count - 1];
                float h0 = first.magnitude, dh = last.magnitude - h0;
                bool pure = Mathf.Abs(dh) > FlatMeters && ArcAngle(first, last) * h0 < SameColumnMeters;
                bool vertical = pure || (forceVertical && Mathf.Abs(dh) > FlatMeters) || IsNearVertical(first, last);
                string thinLabel = null;

                if (vertical)
                {
                    if (ModConfig.SkipVertical.Value)
                    {
                        RunGameRoutine(aux, begin, end, path, geodesic, begin_flat, snaps, forceVertical, ref maxGridSlope, useOldPath, ref result);
                        return;
                    }
                    if (pure)
                    {
                        if (ModConfig.VerticalThin.Value && ThinColumn(snaps, ref count)) thinLabel = "纯竖直抽稀";
                        result = count;
                        LogThin(thinLabel, snaps, count);
                        return;
                    }
                    if (BuildVerticalL(snaps, ref count))
                    {
                        result = count;
                        maxGridSlope = 90f;   // 含一段真正竖直的节
                        LogThin("近竖直 → L 形", snaps, count);
                        return;
                    }
                    // L 形放不下：按爬坡处理
                }

                if (IsClimb(Mathf.Abs(dh)))
                {
                    if (ModConfig.VerticalThin.Value && grid != null && ThinSlope(grid, snaps, ref count))
                    {
                        result = count;
                        LogThin("斜坡抽稀", snaps, count);
                        return;
                    }
                    // VerticalThin 关闭，或抽稀构造失败时的兜底
                    if (ModConfig.SkipClimb.Value)
                    {
                        RunGameRoutine(aux, begin, end, path, geodesic, begin_flat, snaps, forceVertical, ref maxGridSlope, useOldPath, ref result);
                        return;
                    }
                }
                result = count;
            }
            catch (Exception e)
            {
                LogErrorOnce("[TropicBeltSpacing] 后缀处理失败（保留当前路径）: " + e);
            }
        }

        /// <summary>
        /// Runs PlanetAuxData.SnapLineNonAlloc again with both hooks standing aside, so snaps,
        /// result and maxGridSlope end up as the game alone computes them.
        /// </summary>
        private static void RunGameRoutine(PlanetAuxData aux, Vector3 begin, Vector3 end, int path, bool geodesic, bool begin_flat,
                                           Vector3[] snaps, bool forceVertical, ref float maxGridSlope, bool useOldPath, ref int result)
        {
            _gameRoutineDepth++;
            try
            {
                result = aux.SnapLineNonAlloc(begin, end, path, geodesic, begin_flat, snaps, forceVertical, ref maxGridSlope, useOldPath);
            }
            finally
            {
                _gameRoutineDepth--;
            }
        }

        /// <summary>
        /// Re-spaces a great-circle path between its first and last node by the band spacing;
        /// heights follow the arc fraction between the two ends' heights.
        /// </summary>
        private static int ResampleGreatCircle(PlanetGrid grid, Vector3[] snaps, int count)
        {
            Vector3 first = snaps[0], last = snaps[count - 1];
            float h0 = first.magnitude, h1 = last.magnitude;
            Leg leg = Leg.Great(first.normalized, last.normalized);
            float total = ArcAngle(first, last);
            if (total * h0 < 1e-3f) return count;
            int n = 1;
            n = WalkLeg(grid, leg, h0, h0, ModConfig.BlueprintSafe.Value, snaps, n);
            for (int i = 0; i < n; i++)
            {
                float f = Mathf.Clamp01(ArcAngle(first, snaps[i]) / total);
                snaps[i] = snaps[i].normalized * (h0 + (h1 - h0) * f);
            }
            return n;
        }

        /// <summary>纯竖直：高度差均分成每节 ≤ VerticalThinMaxCells 层，X/Y 不变。</summary>
        private static bool ThinColumn(Vector3[] snaps, ref int count)
        {
            Vector3 up = snaps[0].normalized;
            float h0 = snaps[0].magnitude, dh = snaps[count - 1].magnitude - h0;
            float maxStep = ModConfig.VerticalThinMaxCells.Value * LevelMeters;
            int n = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(dh) / maxStep - 1e-4f));
            if (n + 1 > snaps.Length) return false;
            for (int k = 0; k <= n; k++) snaps[k] = up * (h0 + dh * k / n);
            count = n + 1;
            return true;
        }

        /// <summary>
        /// 近竖直：水平段全部放在起点高度，再在终点竖直升/降到终点高度
        /// （VerticalThin 时每节 ≤ VerticalThinMaxCells 层，否则每节 1 层）。放不下返回 false。
        /// </summary>
        private static bool BuildVerticalL(Vector3[] snaps, ref int count)
        {
            float h0 = snaps[0].magnitude, dh = snaps[count - 1].magnitude - h0;
            float levels = ModConfig.VerticalThin.Value ? ModConfig.VerticalThinMaxCells.Value : 1f;
            int n = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(dh) / (levels * LevelMeters) - 1e-4f));
            if (count + n > snaps.Length) return false;
            for (int i = 0; i < count; i++) snaps[i] = snaps[i].normalized * h0;
            Vector3 top = snaps[count - 1].normalized;
            for (int k = 1; k <= n; k++) snaps[count + k - 1] = top * (h0 + dh * k / n);
            count += n;
            return true;
        }

        /// <summary>
        /// 斜坡：沿现有路径按弧长均分成等长、等爬升的节。目标每节 = max(分带格数, VerticalThinMinCells) 个当地格，
        /// 再钳制在 MaxSegmentMeters 以内（取节数的上取整，因此每节尽量长、且不超上限）。放不下返回 false。
        /// </summary>
        private static bool ThinSlope(PlanetGrid grid, Vector3[] snaps, ref int count)
        {
            if (count < 2) return false;
            float h0 = snaps[0].magnitude, dh = snaps[count - 1].magnitude - h0;
            float rMid = h0 + dh * 0.5f;

            Vector3[] dirs = new Vector3[count];
            float[] acc = new float[count];
            float cell = float.MaxValue, cells = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                dirs[i] = snaps[i].normalized;
                if (i > 0) acc[i] = acc[i - 1] + ArcAngle(dirs[i - 1], dirs[i]) * rMid;
                Vector3 along = i + 1 < count ? snaps[i + 1] - snaps[i] : snaps[i] - snaps[i - 1];
                float c = grid.CalcLocalGridSize(snaps[i], along);
                if (c > 1e-4f) cell = Mathf.Min(cell, c);
                cells = Mathf.Min(cells, TropicBands.CellsForPosition(snaps[i]));
            }
            if (cell == float.MaxValue) cell = BlueprintUtils.GetLatitudeRadPerGrid(grid.segment) * rMid;

            float horizontal = acc[count - 1];
            float length = Mathf.Sqrt(horizontal * horizontal + dh * dh);
            float max = MaxMeters();
            float target = Mathf.Min(Mathf.Max(Mathf.Max(cells, ModConfig.VerticalThinMinCells.Value) * cell, MinMeters()), max);
            int n = Mathf.Max(1, Mathf.CeilToInt(length / target - 1e-4f));
            if (n + 1 > snaps.Length) return false;

            Vector3[] outPts = new Vector3[n + 1];
            int seg = 1;
            for (int k = 0; k <= n; k++)
            {
                float s = horizontal * k / n;
                while (seg < count - 1 && acc[seg] < s) seg++;
                float span = acc[seg] - acc[seg - 1];
                float t = span > 1e-6f ? Mathf.Clamp01((s - acc[seg - 1]) / span) : 1f;
                Vector3 u = Vector3.Slerp(dirs[seg - 1], dirs[seg], t).normalized;
                outPts[k] = u * (h0 + dh * k / n);
            }
            Array.Copy(outPts, snaps, n + 1);
            count = n + 1;
            return true;
        }

        // =====================================================================
        //  判定
        // =====================================================================

        /// <summary>
        /// 近竖直：高度差 ≥ VerticalMinHeightCells 层，且连线偏离竖直的角度（水平距离对高度差）
        /// ≤ VerticalAngleTolerance 度。同一列（水平距离 0）只要有高度差就算。
        /// </summary>
        private static bool IsNearVertical(Vector3 a, Vector3 b)
        {
            float dh = Mathf.Abs(b.magnitude - a.magnitude);
            if (dh <= FlatMeters) return false;
            float horizontal = ArcAngle(a, b) * Mathf.Min(a.magnitude, b.magnitude);
            if (horizontal < SameColumnMeters) return true;
            if (dh / LevelMeters < ModConfig.VerticalMinHeightCells.Value) return false;
            float lean = Mathf.Atan2(horizontal, dh) * Mathf.Rad2Deg;
            return lean <= ModConfig.VerticalAngleTolerance.Value;
        }

        /// <summary>有爬坡：高度差超过 ClimbSkipLevels 层（且不是浮点噪声）。</summary>
        private static bool IsClimb(float dhMeters)
        {
            return dhMeters > FlatMeters && dhMeters / LevelMeters > ModConfig.ClimbSkipLevels.Value;
        }

        private static float MaxMeters()
        {
            return Mathf.Max(0.05f, ModConfig.MaxSegmentMeters.Value - SafetyMeters);
        }

        private static float MinMeters()
        {
            return Mathf.Min(ModConfig.MinSegmentMeters.Value, MaxMeters());
        }

        /// <summary>两个方向之间的夹角（弧度）；atan2 形式，小角度也精确。</summary>
        private static float ArcAngle(Vector3 a, Vector3 b)
        {
            return Mathf.Atan2(Vector3.Cross(a, b).magnitude, Vector3.Dot(a, b));
        }

        private static float MeanSegment(Vector3[] snaps, int count)
        {
            if (count < 2) return 0f;
            float sum = 0f;
            for (int i = 1; i < count; i++) sum += (snaps[i] - snaps[i - 1]).magnitude;
            return sum / (count - 1);
        }

        // =====================================================================
        //  日志
        // =====================================================================

        /// <summary>稀有日志是否到期（首次立即到期，之后 30 秒一条）。</summary>
        public static bool RareLogDue()
        {
            return Time.realtimeSinceStartup - _rareLogAt >= RareLogInterval;
        }

        /// <summary>写一条稀有日志并重新计时。</summary>
        public static void LogRare(string message)
        {
            _rareLogAt = Time.realtimeSinceStartup;
            Plugin.LogInfo(message);
        }

        /// <summary>LogSpacing 开启且距上一条 ≥ 1 秒。到期即计时。</summary>
        private static bool SpacingLogDue()
        {
            if (ModConfig.LogSpacing == null || !ModConfig.LogSpacing.Value) return false;
            float now = Time.realtimeSinceStartup;
            if (now - _spacingLogAt < SpacingLogInterval) return false;
            _spacingLogAt = now;
            return true;
        }

        private static void LogThin(string what, Vector3[] snaps, int count)
        {
            if (what == null || !SpacingLogDue()) return;
            Plugin.LogInfo("[TropicBeltSpacing] " + what + "：" + count + " 个节点，实测均长 " +
                           MeanSegment(snaps, count).ToString("0.000") + " m");
        }

        private static void LogErrorOnce(string message)
        {
            if (_errorLogged) return;
            _errorLogged = true;
            Plugin.LogError(message);
        }

        // =====================================================================
        //  路径的一段（沿纬线 / 沿经线 / 大圆），参数 t ∈ [0,1] 按弧长匀速
        // =====================================================================
        private sealed class Leg
        {
            private const int AlongParallel = 0;   // 纬度不变、经度变化
            private const int AlongMeridian = 1;   // 经度不变、纬度变化
            private const int GreatCircle = 2;

            private int _kind;
            private float _fixed;    // 沿纬线：纬度；沿经线：经度
            private float _from;     // 起点经度 / 纬度
            private float _delta;    // 经度 / 纬度变化量（弧度，带符号）
            private Vector3 _a, _b;  // 大圆两端（单位向量）

            public static Leg Parallel(float lat, float lngFrom, float dLng)
            {
                return new Leg { _kind = AlongParallel, _fixed = lat, _from = lngFrom, _delta = dLng };
            }

            public static Leg Meridian(float lng, float latFrom, float dLat)
            {
                return new Leg { _kind = AlongMeridian, _fixed = lng, _from = latFrom, _delta = dLat };
            }

            public static Leg Great(Vector3 a, Vector3 b)
            {
                return new Leg { _kind = GreatCircle, _a = a.normalized, _b = b.normalized };
            }

            public Vector3 At(float t)
            {
                if (_kind == AlongParallel) return BlueprintUtils.GetDir(_from + _delta * t, _fixed);
                if (_kind == AlongMeridian) return BlueprintUtils.GetDir(_fixed, _from + _delta * t);
                return Vector3.Slerp(_a, _b, t).normalized;
            }

            /// <summary>Walking direction at t (not normalized).</summary>
            public Vector3 Tangent(float t)
            {
                float sg = _delta >= 0f ? 1f : -1f;
                if (_kind == AlongParallel)
                {
                    float lng = _from + _delta * t;
                    return new Vector3(Mathf.Cos(lng), 0f, Mathf.Sin(lng)) * sg;
                }
                if (_kind == AlongMeridian)
                {
                    float lat = _from + _delta * t;
                    return new Vector3(-Mathf.Sin(lat) * Mathf.Sin(_fixed), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Cos(_fixed)) * sg;
                }
                Vector3 u = At(t);
                Vector3 toB = _b - u * Vector3.Dot(u, _b);
                if (toB.sqrMagnitude > 1e-10f) return toB;
                return -(_a - u * Vector3.Dot(u, _a));
            }

            public float Meters(float r)
            {
                if (_kind == AlongParallel) return Mathf.Abs(_delta) * Mathf.Cos(_fixed) * r;
                if (_kind == AlongMeridian) return Mathf.Abs(_delta) * r;
                return ArcAngle(_a, _b) * r;
            }

            /// <summary>这一段的网格格数（原版行走计数用）。</summary>
            public float Cells(int segment)
            {
                if (_kind == AlongParallel) return Mathf.Abs(_delta) / BlueprintUtils.GetLongitudeRadPerGrid(_fixed, segment);
                return (_kind == AlongMeridian ? Mathf.Abs(_delta) : ArcAngle(_a, _b)) / BlueprintUtils.GetLatitudeRadPerGrid(segment);
            }

            /// <summary>The part of this leg from its start to t.</summary>
            public Leg Head(float t)
            {
                if (_kind == GreatCircle) return Great(_a, At(t));
                return new Leg { _kind = _kind, _fixed = _fixed, _from = _from, _delta = _delta * t };
            }
        }
    }
}
