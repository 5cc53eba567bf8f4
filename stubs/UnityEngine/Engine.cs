// Stand-in for Unity, written from the game's callers: Time, Input, Application, Screen, SystemInfo, QualitySettings, PlayerPrefs, Debug.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    // A fixed step of 1/60 s a frame; nothing sleeps.
    public static class Time
    {
        public const float Step = 1f / 60f;
        static double s_Unscaled;

        public static float deltaTime => Step;
        public static float unscaledDeltaTime => Step;
        public static float time => (float)s_Unscaled;
        public static float unscaledTime => (float)s_Unscaled;
        public static float realtimeSinceStartup => (float)s_Unscaled;
        public static int frameCount { get; private set; }

        internal static void Reset() { s_Unscaled = 0; frameCount = 0; }
        internal static void Advance() { s_Unscaled += Step; frameCount++; }
    }

    // Legacy input, fed by the host (PlayerHost.Press/Hold/Release/Wheel) and the UI part (SetMousePosition/SetMouseButton).
    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Prev = new HashSet<KeyCode>(),
            s_Down = new HashSet<KeyCode>(), s_ReleaseNext = new HashSet<KeyCode>(), s_Pressed = new HashSet<KeyCode>();
        static Vector2 s_Wheel, s_PendingWheel;

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta => s_Wheel;
        // There is no touch screen.
        public static bool touchSupported => false;
        public static int touchCount => 0;
        public static Touch GetTouch(int index) => throw new ArgumentException("Index out of bounds.");
        public static bool anyKeyDown => s_Down.Count > 0;

        // The state seen by the frame (taken when it began); changes made between frames show in the next one.
        public static bool GetKey(KeyCode key) => s_Prev.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        // For the host and the UI part: the pointer position in screen pixels (origin bottom-left) and button state.
        public static void SetMousePosition(Vector3 position) => mousePosition = position;
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);

        internal static void SetKey(KeyCode key, bool down)
        {
            if (down) s_Held.Add(key); else s_Held.Remove(key);
            s_ReleaseNext.Remove(key);
        }
        // Down in the next frame (even right after an earlier press), released after it.
        internal static void Press(KeyCode key)
        {
            s_Held.Add(key);
            s_ReleaseNext.Add(key);
            s_Pressed.Add(key);
        }
        internal static void Wheel(float n) => s_PendingWheel += new Vector2(0, n);

        internal static void BeginFrame()
        {
            s_Down.Clear();
            foreach (var k in s_Held) if (!s_Prev.Contains(k)) s_Down.Add(k);
            s_Down.UnionWith(s_Pressed);
            s_Pressed.Clear();
            s_Prev.Clear(); s_Prev.UnionWith(s_Held);
            s_Wheel = s_PendingWheel; s_PendingWheel = Vector2.zero;
        }

        // A pressed key is let go after the frame that saw it down.
        internal static void EndFrame()
        {
            foreach (var k in s_ReleaseNext) if (s_Down.Contains(k)) s_Held.Remove(k);
            s_ReleaseNext.RemoveWhere(k => !s_Held.Contains(k));
        }

        internal static void Reset()
        {
            s_Held.Clear(); s_Prev.Clear(); s_Down.Clear(); s_ReleaseNext.Clear(); s_Pressed.Clear();
            s_Wheel = s_PendingWheel = Vector2.zero;
            mousePosition = default;
        }
    }

    public struct Touch { public Vector2 position; }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263,
        Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269,
        KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Comma = 44, Minus = 45, Period = 46, Slash = 47, Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109, N = 110,
        O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton7 = 337,
    }

    public static class Application
    {
        static string s_DataPath;

        // A folder under the user's home unless the host sets one.
        public static string persistentDataPath
        {
            get => s_DataPath ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pocket-player");
            internal set => s_DataPath = value;
        }
        public static bool isPlaying => true;
        // The console player's window never loses focus.
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;

        // Ends the host: OnApplicationQuit goes to every live behaviour and PlayerHost.QuitRequested is set.
        public static void Quit()
        {
            if (PlayerHost.QuitRequested) return;
            PlayerHost.QuitRequested = true;
            World.Broadcast("OnApplicationQuit");
        }

        internal static void Reset() { s_DataPath = null; targetFrameRate = -1; }
    }

    public static class QualitySettings
    {
        public static int maxQueuedFrames { get; set; } = 2;
    }

    public static class Screen
    {
        public static int width => 1280;
        public static int height => 720;
    }

    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback => false;
    }

    // The game only reads and deletes them and nothing here writes them: every key is absent.
    public static class PlayerPrefs
    {
        public static bool HasKey(string key) => false;
        public static int GetInt(string key, int defaultValue = 0) => defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => defaultValue;
        public static void DeleteKey(string key) { }
    }

    // Writes to standard error.
    public static class Debug
    {
        static void Write(string kind, object message) => Console.Error.WriteLine(kind + (message ?? "Null"));
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
    }
}
