// Stand-in for the game's proto data: the items, models, veins, recipes and techs the plug-ins name (plain replacement, see README).
using System.Collections.Generic;
using UnityEngine;

/// <summary>Fills LDB with the stand-in world's protos (ids as the plug-ins name them).</summary>
public static class StandInProtos
{
    public const float Grid = 1.2566371f;   // one grid cell on a radius-200 planet (2*pi*200/1000)

    public static void Load()
    {
        LDB.items = new ItemProtoSet();
        LDB.models = new ModelProtoSet();
        LDB.techs = new TechProtoSet();
        LDB.veins = new VeinProtoSet();
        LDB.recipes = new RecipeProtoSet();

        // ---- raw and intermediate items ----
        Raw(1000, "Water"); Raw(1001, "Iron ore"); Raw(1002, "Copper ore"); Raw(1003, "Silicon ore");
        Raw(1004, "Titanium ore"); Raw(1005, "Stone"); Raw(1006, "Coal"); Raw(1007, "Crude oil");
        Raw(1011, "Fire ice"); Raw(1012, "Kimberlite ore"); Raw(1013, "Fractal silicon"); Raw(1014, "Grating crystal");
        Raw(1015, "Stalagmite crystal"); Raw(1016, "Unipolar magnet");
        Item(1101, "Iron ingot"); Item(1104, "Copper ingot"); Item(1105, "High-purity silicon");
        Item(1106, "Titanium ingot"); Item(1108, "Stone brick"); Item(1109, "Energetic graphite");
        Item(1114, "Refined oil"); Item(1120, "Hydrogen"); Item(1201, "Gear"); Item(1202, "Magnetic coil");
        Item(1301, "Circuit board"); Item(1303, "Processor");
        Item(1208, "Critical photon"); Item(1121, "Deuterium");
        Item(6001, "Electromagnetic matrix"); Item(6002, "Energy matrix"); Item(6003, "Structure matrix");
        Item(6004, "Information matrix"); Item(6005, "Gravity matrix"); Item(6006, "Universe matrix");
        Item(5201, "Dark fog matrix"); Item(5001, "Dark fog core element");

        // ---- buildings (item id, model index) ----
        PrefabDesc d;
        for (int i = 0; i < 3; i++)
        {
            d = Building(2001 + i, 35 + i, i == 0 ? "Conveyor belt MK.I" : i == 1 ? "Conveyor belt MK.II" : "Conveyor belt MK.III", 0.6f, 0.6f);
            d.isBelt = true; d.beltSpeed = i == 0 ? 1 : i == 1 ? 2 : 5;
            d.colliders = new ColliderData[] { Box(new Vector3(0f, 0.15f, 0f), new Vector3(0.45f, 0.15f, 0.45f)) };
            d.buildColliders = d.colliders; d.buildCollider = d.colliders[0]; d.hasBuildCollider = true;
        }
        for (int i = 0; i < 4; i++)
        {
            d = Building(2011 + i, 41 + i, i == 0 ? "Sorter MK.I" : i == 1 ? "Sorter MK.II" : i == 2 ? "Sorter MK.III" : "Pile sorter", 0.5f, 0.5f);
            d.isInserter = true; d.inserterGrade = i + 1;
            d.colliders = new ColliderData[] { Box(new Vector3(0f, 0.3f, 0f), new Vector3(0.15f, 0.3f, 0.5f)) };
            d.buildColliders = d.colliders; d.buildCollider = d.colliders[0]; d.hasBuildCollider = true;
        }
        d = Building(2101, 51, "Storage MK.I", 1.5f, 1.5f); d.isStorage = true; d.storageCol = 10; d.storageRow = 3; SlotsAround(d, 1.5f);
        d = Building(2102, 52, "Storage MK.II", 1.5f, 2.5f); d.isStorage = true; d.storageCol = 10; d.storageRow = 6; SlotsAround(d, 1.5f);
        d = Building(2103, 49, "Planetary logistics station", 5.5f, 6f); d.isStation = true; SlotsAround(d, 5.5f);
        d.workEnergyPerTick = 1000000;
        d = Building(2104, 50, "Interstellar logistics station", 5.5f, 8f); d.isStation = true; d.isStellarStation = true; SlotsAround(d, 5.5f);
        d.workEnergyPerTick = 2000000;
        d = Building(2105, 117, "Orbital collector", 5.5f, 8f); d.isStation = true; d.isStellarStation = true; d.isCollectStation = true;
        d = Building(2201, 44, "Tesla tower", 0.6f, 4f); d.isPowerNode = true; d.powerCoverRadius = 10.5f; d.powerConnectDistance = 12.5f;
        d = Building(2202, 71, "Wireless power tower", 0.8f, 5f); d.isPowerNode = true; d.powerCoverRadius = 4.5f; d.powerConnectDistance = 15.5f;
        d = Building(2212, 68, "Satellite substation", 3.5f, 10f); d.isPowerNode = true; d.powerCoverRadius = 40.5f; d.powerConnectDistance = 42.5f;
        d = Building(2203, 53, "Wind turbine", 1.2f, 8f); d.isPowerNode = true; d.isPowerGen = true; d.powerCoverRadius = 14.5f; d.powerConnectDistance = 16.5f; d.genEnergyPerTick = 5000;
        d = Building(2208, 73, "Ray receiver", 3.5f, 9f); d.isPowerGen = true; d.gammaRayReceiver = true; d.powerConnectDistance = 5.5f; d.genEnergyPerTick = 250000;
        d = Building(2311, 72, "EM-Rail ejector", 2.5f, 6f); d.isEjector = true; d.ejectorPivotY = 4.5f; d.ejectorMuzzleY = 2.5f; d.workEnergyPerTick = 33333;
        d = Building(2301, 57, "Mining machine", 2f, 3f); d.veinMiner = true; d.minerType = EMinerType.Vein; d.minerPeriod = 600000; d.workEnergyPerTick = 7000; SlotsAround(d, 2f);
        d = Building(2316, 256, "Advanced mining machine", 3.6f, 5f); d.veinMiner = true; d.isVeinCollector = true; d.isStation = true; d.minerType = EMinerType.Vein; d.minerPeriod = 300000; d.workEnergyPerTick = 28000; SlotsAround(d, 3.6f);
        d = Building(2302, 62, "Arc smelter", 1.6f, 3f); d.isAssembler = true; d.workEnergyPerTick = 6000; SlotsAround(d, 1.6f);
        d = Building(2303, 65, "Assembling machine MK.I", 1.6f, 3f); d.isAssembler = true; d.workEnergyPerTick = 4500; SlotsAround(d, 1.6f);
        d = Building(2309, 64, "Chemical plant", 2.4f, 4f); d.isAssembler = true; d.workEnergyPerTick = 12000; SlotsAround(d, 2.4f);
        d = Building(2310, 69, "Miniature particle collider", 2.4f, 6f); d.isAssembler = true; d.workEnergyPerTick = 200000; SlotsAround(d, 2.4f);
        d = Building(2317, 376, "Quantum chemical plant", 2.4f, 6f); d.isAssembler = true; d.workEnergyPerTick = 30000; SlotsAround(d, 2.4f);
        d = Building(2901, 70, "Matrix lab", 1.6f, 3.5f); d.isLab = true; d.workEnergyPerTick = 8000; SlotsAround(d, 1.6f);
        d = Building(2401, 402, "Beacon", 1f, 6f); d.isBeacon = true;
        d = Building(3002, 407, "Laser turret", 1.2f, 3f); d.isTurret = true; d.workEnergyPerTick = 10000;

        // ---- dark-fog unit models (kill statistics) ----
        Model(501, "Dark fog raider", 300, null);
        Model(502, "Dark fog ranger", 600, null);
        Model(503, "Dark fog relay station", 50000, null);

        // ---- veins (EVeinType values) ----
        string[] veinNames = { null, "Iron vein", "Copper vein", "Silicon vein", "Titanium vein", "Stone vein", "Coal vein",
            "Oil seep", "Fire ice vein", "Kimberlite vein", "Fractal silicon vein", "Grating crystal vein",
            "Stalagmite crystal vein", "Unipolar magnet vein" };
        int[] veinItems = { 0, 1001, 1002, 1003, 1004, 1005, 1006, 1007, 1011, 1012, 1013, 1014, 1015, 1016 };
        for (int v = 1; v < veinNames.Length; v++)
        {
            VeinProto vp = new VeinProto { ID = v, Name = veinNames[v], MiningItem = veinItems[v], ModelIndex = 100 + v, MinerBaseModelIndex = 57 };
            vp.name = vp.Name.Translate();
            LDB.veins.Add(vp);
            ItemProto ore = LDB.items.Select(veinItems[v]);
            if (ore != null) ore.MiningFrom = v;
        }

        // ---- recipes ----
        Recipe(1, 1101, new[] { 1001 }); Recipe(2, 1104, new[] { 1002 }); Recipe(3, 1108, new[] { 1005 });
        Recipe(4, 1202, new[] { 1101, 1104 }); Recipe(5, 1201, new[] { 1101 }); Recipe(6, 1301, new[] { 1101, 1104 });
        Recipe(7, 1105, new[] { 1003 }); Recipe(8, 1106, new[] { 1004 }); Recipe(9, 6001, new[] { 1202, 1301 });
        Recipe(10, 1109, new[] { 1006 }); Recipe(11, 1120, new[] { 1007 }); Recipe(12, 6002, new[] { 1109, 1120 });
        Recipe(13, 1303, new[] { 1301, 1105 }); Recipe(14, 6003, new[] { 1108, 1106 }); Recipe(15, 6004, new[] { 1303, 1106 });
        Recipe(16, 6005, new[] { 1303, 1208 }); Recipe(17, 6006, new[] { 6001, 6002, 6003, 6004, 6005 });
        Recipe(20, 2001, new[] { 1101, 1201 }); Recipe(21, 2002, new[] { 2001, 1202 }); Recipe(22, 2003, new[] { 2002, 1106 });
        Recipe(23, 2011, new[] { 1101, 1301 }); Recipe(24, 2012, new[] { 2011, 1202 }); Recipe(25, 2013, new[] { 2012, 1303 });
        Recipe(26, 2014, new[] { 2013, 1303 }); Recipe(27, 2101, new[] { 1101, 1108 }); Recipe(28, 2102, new[] { 2101, 1106 });
        Recipe(29, 2103, new[] { 1101, 1303 }); Recipe(30, 2104, new[] { 2103, 1106 }); Recipe(31, 2201, new[] { 1101, 1202 });
        Recipe(32, 2202, new[] { 2201, 1303 }); Recipe(33, 2212, new[] { 2202, 1106 }); Recipe(34, 2301, new[] { 1101, 1301 });
        Recipe(35, 2316, new[] { 2301, 1106, 1303 }); Recipe(36, 2203, new[] { 1101, 1201, 1202 }); Recipe(37, 2302, new[] { 1101, 1108 });
        Recipe(38, 2303, new[] { 1101, 1201, 1301 }); Recipe(39, 2901, new[] { 1101, 1301 }); Recipe(40, 2311, new[] { 1106, 1303 });
        Recipe(41, 2208, new[] { 1106, 1303 }); Recipe(42, 2309, new[] { 1106, 1301 }); Recipe(43, 2401, new[] { 1101, 1303 });
        Recipe(44, 3002, new[] { 1106, 1303 });

        // ---- techs (id, name, prerequisites, research items, recipes unlocked) ----
        Tech(1001, "Electromagnetism", new int[0], new[] { 1001, 1002 }, new[] { 20, 23, 31, 34, 36 });
        Tech(1002, "Electromagnetic matrix", new[] { 1001 }, new[] { 1202, 1301 }, new[] { 9, 39 });
        Tech(1101, "Basic logistics system", new[] { 1002 }, new[] { 6001 }, new[] { 27 });
        Tech(1102, "Automatic metallurgy", new[] { 1002 }, new[] { 6001 }, new[] { 1, 2, 3, 37 });
        Tech(1103, "Improved logistics system", new[] { 1101 }, new[] { 6001, 6002 }, new[] { 21, 24 });
        Tech(1120, "Fluid storage encapsulation", new[] { 1102 }, new[] { 6001 }, new int[0]);
        Tech(1201, "Basic assembling processes", new[] { 1002 }, new[] { 6001 }, new[] { 38, 5, 4, 6 });
        Tech(1401, "Smelting purification", new[] { 1102 }, new[] { 6001 }, new[] { 7, 8 });
        Tech(1402, "Energy matrix", new[] { 1401 }, new[] { 6001 }, new[] { 10, 11, 12 });
        Tech(1411, "Thermal power", new[] { 1402 }, new[] { 6001, 6002 }, new int[0]);
        Tech(1414, "Photon frequency conversion", new[] { 1402 }, new[] { 6001, 6002, 6003 }, new[] { 41 });
        Tech(1601, "Planetary logistics system", new[] { 1103 }, new[] { 6001, 6002 }, new[] { 29 });
        Tech(1604, "Interstellar logistics system", new[] { 1601 }, new[] { 6001, 6002, 6003 }, new[] { 30, 22, 25 });
        Tech(1701, "Structure matrix", new[] { 1402 }, new[] { 6001, 6002 }, new[] { 13, 14 });
        Tech(1702, "Information matrix", new[] { 1701 }, new[] { 6001, 6002, 6003 }, new[] { 15 });
        Tech(1703, "Gravity matrix", new[] { 1702 }, new[] { 6001, 6002, 6003, 6004 }, new[] { 16 });
        Tech(1704, "Universe matrix", new[] { 1703 }, new[] { 6001, 6002, 6003, 6004, 6005 }, new[] { 17 });
        Tech(1503, "Ray receiver", new[] { 1414 }, new[] { 6001, 6002, 6003 }, new[] { 40 });
        Tech(1523, "Dyson sphere stress system", new[] { 1503 }, new[] { 6001, 6002, 6003, 6004, 6005 }, new int[0]).MaxLevel = 6;
        Tech(1801, "Advanced mining", new[] { 1604 }, new[] { 6001, 6002, 6003, 6004 }, new[] { 35 });
        Tech(1802, "Satellite power distribution", new[] { 1604 }, new[] { 6001, 6002, 6003 }, new[] { 32, 33 });
        Tech(1902, "Miniature particle collider", new[] { 1702 }, new[] { 6001, 6002, 6003, 6004 }, new[] { 42 });
        Tech(2101, "Mecha core", new[] { 1001 }, new[] { 1101 }, new int[0]);
        Tech(2102, "Mecha core 2", new[] { 2101 }, new[] { 6001, 6002 }, new int[0]).MaxLevel = 3;
        Tech(2701, "Research speed", new[] { 1002 }, new[] { 6001 }, new int[0]).MaxLevel = 3;
        Tech(2703, "Research speed 2", new[] { 2701 }, new[] { 6001, 6002 }, new int[0]);
        Tech(5001, "Dark fog signal", new[] { 1002 }, new[] { 5201 }, new[] { 43, 44 });
        Tech(1999, "Hidden test tech", new int[0], new[] { 6001 }, new int[0]).IsHiddenTech = true;

        // Item preTech: the first tech whose recipe produces the item.
        foreach (TechProto t in LDB.techs.dataArray)
            foreach (int rid in t.UnlockRecipes)
            {
                RecipeProto r = LDB.recipes.Select(rid);
                if (r == null) continue;
                if (r.preTech == null) r.preTech = t;
                foreach (int res in r.Results)
                {
                    ItemProto it = LDB.items.Select(res);
                    if (it != null && it.preTech == null) it.preTech = t;
                }
            }
    }

