/*
 * Holds stateless helpers that convert latitude/longitude to planet-frame unit vectors and back,
 * map the sun's height over a surface point to a 0..1 strength, and test world-space geometry: a
 * point on a circle around the star, the sine of the elevation toward a target, and whether a
 * body's sphere blocks a straight path. The grid scanner uses LatLonToDir for every grid point and
 * to keep its top picks apart.
 */
using System;
using UnityEngine;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// Pure orbit/geometry primitives shared by the planning tools. Stateless and
    /// dependency-free (no game types beyond VectorLF3/Vector3/Quaternion).
    /// </summary>
    public static class OrbitMath
    {
        // ---- numeric thresholds ----
        public const int SampleCount = 720;          // 0.5 deg/step over one orbital period
        public const float SinMinElev = 0.08715574f; // sin(5 deg)
        public const float SinMaxElev = 0.8660254f;  // sin(60 deg)
        public const float StrengthSlope = 6f;
        public const float StrengthOffset = 0.5f;
        public const double OcclusionEnvelope = 120.0; // added to the body radius for the occlusion test

        // ---------------------------------------------------------------
        // Planet-frame direction <-> signed lat/lon unit vector.
        // lon = atan2(d.x, -d.z) wraps [-180, 180].
        // ---------------------------------------------------------------
        public static Vector3 LatLonToDir(double latDeg, double lonDeg)
        {
            // Latitude tilts toward +y and longitude sweeps from -z toward +x, so lat 0 lon 0
            // gives (0,0,-1), lat 0 lon 90 gives (1,0,0) and lat 90 gives (0,1,0). Any degree
            // values are accepted, so the scanner's 0..357 longitudes give the same vectors as
            // their -180..180 equivalents.
            double lat = latDeg * Math.PI / 180.0;
            double lon = lonDeg * Math.PI / 180.0;
            float x = (float)(Math.Cos(lat) * Math.Sin(lon));
            float y = (float)Math.Sin(lat);
            float z = (float)(-Math.Cos(lat) * Math.Cos(lon));
            return new Vector3(x, y, z).normalized;
        }

        public static void DirToLatLon(Vector3 d, out float latDeg, out float lonDeg)
        {
            // Normalizing first accepts any nonzero length, and the clamp stops float rounding
            // past ±1 from making Asin return NaN. As the inverse of LatLonToDir, (1,0,0) gives
            // lat 0 and lon atan2(1, 0) = 90.
            Vector3 n = d.normalized;
            latDeg = Mathf.Asin(Mathf.Clamp(n.y, -1f, 1f)) * Mathf.Rad2Deg;
            lonDeg = Mathf.Atan2(n.x, -n.z) * Mathf.Rad2Deg;
        }

        // ---------------------------------------------------------------
        // strength = clamp01( (sunLight_horiz + 0.8*cloudCover + lensGain) * 6 + 0.5 )
        // where sunLight_horiz = dot(sunDir, zenith) with both unit (planet frame).
        // ---------------------------------------------------------------
        public static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

        /// <summary>
        /// Strength: clamp01((sunLight_horiz + 0.8*cloudCover + lensGain) * slope + offset).
        /// </summary>
        public static float GammaStrength(Vector3 sunLocalDir, Vector3 zenith,
                                          float cloudCover, float lensGain)
            => Clamp01((Vector3.Dot(sunLocalDir.normalized, zenith.normalized)
                        + 0.8f * cloudCover + lensGain) * StrengthSlope + StrengthOffset);

        /// <summary>Overload with cloudCover=0, lensGain=0:
        /// clamp01(sunLight_horiz * 6 + 0.5).</summary>
        public static float GammaStrength(Vector3 sunLocalDir, Vector3 zenith)
            => GammaStrength(sunLocalDir, zenith, 0f, 0f);

        /// <summary>
        /// Target point on the circle of radius `orbitRadius` centered at the star,
        /// along the tangent Cross(orbitUp, star - muzzle).
        /// </summary>
        public static VectorLF3 SailTargetPoint(VectorLF3 starPos, Vector3 orbitUp,
                                                float orbitRadius, VectorLF3 muzzleWorld)
        {
            // The tangent is perpendicular both to orbitUp and to the muzzle-to-star line, so the
            // returned point is orbitRadius from the star, off to the side of that line rather
            // than along it.
            VectorLF3 toMuzzle = starPos - muzzleWorld;
            VectorLF3 tangent = VectorLF3.Cross((VectorLF3)orbitUp, toMuzzle).normalized;
            return starPos + tangent * orbitRadius;
        }

        // ---------------------------------------------------------------
        // Elevation: sin of the angle between the line from the muzzle to the
        // target and the horizon, i.e. dot(dir, zenithWorld).
        //   sin == 1 -> aimed at zenith
        //   returns -1 when muzzle and target (almost) coincide
        // ---------------------------------------------------------------
        public static float EjectorElevSin(Quaternion planetRot, VectorLF3 targetWorld,
                                           VectorLF3 muzzleWorld, Vector3 zenithLocal)
        {
            // Both positions are double-precision world coordinates. When they are less than one
            // unit apart the direction is undefined, so -1 is returned.
            VectorLF3 toTarget = targetWorld - muzzleWorld;
            double len = toTarget.magnitude;
            if (len < 1.0) return -1f;
            Vector3 dirWorld = new Vector3((float)(toTarget.x / len),
                                           (float)(toTarget.y / len),
                                           (float)(toTarget.z / len));
            // The zenith is given in the planet frame, so the planet's rotation carries it into
            // world space before the dot product. A target straight overhead gives 1 and one on
            // the horizon gives 0.
            Vector3 zenithWorld = planetRot * zenithLocal;
            return Vector3.Dot(dirWorld, zenithWorld);
        }

        // ---------------------------------------------------------------
        // Occlusion: does the body block the ray from `muzzleWorld` along
        // `dirToTarget`? The body must lie in front of the origin (positive
        // projection) and the perpendicular distance from its center to the ray
        // must be below bodyRadius + OcclusionEnvelope.
        // bodyRadius <= 1 never blocks.
        // ---------------------------------------------------------------
        public static bool Occluded(VectorLF3 muzzleWorld, Vector3 dirToTarget,
                                    VectorLF3 bodyPos, double bodyRadius)
        {
            if (bodyRadius <= 1.0) return false;
            VectorLF3 rel = bodyPos - muzzleWorld;          // muzzle -> body center
            // proj is the distance along the ray to the point closest to the body centre, which
            // holds only if dirToTarget is unit length. Bodies behind the muzzle are rejected
            // before the distance test.
            double proj = rel.x * dirToTarget.x + rel.y * dirToTarget.y + rel.z * dirToTarget.z;
            if (proj <= 0.0) return false;
            double d2 = rel.x * rel.x + rel.y * rel.y + rel.z * rel.z;
            double R = bodyRadius + OcclusionEnvelope;
            // By Pythagoras, d2 - proj*proj is the squared perpendicular distance, compared
            // against R squared so no square root is needed. Example: a body 1000 ahead and 300
            // off the ray with radius 200 gives 90000 < 320² = 102400, so it blocks.
            return (d2 - proj * proj) < R * R;
        }
    }
}
