// Stand-in for the game's blueprint data and planet grid types (BlueprintData, BlueprintUtils, PlanetGrid, PlanetAuxData ...): plain replacement, see README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// The surface grid of a planet. It has segment*5 cells round the equator and as many rows per
/// quarter turn of latitude; each band of 10 rows keeps one longitude cell count, the equator's
/// count scaled by the cosine at the band's poleward edge (5 times a multiple of 4, at least 20).
/// </summary>
public partial class PlanetGrid
{
    public int segment = 200;
    public PlanetGrid() { }
    public PlanetGrid(int segment) { this.segment = Math.Max(4, segment); }

    public int cellsAround { get { return segment * 5; } }
    public float latRadPerGrid { get { return BlueprintUtils.GetLatitudeRadPerGrid(segment); } }

    /// <summary>Nearest grid node to the direction of pos, at pos's length.</summary>
    public Vector3 SnapTo(Vector3 pos, int gridSize)
    {
        float mag = pos.magnitude;
        if (mag < 1e-6f) return pos;
        Vector3 dir = pos / mag;
        float step = Mathf.Max(1, gridSize);
        float latPer = BlueprintUtils.GetLatitudeRadPerGrid(segment);
        float lat = BlueprintUtils.GetLatitudeRad(dir);
        float latIdx = Mathf.Round(lat / latPer / step) * step;
        float sLat = latIdx * latPer;
        float lngPer = BlueprintUtils.GetLongitudeRadPerGrid(sLat, segment);
        float lng = BlueprintUtils.GetLongitudeRad(dir);
        float sLng = Mathf.Round(lng / lngPer / step) * step * lngPer;
        return BlueprintUtils.GetDir(sLng, sLat) * mag;
    }

    /// <summary>Length in metres of one grid cell at pos, walking along dir.</summary>
    public float CalcLocalGridSize(Vector3 pos, Vector3 dir)
    {
        float r = pos.magnitude;
        if (r < 1e-6f) return 0f;
        Vector3 up = pos / r;
        float lat = BlueprintUtils.GetLatitudeRad(up);
        float lng = BlueprintUtils.GetLongitudeRad(up);
        Vector3 east = new Vector3(Mathf.Cos(lng), 0f, Mathf.Sin(lng));
        Vector3 north = Vector3.Cross(east, up).normalized;
        Vector3 t = dir - up * Vector3.Dot(dir, up);
        if (t.sqrMagnitude < 1e-12f) return latRadPerGrid * r;
        t.Normalize();
        float ce = Mathf.Abs(Vector3.Dot(t, east)), cn = Mathf.Abs(Vector3.Dot(t, north));
        float eSize = BlueprintUtils.GetLongitudeRadPerGrid(lat, segment) * r * Mathf.Cos(lat);
        float nSize = latRadPerGrid * r;
        return Mathf.Sqrt(ce * eSize * ce * eSize + cn * nSize * cn * nSize);
    }

    /// <summary>Number of grid cells between a and b, measured at mid.</summary>
    public float CalcSegmentsAcross(Vector3 mid, Vector3 a, Vector3 b)
    {
        Vector3 d = b - a;
        float len = d.magnitude;
        if (len < 1e-6f) return 0f;
        float g = CalcLocalGridSize(mid, d / len);
        return g > 1e-6f ? len / g : 0f;
    }

