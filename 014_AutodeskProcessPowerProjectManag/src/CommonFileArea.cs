/*
 * Caches path resolutions for the whole process so that repeated lookups can skip slow existence
 * checks. On a miss, callers resolve the path themselves, time the work and pass the result to
 * StoreResolvedPath or StoreResolvedRelativePath. Plain paths and paths keyed by a base directory
 * are kept in separate maps. Both maps share one table of existence flags, keyed by the resolved
 * path. While unresolved-path collection is on, slow UNC paths that turned out missing are also
 * listed under the current value of CurrentFile.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security;
using System.Security.Permissions;

using Autodesk.ProcessPower.PnPDataObjects;
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Hidden from editor member lists and property browsers, but still public and reachable
    /// through Area.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never), 
        BrowsableAttribute(false)]
    public class CommonFileArea
    {
        /// <summary>
        /// Shared instance returned by Area and used by FileHelper; instances made with the public
        /// constructor are separate caches that FileHelper never consults.
        /// </summary>
        private static CommonFileArea sm_Area = new CommonFileArea();

        // state of unresolved paths collection "mode"
        private bool m_bCollectUnresolvedPaths;

        // state of resolved paths cache "mode"
        private bool m_bCollectResolvedPaths = true;

        // additional state to remember what's the file being resolved
        private string m_CurrentFile;

        // map between initial path and final resolved path
        private Dictionary<string, string> m_ResolvedPaths;

        // map between initial dir and map of relative paths with corresponding resolved paths
        private Dictionary<string, Dictionary<string, string>> m_ResolvedRelativePaths;

        // map between resolved path and the file existence
        private Dictionary<string, bool> m_ResolvedPathFlags;

        // unresolved paths per file
        private Dictionary<string, StringCollection> m_UnresolvedPaths;
        
        static public CommonFileArea Area
        {
            get
            {
                return sm_Area;
            }
        }

        public CommonFileArea()
        {
            m_ResolvedPaths = new Dictionary<string, string>();
            m_ResolvedRelativePaths = new Dictionary<string, Dictionary<string, string>>();
            m_ResolvedPathFlags = new Dictionary<string, bool>();
            m_UnresolvedPaths = new Dictionary<string, StringCollection>();
        }

        /// <summary>
        /// Empties every map and forgets the current file, but leaves both collection switches as
        /// they are.
        /// </summary>
        public void Clear()
        {
            m_ResolvedPaths.Clear();
            m_ResolvedRelativePaths.Clear();
            m_ResolvedPathFlags.Clear();
            ClearUnresolvedPaths();
            m_CurrentFile = null;
        }

        public void StartCollectUnresolvedPaths()
        {
            m_bCollectUnresolvedPaths = true;
        }

        public void StopCollectUnresolvedPaths()
        {
            m_bCollectUnresolvedPaths = false;
        }

        public bool CollectingUnresolvedPaths
        {
            get
            {
                return m_bCollectUnresolvedPaths;
            }
        }

        /// <summary>
        /// When false, both store methods return at once, so lookups keep missing and every
        /// resolution goes to disk again; entries already cached are kept.
        /// </summary>
        public bool CollectingResolvedPaths
        {
            get
            {
                return m_bCollectResolvedPaths;
            }
            set
            {
                m_bCollectResolvedPaths = value;
            }
        }

        public void ClearUnresolvedPaths()
        {
            m_UnresolvedPaths.Clear();
        }

        /// <summary>
        /// Returns the field itself, so callers see later additions and their own edits change the
        /// cache.
        /// </summary>
        public Dictionary<string, StringCollection> UnresolvedPaths
        {
            get
            {
                return m_UnresolvedPaths;
            }
        }

        public string CurrentFile
        {
            get
            {
                return m_CurrentFile;
            }
            set
            {
                m_CurrentFile = value;
            }
        }

        /// <summary>
        /// Returns true on any cache hit, even when the cached target was found missing, and
        /// fileExists tells the two apart. On a miss it returns false with both outputs cleared.
        /// </summary>
        public bool ResolvedPath
            (string path, out string resolvedPath, out bool fileExists)
        {
            if (m_ResolvedPaths.TryGetValue(path, out resolvedPath))
            {
                if (!String.IsNullOrEmpty(resolvedPath))
                {
                    // This lookup cannot miss, because every store of a non-empty resolved path
                    // also writes its flag; an empty or null resolved path counts as missing.
                    fileExists = m_ResolvedPathFlags[resolvedPath];
                }
                else
                {
                    fileExists = false;
                }

                if (!fileExists)
                {
                    // A tcount of 0 never passes the over-1000 test in StoreUnresolvedPath, so a
                    // cache hit never adds to the unresolved list.
                    StoreUnresolvedPath(path, 0);
                }

                return true;
            }

            resolvedPath = null;
            fileExists = false;
            return false;
        }

        public bool ResolvedRelativePath
            (string dir, string path, out string resolvedPath, out bool fileExists)
        {
            // An empty base directory is never stored, so it always reports a miss.
            if (!String.IsNullOrEmpty(dir))
            {
                Dictionary<string, string> pathDict = null;
                if (m_ResolvedRelativePaths.TryGetValue(dir, out pathDict) &&
                    pathDict.TryGetValue(path, out resolvedPath))
                {
                    if (!String.IsNullOrEmpty(resolvedPath))
                    {
                        fileExists = m_ResolvedPathFlags[resolvedPath];
                    }
                    else
                    {
                        fileExists = false;
                    }
                    
                    if (!fileExists)
                    {
                        StoreUnresolvedPath(path, 0);
                    }

                    return true;
                }
            }

            resolvedPath = null;
            fileExists = false;
            return false;
        }

        public void StoreResolvedPath
            (string path, string resolvedPath, bool fileExists, int tcount)
        {
            if (!CollectingResolvedPaths)
                return;

            // A later call for the same path overwrites the earlier result, and two source paths
            // that resolve to one target share its flag.
            m_ResolvedPaths[path] = resolvedPath;
            if (!String.IsNullOrEmpty(resolvedPath))
            {
                m_ResolvedPathFlags[resolvedPath] = fileExists;
            }

            if (!fileExists)
            {
                StoreUnresolvedPath(path, tcount);
            }
        }
        
        public void StoreResolvedRelativePath
            (string dir, string path, string resolvedPath, bool fileExists, int tcount)
        {
            if (!CollectingResolvedPaths)
                return;

            // With an empty base directory nothing is cached or listed, which matches the lookup
            // that always misses in that case.
            if (!String.IsNullOrEmpty(dir))
            {
                Dictionary<string, string> pathDict = null;
                if (!m_ResolvedRelativePaths.TryGetValue(dir, out pathDict))
                {
                    pathDict = new Dictionary<string, string>();
                    m_ResolvedRelativePaths[dir] = pathDict;
                }

                pathDict[path] = resolvedPath;
                if (!String.IsNullOrEmpty(resolvedPath))
                {
                    m_ResolvedPathFlags[resolvedPath] = fileExists;
                }

                if (!fileExists)
                {
                    StoreUnresolvedPath(path, tcount);
                }
            }
        }

        /// <summary>
        /// tcount is the elapsed milliseconds the caller measured. Only checks slower than 1000 ms
        /// are recorded, and only for paths starting with two backslashes. Example: a UNC check
        /// that took 3000 ms while CurrentFile is null is listed under the key "".
        /// </summary>
        private void StoreUnresolvedPath(string path, int tcount)
        {
            if (CollectingUnresolvedPaths && tcount > 1000)
            {
                if (CurrentFile == null)
                {
                    CurrentFile = "";
                }

                if (FileHelper.IsUNC(path))
                {
                    StringCollection unresolved = null;
                    if (!m_UnresolvedPaths.TryGetValue(CurrentFile, out unresolved))
                    {
                        unresolved = new StringCollection();
                        m_UnresolvedPaths[CurrentFile] = unresolved;
                    }
                    
                    // Duplicates are skipped by exact, case-sensitive match.
                    if (!unresolved.Contains(path))
                    {
                        unresolved.Add(path);
                    }
                }
            }
        }
    }
}
