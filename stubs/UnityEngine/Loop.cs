// Stand-in for the Unity engine's player loop, input, time, screen and application (plain replacement, see README); EngineHost is the host-side driver.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static partial class Input
    {
        public static Vector3 mousePosition { get { return EngineHost.mousePosition; } }

        public static bool GetKey(KeyCode key) { return !EngineHost.s_inputReset && EngineHost.s_held.Contains((int)key); }
        public static bool GetKeyDown(KeyCode key) { return !EngineHost.s_inputReset && EngineHost.s_down.Contains((int)key); }

        public static bool GetMouseButtonDown(int button) { return GetKeyDown((KeyCode)(EngineHost.Mouse0 + button)); }

        /// <summary>All keys and buttons read as released for the rest of this frame.</summary>
        public static void ResetInputAxes() { EngineHost.s_inputReset = true; }
    }

    public static partial class Time
    {
        internal static float s_time, s_unscaledTime, s_realtime, s_deltaTime, s_unscaledDeltaTime;
        internal static int s_frameCount;
        static float s_timeScale = 1f;

        public static float time { get { return s_time; } }
        public static float unscaledTime { get { return s_unscaledTime; } }
        public static float realtimeSinceStartup { get { return s_realtime; } }
        public static float deltaTime { get { return s_deltaTime; } }
        public static float unscaledDeltaTime { get { return s_unscaledDeltaTime; } }
        public static int frameCount { get { return s_frameCount; } }
        public static float timeScale { get { return s_timeScale; } set { s_timeScale = value < 0f ? 0f : value; } }
    }

    public static partial class Screen
    {
        internal static int s_width = 1920, s_height = 1080;
        public static int width { get { return s_width; } }
        public static int height { get { return s_height; } }
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>Raised for every Debug log line.</summary>
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback h = logMessageReceived;
            if (h != null) h(condition, stackTrace, type);
        }

        public static bool isFocused { get { return EngineHost.s_focused; } }
        static string Dir(string sub)
        {
            string d = Path.Combine(Path.GetTempPath(), "unity-standin", sub);
            Directory.CreateDirectory(d);
            return d;
        }
    }

    /// <summary>
    /// Host side of the engine stand-in: runs frames (time, input edges, Start/Update/LateUpdate, OnGUI layout
    /// and repaint, end-of-frame destroys) and holds the host's input (keys, mouse position and buttons).
    /// </summary>
    public static class EngineHost
    {
        public const float FrameTime = 1f / 60f;
        internal const int Mouse0 = 323;

        internal static readonly HashSet<int> s_held = new HashSet<int>();
        internal static readonly HashSet<int> s_prev = new HashSet<int>();
        internal static readonly HashSet<int> s_down = new HashSet<int>();
        internal static bool s_inputReset;
        internal static bool s_focused = true;

        /// <summary>Mouse position in screen pixels (origin bottom-left); Input.mousePosition reads it.</summary>
        public static Vector3 mousePosition { get; set; }

        // ---- input ----
        public static void Hold(KeyCode key)
        {
            if (s_held.Add((int)key)) SetNative(key, true);
        }
        public static void Release(KeyCode key)
        {
            if (s_held.Remove((int)key)) SetNative(key, false);
        }
        public static void ReleaseAll()
        {
            foreach (int k in new List<int>(s_held)) Release((KeyCode)k);
        }
        /// <summary>Button 0 left, 1 right, 2 middle (held = KeyCode.Mouse0 + button).</summary>
        public static void SetMouseButton(int button, bool down)
        {
            if (down) Hold((KeyCode)(Mouse0 + button)); else Release((KeyCode)(Mouse0 + button));
        }

        // ---- native key state (user32 stand-in) ----
        [DllImport("user32.dll", EntryPoint = "standin_set_key")]
        static extern void standin_set_key(int vk, int down);
        static bool s_nativeMissing;

        static void SetNative(KeyCode key, bool down)
        {
            int vk = VirtualKey(key);
            if (vk == 0 || s_nativeMissing) return;
            try { standin_set_key(vk, down ? 1 : 0); }
            catch (DllNotFoundException) { s_nativeMissing = true; }
            catch (EntryPointNotFoundException) { s_nativeMissing = true; }
        }

        /// <summary>Windows virtual-key code of a KeyCode (0 when it has none).</summary>
        public static int VirtualKey(KeyCode key)
        {
            int k = (int)key;
            if (k >= 97 && k <= 122) return 0x41 + (k - 97);      // A..Z
            if (k >= 48 && k <= 57) return 0x30 + (k - 48);       // Alpha0..9
            if (k >= 282 && k <= 296) return 0x70 + (k - 282);    // F1..F15
            if (k >= 256 && k <= 265) return 0x60 + (k - 256);    // Keypad0..9
            switch (k)
            {
                case 304: return 0xA0; // LeftShift
                case 303: return 0xA1; // RightShift
                case 306: return 0xA2; // LeftControl
                case 305: return 0xA3; // RightControl
                case 308: return 0xA4; // LeftAlt
                case 307: return 0xA5; // RightAlt
                case 310: case 311: return 0x5B; // LeftCommand / LeftWindows
                case 309: case 312: return 0x5C; // RightCommand / RightWindows
                case 32: return 0x20;  // Space
                case 13: return 0x0D;  // Return
                case 271: return 0x0D; // KeypadEnter
                case 27: return 0x1B;  // Escape
                case 9: return 0x09;   // Tab
                case 8: return 0x08;   // Backspace
                case 276: return 0x25; // LeftArrow
                case 273: return 0x26; // UpArrow
                case 275: return 0x27; // RightArrow
                case 274: return 0x28; // DownArrow
                case 127: return 0x2E; // Delete
                case 277: return 0x2D; // Insert
                case 278: return 0x24; // Home
                case 279: return 0x23; // End
                case 280: return 0x21; // PageUp
                case 281: return 0x22; // PageDown
                case 266: return 0x6E; // KeypadPeriod
                case 267: return 0x6F; // KeypadDivide
                case 268: return 0x6A; // KeypadMultiply
                case 269: return 0x6D; // KeypadMinus
                case 270: return 0x6B; // KeypadPlus
                case 59: return 0xBA;  // Semicolon
                case 61: return 0xBB;  // Equals
                case 44: return 0xBC;  // Comma
                case 45: return 0xBD;  // Minus
                case 46: return 0xBE;  // Period
                case 47: return 0xBF;  // Slash
                case 96: return 0xC0;  // BackQuote
                case 91: return 0xDB;  // LeftBracket
                case 92: return 0xDC;  // Backslash
                case 93: return 0xDD;  // RightBracket
                case 39: return 0xDE;  // Quote
                case 323: return 0x01; // Mouse0
                case 324: return 0x02; // Mouse1
                case 325: return 0x04; // Mouse2
                default: return 0;
            }
        }

        // ---- frame ----
        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) RunFrame();
        }

        /// <summary>
        /// One frame: time advances by 1/60 s, input edges are computed, then over a snapshot of live behaviours:
        /// Start (once), Update, LateUpdate, OnGUI with a Layout and then a Repaint event; destroyed objects leave last.
        /// </summary>
        public static void RunFrame()
        {
            Time.s_frameCount++;
            Time.s_unscaledDeltaTime = FrameTime;
            Time.s_deltaTime = FrameTime * Time.timeScale;
            Time.s_time += Time.s_deltaTime;
            Time.s_unscaledTime += FrameTime;
            Time.s_realtime += FrameTime;

            s_down.Clear();
            foreach (int k in s_held) if (!s_prev.Contains(k)) s_down.Add(k);
            s_prev.Clear();
            s_prev.UnionWith(s_held);
            s_inputReset = false;

            List<MonoBehaviour> snap = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_components)
                    if (c is MonoBehaviour mb && mb.m_live) snap.Add(mb);
            }

            foreach (MonoBehaviour mb in snap)
                if (Live(mb) && !mb.m_started) { mb.m_started = true; Call(mb, "Start"); }
            foreach (MonoBehaviour mb in snap) if (Live(mb)) Call(mb, "Update");
            foreach (MonoBehaviour mb in snap) if (Live(mb)) Call(mb, "LateUpdate");

            try { GUI.StandInBeginFrame(); }
            catch (Exception e) { Debug.LogException(e); }
            Event.current = new Event { type = EventType.Layout };
            foreach (MonoBehaviour mb in snap) if (Live(mb)) Call(mb, "OnGUI");
            Event.current = new Event { type = EventType.Repaint };
            foreach (MonoBehaviour mb in snap) if (Live(mb)) Call(mb, "OnGUI");

            Object.FlushDestroyed();
        }

        static bool Live(Behaviour b) { return b.m_live && !b.m_destroyed; }

        // ---- messages by reflection ----
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        static MethodInfo FindMessage(Type type, string name)
        {
            if (!s_methods.TryGetValue(type, out Dictionary<string, MethodInfo> byName))
                s_methods[type] = byName = new Dictionary<string, MethodInfo>();
            if (byName.TryGetValue(name, out MethodInfo m)) return m;
            m = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null && !m.IsAbstract && !m.ContainsGenericParameters) break;
                m = null;
            }
            byName[name] = m;
            return m;
        }

        /// <summary>Calls a message method (Awake, Start, Update, OnGUI...) if the behaviour's type has one; an exception is logged.</summary>
        internal static void Call(Behaviour b, string name)
        {
            MethodInfo m = FindMessage(b.GetType(), name);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
