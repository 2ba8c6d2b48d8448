/*
 * Serves both DGN and NWC scenes, sending stop-level and authoring-id lookups to the DGN/NWC id
 * generator; one static instance is reused for every item.
 */
using Autodesk.Navisworks.Api;
using ralveto.db;

namespace Evvirel.LIILS.Navisworks
{
    public sealed class DgnNwcSelectionProvider : SelectionProviderBase
    {
        private static readonly DgnNwcSelectionProvider SelectionProviderCached = new DgnNwcSelectionProvider();

        protected override HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType) =>
            DGNNWCEvvirelIdGenerator.GetNodeTypeToStopAt(nodeType);

        protected override string GetAuthoringToolId(PropertyCategoryCollection pc) =>
            DGNNWCEvvirelIdGenerator.GetAuthoringToolId(pc);

        /// <summary>
        /// Reassigns the cached instance rather than building a new one, so the caller must be
        /// finished with the previous result first.
        /// </summary>
        internal static DgnNwcSelectionProvider Create(ralveto.Project.PermanentInstanceCadPartId sceneData, ModelItem objectData)
        {
            SelectionProviderCached.SceneData = sceneData;
            SelectionProviderCached.ObjectData = objectData;
            return SelectionProviderCached;
        }
    }
}