    /// <summary>
    /// Grid path from begin to end: along longitude then latitude (path 0) or latitude then
    /// longitude (path 1), one node per cell. Returns the node count; swerveIndex is the corner.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int SnapLineNonAlloc(Vector3 begin, Vector3 end, int path, Vector3[] snaps, out int swerveIndex)
    {
        swerveIndex = 0;
        if (snaps == null || snaps.Length == 0) return 0;
        float mag = begin.magnitude;
        if (mag < 1e-6f) return 0;
        Vector3 b = SnapTo(begin, 1).normalized, e = SnapTo(end.sqrMagnitude > 1e-12f ? end : begin, 1).normalized;
        float latPer = latRadPerGrid;
        float latB = BlueprintUtils.GetLatitudeRad(b), latE = BlueprintUtils.GetLatitudeRad(e);
        float lngB = BlueprintUtils.GetLongitudeRad(b), lngE = BlueprintUtils.GetLongitudeRad(e);
        int count = 0;
        snaps[count++] = b * mag;
        bool lngFirst = (path & 1) == 0;
        for (int leg = 0; leg < 2; leg++)
        {
            bool lngLeg = (leg == 0) == lngFirst;
            if (lngLeg)
            {
                float lat = lngFirst ? latB : latE;
                float lngPer = BlueprintUtils.GetLongitudeRadPerGrid(lat, segment);
                float from = lngFirst ? lngB : lngB;
                float dl = Mathf.Repeat(lngE - from + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
                int n = Mathf.RoundToInt(Mathf.Abs(dl) / lngPer);
                float sg = dl >= 0f ? 1f : -1f;
                for (int i = 1; i <= n && count < snaps.Length; i++) snaps[count++] = BlueprintUtils.GetDir(from + sg * i * lngPer, lat) * mag;
            }
            else
            {
                float lng = lngFirst ? lngE : lngB;
                float dl = latE - latB;
                int n = Mathf.RoundToInt(Mathf.Abs(dl) / latPer);
                float sg = dl >= 0f ? 1f : -1f;
                for (int i = 1; i <= n && count < snaps.Length; i++) snaps[count++] = BlueprintUtils.GetDir(lng, latB + sg * i * latPer) * mag;
            }
            if (leg == 0) swerveIndex = count - 1;
        }
        return count;
    }
}

/// <summary>Planet helper data: the grids and snapping on the sphere.</summary>
public partial class PlanetAuxData
{
    public PlanetData planet;
    public PlanetGrid mainGrid;
    public PlanetGrid activeGrid;
    public PlanetAuxData() { mainGrid = new PlanetGrid(200); activeGrid = mainGrid; }
    public PlanetAuxData(PlanetData planet)
    {
        this.planet = planet;
        mainGrid = planet != null && planet.grid != null ? planet.grid : new PlanetGrid(SegmentOf(planet));
        if (planet != null && planet.grid == null) planet.grid = mainGrid;
        activeGrid = mainGrid;
    }

    /// <summary>Grid segment count of a planet: its radius rounded to a multiple of 20 (200 for radius 200).</summary>
    public static int SegmentOf(PlanetData planet)
    {
        float r = planet != null ? planet.realRadius : 200f;
        return Math.Max(20, Mathf.RoundToInt(r / 20f) * 20);
    }

    float Radius { get { return planet != null ? planet.realRadius : 200f; } }

    /// <summary>Snaps pos to the nearest grid node; onTerrain puts it on the surface.</summary>
    public Vector3 Snap(Vector3 pos, bool onTerrain)
    {
        Vector3 s = mainGrid.SnapTo(pos, 1);
        if (onTerrain && s.sqrMagnitude > 1e-6f) s = s.normalized * Radius;
        return s;
    }

