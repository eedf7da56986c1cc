/*
 * Computes target directions on the planet sphere for one ranch layout centred under the player,
 * then places each item as a prebuild. BuildAll fills parallel lists of unit directions and item
 * ids: an optional centre beacon, a pylon three grids out plus a relay chain toward the ring,
 * forty evenly spaced turrets, and a pylon between every second pair of turrets. It drops spots
 * already near an existing entity or prebuild, places the rest in a batch-build block, and
 * configures the beacon's marker if the beacon was built. Place either consumes a carried item and
 * completes the build or leaves a prebuild that still requires the item.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DSPBlueprintOffset
{
    /// <summary>圈养阵摆放：有料实建，缺料留虚影。</summary>
    internal static class AutoFogPenRanchBuilder
    {
        internal const int ItemBeacon = 2401;
        internal const int ItemPylon = 2201;
        internal const int ItemLaser = 3002;

        /// <summary>
        /// Unit direction and proto id of an existing entity or prebuild; only the direction is
        /// used in the occupancy test.
        /// </summary>
        private struct Ent
        {
            public Vector3 dir;
            public int protoId;
        }

        internal static bool BuildAll(GameData game)
        {
            Player player = GameMain.mainPlayer;
            PlanetFactory factory = player != null ? player.factory : null;
            PlanetData planet = game != null ? game.localPlanet : null;
            // A missing factory, planet or grid returns true, which the caller counts as success,
            // so these states never approach its failure limit.
            if (factory == null || planet == null || planet.data == null || factory.planet == null
                || factory.planet.aux.mainGrid == null)
                return true;

            Vector3 playerPos = player.position;
            // A position at or very near the planet centre has no usable up direction.
            if (playerPos == Vector3.zero || playerPos.sqrMagnitude < 1f)
                return true;

            Vector3 up = playerPos.normalized;
            float radius = planet.realRadius;
            if (radius <= 0f)
                return false;

            // Terrain height directly under the player becomes the floor for every item's height
            // in Place.
            float minHeight = planet.data.QueryModifiedHeight(up);
            // Builds a tangent frame at up. World up serves as the reference except near the
            // poles, where world right replaces it because crossing with a nearly parallel up
            // would almost vanish.
            Vector3 east = Vector3.Cross(Mathf.Abs(up.y) < 0.9f ? Vector3.up : Vector3.right, up).normalized;
            Vector3 north = Vector3.Cross(up, east).normalized;
            // Local cell length in metres; values outside 0.1 to 10 are replaced by 1.257, the
            // cell size the ring-radius setting describes.
            float grid = factory.planet.aux.mainGrid.CalcLocalGridSize(playerPos, east);
            if (grid <= 0.1f || grid > 10f)
                grid = 1.257f;

            int ringGrids = AutoFogPenFeature.RingRadius();
            List<Vector3> dirs = new List<Vector3>();
            List<int> items = new List<int>();

            // 圆心信标
            if (AutoFogPenFeature.CfgBeacon.Value)
            {
                dirs.Add(up);
                items.Add(ItemBeacon);
            }

            // 信标旁感应塔 + 向东直线接力到环
            if (AutoFogPenFeature.CfgPylon.Value)
            {
                // Arc with azimuth 0 and the relay walk below both rotate about east, so the near
                // pylon, the chain and the azimuth-0 turret lie along one line.
                dirs.Add(Arc(up, east, 0f, 3f * grid, radius));
                items.Add(ItemPylon);

                Vector3 cur = up;
                float walked = 0f;
                float ringMeters = ringGrids * grid;
                while (true)
                {
                    Vector3 axis = Vector3.ProjectOnPlane(east, cur).normalized;
                    if (axis.sqrMagnitude < 1e-6f)
                        break;
                    // Each relay step is ten local cells, re-measured at the current point because
                    // the cell size varies across the sphere.
                    float step = factory.planet.aux.mainGrid.CalcLocalGridSize(cur * radius, Vector3.Cross(axis, cur).normalized);
                    if (step <= 0.1f || step > 10f)
                        step = grid;
                    // Rotating about the tangent axis by 10·step/radius radians moves cur that
                    // many metres across the surface; step 1.257 on radius 200 gives about 3.6
                    // degrees.
                    cur = Quaternion.AngleAxis(10f * step / radius * Mathf.Rad2Deg, axis) * cur;
                    cur = cur.normalized;
                    walked += 10f * step;
                    // Ends the chain once the next point would come within two grids of the ring.
                    // Example: a ring of 46 × 1.257 = 57.8 m gives a limit of 55.3 m; steps of
                    // 12.57 m add points at 12.6, 25.1, 37.7 and 50.3 m, and 62.9 m ends it.
                    if (walked > ringMeters - 2f * grid)
                        break;
                    dirs.Add(cur);
                    items.Add(ItemPylon);
                }
            }

            int laserCount = 40;
            if (AutoFogPenFeature.CfgLasers.Value)
            {
                for (int i = 0; i < laserCount; i++)
                {
                    // Azimuths are 9 degrees apart, all at the ring radius.
                    float az = i * 360f / laserCount;
                    dirs.Add(Arc(up, east, az, ringGrids * grid, radius));
                    items.Add(ItemLaser);
                }
            }

            // 环上补电：每两台激光塔之间一座感应塔
            if (AutoFogPenFeature.CfgPylon.Value)
            {
                int every = 2;
                float halfStep = 360f / laserCount * 0.5f;
                for (int i = 0; i < laserCount / every; i++)
                {
                    // Gives twenty pylons at 4.5, 22.5, 40.5 degrees and so on, each halfway
                    // between turrets 2k and 2k+1.
                    float az = i * 360f / laserCount * every + halfStep;
                    dirs.Add(Arc(up, east, az, ringGrids * grid, radius));
                    items.Add(ItemPylon);
                }
            }

            List<Ent> existing = CollectEntityDirs(factory);
            List<int> todo = new List<int>();
            // Arc length between neighbouring turrets: about 9.1 m for 46 grids of 1.257 m.
            float laserSpacing = 2f * Mathf.PI * ringGrids * grid / laserCount;
            // Keeping the pylon radius under half the turret gap stops an existing turret from
            // marking the midway pylon occupied. At 46 grids this is min(2.5, 4.44) = 2.5, and at
            // 12 grids it drops to about 1.08.
            float pylonTolerance = Mathf.Min(2.5f, laserSpacing * 0.5f - 0.1f);
            for (int i = 0; i < dirs.Count; i++)
            {
                Vector3 dir = dirs[i];
                if (items[i] == ItemBeacon)
                {
                    // Only the beacon is snapped before the test, and the snapped direction is
                    // what gets stored for placement.
                    dir = factory.planet.aux.mainGrid.SnapTo(dir, GridSizeOf(items[i])).normalized;
                }
                float tolerance = items[i] == ItemPylon ? pylonTolerance : 2.5f;
                // Spots are tested only against what existed before this call; planned spots are
                // not added to existing, so they never block one another.
                if (!IsOccupied(existing, dir, tolerance, radius))
                {
                    todo.Add(i);
                    dirs[i] = dir;
                }
            }

            if (todo.Count == 0)
            {
                BlueprintOffsetPlugin.LogToolboxWarning("[自动圈养黑雾] 点位已全部占用，未新建。");
                NotifyTip(L10n.T("自动圈养黑雾：点位已全部占用，未新建", "Dark-fog ranch: all spots occupied, nothing built"));
                return true;
            }

            int beaconEntity = 0;
            int built = 0;
            int ghosted = 0;
            // batchBuild stays set for the whole loop and is reset in finally, even when a failure
            // returns early.
            PlanetFactory.batchBuild = true;
            try
            {
                foreach (int idx in todo)
                {
                    int itemId = items[idx];
                    int gridSize = GridSizeOf(itemId);
                    Vector3 dir = dirs[idx];
                    // dir×(ref×dir) is ref projected onto the tangent plane at dir; ref lies one
                    // metre from the centre, so each turret faces the centre, while other items
                    // face the local north.
                    Vector3 forward = itemId == ItemLaser
                        ? Vector3.Cross(dir, Vector3.Cross(Arc(up, east, 0f, 1f, radius), dir)).normalized
                        : Vector3.ProjectOnPlane(north, dir).normalized;
                    // Falls back to east when the projection vanishes, so LookRotation always gets
                    // a nonzero forward.
                    if (forward.sqrMagnitude < 1e-6f)
                        forward = east;
                    Quaternion rot = Quaternion.LookRotation(forward, dir);

                    int result = Place(factory, player, planet, itemId, dir, rot, gridSize, minHeight);
                    // A single failed placement aborts the remaining spots; items placed earlier
                    // stay.
                    if (result == 0)
                    {
                        BlueprintOffsetPlugin.LogToolboxWarning("[自动圈养黑雾] 放置失败 itemId=" + itemId);
                        return false;
                    }
                    if (result > 0)
                    {
                        built++;
                        if (itemId == ItemBeacon)
                            beaconEntity = result;
                    }
                    else
                    {
                        ghosted++;
                    }
                }
            }
            finally
            {
                PlanetFactory.batchBuild = false;
            }

            // A ghosted beacon leaves beaconEntity at 0 and skips the marker step.
            if (AutoFogPenFeature.CfgBeacon.Value && beaconEntity > 0 && !ConfigureMarker(factory, beaconEntity))
            {
                BlueprintOffsetPlugin.LogToolboxWarning("[自动圈养黑雾] MarkerComponent 配置失败");
                return false;
            }

            string tip = L10n.T("自动圈养黑雾：实建 " + built + "，虚影 " + ghosted + "（缺料白影待补货）",
                                "Dark-fog ranch: " + built + " built, " + ghosted + " ghosted (awaiting materials)");
            BlueprintOffsetPlugin.LogToolbox("[自动圈养黑雾] 完成，激光塔环 " + ringGrids + " 格 × " + laserCount + " 台；实建 "
                                             + built + "，虚影 " + ghosted + "（背包缺料）。");
            NotifyTip(tip);
            return true;
        }

        /// <summary>从 up 沿方位角 azDeg 走 meters 米后的球面方向。</summary>
        private static Vector3 Arc(Vector3 up, Vector3 east, float azDeg, float meters, float planetRadius)
        {
            // Example: 57.8 m on a 200 m radius is 0.289 rad, about 16.6 degrees. East is turned
            // by the azimuth about up, and up is then rotated by that angle about the resulting
            // axis.
            float angle = meters / planetRadius * Mathf.Rad2Deg;
            Vector3 axis = Quaternion.AngleAxis(azDeg, up) * east;
            return (Quaternion.AngleAxis(angle, axis) * up).normalized;
        }

        private static int GridSizeOf(int itemId)
        {
            PrefabDesc desc = LDB.items.Select(itemId).prefabDesc;
            // Footprint in whole cells from the larger horizontal select size, never below 1;
            // Place uses it only to snap the beacon.
            return Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(desc.selectSize.x, desc.selectSize.z)));
        }

        private static List<Ent> CollectEntityDirs(PlanetFactory factory)
        {
            List<Ent> list = new List<Ent>();
            // Slot 0 and entries whose protoId is 0 are skipped in both pools.
            for (int i = 1; i < factory.entityCursor; i++)
            {
                EntityData e = factory.entityPool[i];
                if (e.protoId != 0)
                    list.Add(new Ent { dir = e.pos.normalized, protoId = e.protoId });
            }
            for (int i = 1; i < factory.prebuildCursor; i++)
            {
                PrebuildData p = factory.prebuildPool[i];
                if (p.protoId != 0)
                    list.Add(new Ent { dir = p.pos.normalized, protoId = p.protoId });
            }
            return list;
        }

        private static bool IsOccupied(List<Ent> list, Vector3 dir, float toleranceGrids, float planetRadius)
        {
            // Compares angles through dot products: a tolerance of 2.5 on radius 200 is 0.0125
            // rad, so any direction with a dot of at least cos(0.0125) ≈ 0.99992 counts as
            // occupied.
            float minDot = Mathf.Cos(toleranceGrids / planetRadius);
            for (int i = 0; i < list.Count; i++)
            {
                if (Vector3.Dot(list[i].dir, dir) >= minDot)
                    return true;
            }
            return false;
        }

        /// <summary>返回实建实体 id；缺料留虚影返回 -1；失败返回 0。</summary>
        private static int Place(PlanetFactory factory, Player player, PlanetData planet, int itemId, Vector3 dir,
                                 Quaternion rot, int gridSize, float minH)
        {
            Vector3 snapped = itemId == ItemBeacon ? factory.planet.aux.mainGrid.SnapTo(dir, gridSize) : dir;
            float height = planet.data.QueryModifiedHeight(snapped.normalized);
            // Spots lower than the terrain under the player are raised to that height.
            if (height < minH)
                height = minH;
            Vector3 pos = snapped.normalized * height;

            PrefabDesc desc = LDB.items.Select(itemId).prefabDesc;
            PrebuildData prebuild = default(PrebuildData);
            prebuild.protoId = (short)itemId;
            prebuild.modelIndex = (short)desc.modelIndex;
            prebuild.pos = pos;
            prebuild.pos2 = pos;
            prebuild.rot = rot;
            prebuild.rot2 = rot;
            bool hasItem = player.package.GetItemCount(itemId) >= 1;
            // itemRequired 1 leaves the prebuild needing its item; this is the ghost case,
            // returned as -1 without taking anything from the package.
            prebuild.itemRequired = hasItem ? 0 : 1;

            int prebuildId = factory.AddPrebuildDataWithComponents(prebuild);
            if (prebuildId <= 0)
                return 0;
            if (!hasItem)
                return -1;

            int inc;
            // One item is taken before BuildFinally turns the prebuild into an entity.
            player.package.TakeItem(itemId, 1, out inc);
            factory.BuildFinally(player, prebuildId, false, true);

            // The new entity is found by scanning for one of this proto within 0.5 m of dir across
            // the surface; no match returns 0, which BuildAll treats as a failure.
            float minDot = Mathf.Cos(0.5f / planet.realRadius);
            for (int i = 1; i < factory.entityCursor; i++)
            {
                EntityData e = factory.entityPool[i];
                if (e.protoId == itemId && Vector3.Dot(e.pos.normalized, dir) >= minDot)
                    return i;
            }
            return 0;
        }

        private static bool ConfigureMarker(PlanetFactory factory, int beaconEntityId)
        {
            // A beacon without a marker component fails here, which makes BuildAll return false.
            int markerId = factory.entityPool[beaconEntityId].markerId;
            if (markerId <= 0)
                return false;
            MarkerComponent marker = factory.digitalSystem.markers[markerId];
            if (marker == null)
                return false;
            marker.visibility = (EMarkerVisibility)3;
            marker.detailLevel = (EMarkerDetailLevel)2;
            marker.SetDFAttractionFlags(true, false);
            // Only the beacon itself is passed in the entity array.
            marker.SetHeight(new[] { factory.entityPool[beaconEntityId] }, 12.5f);
            marker.SetRadius(1.5f);
            return true;
        }

        private static void NotifyTip(string message)
        {
            try { UIRealtimeTip.Popup(message, false, 0); } catch { }
        }
    }
}
