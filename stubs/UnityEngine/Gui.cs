/*
 * Stand-in for Unity's immediate-mode GUI. Box, Label and Button record what was drawn in the
 * current frame for the stand-in game's screen; Button returns true when the frame's click (a
 * mouse release, which is when IMGUI acts) falls in its rectangle.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        /// <summary>One drawn control: its kind, rectangle and text.</summary>
        public sealed record Drawn(string Kind, Rect Rect, string Text);

        private static List<Drawn> s_frame = new();
        private static Vector2? s_click;

        public static int depth { get; set; }

        /// <summary>What was drawn in the last frame.</summary>
        public static IReadOnlyList<Drawn> LastFrame { get; private set; } = new List<Drawn>();

        /// <summary>Starts a GUI pass; click is a release point from the top-left corner, or null.</summary>
        public static void BeginFrame(Vector2? click) { s_frame = new List<Drawn>(); s_click = click; }

        public static void EndFrame() => LastFrame = s_frame;

        public static void Box(Rect position, string text) => s_frame.Add(new Drawn("Box", position, text));
        public static void Label(Rect position, string text) => s_frame.Add(new Drawn("Label", position, text));

        public static bool Button(Rect position, string text)
        {
            s_frame.Add(new Drawn("Button", position, text));
            return s_click.HasValue && position.Contains(s_click.Value);
        }
    }
}
