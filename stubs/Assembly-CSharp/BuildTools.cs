// Stand-in for the game's build tools (BuildTool and its click/path/inserter/addon/blueprint tools, BuildPreview, EBuildCondition): plain replacement, see README.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Why a build preview may not be built (Ok = buildable).</summary>
public enum EBuildCondition
{
    Ok = 0,
    Failure = 1,
    NeedGround = 2,
    NeedResearch = 3,
    Collide = 4,
    ColliderWhenWalking = 5,
    BlockForBuilding = 6,
    TooClose = 7,
    TooFar = 8,
    OutOfReach = 9,
    NotEnoughItem = 10,
    NeedResource = 11,
    TowerTooClose = 12,
    TooSkew = 13,
    MinerTooClose = 14,
    TransportTooClose = 15,
    InputConflict = 16,
    OutputConflict = 17,
    NeedConn = 18,
    TooBend = 19,
    OutOfVerticalConstructionHeight = 20,
}

/// <summary>One building a tool is about to place.</summary>
public partial class BuildPreview
{
    public int previewIndex;
    public int objId;
    public ItemProto item;
    public PrefabDesc desc;
    public Vector3 lpos;
    public Vector3 lpos2;
    public Quaternion lrot = Quaternion.identity;
    public Quaternion lrot2 = Quaternion.identity;
    public float tilt;
    public EBuildCondition condition;
    public int coverObjId;
    public bool willRemoveCover;
    public int inputObjId;
    public int outputObjId;
    public int inputFromSlot;
    public int inputToSlot;
    public int outputFromSlot;
    public int outputToSlot;
    public int inputOffset;
    public int outputOffset;
    public BuildPreview input;
    public BuildPreview output;
    public int filterId;
    public int recipeId;
    public int[] parameters;
    public int paramCount;
    public bool needModel = true;
    public bool isConnNode;
    public int refCount;
    public int bpgpuiModelId;

    public bool isBelt { get { return desc != null && desc.isBelt; } }
    public bool isInserter { get { return desc != null && desc.isInserter; } }

    /// <summary>Clears every field back to a fresh preview.</summary>
    public void ResetAll()
    {
        previewIndex = 0; objId = 0; item = null; desc = null;
        lpos = Vector3.zero; lpos2 = Vector3.zero; lrot = Quaternion.identity; lrot2 = Quaternion.identity;
        tilt = 0f; condition = EBuildCondition.Ok; coverObjId = 0; willRemoveCover = false;
        inputObjId = 0; outputObjId = 0; inputFromSlot = 0; inputToSlot = 0; outputFromSlot = 0; outputToSlot = 0;
        inputOffset = 0; outputOffset = 0; input = null; output = null; filterId = 0; recipeId = 0;
        parameters = null; paramCount = 0; needModel = true; isConnNode = false; refCount = 0; bpgpuiModelId = 0;
    }
}

/// <summary>Base of the build tools: cursor cast, previews, conditions and prebuild creation.</summary>
public partial class BuildTool
{
    public int id;
    public Player player;
    public PlayerController controller;
    public PlayerAction_Build actionBuild;
    public PlanetData planet;
    public PlanetFactory factory;
    public GameData gameData;
    public List<BuildPreview> buildPreviews = new List<BuildPreview>();
    public bool active;
    public bool isOpen;
    private StorageComponent tmpPackage;
    private int tmpInhandId;
    private int tmpInhandCount;
    private int tmpInhandInc;

    // cursor cast (from the planet's pick ray)
    public bool castTerrain;
    public bool castGround;
    public Vector3 castGroundPos;
    public Vector3 castGroundPosSnapped;
    public int castObjectId;
    public Vector3 castObjectPos;
    public Vector3 cursorTarget;
    public bool cursorValid;
    public float yaw;
    public int createdCount;

    public void Init(PlayerAction_Build actionBuild)
    {
        this.actionBuild = actionBuild;
        player = actionBuild.player;
        controller = actionBuild.controller;
        gameData = player != null ? player.gameData : null;
        if (buildPreviews == null) buildPreviews = new List<BuildPreview>();
    }

    /// <summary>Binds the tool to the main player of that game.</summary>
    public void _Init(GameData data)
    {
        gameData = data;
        player = data != null ? data.mainPlayer : null;
        if (player != null)
        {
            controller = player.controller;
            actionBuild = controller != null ? controller.actionBuild : null;
            planet = player.planetData;
            factory = planet != null ? planet.factory : null;
        }
        if (buildPreviews == null) buildPreviews = new List<BuildPreview>();
    }

    public void _Free()
    {
        buildPreviews.Clear();
        tmpPackage = null;
        tmpInhandId = 0; tmpInhandCount = 0; tmpInhandInc = 0;
    }

    public void _Open() { active = true; }
    public void _Close() { active = false; ClearPreviews(); }

    public void ClearPreviews() { buildPreviews.Clear(); }

    public ItemProto handItem;
    public PrefabDesc handPrefabDesc;

    /// <summary>One frame of the tool (the game's order of steps).</summary>
    public void _GameTick(long time)
    {
        if (actionBuild != null)
        {
            planet = actionBuild.planet;
            factory = actionBuild.factory;
        }
        if (player != null)
        {
            tmpPackage = player.package;
            tmpInhandId = player.inhandItemId;
            tmpInhandCount = player.inhandItemCount;
            tmpInhandInc = player.inhandItemInc;
        }
        _OnTick(time);
    }

    public virtual void _OnTick(long time)
    {
        UpdateRaycast();
        DeterminePreviews();
        bool ok = CheckBuildConditions();
        UpdatePreviewModels();
        if (ok && VFInput._buildConfirm && buildPreviews.Count > 0) CreatePrebuilds();
        EscLogic();
    }

