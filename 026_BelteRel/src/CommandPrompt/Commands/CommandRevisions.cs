/*
 * Registers the 'revisions' command, which opens a named project and, for non-local projects,
 * prints revision by revision what changed. ShowChangesInRevisions builds the ordered revision
 * list and passes each revision with its predecessor to ShowChangesInRevision. That method queries
 * the project database inside try_transaction_rollback for content rows, documents and document
 * parts tied to the revision id. It formats their paths through PathLocationItems. Finish closes
 * the project at the end and turns a failed result into exit code 10.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Binding;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PellaTia;
using amazon.lib;
using SQLite;
using ralveto.db;
using vim;

namespace BelteRel.CommandPrompt.Commands;

/// <summary>
/// Command hadler for 'revisions' command.
/// </summary>
public class CommandRevisions : EvvirelCommandHandlerBase
{
    private const string CommandName = "revisions";
    private const string OptionProjectName = "--project";

    protected override Command GetCommand()
    {
        var command = new Command(CommandName, Resources.ConsoleCommandRevisionsDescription);
        var projNameOption = new Option<string>(
            OptionProjectName,
            Resources.ConsoleCommandsCommonProjectKeyDescription) { IsRequired = true };

        command.AddOption(projNameOption);

        command.SetEvvirelHandler(
            ExecuteHandler,
            projNameOption,
            RuntimeTimeoutDefault);

        return command;
    }

    private async Task ExecuteHandler(string projectName, CancellationToken token)
    {
        await ProjectManager.FillProjects(token);

        var projectItem = ProjectManager.FindProject(projectName);
        // Exit code 7 marks an unknown project and 9 a failed open; neither throws.
        if (projectItem is null)
        {
            Environment.ExitCode = 7;
            return;
        }

        await ProjectManager.OpenProject(projectItem, token);
        if (ProjectManager.Project is null)
        {
            Environment.ExitCode = 9;
            return;
        }

        ShowChangesInRevisions();
    }

    private void ShowChangesInRevisions()
    {
        // Local projects are not listed. The message is logged and Finish still closes the project
        // with an OK result.
        var returnCode = ResultInfo.Ok;
        
        if (ProjectManager.Project.IsLocal)
        {
            Log.Write(Resources.ConsoleCommandRevisionsMessageProjectLocal, ProjectManager.Project.Title);
            Finish(returnCode);
            return;
        }
        
        // The current revision is appended to the stored list so it is reported too. All revisions
        // are then ordered by number and, for equal numbers, by the integer value of branch_type;
        // for example, numbers 3 and 5 give 3 - 5 = -2, so 3 comes first.
        var revisions = ProjectManager.Project.Prj4_GetListRevisions();
        revisions.Add(ProjectManager.Project.currentProjectRev);
        revisions.Sort((a, b) =>
        {
            var ret = a.number - b.number;
            if (ret == 0)
                ret = (int)a.branch_type - (int)b.branch_type;
            return ret;
        });
        
        Log.Write(Resources.ConsoleCommandRevisionsMessageProjectRevisionsCount, ProjectManager.Project.Title, revisions.Count);
        
        // prevRev starts null, so the first revision is reported against nothing and each later
        // one against its predecessor. The loop stops at the first non-OK result, which Finish
        // then reports.
        ProjectRev prevRev = null;
        foreach (var rev in revisions)
        {
            returnCode = ShowChangesInRevision(prevRev, rev);
            if (!returnCode.IsOk) break;
            prevRev = rev;
        }
        Finish(returnCode);
    }
    
    /// <summary>
    /// Prints one revision's header at once. It then collects the revision's content, document and
    /// part changes inside a database transaction and prints them only if any line was added.
    /// Returns the transaction's result.
    /// </summary>
    private ResultInfo ShowChangesInRevision(ProjectRev prev, ProjectRev rev)
    {
        var builderRev = new StringBuilder();
        
        builderRev.AppendFormat(
            Resources.ConsoleCommandRevisionsMessageChanges, 
            rev.number, 
            rev.branch_type, 
            rev.author, 
            rev.created, 
            rev.project_version, 
            rev.description);
        builderRev.AppendLine();

        // For branch revisions, the title and home-viewpoint lines depend on project parameters
        // read as booleans, not on prev. For other revisions, the home viewpoint is reported when
        // its uuid differs ordinally from prev's, and never for the first revision.
        if (rev.branch_type == ProjectBranchType.Branch)
        {
            if (ProjectManager.Project.ParamAsBool(ProjectParamType.Title))
                builderRev.Append('\t').
                    AppendLine(Resources.ConsoleCommandRevisionsMessageChangesProjectTitle);

            if (ProjectManager.Project.ParamAsBool(ProjectParamType.HomeViewPointUuid))
                builderRev.Append('\t').
                    AppendLine(Resources.ConsoleCommandRevisionsMessageChangesHomeViewPoint);
        }
        else
        {
            if (prev != null && !string.Equals(prev.home_viewpoint_uuid, rev.home_viewpoint_uuid))
                builderRev.AppendLine(Resources.ConsoleCommandRevisionsMessageChangesHomeViewPoint);
        }
        
        Console.Write(builderRev);
        // The builder is cleared and reused for the second block, so its length afterwards shows
        // whether any change line was appended.
        builderRev.Clear();

        // Content lines say 'changed' when a previous revision exists and 'added' for the first
        // one.
        var added = prev != null ?
            Resources.ConsoleCommandRevisionsMessageChanged :
            Resources.ConsoleCommandRevisionsMessageAdded;
        
        
        var result = ProjectManager.Project.try_transaction_rollback(dbc =>
        {
            // Each of the six content types gets its own query for a row of this revision. Only
            // the row's existence matters, not its data.
            var content = dbc.Table<Content>().FirstOrDefault(
                row => row.project_revision_id == rev.id && row.content_type == ContentType.ViewerScene);
            if (content != null)
            {
                builderRev.Append("\n\t").AppendFormat(Resources.ConsoleCommandRevisionsMessageChangesViewerScene, added);
            }
            content = dbc.Table<Content>().FirstOrDefault(
                row => row.project_revision_id == rev.id && row.content_type == ContentType.Description);
            if (content != null)
            {
                builderRev.Append("\n\t").AppendFormat(Resources.ConsoleCommandRevisionsMessageChangesSceneDescription, added);
            }
            content = dbc.Table<Content>().FirstOrDefault(
                row => row.project_revision_id == rev.id && row.content_type == ContentType.EditorSettings);
            if (content != null)
            {
                builderRev.Append("\n\t").AppendFormat(Resources.ConsoleCommandRevisionsMessageChangesEditorSettings, added);
            }
            content = dbc.Table<Content>().FirstOrDefault(
                row => row.project_revision_id == rev.id && row.content_type == ContentType.Sky);
            if (content != null)
            {
                builderRev.Append("\n\t").AppendFormat(Resources.ConsoleCommandRevisionsMessageChangesSky, added);
            }
            content = dbc.Table<Content>().FirstOrDefault(
                row => row.project_revision_id == rev.id && row.content_type == ContentType.Watermark);
            if (content != null)
            {
                builderRev.Append("\n\t").AppendFormat(Resources.ConsoleCommandRevisionsMessageChangesWatermark, added);
            }
            content = dbc.Table<Content>().FirstOrDefault(
                row => row.project_revision_id == rev.id && row.content_type == ContentType.Thumb);
            if (content != null)
            {
                builderRev.Append("\n\t").AppendFormat(Resources.ConsoleCommandRevisionsMessageChangesThumb, added);
            }

            // These sets hold the document and part ids already reported for this revision, so
            // each id gets at most one line. Because the passes below run in a fixed order, a
            // removed-path line takes precedence over created and changed lines for the same id,
            // and a created line takes precedence over a changed one.
            var documents = new HashSet<int>();
            var documentParts = new HashSet<int>();

            if (prev != null)
            {
                // Runs only with a previous revision. Path rows with loc_id 0 in this revision are
                // reported with the removed-path message and prev's path, provided the document
                // had a path in prev.
                foreach (var docContent in dbc.Table<DocumentContent>().Where(
                             row => row.project_revision_id == rev.id &&
                                    row.type == DocumentContentType.path &&
                                    row.loc_id == 0
                         ))
                {
                    if (!documents.Contains(docContent.document_id))
                    {
                        documents.Add(docContent.document_id);
                        var document = dbc.Table<Document>().FirstOrDefault(row => row.id == docContent.document_id);
                        if (document != null)
                        {
                            var docPrevRevResp = ProjectManager.Project.queryDocumentExistPath(docContent.document_id, prev);
                            if (docPrevRevResp != null)
                            {
                                builderRev.Append("\n\t").AppendFormat(
                                    Resources.ConsoleCommandRevisionsMessageChangesRemovedPath,
                                    document.type,
                                    PathLocationItems(docPrevRevResp.location)
                                );
                            }
                        }
                    }
                }
                
                // Parts follow the same test. The parent document's path is taken from this
                // revision or, if it has none there, from prev, so the line can still show it.
                foreach (var docPartContent in dbc.Table<DocumentPartContent>().Where(
                             row => row.project_revision_id == rev.id &&
                                    row.type == DocumentContentType.path &&
                                    row.loc_id == 0
                         ))
                {
                    if (!documentParts.Contains(docPartContent.document_part_id))
                    {
                        documentParts.Add(docPartContent.document_part_id);
                        var documentPart =
                            dbc.Table<DocumentPart>().FirstOrDefault(row => row.id == docPartContent.document_part_id);
                        if (documentPart != null)
                        {
                            var docPartPrevRevResp = ProjectManager.Project.queryDocumentPartExistPath(docPartContent.document_part_id, prev);
                            var docRevResp = ProjectManager.Project.queryDocumentExistPath(documentPart.document_id, rev)
                                             ?? ProjectManager.Project.queryDocumentExistPath(documentPart.document_id, prev);
                            // Both paths must resolve; otherwise the part is marked as seen but
                            // nothing is printed for it.
                            if (docPartPrevRevResp != null && docRevResp != null)
                            {
                                builderRev.Append("\n\t").AppendFormat(
                                    Resources.ConsoleCommandRevisionsMessageChangesRemovedCadPath,
                                    documentPart.type,
                                    PathLocationItems(docPartPrevRevResp.location),
                                    PathLocationItems(docRevResp.location));
                            }
                        }
                    }
                }
            }
            
            // Documents created in this revision and not already seen are reported with their path
            // in this revision.
            foreach (var document in dbc.Table<Document>().Where(row => row.created_project_revision_id == rev.id))
            {
                if (!documents.Contains(document.id))
                {
                    documents.Add(document.id);
                    var docRevResp = ProjectManager.Project.queryDocumentExistPath(document.id, rev);
                    if (docRevResp != null)
                    {
                        builderRev.Append("\n\t").AppendFormat(Resources.ConsoleCommandRevisionsMessageChangesAddedCadPath,
                            document.type,
                            PathLocationItems(docRevResp.location)
                        );
                    }
                }
            }

            // Parts created here need both their own path and their document's path in this
            // revision.
            foreach (var documentPart in dbc.Table<DocumentPart>().Where(row => row.created_project_revision_id == rev.id))
            {
                if (!documentParts.Contains(documentPart.id))
                {
                    documentParts.Add(documentPart.id);
                    var docPartRevResp = ProjectManager.Project.queryDocumentPartExistPath(documentPart.id, rev);
                    var docRevResp = ProjectManager.Project.queryDocumentExistPath(documentPart.document_id, rev);
                    if (docPartRevResp != null && docRevResp != null)
                    {
                        builderRev.Append("\n\t").AppendFormat(
                            Resources.ConsoleCommandRevisionsMessageChangesAddedPath,
                            documentPart.type,
                            PathLocationItems(docPartRevResp.location),
                            PathLocationItems(docRevResp.location));
                    }
                }
            }
            
            // Any remaining content row for this revision marks its document as changed, once per
            // document, with the current path.
            foreach (var docContent in dbc.Table<DocumentContent>().Where(row => row.project_revision_id == rev.id))
            {
                if (!documents.Contains(docContent.document_id))
                {
                    documents.Add(docContent.document_id);
                    var document = dbc.Table<Document>().FirstOrDefault(row => row.id == docContent.document_id);
                    if (document != null)
                    {
                        var docRevResp = ProjectManager.Project.queryDocumentExistPath(docContent.document_id, rev);
                        if (docRevResp != null) 
                        {
                            builderRev.Append("\n\t").AppendFormat(
                                Resources.ConsoleCommandRevisionsMessageChangesChangedCadPath,
                                document.type,
                                PathLocationItems(docRevResp.location)
                            );
                        }
                    }
                }
            }
            
            // A changed part prints prev's part path beside the current document path, and both
            // must resolve.
            foreach (var docPartContent in dbc.Table<DocumentPartContent>().Where(row => row.project_revision_id == rev.id))
            {
                if (!documentParts.Contains(docPartContent.document_part_id))
                {
                    documentParts.Add(docPartContent.document_part_id);
                    var documentPart =
                        dbc.Table<DocumentPart>().FirstOrDefault(row => row.id == docPartContent.document_part_id);
                    if (documentPart != null)
                    {
                        var docPartPrevRevResp = ProjectManager.Project.queryDocumentPartExistPath(docPartContent.document_part_id, prev);
                        var docRevResp = ProjectManager.Project.queryDocumentExistPath(documentPart.document_id, rev);
                        if (docPartPrevRevResp != null && docRevResp != null)
                        {
                            builderRev.Append("\n\t").AppendFormat(
                                Resources.ConsoleCommandRevisionsMessageChangesChangedPath,
                                documentPart.type,
                                PathLocationItems(docPartPrevRevResp.location),
                                PathLocationItems(docRevResp.location));
                        }
                    }
                }
            }
            
            return ResultInfo.Ok;
        });

        // With nothing collected, only the header was printed and no blank line follows it.
        if (builderRev.Length == 0)
            return result;

        Console.Write(builderRev);
        Console.WriteLine();
        return result;
    }

    private static string PathLocationItems(byte[] location)
    {
        // Returns null for a missing location, or when deserializing or JSON conversion throws.
        // The exception is logged rather than propagated, so one unreadable path does not abort
        // the revision.
        if (location == null)
            return null;

        string json;
        try
        {
            var loc = PathLocation.Deserialize(location);
            // Only the items list of the deserialized location is serialized, via LitJson.
            json = LitJson.JsonMapper.ToJson(loc.items);
        }
        catch (Exception ex)
        {
            Log.Write(ex.ToString());
            return null;
        }

        return json;
    }

    private void Finish(ResultInfo result)
    {
        // A failed result is logged and sets exit code 10; the project is closed either way.
        if (!result.IsOk)
        {
            Log.Write(result.ToString());
            Log.Write(Resources.ConsoleCommandRevisionsMessageError, result.ToString());
            Environment.ExitCode = 10;
        }
        
        ProjectManager.CloseProject();
    }
}
