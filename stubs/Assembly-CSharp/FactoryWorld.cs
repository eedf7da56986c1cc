// Stand-in for the game's factory frame step and the small world's factory contents (plain replacement, see README).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GameLogic
{
    /// <summary>The factory construction tick the game runs every frame (plug-ins hook it).</summary>
    public void FactoryConstructionSystemGameTick()
    {
        PlanetData planet = GameMain.localPlanet;
        PlanetFactory factory = planet != null ? planet.factory : null;
        if (factory == null || factory.constructionSystem == null) return;
        factory.constructionSystem.GameTick(StandInFrames.factoryFrame);
    }
}

public static partial class StandInFrames
{
    /// <summary>Frames run by the factory part so far.</summary>
    public static long factoryFrame;

    /// <summary>Factory part of the stand-in game's frame (construction tick ...).</summary>
    public static void Factory()
    {
        factoryFrame++;
        PlanetData planet = GameMain.localPlanet;
        if (planet == null || planet.factory == null) return;
        if (planet.factory.powerSystem != null) planet.factory.powerSystem.RefreshNetworks(planet.factory.entityPool, planet.factory.entityCursor);
        if (GameMain.logic == null) GameMain.logic = new GameLogic();
        GameMain.logic.FactoryConstructionSystemGameTick();
    }
}

public static partial class StandInWorld
{
    /// <summary>Model index of vein type t (vein protos use 100 + type).</summary>
    public const int VeinModelBase = 100;

    /// <summary>Point on the sphere of radius r at latitude/longitude in degrees (y is north).</summary>
    public static Vector3 SurfacePoint(float latDeg, float lonDeg, float r)
    {
        float lat = latDeg * Mathf.Deg2Rad, lon = lonDeg * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(lat) * Mathf.Sin(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Cos(lon)) * r;
    }

    /// <summary>Rotation with up along the surface normal at pos, facing along the tangent toward dir (north when dir is zero).</summary>
    public static Quaternion SurfaceRotation(Vector3 pos, Vector3 dir)
    {
        Vector3 up = pos.normalized;
        if (dir.sqrMagnitude < 1e-8f) dir = Vector3.up;
        Vector3 fwd = dir - up * Vector3.Dot(dir, up);
        if (fwd.sqrMagnitude < 1e-8f) fwd = Vector3.Cross(up, Vector3.right);
        return Quaternion.LookRotation(fwd.normalized, up);
    }

    static short ModelIndexOf(int protoId)
    {
        ItemProto item = LDB.items != null ? LDB.items.Select(protoId) : null;
        return (short)(item != null && item.prefabDesc != null ? item.prefabDesc.modelIndex : 0);
    }

    static int Place(PlanetFactory f, int protoId, Vector3 pos, Quaternion rot)
    {
        EntityData e = new EntityData { protoId = (short)protoId, modelIndex = ModelIndexOf(protoId), pos = pos, rot = rot };
        return f.AddEntityDataWithComponents(e, 0);
    }

    static void BuildPrefabTable()
    {
        PrefabDesc[] table = new PrefabDesc[1024];
        if (LDB.items != null && LDB.items.dataArray != null)
            foreach (ItemProto item in LDB.items.dataArray)
                if (item != null && item.prefabDesc != null && item.prefabDesc.modelIndex > 0 && item.prefabDesc.modelIndex < table.Length)
                    table[item.prefabDesc.modelIndex] = item.prefabDesc;
        if (LDB.models != null)
            for (int i = 1; i < table.Length; i++)
            {
                if (table[i] != null) continue;
                ModelProto m = LDB.models.Select(i);
                if (m != null) table[i] = m.prefabDesc;
            }
        PlanetFactory.PrefabDescByModelIndex = table;
    }

