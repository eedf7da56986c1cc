// Stand-in for the game's factory types (Assembly-CSharp: PlanetFactory, its entity/prebuild/vein pools and the factory systems; plain replacement, see README).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>Id-indexed pool with a cursor and recycled ids (slot 0 unused).</summary>
public class DataPool<T>
{
    public T[] buffer;
    public int cursor = 1;
    public int capacity;
    public int[] recycleIds;
    public int recycleCursor;

    public DataPool() { SetCapacity(64); }

    public ref T this[int id] { get { return ref buffer[id]; } }

    public void SetCapacity(int newCapacity)
    {
        T[] old = buffer;
        buffer = new T[newCapacity];
        recycleIds = recycleIds == null ? new int[newCapacity] : ResizeInts(recycleIds, newCapacity);
        if (old != null) Array.Copy(old, buffer, Math.Min(old.Length, newCapacity));
        capacity = newCapacity;
    }

    static int[] ResizeInts(int[] a, int n) { int[] r = new int[n]; Array.Copy(a, r, Math.Min(a.Length, n)); return r; }

    /// <summary>Stores the item in a recycled or new slot and returns its id.</summary>
    public int Add(T item)
    {
        int id;
        if (recycleCursor > 0) id = recycleIds[--recycleCursor];
        else
        {
            id = cursor++;
            if (id >= capacity) SetCapacity(capacity * 2);
        }
        buffer[id] = item;
        return id;
    }

    public void Remove(int id)
    {
        if (id <= 0 || id >= cursor) return;
        buffer[id] = default(T);
        recycleIds[recycleCursor++] = id;
    }

    public int count { get { return cursor - 1 - recycleCursor; } }
}

/// <summary>Pool of reference-type components.</summary>
public class ObjectPool<T> : DataPool<T> where T : class { }

// ---------------- enums ----------------
public enum EVeinType : byte { None = 0, Iron = 1, Copper = 2, Silicium = 3, Titanium = 4, Stone = 5, Coal = 6, Oil = 7, Fireice = 8, Diamond = 9, Fractal = 10, Crysrub = 11, Grat = 12, Bamboo = 13, Mag = 14, Max = 15 }
public enum EMinerType { None = 0, Water = 1, Vein = 2, Oil = 3 }
public enum EObjectType : sbyte { None = -1, Entity = 0, Vegetable = 1, Vein = 2, Prebuild = 3, Enemy = 4, Craft = 5, Ruin = 6 }
public enum ESandSource { None = 0, Build = 1, Reform = 2, Dismantle = 3, Player = 4 }
public enum ETargetType { None = 0, Vegetable = 1, Vein = 2, Entity = 3, Prebuild = 4, Enemy = 5, Craft = 6, Player = 7, CombatStat = 8 }
public enum EMarkerVisibility { None = 0, Local = 1, Planet = 2, Global = 3 }
public enum EMarkerDetailLevel { None = 0, Icon = 1, Detail = 2 }

// ---------------- pool records ----------------
public struct EntityData
{
    public int id;
    public short protoId;
    public short modelIndex;
    public Vector3 pos;
    public Quaternion rot;
    public int modelId, mmblockId, colliderId, audioId, hashAddress;
    public int beltId, splitterId, inserterId, storageId, tankId, minerId, pilerId, speakerId, spraycoaterId, fractionatorId;
    public int assemblerId, labId, ejectorId, siloId, stationId, dispenserId, turretId, beaconId, fieldGenId, battleBaseId, markerId;
    public int powerNodeId, powerGenId, powerConId, powerAccId, powerExcId, monitorId, warningId, constructStatId, combatStatId;
}

public struct PrebuildData
{
    public int id;
    public short protoId;
    public short modelIndex;
    public int modelId, colliderId;
    public Vector3 pos, pos2;
    public Quaternion rot, rot2;
    public int itemRequired;
    public bool isDestroyed;
    public short pickOffset, insertOffset;
    public int recipeId, filterId;
    public int paramCount;
    public int[] parameters;

    public void InitParametersArray(int size)
    {
        parameters = new int[size];
        paramCount = size;
    }
}

public struct VeinData
{
    public int id;
    public EVeinType type;
    public short modelIndex;
    public short groupIndex;
    public int amount;
    public int productId;
    public Vector3 pos;
    public int minerCount, minerId0, minerId1, minerId2, minerId3;
    public int modelId, colliderId, hashAddress;
    /// <summary>Set while the planet's veins are buried by PlanetReformAll(..., bury: true).</summary>
    public bool buried;
}

public struct VeinGroup
{
    public EVeinType type;
    public Vector3 pos;
    public int count;
    public long amount;
}

public struct EnemyData
{
    public int id;
    public short protoId;
    public short modelIndex;
    public Vector3 pos;
    public Quaternion rot;
    public int combatStatId, owner, modelId;
}

public struct WarningData
{
    public int id;
    public int factoryId;
    public int astroId;
    public Vector3 localPos;
}

public class WarningSystem
{
    public WarningData[] warningPool = new WarningData[64];
    public int warningCursor = 1;

    public void RemoveWarningData(int id)
    {
        if (id > 0 && id < warningPool.Length) warningPool[id] = default(WarningData);
    }
}

