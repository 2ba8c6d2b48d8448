// Written for the build: the shared state of RevisionControl that its partial files use but no file
// declares (the project list and its loader, the crash-report journal, the request locks), with the
// small helpers the callers name (splitterExe, onUserLogedin, DeleteLocalFolder) and the two result
// codes of the login checks.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using vim;
using static vim.WorkersQueue;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>An empty user name is refused before anything is sent.</summary>
        const Result NOT_VALID_USERNAME = Result.ERR_InvalidArgument;
        /// <summary>The server blocks the account for a while after too many failed sign-ins.</summary>
        const Result TOO_MANY_FAILURES_TEMP_BLOCK = Result.UserBlocked;

        /// <summary>Guards projectsList.</summary>
        static readonly object _listLocker = new object();
        /// <summary>The list once a load has begun since the last logout, null before: a lookup of the list
        /// (made at login) must not count as a load (loadProjectsListPrivate loads only while it is null).</summary>
        static List<ProjectItem> m_projectsList => projectsList_worker == null ? null : projectsList;
        /// <summary>The current user's projects, filled by Work_GetProjectsList; guarded by _listLocker.</summary>
        static readonly List<ProjectItem> projectsList = new List<ProjectItem>();
        /// <summary>The running (or last) project-list load; null before the first load and after logout.</summary>
        static Worker projectsList_worker;

        /// <summary>One loader per project reference (GetProjectItemProvider); cleared when the list is reloaded.</summary>
        static readonly ConcurrentDictionary<ProjectReferenceV2, ProjectItemProvider> _cachedProjectItemProviders = new ConcurrentDictionary<ProjectReferenceV2, ProjectItemProvider>();

        /// <summary>Web-exception messages already reported, so one message is sent once.</summary>
        static readonly HashSet<string> sendedMessages = new HashSet<string>();
        /// <summary>Log lines kept for crash reports; guarded by logJournalLock.</summary>
        static readonly List<LogJournalEntry> logJournal = new List<LogJournalEntry>();
        static readonly object logJournalLock = new object();

        partial class CrashInfo
        {
            /// <summary>When the last report went out; null before the first.</summary>
            public DateTime? lastReportSendTime;
            /// <summary>The journal line the next report starts from.</summary>
            public int lastSendedJournalLine;
        }
        static readonly CrashInfo crashInfo = new CrashInfo();

        /// <summary>The licence update running now, which later callers wait on; guarded by its mutex.</summary>
        static UpdateLicensesResult waitingRequestsUpdateLicenses;
        static readonly object waitingRequestsUpdateLicensesMutex = new object();
        static readonly object requestUpdateUserCapsInfoLock = new object();
        static readonly object requestCheckTicketLock = new object();

        /// <summary>Runs answer callbacks on the main thread (MainThreadActions), not on the pool thread.</summary>
        class SplitterExecutor
        {
            public void post(Action action) => MainThreadActions.Add(action);
        }
        static readonly SplitterExecutor splitterExe = new SplitterExecutor();

        /// <summary>The end of every sign-in path: tells the subscribers that the current user logged in.</summary>
        static Task onUserLogedin()
        {
            InvokeOnCurrentUserLogin();
            return Task.CompletedTask;
        }

        /// <summary>Removes a half-built local project copy and clears the path.</summary>
        static void DeleteLocalFolder(ref string folderPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
                    Directory.Delete(folderPath, true);
            }
            catch (Exception ex)
            {
                Log.Write($"DeleteLocalFolder '{folderPath}': {ex.Message}");
            }
            folderPath = null;
        }
    }
}