    /// <summary>A box collider (centre and half extents in the building's frame).</summary>
    public static ColliderData Box(Vector3 pos, Vector3 ext)
    {
        ColliderData c = default(ColliderData);
        c.pos = pos;
        c.ext = ext;
        c.q = Quaternion.identity;
        c.shape = EColliderShape.Box;
        c.idType = 1;
        return c;
    }

    private static ItemProto Item(int id, string name)
    {
        ItemProto it = new ItemProto { ID = id, Name = name, Type = id >= 6000 ? 5 : 2 };
        it.name = name.Translate();
        LDB.items.Add(it);
        return it;
    }

    private static void Raw(int id, string name)
    {
        ItemProto it = Item(id, name);
        it.isRaw = true;
        it.Type = 1;
    }

    private static void Model(int id, string name, int hp, PrefabDesc desc)
    {
        ModelProto m = new ModelProto { ID = id, Name = name, HpMax = hp, prefabDesc = desc };
        m.name = name.Translate();
        LDB.models.Add(m);
    }

    /// <summary>Item + model with a prefab: footprint half width w, height h.</summary>
    private static PrefabDesc Building(int itemId, int modelIndex, string name, float w, float h)
    {
        PrefabDesc d = new PrefabDesc { modelIndex = modelIndex };
        d.roughRadius = w * 1.4142f; d.roughWidth = w * 2f; d.roughHeight = h;
        d.selectCenter = new Vector3(0f, h * 0.5f, 0f);
        d.selectSize = new Vector3(w * 2f, h, w * 2f);
        d.colliders = new ColliderData[] { Box(new Vector3(0f, h * 0.5f, 0f), new Vector3(w, h * 0.5f, w)) };
        d.buildColliders = new ColliderData[] { Box(new Vector3(0f, h * 0.5f, 0f), new Vector3(w * 0.95f, h * 0.5f, w * 0.95f)) };
        d.buildCollider = d.buildColliders[0];
        d.hasBuildCollider = true;
        d.landPoints = new Vector3[] { new Vector3(-w, 0f, -w), new Vector3(w, 0f, -w), new Vector3(-w, 0f, w), new Vector3(w, 0f, w) };
        d.landOffset = 0f;
        // Every building made here, including generators such as the wind turbine and ray
        // receiver, is marked as a power consumer; in the game, generators are not consumers, so
        // code that sorts buildings by this flag sees them differently in this stub.
        d.isPowerConsumer = true;
        ItemProto it = Item(itemId, name);
        it.ModelIndex = modelIndex;
        it.CanBuild = true;
        it.Type = 6;
        it.prefabDesc = d;
        it.HpMax = 1000;
        Model(modelIndex, name, 1000, d);
        return d;
    }

