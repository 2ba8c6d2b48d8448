/*
 * Packs an object's display state into one int. Flags use bits 0..8 and bit 24, while red, green
 * and blue occupy bytes 3, 2 and 1. Because bits 24 and 8 are flags, red and blue each lose their
 * lowest bit. The helpers build, replace and read this word.
 */
using UnityEngine;
using System.Runtime.CompilerServices;
public sealed partial class SceneBuilder
{
    public static class VisibleColor
    {
        [System.Flags]
        public enum Bit
        {
            /// <summary>
            /// A two-bit field holding values 0 to 3, which TransparentFloat reads.
            /// </summary>
            Transparent = 3,
            Hide = 4,
            Colored = 8,
            Selected = 16,
            Solid = 32,
            Required = 64,
            Clash = 128,
            /// <summary>
            /// Clash plus bit 24; ClashOpaque() needs both bits set.
            /// </summary>
            ClashOpaque = 128 + 16777216,
            TestFit = 256,

            Mask = 16777216 + 256 + 128 + 64 + 32 + 16 + 8 + 4 + 3
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int ToVisibleColor(Color32 color)
        {
            // & binds before |, so the flag bits are cleared from the color part only and Colored
            // is then set. For example, r=255, g=128, b=3 gives 0xFE800208.
            return (int)Bit.Colored | ((color.r << 24) | (color.g << 16) | (color.b << 8)) & ~(int)Bit.Mask;
        }
        public static void ReplaceColor(ref int visible_color, in Color32 color)
        {
            // Keeps every flag bit, replaces only the color bytes and sets Colored.
            visible_color &= (int)Bit.Mask;
            visible_color |= ToVisibleColor(color);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Color32 Color32(int visible_colors)
        {
            // Red and blue drop their low bit as they do when packing, and alpha is always 1; the
            // example above reads back as 254, 128, 2.
            return new Color32((byte)((visible_colors >> 24) & 255 & 254)
                               , (byte)((visible_colors >> 16) & 255)
                               , (byte)((visible_colors >> 8) & 255 & 254)
                               , (byte)(1)
                              );
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Hide(int visible_colors) { return (visible_colors & (int)Bit.Hide) != 0; }

        /// <summary>
        /// True when either transparency bit is set.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Transparent(int visible_colors) { return (visible_colors & (int)Bit.Transparent) != 0; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float TransparentFloat(int visible_colors) { return TransparencyV5.Bit2Transparency(visible_colors & (int)Bit.Transparent); }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Colored(int visible_colors) { return (visible_colors & (int)Bit.Colored) != 0; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Solid(int visible_colors) { return (visible_colors & (int)Bit.Solid) != 0; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Selected(int visible_colors) { return (visible_colors & (int)Bit.Selected) != 0; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Required(int visible_colors) { return (visible_colors & (int)Bit.Required) != 0; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Clash(int visible_colors) { return (visible_colors & (int)Bit.Clash) != 0; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool ClashOpaque(int visible_colors) { return (visible_colors & (int)Bit.ClashOpaque) == (int)Bit.ClashOpaque; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TestFit(int visible_colors) { return (visible_colors & (int)Bit.TestFit) != 0; }
    }
}
