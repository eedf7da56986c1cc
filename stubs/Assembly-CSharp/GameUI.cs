// Stand-in for the game's UI layer (UIRoot, UIGame and the windows the plug-ins reach; plain replacement, see README).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Base of the game's windows: opened, closed and updated by their owner, not by the engine.</summary>
public partial class ManualBehaviour : MonoBehaviour
{
    public bool active;

    public void _Open()
    {
        if (active) return;
        active = true;
        if (gameObject != null && !gameObject.activeSelf) gameObject.SetActive(true);
        _OnOpen();
    }

    public void _Close()
    {
        if (!active) return;
        active = false;
        _OnClose();
        if (gameObject != null && gameObject.activeSelf) gameObject.SetActive(false);
    }

    public void _Update()
    {
        if (active) _OnUpdate();
    }

    protected virtual void _OnOpen() { }
    protected virtual void _OnClose() { }
    protected virtual void _OnUpdate() { }
}

public partial class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;
    public Canvas overlayCanvas;
}

public partial class UIGame : ManualBehaviour
{
    public UIBuildMenu buildMenu;
    public UIPlanetGlobe planetGlobe;
    public UIStatisticsWindow statWindow;
    public UIGeneralTips generalTips;
    public UIDFAssaultTip dfAssaultTip;
    public UIStarmap starmap;

    /// <summary>Windows opened from the function panel (statistics ...).</summary>
    public List<ManualBehaviour> functionWindows = new List<ManualBehaviour>();
    /// <summary>Full-screen views (starmap ...).</summary>
    public List<ManualBehaviour> fullScreens = new List<ManualBehaviour>();

    public void ShutAllFunctionWindow()
    {
        foreach (var w in functionWindows) if (w != null) w._Close();
    }

    public void ShutAllFullScreens()
    {
        foreach (var w in fullScreens) if (w != null) w._Close();
    }

    /// <summary>Updates the open windows (the game's UI update order: build menu, planet card, statistics, starmap).</summary>
    protected override void _OnUpdate()
    {
        // The build bar shows while the player is on a planet.
        bool onPlanet = GameMain.localPlanet != null;
        if (buildMenu != null && buildMenu.active != onPlanet)
        {
            if (onPlanet) buildMenu._Open(); else buildMenu._Close();
        }
        if (buildMenu != null) buildMenu._Update();
        if (planetGlobe != null) planetGlobe._Update();
        if (statWindow != null) statWindow._Update();
        if (starmap != null) starmap._Update();
    }
}

/// <summary>The build bar at the bottom of the screen, with the dismantle toolbar (ux group).</summary>
public partial class UIBuildMenu : ManualBehaviour
{
    /// <summary>Count labels of the build bar slots (one per item in childItemIds).</summary>
    public Text[] childNumTexts;
    /// <summary>Item id shown in each build bar slot.</summary>
    public int[] childItemIds;
    /// <summary>Horizontal row of the mode buttons of the current tool (dismantle: single / chain / area).</summary>
    public GameObject uxGroup;
    public UIButton uxSingleButton;
    public UIButton uxChainButton;
    public UIButton uxAreaButton;
    /// <summary>True while the player is in dismantle mode (set by the dismantle hotkey / toolbar; tests set it).</summary>
    public bool isDismantleMode;
    /// <summary>Dismantle mode: 0 single, 1 chain, 2 area.</summary>
    public int dismantleMode;

    private bool _uxShowsDismantle;

    protected override void _OnOpen()
    {
        UpdateUXPanel();
    }

    protected override void _OnUpdate()
    {
        // Counts of the build bar items in the player's package.
        Player player = GameMain.mainPlayer;
        if (childNumTexts != null && childItemIds != null)
        {
            for (int i = 0; i < childNumTexts.Length && i < childItemIds.Length; i++)
            {
                Text t = childNumTexts[i];
                if (t == null) continue;
                int id = childItemIds[i];
                int n = (id > 0 && player != null && player.package != null) ? player.package.GetItemCount(id) : 0;
                t.text = id > 0 ? n.ToString() : "";
            }
        }
        if (_uxShowsDismantle != isDismantleMode) UpdateUXPanel();
    }

