// Stand-in for the game's proto database (LDB) and proto types (plain replacement, see README).
using System.Collections.Generic;
using UnityEngine;

/// <summary>Base of every proto: id, key name (Name) and shown name (name = Name.Translate()).</summary>
public class Proto
{
    public int ID;
    public string Name;
    public string name;
}

/// <summary>A proto table: dataArray in load order, Select(id) by id (null when absent).</summary>
public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];
    private readonly Dictionary<int, int> dataIndices = new Dictionary<int, int>();

    public int Length { get { return dataArray.Length; } }

    public T Select(int id)
    {
        int idx;
        return dataIndices.TryGetValue(id, out idx) ? dataArray[idx] : null;
    }

    /// <summary>Adds (or replaces) a proto.</summary>
    public void Add(T proto)
    {
        int idx;
        if (dataIndices.TryGetValue(proto.ID, out idx)) { dataArray[idx] = proto; return; }
        T[] arr = new T[dataArray.Length + 1];
        System.Array.Copy(dataArray, arr, dataArray.Length);
        arr[dataArray.Length] = proto;
        dataIndices[proto.ID] = dataArray.Length;
        dataArray = arr;
    }
}

public class ItemProtoSet : ProtoSet<ItemProto> { }
public class ModelProtoSet : ProtoSet<ModelProto> { }
public class TechProtoSet : ProtoSet<TechProto> { }
public class VeinProtoSet : ProtoSet<VeinProto> { }
public class RecipeProtoSet : ProtoSet<RecipeProto> { }

/// <summary>The proto database.</summary>
public static class LDB
{
    public static ItemProtoSet items = new ItemProtoSet();
    public static ModelProtoSet models = new ModelProtoSet();
    public static TechProtoSet techs = new TechProtoSet();
    public static VeinProtoSet veins = new VeinProtoSet();
    public static RecipeProtoSet recipes = new RecipeProtoSet();
}

public class ItemProto : Proto
{
    public int Type;
    public int ModelIndex;
    public bool isRaw;
    public bool CanBuild;
    public long HeatValue;
    public int HpMax = 1;
    public int MiningFrom;
    public string Description = "";
    public Sprite iconSprite;
    public PrefabDesc prefabDesc;
    /// <summary>Main recipe producing the item (null for raw items).</summary>
    public RecipeProto maincraft;
    /// <summary>Tech that unlocks the item (null when unlocked from the start or by recipe).</summary>
    public TechProto preTech;
    public List<RecipeProto> recipes = new List<RecipeProto>();
}

public class ModelProto : Proto
{
    public int HpMax = 1;
    public Sprite iconSprite;
    public PrefabDesc prefabDesc;
}

public class VeinProto : Proto
{
    public int MiningItem;
    public int ModelIndex;
    public int MinerBaseModelIndex;
}

public class RecipeProto : Proto
{
    public int[] Items = new int[0];
    public int[] ItemCounts = new int[0];
    public int[] Results = new int[0];
    public int[] ResultCounts = new int[0];
    public TechProto preTech;
}

public class TechProto : Proto
{
    public bool IsHiddenTech;
    public bool IsObsolete;
    public int Level = 1;
    public int MaxLevel = 1;
    public long HashNeeded = 3600;
    /// <summary>Explicit prerequisites (all must be unlocked).</summary>
    public int[] PreTechs = new int[0];
    /// <summary>Implicit prerequisites (all must be unlocked).</summary>
    public int[] PreTechsImplicit = new int[0];
    /// <summary>True when one explicit prerequisite is enough.</summary>
    public bool PreTechsMax;
    /// <summary>Research cost items and their points per hash (parallel arrays).</summary>
    public int[] Items = new int[0];
    public int[] ItemPoints = new int[0];
    public int[] UnlockRecipes = new int[0];
}

/// <summary>Model prefab description: the building's kind flags, geometry and power figures.</summary>
public class PrefabDesc
{
    public int modelIndex;
    public bool isBelt;
    public int beltSpeed;
    public bool isInserter;
    public int inserterGrade;
    public bool isStorage;
    public int storageCol;
    public int storageRow;
    public bool isTank;
    public bool isStation;
    public bool isStellarStation;
    public bool isCollectStation;
    public bool isVeinCollector;
    public bool veinMiner;
    public EMinerType minerType;
    public int minerPeriod;
    public bool isAssembler;
    public bool isLab;
    public bool isPowerNode;
    public bool isPowerGen;
    public bool isPowerConsumer;
    public bool isAccumulator;
    public bool isPowerExchanger;
    public float powerCoverRadius;
    public float powerConnectDistance;
    public long genEnergyPerTick;
    public long workEnergyPerTick;
    public bool gammaRayReceiver;
    public bool isEjector;
    public float ejectorPivotY;
    public float ejectorMuzzleY;
    public bool isTurret;
    public bool isBeacon;
    public bool hasBuildCollider;
    public ColliderData buildCollider;
    public ColliderData[] buildColliders = new ColliderData[0];
    public ColliderData[] colliders = new ColliderData[0];
    public Vector3[] landPoints = new Vector3[0];
    public float landOffset;
    public Pose[] slotPoses = new Pose[0];
    public Pose[] insertPoses = new Pose[0];
    public float roughRadius;
    public float roughWidth;
    public float roughHeight;
    public Vector3 selectCenter;
    public Vector3 selectSize;
    public Mesh mesh;
    public Mesh[] meshes;
}
