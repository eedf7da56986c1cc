// Stand-in for the game's player and build-action types (Player, PlayerController, Mecha, PlayerAction_Build, VFInput ...): plain replacement, see README.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The player: position on the local planet, hand, package, mecha and controller.</summary>
public partial class Player
{
    public int id = 1;
    public GameData gameData;
    public PlanetData planetData;
    public PlanetFactory factory { get { return planetData != null ? planetData.factory : null; } }
    public Vector3 position;
    public VectorLF3 uPosition;
    public Quaternion rotation = Quaternion.identity;
    public StorageComponent package;
    public PlayerPackageUtility packageUtility;
    public int inhandItemId;
    public int inhandItemCount;
    public int inhandItemInc;
    public long sandCount = 100000;
    public Mecha mecha;
    public PlayerController controller;
    public PlayerControlGizmo gizmo;

    public void SetHandItems(int itemId, int itemCount, int itemInc)
    {
        inhandItemId = itemCount > 0 ? itemId : 0;
        inhandItemCount = itemId > 0 ? itemCount : 0;
        inhandItemInc = inhandItemId > 0 ? itemInc : 0;
    }

    /// <summary>Uses up to count items from the hand; returns how many were used.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int UseHandItems(int count, ref int inc)
    {
        if (inhandItemId <= 0 || inhandItemCount <= 0 || count <= 0) { inc = 0; return 0; }
        int used = Math.Min(count, inhandItemCount);
        int takenInc = inhandItemCount > 0 ? inhandItemInc * used / inhandItemCount : 0;
        inhandItemCount -= used;
        inhandItemInc -= takenInc;
        inc = takenInc;
        if (inhandItemCount <= 0) SetHandItems(0, 0, 0);
        return used;
    }

    /// <summary>Puts the hand's items back into the package; what does not fit stays in hand.</summary>
    public void ThrowHandItems()
    {
        if (inhandItemId <= 0 || inhandItemCount <= 0) { SetHandItems(0, 0, 0); return; }
        int added = TryAddItemToPackage(inhandItemId, inhandItemCount, inhandItemInc, false, 0, false);
        int left = inhandItemCount - added;
        SetHandItems(inhandItemId, left, left > 0 ? inhandItemInc : 0);
    }

    /// <summary>Adds items to the package; returns the count added (the rest is dropped when throwTrash).</summary>
    public int TryAddItemToPackage(int itemId, int count, int inc, bool throwTrash, int objId = 0, bool playerRefund = false)
    {
        if (itemId <= 0 || count <= 0) return 0;
        if (package == null) return 0;
        int remainInc;
        int added = package.AddItem(itemId, count, inc, out remainInc);
        if (added < count && throwTrash) trashCount += count - added;
        return added;
    }

    /// <summary>Items dropped because the package was full.</summary>
    public int trashCount;

    /// <summary>Sends items to the player: into the package (or hand when it holds that item); the counts left are written back.</summary>
    public void SendItemToPlayer(ref int itemId, ref int itemCount, ref int itemInc, bool sendToPackage, object sentList)
    {
        if (itemId <= 0 || itemCount <= 0) return;
        int added;
        if (!sendToPackage && inhandItemId == itemId)
        {
            inhandItemCount += itemCount; inhandItemInc += itemInc; added = itemCount;
        }
        else
        {
            added = TryAddItemToPackage(itemId, itemCount, itemInc, false, 0, false);
        }
        int addedInc = itemCount > 0 ? itemInc * added / itemCount : 0;
        itemCount -= added;
        itemInc -= addedInc;
        if (itemCount <= 0) { itemId = 0; itemCount = 0; itemInc = 0; }
    }

    public void SetSandCount(long newSandCount, ESandSource source)
    {
        sandCount = Math.Max(0L, newSandCount);
    }
}

/// <summary>Reads the player's package counts (hooked by the builder-mode patch).</summary>
public partial class PlayerPackageUtility
{
    public Player player;
    public PlayerPackageUtility() { }
    public PlayerPackageUtility(Player player) { this.player = player; }

