// Stand-in for the game's universe/data types (GameMain, GameData, galaxy, stars, planets, history, statistics) and the world loader (plain replacement, see README).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The running game: static handles to the loaded world and the frame counters.</summary>
public class GameMain
{
    public static GameMain instance;
    public static GameData data;
    public static GameLogic logic;
    public static GameScenarioLogic gameScenario;
    public static SpaceSector spaceSector;
    public static GPUInstancingManager gpuiManager;
    public static bool isRunning;
    public static bool isPaused;
    public static bool isFullscreenPaused;
    public static int fullscreenPauseUnlockFrames;
    /// <summary>Game ticks (60 per second), advanced by the game loop every unpaused frame.</summary>
    public static long gameTick;

    public static double gameTime { get { return gameTick / 60.0; } }
    public static Player mainPlayer { get { return data != null ? data.mainPlayer : null; } }
    public static PlanetData localPlanet { get { return data != null ? data.localPlanet : null; } }
    public static StarData localStar { get { return data != null ? data.localStar : null; } }
    public static GameHistoryData history { get { return data != null ? data.history : null; } }
    public static GameStatData statistics { get { return data != null ? data.statistics : null; } }
    public static GalaxyData galaxy { get { return data != null ? data.galaxy : null; } }

    /// <summary>Lets one frame run while the fullscreen pause is on.</summary>
    public static void UnlockFullscreenPauseOneFrame() { fullscreenPauseUnlockFrames = 1; }
}

public static class DSPGame
{
    public static bool IsMenuDemo;
    public static GameData Game { get { return GameMain.data; } }
}

public class GameDesc
{
    public int starCount = 1;
    public bool isCombatMode;
}

/// <summary>The save-game data: galaxy, history, statistics, factories, Dyson spheres, local star/planet.</summary>
public class GameData
{
    public GameDesc gameDesc = new GameDesc();
    public GalaxyData galaxy;
    public GameHistoryData history;
    public GameStatData statistics;
    public GalacticTransport galacticTransport;
    public SpaceSector spaceSector;
    public WarningSystem warningSystem;
    public Player mainPlayer;
    public StarData localStar;
    public PlanetData localPlanet;
    public PlanetFactory[] factories = new PlanetFactory[8];
    public int factoryCount;
    /// <summary>One sphere slot per star index.</summary>
    public DysonSphere[] dysonSpheres = new DysonSphere[1];
    public bool guideComplete = true;

    /// <summary>Creates the sphere of the star with this index (or returns the existing one).</summary>
    public DysonSphere CreateDysonSphere(int starIndex)
    {
        if (galaxy == null || starIndex < 0 || starIndex >= galaxy.starCount) return null;
        if (dysonSpheres.Length < galaxy.starCount) Array.Resize(ref dysonSpheres, galaxy.starCount);
        if (dysonSpheres[starIndex] == null) dysonSpheres[starIndex] = new DysonSphere(this, galaxy.stars[starIndex]);
        return dysonSpheres[starIndex];
    }
}

/// <summary>Game logic; its FactoryConstructionSystemGameTick lives with the factory frame (FactoryWorld.cs).</summary>
public partial class GameLogic { }

public class AchievementLogic
{
    public int beforeDismantleCount;
    public int onDismantleCount;
    public void NotifyBeforeDismantleEntity(int planetId, int protoId, int entityId) { beforeDismantleCount++; }
    public void NotifyOnDismantleEntity(int planetId, int protoId, int entityId) { onDismantleCount++; }
}

public class GameScenarioLogic
{
    public DoodadManager doodadManager = new DoodadManager();
    public AchievementLogic achievementLogic = new AchievementLogic();
    public int dismantleNotifyCount;
    public void NotifyOnDismantleEntity(int planetId, int protoId, int entityId) { dismantleNotifyCount++; }
}