// ---------------- belts ----------------
public struct Cargo
{
    public short item;
    public byte stack;
    public byte inc;
}

public class CargoContainer
{
    public Cargo[] cargoPool = new Cargo[256];
    public int poolCapacity = 256;
    public int cursor = 1;
    int[] recycle = new int[256];
    int recycleCursor;

    public int AddCargo(short item, byte stack, byte inc)
    {
        int id;
        if (recycleCursor > 0) id = recycle[--recycleCursor];
        else
        {
            id = cursor++;
            if (id >= cargoPool.Length)
            {
                Array.Resize(ref cargoPool, cargoPool.Length * 2);
                Array.Resize(ref recycle, recycle.Length * 2);
                poolCapacity = cargoPool.Length;
            }
        }
        cargoPool[id] = new Cargo { item = item, stack = stack, inc = inc };
        return id;
    }

    public void RemoveCargo(int index)
    {
        if (index <= 0 || index >= cursor) return;
        cargoPool[index] = default(Cargo);
        recycle[recycleCursor++] = index;
    }
}

public struct BeltComponent
{
    public int id;
    public int entityId;
    public int speed;
    public int segPathId;
    public int segIndex;
    public int segPivotOffset;
    public int segLength;
    public int outputId;
    public int backInputId;
    public int leftInputId;
    public int rightInputId;
}

/// <summary>
/// A belt path: a byte buffer along the belts. A cargo occupies 10 bytes: markers 246..250, four
/// base-100 digits (+1) of its index in cargoContainer.cargoPool (low digit first), then 255.
/// </summary>
public class CargoPath
{
    public const int CargoLength = 10;
    public int id;
    public byte[] buffer;
    public int bufferLength;
    public List<int> belts = new List<int>();
    public Vector3[] pointPos;
    public Quaternion[] pointRot;
    public CargoContainer cargoContainer;

    public CargoPath(int id, CargoContainer container, int length)
    {
        this.id = id;
        cargoContainer = container;
        bufferLength = length;
        buffer = new byte[length];
        pointPos = new Vector3[length];
        pointRot = new Quaternion[length];
    }

    /// <summary>Writes a cargo at buffer index (first marker byte); false when the space is taken.</summary>
    public bool TryInsertItem(int index, int itemId, byte stack, byte inc)
    {
        if (index < 0 || index + CargoLength > bufferLength) return false;
        for (int i = index; i < index + CargoLength; i++) if (buffer[i] != 0) return false;
        int cargoId = cargoContainer.AddCargo((short)itemId, stack, inc);
        for (int k = 0; k < 5; k++) buffer[index + k] = (byte)(246 + k);
        int v = cargoId;
        for (int k = 0; k < 4; k++) { buffer[index + 5 + k] = (byte)(v % 100 + 1); v /= 100; }
        buffer[index + 9] = 255;
        return true;
    }

    /// <summary>Cargo index encoded after the 250 marker at markerPos.</summary>
    public int GetCargoIdAt(int markerPos)
    {
        if (markerPos < 0 || markerPos + 4 >= bufferLength || buffer[markerPos] != 250) return 0;
        return (buffer[markerPos + 1] - 1) + (buffer[markerPos + 2] - 1) * 100
            + (buffer[markerPos + 3] - 1) * 10000 + (buffer[markerPos + 4] - 1) * 1000000;
    }

    /// <summary>Clears the cargo whose 250 marker is at markerPos from the buffer and the container.</summary>
    public void RemoveCargoAt(int markerPos)
    {
        int cargoId = GetCargoIdAt(markerPos);
        int start = markerPos - 4;
        for (int i = Math.Max(0, start); i < Math.Min(bufferLength, start + CargoLength); i++) buffer[i] = 0;
        if (cargoId > 0) cargoContainer.RemoveCargo(cargoId);
    }
}

public class CargoTraffic
{
    public PlanetData planet;
    public PlanetFactory factory;
    public BeltComponent[] beltPool = new BeltComponent[64];
    public int beltCursor = 1;
    public int[] beltRecycle = new int[64];
    public int beltRecycleCursor;
    public CargoPath[] pathPool = new CargoPath[16];
    public int pathCursor = 1;
    public SpraycoaterComponent[] spraycoaterPool = new SpraycoaterComponent[8];
    public PilerComponent[] pilerPool = new PilerComponent[8];
    private bool _batch_buffer_no_refresh;
    /// <summary>Counts of the renderer refresh calls that ran (they draw nothing here).</summary>
    public int beltRendererRefreshCount, pathRendererRefreshCount, pathUVRefreshCount, batchesRefreshCount;

    public CargoTraffic(PlanetData planet) { this.planet = planet; }

    public int NewBeltComponent(int entityId, int speed)
    {
        int id;
        if (beltRecycleCursor > 0) id = beltRecycle[--beltRecycleCursor];
        else
        {
            id = beltCursor++;
            if (id >= beltPool.Length) { Array.Resize(ref beltPool, beltPool.Length * 2); Array.Resize(ref beltRecycle, beltPool.Length); }
        }
        beltPool[id] = new BeltComponent { id = id, entityId = entityId, speed = speed };
        return id;
    }

