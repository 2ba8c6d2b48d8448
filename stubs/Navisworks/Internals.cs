// Stand-in for the Navisworks API's lower layer (Autodesk.Navisworks.Api.Interop and
// Autodesk.Navisworks.Internal.ApiImplementation in Autodesk.Navisworks.Api.dll): the document
// state, options, the fragment-transform snapshot and the material-override vectors. Objects the
// plug-in reads through native pointers are laid out in unmanaged memory the way it reads them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Navisworks.Api;

namespace Autodesk.Navisworks.Api
{
    /// <summary>Internal names of the standard property categories.</summary>
    public static class PropertyCategoryNames
    {
        public const string Item = "LcOaNode";
        public const string Geometry = "LcOaGeometry";
        public const string RevitElementId = "LcRevitId";
        public const string AutoCadEntityHandle = "LcOpDwgEntityAttrib";
        public const string MicrostationElementId = "LcDgnElementId";
    }

    /// <summary>Internal names of the standard properties.</summary>
    public static class DataPropertyNames
    {
        public const string ItemName = "LcOaSceneBaseUserName";
        public const string ItemType = "LcOaSceneBaseClassUserName";
        public const string ItemGuid = "LcOaNodeGuid";
        public const string ItemIcon = "LcOaNodeIcon";
        public const string ItemSourceFile = "LcOaNodeSourceFile";
        public const string ItemHidden = "LcOaNodeHidden";
        public const string ItemRequired = "LcOaNodeRequired";
        public const string RevitElementIdValue = "LcOaNat64AttributeValue";
        public const string AutoCadEntityHandleValue = "LcOaNat64AttributeValue";
        public const string MicrostationElementIdValue = "LcOaNat64AttributeValue";
    }

    public class VisibilityOverrides
    {
        public VisibilityOverrides(IEnumerable<ModelItem> hidden) { Hidden = new ModelItemCollection(hidden); }
        public ModelItemCollection Hidden { get; }
    }

    /// <summary>An appearance override of one item: a colour and/or a transparency.</summary>
    public class MaterialOverride
    {
        public MaterialOverride(ModelItem item, Color color, double? transparency) { Item = item; Color = color; Transparency = transparency; }
        public ModelItem Item { get; }
        public Color Color { get; }
        public double? Transparency { get; }
    }

    public class AppearanceOverrides
    {
        public AppearanceOverrides(IEnumerable<MaterialOverride> overrides) { MaterialOverrides = overrides.ToList(); }
        public IReadOnlyList<MaterialOverride> MaterialOverrides { get; }
    }
}

namespace Autodesk.Navisworks.Api.Interop
{
    /// <summary>The native document state (Document.State).</summary>
    public class LcOpState
    {
        internal LcOpState(Document document) { Document = document; handle = GCHandle.Alloc(this, GCHandleType.Normal); }
        readonly GCHandle handle;
        internal Document Document { get; }
        public static LcOpState GetActiveInstance() => Application.ActiveDocument?.State;
        public IntPtr GetHandle() => GCHandle.ToIntPtr(handle);
        internal static LcOpState FromHandle(IntPtr p) => (LcOpState)GCHandle.FromIntPtr(p).Target;

        /// <summary>Fills vec with the appearance overrides the saved viewpoint holds.</summary>
        public void GetViewSavedAttibuteMaterial(SavedViewpoint svp, Internal.ApiImplementation.LcOpMaterialOverrideVec vec)
        {
            foreach (var o in svp.AppearanceOverrides) vec.Add(new Internal.ApiImplementation.LcOpMaterialOverride(o));
        }
    }

    public class LcUOptionLock : IDisposable { public void Dispose() { } }