/// <summary>A cosmic message (doodad) of the scenario.</summary>
public class DoodadData
{
    public int id;
    public int objId;
    public int cosmicMsgProtoId;
    public int starId;
    /// <summary>Tick from which the decoration may be collected (long.MaxValue = never).</summary>
    public long decorationReadyTick;
    public bool decorationCollected;
    /// <summary>The player has read the message (the starmap shows found, read messages).</summary>
    public bool read;
}

public class DoodadManager
{
    /// <summary>Messages, slot 0 unused.</summary>
    public DoodadData[] messages = new DoodadData[1];
    public HashSet<int> foundObjIds = new HashSet<int>();

    public bool IsDoodadObjFounded(DoodadData doodad)
    {
        return doodad != null && foundObjIds.Contains(doodad.objId);
    }

    private void RegisterDoodadObjFounded(DoodadData doodad)
    {
        if (doodad != null && doodad.objId > 0) foundObjIds.Add(doodad.objId);
    }

    /// <summary>Shown in the starmap when found and read.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool IsDoodadObjVisibleInStarmap(DoodadData doodad)
    {
        return doodad != null && IsDoodadObjFounded(doodad) && doodad.read;
    }

    /// <summary>Collects the decoration when it is ready and not collected yet.</summary>
    public bool TryCollectDecoration(DoodadData doodad, bool showTip)
    {
        if (doodad == null || doodad.cosmicMsgProtoId <= 0 || doodad.decorationCollected) return false;
        if (doodad.decorationReadyTick > GameMain.gameTick) return false;
        doodad.decorationCollected = true;
        return true;
    }
}

public class SpaceSector
{
    /// <summary>Dark-fog hives, one slot per star index.</summary>
    public EnemyDFHiveSystem[] dfHives = new EnemyDFHiveSystem[1];
}

public class GalacticTransport
{
    public GameData gameData;
    public StationComponent[] stationPool = new StationComponent[64];
    public int stationCursor = 1;
    public int[] stationRecycle = new int[64];
    public int stationRecycleCursor;
    public List<int> refreshedGids = new List<int>();
    public List<int> removedRouteGids = new List<int>();
    public int stellarStationRemovedCount;

    public void RefreshTraffic(int gid) { refreshedGids.Add(gid); }
    public void RemoveStation2StationRoute(int gid) { removedRouteGids.Add(gid); }
    public void OnStellarStationRemoved() { stellarStationRemovedCount++; }
}

public class GalaxyData
{
    public StarData[] stars = new StarData[0];
    public int starCount;

    /// <summary>Star by id (ids start at 1).</summary>
    public StarData StarById(int starId)
    {
        int i = starId - 1;
        return i >= 0 && i < starCount ? stars[i] : null;
    }

    /// <summary>Planet by id (planet id = star id * 100 + planet index + 1).</summary>
    public PlanetData PlanetById(int planetId)
    {
        StarData star = StarById(planetId / 100);
        int i = planetId % 100 - 1;
        return star != null && i >= 0 && i < star.planetCount ? star.planets[i] : null;
    }
}

public class StarData
{
    public GalaxyData galaxy;
    public int id;
    public int index;
    public string name;
    public string displayName;
    public VectorLF3 uPosition;
    public float luminosity = 1f;
    public float radius = 1f;
    public float physicsRadius = 2400f;
    /// <summary>Largest sphere radius in AU (1 AU = 40 000 m).</summary>
    public float dysonRadius = 1.5f;
    public PlanetData[] planets = new PlanetData[0];
    public int planetCount;

    public int astroId { get { return id * 100; } }
}

public enum EPlanetType
{
    None = 0,
    Vocano = 1,
    Ocean = 2,
    Desert = 3,
    Ice = 4,
    Gas = 5,
}

/// <summary>Terrain of a planet: the modified height is the flat ground radius plus any recorded offset.</summary>
public class PlanetRawData
{
    public PlanetData planet;
    public float baseHeight;
    public List<KeyValuePair<Vector3, float>> modifications = new List<KeyValuePair<Vector3, float>>();

    public PlanetRawData(PlanetData planet)
    {
        this.planet = planet;
        baseHeight = planet.realRadius + 0.2f;
    }