    /// <summary>Four sorter slots on the sides (north, east, south, west), facing outward, and insert poses.</summary>
    private static void SlotsAround(PrefabDesc d, float w)
    {
        Vector3[] dirs = { Vector3.forward, Vector3.right, Vector3.back, Vector3.left };
        d.slotPoses = new Pose[4];
        d.insertPoses = new Pose[4];
        for (int i = 0; i < 4; i++)
        {
            Quaternion q = Quaternion.LookRotation(dirs[i], Vector3.up);
            d.slotPoses[i] = new Pose(dirs[i] * w + Vector3.up * 0.5f, q);
            d.insertPoses[i] = new Pose(dirs[i] * (w - 0.3f) + Vector3.up * 0.5f, q);
        }
    }

    private static void Recipe(int id, int result, int[] items)
    {
        ItemProto res = LDB.items.Select(result);
        RecipeProto r = new RecipeProto { ID = id, Name = res != null ? res.Name : "Recipe " + id };
        r.name = r.Name.Translate();
        r.Items = items;
        r.ItemCounts = new int[items.Length];
        // Every input and output count is fixed at 1 here, unlike the game's own recipes, many of
        // which take or make several units, so any rate or ratio worked out from these protos will
        // not match the game's.
        for (int i = 0; i < items.Length; i++) r.ItemCounts[i] = 1;
        r.Results = new[] { result };
        r.ResultCounts = new[] { 1 };
        LDB.recipes.Add(r);
        if (res != null)
        {
            res.recipes.Add(r);
            if (res.maincraft == null) res.maincraft = r;
        }
    }

    private static TechProto Tech(int id, string name, int[] pre, int[] items, int[] recipes)
    {
        TechProto t = new TechProto { ID = id, Name = name, PreTechs = pre, Items = items, UnlockRecipes = recipes };
        t.name = name.Translate();
        t.ItemPoints = new int[items.Length];
        for (int i = 0; i < items.Length; i++) t.ItemPoints[i] = 10;
        LDB.techs.Add(t);
        return t;
    }
}
