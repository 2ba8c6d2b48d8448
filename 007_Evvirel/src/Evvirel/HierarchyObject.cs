/*
 * Builds a tree that mirrors an element and its nested graphics. Cell headers and parametric cells
 * become inner nodes, and every other accepted element becomes a leaf whose meshes come from
 * ElementProcessor. A node is valid only if it has meshes or at least one valid child, and invalid
 * children are not kept. Each node records its level in its own level set and in every ancestor's,
 * so a root can answer HasLevelInside for anything beneath it. CheckObjectWithLayer searches the
 * tree for a level and hands the root to the scene on a match.
 */
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Evvirel
{
    public class HierarchyObject
    {
        public uint LevelId { get; private set; }
        public bool isValid { get; private set; }
        public Element Element { get; private set; }
        public Mesh PolyMesh { get; private set; }
        public Mesh LineMesh { get; private set; }
        public vim.Transform_d Transform { get; private set; }
        public List<HierarchyObject> Children { get; private set; }

        private readonly HierarchyObject _parent;

        /// <summary>
        /// Holds the levels of this node and all of its descendants, filled from the bottom up by
        /// AddLevelIdIntoParent.
        /// </summary>
        private readonly HashSet<uint> _levelIds;

        [DllImport("Evvirel.Bentley.Native.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool ElementToApproximateFacets(IntPtr elementH);

        public HierarchyObject(Element element, HierarchyObject parent = null)
        {
            _parent    = null;
            _levelIds  = new HashSet<uint>();

            isValid = false;
            // Non-graphic, invisible and curve elements stay invalid, and their Children stays
            // null.
            if (!element.IsGraphics || element.IsInvisible ||
                element.ElementType == MSElementType.Curve ||
                element.ElementType == MSElementType.BsplineCurve) return;
            Children  = new List<HierarchyObject>();
            Element   = element;
            _parent   = parent;
            Transform = vim.Transform_d.CreateIdentity();

            // find level of element
            if (element.ElementType == MSElementType.CellHeader ||
                element.ElementType == MSElementType.ExtendedGraphics)
            {
                using (var elemPropertiesGetter = new ElementPropertiesGetter(element))
                {
                    LevelId = (uint)elemPropertiesGetter.Level;
                }
            }
            else
            {
                LevelId = (uint)element.LevelId;
            }
            
            // Level 0 is not recorded. The level spreads upward right away, so a child that later
            // turns out invalid still adds its level to its ancestors.
            if (0 != LevelId) AddLevelIdIntoParent(LevelId);

            // for reference
            if (element is CellHeaderElement)
            {
                foreach (var child in element.GetChildren())
                {
                    AddChildren(child);
                }
            }
            else if (element is ParametricCellElement cellElement && cellElement.CellDefinition?.GetParameterDefinitions() is {} parameters)
            {
                // Parametric cells take their transform from the basis transform and origin,
                // scaled to storage units. Their children are the graphic elements of the
                // parameter host model.
                cellElement.GetBasisTransform(out var transform);
                Transform = Utils.BentleyTansformToVIM_Transform(transform, cellElement.Origin,
                        Export.GetScene().UnitInfo.UorPerStorage);

                foreach (var child in parameters.HostModel.GetGraphicElements())
                {
                    AddChildren(child);
                }
            }
            else
            {
                var elementProcessor = new ElementProcessor(element);
                // some elements cannot be processed correctly,
                // for instance unbounded planes, and they can stop the export process;
                // such an element is skipped and not included into the list
                if (!ElementToApproximateFacets(element.GetNativeElementRef())) return;
                ElementGraphicsOutput.Process(element, elementProcessor);
                {
                    // Meshes are kept, and the leaf is made valid, only when Close reports
                    // geometry.
                    if (elementProcessor.Close(Export.GetScene().MaxFarSceneDistScaledSquared))
                    {
                        PolyMesh = elementProcessor.polyMesh;
                        LineMesh = elementProcessor.lineMesh;
                        isValid  = true;
                    }
                }
            }
        }

        private void AddChildren(Element child)
        {
            // The child is constructed with this node as its parent. A valid child is kept and
            // makes this node valid too.
            var childHierarchyObject = new HierarchyObject(child, this);
            if (!childHierarchyObject.isValid) return;
            Children.Add(childHierarchyObject);
            isValid = true;
        }

        /// <summary>
        /// Collects element ids from this node up to the root, then reverses them into root-first
        /// order.
        /// </summary>
        public List<string> GetPath()
        {
            var path = new List<string>();
            GetPathImpl(path);
            path.Reverse();
            return path;
        }

        private void GetPathImpl(List<string> path)
        {
            path.Add(Element.ElementId.ToString());
            _parent?.GetPathImpl(path);
        }

        public bool CheckObjectWithLayer(LevelHandle levelHandle)
        {
            // A match climbs to the root and adds the whole root tree to the scene. Any stops at
            // the first child that returns true, so later siblings are not searched.
            if ((Bentley.DgnPlatformNET.LevelId)LevelId == levelHandle.LevelId)
            {
                var root = this;
                while (null != root._parent) root = root._parent;
                root.CreateObjects(levelHandle);
                return true;
            }

            return Children.Any(child => child.CheckObjectWithLayer(levelHandle));
        }

        private void CreateObjects(LevelHandle levelHandle)
        {
            Export.GetScene().AddPieceOfScene(this, levelHandle);
        }

        private void AddLevelIdIntoParent(uint levelId)
        {
            _levelIds.Add(levelId);
            _parent?.AddLevelIdIntoParent(levelId);
        }

        public bool HasLevelInside(LevelHandle levelHandle)
        {
            return _levelIds.Contains((uint)levelHandle.LevelId);
        }
    }
}
