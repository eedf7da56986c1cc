// Stand-in for the game's planet physics (PlanetPhysics, colliders, the pick ray RaycastLogic, Phys): plain replacement, see README.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Colliders live in four chunked arrays whose ids pack chunk and slot as chunk &lt;&lt; 20 | index
/// (id 1048579 is chunk 1, slot 3); slot 0 is never filled, so id 0 marks an empty or cleared slot.
/// AddColliderData fills the first chunk below 1048575 entries, doubling its array when full, and
/// RemoveLinkedColliderData follows each link for at most 64 steps, clearing slots and, through
/// reflection, the near-collider dictionary. RegisterFactoryColliders gives each new entity a box
/// from its model and each vein a 0.8 m sphere, the veins only on the first call. NearColliderLogic
/// copies colliders within a radius into its dictionary, and AnyBlockerInBox tests those that are
/// live, built for building and neither entity nor vein against a box. RaycastLogic.GameTick casts
/// a 480 m ray against every entity box and the planet sphere, preferring the nearest entity hit,
/// and with holdCast set it returns at once so fields set by hand are kept.
/// </summary>
public enum EColliderShape
{
    None = 0,
    Sphere = 1,
    Capsule = 2,
    Box = 3,
}

/// <summary>One collider: centre, rotation, half size (box) or radius, owner and link to the next collider of that owner.</summary>
public partial struct ColliderData
{
    public int id;
    public int idType;
    public int objId;
    public int link;
    public EColliderShape shape;
    public Vector3 pos;
    public Quaternion q;
    public Vector3 ext;
    public float radius;
    public bool isForBuild;
}

/// <summary>A chunk of colliders (id = chunk &lt;&lt; 20 | index).</summary>
public partial struct ColliderContainer
{
    public ColliderData[] colliderPool;
    public int cursor;

    public void Init(int capacity) { colliderPool = new ColliderData[capacity]; cursor = 1; }
}

/// <summary>A live collider registered with the near-collider logic.</summary>
public partial class ColliderObject
{
    public int colliderId;
    public ColliderData data;
    public bool live = true;
    public ColliderObject(int colliderId, ColliderData data) { this.colliderId = colliderId; this.data = data; }
}

/// <summary>Host of the engine colliders of the planet (one instance).</summary>
public partial class ColliderPool : MonoBehaviour
{
    public static ColliderPool instance;
    public void Awake() { instance = this; }
}

/// <summary>Keeps the colliders near a point active (colliderObjs, by collider id).</summary>
public partial class NearColliderLogic
{
    public PlanetPhysics physics;
    private Dictionary<int, ColliderObject> colliderObjs = new Dictionary<int, ColliderObject>();
    public NearColliderLogic() { }
    public NearColliderLogic(PlanetPhysics physics) { this.physics = physics; }

    public int activeCount { get { return colliderObjs.Count; } }

    /// <summary>Registers (or sets live) every collider within radius of center.</summary>
    public void ActiveCollidersInArea(Vector3 center, float radius)
    {
        if (physics == null || physics.colChunks == null) return;
        float r2 = radius * radius;
        for (int c = 0; c < physics.colChunks.Length; c++)
        {
            ColliderData[] pool = physics.colChunks[c].colliderPool;
            if (pool == null) continue;
            int cursor = Math.Min(physics.colChunks[c].cursor, pool.Length);
            for (int i = 1; i < cursor; i++)
            {
                if (pool[i].id == 0) continue;
                if ((pool[i].pos - center).sqrMagnitude > r2) continue;
                ColliderObject o;
                if (colliderObjs.TryGetValue(pool[i].id, out o)) { o.live = true; o.data = pool[i]; }
                else colliderObjs[pool[i].id] = new ColliderObject(pool[i].id, pool[i]);
            }
        }
    }

