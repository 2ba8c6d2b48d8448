/*
 * Matches target scenes asynchronously once a project item is chosen; backIsAllowed is optional
 * and null by default.
 */
using Scheduler.Library.Tasks.ScenesMerge;
using static amazon.lib.RevisionControl;

namespace SharedGui.Scheduler;

public interface IScenesMergeResolverForNewProject
{
    Task<ScenesMatchResult> MatchTargetScenesAfterProjectSelectedAsync(ProjectItem projectItem, bool? backIsAllowed = null);
}