    /// <summary>Shows the tool's mode buttons: the dismantle row while in dismantle mode, nothing otherwise.</summary>
    public void UpdateUXPanel()
    {
        _uxShowsDismantle = isDismantleMode;
        if (uxGroup != null && uxGroup.activeSelf != isDismantleMode) uxGroup.SetActive(isDismantleMode);
        SetModeButton(uxSingleButton, 0);
        SetModeButton(uxChainButton, 1);
        SetModeButton(uxAreaButton, 2);
    }

    private void SetModeButton(UIButton b, int mode)
    {
        if (b == null) return;
        b.highlighted = isDismantleMode && dismantleMode == mode;
    }

    protected override void _OnClose()
    {
        _uxShowsDismantle = false;
    }

    /// <summary>Click handler of the three dismantle mode buttons (UIButton passes its data: the mode).</summary>
    public void OnDismantleModeButtonClick(int mode)
    {
        dismantleMode = mode;
        UpdateUXPanel();
    }
}

/// <summary>Real-time tip bubble. Popup prints and records the text.</summary>
public partial class UIRealtimeTip : MonoBehaviour
{
    /// <summary>Every popped-up text, in order (tests read it).</summary>
    public static readonly List<string> StandInHistory = new List<string>();

    public string text;
    private float lifeTime = 2f;

    public static UIRealtimeTip Popup(string text, bool sound = true, int delay = 0)
    {
        Console.Out.WriteLine("[Tip] " + text);
        StandInHistory.Add(text);
        var go = new GameObject("Realtime Tip");
        UIRoot root = UIRoot.instance;
        if (root != null && root.overlayCanvas != null) go.transform.SetParent(root.overlayCanvas.transform, false);
        var tip = go.AddComponent<UIRealtimeTip>();
        tip.text = text;
        tip.lifeTime = 2f + delay / 60f;
        return tip;
    }

