/*
 * Provides a base that loads one CDE folder through a callback-based helper request and reports
 * the outcome through OnSuccess or OnError. The Box subclass just issues the Box folder request
 * for its target id.
 */
using static amazon.lib.Box;
using System;
using amazon.lib;
using loader;
using ralveto;

namespace cde.util
{
    public class BoxFolderLoader : FolderLoader<string, Folder>
    {
        public BoxFolderLoader(ItemShort targetFolder) : base(targetFolder.id)
        {
        }

        public BoxFolderLoader(string folderId) : base(folderId)
        {
        }

        public override void Load()
        {
            BoxHelper.RequestFolder(targetId, HandleLoadFinished);
        }
    }

    public abstract class FolderLoader<ID, FOLDER> : IFolderLoader<FOLDER>, ILoaderProcess
    {
        protected ID targetId;

        public FolderLoader(ID targetId)
        {
            this.targetId = targetId;
        }

        public abstract void Load();

        public event Action<FOLDER, bool> OnSuccess;
        public event Action<ResultInfo> OnError;
        
        protected void HandleLoadFinished(Project proj, ResultInfo result, FOLDER folder)
        {
            if (IsError(proj, result, folder))
            {
                OnError?.Invoke(result);
                return;
            }
            
            // The bool passed along says whether the result code counts as offline for the
            // gallery.
            OnSuccess?.Invoke(folder, GalleryLoaderHelper.IsResultConsideredOffline(result.res));
        }

        protected virtual bool IsError(Project proj, ResultInfo result, FOLDER folder)
        {
            // A reply is rejected when the loaded project changed since the request, or when no
            // folder arrived.
            return LoadedProject.Instance != proj || folder == null;
        }

        public void Dispose()
        {
            // Clearing the handlers keeps a reply that arrives after disposal from reaching former
            // subscribers.
            OnSuccess = null;
            OnError = null;
        }
    }
}