    /// <summary>Ground radius in direction vpos; a modification applies within 2 m (arc) of its direction.</summary>
    public float QueryModifiedHeight(Vector3 vpos)
    {
        Vector3 dir = vpos.normalized;
        float h = baseHeight;
        foreach (KeyValuePair<Vector3, float> m in modifications)
            if (Vector3.Angle(dir, m.Key) * Mathf.Deg2Rad * planet.realRadius < 2f) h = baseHeight + m.Value;
        return h;
    }
}

public class PlanetAudio
{
    public int dirtyCount;
    public List<int> removedAudioIds = new List<int>();
    public void SetPlanetAudioDirty() { dirtyCount++; }
    public void RemoveAudioData(int id) { removedAudioIds.Add(id); }
}

public class PlanetData
{
    public GalaxyData galaxy;
    public StarData star;
    public int id;
    public int index;
    public string name;
    public string displayName;
    public EPlanetType type;
    public float radius = 200f;
    public float scale = 1f;
    /// <summary>Orbit radius around the star in AU (1 AU = 40 000 m).</summary>
    public float orbitRadius = 1f;
    public float orbitInclination;
    public float orbitLongitude;
    public float orbitPhase;
    public double orbitalPeriod = 3600.0;
    public double rotationPeriod = 600.0;
    public float rotationPhase;
    public float obliquity;
    public double sunDistance = 1.0;
    public float waterHeight;
    public bool levelized;
    public int[] gasItems = new int[0];
    public double[] gasSpeeds = new double[0];
    public PlanetRawData data;
    public PlanetFactory factory;
    public int factoryIndex = -1;
    public bool factoryLoaded;
    public bool factoryLoading;
    public PlanetAuxData aux;
    /// <summary>The planet's surface grid (set up by whoever creates the aux data).</summary>
    public PlanetGrid grid;
    public PlanetPhysics physics;
    public PlanetAudio audio;
    public GameObject gameObject;
    public UnityEngine.Object oceanMaterial;
    public VectorLF3 uPosition;
    public Quaternion runtimeRotation = Quaternion.identity;

    public int astroId { get { return id; } }
    public float realRadius { get { return radius * scale; } }

    /// <summary>Rotation of the orbit plane: longitude of the node about +Y, then the inclination.</summary>
    public Quaternion orbitRotation
    {
        get { return Quaternion.AngleAxis(orbitLongitude, Vector3.up) * Quaternion.AngleAxis(orbitInclination, Vector3.forward); }
    }

    /// <summary>
    /// Universe position and rotation at game time t (seconds): the planet moves on a circle of
    /// orbitRadius AU around the star (angle orbitPhase + 360 t / orbitalPeriod in the inclined
    /// plane) and spins about its axis (tilted by obliquity) by rotationPhase + 360 t / rotationPeriod.
    /// </summary>
    public void PredictUPose(double time, ref VectorLF3 pos, ref Quaternion rot)
    {
        double ang = (orbitPhase + 360.0 * time / (orbitalPeriod != 0.0 ? orbitalPeriod : 1.0)) * Math.PI / 180.0;
        double r = orbitRadius * 40000.0;
        VectorLF3 local = new VectorLF3(Math.Cos(ang) * r, 0.0, Math.Sin(ang) * r);
        Quaternion orbitQ = orbitRotation;
        VectorLF3 center = star != null ? star.uPosition : VectorLF3.zero;
        pos = center + Maths.QRotateLF(orbitQ, local);
        double spin = (rotationPhase + 360.0 * time / (rotationPeriod != 0.0 ? rotationPeriod : 1.0)) % 360.0;
        rot = orbitQ * Quaternion.AngleAxis(obliquity, Vector3.forward) * Quaternion.AngleAxis((float)-spin, Vector3.up);
    }

    /// <summary>Asks for the factory to be loaded; PlanetModelingManager.Update finishes it.</summary>
    public void LoadFactory()
    {
        if (factoryLoaded || factoryLoading) return;
        factoryLoading = true;
        PlanetModelingManager.RequestLoad(this);
    }

