/*
 * Polls the configured toggle shortcut through the Win32 key-state API and reports a single true
 * on the frame the combination goes from up to down. EnsureParsed turns the BepInEx shortcut into
 * virtual-key codes and caches them, re-parsing when the main key changes or after one second.
 * TogglePressed then checks the main key and every modifier, applies the edge latch, and only
 * afterwards gates on game data, text input and window focus. All state is static and shared, so
 * the latch relies on TogglePressed being called once per frame from one place.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using UnityEngine;

namespace TropicBeltSpacing
{
    /// <summary>
    /// 开关热键（可配置，默认 F9）。
    ///
    /// BepInEx 的 KeyboardShortcut 文本是「先输入的键 = MainKey，后输入的键 = 修饰键」：
    ///   `F9`                → MainKey=F9
    ///   `Alpha4 + LeftAlt`  → MainKey=Alpha4, Modifiers={LeftAlt}
    /// 本类要求主键与所有修饰键同时按下才触发，所以两种写法顺序都能用。
    ///
    /// 直连 user32.dll 用 Win32 虚拟键码轮询（GetAsyncKeyState），不依赖 Unity 的输入系统。
    /// 游戏数据未就绪、正在输入框打字或游戏窗口不在前台时不触发。
    /// </summary>
    internal static class Hotkeys
    {
        // 上次解析的快捷键，用于配置被改写时自动重新解析
        private static KeyboardShortcut _lastShortcut;
        private static float _parsedAt = -99f;   // 上次解析的时刻（用于超时重解析）
        private static int _mainVk = -2;       // -2=未初始化，<0 = 主键解析失败，>=0 = 主键 Win32 虚拟键码
        private static int[] _modVks;          // 修饰键 Win32 虚拟键码（null=无修饰键）
        private static bool _wasDown;          // 上一帧是否按下（只在「边沿」时触发一次）
        private static bool _vkFailLogged;     // 主键无虚拟键可映射（如 Mouse0）时只打一次日志
        private static bool _modFailLogged;    // 修饰键无虚拟键可映射时只打一次日志
        private static float _windowAt = -99f;  // 上次刷新游戏窗口句柄的时刻（避免每帧查询进程）
        /// <summary>
        /// Compared with the foreground window; zero means the handle is unknown, and that turns
        /// the focus check off.
        /// </summary>
        private static IntPtr _gameWindow = IntPtr.Zero;

        #region Win32

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        #endregion

        /// <summary>每帧调用。按下「当前生效快捷键」时返回 true（边沿触发，一次一次）。</summary>
        public static bool TogglePressed()
        {
            EnsureParsed();
            if (_mainVk < 0) return false;   // 未解析成功或主键无法映射为虚拟键（如 Mouse0）

            // ---------------- 主键 + 所有修饰键均按下 → 这一帧是候选触发 ----------------
            bool comboDown = (GetAsyncKeyState(_mainVk) & 0x8000) != 0;
            // The high bit 0x8000 of GetAsyncKeyState is set while the key is physically down,
            // whichever window has focus; the main key was tested just above and each modifier is
            // tested here.
            if (comboDown && _modVks != null)
            {
                for (int i = 0; i < _modVks.Length; i++)
                    if ((GetAsyncKeyState(_modVks[i]) & 0x8000) == 0) { comboDown = false; break; }
            }
            bool fire = comboDown && !_wasDown;   // 仅在「未按→按下」的边沿触发，按住不会重复
            // The latch updates before the gates below, so a press rejected for focus or typing is
            // used up and does not fire later while the key stays held.
            _wasDown = comboDown;
            if (!fire) return false;

            // ---------------- 门槛：游戏必须已聚焦 ----------------
            try { if (GameMain.data == null) return false; } catch { }   // 主菜单期间不处理
            // An exception from either read is swallowed and counts as passing the gate, so only
            // the explicit conditions block the toggle.
            try { if (VFInput.inputing) return false; } catch { }          // 游戏内正在输入框打字 → 不切
            if (GameWindowUnfocused()) return false;                        // Alt+Tab 到别的窗口 → 不切

            // ---------------- 再确认修饰键仍全部按着 ----------------
            if (_modVks != null)
            {
                for (int i = 0; i < _modVks.Length; i++)
                    if ((GetAsyncKeyState(_modVks[i]) & 0x8000) == 0) return false;  // 修饰键没全按着 → 不是该组合
            }
            return true;
        }

        /// <summary>
        /// 把当前配置的快捷键解析成 Win32 虚拟键码（带缓存）。
        /// 配置在游戏中途被改写时 MainKey 会变，此时自动重新解析。
        /// </summary>
        private static void EnsureParsed()
        {
            var shortcut = ModConfig.ToggleHotKey.Value;
            // Real time is used instead of scaled game time, so the one-second refresh still
            // happens while the game is paused.
            float now = Time.realtimeSinceStartup;
            // 快速路径：主键没变且 1 秒内的稳态调用（TogglePressed 每帧都会进来）
            if (shortcut.MainKey == _lastShortcut.MainKey && (now - _parsedAt) <= 1.0f) return;

            // Reached when MainKey differs or more than a second has passed, so a change to the
            // modifiers alone waits for the timeout. The starting _parsedAt of -99 makes the first
            // call always parse.
            _parsedAt = now;
            _lastShortcut = shortcut;
            _mainVk = VkFromKeyCode(shortcut.MainKey);
            _modVks = ReadModifierVks(shortcut);
            // Logged only once per session, even if the key is later changed to another key that
            // cannot be mapped.
            if (_mainVk < 0 && !_vkFailLogged)
            {
                _vkFailLogged = true;
                Plugin.LogInfo("[TropicBeltSpacing] 开关热键 " + shortcut.MainKey + " 无法映射为 Windows 虚拟键，请改用 F1~F12 / 字母 / 数字键（cfg 的 ToggleHotKey）");
            }
        }

        /// <summary>
        /// Unity KeyCode → Windows 虚拟键码（仅常用键；其余返回 -1，由调用方按映射失败处理）。
        /// 数字键的 KeyCode 值与虚拟键码相同（'0'~'9' = 48~57）。
        /// </summary>
        private static int VkFromKeyCode(KeyCode k)
        {
            int v = (int)k;
            // Unity's F1 to F15 are consecutive, so the offset maps F1 to 0x70 and F5 to 0x74,
            // which are the Win32 function-key codes.
            if (v >= (int)KeyCode.F1 && v <= (int)KeyCode.F15) return v - ((int)KeyCode.F1 - 0x70);   // F1~F15
            if (v >= (int)KeyCode.Alpha0 && v <= (int)KeyCode.Alpha9) return v;   // 数字键 = '0'~'9' 虚拟键
            if (v >= (int)KeyCode.Keypad0 && v <= (int)KeyCode.Keypad9) return v - ((int)KeyCode.Keypad0 - 0x60); // 小键盘 0~9
            // A~Z：Unity 小写 'a'~'z'（KeyCode 97~122）→ VK 'A'~'Z' = 65~90
            if (v >= (int)KeyCode.A && v <= (int)KeyCode.Z) return v - 32;
            switch (v)
            {
                // Tab, Return, Escape and Space have the same numbers as their Win32 codes (9, 13,
                // 27, 32), so they pass through unchanged.
                case (int)KeyCode.Tab: case (int)KeyCode.Return: case (int)KeyCode.Escape:
                case (int)KeyCode.Space: return v;
                case (int)KeyCode.Backspace: return 0x08;
                case (int)KeyCode.Delete: return 0x2E;
                case (int)KeyCode.UpArrow: return 0x26;
                case (int)KeyCode.DownArrow: return 0x28;
                case (int)KeyCode.RightArrow: return 0x27;
                case (int)KeyCode.LeftArrow: return 0x25;
                case (int)KeyCode.Insert: return 0x2D;
                case (int)KeyCode.Home: return 0x24;
                case (int)KeyCode.End: return 0x23;
                case (int)KeyCode.PageUp: return 0x21;
                case (int)KeyCode.PageDown: return 0x22;
                case (int)KeyCode.LeftShift: return 0xA0;
                case (int)KeyCode.RightShift: return 0xA1;
                case (int)KeyCode.LeftControl: return 0xA2;
                case (int)KeyCode.RightControl: return 0xA3;
                case (int)KeyCode.LeftAlt: return 0xA4;
                case (int)KeyCode.RightAlt: return 0xA5;
                case (int)KeyCode.RightCommand: return 0x5C;
                case (int)KeyCode.LeftCommand: return 0x5B;
            }
            return -1;   // 无法映射（含鼠标键 Mouse0/1/2）—— 调用方按「解析失败」处理
        }

        /// <summary>读取快捷键的所有修饰键，转成虚拟键码。</summary>
        private static int[] ReadModifierVks(KeyboardShortcut k)
        {
            try
            {
                var mods = k.Modifiers;          // IEnumerable<KeyCode>（可能为空）
                if (mods == null) return null;
                var list = new List<int>(4);
                foreach (var m in mods)
                {
                    int vk = VkFromKeyCode(m);
                    // A modifier that cannot be mapped is dropped instead of failing the whole
                    // shortcut, so the remaining keys still trigger.
                    if (vk >= 0) list.Add(vk);
                    else if (!_modFailLogged)
                    {
                        _modFailLogged = true;
                        Plugin.LogInfo("[TropicBeltSpacing] 快捷键修饰键 " + m + " 无法映射为 Windows 虚拟键，已忽略该修饰键（组合键会退化为主键单独触发，请更换修饰键）");
                    }
                    // At most four modifiers are kept; an empty list is returned as null, which
                    // TogglePressed reads as "no modifiers".
                    if (list.Count >= 4) break;   // 修饰键最多支持 4 个
                }
                return list.Count > 0 ? list.ToArray() : null;
            }
            catch { return null; }
        }

        /// <summary>游戏窗口不在前台（Alt+Tab 期间）返回 true。句柄缓存 5 秒刷新一次。</summary>
        private static bool GameWindowUnfocused()
        {
            float now = Time.realtimeSinceStartup;
            if ((now - _windowAt) > 5.0f)
            {
                _windowAt = now;
                // MainWindowHandle can be zero or can change. Refreshing every 5 seconds retries
                // it without querying the process every frame.
                try { _gameWindow = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; }
                catch { _gameWindow = IntPtr.Zero; }
            }
            if (_gameWindow == IntPtr.Zero) return false;   // 拿不到句柄 → 别据此拦截
            return GetForegroundWindow() != _gameWindow;
        }
    }
}
