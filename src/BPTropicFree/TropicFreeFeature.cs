/*
 * Bridges the module's saved switches to the rest of the game code. Init binds the config file and
 * parses the toggle shortcut. TickKey is then polled and flips the master switch when that
 * shortcut is pressed, and the Set methods let a settings page change each switch. Every change is
 * saved through ModConfig.Save and announced with an in-game popup and a log line. The read-only
 * properties are what other code consults, and they report false until Init has bound the entries.
 */
using System;
using System.Collections.Generic;
using DSPBlueprintOffset;
using BepInEx.Configuration;
using UnityEngine;

namespace BPTropicFree
{
    /// <summary>
    /// 蓝图回归线自由摆放的开关桥接：
    ///  1) 读写配置 BPTropicFree.cfg 的总开关 / 无视回归线限制 / 锁死蓝图大小三个开关；
    ///  2) 快捷键（默认 Alt+U）切换总开关并弹出提示；
    ///  3) 日志转发。
    /// 实际摆放逻辑见 TropicFreePatch。
    /// </summary>
    internal static class TropicFreeFeature
    {
        /// <summary>
        /// Lets the startup log line in TickKey appear only on its first call in a session.
        /// </summary>
        private static bool _tickLogged;

        /// <summary>
        /// 初始化模块配置，并解析快捷键；之后通过游戏内的 Alt+U 切换总开关并写回配置文件。
        /// </summary>
        internal static void Init()
        {
            // Binding must come first: the event hookup and ReparseHotkey both read
            // ModConfig.ToggleHotKey, which stays null until Init has run.
            ModConfig.Init();
            // 监听快捷键配置的改动，立刻重新解析使其生效。
            if (ModConfig.ToggleHotKey != null)
            {
                // Edits to the shortcut from the file or the settings page raise SettingChanged,
                // so the cached keys below follow without a restart.
                ModConfig.ToggleHotKey.SettingChanged += OnHotkeySettingChanged;
            }
            ReparseHotkey();
        }

        private static void OnHotkeySettingChanged(object sender, EventArgs e)
        {
            ReparseHotkey();
        }

        // ================= 快捷键 =================
        private static KeyCode _mainKey = KeyCode.U;
        /// <summary>
        /// Cached copy of the parsed shortcut, so TickKey checks plain KeyCode values instead of
        /// reading the config entry; holds U with LeftAlt until ReparseHotkey runs.
        /// </summary>
        private static KeyCode[] _mods = { KeyCode.LeftAlt };

        /// <summary>
        /// A main key of None keeps the previous main key, while the modifier list is always
        /// replaced, so a shortcut without modifiers leaves an empty array; any exception restores
        /// U with LeftAlt.
        /// </summary>
        private static void ReparseHotkey()
        {
            try
            {
                KeyboardShortcut s = (ModConfig.ToggleHotKey != null) ? ModConfig.ToggleHotKey.Value
                                     : new KeyboardShortcut(KeyCode.U, KeyCode.LeftAlt);
                if (s.MainKey != KeyCode.None) _mainKey = s.MainKey;
                List<KeyCode> list = new List<KeyCode>(4);
                if (s.Modifiers != null)
                {
                    foreach (KeyCode m in s.Modifiers)
                    {
                        if (m == KeyCode.None) continue;
                        // 去重，最多保留 4 个修饰键。
                        if (!list.Contains(m)) list.Add(m);
                        if (list.Count >= 4) break;
                    }
                }
                _mods = list.ToArray();
            }
            catch { _mainKey = KeyCode.U; _mods = new KeyCode[] { KeyCode.LeftAlt }; }
        }

        /// <summary>供设置界面「快捷键修改」页显示当前快捷键</summary>
        internal static string GetToggleHotkeyText()
        {
            try
            {
                if (ModConfig.ToggleHotKey == null) return "U + LeftAlt";
                return ModConfig.ToggleHotKey.Value.ToString();
            }
            catch { return "U + LeftAlt"; }
        }

        /// <summary>供设置界面修改快捷键（null modifiers = 清除）并立即生效</summary>
        internal static string TrySetToggleHotkey(KeyCode main, KeyCode[] modifiers)
        {
            try
            {
                if (ModConfig.ToggleHotKey == null) return null;
                // A null modifiers array becomes an empty one, storing the main key alone;
                // assigning Value raises SettingChanged, so the cached keys update through
                // OnHotkeySettingChanged.
                ModConfig.ToggleHotKey.Value = new KeyboardShortcut(main, (modifiers == null) ? new KeyCode[0] : modifiers);
                ModConfig.Save();
                // Returns the stored shortcut's text; null means nothing was stored, either
                // because Init has not run or because setting or saving threw.
                return ModConfig.ToggleHotKey.Value.ToString();
            }
            catch { return null; }
        }

