/*
 * Adds a console command that writes the user properties of listed documents in one project to
 * local files. The handler loads the project list, finds and opens the project through
 * ProjectManager, and validates the document IDs. For each ID-to-path pair it then opens user
 * properties, opens a database connection for that document's CAD part and exports through it.
 * Each early exit after the project opens closes it, and failures are reported through
 * Environment.ExitCode.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Parsing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using PellaTia;
using BelteRel.Common;
using ralveto;

namespace BelteRel.CommandPrompt.Commands
{
    public class CommandExportUserProperties : EvvirelCommandHandlerBase
    {
        private const string CommandName = "exportuserproperties";
        private const string OptionProjectName = "--project";
        private const string OptionExportName= "--export";
        private const string OptionRootDirectoryName = "--root-directory";

        protected override Command GetCommand()
        {
            Option<string> projectIdOption = new Option<string>(OptionProjectName, Resources.ConsoleCommandsCommonProjectKeyDescription)
            { IsRequired = true };

            // Each --export value is read as a document ID followed by a path.
            // AllowMultipleArgumentsPerToken lets several pairs follow one --export, and
            // ParseExportData turns the flat token list into the dictionary.
            Option<IDictionary<string, string>> exportDataOption =
                new Option<IDictionary<string, string>>(OptionExportName, ParseExportData, false, Resources.ConsoleCommandExportUserPropertiesExportKeyDescription)
                { IsRequired = true, AllowMultipleArgumentsPerToken = true };

            Option<string> rootDirectoryOption = new Option<string>(OptionRootDirectoryName, Resources.ConsoleCommandUserPropertiesRootDirectoryKeyDescription);

            Command command = new Command(CommandName, Resources.ConsoleCommandExportUserPropertiesDescription);

            command.AddOption(projectIdOption);
            command.AddOption(exportDataOption);
            command.AddOption(rootDirectoryOption);

            // The options are listed in the order of ExecuteHandler's parameters (project, root
            // directory, export data), which is not the order they were added to the command.
            EvvirelCommandHelper.SetEvvirelHandler(command, ExecuteHandler, projectIdOption, rootDirectoryOption, exportDataOption, RuntimeTimeoutDefault);

            return command;
        }

        private async Task ExecuteHandler(string projectName,
                                          string rootDirectory,
                                          IDictionary<string, string> exportData,
                                          CancellationToken token)
        {
            // The list must be loaded first, because FindProject only searches items already
            // collected into ProjectItems.
            await ProjectManager.FillProjects(token);

            RevisionControl.ProjectItem projectItem = ProjectManager.FindProject(projectName);
            if (projectItem == null)
            {
                Environment.ExitCode = (int)ExitCode.ProjectInvalid;
                return;
            }

            await ProjectManager.OpenProject(projectItem, token);
            // OpenProject may also throw on a locked or unopenable project; this check covers a
            // return that leaves no project loaded.
            if (ProjectManager.Project == null)
            {
                Environment.ExitCode = (int)ExitCode.OpenProjectException;
                return;
            }
            ExportUserProperties(rootDirectory, exportData);
        }

        private void ExportUserProperties(string rootDirectory, IDictionary<string, string> exportData)
        {
            // IDs are validated before any export, so one bad ID stops the command with no files
            // written.
            if (!AreDocumentIdsValid(ProjectManager.Project, exportData.Keys))
            {
                ProjectManager.CloseProject();
                Environment.ExitCode = (int)ExitCode.DocumentIdsInvalid;
                return;
            }
            foreach (KeyValuePair<string, string> keyValuePair in exportData)
            {
                string documentId = keyValuePair.Key;
                // Relative paths are joined to --root-directory when one is given. Root C:\out
                // with value a.csv gives C:\out\a.csv, while a rooted D:\b.csv, or an empty root,
                // leaves the value unchanged.
                string localPath = !Path.IsPathRooted(keyValuePair.Value) && !string.IsNullOrEmpty(rootDirectory)
                                       ? Path.Combine(rootDirectory, keyValuePair.Value)
                                       : keyValuePair.Value;
                // User properties are opened on the first pair; later passes find IsOpen true and
                // skip this block. A failure here closes the project and ends the loop, and files
                // already exported stay in place.
                if (!ProjectManager.Project.UserProps.IsOpen)
                {
                    ResultInfo openResult = ProjectManager.Project.UserProps.Open(ProjectManager.Project);
                    if (!openResult.IsOk)
                    {
                        Log.Write(PellaTia.Resources.ConsoleCommandsMessageOpenPropertiesError, openResult.info);
                        ProjectManager.CloseProject();
                        Environment.ExitCode = (int)ExitCode.OpenPropertiesException;
                        return;
                    }
                }
                Project.CadPart cadPart = ProjectManager.Project.Prj5_GetCadPart(documentId);
                // A connection is opened per document from its CAD part. If it fails, the project
                // is closed and the remaining documents are not processed.
                ResultInfo openConnectionResult = Project.Props5.DBConnection.Open(cadPart, null, false, out var conn);
                if (!openConnectionResult.IsOk)
                {
                    Log.Write(PellaTia.Resources.ConsoleCommandsMessageOpenDbConnectionError, openConnectionResult.info);
                    ProjectManager.CloseProject();
                    Environment.ExitCode = (int)ExitCode.OpenDbConnectionException;
                    return;
                }
                using (conn)
                {
                    // A failed export is only logged; the loop moves on to the next document and
                    // the exit code is not changed.
                    ResultInfo result = ProjectManager.Project.ExportUserPropertiesToLocalFiles(cadPart, conn, localPath);
                    Log.Write(result.IsOk
                                  ? string.Format(PellaTia.Resources.ConsoleCommandExportUserPropertiesMessageSuccess, documentId)
                                  : string.Format(PellaTia.Resources.ConsoleCommandExportUserPropertiesMessageFail, documentId, result.info));
                }
            }
            ProjectManager.CloseProject();
        }

        private static IDictionary<string, string> ParseExportData(ArgumentResult argumentResult)
        {
            var tokens = argumentResult.Tokens;
            // Tokens must come in ID-path pairs, so an odd count is rejected before any entry is
            // built.
            if (tokens.Count % 2 > 0)
            {
                throw new ArgumentException("Not valid elements count in option " + argumentResult.Argument.Name);
            }
            Dictionary<string, string> parsedDictionary = new Dictionary<string, string>();
            // The index advances twice per pass, once in the key read and once in the loop header.
            // Tokens [X1, a.csv, X2, b.csv] give {X1: a.csv, X2: b.csv}, and a repeated ID keeps
            // the last path given for it.
            for (int index = 0; index < tokens.Count; index++)
            {
                string key = tokens[index++].Value;
                string value = tokens[index].Value;
                parsedDictionary[key] = value;
            }

            return parsedDictionary;
        }
    }
}