    /// <summary>Whether a live non-entity collider for building overlaps that box.</summary>
    public bool AnyBlockerInBox(Vector3 c, Quaternion q, Vector3 e)
    {
        foreach (KeyValuePair<int, ColliderObject> kv in colliderObjs)
        {
            ColliderObject o = kv.Value;
            if (!o.live || !o.data.isForBuild || o.data.idType == PlanetPhysics.IdTypeEntity || o.data.idType == PlanetPhysics.IdTypeVein) continue;
            ColliderData d = physics != null ? physics.GetColliderData(kv.Key) : o.data;
            if (d.id == 0) continue;
            Vector3 de = d.shape == EColliderShape.Box ? d.ext : new Vector3(d.radius, d.radius, d.radius) + new Vector3(Mathf.Abs(d.ext.x), Mathf.Abs(d.ext.y), Mathf.Abs(d.ext.z));
            Quaternion dq = d.q.x == 0f && d.q.y == 0f && d.q.z == 0f && d.q.w == 0f ? Quaternion.identity : d.q;
            if (BuildTool.BoxesOverlap(c, q, e, d.pos, dq, de)) return true;
        }
        return false;
    }
}

/// <summary>The planet's physics: collider chunks, the pick ray and the near-collider logic.</summary>
public partial class PlanetPhysics
{
    public const int IdTypeEntity = 1;
    public const int IdTypeVein = 2;

    public PlanetData planet;
    public ColliderContainer[] colChunks;
    public RaycastLogic raycastLogic;
    public NearColliderLogic nearColliderLogic;
    public bool isPlanetPhysicsColliderDirty;
    public int registeredEntityCursor = 1;
    public bool veinsRegistered;

    public PlanetPhysics() : this(null) { }
    public PlanetPhysics(PlanetData planet)
    {
        this.planet = planet;
        colChunks = new ColliderContainer[4];
        for (int i = 0; i < colChunks.Length; i++) colChunks[i].Init(1024);
        raycastLogic = new RaycastLogic(this);
        nearColliderLogic = new NearColliderLogic(this);
    }

    /// <summary>Adds a collider (growing its chunk) and returns its id.</summary>
    public int AddColliderData(ColliderData data)
    {
        int chunk = 0;
        while (chunk < colChunks.Length - 1 && colChunks[chunk].cursor >= (1 << 20) - 1) chunk++;
        ref ColliderContainer cc = ref colChunks[chunk];
        if (cc.cursor >= cc.colliderPool.Length) Array.Resize(ref cc.colliderPool, cc.colliderPool.Length * 2);
        int index = cc.cursor++;
        int id = (chunk << 20) | index;
        data.id = id;
        if (data.q.x == 0f && data.q.y == 0f && data.q.z == 0f && data.q.w == 0f) data.q = Quaternion.identity;
        cc.colliderPool[index] = data;
        isPlanetPhysicsColliderDirty = true;
        return id;
    }

    public ColliderData GetColliderData(int id)
    {
        int chunk = id >> 20, index = id & 0xFFFFF;
        if (id <= 0 || chunk >= colChunks.Length || colChunks[chunk].colliderPool == null || index >= colChunks[chunk].colliderPool.Length) return default(ColliderData);
        return colChunks[chunk].colliderPool[index];
    }

    /// <summary>Removes a collider and every collider linked after it.</summary>
    public void RemoveLinkedColliderData(int id)
    {
        int guard = 0;
        while (id > 0 && guard++ < 64)
        {
            ColliderData d = GetColliderData(id);
            if (d.id == 0) break;
            int chunk = id >> 20, index = id & 0xFFFFF;
            colChunks[chunk].colliderPool[index] = default(ColliderData);
            Dictionary<int, ColliderObject> objs = NearObjs();
            if (objs != null) objs.Remove(id);
            id = d.link;
        }
        isPlanetPhysicsColliderDirty = true;
    }

