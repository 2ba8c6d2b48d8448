/*
 * Registers the 'issues' command, which opens a named project and exports it to an Excel file
 * given by --out-file. ExecuteHandler fills the project list, then finds and opens the project,
 * and throws if either step fails. ExportIssues syncs first for non-local projects. ExportSyncList
 * then runs an export task followed by an Excel export through the viewer app master. Export
 * results are passed to FinishExport, which closes the project and throws ConsoleCommandException
 * for a non-OK result.
 */
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using static amazon.lib.RevisionControl;
using PellaTia;
using vim;
using vim.AppOp;
using BelteRel.Common;
using DorviLin;

namespace BelteRel.CommandPrompt.Commands;

/// <summary>
/// Command hadler for 'issues' command.
/// </summary>
public class CommandIssues : EvvirelCommandHandlerBase
{
    private const string CommandName = "issues";
    private const string OptionProjectName = "--project";
    private const string OptionOutFileName = "--out-file";

    protected override Command GetCommand()
    {
        // Both options are required, so System.CommandLine rejects the command line before the
        // handler runs if either is missing.
        var projNameOption = new Option<string>(
            OptionProjectName,
            Resources.ConsoleCommandsCommonProjectKeyDescription) { IsRequired = true };
        var outFileNameOption = new Option<string>(
            OptionOutFileName,
            Resources.ConsoleCommandIssuesOutFileKeyDescription) { IsRequired = true };
        var command = new Command(CommandName, Resources.ConsoleCommandIssuesDescription)
        {
            projNameOption, 
            outFileNameOption
        };

        // The options are listed in the same order as ExecuteHandler's string parameters.
        command.SetEvvirelHandler(
            ExecuteHandler,
            projNameOption,
            outFileNameOption,
            RuntimeTimeoutDefault);

        return command;
    }

    private async Task ExecuteHandler(string projectName, string outFileName, CancellationToken token)
    {
        // The project list must be filled before FindProject can match the name. An unknown name
        // or a failed open throws here rather than setting an exit code.
        await ProjectManager.FillProjects(token);

        var projectItem = ProjectManager.FindProject(projectName);
        if (projectItem is null)
            throw new ProjectNotFoundException(projectName);

        await ProjectManager.OpenProject(projectItem, token);
        if (ProjectManager.Project is null)
            throw new ProjectOpenException(projectName);

        await ExportIssues(outFileName);
    }

    private async Task ExportIssues(string outFileName)
    {
        // Local projects skip the sync. Other projects export only if the sync result is OK;
        // otherwise the failed result goes to FinishExport, which closes the project and throws.
        if (ProjectManager.Project.IsLocal)
        {
            await ExportSyncList(outFileName);
            return;
        }

        var syncResult = await Marker.api.SyncListAsync(default(Context), true, false);
        if (syncResult.IsOk)
        {
            await ExportSyncList(outFileName);
            return;
        }

        FinishExport(syncResult);
    }

    private async Task ExportSyncList(string outFileName)
    {
        // One context is shared by the export task and the Excel export that follows it.
        var context = ResourceGuard.App.NewContext("ExecExport");
        var exportResult = await Marker.api.NewTaskExportFile()
            .DoAsync(context);
        // Item1 of the returned tuple carries the task's result. A non-OK result leaves through
        // FinishExport, which throws for it.
        if (!exportResult.Item1.IsOk)
        {
            FinishExport(exportResult.Item1);
            return;
        }
        
        if (ServiceClient.Singleton.appMaster is not AppViewerMaster appMaster)
            throw new NullReferenceException("Object reference not set to an instance of an object.");

        // Writes to outFileName using the open project's reference and title. The Excel result, OK
        // or not, goes to FinishExport.
        var excelResult = await appMaster.ExportToExcelAsync(
            context,
            null,
            Marker.api.CurrentProjectReference(),
            ProjectManager.Project.Title,
            null,
            outFileName);

        FinishExport(excelResult);
    }

    private void FinishExport(ResultInfo result)
    {
        // The finally block closes the project on both paths. An OK result returns silently; any
        // other result is logged twice (raw, then inside the localized message) and raised as
        // ConsoleCommandException.
        try
        {
            if (result.IsOk) return;
        
            Log.Write(result.ToString());
            var infoMessage = string.Format(Resources.ConsoleCommandIssuesMessageExportError,
                result.ToString());
            Log.Write(infoMessage);
            throw new ConsoleCommandException(infoMessage);
        }
        finally
        {
            ProjectManager.CloseProject();
        }
    }
}
