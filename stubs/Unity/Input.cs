// Stand-in for Unity's engine core (Input, KeyCode, Screen, Debug, PlayerPrefs); Input has stub-only setters the host drives.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6,
        JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13,
        JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19
    }

    public partial class Input
    {
        static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>(), _up = new HashSet<KeyCode>(), _release = new HashSet<KeyCode>();
        static Vector2 _scroll;
        static Vector3 _mouse;

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => _up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => _mouse;
        public static Vector2 mouseScrollDelta => _scroll;

        public static void SetKey(KeyCode k, bool held)
        {
            if (held == _held.Contains(k)) return;
            if (held) { _held.Add(k); _down.Add(k); _release.Remove(k); }
            else { _held.Remove(k); _up.Add(k); }
        }
        public static void Press(KeyCode k) { _held.Add(k); _down.Add(k); _up.Add(k); _release.Add(k); }
        public static void SetMousePosition(Vector3 position) => _mouse = position;
        public static void SetScroll(Vector2 delta) => _scroll = delta;

        internal static void Reset() { _held.Clear(); _release.Clear(); EndFrame(); _mouse = Vector3.zero; }

        internal static void EndFrame()
        {
            _down.Clear(); _up.Clear();
            foreach (var k in _release) _held.Remove(k);
            _release.Clear();
            _scroll = Vector2.zero;
        }
    }

    public partial class Screen
    {
        /// <summary>
        /// Screen size is a fixed 1920 by 1080 that callers can overwrite in this stub, whereas
        /// Unity's width and height are read-only and report the actual window or display size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public partial class Debug
    {
        static void Write(LogType t, object m)
        {
            var s = m?.ToString() ?? "Null";
            (t == LogType.Log ? Console.Out : Console.Error).WriteLine((t == LogType.Log ? "" : "[" + t + "] ") + s);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is ignored in this stub, whereas Unity uses it to link the message to
        /// that object in the editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
    }


    public partial class PlayerPrefs
    {
        /// <summary>
        /// Preferences live only in this in-memory dictionary and are lost when the process ends,
        /// unlike Unity, which stores them persistently.
        /// </summary>
        static readonly Dictionary<string, object> _prefs = new Dictionary<string, object>();
        public static string GetString(string key, string defaultValue = "") => _prefs.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetString(string key, string value) => _prefs[key] = value;
    }
}