    Dictionary<int, ColliderObject> NearObjs()
    {
        System.Reflection.FieldInfo fi = typeof(NearColliderLogic).GetField("colliderObjs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        return nearColliderLogic != null && fi != null ? (Dictionary<int, ColliderObject>)fi.GetValue(nearColliderLogic) : null;
    }

    public void NotifyObjectRemove(EObjectType objType, int objId)
    {
        if (raycastLogic != null && raycastLogic.castEntityId == objId) raycastLogic.ClearCast();
    }

    public void SetPlanetPhysicsColliderDirty() { isPlanetPhysicsColliderDirty = true; }

    /// <summary>Gives the factory's entities and veins without a collider one (box from the model's build collider; veins a sphere).</summary>
    public void RegisterFactoryColliders()
    {
        PlanetFactory f = planet != null ? planet.factory : null;
        if (f == null || f.entityPool == null) return;
        int cursor = Math.Min(f.entityCursor, f.entityPool.Length);
        for (int i = registeredEntityCursor; i < cursor; i++)
        {
            if (f.entityPool[i].id != i || f.entityPool[i].colliderId != 0) continue;
            ColliderData col = BuildTool.BoxOf(BuildTool.DescOfModel(f.entityPool[i].modelIndex));
            col.pos = f.entityPool[i].pos + f.entityPool[i].rot * col.pos;
            col.q = f.entityPool[i].rot * col.q;
            col.idType = IdTypeEntity; col.objId = i; col.isForBuild = true; col.link = 0;
            f.entityPool[i].colliderId = AddColliderData(col);
        }
        registeredEntityCursor = Math.Max(registeredEntityCursor, cursor);
        if (!veinsRegistered && f.veinPool != null)
        {
            veinsRegistered = true;
            for (int i = 1; i < f.veinPool.Length; i++)
            {
                if (f.veinPool[i].id != i || f.veinPool[i].colliderId != 0) continue;
                ColliderData col = new ColliderData();
                col.shape = EColliderShape.Sphere; col.radius = 0.8f; col.pos = f.veinPool[i].pos;
                col.q = Quaternion.identity; col.idType = IdTypeVein; col.objId = i; col.isForBuild = false;
                f.veinPool[i].colliderId = AddColliderData(col);
            }
        }
    }
}

/// <summary>Ray tests.</summary>
public static partial class Phys
{
    /// <summary>Ray (origin, unit dir, length) against an oriented box; dist = distance to the entry point.</summary>
    public static bool RayCastOBB(Vector3 origin, Vector3 dir, float length, Vector3 center, Quaternion rot, Vector3 ext, out float dist)
    {
        dist = 0f;
        Quaternion inv = Quaternion.Inverse(rot);
        Vector3 o = inv * (origin - center);
        Vector3 d = inv * dir;
        float tmin = 0f, tmax = length;
        for (int a = 0; a < 3; a++)
        {
            float oa = a == 0 ? o.x : a == 1 ? o.y : o.z;
            float da = a == 0 ? d.x : a == 1 ? d.y : d.z;
            float ea = a == 0 ? ext.x : a == 1 ? ext.y : ext.z;
            if (Mathf.Abs(da) < 1e-8f)
            {
                if (oa < -ea || oa > ea) return false;
                continue;
            }
            float t1 = (-ea - oa) / da, t2 = (ea - oa) / da;
            if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
            if (t1 > tmin) tmin = t1;
            if (t2 < tmax) tmax = t2;
            if (tmin > tmax) return false;
        }
        dist = tmin;
        return true;
    }

    /// <summary>Ray against a sphere at the origin of that radius; dist = nearest hit in front.</summary>
    public static bool RayCastSphere(Vector3 origin, Vector3 dir, float length, Vector3 center, float radius, out float dist)
    {
        dist = 0f;
        Vector3 oc = origin - center;
        float b = Vector3.Dot(oc, dir);
        float c = oc.sqrMagnitude - radius * radius;
        float disc = b * b - c;
        if (disc < 0f) return false;
        float s = Mathf.Sqrt(disc);
        float t = -b - s;
        if (t < 0f) t = -b + s;
        if (t < 0f || t > length) return false;
        dist = t;
        return true;
    }
}

/// <summary>
/// The pick ray of the planet: each tick casts the ray (set by AimAt, or by the host) against the
/// entities' boxes and the ground, and records what it hit (castEntity, castObjectId, castGroundPos).
/// A test may set the cast fields directly and set <see cref="holdCast"/> so ticks keep them.
/// </summary>
public partial class RaycastLogic
{
    public PlanetPhysics physics;
    public PlanetData planet;
    public bool rayValid;
    public Vector3 rayOrigin;
    public Vector3 rayDir = Vector3.down;
    public bool holdCast;