    public void RemoveBeltComponent(int id)
    {
        if (id <= 0 || id >= beltCursor || beltPool[id].id != id) return;
        BeltComponent b = beltPool[id];
        for (int i = 1; i < beltCursor; i++)
        {
            if (beltPool[i].id != i) continue;
            if (beltPool[i].outputId == id) beltPool[i].outputId = 0;
            if (beltPool[i].backInputId == id) beltPool[i].backInputId = 0;
            if (beltPool[i].leftInputId == id) beltPool[i].leftInputId = 0;
            if (beltPool[i].rightInputId == id) beltPool[i].rightInputId = 0;
        }
        if (b.segPathId > 0 && b.segPathId < pathCursor && pathPool[b.segPathId] != null)
            pathPool[b.segPathId].belts.Remove(id);
        beltPool[id] = default(BeltComponent);
        beltRecycle[beltRecycleCursor++] = id;
    }

    /// <summary>Creates a path of the given buffer length over the belts, in order.</summary>
    public int NewCargoPath(List<int> beltIds, int lengthPerBelt, CargoContainer container)
    {
        int pid = pathCursor++;
        if (pid >= pathPool.Length) Array.Resize(ref pathPool, pathPool.Length * 2);
        CargoPath path = new CargoPath(pid, container, Math.Max(1, beltIds.Count) * lengthPerBelt);
        pathPool[pid] = path;
        for (int k = 0; k < beltIds.Count; k++)
        {
            int b = beltIds[k];
            path.belts.Add(b);
            beltPool[b].segPathId = pid;
            beltPool[b].segPivotOffset = 0;
            beltPool[b].segIndex = k * lengthPerBelt;
            beltPool[b].segLength = lengthPerBelt;
            if (factory != null && factory.entityPool != null)
            {
                EntityData e = factory.entityPool[beltPool[b].entityId];
                for (int i = 0; i < lengthPerBelt; i++)
                {
                    path.pointPos[k * lengthPerBelt + i] = e.pos;
                    path.pointRot[k * lengthPerBelt + i] = e.rot;
                }
            }
        }
        return pid;
    }

    public void AlterBeltConnections(int beltId, int outputId, int input0Id, int input1Id, int input2Id, bool updateRenderer)
    {
        if (beltId <= 0 || beltId >= beltCursor) return;
        beltPool[beltId].outputId = outputId;
        beltPool[beltId].backInputId = input0Id;
        beltPool[beltId].leftInputId = input1Id;
        beltPool[beltId].rightInputId = input2Id;
    }

    public void AlterBeltRenderer(int beltId, EntityData[] entityPool, ColliderContainer[] colChunks, bool useBatchBuffer)
    {
        beltRendererRefreshCount++;
    }

    public void AlterPathRenderer(int pathId, bool useBatchBuffer)
    {
        pathRendererRefreshCount++;
    }

    public void RefreshPathUV(int pathId)
    {
        pathUVRefreshCount++;
    }

    public void RefreshBeltBatchesBuffers()
    {
        if (!_batch_buffer_no_refresh) batchesRefreshCount++;
    }

    public void RefreshPathBatchesBuffers()
    {
        if (!_batch_buffer_no_refresh) batchesRefreshCount++;
    }

    /// <summary>Moves every cargo on the belt's stretch of its path into the player's package.</summary>
    public void PickupBeltItems(Player player, int beltId, bool raycast)
    {
        if (player == null || player.package == null || beltId <= 0 || beltId >= beltCursor) return;
        BeltComponent belt = beltPool[beltId];
        if (belt.id != beltId || belt.segPathId <= 0 || belt.segPathId >= pathCursor) return;
        CargoPath path = pathPool[belt.segPathId];
        if (path == null) return;
        int start = belt.segPivotOffset + belt.segIndex;
        int end = Math.Min(path.bufferLength, start + belt.segLength);
        for (int i = Math.Max(0, start); i < end; i++)
        {
            if (path.buffer[i] != 250) continue;
            int cargoId = path.GetCargoIdAt(i);
            if (cargoId <= 0 || cargoId >= path.cargoContainer.cargoPool.Length) continue;
            Cargo c = path.cargoContainer.cargoPool[cargoId];
            if (c.item > 0 && c.stack > 0)
            {
                int remainInc;
                int added = player.package.AddItem(c.item, c.stack, c.inc, out remainInc, false);
                if (added < c.stack)
                {
                    path.cargoContainer.cargoPool[cargoId].stack = (byte)(c.stack - added);
                    path.cargoContainer.cargoPool[cargoId].inc = (byte)remainInc;
                    continue;
                }
            }
            path.RemoveCargoAt(i);
        }
    }
}

// ---------------- storage ----------------
public class StorageComponent
{
    public struct GRID
    {
        public int itemId;
        public int filter;
        public int count;
        public int stackSize;
        public int inc;
    }

    public const int DefaultStackSize = 1000;
    public int id;
    public int entityId;
    public int size;
    public int bans;
    public GRID[] grids;
    public StorageComponent previous, next;

    public StorageComponent(int size)
    {
        this.size = size;
        grids = new GRID[size];
    }

    int UsableSize(bool useBan) { return Math.Min(grids.Length, useBan ? size - bans : size); }

