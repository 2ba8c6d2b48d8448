/*
 * Adds a console command that loads user properties from local files into documents of one
 * project. It follows the export command's path: load the project list, find and open the project,
 * and validate the document IDs. For each ID-to-path pair it then ensures user properties are
 * open, opens a database connection for the document's CAD part and imports the file through it.
 * Per-file results and three counters go to the log, and project-level failures close the project
 * and set Environment.ExitCode.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Parsing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using PellaTia;
using BelteRel.Common;
using ralveto;

namespace BelteRel.CommandPrompt.Commands
{
    public class CommandImportUserProperties : EvvirelCommandHandlerBase
    {
        private const string CommandName = "importuserproperties";
        private const string OptionProjectName = "--project";
        private const string OptionImportName= "--import";
        private const string OptionReplaceWithImportName = "--replace-with-import";
        private const string OptionRootDirectoryName = "--root-directory";

        protected override Command GetCommand()
        {
            Option<string> projectIdOption = new Option<string>(OptionProjectName, Resources.ConsoleCommandsCommonProjectKeyDescription)
            { IsRequired = true };

            // Values come in document-ID and file-path pairs, several per --import token, and
            // ParseImportData folds them into a dictionary.
            Option<IDictionary<string, string>> importDataOption =
                new Option<IDictionary<string, string>>(OptionImportName,ParseImportData, false, Resources.ConsoleCommandImportUserPropertiesImportKeyDescription)
                { IsRequired = true, AllowMultipleArgumentsPerToken = true };

            // The default factory makes the flag false when absent; the value is passed unchanged
            // to ImportUserPropertiesFromLocalFiles.
            Option<bool> replaceWithImportedOption = new Option<bool>(OptionReplaceWithImportName, () => false, Resources.ConsoleCommandImportUserPropertiesReplaceWithImportedKeyDescription);

            Option<string> rootDirectoryOption = new Option<string>(OptionRootDirectoryName, Resources.ConsoleCommandImportUserPropertiesRootDirectoryKeyDescription);

            Command command = new Command(CommandName, Resources.ConsoleCommandImportUserPropertiesDescription);

            command.AddOption(projectIdOption);
            command.AddOption(importDataOption);
            command.AddOption(rootDirectoryOption);
            command.AddOption(replaceWithImportedOption);

            // Options are listed in ExecuteHandler's parameter order (project, root directory,
            // replace flag, import data), which differs from the AddOption order above.
            EvvirelCommandHelper.SetEvvirelHandler(command, ExecuteHandler, projectIdOption, rootDirectoryOption, replaceWithImportedOption, importDataOption, RuntimeTimeoutDefault);

            return command;
        }

        private async Task ExecuteHandler(string projectName,
                                          string rootDirectory,
                                          bool replaceWithImported,
                                          IDictionary<string, string> importData ,
                                          CancellationToken token)
        {
            await ProjectManager.FillProjects(token);

            RevisionControl.ProjectItem projectItem = ProjectManager.FindProject(projectName);
            if (projectItem == null)
            {
                Environment.ExitCode = (int)ExitCode.ProjectInvalid;
                return;
            }

            await ProjectManager.OpenProject(projectItem, token);
            if (ProjectManager.Project == null)
            {
                Environment.ExitCode = (int)ExitCode.OpenProjectException;
                return;
            }
            ImportUserProperties(rootDirectory, replaceWithImported,importData);
        }

        private void ImportUserProperties(string rootDirectory, bool replaceWithImported, IDictionary<string, string> importData)
        {
            // All IDs are checked before any file is read, so a single invalid ID imports nothing.
            if (!AreDocumentIdsValid(ProjectManager.Project, importData.Keys))
            {
                ProjectManager.CloseProject();
                Environment.ExitCode = (int)ExitCode.DocumentIdsInvalid;
                return;
            }
            foreach (KeyValuePair<string, string> keyValuePair in importData)
            {
                string documentId = keyValuePair.Key;
                // A relative path is resolved against --root-directory when one is given. Root
                // C:\in with value p.csv gives C:\in\p.csv; a rooted path, or no root, is used as
                // given.
                string localPath = !Path.IsPathRooted(keyValuePair.Value) && !string.IsNullOrEmpty(rootDirectory)
                                       ? Path.Combine(rootDirectory, keyValuePair.Value)
                                       : keyValuePair.Value;
                // Opened only on the first pair; afterwards IsOpen is true. A failure here closes
                // the project and abandons the remaining pairs, while earlier imports remain
                // applied.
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
                // The CAD part lookup is passed straight into the connection call. A failed
                // connection closes the project and stops the loop.
                ResultInfo openConnectionResult = Project.Props5.DBConnection.Open(ProjectManager.Project.Prj5_GetCadPart(documentId), null, false, out Project.Props5.DBConnection conn);
                if (!openConnectionResult.IsOk)
                {
                    Log.Write(PellaTia.Resources.ConsoleCommandsMessageOpenDbConnectionError, openConnectionResult.info);
                    ProjectManager.CloseProject();
                    Environment.ExitCode = (int)ExitCode.OpenDbConnectionException;
                    return;
                }
                using (conn)
                {
                    ResultInfo importResult =
                        ProjectManager.Project.ImportUserPropertiesFromLocalFiles(localPath, conn, replaceWithImported, out int missed, out int notImported, out int imported);
                    // Both messages name the local file path, not the document ID.
                    Log.Write(importResult.IsOk
                                  ? string.Format(PellaTia.Resources.ConsoleCommandImportUserPropertiesMessageSuccess, localPath)
                                  : string.Format(PellaTia.Resources.ConsoleCommandImportUserPropertiesMessageFail, localPath, importResult.info));
                    var message = new StringBuilder();
                    // Builds three tab-indented lines joined by '\n'. Counts 2, 1 and 10 each fill
                    // one resource format, for the missed, not-imported and imported lines in that
                    // order.
                    message.Append('\t').AppendFormat(PellaTia.Resources.ConsoleCommandImportUserPropertiesMissed, missed)
                        .Append('\n').Append('\t').AppendFormat(PellaTia.Resources.ConsoleCommandImportUserPropertiesNotImported, notImported)
                        .Append('\n').Append('\t').AppendFormat(PellaTia.Resources.ConsoleCommandImportUserPropertiesImported, imported);
                    Log.Write(message.ToString());
                }
            }
            // Reached only after every pair is processed; the early returns close the project
            // themselves.
            ProjectManager.CloseProject();
        }

        private static IDictionary<string, string> ParseImportData(ArgumentResult argumentResult)
        {
            var tokens = argumentResult.Tokens;
            // An odd token count would leave an ID with no path, so it is rejected.
            if (tokens.Count % 2 > 0)
            {
                throw new ArgumentException("Not valid elements count in option " + argumentResult.Argument.Name);
            }
            Dictionary<string, string> parsedDictionary = new Dictionary<string, string>();
            // The key read post-increments index and the header increments it again, stepping two
            // tokens per pass. [D1, x.csv, D2, y.csv] gives {D1: x.csv, D2: y.csv}, and a
            // duplicate ID keeps the last path.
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