    public bool castSucceed;
    public bool castGround;
    public Vector3 castGroundPos;
    public Vector3 castGroundNormal;
    public EntityData castEntity;
    public int castEntityId;
    public int castObjectId;
    public EObjectType castObjectType;
    public Vector3 castObjectPos;
    public float castDistance;
    public int batchRemoveCount;

    public RaycastLogic() { }
    public RaycastLogic(PlanetPhysics physics) { this.physics = physics; planet = physics != null ? physics.planet : null; }

    /// <summary>Aims the ray down at that point from 50 m above it.</summary>
    public void AimAt(Vector3 point)
    {
        Vector3 up = point.sqrMagnitude > 1e-6f ? point.normalized : Vector3.up;
        rayOrigin = point + up * 50f;
        rayDir = -up;
        rayValid = true;
    }

    /// <summary>Aims at that entity of the local factory.</summary>
    public void AimAtEntity(int entityId)
    {
        PlanetFactory f = planet != null ? planet.factory : null;
        if (f == null || entityId <= 0 || entityId >= f.entityPool.Length) return;
        AimAt(f.entityPool[entityId].pos);
    }

    public void ClearAim() { rayValid = false; ClearCast(); }

    public void ClearCast()
    {
        castSucceed = false; castGround = false; castEntity = default(EntityData); castEntityId = 0; castObjectId = 0;
        castObjectType = default(EObjectType); castDistance = 0f;
    }

    public void NotifyBatchObjectRemove() { batchRemoveCount++; if (!holdCast) ClearCast(); }

    /// <summary>Casts the pick ray: nearest entity box hit along the ray (length 480), else the ground sphere.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick()
    {
        float rayLength = 480f;
        if (holdCast) return;
        if (planet == null && physics != null) planet = physics.planet;
        PlanetFactory factory = planet != null ? planet.factory : null;
        Vector3 origin = rayOrigin;
        Vector3 dir = rayDir.sqrMagnitude > 1e-12f ? rayDir.normalized : Vector3.down;
        int bestId = 0;
        float bestDist = float.MaxValue;
        ClearCast();
        if (!rayValid || planet == null) return;
        if (factory != null && factory.entityPool != null)
        {
            int cursor = Math.Min(factory.entityCursor, factory.entityPool.Length);
            for (int i = 1; i < cursor; i++)
            {
                if (factory.entityPool[i].id != i) continue;
                Vector3 center; Quaternion rot; Vector3 ext;
                EntityBox(factory, i, out center, out rot, out ext);
                float dist;
                if (Phys.RayCastOBB(origin, dir, rayLength, center, rot, ext, out dist) && dist < bestDist)
                {
                    int modelIndex = factory.entityPool[i].modelIndex;
                    if (modelIndex >= 0)
                    {
                        bestDist = dist;
                        bestId = i;
                    }
                }
            }
        }
        float groundDist;
        if (Phys.RayCastSphere(origin, dir, rayLength, Vector3.zero, planet.realRadius, out groundDist))
        {
            castGround = true;
            castGroundPos = origin + dir * groundDist;
            castGroundNormal = castGroundPos.normalized;
        }
        if (bestId > 0)
        {
            castSucceed = true;
            castEntityId = bestId;
            castObjectId = bestId;
            castEntity = factory.entityPool[bestId];
            castObjectType = default(EObjectType);
            castObjectPos = castEntity.pos;
            castDistance = bestDist;
        }
        else if (castGround)
        {
            castSucceed = true;
            castDistance = groundDist;
        }
    }

    /// <summary>Box of an entity: its model's build collider (0.5 m cube when none) placed at the entity.</summary>
    static void EntityBox(PlanetFactory factory, int id, out Vector3 center, out Quaternion rot, out Vector3 ext)
    {
        EntityData e = factory.entityPool[id];
        ColliderData col = BuildTool.BoxOf(BuildTool.DescOfModel(e.modelIndex));
        Quaternion er = e.rot.x == 0f && e.rot.y == 0f && e.rot.z == 0f && e.rot.w == 0f ? Quaternion.identity : e.rot;
        center = e.pos + er * col.pos;
        rot = er * col.q;
        ext = col.ext;
    }
}
