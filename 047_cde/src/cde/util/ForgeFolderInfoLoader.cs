/*
 * Requests one Forge folder's info by id and feeds the folder inside the answer to the inherited
 * completion handler, treating folders that ForgeHelper does not support as errors.
 */
using Project = ralveto.Project;
using amazon.lib;
using loader;
using UnityEngine;
using ralveto;
using static amazon.lib.Forge;

namespace cde.util
{
    public class ForgeFolderInfoLoader : FolderLoader<string, FolderInfo>
    {
        public ForgeFolderInfoLoader(string targetId) : base(targetId) { }

        public override void Load()
        {
            ForgeHelper.RequestFolderInfo(targetId, HandleLoadFinished);
        }

        protected override bool IsError(Project proj, ResultInfo result, FolderInfo folder)
        {
            // A folder that loaded but is unsupported counts as an error. A null folder is left to
            // the base check alone.
            return base.IsError(proj, result, folder) || folder != null
                                                              && !ForgeHelper.IsSupportedFolder(folder);
        }

        void HandleLoadFinished(Project project, ResultInfo result, AnswerFolderInfo answer)
        {
            HandleLoadFinished(project, result, answer?.folder);
        }
    }
}
