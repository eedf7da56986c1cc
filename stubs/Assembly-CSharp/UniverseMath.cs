// Stand-in for the game's double-precision vector and maths helpers (plain replacement, see README).
using System;
using UnityEngine;

/// <summary>Double-precision 3D vector used for universe positions (units: metres).</summary>
public struct VectorLF3
{
    public double x;
    public double y;
    public double z;

    public VectorLF3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public VectorLF3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static VectorLF3 zero { get { return new VectorLF3(0.0, 0.0, 0.0); } }
    public static VectorLF3 one { get { return new VectorLF3(1.0, 1.0, 1.0); } }

    public double sqrMagnitude { get { return x * x + y * y + z * z; } }
    public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }
    public VectorLF3 normalized
    {
        get
        {
            double m = magnitude;
            return m < 1e-300 ? zero : new VectorLF3(x / m, y / m, z / m);
        }
    }

    public static double Dot(VectorLF3 a, VectorLF3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
    public static VectorLF3 Cross(VectorLF3 a, VectorLF3 b)
    {
        return new VectorLF3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }
    public static double Distance(VectorLF3 a, VectorLF3 b) { return (a - b).magnitude; }

    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) { return new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) { return new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static VectorLF3 operator -(VectorLF3 a) { return new VectorLF3(-a.x, -a.y, -a.z); }
    public static VectorLF3 operator *(VectorLF3 a, double d) { return new VectorLF3(a.x * d, a.y * d, a.z * d); }
    public static VectorLF3 operator *(double d, VectorLF3 a) { return new VectorLF3(a.x * d, a.y * d, a.z * d); }
    public static VectorLF3 operator /(VectorLF3 a, double d) { return new VectorLF3(a.x / d, a.y / d, a.z / d); }
    public static bool operator ==(VectorLF3 a, VectorLF3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
    public static bool operator !=(VectorLF3 a, VectorLF3 b) { return !(a == b); }

    public static implicit operator VectorLF3(Vector3 v) { return new VectorLF3(v.x, v.y, v.z); }
    public static implicit operator Vector3(VectorLF3 v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }

    public override bool Equals(object obj) { return obj is VectorLF3 o && o == this; }
    public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2); }
    public override string ToString() { return "[" + x.ToString("0.000") + "," + y.ToString("0.000") + "," + z.ToString("0.000") + "]"; }
}

/// <summary>Four ints (the blueprint grat-box condition records use it).</summary>
public struct IntVector4
{
    public int x;
    public int y;
    public int z;
    public int w;

    public IntVector4(int x, int y, int z, int w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public override string ToString() { return "(" + x + "," + y + "," + z + "," + w + ")"; }
}

/// <summary>Small maths helpers of the game.</summary>
public static class Maths
{
    /// <summary>
    /// Rotation of a building standing at <paramref name="pos"/> on a sphere centred at the origin:
    /// local up = the surface normal, local forward = north (toward +Y pole) turned by
    /// <paramref name="angle"/> degrees clockwise about up. At the poles forward falls back to +Z.
    /// </summary>
    public static Quaternion SphericalRotation(Vector3 pos, float angle)
    {
        Vector3 up = pos.normalized;
        if (up.sqrMagnitude < 1e-12f) up = Vector3.up;
        Vector3 north = Vector3.up - up * Vector3.Dot(Vector3.up, up);
        if (north.sqrMagnitude < 1e-8f) north = Vector3.forward - up * Vector3.Dot(Vector3.forward, up);
        north = north.normalized;
        return Quaternion.AngleAxis(angle, up) * Quaternion.LookRotation(north, up);
    }

    /// <summary>Quaternion to rotate <paramref name="from"/> onto <paramref name="to"/> (double vectors).</summary>
    public static Quaternion FromToRotation(VectorLF3 from, VectorLF3 to)
    {
        return Quaternion.FromToRotation((Vector3)from.normalized, (Vector3)to.normalized);
    }

    /// <summary>Rotates a double vector by a quaternion (computed in double).</summary>
    public static VectorLF3 QRotateLF(Quaternion q, VectorLF3 v)
    {
        double qx = q.x, qy = q.y, qz = q.z, qw = q.w;
        double tx = 2.0 * (qy * v.z - qz * v.y);
        double ty = 2.0 * (qz * v.x - qx * v.z);
        double tz = 2.0 * (qx * v.y - qy * v.x);
        return new VectorLF3(v.x + qw * tx + (qy * tz - qz * ty),
                             v.y + qw * ty + (qz * tx - qx * tz),
                             v.z + qw * tz + (qx * ty - qy * tx));
    }
}
