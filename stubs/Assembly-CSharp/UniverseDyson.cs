// Stand-in for the game's Dyson sphere / swarm types and the Dyson blueprint reader (plain replacement, see README).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public enum EDysonBlueprintType
{
    None = 0,
    SingleLayer = 1,
    Layers = 2,
    DysonSphere = 3,
    DysonSwarm = 4,
}

public enum DysonBlueprintDataIOError
{
    Success = 0,
    IOError = 1,
    BpVersionNotMatch = 2,
    BpDataTooLong = 3,
    BpSignNotMatch = 4,
    BpDataError = 5,
    LatitudeNotMatch = 6,
    TypeNotMatchFullDysonSphere = 7,
    TypeNotMatchFullDysonSwarm = 8,
    TypeNotMatchSpDysonSphore = 9,
    TypeNotMatchSpDysonSphoreLayer = 10,
}

/// <summary>One swarm orbit; the swarm's orbits array is indexed by id (slot 0 unused).</summary>
public struct SailOrbit
{
    public int id;
    public float radius;
    public Quaternion rotation;
    public Vector3 up;
    public bool enabled;
    /// <summary>Sails currently on this orbit.</summary>
    public int count;
}

/// <summary>A star's Dyson sphere: up to 10 layers (layersIdBased[1..10]) and a swarm.</summary>
public class DysonSphere
{
    public GameData gameData;
    public StarData starData;
    public DysonSwarm swarm;
    public DysonSphereLayer[] layersIdBased = new DysonSphereLayer[11];
    public DysonSphereLayer[] layersSorted = new DysonSphereLayer[10];
    public int layerCount;
    public float minOrbitRadius;
    public float maxOrbitRadius;
    public bool needRecalculatePower;
    public long energyGenCurrentTick;
    public DysonSphereSegmentRenderer modelRenderer;

    /// <summary>Angular speed (deg/s) of a layer at 40 000 m; it scales with radius^-1.5 (Kepler).</summary>
    public const float AngularSpeedAt1AU = 0.1f;

    public DysonSphere(GameData gameData, StarData starData)
    {
        this.gameData = gameData;
        this.starData = starData;
        minOrbitRadius = starData != null ? starData.physicsRadius * 1.5f : 4000f;
        maxOrbitRadius = starData != null ? starData.dysonRadius * 40000f : 60000f;
        swarm = new DysonSwarm(this);
        modelRenderer = new DysonSphereSegmentRenderer(this);
    }

    /// <summary>Largest layer radius (the swarm's largest orbit when there is no layer).</summary>
    public double grossRadius
    {
        get
        {
            double r = 0.0;
            for (int i = 1; i < layersIdBased.Length; i++)
                if (layersIdBased[i] != null && layersIdBased[i].orbitRadius > r) r = layersIdBased[i].orbitRadius;
            if (r <= 0.0 && swarm != null)
                for (int i = 1; i < swarm.orbits.Length; i++)
                    if (swarm.orbits[i].id > 0 && swarm.orbits[i].radius > r) r = swarm.orbits[i].radius;
            return r;
        }
    }

    /// <summary>Writes the smallest radius a swarm orbit may have.</summary>
    public void QuerySwarmRadius(ref float minRadius)
    {
        minRadius = minOrbitRadius;
    }

    /// <summary>Clamps a layer radius into [minOrbitRadius, maxOrbitRadius] and gives its angular speed.</summary>
    public void QueryLayerRadius(ref float radius, ref float orbitAngularSpeed)
    {
        if (radius < minOrbitRadius) radius = minOrbitRadius;
        if (radius > maxOrbitRadius) radius = maxOrbitRadius;
        orbitAngularSpeed = AngularSpeedAt1AU * (float)Math.Pow(radius / 40000.0, -1.5);
    }

    /// <summary>Creates a layer with the given id (1..10); null when the id is taken or out of range.</summary>
    public DysonSphereLayer AddLayerOnId(int layerId, float orbitRadius, Quaternion orbitRotation, float orbitAngularSpeed)
    {
        if (layerId < 1 || layerId >= layersIdBased.Length || layersIdBased[layerId] != null) return null;
        DysonSphereLayer layer = new DysonSphereLayer(this, layerId);
        layer.orbitRadius = orbitRadius;
        layer.orbitRotation = orbitRotation;
        layer.orbitAngularSpeed = orbitAngularSpeed;
        layersIdBased[layerId] = layer;
        for (int i = 0; i < layersSorted.Length; i++)
            if (layersSorted[i] == null) { layersSorted[i] = layer; break; }
        LayerSort();
        needRecalculatePower = true;
        return layer;
    }

