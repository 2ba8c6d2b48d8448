/*
 * Interaction points for scene matching and merging. The user picks one CAD scene for a project
 * and model, or maps import items or group links, each answered with a result code. Lasting async
 * work runs through a generator function.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ralveto;
using vim;

namespace Scheduler.Library.Tasks.ScenesMerge;

public interface ISceneMatchContext
{
    Task<(MatchSceneAndMergeLogic.MatchScenesResultCode, Project.Cad)> AskUserSelectSingleSceneAsync(
        Project project,
        ralveto.DataModels.Model model,
        IReadOnlyList<Project.Cad> cads);

    Task<MatchSceneAndMergeLogic.MatchScenesResultCode> AskUserToMapItemsAsync(
        IReadOnlyList<MatchSceneAndMergeLogic.MultiImportCadItem> itemsToMatch);

    Task<MatchSceneAndMergeLogic.MatchScenesResultCode> AskUserToMapItemsAsync(IReadOnlyList<EvvirelLinkItem.Group> evvirelLinks,
        IReadOnlyList<CadGroup2EvvirelGroupItem> cadToEvvirelMap);

    Task<T> RunLastingAsync<T>(System.Func<Task<T>> asyncFuncGenerator);
}