    /// <summary>Items of that id in package and hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetPackageItemCount(int itemId)
    {
        if (player == null || itemId <= 0) return 0;
        int n = player.package != null ? player.package.GetItemCount(itemId) : 0;
        if (player.inhandItemId == itemId) n += player.inhandItemCount;
        return n;
    }
}

/// <summary>The command state of the controller (mode, stage, test position).</summary>
public struct CommandState
{
    public int mode;
    public int stage;
    public int state;
    public Vector3 test;
    public Vector3 target;
}

/// <summary>The player's controller (a MonoBehaviour on the player object).</summary>
public partial class PlayerController : MonoBehaviour
{
    public Player player;
    public GameData gameData;
    public PlayerAction_Build actionBuild;
    public PlayerMove_Walk actionWalk;
    public Component rigid;
    public CommandState cmd;
    public float vertSpeed;
    /// <summary>Colliders within this distance of the player are kept live each frame.</summary>
    public float NearColliderRange = 150f;

    public void Init(Player player)
    {
        this.player = player;
        gameData = player.gameData;
        actionBuild = new PlayerAction_Build();
        actionBuild.Init(player);
        actionWalk = new PlayerMove_Walk();
        actionWalk.Init(player);
        rigid = this;
    }

    /// <summary>Opens blueprint paste mode with that blueprint.</summary>
    public void OpenBlueprintPasteMode(BlueprintData blueprint, string path, bool fromCopy)
    {
        if (actionBuild == null) return;
        actionBuild.blueprintClipboard = blueprint;
        actionBuild.blueprintCopyTool.isOpen = false;
        actionBuild.blueprintPasteTool.Open(blueprint, path, fromCopy);
        cmd.mode = 1;
    }

    /// <summary>Opens blueprint copy (selection) mode.</summary>
    public void OpenBlueprintCopyMode()
    {
        if (actionBuild == null) return;
        actionBuild.blueprintPasteTool.isOpen = false;
        actionBuild.blueprintCopyTool.isOpen = true;
        cmd.mode = 1;
    }

    /// <summary>Runs the controller's part of a frame: walking, pick ray, build actions, gizmo.</summary>
    public void GameTick(long time)
    {
        if (player == null) return;
        if (actionWalk != null) actionWalk.AlwaysUpdate();
        PlanetData planet = player.planetData;
        RaycastLogic ray = planet != null && planet.physics != null ? planet.physics.raycastLogic : null;
        if (planet != null && planet.physics != null && planet.physics.nearColliderLogic != null)
            planet.physics.nearColliderLogic.ActiveCollidersInArea(player.position, NearColliderRange);
        if (ray != null) ray.GameTick();
        if (actionBuild != null) actionBuild.GameTick(time);
        if (player.gizmo != null) player.gizmo.GameTick(ray);
    }
}

/// <summary>Walking movement: grounded state kept from the player's height.</summary>
public partial class PlayerMove_Walk
{
    public Player player;
    public PlayerController controller;
    public bool isGrounded = true;

    public void Init(Player player) { this.player = player; controller = player.controller; }

    /// <summary>Called every frame: grounded when the player stands on the planet surface.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AlwaysUpdate()
    {
        if (player == null) return;
        if (controller == null) controller = player.controller;
        PlanetData planet = player.planetData;
        if (planet == null) { isGrounded = false; return; }
        float h = player.position.magnitude - planet.realRadius;
        isGrounded = h < 0.5f;
        if (controller != null && isGrounded) controller.vertSpeed = 0f;
    }
}

/// <summary>The player's gizmo: what the mouse is over.</summary>
public partial class PlayerControlGizmo
{
    public Player player;
    private EObjectType mouseOverTargetType;
    private int mouseOverTargetId;

    public PlayerControlGizmo() { }
    public PlayerControlGizmo(Player player) { this.player = player; }