    /// <summary>Reads the planet's pick ray into the cursor cast fields.</summary>
    public void UpdateRaycast()
    {
        castGround = false; castObjectId = 0; cursorValid = false;
        if (player != null)
        {
            handItem = player.inhandItemId > 0 ? LDB.items.Select(player.inhandItemId) : null;
            handPrefabDesc = handItem != null ? handItem.prefabDesc : null;
        }
        if (planet == null || planet.physics == null || planet.physics.raycastLogic == null) return;
        RaycastLogic ray = planet.physics.raycastLogic;
        castTerrain = castGround = ray.castGround;
        castGroundPos = ray.castGroundPos;
        castGroundPosSnapped = castGround && planet.aux != null ? planet.aux.Snap(castGroundPos, true) : castGroundPos;
        if (ray.castSucceed && ray.castEntityId > 0) { castObjectId = ray.castEntityId; castObjectPos = ray.castEntity.pos; }
        cursorTarget = castObjectId != 0 ? castObjectPos : castGroundPosSnapped;
        cursorValid = castGround || castObjectId != 0;
        if (VFInput._rotate) yaw = Mathf.Repeat(yaw + 90f, 360f);
    }

    public virtual void DeterminePreviews() { }
    public virtual bool CheckBuildConditions() { return CheckCommonConditions(); }
    /// <summary>
    /// Empty in this stub and overridden by none of these tools, so no preview model is ever drawn,
    /// whereas the game shows each building about to be placed as a model at its preview spot.
    /// </summary>
    public virtual void UpdatePreviewModels() { }
    public virtual void CreatePrebuilds() { CreateCommonPrebuilds(); }
    public virtual void EscLogic() { CommonEscLogic(); }

    protected void CommonEscLogic()
    {
        if (!VFInput._cancel) return;
        ClearPreviews();
        if (player != null) player.ThrowHandItems();
    }

    /// <summary>Whether that object is a belt (entity id &gt; 0, prebuild id &lt; 0).</summary>
    public bool ObjectIsBelt(int objId)
    {
        if (factory == null || objId == 0) return false;
        if (objId > 0)
            return objId < factory.entityPool.Length && factory.entityPool[objId].id == objId && factory.entityPool[objId].beltId > 0;
        int pid = -objId;
        if (pid >= factory.prebuildPool.Length || factory.prebuildPool[pid].id != pid) return false;
        ItemProto ip = LDB.items.Select(factory.prebuildPool[pid].protoId);
        return ip != null && ip.prefabDesc != null && ip.prefabDesc.isBelt;
    }

    /// <summary>Position and rotation of an entity (id &gt; 0) or prebuild (id &lt; 0).</summary>
    public Pose GetObjectPose(int objId)
    {
        Pose p = new Pose();
        p.rotation = Quaternion.identity;
        if (factory == null || objId == 0) return p;
        if (objId > 0 && objId < factory.entityPool.Length)
        {
            p.position = factory.entityPool[objId].pos;
            p.rotation = factory.entityPool[objId].rot;
        }
        else if (objId < 0 && -objId < factory.prebuildPool.Length)
        {
            p.position = factory.prebuildPool[-objId].pos;
            p.rotation = factory.prebuildPool[-objId].rot;
        }
        return p;
    }

    public static PrefabDesc DescOfModel(int modelIndex)
    {
        ModelProto mp = modelIndex > 0 ? LDB.models.Select(modelIndex) : null;
        return mp != null ? mp.prefabDesc : null;
    }

    public static ColliderData BoxOf(PrefabDesc desc)
    {
        ColliderData c = desc != null ? desc.buildCollider : default(ColliderData);
        if (c.ext == Vector3.zero) { c.ext = new Vector3(0.5f, 0.5f, 0.5f); c.q = Quaternion.identity; c.shape = EColliderShape.Box; }
        if (c.q.x == 0f && c.q.y == 0f && c.q.z == 0f && c.q.w == 0f) c.q = Quaternion.identity;
        return c;
    }

    /// <summary>Whether two boxes (centre, rotation, half size) overlap, by their six face axes.</summary>
    public static bool BoxesOverlap(Vector3 ca, Quaternion qa, Vector3 ea, Vector3 cb, Quaternion qb, Vector3 eb)
    {
        Vector3[] axA = { qa * Vector3.right, qa * Vector3.up, qa * Vector3.forward };
        Vector3[] axB = { qb * Vector3.right, qb * Vector3.up, qb * Vector3.forward };
        Vector3 d = cb - ca;
        for (int k = 0; k < 6; k++)
        {
            Vector3 ax = k < 3 ? axA[k] : axB[k - 3];
            float ra = Mathf.Abs(Vector3.Dot(axA[0], ax)) * ea.x + Mathf.Abs(Vector3.Dot(axA[1], ax)) * ea.y + Mathf.Abs(Vector3.Dot(axA[2], ax)) * ea.z;
            float rb = Mathf.Abs(Vector3.Dot(axB[0], ax)) * eb.x + Mathf.Abs(Vector3.Dot(axB[1], ax)) * eb.y + Mathf.Abs(Vector3.Dot(axB[2], ax)) * eb.z;
            if (Mathf.Abs(Vector3.Dot(d, ax)) > ra + rb) return false;
        }
        return true;
    }