    /// <summary>Adds into matching stacks, then empty grids; returns the count added.</summary>
    public int AddItem(int itemId, int count, int inc, out int remainInc, bool useBan = false)
    {
        remainInc = inc;
        if (itemId <= 0 || count <= 0) return 0;
        int n = UsableSize(useBan);
        int left = count;
        for (int pass = 0; pass < 2 && left > 0; pass++)
        {
            for (int i = 0; i < n && left > 0; i++)
            {
                if (pass == 0 && grids[i].itemId != itemId) continue;
                if (pass == 1 && (grids[i].itemId != 0 || (grids[i].filter != 0 && grids[i].filter != itemId))) continue;
                // Every grid that takes a new item gets a stack size of 1000 in this stub. In the
                // game, the stack size depends on the item being added, so counts that fill a grid
                // here can differ from the game.
                if (pass == 1) { grids[i].itemId = itemId; grids[i].stackSize = DefaultStackSize; }
                int room = (grids[i].stackSize > 0 ? grids[i].stackSize : DefaultStackSize) - grids[i].count;
                if (room <= 0) continue;
                int put = Math.Min(room, left);
                int putInc = left > 0 ? (int)((long)remainInc * put / left) : 0;
                grids[i].count += put;
                grids[i].inc += putInc;
                remainInc -= putInc;
                left -= put;
            }
        }
        return count - left;
    }

    public int GetItemCount(int itemId)
    {
        int total = 0;
        for (int i = 0; i < grids.Length; i++) if (grids[i].itemId == itemId) total += grids[i].count;
        return total;
    }

    public int GetItemCount(int itemId, out int inc)
    {
        int total = 0;
        inc = 0;
        for (int i = 0; i < grids.Length; i++)
            if (grids[i].itemId == itemId) { total += grids[i].count; inc += grids[i].inc; }
        return total;
    }

    /// <summary>Takes up to count of the item, front to back; returns the count taken.</summary>
    public int TakeItem(int itemId, int count, out int inc)
    {
        inc = 0;
        int left = count;
        for (int i = 0; i < grids.Length && left > 0; i++)
            left -= TakeFromGrid(i, itemId, left, ref inc);
        return count - left;
    }

    /// <summary>Takes up to count of itemId (any item when 0) from the back; count becomes the count taken, itemId 0 if none.</summary>
    public void TakeTailItems(ref int itemId, ref int count, ref int inc, bool useBan = false)
    {
        inc = 0;
        if (count <= 0) { itemId = 0; count = 0; return; }
        int want = count;
        int taken = 0;
        for (int i = grids.Length - 1; i >= 0 && taken < want; i--)
        {
            if (grids[i].itemId == 0 || grids[i].count <= 0) continue;
            if (itemId == 0) itemId = grids[i].itemId;
            taken += TakeFromGrid(i, itemId, want - taken, ref inc);
        }
        count = taken;
        if (taken == 0) itemId = 0;
    }

    int TakeFromGrid(int i, int itemId, int want, ref int inc)
    {
        if (grids[i].itemId != itemId || grids[i].count <= 0 || want <= 0) return 0;
        int take = Math.Min(want, grids[i].count);
        int takeInc = (int)((long)grids[i].inc * take / grids[i].count);
        grids[i].count -= take;
        grids[i].inc -= takeInc;
        inc += takeInc;
        if (grids[i].count == 0) { grids[i].itemId = grids[i].filter; grids[i].inc = 0; if (grids[i].filter == 0) grids[i].stackSize = 0; }
        return take;
    }

    public bool isEmpty
    {
        get { for (int i = 0; i < grids.Length; i++) if (grids[i].count > 0) return false; return true; }
    }
}

public struct TankComponent
{
    public int id;
    public int entityId;
    public int fluidId;
    public int fluidCount;
    public int fluidInc;
    public int fluidCapacity;
}

public class FactoryStorage
{
    public PlanetData planet;
    public StorageComponent[] storagePool = new StorageComponent[16];
    public int storageCursor = 1;
    public TankComponent[] tankPool = new TankComponent[8];
    public int tankCursor = 1;

    public FactoryStorage(PlanetData planet) { this.planet = planet; }

    public int NewStorageComponent(int entityId, int size)
    {
        int id = storageCursor++;
        if (id >= storagePool.Length) Array.Resize(ref storagePool, storagePool.Length * 2);
        storagePool[id] = new StorageComponent(size) { id = id, entityId = entityId };
        return id;
    }

    public int NewTankComponent(int entityId, int capacity)
    {
        int id = tankCursor++;
        if (id >= tankPool.Length) Array.Resize(ref tankPool, tankPool.Length * 2);
        tankPool[id] = new TankComponent { id = id, entityId = entityId, fluidCapacity = capacity };
        return id;
    }
}

// ---------------- production ----------------
public class RecipeExecuteData
{
    public int[] requires;
    public int[] requireCounts;
    public int[] products;
    public int[] productCounts;
    public int timeSpend;

    public RecipeExecuteData() { }

    public RecipeExecuteData(int[] requires, int[] requireCounts, int[] products, int[] productCounts, int timeSpend)
    {
        this.requires = requires; this.requireCounts = requireCounts;
        this.products = products; this.productCounts = productCounts; this.timeSpend = timeSpend;
    }
}

