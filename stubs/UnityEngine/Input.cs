// Stand-in for the engine's screen, clock, input and log.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // The engine's numbers.
    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        // Screen pixels from the bottom left. Stand-in only: the example and the tests set it.
        public static Vector3 mousePosition { get; set; }

        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }

        // Stand-in only: the key goes down in the next frame, and up at its end.
        public static void Press(KeyCode key) { pressed.Add(key); }

        internal static void Release() { pressed.Clear(); }
    }

    // Player.log is standard output here.
    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
    }
}
