/*
 * Revit version of the selection provider; the base class does the work, while these overrides ask
 * the Revit id generator where to stop and which id to use.
 */
using Autodesk.Navisworks.Api;
using ralveto.db;

namespace Evvirel.LIILS.Navisworks
{
    public sealed class RevitSelectionProvider : SelectionProviderBase
    {
        private static readonly RevitSelectionProvider SelectionProviderCached = new RevitSelectionProvider();

        protected override HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType) =>
            RevitEvvirelIdGenerator.GetNodeTypeToStopAt(nodeType);

        protected override string GetAuthoringToolId(PropertyCategoryCollection pc) =>
            RevitEvvirelIdGenerator.GetAuthoringToolId(pc);

        /// <summary>
        /// Returns the one static instance after loading it with this item's data.
        /// </summary>
        internal static RevitSelectionProvider Create(ralveto.Project.PermanentInstanceCadPartId sceneData, ModelItem objectData)
        {
            SelectionProviderCached.SceneData = sceneData;
            SelectionProviderCached.ObjectData = objectData;
            return SelectionProviderCached;
        }
    }
}