public struct MinerComponent
{
    public int id;
    public int entityId;
    public EMinerType type;
    public int[] veins;
    public int veinCount;
    public int productId;
    public int productCount;
    public int speed;
    public int period;
    public int time;
}

public struct InserterComponent
{
    public int id;
    public int entityId;
    public int pickTarget;
    public int insertTarget;
    public int pickOffset, insertOffset;
    public int filter;
    public int itemId;
    public short itemCount;
    public short itemInc;
    public short stackCount;
    public int delay;
    public int time;
    public Vector3 pos2;
    public Quaternion rot2;
}

public struct AssemblerComponent
{
    public int id;
    public int entityId;
    public int recipeId;
    public RecipeExecuteData recipeExecuteData;
    public int[] served;
    public int[] incServed;
    public int[] needs;
    public int[] produced;
    public bool replicating;
    public int speed;
    public int time;
}

public struct LabComponent
{
    /// <summary>Item ids of the six matrices, in matrixServed order.</summary>
    public static int[] matrixIds = new int[] { 6001, 6002, 6003, 6004, 6005, 6006 };
    public int id;
    public int entityId;
    public bool researchMode;
    public int recipeId;
    public int techId;
    public RecipeExecuteData recipeExecuteData;
    public int[] served;
    public int[] incServed;
    public int[] produced;
    public int[] matrixServed;
    public int[] matrixIncServed;
    public bool replicating;
}

public struct FractionatorComponent
{
    public int id;
    public int entityId;
    public int fluidId;
    public int productId;
    public int fluidInputCount, fluidInputInc;
    public int fluidOutputCount, fluidOutputInc;
    public int productOutputCount;
}

public struct EjectorComponent
{
    public int id;
    public int entityId;
    public int bulletId;
    public int bulletCount;
    public int bulletInc;
    public int orbitId;
}

public struct SiloComponent
{
    public int id;
    public int entityId;
    public int bulletId;
    public int bulletCount;
    public int bulletInc;
}

public struct SpraycoaterComponent
{
    public int id;
    public int entityId;
    public int incItemId;
    public int incCount;
}

public struct PilerComponent
{
    public int id;
    public int entityId;
    public int cacheItemId1, cacheCargoStack1, cacheCargoInc1;
    public int cacheItemId2, cacheCargoStack2, cacheCargoInc2;
}

public class FactorySystem
{
    public PlanetData planet;
    public MinerComponent[] minerPool = new MinerComponent[16];
    public int minerCursor = 1;
    public InserterComponent[] inserterPool = new InserterComponent[16];
    public int inserterCursor = 1;
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[16];
    public int assemblerCursor = 1;
    public FractionatorComponent[] fractionatorPool = new FractionatorComponent[8];
    public EjectorComponent[] ejectorPool = new EjectorComponent[8];
    public int ejectorCursor = 1;
    public SiloComponent[] siloPool = new SiloComponent[8];
    public LabComponent[] labPool = new LabComponent[8];
    public int labCursor = 1;

    public FactorySystem(PlanetData planet) { this.planet = planet; }

    static int Next<T>(ref T[] pool, ref int cursor)
    {
        int id = cursor++;
        if (id >= pool.Length) Array.Resize(ref pool, pool.Length * 2);
        return id;
    }

    public int NewMinerComponent(int entityId, EMinerType type, int[] veins, int speed)
    {
        int id = Next(ref minerPool, ref minerCursor);
        minerPool[id] = new MinerComponent { id = id, entityId = entityId, type = type, veins = veins, veinCount = veins != null ? veins.Length : 0, speed = speed };
        return id;
    }

    public int NewInserterComponent(int entityId, int pickTarget, int insertTarget)
    {
        int id = Next(ref inserterPool, ref inserterCursor);
        inserterPool[id] = new InserterComponent { id = id, entityId = entityId, pickTarget = pickTarget, insertTarget = insertTarget };
        return id;
    }

    public int NewAssemblerComponent(int entityId, int recipeId, RecipeExecuteData data)
    {
        int id = Next(ref assemblerPool, ref assemblerCursor);
        int nr = data != null && data.requires != null ? data.requires.Length : 0;
        int np = data != null && data.products != null ? data.products.Length : 0;
        assemblerPool[id] = new AssemblerComponent
        {
            id = id, entityId = entityId, recipeId = recipeId, recipeExecuteData = data,
            served = new int[nr], incServed = new int[nr], needs = new int[nr], produced = new int[np], speed = 10000
        };
        return id;
    }

    public int NewLabComponent(int entityId)
    {
        int id = Next(ref labPool, ref labCursor);
        labPool[id] = new LabComponent { id = id, entityId = entityId, matrixServed = new int[6], matrixIncServed = new int[6] };
        return id;
    }

    public int NewEjectorComponent(int entityId)
    {
        int id = Next(ref ejectorPool, ref ejectorCursor);
        ejectorPool[id] = new EjectorComponent { id = id, entityId = entityId };
        return id;
    }
}

