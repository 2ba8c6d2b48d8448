/*
 * Pairs document-server entries with their local copies and sorts them into three buckets for
 * synchronization. ChangedFile holds a server folder and file, a local directory and path, and a
 * Resolve flag that starts true. ChangedFiles keeps separate lists for files missing on the
 * server, files missing locally, and updated files. Each Add method drops an entry whose LocalPath
 * matches one already in that same list, ignoring case. An entry with a null or empty LocalPath is
 * always appended. The lists are handed out live, so code that adds through the properties skips
 * the duplicate check.
 */
using System.Collections.Generic;
using System.Linq;
using System;

using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class ChangedFile
    {
        private DocFolder m_folder;
        private DocFile m_doc;
        private string m_localdir;
        private string m_locfile;
        /// <summary>
        /// Set to true by the constructor, so a new entry takes part in resolution unless a caller
        /// clears it.
        /// </summary>
        private bool m_bResolve;

        public ChangedFile(DocFolder folder,DocFile dfile, string localdir, string localFile)
        {
            m_folder = folder;
            m_doc = dfile;
            m_localdir = localdir;
            m_locfile = localFile;
            m_bResolve = true;
        }

        public DocFolder Folder
        {
            get
            {
                return m_folder;
            }
        }

        public DocFile File
        {
            get
            {
                return m_doc;
            }
        }

        public string LocalDir
        {
            get
            {
                return m_localdir;
            }
        }

        public string LocalPath
        {
            get
            {
                return m_locfile;
            }
        }

        public bool Resolve
        {
            get
            {
                return m_bResolve;
            }
            set
            {
                m_bResolve = value;
            }
        }

    }

    public class ChangedFiles
    {
        private List<ChangedFile> m_new;
        private List<ChangedFile> m_upd;
        private List<ChangedFile> m_rmv;

        public ChangedFiles()
        {
            m_new = new List<ChangedFile>();
            m_upd = new List<ChangedFile>();
            m_rmv = new List<ChangedFile>();
        }

        /// <summary>
        /// Returns the internal list itself rather than a copy, so anything added here bypasses the
        /// duplicate test in AddNoServerFile.
        /// </summary>
        public List<ChangedFile> NoServerFiles
        {
            get
            {
                return m_new;
            }
        }

        public List<ChangedFile> NoLocalFiles
        {
            get
            {
                return m_rmv;
            }
        }

        public List<ChangedFile> UpdatedFiles
        {
            get
            {
                return m_upd;
            }
        }

        /// <summary>
        /// The argument must be non-null because its LocalPath is read before anything else.
        /// </summary>
        public void AddNoServerFile(ChangedFile f)
        {
            // The duplicate test runs only for a non-empty path, so several entries with empty or
            // null LocalPath can sit in the list together.
            if (!String.IsNullOrEmpty(f.LocalPath))
            {
                // The test is a linear scan with an invariant-culture, case-insensitive compare.
                // For example, "C:\P\a.dwg" and "c:\p\A.DWG" count as the same file, so only the
                // first one is kept.
                if (m_new.Any(x => String.Compare(x.LocalPath, f.LocalPath, StringComparison.InvariantCultureIgnoreCase) == 0))
                {
                    return;
                }
            }
            m_new.Add(f);
        }

        public void AddNoLocalFile(ChangedFile f)
        {
            if (!String.IsNullOrEmpty(f.LocalPath))
            {
                // Same rule as AddNoServerFile, applied only to the no-local list, so one path may
                // still appear in several of the three lists.
                if (m_rmv.Any(x => String.Compare(x.LocalPath, f.LocalPath, StringComparison.InvariantCultureIgnoreCase) == 0))
                {
                    return;
                }
            }
            m_rmv.Add(f);
        }

        public void AddUpdatedFile(ChangedFile f)
        {
            if (!String.IsNullOrEmpty(f.LocalPath))
            {
                // Duplicates are checked only within the updated list, and the first entry added
                // for a path wins.
                if (m_upd.Any(x => String.Compare(x.LocalPath, f.LocalPath, StringComparison.InvariantCultureIgnoreCase) == 0))
                {
                    return;
                }
            }
            m_upd.Add(f);
        }
    }
}