    /// <summary>
    /// Belt path from begin to end on the grid (see PlanetGrid.SnapLineNonAlloc); geodesic takes
    /// the straight great-circle path instead, stepping one grid cell. Heights go linearly from
    /// begin's to end's (begin_flat: begin lies on the ground); forceVertical makes a vertical column when the
    /// two ends share a node. maxGridSlope gets the largest height change per cell.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int SnapLineNonAlloc(Vector3 begin, Vector3 end, int path, bool geodesic, bool begin_flat, Vector3[] snaps, bool forceVertical, ref float maxGridSlope, bool useOldPath)
    {
        if (snaps == null || snaps.Length == 0) return 0;
        float hB = begin.magnitude, hE = end.magnitude;
        if (hB < 1e-6f) return 0;
        int count;
        if (forceVertical || (Snap(begin, true) - Snap(end, true)).magnitude < 0.01f && Mathf.Abs(hE - hB) > 0.5f)
        {
            Vector3 up = Snap(begin, true).normalized;
            int n = Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(hE - hB) / 1.3333334f) + 1);
            count = Mathf.Min(n, snaps.Length);
            for (int i = 0; i < count; i++) snaps[i] = up * (hB + (hE - hB) * (n > 1 ? i / (float)(n - 1) : 0f));
            maxGridSlope = 90f;
            return count;
        }
        if (geodesic)
        {
            Vector3 a = Snap(begin, true).normalized, b = Snap(end, true).normalized;
            float ang = Vector3.Angle(a, b) * Mathf.Deg2Rad;
            float g = mainGrid.latRadPerGrid;
            int n = Mathf.Max(1, Mathf.RoundToInt(ang / g) + 1);
            count = Mathf.Min(n, snaps.Length);
            for (int i = 0; i < count; i++) snaps[i] = Vector3.Slerp(a, b, n > 1 ? i / (float)(n - 1) : 0f);
        }
        else
        {
            int swerve;
            count = mainGrid.SnapLineNonAlloc(begin.normalized, end.sqrMagnitude > 1e-12f ? end.normalized : begin.normalized, path, snaps, out swerve);
        }
        float slope = 0f;
        float hEnd = hE;
        for (int i = 0; i < count; i++)
        {
            float t = count > 1 ? i / (float)(count - 1) : 0f;
            snaps[i] = snaps[i].normalized * (hB + (hEnd - hB) * t);
        }
        if (count > 1) slope = Mathf.Abs(hEnd - hB) / (count - 1);
        maxGridSlope = slope;
        return count;
    }

    /// <summary>
    /// The grid nodes of a square reform brush of brushSize cells around pos (reformSize is the
    /// step in cells); writes points and their indices, the brush centre, and returns the count.
    /// </summary>
    public int ReformSnap(Vector3 pos, int reformSize, int brushSize, int reformType, int reformColor, Vector3[] reformPoints, int[] reformIndices, PlatformSystem platform, ref Vector3 reformCenter)
    {
        if (reformPoints == null || reformPoints.Length == 0 || pos.sqrMagnitude < 1e-6f) return 0;
        float r = Radius;
        Vector3 c = Snap(pos, true);
        float lat0 = BlueprintUtils.GetLatitudeRad(c.normalized), lng0 = BlueprintUtils.GetLongitudeRad(c.normalized);
        float latPer = mainGrid.latRadPerGrid, lngPer = BlueprintUtils.GetLongitudeRadPerGrid(lat0, mainGrid.segment);
        int n = Math.Max(1, brushSize);
        int step = Math.Max(1, reformSize);
        int count = 0;
        Vector3 sum = Vector3.zero;
        for (int y = 0; y < n && count < reformPoints.Length; y++)
            for (int x = 0; x < n && count < reformPoints.Length; x++)
            {
                float lat = lat0 + (y - (n - 1) * 0.5f) * latPer * step;
                float lng = lng0 + (x - (n - 1) * 0.5f) * lngPer * step;
                Vector3 p = BlueprintUtils.GetDir(lng, lat) * r;
                reformPoints[count] = p;
                if (reformIndices != null && count < reformIndices.Length)
                    reformIndices[count] = Mathf.RoundToInt(lat / latPer) * mainGrid.cellsAround * 2 + Mathf.RoundToInt(lng / lngPer);
                sum += p;
                count++;
            }
        reformCenter = count > 0 ? sum / count : c;
        return count;
    }
}

/// <summary>The latitude/longitude grid maths of blueprints, from the planet's segment count.</summary>
public static partial class BlueprintUtils
{
    public const int RowsPerBand = 10;

    /// <summary>Unit direction of a longitude/latitude (longitude = atan2(x, -z), latitude = asin(y)).</summary>
    public static Vector3 GetDir(float longitude, float latitude)
    {
        float cl = Mathf.Cos(latitude);
        return new Vector3(cl * Mathf.Sin(longitude), Mathf.Sin(latitude), -cl * Mathf.Cos(longitude));
    }

    public static float GetLongitudeRad(Vector3 npos) { return Mathf.Atan2(npos.x, -npos.z); }

    public static float GetLatitudeRad(Vector3 npos) { return Mathf.Asin(Mathf.Clamp(npos.y, -1f, 1f)); }

    public static void GetLongitudeLatitudeRad(Vector3 npos, ref float longitude, ref float latitude)
    {
        longitude = GetLongitudeRad(npos);
        latitude = GetLatitudeRad(npos);
    }

    public static float GetLatitudeRadPerGrid(int segmentCnt) { return Mathf.PI * 2f / (Mathf.Max(4, segmentCnt) * 5f); }

    /// <summary>Segments of the ring at that latitude, in the unit of segmentCnt (the ring has 5 longitude cells per segment; banded: constant over 10 rows).</summary>
    public static int GetLongitudeSegmentCount(float latitude, int segmentCnt)
    {
        float latPer = GetLatitudeRadPerGrid(segmentCnt);
        int row = Mathf.FloorToInt(Mathf.Abs(latitude) / latPer + 1e-4f);
        int band = row / RowsPerBand;
        float edge = Mathf.Min(Mathf.PI * 0.5f, band * RowsPerBand * latPer);
        int n = Mathf.FloorToInt(Mathf.Cos(edge) * Mathf.Max(4, segmentCnt) / 4f) * 4;
        return Mathf.Max(4, n);
    }

    public static int GetLongitudeSegmentCount(Vector3 npos, int segmentCnt)
    {
        return GetLongitudeSegmentCount(GetLatitudeRad(npos.normalized), segmentCnt);
    }

