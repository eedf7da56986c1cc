/*
 * Maps a position's latitude to a belt spacing in grid cells. Reload parses boundary latitudes and
 * an optional per-band spacing list from text, pads the boundaries to span 0 to 90 degrees, and
 * records a warning when it falls back. LatitudeOf turns a planet-local vector into degrees and
 * BandIndex finds its band. CellsForLatitude then returns that band's listed spacing, or a value
 * interpolated by band index between the equator and polar values. All state is static and is
 * replaced wholesale on each Reload.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TropicBeltSpacing
{
    /// <summary>
    /// 回归线带：以回归线为界划分多个纬度带，每带一个间距。
    /// 假设：星球是完美球体（与 DSP 使用的几何一致）。
    /// </summary>
    internal static class TropicBands
    {
        /// <summary>
        /// Thirteen boundaries, giving twelve bands; used whenever the configured list keeps fewer
        /// than two usable values.
        /// </summary>
        public static readonly float[] DefaultLatitudes = { 0, 28.8f, 46.8f, 55.8f, 64.8f, 70.2f, 75.6f, 79.2f, 82.8f, 84.6f, 86.4f, 88.2f, 90 };
        /// <summary>分界纬度（度），已升序，首为 0，末为 90。</summary>
        private static float[] _latitudes = (float[])DefaultLatitudes.Clone();
        /// <summary>与分界数组对应的带间距（格）；数量 = 带数。为 null 时退回线性插值。</summary>
        private static float[] _perBand;
        private static float _equatorCells = 1.8f;
        private static float _polarCells = 1.6f;
        private static string _warning = string.Empty;

        /// <summary>标准星球赤道周长 = 2π × 200 = 1256.637 m ÷ 1000 格。</summary>
        public const float EquatorCellMeters = 2f * (float)Math.PI * 200f / 1000f;

        public static float[] Latitudes { get { return _latitudes; } }
        /// <summary>
        /// Never below 1, though Reload always leaves at least two boundaries.
        /// </summary>
        public static int BandCount { get { return Mathf.Max(1, _latitudes.Length - 1); } }
        public static string Warning { get { return _warning; } }

        public static void Reload(string latitudeCsv, string perBandCsv, float equatorCells, float polarCells)
        {
            _equatorCells = equatorCells;
            _polarCells = polarCells;
            _warning = string.Empty;

            // 经纬度带表：可配置；表无效时回退默认表
            List<float> lats = ParseFloats(latitudeCsv);
            // Out-of-range values are dropped before sorting. For example, "95, 30, -5" keeps only
            // 30, which is too few and brings in the default table.
            lats.RemoveAll(v => v < 0f || v > 90f);
            lats.Sort();
            if (lats.Count < 2)
            {
                _warning = "回归线纬度表无效，已改用默认表。";
                lats = new List<float>(DefaultLatitudes);
            }
            // 补齐两端，确保覆盖赤道到极点
            if (lats[0] > 0.001f) lats.Insert(0, 0f);
            if (lats[lats.Count - 1] < 89.999f) lats.Add(90f);
            _latitudes = lats.ToArray();

            // 每带间距：数量必须等于带数（端点个数-1）
            List<float> pb = ParseFloats(perBandCsv);
            // The per-band list must match the padded band count exactly; with "30, 60" that means
            // three values. An empty list quietly selects interpolation, while a non-empty
            // mismatch also sets the warning.
            if (pb.Count == BandCount)
            {
                _perBand = pb.ToArray();
            }
            else
            {
                if (pb.Count > 0)
                    _warning = "SpacingPerBand 数量(" + pb.Count + ")与带数(" + BandCount +
                               ")不一致，已改用线性插值。";
                _perBand = null;
            }
        }

        private static List<float> ParseFloats(string csv)
        {
            List<float> list = new List<float>();
            if (string.IsNullOrEmpty(csv)) return list;
            // Commas, semicolons, spaces and tabs all separate values, and tokens that fail to
            // parse are skipped; with the invariant culture the decimal mark is always a dot.
            string[] parts = csv.Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in parts)
            {
                float v;
                if (float.TryParse(p, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out v))
                    list.Add(v);
            }
            return list;
        }

        /// <summary>纬度(度，按绝对值) -> 带下标。</summary>
        public static int BandIndex(float absLatitudeDeg)
        {
            // Takes the absolute value itself, so southern latitudes map to the same band as
            // northern ones.
            float v = Mathf.Abs(absLatitudeDeg);
            for (int i = 0; i < BandCount; i++)
            {
                // Upper bounds are exclusive. With the default table, 28.8 lands in band 1, and
                // exactly 90 passes every test and falls through to the last band.
                if (v < _latitudes[i + 1]) return i;
            }
            return BandCount - 1;
        }

        /// <summary>纬度(度) -> 间距(格)。有每带表时取对应带；否则按带下标线性插值。</summary>
        public static float CellsForLatitude(float absLatitudeDeg)
        {
            int idx = BandIndex(absLatitudeDeg);
            if (_perBand != null && idx < _perBand.Length) return _perBand[idx];
            if (BandCount <= 1) return _equatorCells;
            // 带下标越大越靠近极点
            float t = (float)idx / (BandCount - 1);
            return Mathf.Lerp(_equatorCells, _polarCells, t);
        }

        /// <summary>行星局部坐标位置 -> 间距(格)。</summary>
        public static float CellsForPosition(Vector3 planetLocalPos)
        {
            return CellsForLatitude(LatitudeOf(planetLocalPos));
        }

        /// <summary>位置 -> 纬度(度)。</summary>
        public static float LatitudeOf(Vector3 planetLocalPos)
        {
            Vector3 n = planetLocalPos.normalized;
            // Latitude is the arcsine of the normalized y component, so y is the polar axis; the
            // clamp keeps rounding just past ±1 out of Asin, and a zero vector gives 0 degrees.
            return Mathf.Asin(Mathf.Clamp(n.y, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public static string BandLabel(int index)
        {
            if (index < 0 || index + 1 >= _latitudes.Length) return "?";
            return _latitudes[index].ToString("0.#") + "° ~ " + _latitudes[index + 1].ToString("0.#") + "°";
        }

        /// <summary>各纬度带对应的间距表文本。</summary>
        public static string TableText()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < BandCount; i++)
            {
                sb.Append(BandLabel(i));
                sb.Append("  →  ");
                // Each row samples the band's midpoint latitude, so the text reflects whichever of
                // the two spacing modes is active.
                sb.Append(CellsForLatitude((_latitudes[i] + _latitudes[i + 1]) * 0.5f).ToString("0.000"));
                sb.Append(" 格");
                if (i < BandCount - 1) sb.Append('\n');
            }
            return sb.ToString();
        }
    }
}
