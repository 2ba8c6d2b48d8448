/*
 * Registers the 'projects' command, which loads the project list and prints it as a table. An
 * empty list is logged and sets exit code 7. Otherwise, cloud projects that are suspended or
 * archived are dropped, and the rest are sorted by title and printed with numbers starting at 1.
 */
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PellaTia;
using amazon.lib;

namespace BelteRel.CommandPrompt.Commands;

/// <summary>
/// Command hadler for 'projects' command.
/// </summary>
public class CommandProjects : EvvirelCommandHandlerBase
{
    private const string CommandName = "projects";

    protected override Command GetCommand()
    {
        var description = Resources.ConsoleCommandProjectsDescription;
        var command = new Command(CommandName, description);

        command.SetEvvirelHandler(
            ExecuteHandler,
            RuntimeTimeoutDefault);

        return command;
    }

    private async Task ExecuteHandler(CancellationToken token)
    {
        await ProjectManager.FillProjects(token);
        if (!ProjectManager.ProjectItems.Any())
        {
            Log.Write(Resources.ConsoleCommandProjectsMessageNotFound);
            Environment.ExitCode = 7;
            return;
        }

        PrintProjectsList();
    }

    private void PrintProjectsList()
    {
        var projectItems = ProjectManager.ProjectItems;
            
        // Walking backwards keeps indexes valid while RemoveAt shifts later items. On an empty
        // list, --i yields -1 at once and the loop body never runs.
        for (var i = projectItems.Count; --i > -1; )
        {
            var projectItem = projectItems[i];
            if (projectItem.IsCloud && (projectItem.CloudSuspended || projectItem.CloudArchived))
                projectItems.RemoveAt(i);
        }
            
        // Columns are left-aligned and padded to 5, 8, 60 and 50 characters; each row below uses
        // the same format.
        Console.Write("{0, -5}{1, -8}{2, -60}{3, -50}\n", "N", "Id", Resources.ConsoleCommandProjectsTableHeadTitle, Resources.ConsoleCommandProjectsTableHeadFolder);
        // Ordinal comparison sorts by character code, so 'Zeta' (Z = 90) comes before 'alpha' (a =
        // 97).
        projectItems.Sort((a, b) => string.CompareOrdinal(a.Title, b.Title));
        var n = 1;
        foreach (var pi in projectItems)
        {
            Console.Write("{0, -5}{1, -8}{2, -60}{3, -50}\n", n++, pi.Reference.BucketName, "'" + pi.Title + "'", pi.Reference.FolderName);
        }
    }
}