    public class LcUOptionSet
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public bool GetBoolean(string name) => values.TryGetValue(name, out var v) && Convert.ToBoolean(v);
        public void SetBoolean(string name, bool value) => values[name] = value;
    }

    public static class LcUOption
    {
        static readonly LcUOptionSet root = new LcUOptionSet();
        public static LcUOptionSet GetRoot(LcUOptionLock optionLock) => root;
    }

    /// <summary>The paths of a collection's items (ModelItemCollection.InternalGetPaths).</summary>
    public class LcOaPathLinkVector
    {
        public LcOaPathLinkVector(IEnumerable<ModelItem> items) { Items = items.ToList(); }
        internal List<ModelItem> Items { get; }
        public int Size() => Items.Count;
    }

    /// <summary>A snapshot of the items' fragment transform overrides, native layout: the vector of
    /// 8-byte pointers to transforms begins at offset 24 and ends at 32.</summary>
    public class LcOpShadFragTransformSnapshot : IDisposable
    {
        readonly IntPtr native = Marshal.AllocHGlobal(40);
        readonly List<IntPtr> blocks = new List<IntPtr>();
        public LcOpShadFragTransformSnapshot() { for (int i = 0; i < 40; i += 8) Marshal.WriteInt64(native, i, 0); }
        public IntPtr GetHandle() => native;

        internal void Fill(IList<Transform3D> overrides)
        {
            var vec = Marshal.AllocHGlobal(Math.Max(8, overrides.Count * 8)); blocks.Add(vec);
            for (int i = 0; i < overrides.Count; i++)
            {
                var t = overrides[i];
                if (t == null || t.IsIdentity()) { Marshal.WriteInt64(vec, i * 8, 0); continue; }
                // The transform: a flag word (1 rotation/linear, 16 translation), the linear part at 8
                // (9 doubles), the translation at 80 (3 doubles).
                var b = Marshal.AllocHGlobal(136); blocks.Add(b);
                for (int k = 0; k < 136; k += 8) Marshal.WriteInt64(b, k, 0);
                int flags = (t.Linear.IsIdentity() ? 0 : 1) | (t.Translation.IsZero ? 0 : 16);
                Marshal.WriteInt32(b, 0, flags);
                var lin = new double[9];
                for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) lin[r * 3 + c] = t.Linear.Get(r, c);
                Marshal.Copy(lin, 0, b + 8, 9);
                Marshal.Copy(new[] { t.Translation.X, t.Translation.Y, t.Translation.Z }, 0, b + 80, 3);
                Marshal.WriteInt64(vec, i * 8, b.ToInt64());
            }
            Marshal.WriteInt64(native, 24, vec.ToInt64());
            Marshal.WriteInt64(native, 32, (vec + overrides.Count * 8).ToInt64());
        }

        public void Dispose() { foreach (var b in blocks) Marshal.FreeHGlobal(b); blocks.Clear(); }
        ~LcOpShadFragTransformSnapshot() { Dispose(); Marshal.FreeHGlobal(native); }
    }

    public static class LcOpShadFragTransformElement
    {
        public static void CaptureSnapshot(LcOpState state, LcOaPathLinkVector paths, LcOpShadFragTransformSnapshot snapshot) =>
            snapshot.Fill(paths.Items.Select(i => i.Geometry?.PermanentOverrideTransform).ToList());

        /// <summary>Writes the geometry's transform override into transform (identity when none).</summary>
        public static void GetOverride(LcOpState state, ModelGeometry geometry, Transform3D transform) =>
            transform.CopyFrom(geometry?.PermanentOverrideTransform ?? Transform3D.Identity);
    }
}

namespace Autodesk.Navisworks.Internal.ApiImplementation
{
    /// <summary>A native object handle: a block whose first pointer-sized field refers to the object.</summary>
    public abstract class LcNative
    {
        GCHandle self;
        IntPtr block;
        public IntPtr GetHandle()
        {
            if (block == IntPtr.Zero)
            {
                self = GCHandle.Alloc(this);
                block = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.WriteIntPtr(block, GCHandle.ToIntPtr(self));
            }
            return block;
        }
        internal static T FromHandle<T>(IntPtr handle) where T : class => (T)GCHandle.FromIntPtr(Marshal.ReadIntPtr(handle)).Target;
        ~LcNative() { if (block != IntPtr.Zero) { Marshal.FreeHGlobal(block); self.Free(); } }
    }

    /// <summary>A material override; its handle's first field is its path link (the item).</summary>
    public class LcOpMaterialOverride : LcNative
    {
        internal LcOpMaterialOverride(MaterialOverride o) { Override = o; }
        internal MaterialOverride Override { get; }
        internal ModelItem Item => Override.Item;
        public bool HasColor => Override.Color != null;
        public bool HasTransparency => Override.Transparency.HasValue;
        public Color Color => Override.Color;
        public double Transparency => Override.Transparency ?? 0;
    }

    public class LcOpMaterialOverrideVec
    {
        readonly List<LcOpMaterialOverride> items = new List<LcOpMaterialOverride>();
        internal void Add(LcOpMaterialOverride o) => items.Add(o);
        public int Size() => items.Count;
        public LcOpMaterialOverride ItemAt(int i) => items[i];
    }

    public class LcUInt32Vector : LcNative
    {
        internal readonly List<uint> items = new List<uint>();
        public int Size() => items.Count;
        public uint ItemAt(int i) => items[i];
        public uint[] ToArray() => items.ToArray();
    }

    public static unsafe class LcOpKernel
    {
        /// <summary>Body of the kernel's CreateIndexPath: the index path (as DocumentModels.CreateIndexPath)
        /// of the path link's item, into the vector. The module-level method "LcOpKernel.CreateIndexPath"
        /// the plug-in looks up calls this.</summary>
        public static bool CreateIndexPath(void* kernel, void* pathLink, void* vector)
        {
            var state = global::Autodesk.Navisworks.Api.Interop.LcOpState.FromHandle(new IntPtr(kernel));
            // pathLink is the first field of the override's handle: the override itself.
            var mo = (LcOpMaterialOverride)GCHandle.FromIntPtr(new IntPtr(pathLink)).Target;
            var vec = LcNative.FromHandle<LcUInt32Vector>(new IntPtr(vector));
            vec.items.Clear();
            vec.items.AddRange(state.Document.Models.CreateIndexPath(mo.Item).Select(i => (uint)i));
            return true;
        }
    }
}
