using vim;

namespace vimexp
{
    /// <summary>
    /// Where a scene sits in the project (written for the build from its callers: Scene.BindData,
    /// SetBindingData of sheets and view points, the Revit sheet export): the permanent id of the
    /// linked model's instance and the link's world transform (null when it has none).
    /// </summary>
    public class BindingData
    {
        public ralveto.Project.PermanentInstanceCadPartId bindId;
        public Transform_d worldTransform;
    }
}
