// Stand-in for the game's PlanetFactory (Assembly-CSharp: a planet's entity, prebuild, vein and enemy pools and its systems; plain replacement, see README).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PlanetFactory
{
    /// <summary>Set while many prebuilds are finished in one go.</summary>
    public static bool batchBuild;
    /// <summary>Prefab of each model index (filled when the world loads).</summary>
    public static PrefabDesc[] PrefabDescByModelIndex = new PrefabDesc[0];

    public GameData gameData;
    public PlanetData planet;
    public int planetId;
    public int index;

    public EntityData[] entityPool;
    public int entityCursor = 1;
    private int[] entityRecycle;
    private int entityRecycleCursor;
    private int entityCapacity;

    public int craftCursor = 1;
    private int craftRecycleCursor;
    private int craftCapacity;

    public PrebuildData[] prebuildPool;
    public int prebuildCursor = 1;
    /// <summary>Live prebuilds: used slots below the cursor minus recycled ones.</summary>
    public int prebuildCount { get { return prebuildCursor - 1 - prebuildRecycleCursor; } }
    private int[] prebuildRecycle;
    private int prebuildRecycleCursor;
    private int prebuildCapacity;

    public EnemyData[] enemyPool;
    public int enemyCursor = 1;
    private int enemyRecycleCursor;
    private int enemyCapacity;

    public int ruinCursor = 1;
    private int ruinRecycleCursor;
    private int ruinCapacity;

    public VeinData[] veinPool;
    public int veinCursor = 1;
    public VeinGroup[] veinGroups;

    /// <summary>16 connection slots per entity: (isOutput, otherObjId, otherSlot).</summary>
    public int[] entityConnPool;

    public CargoContainer cargoContainer;
    public CargoTraffic cargoTraffic;
    public FactorySystem factorySystem;
    public PowerSystem powerSystem;
    public PlanetTransport transport;
    public FactoryStorage factoryStorage;
    public DefenseSystem defenseSystem;
    public ConstructionSystem constructionSystem;
    public PlatformSystem platformSystem;
    public DigitalSystem digitalSystem;
    public EnemyDFGroundSystem enemySystem;
    public CombatGroundSystem combatGroundSystem;
    public PlanetATField planetATField;
    public SkillSystem skillSystem;
    public HashSystem hashSystemDynamic;
    public HashSystem hashSystemStatic;
    public MiniBlockContainer blockContainer;
    /// <summary>The star's Dyson sphere (null until one exists).</summary>
    public DysonSphere dysonSphere;

    /// <summary>True between BeginFlattenTerrain and EndFlattenTerrain.</summary>
    public bool flattenTerrainBegun;
    public int flattenTerrainCount;
    public int dismantleNotifyCount;
    public int hashRefreshCount;

    public PlanetFactory() { }

    /// <summary>Creates empty pools and systems for the planet.</summary>
    public void Init(GameData data, PlanetData planet, int index)
    {
        gameData = data;
        this.planet = planet;
        this.index = index;
        planetId = planet != null ? planet.id : 0;
        entityCursor = 1; entityCapacity = 0; SetEntityCapacity(256);
        craftCursor = 1; craftCapacity = 0; SetCraftCapacity(32);
        prebuildCursor = 1; prebuildRecycleCursor = 0; prebuildCapacity = 0; SetPrebuildCapacity(64);
        enemyCursor = 1; enemyCapacity = 0; SetEnemyCapacity(32);
        ruinCursor = 1; ruinCapacity = 0; SetRuinCapacity(32);
        veinPool = new VeinData[64];
        veinCursor = 1;
        veinGroups = new VeinGroup[1];
        cargoContainer = new CargoContainer();
        cargoTraffic = new CargoTraffic(planet) { factory = this };
        factorySystem = new FactorySystem(planet);
        powerSystem = new PowerSystem(planet);
        transport = new PlanetTransport(data, planet) { factory = this };
        transport.Init();
        factoryStorage = new FactoryStorage(planet);
        defenseSystem = new DefenseSystem(planet);
        constructionSystem = new ConstructionSystem(planet);
        platformSystem = new PlatformSystem(planet, true);
        digitalSystem = new DigitalSystem(planet);
        enemySystem = new EnemyDFGroundSystem(planet);
        combatGroundSystem = new CombatGroundSystem(planet);
        planetATField = new PlanetATField(planet);
        skillSystem = new SkillSystem();
        hashSystemDynamic = new HashSystem();
        hashSystemStatic = new HashSystem();
        blockContainer = new MiniBlockContainer();
        if (data != null && data.dysonSpheres != null && planet != null && planet.star != null
            && planet.star.index >= 0 && planet.star.index < data.dysonSpheres.Length)
            dysonSphere = data.dysonSpheres[planet.star.index];
    }

    // ---------------- capacities ----------------
    private void SetEntityCapacity(int newCapacity)
    {
        EntityData[] old = entityPool;
        int[] oldRecycle = entityRecycle;
        entityPool = new EntityData[newCapacity];
        entityRecycle = new int[newCapacity];
        if (oldRecycle != null && entityCapacity > 0) Array.Copy(oldRecycle, entityRecycle, Math.Min(oldRecycle.Length, newCapacity));
        int[] oldConn = entityConnPool;
        entityConnPool = new int[newCapacity * 16];
        if (old != null && entityCapacity > 0)
        {
            Array.Copy(old, entityPool, Math.Min(entityCapacity, Math.Min(old.Length, newCapacity)));
            if (oldConn != null) Array.Copy(oldConn, entityConnPool, Math.Min(oldConn.Length, entityConnPool.Length));
        }
        entityCapacity = newCapacity;
    }

    /// <summary>
    /// Only the number is stored in this stub and no craft pool is allocated, whereas the game's
    /// PlanetFactory resizes its craft arrays here.
    /// </summary>
    private void SetCraftCapacity(int newCapacity) { craftCapacity = newCapacity; }

    private void SetPrebuildCapacity(int newCapacity)
    {
        PrebuildData[] old = prebuildPool;
        int[] oldRecycle = prebuildRecycle;
        prebuildPool = new PrebuildData[newCapacity];
        prebuildRecycle = new int[newCapacity];
        if (oldRecycle != null && prebuildCapacity > 0) Array.Copy(oldRecycle, prebuildRecycle, Math.Min(oldRecycle.Length, newCapacity));
        if (old != null && prebuildCapacity > 0) Array.Copy(old, prebuildPool, Math.Min(prebuildCapacity, Math.Min(old.Length, newCapacity)));
        prebuildCapacity = newCapacity;
    }

    public void SetEnemyCapacity(int newCapacity)
    {
        EnemyData[] old = enemyPool;
        enemyPool = new EnemyData[newCapacity];
        if (old != null && enemyCapacity > 0) Array.Copy(old, enemyPool, Math.Min(enemyCapacity, Math.Min(old.Length, newCapacity)));
        enemyCapacity = newCapacity;
    }

    /// <summary>
    /// Only the number is stored in this stub and no ruin pool is allocated, whereas the game's
    /// PlanetFactory resizes its ruin arrays here.
    /// </summary>
    public void SetRuinCapacity(int newCapacity) { ruinCapacity = newCapacity; }

    // ---------------- entities ----------------
    public int AddEntityData(EntityData entity)
    {
        int id;
        if (entityRecycleCursor > 0) id = entityRecycle[--entityRecycleCursor];
        else
        {
            id = entityCursor++;
            if (id >= entityCapacity) SetEntityCapacity(entityCapacity * 2);
        }
        entity.id = id;
        entityPool[id] = entity;
        return id;
    }

    /// <summary>Adds the entity and the components its prefab (or item id) calls for.</summary>
    public int AddEntityDataWithComponents(EntityData entity, int prebuildId)
    {
        int id = AddEntityData(entity);
        PrebuildData pb = prebuildId > 0 && prebuildId < prebuildCursor ? prebuildPool[prebuildId] : default(PrebuildData);
        CreateEntityComponents(id, pb);
        return id;
    }

    private PrefabDesc PrefabOf(int protoId, int modelIndex)
    {
        PrefabDesc desc = null;
        if (PrefabDescByModelIndex != null && modelIndex > 0 && modelIndex < PrefabDescByModelIndex.Length)
            desc = PrefabDescByModelIndex[modelIndex];
        if (desc == null)
        {
            ItemProto item = LDB.items != null ? LDB.items.Select(protoId) : null;
            if (item != null) desc = item.prefabDesc;
        }
        return desc;
    }

    private void CreateEntityComponents(int eid, PrebuildData pb)
    {
        EntityData e = entityPool[eid];
        int proto = e.protoId;
        PrefabDesc desc = PrefabOf(proto, e.modelIndex);
        if ((desc != null && desc.isBelt) || (proto >= 2001 && proto <= 2003))
            entityPool[eid].beltId = cargoTraffic.NewBeltComponent(eid, proto == 2003 ? 5 : proto == 2002 ? 2 : 1);
        if ((desc != null && desc.isInserter) || (proto >= 2011 && proto <= 2014))
        {
            int iid = factorySystem.NewInserterComponent(eid, 0, 0);
            factorySystem.inserterPool[iid].pos2 = pb.pos2;
            factorySystem.inserterPool[iid].rot2 = pb.rot2;
            factorySystem.inserterPool[iid].filter = pb.filterId;
            entityPool[eid].inserterId = iid;
        }
        if ((desc != null && desc.isStorage) || proto == 2101 || proto == 2102)
        {
            int size = desc != null && desc.storageCol * desc.storageRow > 0 ? desc.storageCol * desc.storageRow : (proto == 2102 ? 60 : 30);
            entityPool[eid].storageId = factoryStorage.NewStorageComponent(eid, size);
        }
        if ((desc != null && desc.isTank) || proto == 2106)
            entityPool[eid].tankId = factoryStorage.NewTankComponent(eid, 10000);
        if ((desc != null && desc.isStation) || proto == 2103 || proto == 2104)
        {
            bool stellar = (desc != null && desc.isStellarStation) || proto == 2104;
            int sid = transport.NewStationComponent(eid, stellar, stellar ? 5 : 4);
            if (desc != null && desc.isVeinCollector) transport.stationPool[sid].isVeinCollector = true;
            if (desc != null && desc.isCollectStation) transport.stationPool[sid].isCollector = true;
            entityPool[eid].stationId = sid;
        }
        if ((desc != null && desc.veinMiner) || proto == 2301 || proto == 2316)
        {
            int[] veins = VeinIdsOf(pb, desc != null && desc.isVeinCollector);
            int speed = pb.parameters != null && pb.parameters.Length > VeinCollectorParamSpeed && pb.parameters[VeinCollectorParamSpeed] > 0 ? pb.parameters[VeinCollectorParamSpeed] : 10000;
            int mid = factorySystem.NewMinerComponent(eid, EMinerType.Vein, veins, speed);
            if (veins.Length > 0) factorySystem.minerPool[mid].productId = veinPool[veins[0]].productId;
            for (int k = 0; k < veins.Length; k++) AttachMinerToVein(veins[k], mid);
            entityPool[eid].minerId = mid;
            if (entityPool[eid].stationId > 0) transport.stationPool[entityPool[eid].stationId].minerId = mid;
        }
        if ((desc != null && desc.isAssembler) || (proto >= 2302 && proto <= 2305))
            entityPool[eid].assemblerId = factorySystem.NewAssemblerComponent(eid, pb.recipeId, null);
        if ((desc != null && desc.isLab) || proto == 2901)
            entityPool[eid].labId = factorySystem.NewLabComponent(eid);
        if (desc != null && desc.isEjector)
            entityPool[eid].ejectorId = factorySystem.NewEjectorComponent(eid);
        if ((desc != null && desc.isPowerNode) || proto == 2201 || proto == 2202 || proto == 2212)
            entityPool[eid].powerNodeId = powerSystem.NewNodeComponent(eid, desc != null ? desc.powerConnectDistance : 12.5f, desc != null ? desc.powerCoverRadius : 10.5f);
        if (desc != null && desc.isPowerGen)
            entityPool[eid].powerGenId = powerSystem.NewGeneratorComponent(eid, desc.genEnergyPerTick);
        if (desc != null && desc.isAccumulator)
            entityPool[eid].powerAccId = powerSystem.NewAccumulatorComponent(eid, 180000000);
        if (desc != null && desc.isPowerExchanger)
            entityPool[eid].powerExcId = powerSystem.NewExchangerComponent(eid);
        if ((desc != null && desc.isBeacon) || proto == 2401)
            entityPool[eid].markerId = digitalSystem.NewMarkerComponent(eid);
        if ((desc != null && desc.isTurret) || (proto >= 3001 && proto <= 3009))
            entityPool[eid].turretId = defenseSystem.NewTurretComponent(eid);
    }

    /// <summary>Vein collectors keep their vein ids from this parameter index on; slot 329 holds a speed override (percent x 100).</summary>
    public const int VeinCollectorParamOffset = 2048;
    public const int VeinCollectorParamSpeed = 329;

    private int[] VeinIdsOf(PrebuildData pb, bool collector)
    {
        List<int> ids = new List<int>();
        if (pb.parameters != null)
        {
            int off = collector ? Math.Min(pb.parameters.Length, VeinCollectorParamOffset) : 0;
            for (int k = off; k < pb.parameters.Length && k < pb.paramCount; k++)
            {
                int v = pb.parameters[k];
                if (v > 0 && v < veinCursor && veinPool[v].id == v) ids.Add(v);
                else if (!collector) break;
            }
        }
        return ids.ToArray();
    }

    private void AttachMinerToVein(int veinId, int minerId)
    {
        if (veinId <= 0 || veinId >= veinCursor) return;
        ref VeinData v = ref veinPool[veinId];
        if (v.minerId0 == 0) v.minerId0 = minerId;
        else if (v.minerId1 == 0) v.minerId1 = minerId;
        else if (v.minerId2 == 0) v.minerId2 = minerId;
        else if (v.minerId3 == 0) v.minerId3 = minerId;
        v.minerCount++;
    }

    private void DetachMinerFromVeins(int minerId)
    {
        for (int i = 1; i < veinCursor; i++)
        {
            ref VeinData v = ref veinPool[i];
            if (v.id != i) continue;
            bool had = false;
            if (v.minerId0 == minerId) { v.minerId0 = 0; had = true; }
            if (v.minerId1 == minerId) { v.minerId1 = 0; had = true; }
            if (v.minerId2 == minerId) { v.minerId2 = 0; had = true; }
            if (v.minerId3 == minerId) { v.minerId3 = 0; had = true; }
            if (had && v.minerCount > 0) v.minerCount--;
        }
    }

    /// <summary>Clears the entity slot and all of its component slots; the id goes to the recycle list.</summary>
    public void RemoveEntityWithComponents(int id, bool notifyRemove)
    {
        if (id <= 0 || id >= entityCursor || entityPool[id].id != id) return;
        EntityData e = entityPool[id];
        if (e.beltId > 0) cargoTraffic.RemoveBeltComponent(e.beltId);
        if (e.inserterId > 0 && e.inserterId < factorySystem.inserterPool.Length) factorySystem.inserterPool[e.inserterId] = default(InserterComponent);
        if (e.minerId > 0 && e.minerId < factorySystem.minerPool.Length) { DetachMinerFromVeins(e.minerId); factorySystem.minerPool[e.minerId] = default(MinerComponent); }
        if (e.assemblerId > 0 && e.assemblerId < factorySystem.assemblerPool.Length) factorySystem.assemblerPool[e.assemblerId] = default(AssemblerComponent);
        if (e.labId > 0 && e.labId < factorySystem.labPool.Length) factorySystem.labPool[e.labId] = default(LabComponent);
        if (e.fractionatorId > 0 && e.fractionatorId < factorySystem.fractionatorPool.Length) factorySystem.fractionatorPool[e.fractionatorId] = default(FractionatorComponent);
        if (e.ejectorId > 0 && e.ejectorId < factorySystem.ejectorPool.Length) factorySystem.ejectorPool[e.ejectorId] = default(EjectorComponent);
        if (e.siloId > 0 && e.siloId < factorySystem.siloPool.Length) factorySystem.siloPool[e.siloId] = default(SiloComponent);
        if (e.storageId > 0 && e.storageId < factoryStorage.storagePool.Length) factoryStorage.storagePool[e.storageId] = null;
        if (e.tankId > 0 && e.tankId < factoryStorage.tankPool.Length) factoryStorage.tankPool[e.tankId] = default(TankComponent);
        if (e.stationId > 0) transport.RemoveStationComponent(e.stationId);
        if (e.dispenserId > 0) transport.RemoveDispenserComponent(e.dispenserId);
        if (e.spraycoaterId > 0 && e.spraycoaterId < cargoTraffic.spraycoaterPool.Length) cargoTraffic.spraycoaterPool[e.spraycoaterId] = default(SpraycoaterComponent);
        if (e.pilerId > 0 && e.pilerId < cargoTraffic.pilerPool.Length) cargoTraffic.pilerPool[e.pilerId] = default(PilerComponent);
        if (e.powerNodeId > 0) powerSystem.RemoveNodeComponent(e.powerNodeId);
        if (e.powerGenId > 0) powerSystem.RemoveGeneratorComponent(e.powerGenId);
        if (e.powerAccId > 0) powerSystem.RemoveAccumulatorComponent(e.powerAccId);
        if (e.powerExcId > 0) powerSystem.RemoveExchangerComponent(e.powerExcId);
        if (e.turretId > 0) defenseSystem.RemoveTurretComponent(e.turretId);
        if (e.battleBaseId > 0) defenseSystem.battleBases.Remove(e.battleBaseId);
        if (e.markerId > 0) digitalSystem.RemoveMarkerComponent(e.markerId);
        if (e.mmblockId > 0) blockContainer.RemoveMiniBlock(e.mmblockId);
        for (int slot = 0; slot < 16; slot++) ClearObjectConn(id, slot);
        entityPool[id] = default(EntityData);
        entityRecycle[entityRecycleCursor++] = id;
    }

    public void RemoveCraftWithComponents(int id)
    {
        // This stub only moves the craft cursors and clears no craft data or components, unlike
        // the game's version.
        if (id <= 0 || id >= craftCursor) return;
        if (id == craftCursor - 1) craftCursor--;
        else craftRecycleCursor++;
    }

    public void KillEnemyFinally(int enemyId, ref CombatStat stat)
    {
        if (enemyId <= 0 || enemyId >= enemyCursor || enemyPool == null || enemyId >= enemyPool.Length) return;
        // stat is ignored and only the enemy slot is cleared in this stub, whereas the game's
        // version also removes the enemy's components and records the kill.
        enemyPool[enemyId] = default(EnemyData);
        enemyRecycleCursor++;
    }

    // ---------------- prebuilds ----------------
    public int AddPrebuildData(PrebuildData prebuild)
    {
        int id;
        if (prebuildRecycleCursor > 0) id = prebuildRecycle[--prebuildRecycleCursor];
        else
        {
            id = prebuildCursor++;
            if (id >= prebuildCapacity) SetPrebuildCapacity(prebuildCapacity * 2);
        }
        prebuild.id = id;
        prebuildPool[id] = prebuild;
        return id;
    }

    public int AddPrebuildDataWithComponents(PrebuildData prebuild)
    {
        if (prebuild.protoId <= 0) return 0;
        if (prebuild.modelIndex <= 0)
        {
            PrefabDesc desc = PrefabOf(prebuild.protoId, 0);
            if (desc != null) prebuild.modelIndex = (short)desc.modelIndex;
        }
        return AddPrebuildData(prebuild);
    }

    public void RemovePrebuildWithComponents(int id)
    {
        if (id <= 0 || id >= prebuildCursor || prebuildPool[id].id != id) return;
        prebuildPool[id] = default(PrebuildData);
        prebuildRecycle[prebuildRecycleCursor++] = id;
    }

    /// <summary>Turns the prebuild into an entity with its components; returns the entity id.</summary>
    public int BuildFinally(Player player, int prebuildId, bool autoRefresh = true, bool flattenTerrain = true)
    {
        // player and autoRefresh have no effect in this stub, and the prebuild's own connections
        // are not carried over to the new entity as the game does.
        if (prebuildId <= 0 || prebuildId >= prebuildCursor) return 0;
        PrebuildData pb = prebuildPool[prebuildId];
        if (pb.id != prebuildId || pb.isDestroyed || pb.protoId <= 0) return 0;
        EntityData e = new EntityData { protoId = pb.protoId, modelIndex = pb.modelIndex, pos = pb.pos, rot = pb.rot };
        int eid = AddEntityDataWithComponents(e, prebuildId);
        RemovePrebuildWithComponents(prebuildId);
        int beltId = entityPool[eid].beltId;
        if (beltId > 0)
        {
            // a new belt gets its renderer and the belt batch buffers refreshed
            cargoTraffic.AlterBeltRenderer(beltId, entityPool, planet != null && planet.physics != null ? planet.physics.colChunks : null, batchBuild);
            cargoTraffic.RefreshBeltBatchesBuffers();
        }
        if (flattenTerrain && !flattenTerrainBegun) flattenTerrainCount++;
        return eid;
    }

    // ---------------- connections ----------------
    public void WriteObjectConn(int objId, int slot, bool isOutput, int otherObjId, int otherSlot)
    {
        // Only positive entity ids are handled in this stub. A negative id, which the game uses
        // for a prebuild and stores in a separate prebuild connection pool, is silently ignored
        // here.
        if (objId <= 0 || objId >= entityCapacity || slot < 0 || slot >= 16) return;
        entityConnPool[objId * 16 + slot] = otherObjId == 0 ? 0 : ((otherObjId << 5) | ((otherSlot & 15) << 1) | (isOutput ? 1 : 0));
    }

    public void ReadObjectConn(int objId, int slot, out bool isOutput, out int otherObjId, out int otherSlot)
    {
        isOutput = false; otherObjId = 0; otherSlot = 0;
        if (objId <= 0 || objId >= entityCapacity || slot < 0 || slot >= 16) return;
        int v = entityConnPool[objId * 16 + slot];
        if (v == 0) return;
        isOutput = (v & 1) != 0;
        otherSlot = (v >> 1) & 15;
        otherObjId = v >> 5;
    }

    public void ClearObjectConn(int objId, int slot)
    {
        if (objId <= 0 || objId >= entityCapacity || slot < 0 || slot >= 16) return;
        entityConnPool[objId * 16 + slot] = 0;
    }

    public void BeforeDismantleObject(int objId) { dismantleNotifyCount++; }

    public void OnDismantleObject(int objId) { dismantleNotifyCount++; }

    // ---------------- terrain ----------------
    public void BeginFlattenTerrain() { flattenTerrainBegun = true; }

    public void EndFlattenTerrain() { flattenTerrainBegun = false; }

    /// <summary>Counts the sand a flatten would cost and give back: here one per point inside the radius.</summary>
    public int ComputeFlattenTerrainReform(Vector3[] points, Vector3 center, float radius, int pointsCount, ref int costSandCount, ref int getSandCount, float fade0 = 3f, float fadeOut = 1f)
    {
        // getSandCount and fadeOut are never used in this stub, whereas the game works out both
        // the sand cost and the sand returned from terrain heights.
        int n = 0;
        if (points != null)
            for (int i = 0; i < pointsCount && i < points.Length; i++)
                if ((points[i] - center).magnitude <= radius + fade0) n++;
        costSandCount += n;
        return n;
    }

    /// <summary>Marks the reform cells of the brush with the foundation type; returns the cells touched.</summary>
    public int FlattenTerrainReform(Vector3 center, float radius, int reformSize, bool veinBuried, bool lookAll = false, float fade0 = 3f)
    {
        // veinBuried and lookAll are ignored, and no terrain heights change in this stub. The game
        // reshapes the terrain under the brush and buries veins when asked.
        flattenTerrainCount++;
        if (platformSystem == null) return 0;
        platformSystem.EnsureReformData();
        int cells = Math.Max(1, reformSize * reformSize);
        int start = CellIndexOf(center);
        for (int i = 0; i < cells && start + i < platformSystem.reformData.Length; i++)
            if (platformSystem.GetReformType(start + i) == 0) platformSystem.SetReformType(start + i, 1);
        return cells;
    }

    private int CellIndexOf(Vector3 pos)
    {
        Vector3 n = pos.normalized;
        float lat = Mathf.Asin(Mathf.Clamp(n.y, -1f, 1f));
        float lon = Mathf.Atan2(n.x, -n.z);
        int row = Mathf.Clamp((int)((lat / Mathf.PI + 0.5f) * 64f), 0, 63);
        int col = Mathf.Clamp((int)((lon / (2f * Mathf.PI) + 0.5f) * 64f), 0, 63);
        return row * 64 + col;
    }

    /// <summary>Paints every reform cell with the type and colour; bury hides every vein.</summary>
    public void PlanetReformAll(int reformType, int reformColor, bool bury)
    {
        if (platformSystem != null)
        {
            platformSystem.EnsureReformData();
            for (int i = 0; i < platformSystem.reformData.Length; i++)
            {
                platformSystem.SetReformType(i, reformType);
                platformSystem.SetReformColor(i, reformColor);
            }
        }
        if (bury && veinPool != null)
            for (int i = 1; i < veinCursor && i < veinPool.Length; i++)
                if (veinPool[i].id == i) veinPool[i].buried = true;
    }

    /// <summary>Clears the reform cells and brings buried veins back.</summary>
    public void PlanetReformRevert()
    {
        if (platformSystem != null && platformSystem.reformData != null)
            Array.Clear(platformSystem.reformData, 0, platformSystem.reformData.Length);
        if (veinPool != null)
            for (int i = 1; i < veinCursor && i < veinPool.Length; i++) veinPool[i].buried = false;
    }

    // ---------------- veins and hashes ----------------
    public int AddVeinData(VeinData vein)
    {
        int id = veinCursor++;
        if (id >= veinPool.Length) Array.Resize(ref veinPool, veinPool.Length * 2);
        vein.id = id;
        veinPool[id] = vein;
        return id;
    }

    public void InitVeinHashAddress()
    {
        for (int i = 1; i < veinCursor; i++) if (veinPool[i].id == i) veinPool[i].hashAddress = i;
        hashRefreshCount++;
    }

    /// <summary>
    /// This stub only counts the call, whereas the game fills the vegetation hash addresses.
    /// </summary>
    public void InitVegeHashAddress() { hashRefreshCount++; }

    /// <summary>
    /// This stub only counts the call, whereas the game rebuilds its hash systems from the pools.
    /// </summary>
    public void RefreshHashSystems() { hashRefreshCount++; }

    /// <summary>Rebuilds veinGroups from the veins' groupIndex (slot 0 unused).</summary>
    public void RecalculateAllVeinGroups()
    {
        int max = 0;
        for (int i = 1; i < veinCursor; i++) if (veinPool[i].id == i && veinPool[i].groupIndex > max) max = veinPool[i].groupIndex;
        VeinGroup[] groups = new VeinGroup[max + 1];
        for (int i = 1; i < veinCursor; i++)
        {
            VeinData v = veinPool[i];
            if (v.id != i || v.groupIndex <= 0) continue;
            ref VeinGroup g = ref groups[v.groupIndex];
            g.type = v.type;
            g.pos += v.pos;
            g.count++;
            g.amount += v.amount;
        }
        for (int k = 1; k < groups.Length; k++) if (groups[k].count > 0) groups[k].pos = groups[k].pos.normalized;
        veinGroups = groups;
    }
}
