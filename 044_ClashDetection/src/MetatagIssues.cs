/*
 * Tags issues with data looked up from their 3D position. If any model is unloaded, it loads them
 * all and records the temporarily loaded links in a static set. It then processes each issue,
 * restores the models' earlier load state and returns the result of that restore. Progress runs
 * from 0 to 1 across the issues.
 */
using amazon.lib;
using aux;
using ClashDetection;
using System.Threading.Tasks;
using UnityEngine;
using vim.AppOp;
using static ralveto.Project.Props5;
using System.Collections.Generic;
public static class MetatagIssues
{
    static string operationName = "";
    /// <summary>
    /// Shared across calls; the load fills it and the restore in the same call uses it.
    /// </summary>
    static HashSet<EntityID> tempLoadedLinks = new HashSet<EntityID>();
    public static async Task<ResultInfo> Process(List<MarkerComponent> issues, Context ctx, IInteractableProgressReporter pr)
    {
        operationName = UserText.GetLocalizedString("Tagging issues with location.");
        ProgressHelperShared.ReportOperation(pr, operationName);

        bool allModelsLoaded = HelperV5.IsAllModelsLoaded();
        if (allModelsLoaded)
        {
            Debug.Log(operationName + ": All models already loaded");
        }
        else
        {
            var loadResult = await HelperV5.LoadAllModelsAsync(tempLoadedLinks, operationName, ctx, pr);

            // Either an app-wide cancel or a canceled load ends the operation before any issue is
            // touched.
            if (ResourceGuard.App.Token.IsCancellationRequested)
            {
                return ResultInfo.UserCancel;
            }

            if (loadResult.IsUserCancel)
            {
                return ResultInfo.UserCancel;
            }

            if (!loadResult.IsOk)
            {
                return loadResult;
            }
        }

        ProgressHelperShared.ReportProgress(pr, 0);

        for (int i = 0; i < issues.Count; i++)
        {
            var issueIdxStr = string.Format(UserText.CalculatingXofY,
                (i + 1).ToString(), issues.Count.ToString());
            ProgressHelperShared.ReportInformation(pr, issueIdxStr);

            var issue = issues[i];

            var markerData = issue.data;
            // An issue is skipped if it can't be retagged, has no 3D position, or
            // SceneBuilder.Instance is null, but it still counts toward progress.
            if (MarkersHelperShared.CanChangeLocationTagOnIssue(issue.data))
            {
                var worldPosition = MarkersHelperShared.TryGetIssue3dPos(markerData);
                if(SceneBuilder.Instance != null && worldPosition.HasValue)
                {
                    var result = await MarkersHelperShared.GetIssueLocationIfEnabled(ctx.CancellationToken, worldPosition.Value);
                    // A canceled lookup stops the loop, but the models are still restored and that
                    // restore's result is returned.
                    if (result.Item1.res == Result.Cancelation)
                        break;

                    // Rewrites the marker with its existing bind, camera, section cuts and sheet,
                    // passing true and the lookup's second result.
                    markerData.Set(
                            markerData.bind3d,
                            markerData.Camera,
                            markerData.Sectioncuts,
                            markerData.sheet,
                            true,
                            result.Item2);

                    vim.Marker.api.Change(markerData, vim.SMarkerOperation.Src.Regular, false, false);
                }

            }

            // Example: after issue 3 of 4 the bar stands at 0.75. An empty list skips the loop and
            // goes straight to 1.
            ProgressHelperShared.ReportProgress(pr, (i + 1) / (float)issues.Count);

        }

        ProgressHelperShared.ReportProgress(pr, 1);

        if (!allModelsLoaded)
        {
            return await HelperV5.RestoreModelsLoadedStateAsync(tempLoadedLinks, operationName, ctx, pr);
        }

        return ResultInfo.Ok;
    }

}
