/*
 * Registers the 'localtocloud' command, which opens a named project and copies its cloud-flagged
 * files into the project directory for a folder name that adds '_cloud'. ExecuteHandler fills the
 * project list and opens the project; when either step fails, it sets an exit code instead of
 * throwing. SyncLocalToCloud runs Sync inside the project's database transaction. Sync walks the
 * CloudContent rows and hands each eligible file to CopyLocalToCloud, which picks LZMA2, deflate
 * or a plain copy from the row's cloud_flags. One buffer is reused by all plain copies.
 */
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using PellaTia;
using SQLite;
using ralveto;
using ralveto.db;
using vim;
using Utils = ralveto.Utils;

namespace BelteRel.CommandPrompt.Commands;

/// <summary>
/// Command hadler for 'localtocloud' command.
/// </summary>
public class CommandLocalToCloud : EvvirelCommandHandlerBase
{
    private const string CommandName = "localtocloud";
    private const string OptionProjectName = "--project";

    protected override Command GetCommand()
    {
        var projNameOption = new Option<string>(
            OptionProjectName,
            Resources.ConsoleCommandLocalToCloudProjectKeyDescription) { IsRequired = true };
        var command = new Command(CommandName, Resources.ConsoleCommandLocalToCloudDescription)
        {
            projNameOption
        };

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
        // Failures here set Environment.ExitCode (7 for an unknown name, 9 when opening fails) and
        // return without throwing.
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
        
        SyncLocalToCloud();
    }

    private void SyncLocalToCloud()
    {
        // A single 16 KiB buffer is allocated once and passed by ref to every plain copy made
        // during the sync.
        var buff = new byte[16384];
        var srcProj = ProjectManager.Project.GetProjectReference();
        var srcFolderName = srcProj.FolderName;
        // example:
        // srcFolderName: 'fb7feefc-13ef-4abf-95c6-b582591ad67a'
        // destFolderName = srcFolderName + "_cloud":
        // 'fb7feefc-13ef-4abf-95c6-b582591ad67a_cloud'
        var destFolderName = srcFolderName + "_cloud";
        // Sync gets the transaction's database connection. Its loop ends by returning Ok whether
        // or not individual copies failed.
        ProjectManager.Project.try_transaction_rollback(dbc =>
        {
            return Sync(dbc, srcFolderName, destFolderName, ref buff);
        });
    }

    private static ResultInfo Sync(SQLiteConnection dbc, string srcFolderName, string destFolderName, ref byte[] buff)
    {
        // Deferred enumerates CloudContent rows lazily. Only rows whose source file exists and
        // whose cloud_flags has bit value 2 set are copied; for example, flags 4 gives 4 & 2 = 0
        // and is skipped.
        foreach (var content in dbc.Table<CloudContent>().Deferred())
        {
            var cloudLoc = ItemLocation.Deserialize(content.location);
            var fileName = cloudLoc.file_name;
            // Source and destination use the same file name under the two project directories.
            var srcFilePath = Path.Combine(ProjectReference.MakeProjectDir(srcFolderName), fileName);
            if (!File.Exists(srcFilePath) || (cloudLoc.cloud_flags & 2) == 0)
                continue;

            var destFilePath = Path.Combine(ProjectReference.MakeProjectDir(destFolderName), fileName);
            CopyLocalToCloud(srcFilePath, destFilePath, cloudLoc, ref buff);
        }

        return ResultInfo.Ok;
    }

    private static void CopyLocalToCloud(string srcFilePath, string destFilePath, ItemLocation itemLocation, ref byte[] buff)
    {
        Log.Write(Resources.ConsoleCommandLocalToCloudMessageCopy, srcFilePath, destFilePath);
        // Any exception is logged and swallowed, so one bad file does not stop the remaining rows.
        try
        {
            Utils.EnsureDirectory(destFilePath);
            // The combined mask must be tested before the single bit. Flags 7 gives 7 & 5 = 5 and
            // is LZMA2-compressed. Flags 3 gives 3 & 5 = 1 and reaches the deflate branch. Flags 2
            // is copied unchanged.
            if ((itemLocation.cloud_flags & 5) == 5)
            {
                LZMA.Lzma2Compress(srcFilePath, destFilePath, null);
                return;
            }
            
            if ((itemLocation.cloud_flags & 1) == 1)
            {
                // Using blocks dispose in reverse order: the source closes first, then the deflate
                // stream, then the destination file it writes into. FileMode.Create truncates any
                // existing destination.
                using (var destFile = new FileStream(destFilePath, FileMode.Create, FileAccess.Write))
                using (var srcCompressed = ZLibWrapperDeflateStream.New(destFile, CompressionMode.Compress, true))
                using (var srcFile = new FileStream(srcFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    srcFile.CopyTo(srcCompressed);

                return;
            }
            
            // Plain copy reads up to the buffer length per pass and stops when Read returns 0.
            // FileShare.ReadWrite lets the source be read while other handles have it open for
            // writing.
            using (var destFile = new FileStream(destFilePath, FileMode.Create, FileAccess.Write))
            using (var srcFile = new FileStream(srcFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                while (true)
                {
                    var length = srcFile.Read(buff, 0, buff.Length);
                    if (length == 0)
                        break;
                    destFile.Write(buff, 0, length);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write(ex.ToString());
        }
    }
}