    static bool PreviewBox(BuildPreview bp, out Vector3 c, out Quaternion q, out Vector3 e)
    {
        ColliderData col = BoxOf(bp.desc);
        q = bp.lrot * col.q;
        c = bp.lpos + bp.lrot * col.pos;
        e = col.ext;
        if (bp.desc != null && bp.desc.isInserter)
        {
            // an inserter's box spans its two ends
            Vector3 mid = (bp.lpos + bp.lpos2) * 0.5f;
            Vector3 span = bp.lpos2 - bp.lpos;
            float len = span.magnitude;
            c = mid;
            q = len > 0.001f ? Quaternion.LookRotation(span / len, mid.normalized) : bp.lrot;
            e = new Vector3(0.2f, 0.3f, Mathf.Max(0.1f, len * 0.5f - 0.45f));
        }
        return true;
    }

    /// <summary>Number of items the previews need, per item id (only previews still Ok).</summary>
    int AvailableCount(int itemId)
    {
        int n = 0;
        if (tmpInhandId == itemId) n += tmpInhandCount;
        if (tmpPackage != null) n += tmpPackage.GetItemCount(itemId);
        return n;
    }

    /// <summary>
    /// The conditions every tool checks: reach, ground, item count, collisions with other previews
    /// and existing buildings (Collide), belts too near (TooClose), station spacing, miner veins
    /// (parameters = covered vein ids), inserter skew. Returns whether all previews are Ok.
    /// </summary>
    protected bool CheckCommonConditions()
    {
        List<BuildPreview> list = buildPreviews;
        if (list == null || list.Count == 0) return false;
        float radius = planet != null ? planet.realRadius : 200f;
        Dictionary<int, int> need = new Dictionary<int, int>();
        for (int i = 0; i < list.Count; i++)
        {
            BuildPreview bp = list[i];
            if (bp == null) continue;
            bp.condition = EBuildCondition.Ok;
            bp.coverObjId = 0;
            if (bp.desc == null || bp.item == null) { bp.condition = EBuildCondition.Failure; continue; }
            if (player != null && player.mecha != null && planet == player.planetData
                && (bp.lpos - player.position).magnitude > player.mecha.buildArea)
            { bp.condition = EBuildCondition.OutOfReach; continue; }
            if (bp.lpos.magnitude < radius - 0.5f) { bp.condition = EBuildCondition.NeedGround; continue; }
            if (bp.objId == 0)
            {
                int c; need.TryGetValue(bp.item.ID, out c); c++; need[bp.item.ID] = c;
                if (AvailableCount(bp.item.ID) < c) { bp.condition = EBuildCondition.NotEnoughItem; continue; }
            }
            EBuildCondition cond = CheckCollisions(bp, i);
            if (cond == EBuildCondition.Ok) cond = CheckStationSpacing(bp, i);
            if (cond == EBuildCondition.Ok) cond = CheckMinerVeins(bp);
            if (cond == EBuildCondition.Ok && bp.desc.isInserter) cond = CheckInserter(bp);
            bp.condition = cond;
        }
        bool all = true;
        for (int i = 0; i < list.Count; i++)
            if (list[i] != null && list[i].condition != EBuildCondition.Ok) all = false;
        if (actionBuild != null && actionBuild.model != null)
        {
            actionBuild.model.cursorState = all ? 0 : -1;
            actionBuild.model.cursorText = all ? "" : FirstFailure().ToString();
        }
        return all;
    }

    EBuildCondition FirstFailure()
    {
        for (int i = 0; i < buildPreviews.Count; i++)
            if (buildPreviews[i] != null && buildPreviews[i].condition != EBuildCondition.Ok) return buildPreviews[i].condition;
        return EBuildCondition.Ok;
    }

    const float BeltTooCloseDist = 0.5f;

    EBuildCondition CheckCollisions(BuildPreview bp, int index)
    {
        Vector3 c, e; Quaternion q;
        PreviewBox(bp, out c, out q, out e);
        bool isBelt = bp.desc.isBelt;
        // other previews
        for (int j = 0; j < buildPreviews.Count; j++)
        {
            BuildPreview o = buildPreviews[j];
            if (j == index || o == null || o.desc == null) continue;
            if (isBelt && o.desc.isBelt)
            {
                if (j < index && (o.lpos - bp.lpos).magnitude < BeltTooCloseDist) return EBuildCondition.TooClose;
                continue;
            }
            if (bp.desc.isInserter || o.desc.isInserter) continue;
            Vector3 oc, oe; Quaternion oq;
            PreviewBox(o, out oc, out oq, out oe);
            if (BoxesOverlap(c, q, e * 0.98f, oc, oq, oe * 0.98f)) return EBuildCondition.Collide;
        }
        if (factory == null || factory.entityPool == null) return EBuildCondition.Ok;
        // existing entities
        EntityData[] pool = factory.entityPool;
        int cursor = Math.Min(factory.entityCursor, pool.Length);
        for (int k = 1; k < cursor; k++)
        {
            if (pool[k].id != k) continue;
            if (k == bp.inputObjId || k == bp.outputObjId) continue;
            Vector3 d = pool[k].pos - bp.lpos;
            if (d.sqrMagnitude > 400f) continue;
            if (isBelt && pool[k].beltId > 0)
            {
                if (d.magnitude < BeltTooCloseDist) return EBuildCondition.TooClose;
                continue;
            }
            if (bp.desc.isInserter || pool[k].inserterId > 0) continue;
            ColliderData col = BoxOf(DescOfModel(pool[k].modelIndex));
            Vector3 oc = pool[k].pos + pool[k].rot * col.pos;
            if (BoxesOverlap(c, q, e * 0.98f, oc, pool[k].rot * col.q, col.ext * 0.98f)) { bp.coverObjId = 0; return EBuildCondition.Collide; }
        }
        // existing prebuilds
        PrebuildData[] pbs = factory.prebuildPool;
        int pcursor = pbs != null ? Math.Min(factory.prebuildCursor, pbs.Length) : 0;
        for (int k = 1; k < pcursor; k++)
        {
            if (pbs[k].id != k || pbs[k].protoId == 0) continue;
            Vector3 d = pbs[k].pos - bp.lpos;
            if (d.sqrMagnitude > 400f) continue;
            PrefabDesc od = DescOfModel(pbs[k].modelIndex);
            if (od == null) { ItemProto ip = LDB.items.Select(pbs[k].protoId); od = ip != null ? ip.prefabDesc : null; }
            if (od == null) continue;
            if (isBelt && od.isBelt) { if (d.magnitude < BeltTooCloseDist) return EBuildCondition.TooClose; continue; }
            if (od.isInserter || bp.desc.isInserter) continue;
            ColliderData col = BoxOf(od);
            if (BoxesOverlap(c, q, e * 0.98f, pbs[k].pos + pbs[k].rot * col.pos, pbs[k].rot * col.q, col.ext * 0.98f)) return EBuildCondition.Collide;
        }
        // other colliders near the spot (vegetation, ruins ...): block non-miners
        if (!bp.desc.veinMiner && !bp.desc.isVeinCollector && planet != null && planet.physics != null)
        {
            NearColliderLogic near = planet.physics.nearColliderLogic;
            if (near != null && near.AnyBlockerInBox(c, q, e)) return EBuildCondition.BlockForBuilding;
        }
        return EBuildCondition.Ok;
    }

