// Stand-in for the game's object renderers, GPU instancing manager and planet simulators (plain replacement, see README).
using System.Collections.Generic;
using UnityEngine;

/// <summary>Draws the instances of one model. Render records what it drew this frame (no real drawing).</summary>
public partial class ObjectRenderer
{
    public GPUInstancingManager manager;
    /// <summary>Model proto index this renderer draws.</summary>
    public int modelId;
    public PrefabDesc objectDesc;
    /// <summary>True for build-preview (prebuild) renderers.</summary>
    public bool isPreview;

    /// <summary>Object id of each instance slot (0 = free slot).</summary>
    public int[] instObjIds = new int[8];
    public Vector3[] instPos = new Vector3[8];
    public Quaternion[] instRot = new Quaternion[8];
    /// <summary>Slots in use are [1, instCursor).</summary>
    public int instCursor = 1;

    /// <summary>Instances drawn by the last Render, and the frame it ran in (-1 = never).</summary>
    public int lastDrawnCount;
    public int lastRenderFrame = -1;

    public int instCount
    {
        get { int n = 0; for (int i = 1; i < instCursor; i++) if (instObjIds[i] != 0) n++; return n; }
    }

    public int AddInstance(int objId, Vector3 pos, Quaternion rot)
    {
        int slot = instCursor;
        for (int i = 1; i < instCursor; i++) if (instObjIds[i] == 0) { slot = i; break; }
        if (slot >= instObjIds.Length)
        {
            int n = instObjIds.Length * 2;
            System.Array.Resize(ref instObjIds, n);
            System.Array.Resize(ref instPos, n);
            System.Array.Resize(ref instRot, n);
        }
        instObjIds[slot] = objId;
        instPos[slot] = pos;
        instRot[slot] = rot;
        if (slot == instCursor) instCursor++;
        return slot;
    }

    public void RemoveInstance(int slot)
    {
        if (slot <= 0 || slot >= instCursor) return;
        instObjIds[slot] = 0;
        instPos[slot] = Vector3.zero;
        instRot[slot] = Quaternion.identity;
    }

    public void AlterInstance(int slot, int objId, Vector3 pos, Quaternion rot)
    {
        if (slot <= 0 || slot >= instCursor) return;
        instObjIds[slot] = objId;
        instPos[slot] = pos;
        instRot[slot] = rot;
    }

    public void Clear()
    {
        for (int i = 0; i < instObjIds.Length; i++) instObjIds[i] = 0;
        instCursor = 1;
    }

    public virtual void Render()
    {
        lastDrawnCount = instCount;
        lastRenderFrame = Time.frameCount;
    }
}

public partial class VegeRenderer : ObjectRenderer
{
    public int AddInst(int objId, Vector3 pos, Quaternion rot)
    {
        return AddInstance(objId, pos, rot);
    }

    public override void Render()
    {
        lastDrawnCount = instCount;
        lastRenderFrame = Time.frameCount;
    }
}

public partial class LabRenderer : ObjectRenderer
{
    public override void Render()
    {
        lastDrawnCount = instCount;
        lastRenderFrame = Time.frameCount;
    }
}

public partial class InserterRenderer : ObjectRenderer
{
    public override void Render()
    {
        lastDrawnCount = instCount;
        lastRenderFrame = Time.frameCount;
    }
}

public partial class DynamicRenderer : ObjectRenderer
{
    public override void Render()
    {
        lastDrawnCount = instCount;
        lastRenderFrame = Time.frameCount;
    }
}

/// <summary>Holds one renderer per model for the active factory (entities) and one per model for its prebuilds
/// (preview renderers). Each frame it re-reads the active factory's pools into the renderers, then renders them.</summary>
public partial class GPUInstancingManager
{
    public PlanetFactory activeFactory;
    /// <summary>Object type of each model index (0 is the vegetation renderer's).</summary>
    public EObjectType[] objectTypes = new EObjectType[] { EObjectType.Vegetable };
    public ObjectRenderer[] objRenderers = new ObjectRenderer[0];
    public ObjectRenderer[] prebuildRenderers = new ObjectRenderer[0];
    public VegeRenderer vegeRenderer;

