/*
 * Plugs the AutoCAD id rules into the shared selection-item builder: both overrides forward to the
 * AutoCAD id generator, and Create hands out one cached instance.
 */
using Autodesk.Navisworks.Api;
using ralveto.db;

namespace Evvirel.LIILS.Navisworks
{
    public sealed class AutocadSelectionProvider : SelectionProviderBase
    {
        private static readonly AutocadSelectionProvider SelectionProviderCached = new AutocadSelectionProvider();

        protected override HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType) =>
            AutoCadEvvirelIdGenerator.GetNodeTypeToStopAt(nodeType);

        protected override string GetAuthoringToolId(PropertyCategoryCollection pc) =>
            AutoCadEvvirelIdGenerator.GetAuthoringToolId(pc);

        /// <summary>
        /// Every call returns the same object with its fields overwritten, so use the result before
        /// calling Create again.
        /// </summary>
        internal static AutocadSelectionProvider Create(ralveto.Project.PermanentInstanceCadPartId sceneData, ModelItem objectData)
        {
            SelectionProviderCached.SceneData = sceneData;
            SelectionProviderCached.ObjectData = objectData;
            return SelectionProviderCached;
        }
    }
}