    EBuildCondition CheckStationSpacing(BuildPreview bp, int index)
    {
        PrefabDesc d = bp.desc;
        if (!d.isStation) return EBuildCondition.Ok;
        bool veins = d.isVeinCollector;
        float minSq = veins ? 25f * 25f : 15f * 15f;
        float stellarSq = d.isCollectStation ? 14297f : 29f * 29f;
        EBuildCondition hit = veins ? EBuildCondition.MinerTooClose : EBuildCondition.TowerTooClose;
        for (int j = 0; j < index; j++)
        {
            BuildPreview o = buildPreviews[j];
            if (o == null || o.desc == null || !o.desc.isStation || o.desc.isVeinCollector != veins) continue;
            float lim = o.desc.isStellarStation || d.isStellarStation ? stellarSq : minSq;
            if ((o.lpos - bp.lpos).sqrMagnitude < lim) return hit;
        }
        if (factory == null) return EBuildCondition.Ok;
        EntityData[] pool = factory.entityPool;
        int cursor = Math.Min(factory.entityCursor, pool.Length);
        for (int k = 1; k < cursor; k++)
        {
            if (pool[k].id != k || pool[k].stationId <= 0) continue;
            PrefabDesc od = DescOfModel(pool[k].modelIndex);
            if (od == null) { ItemProto ip = LDB.items.Select(pool[k].protoId); od = ip != null ? ip.prefabDesc : null; }
            if (od != null && od.isVeinCollector != veins) continue;
            float lim = (od != null && od.isStellarStation) || d.isStellarStation ? stellarSq : minSq;
            if ((pool[k].pos - bp.lpos).sqrMagnitude < lim) return hit;
        }
        return EBuildCondition.Ok;
    }

    /// <summary>Miners cover the veins within their reach; their ids go into the preview's parameters.</summary>
    EBuildCondition CheckMinerVeins(BuildPreview bp)
    {
        PrefabDesc d = bp.desc;
        if (!d.veinMiner && !d.isVeinCollector) return EBuildCondition.Ok;
        if (factory == null || factory.veinPool == null) return EBuildCondition.NeedResource;
        float radius = planet != null ? planet.realRadius : 200f;
        float k = radius / 200f;
        Vector3 f = bp.lrot * Vector3.forward, r = bp.lrot * Vector3.right;
        // the advanced miner reaches a fan ahead of it: centre 10 m forward, radius 10 m, 7.75 m along, 6.25 m across
        Vector3 centre = d.isVeinCollector ? bp.lpos + f * (10f * k) : bp.lpos;
        List<int> ids = new List<int>();
        VeinData[] veins = factory.veinPool;
        int cursor = veins.Length;
        for (int n = 1; n < cursor; n++)
        {
            if (veins[n].id != n) continue;
            Vector3 vp = veins[n].pos;
            Vector3 dv = vp - centre;
            if (d.isVeinCollector)
            {
                if (dv.sqrMagnitude > 100f * k * k + 0.001f || Mathf.Abs(Vector3.Dot(dv, f)) > 7.75f * k + 0.001f || Mathf.Abs(Vector3.Dot(dv, r)) > 6.25f * k + 0.001f) continue;
            }
            else if (dv.magnitude > 4.5f * k) continue;
            if (vp.magnitude < radius - 5f) continue; // buried
            ids.Add(n);
        }
        bp.parameters = ids.ToArray();
        bp.paramCount = ids.Count;
        return ids.Count > 0 ? EBuildCondition.Ok : EBuildCondition.NeedResource;
    }

    /// <summary>An inserter must lie on the surface: ends at nearly the same height, length within 0.4 .. 7.35 m.</summary>
    EBuildCondition CheckInserter(BuildPreview bp)
    {
        Vector3 span = bp.lpos2 - bp.lpos;
        float len = span.magnitude;
        if (len < 0.4f) return EBuildCondition.TooClose;
        if (len > 7.4f) return EBuildCondition.TooFar;
        Vector3 mid = ((bp.lpos + bp.lpos2) * 0.5f).normalized;
        float rise = Mathf.Abs(Vector3.Dot(span, mid));
        if (rise > len * 0.6f) return EBuildCondition.TooSkew;
        if (bp.inputObjId > 0 && bp.outputObjId > 0 && bp.inputObjId == bp.outputObjId) return EBuildCondition.TooSkew;
        return EBuildCondition.Ok;
    }

