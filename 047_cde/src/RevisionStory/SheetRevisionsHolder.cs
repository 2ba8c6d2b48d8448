/*
 * Builds a sheet's revision history by merging the sheet's own project revisions with revisions
 * loaded from the CDE files those revisions link to. LoadOnce sorts the sheet's revisions, shows
 * them at once as placeholders inside a SpansManager, then starts a background loop that reads
 * each revision's CDE link and passes it to SpansManager.AddRevision in sorted order. Consecutive
 * revisions with equal links form a Span, which may load that link's CDE revisions through its own
 * holder and interleave them with the sheet revisions by date. Completion flows from Span.Finished
 * through SpansManager.OnChanged to this holder, which swaps revisionsList and raises its own
 * OnChanged through MainThreadActions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ralveto;
using ralveto.db;
using static ralveto.Project;
using vim;

namespace RevisionStory
{
    public class SheetRevisionsHolder : IRevisionsHolder
    {
        /// <summary>
        /// spansManagerLock serializes AddRevision calls from background tasks; revisionsListLock
        /// guards the revisionsList reference, which is written from the manager's handler and read
        /// by GetRevisions.
        /// </summary>
        private object spansManagerLock = new object();
        private object revisionsListLock = new object();
        
        /// <summary>
        /// Null until LoadOnce runs, and left null when the sheet or its revision list is null, so
        /// GetRevisions can return null.
        /// </summary>
        private IEnumerable<IRevision> revisionsList;
        
        private CancellationTokenSource loadingCdeRevisionsToken;
        
        private SpansManager spansManager;
        
        public event Action<bool> OnChanged;
        
        /// <summary>
        /// True from LoadOnce while there are revisions to resolve, and set false only when the
        /// manager reports it has finished.
        /// </summary>
        private EventedProperty<bool> isLoading;
        
        
        private Sheet initSheetDoc;
        
        public SheetRevisionsHolder(Sheet sheetDoc)
        {
            initSheetDoc = sheetDoc;
            isLoading = new EventedProperty<bool>(false);
        }

        /// <summary>
        /// The lock covers only the reference read; the returned sequence from
        /// SpansManager.GetRevisions is lazy and takes the spans lock each time it is enumerated.
        /// </summary>
        public IEnumerable<IRevision> GetRevisions()
        {
            lock (revisionsListLock)
            {
                return revisionsList;
            }
        }
        
        public IGetEventedProperty<bool> IsLoading {get { return isLoading; }}
        
        /// <summary>
        /// Both fields are null before LoadOnce, so a call before it does nothing; cancelling stops
        /// ConfigRevisions from starting further per-revision tasks.
        /// </summary>
        public void Deactivate()
        {
            if (loadingCdeRevisionsToken != null)
            {
                loadingCdeRevisionsToken.Cancel();
            }

            if (spansManager != null)
            {
                spansManager.Deactivate();
            }
        }

        private bool LoadCalled = false;
        public void LoadOnce()
        {
            // A second call only logs an error and returns, leaving the first load in place.
            if (LoadCalled)
            {
                UnityEngine.Debug.LogError("Exception loadOnce");
                return;
            }

            LoadCalled = true;

            var projRevisions = initSheetDoc?.Revisions();
            
            if (projRevisions == null)
            {
                return;
            }

            // Sorting with the same comparer as ConfigRevisions keeps placeholder order equal to
            // arrival order; SpansManager drops placeholders by count (initIndex), not by
            // identity, so both orders must match.
            projRevisions.Sort(SheetsHelper.RevisionsCompare);
            // Placeholders carry no CDE type and no revision document; the lazy Select is
            // materialized once by the SpansManager constructor.
            var evvirelRevisions = projRevisions.Select(x => new EvvirelSheetRevision(initSheetDoc, x.CreateNN().Value, null, null));

            
            // With no revisions nothing is ever added, so loading starts and stays false.
            isLoading.Value = evvirelRevisions.Any();
            spansManager = new SpansManager(evvirelRevisions); 
            // This handler runs on whichever thread raises the manager's event, a background task
            // or a CDE loader callback; the list swap happens there under the lock, while
            // isLoading and OnChanged are deferred through MainThreadActions.
            spansManager.OnChanged += (bool finished) =>
            {
                lock (revisionsListLock)
                {
                    revisionsList = spansManager.GetRevisions();
                    MainThreadActions.Add(() =>
                    {
                        isLoading.Value = !finished;
                        OnChanged?.Invoke(finished);
                    });
                }
            };

            // The first list holds only placeholders, so callers see every revision before any CDE
            // data arrives.
            lock (revisionsListLock)
            {
                revisionsList = spansManager.GetRevisions();
            }
            
            // The token exists before the task starts so Deactivate can cancel it at any point of
            // the loop.
            loadingCdeRevisionsToken = new CancellationTokenSource();
            
            // Runs ConfigRevisions on the task scheduler with the sheet as its state object;
            // LoadOnce does not wait for it.
            Task.Factory.StartNew(ConfigRevisions,
                initSheetDoc,
                loadingCdeRevisionsToken.Token);
            
            // Raised synchronously on the caller's thread, unlike later notifications, which go
            // through MainThreadActions.
            OnChanged?.Invoke(false);
        }

        /// <summary>
        /// Bundles TaskBody's arguments, since StartNew passes a single state object; last is true
        /// only for the final index of the sorted list.
        /// </summary>
        class TaskParam
        {
            public Sheet sheetDoc;
            public NN<ProjectRev> projectRev;
            public bool last;

            public TaskParam(Sheet sheetDoc, NN<ProjectRev> projectRev, bool last)
            {
                this.sheetDoc = sheetDoc;
                this.projectRev = projectRev;
                this.last = last;
            }
        }

        /// <summary>
        /// Awaits each per-revision task before starting the next, so AddRevision sees revisions
        /// strictly in sorted order, which span grouping depends on. Revisions whose CreateNN has
        /// no value are skipped.
        /// </summary>
        async Task ConfigRevisions(object sheetDocObject)
        {
            var sheetDoc = sheetDocObject as Sheet;
            
            var projRevisions = sheetDoc.Revisions();
            projRevisions.Sort(SheetsHelper.RevisionsCompare);
            
            for (int i = 0; i < projRevisions.Count; ++i)
            {
                var projectRev = projRevisions[i].CreateNN();
            
                if (!projectRev.HasValue)
                {
                    continue;
                }

                var taskParam = new TaskParam(sheetDoc, projectRev.Value, i == projRevisions.Count - 1);
                
                await Task.Factory.StartNew(TaskBody, taskParam, loadingCdeRevisionsToken.Token);
            }
        }

        /// <summary>
        /// Opens the document at the given revision to read its CDE link, builds the full revision
        /// with that link's CDE type and revision document, then hands it to the manager under
        /// spansManagerLock.
        /// </summary>
        void TaskBody(object taskParameterObject)
        {
            var taskParameter = taskParameterObject as TaskParam;
            var currSheetDoc = taskParameter.sheetDoc;
            var projectRev = taskParameter.projectRev;
            var last = taskParameter.last;
            
            var sheetRevizionDoc = currSheetDoc.SelectRevision(projectRev.nn) as Sheet;

            var cdeLink = SheetsHelper.GetCdeLink(sheetRevizionDoc);
            var evvirelRevision = new EvvirelSheetRevision(currSheetDoc, projectRev, CdeHelper.GetCdeType(cdeLink), sheetRevizionDoc);
            
            lock (spansManagerLock)
            {
                spansManager.AddRevision(cdeLink, evvirelRevision, last);
            }
        }

        /// <summary>
        /// Groups revisions arriving in sorted order into spans of equal CDE link and reports
        /// progress; revisions not yet received still appear as placeholders.
        /// </summary>
        private class SpansManager
        {
            /// <summary>
            /// Count of spans that raised Finished; compared with spans.Count to decide completion.
            /// </summary>
            private int finishedLoadingSpans = 0;
            
            private List<Span> spans = new List<Span>();
            private object lockSpansObject = new object();
            
            private IRevision[] initialRevisions;

            /// <summary>
            /// Number of AddRevision calls so far; the first initIndex placeholders are replaced by
            /// span content in GetRevisions.
            /// </summary>
            private int initIndex;
            
            public event Action<bool> OnChanged;
            
            
            public SpansManager(IEnumerable<IRevision> initialRevisions)
            {
                this.initialRevisions = initialRevisions.ToArray();
            }

            /// <summary>
            /// Example with links A, A, B and last on the third call: the first call creates the
            /// first span for A and raises OnChanged, the second appends to it, the third closes
            /// it, opens a span for B, appends and closes that span too.
            /// </summary>
            public void AddRevision(CDELink cdeLink, EvvirelSheetRevision evvirelRevision, bool last)
            {
                lock (lockSpansObject)
                {
                    var span = spans.Any() ? spans.Last() : null;
                    
                    bool addInit = false;
                    if (!spans.Any())
                    {
                        addInit = true;
                        
                        span = CreateNewSpan(cdeLink, true);
                        span.LoadOnce();
                    }

                    if (!CdeLinksEqual(span.CdeLink, cdeLink))
                    {
                        // A link change closes the current span; it raises Finished once its CDE
                        // loader is also done.
                        span.FinishedFillingEvvirelRevisions();
                        
                        span = CreateNewSpan(cdeLink, false);
                        span.LoadOnce();
                    }

                    span.AddEvvirelRevision(evvirelRevision);

                    initIndex++;
                    // OnChanged fires here only for the first revision; later progress is reported
                    // through span Finished events.
                    if (addInit)
                    {
                        OnChanged?.Invoke(IsFinished());    
                    }

                    // Closing the final span lets finishedLoadingSpans reach spans.Count once its
                    // loader is done.
                    if (last)
                    {
                        span.FinishedFillingEvvirelRevisions();
                    }
                }
            }

            /// <summary>
            /// Called only inside AddRevision's lock; the handler is attached before the span can
            /// load and finish.
            /// </summary>
            private Span CreateNewSpan(CDELink cdeLink, bool first)
            {
                var span = new Span(cdeLink, first);
                span.Finished += HandleSpanFinished;
                spans.Add(span);

                return span;
            }

            private void HandleSpanFinished()
            {
                finishedLoadingSpans += 1;
                OnChanged?.Invoke(IsFinished());
            }
            
            /// <summary>
            /// True only when every created span has finished and every placeholder has been
            /// replaced. Example: 3 placeholders, 2 finished spans, initIndex 3 gives true;
            /// initIndex 2 gives false.
            /// </summary>
            private bool IsFinished()
            {
                return finishedLoadingSpans == spans.Count && initIndex >= initialRevisions.Length;
            }

            /// <summary>
            /// Example: 5 placeholders and initIndex 2 yield the span content for the first two
            /// revisions, then placeholders 2 to 4. The spans lock is held while span content is
            /// being enumerated.
            /// </summary>
            public IEnumerable<IRevision> GetRevisions()
            {
                lock (lockSpansObject)
                {
                    foreach (var span in spans)
                    {
                        foreach (var rev in span.GetRevisionsList())
                        {
                            yield return rev;
                        }
                    }
                }
                
                for (int i = initIndex; i < initialRevisions.Length; ++i)
                {
                    yield return initialRevisions[i];
                }
            }

            public void Deactivate()
            {
                lock (lockSpansObject)
                {
                    spans.ForEach(x => x.Deactivate());   
                }
            }

            private static bool CdeLinksEqual(CDELink a, CDELink b)
            {
                return CDELink.IsEquals(a, b);
            }
            
            private static bool RowDataEquals(SheetRowData a, SheetRowData b)
            {
                return a.guid == b.guid;
            }
            
            /// <summary>
            /// Inclusive range in either argument order. Example: check 10:00, start 11:00, end
            /// 09:00; start is later, so the second test gives 10:00 &lt;= 11:00 and 10:00 &gt;=
            /// 09:00, true.
            /// </summary>
            public static bool IsDateTimeBetween(DateTime check,
                DateTime start, DateTime end)
            {
                if (start < end)
                {
                    return check >= start && check <= end;
                }

                return check <= start && check >= end;
            }
        }
        
        /// <summary>
        /// One run of consecutive sheet revisions sharing a CDE link, plus the CDE revisions loaded
        /// for that link; Finished fires once both sides are done.
        /// </summary>
        private class Span
        {
            private bool finishedEvvirelRevisions { get; set; }
            private bool finishedHolderLoading { get; set; }

            public bool IsFinished { get; private set; }

            /// <summary>
            /// Called whenever either side completes, so Finished comes from whichever side
            /// finishes second.
            /// </summary>
            private void FinishedCheck()
            {
                if (finishedHolderLoading && finishedEvvirelRevisions)
                {
                    IsFinished = true;
                    Finished?.Invoke();
                }
            }
            
            private List<EvvirelSheetRevision> evvirelRevisions = new List<EvvirelSheetRevision>();
            private List<IRevision> cdeRevisions = new List<IRevision>();

            private IRevisionsHolder cdeRevisionsLoader;

            private DateTime startDateTimeUtc;
            private DateTime endDateTimeUtc;

            private bool isFirstSpan;
            
            public CDELink CdeLink {get; private set; }
            public event Action Finished;
            
            public Span(CDELink cdeLink, bool isFirstSpan)
            {
                CdeLink = cdeLink;
                this.isFirstSpan = isFirstSpan;
            }

            /// <summary>
            /// No link, or a link whose type creates no holder, marks the CDE side done at once,
            /// leaving completion to FinishedFillingEvvirelRevisions.
            /// </summary>
            public void LoadOnce()
            {
                if (CdeLink != null)
                {
                    var cdeType = CdeHelper.GetCdeType(CdeLink);
                    cdeRevisionsLoader = cdeType?.TryCreateRevisionsHolder(
                        CdeLink.FileId);
                    
                    if (cdeRevisionsLoader != null)
                    {
                        // Each change replaces cdeRevisions with the loader's full current list;
                        // completion is checked only once the loader reports finished.
                        cdeRevisionsLoader.OnChanged += (bool finished) =>
                        {
                            cdeRevisions.Clear();
                            cdeRevisions.AddRange(cdeRevisionsLoader.GetRevisions());
                            finishedHolderLoading = finished;

                            if (finished)
                            {
                                FinishedCheck();
                            }
                        };
                        cdeRevisionsLoader.LoadOnce();    
                    }
                    else
                    {
                        finishedHolderLoading = true;
                    }
                }
                else
                {
                    finishedHolderLoading = true;
                }
            }

            /// <summary>
            /// Example: revisions dated t1, t2, t3 added in that order give endDateTimeUtc t1 and
            /// startDateTimeUtc t3.
            /// </summary>
            public void AddEvvirelRevision(EvvirelSheetRevision revision)
            {
                var dateTime = revision.GetData().dateTimeUtc;
                
                if (!evvirelRevisions.Any())
                {
                    endDateTimeUtc = dateTime;
                }
                
                evvirelRevisions.Add(revision);
                
                startDateTimeUtc = dateTime;
            }
            
            /// <summary>
            /// Until the CDE loader finishes, or if it returned nothing, only sheet revisions are
            /// listed. Otherwise each sheet revision is followed by CDE revisions dated between it
            /// and the next one, and each CDE revision is tagged with the sheet and project
            /// revision it belongs to. Example, first span, sheet revisions 12:00 and 10:00, CDE
            /// revisions 13:00, 11:00 and 09:00: output is 13:00, 12:00, 11:00, 10:00, 09:00, with
            /// every CDE revision tagged with the 10:00 revision except 13:00, which takes the
            /// 12:00 one.
            /// </summary>
            public IEnumerable<IRevision> GetRevisionsList()
            {
                if (!finishedHolderLoading || !cdeRevisions.Any())
                {
                    foreach (var t in evvirelRevisions)
                    {
                        yield return t;
                    }
                    
                    yield break;
                }

                if (!cdeRevisions.Any())
                {
                    for (var index = 0; index < evvirelRevisions.Count; index ++)
                    {
                        yield return evvirelRevisions[index];
                    }
                }
                else
                {
                    if (isFirstSpan)
                    {
                        // Only the first span emits CDE revisions dated at or after its first
                        // sheet revision.
                        var beforeFirstRevEvvirelRevisions = cdeRevisions.Where(x => x.GetData().dateTimeUtc >= endDateTimeUtc);

                        // Stays default when the first revision has no revision document, as with
                        // placeholders.
                        SheetAndRev sheetRev = new SheetAndRev();

                        if (evvirelRevisions.Any())
                        {
                            var firstEvvirelSheetRevizion = evvirelRevisions[0].GetEvvirelSheetRevizion();

                            if (firstEvvirelSheetRevizion != null)
                            {
                                sheetRev = new SheetAndRev(firstEvvirelSheetRevizion.GetSheetDocument(),
                                    firstEvvirelSheetRevizion.GetProjectRev().nn);   
                            }
                        }
                        
                        foreach (var revision in beforeFirstRevEvvirelRevisions)
                        {
                            // Tagging changes the CDE revision objects themselves on every
                            // enumeration.
                            revision.SetSheetAndProjRevision(sheetRev);
                            yield return revision;
                        }
                    }
                    
                    for (int i = 0; i < evvirelRevisions.Count - 1; ++i)
                    {
                        var a = evvirelRevisions[i];
                        var b = evvirelRevisions[i + 1];
                        
                        var aEndTime = a.GetData().dateTimeUtc;
                        var bStartTime = b.GetData().dateTimeUtc;

                        yield return a;

                        SheetAndRev sheetRev = new SheetAndRev();

                        var revizion = b.GetEvvirelSheetRevizion();

                        if (revizion != null)
                        {
                            sheetRev = new SheetAndRev(revizion.GetSheetDocument(), revizion.GetProjectRev().nn);
                        }
                        
                        var betweenRevs = cdeRevisions.Where((x) => 
                            SpansManager.IsDateTimeBetween(x.GetData().dateTimeUtc, 
                                bStartTime, aEndTime));

                        foreach (var revision in betweenRevs)
                        {
                            revision.SetSheetAndProjRevision(sheetRev);
                            yield return revision;
                        }

                    }

                    // A span always holds at least one sheet revision, because AddRevision adds
                    // one right after creating it inside the same lock that GetRevisions takes.
                    var lastEvvirelRevision = evvirelRevisions.Last();
                    
                    yield return lastEvvirelRevision;
                    
                    SheetAndRev lastSheetRev = new SheetAndRev();
                    
                    var lastEvvirelSheetRevizion = lastEvvirelRevision.GetEvvirelSheetRevizion();
                    if (lastEvvirelSheetRevizion != null)
                    {
                        lastSheetRev = new SheetAndRev(lastEvvirelSheetRevizion.GetSheetDocument(),
                            lastEvvirelSheetRevizion.GetProjectRev().nn);
                    }
                    
                    var lastStartDateTimeUtc = lastEvvirelRevision.GetData().dateTimeUtc;
                    var afterLastCdeRevisions = cdeRevisions.Where((x) =>
                        x.GetData().dateTimeUtc < lastStartDateTimeUtc);

                    foreach (var revision in afterLastCdeRevisions)
                    {
                        revision.SetSheetAndProjRevision(lastSheetRev);
                        yield return revision;
                    }
                }
            }

            /// <summary>
            /// Called when a link change or the last revision closes the span.
            /// </summary>
            public void FinishedFillingEvvirelRevisions()
            {
                finishedEvvirelRevisions = true;
                FinishedCheck();
            }

            public void Deactivate()
            {
                if (cdeRevisionsLoader != null)
                {
                    cdeRevisionsLoader.Deactivate();
                }
            }
        }
    }
}