    public static float GetLongitudeRadPerGrid(float latitude, int segmentCnt)
    {
        return Mathf.PI * 2f / (GetLongitudeSegmentCount(latitude, segmentCnt) * 5f);
    }

    public static float GetLatitudeGridIdx(Vector3 npos, int segmentCnt)
    {
        return GetLatitudeRad(npos.normalized) / GetLatitudeRadPerGrid(segmentCnt);
    }

    public static float GetLongitudeGridIdx(Vector3 npos, int segmentCnt)
    {
        Vector3 n = npos.normalized;
        return GetLongitudeRad(n) / GetLongitudeRadPerGrid(GetLatitudeRad(n), segmentCnt);
    }

    /// <summary>Width and height of a blueprint rectangle turned by yaw (swapped on quarter turns 1 and 3).</summary>
    public static Vector2 TransitionWidthAndHeight(float yaw, float width, float height)
    {
        int q = ((Mathf.FloorToInt(yaw / 89.9f) % 4) + 4) % 4;
        return (q & 1) == 1 ? new Vector2(height, width) : new Vector2(width, height);
    }

    /// <summary>The paste cursor: the snapped ground position moved from the blueprint's anchor corner to its centre (anchorType 1) or kept (0).</summary>
    public static Vector3 RecalculateCursorPos(Vector3 pos, float yaw, BlueprintData blueprint, int anchorType, int segmentCnt)
    {
        if (pos.sqrMagnitude < 1e-6f || blueprint == null || anchorType == 0 || blueprint.areas == null || blueprint.areas.Length == 0) return pos;
        BlueprintArea a = blueprint.areas[0];
        Vector2 wh = TransitionWidthAndHeight(yaw, a.width, a.height);
        Vector3 n = pos.normalized;
        float lat = GetLatitudeRad(n), lng = GetLongitudeRad(n);
        lat -= (wh.y - 1f) * 0.5f * GetLatitudeRadPerGrid(segmentCnt);
        lng -= (wh.x - 1f) * 0.5f * GetLongitudeRadPerGrid(lat, segmentCnt);
        return GetDir(lng, lat) * pos.magnitude;
    }

    /// <summary>Build condition number of a blueprint area crossing a tropic line.</summary>
    const int TropicCrossCondition = 45;

    /// <summary>Moves each dot to the nearest longitude line of its latitude band's grid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SnapTropic(Vector3[] dots, int dotsCursor, int segmentCnt)
    {
        if (dots == null) return;
        for (int i = 0; i < dotsCursor && i < dots.Length; i++)
        {
            float mag = dots[i].magnitude;
            if (mag < 1e-6f) continue;
            Vector3 n = dots[i] / mag;
            float lat = GetLatitudeRad(n), lng = GetLongitudeRad(n);
            float per = GetLongitudeRadPerGrid(lat, segmentCnt);
            dots[i] = GetDir(Mathf.Round(lng / per) * per, lat) * mag;
        }
    }