    /// <summary>Removes the layer from both tables and frees its pools.</summary>
    public void RemoveLayer(DysonSphereLayer layer)
    {
        if (layer == null) return;
        if (layer.id > 0 && layer.id < layersIdBased.Length && layersIdBased[layer.id] == layer) layersIdBased[layer.id] = null;
        for (int i = 0; i < layersSorted.Length; i++)
            if (layersSorted[i] == layer) layersSorted[i] = null;
        LayerSort();
        layer.Free();
        needRecalculatePower = true;
    }

    /// <summary>Packs layersSorted (no holes, ascending radius) and recounts layerCount.</summary>
    public void LayerSort()
    {
        List<DysonSphereLayer> list = new List<DysonSphereLayer>();
        for (int i = 0; i < layersSorted.Length; i++)
            if (layersSorted[i] != null) list.Add(layersSorted[i]);
        list.Sort((a, b) => a.orbitRadius.CompareTo(b.orbitRadius));
        for (int i = 0; i < layersSorted.Length; i++) layersSorted[i] = i < list.Count ? list[i] : null;
        layerCount = list.Count;
    }
}


public class DysonNode
{
    public int id;
    public int layerId;
    /// <summary>Position in the layer's frame (|pos| = layer radius).</summary>
    public Vector3 pos;
    public List<DysonFrame> frames = new List<DysonFrame>();
    public List<DysonShell> shells = new List<DysonShell>();
}

public class DysonFrame
{
    public int id;
    public int layerId;
    public DysonNode nodeA;
    public DysonNode nodeB;
}

public class DysonShell
{
    public int id;
    public int layerId;
    public List<DysonNode> nodes = new List<DysonNode>();
}

/// <summary>A sphere layer: nodes, frames and shells in id-indexed pools (slot 0 unused).</summary>
public class DysonSphereLayer
{
    public DysonSphere dysonSphere;
    public int id;
    public float orbitRadius;
    public Quaternion orbitRotation = Quaternion.identity;
    public float orbitAngularSpeed;
    public DysonNode[] nodePool = new DysonNode[64];
    public int nodeCursor = 1;
    public int nodeCount;
    public DysonFrame[] framePool = new DysonFrame[64];
    public int frameCursor = 1;
    public int frameCount;
    public DysonShell[] shellPool = new DysonShell[64];
    public int shellCursor = 1;
    public int shellCount;

    public DysonSphereLayer(DysonSphere sphere, int id)
    {
        dysonSphere = sphere;
        this.id = id;
    }

    /// <summary>Adds a node at pos (layer frame); returns its id.</summary>
    public int NewDysonNode(Vector3 pos)
    {
        if (nodeCursor >= nodePool.Length) Array.Resize(ref nodePool, nodePool.Length * 2);
        DysonNode n = new DysonNode { id = nodeCursor, layerId = id, pos = pos };
        nodePool[nodeCursor++] = n;
        nodeCount++;
        return n.id;
    }

    /// <summary>Adds a frame between two existing nodes; returns its id (0 when a node is missing).</summary>
    public int NewDysonFrame(int nodeAId, int nodeBId)
    {
        DysonNode a = nodeAId > 0 && nodeAId < nodeCursor ? nodePool[nodeAId] : null;
        DysonNode b = nodeBId > 0 && nodeBId < nodeCursor ? nodePool[nodeBId] : null;
        if (a == null || b == null || a == b) return 0;
        if (frameCursor >= framePool.Length) Array.Resize(ref framePool, framePool.Length * 2);
        DysonFrame f = new DysonFrame { id = frameCursor, layerId = id, nodeA = a, nodeB = b };
        framePool[frameCursor++] = f;
        frameCount++;
        a.frames.Add(f);
        b.frames.Add(f);
        return f.id;
    }

    /// <summary>Adds a shell over existing nodes (at least 3); returns its id (0 when invalid).</summary>
    public int NewDysonShell(List<int> nodeIds)
    {
        if (nodeIds == null || nodeIds.Count < 3) return 0;
        DysonShell s = new DysonShell { layerId = id };
        foreach (int nid in nodeIds)
        {
            DysonNode n = nid > 0 && nid < nodeCursor ? nodePool[nid] : null;
            if (n == null) return 0;
            s.nodes.Add(n);
        }
        if (shellCursor >= shellPool.Length) Array.Resize(ref shellPool, shellPool.Length * 2);
        s.id = shellCursor;
        shellPool[shellCursor++] = s;
        shellCount++;
        foreach (DysonNode n in s.nodes) n.shells.Add(s);
        return s.id;
    }