    /// <summary>Takes one item for the preview from the hand or the package; false when none is left.</summary>
    protected bool TakeItemFor(BuildPreview bp)
    {
        if (player == null || bp.item == null) return false;
        int inc = 0;
        if (player.inhandItemId == bp.item.ID && player.inhandItemCount > 0 && player.UseHandItems(1, ref inc) > 0) return true;
        if (player.package == null) return false;
        int itemId = bp.item.ID, count = 1;
        player.package.TakeTailItems(ref itemId, ref count, ref inc, false);
        return itemId != 0 && count > 0;
    }

    /// <summary>Makes a prebuild of every Ok preview (items taken from the player) and adds it to the factory.</summary>
    protected void CreateCommonPrebuilds()
    {
        if (factory == null) return;
        for (int i = 0; i < buildPreviews.Count; i++)
        {
            BuildPreview bp = buildPreviews[i];
            if (bp == null || bp.condition != EBuildCondition.Ok || bp.objId != 0 || bp.desc == null || bp.item == null) continue;
            if (!TakeItemFor(bp)) { bp.condition = EBuildCondition.NotEnoughItem; continue; }
            PrebuildData pd = new PrebuildData();
            pd.protoId = (short)bp.item.ID;
            pd.modelIndex = (short)bp.desc.modelIndex;
            pd.pos = bp.lpos; pd.pos2 = bp.lpos2;
            pd.rot = bp.lrot; pd.rot2 = bp.lrot2;
            pd.filterId = bp.filterId;
            pd.itemRequired = 0;
            if (bp.parameters != null && bp.paramCount > 0)
            {
                pd.InitParametersArray(bp.paramCount);
                Array.Copy(bp.parameters, pd.parameters, Math.Min(bp.paramCount, bp.parameters.Length));
            }
            int pid = factory.AddPrebuildDataWithComponents(pd);
            if (pid != 0) { bp.objId = -pid; createdCount++; }
        }
    }

    protected Quaternion SurfaceRotation(Vector3 pos, float yawDeg)
    {
        return Maths.SphericalRotation(pos, yawDeg);
    }

    protected BuildPreview NewPreview(ItemProto item, PrefabDesc desc, Vector3 pos, Quaternion rot)
    {
        BuildPreview bp = new BuildPreview();
        bp.item = item; bp.desc = desc;
        bp.lpos = pos; bp.lpos2 = pos; bp.lrot = rot; bp.lrot2 = rot;
        bp.previewIndex = buildPreviews.Count;
        return bp;
    }
}

