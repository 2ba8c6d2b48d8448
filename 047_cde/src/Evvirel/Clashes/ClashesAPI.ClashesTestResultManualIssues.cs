/*
 * Checks manually removed, closed and reopened issues, stages the 3D view for one clash, and
 * builds clash group names from a configurable format. CheckManualRemovedClosedReopenedIssues
 * first awaits a sync step, then runs the check on a thread-pool thread after makeGroupExts, and
 * clears groupExts once that task ends. TestSingleClash resumes on the UI context before touching
 * the scene. It computes or reuses a section box and camera, applies appearance and colors,
 * records visual operations, and can also capture a screenshot with markup. Timings are added to
 * the shared progress.stats counters. BuildGroupName concatenates per-item text from the first
 * clash of a group.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using amazon.lib;
using aux;
using static ClashHelperShared;
using UnityEngine;
using ralveto.db;
using vim;
using vim.AppOp;
using static vim.AppOp.AsyncUtil;
using static vim.Marker;
using Vector3 = UnityEngine.Vector3;
#pragma warning disable CS1591

namespace Evvirel.Clashes {
    public partial class ClashesAPI {

        // ---- TEST APPLY -------------
        public sealed partial class ClashesTestResult : IClashesTestResult {

            /// <summary>
            /// Runs in two phases, an awaited sync and then the check itself. If the sync fails,
            /// the check never runs. The stopwatch covers both phases, and its elapsed time is
            /// written to stats on the sync-failure path and after the check.
            /// </summary>
            public async Task<ResultInfo> CheckManualRemovedClosedReopenedIssues(CancellationToken cancellationToken, ProgressData progress) {
                var watchManualReopened = Stopwatch.StartNew();
                {
                    // The state is set before the sync so progress shows issue loading while it is
                    // awaited.
                    progress.state = ProgressState.LOADING_ISSUES;
                    var resultSync = await syncManualRemovedClosedReopenedIssues(
                        new Context("CheckManualRemovedClosedReopenedIssues") {
                            CancellationToken = cancellationToken
                        }
                    );
                    // Returns the sync's own failure result unchanged, after recording the elapsed
                    // time so stats are still filled.
                    if (!resultSync.IsOk) {
                        watchManualReopened.Stop();
                        progress.stats.debugCheckManualRemovedClosedReopenedIssuesElaspsed = watchManualReopened.ElapsedMilliseconds;

                        return resultSync;
                    }
                }

                // Exceptions are caught inside the lambda and turned into an InternalError result
                // that carries the message, so the awaited task itself does not fault.
                var res = await Task.Run(() => {
                    try {
                        makeGroupExts();

                        var resultChecked = checkManualRemovedClosedReopenedIssues(cancellationToken);
                        // The timing is stopped whether or not the check succeeded.
                        watchManualReopened.Stop();
                        progress.stats.debugCheckManualRemovedClosedReopenedIssuesElaspsed = watchManualReopened.ElapsedMilliseconds;

                        if (!resultChecked.IsOk) {
                            return resultChecked;
                        }

                        return ResultInfo.Ok;
                    }
                    catch (Exception ex) {
                        Log.Write(ex.ToString());
                        return new ResultInfo(Result.InternalError, ex.Message, ex);
                    }
                });

                // Reached on success, on check failure and on caught exceptions alike, because the
                // lambda never throws.
                groupExts = null;
                return res;
            }

            /// <summary>
            /// Stages the view for one clash and returns its camera, section planes and visual
            /// operations, plus a snapshot and markup comment when fillSnapshotAndMarkup is set.
            /// The result stays Ok unless visual operations fail or the wait is cancelled.
            /// </summary>
            async Task<(ResultInfo, Params3d)> TestSingleClash(
	            ProgressData progress,
	            RClash rclash,
	            CancellationToken cancellationToken,
	            ralveto.Project.Props5.EntityID? useLevels,
	            SClashesTestIssueViewSettings viewSettings,
	            bool fillSnapshotAndMarkup,
	            IClashBase? clashBase
            ) {
				var result = ResultInfo.Ok;
	            var resultData = new Params3d();

				var stats = progress.stats;

				// The code below touches Unity objects such as Camera and Texture2D, which Unity
				// allows only on the main thread.
				await AsyncUtil.SynchronizationContextUI;

				var watch = Stopwatch.StartNew();
				var clashList = new RClashListWrapper(rclash);

				// Each group's coloring is the inverse of its transparency setting, so a
				// transparent group A turns colors off for A.
				bool clashesColorsEnableGroupA = !viewSettings.IssueScreenshotSettings.TransparentA;
				bool clashesColorsEnableGroupB = !viewSettings.IssueScreenshotSettings.TransparentB;

                Camera? VimCameraTransform = null;
				Box? box = null;

				// When clashBase holds both a camera and a box, they are reused and only
				// appearance and colors are reapplied. If either is null, the section box and
				// camera are computed from scratch.
				if (clashBase != null && clashBase.Camera != null && clashBase.Box != null) {
					VimCameraTransform = clashBase.Camera;
					box = clashBase.Box;

					{
						var watchAppearance = Stopwatch.StartNew();
						await ApplyClashAppearance(cancellationToken, clashList, viewSettings);
						watchAppearance.Stop();
						stats.debugElapsedAppearance += watchAppearance.ElapsedMilliseconds;
					}

					{
						var watchColors = Stopwatch.StartNew();
						await clashList.ApplyClashesColors(clashesColorsEnableGroupA, clashesColorsEnableGroupB, viewSettings, box, cancellationToken);
						watchColors.Stop();
						stats.debugElapsedColors += watchColors.ElapsedMilliseconds;
					}
				} else {
	                // getAABB_Elapsed is a static accumulator, reset here so the amount added to
	                // stats afterwards covers only this call.
	                SectionBoxHelperShared.getAABB_Elapsed = 0;
					Box actualLevelsBox;
					{
						var watchSectionBox = Stopwatch.StartNew();
	                    SectionBoxHelperShared.CalculateSectionBox(clashList.wrapper, viewSettings, useLevels, out box, out actualLevelsBox);
						watchSectionBox.Stop();
						stats.debugElapsedBox += watchSectionBox.ElapsedMilliseconds;
	                    stats.debugElapsedBox_GetAABB += SectionBoxHelperShared.getAABB_Elapsed;
					}

					{
						var watchAppearance = Stopwatch.StartNew();
						await ApplyClashAppearance(cancellationToken, clashList, viewSettings);
						watchAppearance.Stop();
						stats.debugElapsedAppearance += watchAppearance.ElapsedMilliseconds;
					}

					{
						var watchColors = Stopwatch.StartNew();
						await clashList.ApplyClashesColors(clashesColorsEnableGroupA, clashesColorsEnableGroupB, viewSettings, box, cancellationToken);
						watchColors.Stop();
						stats.debugElapsedColors += watchColors.ElapsedMilliseconds;
					}

					{
						var watchCamera = Stopwatch.StartNew();
						// If a levels box is available, the camera is fitted to the clash group
						// within it. Otherwise a default camera at the origin looking along +X is
						// used.
						var actualLevelsBox_NN = GeneralHelper.CreateNN(actualLevelsBox);
						if (actualLevelsBox_NN.HasValue) {

							VimCameraTransform = ClashCameraHelper.GetBestCameraPositionForGroup<RClashWrapper, RLowClashWrapper>(clashList.wrapper, actualLevelsBox_NN.Value, viewSettings);
						}

						else
							VimCameraTransform = ClashCameraHelper.GetClashCamera(Vector3.zero, new Vector3(1, 0, 0));

						watchCamera.Stop();
						stats.debugElapsedCamera += watchCamera.ElapsedMilliseconds;
					}
				}

                // The grid pivot follows the vertical center of the section box.
                if (box != null)
                	MapGrid3d.Instance.ApplyPivotPoint(box.Center.y);

				// The box is passed even when null, and the setting decides whether it is applied.
				ApplyBox(box, viewSettings.IssueScreenshotSettings.IsApplySectionBox);
				LSingleton<FlyCameraShared>.Instance.FlyCamera(VimCameraTransform.Position, VimCameraTransform.Forward, VimCameraTransform.Up);
				// The camera stored in the result is derived by raycasting from the camera just
				// flown to, not copied from VimCameraTransform.
				resultData.camera = MarkersHelperShared.RaycastAndGetVimCameraTransform(VimCameraTransform.Position, VimCameraTransform.Forward, VimCameraTransform.Up, VimCameraTransform.Fov);

				// Without a box, sectioncuts stays at its default.
				if (box != null) resultData.sectioncuts = SectionBoxHelperShared.GetPlanesFromBox(box);

				// The texture check is bypassed for every isolation mode except None (the model as is).
				bool bypassArchtextureCheck = viewSettings.IssueScreenshotSettings.Isolation != (int)SClashesTestIssueViewSettings.ScreenshotSettings.IsolationEnum.None;
				var (visualOperations, resInfo) = await MarkersHelperShared.GetCurrentVisualOperations(cancellationToken, bypassArchtextureCheck: bypassArchtextureCheck);
				// On failure, resultData is still returned with the camera and section cuts
				// already filled.
				if (!resInfo.IsOk) {
					result = resInfo;
					return (result, resultData);
				}

				resultData.visual_operations = visualOperations;

	            if (fillSnapshotAndMarkup) {
					// Waits for scene streaming with no practical timeout. It then checks both the
					// app-wide token and the caller's token, returning UserCancel along with the
					// data gathered so far.
					var rendererModelWasWaitingMs = await SceneBuilder.Instance.WaitForSceneStreamingEnd(cancellationToken, int.MaxValue);
					if (ResourceGuard.App.Token.IsCancellationRequested || cancellationToken.IsCancellationRequested) {
						return (ResultInfo.UserCancel, resultData);
					}
					stats.debugWaitForRender += rendererModelWasWaitingMs;

					Texture2D? screenShot;
					// The RenderAllMode scope ends right after the capture, so it affects only
					// this screenshot.
					using (new SceneBuilder.RenderAllMode()) {
						screenShot = TakeScreenShot(UnityHelpersShared.Camera3d);
						stats.screenshotsTaken++;
					}

					// A null screenshot leaves snapshot and markup unset while the result stays
					// Ok.
					if (screenShot != null) {
						var snapshotAndPreview = new SnapshotAndPreview(screenShot, false, true);
						var snapshot = new Snapshot("snapshot.jpg", new MemoryStream(snapshotAndPreview.Snapshot), new MemoryStream(snapshotAndPreview.Preview), 24);

						resultData.snapshot = snapshot;
						resultData.markupsComment = MarkersHelperShared.CreateMarkupComment(snapshotAndPreview, null, snapshot?.Filename, snapshot?.sub_markups_type ?? 0);
						resultData.markupsComment.SetIsRClashSync();
					}
	            }

				watch.Stop();
				// The total includes the UI-context waits and the streaming wait, not only the
				// work timed separately above.
				stats.debugElapsedTotalAppearanceAndScreenshot += watch.ElapsedMilliseconds;
	            return (result, resultData);
            }

            /// <summary>
            /// Builds a group name by appending one segment per NameFormat item, all taken from the
            /// first clash. There is no separator between segments, so spacing must come from
            /// literal key 0 items.
            /// </summary>
            static async Task<(ResultInfo, string)> BuildGroupName(MetadataContext context, List<Clash> clashes, SClashesTestGrouping grouping) {
                // The list must be non-empty, since an empty list throws here.
                var clash = clashes[0];
                var nameFormat = grouping.NameFormat;
                var name = new StringBuilder();

                if (nameFormat != null) {
                    foreach (var item in nameFormat) {
                        string? text = null;
                        // For example, the items [Key 0 with Text "L-", Key 5] on a clash whose
                        // Level is null give "L-" followed by the localized NoLevel text.
                        switch (item.Key) {
                            case 0:
                                text = item.Text;
                                break;
                            case 1:
                            case 2:
                            case 3:
                            case 4: {
                                // Keys 1 to 4 choose the entity ids: 1 is FirstObject(false), 2 is
                                // FirstObject(true), 3 is Geometry(false) and 4 is Geometry(true).
                                // Only the first id is named, with "Unknown" as the fallback. With
                                // no ids the text stays null and the segment is dropped.
                                var ids = new List<ralveto.Project.Props5.EntityID>();
                                switch (item.Key) {
                                    case 2:
                                        clash.FirstObject(true, ids);
                                        break;
                                    case 3:
                                        clash.Geometry(false, ids);
                                        break;
                                    case 4:
                                        clash.Geometry(true, ids);
                                        break;
                                    default:
                                        clash.FirstObject(false, ids);
                                        break;
                                }
                                if (ids.Count > 0)
                                    text = SceneProps.Instance.GetEvvirelName(ids[0], "Unknown");
                                break;
                            }
                            case 5:
                                // Missing clash properties fall back to localized placeholders
                                // instead of dropping the segment.
                                text = clash.Level ?? context.LocalizationCtx.NoLevel;
                                break;
                            case 6:
                                text = clash.ClosestGrid?.GridPair.ToString() ?? context.LocalizationCtx.NoGrid;
                                break;
                            case 7:
                                text = clash.Room ?? context.LocalizationCtx.NoRoom;
                                break;
                            case 8:
                                text = clash.Zone ?? context.LocalizationCtx.NoZone;
                                break;
                            case 9:
                                text = clash.Area ?? context.LocalizationCtx.NoArea;
                                break;
                            case 10:
                                text = clash.Space ?? context.LocalizationCtx.NoSpace;
                                break;
                            case 11:
                            case 12:
                            case 13:
                            case 14: {
                                // Keys 11 to 14 select ids like keys 1 to 4, but emit the value of
                                // the condition's attribute on the first id. With a null condition
                                // or no ids, the segment is skipped.
                                if (item.Condition == null)
                                    break;

                                var ids = new List<ralveto.Project.Props5.EntityID>();
                                switch (item.Key) {
                                    case 12:
                                        clash.FirstObject(true, ids);
                                        break;
                                    case 13:
                                        clash.Geometry(false, ids);
                                        break;
                                    case 14:
                                        clash.Geometry(true, ids);
                                        break;
                                    default:
                                        clash.FirstObject(false, ids);
                                        break;
                                }
                                if (ids.Count <= 0)
                                    break;

                                var attrib = item.Condition.GetAttrib();
                                // Queried once per format item, with a single id and a single
                                // attribute, so a format with several such items makes several
                                // awaited queries.
                                var values = await SceneProps.Instance.GetQuickAttribValuesAsync(
                                    new List<ralveto.Project.Props5.EntityID> { ids[0] },
                                    new List<AttribBase> { attrib },
                                    false,
                                    (AttribBase.FlagsEnum)item.Condition.Flags,
                                    null,
                                    0.0,
                                    true
                                );

                                // A cancel or any other non-OK result aborts the whole name with
                                // an empty string. The caller must check the ResultInfo rather
                                // than use the name.
                                switch (values.Result) {
                                    case SceneBuilder.TreeModelResult.UserCancel:
                                        return (new ResultInfo(Result.UserCancel, null, null), string.Empty);
                                    case SceneBuilder.TreeModelResult.OK:
                                        break;
                                    default:
                                        return (new ResultInfo(Result.InternalError, null, null), string.Empty);
                                }

                                // With no items or props the text becomes NoValue. A null value,
                                // or one that formats to an empty string, becomes Empty.
                                if (values.Items?.Count > 0 && values.Items[0].Props?.Count > 0) {
                                    var value = values.Items[0].Props[0].Value;
                                    if (value != null)
                                        text = UnitsConverter.FormatValueToString(value);
                                    if (string.IsNullOrEmpty(text))
                                        text = context.LocalizationCtx.Empty;
                                }
                                else {
                                    text = context.LocalizationCtx.NoValue;
                                }
                                break;
                            }
                        }

                        // Null or empty segments are skipped.
                        if (!string.IsNullOrEmpty(text))
                            name.Append(text);
                    }
                }

                var groupName = name.ToString();
                // A null NameFormat, or segments that add up to only whitespace, fall back to the
                // localized Group name.
                if (string.IsNullOrWhiteSpace(groupName))
                    groupName = context.LocalizationCtx.Group;

                return (ResultInfo.Ok, groupName);
            }
        }
    }
}
