// Written from its callers and its implementer TreeModelScene: the project tree model of the open scene.
using System.Collections.Generic;
using System.Threading.Tasks;
using EntityID = ralveto.Project.Props5.EntityID;

public sealed partial class SceneBuilder
{
    public partial interface ITreeModel
    {
        Task<(TreeModelResult, List<EntityID>)> Search(ralveto.Project.Props5.Search.Condition condition, bool doPruneBelow, bool Internal);
        int CountSelected { get; }
        bool IsAllSelectedAreHidden();
        void UnSelectedAll();
    }
}