    public GPUInstancingManager()
    {
        vegeRenderer = new VegeRenderer { manager = this };
    }

    private void Ensure(int modelIndex)
    {
        if (modelIndex < objRenderers.Length) return;
        int n = modelIndex + 1;
        System.Array.Resize(ref objRenderers, n);
        System.Array.Resize(ref prebuildRenderers, n);
        System.Array.Resize(ref objectTypes, n);
    }

    /// <summary>Renderer of a model (created on first use: inserters get an InserterRenderer, others an ObjectRenderer).</summary>
    public ObjectRenderer GetObjectRenderer(int modelIndex, bool preview = false)
    {
        if (modelIndex <= 0) return null;
        Ensure(modelIndex);
        ObjectRenderer[] arr = preview ? prebuildRenderers : objRenderers;
        if (arr[modelIndex] == null)
        {
            ModelProto mp = LDB.models != null ? LDB.models.Select(modelIndex) : null;
            PrefabDesc desc = mp != null ? mp.prefabDesc : null;
            ObjectRenderer r = desc != null && desc.isInserter ? new InserterRenderer() : new ObjectRenderer();
            r.manager = this;
            r.modelId = modelIndex;
            r.objectDesc = desc;
            r.isPreview = preview;
            arr[modelIndex] = r;
            objectTypes[modelIndex] = EObjectType.Entity;
        }
        return arr[modelIndex];
    }

    public void SetActiveFactory(PlanetFactory factory)
    {
        activeFactory = factory;
        foreach (var r in objRenderers) if (r != null) r.Clear();
        foreach (var r in prebuildRenderers) if (r != null) r.Clear();
        vegeRenderer.Clear();
    }

    public void RemoveModel(int modelIndex, int modelId, bool setBuffer = true)
    {
        ObjectRenderer r = GetObjectRenderer(modelIndex);
        if (r != null) r.RemoveInstance(modelId);
    }

    public void AlterModel(int modelIndex, int modelId, int objId, Vector3 pos, Quaternion rot, bool setBuffer = true)
    {
        ObjectRenderer r = GetObjectRenderer(modelIndex);
        if (r != null) r.AlterInstance(modelId, objId, pos, rot);
    }

    public void RemovePrebuildModel(int modelIndex, int modelId, bool setBuffer = true)
    {
        ObjectRenderer r = GetObjectRenderer(modelIndex, true);
        if (r != null) r.RemoveInstance(modelId);
    }

    /// <summary>Loads the active factory's live entities and prebuilds into the renderers.</summary>
    public void SyncFactory()
    {
        foreach (var r in objRenderers) if (r != null) r.Clear();
        foreach (var r in prebuildRenderers) if (r != null) r.Clear();
        PlanetFactory f = activeFactory;
        if (f == null) return;
        if (f.entityPool != null)
        {
            int n = System.Math.Min(f.entityCursor, f.entityPool.Length);
            for (int i = 1; i < n; i++)
            {
                if (f.entityPool[i].id != i || f.entityPool[i].modelIndex <= 0) continue;
                ObjectRenderer r = GetObjectRenderer(f.entityPool[i].modelIndex);
                r.AddInstance(i, f.entityPool[i].pos, f.entityPool[i].rot);
            }
        }
        if (f.prebuildPool != null)
        {
            int n = System.Math.Min(f.prebuildCursor, f.prebuildPool.Length);
            for (int i = 1; i < n; i++)
            {
                if (f.prebuildPool[i].id != i || f.prebuildPool[i].modelIndex <= 0) continue;
                ObjectRenderer r = GetObjectRenderer(f.prebuildPool[i].modelIndex, true);
                r.AddInstance(i, f.prebuildPool[i].pos, f.prebuildPool[i].rot);
            }
        }
    }

    /// <summary>One frame: follows the local planet's factory, re-reads its pools, renders every renderer.</summary>
    public void Render()
    {
        PlanetData planet = GameMain.localPlanet;
        PlanetFactory f = planet != null ? planet.factory : null;
        if (f != activeFactory) SetActiveFactory(f);
        SyncFactory();
        foreach (var r in objRenderers) if (r != null) r.Render();
        foreach (var r in prebuildRenderers) if (r != null) r.Render();
        vegeRenderer.Render();
    }
}

