/*
 * Exports a project's models to IFC, either into one shared federated file saved once after all
 * models, or into one file per model saved as soon as that model is done, optionally with up to
 * eight model exports running at once. For each model a building is created, the model's CAD data
 * loaded, levels and grids written and objects streamed in, with cancellation checked between
 * steps. Output file names have invalid characters replaced and are placed in the output
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using ExportToIFC.Common;
using ExportToIFC.IFC;
using ExportToIFC.IFC.Buildings;
using ExportToIFC.IFC.Factories;
using ralveto;
using ralveto.ProjectExtensions.Extensions;
using ralveto.ProjectExtensions.Hierarchy;
using ralveto.ProjectExtensions.Models;
using ralveto.Utility;
using vim;
using static ralveto.Utils;

namespace ExportToIFC
{
    public class Exporter
    {
        /// <summary>
        /// The multithreaded path starts this many model exports, then waits for all of them before
        /// starting more.
        /// </summary>
        private const int MaxTasks = 8;

        private readonly IfcContext _ifcContext;
        private readonly IIfcExportSettings _settings;

        private readonly string _outputDirectory;

        public Exporter(IfcContext ifcContext, string outputDirectory)
        {
            _ifcContext = ifcContext;
            _settings = ifcContext.IfcExportSettings;

            _outputDirectory = outputDirectory;
        }

        public void Export(Project project, List<ArrayStates> hiddenObjects, ProgressAsyncInterface progress)
        {
            var models = project.ReadModels(hiddenObjects);

            // Each model counts for 1/models.Count of the overall progress, e.g. 0.25 with four
            // models; the sequential path shares this one wrapper.
            var modelsProgress = new ProgressWrapper(1.0 / models.Count, progress);

            if (_settings.FederatedExport)
            {
                // This call creates the shared project that IfcProjectFactory then returns to
                // every ExportModel call, so all models land in one file named after the project
                // title, saved here once.
                using (var ifcProject = IfcProjectFactory.GetProject(GetIfcFilePath(_ifcContext.ProjectTitle + ".ifc"), _ifcContext))
                {
                    ExportModels(models, modelsProgress);

                    ifcProject.Save();
                }
            }
            else
            {
                // Parallel export is used only outside federated mode and when no debugger is
                // attached.
                if (_settings.MultiThreaded && !Debugger.IsAttached)
                {
                    ExportModelsMt(models, progress);
                    return;
                }

                ExportModels(models, modelsProgress);
            }
        }

        private void ExportModels(IEnumerable<IModel> models, ProgressWrapper progress)
        {
            foreach (var model in models)
            {
                if (model is PointCloudModel && !_settings.ExportPointClouds)
                    continue;

                Log.Write($"Have to process: {model.Node.DisplayName} | {model.Node.EvvirelId} | {model.Node.ExternalUuid}");

                // A failing model is logged and the remaining models are still exported.
                try
                {
                    this.ExportModel(model, progress);
                    Log.Write($"after OpenScene");
                }
                catch (Exception e)
                {
                    Log.WriteException("ExportModels failed", e);
                }
            }
        }

        private void ExportModelsMt(IReadOnlyCollection<IModel> models, ProgressAsyncInterface progressAsync)
        {
            var tasks = new List<Task>();

            int tasksCount = 0;
            var tokenSource = new CancellationTokenSource();

            // Once cancellation is requested no further models are queued; exports already running
            // stop through their own progress checks.
            foreach (var model in models.TakeWhile(model => !tokenSource.IsCancellationRequested))
            {
                if (model is PointCloudModel && !_settings.ExportPointClouds)
                    continue;

                // Each task gets its own wrapper so that its cancel request reaches the shared
                // token source.
                var progress = new ProgressWrapper(1.0 / models.Count, progressAsync);
                progress.AddCancelRequestListener(() =>
                {
                    Log.Write("Cancellation has been requested");
                    tokenSource.Cancel();
                });

                // The token only keeps tasks that have not started yet from running.
                var task = Task.Factory.StartNew(() => this.ExportModel(model, progress), tokenSource.Token);

                tasks.Add(task);

                ++tasksCount;

                // Skipped point clouds do not count: with 20 exported models the loop waits after
                // the 8th and 16th, and the last 4 are awaited below.
                if (tasksCount >= MaxTasks)
                {
                    // WaitAll rethrows any task's exception as an AggregateException, which is
                    // logged so the loop moves on to the next models.
                    try
                    {
                        Task.WaitAll(tasks.ToArray());
                    }
                    catch (AggregateException e)
                    {
                        Log.WriteException("ExportModelsMt failed", e);
                    }

                    tasks.Clear();
                    tasksCount = 0;
                }
            }

            try
            {
                Task.WaitAll(tasks.ToArray());
            }
            catch (AggregateException e)
            {
                Log.WriteException("ExportModelsMt failed", e);
            }
            tasks.Clear();
        }

        private void ExportModel(IModel model, ProgressWrapper progress)
        {
            // Point clouds are not written when the target is IFC2x3.
            if (model is PointCloudModel && _ifcContext.IfcType == ArgsExportIFC.IFCType.IFC2x3)
            {
                Log.Warning($"{model.Node.DisplayName} is a Point Cloud. It's not supported by {ArgsExportIFC.IFCType.IFC2x3}");
                return;
            }
            
            var propsPath = model.GetPropsPath();
            if (!File.Exists(propsPath))
            {
                Log.WriteError("Could not find path to cadPart scene props " + propsPath + ", probably scene is not loaded");
                return;
            }
            Log.Write($"propsPath: {propsPath} of node.index: {model.Node.index}");

            using (LogStopwatch.New("Parse scene", null, true, true, min_total_time_ms_to_log: 10))
            {
                // In federated mode this returns the shared project instead of a new file.
                var ifcProject = IfcProjectFactory.GetProject(GetIfcFilePath(model.FileName), _ifcContext);

                try
                {
                    var scaleFactor = GeometryHelper.MeasurementUnitScaleFactor(GeometryHelper.MeasurementUnits.Feet);
                    var ifcBuilding = ifcProject.CreateBuilding(model, scaleFactor);

                    // Returning here still runs the finally block, so in per-model mode the
                    // partial file is saved and disposed.
                    if (progress.IsCanceled())
                        return;

                    model.LoadFromCadPart(progress);

                    if (progress.IsCanceled())
                        return;

                    var levels = model.GetLevelsWithGrids(out var grids);
                    // A model without rotation is written with the identity matrix.
                    ifcBuilding.WriteLevelsAndGrids(model.Rotation ?? Matrix4.CreateIdentity(), model.ModelScale, levels, grids);

                    var objectNumber = 0;
                    var count = model.GetHierarchyObjectsCount();
                    foreach (var obj in model.ReadObjects(_settings.ExportHierarchy, progress))
                    {
                        if (progress.IsCanceled())
                            return;

                        // The test uses the count before incrementing, so lines are logged for
                        // objects 1, 2001, 4001 and so on.
                        if (objectNumber++ % 2000 == 0)
                            Log.Write($"{objectNumber} of {count}");

                        ifcBuilding.WriteObject(obj);
                    }
                }
                finally
                {
                    // Federated projects are saved once by Export, not per model.
                    if (!_settings.FederatedExport)
                    {
                        using (ifcProject)
                            ifcProject.Save();
                    }
                }
            }
        }

        private string GetIfcFilePath(string filename)
        {
            var invalidChars = string.Join("", Path.GetInvalidFileNameChars());
            // The invalid characters are escaped into one character class, so each match is
            // replaced by '_'; on Windows "A:B.ifc" becomes "A_B.ifc".
            var regex = new Regex($"[{Regex.Escape(invalidChars)}]");
            if (regex.IsMatch(filename))
            {
                filename = regex.Replace(filename, "_");
            }

            return Path.Combine(_outputDirectory, filename);
        }
    }
}
