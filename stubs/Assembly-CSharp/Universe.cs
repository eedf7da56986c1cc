    public static partial class GameMain { }
    public partial class GameData { }
    public static partial class DSPGame { }
    public partial class GameScenarioLogic { }
    public partial class GameLogic { }
    public partial class GalaxyData { }
    public partial class StarData { }
    public partial class PlanetData { }
    public enum EPlanetType { }
    public static partial class PlanetModelingManager { }
    public partial class SpaceSector { }
    public partial class GalacticTransport { }
    public static partial class LDB { }
    public partial class ItemProto { }
    public partial class ModelProto { }
    public partial class PrefabDesc { }
    public partial class TechProto { }
    public partial class VeinProto { }
    public partial class GameHistoryData { }
    public partial struct TechState { }
    public partial class DysonSphere { }
    public partial class DysonSwarm { }
    public partial class DysonSphereLayer { }
    public partial class DysonBlueprintData { }
    public enum DysonBlueprintDataIOError { }
    public enum EDysonBlueprintType { }
    public partial struct SailOrbit { }
    public static partial class Localization { }
    public partial class ProductionStatistics { }
    public partial class FactoryProductionStat { }
    public partial class ProductStat { }
    public partial class KillStatistics { }
    public partial class AstroKillStat { }
    public partial class KillStat { }
    public partial class CombatStat { }
    public partial class ConstructStat { }
    public partial class DoodadManager { }
    public partial class DoodadData { }
    public partial struct VectorLF3 { }
    public static partial class Maths { }
    public partial struct IntVector4 { }
public static partial class StandInWorld { /// <summary>Loads the small stand-in world: protos, galaxy, star, planets, factory, player, UI; creates the GameLoop.</summary>
    public static void Load() { } }
