// Stand-in for RhinoCommon's Rhino, Rhino.DocObjects, Rhino.DocObjects.Tables, Rhino.Display and Rhino.Render
// (RhinoCommon.dll): the application, an in-memory document (objects, layers, materials, block definitions,
// views with their cameras, clipping planes) and the document events the Rhino plug-in listens to.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem
    {
        None = 0, Angstroms = 12, Nanometers = 13, Microns = 1, Millimeters = 2, Centimeters = 3, Decimeters = 14, Meters = 4,
        Dekameters = 15, Hectometers = 16, Kilometers = 5, Megameters = 17, Gigameters = 18, Microinches = 6, Mils = 7,
        Inches = 8, Feet = 9, Yards = 19, Miles = 10, PrinterPoints = 20, PrinterPicas = 21, NauticalMiles = 22,
        AstronomicalUnits = 23, LightYears = 24, Parsecs = 25, CustomUnits = 11, Unset = 255,
    }

    public static class RhinoApp
    {
        public static Version Version { get; set; } = new Version(7, 0);
        public static int SdkVersion { get; set; } = 7;
        public static int ExeVersion { get; set; } = 7;

        /// <summary>Runs a command by its English name (a leading '_' or '!' is skipped) on the active document.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var name = script.Trim().TrimStart('!', ' ', '_', '-');
            var command = Commands.Command.Registered.FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            return command != null && command.Run(RhinoDoc.ActiveDoc, Commands.RunMode.Scripted) == Commands.Result.Success;
        }

        /// <summary>Closes Rhino: every loaded plug-in gets its OnShutdown.</summary>
        public static void Exit() => PlugIns.PlugIn.ShutdownAll();
    }

    public class DocumentOpenEventArgs : EventArgs
    {
        public string FileName { get; internal set; }
        public RhinoDoc Document { get; internal set; }
        public bool Merge { get; internal set; }
    }

    public class RhinoDoc
    {
        private static uint serials;
        public static RhinoDoc ActiveDoc { get; set; }

        public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;

        public string Path { get; private set; }
        public string Name => Path == null ? null : System.IO.Path.GetFileName(Path);
        public uint RuntimeSerialNumber { get; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; } = new MaterialTable();
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public ViewTable Views { get; } = new ViewTable();

        private RhinoDoc(string path)
        {
            Path = path;
            RuntimeSerialNumber = ++serials;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Layers.Add(new Layer { Name = "Default" });
        }

        /// <summary>A new, unnamed document (one "Default" layer), made the active one.</summary>

        /// <summary>Opens a document at the path (an empty one when the file doesn't exist), raising the open events.</summary>
        public static RhinoDoc Open(string filePath, out bool wasAlreadyOpen)
        {
            wasAlreadyOpen = ActiveDoc != null && ActiveDoc.Path == filePath;
            if (wasAlreadyOpen) return ActiveDoc;
            var args = new DocumentOpenEventArgs { FileName = filePath };
            BeginOpenDocument?.Invoke(null, args);
            var doc = ActiveDoc = new RhinoDoc(filePath);
            args.Document = doc;
            EndOpenDocument?.Invoke(null, args);
            return doc;
        }

        /// <summary>Looks a file up by name next to the document; null when not found.</summary>
        public string FindFile(string filename)
        {
            if (File.Exists(filename)) return System.IO.Path.GetFullPath(filename);
            var dir = Path == null ? null : System.IO.Path.GetDirectoryName(Path);
            var candidate = dir == null ? null : System.IO.Path.Combine(dir, System.IO.Path.GetFileName(filename));
            return candidate != null && File.Exists(candidate) ? candidate : null;
        }

        internal static void RaiseSelect(RhinoDoc doc, IEnumerable<RhinoObject> objects, bool selected)
        {
            var args = new RhinoObjectSelectionEventArgs(doc, objects.ToArray(), selected);
            (selected ? SelectObjects : DeselectObjects)?.Invoke(doc, args);
        }

        internal static void RaiseDeselectAll(RhinoDoc doc, int count) => DeselectAllObjects?.Invoke(doc, new RhinoDeselectAllObjectsEventArgs(doc, count));
    }
}