    /// <summary>
    /// Places the previews of the blueprint's buildings at each dot: grid offsets turned by yaw's
    /// quarter, latitude rows and the dot's band longitude step, height radius + 0.2 + z * 4/3.
    /// A building whose row lies in another longitude band than its dot crosses a tropic line:
    /// its preview and the dot's _tropicGratBoxConditionInfo.x get condition 45.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RefreshBuildPreview(PlanetData _planet, BlueprintData _blueprintData, BuildPreview[] _bpArray, Vector3[] _dots, int _dotsCursor, IntVector4[] _tropicGratBoxConditionInfo, float _yaw, int _segmentCnt)
    {
        if (_planet == null || _blueprintData == null || _bpArray == null || _dots == null) return;
        BlueprintBuilding[] bs = _blueprintData.buildings;
        if (bs == null) return;
        float radius = _planet.realRadius;
        int q = ((Mathf.FloorToInt(_yaw / 89.9f) % 4) + 4) % 4;
        float latPer = GetLatitudeRadPerGrid(_segmentCnt);
        BlueprintArea[] areas = _blueprintData.areas;
        for (int d = 0; d < _dotsCursor && d < _dots.Length; d++)
        {
            Vector3 n = _dots[d].normalized;
            float lat0 = GetLatitudeRad(n), lng0 = GetLongitudeRad(n);
            float lngPer = GetLongitudeRadPerGrid(lat0, _segmentCnt);
            int ring = GetLongitudeSegmentCount(lat0, _segmentCnt);
            if (_tropicGratBoxConditionInfo != null && d < _tropicGratBoxConditionInfo.Length) _tropicGratBoxConditionInfo[d] = default(IntVector4);
            for (int i = 0; i < bs.Length; i++)
            {
                int k = d * bs.Length + i;
                if (k >= _bpArray.Length) return;
                BuildPreview bp = _bpArray[k];
                BlueprintBuilding b = bs[i];
                if (bp == null || b == null) continue;
                BlueprintArea area = areas != null && areas.Length > 0 ? areas[b.areaIndex >= 0 && b.areaIndex < areas.Length ? b.areaIndex : 0] : null;
                Vector2 awh = TransitionWidthAndHeight(_yaw, area != null ? area.width : 1, area != null ? area.height : 1);
                Vector2 o1 = Place(q, awh, TransitionWidthAndHeight(_yaw, b.localOffset_x, b.localOffset_y));
                Vector2 o2 = Place(q, awh, TransitionWidthAndHeight(_yaw, b.localOffset_x2, b.localOffset_y2));
                Vector3 u1 = GetDir(lng0 + o1.x * lngPer, lat0 + o1.y * latPer);
                Vector3 u2 = GetDir(lng0 + o2.x * lngPer, lat0 + o2.y * latPer);
                bp.lpos = u1 * (radius + 0.2f + b.localOffset_z * 1.3333334f);
                bp.lpos2 = u2 * (radius + 0.2f + b.localOffset_z2 * 1.3333334f);
                bool ins = bp.desc != null && bp.desc.isInserter;
                bp.lrot = ins ? Maths.SphericalRotation(u1, 0f) * Quaternion.Euler(b.pitch, b.yaw - q * 90f, b.tilt) : Maths.SphericalRotation(u1, b.yaw - q * 90f);
                bp.lrot2 = ins ? Maths.SphericalRotation(u2, 0f) * Quaternion.Euler(b.pitch2, b.yaw2 - q * 90f, b.tilt2) : Maths.SphericalRotation(u2, b.yaw2 - q * 90f);
                bp.tilt = b.tilt;
                bp.condition = EBuildCondition.Ok;
                if (GetLongitudeSegmentCount(GetLatitudeRad(u1), _segmentCnt) != ring)
                {
                    bp.condition = (EBuildCondition)TropicCrossCondition;
                    if (_tropicGratBoxConditionInfo != null && d < _tropicGratBoxConditionInfo.Length) _tropicGratBoxConditionInfo[d].x = TropicCrossCondition;
                }
            }
        }
    }

    /// <summary>Grid offset of a (turned) building offset for quarter q: mirrored along longitude on quarters 1, 2 and latitude on 2, 3 inside the turned area awh.</summary>
    static Vector2 Place(int q, Vector2 awh, Vector2 o)
    {
        float x = (q == 1 || q == 2) ? -(awh.x - 1f + o.x) : o.x;
        float y = (q == 2 || q == 3) ? -(awh.y - 1f + o.y) : o.y;
        return new Vector2(x, y);
    }
}

/// <summary>A latitude/longitude box of the grid (one paste copy).</summary>
public partial struct BPGratBox
{
    public float startLongitudeRad;
    public float endLongitudeRad;
    public float startLatitudeRad;
    public float endLatitudeRad;
    public BPGratBox(float startLongitudeRad, float startLatitudeRad, float endLongitudeRad, float endLatitudeRad)
    {
        this.startLongitudeRad = startLongitudeRad; this.startLatitudeRad = startLatitudeRad;
        this.endLongitudeRad = endLongitudeRad; this.endLatitudeRad = endLatitudeRad;
    }
}

/// <summary>A rectangular area of a blueprint on the grid.</summary>
public partial class BlueprintArea
{
    public int index;
    public int parentIndex = -1;
    public int tropicAnchor;
    public int areaSegments = 200;
    public int anchorLocalOffsetX;
    public int anchorLocalOffsetY;
    public int width = 1;
    public int height = 1;

    public BlueprintArea Clone() { return (BlueprintArea)MemberwiseClone(); }
}

/// <summary>One building of a blueprint: grid offsets of both ends, angles, item and settings.</summary>
public partial class BlueprintBuilding
{
    public int index;
    public int areaIndex;
    public float localOffset_x;
    public float localOffset_y;
    public float localOffset_z;
    public float localOffset_x2;
    public float localOffset_y2;
    public float localOffset_z2;
    public float yaw;
    public float yaw2;
    public float pitch;
    public float pitch2;
    public float tilt;
    public float tilt2;
    public short itemId;
    public short modelIndex;
    public BlueprintBuilding outputObj;
    public BlueprintBuilding inputObj;
    public int outputToSlot;
    public int inputFromSlot;
    public int outputFromSlot;
    public int inputToSlot;
    public int outputOffset;
    public int inputOffset;
    public int recipeId;
    public int filterId;
    public int[] parameters;

