/*
 * Matches target scenes for a list of models asynchronously; it also accepts the model list and
 * deleted or repathed models.
 */
using Scheduler.Library.Tasks.ScenesMerge;
using ralveto.DataModels;

namespace SharedGui.Scheduler;

public interface IScenesMergeResolverForNewModels
{
    Task<ScenesMatchResult> MatchTargetScenesAsync(IReadOnlyList<Model> models);

    void SetModels(IReadOnlyList<Model> models);

    void UpdateWithDeletedOrRepathedModels(IReadOnlyList<Model> models);
}
