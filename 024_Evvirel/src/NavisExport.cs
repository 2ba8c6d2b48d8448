/*
 * Runs one export from start to finish. A saved viewpoint found for the requested view is
 * reapplied if there is one; then the section planes and override items of the view are taken and
 * passed to an ExportHandler, which is driven through Init, view export, 3D export and preview.
 * Cancellation is checked after the view step and again after the 3D step. Once the handler exists
 * it is closed even when a step throws, and the progress bar receives the final result on every
 * path through the outer try. Errors that were logged are copied out, cleared and sent as a
 * report.
 */
using System;
using System.Collections.Generic;
using vim;
using System.Threading.Tasks;
using static Evvirel.ModelStateHashCalculators;

namespace Evvirel
{
    public static class NavisExport
    {
        public static async Task DoExportAsync(ExportArgs exportArgs, ProgressBar exportProgress)
        {
            System.Text.StringBuilder errorSb = new System.Text.StringBuilder();
            amazon.lib.ResultInfo res = amazon.lib.ResultInfo.Ok;
            using (var sw = new ralveto.Utils.LogStopwatch("DoExport"))
            {
                try
                {
                    // Reloading template
                    if (ViewPoints.TryFindEvvirelExportView(exportArgs.export_params.view, out var templatePoint))
                        ViewPoints.ApplySavedViewpoint(templatePoint);

                    // Get planes and clipping of current view
                    List<vim.Plane3d> clippingPlanes = SB17Tools.GetSectionOfView(Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView);
					ModelStateHashCalculators.VisibilityOverridesPaths visibilityOverrides;
					ModelStateHashCalculators.AppearanceOverrideItems appearanceOverrides;
					GetOverrideItems(templatePoint, out visibilityOverrides, out appearanceOverrides);

                    var exportHandler = new ExportHandler(exportArgs, clippingPlanes, appearanceOverrides, visibilityOverrides, exportProgress);
                    bool completed = false;
                    try
                    {
                        exportHandler.Init();

                        // Views are also exported when they were not requested, if the project has
                        // no home viewpoint.
                        if (exportArgs.export_params.views || exportHandler.Project.HomeViewPoint == null)
                        {
							ViewPoints.Export(exportHandler.PlanesExp, exportProgress, exportArgs.export_params.views_within_model);
                        }

                        // A cancel during view export skips the 3D step and turns the result into
                        // Cancel.
                        if (exportProgress.isCanceled) // can cancel after views creation
                        {
                            res = new amazon.lib.ResultInfo(amazon.lib.Result.Cancel, "Export was canceled");
                        }
                        else if (exportArgs.export_params.model3d)
                        {
                            res = exportHandler.StartExport3D();
                            // Only a successful 3D export can lead to a preview, and a cancel
                            // noticed after it changes the result to Cancel instead.
                            if (res.IsOk)
                            {
                                if (exportProgress.isCanceled)
                                {
                                    res = new amazon.lib.ResultInfo(amazon.lib.Result.Cancel, "Export of 3D scene was canceled");
                                }
                                else
                                {
                                    // create preview
                                    Utils.CreatePreview(exportHandler.Project);
                                }
                            }
                        }
                        // This line is reached only when no step above threw, so completed being
                        // false in the finally means an exception is propagating.
                        completed = true;
                    }
                    finally
                    {
                        // closing vimexp
                        {
                            // The flag is true when a step threw or the result is not Ok. A close
                            // error replaces the result only if the result was Ok, so the first
                            // failure is kept. After this await, the rest may continue on a
                            // thread-pool thread instead of the caller's context.
                            amazon.lib.ResultInfo closeRes = await exportHandler.CloseAsync(!completed || !res.IsOk).ConfigureAwait(false);
                            if (res.IsOk && !closeRes.IsOk)
                                res = closeRes;
                        }
                        if (!res.IsOk && !res.IsSucceeded)
                            amazon.lib.Log.WriteError(String.Format("vimexpProject.Close: '{0}'", res));
                        amazon.lib.Log.FlushRepeats();
                        amazon.lib.Log.ShowWarnings();
                    }
                }
                catch (Exception ex)
                {
                    amazon.lib.Log.WriteError("Exporting", ex);
                    res = amazon.lib.ResultInfo.FromException(ex, "Exporting");
                    // Marks the stopwatch so that the report below is sent with its second
                    // argument false.
                    sw.ExceptionWasThrown = true;
                }
                finally
                {
                    // Errors are copied out before they are cleared, so the next export starts
                    // with an empty error log.
                    amazon.lib.Log.GetErrorsString(errorSb);
                    amazon.lib.Log.ClearErrors();

                    exportProgress.End(res);

                    // A report is sent only when some error text was logged; the second argument
                    // is true when no exception reached the catch above.
                    if (errorSb.Length > 0)
                        ralveto.ExceptionSubmit.SendReport(errorSb.ToString(), !sw.ExceptionWasThrown);
                }
            }
        }
    }
}