    /// <summary>Keeps the mouse-over target equal to the pick ray's entity.</summary>
    public void GameTick(RaycastLogic ray)
    {
        mouseOverTargetType = default(EObjectType);
        mouseOverTargetId = ray != null && ray.castSucceed ? ray.castEntityId : 0;
    }
}

/// <summary>The mecha: build reach and its modules.</summary>
public partial class Mecha
{
    public Player player;
    public float buildArea = 80f;
    public GameHistoryData history;
    public MechaConstructionModule constructionModule = new MechaConstructionModule();
    public MechaGroundCombatModule groundCombatModule = new MechaGroundCombatModule();
    public Mecha() { }
    public Mecha(Player player) { this.player = player; }
}

/// <summary>The mecha's construction drones and their target lists.</summary>
public class MechaConstructionModule
{
    public int droneIdleCount = 4;
    public int buildTargetTotalCount;
    public int repairTargetTotalCount;
    public int autoReconstructTargetTotalCount;
    public int[] buildTargets = new int[16];
    public int[] repairTargets = new int[16];
    public int[] autoReconstructTargets = new int[16];
    public List<int> tmpTargets = new List<int>();
    public HashSet<int> tmpTargetsHash = new HashSet<int>();
    public int checkItemCursor;
}

/// <summary>The mecha's ground fleets.</summary>
public class MechaGroundCombatModule
{
    public ModuleFleet[] moduleFleets = new ModuleFleet[0];
    public int removedFleetCount;

    public void RemoveFleetDirectly(int index)
    {
        if (moduleFleets == null || index < 0 || index >= moduleFleets.Length) return;
        removedFleetCount++;
    }
}

/// <summary>Cursor text and state shown by the build action.</summary>
public partial class BuildModel
{
    public int cursorState;
    public string cursorText = "";
}

/// <summary>The build action of the player: the build tools, the active one and dismantling.</summary>
public partial class PlayerAction_Build
{
    public Player player;
    public PlayerController controller;
    public BuildModel model = new BuildModel();
    public PlanetAuxData planetAux;
    public PlanetFactory factory;
    public PlanetData planet;
    public BuildTool[] tools;
    public BuildTool activeTool;
    public BuildTool_Click clickTool;
    public BuildTool_Path pathTool;
    public BuildTool_Inserter inserterTool;
    public BuildTool_Addon addonTool;
    public BuildTool_BlueprintCopy blueprintCopyTool;
    public BuildTool_BlueprintPaste blueprintPasteTool;
    public BlueprintData blueprintClipboard;
    public int dismantledCount;
    public bool active;

    public void Init(Player player)
    {
        this.player = player;
        controller = player.controller;
        clickTool = new BuildTool_Click();
        pathTool = new BuildTool_Path();
        inserterTool = new BuildTool_Inserter();
        addonTool = new BuildTool_Addon();
        blueprintCopyTool = new BuildTool_BlueprintCopy();
        blueprintPasteTool = new BuildTool_BlueprintPaste();
        tools = new BuildTool[] { clickTool, pathTool, inserterTool, addonTool, blueprintCopyTool, blueprintPasteTool };
        for (int i = 0; i < tools.Length; i++) tools[i].Init(this);
        UpdatePlanet();
    }

    void UpdatePlanet()
    {
        planet = player != null ? player.planetData : null;
        factory = planet != null ? planet.factory : null;
        planetAux = planet != null ? planet.aux : null;
    }

    /// <summary>The tool the current state asks for: blueprint modes, else by the hand item's kind.</summary>
    public BuildTool DetermineActive()
    {
        if (blueprintPasteTool.isOpen) return blueprintPasteTool;
        if (blueprintCopyTool.isOpen) return blueprintCopyTool;
        if (addonTool.isOpen) return addonTool;
        if (player == null || player.inhandItemId <= 0) return null;
        ItemProto item = LDB.items.Select(player.inhandItemId);
        PrefabDesc desc = item != null ? item.prefabDesc : null;
        if (desc == null) return null;
        if (desc.isBelt) return pathTool;
        if (desc.isInserter) return inserterTool;
        return clickTool;
    }

