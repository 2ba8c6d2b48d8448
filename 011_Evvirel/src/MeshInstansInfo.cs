/*
 * Stores, per mesh instance, a skin id and a mesh id for each of two topologies: polygons and
 * lines. Any topology other than Polygon uses the line slot. IsInfoUpdated reports false for a
 * topology until SetInstanceInfo has filled that slot.
 */
using vim;
using vimexp;

namespace Evvirel
{
    public class MeshInstansInfo
    {
        private bool isInfoPolygonUpdated = false;
        private bool isInfoLinesUpdated = false;

        public int polygon_MeshId { get; private set; }
        public int lines_MeshId { get; private set; }

        public int polygon_skinId { get; private set; }
        public int lines_skinId { get; private set; }

        /// <summary>
        /// The instance transform starts as identity.
        /// </summary>
        public Transform_d inst_tranform = Transform_d.CreateIdentity();
        public MeshInstansInfo() { }

        public bool IsInfoUpdated(MeshDesc.TopologyType topologyType)
        {
            if (topologyType == MeshDesc.TopologyType.Polygon)
                return isInfoPolygonUpdated;
            else
                return isInfoLinesUpdated;
        }

        public int GetSkinId(MeshDesc.TopologyType topologyType)
        {
            if (topologyType == MeshDesc.TopologyType.Polygon)
                return polygon_skinId;
            else
                return lines_skinId;
        }

        public int GetMeshId(MeshDesc.TopologyType topologyType)
        {
            if (topologyType == MeshDesc.TopologyType.Polygon)
                return polygon_MeshId;
            else
                return lines_MeshId;
        }

        /// <summary>
        /// Fills the slot for the given topology and marks it as updated. The other slot is left
        /// unchanged.
        /// </summary>
        public void SetInstanceInfo(int _skinId, int _meshId, MeshDesc.TopologyType topology)
        {
            if (topology == MeshDesc.TopologyType.Polygon)
            {
                polygon_MeshId = _meshId;
                polygon_skinId = _skinId;
                isInfoPolygonUpdated = true;
            }
            else
            {
                lines_MeshId = _meshId;
                lines_skinId = _skinId;
                isInfoLinesUpdated = true;
            }
        }
    }
}
