// Written from its callers and its implementer TreeModelScene: the tree model calls that switch the scene back
// to a stored search or clash group.
using System.Collections.Generic;
using System.Threading.Tasks;
using EntityID = ralveto.Project.Props5.EntityID;

public sealed partial class SceneBuilder
{
    public interface ITreeModelSwitchback
    {
        Task<(TreeModelResult result, List<EntityID> selected)> SearchCondition(ralveto.Project.Props5.Search.Condition condition);
        Task<TreeModelResult> RestoreClashGroupEntities(vim.Marker clashData);
    }
}
