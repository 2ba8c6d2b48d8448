/*
 * Turns raw vertex color values into material colors and chains material runs into a singly linked
 * list. The bytes of each raw double are reinterpreted, and the first four are read as a packed
 * RGBA value with one byte per channel. Each Materials node pairs a Material with an index-array
 * offset and per-kind primitive counts, and Next links to the following run.
 */
using System;

namespace ImportIFC.RDF.Materials;

public class Material
{
    public uint AmbientColor { get; }
    public uint DiffuseColor { get; }
    public uint EmissiveColor { get; }
    public uint SpecularColor { get; }
    public Color Ambient { get; }
    public Color Diffuse { get; }
    public Color Specular { get; }
    public Color Emissive { get; }

    public Material(double rawAmbient, double rawDiffuse, double rawSpecular, double rawEmissive)
    {
        // Takes the first four bytes of the double's BitConverter byte form as a uint; this
        // reinterprets the bits and does not convert the numeric value.
        AmbientColor = BitConverter.ToUInt32(BitConverter.GetBytes(rawAmbient), 0);
        DiffuseColor = BitConverter.ToUInt32(BitConverter.GetBytes(rawDiffuse), 0);
        SpecularColor = BitConverter.ToUInt32(BitConverter.GetBytes(rawSpecular), 0);
        EmissiveColor = BitConverter.ToUInt32(BitConverter.GetBytes(rawEmissive), 0);
        Ambient = GetColor(AmbientColor);
        Diffuse = GetColor(DiffuseColor);
        Specular = GetColor(SpecularColor);
        Emissive = GetColor(EmissiveColor);
        // Only the emissive red, green and blue are halved; alpha keeps its value.
        Emissive.R /= 2;
        Emissive.G /= 2;
        Emissive.B /= 2;
    }

    private static Color GetColor(uint color)
    {
        // Red is the highest byte and alpha the lowest: 0xFF8000FF gives R = 1, G = 128/255 ≈
        // 0.502, B = 0 and A = 1.
        float r = (color >> 24 & 0xFF) / 255f;
        float g = (color >> 16 & 0xFF) / 255f;
        float b = (color >> 8 & 0xFF) / 255f;
        float a = (color & 0xFF) / 255f;
        return new Color
        {
            R = r,
            G = g,
            B = b,
            A = a
        };
    }
}

public class Materials
{
    public long IndexArrayOffset { get; set; }
    public Material Material;
    public Materials Next;
    public long PrimitivesForFacesCount { get; set; }
    public long PrimitivesForLinesCount { get; set; }
    public long PrimitivesForPointsCount { get; set; }

    public static Materials Get(Material material)
    {
        // Starts a run at offset 0 with no primitives; the caller then sets the offset and counts.
        return new Materials {IndexArrayOffset = 0, PrimitivesForFacesCount = 0, Material = material, Next = null};
    }
}