/// <summary>A planet's scene object: surface meshes and colliders, reform (foundation) layer, ocean, atmosphere, clouds.</summary>
public partial class PlanetSimulator : MonoBehaviour
{
    public PlanetData planetData;
    public Renderer[] surfaceRenderer;
    public Collider[] surfaceCollider;
    public Renderer reformRenderer;
    public Collider oceanCollider;
    public Transform atmoTrans0;
    public Transform atmoTrans1;
    public CloudSimulator cloudSimulator;
}

/// <summary>A planet's cloud layer.</summary>
public partial class CloudSimulator : MonoBehaviour
{
    public PlanetData planetData;
}

/// <summary>Draws a Dyson sphere's frames and shells; RebuildModels re-reads the sphere (recorded, no real meshes).</summary>
public partial class DysonSphereSegmentRenderer
{
    public DysonSphere dysonSphere;
    public int rebuildCount;

    public DysonSphereSegmentRenderer() { }
    public DysonSphereSegmentRenderer(DysonSphere dysonSphere) { this.dysonSphere = dysonSphere; }

    public void RebuildModels()
    {
        rebuildCount++;
    }
}

public static partial class StandInWorld
{
    /// <summary>Gives every planet of the galaxy its scene object with a PlanetSimulator (planet.gameObject).</summary>
    private static void MakePlanetSimulators()
    {
        GalaxyData galaxy = GameMain.data != null ? GameMain.data.galaxy : null;
        if (galaxy == null || galaxy.stars == null) return;
        foreach (StarData star in galaxy.stars)
        {
            if (star == null || star.planets == null) continue;
            foreach (PlanetData planet in star.planets)
            {
                if (planet == null) continue;
                if (planet.gameObject != null) UnityEngine.Object.DestroyImmediate(planet.gameObject);
                planet.gameObject = MakePlanetObject(planet);
            }
        }
    }

    private static GameObject MakePlanetObject(PlanetData planet)
    {
        var go = new GameObject("Planet " + planet.displayName);
        PlanetSimulator sim = go.AddComponent<PlanetSimulator>();
        sim.planetData = planet;
        const int Segments = 4;
        sim.surfaceRenderer = new Renderer[Segments];
        sim.surfaceCollider = new Collider[Segments];
        for (int i = 0; i < Segments; i++)
        {
            var seg = Child(go, "surface " + i);
            sim.surfaceRenderer[i] = seg.AddComponent<Renderer>();
            seg.layer = 9; // terrain layer (ground rays mask 8704 = layers 9, 13)
            SphereCollider sc = seg.AddComponent<SphereCollider>();
            sc.radius = planet.data != null ? planet.data.baseHeight : planet.realRadius + 0.2f;
            sim.surfaceCollider[i] = sc;
        }
        sim.reformRenderer = Child(go, "reform").AddComponent<Renderer>();
        var ocean = Child(go, "ocean");
        ocean.layer = 4; // water layer (mask 16)
        SphereCollider oc = ocean.AddComponent<SphereCollider>();
        oc.radius = planet.realRadius + planet.waterHeight;
        sim.oceanCollider = oc;
        Renderer oceanR = ocean.AddComponent<Renderer>();
        oceanR.enabled = planet.oceanMaterial != null;
        var atmo0 = Child(go, "atmosphere 0");
        atmo0.AddComponent<Renderer>();
        sim.atmoTrans0 = atmo0.transform;
        var atmo1 = Child(go, "atmosphere 1");
        atmo1.AddComponent<Renderer>();
        sim.atmoTrans1 = atmo1.transform;
        var clouds = Child(go, "clouds");
        sim.cloudSimulator = clouds.AddComponent<CloudSimulator>();
        sim.cloudSimulator.planetData = planet;
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>Creates the object renderers' manager (GameMain.gpuiManager), a fresh one per load.</summary>
    private static void MakeGpui()
    {
        GameMain.gpuiManager = new GPUInstancingManager();
        PlanetData planet = GameMain.localPlanet;
        GameMain.gpuiManager.SetActiveFactory(planet != null ? planet.factory : null);
    }
}
