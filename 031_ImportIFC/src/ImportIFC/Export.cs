/*
 * Drives one IFC import. It opens a project for the model, creates a scene part, exports the
 * model's entities into it, adds a home viewpoint, and then closes the scene and the project while
 * combining their results. The model and the current scene are static, so GetScene and GetIfcModel
 * let the property and grid readers reach them during the export. They are valid only after the
 * constructor and Init have run. DoExport is the only place that creates an instance, and it
 * always follows Init with Close.
 */
using amazon.lib;

using IfcEngine;

using Evvirel;

using ralveto.db;
using static ralveto.Utils;

using vimexp;

namespace ImportIFC;

internal class Export
{
    private readonly vim.ExportArgs _exportArgs;
    private Project _project;

    private Export(vim.ExportArgs exportArgs, IfcModel model)
    {
        _exportArgs = exportArgs;
        IfcModel = model;
    }

    private static IfcModel IfcModel { get; set; }

    /// <summary>
    /// Stays set after an export ends. Init passes its Node as the parent when the next scene part
    /// is created.
    /// </summary>
    private static Scene? CurrentScenePart { get; set; }

    public static Scene GetScene() => CurrentScenePart!;
    public static IfcModel GetIfcModel() => IfcModel!;

    private void Init()
    {
        Project.ExportContext exportContext = new()
        {
            AuthoringToolName = "IFC Import",
            CadModelFilePath = IfcModel.FilePath,
            CadModelName = Path.GetFileName(IfcModel.FilePath),
            ExportArgs = _exportArgs,
        };

        _project = Project.OpenProject(exportContext, storage => new IfcEntityExport(storage));

        // The scene part id is derived from the file name, not the full path.
        string modelHashName = vim.Hash.Long(exportContext.CadModelName).ToString();
        IModelAttributesExporter modelAttributesExporter = IfcEntityExport.CreateModelAttributesExporter(exportContext.CadModelFilePath, _exportArgs.export_params, IfcModel);

        CurrentScenePart = new Scene(_project.CreateScenePart(
            modelHashName,
            exportContext.CadModelFilePath,
            CurrentScenePart?.Node,
            vim.Transform_d.CreateIdentity(),
            exportContext.CadModelName,
            null,
            modelAttributesExporter), IfcModel);

        // Positionings are saved with the new scene's length scale, so the Scene must exist before
        // this call and before DoneEntity.
        _project.nodesEntities.SavePositioningsToDb(IfcModel.GetAvailablePositionings(CurrentScenePart.UnitInfo.Scale));
        _project.nodesEntities.DoneEntity();
    }

    /// <summary>
    /// Builds a rotation of angle radians about the axis (x, y, z) with the Rodrigues formula,
    /// writing the matrix rows into BasisX, BasisY and BasisZ. The axis must be unit length for a
    /// pure rotation. Example: axis (0, 0, 1) and angle π/2 give BasisX (0, -1, 0), BasisY (1, 0,
    /// 0) and BasisZ (0, 0, 1).
    /// </summary>
    public static vim.Transform_d FromAxisAngle(double x, double y, double z, double angle)
    {
        double cosA = Math.Cos(angle);
        double sinA = Math.Sin(angle);
        double oneMinusCosA = 1 - cosA;
        double xy = x * y * oneMinusCosA;
        double xz = x * z * oneMinusCosA;
        double yz = y * z * oneMinusCosA;
        double xs = x * sinA;
        double ys = y * sinA;
        double zs = z * sinA;

        return new vim.Transform_d
        {
            BasisX = new vim.Vector3d { x = x * x * oneMinusCosA + cosA, y = xy - zs, z = xz + ys },
            BasisY = new vim.Vector3d { x = xy + zs, y = y * y * oneMinusCosA + cosA, z = yz - xs },
            BasisZ = new vim.Vector3d { x = xz - ys, y = yz + xs, z = z * z * oneMinusCosA + cosA },
        };
    }

    /// <summary>
    /// Closes the scene part and then the project. A missing scene returns Canceled without
    /// touching the project. A scene close that throws becomes an Error result. The project close
    /// runs on every path after that, and its failure is reported only when the scene result was
    /// OK.
    /// </summary>
    private ResultInfo Close(IProgressBar progress)
    {
        bool isCanceled = progress.isCanceled;
        using LogStopwatch logStopwatch = new(isCanceled ? "Project.Cleanup" : "Project.Close");

        ResultInfo closingResult = new(Result.Canceled);

        if (CurrentScenePart == null)
            return closingResult;

        closingResult = new ResultInfo(Result.OK);

        CurrentScenePart.Done();

        try
        {
            closingResult = CurrentScenePart.Close(isCanceled);
        }
        catch (Exception? ex)
        {
            closingResult = new ResultInfo(Result.Error, ex.Message);
            isCanceled = true;
        }

        // The commit progress handler is attached only while the project closes.
        _project.OnProgress += progress.updateCommitSceneMsg;
        progress.SetInfo(PellaTia.Resources.CommittingScenes, true);

        ResultInfo closeProjectResult = _project.Close();

        if (closingResult.IsOk && !closeProjectResult.IsOk)
            closingResult = closeProjectResult;

        _project.OnProgress -= progress.updateCommitSceneMsg;
        return closingResult;
    }

    /// <summary>
    /// Close always runs in finally. A cancel returns before it and an error is kept; otherwise
    /// Close's result is the export's result.
    /// </summary>
    public static ResultInfo DoExport(vim.ExportArgs exportArgs, IProgressBar progress, IfcModel model)
    {
        ResultInfo exportResult = new(Result.Canceled);

        using LogStopwatch logStopwatch = new(nameof(DoExport), null, true, false);

        Export importer = new(exportArgs, model);
        {
            try
            {
                importer.Init();
                // This instance is not kept; CreateViewPoint creates the one the project stores.
                new VSHEETS(importer._project);

                CurrentScenePart.ExportModel(progress, exportArgs.export_params.LinesExportMode.GetValueOrDefault());

                if (progress.isCanceled)
                {
                    // The return value is captured here, before finally runs, so the reassignment
                    // in finally cannot change it, and a cancel always reports Canceled.
                    return exportResult;
                }

                importer.CreateViewPoint();
            }
            catch (Exception ex)
            {
                exportResult = new ResultInfo(Result.Error, ex.Message, ex);
                Log.Write("Exception occured during the export: {0}", ex.ToString());
            }
            finally
            {
                ResultInfo closeResult = importer.Close(progress);
                if (exportResult.res != Result.Error)
                    exportResult = closeResult;
            }
        }
        return exportResult;
    }

    /// <summary>
    /// Adds one home viewpoint that frames the scene's bounding box. It then sets this exporter as
    /// the project's plans exporter, replacing any set earlier.
    /// </summary>
    public void CreateViewPoint()
    {
        VSHEETS plansExp = new(_project);

        vim.SViewPoint5Import viewPoint = new()
        {
            guid = "home view point",
            name = "current view",
            camera = vimexp.Utils.CameraTransformFromSceneBox(CurrentScenePart.bbox, CurrentScenePart.UnitInfo.Scale),
            owningSourceId = CurrentScenePart.DisplayName
        };

        viewPoint.SetBindingData(CurrentScenePart.BindData);
        plansExp.Viewpoints5.homeGuid = viewPoint.guid;
        plansExp.Add(viewPoint);
        _project.planesExp = plansExp;
    }
}
