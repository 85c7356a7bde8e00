// Stand-in for the engine's immediate-mode GUI. Nothing is drawn: each pass records its controls,
// numbered from 1 in the order drawn, and a click queued by number is answered in the next pass.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Only looks: nothing is drawn here.
    public sealed class GUIStyle
    {
        public static implicit operator GUIStyle(string name) { return new GUIStyle(); }
    }

    public sealed class GUILayoutOption
    {
        internal float width;
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);

        private static int queued, clicked;

        // Stand-in only: the controls of the last pass, each its kind and text, a toggle with its state.
        public static List<string> Controls { get; } = new List<string>();

        // Stand-in only: clicks control number n in the next pass.
        public static void Click(int n) { queued = n; }

        // There are no mouse drags here to move a window with.
        public static void DragWindow() { }

        internal static void BeginPass()
        {
            Controls.Clear();
            clicked = queued;
            queued = 0;
        }

        // True for the control that was clicked.
        internal static bool Record(string control)
        {
            Controls.Add(control);
            return Controls.Count == clicked;
        }
    }

    public static class GUILayout
    {
        private const float RowHeight = 22f;
        private static int depth;
        private static float laidOut;

        public static GUILayoutOption Width(float width) { return new GUILayoutOption { width = width }; }

        // The window grows to the rows laid out in it.
        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Record("Window " + text);
            laidOut = 0f;
            func(id);
            float w = options.Length > 0 ? options[0].width : rect.width;
            return new Rect(rect.x, rect.y, w, Math.Max(rect.height, RowHeight + laidOut));
        }

        public static void BeginHorizontal() { Row(); depth++; }
        public static void EndHorizontal() { depth--; }
        public static void Space(float pixels) { if (depth == 0) laidOut += pixels; }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            Row();
            GUI.Record("Label " + text);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Row();
            return GUI.Record("Button " + text);
        }

        // A click flips the value.
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            Row();
            return GUI.Record("Toggle " + text + (value ? " [on]" : " [off]")) != value;
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return Toggle(value, text, options);
        }

        // A control outside a horizontal group is a row of its own.
        private static void Row() { if (depth == 0) laidOut += RowHeight; }
    }
}
