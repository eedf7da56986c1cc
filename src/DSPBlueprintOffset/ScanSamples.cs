/*
 * Samples a planet's world position, rotation and sun direction at evenly spaced times over one
 * orbit or one spin, optionally with every other body of the same star, then scores a 3-degree
 * latitude/longitude grid against those samples. Build fills ScanSamples in parallel, and
 * SampleCache.Get reuses the last build while game time stays within one sample step. A
 * SteppedGridScanner subclass supplies the per-sample score. Callers run Start once, then Step
 * until it returns true; the last Step ranks the grid into ScanOutput and calls FinishScan.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// One orbital pass over a planet, sampled once per scan. Every grid point
    /// scored against the same sample set sees identical data.
    /// </summary>
    public class ScanSamples
    {
        /// <summary>
        /// count gives the length of planetPos, rot, invRot and sunLocal, which all hold one entry
        /// per sample and are indexed by sample number.
        /// </summary>
        public int count;
        public VectorLF3[] planetPos;   // planet UPose position per sample
        public Quaternion[] rot;        // planet rotation per sample
        public Quaternion[] invRot;     // inverse(rot) per sample
        public Vector3[] sunLocal;      // unit, planet frame (star - planet)
        // other obstacle bodies (planets & moons sharing the star) for occlusion
        public VectorLF3[] otherPos;    // packed [sample*nOthers + k], sample-major
        /// <summary>
        /// The radius is repeated per sample beside each position, so both arrays are nOthers*count
        /// long and share one index: body k at sample i sits at OtherStart(i)+k.
        /// </summary>
        public double[] otherRadius;    // parallel to otherPos
        public int othersPerSample;     // nOthers (0 if occlusion off / none)
        public VectorLF3 starPos;

        // ---------------------------------------------------------------
        // Uses PlanetData.PredictUPose per sample time.
        // withOcclusion=true also samples every other body in the same star system.
        // periodOverride>1 replaces the sampling period; otherwise the orbital
        // period is used (3600s fallback).
        // ---------------------------------------------------------------
        public static ScanSamples Build(PlanetData planet, int sampleCount, bool withOcclusion,
                                        double periodOverride = 0d)
        {
            ScanSamples s = new ScanSamples();
            s.count = sampleCount;
            s.planetPos = new VectorLF3[sampleCount];
            s.rot = new Quaternion[sampleCount];
            s.invRot = new Quaternion[sampleCount];
            s.sunLocal = new Vector3[sampleCount];
            s.starPos = planet.star.uPosition;
            StarData star = planet.star;
            bool wantOthers = withOcclusion && star != null && star.planets != null;
            List<PlanetData> others = new List<PlanetData>();
            if (wantOthers)
            {
                for (int k = 0; k < star.planetCount; k++)
                {
                    PlanetData op = star.planets[k];
                    // Only bodies other than the planet itself with radius over 1 are kept, the
                    // same limit below which Occluded never blocks.
                    if (op != null && op.id != planet.id && op.radius > 1f) others.Add(op);
                }
            }
            // Without occlusion nOthers is 0, so both body arrays are empty and othersPerSample
            // ends as 0.
            int nOthers = others.Count;
            s.otherPos = new VectorLF3[nOthers * sampleCount];
            s.otherRadius = new double[nOthers * sampleCount];
            // the sample iterations are independent — each writes only its own slot.
            double t0 = GameMain.gameTime;
            // Example: orbitalPeriod 3600 with 720 samples spaces samples 5 seconds apart from the
            // current game time. The last one lands at t0 + 3595, one step short of a full period,
            // so the starting pose is not counted twice.
            double period = periodOverride > 1.0 ? periodOverride
                          : (planet.orbitalPeriod > 1.0 ? planet.orbitalPeriod : 3600.0);
            // opos and orot are declared inside the lambda, so concurrent iterations never share
            // them while calling PredictUPose.
            Parallel.For(0, sampleCount, i =>
            {
                double t = t0 + period * i / sampleCount;
                VectorLF3 pos = default(VectorLF3); Quaternion rot = default(Quaternion);
                planet.PredictUPose(t, ref pos, ref rot);
                s.planetPos[i] = pos;
                s.rot[i] = rot;
                // The inverse is stored per sample so scoring can turn world directions into the
                // planet frame without recomputing it for every grid point.
                Quaternion inv = Quaternion.Inverse(rot);
                s.invRot[i] = inv;
                VectorLF3 toSun = s.starPos - pos;
                double sunDist = toSun.magnitude;
                // Dividing only when the distance exceeds 1 avoids dividing by zero. The rotated
                // vector is normalized again, so sunLocal is unit length whenever planet and star
                // are apart.
                if (sunDist > 1.0) toSun = toSun / sunDist;
                Vector3 uDir = inv * new Vector3((float)toSun.x, (float)toSun.y, (float)toSun.z);
                s.sunLocal[i] = uDir.normalized;
                // other bodies at the same sample time
                int baseIdx = i * nOthers;
                VectorLF3 opos = default(VectorLF3); Quaternion orot = default(Quaternion);
                for (int k = 0; k < nOthers; k++)
                {
                    others[k].PredictUPose(t, ref opos, ref orot);
                    s.otherPos[baseIdx + k] = opos;
                    s.otherRadius[baseIdx + k] = others[k].radius;
                }
            });
            s.othersPerSample = nOthers;
            return s;
        }

        /// <summary>
        /// Index in otherPos/otherRadius where the bodies of the given sample begin. It is 0 for
        /// every sample when no bodies were sampled.
        /// </summary>
        public int OtherStart(int sampleIndex) { return sampleIndex * othersPerSample; }

        // ---- shared per-planet sample cache -------------------------------------------
        // Reused iff same planet, same occlusion and window setting, same sampleCount,
        // and the game time moved less than one sample cadence since the build.
        public static class SampleCache
        {
            /// <summary>
            /// These fields are static, so only the most recent build is kept. A request for
            /// another planet, occlusion setting, window or sample count replaces it.
            /// </summary>
            static int _planetId = -1;
            static bool _occ;
            static int _sampleCount;
            static bool _rotWin;
            static double _t0;
            static ScanSamples _cached;

            public static ScanSamples Get(PlanetData planet, int sampleCount, bool withOcclusion,
                                         bool rotationWindow = false)
            {
                // The period used for the cadence follows the same choice Build makes: the
                // rotation period when the window is on and it exceeds 1, else the orbital period,
                // else 3600.
                double periodR = rotationWindow
                    ? (planet.rotationPeriod > 1.0 ? planet.rotationPeriod
                                                   : (planet.orbitalPeriod > 1.0 ? planet.orbitalPeriod : 3600.0))
                    : (planet.orbitalPeriod > 1.0 ? planet.orbitalPeriod : 3600.0);
                double cadence = periodR / sampleCount;
                // Example: a 3600-second window with 720 samples gives a 5-second cadence. A
                // request within 5 seconds of the build returns the same object. The absolute
                // difference also forces a rebuild if game time has moved back by a cadence or
                // more.
                if (_cached != null && _planetId == planet.id && _occ == withOcclusion
                    && _rotWin == rotationWindow
                    && _sampleCount == sampleCount && Math.Abs(GameMain.gameTime - _t0) < cadence)
                    return _cached;
                // An override of 0 makes Build fall back to the orbital period, which is also the
                // period the cadence used in that case.
                ScanSamples s = ScanSamples.Build(planet, sampleCount, withOcclusion,
                    rotationWindow && planet.rotationPeriod > 1.0 ? planet.rotationPeriod : 0d);
                _cached = s; _planetId = planet.id; _occ = withOcclusion; _rotWin = rotationWindow;
                _sampleCount = sampleCount; _t0 = GameMain.gameTime;
                return s;
            }
        }
    }

    /// <summary>
    /// One grid point in degrees, latitude -90..90 and longitude 0..357, with its score averaged
    /// over all samples.
    /// </summary>
    public class GridResult
    {
        public float latDeg;
        public float lonDeg;
        public float score;
    }

    /// <summary>
    /// FinalizeScan fills this. bandAvg holds 12 band averages starting from the north pole, and
    /// done is set only after every other field.
    /// </summary>
    public class ScanOutput
    {
        public GridResult best;
        public List<GridResult> top = new List<GridResult>();
        public float bestBandLat;
        public float bestBandTop;
        public float bestBandBot;
        public float bestBandScore;
        public float equatorScore;
        public float polarScore;
        public float[] bandAvg;
        public string advice = "";
        public bool done;
    }

    /// <summary>
    /// Stepped lat/lon grid scan: LatStepDeg=3 x LonStepDeg=3 → 61 rows x 120 columns.
    /// </summary>
    public abstract class SteppedGridScanner
    {
        /// <summary>
        /// The row index is (lat+90)/3 and the column index is lon/3. Each cell holds the mean of
        /// SamplePoint over every sample.
        /// </summary>
        protected float[,] _grid;
        public const int LatStepDeg = 3;
        public const int LonStepDeg = 3;
        public const int LatRows = 61;             // -90..90 step 3
        public const int LonCols = 120;            // 0..357 step 3
        public ScanSamples samples;
        protected int _lat;
        protected ScanOutput _out;

        public ScanOutput Output { get { return _out; } }
        /// <summary>
        /// Step advances _lat by 3 from -90, and after the row at 90 it reaches 93, which is why
        /// CurrentLat clamps to 90.
        /// </summary>
        public bool Finished { get { return _lat > 90; } }
        public int CurrentLat { get { return Math.Min(_lat, 90); } }

        /// <summary>
        /// Must run before Step. It resets the latitude cursor and allocates a new grid and output,
        /// so an earlier ScanOutput reference keeps its old results.
        /// </summary>
        public virtual void Start(ScanSamples s)
        {
            samples = s;
            _lat = -90;
            _out = new ScanOutput();
            _grid = new float[LatRows, LonCols];
        }

        /// <summary>Score one point (direction + lon) against the shared sample.
        /// All reads only — safe to call concurrently.</summary>
        protected abstract float SamplePoint(int i, Vector3 zenith, float lon);

        /// <summary>Advance up to latRowsPerFrame rows; true when the scan is
        /// complete. Longitudes of a row are scored in parallel, each writing its
        /// own grid cell.</summary>
        public bool Step(int latRowsPerFrame)
        {
            // At most latRowsPerFrame rows are scored per call, which spreads the 61 rows over
            // several calls.
            for (int rows = 0; rows < latRowsPerFrame && _lat <= 90; rows++)
            {
                // The row latitude is copied so the parallel lambda reads this row's value. -90
                // maps to row 0 and 90 to row 60.
                int li = (_lat + 90) / LatStepDeg;
                int lat = _lat;
                System.Threading.Tasks.Parallel.For(0, LonCols, lj =>
                {
                    float lon = lj * LonStepDeg;
                    Vector3 zenith = OrbitMath.LatLonToDir(lat, lon);
                    float acc = 0f;
                    for (int s = 0; s < samples.count; s++) acc += SamplePoint(s, zenith, lon);
                    // With zero samples the cell becomes 0 instead of dividing by zero.
                    _grid[li, lj] = samples.count > 0 ? acc / samples.count : 0f;
                });
                _lat += LatStepDeg;
            }
            if (_lat > 90) { FinalizeScan(); return true; }
            return false;
        }

        /// <summary>Rank the grid: best point, up to 5 top points at least 15 deg
        /// apart, row averages folded into 15-deg latitude bands, plus equator and
        /// polar averages.</summary>
        protected void FinalizeScan()
        {
            List<GridResult> flat = new List<GridResult>(LatRows * LonCols);
            for (int r = 0; r < LatRows; r++)
            {
                float lat = r * LatStepDeg - 90;
                for (int c = 0; c < LonCols; c++)
                {
                    GridResult g = new GridResult();
                    g.latDeg = lat;
                    g.lonDeg = c * LonStepDeg;
                    g.score = _grid[r, c];
                    flat.Add(g);
                }
            }
            // This sorts in descending score order. The grid always has 61*120 = 7320 cells, so
            // flat[0] exists. List.Sort is unstable, so tied scores have no guaranteed order.
            flat.Sort((a, b) => b.score.CompareTo(a.score));
            _out.best = flat[0];
            _out.top.Clear();
            // Greedy pick: walking down from the highest score, a point is kept only if it is at
            // least 15 degrees of arc from every point already kept. All 120 cells of a pole row
            // point the same way, so at most one of them can be chosen.
            for (int i = 0; i < flat.Count && _out.top.Count < 5; i++)
            {
                GridResult g = flat[i];
                bool dup = false;
                for (int j = 0; j < _out.top.Count; j++)
                {
                    if (Vector3.Angle(OrbitMath.LatLonToDir(_out.top[j].latDeg, _out.top[j].lonDeg),
                                      OrbitMath.LatLonToDir(g.latDeg, g.lonDeg)) < 15f) { dup = true; break; }
                }
                if (!dup) _out.top.Add(g);
            }
            // Latitude-band averages: each row average goes into its 15-deg band
            // (band 0 starts at +90); the band with the highest average wins.
            float bestAvg = -1f; int bestBand = 6;
            // The equator rows are lat -3, 0 and 3. The polar rows have |lat| ≥ 60, eleven in each
            // hemisphere.
            float eqSum = 0f; float eqCount = 0f; float polSum = 0f; float polCount = 0f;
            float[] bandSum = new float[12];
            int[] bandCount = new int[12];
            for (int r = 0; r < LatRows; r++)
            {
                float rowSum = 0f;
                for (int c = 0; c < LonCols; c++) rowSum += _grid[r, c];
                float avg = rowSum / LonCols;
                float bandLat = r * LatStepDeg - 90;
                if (Mathf.Abs(bandLat) <= 3f) { eqSum += avg; eqCount++; }
                if (Mathf.Abs(bandLat) >= 60f) { polSum += avg; polCount++; }
                // Example: lat 78 gives (90-78)/15 = 0.8, which is band 0, and lat 75 gives band
                // 1. Lat -90 gives 12, which is clamped into band 11, so band 0 holds 5 rows
                // (90..78) and band 11 holds 6 (-75..-90).
                int band = Mathf.Clamp((int)((90f - bandLat) / 15f), 0, bandSum.Length - 1);
                bandSum[band] += avg;
                bandCount[band]++;
            }
            // The strict > keeps the more northern band on ties. bestBand keeps its initial 6 only
            // if no band average exceeds -1.
            for (int b = 0; b < bandSum.Length; b++)
            {
                float bandAvg = bandCount[b] > 0 ? bandSum[b] / bandCount[b] : 0f;
                if (bandAvg > bestAvg) { bestAvg = bandAvg; bestBand = b; }
            }
            _out.bandAvg = new float[bandSum.Length];
            for (int i = 0; i < bandSum.Length; i++)
            {
                _out.bandAvg[i] = bandCount[i] > 0 ? bandSum[i] / bandCount[i] : 0f;
            }
            // Band b spans from 90-15b down to 75-15b. For example, band 2 gives top 60, bottom 45
            // and centre 52.5.
            _out.bestBandTop = 90 - bestBand * 15;
            _out.bestBandBot = _out.bestBandTop - 15f;
            _out.bestBandLat = (_out.bestBandTop + _out.bestBandBot) * 0.5f;
            _out.bestBandScore = bestAvg;
            _out.equatorScore = eqCount > 0f ? eqSum / eqCount : 0f;
            _out.polarScore = polCount > 0f ? polSum / polCount : 0f;
            _out.done = true;
            FinishScan();
        }

        /// <summary>
        /// Hook for subclasses, run once the output is complete and done is set.
        /// </summary>
        protected virtual void FinishScan() { }
    }
}
