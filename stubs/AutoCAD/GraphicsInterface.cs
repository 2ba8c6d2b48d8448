// Stand-in for Autodesk.AutoCAD.GraphicsInterface (AutoCAD .NET API): the drawable interface through
// which entities hand their geometry to a caller-supplied WorldDraw/ViewportDraw, and the value types
// it passes (traits, vertex/face data, mappers, materials, textures).
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>Anything that can draw itself.</summary>
    public abstract class Drawable : RXObject
    {
        protected Drawable() { }
        protected internal Drawable(IntPtr unmanagedPointer, bool autoDelete) : base(unmanagedPointer, autoDelete) { }
        public virtual ObjectId Id => ObjectId.Null;
        public virtual bool IsPersistent => false;
        public int SetAttributes(DrawableTraits traits) => SubSetAttributes(traits);
        public bool WorldDraw(WorldDraw wd) => SubWorldDraw(wd);
        public void ViewportDraw(ViewportDraw vd) => SubViewportDraw(vd);
        public int ViewportDrawLogicalFlags(ViewportDraw vd) => SubViewportDrawLogicalFlags(vd);
        protected virtual int SubSetAttributes(DrawableTraits traits) => 0;
        protected virtual bool SubWorldDraw(WorldDraw wd) => true;
        protected virtual void SubViewportDraw(ViewportDraw vd) { }
        protected virtual int SubViewportDrawLogicalFlags(ViewportDraw vd) => 0;
        public virtual bool Bounds(ref Extents3d bounds) => false;
    }

    /// <summary>Traits an entity sets before drawing; held as plain values.</summary>
    public class DrawableTraits : RXObject
    {
        public virtual short Color { get; set; }
        public virtual EntityColor TrueColor { get; set; }
        public virtual ObjectId Layer { get; set; }
        public virtual ObjectId LineType { get; set; }
        public virtual LineWeight LineWeight { get; set; }
        public virtual ObjectId Material { get; set; }
        public virtual Transparency Transparency { get; set; }
        public virtual FillType FillType { get; set; }
        public virtual double Thickness { get; set; }
    }

    public abstract class Geometry
    {
        public abstract bool Circle(Point3d center, double radius, Vector3d normal);
        public abstract bool Circle(Point3d firstPoint, Point3d secondPoint, Point3d thirdPoint);
        public abstract bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector, double sweepAngle, ArcType arcType);
        public abstract bool CircularArc(Point3d start, Point3d point, Point3d endingPoint, ArcType arcType);
        public abstract bool Draw(Drawable value);
        public abstract bool EllipticalArc(Point3d center, Vector3d normal, double majorAxisLength, double minorAxisLength, double startDegreeInRads, double endDegreeInRads, double tiltDegreeInRads, ArcType arcType);
        public abstract bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v);
        public abstract bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v, TransparencyMode transparencyMode);
        public abstract bool Mesh(int rows, int columns, Point3dCollection points, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals);
        public abstract Matrix3d ModelToWorldTransform { get; }
        public abstract bool OwnerDraw(GdiDrawObject gdiDrawObject, Point3d position, Vector3d u, Vector3d v);
        public abstract bool PolyPolygon(UInt32Collection numPolygonPositions, Point3dCollection polygonPositions, UInt32Collection numPolygonPoints, Point3dCollection polygonPoints, EntityColorCollection outlineColors, LinetypeCollection outlineTypes, EntityColorCollection fillColors, TransparencyCollection fillOpacities);
        public abstract bool PolyPolyline(PolylineCollection polylineCollection);
        public abstract bool Polygon(Point3dCollection points);
        public abstract bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker);
        public abstract bool Polyline(Autodesk.AutoCAD.GraphicsInterface.Polyline polylineObj);
        public abstract bool Polyline(Autodesk.AutoCAD.DatabaseServices.Polyline value, int fromIndex, int segments);
        public abstract bool Polypoint(Point3dCollection points, Vector3dCollection normals, IntPtrCollection subentityMarkers);
        public abstract void PopClipBoundary();
        public abstract bool PopModelTransform();
        public abstract bool PushClipBoundary(ClipBoundary boundary);
        public abstract bool PushModelTransform(Vector3d normal);
        public abstract bool PushModelTransform(Matrix3d matrix);
        public abstract Matrix3d PushOrientationTransform(OrientationBehavior behavior);
        public abstract Matrix3d PushPositionTransform(PositionBehavior behavior, Point3d offset);
        public abstract Matrix3d PushPositionTransform(PositionBehavior behavior, Point2d offset);
        public abstract Matrix3d PushScaleTransform(ScaleBehavior behavior, Point3d extents);
        public abstract Matrix3d PushScaleTransform(ScaleBehavior behavior, Point2d extents);
        public abstract bool Ray(Point3d point1, Point3d point2);
        public abstract bool RowOfDots(int count, Point3d start, Vector3d step);
        public abstract bool Shell(Point3dCollection points, IntegerCollection faces, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals);
        public abstract bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message);
        public abstract bool Text(Point3d position, Vector3d normal, Vector3d direction, string message, bool raw, TextStyle textStyle);
        public abstract bool WorldLine(Point3d startPoint, Point3d endPoint);
        public abstract Matrix3d WorldToModelTransform { get; }
        public abstract bool Xline(Point3d point1, Point3d point2);
        public abstract bool Edge(Curve2dCollection e);
    }

    public abstract class WorldGeometry : Geometry
    {
        public abstract void SetExtents(Extents3d extents);
        public abstract void StartAttributesSegment();
    }

    public abstract class ViewportGeometry : Geometry
    {
        public virtual bool DeviceContextPolygon(Point3dCollection points) => default(bool);
        public virtual bool DeviceContextPolyline(Point3dCollection points) => default(bool);
        public virtual bool DeviceContextRasterImage(Point3d origin, Vector3d u, Vector3d v, Matrix2d pixel, ObjectId entityId, ImageOrg imageOrg, int imageWidth, int imageHeight, short imageColorDepth, bool transparency, ImageSource source, Vector3d unRotated, ImageOrg originalImage, Matrix2d unRotatedPixel, int unRotatedImageWidth, int unRotatedImageHeight) => default(bool);
        public virtual bool PolygonEye(Point3dCollection points) => default(bool);
        public virtual bool PolylineEye(Point3dCollection points) => default(bool);
    }

    public abstract class CommonDraw
    {
        public abstract Context Context { get; }
        public abstract double Deviation(DeviationType deviationType, Point3d pointOnCurve);
        public abstract bool IsDragging { get; }
        public abstract int NumberOfIsolines { get; }
        public abstract Autodesk.AutoCAD.GraphicsInterface.Geometry RawGeometry { get; }
        public abstract bool RegenAbort { get; }
        public abstract RegenType RegenType { get; }
        public abstract SubEntityTraits SubEntityTraits { get; }
    }

    public abstract class WorldDraw : CommonDraw
    {
        public abstract WorldGeometry Geometry { get; }
    }

    public abstract class ViewportDraw : CommonDraw
    {
        public abstract ViewportGeometry Geometry { get; }
        public abstract Autodesk.AutoCAD.GraphicsInterface.Viewport Viewport { get; }
        public abstract ObjectId ViewportObjectId { get; }
        public abstract bool IsValidId(IntPtr id);
        public abstract int SequenceNumber { get; }
    }

    public abstract class SubEntityTraits
    {
        public abstract short Color { get; set; }
        public abstract int DrawFlags { get; set; }
        public abstract Fill Fill { get; set; }
        public abstract FillType FillType { get; set; }
        public abstract ObjectId Layer { get; set; }
        public abstract ObjectId LineType { get; set; }
        public abstract double LineTypeScale { get; set; }
        public abstract LineWeight LineWeight { get; set; }
        public abstract Mapper Mapper { get; set; }
        public abstract ObjectId Material { get; set; }
        public abstract PlotStyleDescriptor PlotStyleDescriptor { get; set; }
        public abstract bool Sectionable { get; set; }
        public abstract bool SelectionOnlyGeometry { get; set; }
        public abstract void SetSelectionMarker(IntPtr mrkrId);
        public abstract ShadowFlags ShadowFlags { get; set; }
        public abstract double Thickness { get; set; }
        public abstract Transparency Transparency { get; set; }
        public abstract EntityColor TrueColor { get; set; }
        public abstract ObjectId VisualStyle { get; set; }
    }

    public abstract class Context
    {
        public virtual Database Database => HostApplicationServices.WorkingDatabase;
        public virtual bool IsBoundaryClipping => false;
        public virtual bool IsPlotGeneration => false;
        public virtual bool IsPostScriptOut => false;
        public virtual bool IsNesting => false;
    }

    public abstract class Viewport
    {
        public virtual Matrix3d EyeToModelTransform => Matrix3d.Identity;
        public virtual Matrix3d EyeToWorldTransform => Matrix3d.Identity;
        public virtual Matrix3d WorldToEyeTransform => Matrix3d.Identity;
        public virtual Matrix3d ModelToEyeTransform => Matrix3d.Identity;
        public virtual FrontAndBackClipping FrontAndBackClipping => default(FrontAndBackClipping);
        public virtual Point2d GetNumPixelsInUnitSquare(Point3d givenWorldPoint) => default(Point2d);
        public virtual bool IsPerspective => default(bool);
        public virtual int AcadWindowId => default(int);
        public virtual Point3d CameraLocation => default(Point3d);
        public virtual Point3d CameraTarget => default(Point3d);
        public virtual Vector3d CameraUpVector => Vector3d.YAxis;
        public virtual IntPtr ViewportId => default(IntPtr);
        public virtual double LinetypeGenerationCriteria => default(double);
        public virtual double LinetypeScaleMultiplier => default(double);
        public virtual Extents2d DeviceContextViewportCorners => default(Extents2d);
        public virtual Point3d DoPerspective(Point3d value) => value;
        public virtual Point3d DoInversePerspective(Point3d value) => value;
        public virtual Vector3d ViewDirection => Vector3d.ZAxis;
    }


    public enum ArcType { ArcSimple = 0, ArcSector = 1, ArcChord = 2 }
    public enum RegenType { InvalidRegenType = 0, StandardDisplay = 2, HideOrShadeCommand = 3, ShadedDisplay = 3, RenderCommand = 4, ForExplode = 5, SaveWorldDrawForProxy = 6 }
    public enum DeviationType { MaxDevForCircle = 0, MaxDevForCurve = 1, MaxDevForBoundary = 2, MaxDevForIsoline = 3, MaxDevForFacet = 4 }
    public enum FillType { FillAlways = 1, FillNever = 2 }
    public enum ShadowFlags { ShadowsCastAndReceive = 0, ShadowsDoesNotCast = 1, ShadowsDoesNotReceive = 2, ShadowsIgnore = 3 }
    public enum TransparencyMode { TransparencyNone = 0, Transparency1Bit = 1, Transparency8Bit = 2 }
    public enum ScaleBehavior { None = 0, Fixed = 1 }
    public enum PositionBehavior { Default = 0, Screen = 1, Pixel = 2 }
    public enum OrientationBehavior { Default = 0, Screen = 1, ZAxis = 2 }
    public enum ImageOrg { Bitonal = 1, Palette = 2, Gray = 3, Rgba = 4, Bgra = 5, Argb = 6, Abgr = 7, Bgr = 8, Rgb = 9 }
    public enum ImageSource { FromDwg = 0, FromOleObject = 1, FromRender = 2 }
    public sealed class FrontAndBackClipping
    {
        public FrontAndBackClipping(bool clipFront, bool clipBack, double front, double back) { ClipFront = clipFront; ClipBack = clipBack; Front = front; Back = back; }
        public bool ClipFront { get; }
        public bool ClipBack { get; }
        public double Front { get; }
        public double Back { get; }
    }
    public enum Orientation { Counterclockwise = 0, Clockwise = 1, Unknown = 2 }

    /// <summary>Fill of a drawn primitive.</summary>
    public class Fill : RXObject { public double DeviationMultiplier { get; set; } = 1; }
    public sealed class PlotStyleDescriptor : RXObject { public ObjectId PlotStyleNameId { get; set; } }
    public sealed class TextStyle : RXObject
    {
        public TextStyle() { }
        public string FileName { get; set; } = "txt";
        public string BigFontFileName { get; set; } = "";
        public double TextSize { get; set; } = 1;
        public double XScale { get; set; } = 1;
        public double ObliquingAngle { get; set; }
        public string StyleName { get; set; } = "Standard";
    }
    public sealed class ImageBGRA32 : RXObject
    {
        public ImageBGRA32(uint width, uint height, IntPtr data) { Width = width; Height = height; Data = data; }
        public uint Width { get; }
        public uint Height { get; }
        public IntPtr Data { get; }
    }
    public sealed class GdiDrawObject : RXObject { }
    public sealed class ClipBoundary : RXObject
    {
        public Point2dCollection ClipBoundaryPoints { get; set; } = new Point2dCollection();
        public Vector3d NormalVector { get; set; } = Vector3d.ZAxis;
    }
    public class Polyline : RXObject
    {
        public Polyline() { }
        public Polyline(Point3dCollection points, Vector3d normal, IntPtr marker) { Points = points; Normal = normal; }
        public Point3dCollection Points { get; set; } = new Point3dCollection();
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    }
    public class PolylineCollection : List<Polyline> { }
    public class UInt32Collection : List<uint> { }
    public class EntityColorCollection : List<EntityColor> { }
    public class LinetypeCollection : List<ObjectId> { }
    public class TransparencyCollection : List<Transparency> { }
    public class IntPtrCollection : List<IntPtr> { }

    /// <summary>Per-vertex data of a shell or mesh.</summary>
    public class VertexData : RXObject
    {
        public Vector3dCollection Normals { get; set; }
        public EntityColorCollection TrueColors { get; set; }
        public Point3dCollection MappingCoordinates { get; set; }
        public Orientation OrientationFlag { get; set; }
        public void SetNormals(Vector3d[] normals) { Normals = new Vector3dCollection(normals); }
        public void SetMappingCoordinates(Point3d[] uv) { MappingCoordinates = new Point3dCollection(uv); }
        private readonly Dictionary<MapChannel, Point3d[]> m_channels = new Dictionary<MapChannel, Point3d[]>();
        /// <summary>Texture coordinates of a mapping channel, or null when the channel has none.</summary>
        public Point3d[] get_MappingCoords(MapChannel channel) => m_channels.TryGetValue(channel, out var c) ? c : (channel == MapChannel.MapChannel0 && MappingCoordinates != null ? MappingCoordinates.ToArray() : null);
        public void set_MappingCoords(MapChannel channel, Point3d[] coords) { m_channels[channel] = coords; }
        public void SetTrueColors(EntityColor[] colors) { TrueColors = new EntityColorCollection(); TrueColors.AddRange(colors); }
    }
    /// <summary>Per-face data of a shell or mesh.</summary>
    public class FaceData : RXObject
    {
        public short[] Colors { get; set; }
        public EntityColor[] TrueColors { get; set; }
        public ObjectId[] Layers { get; set; }
        public ObjectId[] Materials { get; set; }
        public Mapper[] Mappers { get; set; }
        public Vector3d[] NormalVectors { get; set; }
        public byte[] VisibilityModifier { get; set; }
        public Transparency[] Transparency { get; set; }
    }
    /// <summary>Per-edge data of a shell or mesh.</summary>
    public class EdgeData : RXObject
    {
        public short[] Colors { get; set; }
        public EntityColor[] TrueColors { get; set; }
        public ObjectId[] Layers { get; set; }
        public ObjectId[] Linetypes { get; set; }
        public byte[] Visibility { get; set; }
    }

    public enum MapChannel { MapChannel0 = 0, MapChannel1 = 1, MapChannel2 = 2, MapChannel3 = 3 }
    public enum Projection { InheritProjection = 0, Planar = 1, Box = 2, Cylinder = 3, Sphere = 4 }
    public enum Tiling { InheritTiling = 0, Tile = 1, Crop = 2, Clamp = 3, Mirror = 4 }
    public enum AutoTransform { InheritAutoTransform = 0, None = 1, TransformObject = 2, TransformScale = 4 }
    public enum Source { Scene = 0, File = 1, Procedural = 2 }
    public enum Method { UseCurrent = 0, Override = 1 }

    /// <summary>Material mapper: projection, tiling and the texture transform.</summary>
    public sealed class Mapper : RXObject
    {
        public Mapper() : this(Projection.Planar, Tiling.Tile, Tiling.Tile, AutoTransform.TransformObject, Matrix3d.Identity) { }
        public Mapper(Projection projection, Tiling uTiling, Tiling vTiling, AutoTransform autoTransform, Matrix3d transform)
        { Projection = projection; UTiling = uTiling; VTiling = vTiling; AutoTransform = autoTransform; Transform = transform; }
        public Projection Projection { get; set; }
        public Tiling UTiling { get; set; }
        public Tiling VTiling { get; set; }
        public AutoTransform AutoTransform { get; set; }
        public Matrix3d Transform { get; set; }
    }

    public class MaterialTexture : RXObject { }
    public sealed class ImageFileTexture : MaterialTexture { public string SourceFileName { get; set; } = ""; }
    public sealed class WoodTexture : MaterialTexture
    {
        public MaterialColor Color1 { get; set; } = new MaterialColor();
        public MaterialColor Color2 { get; set; } = new MaterialColor();
        public double RadialNoise { get; set; }
        public double AxialNoise { get; set; }
        public double GrainThickness { get; set; }
    }
    public sealed class MarbleTexture : MaterialTexture { }
    public sealed class GenericTexture : MaterialTexture { }

    public sealed class MaterialMap : RXObject
    {
        public MaterialMap() : this(Source.File, null, 1, new Mapper()) { }
        public MaterialMap(Source source, MaterialTexture texture, double blendFactor, Mapper mapper) { Source = source; Texture = texture; BlendFactor = blendFactor; Mapper = mapper; }
        public Source Source { get; }
        public MaterialTexture Texture { get; }
        public double BlendFactor { get; }
        public Mapper Mapper { get; }
    }

    public sealed class MaterialColor : RXObject
    {
        public MaterialColor() : this(Method.UseCurrent, 1, new EntityColor(ColorMethod.ByAci, 7)) { }
        public MaterialColor(Method method, double factor, EntityColor color) { Method = method; Factor = factor; Color = color; }
        public Method Method { get; }
        public double Factor { get; }
        public EntityColor Color { get; }
    }

    public sealed class MaterialDiffuseComponent : RXObject
    {
        public MaterialDiffuseComponent(MaterialColor color, MaterialMap map) { Color = color; Map = map; }
        public MaterialColor Color { get; }
        public MaterialMap Map { get; }
    }
    public sealed class MaterialSpecularComponent : RXObject
    {
        public MaterialSpecularComponent(MaterialColor color, MaterialMap map, double gloss) { Color = color; Map = map; Gloss = gloss; }
        public MaterialColor Color { get; }
        public MaterialMap Map { get; }
        public double Gloss { get; }
    }
    public sealed class MaterialOpacityComponent : RXObject
    {
        public MaterialOpacityComponent(double percentage, MaterialMap map) { Percentage = percentage; Map = map; }
        public double Percentage { get; }
        public MaterialMap Map { get; }
    }
    public sealed class MaterialRefractionComponent : RXObject
    {
        public MaterialRefractionComponent(double index, MaterialMap map) { Index = index; Map = map; }
        public double Index { get; }
        public MaterialMap Map { get; }
    }
}
