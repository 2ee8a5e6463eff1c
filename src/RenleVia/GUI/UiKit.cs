/*
 * Builds the shared drawing pieces for the mod's IMGUI screens. BeginScaled sets a GUI matrix so
 * that rects drawn after it are in design units of a 1080-high screen. Solid and round-cornered
 * textures are made once for each colour and radius and kept in a dictionary. The panel and button
 * styles use those textures with a border equal to the radius, so the corners keep their shape
 * when the style is stretched over a larger rect.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace RenleVia
{
    // The ImPost look for the IMGUI screens: colours, rounded backgrounds, styles.
    internal static class UiKit
    {
        // The screens are laid out for a 1080-high screen.
        private const float DesignHeight = 1080f;

        internal static readonly Color Yellow = new(1.00f, 0.80f, 0.00f); // #FFCD00
        internal static readonly Color YellowHover = new(1.00f, 0.86f, 0.30f);
        internal static readonly Color Dark = new(0.235f, 0.235f, 0.23f); // #3C3C3B
        internal static readonly Color DarkHover = new(0.33f, 0.33f, 0.32f);
        internal static readonly Color Grey = new(0.70f, 0.70f, 0.69f);
        internal static readonly Color TextGrey = new(0.45f, 0.45f, 0.45f);
        internal static readonly Color Error = new(0.75f, 0.22f, 0.17f);
        internal static readonly Color Success = new(0.16f, 0.60f, 0.30f);

        private static readonly Dictionary<(Color, int), Texture2D> textures = new();

        internal static PlayerControllerB LocalPlayer =>
            StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;

        // Scales the GUI to the screen and returns its width in design units.
        internal static float BeginScaled()
        {
            // Only the height decides the scale, so the design width varies. Worked example: on a
            // 2560x1440 screen the scale is 1.333 and the returned width is 1920 design units. A
            // 1080-high screen gives a scale of 1.
            float scale = Screen.height / DesignHeight;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            return Screen.width / scale;
        }

        internal static void Fill(Rect rect, Color color)
        {
            // Radius 0 gives a 2x2 texture in which every pixel is inside, so this draws a plain
            // fill. It shares the cache with the rounded textures.
            GUI.DrawTexture(rect, Rounded(color, 0));
        }

        // A texture with rounded corners, made once for each colour and radius.
        internal static Texture2D Rounded(Color color, int radius)
        {
            // In Unity a destroyed texture compares equal to null, so a cached entry that was
            // destroyed is rebuilt rather than returned.
            if (textures.TryGetValue((color, radius), out Texture2D cached) && cached != null)
                return cached;

            // The texture is two corner radii plus a 2-pixel middle. For example, radius 8 gives
            // 18x18. Panel and Button set a border of the radius on each side, so only that middle
            // stretches.
            int size = radius * 2 + 2;
            Texture2D texture = new(size, size);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dx is how far the pixel centre lies past the straight band, measured from
                    // the corner circle's centre; inside the band it is 0. Worked example with
                    // radius 8 and size 18: at x=0 the value is max(8, -9) - 0.5 = 7.5. With y=0
                    // as well, 7.5² + 7.5² = 112.5 > 64, so that pixel is transparent. At x=8 the
                    // value is max(0, -1) - 0.5, which clamps to 0.
                    float dx = Mathf.Max(0f, Mathf.Max(radius - x, x + 1 - (size - radius)) - 0.5f);
                    float dy = Mathf.Max(0f, Mathf.Max(radius - y, y + 1 - (size - radius)) - 0.5f);
                    bool inside = dx * dx + dy * dy <= radius * radius;
                    // Pixels outside the circle keep the colour's RGB and only get alpha 0.
                    texture.SetPixel(x, y, new Color(color.r, color.g, color.b, inside ? color.a : 0f));
                }
            }
            // Apply uploads the SetPixel changes. Without it, the texture would draw with its
            // initial contents.
            texture.Apply();
            textures[(color, radius)] = texture;
            return texture;
        }

        internal static GUIStyle Panel(Color color, int radius)
        {
            GUIStyle style = new();
            style.normal.background = Rounded(color, radius);
            style.border = new RectOffset(radius, radius, radius, radius);
            return style;
        }

        internal static GUIStyle Label(int size, Color color, FontStyle fontStyle, TextAnchor anchor, bool wrap = false)
        {
            GUIStyle style = new()
            {
                fontSize = size,
                fontStyle = fontStyle,
                alignment = anchor,
                wordWrap = wrap,
            };
            style.normal.textColor = color;
            return style;
        }

        internal static GUIStyle Button(Color normal, Color hover, Color active, Color text, int size, int radius)
        {
            // A button starts from a bold, centred label. Hover and active need their own text
            // colour, because each GUIStyleState holds one separately.
            GUIStyle style = Label(size, text, FontStyle.Bold, TextAnchor.MiddleCenter);
            style.normal.background = Rounded(normal, radius);
            style.hover.background = Rounded(hover, radius);
            style.active.background = Rounded(active, radius);
            style.hover.textColor = text;
            style.active.textColor = text;
            style.border = new RectOffset(radius, radius, radius, radius);
            return style;
        }
    }
}
