/*
 * Serves as the BepInEx entry point. Awake loads the config and rebuilds the latitude band table
 * from it, then applies each spacing Harmony patch on its own so that one failure leaves the rest
 * working, and finally installs compatibility hooks. Update runs each frame on the main thread. It
 * reminds the player from time to time that spacing is off while a belt tool is active, and when
 * the toggle hotkey fires it flips EnableSpacing, saves the config and shows a tip. OnDestroy
 * removes this plugin's patches and saves. The static helpers let other code log through this
 * instance and read or rebind the toggle hotkey.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TropicBeltSpacing
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "TropicBeltSpacing";
        public const string Name = "Tropic Belt Spacing";
        public const string Version = "1.7.0";

        internal static Plugin Instance;
        internal static Harmony HarmonyInstance;
        /// <summary>
        /// Set once an exception escapes Update's inner handlers and never cleared, so the hotkey
        /// stays dead for the rest of the session.
        /// </summary>
        private static bool _updateBroken;
        /// <summary>上次提示「间距已关闭」的时间(冷却 600s)。</summary>
        private static float _offTipAt = -1e9f;

        private void Awake()
        {
            Instance = this;
            try
            {
                ModConfig.Init(Config);
                TropicBands.Reload(ModConfig.BandLatitudes.Value, ModConfig.SpacingPerBand.Value,
                                   ModConfig.EquatorBandCells.Value, ModConfig.PolarBandCells.Value);
                EventHandler apply = (s, e) => ModConfig.ApplyChanges();
                ModConfig.BandLatitudes.SettingChanged += apply;
                ModConfig.SpacingPerBand.SettingChanged += apply;
                ModConfig.EquatorBandCells.SettingChanged += apply;
                ModConfig.PolarBandCells.SettingChanged += apply;
            }
            catch (Exception e)
            {
                Logger.LogError("配置初始化失败 / config init failed: " + e);
                // Returning here skips creating Harmony, so a bad config leaves every patch
                // uninstalled and HarmonyInstance null; OnDestroy checks for that null.
                return;
            }

            // Patches go in one type at a time through PatchSafe, so each patch logs its own
            // result and a throw in one does not stop the next.
            HarmonyInstance = new Harmony(Guid);
            PatchSafe(typeof(PatchGridSnap), "PlanetGrid.SnapLineNonAlloc (间距核心)");
            PatchSafe(typeof(PatchAuxThin), "PlanetAuxData.SnapLineNonAlloc (兜底重采样)");
            PatchSafe(typeof(PatchAuxKeepHeight), "PlanetAuxData.SnapLineNonAlloc (保持高度入口拉平)");
            PatchSafe(typeof(PatchFlatten), "BuildTool_Path.DeterminePreviews (自动拉平)");
            PatchSafe(typeof(PatchForceConnect), "BuildTool_Path.CheckBuildConditions (强制连接/无视太近)");
            Compat.Install(HarmonyInstance);
            Logger.LogInfo(Name + " " + Version + " 已加载 / loaded.");
            Logger.LogInfo("  开关快捷键 / toggle hotkey = " + ModConfig.ToggleHotKey.Value +
                           "   (默认 F9；本模组没有游戏内 UI，全部设置都在 BepInEx\\config\\"+ Guid + ".cfg)");
            Logger.LogInfo("  当前状态 / spacing = " + (ModConfig.EnableSpacing.Value ? "开启（省料间距）" : "关闭（原版间距）"));
        }

        private void PatchSafe(Type patchType, string label)
        {
            try
            {
                HarmonyInstance.PatchAll(patchType);
                Logger.LogInfo("  补丁成功 / patch OK: " + label);
            }
            catch (Exception e)
            {
                // 补丁失败不影响其它补丁与模组其它功能
                Logger.LogError("  补丁失败 / patch FAILED: " + label + " -> " + e);
            }
        }

        private void Update()
        {
            // F9 开关放主线程（Input / 存盘）
            if (_updateBroken) return; // 异常一次即停，避免每帧刷屏
            try
            {
                try
                {
                    // The reminder needs three things: spacing off, at least 600 seconds of real
                    // time since the last reminder, and an active belt tool. Because _offTipAt
                    // starts at -1e9, the first check passes at once.
                    if (!ModConfig.EnableSpacing.Value && Time.realtimeSinceStartup >= _offTipAt + 600f
                        && DSPBlueprintOffset.BeltHeightInput.ActiveBeltTool() != null)
                    {
                        _offTipAt = Time.realtimeSinceStartup;
                        UIRealtimeTip.Popup(DSPBlueprintOffset.L10n.T(
                            "回归线传送带间距当前已关闭（原版 1 格间距）——按 F9 或在工具箱中开启",
                            "Belt spacing is OFF (vanilla 1-grid) — press F9 or enable it in the toolbox"), true, 0);
                    }
                }
                catch { }
                if (!Hotkeys.TogglePressed())
                    return;

                // The new state is written to the entry before saving; a failed save is only
                // logged, so the toggle still takes effect in memory.
                bool on = !ModConfig.EnableSpacing.Value;
                ModConfig.EnableSpacing.Value = on;
                try { ModConfig.Save(); }
                catch (Exception saveErr)
                {
                    Logger.LogError("[TropicBeltSpacing] 配置落盘失败（不影响本次开关）: " + saveErr.Message);
                }

                string text = on
                    ? DSPBlueprintOffset.L10n.T("回归线传送带间距：已开启（省料间距）", "Tropic belt spacing: ON (material saving)")
                    : DSPBlueprintOffset.L10n.T("回归线传送带间距：已关闭（原版间距）", "Tropic belt spacing: OFF (vanilla spacing)");
                // 绝不抛
                try { UIRealtimeTip.Popup(text, true, 0); } catch { }
                Logger.LogInfo("[TropicBeltSpacing] " + text);
            }
            catch (Exception e)
            {
                _updateBroken = true;
                Logger.LogError("[TropicBeltSpacing] Update 已停用以免刷屏（更新模组后重进游戏恢复）："
                                + e);
            }
        }

        private void OnDestroy()
        {
            try
            {
                if (HarmonyInstance != null)
                    HarmonyInstance.UnpatchSelf();
                ModConfig.Save();
            }
            catch (Exception e) { Logger.LogError(e); }
        }

        internal static void LogInfo(string message)
        {
            if (Instance != null) Instance.Logger.LogInfo(message);
        }

        internal static void LogError(string message)
        {
            if (Instance != null) Instance.Logger.LogError(message);
        }
        // ─── HotkeyHub 注册接口 ───
        internal static string GetToggleHotkeyText()
        {
            // Falls back to the text F9 when the entry is unbound or reading it throws, matching
            // the default named in the startup log.
            try { return ModConfig.ToggleHotKey == null ? "F9" : ModConfig.ToggleHotKey.Value.ToString(); }
            catch { return "F9"; }
        }

        internal static string TrySetToggleHotkey(UnityEngine.KeyCode main, UnityEngine.KeyCode[] modifiers)
        {
            try
            {
                if (ModConfig.ToggleHotKey == null) return null;
                // A null modifier array becomes an empty one, so the shortcut is the main key
                // alone. The method returns null when the entry is unbound or anything throws, and
                // otherwise returns the saved shortcut's text.
                ModConfig.ToggleHotKey.Value = new BepInEx.Configuration.KeyboardShortcut(main, modifiers ?? new UnityEngine.KeyCode[0]);
                ModConfig.Save();
                return ModConfig.ToggleHotKey.Value.ToString();
            }
            catch { return null; }
        }

    }
}