// ---------------- power ----------------
public struct PowerGeneratorComponent
{
    public int id;
    public int entityId;
    public int networkId;
    public bool gamma;
    public long genEnergyPerTick;
    public short fuelId;
    public short fuelCount;
    public short fuelInc;
    public int productId;
    public float productCount;
    public int catalystId;
    public int catalystCount;
    public int catalystInc;
}

public struct PowerExchangerComponent
{
    public int id;
    public int entityId;
    public int networkId;
    public short emptyId, emptyCount, emptyInc;
    public short fullId, fullCount, fullInc;
}

public struct PowerAccumulatorComponent
{
    public int id;
    public int entityId;
    public int networkId;
    public long curEnergy;
    public long maxEnergy;
}

public struct PowerNodeComponent
{
    public int id;
    public int entityId;
    public int networkId;
    public float connectDistance;
    public float coverRadius;
}

public class PowerNetwork
{
    public int id;
    public List<int> nodes = new List<int>();
    public List<int> generators = new List<int>();
    public List<int> accumulators = new List<int>();
    public List<int> exchangers = new List<int>();
    public long energyCapacity;
    public long energyRequired;
    public long energyServed;

    public PowerNetwork(int id) { this.id = id; }
}

public class PowerSystem
{
    public PlanetData planet;
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[8];
    public int genCursor = 1;
    public PowerExchangerComponent[] excPool = new PowerExchangerComponent[8];
    public int excCursor = 1;
    public PowerAccumulatorComponent[] accPool = new PowerAccumulatorComponent[8];
    public int accCursor = 1;
    public PowerNodeComponent[] nodePool = new PowerNodeComponent[16];
    public int nodeCursor = 1;
    public PowerNetwork[] netPool = new PowerNetwork[8];
    public int netCursor = 1;

    public PowerSystem(PlanetData planet) { this.planet = planet; }

    /// <summary>The planet's network (one per factory here), created on first use.</summary>
    public PowerNetwork MainNetwork()
    {
        if (netCursor <= 1) { netPool[1] = new PowerNetwork(1); netCursor = 2; }
        return netPool[1];
    }

    public int NewNodeComponent(int entityId, float connectDistance, float coverRadius)
    {
        int id = nodeCursor++;
        if (id >= nodePool.Length) Array.Resize(ref nodePool, nodePool.Length * 2);
        PowerNetwork net = MainNetwork();
        nodePool[id] = new PowerNodeComponent { id = id, entityId = entityId, networkId = net.id, connectDistance = connectDistance, coverRadius = coverRadius };
        net.nodes.Add(id);
        return id;
    }

    public int NewGeneratorComponent(int entityId, long genEnergyPerTick)
    {
        int id = genCursor++;
        if (id >= genPool.Length) Array.Resize(ref genPool, genPool.Length * 2);
        PowerNetwork net = MainNetwork();
        genPool[id] = new PowerGeneratorComponent { id = id, entityId = entityId, networkId = net.id, genEnergyPerTick = genEnergyPerTick };
        net.generators.Add(id);
        net.energyCapacity += genEnergyPerTick;
        return id;
    }

    public int NewAccumulatorComponent(int entityId, long maxEnergy)
    {
        int id = accCursor++;
        if (id >= accPool.Length) Array.Resize(ref accPool, accPool.Length * 2);
        PowerNetwork net = MainNetwork();
        accPool[id] = new PowerAccumulatorComponent { id = id, entityId = entityId, networkId = net.id, maxEnergy = maxEnergy };
        net.accumulators.Add(id);
        return id;
    }

    public int NewExchangerComponent(int entityId)
    {
        int id = excCursor++;
        if (id >= excPool.Length) Array.Resize(ref excPool, excPool.Length * 2);
        PowerNetwork net = MainNetwork();
        excPool[id] = new PowerExchangerComponent { id = id, entityId = entityId, networkId = net.id };
        net.exchangers.Add(id);
        return id;
    }

    /// <summary>Sums generator capacity and the entities' work demand into the main network; served = min of the two.</summary>
    public void RefreshNetworks(EntityData[] entityPool, int entityCursor)
    {
        if (netCursor <= 1 || netPool[1] == null || entityPool == null) return;
        PowerNetwork net = netPool[1];
        long capacity = 0, required = 0;
        for (int i = 1; i < genCursor; i++) if (genPool[i].id == i) capacity += genPool[i].genEnergyPerTick;
        PrefabDesc[] table = PlanetFactory.PrefabDescByModelIndex;
        for (int i = 1; i < entityCursor && i < entityPool.Length; i++)
        {
            EntityData e = entityPool[i];
            if (e.id != i || table == null || e.modelIndex <= 0 || e.modelIndex >= table.Length || table[e.modelIndex] == null) continue;
            if (e.powerGenId == 0) required += table[e.modelIndex].workEnergyPerTick;
        }
        net.energyCapacity = capacity;
        net.energyRequired = required;
        net.energyServed = Math.Min(capacity, required);
    }

