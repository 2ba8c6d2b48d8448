/*
 * Provides per-provider folder caches keyed by folder id. Each subclass only says how to read the
 * id from its folder type. The shared base stores the folders and raises OnFolderAdded on every
 * insert.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.CDE.SharePoint;
using static amazon.lib.Forge;

namespace cde.util
{
    public class BoxFoldersCache : FoldersCache<string, amazon.lib.Box.Folder>, IBoxFoldersCacheReadOnly
    {
        public override void AddFolder(amazon.lib.Box.Folder folder)
        {
            AddFolder(folder.id, folder);
        }
    }

    public class ProcoreFoldersCache : FoldersCache<long?, amazon.lib.Procore.Folder>, IProcoreFoldersCacheReadOnly
    {
        public override void AddFolder(amazon.lib.Procore.Folder folder)
        {
            AddFolder(folder.id, folder);
        }
    }
    
    public class ForgeFoldersCache : FoldersCache<String, FolderInfo>, IForgeFoldersCacheReadOnly
    {
        public override void AddFolder(FolderInfo folder)
        {
            AddFolder(folder.id, folder);
        }
    }
    
    public class SharepointFoldersCache : FoldersCache<string, SPFolder>, ISharepointFoldersCacheReadOnly
    {
        public override void AddFolder(SPFolder folder)
        {
            AddFolder(folder.id, folder);
        }
    }
    
    public abstract class FoldersCache<ID, FOLDER> : IFoldersCacheReadOnly<ID, FOLDER>
    {
        public abstract void AddFolder(FOLDER folder);
        public event Action OnFolderAdded;
        protected void AddFolder(ID id, FOLDER folder)
        {
            // Dictionary.Add throws on an id already present, so each folder can be added once
            // until Clear.
            dict.Add(id, folder);
            OnFolderAdded?.Invoke();
        }

        public bool TryGetValue(ID id, out FOLDER folder)
        {
            return dict.TryGetValue(id, out folder);
        }

        /// <summary>
        /// Clearing does not raise OnFolderAdded, so listeners are not told the cache was emptied.
        /// </summary>
        public void Clear()
        {
            dict.Clear();
        }

        Dictionary<ID, FOLDER> dict = new Dictionary<ID, FOLDER>();
    }
}
