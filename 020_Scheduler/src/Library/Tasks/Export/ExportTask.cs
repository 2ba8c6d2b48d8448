/*
 * Defines the scheduler task that carries ExportTaskData, together with the code that starts a CAD
 * application for an export. CreateLaunchCadArgs finds the CAD executable in the registry and
 * builds its command line or environment according to the model's CAD type. LaunchCad passes those
 * arguments to the shared service over RPC, waits briefly and then looks up the started
 * application by its peer id. GetTaskTypeString builds the task header text from the first model
 * or, if there is none, from the CAD id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using amazon.lib;

using PellaTia;

using DorviLin;

using Scheduler.Library.Extensions;
using Scheduler.Library.Tasks.Serializers;

using ralveto;
using ralveto.DataModels;

using vim;
using vim.AppOp;

namespace Scheduler.Library.Tasks.Export;

[TaskDataSerializer(typeof(ExportTaskSerializer))]
public class ExportTask : BaseSchedulerTask
{
    /// <summary>
    /// Null whenever Data.Value is not an ExportTaskData.
    /// </summary>
    public ExportTaskData? ExportData => Data.Value as ExportTaskData;

    public override ISchedulerTask Duplicate(int index = 1) => // net48 has no covariant returns
        this.Duplicate<ExportTask>(index);
    public override ISchedulerTask Clone() => this.Clone<ExportTask>();

    /// <summary>
    /// Uses the public id of the first model when there is one. With no model, AutoCAD gets its own
    /// header, and any other CAD is named through GetExportCadId, which falls back to the official
    /// name of CadId. A null exportData reaches the last format call as a null argument.
    /// </summary>
    public static string GetTaskTypeString(ExportTaskData? exportData)
    {
        var model = exportData?.Models.FirstOrDefault();

        if (model != null)
        {
            var wsmPublicId = model.GetCadPublicId();

            return string.Format(Resources.Scheduler_TaskHeader_TaskTypeExport, wsmPublicId);
        }

        if (exportData?.CadId == HostApp.Id.eTypeAcad)
        {
            return Resources.Scheduler_TaskHeader_TaskTypeExport_AutoCAD;
        }

        return string.Format(Resources.Scheduler_TaskHeader_TaskTypeExport, exportData?.GetExportCadId());
    }

    /// <summary>
    ///     Creates the arguments to launch the CAD application for the export.
    /// </summary>
    /// <param name="model">Model to export</param>
    /// <param name="exportParams">Filled in export params</param>
    /// <param name="forceGuiForSettings">Launch GUI Cad because user wants to edit the settings</param>
    /// <param name="timeoutLoadingCad">
    ///     Only used when cad is AutoCAD. Defines how much to wait for AutoCAD to load the model.
    /// </param>
    /// <returns></returns>
    public static DorviLin.LaunchArgs CreateLaunchCadArgs(
        Model model,
        ExportParams exportParams,
        bool forceGuiForSettings,
        TimeSpan timeoutLoadingCad)
    {
        // If there is no registry location for the model's CAD full id, the task stops with a
        // TaskRunException that names the CAD's public id.
        var fullName = Utils.RegGetCadLocation(model.CadFullId);

        if (string.IsNullOrEmpty(fullName))
        {
            var hostCad = HostApp.GetPublicId(model.CadFullId, model.CadId);

            throw new TaskRunException(
                string.Format(Resources.Scheduler_RunExport_CouldNotFindCadInRegistry, hostCad),
                string.Format(Resources.Scheduler_RunExport_CouldNotFindCadInRegistry_Description, hostCad));
        }

        var model_path = model.FilePath;

        // TimeoutInMinutes is set only for AutoCAD and is truncated to whole minutes: a 90-second
        // timeout becomes 1, and anything under a minute becomes 0, the same value other CADs get.
        var launchArgs = new DorviLin.LaunchArgs
        {
            FullName = fullName,
            KeepProcessPointer = true,
            Args = new(),
            TimeoutInMinutes = model.CadId == HostApp.Id.eTypeAcad ? (int)timeoutLoadingCad.TotalMinutes : 0
        };

        switch (model.CadId)
        {
            // These CADs get the license value after -licensing, then -HideGui unless the settings
            // GUI was asked for, and the model path last, for example -licensing <value> -HideGui
            // <path>.
            case HostApp.Id.eTypeCeColl or HostApp.Id.eTypeITres:
                var licensingProtocol = exportParams.night_license.ToString();
                launchArgs.Args.Add("-licensing");
                launchArgs.Args.Add(licensingProtocol);

                if (!forceGuiForSettings)
                {
                    launchArgs.Args.Add("-HideGui");
                }

                launchArgs.Args.Add(model_path);
                break;

            // Only Revit with a forced GUI, a non-local model and a full id other than this
            // literal takes this branch. Here the arguments stay empty and the export settings
            // travel serialized in the BELDELIN_EXPORT_FILE environment variable, marked
            // OnlyForSettings. Every other Revit case falls through to default.
            case HostApp.Id.eTypeRevit when forceGuiForSettings
                                            && !model.IsLocal()
                                            && model.CadFullId != "WelraRio":

                var env = exportParams.GetEnvForRevit(model.FilePath);
                env.OnlyForSettings = true;

                var export_file_with_params = ExportNightEnvVariable.Serialize(env);

                launchArgs.EnvVariables = new()
                {
                    new()
                    {
                        Key = "BELDELIN_EXPORT_FILE",
                        Value = export_file_with_params
                    }
                };
                break;

            default:
                // The ACAD_TYPE description decides the command line. Exactly "/product PLNT3D"
                // puts projectpath=<path> first, followed by the split tokens "/product" and
                // "PLNT3D", and leaves out the model path. Any other description goes after the
                // model path, split on spaces, and no description leaves just the model path.
                var file_descrip = exportParams.file_descrip?.GetDesc("ACAD_TYPE");
                var plant3d_params = file_descrip == "/product PLNT3D";

                var plant3d_projectpath = "projectpath=" + exportParams.file_descrip?.GetDesc("PLAN3D_PROJECT_PATH");

                if (file_descrip != null)
                {
                    if (plant3d_params)
                    {
                        launchArgs.Args.Add(plant3d_projectpath);
                        launchArgs.Args.AddRange(file_descrip.Split(' '));
                    }
                    else
                    {
                        launchArgs.Args.Add(model_path);
                        launchArgs.Args.AddRange(file_descrip.Split(' '));
                    }
                }
                else
                {
                    launchArgs.Args.Add(model_path);
                }

                break;
        }

        return launchArgs;
    }

    public static async Task<AppCadMirrorClient?> LaunchCad(
        Model model,
        ExportParams exportParams,
        bool forceGuiForSettings,
        CancellationToken token = default,
        TimeSpan timeoutLoadingCad = default)
    {
        Log.Write($@"{nameof(LaunchCad)} with model path: {model.FilePath}, name: {model.ModelName}, cadFullId: {model.CadFullId}");

        var launchArgs = CreateLaunchCadArgs(model, exportParams, forceGuiForSettings, timeoutLoadingCad);

        var context = new Context(nameof(LaunchCad));

        var appMaster = ServiceClient.Singleton.appMaster;
        var client = DorviLin.RPC.GetClient<ISharedService>();

        // A non-default result code means the launch failed. Otherwise launchArg.val carries the
        // peer id of the started CAD, which is negative when none was found.
        var (launchResult, launchArg) = await client.LaunchCad(appMaster.appShare, appMaster.appShare, context, null, launchArgs);

        if (launchResult != default)
        {
            Log.Write($@"rpcRequestLaunchCadNew Error: failed to start {model.CadFullId} with {model.FilePath}");
            return null;
        }

        var cadPeerId = launchArg.val;

        if (cadPeerId < 0)
        {
            Log.Write($@"rpcRequestLaunchCadNew Error: couldn't find open {model.CadFullId} with {model.FilePath}");
            return null;
        }

        // The token is checked only once, after the launch has returned. Cancellation therefore
        // asks the new CAD process to close, with a 10-second timeout, rather than stopping the
        // launch itself.
        if (token.IsCancellationRequested)
        {
            await client.RequestCloseApp(
                appMaster.appShare,
                appMaster.appShare,
                new(nameof(LaunchCad)),
                new()
                {
                    PeerId = cadPeerId,
                    TimeoutInSeconds = 10
                });

            Log.Write($@"rpcRequestLaunchCadNew Error: Launch of Cad cancelled");

            return null;
        }

        Log.Write($@"{nameof(LaunchCad)} succeed");

        // Waits two seconds, without the token, before reading the application record. When GetApp
        // returns anything that is not an AppCadMirrorClient, the cast yields null and that null
        // is returned.
        await Task.Delay(TimeSpan.FromSeconds(2));

        var cadAppData = ServiceClient.Singleton.GetApp(cadPeerId) as AppCadMirrorClient;

        Log.Write($@"Cad launched with documentActive: {cadAppData?.documentActive}, model: {cadAppData?.ModelName}, custom_id: {cadAppData?.config?.custom_id}");

        return cadAppData;
    }
}