/// <summary>Click tool: one building of the hand item at the cursor.</summary>
public partial class BuildTool_Click : BuildTool
{
    public override void DeterminePreviews()
    {
        buildPreviews.Clear();
        if (handItem == null || handPrefabDesc == null || !castGround) return;
        Vector3 pos = castGroundPosSnapped;
        if (planet != null && pos.sqrMagnitude > 1f) pos = pos.normalized * (planet.realRadius + 0.2f);
        buildPreviews.Add(NewPreview(handItem, handPrefabDesc, pos, SurfaceRotation(pos, yaw)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CheckBuildConditions() { return CheckCommonConditions(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CreatePrebuilds() { CreateCommonPrebuilds(); }
}

/// <summary>Addon tool (buildings placed onto belts, e.g. spray coaters): like the click tool, on the belt under the cursor.</summary>
public partial class BuildTool_Addon : BuildTool
{
    public override void DeterminePreviews()
    {
        buildPreviews.Clear();
        if (handItem == null || handPrefabDesc == null || !cursorValid) return;
        Vector3 pos = castObjectId != 0 ? castObjectPos : castGroundPosSnapped;
        BuildPreview bp = NewPreview(handItem, handPrefabDesc, pos, SurfaceRotation(pos, yaw));
        if (castObjectId > 0 && ObjectIsBelt(castObjectId)) { bp.inputObjId = castObjectId; bp.outputObjId = castObjectId; }
        buildPreviews.Add(bp);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CheckBuildConditions() { return CheckCommonConditions(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CreatePrebuilds() { CreateCommonPrebuilds(); }
}

/// <summary>Path tool (belts): first click sets the start, previews follow the grid path to the cursor, second click builds.</summary>
public partial class BuildTool_Path : BuildTool
{
    public int startObjectId;
    public Vector3 startTarget;
    public bool hasStart;
    public int altitude;
    public bool forceVertical;
    public bool geodesic;
    public int pathPointCount;
    public Vector3[] pathPoints = new Vector3[512];
    public int path;
    public float maxGridSlope;

    public override void _OnTick(long time)
    {
        UpdateRaycast();
        if (VFInput._buildConfirm && !hasStart && cursorValid)
        {
            hasStart = true;
            startObjectId = castObjectId != 0 && ObjectIsBelt(castObjectId) ? castObjectId : 0;
            startTarget = startObjectId != 0 ? castObjectPos : castGroundPosSnapped;
            DeterminePreviews();
            CheckBuildConditions();
            EscLogic();
            return;
        }
        DeterminePreviews();
        bool ok = CheckBuildConditions();
        UpdatePreviewModels();
        if (hasStart && ok && VFInput._buildConfirm && buildPreviews.Count > 0)
        {
            CreatePrebuilds();
            hasStart = false;
            startObjectId = 0;
        }
        EscLogic();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DeterminePreviews()
    {
        buildPreviews.Clear();
        if (handItem == null || handPrefabDesc == null || !handPrefabDesc.isBelt) return;
        float radius = planet != null ? planet.realRadius : 200f;
        float lift = altitude * 1.3333334f;
        if (!hasStart)
        {
            if (!cursorValid) return;
            Vector3 p = castGroundPosSnapped.normalized * (radius + 0.2f + lift);
            buildPreviews.Add(NewPreview(handItem, handPrefabDesc, p, SurfaceRotation(p, 0f)));
            return;
        }
        Vector3 begin = startTarget;
        Vector3 end = castObjectId != 0 ? castObjectPos : castGroundPosSnapped;
        if (!cursorValid) end = begin;
        pathPointCount = 0;
        if (planet != null && planet.aux != null)
        {
            float slope = maxGridSlope;
            pathPointCount = planet.aux.SnapLineNonAlloc(begin, end, path, geodesic, startObjectId == 0, pathPoints, forceVertical, ref slope, false);
            maxGridSlope = slope;
        }
        if (pathPointCount <= 0) { pathPoints[0] = begin; pathPointCount = 1; }
        BuildPreview prev = null;
        for (int i = 0; i < pathPointCount; i++)
        {
            Vector3 p = pathPoints[i];
            if (startObjectId != 0 && i == 0) continue;
            if (p.sqrMagnitude > 1f && (startObjectId == 0 || i > 0)) p = p.normalized * (Mathf.Max(p.magnitude, radius + 0.2f) + lift);
            Vector3 next = i + 1 < pathPointCount ? pathPoints[i + 1] : p;
            Vector3 fwd = next - p;
            Quaternion rot = fwd.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(fwd, p.normalized) : SurfaceRotation(p, 0f);
            BuildPreview bp = NewPreview(handItem, handPrefabDesc, p, rot);
            float rise = next.magnitude - p.magnitude;   // a climbing belt leans by its climb angle
            if (Mathf.Abs(rise) > 1e-3f) bp.tilt = Mathf.Asin(Mathf.Clamp(rise / fwd.magnitude, -1f, 1f)) * Mathf.Rad2Deg;
            if (prev != null) { prev.output = bp; bp.input = prev; }
            else if (startObjectId != 0) bp.inputObjId = startObjectId;
            buildPreviews.Add(bp);
            prev = bp;
        }
        if (prev != null && castObjectId != 0 && ObjectIsBelt(castObjectId) && castObjectId != startObjectId)
        {
            prev.outputObjId = castObjectId;
            if (buildPreviews.Count > 1 && (castObjectPos - prev.lpos).magnitude < 0.3f) { buildPreviews.Remove(prev); if (prev.input != null) { prev.input.output = null; prev.input.outputObjId = castObjectId; } }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CheckBuildConditions() { return CheckCommonConditions(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CreatePrebuilds() { CreateCommonPrebuilds(); }

    /// <summary>Cancel: drops the started path; with no path started, puts the hand item back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void EscLogic()
    {
        if (!VFInput._cancel) return;
        if (hasStart) { hasStart = false; startObjectId = 0; ClearPreviews(); return; }
        CommonEscLogic();
    }
}

/// <summary>Inserter tool: a sorter at the cursor along the yaw, connecting the buildings at its two ends.</summary>
public partial class BuildTool_Inserter : BuildTool
{
    public float gridLength = 1.2566371f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DeterminePreviews()
    {
        buildPreviews.Clear();
        if (handItem == null || handPrefabDesc == null || !handPrefabDesc.isInserter || !cursorValid) return;
        float radius = planet != null ? planet.realRadius : 200f;
        Vector3 c = castGroundPosSnapped.normalized * (radius + 0.2f);
        Quaternion rot = SurfaceRotation(c, yaw);
        Vector3 fwd = rot * Vector3.forward;
        int inObj = NearestEntity(c - fwd * gridLength, c);
        int outObj = NearestEntity(c + fwd * gridLength, c);
        Vector3 a = inObj > 0 ? Surface(factory.entityPool[inObj].pos, radius) : c - fwd * (gridLength * 0.5f);
        Vector3 b = outObj > 0 ? Surface(factory.entityPool[outObj].pos, radius) : c + fwd * (gridLength * 0.5f);
        BuildPreview bp = NewPreview(handItem, handPrefabDesc, a, rot);
        bp.lpos2 = b; bp.lrot2 = rot;
        bp.inputObjId = inObj; bp.outputObjId = outObj;
        buildPreviews.Add(bp);
    }

    static Vector3 Surface(Vector3 p, float radius) { return p.normalized * (radius + 0.2f); }

    /// <summary>Nearest live entity to a point within 1.5 grid (not an inserter), else 0.</summary>
    int NearestEntity(Vector3 p, Vector3 centre)
    {
        if (factory == null || factory.entityPool == null) return 0;
        int best = 0; float bestD = gridLength * 1.5f;
        EntityData[] pool = factory.entityPool;
        int cursor = Math.Min(factory.entityCursor, pool.Length);
        for (int k = 1; k < cursor; k++)
        {
            if (pool[k].id != k || pool[k].inserterId > 0) continue;
            float d = (pool[k].pos - p).magnitude;
            if (d < bestD) { bestD = d; best = k; }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CheckBuildConditions() { return CheckCommonConditions(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CreatePrebuilds() { CreateCommonPrebuilds(); }
}

/// <summary>Blueprint copy tool: selected entities become a blueprint.</summary>
public partial class BuildTool_BlueprintCopy : BuildTool
{
    public BlueprintData blueprint;
    public string blueprintPath = "";
    public bool hasErrorInserterData;
    public HashSet<int> selectedObjIds = new HashSet<int>();
    public float selectRadius = 6f;

    public override void _OnTick(long time)
    {
        UpdateRaycast();
        if (VFInput._buildConfirm && cursorValid) SelectAround(cursorTarget, selectRadius);
        if (VFInput._cancel)
        {
            if (selectedObjIds.Count > 0) { selectedObjIds.Clear(); blueprint = null; }
            else { isOpen = false; }
        }
    }

    /// <summary>Adds the live entities within that distance of the point to the selection and refreshes the blueprint.</summary>
    public void SelectAround(Vector3 point, float radius)
    {
        if (factory == null) return;
        EntityData[] pool = factory.entityPool;
        int cursor = Math.Min(factory.entityCursor, pool.Length);
        for (int k = 1; k < cursor; k++)
            if (pool[k].id == k && (pool[k].pos - point).magnitude <= radius) selectedObjIds.Add(k);
        RefreshBlueprintData();
    }

    /// <summary>Builds the blueprint from the selected entities.</summary>
    public void RefreshBlueprintData()
    {
        hasErrorInserterData = false;
        if (factory == null) { if (player != null) factory = player.factory; planet = player != null ? player.planetData : null; }
        if (factory == null || selectedObjIds.Count == 0) { blueprint = null; return; }
        List<int> ids = new List<int>(selectedObjIds);
        ids.Sort();
        int seg = planet != null && planet.aux != null && planet.aux.mainGrid != null ? planet.aux.mainGrid.segment : 200;
        blueprint = BlueprintData.FromEntities(factory, ids, seg, planet != null ? planet.realRadius : 200f);
        // a sorter whose two ends coincide has broken connection data
        for (int i = 0; i < blueprint.buildings.Length; i++)
        {
            BlueprintBuilding b = blueprint.buildings[i];
            if (b.isInserter && b.localOffset_x == b.localOffset_x2 && b.localOffset_y == b.localOffset_y2 && b.localOffset_z == b.localOffset_z2)
                hasErrorInserterData = true;
        }
    }
}

/// <summary>Blueprint paste tool: copies of the blueprint at the cursor, dragged along a line of dots.</summary>
public partial class BuildTool_BlueprintPaste : BuildTool
{
    public BlueprintData blueprint;
    public string blueprintPath = "";
    public bool openFromCopy;
    public BuildPreview[] bpPool = new BuildPreview[256];
    public int bpCursor;
    public Vector3[] dotsSnapped = new Vector3[15];
    public int dotsCursor;
    public BPGratBox[] bpGratBoxArr = new BPGratBox[15];
    public int gratBoxCursor;
    public IntVector4[] bpGratBoxConditionArr = new IntVector4[15];
    public int segment = 200;
    public int anchorType;
    public bool isDragging;
    public Vector3 startGroundPosSnapped;

    public void Open(BlueprintData data, string path, bool fromCopy)
    {
        blueprint = data;
        blueprintPath = path ?? "";
        openFromCopy = fromCopy;
        isOpen = data != null;
        isDragging = false;
        bpCursor = 0; dotsCursor = 0;
    }

    public override void _OnTick(long time)
    {
        UpdateRaycast();
        if (planet != null && planet.aux != null && planet.aux.mainGrid != null) segment = planet.aux.mainGrid.segment;
        if (blueprint == null || !cursorValid) { buildPreviews.Clear(); bpCursor = 0; dotsCursor = 0; EscLogic(); return; }
        DetermineDragDots();
        DeterminePreviewsPrestage();
        DeterminePreviews();
        bool ok = CheckBuildConditions();
        UpdatePreviewModels();
        if (VFInput._buildConfirm)
        {
            if (!isDragging && VFInput.shift) { isDragging = true; startGroundPosSnapped = castGroundPosSnapped; }
            else if (ok) { CreatePrebuilds(); isDragging = false; }
        }
        EscLogic();
    }

    /// <summary>Paste dots: one at the cursor, or while dragging a line of copies from the drag start, one blueprint area apart.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DetermineDragDots()
    {
        if (dotsSnapped == null || dotsSnapped.Length == 0) dotsSnapped = new Vector3[15];
        Vector3 cursor = castGroundPosSnapped;
        if (!isDragging)
        {
            dotsSnapped[0] = cursor;
            dotsCursor = 1;
        }
        else
        {
            Vector3 a = startGroundPosSnapped;
            float latA = BlueprintUtils.GetLatitudeRad(a.normalized), lngA = BlueprintUtils.GetLongitudeRad(a.normalized);
            float latB = BlueprintUtils.GetLatitudeRad(cursor.normalized), lngB = BlueprintUtils.GetLongitudeRad(cursor.normalized);
            float dLng = Mathf.Repeat(lngB - lngA + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
            float dLat = latB - latA;
            BlueprintArea area = blueprint.areas != null && blueprint.areas.Length > 0 ? blueprint.areas[0] : null;
            Vector2 wh = BlueprintUtils.TransitionWidthAndHeight(yaw, area != null ? area.width : 1, area != null ? area.height : 1);
            float latStep = BlueprintUtils.GetLatitudeRadPerGrid(segment);
            float lngStep = BlueprintUtils.GetLongitudeRadPerGrid(latA, segment);
            bool horizontal = Mathf.Abs(dLng) * Mathf.Cos(latA) >= Mathf.Abs(dLat);
            float step = horizontal ? Mathf.Max(1f, wh.x) * lngStep : Mathf.Max(1f, wh.y) * latStep;
            float span = horizontal ? dLng : dLat;
            int n = Mathf.Clamp(Mathf.FloorToInt(Mathf.Abs(span) / step) + 1, 1, dotsSnapped.Length);
            float sign = span >= 0f ? 1f : -1f;
            float mag = a.magnitude;
            for (int i = 0; i < n; i++)
                dotsSnapped[i] = (horizontal ? BlueprintUtils.GetDir(lngA + sign * i * step, latA) : BlueprintUtils.GetDir(lngA, latA + sign * i * step)) * mag;
            dotsCursor = n;
        }
        if (bpGratBoxArr == null || bpGratBoxArr.Length < dotsCursor) bpGratBoxArr = new BPGratBox[dotsSnapped.Length];
        if (bpGratBoxConditionArr == null || bpGratBoxConditionArr.Length < dotsCursor) bpGratBoxConditionArr = new IntVector4[dotsSnapped.Length];
        gratBoxCursor = dotsCursor;
        BlueprintUtils.SnapTropic(dotsSnapped, dotsCursor, segment);
    }

    /// <summary>Fills bpPool with one preview per building and dot (positions from the blueprint's grid offsets).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeterminePreviewsPrestage()
    {
        int nb = blueprint.buildings != null ? blueprint.buildings.Length : 0;
        int dots = Mathf.Max(0, dotsCursor);
        int need = nb * Mathf.Max(1, dots);
        if (bpPool == null || bpPool.Length < need) Array.Resize(ref bpPool, Mathf.Max(need, 16));
        for (int i = 0; i < need; i++) { if (bpPool[i] == null) bpPool[i] = new BuildPreview(); else bpPool[i].ResetAll(); }
        bpCursor = nb * dots;
        for (int d = 0; d < dots; d++)
            for (int i = 0; i < nb; i++)
            {
                BuildPreview bp = bpPool[d * nb + i];
                BlueprintBuilding b = blueprint.buildings[i];
                bp.item = LDB.items.Select(b.itemId);
                bp.desc = DescOfModel(b.modelIndex);
                if (bp.desc == null && bp.item != null) bp.desc = bp.item.prefabDesc;
                bp.filterId = b.filterId;
                bp.recipeId = b.recipeId;
                bp.inputFromSlot = b.inputFromSlot; bp.outputToSlot = b.outputToSlot;
                bp.inputToSlot = b.inputToSlot; bp.outputFromSlot = b.outputFromSlot;
                bp.previewIndex = d * nb + i;
            }
        for (int d = 0; d < dots; d++)
            for (int i = 0; i < nb; i++)
            {
                BlueprintBuilding b = blueprint.buildings[i];
                BuildPreview bp = bpPool[d * nb + i];
                if (b.outputObj != null && b.outputObj.index >= 0 && b.outputObj.index < nb) bp.output = bpPool[d * nb + b.outputObj.index];
                if (b.inputObj != null && b.inputObj.index >= 0 && b.inputObj.index < nb) bp.input = bpPool[d * nb + b.inputObj.index];
            }
        if (planet != null && dots > 0)
            BlueprintUtils.RefreshBuildPreview(planet, blueprint, bpPool, dotsSnapped, dots, bpGratBoxConditionArr, yaw, segment);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DeterminePreviews()
    {
        buildPreviews.Clear();
        for (int i = 0; i < bpCursor && i < bpPool.Length; i++)
        {
            BuildPreview bp = bpPool[i];
            if (bp == null) continue;
            // a pasted sorter whose end is outside the blueprint connects to the building standing there
            if (bp.desc != null && bp.desc.isInserter)
            {
                if (bp.input == null) bp.inputObjId = EntityAt(bp.lpos);
                if (bp.output == null) bp.outputObjId = EntityAt(bp.lpos2);
            }
            buildPreviews.Add(bp);
        }
    }

    /// <summary>Live non-sorter entity within one grid of that point, else 0.</summary>
    int EntityAt(Vector3 p)
    {
        if (factory == null || factory.entityPool == null) return 0;
        int cursor = Math.Min(factory.entityCursor, factory.entityPool.Length);
        for (int k = 1; k < cursor; k++)
            if (factory.entityPool[k].id == k && factory.entityPool[k].inserterId <= 0 && (factory.entityPool[k].pos - p).magnitude < 1.25f) return k;
        return 0;
    }

    /// <summary>The common checks, then the tropic condition RefreshBuildPreview left for each dot;
    /// a pasted sorter must also meet each existing building at one of its slots (else TooSkew).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CheckBuildConditions()
    {
        bool ok = CheckCommonConditions();
        int nb = blueprint != null && blueprint.buildings != null ? blueprint.buildings.Length : 0;
        for (int d = 0; d < dotsCursor && d < bpGratBoxConditionArr.Length; d++)
        {
            if (bpGratBoxConditionArr[d].x == 0) continue;
            ok = false;
            for (int i = d * nb; i < (d + 1) * nb && i < bpCursor; i++)
                if (bpPool[i] != null && bpPool[i].condition == EBuildCondition.Ok) bpPool[i].condition = (EBuildCondition)bpGratBoxConditionArr[d].x;
        }
        foreach (BuildPreview bp in buildPreviews)
        {
            if (bp == null || bp.desc == null || !bp.desc.isInserter || bp.condition != EBuildCondition.Ok) continue;
            if (!AtSlot(bp.inputObjId, bp.lpos) || !AtSlot(bp.outputObjId, bp.lpos2)) { bp.condition = EBuildCondition.TooSkew; ok = false; }
        }
        return ok;
    }

    bool AtSlot(int objId, Vector3 p)
    {
        if (objId <= 0) return true;
        PrefabDesc d = DescOfModel(factory.entityPool[objId].modelIndex);
        if (d == null || d.slotPoses == null || d.slotPoses.Length == 0) return true;
        Pose e = GetObjectPose(objId);
        foreach (Pose s in d.slotPoses)
            if ((e.position + e.rotation * s.position - p).magnitude < 0.5f) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CreatePrebuilds() { CreateCommonPrebuilds(); }

    public override void EscLogic()
    {
        if (!VFInput._cancel) return;
        if (isDragging) { isDragging = false; return; }
        isOpen = false;
        buildPreviews.Clear();
        bpCursor = 0;
    }
}
