/*
 * Shows a hotkey-toggled tooltip beside the pointer that describes the building under it. Update
 * runs the toggle, throttles detection and routes exceptions; UpdateHover checks game and raycast
 * state; BuildTip turns the hit entity into text from geometry, collider size, a neighbour scan
 * and tower spacing. HoverCoordPlugin owns a child HoverCoordRenderer and drives it only through
 * Show and Hide, and the renderer draws the string with IMGUI on repaint events. Static caches
 * hold item names and per-entity grid positions; the building cache is cleared whenever the
 * scanned planet changes. A short toast reuses the same tooltip and blocks hover updates until it
 * expires.
 */
using System;
using System.Globalization;
using System.Text;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using DSPBlueprintOffset;
using UnityEngine;

namespace HoverCoord
{
    [BepInPlugin(Guid, "HoverCoord", "1.10.11")]
    public class HoverCoordPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Plugin identifier passed to BepInPlugin; changing it makes BepInEx treat the plugin as a
        /// different one.
        /// </summary>
        public const string Guid = "dsh.hovercoord";
        internal static HoverCoordPlugin Instance;

        /// <summary>
        /// Height of one build layer in world units; the Z readout and the model height divide by
        /// this.
        /// </summary>
        private const float LayerHeight = 4f / 3f;
        /// <summary>
        /// Subtracted from the radius above the surface before dividing by LayerHeight, so an
        /// entity at realRadius + 0.2 reads as layer 0.
        /// </summary>
        private const float GroundOffset = 0.2f;
        /// <summary>
        /// Minimum time in unscaled seconds between two UpdateHover calls.
        /// </summary>
        private const float DetectInterval = 0.75f;
        private const float RebuildInterval = 0.1f;
        /// <summary>
        /// Subtracted, in cells, from every reported gap; a gap of exactly 2 cells prints as
        /// 1.9950.
        /// </summary>
        private const float OutputMargin = 0.005f;

        internal HoverCoordRenderer RendererForUgui { get { return renderer; } }

        /// <summary>
        /// Whether the display is toggled on; set from config in Awake and flipped by the hotkey.
        /// </summary>
        private bool active;
        private ConfigEntry<KeyboardShortcut> hotkeyConfig;
        private ConfigEntry<bool> startEnabledConfig;
        /// <summary>
        /// Last shortcut seen by HotkeyPressedOrderFree; _ksMain and _ksMods are rebuilt only when
        /// the configured value differs from it.
        /// </summary>
        private KeyboardShortcut _lastKs = KeyboardShortcut.Empty;
        private KeyCode _ksMain;
        private KeyCode[] _ksMods = new KeyCode[0];
        private HoverCoordRenderer renderer;
        private PlanetData lastPlanet;
        private EntityData lastEntity;
        /// <summary>
        /// Mirrors whether the renderer is showing text, so HideTip can skip repeated Hide calls.
        /// </summary>
        private bool visible;
        private float nextDetectTime;
        /// <summary>
        /// Time of the last tooltip build; UpdateHover compares against it to limit rebuild
        /// frequency.
        /// </summary>
        private float lastBuildTime;
        private bool toastActive;
        private float toastUntil;
        /// <summary>
        /// Ensures only the first exception from UpdateHover is logged; later ones only hide the
        /// tip.
        /// </summary>
        private bool errorLogged;
        /// <summary>
        /// Shared text buffer that BuildTip resets and refills on each build.
        /// </summary>
        private static readonly System.Text.StringBuilder builder = new System.Text.StringBuilder(256);
        /// <summary>
        /// Item names by proto id, including null results, so a failed lookup is not retried.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, string> nameCache = new System.Collections.Generic.Dictionary<int, string>(64);
        /// <summary>
        /// Per-entity grid data reused across scans; valid only for cachedScanPlanet.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, CachedBuilding> buildingCache = new System.Collections.Generic.Dictionary<int, CachedBuilding>(4096);
        private static PlanetData cachedScanPlanet = null;

        /// <summary>
        /// Grid position and tower category of one entity, plus the position and proto id used to
        /// check whether the cached entry still matches the entity.
        /// </summary>
        private struct CachedBuilding
        {
            public Vector3 pos;
            public int protoId;
            public float lonGrid;
            public float latGrid;
            public string towerCategory;
        }

