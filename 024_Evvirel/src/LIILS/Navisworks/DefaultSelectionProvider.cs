/*
 * Fallback provider for scenes of no recognised type; it forwards node-type and authoring-id
 * lookups to the default id generator and reuses a single static instance.
 */
using Autodesk.Navisworks.Api;
using ralveto.db;

namespace Evvirel.LIILS.Navisworks
{
    public sealed class DefaultSelectionProvider : SelectionProviderBase
    {
        private static readonly DefaultSelectionProvider SelectionProviderCached = new DefaultSelectionProvider();

        protected override HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType) =>
            DefaultEvvirelIdGenerator.GetNodeTypeToStopAt(nodeType);

        protected override string GetAuthoringToolId(PropertyCategoryCollection pc) =>
            DefaultEvvirelIdGenerator.GetAuthoringToolId(pc);

        internal static DefaultSelectionProvider Create(ralveto.Project.PermanentInstanceCadPartId sceneData, ModelItem objectData)
        {
            // Overwrites the shared instance's data, so a provider returned by an earlier Create
            // now reports this item instead.
            SelectionProviderCached.SceneData = sceneData;
            SelectionProviderCached.ObjectData = objectData;
            return SelectionProviderCached;
        }
    }
}