    public void UnloadFactory()
    {
        factoryLoaded = false;
        factoryLoading = false;
    }

    /// <summary>Called once the factory is loaded.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void NotifyFactoryLoaded()
    {
        factoryLoading = false;
        factoryLoaded = true;
    }
}

/// <summary>Finishes requested planet factory loads (one request per Update).</summary>
public static class PlanetModelingManager
{
    private static readonly Queue<PlanetData> factoryLoadRequests = new Queue<PlanetData>();

    public static void RequestLoad(PlanetData planet)
    {
        lock (factoryLoadRequests) factoryLoadRequests.Enqueue(planet);
    }

    public static void Update()
    {
        PlanetData p = null;
        lock (factoryLoadRequests) if (factoryLoadRequests.Count > 0) p = factoryLoadRequests.Dequeue();
        if (p != null && p.factoryLoading) p.NotifyFactoryLoaded();
    }
}

public struct TechState
{
    public bool unlocked;
    public int curLevel;
    public int maxLevel;
    public long hashUploaded;
    public long hashNeeded;
}

/// <summary>Research history: tech states, the research queue (techQueue[0] = current) and unlocked items.</summary>
public class GameHistoryData
{
    public Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();
    public int[] techQueue = new int[8];
    public HashSet<int> itemUnlocked = new HashSet<int>();
    public HashSet<int> recipeUnlocked = new HashSet<int>();
    public float dysonNodeLatitude = 20f;
    public float solarSailLife = 540f;
    public int blueprintLimit = 10;
    public int constructionDroneMovement = 1;
    public bool foundationUnlocked = true;

    /// <summary>Fresh history: every tech locked at level 0, raw items unlocked.</summary>
    public void Init()
    {
        techStates.Clear();
        itemUnlocked.Clear();
        recipeUnlocked.Clear();
        Array.Clear(techQueue, 0, techQueue.Length);
        foreach (TechProto t in LDB.techs.dataArray)
            techStates[t.ID] = new TechState { unlocked = false, curLevel = 0, maxLevel = t.MaxLevel, hashNeeded = t.HashNeeded };
        foreach (ItemProto it in LDB.items.dataArray)
            if (it.isRaw) itemUnlocked.Add(it.ID);
    }

    public int techQueueLength
    {
        get
        {
            int n = 0;
            while (n < techQueue.Length && techQueue[n] > 0) n++;
            return n;
        }
    }

    public int currentTech { get { return techQueue.Length > 0 ? techQueue[0] : 0; } }

    public int MaxTechQueueCount() { return techQueue.Length; }

    public TechState TechState(int techId)
    {
        TechState s;
        return techStates.TryGetValue(techId, out s) ? s : default(TechState);
    }

    public bool TechUnlocked(int techId)
    {
        TechState s;
        return techStates.TryGetValue(techId, out s) && s.unlocked;
    }

    public bool ItemUnlocked(int itemId) { return itemUnlocked.Contains(itemId); }

    public int TechQueuedCount(int techId)
    {
        int n = 0;
        for (int i = 0; i < techQueue.Length; i++) if (techQueue[i] == techId && techId > 0) n++;
        return n;
    }

    public bool TechInQueue(int techId) { return TechQueuedCount(techId) > 0; }

    private bool PreMet(int preId) { return TechUnlocked(preId) || TechInQueue(preId); }

    /// <summary>Exists, has levels left after the queued ones, the queue has room, prerequisites unlocked or queued.</summary>
    public bool CanEnqueueTech(int techId)
    {
        TechProto proto = LDB.techs.Select(techId);
        if (proto == null || !techStates.ContainsKey(techId)) return false;
        TechState s = techStates[techId];
        if (s.unlocked || s.curLevel + TechQueuedCount(techId) >= s.maxLevel) return false;
        if (techQueueLength >= techQueue.Length) return false;
        bool any = false;
        bool all = true;
        foreach (int pre in proto.PreTechs) { if (PreMet(pre)) any = true; else all = false; }
        if (proto.PreTechs.Length > 0 && !(proto.PreTechsMax ? any : all)) return false;
        foreach (int pre in proto.PreTechsImplicit) if (!PreMet(pre)) return false;
        return true;
    }

