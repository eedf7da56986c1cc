/*
 * Keeps one table of every feature hotkey. Each entry pairs labels with delegates that read the
 * owning feature's current combo text and push a parsed combo back to it. TryParse turns text such
 * as "LeftAlt + X" into a main key plus modifiers, and Format turns them back into display text.
 * ResetAll sends each entry's default through TryParse and TrySet. ComboTick reads every entry's
 * text on each call, reparses only on change, and calls ComboPressed, which stores held and
 * just-pressed state per combo and per frame so that every caller in one frame gets the same
 * answer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BPTropicFree;
using DSPBPColliderSnap;
using DSPBlueprintOffset;
using HoverCoord;
using TropicBeltSpacing;

namespace DSPGalbevelToolbox
{
    // 统一快捷键表：列出全部功能热键（标签 + 获取 + 预拼组合提交），供 UI 快捷键设置页渲染。
    // 只做「组合文本解析 → TrySet 提交」与「按当前 Unity 输入状态检测预拼组合」。
    internal static class HotkeyHub
    {
        /// <summary>
        /// One row of the table. GetText returns the owning feature's current combo or, when that
        /// feature's instance is absent, a fallback text. TrySet hands a parsed main key and
        /// modifiers to the feature and returns its reply text, which is null when the instance is
        /// absent.
        /// </summary>
        public sealed class Entry
        {
            public string Label;                      // 中文行标签
            public string LabelEn;                    // 英文行标签
            public Func<string> GetText;              // 当前预拼组合文本
            public Func<KeyCode, KeyCode[], string> TrySet; // 提交预拼组合（主键 + 修饰键）
            public string Default;                    // 默认预拼组合文本
        }

        private static Entry[] _entries;
        public static Entry[] Entries
        {
            get
            {
                // Built once on first read and reused afterwards. The delegates look up each
                // plugin Instance when invoked, not here, so reading Entries before those plugins
                // exist still yields working rows.
                if (_entries == null)
                {
                    _entries = new Entry[]
                    {
                        new Entry { Label = "蓝图工具窗口", LabelEn = "Blueprint toolbox window",
                            GetText = () => BlueprintOffsetPlugin.Instance != null ? BlueprintOffsetPlugin.Instance.GetHotkeyText() : "LeftAlt + Alpha5",
                            TrySet = (m, ms) => BlueprintOffsetPlugin.Instance != null ? BlueprintOffsetPlugin.Instance.TrySetHotkey(m, ms) : null,
                            Default = "LeftAlt + Alpha5" },
                        new Entry { Label = "回归线传送带间距", LabelEn = "Tropic belt spacing",
                            GetText = () => Plugin.GetToggleHotkeyText(),
                            TrySet  = (m, ms) => Plugin.TrySetToggleHotkey(m, ms),
                            Default = "F9" },
                        new Entry { Label = "悬停坐标", LabelEn = "Hover coordinates",
                            GetText = () => HoverCoordPlugin.Instance != null ? HoverCoordPlugin.Instance.GetHotkeyText() : "K + LeftControl + LeftShift",
                            TrySet = (m, ms) => HoverCoordPlugin.Instance != null ? HoverCoordPlugin.Instance.TrySetHotkey(m, ms) : null,
                            Default = "K + LeftControl + LeftShift" },
                        new Entry { Label = "蓝图拖拽最小间隔", LabelEn = "BP drag min spacing",
                            GetText = () => BPColliderSnapPlugin.Instance != null ? BPColliderSnapPlugin.Instance.GetHotkeyText() : "LeftControl + LeftShift + J",
                            TrySet = (m, ms) => BPColliderSnapPlugin.Instance != null ? BPColliderSnapPlugin.Instance.TrySetHotkey(m, ms) : null,
                            Default = "LeftControl + LeftShift + J" },
                        new Entry { Label = "无碰撞摆放", LabelEn = "No-collision placement",
                            GetText = () => BuildFeatures.GetHotkeyText(0),
                            TrySet  = (m, ms) => BuildFeatures.TrySetHotkey(0, m, ms),
                            Default = "LeftAlt + W" },
                        new Entry { Label = "隐藏建筑模型", LabelEn = "Hide building models",
                            GetText = () => BuildFeatures.GetHotkeyText(1),
                            TrySet  = (m, ms) => BuildFeatures.TrySetHotkey(1, m, ms),
                            Default = "LeftAlt + A" },
                        new Entry { Label = "指北针开关快捷键", LabelEn = "Compass toggle hotkey",
                            GetText = () => BuildFeatures.GetHotkeyText(2),
                            TrySet  = (m, ms) => BuildFeatures.TrySetHotkey(2, m, ms),
                            Default = "LeftAlt + N" },
                        new Entry { Label = "统计信息开关快捷键", LabelEn = "Stats overlay toggle hotkey",
                            GetText = () => BuildFeatures.GetHotkeyText(6),
                            TrySet  = (m, ms) => BuildFeatures.TrySetHotkey(6, m, ms),
                            Default = "LeftAlt + M" },
                        new Entry { Label = "传送带切割", LabelEn = "Belt cutter",
                            GetText = () => BuildFeatures.GetHotkeyText(3),
                            TrySet  = (m, ms) => BuildFeatures.TrySetHotkey(3, m, ms),
                            Default = "LeftAlt + X" },
                        new Entry { Label = "一键填埋矿脉", LabelEn = "Vein burier",
                            GetText = () => BuildFeatures.GetHotkeyText(4),
                            TrySet  = (m, ms) => BuildFeatures.TrySetHotkey(4, m, ms),
                            Default = "LeftControl + LeftShift + M" },
                        new Entry { Label = "建造秒完成", LabelEn = "Instant build",
                            GetText = () => InstantBuildFeature.GetToggleHotkeyText(),
                            TrySet  = (m, ms) => InstantBuildFeature.TrySetToggleHotkey(m, ms),
                            Default = "LeftAlt + B" },
                        new Entry { Label = "传送带定高", LabelEn = "Belt height",
                            GetText = () => BeltHeightInput.GetHotkeyText(),
                            TrySet  = (m, ms) => BeltHeightInput.TrySetHotkey(m, ms),
                            Default = "LeftAlt + C" },
                        new Entry { Label = "悬浮传送带", LabelEn = "Hover belt",
                            GetText = () => BuildFeatures.GetHotkeyText(5),
                            TrySet  = (m, ms) => BuildFeatures.TrySetHotkey(5, m, ms),
                            Default = "LeftAlt + V" },
                        new Entry { Label = "蓝图偏移输出（框选后）", LabelEn = "Blueprint offset & use (after select)",
                            GetText = () => BpQuickOffsetUse.GetHotkeyText(),
                            TrySet  = (m, ms) => BpQuickOffsetUse.TrySetHotkey(m, ms),
                            Default = "LeftAlt + V" },
                        new Entry { Label = "星球透视开关", LabelEn = "Planet x-ray toggle",
                            GetText = () => HideSurfaceFeature.GetHotkeyText(0),
                            TrySet  = (m, ms) => HideSurfaceFeature.TrySetHotkey(0, m, ms),
                            Default = "LeftControl + LeftShift + X" },
                        new Entry { Label = "地下建筑清理（按住）", LabelEn = "Underground cleaner (hold)",
                            GetText = () => HideSurfaceFeature.GetHotkeyText(1),
                            TrySet  = (m, ms) => HideSurfaceFeature.TrySetHotkey(1, m, ms),
                            Default = "LeftAlt + Y" },
                        new Entry { Label = "蓝图回归线自由摆放", LabelEn = "Free placement across tropics",
                            GetText = () => TropicFreeFeature.GetToggleHotkeyText(),
                            TrySet  = (m, ms) => TropicFreeFeature.TrySetToggleHotkey(m, ms),
                            Default = "U + LeftAlt" },
                        new Entry { Label = "大矿机全球自动摆放", LabelEn = "Giant miner global placer",
                            GetText = () => GiantMinerPlacerFeature.GetHotkeyText(),
                            TrySet  = (m, ms) => GiantMinerPlacerFeature.TrySetHotkey(m, ms),
                            Default = "LeftControl + LeftShift + T" },
                        new Entry { Label = "自动科技队列开关", LabelEn = "Auto tech queue toggle",
                            GetText = () => AutoTechQueueFeature.GetHotkeyText(),
                            TrySet  = (m, ms) => AutoTechQueueFeature.TrySetHotkey(m, ms),
                            Default = "I + LeftShift + LeftControl" },
                    };
                }
                return _entries;
            }
        }

        // 「全部恢复默认」：逐项 TrySet(默认组合)；返回 TrySet 返回非空文本的条数
        public static int ResetAll()
        {
            int ok = 0;
            Entry[] all = Entries;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null || string.IsNullOrEmpty(all[i].Default)) continue;
                KeyCode dm; KeyCode[] dmods;
                // Defaults go through the same parser as user text, so "U + LeftAlt" reaches
                // TrySet as main U with modifiers [LeftAlt]. An entry whose default does not parse
                // is skipped and not counted.
                if (!TryParse(all[i].Default, out dm, out dmods)) continue;
                string reply = null;
                // A throwing TrySet is swallowed and left uncounted, so one failing feature does
                // not stop the reset of the rest.
                try { reply = all[i].TrySet != null ? all[i].TrySet(dm, dmods) : null; } catch { }
                if (!string.IsNullOrEmpty(reply)) ok++;
            }
            return ok;
        }

        // ── 预拼组合检测（主键 + 修饰键；修饰键独立参与）──

        private struct ComboState { public bool Down; public bool Edge; public int Frame; }
        /// <summary>
        /// Per-combo state that survives between frames. Down is the held state last sampled, Edge
        /// is whether it turned on in that sample, and Frame is the frame it was taken in. Entries
        /// are keyed by ComboKey text.
        /// </summary>
        private static readonly Dictionary<string, ComboState> _combos = new Dictionary<string, ComboState>();

        private static string ComboKey(KeyCode main, KeyCode[] mods)
        {
            // The key is the main key's integer value followed by each modifier's, joined by '|',
            // in the given order. The same keys listed in another modifier order get a separate
            // state. Rows with identical combos, such as the two whose default is LeftAlt + V,
            // share one state.
            string k = ((int)main).ToString();
            if (mods != null)
                for (int i = 0; i < mods.Length; i++)
                    k += "|" + ((int)mods[i]).ToString();
            return k;
        }

        // 预拼组合是否本帧按下（主键按下边沿 + 所有修饰键都按住）。同帧多次调用取一致态。
        public static bool ComboPressed(KeyCode main, KeyCode[] mods)
        {
            string k = ComboKey(main, mods);
            ComboState st;
            if (!_combos.TryGetValue(k, out st)) st = new ComboState();
            // Only the first call in a frame samples input; later calls in that frame return the
            // stored Edge. Example: held at frame 10 after being up at frame 9 gives Edge true at
            // 10; still held at 11 gives false.
            if (st.Frame != Time.frameCount)
            {
                // GetKey reports held, not pressed. The press is derived by comparing with the
                // stored Down, which is only current if the combo is sampled every frame; if
                // sampling skips frames, a release in between is not seen. ComboTick samples every
                // table entry each frame for this reason.
                bool down = Input.GetKey(main);
                // Only the listed modifiers are required and other held keys are not checked, so
                // LeftAlt + X still fires while Shift is also down.
                if (down && mods != null)
                    for (int i = 0; i < mods.Length; i++)
                        if (!Input.GetKey(mods[i])) { down = false; break; }
                st.Edge = down && !st.Down;
                st.Down = down;
                st.Frame = Time.frameCount;
                _combos[k] = st;
            }
            return st.Edge;
        }

        // 每帧轮询驱动入口：逐项解析组合文本，触发 ComboPressed（缓存解析结果省 alloc）
        private static string[] _tickTexts;
        private static KeyCode[] _tickMains;
        private static KeyCode[][] _tickMods;

        public static void ComboTick()
        {
            Entry[] all = Entries;
            // The parse caches run parallel to Entries and are reallocated only if the table's
            // length differs.
            if (_tickTexts == null || _tickTexts.Length != all.Length)
            {
                _tickTexts = new string[all.Length];
                _tickMains = new KeyCode[all.Length];
                _tickMods = new KeyCode[all.Length][];
            }
            for (int i = 0; i < all.Length; i++)
            {
                string ct = null;
                // A getter that throws or returns empty leaves that entry unpolled this frame.
                try { ct = all[i].GetText != null ? all[i].GetText() : null; } catch { }
                if (string.IsNullOrEmpty(ct)) continue;
                // Text is reparsed only when it differs from the cached string. A parse failure
                // clears the cache and skips the entry, so parsing is retried each frame until the
                // text becomes valid, and the combo is not sampled meanwhile.
                if (ct != _tickTexts[i])
                {
                    KeyCode m; KeyCode[] ms;
                    if (!TryParse(ct, out m, out ms)) { _tickTexts[i] = null; continue; }
                    _tickTexts[i] = ct; _tickMains[i] = m; _tickMods[i] = ms;
                }
                // The result is discarded. The call advances this combo's state for the frame, so
                // any code calling ComboPressed with the same keys later in the frame reads the
                // same Edge.
                ComboPressed(_tickMains[i], _tickMods[i]);
            }
        }

        // 修饰键集合（左右 Shift / Control / Alt / Command / Windows + AltGr）
        public static bool IsModifierKey(KeyCode key)
        {
            // This set decides which tokens TryParse treats as modifiers; CapsLock is not in it,
            // so it parses as a main key.
            return key == KeyCode.LeftAlt || key == KeyCode.RightAlt
                || key == KeyCode.LeftControl || key == KeyCode.RightControl
                || key == KeyCode.LeftShift || key == KeyCode.RightShift
                || key == KeyCode.LeftCommand || key == KeyCode.RightCommand
                || key == KeyCode.LeftWindows || key == KeyCode.RightWindows
                || key == KeyCode.AltGr;
        }

        // "LeftAlt + Alpha5" / "LeftAlt+Alpha5" / "LeftShift + LeftControl + F5" → 主键 + 修饰键
        // 别名：Alt/LAlt→LeftAlt；Ctrl/LCtrl/Control→LeftControl；Shift/LShift→LeftShift；
        //      WIN/CMD/LWin/Meta/Windows/Command→LeftWindows；Esc→Escape；
        //      Del→Delete；Ins→Insert；PgUp/PageUp→PageUp；PgDn/PageDown→PageDown；
        //      空格/Space→Space；Tab→Tab；Enter/Return→Return；CapsLock/Caps→CapsLock；
        //      Backspace/Bksp→Backspace
        // 数字：裸数字 1..9 / 0 → Alpha1..Alpha9 / Alpha0
        // 只有一个非修饰键可作主键；只写修饰键时最后一个升为主键
        public static bool TryParse(string text, out KeyCode main, out KeyCode[] modifiers)
        {
            // Outputs are set before any early return, so a failed parse always leaves None and an
            // empty array.
            main = KeyCode.None;
            modifiers = new KeyCode[0];
            if (string.IsNullOrEmpty(text)) return false;

            KeyCode mainKey = KeyCode.None;
            List<KeyCode> mods = new List<KeyCode>();

            // Pieces left empty by the split, as in "LeftAlt + " or "LeftAlt++X", are skipped.
            // Because '+' is the separator, no piece can name the plus key itself.
            string[] parts = text.Split('+');
            for (int i = 0; i < parts.Length; i++)
            {
                string t = parts[i] != null ? parts[i].Trim() : "";
                if (t.Length == 0) continue;
                // Because these tokens are ignored, "None" on its own ends with no key and returns
                // false.
                if (string.Equals(t, "None", StringComparison.OrdinalIgnoreCase)) continue;

                // Aliases map only to left-side keys, so right-side modifiers must be written out,
                // as in "RightAlt". Uppercasing leaves "空格" unchanged, so it still matches its
                // case.
                switch (t.ToUpperInvariant())
                {
                    case "ALT": case "LALT":                                  t = "LeftAlt"; break;
                    case "CTRL": case "LCTRL": case "CONTROL":                t = "LeftControl"; break;
                    case "SHIFT": case "LSHIFT":                              t = "LeftShift"; break;
                    case "WIN": case "CMD": case "LWIN": case "META": case "WINDOWS": case "COMMAND":
                                                                              t = "LeftWindows"; break;
                    case "ESC":                 t = "Escape"; break;
                    case "DEL":                 t = "Delete"; break;
                    case "INS":                 t = "Insert"; break;
                    case "PGUP": case "PAGEUP": t = "PageUp"; break;
                    case "PGDN": case "PAGEDOWN": t = "PageDown"; break;
                    case "SPACE": case "空格":   t = "Space"; break;
                    case "TAB":                 t = "Tab"; break;
                    case "ENTER": case "RETURN": t = "Return"; break;
                    case "CAPS": case "CAPSLOCK": t = "CapsLock"; break;
                    case "BKSP": case "BACKSPACE": t = "Backspace"; break;
                    default:
                        // 纯数字 → Alpha（Enum.TryParse("Alpha1") 合法，裸 "1" 不合法）
                        if (t.Length == 1 && t[0] >= '0' && t[0] <= '9')
                            t = "Alpha" + t;
                        break;
                }

                KeyCode key;
                // Matching ignores case, so "leftalt" and "f5" are accepted.
                if (!Enum.TryParse<KeyCode>(t, true, out key)) return false;             // 未知键名 → false
                if (!Enum.IsDefined(typeof(KeyCode), key)) return false;                 // 未定义的键值 → false

                if (IsModifierKey(key))
                {
                    // Repeated modifiers are kept once, in order of first appearance.
                    if (!mods.Contains(key)) mods.Add(key);
                }
                else
                {
                    // Example: "A + B" fails here as soon as B is read.
                    if (mainKey != KeyCode.None) return false;                           // 多个非修饰键 → false
                    mainKey = key;
                }
            }

            // 只写修饰键 → 把最后一个升为主键
            if (mainKey == KeyCode.None && mods.Count > 0)
            {
                // Example: "LeftAlt + LeftShift" gives main LeftShift with modifiers [LeftAlt]. "K
                // + LeftControl + LeftShift" keeps K as main, since K is not a modifier.
                mainKey = mods[mods.Count - 1];
                mods.RemoveAt(mods.Count - 1);
            }

            if (mainKey == KeyCode.None) return false;

            main = mainKey;
            modifiers = mods.ToArray();
            return true;
        }

        // KeyCode+修饰键 → 显示文本，如 "LeftAlt + 5" / "F5" / "8" / "LeftAlt + LeftShift"
        public static string Format(KeyCode main, KeyCode[] modifiers)
        {
            // The main key comes first: main Alpha5 with modifiers [LeftAlt] gives "5 + LeftAlt".
            // TryParse reads this back as the same combo because it accepts any token order and
            // maps the bare digit to Alpha5.
            string s = Prettify(main.ToString());
            if (modifiers != null)
                for (int i = 0; i < modifiers.Length; i++)
                    s += " + " + Prettify(modifiers[i].ToString());
            return s;
        }

        private static string Prettify(string code)
        {
            // Only "Alpha" plus one digit is shortened, e.g. "Alpha5" to "5"; "Keypad5" and all
            // other names are returned unchanged.
            if (code.Length == 6 && code[0] == 'A' && code[1] == 'l' && code[2] == 'p'
                && code[3] == 'h' && code[4] == 'a' && code[5] >= '0' && code[5] <= '9')
                return code[5].ToString();
            return code;
        }
    }
}
