    public partial class UIRoot : UnityEngine.MonoBehaviour { }
    public partial class UIGame { }
    public partial class UIBuildMenu { }
    public partial class UIRealtimeTip { }
    public partial class UIPlanetGlobe { }
    public partial class UIComboBox { }
    public partial class UIStatisticsWindow { }
    public partial class UIMinimap3DControl { }
    public partial class UIMessageBox { }
    public partial class UIItemup { }
    public partial class UIGeneralTips { }
    public partial class UIButton { }
    public partial class UICursor { }
    public partial class ObjectRenderer { }
    public partial class VegeRenderer : ObjectRenderer { }
    public partial class LabRenderer : ObjectRenderer { }
    public partial class InserterRenderer : ObjectRenderer { }
    public partial class DynamicRenderer : ObjectRenderer { }
    public partial class GPUInstancingManager { }
    public partial class PlanetSimulator : UnityEngine.MonoBehaviour { }
public static partial class StandInFrames { /// <summary>UI part of the stand-in game's frame (open windows' _OnUpdate ...).</summary>
    public static void UI() { } }
public static partial class StandInWorld { /// <summary>Creates UIRoot / UIGame and the game windows.</summary>
    public static void MakeUI() { } }
