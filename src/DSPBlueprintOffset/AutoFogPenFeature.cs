/*
 * Configures and triggers a one-key placement of a ranch layout around the player. Init binds the
 * config entries and puts this copy to sleep if the chainloader lists a plugin under
 * GuidStandalone. It also parses the hotkey text into a main key and modifiers. Tick, called each
 * frame from elsewhere, checks the sleep, enable and disabled states, then on the hotkey hands the
 * game data to AutoFogPenRanchBuilder.BuildAll. Five failures or exceptions in a row disable the
 * feature for the session, and SetEnable(true) clears that state. The stored hotkey text and the
 * parsed fpMain/fpMods pair are kept in step by ParseHotkeys and TrySetHotkey.
 */
using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// 自动圈养黑雾：按快捷键在机甲脚下一键摆放圈养阵
    /// （全息信标塔 + 感应塔供电网 + 高频激光塔环）。
    /// </summary>
    internal static class AutoFogPenFeature
    {
        private const string Section = "自动圈养黑雾/AutoFogPen";
        private const string GuidStandalone = "valribex.AutoFogPen";
        internal const string DefHotkey = "LeftControl + LeftShift + Y";

        internal static ConfigEntry<bool> Enable;
        internal static ConfigEntry<bool> CfgBeacon;
        internal static ConfigEntry<bool> CfgPylon;
        internal static ConfigEntry<bool> CfgLasers;
        internal static ConfigEntry<int> CfgRingRadius;
        internal static ConfigEntry<string> Hotkey;

        /// <summary>
        /// Parsed form of Hotkey that Tick reads; these initial values match DefHotkey until
        /// ParseHotkeys runs.
        /// </summary>
        internal static KeyCode fpMain = KeyCode.Y;
        internal static KeyCode[] fpMods = { KeyCode.LeftControl, KeyCode.LeftShift };

        /// <summary>
        /// Mirror of Enable.Value, kept current by OnEnableChanged and SetEnable; Tick reads this
        /// mirror, not the entry.
        /// </summary>
        private static bool _on;
        private static bool _sleep;
        private static bool _sleepLogged;
        /// <summary>
        /// Set after five consecutive failures; only SetEnable(true) clears it, and until then Tick
        /// returns early.
        /// </summary>
        private static bool _disabled;
        /// <summary>
        /// Counts failed or throwing builds in a row; any BuildAll that returns true resets it.
        /// </summary>
        private static int _consecutiveErrors;

        internal static bool Asleep { get { return _sleep; } }

        internal static void Init(ConfigFile cfg)
        {
            // 独立版已安装时内置功能休眠
            try
            {
                // Sleep is decided once, from the chainloader's plugin table at this moment; if
                // reading the table throws, the feature stays awake.
                _sleep = Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(GuidStandalone);
            }
            catch
            {
                _sleep = false;
            }

            Enable = cfg.Bind(Section, "总开关", true,
                "自动圈养黑雾总开关。关闭后不响应快捷键，也不显示在快捷键页的开关行（可在工具箱开关页重新打开）。");
            CfgBeacon = cfg.Bind(Section, "信标塔/SignalTower", true,
                "生成全息信标塔（圆心，建成后自动配置黑雾投放标记）/Build the signal tower at the center");
            CfgPylon = cfg.Bind(Section, "感应塔/PowerPylon", true,
                "生成电力感应塔供电网（信标旁 3 格 + 两侧 + 直线接力 + 环上补电）/Build the power pylon network");
            CfgLasers = cfg.Bind(Section, "激光塔/LaserTurrets", true,
                "生成高频激光塔环（40 台均匀分布）/Build the laser turret ring (40 turrets evenly spaced)");
            CfgRingRadius = cfg.Bind(Section, "圈半径(格)/RingRadiusGrids", 46,
                "激光塔环绕半径（格，1 格≈1.257 米，有效范围 12~72）/Laser ring radius in grid units (clamped 12~72)");
            // 旧默认值 45 迁移到 46
            if (CfgRingRadius.Value == 45)
            {
                CfgRingRadius.Value = 46;
                try { cfg.Save(); } catch { }
            }
            Hotkey = cfg.Bind(Section, "圈养快捷键", DefHotkey,
                "一键摆放黑雾圈养阵。格式：键名用 KeyCode 枚举名、+ 分隔、顺序随意，例如 LeftControl + LeftShift + Y。");

            _on = Enable != null && Enable.Value;
            if (Enable != null)
                Enable.SettingChanged += OnEnableChanged;
            ParseHotkeys();

            if (!_sleep)
            {
                BlueprintOffsetPlugin.LogToolbox("[自动圈养黑雾] 已合并加载（原独立模组 AutoFogPen 1.1.6）：按 " + GetHotkeyText()
                    + " 在机甲脚下一键摆放圈养阵（全息信标塔×1 + 感应塔供电网 + 高频激光塔×40 @ " + RingRadius()
                    + " 格环，有料实建、缺料留白色虚影，信标自动配置黑雾投放标记）。");
            }
        }

        private static void OnEnableChanged(object sender, EventArgs e)
        {
            _on = Enable != null && Enable.Value;
        }

        internal static int RingRadius()
        {
            // Uses 46 before the entry is bound, then clamps, so 8 becomes 12 and 100 becomes 72.
            return Mathf.Clamp(CfgRingRadius != null ? CfgRingRadius.Value : 46, 12, 72);
        }

        internal static void ParseHotkeys()
        {
            KeyCode main;
            KeyCode[] mods;
            // If the text is unbound or fails to parse, the keys fall back to Y with left Control
            // and left Shift, the same combination as DefHotkey, and the stored text is left
            // untouched.
            if (Hotkey != null && DSPGalbevelToolbox.HotkeyHub.TryParse(Hotkey.Value, out main, out mods))
            {
                fpMain = main;
                fpMods = mods ?? new KeyCode[0];
                return;
            }
            fpMain = KeyCode.Y;
            fpMods = new[] { KeyCode.LeftControl, KeyCode.LeftShift };
        }

        internal static string GetHotkeyText()
        {
            try { return Hotkey != null ? Hotkey.Value : DefHotkey; }
            catch { return DefHotkey; }
        }

        internal static string TrySetHotkey(KeyCode main, KeyCode[] modifiers)
        {
            try
            {
                // The config is written and reparsed only when the formatted text differs from the
                // stored one; either way the formatted text is returned.
                string text = DSPGalbevelToolbox.HotkeyHub.Format(main, modifiers);
                if (Hotkey == null) return null;
                if (!string.Equals(Hotkey.Value, text, StringComparison.Ordinal))
                {
                    Hotkey.Value = text;
                    ParseHotkeys();
                    BuildFeatures.SaveQuiet();
                }
                return text;
            }
            catch { return null; }
        }

        internal static bool GetEnable()
        {
            return _on;
        }

        internal static void SetEnable(bool v)
        {
            // The mirror is set first, so the feature responds even if writing the config entry
            // throws.
            _on = v;
            try
            {
                if (Enable != null)
                {
                    Enable.Value = v;
                    BuildFeatures.SaveQuiet();
                }
            }
            catch { }
            // 重新打开时重置失败计数
            if (v)
            {
                _consecutiveErrors = 0;
                _disabled = false;
            }
        }

        internal static void Tick()
        {
            if (_sleep)
            {
                // The sleep notice is logged once, and nothing else runs, so the two copies never
                // both answer the key.
                if (!_sleepLogged)
                {
                    _sleepLogged = true;
                    BlueprintOffsetPlugin.LogToolbox("[自动圈养黑雾] 检测到独立版 AutoFogPen 已安装，工具箱内置功能自动休眠（二者留一即可）。");
                }
                return;
            }
            if (_disabled || !_on) return;

            try
            {
                // Does nothing while the game reports text input, so typing the combination into a
                // field does not build.
                if (VFInput.inputing) return;
                if (!DSPGalbevelToolbox.HotkeyHub.ComboPressed(fpMain, fpMods)) return;

                GameData game = GameMain.data;
                if (game == null || game.localPlanet == null)
                {
                    Notify(L10n.T("自动圈养黑雾：请先降落到行星表面", "Dark-fog ranch: land on a planet first"));
                    return;
                }

                // BuildAll also returns true when there is nothing to do (no factory, player at
                // the origin, all spots occupied), so only placement or marker failures count
                // toward the limit.
                if (AutoFogPenRanchBuilder.BuildAll(game))
                {
                    _consecutiveErrors = 0;
                }
                else
                {
                    _consecutiveErrors++;
                    if (_consecutiveErrors >= 5)
                    {
                        _disabled = true;
                        BlueprintOffsetPlugin.LogToolboxWarning("[自动圈养黑雾] 连续失败 5 次，本次会话自动停用（可在开关页关闭后再开启以重置）。");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions feed the same counter as false results, so any mix of the two
                // reaching five disables the feature.
                _consecutiveErrors++;
                BlueprintOffsetPlugin.LogToolboxWarning("[自动圈养黑雾] Tick 异常（" + _consecutiveErrors + "/5）：" + ex.Message);
                if (_consecutiveErrors >= 5)
                {
                    _disabled = true;
                    BlueprintOffsetPlugin.LogToolboxWarning("[自动圈养黑雾] 连续异常 5 次，本次会话自动停用。");
                }
            }
        }

        private static void Notify(string message)
        {
            try { UIRealtimeTip.Popup(message, false, 0); } catch { }
        }
    }
}