    public void RemoveNodeComponent(int id) { if (id > 0 && id < nodePool.Length) { RemoveFromNets(n => n.nodes, id); nodePool[id] = default(PowerNodeComponent); } }
    public void RemoveGeneratorComponent(int id)
    {
        if (id <= 0 || id >= genPool.Length) return;
        PowerGeneratorComponent g = genPool[id];
        if (g.networkId > 0 && g.networkId < netCursor && netPool[g.networkId] != null) netPool[g.networkId].energyCapacity -= g.genEnergyPerTick;
        RemoveFromNets(n => n.generators, id);
        genPool[id] = default(PowerGeneratorComponent);
    }
    public void RemoveAccumulatorComponent(int id) { if (id > 0 && id < accPool.Length) { RemoveFromNets(n => n.accumulators, id); accPool[id] = default(PowerAccumulatorComponent); } }
    public void RemoveExchangerComponent(int id) { if (id > 0 && id < excPool.Length) { RemoveFromNets(n => n.exchangers, id); excPool[id] = default(PowerExchangerComponent); } }

    void RemoveFromNets(Func<PowerNetwork, List<int>> list, int id)
    {
        for (int i = 1; i < netCursor; i++) if (netPool[i] != null) list(netPool[i]).Remove(id);
    }
}

// ---------------- logistics ----------------
public struct StationStore
{
    public int itemId;
    public int count;
    public int inc;
    public int max;
}

public class StationComponent
{
    public int id;
    public int gid;
    public int entityId;
    public int planetId;
    public bool isStellar;
    public bool isCollector;
    public bool isVeinCollector;
    public int minerId;
    public StationStore[] storage;
    public int idleDroneCount, workDroneCount;
    public int idleShipCount, workShipCount;
    public int warperCount;
    public long energy;
    public string name;

    /// <summary>Clears the station back to an unused component.</summary>
    public void Reset()
    {
        id = 0; gid = 0; entityId = 0; planetId = 0;
        isStellar = false; isCollector = false; isVeinCollector = false; minerId = 0;
        storage = null;
        idleDroneCount = workDroneCount = idleShipCount = workShipCount = warperCount = 0;
        energy = 0; name = null;
    }
}

public struct DispenserStore
{
    public int itemId;
    public int count;
    public int inc;
}

public class DispenserComponent
{
    public int id;
    public int entityId;
    public int storageId;
    public int filter;
    public DispenserStore[] holdupPackage = new DispenserStore[8];
    public int holdupItemCount;
    public int idleCourierCount;
    public int workCourierCount;
    public int tickCount;

    /// <summary>One logistics tick of the dispenser: counts the tick, skips a dispenser whose entity is gone, compacts the held-up package.</summary>
    public void InternalTick(PlanetFactory factory, EntityData[] entityPool, DispenserComponent[] dispenserPool, long time)
    {
        // This stub only counts the tick and compacts the held-up package. The game's dispenser
        // tick also dispatches couriers and moves items, which never happens here.
        tickCount++;
        if (entityPool[entityId].id != entityId) return;
        int n = 0;
        for (int i = 0; i < holdupPackage.Length; i++)
            if (holdupPackage[i].itemId > 0 && holdupPackage[i].count > 0) holdupPackage[n++] = holdupPackage[i];
        for (int i = n; i < holdupPackage.Length; i++) holdupPackage[i] = default(DispenserStore);
        holdupItemCount = n;
    }
}

public class PlanetTransport
{
    public GameData gameData;
    public PlanetData planet;
    public PlanetFactory factory;
    public StationComponent[] stationPool;
    public int stationCursor = 1;
    public DispenserComponent[] dispenserPool;

    public PlanetTransport(GameData gameData, PlanetData planet)
    {
        this.gameData = gameData;
        this.planet = planet;
    }

    public void Init()
    {
        stationPool = new StationComponent[16];
        stationCursor = 1;
        dispenserPool = new DispenserComponent[8];
    }

    public int NewStationComponent(int entityId, bool isStellar, int storeCount)
    {
        if (stationPool == null) Init();
        int id = stationCursor++;
        if (id >= stationPool.Length) Array.Resize(ref stationPool, stationPool.Length * 2);
        stationPool[id] = new StationComponent { id = id, entityId = entityId, isStellar = isStellar, storage = new StationStore[storeCount], planetId = planet != null ? planet.id : 0 };
        return id;
    }

    public void RemoveStationComponent(int id) { if (stationPool != null && id > 0 && id < stationPool.Length) stationPool[id] = null; }
    public void RemoveDispenserComponent(int id) { if (dispenserPool != null && id > 0 && id < dispenserPool.Length) dispenserPool[id] = null; }
}

// ---------------- defense, combat, dark fog ----------------
public struct TurretComponent
{
    public int id;
    public int entityId;
    public int itemId;
    public int itemCount;
    public int itemInc;
}

public struct ModuleFighter
{
    public int itemId;
    public int count;
    public int craftId;
}

public struct ModuleFleet
{
    public int fleetId;
    public int protoId;
    public bool fleetEnabled;
    public ModuleFighter[] fighters;
}

/// <summary>A battle base's combat module: its fleets.</summary>
public class CombatModuleComponent
{
    public ModuleFleet[] moduleFleets = new ModuleFleet[0];
}

public class BattleBaseComponent
{
    public int id;
    public int entityId;
    public int storageId;
    public CombatModuleComponent combatModule;
}

public class DefenseSystem
{
    public PlanetData planet;
    public DataPool<TurretComponent> turrets = new DataPool<TurretComponent>();
    public ObjectPool<BattleBaseComponent> battleBases = new ObjectPool<BattleBaseComponent>();

