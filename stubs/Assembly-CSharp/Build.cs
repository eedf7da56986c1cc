    public partial class Player { }
    public partial class PlayerController { }
    public partial class Mecha { }
    public partial class PlayerAction_Build { }
    public partial class BuildTool { }
    public partial class BuildTool_Click : BuildTool { }
    public partial class BuildTool_Path : BuildTool { }
    public partial class BuildTool_Inserter : BuildTool { }
    public partial class BuildTool_BlueprintCopy : BuildTool { }
    public partial class BuildTool_BlueprintPaste : BuildTool { }
    public partial class BuildTool_Addon : BuildTool { }
    public partial class BuildPreview { }
    public partial class BuildModel { }
    public enum EBuildCondition { }
    public partial class PlayerControlGizmo { }
    public partial class RaycastLogic { }
    public static partial class Phys { }
    public partial class PlayerMove_Walk { }
    public partial class PlayerPackageUtility { }
    public partial class BlueprintData { }
    public partial class BlueprintBuilding { }
    public partial class BlueprintArea { }
    public static partial class BlueprintUtils { }
    public partial struct BPGratBox { }
    public partial class PlanetAuxData { }
    public partial class PlanetGrid { }
    public partial class PlanetPhysics { }
    public partial struct ColliderData { }
    public partial class ColliderPool { }
    public partial struct ColliderContainer { }
    public partial class ColliderObject { }
    public partial class NearColliderLogic { }
    public enum EColliderShape { }
    public static partial class VFInput { }
public static partial class StandInFrames { /// <summary>Build part of the stand-in game's frame (active build tool steps ...).</summary>
    public static void Build() { } }
public static partial class StandInWorld { /// <summary>Creates the player with its package, controller and build actions.</summary>
    public static Player MakePlayer(PlanetData planet) { return null; } }
