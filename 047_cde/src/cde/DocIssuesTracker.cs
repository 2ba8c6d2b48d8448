/*
 * Keeps a live index from each CDE document id to the issues and markers that link to it. It
 * subscribes to the Markers2 added, changed and deleted events and to project switches. For each
 * issue it walks cde_links and adds or removes the issue under every link with a non-empty
 * provider and file id. Each batch raises OnWasChanged once, and only when the index actually
 * changed. Initialize just touches the singleton, so construction, and with it the subscriptions
 * and the first fill, happen up front.
 */
using System;
using System.Collections.Generic;
using aux;
using vim;
using ralveto;
using cde;

namespace cde
{
    // This class register updates os issues and tracks all documents, synchronized by issues
    public sealed class DocIssuesTracker
    {
        public static DocIssuesTracker Instance => LSingleton<DocIssuesTracker>.Instance;

        public static DocIssuesTracker Initialize()
        {
            return Instance;
        }

        public event Action OnWasChanged;

        void FireOnWasChanged() => OnWasChanged?.Invoke();

        public readonly IDictionary<CDEId, CDEData> Doc2Issues = new Dictionary<CDEId, CDEData>(CDEIdComparer.Instance);
        
        public DocIssuesTracker()
        {
            // A project switch empties the index, notifying if it held anything. It rebuilds from
            // the current issues only when a new project is loaded, not when one is closed.
            LoadedProject.OnProjectWasChanged += ((from, to) =>
            {
                Reset(); if (to != null) Fill();
            });
            
            Singleton<Markers2>.Instance.OnMarkersAdded += IssuesWereAdded;
            Singleton<Markers2>.Instance.OnMarkersChanged += IssuesWereChanged;
            Singleton<Markers2>.Instance.OnMarkersDeleted += IssuesWereDeleted;
            // The subscriptions only see later events, so issues that already exist are indexed
            // here.
            Fill();
        }
        
        void Fill()
        {
            IssuesWereAdded(Singleton<Markers2>.Instance.issues);
        }

        void Reset()
        {
            var needInvoke = Doc2Issues.Count > 0;
            Doc2Issues.Clear();
            if (needInvoke) FireOnWasChanged();
        }

        /// <summary>
        /// The first link seen for a document creates its CDEData, named from that link's Name;
        /// later links to the same document reuse it. Returns true when the issue or its marker was
        /// new to that entry.
        /// </summary>
        bool Add(vim.Marker.CDELink cde, MarkerComponent issue)
        {
            var id = new CDEId { provider = cde.Provider, fileId = cde.FileId };
            if (!Doc2Issues.TryGetValue(id, out var data))
            {
                data = new CDEData(cde.Name);
                Doc2Issues.Add(id, data);
            }

            return data.Add(issue);
        }
    
        bool Remove(vim.Marker.CDELink cde, MarkerComponent issue)
        {
            var id = new CDEId { provider = cde.Provider, fileId = cde.FileId };
            if (!Doc2Issues.TryGetValue(id, out var data)) return false;
            var result = data.Remove(issue);
            // An entry is dropped once it tracks nothing, so a document leaves the index when its
            // last linked issue goes.
            if (data.issues.Count == 0 && data.markers.Count == 0)
            {
                result |= Doc2Issues.Remove(id);
            }

            return result;
        }

        /// <summary>
        /// Re-adds the issue under every link it now carries; entries for links the issue no longer
        /// has are left as they are.
        /// </summary>
        bool Update(vim.Marker.CDELink cde, MarkerComponent issue)
        {
            return Add(cde, issue);
        }
    
        void IssuesWereAdded(IEnumerable<MarkerComponent> issues)
        {
            if (issues == null) return;
            
            var needInvoke = false;
            foreach (var issue in issues)
            {
                if (issue == null) continue;
                var data = issue.data;
                if (data == null) continue;
                var links = data.cde_links;
                if (links?.items == null) continue;
                foreach (var link in links.items)
                {
                    if (link == null) continue;
                    if (string.IsNullOrEmpty(link.Provider) || string.IsNullOrEmpty(link.FileId)) continue;
                    needInvoke |= Add(link, issue);
                }
            }
            
            if (needInvoke) FireOnWasChanged();
        }
    
        void IssuesWereDeleted(IEnumerable<MarkerComponent> issues)
        {
            if (issues == null) return;
            
            var needInvoke = false;
            foreach (var issue in issues)
            {
                if (issue == null) continue;
                var data = issue.data;
                if (data == null) continue;
                var links = data.cde_links;
                if (links?.items == null) continue;
                foreach (var link in links.items)
                {
                    if (link == null) continue;
                    if (string.IsNullOrEmpty(link.Provider) || string.IsNullOrEmpty(link.FileId)) continue;
                    needInvoke |= Remove(link, issue);
                }
            }

            if (needInvoke) FireOnWasChanged();
        }
        
        void IssuesWereChanged(IEnumerable<IssueChange> changes, bool allIssuesPositionChanged)
        {
            if (changes == null) return;
            
            var needInvoke = false;
            foreach (var change in changes)
            {
                // Changes that did not touch the CDE link field are skipped.
                if ((change.fields & vim.Marker.Field.CDELinks) == 0) continue;

                var issue = change.issue;
                if (issue?.data?.cde_links?.items == null) continue;
                
                foreach (var link in issue.data.cde_links.items)
                {
                    if (link == null) continue;
                    if (string.IsNullOrEmpty(link.Provider) || string.IsNullOrEmpty(link.FileId)) continue;
                    needInvoke |= Update(link, issue);
                }
            }
            
            if (needInvoke) FireOnWasChanged();
        }
    }
}
