    public partial class PlanetFactory { }
    public partial struct EntityData { }
    public partial struct PrebuildData { }
    public partial class CargoTraffic { }
    public partial struct BeltComponent { }
    public partial class CargoPath { }
    public partial struct Cargo { }
    public partial class CargoContainer { }
    public partial class FactorySystem { }
    public partial class PowerSystem { }
    public partial class StationComponent { }
    public partial struct StationStore { }
    public partial class StorageComponent { }
    public partial struct InserterComponent { }
    public partial struct LabComponent { }
    public partial struct MinerComponent { }
    public partial struct AssemblerComponent { }
    public partial struct PowerGeneratorComponent { }
    public partial struct PowerExchangerComponent { }
    public partial struct PowerAccumulatorComponent { }
    public partial class PowerNetwork { }
    public partial struct VeinData { }
    public enum EVeinType { }
    public enum EMinerType { }
    public enum EObjectType { }
    public partial class FactoryStorage { }
    public partial class PlanetTransport { }
    public partial class DefenseSystem { }
    public partial class ConstructionSystem { }
    public partial class PlatformSystem { }
    public partial class DigitalSystem { }
    public partial struct EnemyData { }
    public partial class EnemyDFHiveSystem { }
    public partial class EnemyDFGroundSystem { }
    public partial class CombatGroundSystem { }
    public partial class DispenserComponent { }
    public partial struct DispenserStore { }
    public partial struct TurretComponent { }
    public partial struct TankComponent { }
    public partial struct SiloComponent { }
    public partial struct EjectorComponent { }
    public partial struct SpraycoaterComponent { }
    public partial struct PilerComponent { }
    public partial struct FractionatorComponent { }
    public partial struct MarkerComponent { }
    public partial struct DroneComponent { }
    public partial struct BattleBaseComponent { }
    public partial struct DFRelayComponent { }
    public partial class HashSystem { }
    public partial class MiniBlockContainer { }
    public partial class WarningSystem { }
    public partial struct WarningData { }
    public partial struct RecipeExecuteData { }
    public enum ESandSource { }
    public enum ETargetType { }
    public enum EMarkerVisibility { }
    public enum EMarkerDetailLevel { }
    public partial class PlanetATField { }
    public partial class ModuleFleet { }
    public partial class ModuleFighter { }
public partial class PlanetFactory { public void PlanetReformAll(int reformType, int reformColor, bool bury) {} public void PlanetReformRevert() {} }
public static partial class StandInFrames { /// <summary>Factory part of the stand-in game's frame (construction tick ...).</summary>
    public static void Factory() { } }
public static partial class StandInWorld { /// <summary>Fills the loaded planet's factory (veins, belts with cargo, sorters, buildings, a prebuild).</summary>
    public static void FillFactory(PlanetFactory factory) { } }