    public bool isInserter
    {
        get { ItemProto ip = LDB.items.Select(itemId); return ip != null && ip.prefabDesc != null && ip.prefabDesc.isInserter; }
    }

    public BlueprintBuilding Clone()
    {
        BlueprintBuilding b = (BlueprintBuilding)MemberwiseClone();
        b.parameters = parameters != null ? (int[])parameters.Clone() : null;
        return b;
    }
}

/// <summary>A blueprint: its areas and buildings.</summary>
public partial class BlueprintData
{
    public int version = 1;
    public string desc = "";
    public int dragBoxSize_x = 1;
    public int dragBoxSize_y = 1;
    public int primaryAreaIdx;
    public BlueprintArea[] areas = new BlueprintArea[0];
    public BlueprintBuilding[] buildings = new BlueprintBuilding[0];

    public bool isEmpty { get { return buildings == null || buildings.Length == 0; } }

    /// <summary>Deep copy (links between buildings point into the copy).</summary>
    public BlueprintData Clone()
    {
        BlueprintData c = (BlueprintData)MemberwiseClone();
        c.areas = new BlueprintArea[areas != null ? areas.Length : 0];
        for (int i = 0; i < c.areas.Length; i++) c.areas[i] = areas[i] != null ? areas[i].Clone() : null;
        c.buildings = new BlueprintBuilding[buildings != null ? buildings.Length : 0];
        for (int i = 0; i < c.buildings.Length; i++) c.buildings[i] = buildings[i] != null ? buildings[i].Clone() : null;
        for (int i = 0; i < c.buildings.Length; i++)
        {
            BlueprintBuilding b = c.buildings[i];
            if (b == null) continue;
            if (b.outputObj != null) b.outputObj = b.outputObj.index >= 0 && b.outputObj.index < c.buildings.Length ? c.buildings[b.outputObj.index] : null;
            if (b.inputObj != null) b.inputObj = b.inputObj.index >= 0 && b.inputObj.index < c.buildings.Length ? c.buildings[b.inputObj.index] : null;
        }
        return c;
    }

    /// <summary>Renumbers buildings, drops links to buildings not in the blueprint, clamps area indices; false when empty.</summary>
    public bool CheckBuildingData()
    {
        if (buildings == null) buildings = new BlueprintBuilding[0];
        HashSet<BlueprintBuilding> set = new HashSet<BlueprintBuilding>();
        for (int i = 0; i < buildings.Length; i++) if (buildings[i] != null) { buildings[i].index = i; set.Add(buildings[i]); }
        int areaCount = areas != null ? areas.Length : 0;
        for (int i = 0; i < buildings.Length; i++)
        {
            BlueprintBuilding b = buildings[i];
            if (b == null) continue;
            if (b.outputObj != null && !set.Contains(b.outputObj)) b.outputObj = null;
            if (b.inputObj != null && !set.Contains(b.inputObj)) b.inputObj = null;
            if (b.areaIndex < 0 || b.areaIndex >= areaCount) b.areaIndex = 0;
        }
        return buildings.Length > 0;
    }

