/*
 * Indexes an Asite folder answer by folder id, so it can test for the root and build the chain
 * from any folder up through its parents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib.CDE;
using static ralveto.CDE.Asite;
using static amazon.lib.CDE.Asite;

namespace cde.util
{
    public class AsiteFoldersTreeInfoProvider
    {
        private readonly Dictionary<Id, Folder> _foldersById;
        private readonly AnswerFolders _rootFolder;


        public AsiteFoldersTreeInfoProvider(AnswerFolders rootFolder)
        {
            _rootFolder = rootFolder;

            IEnumerable<asiteDataListFolderVO> Child(asiteDataListFolderVO folder) =>
                folder.Folders ?? Enumerable.Empty<asiteDataListFolderVO>();

            // ToDictionary and the Add below throw on a repeated id, so ids across the tree and
            // the root must be unique.
            _foldersById = _rootFolder.Folders
                .Cast<asiteDataListFolderVO>()
                .Flatten(Child)
                .ToDictionary(f => f.id, f => (Folder)f);

            _foldersById.Add(rootFolder.Folder.id, rootFolder.Folder);
        }

        public bool IsRootFolder(Folder folder)
        {
            // Falls back to the folder's own IsRoot flag when the root answer or its folder is
            // missing, and to false when folder is null as well.
            return
                _rootFolder?.Folder?.id.Equals(folder?.id)
                ?? folder?.IsRoot
                ?? false;
        }

        public LinkedList<Folder> GetFolderPath(Id folderId)
        {
            var path = new LinkedList<Folder>();
            var previousId = folderId;
            // For C inside B inside A the list is C, B, A; the walk stops at the first parent id
            // not in the index.
            while (previousId != null && _foldersById.TryGetValue(previousId, out var folder))
            {
                previousId = new Id(folder.ParentFolderID);
                path.AddLast(folder);
            }
            return path;
        }
    }
}
