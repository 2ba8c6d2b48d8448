/*
 * Fetches the Forge root folders once per Load and hands the supported ones to the caller's
 * callback, or null when the reply cannot be used.
 */
using Project = ralveto.Project;
using amazon.lib;
using loader;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ralveto;
using static amazon.lib.Forge;

namespace cde.util
{
    public class ForgeTopFoldersLoader : ILoader<List<FolderInfo>>
    {
        Action<List<FolderInfo>> loadHandler;


        #region ILoader members

        public void Load(Action<List<FolderInfo>> loadHandler)
        {
            this.loadHandler = loadHandler;
            ForgeHelper.RequestRootFolders(OnRequestDone);
        }

        public void Dispose()
        {
            loadHandler = null;
        }
        #endregion

        #region Private members

        void OnRequestDone(Project project, ResultInfo result, AnswerTopFolders answer)
        {
            // A reply for a project other than the one now loaded, or a reply without a folder
            // list, gives null rather than an empty list.
            if (project == LoadedProject.Instance && answer != null && answer.folders != null)
            {
                // Null entries and unsupported folders are dropped. If none remain, the handler
                // gets an empty list, not null.
                List<FolderInfo> supportedFolders = answer.folders.FindAll(x => x != null && ForgeHelper.IsSupportedFolder(x));
                loadHandler?.Invoke(supportedFolders);
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }
        #endregion
    }
}
