/*
 * Holds the value types that fragments use: an RGBA color with value equality, a material pairing
 * its record with optional diffuse and bump textures, a per-axis model scale, and a texture
 * holding its record.
 */
using System;
using vim;

namespace ralveto.ProjectExtensions.Fragments.Description
{
    public class Color32
    {
        public Color32(byte red, byte green, byte blue, byte alpha)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public byte Alpha { get; }

        /// <summary>
        /// Equal only to another Color32 whose four channels all match; the hash combines the
        /// channels in the same order, so equal colors hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            var color = obj as Color32;
            if (color == null) return false;
            return Red == color.Red
                   && Green == color.Green
                   && Blue == color.Blue
                   && Alpha == color.Alpha;
        }

        public override int GetHashCode()
        {
            var hash = 17;
            hash = hash * 31 + Red.GetHashCode();
            hash = hash * 31 + Green.GetHashCode();
            hash = hash * 31 + Blue.GetHashCode();
            hash = hash * 31 + Alpha.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Unpacks red from the highest byte down to alpha in the lowest, so 0x11223344 gives red
        /// 0x11, green 0x22, blue 0x33 and alpha 0x44. Masking keeps each channel correct for
        /// negative inputs too.
        /// </summary>
        public static Color32 ToColor32(int hexRgba)
        {
            byte red = (byte) ((hexRgba >> 24) & 0xFF);
            byte green = (byte)((hexRgba >> 16) & 0xFF);
            byte blue = (byte)((hexRgba >> 8) & 0xFF);
            byte alpha = (byte)(hexRgba & 0xFF);
            return new Color32(red, green, blue, alpha);
        }
    }

    /// <summary>
    /// Either texture is null when the material's map index falls outside the loaded textures.
    /// </summary>
    public class Material
    {
        public Material3Def def;
        public readonly Texture diffuseTexture;
        public readonly Texture bumpTexture;

        public Material(Material3Def materialDef, Texture diffuseTexture = null, Texture bumpTexture = null)
        {
            def = materialDef;
            this.diffuseTexture = diffuseTexture;
            this.bumpTexture = bumpTexture;
        }
    }

    public struct ModelScale
    {
        public double X { get; init; }
        public double Y { get; init; }
        public double Z { get; init; }
    }

    public class Texture
    {
        public Texture3Def def;

        public Texture(Texture3Def textureDef)
        {
            def = textureDef;
            if (def.storage.lenght == 0)
                return;

            try
            {
            }
            catch (Exception)
            {
            }
        }
    }
}