    public void SetActiveTool(BuildTool tool)
    {
        if (tool == activeTool) return;
        if (activeTool != null) activeTool._Close();
        activeTool = tool;
        if (activeTool != null) activeTool._Open();
        active = activeTool != null;
    }

    /// <summary>One frame of the build action: picks the tool and runs its steps.</summary>
    public void GameTick(long time)
    {
        UpdatePlanet();
        SetActiveTool(DetermineActive());
        if (activeTool != null) activeTool._GameTick(time);
    }

    /// <summary>Closes the active tool and the blueprint modes.</summary>
    public void Close()
    {
        blueprintPasteTool.isOpen = false;
        blueprintCopyTool.isOpen = false;
        addonTool.isOpen = false;
        SetActiveTool(null);
        if (controller != null) controller.cmd.mode = 0;
    }

    /// <summary>Items refunded for dismantling that object (1 of its item; prebuilds refund what was paid).</summary>
    public int ObjectAssetValue(int objId)
    {
        if (factory == null) UpdatePlanet();
        if (factory == null) return 0;
        if (objId > 0)
        {
            if (objId >= factory.entityPool.Length || factory.entityPool[objId].id != objId) return 0;
            return 1;
        }
        if (objId < 0)
        {
            int pid = -objId;
            if (pid >= factory.prebuildPool.Length || factory.prebuildPool[pid].id != pid) return 0;
            return factory.prebuildPool[pid].itemRequired > 0 ? 0 : 1;
        }
        return 0;
    }

    /// <summary>Bookkeeping before an object is dismantled.</summary>
    public void NotifyDismantled(int objId)
    {
        dismantledCount++;
    }

    /// <summary>Dismantles an entity (objId &gt; 0) or prebuild (objId &lt; 0) and refunds its item to the player.</summary>
    public bool DoDismantleObject(int objId)
    {
        UpdatePlanet();
        if (factory == null || objId == 0) return false;
        if (objId > 0)
        {
            if (objId >= factory.entityPool.Length || factory.entityPool[objId].id != objId) return false;
            int protoId = factory.entityPool[objId].protoId;
            int value = ObjectAssetValue(objId);
            NotifyDismantled(objId);
            factory.RemoveEntityWithComponents(objId, factory.entityPool[objId].beltId <= 0);
            if (player != null && value > 0) player.TryAddItemToPackage(protoId, value, 0, true, objId, true);
            return true;
        }
        int pid = -objId;
        if (pid >= factory.prebuildPool.Length || factory.prebuildPool[pid].id != pid) return false;
        int pproto = factory.prebuildPool[pid].protoId;
        int pvalue = ObjectAssetValue(objId);
        NotifyDismantled(objId);
        factory.prebuildPool[pid] = default(PrebuildData);
        if (player != null && pvalue > 0) player.TryAddItemToPackage(pproto, pvalue, 0, true, objId, true);
        return true;
    }
}

/// <summary>Input state flags of the game (set every frame from the engine's input).</summary>
public static partial class VFInput
{
    // The GUI flags hold for the frame after the one they were set in (GUI code sets them after
    // the game's update, so the next frame's update still sees them), then read false again.
    static int frame = 1;
    static int inputingFrame = -10, onGUIFrame = -10, onGUIOperateFrame = -10;

    public static bool inputing
    {
        get { return inputingFrame >= frame - 1; }
        set { inputingFrame = value ? frame : -10; }
    }
    public static bool onGUI
    {
        get { return onGUIFrame >= frame - 1; }
        set { onGUIFrame = value ? frame : -10; }
    }
    public static bool onGUIOperate
    {
        get { return onGUIOperateFrame >= frame - 1; }
        set { onGUIOperateFrame = value ? frame : -10; }
    }
    public static bool inScreen = true;
    public static bool inFullscreenGUI;
    public static bool shift;
    public static bool control;
    public static bool alt;
    public static bool _buildConfirm;
    public static bool _cancel;
    public static bool _rotate;
    public static bool escape;