        /// <summary>本插件 Tick 快捷键：切换模块总开关。</summary>
        internal static void TickKey()
        {
            // The first call also logs the shortcut and all three switch states once, confirming
            // polling has started.
            if (!_tickLogged)
            {
                _tickLogged = true;
                try { LogInfo("[BPTropicFree] 快捷键监听已启动：" + GetToggleHotkeyText() + "【" + (Enabled ? "开启" : "关闭") + "】；无视回归线=" + (IgnoreLimits ? "开" : "关") + "；锁死蓝图大小=" + (UniformGrid ? "开" : "关")); } catch { }
            }
            try
            {
                if (ModConfig.Enable == null) return;
                if (!DSPBlueprintOffset.BuildFeatures.KeyDownWithMods(_mainKey, _mods)) return;
                // Flips the master switch and saves at once, because ModConfig turns automatic
                // saving off, then shows the new state.
                bool now = !ModConfig.Enable.Value;
                ModConfig.Enable.Value = now;
                ModConfig.Save();
                PopupState();
                LogInfo("[BPTropicFree] " + (now
                    ? "蓝图回归线自由摆放：已开启（跨线自由移动 / 锁死蓝图大小）"
                    : "蓝图回归线自由摆放：已关闭（原版行为）"));
            }
            catch { }
        }


        // ================= 行为开关（与 ModConfig 共用同一份配置） =================

        internal static bool Enabled
        {
            // Each property treats an unbound entry as off, so callers can read them before Init
            // without a null check.
            get { return ModConfig.Enable != null && ModConfig.Enable.Value; }
        }

        internal static bool IgnoreLimits
        {
            get { return ModConfig.IgnoreTropicLimits != null && ModConfig.IgnoreTropicLimits.Value; }
        }

        internal static bool UniformGrid
        {
            get { return ModConfig.UniformRigidGrid != null && ModConfig.UniformRigidGrid.Value; }
        }

        /// <summary>设置总开关（off 时原版摆放行为不变）</summary>
        internal static void SetEnable(bool value)
        {
            try
            {
                if (ModConfig.Enable == null) return;
                // Setting the value it already has does nothing: no save, popup or log; the other
                // setters follow the same rule.
                if (ModConfig.Enable.Value == value) return;
                ModConfig.Enable.Value = value;
                ModConfig.Save();
                PopupState();
                LogInfo("[BPTropicFree] UI 切换总开关 → " + (value ? "开" : "关"));
            }
            catch { }
        }

        /// <summary>设置「无视回归线限制」开关（清除跨线错误并允许跨线摆放）</summary>
        internal static void SetIgnoreLimits(bool value)
        {
            try
            {
                if (ModConfig.IgnoreTropicLimits == null) return;
                if (ModConfig.IgnoreTropicLimits.Value == value) return;
                ModConfig.IgnoreTropicLimits.Value = value;
                ModConfig.Save();
                // The popup has its own try so a failed tip still lets the log line run.
                try { UIRealtimeTip.Popup(DSPBlueprintOffset.L10n.T("无视回归线限制：" + (value ? "已开启" : "已关闭"), "Ignore tropic limits: " + (value ? "ON" : "OFF")), true, 0); } catch { }
                LogInfo("[BPTropicFree] UI 切换无视回归线限制 → " + (value ? "开" : "关"));
            }
            catch { }
        }

        /// <summary>设置「锁死蓝图大小」开关（统一刚性摆放开关）</summary>
        internal static void SetUniformGrid(bool value)
        {
            try
            {
                if (ModConfig.UniformRigidGrid == null) return;
                if (ModConfig.UniformRigidGrid.Value == value) return;
                ModConfig.UniformRigidGrid.Value = value;
                ModConfig.Save();
                try { UIRealtimeTip.Popup(DSPBlueprintOffset.L10n.T("锁死蓝图大小：" + (value ? "已开启（统一刚性摆放）" : "已关闭"), "Lock blueprint size: " + (value ? "ON (rigid placement)" : "OFF")), true, 0); } catch { }
                LogInfo("[BPTropicFree] UI 切换锁死蓝图大小 → " + (value ? "开" : "关"));
            }
            catch { }
        }

        private static void PopupState()
        {
            // The text is chosen from the state after the change, so both the hotkey and SetEnable
            // report what is now in effect.
            string s = Enabled ? L10n.T("蓝图回归线自由摆放：已开启（跨线自由移动 / 锁死蓝图大小）", "Free placement across tropics: ON (free movement / locked blueprint size)")
                               : L10n.T("蓝图回归线自由摆放：已关闭（原版行为）", "Free placement across tropics: OFF (vanilla behaviour)");
            try { UIRealtimeTip.Popup(s, true, 0); } catch { }
        }

        // ------- 日志：转发到工具箱日志 -------
        internal static void LogInfo(string message)
        {
            try { DSPBlueprintOffset.BlueprintOffsetPlugin.LogToolbox(message); } catch { }
        }

        /// <summary>
        /// 错误日志转发到 TropicBeltSpacing.Plugin.LogError。
        /// </summary>
        internal static void LogError(string message)
        {
            try { TropicBeltSpacing.Plugin.LogError(message); } catch { }
        }

    }
}