    private void Update()
    {
        lifeTime -= Time.deltaTime;
        if (lifeTime <= 0f) UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>General tips: real-time tips pushed ahead of the queue.</summary>
public partial class UIGeneralTips : MonoBehaviour
{
    public void InvokeRealtimeTipAhead(string tip)
    {
        UIRealtimeTip.Popup(tip, true, 0);
    }
}

/// <summary>Modal message box. Show records the box in StandInLast.</summary>
public partial class UIMessageBox : MonoBehaviour
{
    public delegate void Response();

    /// <summary>Number of boxes currently open.</summary>
    public static int activeCount;
    /// <summary>Stand-in: the last box shown. A test presses a button with <c>UIMessageBox.StandInLast.Press(i)</c>
    /// (i = 0 for the first button / response, 1 for the second ...); Press runs that response and closes the box.</summary>
    public static UIMessageBox StandInLast;

    public string title;
    public string message;
    /// <summary>Button captions, first to last (null entries are absent buttons).</summary>
    public string[] buttonTexts;
    /// <summary>Responses in button order.</summary>
    public Response[] responses;
    public int mbType;
    public bool isOpen;

    public static UIMessageBox Show(string title, string message, string btn1, int type)
    { return Open(title, message, new[] { btn1 }, new Response[] { null }, type); }

    public static UIMessageBox Show(string title, string message, string btn1, int type, Response resp1)
    { return Open(title, message, new[] { btn1 }, new[] { resp1 }, type); }

    public static UIMessageBox Show(string title, string message, string btn1, string btn2, int type, Response resp1, Response resp2)
    { return Open(title, message, new[] { btn1, btn2 }, new[] { resp1, resp2 }, type); }

    public static UIMessageBox Show(string title, string message, string btn1, string btn2, string btn3, int type, Response resp1, Response resp2, Response resp3)
    { return Open(title, message, new[] { btn1, btn2, btn3 }, new[] { resp1, resp2, resp3 }, type); }

    private static UIMessageBox Open(string title, string message, string[] buttons, Response[] responses, int type)
    {
        var go = new GameObject("Message Box");
        UIRoot root = UIRoot.instance;
        if (root != null && root.overlayCanvas != null) go.transform.SetParent(root.overlayCanvas.transform, false);
        var box = go.AddComponent<UIMessageBox>();
        box.title = title;
        box.message = message;
        box.buttonTexts = buttons;
        box.responses = responses;
        box.mbType = type;
        box.isOpen = true;
        activeCount++;
        StandInLast = box;
        Console.Out.WriteLine("[MessageBox] " + title + ": " + message + " [" + string.Join(" | ", buttons) + "]");
        return box;
    }

    /// <summary>Presses button <paramref name="index"/>: closes the box, then runs its response.</summary>
    public void Press(int index)
    {
        if (!isOpen) return;
        Close();
        Response r = responses != null && index >= 0 && index < responses.Length ? responses[index] : null;
        if (r != null) r();
    }

    public void Close()
    {
        if (!isOpen) return;
        isOpen = false;
        activeCount--;
        if (gameObject != null) UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>Item pickup notices ("+N item").</summary>
public partial class UIItemup : MonoBehaviour
{
    /// <summary>Every notice as (itemId, count), in order (tests read it).</summary>
    public static readonly List<KeyValuePair<int, int>> StandInHistory = new List<KeyValuePair<int, int>>();

    public static bool Up(int itemId, int count)
    {
        if (itemId <= 0 || count == 0) return false;
        StandInHistory.Add(new KeyValuePair<int, int>(itemId, count));
        return true;
    }
}

/// <summary>The game's button behaviour: relays the UGUI Button's click as onClick(data), carries tooltip settings.</summary>
public partial class UIButton : MonoBehaviour
{
    [Serializable]
    public struct TipSettings
    {
        public string tipTitle;
        public string tipText;
        public int corner;
        public Vector2 offset;
        public float delay;
    }

    public event Action<int> onClick;
    public int data;
    public TipSettings tips;
    public bool highlighted;

    private void Start() { Hook(); }
    private void LateUpdate() { Hook(); }

    /// <summary>Keeps the relay on the Button's click event (it survives RemoveAllListeners like the engine's serialized call).</summary>
    public void Hook()
    {
        Button b = GetComponent<Button>();
        if (b == null) return;
        b.onClick.RemoveListener(OnButtonClick);
        b.onClick.AddListener(OnButtonClick);
    }

    public void OnButtonClick()
    {
        if (onClick != null) onClick(data);
    }
}

/// <summary>Mouse cursor state.</summary>
public partial class UICursor
{
    public static int cursorIndex;
}

/// <summary>Planet card (top right): planet minimap, space minimap, geo info and its buttons.</summary>
public partial class UIPlanetGlobe : ManualBehaviour
{
    public RawImage minimap;
    public RawImage spaceMinimap;
    public UIMinimap3DControl minimapControl;
    public Button button2;
    public Text geoInfoText;

    protected override void _OnUpdate()
    {
        PlanetData planet = GameMain.localPlanet;
        bool onPlanet = planet != null;
        if (minimap != null && minimap.gameObject.activeSelf != onPlanet) minimap.gameObject.SetActive(onPlanet);
        if (spaceMinimap != null && spaceMinimap.gameObject.activeSelf == onPlanet) spaceMinimap.gameObject.SetActive(!onPlanet);
        if (geoInfoText != null) geoInfoText.text = onPlanet ? planet.displayName : "";
        if (minimapControl != null) minimapControl.UpdateView(planet);
    }
}

/// <summary>3D planet minimap: camera looking at the globe body from above the player.</summary>
public partial class UIMinimap3DControl : MonoBehaviour
{
    public Camera cam;
    public Renderer globeBodyRenderer;
    /// <summary>Minimap units per metre (globe body radius 1).</summary>
    public double scaleRatio = 1.0;
    public float camDistance = 3f;

    public void UpdateView(PlanetData planet)
    {
        if (planet == null || cam == null) return;
        scaleRatio = planet.realRadius > 0f ? 1.0 / planet.realRadius : 1.0;
        Vector3 body = globeBodyRenderer != null ? globeBodyRenderer.transform.localPosition : Vector3.zero;
        Player p = GameMain.mainPlayer;
        Vector3 dir = p != null ? p.position : Vector3.zero;
        if (dir.sqrMagnitude < 1e-6f) dir = Vector3.back;
        dir.Normalize();
        Vector3 up = Mathf.Abs(Vector3.Dot(dir, Vector3.up)) > 0.99f ? Vector3.forward : Vector3.up;
        cam.transform.localPosition = body + dir * camDistance;
        cam.transform.localRotation = Quaternion.LookRotation(-dir, up);
    }
}

/// <summary>Drop-down list box.</summary>
public partial class UIComboBox : MonoBehaviour
{
    public List<string> Items = new List<string>();
    public List<int> ItemsData = new List<int>();
    /// <summary>Listeners run when itemIndex changes.</summary>
    public UnityEngine.Events.UnityEvent onItemIndexChange = new UnityEngine.Events.UnityEvent();

    private int _itemIndex;
    public int itemIndex
    {
        get { return _itemIndex; }
        set
        {
            if (_itemIndex == value) return;
            _itemIndex = value;
            if (onItemIndexChange != null) onItemIndexChange.Invoke();
        }
    }

    public string text { get { return _itemIndex >= 0 && _itemIndex < Items.Count ? Items[_itemIndex] : ""; } }
}

/// <summary>Statistics window: scope (astro) filter, favourites.</summary>
public partial class UIStatisticsWindow : ManualBehaviour
{
    /// <summary>-1 whole cluster, 0 local planet, else a star / planet astroId.</summary>
    public int astroFilter = 0;
    public int favoriteMask;
    public int killFavoriteMask;
    public int timeLevel;
    private UIComboBox astroBox;
    /// <summary>Number of RefreshAll calls (plain record of the refreshes).</summary>
    public int refreshCount;

    public void StandInSetAstroBox(UIComboBox box)
    {
        astroBox = box;
        if (box != null) box.onItemIndexChange.AddListener(OnAstroBoxChanged);
    }

    /// <summary>Fills the scope box: whole cluster, local planet, then every star and its planets.</summary>
    public void RefreshAstroBox()
    {
        if (astroBox == null) return;
        astroBox.Items.Clear();
        astroBox.ItemsData.Clear();
        astroBox.Items.Add("星区"); astroBox.ItemsData.Add(-1);
        astroBox.Items.Add("当前星球"); astroBox.ItemsData.Add(0);
        GalaxyData galaxy = GameMain.data != null ? GameMain.data.galaxy : null;
        if (galaxy != null && galaxy.stars != null)
        {
            foreach (StarData star in galaxy.stars)
            {
                if (star == null) continue;
                astroBox.Items.Add(star.displayName); astroBox.ItemsData.Add(star.astroId);
                if (star.planets == null) continue;
                foreach (PlanetData p in star.planets)
                {
                    if (p == null) continue;
                    astroBox.Items.Add(p.displayName); astroBox.ItemsData.Add(p.astroId);
                }
            }
        }
        int idx = astroBox.ItemsData.IndexOf(astroFilter);
        astroBox.itemIndex = idx >= 0 ? idx : 0;
    }

    private void OnAstroBoxChanged()
    {
        int i = astroBox.itemIndex;
        if (i < 0 || i >= astroBox.ItemsData.Count) return;
        if (astroFilter == astroBox.ItemsData[i]) return;
        astroFilter = astroBox.ItemsData[i];
        RefreshAll();
    }

    public void RefreshAll()
    {
        refreshCount++;
    }

    protected override void _OnOpen()
    {
        RefreshAstroBox();
        RefreshAll();
    }
}

/// <summary>Dark-fog assault markers on the screen.</summary>
public partial class UIDFAssaultTip : MonoBehaviour
{
    public List<int> spots = new List<int>();
    public void ClearAllSpots() { spots.Clear(); }
}

/// <summary>Starmap full-screen view.</summary>
public partial class UIStarmap : ManualBehaviour { }

public static partial class StandInFrames
{
    /// <summary>UI part of the stand-in game's frame: the open windows' _OnUpdate, then the object renderers.</summary>
    public static void UI()
    {
        UIRoot root = UIRoot.instance;
        if (root != null && root.uiGame != null) root.uiGame._Update();
        GPUInstancingManager gpui = GameMain.gpuiManager;
        if (gpui != null) gpui.Render();
    }
}

public static partial class StandInWorld
{
    /// <summary>Creates UIRoot / UIGame and the game windows (destroying the previous ones), the planets' simulators and the
    /// object renderers' manager.</summary>
    public static void MakeUI()
    {
        if (UIRoot.instance != null)
        {
            if (UIRoot.instance.gameObject != null) UnityEngine.Object.DestroyImmediate(UIRoot.instance.gameObject);
            UIRoot.instance = null;
        }
        UIMessageBox.activeCount = 0;
        UIMessageBox.StandInLast = null;

        var rootGo = new GameObject("UI Root");
        UIRoot root = rootGo.AddComponent<UIRoot>();
        UIRoot.instance = root;

        var canvasGo = new GameObject("Overlay Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasGo.transform.SetParent(rootGo.transform, false);
        Canvas canvas = canvasGo.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var canvasRt = (RectTransform)canvasGo.transform;
        canvasRt.anchorMin = Vector2.zero;
        canvasRt.anchorMax = Vector2.zero;
        canvasRt.pivot = new Vector2(0.5f, 0.5f);
        canvasRt.sizeDelta = new Vector2(Screen.width, Screen.height);
        canvasRt.anchoredPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        root.overlayCanvas = canvas;

        var gameGo = NewUI("Game UI", canvasRt, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        UIGame game = gameGo.AddComponent<UIGame>();
        root.uiGame = game;
        game.generalTips = gameGo.AddComponent<UIGeneralTips>();
        game.dfAssaultTip = NewUI("DF Assault Tip", gameGo.transform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero).AddComponent<UIDFAssaultTip>();

        Sprite btnSprite = NewSprite("ui-button-round");
        Sprite iconSprite = NewSprite("ui-icon");

        game.buildMenu = MakeBuildMenu(gameGo.transform, btnSprite, iconSprite);
        game.planetGlobe = MakePlanetGlobe(gameGo.transform, btnSprite, iconSprite);
        game.statWindow = MakeStatWindow(gameGo.transform);
        game.functionWindows.Add(game.statWindow);
        var starmapGo = NewUI("Starmap", gameGo.transform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        game.starmap = starmapGo.AddComponent<UIStarmap>();
        starmapGo.SetActive(false);
        game.fullScreens.Add(game.starmap);

        game._Open();
        game.planetGlobe._Open();
        if (GameMain.localPlanet != null) game.buildMenu._Open();
        game.planetGlobe._Update();

        MakePlanetSimulators();
        MakeGpui();
    }

    private static GameObject NewUI(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size, Vector2 pos)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.pivot = pivot;
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        return go;
    }

    private static Sprite NewSprite(string name)
    {
        var tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        Sprite s = Sprite.Create(tex, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f);
        s.name = name;
        return s;
    }

    private static UIButton NewModeButton(string name, Transform parent, Vector2 pos, Sprite bg, Sprite icon, int data, UIBuildMenu menu)
    {
        Vector2 mid = new Vector2(0.5f, 0.5f);
        var go = NewUI(name, parent, mid, mid, mid, new Vector2(40f, 44f), pos);
        Image img = go.AddComponent<Image>();
        img.sprite = bg;
        img.color = new Color(0.3f, 0.35f, 0.4f, 0.9f);
        Button b = go.AddComponent<Button>();
        b.targetGraphic = img;
        var iconGo = NewUI("icon", go.transform, mid, mid, mid, new Vector2(24f, 24f), Vector2.zero);
        Image iconImg = iconGo.AddComponent<Image>();
        iconImg.sprite = icon;
        iconImg.color = new Color(0.85f, 0.9f, 0.95f, 1f);
        UIButton ub = go.AddComponent<UIButton>();
        ub.data = data;
        if (menu != null) ub.onClick += menu.OnDismantleModeButtonClick;
        ub.Hook();
        return ub;
    }

    private static UIBuildMenu MakeBuildMenu(Transform parent, Sprite btnSprite, Sprite iconSprite)
    {
        var go = NewUI("Build Menu", parent, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(640f, 160f), Vector2.zero);
        UIBuildMenu menu = go.AddComponent<UIBuildMenu>();

        // Build bar slots: the buildable items, in proto order.
        var ids = new List<int>();
        if (LDB.items != null && LDB.items.dataArray != null)
            foreach (ItemProto it in LDB.items.dataArray)
                if (it != null && it.prefabDesc != null && ids.Count < 10) ids.Add(it.ID);
        menu.childItemIds = ids.ToArray();
        menu.childNumTexts = new Text[ids.Count];
        var childGroup = NewUI("child-group", go.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(600f, 60f), new Vector2(0f, 10f));
        for (int i = 0; i < ids.Count; i++)
        {
            var slot = NewUI("child-button-" + i, childGroup.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(52f, 52f), new Vector2((i - 4.5f) * 56f, 0f));
            Image simg = slot.AddComponent<Image>();
            simg.sprite = btnSprite;
            slot.AddComponent<Button>();
            var numGo = NewUI("count", slot.transform, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(40f, 16f), Vector2.zero);
            Text t = numGo.AddComponent<Text>();
            menu.childNumTexts[i] = t;
        }

        // Dismantle toolbar: single / chain / area mode buttons, a pitch of 52 apart.
        var ux = NewUI("ux-group", go.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 0f), new Vector2(260f, 54f), new Vector2(0f, 4f));
        menu.uxGroup = ux;
        menu.uxSingleButton = NewModeButton("dismantle-single", ux.transform, new Vector2(-52f, 0f), btnSprite, iconSprite, 0, menu);
        menu.uxChainButton = NewModeButton("dismantle-chain", ux.transform, new Vector2(0f, 0f), btnSprite, iconSprite, 1, menu);
        menu.uxAreaButton = NewModeButton("dismantle-area", ux.transform, new Vector2(52f, 0f), btnSprite, iconSprite, 2, menu);
        ux.SetActive(false);
        go.SetActive(false);
        return menu;
    }

    private static UIPlanetGlobe MakePlanetGlobe(Transform parent, Sprite btnSprite, Sprite iconSprite)
    {
        Vector2 tr = new Vector2(1f, 1f), mid = new Vector2(0.5f, 0.5f);
        var go = NewUI("Planet Globe", parent, tr, tr, tr, new Vector2(280f, 360f), new Vector2(-10f, -10f));
        UIPlanetGlobe globe = go.AddComponent<UIPlanetGlobe>();

        var mapGo = NewUI("minimap", go.transform, tr, tr, tr, new Vector2(240f, 240f), new Vector2(-20f, -20f));
        globe.minimap = mapGo.AddComponent<RawImage>();
        var spaceGo = NewUI("space-minimap", go.transform, tr, tr, tr, new Vector2(240f, 240f), new Vector2(-20f, -20f));
        globe.spaceMinimap = spaceGo.AddComponent<RawImage>();
        spaceGo.SetActive(false);

        var geoGo = NewUI("geo-info", go.transform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(-40f, 24f), new Vector2(0f, 70f));
        globe.geoInfoText = geoGo.AddComponent<Text>();

        var b2 = NewUI("button-2", go.transform, new Vector2(0f, 0f), new Vector2(0f, 0f), mid, new Vector2(40f, 40f), new Vector2(40f, 30f));
        Image bimg = b2.AddComponent<Image>();
        bimg.sprite = btnSprite;
        Button button = b2.AddComponent<Button>();
        button.targetGraphic = bimg;
        var icon = NewUI("icon", b2.transform, mid, mid, mid, new Vector2(26f, 26f), Vector2.zero);
        icon.AddComponent<Image>().sprite = iconSprite;
        UIButton ub = b2.AddComponent<UIButton>();
        ub.data = 2;
        ub.tips.tipTitle = "星球信息";
        ub.Hook();
        globe.button2 = button;

        // Minimap 3D scene: globe body at the origin, camera orbiting above the player.
        var ctrlGo = new GameObject("Minimap 3D");
        ctrlGo.transform.SetParent(go.transform, false);
        UIMinimap3DControl ctrl = ctrlGo.AddComponent<UIMinimap3DControl>();
        var bodyGo = new GameObject("globe-body");
        bodyGo.transform.SetParent(ctrlGo.transform, false);
        ctrl.globeBodyRenderer = bodyGo.AddComponent<Renderer>();
        var camGo = new GameObject("minimap-camera");
        camGo.transform.SetParent(ctrlGo.transform, false);
        ctrl.cam = camGo.AddComponent<Camera>();
        ctrl.cam.fieldOfView = 45f;
        ctrl.cam.aspect = 1f;
        globe.minimapControl = ctrl;
        go.SetActive(false);
        return globe;
    }

    private static UIStatisticsWindow MakeStatWindow(Transform parent)
    {
        Vector2 mid = new Vector2(0.5f, 0.5f);
        var go = NewUI("Statistics Window", parent, mid, mid, mid, new Vector2(1200f, 800f), Vector2.zero);
        UIStatisticsWindow win = go.AddComponent<UIStatisticsWindow>();
        var boxGo = NewUI("astro-box", go.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(200f, 30f), new Vector2(20f, -20f));
        boxGo.AddComponent<Image>();
        UIComboBox box = boxGo.AddComponent<UIComboBox>();
        win.StandInSetAstroBox(box);
        win.RefreshAstroBox();
        go.SetActive(false);
        return win;
    }
}
