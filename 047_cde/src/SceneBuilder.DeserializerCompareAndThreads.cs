/*
 * Loads projects into SceneBuilder instances and compares two of them as a tree of readable
 * differences. The same partial class also holds the highlight colours, cached shader property ids
 * and visual-operation sets, plus two helpers that write to the property block only when a value
 * changes. It also starts and stops the background render loop and its loading thread, and runs
 * the memory-reclaim pass that loop uses. Zone lookups and zone refresh checks complete it.
 * threadStart must run before the loops use the locks, lists and buffers it creates, and
 * threadStop waits for both threads to finish before it frees storage, fragments and materials.
 */
using amazon.lib;
using aux;
using ExportTests.Comparer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using EntityID = ralveto.Project.Props5.EntityID;

    /// <summary>
    /// Основной класс для рендера CAD модели, 
    /// <see cref="Service.CSharp.Render.CadRender">Service.CSharp.Render.CadRender</see>  работает через этот класс, 
    /// а он в свою очередь работает через <see cref="Service.CSharp.Render.CadRender">Service.CSharp.Render.CadRender</see>. 
    /// </summary>
    public sealed partial class SceneBuilder
    {
        public partial class ProjectDeserializer : IDisposable
        {
            private readonly string path;
            /// <summary>
            /// After construction this is the same list instance as builder.cads, so the comparison
            /// walks exactly the Cad objects the builder loaded.
            /// </summary>
            private readonly List<Cad> cads;
            /// <summary>
            /// Owned by this deserializer and closed by Dispose.
            /// </summary>
            private readonly SceneBuilder builder;

            /// <summary>
            /// Opens the project at path, builds a new SceneBuilder on it and loads the whole tree
            /// before returning, so a later GetDifferences compares fully loaded fragments.
            /// </summary>
            public ProjectDeserializer(string path)
            {
                this.path = path;
                var pathRef = new ralveto.ProjectReference(null, path, null);
                var project = amazon.lib.RevisionControl.OpenProject(pathRef, cc: true);

                builder = new SceneBuilder();
                builder.Open(project);
                // Replaces the static Instance, so any static code that goes through
                // SceneBuilder.Instance works on this project from here on, including during the
                // loads below.
                SceneBuilder.Instance = builder;

                // Loading is eager and nested as cad, then each of its parts, then each part's
                // fragments; a fragment receives its owning cadPart, so the part is loaded before
                // its fragments.
                foreach (var cad in builder.cads)
                {
                    cad.Load();
                    foreach (var cadPart in cad.cadParts)
                    {
                        cadPart.Load(false);
                        foreach (var fragment in cadPart.fragments)
                            fragment.Load(cadPart, true);
                    }
                }

                cads = builder.cads;
            }

            /// <summary>
            /// Marks every index from 0 up to int.MaxValue as selected in both the direct and the
            /// in-hierarchy state of each cad, and increments each state's revision after setting
            /// it.
            /// </summary>
            public void SelectAllInAllCads()
            {
                cads.ForEach(cad =>
                {
                    cad.dbc.IsSelectedStates.Set(0, int.MaxValue, true);
                    cad.dbc.IsSelectedStates.IncRevision();

                    cad.dbc.IsSelectedStatesInHierarchy.Set(0, int.MaxValue, true);
                    cad.dbc.IsSelectedStatesInHierarchy.IncRevision();
                });
            }

            #region IDisposable Impl
            /// <summary>
            /// Only the builder is closed; the static Instance set in the constructor is left as it
            /// is.
            /// </summary>
            public void Dispose()
            {
                builder.Close();
            }
            #endregion

            /// <summary>
            /// Compares two loaded projects and yields one line per mismatch, labelled with a path
            /// such as "cads[0].cadParts[2].fragments[1].buf". Being an iterator, nothing is
            /// compared until the result is enumerated, and both deserializers must still be
            /// undisposed at that point.
            /// </summary>
            public static IEnumerable<string> GetDifferences(ProjectDeserializer p1, ProjectDeserializer p2)
            {
                // When CheckNullReferences reports true, its message is yielded only if it
                // produced one, and the comparison stops at this level.
                if (CheckNullReferences(p1.cads, p2.cads, nameof(p1.cads), out var isNullPresent))
                {
                    if (isNullPresent != null)
                    {
                        yield return isNullPresent;
                    }

                    yield break;
                }
                else if (p1.cads.Count != p2.cads.Count)
                {
                    // A count mismatch is reported once and no cads are compared, because pairing
                    // by index needs equal lengths.
                    yield return $"1. cads count == {p1.cads.Count}; " +
                        $"2. cads count == {p2.cads.Count}";
                }
                else
                {
                    var cadsCount = p1.cads.Count;
                    // Cads are paired by position, not by name, so the same cads in a different
                    // order are reported as field differences.
                    for (int i = 0; i < cadsCount; i++)
                    {
                        SceneBuilder.Cad _cd1 = p1.cads[i], _cd2 = p2.cads[i];
                        foreach (var dif in GetDifferences(_cd1, _cd2, $"cads[{i}]"))
                        {
                            yield return dif;
                        }
                    }
                }
            }

            /// <summary>
            /// Reports name and matrix differences for one cad pair, then descends into its parts
            /// with the same null, count and index-pairing rules as the project level.
            /// </summary>
            private static IEnumerable<string> GetDifferences(SceneBuilder.Cad c1, SceneBuilder.Cad c2, string prefix)
            {
                if (CheckNullReferences(c1, c2, prefix, out var isNullPresent))
                {
                    if (isNullPresent != null)
                    {
                        yield return isNullPresent;
                    }

                    yield break;
                }

                // The comparison ignores case under the invariant culture, so "Wall" against
                // "WALL" yields nothing.
                if (string.Compare(c1.Name, c2.Name, StringComparison.InvariantCultureIgnoreCase) is { } strCmpRes and not 0)
                {
                    yield return $"1. {prefix}.Name == {c1.Name}; 2. {prefix}.Name == {c2.Name}";
                }

                // Matrices are compared with matrixEqualityComparer rather than ==, and both
                // values are printed when it reports them unequal.
                if (!matrixEqualityComparer.Equals(c1.matrix, c2.matrix))
                {
                    yield return $"1. {prefix}.matrix == {c1.matrix.ToString()}; 2. {prefix}.matrix == {c2.matrix.ToString()}";
                }

                // No yield break is needed after this null report because nothing follows the part
                // comparison in this method.
                if (CheckNullReferences(c1.cadParts, c2.cadParts, prefix + ".cadParts", out var isNullPresent2))
                {
                    if (isNullPresent2 != null)
                    {
                        yield return isNullPresent2;
                    }
                }
                else if (c1.cadParts.Count != c2.cadParts.Count)
                {
                    yield return $"1. {prefix}.cadParts count == {c1.cadParts.Count}; " +
                        $"2. {prefix}.cadParts count == {c2.cadParts.Count}";
                }
                else
                {
                    var cadPartsCount = c1.cadParts.Count;
                    for (int i = 0; i < cadPartsCount; i++)
                    {
                        SceneBuilder.CadPart _cp1 = c1.cadParts[i], _cp2 = c2.cadParts[i];
                        foreach (var dif in GetDifferences(_cp1, _cp2, $"{prefix}.cadParts[{i}]"))
                        {
                            yield return dif;
                        }
                    }
                }
            }

            /// <summary>
            /// Compares a part pair by their fragment arrays, pairing fragments by index after
            /// checking for nulls and equal lengths.
            /// </summary>
            private static IEnumerable<string> GetDifferences(SceneBuilder.CadPart cp1, SceneBuilder.CadPart cp2, string prefix)
            {
                if (CheckNullReferences(cp1, cp2, prefix, out var isNullPresent))
                {
                    if (isNullPresent != null)
                    {
                        yield return isNullPresent;
                    }
                    yield break;
                }
                if (CheckNullReferences(cp1.fragments, cp2.fragments, prefix + ".fragments", out var isNullPresent2))
                {
                    if (isNullPresent2 != null)
                    {
                        yield return isNullPresent2;
                    }

                    yield break;
                }
                else if (cp1.fragments.Length != cp2.fragments.Length)
                {
                    // Unequal fragment counts are reported as numbers only, with no per-fragment
                    // comparison.
                    yield return $"1. {prefix}.fragments count == {cp1.fragments.Length}; " +
                        $"2. {prefix}.fragments count == {cp2.fragments.Length}";
                }
                else
                {
                    var fragmentsCount = cp1.fragments.Length;
                    for (int i = 0; i < fragmentsCount; i++)
                    {
                        SceneBuilder.Fragment f1 = cp1.fragments[i], f2 = cp2.fragments[i];
                        foreach (var dif in GetDifferences(f1, f2, $"{prefix}.fragments[{i}]"))
                        {
                            yield return dif;
                        }
                    }
                }
            }

            /// <summary>
            /// Compares two fragments through their non-public Buf field, read by reflection.
            /// </summary>
            private static IEnumerable<string> GetDifferences(SceneBuilder.Fragment f1, SceneBuilder.Fragment f2, string prefix)
            {
                if (CheckNullReferences(f1, f2, prefix, out var isNullPresent))
                {
                    if (isNullPresent != null)
                    {
                        yield return isNullPresent;
                    }
                    yield break;
                }
                // First throws if Fragment declares no non-public instance field of type
                // Fragment.Buf; the first matching field in reflection order is used.
                var bufField = typeof(Fragment).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).First(x => x.FieldType == typeof(Fragment.Buf));
                var bufF1 = (Fragment.Buf)bufField?.GetValue(f1);
                var bufF2 = (Fragment.Buf)bufField?.GetValue(f2);

                // The same prefix is passed here as for the fragment itself, so a buffer null
                // message carries the fragment's path without ".buf".
                if (CheckNullReferences(bufF1, bufF2, prefix, out var isNullPresent2))
                {
                    if (isNullPresent2 != null)
                    {
                        yield return isNullPresent2;
                    }
                    yield break;
                }

                // Buffer differences are labelled under prefix + ".buf".
                foreach (var item in GetDifferences(bufF1, bufF2, prefix + ".buf"))
                {
                    yield return item;
                }
            }
        }
    }

