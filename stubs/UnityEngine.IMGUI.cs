/*
 * Stands in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin). Nothing is drawn:
 * each area title, label and button drawn in a pass is recorded as a line of text, and a button
 * reports a click when the host has queued one on its text.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            wordWrap = other.wordWrap;
            richText = other.richText;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
        }

        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle window { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
    }

    /// <summary>A layout hint; nothing is laid out here.</summary>
    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static int depth { get; set; }
    }

    public static class GUILayout
    {
        /// <summary>What the last passes drew; the host reads and clears it.</summary>
        public static readonly List<string> Drawn = new List<string>();

        /// <summary>The text of the button that the next pass reports clicked, or null.</summary>
        public static string QueuedClick;

        public static void BeginArea(Rect screenRect, string text, GUIStyle style)
        {
            Drawn.Add("== " + text + " ==");
        }

        public static void EndArea()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Drawn.Add(text);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Drawn.Add("[" + text + "]");
            if (text != QueuedClick) return false;
            QueuedClick = null;
            return true;
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }
    }
}
