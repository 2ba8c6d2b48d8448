/*
 * Immediate-mode GUI helpers. SkinHolder swaps the global GUI skin for the length of a using
 * block. Helpers wraps GUILayout calls so that boxes, buttons and toggles pick a textured style
 * when a texture is given and a plain style otherwise. Each helper opens and closes its own layout
 * groups. Begin/End row and column calls must be used in matching pairs within one OnGUI pass.
 * Layout spacing and styles come from the static fields at the end of Helpers, which every helper
 * reads.
 */
using System;
using UnityEngine;

namespace HUD
{
    /// <summary>
    /// The constructor saves the current GUI.skin and installs the new one, and Dispose puts the
    /// saved skin back. Nested holders must be disposed in reverse order, or the wrong skin is
    /// restored.
    /// </summary>
    public class SkinHolder : IDisposable
    {
        readonly GUISkin skin;

        public SkinHolder(GUISkin newSkin)
        {
            skin = GUI.skin;
            GUI.skin = newSkin;
        }

        public void Dispose()
        {
            GUI.skin = skin;
        }
    }

    static class Helpers
    {
        /// <summary>
        /// A null texture draws an empty box in the plain box style. A non-null texture is drawn in
        /// texturedBox.
        /// </summary>
        public static void Box(Rect rect, Texture2D texture)
        {
            GUIContent content = (texture != null) ? new GUIContent(texture) : new GUIContent(string.Empty);
            GUIStyle style = (texture != null) ? texturedBox : box;
            GUI.Box(rect, content, style);
        }
        public static void Box(Texture2D texture)
        {
            GUIContent content = (texture != null) ? new GUIContent(texture) : new GUIContent(string.Empty);
            GUIStyle style = (texture != null) ? texturedBox : box;
            GUILayout.Box(content, style);
        }
        /// <summary>
        /// Stacks the label above the slider and returns the slider's value, so callers must store
        /// the result.
        /// </summary>
        public static float Slider(string name, float value, float min, float max)
        {
            GUILayout.BeginVertical();
            GUILayout.Label(name);
            value = GUILayout.HorizontalSlider(value, min, max);
            GUILayout.EndVertical();
            return value;
        }
        /// <summary>
        /// Same as above, but the label reads "name: display", for example "Size: 4".
        /// </summary>
        public static float Slider(string name, float value, float min, float max, object display)
        {
            GUILayout.BeginVertical();
            GUILayout.Label($"{name}: {display}");
            value = GUILayout.HorizontalSlider(value, min, max);
            GUILayout.EndVertical();
            return value;
        }
        /// <summary>
        /// The space value adds a fixed gap above the button. When a texture is given, text is
        /// ignored.
        /// </summary>
        public static bool Button(Texture2D texture, string text, float space)
        {
            GUILayout.BeginVertical();
            GUILayout.Space(space);
            GUIContent content = (texture != null) ? new GUIContent(texture) : new GUIContent(text);
            GUIStyle style = (texture != null) ? texturedButton : button;
            bool value = GUILayout.Button(content, style);
            GUILayout.EndVertical();
            return value;
        }
        /// <summary>
        /// Flexible space pushes the button to the bottom of its vertical group.
        /// </summary>
        public static bool Button(Texture2D texture, string text)
        {
            GUILayout.BeginVertical();
            GUILayout.FlexibleSpace();
            GUIContent content = (texture != null) ? new GUIContent(texture) : new GUIContent(text);
            GUIStyle style = (texture != null) ? texturedButton : button;
            bool value = GUILayout.Button(content, style);
            GUILayout.EndVertical();
            return value;
        }
        /// <summary>
        /// Changes the alignment of the shared style only for this one call and then restores it,
        /// so other buttons keep their alignment. The fixed-gap overload is used with the static
        /// space field.
        /// </summary>
        public static bool Button(Texture2D texture, string text, TextAnchor aligment)
        {
            GUIStyle style = (texture != null) ? texturedButton : button;
            TextAnchor textAnchor = style.alignment;
            style.alignment = aligment;
            bool value = Button(texture, text, space);
            style.alignment = textAnchor;
            return value;
        }
        public static void Space(int pixels)
        {
            GUILayout.Space(pixels);
        }
        /// <summary>
        /// Width and height are taken from texture, so the texture must not be null. The toggle is
        /// sized to the texture's pixel dimensions.
        /// </summary>
        public static bool Toggle(bool value, Texture2D texture)
        {
            GUILayout.BeginVertical();
            GUILayout.FlexibleSpace();
            value = GUILayout.Toggle(value, texture, texturedToggle, GUILayout.Width(texture.width), GUILayout.Height(texture.height));
            GUILayout.EndVertical();
            return value;
        }
        public static bool Toggle(bool value, Texture2D texture, float space)
        {
            GUILayout.BeginVertical();
            GUILayout.Space(space);
            value = GUILayout.Toggle(value, texture, texturedToggle, GUILayout.Width(texture.width), GUILayout.Height(texture.height));
            GUILayout.EndVertical();
            return value;
        }
        public static bool Toggle(bool value, string name)
        {
            GUILayout.BeginVertical();
            GUILayout.FlexibleSpace();
            value = GUILayout.Toggle(value, name);
            GUILayout.EndVertical();
            return value;
        }
        public static bool Toggle(bool value, string name, float space)
        {
            GUILayout.BeginVertical();
            GUILayout.Space(space);
            value = GUILayout.Toggle(value, name);
            GUILayout.EndVertical();
            return value;
        }
        /// <summary>
        /// Opens three nested groups: a left margin, then a vertical group, then a horizontal group
        /// given rowWidthInternal as its width option. EndRow adds trailing space and closes them
        /// in reverse order.
        /// </summary>
        public static void BeginRow()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(margin);
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal(GUILayout.Width(rowWidthInternal));
        }
        public static void EndRow(int pixels)
        {
            GUILayout.Space(pixels);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Indents by the shared margin and fixes the column width. EndColumn adds the same margin
        /// on the right.
        /// </summary>
        public static void BeginColumn(float width)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(margin);
            GUILayout.BeginVertical(GUILayout.Width(width));
        }
        public static void EndColumn()
        {
            GUILayout.EndVertical();
            GUILayout.Space(margin);
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Same as above, but with a caller-given margin. Pair it with EndColumn(float), passing
        /// the same margin.
        /// </summary>
        public static void BeginColumn(float width, float margin)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(margin);
            GUILayout.BeginVertical(GUILayout.Width(width));
        }
        public static void EndColumn(float margin)
        {
            GUILayout.EndVertical();
            GUILayout.Space(margin);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Pixel values shared by all helpers. Changing them affects every caller.
        /// </summary>
        public static float space = 15f;
        public static float margin = 15f;
        public static float rowWidthInternal = 4f;
        /// <summary>
        /// All styles start as null and are passed straight to GUI calls, so they must be assigned
        /// before anything is drawn.
        /// </summary>
        public static GUIStyle texturedBox = null;
        public static GUIStyle box = null;
        public static GUIStyle texturedButton = null;
        public static GUIStyle button = null;
        public static GUIStyle texturedToggle = null;
    }
}
