// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUILayout), Input and KeyCode, as far as
// ModMenu uses them. Nothing is drawn: each frame's OnGUI pass writes its controls as text lines
// (GUI.Screen), a click the host queues (GUI.Click) hits the first control with that text in the
// next pass, and a key the host presses (Input.Press) is down for GetKeyDown in the next frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        F8 = 289,
    }

    public static partial class Input
    {
        // The frame in which each pressed key is down.
        private static readonly Dictionary<KeyCode, int> downIn = new Dictionary<KeyCode, int>();

        // Host: the key goes down in the next frame.
        public static void Press(KeyCode key) => downIn[key] = Time.frameCount + 1;

        public static bool GetKeyDown(KeyCode key) => downIn.TryGetValue(key, out int frame) && frame == Time.frameCount;
    }

    public static partial class GUI
    {
        public delegate void WindowFunction(int id);

        private static readonly Queue<string> clicks = new Queue<string>();
        private static string[] shown = new string[0];
        private static List<string> lines;
        internal static List<string> row;
        internal static string indent = "";
        private static string target;

        // Host: clicks the control showing this text in the next OnGUI pass, one click per pass.
        public static void Click(string text) => clicks.Enqueue(text);

        // Host: the lines the last OnGUI pass drew: window titles as "== title ==" with their
        // controls indented, labels as text, buttons as "[text]", toggles as "[x] text" or
        // "[ ] text", a horizontal group on one line.
        public static string[] Screen() => shown;

        // One pass of OnGUI over the live behaviours, run by EngineLoop at the end of each frame.
        internal static void RunFrame(MonoBehaviour[] live)
        {
            lines = new List<string>();
            row = null;
            indent = "";
            target = clicks.Count > 0 ? clicks.Dequeue() : null;
            foreach (MonoBehaviour mb in live) Messages.Send(mb, "OnGUI");
            if (target != null) Console.WriteLine($"GUI: nothing to click named \"{target}\"");
            shown = lines.ToArray();
            lines = null;
            target = null;
        }

        // True for the first control of the pass that shows the clicked text.
        internal static bool Hit(string text)
        {
            if (target == null || text != target) return false;
            target = null;
            return true;
        }

        internal static void Draw(string text)
        {
            if (lines == null) throw new ArgumentException("GUI functions can only be called from inside OnGUI");
            if (row != null) row.Add(text);
            else lines.Add(indent + text);
        }
    }

    public static partial class GUILayout
    {
        // Runs the window's function at once, its controls indented under the title.
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            GUI.Draw("== " + text + " ==");
            string outer = GUI.indent;
            GUI.indent += "  ";
            try { func(id); }
            finally { GUI.indent = outer; GUI.row = null; }
            return screenRect;
        }

        public static void Label(string text) => GUI.Draw(text);

        public static bool Button(string text)
        {
            bool hit = GUI.Hit(text);
            GUI.Draw("[" + text + "]");
            return hit;
        }

        public static bool Toggle(bool value, string text)
        {
            if (GUI.Hit(text)) value = !value;
            GUI.Draw((value ? "[x] " : "[ ] ") + text);
            return value;
        }

        public static void BeginHorizontal() => GUI.row = new List<string>();

        public static void EndHorizontal()
        {
            List<string> done = GUI.row;
            GUI.row = null;
            if (done != null && done.Count > 0) GUI.Draw(string.Join("  ", done));
        }
    }
}
