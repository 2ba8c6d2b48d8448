// Stand-in for the material and colour parts of Bentley.DgnPlatformNET (MicroStation CONNECT .NET API):
// material settings with maps and layers, the material manager's texture search, colour maps and
// level override colours, raster frames, custom items and document monikers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bentley.DgnPlatformNET.Elements;

namespace Bentley.DgnPlatformNET
{
    public enum MapUnits { Relative = 0, Meters = 1, Millimeters = 2, Feet = 3, Inches = 4 }

    public struct RgbColorDef { public byte R, G, B; public RgbColorDef(byte r, byte g, byte b) { R = r; G = g; B = b; } }

    public class RgbFactor { public double Red, Green, Blue; public RgbFactor(double r, double g, double b) { Red = r; Green = g; Blue = b; } }

    public class DgnColorMap
    {
        /// <summary>The 256-entry colour table; entry i defaults to a grey of level i.</summary>
        public readonly RgbColorDef[] Colors = Enumerable.Range(0, 256).Select(i => new RgbColorDef((byte)i, (byte)i, (byte)i)).ToArray();
        public RgbColorDef GetColor(int index) => Colors[Math.Max(0, Math.Min(255, index))];
    }

    public class LevelDefinitionColor
    {
        public uint Color { get; }
        readonly DgnFile file;
        public LevelDefinitionColor(uint color, DgnFile file) { Color = color; this.file = file; }
        public DgnFile GetDefinitionFile() => file;
    }

    public class DgnDocumentMoniker
    {
        public string FileName { get; }
        public DgnDocumentMoniker(string fileName) { FileName = fileName; }
    }

    public class MaterialMapLayer
    {
        public bool IsEnabled { get; set; } = true;
        public string FileName { get; set; } = "";
        public IEnumerable<DgnDocumentMoniker> GetImageMapMonikers() => string.IsNullOrEmpty(FileName) ? Enumerable.Empty<DgnDocumentMoniker>() : new[] { new DgnDocumentMoniker(FileName) };
    }

    public class MaterialMap
    {
        public enum MapType { None = 0, Pattern = 1, Bump = 2, Specular = 3, Reflect = 4, Transparency = 5, Diffuse = 10, Normal = 21 }
        public MapType Type { get; set; }
        public bool IsEnabled { get; set; } = true;
        public readonly List<MaterialMapLayer> Layers = new List<MaterialMapLayer>();
        public IEnumerable<MaterialMapLayer> GetLayers() => Layers;
    }

    public class MaterialSettings
    {
        public bool HasSpecularColor => SpecularColor != null;
        public RgbFactor SpecularColor { get; set; }
        public bool HasBaseColor => BaseColor != null;
        public RgbFactor BaseColor { get; set; }
        public bool HasFinishScale => FinishScale.HasValue;
        public double? FinishScale { get; set; }
        public bool HasTransmitIntensity => TransmitIntensity.HasValue;
        public double? TransmitIntensity { get; set; }
        public readonly List<MaterialMap> Maps = new List<MaterialMap>();
        public IEnumerable<MaterialMap> GetMaps() => Maps;
    }

    public class Material
    {
        public string Name { get; set; }
        public MaterialSettings Settings { get; } = new MaterialSettings();
        public MaterialSettings GetSettings() => Settings;
    }

    public static class MaterialManager
    {
        /// <summary>Texture search folders (MS_PATTERN); the host sets them.</summary>
        public static readonly List<string> TexturePaths = new List<string>();
        /// <summary>The full path of the texture file in the design file's folder or a search folder, else null.</summary>
        public static string FindTexture(string fileName, DgnFile file)
        {
            var dirs = new[] { Path.GetDirectoryName(file.GetFileName()) }.Concat(TexturePaths);
            return dirs.Where(d => !string.IsNullOrEmpty(d)).Select(d => Path.Combine(d, fileName)).FirstOrDefault(File.Exists);
        }
    }

    public class MaterialProjectionParameters { }
    public enum MaterialProjectionType { None = 0, Parametric = 1, Planar = 2 }

    public class MaterialPropertiesExtension
    {
        public MaterialProjectionType FindMaterialProjection() => MaterialProjectionType.Parametric;
        public object FindMaterialAttachment(DgnModelRef modelRef) => null;
        public bool GetMaterialProjectionParameters(MaterialProjectionType type, MapUnits units, out MaterialProjectionParameters parameters) { parameters = new MaterialProjectionParameters(); return true; }
    }

    /// <summary>The custom (item-type) properties of an element.</summary>
    public class CustomItemHost
    {
        readonly Element element;
        public CustomItemHost(Element element, bool applyDefaults) { this.element = element; }
        public IList<Bentley.DgnPlatformNET.DgnEC.IDgnECInstance> CustomItems => element.Properties.Where(p => p.ClassDefinition.Name.StartsWith("Item:")).Cast<Bentley.DgnPlatformNET.DgnEC.IDgnECInstance>().ToList();
    }
}
