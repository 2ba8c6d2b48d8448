/*
 * Gives the base class its IFC-specific answers, both taken from the IFC id generator: which node
 * type ends the walk up the parents, and how to read an authoring id.
 */
using Autodesk.Navisworks.Api;
using ralveto.db;

namespace Evvirel.LIILS.Navisworks
{
    public sealed class IfcSelectionProvider : SelectionProviderBase
    {
        private static readonly IfcSelectionProvider SelectionProviderCached = new IfcSelectionProvider();

        protected override HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType) =>
            IFCEvvirelIdGenerator.GetNodeTypeToStopAt(nodeType);

        protected override string GetAuthoringToolId(PropertyCategoryCollection pc) =>
            IFCEvvirelIdGenerator.GetAuthoringToolId(pc);

        internal static IfcSelectionProvider Create(ralveto.Project.PermanentInstanceCadPartId sceneData, ModelItem objectData)
        {
            // Each call replaces the fields of the shared instance.
            SelectionProviderCached.SceneData = sceneData;
            SelectionProviderCached.ObjectData = objectData;
            return SelectionProviderCached;
        }
    }
}