    /// <summary>Releases every node, frame and shell.</summary>
    public void Free()
    {
        nodePool = new DysonNode[64]; nodeCursor = 1; nodeCount = 0;
        framePool = new DysonFrame[64]; frameCursor = 1; frameCount = 0;
        shellPool = new DysonShell[64]; shellCursor = 1; shellCount = 0;
    }
}

/// <summary>The swarm of a sphere: orbits indexed by id (slot 0 unused); orbitCursor = highest id + 1.</summary>
public class DysonSwarm
{
    public DysonSphere dysonSphere;
    public SailOrbit[] orbits = new SailOrbit[33];
    public int orbitCursor = 1;
    public long energyGenCurrentTick;

    public DysonSwarm(DysonSphere sphere) { dysonSphere = sphere; }

    private bool Valid(int orbitId) { return orbitId > 0 && orbitId < orbits.Length; }

    public bool OrbitExist(int orbitId) { return Valid(orbitId) && orbits[orbitId].id == orbitId; }
    public bool OrbitEnabled(int orbitId) { return OrbitExist(orbitId) && orbits[orbitId].enabled; }
    public int SailCountOnOrbit(int orbitId) { return OrbitExist(orbitId) ? orbits[orbitId].count : 0; }

    /// <summary>New enabled orbit with id = index; false when the slot is taken.</summary>
    public bool NewOrbitAtIndex(int index, float radius, Quaternion rotation)
    {
        if (index <= 0) return false;
        if (index >= orbits.Length) Array.Resize(ref orbits, index + 1);
        if (orbits[index].id != 0) return false;
        orbits[index] = new SailOrbit { id = index, radius = radius, rotation = rotation, up = rotation * Vector3.up, enabled = true, count = 0 };
        if (index >= orbitCursor) orbitCursor = index + 1;
        return true;
    }

    public void EditOrbit(int orbitId, float radius, Quaternion rotation)
    {
        if (!OrbitExist(orbitId)) return;
        orbits[orbitId].radius = radius;
        orbits[orbitId].rotation = rotation;
        orbits[orbitId].up = rotation * Vector3.up;
    }

    public void SetOrbitEnable(int orbitId, bool enabled)
    {
        if (OrbitExist(orbitId)) orbits[orbitId].enabled = enabled;
    }

    /// <summary>Removes the orbit (and its sails).</summary>
    public void RemoveOrbit(int orbitId)
    {
        if (!OrbitExist(orbitId)) return;
        orbits[orbitId] = default(SailOrbit);
        CalibrateOrbitCursor();
    }

    /// <summary>orbitCursor = highest existing orbit id + 1.</summary>
    public void CalibrateOrbitCursor()
    {
        int c = 1;
        for (int i = 1; i < orbits.Length; i++) if (orbits[i].id == i) c = i + 1;
        orbitCursor = c;
    }
}

/// <summary>
/// Dyson blueprint reader. Text format (the whole text, surrounding whitespace ignored):
///   DYBP:0,{fileVersion},{appVersion},{bpType},{latitudeLimit}"{payload}"{signature}
/// - header fields are integers; bpType is an EDysonBlueprintType value (1 = single layer);
///   latitudeLimit is the highest node latitude in degrees (0 = no limit check);
/// - payload is Base64 of UTF-8 text with one record per line (';' also separates records,
///   blank lines and lines starting with '#' are ignored):
///     N x y z        a node at direction (x, y, z) in the layer frame (normalised, then put on the layer radius)
///     F a b          a frame between nodes a and b (1-based, in the order the N records appear;
///                    only nodes listed before the record may be named)
///     S a b c [...]  a shell over three or more nodes (same numbering and rule)
///   numbers use '.' as the decimal point; fields are separated by spaces, tabs or commas.
/// - signature (after the closing quote) is optional and not checked.
/// Errors: no "DYBP:" prefix, no quote or a bad header field -> BpVersionNotMatch; header longer than
/// 256 characters -> BpDataTooLong; header type other than the requested type -> the matching
/// TypeNotMatch...; latitudeLimit above GameHistoryData.dysonNodeLatitude -> LatitudeNotMatch;
/// bad Base64 or a bad record -> BpDataError. The layer is written only when everything parsed.
/// </summary>
public class DysonBlueprintData
{
    public EDysonBlueprintType type;
    public int latitudeLimit;
    public List<Vector3> nodes = new List<Vector3>();
    public List<int[]> frames = new List<int[]>();
    public List<int[]> shells = new List<int[]>();