    /// <summary>Starts a frame: reads this frame's keys and buttons (the build confirm/cancel are blocked while a GUI takes the input).</summary>
    public static void BeginFrame()
    {
        frame++;
        shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        bool blocked = inputing || onGUI;
        _buildConfirm = !blocked && Input.GetMouseButtonDown(0);
        escape = !inputing && Input.GetKeyDown(KeyCode.Escape);
        _cancel = (!blocked && Input.GetMouseButtonDown(1)) || escape;
        _rotate = !inputing && Input.GetKeyDown(KeyCode.R);
    }
}

public static partial class StandInFrames
{
    static long buildFrameTime;

    /// <summary>Build part of the stand-in game's frame: input flags, the main player's walking, pick ray (RaycastLogic.GameTick) and the active build tool's steps.</summary>
    public static void Build()
    {
        VFInput.BeginFrame();
        Player player = GameMain.mainPlayer;
        if (player == null || player.controller == null) return;
        PlanetData planet = player.planetData;
        if (planet != null && planet.physics != null) planet.physics.RegisterFactoryColliders();
        player.controller.GameTick(buildFrameTime++);
    }
}

public static partial class StandInWorld
{
    /// <summary>Creates the player with its package, controller and build actions, standing near the planet's first belt.</summary>
    public static Player MakePlayer(PlanetData planet)
    {
        Player player = new Player();
        player.gameData = GameMain.data;
        player.planetData = planet;
        player.package = new StorageComponent(30);
        player.packageUtility = new PlayerPackageUtility(player);
        player.mecha = new Mecha(player);
        if (GameMain.data != null) player.mecha.history = GameMain.data.history;
        player.gizmo = new PlayerControlGizmo(player);
        if (planet != null)
        {
            if (planet.aux == null) planet.aux = new PlanetAuxData(planet);
            if (planet.physics == null) planet.physics = new PlanetPhysics(planet);
        }
        player.position = StartPosition(planet);
        player.uPosition = new VectorLF3(player.position.x, player.position.y, player.position.z);
        if (ColliderPool.instance == null)
        {
            ColliderPool pool = new GameObject("ColliderPool").AddComponent<ColliderPool>();
            if (ColliderPool.instance == null) ColliderPool.instance = pool;
        }
        GameObject go = new GameObject("Player");
        player.controller = go.AddComponent<PlayerController>();
        player.controller.Init(player);
        // Items the jobs place: belts, sorters, storage boxes, stations, power, miners, buildings, the dark-fog pen's beacon and turrets.
        int[] ids = { 2001, 2002, 2003, 2011, 2012, 2013, 2101, 2102, 2103, 2104, 2201, 2202, 2212, 2203, 2301, 2316, 2302, 2303, 2401, 3002 };
        int[] counts = { 600, 300, 100, 100, 50, 50, 20, 10, 10, 5, 60, 20, 20, 20, 20, 30, 20, 20, 5, 50 };
        for (int i = 0; i < ids.Length; i++)
            if (LDB.items.Select(ids[i]) != null) player.TryAddItemToPackage(ids[i], counts[i], 0, false, 0, false);
        return player;
    }

    /// <summary>A point 2 m beside the factory's first belt on the surface, else a point on the equator.</summary>
    static Vector3 StartPosition(PlanetData planet)
    {
        float r = planet != null ? planet.realRadius : 200f;
        PlanetFactory f = planet != null ? planet.factory : null;
        if (f != null && f.entityPool != null)
        {
            for (int i = 1; i < f.entityCursor && i < f.entityPool.Length; i++)
            {
                if (f.entityPool[i].id != i || f.entityPool[i].beltId <= 0) continue;
                Vector3 p = f.entityPool[i].pos;
                if (p.sqrMagnitude < 1f) continue;
                Vector3 up = p.normalized;
                Vector3 side = Vector3.Cross(up, Mathf.Abs(up.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                return (p + side * 2f).normalized * r;
            }
        }
        return new Vector3(0f, 0f, -r);
    }
}