    /// <summary>Appends the tech to the end of the queue (when there is room).</summary>
    public void EnqueueTech(int techId)
    {
        if (techId <= 0 || LDB.techs.Select(techId) == null) return;
        int n = techQueueLength;
        if (n < techQueue.Length) techQueue[n] = techId;
    }

    /// <summary>Removes the head of the queue.</summary>
    public void DequeueTech()
    {
        int n = techQueueLength;
        if (n == 0) return;
        Array.Copy(techQueue, 1, techQueue, 0, techQueue.Length - 1);
        techQueue[techQueue.Length - 1] = 0;
    }

    /// <summary>Drops unknown, unlocked and surplus-level entries and closes gaps.</summary>
    public void VerifyTechQueue()
    {
        List<int> keep = new List<int>();
        for (int i = 0; i < techQueue.Length; i++)
        {
            int t = techQueue[i];
            if (t <= 0 || LDB.techs.Select(t) == null) continue;
            TechState s = TechState(t);
            int queued = 0;
            foreach (int k in keep) if (k == t) queued++;
            if (s.unlocked || s.curLevel + queued >= s.maxLevel) continue;
            keep.Add(t);
        }
        Array.Clear(techQueue, 0, techQueue.Length);
        for (int i = 0; i < keep.Count; i++) techQueue[i] = keep[i];
    }

    /// <summary>The current tech is the queue head; clears a head that is no longer researchable.</summary>
    public void VerifyCurrentTech()
    {
        int t = currentTech;
        if (t > 0 && (LDB.techs.Select(t) == null || TechUnlocked(t))) DequeueTech();
    }

    /// <summary>Researches one level of the tech: unlocks it at its last level, and its recipes' items.</summary>
    public void UnlockTech(int techId)
    {
        TechProto proto = LDB.techs.Select(techId);
        if (proto == null) return;
        TechState s = TechState(techId);
        s.maxLevel = proto.MaxLevel;
        if (s.unlocked) return;
        s.curLevel++;
        s.hashUploaded = 0;
        s.hashNeeded = proto.HashNeeded;
        if (s.curLevel >= s.maxLevel) { s.curLevel = s.maxLevel; s.unlocked = true; }
        techStates[techId] = s;
        foreach (int rid in proto.UnlockRecipes)
        {
            recipeUnlocked.Add(rid);
            RecipeProto r = LDB.recipes.Select(rid);
            if (r != null) foreach (int res in r.Results) itemUnlocked.Add(res);
        }
        if (techId == 1523) dysonNodeLatitude = Mathf.Max(dysonNodeLatitude, 10f * s.curLevel);
        if (currentTech == techId) DequeueTech();
    }
}

/// <summary>Language of the game. Default: Simplified Chinese (LCID 2052).</summary>
public static class Localization
{
    public const int LCID_ZHCN = 2052;
    public const int LCID_ENUS = 1033;
    private static int currentLcid = LCID_ZHCN;

    /// <summary>Optional translations of key texts, used while the language is Chinese.</summary>
    public static Dictionary<string, string> zhcnTable = new Dictionary<string, string>();

    public static event Action OnLanguageChange;

    public static int CurrentLanguageLCID { get { return currentLcid; } }
    public static bool isZHCN { get { return currentLcid == LCID_ZHCN; } }

    /// <summary>Switches the game language and raises OnLanguageChange.</summary>
    public static void SwitchLanguage(int lcid)
    {
        if (lcid == currentLcid) return;
        currentLcid = lcid;
        if (OnLanguageChange != null) OnLanguageChange();
    }

    /// <summary>The text in the current language (the text itself when there is no table entry).</summary>
    public static string Translate(this string s)
    {
        if (s == null) return null;
        string t;
        if (isZHCN && zhcnTable.TryGetValue(s, out t)) return t;
        return s;
    }
}

