/*
 * Loads a Forge folder's info and contents in one request and packages them as ForgeFolderData.
 * The result then goes through the shared FolderLoader error and success handling.
 */
using Project = ralveto.Project;
using System.Collections.Generic;
using amazon.lib;
using ralveto;
using static amazon.lib.Forge;

namespace cde.util
{
    public class ForgeFolderData
    {
        public FolderInfo Info;
        public List<FolderInfo> Folders { get; }
        public List<ItemInfo> Files { get; }

        public ForgeFolderData(FolderInfo info, List<FolderInfo> folders, List<ItemInfo> files)
        {
            Info = info;
            Folders = folders;
            Files = files;
            // Null lists become empty ones, so consumers can iterate Folders and Files without
            // checks.
            if (Folders == null)
                Folders = new List<FolderInfo>();
            if (Files == null)
                Files = new List<ItemInfo>();
        }
    }

    public class ForgeFolderDataLoader : FolderLoader<string, ForgeFolderData>
    {
        public ForgeFolderDataLoader(FolderInfo targetFolder) : base(targetFolder.id)
        {
        }

        public ForgeFolderDataLoader(string targetId) : base(targetId)
        {
        }

        public override void Load()
        {
            ForgeHelper.RequestFolderInfoAndContents(targetId, HandleLoadFinished);
        }

        private void HandleLoadFinished(Project project, ResultInfo result, AnswerFolderInfo infoAnswer, AnswerFolderContents contentAnswer)
        {
            ForgeFolderData folderData = null;
            
            // Data is built only when both answers arrived and the info carries a folder;
            // otherwise null reaches the base handler, which reports it through OnError.
            if (infoAnswer != null &&     infoAnswer.folder != null &&
                contentAnswer != null)
            {
                // Only folders ForgeHelper supports are kept; a null folders list stays null and
                // becomes an empty list in the constructor.
                var folders = contentAnswer.folders?.FindAll(x => ForgeHelper.IsSupportedFolder(x));      
                folderData = new ForgeFolderData(infoAnswer.folder, folders, contentAnswer.items);
            }
            
            HandleLoadFinished(project, result, folderData);
        }
    }
}
