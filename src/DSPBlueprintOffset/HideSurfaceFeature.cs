/*
 * Drives the see-through planet view and the below-ground cleanup. Init binds the settings and
 * parses both hotkeys. Tick reads input each frame: it flips the view, or, while the view is on
 * and the clean combo arrives with a left click, it scans the local factory and asks for
 * confirmation. LateTick then reapplies renderer and collider visibility to every loaded planet.
 * The view state lives in _xray and is mirrored into the nested patch's XrayOn, which the
 * transpiled raycast reads to choose its ray length. The whole module goes idle when the
 * chainloader lists the plugin key checked in Init.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// 星球透视 + 地面以下建筑快捷删除。
    /// 透视开启时隐藏已加载星球的地表、地基改造层、水面（以及可选的大气层、云层、地表碰撞器），
    /// 露出地下建筑与矿脉；按住地下清理快捷键并左键点击时，扫描当前行星地面以下的建筑，
    /// 弹出名称/个数确认框后删除。
    /// 透视时拾取射线由 480 延长到 6000（见 Patch_HideSurfaceXray）。
    /// 检测到独立版 DSPHideSurface 已加载时，本模块整体休眠（只打一条日志）。
    ///
    /// 快捷键：可改（cfg）：[星球透视/HideSurface].透视开关快捷键 / 地下清理快捷键（按住）。默认 = Ctrl+Shift+X / Alt+Y。
    /// 格式：`KeyCode + KeyCode + ...`，KeyCode 枚举名（如 LeftControl、LeftShift、X），与 HotkeyPanel 同格式；
    ///      左侧为修饰键（一个或多个），右侧为主键。
    /// 修改方式：编辑 cfg 中上述两项，或在工具箱「快捷键修改」页直接修改。
    /// </summary>
    internal static class HideSurfaceFeature
    {
        // ---- 快捷键（可配置）与 cfg 绑定 ----
        internal static ConfigEntry<string> XrayHotkey;
        internal static ConfigEntry<string> CleanHotkey;
        /// <summary>
        /// Stored in layers, where a negative value means below ground. DepthMeters converts it to
        /// meters for the scan.
        /// </summary>
        internal static ConfigEntry<float> CleanLayers;
        internal static ConfigEntry<bool> ReturnItems;
        internal static ConfigEntry<bool> HideReform;
        internal static ConfigEntry<bool> HideOcean;
        internal static ConfigEntry<bool> HideAtmosphere;
        internal static ConfigEntry<bool> HideClouds;
        internal static ConfigEntry<bool> DisableColliders;

        /// <summary>
        /// Holds the view state. Toggle flips it and copies it into Patch_HideSurfaceXray.XrayOn,
        /// and Tick clears both when the game session ends.
        /// </summary>
        private static bool _xray;
        // 透视开关切换后请求在 LateTick 中重算一次可见性。
        private static bool _applyRequested;

        // 独立版 DSPHideSurface 已加载时本模块休眠。
        private static bool _sleep;
        /// <summary>
        /// Keeps the idle notice to a single log line.
        /// </summary>
        private static bool _sleepLogged;

        // 快捷键运行时解析后的缓存（Update() 中使用）
        internal static KeyCode xrayMain = KeyCode.X;
        /// <summary>
        /// These defaults are used until ParseHotkeys runs, and again whenever a configured combo
        /// fails to parse.
        /// </summary>
        internal static KeyCode[] xrayMods = new[] { KeyCode.LeftControl, KeyCode.LeftShift };
        internal static KeyCode cleanMain = KeyCode.Y;
        internal static KeyCode[] cleanMods = new[] { KeyCode.LeftAlt };

        /// <summary>
        /// Major.minor.build of this assembly, shown in the startup log line.
        /// </summary>
        internal static readonly string VersionText = typeof(HideSurfaceFeature).Assembly
                                                                               .GetName().Version
                                                                               .ToString(3);

        /// <summary>
        /// _startupLogged gates the startup log. _errLogged is shared by Tick and LateTick, so only the
        /// first exception from either one is reported.
        /// </summary>
        private static bool _startupLogged;
        private static bool _errLogged;

        // 本模块禁用过碰撞器的行星；关闭透视时据此恢复碰撞器并移出集合。
        private static readonly HashSet<int> ColliderDisabledPlanets = new HashSet<int>();

        internal static bool XrayOn => _xray;

        internal static bool Asleep => _sleep;

        /// <summary>
        /// Must run before Tick and LateTick. It decides idle mode from the chainloader and binds
        /// the visibility flags, which ApplyPlanet reads without null checks.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            try
            {
                // A missing plugin table, or any exception here, leaves the module active.
                _sleep = Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey("dsphidesurface");
            }
            catch
            {
                _sleep = false;
            }

            // ---- 行星透视热键（可配置，格式：`KeyCode + KeyCode + ...`）----
            XrayHotkey = cfg.Bind("星球透视/HideSurface", "透视开关快捷键",
                "LeftControl + LeftShift + X",
                "开关“星球透视”（隐藏地表/地基/水面，可看到地下建筑与矿脉）。格式：键名用 KeyCode 枚举名、+ 分隔，例如 LeftControl + LeftShift + X。");

            CleanHotkey = cfg.Bind("星球透视/HideSurface", "地下清理快捷键（按住）",
                "LeftAlt + Y",
                "透视开启时按住该键并左键点击屏幕，弹出确认框删除地面以下的建筑。格式同上。");

            CleanLayers = cfg.Bind(
                "星球透视/HideSurface", "地下清理判定层数", -2.1f,
                "目标层数（负数 = 地面以下，1 层 = 1.333333 米）：实体低于地基面超过该层数的绝对值才会被判定为地下建筑。默认 -2.1 层（约 2.8 米，即原独立版 -1 层/1 米判定的加深版，避免误删贴地建筑）。可在工具箱「快捷键修改」页输入框调节，也可改本 cfg。");

            ReturnItems = cfg.Bind("星球透视/HideSurface", "删除时返还物品", false,
                "开启后删除的建筑会返还到背包（原版拆除返还逻辑）；关闭则直接移除。");

            // 高级项
            HideReform = cfg.Bind("星球透视/HideSurface", "隐藏地基改造层", true,
                "透视时是否隐藏 Terrain Reform 地基改造层（铺装的地基/平台）。");
            HideOcean = cfg.Bind("星球透视/HideSurface", "隐藏水面", true,
                "透视时是否隐藏海洋球水面（可看到海底地形）。");
            HideAtmosphere = cfg.Bind("星球透视/HideSurface", "隐藏大气层", false,
                "透视时是否同时隐藏大气光晕。");
            HideClouds = cfg.Bind("星球透视/HideSurface", "隐藏云层", false,
                "透视时是否同时隐藏云层（Nephogram 卫星云图层）。");
            DisableColliders = cfg.Bind("星球透视/HideSurface", "透视时禁用地表碰撞", false,
                "实验性：透视状态下同时禁用地表/水面碰撞器，可以飞进地表之下行走（小心掉到行星中心！）。");

            ParseHotkeys();
        }

        /// <summary>解析快捷键配置为运行时 KeyCode 数组。</summary>
        internal static void ParseHotkeys()
        {
            // Each combo falls back to its built-in default when parsing fails. A parsed combo
            // with null modifiers becomes an empty array, so the modifier loop in Tick never meets
            // null.
            if (XrayHotkey != null &&
                DSPGalbevelToolbox.HotkeyHub.TryParse(XrayHotkey.Value, out var xm, out var xmods))
            {
                xrayMain = xm;
                xrayMods = xmods ?? new KeyCode[0];
            }
            else
            {
                xrayMain = KeyCode.X;
                xrayMods = new[] { KeyCode.LeftControl, KeyCode.LeftShift };
            }

            if (CleanHotkey != null &&
                DSPGalbevelToolbox.HotkeyHub.TryParse(CleanHotkey.Value, out var cm, out var cmods))
            {
                cleanMain = cm;
                cleanMods = cmods ?? new KeyCode[0];
            }
            else
            {
                cleanMain = KeyCode.Y;
                cleanMods = new[] { KeyCode.LeftAlt };
            }
        }

        // ---- 快捷键修改页（which：0=透视开关快捷键，1=地下清理快捷键）----

        internal static string GetHotkeyText(int which)
        {
            try
            {
                // A value of 0 selects the view toggle and any other value selects the clean
                // combo. The default text is returned when the setting is unbound or reading it
                // throws.
                return which == 0
                    ? (XrayHotkey != null ? XrayHotkey.Value : "LeftControl + LeftShift + X")
                    : (CleanHotkey != null ? CleanHotkey.Value : "LeftAlt + Y");
            }
            catch
            {
                return which == 0 ? "LeftControl + LeftShift + X" : "LeftAlt + Y";
            }
        }

        /// <summary>
        /// 设置快捷键：将 (主键, 修饰键数组) 格式化为 `KeyCode + KeyCode + ...`，
        /// 有变化时写入 cfg、重新解析并保存。
        /// 返回格式化后的字符串（成功）或 null（失败）。
        /// </summary>
        internal static string TrySetHotkey(int which, KeyCode main, KeyCode[] modifiers)
        {
            try
            {
                // The value is written, reparsed and saved only when the formatted text differs
                // ordinally, so repeating the same combo causes no save. The formatted text is
                // returned either way; null means the entry was unbound or something threw.
                string formatted = DSPGalbevelToolbox.HotkeyHub.Format(main, modifiers);
                var entry = which == 0 ? XrayHotkey : CleanHotkey;
                if (entry == null) return null;
                if (!string.Equals(entry.Value, formatted, StringComparison.Ordinal))
                {
                    entry.Value = formatted;
                    ParseHotkeys();
                    BuildFeatures.SaveQuiet();
                }
                return formatted;
            }
            catch
            {
                return null;
            }
        }

        private static float DepthMeters()
        {
            // Clamps the layer count to at most -0.05 so that a zero or positive setting still
            // requires some depth, then converts at 4/3 m per layer. For example, -2.1 gives 2.8
            // m, and 0 becomes -0.05, giving about 0.067 m.
            float layers = CleanLayers != null ? CleanLayers.Value : -2.1f;
            if (layers > -0.05f) layers = -0.05f;
            return -layers * (2f / 1.5f); // 1 层 = 1.333333 米
        }

        private static string LayersDisplay()
        {
            try
            {
                if (CleanLayers != null)
                {
                    float v = CleanLayers.Value;
                    // Invariant culture keeps the decimal separator a dot in the log whatever the
                    // system locale.
                    return v.ToString("0.##", CultureInfo.InvariantCulture);
                }
                return "-2.1";
            }
            catch { return "-2.1"; }
        }

        internal static void Tick()
        {
            // 独立版 DSPHideSurface 已加载时整体休眠，只打 1 条日志。
            if (_sleep)
            {
                if (!_sleepLogged)
                {
                    _sleepLogged = true;
                    BlueprintOffsetPlugin.LogToolbox("[星球透视] 检测到独立版 DSPHideSurface 已安装，工具箱内置功能自动休眠（二者留一即可）。");
                }
                return;
            }
            // 退出游戏会话后复位透视状态与碰撞器登记。
            try
            {
                // Leaving to the menu nulls GameMain.data. Clearing the state here keeps a
                // reloaded save from starting with the view on, and drops collider registrations
                // left over from the old session.
                if (GameMain.data == null && (_xray || Patch_HideSurfaceXray.XrayOn))
                {
                    _xray = false;
                    Patch_HideSurfaceXray.XrayOn = false;
                    _applyRequested = false;
                    ColliderDisabledPlanets.Clear();
                    BlueprintOffsetPlugin.LogToolbox("[星球透视] 已退出游戏会话，透视状态自动复位。");
                }
            }
            catch { /* 防御：静默跳过 */ }
            // Logged on the first active Tick rather than in Init, so it shows the combos as
            // parsed at that moment.
            if (!_startupLogged)
            {
                _startupLogged = true;
                BlueprintOffsetPlugin.LogToolbox(
                    $"[星球透视] 快捷键监听已启动 v{VersionText}" +
                    $"（透视={DSPGalbevelToolbox.HotkeyHub.Format(xrayMain, xrayMods)}，地下清理=按住 {DSPGalbevelToolbox.HotkeyHub.Format(cleanMain, cleanMods)} + 左键；判定层数 {LayersDisplay()}）");
            }
            try
            {
                // 输入框编辑中不响应全局快捷键
                if (!VFInput.inputing &&
                    DSPGalbevelToolbox.HotkeyHub.ComboPressed(xrayMain, xrayMods))
                {
                    Toggle();
                }
                // Cleanup requires the view on, the main key and every modifier held, and a fresh
                // left press this frame. It is skipped while the pointer is over UI or a message
                // box is already open, which also stops repeated clicks from stacking
                // confirmations.
                if (_xray)
                {
                    // 透视开启：按住 cleanMain + cleanMods 并左键 → 删除地下建筑
                    if (!Input.GetKey(cleanMain)) return;
                    bool modsOk = true;
                    for (int i = 0; i < cleanMods.Length; i++)
                    {
                        if (!Input.GetKey(cleanMods[i])) { modsOk = false; break; }
                    }
                    if (!modsOk) return;
                    if (!Input.GetMouseButtonDown(0)) return;
                    if (VFInput.onGUI) return;       // 避免点击界面时误触发
                    if (UIMessageBox.activeCount > 0) return; // 已有确认框，忽略
                    TryClean();
                }
            }
            catch (Exception e)
            {
                if (!_errLogged)
                {
                    _errLogged = true;
                    BlueprintOffsetPlugin.LogToolbox("[星球透视] 运行异常（仅报告一次）：" + e.Message);
                }
            }
        }

        /// <summary>
        /// 透视开启期间或有重算请求时，对所有已加载星球应用可见性；异常只报告一次。
        /// </summary>
        internal static void LateTick()
        {
            if (_sleep) return;
            try
            {
                // While the view is on, visibility is reapplied every frame, which also covers
                // planets loaded after the toggle. After the view is turned off, _applyRequested
                // gives exactly one more pass, which restores renderers and colliders.
                if (_applyRequested || _xray)
                {
                    _applyRequested = false;
                    ApplyAll();
                }
            }
            catch (Exception e)
            {
                if (!_errLogged)
                {
                    _errLogged = true;
                    BlueprintOffsetPlugin.LogToolbox("[星球透视] 应用异常（仅报告一次）：" + e.Message);
                }
            }
        }

        private static void Toggle()
        {
            // Refuses to toggle before a save is loaded, since ApplyAll would have no galaxy to
            // walk.
            if (GameMain.data == null || GameMain.data.galaxy == null)
            {
                Notify("进入游戏（加载存档）后才能使用星球透视");
                return;
            }

            _xray = !_xray;
            Patch_HideSurfaceXray.XrayOn = _xray;
            // The request makes LateTick run the restoring pass even though _xray is now false.
            _applyRequested = true;
            if (_xray)
            {
                Notify($"星球透视：开（隐藏地表，可看到/点到地表下面的建筑）｜按 {DSPGalbevelToolbox.HotkeyHub.Format(xrayMain, xrayMods)} 关闭");
            }
            else
            {
                Notify("星球透视：关（星球地表恢复显示）");
            }
        }

        // 对已加载的星球应用/还原可见性
        private static void ApplyAll()
        {
            // Walks every star's planets, skipping null planets and those without a gameObject.
            var galaxy = GameMain.data != null ? GameMain.data.galaxy : null;
            if (galaxy == null || galaxy.stars == null) return;
            for (int s = 0; s < galaxy.stars.Length; s++)
            {
                var star = galaxy.stars[s];
                if (star == null || star.planets == null) continue;
                for (int pi = 0; pi < star.planets.Length; pi++)
                {
                    var planet = star.planets[pi];
                    if (planet == null || planet.gameObject == null) continue;
                    ApplyPlanet(planet);
                }
            }
        }

        private static void ApplyPlanet(PlanetData planet)
        {
            // Planets without a PlanetSimulator component are left untouched.
            var sim = planet.gameObject.GetComponent<PlanetSimulator>();
            if (sim == null) return;

            // 1) 地表渲染器整体显隐
            var surfaceRenderers = sim.surfaceRenderer;
            if (surfaceRenderers != null)
            {
                // Renderers are written only when their state differs, so the per-frame pass
                // changes nothing once settled.
                bool vis = !_xray;
                for (int i = 0; i < surfaceRenderers.Length; i++)
                {
                    var r = surfaceRenderers[i];
                    if (r != null && r.enabled != vis) r.enabled = vis;
                }
            }

            // Terrain Reform 地基/改造层（独立于 surfaceRenderer，需单独隐藏）
            if (sim.reformRenderer != null)
            {
                // The reform layer is hidden only when the view is on and HideReform is set; in
                // every other case it is shown.
                bool renderReform = !_xray || !HideReform.Value;
                if (sim.reformRenderer.enabled != renderReform)
                    sim.reformRenderer.enabled = renderReform;
            }

            // 海洋水面（仅有海洋材质的星球才显示）
            if (sim.oceanCollider != null)
            {
                var oceanR = sim.oceanCollider.GetComponent<Renderer>();
                if (oceanR != null)
                {
                    // The ocean stays hidden on planets without an ocean material, even when the
                    // view is off.
                    bool renderOcean = (!_xray || !HideOcean.Value) && planet.oceanMaterial != null;
                    if (oceanR.enabled != renderOcean) oceanR.enabled = renderOcean;
                }
            }

            // 大气层光晕（默认不动）
            if (sim.atmoTrans1 != null)
            {
                var atmoR = sim.atmoTrans1.GetComponent<Renderer>();
                if (atmoR != null)
                {
                    bool renderAtmo = !_xray || !HideAtmosphere.Value;
                    if (atmoR.enabled != renderAtmo) atmoR.enabled = renderAtmo;
                }
            }

            // 云层：直接控制云层 GameObject 的激活状态
            if (sim.cloudSimulator != null && sim.cloudSimulator.gameObject != null)
            {
                // Clouds are switched by activating or deactivating the cloud GameObject rather
                // than a renderer.
                bool renderClouds = !_xray || !HideClouds.Value;
                if (sim.cloudSimulator.gameObject.activeSelf != renderClouds)
                    sim.cloudSimulator.gameObject.SetActive(renderClouds);
            }

            // 2) 碰撞器：透视且开启禁用时禁活并登记该行星；
            // 否则仅对本模块登记过的行星无条件恢复并移出集合。
            bool disableColliders = _xray && DisableColliders.Value;

            var surfaceColliders = sim.surfaceCollider;
            // Disabling records planet.id in ColliderDisabledPlanets. Restoring happens only when
            // Remove succeeds, so colliders switched off by anything else are never re-enabled
            // here, and each planet is restored once.
            if (disableColliders)
            {
                if (surfaceColliders != null)
                    for (int i = 0; i < surfaceColliders.Length; i++)
                    {
                        var col = surfaceColliders[i];
                        if (col != null && col.enabled) col.enabled = false;
                    }
                if (sim.oceanCollider != null && sim.oceanCollider.enabled)
                    sim.oceanCollider.enabled = false;
                // 登记本行星碰撞器已禁活
                if (planet != null) ColliderDisabledPlanets.Add(planet.id);
            }
            else if (surfaceColliders != null && planet != null && ColliderDisabledPlanets.Remove(planet.id))
            {
                // 此行星碰撞器曾由本模块禁活 → 恢复
                for (int i = 0; i < surfaceColliders.Length; i++)
                {
                    var col = surfaceColliders[i];
                    if (col != null && !col.enabled) col.enabled = true;
                }
                if (sim.oceanCollider != null && !sim.oceanCollider.enabled)
                    sim.oceanCollider.enabled = true;
            }
        }


        private static void Notify(string message)
        {
            BlueprintOffsetPlugin.LogToolbox("[星球透视] " + message);
            // The log line is written first, so the message is kept even if the realtime tip
            // throws.
            try { UIRealtimeTip.Popup(message); } catch { /* 日志兜底 */ }
        }

        // ---------------- 地下建筑扫描 / 删除 ----------------
        private static void TryClean()
        {
            // Works only on the planet the player is on. The factory and id list are captured for
            // the confirm callback, and nothing is removed until the player confirms.
            if (GameMain.data == null || GameMain.localPlanet == null) return;
            var factory = GameMain.localPlanet.factory;
            if (factory == null) return;

            float depthMin = DepthMeters();
            string summary;
            List<int> ids = Scan(factory, GameMain.localPlanet, depthMin, out summary);

            // An empty scan reports the layer setting and the meter depth instead of opening a
            // dialog.
            if (ids.Count == 0)
            {
                Notify("当前行星未发现地面以下的建筑（判定 " + F4(CleanLayers != null ? CleanLayers.Value : -2.1f) + " 层，≥ " + F4(depthMin) + " 米）");
                return;
            }

            string content =
                "即将删除 " + GameMain.localPlanet.displayName + " 地面以下（判定 " + F4(CleanLayers != null ? CleanLayers.Value : -2.1f) + " 层及更深）的全部建筑：\n\n" +
                summary + "\n" +
                "共 " + ids.Count + " 个建筑，删除后无法恢复。\n\n是否继续？";

            // The confirm response runs Execute with the captured factory and ids; cancel does
            // nothing.
            UIMessageBox.Show("删除地面以下建筑", content, "确认删除", "取消",
                              1, new UIMessageBox.Response(() => Execute(factory, ids)),
                              new UIMessageBox.Response(() => { /* 取消：什么也不做 */ }));
        }

        /// <summary>
        /// Returns entityPool indices where the modified ground height in the entity's direction
        /// exceeds the entity's distance from the planet center by at least depthMin. The summary
        /// lists counts per proto.
        /// </summary>
        private static List<int> Scan(PlanetFactory factory, PlanetData planet, float depthMin, out string summary)
        {
            var ids = new List<int>(64);
            var cnts = new Dictionary<short, int>();

            // 实体较多（entityCursor ≥ 8192）且多核时，分片（最多 8 片）并行扫描；
            // 出现异常则清空结果，回退到下方的串行扫描。
            bool parallelDone = false;
            int cursorMax = factory.entityCursor;
            // Above 8191 entities, on more than one core, slots 1 to cursor-1 are split into up to
            // 8 chunks. For example, cursor 10000 with 8 parts gives chunk (9999+7)/8 = 1250, so
            // worker 0 covers 1..1250 and worker 7 covers 8751..9999. Each worker fills its own
            // list and dictionary, and these are merged afterwards in worker order.
            if (cursorMax >= 8192 && Environment.ProcessorCount > 1)
            {
                try
                {
                    int proc = Environment.ProcessorCount;
                    int parts = Math.Min(8, proc);
                    int chunk = (cursorMax - 1 + parts - 1) / parts;
                    var partIds = new List<int>[parts];
                    var partByProto = new Dictionary<short, int>[parts];
                    System.Threading.Tasks.Parallel.For(0, parts, w =>
                    {
                        var locIds = new List<int>(256);
                        var locByProto = new Dictionary<short, int>();
                        int s = 1 + w * chunk;
                        int e = Math.Min(cursorMax, 1 + (w + 1) * chunk);
                        for (int i = s; i < e; i++)
                        {
                            var en = factory.entityPool[i];
                            if (en.id == 0) continue;
                            var epos = en.pos;
                            float el = epos.magnitude;
                            if (el < 0.001f) continue;
                            // This is the serial loop's test, inverted: an entity is skipped when
                            // ground minus radius falls short of depthMin.
                            if (planet.data.QueryModifiedHeight(epos / el) - el < depthMin) continue;
                            locIds.Add(i);
                            if (!locByProto.ContainsKey(en.protoId)) locByProto[en.protoId] = 0;
                            locByProto[en.protoId]++;
                        }
                        partIds[w] = locIds;
                        partByProto[w] = locByProto;
                    });
                    for (int w = 0; w < parts; w++)
                    {
                        if (partIds[w] != null) ids.AddRange(partIds[w]);
                        var locByProto = partByProto[w];
                        if (locByProto != null)
                            foreach (var kv in locByProto)
                            {
                                cnts.TryGetValue(kv.Key, out var ec);
                                cnts[kv.Key] = ec + kv.Value;
                            }
                    }
                    parallelDone = true;
                }
                catch
                {
                    // Any failure discards partial merges, so the serial pass starts from empty
                    // collections.
                    ids.Clear(); cnts.Clear(); // 回退到串行扫描
                }
            }

            if (!parallelDone)
            {
            // Slot 0 is skipped and freed slots have id 0. Entities within 0.001 of the center are
            // skipped so the direction normalization never divides by zero.
            for (int i = 1; i < factory.entityCursor; i++)
            {
                var e = factory.entityPool[i];
                if (e.id == 0) continue;
                Vector3 p = e.pos;
                float len = p.magnitude;
                if (len < 0.001f) continue;
                // QueryModifiedHeight：地形修改后的地面高度；地面高出实体不小于 depthMin 即判定为地下建筑。
                float ground = planet.data.QueryModifiedHeight(p / len);
                // For example, a ground height of 200.5 in the entity's direction and an entity
                // radius of 197.5 give 3.0, which passes a 2.8 m threshold.
                if (ground - len >= depthMin)
                {
                    ids.Add(i);
                    if (!cnts.ContainsKey(e.protoId)) cnts[e.protoId] = 0;
                    cnts[e.protoId]++;
                }
            }
            }

            // 摘要（仅取前 10 类）
            var lines = new List<string>();
            int shown = 0;
            // Only the first ten proto types, in dictionary enumeration order, are named, and the
            // rest are summed as a count of remaining types. Names come from the item table, or
            // Proto# plus the id when no item matches.
            foreach (var kv in cnts)
            {
                if (shown >= 10) break;
                var name = LDB.items.Select(kv.Key)?.name ?? ("Proto#" + kv.Key);
                lines.Add("  " + name + " ×" + kv.Value);
                shown++;
            }
            if (cnts.Count > shown)
                lines.Add("  ……及其他 " + (cnts.Count - shown) + " 类");
            summary = string.Join("\n", lines.ToArray());
            return ids;
        }

        private static void Execute(PlanetFactory factory, List<int> ids)
        {
            // 范围安全校验（防止扫描后切换星球导致索引错误）
            PlanetFactory check = null;
            try { check = GameMain.localPlanet != null ? GameMain.localPlanet.factory : null; } catch { }
            // Confirmation can arrive after the player changed planet or reloaded, so deletion
            // proceeds only if the local factory is still the same object that was scanned.
            if (check == null || check != factory)
            {
                Notify("已取消删除：当前不在扫描时的行星上（确认前离开了该星球或重新读档）");
                return;
            }

            bool retItems = ReturnItems != null && ReturnItems.Value;
            PlayerAction_Build ab = retItems ? FilterWindow.GetActionBuild() : null;
            int removed = 0;
            foreach (int id in ids)
            {
                // Ids that were freed or fell out of range since the scan are skipped and not
                // counted.
                if (id <= 0) continue;
                if (id >= factory.entityCursor) continue;
                if (factory.entityPool[id].id == 0) continue;
                // With ReturnItems on, the player's build action dismantles the building and
                // returns its item to the package; otherwise it is removed outright.
                if (ab != null) ab.DoDismantleObject(id);
                else factory.RemoveEntityWithComponents(id, false);
                removed++;
            }
            Notify("已删除地面以下建筑 " + removed + " 个（" + GameMain.localPlanet.displayName + "）");
        }

        private static string F4(float v) => v.ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>
        /// 透视时延长拾取射线：将 RaycastLogic.GameTick 中的 480 替换为 PickRayLength()，
        /// 透视开启时返回 6000，关闭时保持 480。
        /// </summary>
        [HarmonyPatch]
        internal static class Patch_HideSurfaceXray
        {
            /// <summary>
            /// Mirror of the view state, read by the transpiled GameTick through PickRayLength.
            /// Toggle and Tick keep it equal to _xray.
            /// </summary>
            internal static volatile bool XrayOn = false;
            internal const float XrayPickRayLength = 6000f;
            internal static float PickRayLength() => XrayOn ? XrayPickRayLength : 480f;

            [HarmonyPatch(typeof(RaycastLogic), "GameTick")]
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> RaycastLogic_GameTick_Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // Replaces only the first ldc.r4 480 with a static call that pushes a float in its
                // place, so the stack shape is unchanged. Labels and exception blocks are moved
                // onto the call so that jumps targeting the constant still land there. Any later
                // 480 constants stay literal.
                var helper = AccessTools.Method(typeof(Patch_HideSurfaceXray), nameof(Patch_HideSurfaceXray.PickRayLength));
                bool patched = false;
                foreach (var ci in instructions)
                {
                    // 只替换第一个 ldc.r4 480，保留其标签与异常块
                    if (!patched && ci.opcode == OpCodes.Ldc_R4 && ci.operand is float f && f == 480f)
                    {
                        var repl = new CodeInstruction(OpCodes.Call, helper);
                        repl.blocks = ci.blocks;
                        foreach (var lbl in ci.labels) repl.labels.Add(lbl);
                        yield return repl;
                        patched = true;
                        continue;
                    }
                    yield return ci;
                }
                // Whether the patch took effect is logged each time the transpiler runs.
                if (!patched)
                {
                    BlueprintOffsetPlugin.LogToolbox("[星球透视] RaycastLogic.GameTick 中未找到 ldc.r4 480，拾取射线延长补丁未生效（游戏版本可能已更新）。");
                }
                else
                {
                    BlueprintOffsetPlugin.LogToolbox("[星球透视] 拾取射线延长补丁应用成功（透视时 480 → 6000）。");
                }
            }
        }
    }
}