/// <summary>All statistics of the game.</summary>
public class GameStatData
{
    public ProductionStatistics production;
    public KillStatistics kill;
}

/// <summary>Item flow per factory: total[0..6] production by time level, total[7..13] consumption.</summary>
public class ProductStat
{
    public int itemId;
    public long[] total = new long[14];
}

public class FactoryProductionStat
{
    public ProductStat[] productPool = new ProductStat[16];
    public int productCursor = 1;
    /// <summary>Item id to productPool slot (0 = none).</summary>
    public int[] productIndices = new int[12000];

    private ProductStat Stat(int itemId)
    {
        if (itemId <= 0 || itemId >= productIndices.Length) return null;
        int pi = productIndices[itemId];
        if (pi > 0) return productPool[pi];
        if (productCursor >= productPool.Length) Array.Resize(ref productPool, productPool.Length * 2);
        ProductStat st = new ProductStat { itemId = itemId };
        productPool[productCursor] = st;
        productIndices[itemId] = productCursor++;
        return st;
    }

    /// <summary>Counts produced items into every production time level.</summary>
    public void AddProduction(int itemId, long count)
    {
        ProductStat st = Stat(itemId);
        if (st != null) for (int i = 0; i <= 6; i++) st.total[i] += count;
    }

    /// <summary>Counts consumed items into every consumption time level.</summary>
    public void AddConsumption(int itemId, long count)
    {
        ProductStat st = Stat(itemId);
        if (st != null) for (int i = 7; i <= 13; i++) st.total[i] += count;
    }
}

public class ProductionStatistics
{
    public GameData gameData;
    /// <summary>One stat per factory index.</summary>
    public FactoryProductionStat[] factoryStatPool = new FactoryProductionStat[8];
    /// <summary>Favourite flags per item id (slot 0 unused).</summary>
    public int[] favoriteIds = new int[12000];
    /// <summary>Generation capacity (W) of the last RefreshPowerGenerationCapacites scope.</summary>
    public long totalGenCapacity;

    public ProductionStatistics(GameData gameData) { this.gameData = gameData; }

    /// <summary>
    /// Sums the generators' capacity (genEnergyPerTick * 60 W per built generator) over the factories
    /// in scope: 0 = all, a star astroId (multiple of 100) = its planets, otherwise one planet.
    /// </summary>
    public void RefreshPowerGenerationCapacites(int astroFilter)
    {
        long cap = 0;
        if (gameData != null && gameData.factories != null)
        {
            int n = Math.Min(gameData.factoryCount, gameData.factories.Length);
            for (int i = 0; i < n; i++)
            {
                PlanetFactory f = gameData.factories[i];
                if (f == null || f.planet == null) continue;
                PlanetData p = f.planet;
                bool inScope = astroFilter == 0
                    || (astroFilter % 100 == 0 && p.star != null && p.star.astroId == astroFilter)
                    || p.astroId == astroFilter;
                if (!inScope || f.entityPool == null) continue;
                int cursor = Math.Min(f.entityCursor, f.entityPool.Length);
                for (int e = 1; e < cursor; e++)
                {
                    int pid = f.entityPool[e].protoId;
                    if (pid <= 0) continue;
                    ItemProto ip = LDB.items.Select(pid);
                    if (ip != null && ip.prefabDesc != null && ip.prefabDesc.isPowerGen) cap += ip.prefabDesc.genEnergyPerTick * 60L;
                }
            }
        }
        totalGenCapacity = cap;
    }
}

/// <summary>Kills of one model: total[0..6] by time level.</summary>
public class KillStat
{
    public long[] total = new long[7];
}

/// <summary>Kill statistics of one astro (star or factory planet): one KillStat per model id.</summary>
public class AstroKillStat
{
    public int astroId;
    public KillStat[] killStatPool = new KillStat[1024];

