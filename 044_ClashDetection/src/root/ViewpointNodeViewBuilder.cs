/*
 * Creates viewpoint tree views from pooled prefabs, using the catalog prefab for catalog and
 * fake-catalog ids and the leaf prefab for item ids.
 */
using aux;
using documents;
using UnityEngine;

namespace root
{
    public sealed class ViewpointNodeViewBuilder : NodeViewBuilder
    {
        [SerializeField] private ViewpointNodeView leafPrefab;
        [SerializeField] private CatalogViewpointNodeView catalogPrefab;

        protected override void Start()
        {
            leafPrefab.CreatePool();
            catalogPrefab.CreatePool();
        }

        public override NodeView Build(int viewId)
        {
            switch (EnumUtil.FromInt<DocumentNodeTypeEnum>(viewId))
            {
                case DocumentNodeTypeEnum.FakeCatalog:
                case DocumentNodeTypeEnum.Catalog:
                    return catalogPrefab.Spawn();
                case DocumentNodeTypeEnum.Item:
                    return leafPrefab.Spawn();
            }

            // Every other node type gets no view, so callers must handle a null result.
            return null;
        }
    }
}