    /// <summary>A blueprint of those entities: grid offsets from the bottom-left corner of their bounding grid box.</summary>
    public static BlueprintData FromEntities(PlanetFactory factory, List<int> entityIds, int segment, float radius)
    {
        BlueprintData bp = new BlueprintData();
        List<BlueprintBuilding> list = new List<BlueprintBuilding>();
        Dictionary<int, BlueprintBuilding> byEntity = new Dictionary<int, BlueprintBuilding>();
        float minLat = float.MaxValue, maxLat = float.MinValue, minLng = float.MaxValue, maxLng = float.MinValue;
        foreach (int id in entityIds)
        {
            Vector3 n = factory.entityPool[id].pos.normalized;
            float la = BlueprintUtils.GetLatitudeRad(n), lo = BlueprintUtils.GetLongitudeRad(n);
            minLat = Mathf.Min(minLat, la); maxLat = Mathf.Max(maxLat, la);
            minLng = Mathf.Min(minLng, lo); maxLng = Mathf.Max(maxLng, lo);
        }
        float latPer = BlueprintUtils.GetLatitudeRadPerGrid(segment);
        float lngPer = BlueprintUtils.GetLongitudeRadPerGrid(minLat, segment);
        foreach (int id in entityIds)
        {
            EntityData e = factory.entityPool[id];
            BlueprintBuilding b = new BlueprintBuilding();
            b.index = list.Count;
            Vector3 n = e.pos.normalized;
            b.localOffset_x = Round4((BlueprintUtils.GetLongitudeRad(n) - minLng) / lngPer);
            b.localOffset_y = Round4((BlueprintUtils.GetLatitudeRad(n) - minLat) / latPer);
            b.localOffset_z = Round4(Mathf.Max(0f, (e.pos.magnitude - radius - 0.2f) / 1.3333334f));
            b.localOffset_x2 = b.localOffset_x; b.localOffset_y2 = b.localOffset_y; b.localOffset_z2 = b.localOffset_z;
            if (e.inserterId > 0 && factory.factorySystem != null && factory.factorySystem.inserterPool != null && e.inserterId < factory.factorySystem.inserterPool.Length)
            {
                // a sorter spans its two ends: pos .. pos2, or (when the factory keeps no pos2) its pick and insert targets
                InserterComponent ic = factory.factorySystem.inserterPool[e.inserterId];
                Vector3 p1 = e.pos, p2 = ic.pos2;
                if (p2.sqrMagnitude < 1f && ic.pickTarget > 0 && ic.insertTarget > 0 && ic.pickTarget < factory.entityPool.Length && ic.insertTarget < factory.entityPool.Length
                    && factory.entityPool[ic.pickTarget].id == ic.pickTarget && factory.entityPool[ic.insertTarget].id == ic.insertTarget)
                {
                    p1 = factory.entityPool[ic.pickTarget].pos.normalized * e.pos.magnitude;
                    p2 = factory.entityPool[ic.insertTarget].pos.normalized * e.pos.magnitude;
                }
                if (p2.sqrMagnitude > 1f)
                {
                    Vector3 n1 = p1.normalized, n2 = p2.normalized;
                    b.localOffset_x = Round4((BlueprintUtils.GetLongitudeRad(n1) - minLng) / lngPer);
                    b.localOffset_y = Round4((BlueprintUtils.GetLatitudeRad(n1) - minLat) / latPer);
                    b.localOffset_x2 = Round4((BlueprintUtils.GetLongitudeRad(n2) - minLng) / lngPer);
                    b.localOffset_y2 = Round4((BlueprintUtils.GetLatitudeRad(n2) - minLat) / latPer);
                    b.localOffset_z2 = Round4(Mathf.Max(0f, (p2.magnitude - radius - 0.2f) / 1.3333334f));
                }
            }
            Quaternion flat = Quaternion.Inverse(Maths.SphericalRotation(n, 0f)) * e.rot;
            b.yaw = Mathf.Repeat(flat.eulerAngles.y, 360f);
            b.yaw2 = b.yaw;
            b.itemId = (short)e.protoId;
            b.modelIndex = (short)e.modelIndex;
            list.Add(b);
            byEntity[id] = b;
        }
        // sorter links inside the selection
        foreach (int id in entityIds)
        {
            EntityData e = factory.entityPool[id];
            if (e.inserterId <= 0 || factory.factorySystem == null || factory.factorySystem.inserterPool == null || e.inserterId >= factory.factorySystem.inserterPool.Length) continue;
            BlueprintBuilding b = byEntity[id], o;
            if (byEntity.TryGetValue(factory.factorySystem.inserterPool[e.inserterId].insertTarget, out o)) b.outputObj = o;
            if (byEntity.TryGetValue(factory.factorySystem.inserterPool[e.inserterId].pickTarget, out o)) b.inputObj = o;
        }
        bp.buildings = list.ToArray();
        BlueprintArea area = new BlueprintArea();
        area.index = 0; area.parentIndex = -1; area.areaSegments = segment;
        area.width = Mathf.Max(1, Mathf.RoundToInt((maxLng - minLng) / lngPer) + 1);
        area.height = Mathf.Max(1, Mathf.RoundToInt((maxLat - minLat) / latPer) + 1);
        bp.areas = new BlueprintArea[] { area };
        bp.dragBoxSize_x = area.width; bp.dragBoxSize_y = area.height;
        bp.CheckBuildingData();
        return bp;
    }

    static float Round4(float v) { return Mathf.Round(v * 10000f) / 10000f; }