    /// <summary>Counts kills of a model into every time level.</summary>
    public void AddKill(int modelId, long count)
    {
        if (modelId <= 0 || modelId >= killStatPool.Length) return;
        if (killStatPool[modelId] == null) killStatPool[modelId] = new KillStat();
        for (int i = 0; i < 7; i++) killStatPool[modelId].total[i] += count;
    }
}

public class KillStatistics
{
    /// <summary>Per star id.</summary>
    public AstroKillStat[] starKillStatPool = new AstroKillStat[2];
    /// <summary>Per factory index.</summary>
    public AstroKillStat[] factoryKillStatPool = new AstroKillStat[8];
    /// <summary>Favourite flags per model id (slot 0 unused).</summary>
    public int[] favoriteIds = new int[1024];
}

public struct CombatStat
{
    public int id;
    public int originAstroId;
    public int astroId;
    public int hp;
    public int hpMax;
    public static CombatStat empty = default(CombatStat);
}

public struct ConstructStat
{
    public int id;
    public int entityId;
    public int prebuildId;
}

/// <summary>The stand-in game's frame: advances the tick and runs the game's per-frame parts.</summary>
public class GameLoop : MonoBehaviour
{
    public void Update()
    {
        if (GameMain.data == null) return;
        bool step = GameMain.isRunning && (!GameMain.isPaused || GameMain.fullscreenPauseUnlockFrames > 0);
        if (GameMain.fullscreenPauseUnlockFrames > 0) GameMain.fullscreenPauseUnlockFrames--;
        if (step) GameMain.gameTick++;
        PlanetModelingManager.Update();
        StandInFrames.Factory();
        StandInFrames.Build();
        StandInFrames.UI();
    }
}

public static partial class StandInWorld
{
    private static GameObject gameLoopObject;

