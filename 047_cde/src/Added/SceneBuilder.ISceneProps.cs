// Written from its callers and its implementer TreeModelScene: the scene properties view of the open project.
using UnityEngine;
using amazon.lib;
using EntityID = ralveto.Project.Props5.EntityID;

public sealed partial class SceneBuilder
{
    public interface ISceneProps
    {
        ResultInfo SetUnitTransform(EntityID entity, ref vim.UnitTransform unitTransform, in Vector3? rotationPoint, bool fromUndoRedo, bool updateProjectOffset);
    }
}