    /// <summary>Fills the loaded planet's factory (veins, belts with cargo, sorters, buildings, a prebuild).</summary>
    public static void FillFactory(PlanetFactory factory)
    {
        if (factory == null) return;
        if (factory.entityPool == null) factory.Init(GameMain.data, factory.planet, factory.index);
        BuildPrefabTable();
        float R = factory.planet != null && factory.planet.realRadius > 0f ? factory.planet.realRadius : 200f;
        float ground = R + 0.2f;
        float grid = 2f * Mathf.PI * R / 1000f;
        float degPerGrid = grid / R * Mathf.Rad2Deg;

        // ---- veins: iron (group 1) and copper (group 2), four each ----
        List<int> ironVeins = new List<int>();
        float[][] offsets = { new[] { 0f, 0f }, new[] { 1.5f, 0f }, new[] { 0f, 1.5f }, new[] { 1.5f, 1.5f } };
        for (int k = 0; k < 4; k++)
        {
            ironVeins.Add(factory.AddVeinData(new VeinData
            {
                type = EVeinType.Iron, productId = 1001, amount = 20000, groupIndex = 1, modelIndex = (short)(VeinModelBase + (int)EVeinType.Iron),
                pos = SurfacePoint(12f + offsets[k][0] * degPerGrid, 12f + offsets[k][1] * degPerGrid, R)
            }));
            factory.AddVeinData(new VeinData
            {
                type = EVeinType.Copper, productId = 1002, amount = 15000, groupIndex = 2, modelIndex = (short)(VeinModelBase + (int)EVeinType.Copper),
                pos = SurfacePoint(-8f + offsets[k][0] * degPerGrid, -14f + offsets[k][1] * degPerGrid, R)
            });
        }
        factory.InitVeinHashAddress();
        factory.RecalculateAllVeinGroups();

        // ---- belt line: six MK.I belts heading east along latitude 5, cargo on it ----
        float lat = 5f;
        float dLon = grid / (R * Mathf.Cos(lat * Mathf.Deg2Rad)) * Mathf.Rad2Deg;
        int[] beltEntities = new int[6];
        List<int> beltIds = new List<int>();
        for (int k = 0; k < 6; k++)
        {
            Vector3 p = SurfacePoint(lat, k * dLon, ground);
            Vector3 next = SurfacePoint(lat, (k + 1) * dLon, ground);
            beltEntities[k] = Place(factory, 2001, p, SurfaceRotation(p, next - p));
            beltIds.Add(factory.entityPool[beltEntities[k]].beltId);
        }
        CargoTraffic ct = factory.cargoTraffic;
        for (int k = 0; k < 6; k++)
        {
            int b = beltIds[k];
            ct.AlterBeltConnections(b, k < 5 ? beltIds[k + 1] : 0, k > 0 ? beltIds[k - 1] : 0, 0, 0, false);
            if (k < 5)
            {
                factory.WriteObjectConn(beltEntities[k], 0, true, beltEntities[k + 1], 1);
                factory.WriteObjectConn(beltEntities[k + 1], 1, false, beltEntities[k], 0);
            }
        }
        int pathId = ct.NewCargoPath(beltIds, CargoPath.CargoLength, factory.cargoContainer);
        CargoPath path = ct.pathPool[pathId];
        path.TryInsertItem(0 * CargoPath.CargoLength, 1001, 1, 0);
        path.TryInsertItem(1 * CargoPath.CargoLength, 1001, 4, 0);
        path.TryInsertItem(2 * CargoPath.CargoLength, 1001, 2, 0);
        path.TryInsertItem(3 * CargoPath.CargoLength, 1002, 1, 0);
        path.TryInsertItem(4 * CargoPath.CargoLength, 1101, 3, 6);

        // ---- buildings ----
        Vector3 north = Vector3.up;
        Vector3 storagePos = SurfacePoint(lat + 2.5f * degPerGrid, 5 * dLon, ground);
        int storageE = Place(factory, 2101, storagePos, SurfaceRotation(storagePos, north));
        int storageId = factory.entityPool[storageE].storageId;
        if (storageId > 0)
        {
            int remainInc;
            factory.factoryStorage.storagePool[storageId].AddItem(1101, 20, 0, out remainInc);
            factory.factoryStorage.storagePool[storageId].AddItem(1001, 35, 0, out remainInc);
        }

        Vector3 smelterPos = SurfacePoint(lat - 2.5f * degPerGrid, 0f, ground);
        int smelterE = Place(factory, 2302, smelterPos, SurfaceRotation(smelterPos, north));
        int asmId = factory.entityPool[smelterE].assemblerId;
        if (asmId > 0)
        {
            ref AssemblerComponent asm = ref factory.factorySystem.assemblerPool[asmId];
            asm.recipeId = 1;
            asm.recipeExecuteData = new RecipeExecuteData(new[] { 1001 }, new[] { 1 }, new[] { 1101 }, new[] { 1 }, 60);
            asm.served = new[] { 3 };
            asm.incServed = new[] { 0 };
            asm.needs = new[] { 0 };
            asm.produced = new[] { 2 };
        }

        // sorter A: belt 4 -> storage; sorter B: smelter -> belt 0, holding an iron ingot
        Vector3 sAPos = SurfacePoint(lat + 1.2f * degPerGrid, 4.5f * dLon, ground);
        int sorterA = Place(factory, 2011, sAPos, SurfaceRotation(sAPos, storagePos - sAPos));
        Vector3 sBPos = SurfacePoint(lat - 1.2f * degPerGrid, 0f, ground);
        int sorterB = Place(factory, 2011, sBPos, SurfaceRotation(sBPos, factory.entityPool[beltEntities[0]].pos - sBPos));
        int insA = factory.entityPool[sorterA].inserterId, insB = factory.entityPool[sorterB].inserterId;
        if (insA > 0)
        {
            ref InserterComponent a = ref factory.factorySystem.inserterPool[insA];
            a.pickTarget = beltEntities[4]; a.insertTarget = storageE;
            factory.WriteObjectConn(sorterA, 0, true, storageE, 0);
            factory.WriteObjectConn(sorterA, 1, false, beltEntities[4], 2);
        }
        if (insB > 0)
        {
            ref InserterComponent b = ref factory.factorySystem.inserterPool[insB];
            b.pickTarget = smelterE; b.insertTarget = beltEntities[0];
            b.itemId = 1101; b.itemCount = 1; b.itemInc = 0; b.stackCount = 1;
            factory.WriteObjectConn(sorterB, 0, true, beltEntities[0], 2);
            factory.WriteObjectConn(sorterB, 1, false, smelterE, 0);
        }

        // mining machine on the iron veins
        Vector3 ironCenter = factory.veinGroups.Length > 1 ? factory.veinGroups[1].pos * ground : SurfacePoint(12f, 12f, ground);
        PrebuildData minerPb = new PrebuildData();
        minerPb.InitParametersArray(ironVeins.Count);
        for (int k = 0; k < ironVeins.Count; k++) minerPb.parameters[k] = ironVeins[k];
        minerPb.protoId = 2301;
        minerPb.modelIndex = ModelIndexOf(2301);
        minerPb.pos = minerPb.pos2 = ironCenter;
        minerPb.rot = minerPb.rot2 = SurfaceRotation(ironCenter, north);
        int minerPre = factory.AddPrebuildDataWithComponents(minerPb);
        factory.BuildFinally(null, minerPre, false, false);

        // logistics station with some stock
        Vector3 stationPos = SurfacePoint(lat + 8f * degPerGrid, 10f * dLon, ground);
        int stationE = Place(factory, 2103, stationPos, SurfaceRotation(stationPos, north));
        int stId = factory.entityPool[stationE].stationId;
        if (stId > 0)
        {
            StationComponent st = factory.transport.stationPool[stId];
            st.storage[0] = new StationStore { itemId = 1001, count = 100, max = 5000 };
            st.storage[1] = new StationStore { itemId = 1002, count = 50, max = 5000 };
            st.idleDroneCount = 10;
        }

        // power: a tesla tower, a satellite substation and a wind turbine
        Vector3 teslaPos = SurfacePoint(lat - 4f * degPerGrid, 3f * dLon, ground);
        Place(factory, 2201, teslaPos, SurfaceRotation(teslaPos, north));
        Vector3 subPos = SurfacePoint(lat - 10f * degPerGrid, 8f * dLon, ground);
        Place(factory, 2212, subPos, SurfaceRotation(subPos, north));
        Vector3 windPos = SurfacePoint(lat - 10f * degPerGrid, 2f * dLon, ground);
        Place(factory, 2203, windPos, SurfaceRotation(windPos, north));
        factory.powerSystem.RefreshNetworks(factory.entityPool, factory.entityCursor);

        // ---- one prebuild: an unpaid tesla tower ----
        Vector3 prePos = SurfacePoint(lat - 4f * degPerGrid, 9f * dLon, ground);
        PrebuildData pre = new PrebuildData();
        pre.protoId = 2201;
        pre.modelIndex = ModelIndexOf(2201);
        pre.pos = pre.pos2 = prePos;
        pre.rot = pre.rot2 = SurfaceRotation(prePos, north);
        pre.itemRequired = 1;
        factory.AddPrebuildDataWithComponents(pre);
    }
}