    /// <summary>Loads the small stand-in world: protos, galaxy, star, planets, factory, player, UI; creates the GameLoop.</summary>
    public static void Load()
    {
        StandInProtos.Load();

        GameData data = new GameData();
        GameMain.instance = GameMain.instance ?? new GameMain();
        GameMain.data = data;
        GameMain.logic = new GameLogic();
        GameMain.gameTick = 0;
        GameMain.isRunning = true;
        GameMain.isPaused = false;
        GameMain.isFullscreenPaused = false;
        DSPGame.IsMenuDemo = false;

        // Galaxy: one star with a rocky planet (radius 200) and a gas giant.
        GalaxyData galaxy = new GalaxyData();
        StarData star = new StarData { galaxy = galaxy, id = 1, index = 0, name = "Stand-in Star", uPosition = new VectorLF3(0.0, 0.0, 0.0), luminosity = 1f, dysonRadius = 1.5f, physicsRadius = 2400f };
        star.displayName = star.name;
        PlanetData rocky = new PlanetData { galaxy = galaxy, star = star, id = 101, index = 0, name = "Stand-in Planet", type = EPlanetType.Ocean, radius = 200f, scale = 1f,
            orbitRadius = 1f, orbitInclination = 3f, orbitLongitude = 0f, orbitPhase = 0f, orbitalPeriod = 4800.0, rotationPeriod = 600.0, obliquity = 20f, sunDistance = 1.0, waterHeight = 0f };
        PlanetData gas = new PlanetData { galaxy = galaxy, star = star, id = 102, index = 1, name = "Stand-in Gas Giant", type = EPlanetType.Gas, radius = 80f, scale = 10f,
            orbitRadius = 2.5f, orbitInclination = 5f, orbitLongitude = 40f, orbitPhase = 120f, orbitalPeriod = 19000.0, rotationPeriod = 900.0, obliquity = 8f, sunDistance = 2.5,
            gasItems = new[] { 1120, 1121 }, gasSpeeds = new[] { 0.8, 0.1 } };
        foreach (PlanetData p in new[] { rocky, gas })
        {
            p.displayName = p.name;
            p.data = new PlanetRawData(p);
            p.audio = new PlanetAudio();
            VectorLF3 pos = default(VectorLF3); Quaternion rot = Quaternion.identity;
            p.PredictUPose(0.0, ref pos, ref rot);
            p.uPosition = pos; p.runtimeRotation = rot;
        }
        star.planets = new[] { rocky, gas };
        star.planetCount = 2;
        galaxy.stars = new[] { star };
        galaxy.starCount = 1;
        data.galaxy = galaxy;
        data.localStar = star;
        data.localPlanet = rocky;

        // Dyson sphere with its swarm; dark-fog sector; transport.
        data.dysonSpheres = new DysonSphere[1];
        data.CreateDysonSphere(0);
        // The swarm has one orbit carrying sails.
        DysonSwarm swarm = data.dysonSpheres[0].swarm;
        swarm.NewOrbitAtIndex(1, 45000f, Quaternion.AngleAxis(30f, Vector3.right));
        swarm.orbits[1].count = 120;
        data.spaceSector = new SpaceSector { dfHives = new EnemyDFHiveSystem[1] };
        GameMain.spaceSector = data.spaceSector;
        data.galacticTransport = new GalacticTransport { gameData = data };

        // History: electromagnetism and the electromagnetic matrix researched.
        data.history = new GameHistoryData();
        data.history.Init();
        data.history.UnlockTech(1001);
        data.history.UnlockTech(1002);

        // Statistics.
        data.statistics = new GameStatData { production = new ProductionStatistics(data), kill = new KillStatistics() };
        data.statistics.production.factoryStatPool[0] = new FactoryProductionStat();
        data.statistics.kill.starKillStatPool[star.id] = new AstroKillStat { astroId = star.astroId };
        data.statistics.kill.factoryKillStatPool[0] = new AstroKillStat { astroId = rocky.astroId };
        // A little history in the pools: ore mined and smelted, raiders killed; favourites marked.
        FactoryProductionStat fps = data.statistics.production.factoryStatPool[0];
        fps.AddProduction(1001, 1200); fps.AddConsumption(1001, 600); fps.AddProduction(1101, 600);
        fps.AddProduction(1002, 480);
        data.statistics.production.favoriteIds[1001] = 1;
        data.statistics.production.favoriteIds[1101] = 1;
        data.statistics.kill.factoryKillStatPool[0].AddKill(501, 12);
        data.statistics.kill.starKillStatPool[star.id].AddKill(503, 1);
        data.statistics.kill.favoriteIds[501] = 1;
        data.statistics.kill.favoriteIds[503] = 1;

        // Scenario: three cosmic messages (not found; found and read; found, unread, decoration cooling down).
        GameMain.gameScenario = new GameScenarioLogic();
        DoodadManager dm = GameMain.gameScenario.doodadManager;
        dm.messages = new DoodadData[]
        {
            null,
            new DoodadData { id = 1, objId = 11, cosmicMsgProtoId = 1, starId = 1, decorationReadyTick = 0 },
            new DoodadData { id = 2, objId = 12, cosmicMsgProtoId = 2, starId = 1, decorationReadyTick = 0, read = true },
            new DoodadData { id = 3, objId = 13, cosmicMsgProtoId = 3, starId = 1, decorationReadyTick = 216000 },
        };
        dm.foundObjIds.Add(12);
        dm.foundObjIds.Add(13);

        // The local planet's factory.
        PlanetFactory factory = new PlanetFactory();
        factory.planet = rocky;
        factory.planetId = rocky.id;
        factory.index = 0;
        data.factories = new PlanetFactory[8];
        data.factories[0] = factory;
        data.factoryCount = 1;
        rocky.factory = factory;
        rocky.factoryIndex = 0;
        StandInWorld.FillFactory(factory);
        rocky.NotifyFactoryLoaded();

        data.mainPlayer = StandInWorld.MakePlayer(rocky);
        StandInWorld.MakeUI();

        if (gameLoopObject == null)
        {
            gameLoopObject = new GameObject("GameLoop");
            gameLoopObject.AddComponent<GameLoop>();
        }
    }
}
