// Stand-in for the Unity engine's keyboard input and IMGUI (Input, GUI, GUILayout). Nothing is drawn: a
// host presses keys with Input.Press, and clicks buttons or moves sliders for the next GUI pass with
// GUILayout.Click and GUILayout.Slide; GUILayout.Drawn lists what the last pass showed.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> next = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        /// <summary>The key goes down in the next frame.</summary>
        public static void Press(KeyCode k) => next.Add(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        internal static void BeginFrame() { down.Clear(); down.UnionWith(next); next.Clear(); }
        internal static void EndFrame() => down.Clear();
    }

    public sealed class GUILayoutOption { internal GUILayoutOption() { } }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static Rect Window(int id, Rect r, WindowFunction f, string title)
        {
            GUILayout.Drawn.Add("[window] " + title);
            f(id);
            return r;
        }
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        private static readonly HashSet<string> clicks = new HashSet<string>();
        private static readonly Dictionary<string, float> slides = new Dictionary<string, float>();
        private static string lastLabel = "";
        /// <summary>Every label and button of the last GUI pass, in order.</summary>
        public static readonly List<string> Drawn = new List<string>();

        /// <summary>Clicks the button with this text in the next GUI pass.</summary>
        public static void Click(string button) => clicks.Add(button);
        /// <summary>Moves the slider drawn after the label starting with this text, in the next GUI pass.</summary>
        public static void Slide(string labelStart, float value) => slides[labelStart] = value;

        internal static void BeginPass() { Drawn.Clear(); lastLabel = ""; }
        internal static void EndPass() { clicks.Clear(); slides.Clear(); }

        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static void Label(string text, params GUILayoutOption[] o) { Drawn.Add(text); lastLabel = text; }
        public static bool Button(string text, params GUILayoutOption[] o) { Drawn.Add("[" + text + "]"); return clicks.Remove(text); }
        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] o)
        {
            foreach (var kv in slides)
                if (lastLabel.StartsWith(kv.Key)) { slides.Remove(kv.Key); return Mathf.Clamp(kv.Value, min, max); }
            return value;
        }
        public static Vector2 BeginScrollView(Vector2 v, params GUILayoutOption[] o) => v;
        public static void EndScrollView() { }
        public static void BeginHorizontal(params GUILayoutOption[] o) { }
        public static void EndHorizontal() { }
        public static void Space(float px) { }
    }
}
