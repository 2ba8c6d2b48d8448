/*
 * Computes 64-bit hashes over a Navisworks document's override and transform state, each starting
 * from a state seeded with 0 and returning State64.Get(). GetOverrideItems turns a saved
 * viewpoint, or the runtime overrides where the viewpoint lacks them, into
 * VisibilityOverridesPaths and AppearanceOverrideItems. Those objects then feed GetVisibilityHash
 * and GetAppearanceOverridesHash, which keep only paths that match the start link path. The
 * transform hashes collect geometry items through a Search, and one of them reads a native
 * snapshot through pointer wrapper structs. process walks the COM node tree recursively for
 * GetHiddenNodesHash.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using vim;
using amazon.lib;
using static ralveto.Utils;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Internal.ApiImplementation;
using Hash = vim.Hash;
using Application = Autodesk.Navisworks.Api.Application;
using DocumentModels = Autodesk.Navisworks.Api.DocumentParts.DocumentModels;

namespace Evvirel
{
    /// <summary>
    /// Provides static methods for obtaining hash values for different model states. All hashes are calculated for all path
    /// parts starting with full path (absolute path of root node), down to the leaf node.
    /// For state hashes aggregation additional information such as prefix should be passed as the parameter.
    /// </summary>
    public static partial class ModelStateHashCalculators
    {
        /// <summary>
        /// Hashes each appearance item whose path passes startLinkPath.SharesSameSubpath, in the
        /// order of aoi.Items (which constructors sort by path); returns 0 when aoi is null or no
        /// item matched, so an empty result never carries the seed hash.
        /// </summary>
        public static ulong GetAppearanceOverridesHash(AppearanceOverrideItems aoi, IReadOnlyList<int> startLinkPath)
        {
            Hash.State64 state = vim.Hash.Reset(0);
            int processed = 0;
            if (aoi != null)
            {
                using (LogStopwatch.New("Appearance hash calc"))
                {
                    foreach (AppearanceOverrideItem aoiItem in aoi.Items)
                    {
                        // Non-matching items are skipped entirely and do not affect the count or
                        // the hash.
                        if (startLinkPath.SharesSameSubpath(aoiItem.Path))
                        {
                            aoiItem.UpdateHash(ref state);
                            processed++;
                        }
                    }
                }
            }

            // The zero special case makes "nothing matched" compare equal across calls regardless
            // of what Reset(0) produces.
            ulong result = (ulong)(processed > 0 ? state.Get() : 0);
            Log.Write($"Appearance override: overriden {processed}, hash {result}");
            return result;
        }

        // visibility
        
        public static ulong GetVisibilityHash(VisibilityOverridesPaths vop, IReadOnlyList<int> startLinkPath)
        {
            Hash.State64 state = vim.Hash.Reset(0);
            int processed = 0;
            if (vop != null)
            {
                using (LogStopwatch.New("Hidden hash calc"))
                {
                    foreach (IReadOnlyList<int> hiddenPath in vop.Paths)
                    {
                        if (Utils.IsSubpathOf(startLinkPath, hiddenPath))
                        {
                            state.Update(hiddenPath);
                            processed++;
                        }
                    }
                }
            }
            ulong result = (ulong)(processed > 0 ? state.Get() : 0);
            Log.Write($"Visibility state: hidden {processed}, hash {result}");
            return result;
        }

        /// <summary>
        /// Walks the whole node tree from the partition via process, hashing the index path of each
        /// node marked IsOverrideHide; unlike the other hashes it returns state.Get() even when
        /// nothing was hidden.
        /// </summary>
        public static ulong GetHiddenNodesHash(InwOaPartition partition)
        {
            // Shared scratch path indexed by depth, so the tree may be at most 256 levels deep
            // where a hidden node sits; a deeper write throws IndexOutOfRangeException.
            int[] buffer = new int[256];
            Hash.State64 state = vim.Hash.Reset(0);
            int processed = 0;
            using (LogStopwatch.New("Hidden hash calc"))
            {
                // The partition itself is depth 0 with index 1, so every hashed path begins with
                // 1.
                process(partition, ref state, buffer, 0, 1, ref processed);
            }
            ulong result = state.Get();
            Log.Write($"hidden process {processed}, hash {result}");
            return result;
        }

        // transformation

        public static ulong GetFragmentsTranslationsHash(InwNodeFragsColl fragments)
        {
            Hash.State64 state = vim.Hash.Reset(0);
            int total = fragments.Count;
            int overriden = 0;
            ModelItem prevMi = null;
            using (LogStopwatch.New("Translation hash calc"))
            {
                foreach (InwOaFragment3 frag in fragments)
                {
                    ModelItem mi = ComApiBridge.ToModelItem(frag.path);
                    // Consecutive fragments of the same item are handled once; only adjacent
                    // duplicates collapse, so an item that reappears later is counted again.
                    if (mi != prevMi)
                    {
                        // Counts distinct consecutive items, not only the overridden ones, so the
                        // value hashed below is the item's position in the walk: items A, B, C
                        // with only B moved hash B's vector with 2.
                        overriden++;
                        prevMi = mi;
                        Vector3D trans = mi.Geometry.PermanentOverrideTransform.Translation;
                        double x = trans.X;
                        double y = trans.Y;
                        double z = trans.Z;
                        if (x != 0 || y != 0 || z != 0)
                        {
                            state.Update(x);
                            state.Update(y);
                            state.Update(z);
                            state.Update(overriden);
                        }
                    }
                }
            }

            ulong result = state.Get();
            Log.Write($"fragcount {total}, hash {result}");
            return result;
        }

        /// <summary>
        /// Hashes translation overrides of mi and its geometry descendants by capturing a native
        /// transform snapshot and reading its pointer vector directly; returns 0 when no transform
        /// has a translation.
        /// </summary>
        public static ulong GetGeometryTransformOverridesHash(ModelItem mi)
        {
            Hash.State64 state = vim.Hash.Reset(0);
            int overriden = 0;
            int total;

            unsafe
            {
                using (LogStopwatch.New("Translation hash calc"))
                {
                    LcOpState visState = LcOpState.GetActiveInstance();

                    var coll = new ModelItemCollection();
                    coll.Add(mi);
                    Search search1 = new Search();
                    search1.Selection.CopyFrom(coll);
                    // Restricts matches to items with a Geometry property category; with
                    // DescendantsAndSelf and PruneBelowMatch false, geometry nested under another
                    // match is also returned.
                    search1.SearchConditions.Add(SearchCondition.HasCategoryByName(Autodesk.Navisworks.Api.PropertyCategoryNames.Geometry));
                    search1.Locations = SearchLocations.Items | SearchLocations.DescendantsAndSelf;
                    search1.PruneBelowMatch = false;

                    var items = search1.FindAll(Application.ActiveDocument, false) as ModelItemCollection;

                    total = items!.Count;

                    // The snapshot is captured for these paths, so the i-th pointer in its vector
                    // belongs to paths[i].
                    LcOaPathLinkVector paths = items.InternalGetPaths();

                    var snapshot = new LcOpShadFragTransformSnapshot();
                    var snapshotWrapper = new LcOpShadFragTransformSnapshotWrapper(snapshot.GetHandle());

                    LcOpShadFragTransformElement.CaptureSnapshot(visState, paths, snapshot);

                    // The vector is a contiguous run of 8-byte pointers between begin and end,
                    // walked one long at a time.
                    void* current = snapshotWrapper.TransformVectorBeginPointer.ToPointer();
                    void* end = snapshotWrapper.TransformVectorEndPointer.ToPointer();
                    int idx = 0;
                    while (current != end)
                    {
                        long ptr = *(long*)current;
                        // A zero entry has no transform for that path and is skipped, but idx
                        // still advances to keep alignment with paths.
                        if (ptr != 0)
                        {
                            LcLTransform3FWrapper affineTrans = new(new IntPtr(ptr));

                            if (affineTrans.HasTranslation)
                            {
                                overriden++;
                                // Hashes the 24 raw translation bytes followed by the path index,
                                // so the same offset on a different item changes the hash.
                                state.Update((byte*)affineTrans.TranslationPointer.ToPointer(), LcLTransform3FWrapper.TranslationSize);
                                state.Update(idx);
                            }
                        }
                        current = (long*)current + 1;
                        idx++; // corresponds to paths index
                    }

                    // Keeps the managed snapshot reachable until the raw pointer reads above are
                    // done.
                    GC.KeepAlive(snapshot);
                }
            }

            ulong result = (ulong)(overriden > 0 ? state.Get() : 0);
            Log.Write($"Geometry transform overrides: overriden {overriden}, total {total}, hash {result}");
            return result;
        }

        /// <summary>
        /// Managed counterpart of GetGeometryTransformOverridesHash: it reads each found item's
        /// override through GetOverride and hashes x, y, z and a 1-based index for non-zero
        /// translations; returns 0 when none is found.
        /// </summary>
        public static ulong GetGeometryTranslationOverridesHash(ModelItem mi)
        {
            Hash.State64 state = vim.Hash.Reset(0);
            int total;
            int overriden = 0;
            using (LogStopwatch.New("Translation hash calc"))
            {
                // One Transform3D is reused; GetOverride writes each item's override into it
                // before the translation is read.
                var override_transform = new Transform3D();
                var visibility_state = LcOpState.GetActiveInstance();

                var coll = new ModelItemCollection();
                coll.Add(mi);
                Search search = new Search();
                search.Selection.CopyFrom(coll);
                search.SearchConditions.Add(SearchCondition.HasCategoryByName(Autodesk.Navisworks.Api.PropertyCategoryNames.Geometry));
                search.Locations = SearchLocations.Items | SearchLocations.DescendantsAndSelf;
                search.PruneBelowMatch = false;

                var items = search.FindAll(Application.ActiveDocument, false) as ModelItemCollection;

                total = items!.Count;

                int idx = 0;
                foreach (ModelItem item in items)
                {
                    // Incremented before use, so the first item is index 1; index 0 never occurs.
                    idx++;
                    LcOpShadFragTransformElement.GetOverride(visibility_state, item.Geometry, override_transform);

                    var trans = override_transform.Translation;
                    double x = trans.X;
                    double y = trans.Y;
                    double z = trans.Z;
                    if (x != 0 || y != 0 || z != 0)
                    {
                        overriden++;
                        state.Update(x);
                        state.Update(y);
                        state.Update(z);
                        state.Update(idx);
                    }
                }
            }

            ulong result = (ulong)(overriden > 0 ? state.Get() : 0);
            Log.Write($"Geometry transform overrides: overriden {overriden}, total {total}, hash {result}");
            return result;
        }

        /// <summary>
        /// Chooses, separately for visibility and appearance, the saved viewpoint's overrides when
        /// it contains them, and otherwise runtime overrides captured from the active document.
        /// </summary>
        public static void GetOverrideItems(SavedViewpoint svp, out VisibilityOverridesPaths vo, out AppearanceOverrideItems ao)
        {
            // Runtime overrides are captured only when svp is null or lacks at least one kind, so
            // a viewpoint holding both never triggers a capture.
            SavedViewpoint? runtimeSvp =
                (svp == null || !svp.ContainsAppearanceOverrides || !svp.ContainsVisibilityOverrides)
                    ? Application.ActiveDocument.SavedViewpoints.CaptureRuntimeOverrides()
                    : null;
            VisibilityOverrides visibilityOverride = (svp != null && svp.ContainsVisibilityOverrides)
                ? svp.GetVisibilityOverrides() 
                : runtimeSvp!.GetVisibilityOverrides();
            vo = new VisibilityOverridesPaths(visibilityOverride);
            ao = (svp != null && svp.ContainsAppearanceOverrides) ? 
                new AppearanceOverrideItems(svp) : 
                new AppearanceOverrideItems(runtimeSvp);
        }

        /// <summary>
        /// Hashes the model's transform factored into translation, reflection flag, rotation as
        /// angle plus axis, and scale, in that fixed order; always returns State64.Get(), with no
        /// zero case.
        /// </summary>
        public static ulong GetTransformHash(ModelItem modelItem)
        {
            Hash.State64 state = vim.Hash.Reset(0);
            Transform3DComponents comp = modelItem.Model.Transform.Factor();
            state.Update(comp.Translation.X);
            state.Update(comp.Translation.Y);
            state.Update(comp.Translation.Z);
            state.Update(modelItem.Model.IsTransformReflected);
            var realAngleAndAxis = comp.Rotation.ToAxisAndAngle();
            state.Update(realAngleAndAxis.Angle);
            state.Update(realAngleAndAxis.Axis.X);
            state.Update(realAngleAndAxis.Axis.Y);
            state.Update(realAngleAndAxis.Axis.Z);
            state.Update(comp.Scale.X);
            state.Update(comp.Scale.Y);
            state.Update(comp.Scale.Z);
            return state.Get();
        }
        
        /// <summary>
        /// Depth-first walk: a hidden node hashes path[0..depth] and stops descending, a geometry
        /// node stops without hashing, and anything else is cast to a group whose children are
        /// visited with 1-based indices at depth+1.
        /// </summary>
        internal static void process(InwOaNode node, ref Hash.State64 hs, int[] path, int depth, int idx, ref int processed)
        {
            processed++;
            if (node.IsOverrideHide)
            {
                // Example: the first child of the root's second child, if hidden, gives path [1,
                // 2, 1] hashed with length 3.
                path[depth] = idx;
                hs.Update(path, depth + 1);
                return;
            }
            if (node.IsGeometry)
            {
                return;
            }
            // A node that is neither hidden nor geometry must be an InwOaGroup, or this cast
            // throws.
            InwNodeNodesColl nodes = ((InwOaGroup)node).Children();
            int i = 0;
            depth++;
            foreach (InwOaNode child in nodes)
            {
                i++;
                process(child, ref hs, path, depth, i, ref processed);
            }
            // Holds the children collection alive until its enumeration has finished.
            GC.KeepAlive(nodes);
        }

        /// <summary>
        /// Appearance overrides as index paths paired with their data, sorted by path so hashing
        /// sees them in a fixed order whatever order the source yields.
        /// </summary>
        public class AppearanceOverrideItems
        {
            public IReadOnlyList<AppearanceOverrideItem> Items { get; }
            
            public AppearanceOverrideItems(AppearanceOverrides ao)
            {
                // The object cast forces a plain reference null check; a null source gives an
                // empty list.
                if ((object)ao == null)
                {
                    Items = Array.Empty<AppearanceOverrideItem>();
                    return;
                }
                var document = Application.ActiveDocument.Models;
                var aoc = ao.MaterialOverrides;
                var overrides = new AppearanceOverrideItem[aoc.Count];
                int counter = 0;
                using (LogStopwatch.New("Get appearance overrides items"))
                {
                    foreach (MaterialOverride o in aoc)
                    {
                        ModelItem item = o.Item;
                        // Converts the overridden item into its numeric index path within the
                        // document's models.
                        var indexPath = document.CreateIndexPath(item);
                        overrides[counter++] = new AppearanceOverrideItem(o, indexPath);
                    }
                    Array.Sort(overrides);
                }

                Items = overrides;
            }
            
            public AppearanceOverrideItems(SavedViewpoint svp)
            {
                // Reads the material overrides stored in the viewpoint natively; a null vector
                // means none and gives an empty list.
                LcOpMaterialOverrideVec aoc = CustomAppearanceOverrides.GetAppearanceOverrides(svp);
                if (aoc == null)
                {
                    Items = Array.Empty<AppearanceOverrideItem>();
                    return;
                }
                var document = Application.ActiveDocument.State;
                var documentPtr = document.GetHandle();
                int size = aoc.Size();
                var overrides = new AppearanceOverrideItem[size];
                using (LogStopwatch.New("Get appearance overrides items"))
                {
                    for (int i = 0; i < size; i++)
                    {
                        LcOpMaterialOverride item = aoc.ItemAt(i);
                        // Resolves each native override to its index path through the document
                        // state handle obtained above.
                        LcUInt32Vector indexPath = CustomAppearanceOverrides.GetIndexPath(documentPtr, item);
                        overrides[i] = new AppearanceOverrideItem(item, indexPath);
                    }
                    Array.Sort(overrides);
                }

                Items = overrides;
                // Keeps the document state and override vector reachable until all native items
                // and paths have been read through their handles.
                GC.KeepAlive(document);
                GC.KeepAlive(aoc);
            }
        }

        /// <summary>
        /// Hidden items of a VisibilityOverrides converted to index-path arrays, kept in the order
        /// the Hidden collection enumerates.
        /// </summary>
        public class VisibilityOverridesPaths
        {
            public IReadOnlyList<IReadOnlyList<int>> Paths { get; }
            
            public VisibilityOverridesPaths(VisibilityOverrides vo)
            {
                // A null source gives an empty list rather than throwing.
                if ((object)vo == null)
                {
                    Paths = Array.Empty<IReadOnlyList<int>>();
                    return;
                }
                var hiddenCollection = vo.Hidden;
                var document = Application.ActiveDocument.Models;
                var hiddenPaths = new int[hiddenCollection.Count][];
                int counter = 0;
                using (LogStopwatch.New("Get visibility overrides paths"))
                {
                    foreach (ModelItem item in hiddenCollection)
                    {
                        Collection<int> indexPath = document.CreateIndexPath(item);
                        hiddenPaths[counter++] = indexPath.ToArray();
                    }
                }

                Paths = hiddenPaths;
            }
        }

        public unsafe partial struct AppearanceOverrideItem : IComparable<AppearanceOverrideItem>
        {
            /// <summary>
            /// Index path of the overridden item; CompareTo orders by it and UpdateHash hashes it
            /// first.
            /// </summary>
            private readonly int[] _path;
            private fixed byte _appearance[4];
            private readonly byte _appearanceFlags;
            public IReadOnlyList<int> Path => _path;

            /// <summary>
            /// Lexicographic path order, with a shorter path before any longer path it prefixes:
            /// [1,2] &lt; [1,2,3] &lt; [1,3].
            /// </summary>
            public int CompareTo(AppearanceOverrideItem other)
            {
                IReadOnlyList<int> otherPath = other.Path;
                int pathLen = Path.Count;
                int otherPathLen = otherPath.Count;
                for (int current = 0, otherCurrent = 0; current < pathLen && otherCurrent < otherPathLen; current++, otherCurrent++)
                {
                    int cmp = Path[current].CompareTo(otherPath[otherCurrent]);
                    if (cmp != 0)
                    {
                        return cmp;
                    }
                }
                return pathLen.CompareTo(otherPathLen);
            }

            /// <summary>
            /// Always hashes the path, then the appearance bytes chosen by the flags: 1 takes bytes
            /// 0 to 2, 2 takes byte 3, 3 takes all four, and any other value adds nothing more.
            /// </summary>
            public void UpdateHash(ref Hash.State64 hash)
            {
                hash.Update(_path);
                switch (_appearanceFlags)
                {
                    case 1:
                        fixed (byte* appearance = _appearance)
                        {
                            hash.Update(appearance, 3);
                        }
                        break;
                    case 2: 
                        fixed (byte* appearance = _appearance)
                        {
                            hash.Update(appearance + 3, 1);
                        }
                        break;
                    case 3:
                        fixed (byte* appearance = _appearance)
                        {
                            hash.Update(appearance, 4);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Reads a native snapshot object at fixed offsets; the pointer must refer to live native
        /// memory for as long as the properties are used.
        /// </summary>
        private readonly struct LcOpShadFragTransformSnapshotWrapper
        {
            private readonly IntPtr _nativePointer;

            public LcOpShadFragTransformSnapshotWrapper(IntPtr nativePointer)
            {
                _nativePointer = nativePointer;
            }

            public IntPtr TransformVectorBeginPointer { get
            {
                unsafe
                {
                    // Dereferences the 64-bit value stored 24 bytes into the object and returns it
                    // as a pointer.
                    return new IntPtr(*(long*)(_nativePointer + 24));
                }
            }}
            public IntPtr TransformVectorEndPointer { get
            {
                unsafe
                {
                    // Dereferences the 64-bit value stored 32 bytes into the object and returns it
                    // as a pointer.
                    return new IntPtr(*(long*)(_nativePointer + 32));
                }
            }}
        }

        /// <summary>
        /// Read-only view over a native transform whose first int is a flag word tested by the
        /// properties below; the data blocks lie at fixed offsets.
        /// </summary>
        private readonly struct LcLTransform3FWrapper
        {
            public const int Size = 136;
            public const int TranslationSize = 24;
            /// <summary>
            /// LinearSize bytes starting at LinearPointer (offset 8) end at offset 80, where
            /// TranslationPointer begins, and its 24 bytes end inside the 136-byte Size.
            /// </summary>
            public const int LinearSize = 72;

            private readonly IntPtr _nativePointer;

            public LcLTransform3FWrapper(IntPtr nativePointer)
            {
                _nativePointer = nativePointer;
            }
            
            public bool IsIdentity { get
            {
                unsafe
                {
                    // The flag word equals 0 exactly.
                    return *(int*)_nativePointer == 0;
                }
            }}
            public bool IsTranslation { get
            {
                unsafe
                {
                    return *(int*)_nativePointer == 16;
                }
            }}
            public bool IsRotation { get
            {
                unsafe
                {
                    return *(int*)_nativePointer == 1;
                }
            }}
            public bool IsUniformScale { get
            {
                unsafe
                {
                    return *(int*)_nativePointer == 2;
                }
            }}
            public bool IsLinear { get
            {
                unsafe
                {
                    // True when no bits other than 1, 2 and 4 are set, so 0 counts as linear and
                    // any value with bit 16 does not.
                    return ((*(int*)_nativePointer) & ~7) == 0;
                }
            }}
            public bool IsAffine { get
            {
                unsafe
                {
                    // Like IsLinear, but bit 16 is allowed too: flags 17 pass, 8 does not.
                    return ((*(int*)_nativePointer) & ~23) == 0;
                }
            }}
            public bool HasTranslation { get
            {
                unsafe
                {
                    // Tests bit 16 alone, so flags 16, 17 or 19 all report a translation.
                    return ((*(int*)_nativePointer) & 16) == 16;
                }
            }}
            public IntPtr TranslationPointer => _nativePointer + 80;
            public IntPtr LinearPointer => _nativePointer + 8;
        }
    }
}