    /// <summary>Plain text form: one line per area and building, base64-encoded.</summary>
    public string ToBase64String()
    {
        StringBuilder sb = new StringBuilder();
        CultureInfo ci = CultureInfo.InvariantCulture;
        sb.Append("BP;").Append(version).Append(';').Append(primaryAreaIdx).Append('\n');
        foreach (BlueprintArea a in areas)
            sb.AppendFormat(ci, "A;{0};{1};{2};{3};{4};{5};{6};{7}\n", a.index, a.parentIndex, a.tropicAnchor, a.areaSegments, a.anchorLocalOffsetX, a.anchorLocalOffsetY, a.width, a.height);
        foreach (BlueprintBuilding b in buildings)
            sb.AppendFormat(ci, "B;{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10};{11};{12};{13};{14};{15}\n", b.index, b.areaIndex, b.localOffset_x, b.localOffset_y, b.localOffset_z, b.localOffset_x2, b.localOffset_y2, b.localOffset_z2, b.yaw, b.yaw2, b.tilt, b.itemId, b.modelIndex, b.outputObj != null ? b.outputObj.index : -1, b.inputObj != null ? b.inputObj.index : -1, b.filterId);
        // The stub writes semicolon-separated text lines, base64 of their UTF-8 bytes, unlike the
        // game, whose blueprint strings start with a plain "BLUEPRINT:" header and carry
        // gzip-compressed binary data ending in a hash, so strings of the two forms cannot be read
        // by each other.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));
    }

    public static BlueprintData FromBase64String(string str)
    {
        try
        {
            // A blueprint string from the game does not read here: its "BLUEPRINT:" header is not
            // valid base64, so Convert.FromBase64String throws a FormatException and the catch
            // below returns null.
            string text = Encoding.UTF8.GetString(Convert.FromBase64String(str.Trim()));
            CultureInfo ci = CultureInfo.InvariantCulture;
            BlueprintData bp = new BlueprintData();
            List<BlueprintArea> areas = new List<BlueprintArea>();
            List<BlueprintBuilding> bs = new List<BlueprintBuilding>();
            List<int[]> links = new List<int[]>();
            foreach (string line in text.Split('\n'))
            {
                string[] f = line.Split(';');
                if (f[0] == "BP" && f.Length >= 3) { bp.version = int.Parse(f[1], ci); bp.primaryAreaIdx = int.Parse(f[2], ci); }
                else if (f[0] == "A" && f.Length >= 9)
                {
                    BlueprintArea a = new BlueprintArea();
                    a.index = int.Parse(f[1], ci); a.parentIndex = int.Parse(f[2], ci); a.tropicAnchor = int.Parse(f[3], ci);
                    a.areaSegments = int.Parse(f[4], ci); a.anchorLocalOffsetX = int.Parse(f[5], ci); a.anchorLocalOffsetY = int.Parse(f[6], ci);
                    a.width = int.Parse(f[7], ci); a.height = int.Parse(f[8], ci);
                    areas.Add(a);
                }
                else if (f[0] == "B" && f.Length >= 17)
                {
                    BlueprintBuilding b = new BlueprintBuilding();
                    b.index = int.Parse(f[1], ci); b.areaIndex = int.Parse(f[2], ci);
                    b.localOffset_x = float.Parse(f[3], ci); b.localOffset_y = float.Parse(f[4], ci); b.localOffset_z = float.Parse(f[5], ci);
                    b.localOffset_x2 = float.Parse(f[6], ci); b.localOffset_y2 = float.Parse(f[7], ci); b.localOffset_z2 = float.Parse(f[8], ci);
                    b.yaw = float.Parse(f[9], ci); b.yaw2 = float.Parse(f[10], ci); b.tilt = float.Parse(f[11], ci);
                    b.itemId = short.Parse(f[12], ci); b.modelIndex = short.Parse(f[13], ci);
                    links.Add(new int[] { int.Parse(f[14], ci), int.Parse(f[15], ci) });
                    b.filterId = int.Parse(f[16], ci);
                    bs.Add(b);
                }
            }
            bp.areas = areas.ToArray();
            bp.buildings = bs.ToArray();
            for (int i = 0; i < bs.Count; i++)
            {
                if (links[i][0] >= 0 && links[i][0] < bs.Count) bs[i].outputObj = bs[links[i][0]];
                if (links[i][1] >= 0 && links[i][1] < bs.Count) bs[i].inputObj = bs[links[i][1]];
            }
            bp.CheckBuildingData();
            return bp;
        }
        catch (Exception) { return null; }
    }
}