        /// <summary>
        /// Registers the font-rebuild callback, binds the two config entries, and creates the
        /// renderer hidden even when the display starts enabled, so nothing is drawn until the
        /// first build.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            UguiHost.OnFontRebuilt(OnSharedFontRebuilt);
            hotkeyConfig = Config.Bind("General", "开关快捷键",
                new KeyboardShortcut(KeyCode.K, KeyCode.LeftControl, KeyCode.LeftShift),
                "切换指针坐标显示的快捷键（格式：主键+修饰键，如 K+LeftControl+LeftShift）");
            startEnabledConfig = Config.Bind("General", "默认开启", false,
                "游戏启动后指针坐标显示是否默认开启（当前默认关闭）");
            active = startEnabledConfig.Value;
            renderer = CreateRenderer();
            renderer.Hide();
            Logger.LogInfo("HoverCoord " + (Info != null && Info.Metadata != null ? Info.Metadata.Version.ToString() : "1.10.11")
                + " loaded. Author: 示例作者 (抖音@示例作者)");
        }

        /// <summary>
        /// Parenting the renderer to the plugin's object ties its lifetime to the plugin.
        /// </summary>
        private HoverCoordRenderer CreateRenderer()
        {
            var go = new GameObject("HoverCoordRenderer");
            go.transform.SetParent(transform, false);
            return go.AddComponent<HoverCoordRenderer>();
        }

        /// <summary>
        /// Static because it is handed to UguiHost; it reaches the renderer through Instance and
        /// does nothing before Awake has set it or after the renderer is gone.
        /// </summary>
        private static void OnSharedFontRebuilt()
        {
            HoverCoordPlugin p = Instance;
            if (p == null || p.renderer == null)
            {
                return;
            }

            p.renderer.ResetFontCache();
        }

        /// <summary>
        /// The fallback string matches the default shortcut bound in Awake and is used if the
        /// config entry is missing or throws.
        /// </summary>
        internal string GetHotkeyText()
        {
            try
            {
                return hotkeyConfig != null ? hotkeyConfig.Value.ToString() : "K + LeftControl + LeftShift";
            }
            catch
            {
                return "K + LeftControl + LeftShift";
            }
        }

        /// <summary>
        /// Returns the text of the stored shortcut, or null when the entry is missing or assignment
        /// throws. A null modifier array becomes an empty one, and a failed save is ignored, so the
        /// new value still applies in memory.
        /// </summary>
        internal string TrySetHotkey(KeyCode main, KeyCode[] modifiers)
        {
            try
            {
                if (hotkeyConfig == null)
                {
                    return null;
                }

                hotkeyConfig.Value = new KeyboardShortcut(main, modifiers ?? new KeyCode[0]);
                try
                {
                    Config.Save();
                }
                catch
                {
                }

                return hotkeyConfig.Value.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the configured shortcut and asks HotkeyHub.ComboPressed about its main key and
        /// modifiers; any exception or a shortcut with no main key counts as not pressed.
        /// </summary>
        private bool HotkeyPressedOrderFree()
        {
            try
            {
                KeyboardShortcut ks = hotkeyConfig.Value;
                if (ks.MainKey == KeyCode.None)
                {
                    return false;
                }

                // Rebuilds the key array only when the shortcut changed, so the list and array are
                // not allocated again every frame.
                if (!ks.Equals(_lastKs))
                {
                    _lastKs = ks;
                    _ksMain = ks.MainKey;
                    List<KeyCode> mods = new List<KeyCode>();
                    IEnumerable<KeyCode> modifiers = ks.Modifiers;
                    if (modifiers != null)
                    {
                        foreach (KeyCode m in modifiers)
                        {
                            mods.Add(m);
                        }
                    }

                    _ksMods = mods.ToArray();
                }

                return DSPGalbevelToolbox.HotkeyHub.ComboPressed(_ksMain, _ksMods);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Per-frame driver. Order matters: the hotkey is checked first so it works while a toast
        /// is showing, the toast then blocks all hover work until it expires, and only then is the
        /// throttled detection run.
        /// </summary>
        private void Update()
        {
            // While this flag is set, the frame is skipped entirely, including the hotkey check.
            if (VFInput.inputing)
            {
                return;
            }

            // Rebuilds the renderer if its object was destroyed, which Unity reports as null here.
            if (renderer == null)
            {
                renderer = CreateRenderer();
                renderer.Hide();
                visible = false;
            }

            if (HotkeyPressedOrderFree())
            {
                active = !active;
                ShowToast(L10n.T(active ? "指针坐标：开" : "指针坐标：关", active ? "Pointer coords: ON" : "Pointer coords: OFF"));
                // Resetting the timer makes detection run on the first frame after the toast ends
                // instead of waiting a full DetectInterval.
                nextDetectTime = 0f;
            }

            if (toastActive)
            {
                if (Time.unscaledTime < toastUntil)
                {
                    return;
                }

                // When the toast expires, its text is cleared and detection is forced on the next
                // pass.
                toastActive = false;
                HideTip();
                nextDetectTime = 0f;
            }

            if (!active)
            {
                if (visible)
                {
                    HideTip();
                }

                return;
            }

            if (Time.unscaledTime >= nextDetectTime)
            {
                // The next slot is set before UpdateHover runs, so a call that throws still waits
                // DetectInterval before the next try.
                nextDetectTime = Time.unscaledTime + DetectInterval;
                try
                {
                    UpdateHover();
                }
                catch (Exception ex)
                {
                    HideTip();
                    if (!errorLogged)
                    {
                        errorLogged = true;
                        Logger.LogWarning("HoverCoord: " + ex);
                    }
                }
            }
        }

        private static bool ControlHeld()
        {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }

        private static bool ShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        /// <summary>
        /// Hides the tip and stops at the first failed precondition: window focus and pointer
        /// state, game running and unpaused, a loaded local factory, physics, a successful raycast
        /// and a live entity. Otherwise it rebuilds the text, no more often than the rebuild
        /// interval while the tip is showing.
        /// </summary>
        private void UpdateHover()
        {
            if (!Application.isFocused || VFInput.onGUI || VFInput.inFullscreenGUI || !VFInput.inScreen)
            {
                HideTip();
                return;
            }

            if (GameMain.instance == null || GameMain.isPaused || !GameMain.isRunning)
            {
                HideTip();
                return;
            }

            PlanetData planet = GameMain.localPlanet;
            if (planet == null || !planet.factoryLoaded)
            {
                HideTip();
                return;
            }

            PlanetPhysics physics = planet.physics;
            if (physics == null)
            {
                HideTip();
                return;
            }

            RaycastLogic raycastLogic = physics.raycastLogic;
            if (raycastLogic == null || !raycastLogic.castSucceed)
            {
                HideTip();
                return;
            }

            EntityData entity = raycastLogic.castEntity;
            // Ids of zero or below mean the raycast did not land on a real entity.
            if (entity.id <= 0)
            {
                HideTip();
                return;
            }

            float rebuildInterval = RebuildInterval;
            try
            {
                PlanetFactory f = planet != null ? planet.factory : null;
                // Above 15000 entity slots the rebuild interval rises from 0.1 to 0.5 seconds,
                // since each build scans every slot in ScanNearby.
                if (f != null && f.entityCursor > 15000)
                {
                    rebuildInterval = 0.5f;
                }
            }
            catch
            {
            }

            if (visible && (Time.unscaledTime - lastBuildTime) < rebuildInterval)
            {
                return;
            }

            if (!BuildTip(planet, entity))
            {
                HideTip();
                return;
            }

            lastBuildTime = Time.unscaledTime;
            lastPlanet = planet;
            lastEntity = entity;
        }

        /// <summary>
        /// Builds the tooltip text and shows it; returns false only when the entity sits at the
        /// planet centre, where no direction can be derived. All values come from the entity
        /// position normal, the planet radius and the grid segment count, which is 200 when the
        /// planet has no main grid.
        /// </summary>
        private bool BuildTip(PlanetData planet, EntityData entity)
        {
            Vector3 worldPos = entity.pos;
            float radius = worldPos.magnitude;
            if (radius < 0.001f)
            {
                return false;
            }

            Vector3 normal = worldPos / radius;
            int segment = 200;
            PlanetAuxData aux = planet.aux;
            if (aux != null && aux.mainGrid != null && aux.mainGrid.segment > 0)
            {
                segment = aux.mainGrid.segment;
            }

            float latitude = BlueprintUtils.GetLatitudeRad(normal);
            float longitude = BlueprintUtils.GetLongitudeRad(normal);
            float latitudeGrid = BlueprintUtils.GetLatitudeGridIdx(normal, segment);
            float longitudeGrid = BlueprintUtils.GetLongitudeGridIdx(normal, segment);
            // Worked example: realRadius 200 and entity radius 201.5333 give (201.5333 - 200 -
            // 0.2) / 1.3333 = 1.0.
            float layer = (radius - planet.realRadius - GroundOffset) / LayerHeight;
            // World length of one grid cell along the equator, with segment * 5 cells round it;
            // for realRadius 200 and segment 200 this is 2π·200 / 1000 ≈ 1.2566.
            float cellSize = (2f * Mathf.PI * planet.realRadius) / (segment * 5f);

            Vector3 modelSize;
            bool hasSize = TryGetCollisionSize(entity, out modelSize);

            string name = GetItemName(entity.protoId);
            string category = GetTowerCategory(name);
            float spacing = 0f;
            if (category != null)
            {
                // The return value is not checked; spacing stays 0 if no category matches,
                // although every category GetTowerCategory returns has a spacing.
                TryGetTowerSpacing(name, entity, category, out spacing);
            }

            builder.Length = 0;
            if (!string.IsNullOrEmpty(name))
            {
                builder.Append(name);
            }

            builder.Append(" #").Append(entity.id).Append('\n');
            bool zh = L10n.IsChinese;
            builder.Append(zh ? "经度 " : "Lng ").Append(F4(longitude * Mathf.Rad2Deg)).Append("°");
            builder.Append(zh ? "    纬度 " : "    Lat ").Append(F4(latitude * Mathf.Rad2Deg)).Append("°\n");
            builder.Append("X ").Append(F4(longitudeGrid));
            builder.Append("    Y ").Append(F4(latitudeGrid));
            builder.Append("    Z ").Append(F4(layer));
            if (hasSize)
            {
                builder.Append('\n');
                // Length uses the model's z size and width its x size, both in cells; height uses
                // y in layers.
                builder.Append(zh ? "当前模型体积 长 " : "Model size L ").Append(F4(modelSize.z / cellSize)).Append(zh ? "格" : "");
                builder.Append(zh ? "    宽 " : "    W ").Append(F4(modelSize.x / cellSize)).Append(zh ? "格" : "");
                builder.Append(zh ? "    高 " : "    H ").Append(F4(modelSize.y / LayerHeight)).Append(zh ? "层" : "");
            }

            NearbyScanResult scan = ScanNearby(planet, entity, longitudeGrid, latitudeGrid, segment, cellSize, category);
            if (scan.hasGapX || scan.hasGapZ)
            {
                builder.Append('\n').Append(zh ? "最近模型碰撞距离 " : "Nearest collider dist ");
                builder.Append(zh ? "X轴 " : "X-axis ").Append(scan.hasGapX ? (F4(scan.gapXCells) + (zh ? "格" : "")) : (zh ? "无" : "n/a"));
                builder.Append(zh ? "    Y轴 " : "    Y-axis ").Append(scan.hasGapZ ? (F4(scan.gapZCells) + (zh ? "格" : "")) : (zh ? "无" : "n/a"));
            }

            if (category != null)
            {
                // Spacing is in world units and shown in cells; for example 15 / 1.2566 ≈ 11.94
                // cells.
                builder.Append('\n').Append(category).Append(zh ? " 最小间距 " : " min spacing ").Append(F4(spacing / cellSize)).Append(zh ? "格" : "");
                if (scan.hasSameTower)
                {
                    builder.Append(zh ? "    最近同类中心 " : "    nearest same-type ").Append(F4(scan.towerCenterCells)).Append(zh ? "格" : "");
                    // The too-close note appears when the nearest same-category centre distance,
                    // in cells, is below the minimum spacing in cells.
                    if (scan.towerCenterCells < (spacing / cellSize))
                    {
                        builder.Append(zh ? " (相隔太近)" : " (too close)");
                    }
                }
            }

            ShowTip(builder.ToString());
            return true;
        }

        /// <summary>
        /// Tries size sources in a fixed order and returns the first non-zero one: build collider
        /// extents doubled into full size, the single mesh bounds, the union of all non-null mesh
        /// bounds, then roughWidth for both horizontal axes with a height of at least 1.
        /// </summary>
        private static bool TryGetCollisionSize(EntityData entity, out Vector3 size)
        {
            size = Vector3.zero;
            PrefabDesc desc = GetPrefabDesc(entity);
            if (desc == null)
            {
                return false;
            }

            // A non-zero collider extent is used even if the other sources would give a different
            // size.
            if (desc.buildCollider.ext != Vector3.zero)
            {
                size = desc.buildCollider.ext * 2f;
                return size.sqrMagnitude > 0f;
            }

            if (desc.mesh != null)
            {
                size = desc.mesh.bounds.size;
                if (size.sqrMagnitude > 0f)
                {
                    return true;
                }
            }

            if (desc.meshes != null)
            {
                bool seeded = false;
                Bounds combined = default(Bounds);
                for (int i = 0; i < desc.meshes.Length; i++)
                {
                    Mesh m = desc.meshes[i];
                    if (m == null)
                    {
                        continue;
                    }

                    if (!seeded)
                    {
                        combined = m.bounds;
                        seeded = true;
                    }
                    else
                    {
                        combined.Encapsulate(m.bounds);
                    }
                }

                if (seeded)
                {
                    size = combined.size;
                    return size.sqrMagnitude > 0f;
                }
            }

            if (desc.roughWidth > 0f)
            {
                size = new Vector3(desc.roughWidth, Mathf.Max(1f, desc.roughHeight), desc.roughWidth);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when the static table is missing or the model index falls outside it, so
        /// callers fall back to zero extents.
        /// </summary>
        private static PrefabDesc GetPrefabDesc(EntityData entity)
        {
            PrefabDesc[] descs = PlanetFactory.PrefabDescByModelIndex;
            int modelIndex = entity.modelIndex;
            if (descs == null || modelIndex < 0 || modelIndex >= descs.Length)
            {
                return null;
            }

            return descs[modelIndex];
        }

        /// <summary>
        /// Drops the component along the surface normal up and normalises what is left; a vector
        /// with almost no horizontal part returns zero, which adds nothing to the projections in
        /// ScanNearby.
        /// </summary>
        private static Vector3 HorizontalDir(Vector3 v, Vector3 up)
        {
            v -= up * Vector3.Dot(v, up);
            float m = v.magnitude;
            if (m < 0.00001f)
            {
                return Vector3.zero;
            }

            return v / m;
        }

        /// <summary>
        /// Returns the cached grid data for an entity and recomputes it when the planet changed,
        /// when there is no entry, or when the proto id or position differ, so a reused or moved
        /// slot never returns stale data.
        /// </summary>
        private static CachedBuilding GetCachedBuilding(PlanetData planet, EntityData entity, int segment)
        {
            if (cachedScanPlanet != planet)
            {
                buildingCache.Clear();
                cachedScanPlanet = planet;
            }

            CachedBuilding info;
            if (buildingCache.TryGetValue(entity.id, out info)
                && info.protoId == entity.protoId
                && info.pos == entity.pos)
            {
                return info;
            }

            info = new CachedBuilding();
            info.pos = entity.pos;
            info.protoId = (int)entity.protoId;
            Vector3 n = entity.pos.sqrMagnitude > 0f ? entity.pos.normalized : Vector3.zero;
            info.lonGrid = BlueprintUtils.GetLongitudeGridIdx(n, segment);
            info.latGrid = BlueprintUtils.GetLatitudeGridIdx(n, segment);
            info.towerCategory = GetTowerCategory(GetItemName(entity.protoId));
            buildingCache[entity.id] = info;
            return info;
        }

        /// <summary>
        /// Proto ids in the ranges 2001–2003 and 2011–2013 are left out of the neighbour scan.
        /// </summary>
        private static bool IsBeltOrSorter(int protoId)
        {
            return (protoId >= 2001 && protoId <= 2003) || (protoId >= 2011 && protoId <= 2013);
        }

        /// <summary>
        /// Results of ScanNearby; each has-flag is false when no candidate met the matching test,
        /// and the distances are in cells.
        /// </summary>
        private struct NearbyScanResult
        {
            public bool anyNearby;
            public bool hasGapX;
            public float gapXCells;
            public bool hasGapZ;
            public float gapZCells;
            public bool hasSameTower;
            public float towerCenterCells;
        }

        /// <summary>
        /// Walks every entity slot within 60 world units of the hovered one and, for each,
        /// estimates edge gaps along the hovered building's two horizontal axes from grid index
        /// differences and collider half-extents. It keeps the smallest gap per axis and the
        /// closest centre of the same tower category, then converts them to cells.
        /// </summary>
        private static NearbyScanResult ScanNearby(PlanetData planet, EntityData entity,
            float selfLonGrid, float selfLatGrid, int segment, float cellSize, string towerCategory)
        {
            NearbyScanResult result = new NearbyScanResult();
            PlanetFactory factory = planet.factory;
            if (factory == null)
            {
                return result;
            }

            EntityData[] pool = factory.entityPool;
            if (pool == null)
            {
                return result;
            }

            int cursor = factory.entityCursor;
            // Caps the loop at the pool length in case the cursor runs past the array.
            if (cursor > pool.Length)
            {
                cursor = pool.Length;
            }

            Vector3 n = entity.pos.sqrMagnitude > 0f ? entity.pos.normalized : Vector3.zero;
            float cosLat = Mathf.Sqrt(Mathf.Max(0f, 1f - n.y * n.y));
            // Number of longitude cells in the ring at this latitude; if it is not positive, the
            // equator count is used.
            int ringLen = BlueprintUtils.GetLongitudeSegmentCount(n, segment);
            if (ringLen <= 0)
            {
                ringLen = segment;
            }

            // World length of one longitude step at this latitude. With segment 200, ringLen 100
            // and cosLat 0.5, it is cellSize · 2 · 0.5 = cellSize.
            float lonPitchWorld = cellSize * ((float)segment / ringLen) * cosLat;
            float latPitchWorld = cellSize;
            Vector3 selfAxisX = HorizontalDir(entity.rot * Vector3.right, n);
            Vector3 selfAxisZ = HorizontalDir(entity.rot * Vector3.forward, n);
            Vector3 selfHalf = Vector3.zero;
            PrefabDesc selfDesc = GetPrefabDesc(entity);
            if (selfDesc != null)
            {
                selfHalf = selfDesc.buildCollider.ext;
            }

            float bestGapX = float.MaxValue;
            float bestGapZ = float.MaxValue;
            float bestCenterSqr = float.MaxValue;
            bool any = false;
            // Slot 0 is skipped; empty slots have id 0 or below and are skipped with the entity
            // itself.
            for (int i = 1; i < cursor; i++)
            {
                EntityData other = pool[i];
                if (other.id <= 0 || other.id == entity.id)
                {
                    continue;
                }

                if (IsBeltOrSorter((int)other.protoId))
                {
                    continue;
                }

                Vector3 diff = other.pos - entity.pos;
                // 3600 is 60 squared, so only entities within 60 world units count.
                if (diff.sqrMagnitude > 3600f)
                {
                    continue;
                }

                any = true;
                CachedBuilding otherInfo = GetCachedBuilding(planet, other, segment);
                float dLonGrid = otherInfo.lonGrid - selfLonGrid;
                // Longitude indices repeat every ringLen · 5 (the ring's cells, as the pitch above
                // takes them), so the difference is folded into ±ringLen · 2.5 and neighbours
                // across the seam count as close.
                float half = ringLen * 2.5f;
                if (dLonGrid > half)
                {
                    dLonGrid -= ringLen * 5f;
                }
                else if (dLonGrid < -half)
                {
                    dLonGrid += ringLen * 5f;
                }

                float dLonGridAbs = Mathf.Abs(dLonGrid);
                float dLatGridAbs = Mathf.Abs(otherInfo.latGrid - selfLatGrid);
                Vector3 otherHalf = Vector3.zero;
                PrefabDesc otherDesc = GetPrefabDesc(other);
                if (otherDesc != null)
                {
                    otherHalf = otherDesc.buildCollider.ext;
                }

                Vector3 otherAxisX = HorizontalDir(other.rot * Vector3.right, n);
                Vector3 otherAxisZ = HorizontalDir(other.rot * Vector3.forward, n);
                // Projects the other building's half-extents onto the hovered building's X and Z
                // axes, so a neighbour rotated 90° contributes its z extent along X.
                float otherHalfX = otherHalf.x * Mathf.Abs(Vector3.Dot(otherAxisX, selfAxisX)) + otherHalf.z * Mathf.Abs(Vector3.Dot(otherAxisZ, selfAxisX));
                float otherHalfZ = otherHalf.x * Mathf.Abs(Vector3.Dot(otherAxisX, selfAxisZ)) + otherHalf.z * Mathf.Abs(Vector3.Dot(otherAxisZ, selfAxisZ));

                // A neighbour counts for the X gap only if its latitude distance is within the
                // summed Z half-extents, meaning the two footprints overlap across X. The gap is
                // the longitude distance minus the summed X half-extents and can be negative when
                // they overlap.
                bool lonOverlap = (dLatGridAbs * latPitchWorld <= (selfHalf.z + otherHalfZ));
                float gapX = (dLonGridAbs * lonPitchWorld) - (selfHalf.x + otherHalfX);
                if (lonOverlap && gapX < bestGapX)
                {
                    bestGapX = gapX;
                }

                bool latOverlap = (dLonGridAbs * lonPitchWorld <= (selfHalf.x + otherHalfX));
                float gapZ = (dLatGridAbs * latPitchWorld) - (selfHalf.z + otherHalfZ);
                if (latOverlap && gapZ < bestGapZ)
                {
                    bestGapZ = gapZ;
                }

                // Same-tower distance uses the straight world distance between centres, not the
                // grid distances.
                if (towerCategory != null && otherInfo.towerCategory == towerCategory && diff.sqrMagnitude < bestCenterSqr)
                {
                    bestCenterSqr = diff.sqrMagnitude;
                }
            }

            result.anyNearby = any;
            if (bestGapX != float.MaxValue)
            {
                result.hasGapX = true;
                // Worked example: bestGapX 2.5133 with cellSize 1.2566 gives 2.0 - 0.005 = 1.995
                // cells.
                result.gapXCells = (bestGapX / cellSize) - OutputMargin;
            }

            if (bestGapZ != float.MaxValue)
            {
                result.hasGapZ = true;
                result.gapZCells = (bestGapZ / cellSize) - OutputMargin;
            }

            if (bestCenterSqr != float.MaxValue)
            {
                result.hasSameTower = true;
                result.towerCenterCells = Mathf.Sqrt(bestCenterSqr) / cellSize;
            }

            return result;
        }

        private static bool TryGetCollisionBox(EntityData entity, out Vector3 center, out Quaternion rotation, out Vector3 extents)
        {
            center = entity.pos;
            rotation = entity.rot;
            extents = Vector3.zero;

            PrefabDesc desc = GetPrefabDesc(entity);
            if (desc == null)
            {
                return false;
            }

            ColliderData collider = desc.buildCollider;
            if (collider.ext == Vector3.zero)
            {
                return false;
            }

            Quaternion localRotation = collider.q;
            if (localRotation.x == 0f && localRotation.y == 0f && localRotation.z == 0f && localRotation.w == 0f)
            {
                localRotation = Quaternion.identity;
            }

            center = entity.pos + (entity.rot * collider.pos);
            rotation = entity.rot * localRotation;
            extents = collider.ext;
            return true;
        }

        /// <summary>
        /// Also stamps lastBuildTime, so a toast delays the next hover rebuild in the same way as a
        /// normal build.
        /// </summary>
        private void ShowTip(string text)
        {
            visible = true;
            lastBuildTime = Time.unscaledTime;
            renderer.Show(text);
        }

        /// <summary>
        /// The toast replaces the tooltip text for 1.2 unscaled seconds; Update clears it once that
        /// time has passed.
        /// </summary>
        private void ShowToast(string text)
        {
            toastActive = true;
            toastUntil = Time.unscaledTime + 1.2f;
            ShowTip(text);
        }

        /// <summary>
        /// Calls the renderer only on the visible-to-hidden change, so repeated calls from
        /// UpdateHover cost nothing.
        /// </summary>
        private void HideTip()
        {
            if (!visible)
            {
                return;
            }

            visible = false;
            lastPlanet = null;
            lastEntity = default(EntityData);
            renderer.Hide();
        }

        /// <summary>
        /// Looks up the item name through LDB and caches it; a missing proto or an exception stores
        /// null, and later calls return that null without another lookup.
        /// </summary>
        private static string GetItemName(short protoId)
        {
            int id = protoId;
            string cached;
            if (nameCache.TryGetValue(id, out cached))
            {
                return cached;
            }

            string result = null;
            try
            {
                ItemProto proto = LDB.items.Select(id);
                if (proto != null)
                {
                    result = proto.name;
                }
            }
            catch
            {
            }

            nameCache[id] = result;
            return result;
        }

        /// <summary>
        /// Maps an item name to a tower category by ordinal substring checks, tested in this order;
        /// the returned label is also printed as-is in the tooltip. Names containing 物流 are split
        /// further by whether they also contain 星际.
        /// </summary>
        private static string GetTowerCategory(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (name.IndexOf("轨道弹射", StringComparison.Ordinal) >= 0)
            {
                return "弹射器";
            }

            if (name.IndexOf("风力涡轮", StringComparison.Ordinal) >= 0)
            {
                return "风力涡轮机";
            }

            if (name.IndexOf("物流", StringComparison.Ordinal) >= 0)
            {
                return name.IndexOf("星际", StringComparison.Ordinal) >= 0 ? "星际物流" : "行星物流";
            }

            if (name.IndexOf("感应塔", StringComparison.Ordinal) >= 0
                || name.IndexOf("无线输电", StringComparison.Ordinal) >= 0
                || name.IndexOf("卫星配电", StringComparison.Ordinal) >= 0)
            {
                return "电力设施";
            }

            return null;
        }

        /// <summary>
        /// Returns the minimum spacing for a category in world units. Only the 弹射器 value depends on
        /// the entity: 7.2 plus the horizontal half-diagonal of its build collider, or exactly 7.2
        /// when there is no prefab.
        /// </summary>
        private static bool TryGetTowerSpacing(string name, EntityData entity, string category, out float spacingUnits)
        {
            spacingUnits = 0f;
            if (category == "弹射器")
            {
                ColliderData collider = default(ColliderData);
                PrefabDesc desc = GetPrefabDesc(entity);
                if (desc != null)
                {
                    collider = desc.buildCollider;
                }

                float halfDiag = Mathf.Sqrt((collider.ext.x * collider.ext.x) + (collider.ext.z * collider.ext.z));
                spacingUnits = 7.2f + halfDiag;
                return true;
            }

            if (category == "风力涡轮机")
            {
                spacingUnits = 10.5f;
                return true;
            }

            if (category == "星际物流")
            {
                spacingUnits = 29f;
                return true;
            }

            if (category == "行星物流")
            {
                spacingUnits = 15f;
                return true;
            }

            if (category == "电力设施")
            {
                spacingUnits = 3.5f;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the system locale; 1.5f
        /// becomes "1.5000".
        /// </summary>
        private static string F4(float value)
        {
            return value.ToString("0.0000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped: 1.5f gives "1.5" and 2f gives "2".
        /// </summary>
        private static string F3(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string V3(Vector3 v)
        {
            return "(" + F3(v.x) + "," + F3(v.y) + "," + F3(v.z) + ")";
        }

        private static string Q(Quaternion q)
        {
            return "(" + F3(q.x) + "," + F3(q.y) + "," + F3(q.z) + "," + F3(q.w) + ")";
        }
    }

    /// <summary>
    /// Draws the tooltip text with IMGUI next to the pointer. Show and Hide switch the component's
    /// enabled flag, so OnGUI is called only while there is text to show.
    /// </summary>
    public sealed class HoverCoordRenderer : MonoBehaviour
    {
        private const int FontSize = 14;

        private readonly GUIContent content = new GUIContent();
        private Vector2 contentSize;
        /// <summary>
        /// Incremented on every Show; OnGUI measures the text again only when this differs from
        /// measuredVersion.
        /// </summary>
        private int textVersion;
        private int measuredVersion = -1;
        private GUIStyle style;
        private Texture2D background;
        /// <summary>
        /// Set when no font could be found, so EnsureStyle stops retrying every frame until
        /// ResetFontCache clears it.
        /// </summary>
        private bool fontFailed;
        private bool visible;

        internal bool UguiVisible { get { return visible; } }
        internal string UguiText { get { return content != null ? content.text : null; } }

        /// <summary>
        /// Measurement is deferred to OnGUI through textVersion, since CalcSize needs a style that
        /// exists only once EnsureStyle has run.
        /// </summary>
        public void Show(string text)
        {
            content.text = text;
            textVersion++;
            visible = true;
            if (!enabled)
            {
                enabled = true;
            }
        }

        public void Hide()
        {
            visible = false;
            if (enabled)
            {
                enabled = false;
            }
        }

        private void OnDestroy()
        {
            if (background != null)
            {
                Destroy(background);
            }
        }

        /// <summary>
        /// Skips drawing when UguiHost.UseUgui(6) is true, when hidden, and on every event except
        /// Repaint, since IMGUI calls OnGUI several times per frame.
        /// </summary>
        private void OnGUI()
        {
            if (UguiHost.UseUgui(6))
            {
                return;
            }
            if (!visible)
            {
                return;
            }
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            if (!EnsureStyle())
            {
                return;
            }

            if (measuredVersion != textVersion)
            {
                contentSize = style.CalcSize(content);
                measuredVersion = textVersion;
            }

            float mouseX = Input.mousePosition.x;
            // Input.mousePosition has its origin at the bottom left while GUI rects start at the
            // top left, so Y is flipped.
            float mouseY = Screen.height - Input.mousePosition.y;
            float width = contentSize.x + 14f;
            float height = contentSize.y + 10f;
            // Puts the box 22 px right of the pointer with its bottom 18 px above it, flips to the
            // left if it would pass the right edge, flips below if it would pass the top, then
            // clamps. Example: screen 1920x1080, pointer (1900, 1000), box 214x70 gives x = 1664
            // and y = 98.
            float x = mouseX + 22f;
            float y = mouseY - 18f - height;
            if (x + width > Screen.width)
            {
                x = mouseX - 22f - width;
            }

            if (y < 0f)
            {
                y = mouseY + 18f;
            }

            // Max(0, …) stops a box wider or taller than the screen from giving an inverted clamp
            // range.
            x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - width));
            y = Mathf.Clamp(y, 0f, Mathf.Max(0f, Screen.height - height));

            GUI.DrawTexture(new Rect(x, y, width, height), background);
            GUI.Label(new Rect(x + 7f, y + 5f, contentSize.x + 1f, contentSize.y), content, style);
        }

        /// <summary>
        /// Builds the style and the 1x1 background texture once, the first time a font is
        /// available; returns false while no font can be found.
        /// </summary>
        private bool EnsureStyle()
        {
            if (style != null)
            {
                return true;
            }

            if (fontFailed)
            {
                return false;
            }

            Font font = CreateFont();
            if (font == null)
            {
                fontFailed = true;
                return false;
            }

            style = new GUIStyle(GUI.skin.label);
            style.font = font;
            style.fontSize = FontSize;
            style.alignment = TextAnchor.UpperLeft;
            style.wordWrap = false;
            style.richText = false;
            style.padding = new RectOffset(0, 0, 0, 0);
            style.margin = new RectOffset(0, 0, 0, 0);
            style.normal.textColor = new Color(1f, 0.93f, 0.55f, 1f);

            background = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            background.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.61960787f));
            background.Apply();
            return true;
        }

        /// <summary>
        /// Prefers the shared font from UguiHost, then the built-in LegacyRuntime.ttf, then
        /// Arial.ttf; a built-in lookup that throws moves on to the next source.
        /// </summary>
        private static Font CreateFont()
        {
            Font shared = UguiHost.SharedFont();
            if (shared != null)
            {
                return shared;
            }
            try
            {
                Font legacyRuntime = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                if (legacyRuntime != null)
                {
                    return legacyRuntime;
                }
            }
            catch
            {
            }

            try
            {
                return Resources.GetBuiltinResource<Font>("Arial.ttf");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Clearing both fields makes the next repaint rebuild the style with whatever font is
        /// current, including a retry after an earlier failure.
        /// </summary>
        internal void ResetFontCache()
        {
            style = null;
            fontFailed = false;
        }
    }
}
