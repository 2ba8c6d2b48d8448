/*
 * Hooks the DWF id rules into the base path hashing by handing both abstract members to the DWF id
 * generator.
 */
using Autodesk.Navisworks.Api;
using ralveto.db;

namespace Evvirel.LIILS.Navisworks
{
    public sealed class DwfSelectionProvider : SelectionProviderBase
    {
        private static readonly DwfSelectionProvider SelectionProviderCached = new DwfSelectionProvider();

        protected override HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType) =>
            DWFEvvirelIdGenerator.GetNodeTypeToStopAt(nodeType);

        protected override string GetAuthoringToolId(PropertyCategoryCollection pc) =>
            DWFEvvirelIdGenerator.GetAuthoringToolId(pc);

        /// <summary>
        /// Stores the scene and item on the single static instance and returns it; a later Create,
        /// from any caller, replaces both values.
        /// </summary>
        internal static DwfSelectionProvider Create(ralveto.Project.PermanentInstanceCadPartId sceneData, ModelItem objectData)
        {
            SelectionProviderCached.SceneData = sceneData;
            SelectionProviderCached.ObjectData = objectData;
            return SelectionProviderCached;
        }
    }
}