    public DysonBlueprintDataIOError FromBase64String(string str, EDysonBlueprintType requestType, DysonSphere sphere, DysonSphereLayer layer)
    {
        nodes.Clear(); frames.Clear(); shells.Clear();
        if (str == null) return DysonBlueprintDataIOError.BpVersionNotMatch;
        str = str.Trim();
        if (!str.StartsWith("DYBP:")) return DysonBlueprintDataIOError.BpVersionNotMatch;
        int q1 = str.IndexOf('"');
        if (q1 < 0) return DysonBlueprintDataIOError.BpVersionNotMatch;
        if (q1 > 256) return DysonBlueprintDataIOError.BpDataTooLong;
        string[] fields = str.Substring(5, q1 - 5).Split(',');
        if (fields.Length < 5) return DysonBlueprintDataIOError.BpVersionNotMatch;
        int[] hv = new int[5];
        for (int i = 0; i < 5; i++)
            if (!int.TryParse(fields[i].Trim(), out hv[i])) return DysonBlueprintDataIOError.BpVersionNotMatch;
        type = (EDysonBlueprintType)hv[3];
        latitudeLimit = hv[4];
        if (type != requestType)
        {
            switch (requestType)
            {
                case EDysonBlueprintType.SingleLayer: return DysonBlueprintDataIOError.TypeNotMatchSpDysonSphoreLayer;
                case EDysonBlueprintType.Layers: return DysonBlueprintDataIOError.TypeNotMatchSpDysonSphore;
                case EDysonBlueprintType.DysonSphere: return DysonBlueprintDataIOError.TypeNotMatchFullDysonSphere;
                default: return DysonBlueprintDataIOError.TypeNotMatchFullDysonSwarm;
            }
        }
        GameHistoryData history = GameMain.history;
        if (latitudeLimit > 0 && history != null && latitudeLimit > history.dysonNodeLatitude + 0.001f)
            return DysonBlueprintDataIOError.LatitudeNotMatch;
        int q2 = str.IndexOf('"', q1 + 1);
        string payload = q2 < 0 ? str.Substring(q1 + 1) : str.Substring(q1 + 1, q2 - q1 - 1);
        string text;
        try { text = Encoding.UTF8.GetString(Convert.FromBase64String(payload.Trim())); }
        catch (FormatException) { return DysonBlueprintDataIOError.BpDataError; }
        if (!ParseRecords(text)) return DysonBlueprintDataIOError.BpDataError;
        if (type != EDysonBlueprintType.SingleLayer || layer == null) return DysonBlueprintDataIOError.Success;
        // Write the layer.
        int firstId = layer.nodeCursor;
        float r = layer.orbitRadius;
        foreach (Vector3 dir in nodes) layer.NewDysonNode(dir.normalized * r);
        foreach (int[] f in frames) layer.NewDysonFrame(firstId + f[0] - 1, firstId + f[1] - 1);
        foreach (int[] s in shells)
        {
            List<int> ids = new List<int>();
            foreach (int k in s) ids.Add(firstId + k - 1);
            layer.NewDysonShell(ids);
        }
        if (sphere != null) sphere.needRecalculatePower = true;
        return DysonBlueprintDataIOError.Success;
    }

    private bool ParseRecords(string text)
    {
        string[] lines = text.Replace("\r", "").Split(new[] { '\n', ';' });
        System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            string[] p = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            string kind = p[0].ToUpperInvariant();
            if (kind == "N")
            {
                if (p.Length != 4) return false;
                double x, y, z;
                if (!double.TryParse(p[1], System.Globalization.NumberStyles.Float, inv, out x)
                    || !double.TryParse(p[2], System.Globalization.NumberStyles.Float, inv, out y)
                    || !double.TryParse(p[3], System.Globalization.NumberStyles.Float, inv, out z)) return false;
                Vector3 v = new Vector3((float)x, (float)y, (float)z);
                if (v.sqrMagnitude < 1e-12f) return false;
                nodes.Add(v);
            }
            else if (kind == "F" || kind == "S")
            {
                int n = p.Length - 1;
                if (kind == "F" ? n != 2 : n < 3) return false;
                int[] idx = new int[n];
                for (int i = 0; i < n; i++)
                    if (!int.TryParse(p[i + 1], out idx[i]) || idx[i] < 1 || idx[i] > nodes.Count) return false;
                if (kind == "F")
                {
                    if (idx[0] == idx[1]) return false;
                    frames.Add(idx);
                }
                else shells.Add(idx);
            }
            else return false;
        }
        return true;
    }
}