    public DefenseSystem(PlanetData planet) { this.planet = planet; }

    public int NewTurretComponent(int entityId)
    {
        int id = turrets.Add(new TurretComponent { entityId = entityId });
        turrets.buffer[id].id = id;
        return id;
    }

    public void RemoveTurretComponent(int id) { turrets.Remove(id); }
}

public class CombatGroundSystem
{
    public PlanetData planet;
    public CombatGroundSystem(PlanetData planet) { this.planet = planet; }
}

public class PlanetATField
{
    public PlanetData planet;
    public PlanetATField(PlanetData planet) { this.planet = planet; }
}

public class EnemyDFGroundSystem
{
    public PlanetData planet;
    public bool freed;
    public EnemyDFGroundSystem(PlanetData planet) { this.planet = planet; }
    /// <summary>
    /// This stub only sets the flag. The game's Free releases the ground system's data.
    /// </summary>
    public void Free() { freed = true; }
}

public class DFRelayComponent
{
    public int id;
    public int baseId;
    public int targetAstroId;
    public int searchAstroId;

    /// <summary>Detaches the relay from its ground base.</summary>
    public void LeaveBase() { baseId = 0; }
}

public class EnemyDFHiveSystem
{
    public StarData starData;
    public ObjectPool<DFRelayComponent> relays = new ObjectPool<DFRelayComponent>();
    public int relayNeutralizedCounter;
}

public class SkillSystem
{
    public DataPool<CombatStat> combatStats = new DataPool<CombatStat>();
    public int removedTargetCount;

    public void OnRemovingSkillTarget(int targetId, int astroId, ETargetType targetType) { removedTargetCount++; }
}

// ---------------- construction ----------------
public struct DroneComponent
{
    public int id;
    public int owner;
    public int craftId;
    public int targetObject;
    public int movement;
    public int stage;
}

public class ConstructionSystem
{
    public PlanetData planet;
    public DataPool<DroneComponent> drones = new DataPool<DroneComponent>();
    public DataPool<ConstructStat> constructStats = new DataPool<ConstructStat>();
    /// <summary>How many times the construction tick ran for this factory.</summary>
    public long tickCount;

    public ConstructionSystem(PlanetData planet) { this.planet = planet; }

    public void ResetDroneTargets(ref DroneComponent drone)
    {
        drone.targetObject = 0;
        drone.stage = 0;
    }

    public void RemoveConstructStat(int id) { constructStats.Remove(id); }

    /// <summary>The factory construction tick (drones would fly to prebuilds here).</summary>
    public void GameTick(long time) { tickCount++; }
}

// ---------------- markers, platform, hashes ----------------
public class MarkerComponent
{
    public int id;
    public int entityId;
    public EMarkerVisibility visibility;
    public EMarkerDetailLevel detailLevel;
    public bool dfAttractFog, dfRepelFog;
    public float height;
    public float radius;

    public void SetDFAttractionFlags(bool attract, bool repel) { dfAttractFog = attract; dfRepelFog = repel; }

    public void SetHeight(EntityData[] entityPool, float height) { this.height = height; }

    public void SetRadius(float radius) { this.radius = radius; }
}

public class DigitalSystem
{
    public PlanetData planet;
    public ObjectPool<MarkerComponent> markers = new ObjectPool<MarkerComponent>();

    public DigitalSystem(PlanetData planet) { this.planet = planet; }

    public int NewMarkerComponent(int entityId)
    {
        MarkerComponent m = new MarkerComponent { entityId = entityId };
        m.id = markers.Add(m);
        return m.id;
    }

    public void RemoveMarkerComponent(int id) { markers.Remove(id); }
}

/// <summary>Per-cell reform (foundation) data: type in the high 3 bits, colour in the low 5.</summary>
public class PlatformSystem
{
    public const int CellCount = 4096;
    public PlanetData planet;
    public byte[] reformData;

    public PlatformSystem(PlanetData planet, bool initReformData)
    {
        this.planet = planet;
        if (initReformData) EnsureReformData();
    }

    public void EnsureReformData() { if (reformData == null) reformData = new byte[CellCount]; }

    public int GetReformType(int index) { return reformData[index] >> 5; }

    public int GetReformColor(int index) { return reformData[index] & 31; }

    public void SetReformType(int index, int type) { reformData[index] = (byte)(((type & 7) << 5) | (reformData[index] & 31)); }

    public void SetReformColor(int index, int color) { reformData[index] = (byte)((reformData[index] & 0xE0) | (color & 31)); }

    public void Export(BinaryWriter w)
    {
        w.Write(reformData != null ? reformData.Length : 0);
        if (reformData != null) w.Write(reformData);
    }

    public void Import(BinaryReader r)
    {
        int n = r.ReadInt32();
        reformData = n > 0 ? r.ReadBytes(n) : null;
    }
}

public class HashSystem
{
    public Dictionary<int, int> objects = new Dictionary<int, int>();
    public void Clear() { objects.Clear(); }
}

public class MiniBlockContainer
{
    public HashSet<int> blocks = new HashSet<int>();
    public void RemoveMiniBlock(int id) { blocks.Remove(id); }
}
