/*
 * Builds a selection record for one model item by pairing the scene's ids with a 64-bit id hashed
 * from the item's path. Subclasses decide which authoring-tool id to read and at which node type
 * the walk up the tree ends. SceneData and ObjectData must be set before Get is called.
 */
using System.Collections.Generic;
using ralveto.db;
using Autodesk.Navisworks.Api;
using static Evvirel.Navisworks.PropertyUtils;

namespace Evvirel.LIILS.Navisworks
{
    public abstract class SelectionProviderBase : SelectionStorageItemLIILSProvider<ralveto.Project.PermanentInstanceCadPartId, ModelItem>, ISelectionStorageItemLIILSProvider
    {
        /// <summary>
        /// Reused from call to call and cleared at the start of each one; 100 is only the starting
        /// capacity.
        /// </summary>
        private readonly Stack<string> _pathItems = new Stack<string>(100);

        protected abstract string GetAuthoringToolId(PropertyCategoryCollection pc);
        protected abstract HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType);

        public vim.SearchProto.SelectionStorageItemLIILS Get()
        {
            GetProperties(in ObjectData, out string authoringToolId, out ulong evvirelId);
            return new vim.SearchProto.SelectionStorageItemLIILS
            {
                cad_id = SceneData.cad_id,
                instance_cad_part_id = SceneData.instance_cad_part_id,
                entity_id = (long)evvirelId,
                authoring_tool_id = authoringToolId,
            };
        }

        private void GetProperties(in ModelItem modelItem, out string authoringToolId, out ulong evvirelId)
        {
            var pc = modelItem.PropertyCategories;
            var pathItem = GetPathItem(pc, out authoringToolId);
            _pathItems.Clear();
            _pathItems.Push(pathItem);

            var navisworksNodeType = EvvirelIdGenerator.GetNavisworksNodeType(modelItem);
            var nodeTypeToStopAt = GetNodeTypeToStopAt(navisworksNodeType);
            // Climbs through parents while their node type compares above the stop type, so the
            // numeric order of the enum decides how deep the path reaches.
            for (var mi = modelItem.Parent; EvvirelIdGenerator.GetNavisworksNodeType(mi) > nodeTypeToStopAt; mi = mi.Parent)
            {
                pathItem = GetPathItem(mi.PropertyCategories, out _);
                _pathItems.Push(pathItem);
            }

            vim.Hash.State64 state = vim.Hash.Reset(0);
            // Popping yields the outermost ancestor first and the item itself last, so the hash
            // covers the path from the top down.
            while (_pathItems.Count > 0)
            {
                state.Update(_pathItems.Pop());
            }
            evvirelId = state.Get();
        }

        private string GetPathItem(PropertyCategoryCollection pc, out string authoringToolId)
        {
            authoringToolId = GetAuthoringToolId(pc);            
            return authoringToolId ?? Evvirel.Navisworks.PropertyUtils.GetNameOrType(pc);
        }
    }
}