namespace Rhino.ApplicationSettings
{
    public static class AppearanceSettings
    {
        /// <summary>The Windows LCID of Rhino's interface language (1033, English, by default).</summary>
        public static int LanguageIdentifier { get; set; } = 1033;
    }
}

namespace Rhino.Render
{
    public class RenderMaterial
    {
        private Material simulation;
        public string Name { get; set; }

        /// <summary>A basic render material over a plain material.</summary>

        /// <summary>The plain material this render material looks like (its colours, transparency, shine and textures).</summary>
        public void SimulateMaterial(ref Material simulation, bool forDataOnly) => simulation = this.simulation ?? new Material { Name = Name };
    }

    public class TextureMapping
    {
        public Transform UvwTransform { get; set; } = Transform.Identity;
    }
}

namespace Rhino.DocObjects
{
    public enum ObjectType : uint
    {
        None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 16, Mesh = 32, Light = 256, Annotation = 512,
        InstanceDefinition = 2048, InstanceReference = 4096, TextDot = 8192, Grip = 16384, Detail = 32768, Hatch = 65536,
        SubD = 262144, ClipPlane = 536870912, Extrusion = 1073741824, AnyObject = 4294967295,
    }

    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }

    public class ObjectAttributes
    {
        private readonly Dictionary<string, string> userStrings = new Dictionary<string, string>();
        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
        public System.Drawing.Color ObjectColor { get; set; } = System.Drawing.Color.Black;
        public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;
        public int MaterialIndex { get; set; } = -1;

        public string GetUserString(string key) => userStrings.TryGetValue(key, out var v) ? v : null;
        public string[] GetUserStrings() => userStrings.Keys.ToArray();
        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            foreach (var kv in userStrings) copy.userStrings[kv.Key] = kv.Value;
            return copy;
        }
    }

    public class Texture
    {
        public string FileName { get; set; }
        public Transform UvwTransform { get; set; } = Transform.Identity;
    }

    public class Material
    {
        private Texture bitmap, bump;
        public string Name { get; set; }
        public int Index { get; internal set; } = -1;
        public System.Drawing.Color DiffuseColor { get; set; } = System.Drawing.Color.FromArgb(255, 255, 255);
        public System.Drawing.Color SpecularColor { get; set; } = System.Drawing.Color.FromArgb(255, 255, 255);
        public double Transparency { get; set; }
        public double Shine { get; set; }
        public Render.RenderMaterial RenderMaterial { get; set; }

        public Texture GetBitmapTexture() => bitmap;
        public Texture GetBumpTexture() => bump;
    }

    public class Layer
    {
        internal RhinoDoc doc;
        public string Name { get; set; }
        public Guid Id { get; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; }
        public int LayerIndex { get; internal set; } = -1;
        public int Index => LayerIndex;
        public bool IsVisible { get; set; } = true;
        public bool IsDeleted { get; internal set; }
        public System.Drawing.Color Color { get; set; } = System.Drawing.Color.Black;
        public int RenderMaterialIndex { get; set; } = -1;
        public Render.RenderMaterial RenderMaterial { get; set; }

        /// <summary>Parent names joined by "::", as Rhino shows nested layers.</summary>
        public string FullPath
        {
            get
            {
                var parent = doc?.Layers.FirstOrDefault(l => l.Id == ParentLayerId);
                return parent == null ? Name : parent.FullPath + "::" + Name;
            }
        }

        /// <summary>The direct child layers; null when there are none.</summary>
        public Layer[] GetChildren()
        {
            var children = doc?.Layers.Where(l => l.ParentLayerId == Id && !l.IsDeleted).ToArray();
            return children == null || children.Length == 0 ? null : children;
        }
    }

    public class ObjectEnumeratorSettings
    {
        public bool HiddenObjects { get; set; }
        public bool VisibleFilter { get; set; }
        public int LayerIndexFilter { get; set; } = -1;
    }

    public class RhinoObject
    {
        internal bool hidden, selected;
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public RhinoDoc Document { get; internal set; }
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; } = new ObjectAttributes();
        public string Name => Attributes.Name;
        public bool IsHidden => hidden;
        public Render.RenderMaterial RenderMaterial { get; set; }

        public virtual ObjectType ObjectType =>
            Geometry is Brep ? ObjectType.Brep : Geometry is Mesh ? ObjectType.Mesh : Geometry is Extrusion ? ObjectType.Extrusion : ObjectType.None;

        public int IsSelected(bool checkSubObjects) => selected ? 2 : 0;

        /// <summary>The object's material by its material source: its own, its layer's, or the default material.</summary>
        public Material GetMaterial(bool frontMaterial)
        {
            var doc = Document ?? RhinoDoc.ActiveDoc;
            int index = Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject ? Attributes.MaterialIndex
                : Attributes.LayerIndex >= 0 && Attributes.LayerIndex < doc.Layers.Count ? doc.Layers[Attributes.LayerIndex].RenderMaterialIndex : -1;
            return index >= 0 && index < doc.Materials.Count ? doc.Materials[index] : new Material { Name = "Default" };
        }

        /// <summary>How many meshes the object has of the kind (one for meshes and extrusions, one per face for breps).</summary>
        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters) =>
            Geometry is Brep b ? b.Faces.Count : Geometry is Mesh || Geometry is Extrusion ? 1 : 0;

        public int[] GetTextureChannels() => new int[0];
        public Render.TextureMapping GetTextureMapping(int channel) => null;
    }

    public class InstanceDefinition
    {
        internal RhinoObject[] objects;
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public int Index { get; internal set; }
        public RhinoObject[] GetObjects() => objects;
    }

    public class InstanceObject : RhinoObject
    {
        public Transform InstanceXform { get; internal set; }
        public InstanceDefinition InstanceDefinition { get; internal set; }
        public override ObjectType ObjectType => ObjectType.InstanceReference;
    }

    public class ClippingPlaneObject : RhinoObject
    {
        internal readonly List<Guid> viewportIds = new List<Guid>();
        public ClippingPlaneSurface ClippingPlaneGeometry => (ClippingPlaneSurface)Geometry;
        public override ObjectType ObjectType => ObjectType.ClipPlane;

        /// <summary>Stops clipping the viewport; true when it was clipped by this plane.</summary>
        public bool RemoveClipViewport(RhinoViewport viewport, bool commit) => viewportIds.Remove(viewport.Id);
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        public RhinoDoc Document { get; }
        public RhinoObject[] RhinoObjects { get; }
        public bool Selected { get; }
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc, RhinoObject[] objects, bool selected) { Document = doc; RhinoObjects = objects; Selected = selected; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        public RhinoDoc Document { get; }
        public int ObjectCount { get; }
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count) { Document = doc; ObjectCount = count; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc doc;
        private readonly List<RhinoObject> objects = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        public int Count => objects.Count;
        public RhinoObject Find(Guid objectId) => objects.FirstOrDefault(o => o.Id == objectId);

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes) => Add(new RhinoObject { Geometry = geometry, Attributes = attributes?.Duplicate() ?? new ObjectAttributes() });
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes = null) => Add(mesh, attributes);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes = null) => Add(brep, attributes);

        /// <summary>A block instance of the definition at the index, placed by the transform.</summary>
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes = null) =>
            Add(new InstanceObject
            {
                InstanceDefinition = doc.InstanceDefinitions[instanceDefinitionIndex], InstanceXform = instanceXform,
                Attributes = attributes?.Duplicate() ?? new ObjectAttributes(),
            });

        /// <summary>A clipping plane of the given size, clipping the viewport with the id.</summary>
        public Guid AddClippingPlane(Plane plane, double uMagnitude, double vMagnitude, Guid clippedViewportId)
        {
            var clip = new ClippingPlaneObject { Geometry = new ClippingPlaneSurface(plane) };
            clip.viewportIds.Add(clippedViewportId);
            return Add(clip);
        }

        private Guid Add(RhinoObject obj)
        {
            obj.Document = doc;
            objects.Add(obj);
            return obj.Id;
        }

        public ClippingPlaneObject[] FindClippingPlanesForViewport(RhinoViewport viewport) =>
            objects.OfType<ClippingPlaneObject>().Where(c => c.viewportIds.Contains(viewport.Id)).ToArray();

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            objects.Where(o => o.selected && (includeLights || o.ObjectType != ObjectType.Light)).ToList();

        /// <summary>The objects passing the filter: by layer (-1 any), hidden ones only when asked, and only on visible layers with the visible filter.</summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            objects.Where(o => (settings.LayerIndexFilter < 0 || o.Attributes.LayerIndex == settings.LayerIndexFilter)
                && (settings.HiddenObjects || !o.hidden)
                && (!settings.VisibleFilter || (!o.hidden && doc.Layers[o.Attributes.LayerIndex].IsVisible))).ToList();

        public bool Select(Guid objectId) => Select(new[] { objectId }) == 1;

        public int Select(IEnumerable<Guid> objectIds)
        {
            var chosen = objects.Where(o => objectIds.Contains(o.Id) && !o.hidden).ToList();
            chosen.ForEach(o => o.selected = true);
            if (chosen.Count > 0) RhinoDoc.RaiseSelect(doc, chosen, true);
            return chosen.Count;
        }

        public int UnselectAll()
        {
            var count = objects.Count(o => o.selected);
            objects.ForEach(o => o.selected = false);
            RhinoDoc.RaiseDeselectAll(doc, count);
            return count;
        }

        public bool Hide(Guid objectId, bool ignoreLayerMode)
        {
            var obj = Find(objectId);
            if (obj == null || obj.hidden) return false;
            obj.hidden = true;
            obj.selected = false;
            return true;
        }

        public bool Show(Guid objectId, bool ignoreLayerMode)
        {
            var obj = Find(objectId);
            if (obj == null || !obj.hidden) return false;
            obj.hidden = false;
            return true;
        }

        public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objects.RemoveAll(o => objectIds.Contains(o.Id));

        public IEnumerator<RhinoObject> GetEnumerator() => objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        private readonly List<Layer> layers = new List<Layer>();
        private readonly RhinoDoc doc;
        internal LayerTable(RhinoDoc doc) { this.doc = doc; }
        public int Count => layers.Count;
        public Layer this[int index] => layers[index];

        public int Add(Layer layer)
        {
            layer.LayerIndex = layers.Count;
            layer.doc = doc;
            layers.Add(layer);
            return layer.LayerIndex;
        }

        public int Add(string layerName, System.Drawing.Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

        public bool Delete(int layerIndex, bool quiet)
        {
            if (layerIndex < 0 || layerIndex >= layers.Count) return false;
            layers[layerIndex].IsDeleted = true;
            return true;
        }

        public IEnumerator<Layer> GetEnumerator() => layers.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MaterialTable : IEnumerable<Material>
    {
        private readonly List<Material> materials = new List<Material>();
        public int Count => materials.Count;
        public Material this[int index] => materials[index];
        public int Add(Material material) { material.Index = materials.Count; materials.Add(material); return material.Index; }
        public IEnumerator<Material> GetEnumerator() => materials.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        private readonly RhinoDoc doc;
        private readonly List<InstanceDefinition> definitions = new List<InstanceDefinition>();
        internal InstanceDefinitionTable(RhinoDoc doc) { this.doc = doc; }
        public int Count => definitions.Count;
        public InstanceDefinition this[int index] => definitions[index];

        /// <summary>A block definition of the geometry (its objects on the default layer, outside the object table).</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes = null)
        {
            var attrs = attributes?.ToList();
            var objects = geometry.Select((g, i) => new RhinoObject
            {
                Geometry = g, Document = doc, Attributes = attrs != null && i < attrs.Count ? attrs[i].Duplicate() : new ObjectAttributes(),
            }).ToArray();
            definitions.Add(new InstanceDefinition { Name = name, Description = description, Index = definitions.Count, objects = objects });
            return definitions.Count - 1;
        }

        public IEnumerator<InstanceDefinition> GetEnumerator() => definitions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ViewTable : IEnumerable<RhinoView>
    {
        private readonly List<RhinoView> views = new List<RhinoView>();
        public RhinoView ActiveView { get; set; }

        /// <summary>A new view with a camera looking at the world origin for the projection; the first one becomes active.</summary>
        public RhinoView Add(string title, DefinedViewportProjection projection, System.Drawing.Rectangle position, bool floating)
        {
            var view = new RhinoView(title, projection, position.Size);
            views.Add(view);
            ActiveView ??= view;
            return view;
        }

        public IEnumerator<RhinoView> GetEnumerator() => views.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Display
{
    public enum DefinedViewportProjection { None = 0, Top = 1, Bottom = 2, Left = 3, Right = 4, Front = 5, Back = 6, Perspective = 7, TwoPointPerspective = 8 }

    public class DisplayModeDescription
    {
        public string EnglishName { get; }
        public Guid Id { get; }
        private DisplayModeDescription(string name) { EnglishName = name; Id = Guid.NewGuid(); }

        private static readonly DisplayModeDescription[] modes =
            new[] { "Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Artistic", "Pen" }.Select(n => new DisplayModeDescription(n)).ToArray();

        public static DisplayModeDescription FindByName(string englishName) => modes.FirstOrDefault(m => m.EnglishName == englishName);
    }

    public class RhinoViewport
    {
        private Vector3d direction;
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.FindByName("Shaded");
        public bool IsPerspectiveProjection { get; set; }
        public Point3d CameraLocation { get; private set; }
        public Point3d CameraTarget { get; private set; }
        public Vector3d CameraDirection => direction;

        /// <summary>The camera frame's z: unit, pointing from the target back to the camera.</summary>
        public Vector3d CameraZ { get { var z = -direction; z.Unitize(); return z; } }

        /// <summary>The camera's up: world z made perpendicular to the direction (world y when looking straight up or down).</summary>
        public Vector3d CameraY
        {
            get
            {
                var d = direction; d.Unitize();
                var up = Vector3d.ZAxis;
                if (Math.Abs(up * d) > 0.999) up = Vector3d.YAxis;
                var y = new Vector3d(up.X - (up * d) * d.X, up.Y - (up * d) * d.Y, up.Z - (up * d) * d.Z);
                y.Unitize();
                return y;
            }
        }

        internal RhinoViewport(string name, Point3d location, Point3d target, bool perspective)
        {
            Name = name;
            IsPerspectiveProjection = perspective;
            CameraLocation = location;
            CameraTarget = target;
            direction = target - location;
        }

        public void SetCameraDirection(Vector3d cameraDirection, bool updateTargetLocation)
        {
            direction = cameraDirection;
            if (updateTargetLocation) CameraTarget = CameraLocation + direction;
        }

        public void SetCameraTarget(Point3d targetLocation, bool updateCameraLocation)
        {
            if (updateCameraLocation) CameraLocation = targetLocation + (-direction);
            CameraTarget = targetLocation;
        }

        public void SetCameraLocation(Point3d cameraLocation, bool updateTargetLocation)
        {
            CameraLocation = cameraLocation;
            if (updateTargetLocation) CameraTarget = CameraLocation + direction;
        }

        public bool SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            CameraLocation = cameraLocation;
            CameraTarget = targetLocation;
            direction = targetLocation - cameraLocation;
            return true;
        }
    }

    public class RhinoView
    {
        private readonly System.Drawing.Size size;
        public RhinoViewport ActiveViewport { get; }
        public Guid ActiveViewportID => ActiveViewport.Id;
        public int RedrawCount { get; private set; }

        internal RhinoView(string title, DefinedViewportProjection projection, System.Drawing.Size size)
        {
            this.size = size.IsEmpty ? new System.Drawing.Size(800, 600) : size;
            var target = Point3d.Origin;
            var location = projection switch
            {
                DefinedViewportProjection.Top => new Point3d(0, 0, 100),
                DefinedViewportProjection.Bottom => new Point3d(0, 0, -100),
                DefinedViewportProjection.Front => new Point3d(0, -100, 0),
                DefinedViewportProjection.Back => new Point3d(0, 100, 0),
                DefinedViewportProjection.Left => new Point3d(-100, 0, 0),
                DefinedViewportProjection.Right => new Point3d(100, 0, 0),
                _ => new Point3d(100, -100, 100),
            };
            ActiveViewport = new RhinoViewport(title, location, target, projection == DefinedViewportProjection.Perspective || projection == DefinedViewportProjection.TwoPointPerspective);
        }

        /// <summary>The view's picture at the size: the viewport's background (nothing is drawn in the stand-in).</summary>
        public System.Drawing.Bitmap CaptureToBitmap(System.Drawing.Size size)
        {
            var bmp = new System.Drawing.Bitmap(size.Width, size.Height);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
                g.Clear(System.Drawing.Color.FromArgb(160, 160, 160));
            return bmp;
        }

        public void Redraw() => RedrawCount++;
    }
}
