/*
 * Selects, in the loaded tree model, the objects referenced by a list of issue markers. Process
 * walks the markers in order and collects entity IDs into one list through ProcessMarkerAsync. It
 * then applies them all in a single selection call via Select, reporting progress after each
 * marker. Cancellation is checked after each marker and after the selection, and either check
 * returns UserCancel. A cancel during collection returns before Select runs, so this method never
 * touches the selection in that case.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using static SceneBuilder;
using UnityEngine;
using static ralveto.Project.Props5;
using vim.AppOp;
using ralveto;

public static class SelectObjectsInIssuesProcess
{
    public static async Task<ResultInfo> Process(List<MarkerComponent> issues, Context ctx, IProgressReporter pr)
    {
        ProgressHelperShared.ReportOperation(pr, UserText.SelectObjects_GettingObjects);
        ProgressHelperShared.ReportProgress(pr, 0);
        var model = SceneBuilder.Instance?.TreeModel;

        if (model == null)
        {
            Debug.LogError("There's no loaded tree model!");
            return new ResultInfo(Result.ERR_INVALID_COMP_OP);
        }

        var conditions = new List<Project.Props5.Search.Condition>(1);


        var directSelection = new List<EntityID>(issues.Count);

        // Progress after each marker is its 1-based index divided by the count. For four markers
        // that gives 0.25, 0.5, 0.75 and 1.0.
        for (int i = 0, length = issues.Count; i < length; i++)
        {
            int visibleCount = i + 1;
            ProgressHelperShared.ReportInformation(pr, string.Format(UserText.CalculatingXofY, visibleCount.ToString(), length.ToString()));

            await ProcessMarkerAsync(issues[i].data, model, directSelection, ctx.CancellationToken);

            if (ctx.CancellationToken.IsCancellationRequested)
            {
                return ResultInfo.UserCancel;
            }

            ProgressHelperShared.ReportProgress(pr, (float)visibleCount / length);
        }

        ProgressHelperShared.ReportProgress(pr, 1);
        await Select(model, conditions, directSelection, ctx.CancellationToken);
        if (ctx.CancellationToken.IsCancellationRequested)
        {
            return ResultInfo.UserCancel;
        }

        return ResultInfo.Ok;
    }

    private static async Task ProcessMarkerAsync(vim.Marker data, ITreeModel model, List<EntityID> directSelection, CancellationToken cancellationToken)
    {
        // Clash markers resolve their entities directly. Other markers that have selection names
        // hand the shared directSelection list to MarkersHelperShared, together with the tree
        // model.
        if (MarkersHelperShared.IsClash(data))
        {
            var entities = await HelperV5.GetEntitiesFromClash(data, null, cancellationToken);
            directSelection.AddRange(entities);
        }
        else if (data.selectionNames?.Items != null)
        {
            HelperV5.TreeModelResult2amazonLibResult(await MarkersHelperShared.GetEntitiesFromSelectionNames(model, data.selectionNames, directSelection, cancellationToken));
        }
    }

    private static async Task Select(ITreeModel model, List<Project.Props5.Search.Condition> conditions, List<EntityID> selection, CancellationToken token)
    {
        // The collected IDs become one Add selection condition. It is wrapped in a SmartSelection
        // in Selected mode, and the caller's token is linked into a tree-model token.
        conditions.Add(new Project.Props5.Search.SelectionCondition(Project.Props5.Search.SelectionCondition.OperationEnum.Add, selection));

        var smart     = new SmartSelection(Project.Props5.Search.SmartSelectionCondition.ModeEnum.Selected, conditions);
        var tokenLink = HelperV5.CreateAndLinkTreeModelCancelToken(token);

        await model.SetIsSelectedAsync(smart, tokenLink);
    }
}