/// <summary>
/// Отвечает за подсветку объектов модели с помощью view.
/// </summary>
public sealed partial class SceneBuilder
    {
        #region Color

        /// <summary>
        /// Highlight colours as RGBA bytes; Color_None is all zeros, including alpha.
        /// </summary>
        public static Color32 Color_None = new Color32(0, 0, 0, 0x00);
        public static Color32 Color_Select = new Color32(0x25, 0x52, 0xB7, 0x01);
        public static Color32 Color_Red = new Color32(0xFF, 0x1F, 0x15, 0x01);
        public static Color32 Color_Green = new Color32(0x18, 0xFF, 0x15, 0x01);

        /// <summary>
        /// Adds the float forms channel by channel. Converting back to Color32 clamps each channel
        /// to 0..1 before scaling, so red becomes 0x25 + 0xFF, which saturates to 255, and alpha
        /// becomes 1/255 + 1/255 scaled to 2.
        /// </summary>
        public static Color32 Color_Select_Red = (Color)Color_Select + (Color)Color_Red;
        public static Color32 Color_Select_Green = (Color)Color_Select + (Color)Color_Green;
        #endregion

        #region BigScreenshot 
        public static bool makeBigScreenshot = true;

        #endregion
        #region IntersectAndHide
        static IntersectFragmentArgs _intersectArgs;
        static Segment3 cur_segment_for_nearestSegment;
        #endregion

        #region Change Sections Property
        /// <summary>
        /// Shader property names are turned into integer ids once, at type initialisation, so the
        /// setters below avoid looking up strings on every call.
        /// </summary>
        private static readonly int ClipA1PropertyId = Shader.PropertyToID("_ClipA1");
        private static readonly int ClipB1PropertyId = Shader.PropertyToID("_ClipB1");
        private static readonly int ClipC1PropertyId = Shader.PropertyToID("_ClipC1");
        private static readonly int ClipD1PropertyId = Shader.PropertyToID("_ClipD1");
        private static readonly int ClipD2PropertyId = Shader.PropertyToID("_ClipD2");
        private static readonly int ClipA3PropertyId = Shader.PropertyToID("_ClipA3");
        private static readonly int ClipB3PropertyId = Shader.PropertyToID("_ClipB3");
        private static readonly int ClipC3PropertyId = Shader.PropertyToID("_ClipC3");
        private static readonly int ClipD3PropertyId = Shader.PropertyToID("_ClipD3");
        private static readonly int ClipD4PropertyId = Shader.PropertyToID("_ClipD4");
        private static readonly int ClipA5PropertyId = Shader.PropertyToID("_ClipA5");
        private static readonly int ClipB5PropertyId = Shader.PropertyToID("_ClipB5");
        private static readonly int ClipC5PropertyId = Shader.PropertyToID("_ClipC5");
        private static readonly int ClipD5PropertyId = Shader.PropertyToID("_ClipD5");
        private static readonly int ClipD6PropertyId = Shader.PropertyToID("_ClipD6");
        private static readonly int IsMapEnabledPropertyId = Shader.PropertyToID("_IsMapEnabled");
        private static readonly int MapLevelPropertyId = Shader.PropertyToID("_MapLevel");
        private static readonly int IsSectionCutPropertyId = Shader.PropertyToID("_IsSectionCut");
        private static readonly int IsCubeCutPropertyId = Shader.PropertyToID("_IsCubeCut");

        /// <summary>
        /// Evented flags telling listeners whether a plane section or a box section is currently
        /// present.
        /// </summary>
        public static EventedProperty<bool> IsPlaneCutPresentProp = new EventedProperty<bool>();
        public static EventedProperty<bool> IsBoxCutPresentProp = new EventedProperty<bool>();
        #endregion

        /// <summary>
        /// Размер бокса подсвечивающего точки облака точек.
        /// </summary>
        public static readonly float PCloudHighlightHalfSizeBox = 3f;
        /// <summary>
        /// Half size of the box used for point-cloud sections, alongside the highlight half size
        /// above.
        /// </summary>
        public static readonly float PCloudSectionHalfSizeBox = 6f;

        static float allowedMemoryConsumption = -1;
        static float allowedMemoryConsumptionDefault = -1;
        /// <summary>
        /// Default narrow-phase collision flags combine a single contact point with multithreaded
        /// point-cloud processing.
        /// </summary>
        public static CD_NarrowFlags cdNarrowPhaseFlags = CD_NarrowFlags.OneContactPoint | CD_NarrowFlags.UsePCMultithread;
        static int strategy_max_mem_buf = 20971520;

        #region Shader IDs
        private static readonly int TintPropertyId = Shader.PropertyToID("_Tint");
        private static readonly int SkyTintPropertyId = Shader.PropertyToID("_SkyTint");
        private static readonly int PointSizePropertyId = Shader.PropertyToID("_PointSize");

        private static readonly int SpecColorPropertyId = Shader.PropertyToID("_SpecColor");
        private static readonly int ShininessPropertyId = Shader.PropertyToID("_Shininess");
        private static readonly int GlossnessPropertyId = Shader.PropertyToID("_Glossness");
        private static readonly int EmissionPropertyId = Shader.PropertyToID("_Emission");
        private static readonly int AnglePropertyId = Shader.PropertyToID("_Angle");
        private static readonly int OffsetScalePropertyId = Shader.PropertyToID("_OffsetScale");
        private static readonly int BumpAmountPropertyId = Shader.PropertyToID("_BumpAmount");

        private static readonly int CutoffPropertyId = Shader.PropertyToID("_Cutoff");
        private static readonly int DoubleSidedPropertyId = Shader.PropertyToID("_DoubleSided");
        private static readonly int BumpMapPropertyId = Shader.PropertyToID("_BumpMap");
        private static readonly int DoubleSidedGlobalPropertyId = Shader.PropertyToID("_DoubleSidedGlobal");
        private static readonly int AlphaBlendGlobalPropertyId = Shader.PropertyToID("_alphaBlendGlobal");
        public static readonly int ZBiasPropertyId = Shader.PropertyToID("_ZBias");

        private static readonly int HighlightThicknessPropertyId = Shader.PropertyToID("_HighlightThickness");

        private static readonly int ColorCodingPropertyId = Shader.PropertyToID("_ColorCoding");

        #endregion

        #region Visual Operations
        /// <summary>
        /// Operations that change visibility; VOsTransparent below lists those that change
        /// transparency, and ShowAll and IsolateInTransparency appear in both.
        /// </summary>
        public static readonly HashSet<VisualOperationEnum> VOsHide = new HashSet<VisualOperationEnum>
        {
            VisualOperationEnum.Hide,
            VisualOperationEnum.Unhide,
            VisualOperationEnum.Isolate,
            VisualOperationEnum.IsolateInTransparency,
            VisualOperationEnum.UnhideAll,
            VisualOperationEnum.ShowAll
        };
        public static readonly HashSet<VisualOperationEnum> VOsTransparent = new HashSet<VisualOperationEnum>
        {
            VisualOperationEnum.Transparent,
            VisualOperationEnum.IsolateInTransparency,
            VisualOperationEnum.ResetTransparency,
            VisualOperationEnum.ResetAllTransparency,
            VisualOperationEnum.ShowAll
        };
        /// <summary>
        /// Operations that touch both hiding and transparency. Isolate is listed here even though
        /// it is absent from VOsTransparent.
        /// </summary>
        public static readonly HashSet<VisualOperationEnum> VOsHideAndTransparent = new HashSet<VisualOperationEnum>
        {
            VisualOperationEnum.Isolate,
            VisualOperationEnum.IsolateInTransparency,
            VisualOperationEnum.ShowAll
        };
        public static readonly HashSet<VisualOperationEnum> VOsColor = new HashSet<VisualOperationEnum>
        {
            VisualOperationEnum.Color,
            VisualOperationEnum.ResetColor,
            VisualOperationEnum.ResetAllColor
        };
        public static readonly HashSet<VisualOperationEnum> VOsRequire = new HashSet<VisualOperationEnum>
        {
            VisualOperationEnum.Require,
            VisualOperationEnum.Unrequire,
            VisualOperationEnum.UnrequireAll
        };
        /// <summary>
        /// Selection is represented by VisualOperationEnum.None alone.
        /// </summary>
        public static readonly HashSet<VisualOperationEnum> VOsSelect = new HashSet<VisualOperationEnum>
        {
            VisualOperationEnum.None
        };
        /// <summary>
        /// The "All" variants plus ShowAll; each member also belongs to one of the per-kind sets
        /// above.
        /// </summary>
        public static HashSet<VisualOperationEnum> globalVisualOpertaions = new HashSet<VisualOperationEnum>
        {
            VisualOperationEnum.ResetAllColor,
            VisualOperationEnum.ResetAllTransparency,
            VisualOperationEnum.ShowAll,
            VisualOperationEnum.UnhideAll,
            VisualOperationEnum.UnrequireAll
        };
        #endregion

        /// <summary>
        /// Writes the colour-coding value to tmpPropertyBlock only on the first call or when it
        /// differs from lastColorCoding, so repeated objects with the same colour skip the write.
        /// ref avoids copying the struct.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void SetColorCodingProperty(ref Color32 newColor)
        {
            if (!cachedColorCoding || !TypeHelperShared.IsEquals(ref newColor, ref lastColorCoding))
            {
                lastColorCoding = newColor;
                tmpPropertyBlock.SetColor(ColorCodingPropertyId, lastColorCoding);
                cachedColorCoding = true;
            }
        }

        /// <summary>
        /// Skips the write unless the value moved by more than 0.01 from lastAlphaBlending: from
        /// 0.5, a new value of 0.505 is ignored and 0.52 is written and cached.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void SetAlphaBlendingProperty(float newValue)
        {
            if (Math.Abs(lastAlphaBlending - newValue) > 0.01)
            {
                lastAlphaBlending = newValue;
                tmpPropertyBlock.SetFloat(AlphaBlendGlobalPropertyId, lastAlphaBlending);
            }
        }

        /// <summary>
        /// Reports progress if a reporter is attached, then returns true and sets resInfo to
        /// UserCancel when cancellation was requested, so the caller can stop its load or unload
        /// loop.
        /// </summary>
        private static bool MakeProgress(float progress, ref LoadUnloadProgress a)
        {
            a.pr?.Report(default(vim.AppOp.ProgressReporterCmd).SetProgress(progress));

            if (a.ctx.CancellationToken.IsCancellationRequested)
            {
                a.resInfo = ResultInfo.UserCancel;
                return true;
            }
            else
            {
                return false;
            }
        }

        private static SupportedTextureFormat _supportedTextureFormat = SupportedTextureFormat.UNKNOWN;

        /// <summary>
        /// Reclaims memory in two passes. The first scores each candidate object or point-cloud
        /// fragment into priorityStackGC; the second dequeues candidates and releases their
        /// fragments until cur_check_frustum_mem reaches remove_mem or the queue empties.
        /// </summary>
        private void threadGC(long remove_mem)
        {
            foreach (var builder in cads)
            {
                foreach (var instanceCadPart in builder.instanceCadParts)
                {
                    // Instances that are not accessible for drawing are never offered for
                    // collection.
                    if (!instanceCadPart.AccessibleDraw)
                        continue;
                    if (instanceCadPart is InstanceCadPartRegular instanceCadPartRegular)
                    {
                        var cadPart = instanceCadPartRegular.cadPart;
                        // The camera is moved into the instance's local space so distances can be
                        // measured against the part's own bounding boxes.
                        var cameraPosInTransform = instanceCadPart.matrix_inverse.MultiplyPoint3x4(thread.CameraPos);
                        var countObjects = instanceCadPartRegular.objConsts.Length;

                        for (var i = 0; i < countObjects; i++)
                        {
                            var objectInfo = new ObjRegularAccess(instanceCadPartRegular, i);
                            var objConst = objectInfo.Const;

                            // An object touched on the current strategy tick is kept unless its
                            // thread colour marks it hidden, so hidden objects can be collected
                            // even while current.
                            if (objectInfo.strategy_tick == strategy.cur_tick &&
                               (!VisibleColor.Hide(objectInfo.thread_visible_color)))
                                continue;

                            // An object is a candidate only if at least one of its fragment slots
                            // holds a fragment with IsEnableGC set.
                            var acceptObjectGc = false;
                            var fragmentCompositor = objConst.ofragment_index;
                            for (var j = 0; j < objConst.fragment_count; j++)
                            {
                                var @fragment = instanceCadPartRegular.ofragments[fragmentCompositor];

                                if (@fragment != null && @fragment.IsEnableGC)
                                {
                                    acceptObjectGc = true;
                                    break;
                                }
                                fragmentCompositor++;
                            }

                            if (!acceptObjectGc)
                            {
                                continue;
                            }

                            // The object's bounds come from its node in the part's quantized BVH.
                            var objMem = cadPart.getObject(i);
                            var tree = cadPart.tree;
                            QuantizedBvh.Node a = tree.m_quantizedContiguousNodes[objMem.tree_index];
                            var minPos = tree.unQuantize(ref a.aabbMin);
                            var maxPos = tree.unQuantize(ref a.aabbMax);
                            // The score is squared box diagonal over squared distance from box
                            // centre to camera, so it grows with size and falls with distance. A
                            // box from (0,0,0) to (2,2,2) seen from (1,1,11) gives 12 / 100 =
                            // 0.12.
                            var lenght = (maxPos - minPos).sqrMagnitude;
                            var dist = (minPos + maxPos) * 0.5f - cameraPosInTransform;
                            var priorityDist = dist.sqrMagnitude;
                            // A camera exactly at the box centre would divide by zero, so the
                            // distance is clamped to 1 and the score becomes the squared diagonal
                            // itself.
                            if (priorityDist == 0)
                                priorityDist = 1;
                            var priority = lenght / priorityDist;

                            // requered is 1 for objects whose thread colour marks them required,
                            // otherwise -1; how the queue uses it is left to PriorityQueueGC.
                            this.thread.priorityStackGC.Enqueue(new PriorityQueueGC.Item()
                            {
                                objId = new ObjID(instanceCadPartRegular.index, i),
                                priority = priority,
                                requered = VisibleColor.Required(objectInfo.thread_visible_color) ? 1 : -1
                            });
                        }
                    }
                    else if (instanceCadPart is InstanceCadPartPointCloud instanceCadPartPointCloud)
                    {
                        var cadPart = instanceCadPartPointCloud.cadPart;
                        var cameraPosInTransform = instanceCadPart.matrix_inverse.MultiplyPoint3x4(thread.CameraPos);
                        var fragments = cadPart.fragments;
                        var tree = cadPart.tree;
                        for (var i = 0; i < fragments.Length; i++)
                        {
                            var fragment = fragments[i];
                            // Point-cloud fragments are candidates only when loaded and not
                            // touched on the current tick; their bounds come from the point-cloud
                            // tree node.
                            if (fragment.strategy_tick != strategy.cur_tick && fragment.IsLoaded)
                            {
                                var fragmentPC = fragment as FragmentPointCloud;
                                var nodeAddress = new PointCloudTree.Node(fragmentPC.def.node_address);
                                tree.getNodeAABB(nodeAddress, out Vector3 aabbMin, out Vector3 aabbMax);

                                var lenght = (aabbMax - aabbMin).sqrMagnitude;
                                var dist = (aabbMin + aabbMax) * 0.5f - cameraPosInTransform;
                                var priorityDist = dist.sqrMagnitude;
                                if (priorityDist == 0)
                                    priorityDist = 1;
                                var priority = lenght / priorityDist;

                                // Point-cloud candidates are never marked required.
                                thread.priorityStackGC.Enqueue(new PriorityQueueGC.Item()
                                {
                                    objId = new ObjID(instanceCadPartPointCloud.index, i),
                                    priority = priority,
                                    requered = -1,
                                });
                            }
                        }
                    }
                }
            }

            // Starts at zero, so only memory counted during this pass is measured against
            // remove_mem.
            strategy.cur_check_frustum_mem = 0; //В этой переменной отслеживаем кол-во памяти.

            while (thread.priorityStackGC.Count > 0 && strategy.cur_check_frustum_mem < remove_mem)
            {
                var queueItem = thread.priorityStackGC.Dequeue();
                // The id resolves to either a regular object or a point-cloud fragment, and at
                // most one of the two accesses is checked here as valid.
                GetObjAccess(queueItem.objId, out var objectRegularAccess, out var objectPointCloudAccess);

                if (objectRegularAccess.IsValid)
                {
                    var cadPart = objectRegularAccess.instanceCadPart.cadPart;
                    var objConst = objectRegularAccess.Const;
                    var fragmentCompositor = objConst.ofragment_index;

                    for (var j = 0; j < objConst.fragment_count; j++)
                    {
                        var @fragment = objectRegularAccess.instanceCadPart.ofragments[fragmentCompositor];

                        if (@fragment != null && @fragment.IsEnableGC)
                        {
                            // The slot is cleared before the fragment is released, so later
                            // lookups through this object no longer see it.
                            objectRegularAccess.instanceCadPart.ofragments[fragmentCompositor] = null;

                            // The memory check runs only when this is the last use, just before
                            // UnUse drops the counter.
                            if (@fragment.useCounter == 1)
                            {
                                @fragment.MemCheckGC(cadPart);
                            }

                            @fragment.UnUse(cadPart);

                            // Fragments that must unload a mesh or material are put at the front
                            // of worksList under its lock, so the loading thread handles them
                            // before queued loads.
                            if (@fragment.IsUnloadingMeshOrMaterial(cadPart))
                            {
                                lock (worksList)
                                    worksList.AddFirst(new FragmentLoad()
                                        {cadPart = cadPart, fragment = @fragment});
                            }

                            // Stops this object's remaining fragments once the counted memory
                            // passes the budget.
                            if (strategy.cur_check_frustum_mem > remove_mem)
                            {
                                break;
                            }
                        }

                        fragmentCompositor++;
                    }
                }
                else if (objectPointCloudAccess.IsValid)
                {
                    var cadPart = objectPointCloudAccess.instanceCadPart.cadPart;
                    var fragment = cadPart.fragments[objectPointCloudAccess.indxFragment];
                    if (fragment.IsLoaded)
                    {
                        // UnUse is called only while the counter is above zero.
                        if (fragment.useCounter > 0)
                        {
                            if (fragment.useCounter == 1) // Unloading
                            {
                                fragment.MemCheckGC(cadPart);
                            }
                            fragment.UnUse(cadPart);
                        }

                        // Unloading point-cloud fragments go to the front of worksList, as regular
                        // fragments do.
                        if (fragment.IsUnloading)
                        {
                            lock (worksList)
                                worksList.AddFirst(new FragmentLoad() { cadPart = cadPart, fragment = fragment });
                        }
                    }
                }
            }

            // Candidates left over after the budget was met are dropped, so the next pass rescores
            // from scratch.
            this.thread.priorityStackGC.Clear();
        }

        /// <summary>
        /// Body of the background loop thread. It first waits while Guard is above 1, so a new loop
        /// does not begin stepping while a previous loop is still running.
        /// </summary>
        private void threadLoop()
        {
            {
                bool WaitInitMarker;
                // Polls every 30 ms under GuardLock; if Run turns false during the wait, the step
                // loop below is skipped as well.
                while (thread.Run)
                {
                    lock (SceneBuilder.ThreadData.GuardLock)
                        WaitInitMarker = ThreadData.Guard > 1;
                    if (!WaitInitMarker)
                        break;
                    Thread.Sleep(30);
                }
            }
            while (thread.Run)
            {
                // Blocks while paused, then runs one step; Run is checked again only after each
                // step.
                thread.threadNotPausedEvent.WaitOne();
                threadStepN();
            }

            // Decrements Guard under the lock and then clears thread.thread, which is what
            // threadStop polls for.
            lock (SceneBuilder.ThreadData.GuardLock)
                ThreadData.Guard--;
            thread.thread = null;
        }

        /// <summary>
        /// Creates the locks, clip-plane arrays, work list and render lists before either thread
        /// starts, so neither thread sees them uninitialised.
        /// </summary>
        private void threadStart()
        {
            // what Update hands the loops under env.Lock: the camera, and a section's clipping planes (one plane or a box)
            env.Lock = new object();
            env.FrustumPlanesClip1 = new Plane[1];
            env.FrustumPlanesClip6 = new Plane[6];
            thread.init(this);
            worksList = new CycleList<FragmentLoad>();
            // the draw list the loop publishes and Update takes (RenderList.ThreadToBuf / MainFromBuf)
            renderList.BufLock = new object();
            renderList.Items = new List<RenderList.Item>();
            renderList.Buf = new List<RenderList.Item>();
            renderList.ThreadItems = new List<RenderList.Item>();
            renderList.ThreadWorkItems = new List<RenderList.Item>();
            thread.thread = new Thread(threadLoop);
            // Guard is raised before the thread starts, so if an older loop has not yet
            // decremented it, the new loop waits in its first phase.
            lock (SceneBuilder.ThreadData.GuardLock)
                ThreadData.Guard++;

            // Run is set before Start so the new loop's while condition sees true.
            thread.Run = true;
            thread.thread.IsBackground = true;
            thread.thread.Start();

            // The loading thread is a background thread too, so neither thread keeps the process
            // alive.
            var threadLoad = new Thread(threadLoadLoop) { IsBackground = true };
            threadLoad.Start();

            // Wakes the loop so its first step does not wait for another trigger.
            thread._wakeup();
        }

        /// <summary>
        /// Signals both threads to end and waits for them, then closes part storage and deletes
        /// combined fragments, fragments and materials, and finally clears the pools and thread
        /// state.
        /// </summary>
        private void threadStop()
        {
            if (thread.Run)
            {
                thread.Run = false;
                // Both the loop and the loading thread are signalled so that neither stays blocked
                // on its wait.
                thread._wakeup();
                thread.LoadListEvent.Set();

                // Busy-waits in 10 ms sleeps until the loop has cleared thread.thread and the
                // loading thread reports it is inactive; storage must not be closed while either
                // could still touch it.
                while (thread.thread != null || thread.threadLoadingActive)
                    Thread.Sleep(10);
            }
            
            if (cads != null)
            {
                // An exception from any Close ends this loop, but it is swallowed so texture
                // cancellation and deletion still run.
                try
                {
                    // raii thread closes native memory for IVimDataAccessInternal
                    foreach (var cad in cads)
                    {
                        foreach (var cadPart in cad.cadParts)
                        {
                            if (cadPart.storage != null)
                            {
                                cadPart.storage.Close();
                                cadPart.storage = null;
                            }
                        }
                    }
                }
                catch
                {
                }

                SceneBuilder_CancelTextures();

                // Combined fragments held in instance slots are deleted first, then each part's
                // own fragments and materials; every collection is null-checked because a build
                // may have stopped partway.
                foreach (var cad in cads)
                {
                    if (cad.instanceCadParts != null)
                        foreach (var instanceCadPart in cad.instanceCadParts)
                        {
                            if (instanceCadPart is InstanceCadPartRegular icp)
                            {
                                if (icp.ofragments != null)
                                    foreach (var of in icp.ofragments)
                                    {
                                        if (of is FragmentCombine)
                                            of.delete(icp.cadPart);
                                    }
                            }
                        }
                    if (cad.cadParts != null)
                        foreach (var cadPart in cad.cadParts)
                        {
                            if (cadPart.fragments != null)
                                foreach (var fragment in cadPart.fragments)
                                    fragment.delete(cadPart);
                            if (cadPart.materials != null)
                                foreach (var m in cadPart.materials)
                                    m.delete();
                        }
                }
            }
            // Pools are cleared after every fragment has been deleted, followed by the thread
            // state.
            fragmentBuf_PoolClear();
            fragmentCombine_PoolClear();
            thread.clear();
        }

        #region bim360 Feature: ZonesEdit
        #region Public

        /// <summary>
        /// Keeps the entity with the smallest normalized distance. The first item is always taken
        /// while no minimum exists, and ties keep the earlier entity. With minimum 0.4, an item of
        /// 0.3 replaces it and an item of 0.4 does not.
        /// </summary>
        internal static void UpdateNearestSegmentWithNormalizedDistance(in KeyValuePair<EntityID, float> item, ref float? minNormalizedDistance, ref EntityID closestEntity)
        {
            if (!minNormalizedDistance.HasValue || item.Value < minNormalizedDistance.Value)
            {
                minNormalizedDistance = item.Value;
                closestEntity = item.Key;
            }
        }

        /// <summary>Находит зону которая содержит точку center и помещае её в ObjectIndex.
        /// <returns>Возвращает индекс зоны в котором оказалась точка center(id зоны по ентайти).</returns>
        /// </summary>
        public ZoneData FindZoneByPoint(Vector3 center) 
        {
            // The point resolves to an entity through objToEntityZoneMap and then to its zone; a
            // null is returned when either step finds nothing.
            var entity = findEntityByPoint(center, objToEntityZoneMap);
            if (entity != null)
                return entityToZoneMap.TryGetValue(entity.Value, out var zone) ? zone : null;
            return null;
        }

        #endregion

        #region Impl
        /// <summary>
        /// With checkRequires false the refresh always runs; otherwise it runs only when
        /// IsRequiresUpdateZones reports a change, and Ok is returned without work.
        /// </summary>
        async public Task<ResultInfo> UpdateZonesAsync(CancellationToken cancellationToken, bool checkRequires = true)
        {
            // Forwards to the tree-model scene with false as its second argument.
            if (!checkRequires || this.IsRequiresUpdateZones)
                return await this.treeModelSceneImpl.UpdateZonesAsync(cancellationToken, false);
            return ResultInfo.Ok;
        }


        #endregion

        public bool IsRequiresUpdateZones
        {
            get
            {
                // Compares GUIDs through null-conditionals, so a search set reference added or
                // removed counts as a change, while both being null does not.
                var isChanged1 = this.zonesSearchSetRef?.GUID != global::project.settings.VisualTabModelImpl.Instance.Zones.SearchSetRef?.GUID;
                if (isChanged1) return true;
                // A change to the search sets API counter since the cache was built also requires
                // a refresh.
                var isChanged2 = zonesCacheSearchSetsApiChangesCounter != vim.Marker.api.SearchSets.ChangesCounter;
                return isChanged2;
            }
        }

        /// <summary>
        /// Zones exist when the visual settings name a search set, whatever the cache holds;
        /// IsExistZonesCache only reports whether zones have been built.
        /// </summary>
        public bool IsExistZones => global::project.settings.VisualTabModelImpl.Instance.Zones.SearchSetRef != null;
        public bool IsExistZonesCache => this.zones.Count > 0;
        public IReadOnlyCollection<ZoneData> ZonesCache => this.zones;

        #endregion //bim360 Feature: ZonesEdit
    }
