/*
 * Relays the project's document-list events as sheet-only events. The constructor subscribes to
 * four static ralveto.Project events. Each handler keeps just the sheets, copies them into a list
 * taken from the Unity collection pool, and raises the matching event with that list paired with a
 * DisposableUsage counter. A change batch fans out to four events, one per field mask; the last of
 * these carries the DocumentChange entries instead of the sheets. Nothing is raised for a null or
 * sheet-free batch.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Pool;
using static ralveto.Project;
using ralveto;

public class SheetsEventDispatcher
{
    /// <summary>
    /// Shared instance from LSingleton; the constructor's subscriptions exist only once an instance
    /// has been created.
    /// </summary>
    public static SheetsEventDispatcher Instance => LSingleton<SheetsEventDispatcher>.Instance;

    public event Action<PooledReadonlySheetCollection> OnAddedSheets; 
    public event Action<PooledReadonlySheetCollection> OnChangedSheets; 
    public event Action<PooledReadonlySheetCollection> OnChangedSheetsBody; 
    public event Action<PooledReadonlySheetCollection> OnChangedSheetsPath; 
    public event Action<PooledReadonlySheetCollection> OnRemovedSheets; 
    public event Action<PooledReadonlySheetCollection> OnClosedSheets; 
    public event Action<PooledReadonlySheetChangeCollection> OnChangedSheetsBodyChanges;

    public SheetsEventDispatcher()
    {
        ralveto.Project.OnDocumentListAdded += HandleDocumentsAdded;
        ralveto.Project.OnDocumentListRemoved += HandleDocumentsRemoved;
        ralveto.Project.OnDocumentListChanged += HandleDocumentsChanged;
        ralveto.Project.OnDocumentListClosed += HandleDocumentsClosed;
    }

    private void HandleDocumentsAdded(IEnumerable<IDocument> docs)
    {
        CallEventWithDocs(OnAddedSheets, docs);
    }

    private void HandleDocumentsRemoved(IEnumerable<IDocument> docs)
    {
        CallEventWithDocs(OnRemovedSheets, docs);
    }

    private void HandleDocumentsClosed(IEnumerable<IDocument> docs)
    {
        CallEventWithDocs(OnClosedSheets, docs);
    }

    /// <summary>
    /// The same batch is filtered separately for each event, so one change whose fields include
    /// Body can reach both Body events, and OnChangedSheets as well if its bits overlap All.
    /// </summary>
    private void HandleDocumentsChanged(IEnumerable<DocumentChange> changes)
    {
        CallEventWithChanges(OnChangedSheets, changes, DocumentChange.Field.All);
        CallEventWithChanges(OnChangedSheetsPath, changes, DocumentChange.Field.Path);
        CallEventWithChanges(OnChangedSheetsBody, changes, DocumentChange.Field.Body);
        CallEventWithChanges(OnChangedSheetsBodyChanges, changes, DocumentChange.Field.Body);
    }

    void CallEventWithDocs(Action<PooledReadonlySheetCollection> evt, IEnumerable<IDocument> docs)
    {
        if (docs == null)
        {
            return;
        }

        // Only documents accepted by SheetsHelper.IsSheet are cast to Sheet.
        var sheetsEnumerable = docs.Where(SheetsHelper.IsSheet).Select(doc => doc as Sheet);
        CallEventWithSheetsEnumerable(evt, sheetsEnumerable);
    }

    void CallEventWithChanges(Action<PooledReadonlySheetCollection> evt, IEnumerable<DocumentChange> changes, DocumentChange.Field fields)
    {
        if (changes == null)
        {
            return;
        }

        // A change passes when it is a sheet change and its fields share at least one set bit with
        // the requested mask.
        var sheetsEnumerable = changes
            .Where(x => SheetsHelper.IsSheetChange(x) && (x.fields & fields) != 0)
            .Select(change => change.doc as Sheet);

        CallEventWithSheetsEnumerable(evt, sheetsEnumerable);
    }

    void CallEventWithChanges(Action<PooledReadonlySheetChangeCollection> evt, IEnumerable<DocumentChange> changes, DocumentChange.Field fields)
    {
        if (changes == null)
        {
            return;
        }

        var sheetsEnumerable = changes
            .Where(x => SheetsHelper.IsSheetChange(x) && (x.fields & fields) != 0)
            ;

        CallEventWithSheetsEnumerable(evt, sheetsEnumerable);
    }

    private void CallEventWithSheetsEnumerable(Action<PooledReadonlySheetCollection> evt, IEnumerable<Sheet> sheetsEnumerable)
    {
        // No pooled list is taken and no event fires when nothing matches. The query is deferred,
        // so it is evaluated here and again when copied into the list.
        if (sheetsEnumerable.Any())
        {
            var collectionObj = GetPooledCollection(sheetsEnumerable);

            // Handlers run synchronously while this usage is held. When nothing is subscribed, evt
            // is null, but the list is still built.
            using (collectionObj.counter.Use())
            {
                evt?.Invoke(collectionObj);
            }
        }
    }

    private void CallEventWithSheetsEnumerable(Action<PooledReadonlySheetChangeCollection> evt, IEnumerable<DocumentChange> sheetsEnumerable)
    {
        if (sheetsEnumerable.Any())
        {
            var collectionObj = GetPooledCollection(sheetsEnumerable);

            using (collectionObj.counter.Use())
            {
                evt?.Invoke(collectionObj);
            }
        }
    }

    /// <summary>
    /// Takes a list from the Unity collection pool and fills it. The pool handle is given to
    /// DisposableUsage rather than disposed here.
    /// </summary>
    private static PooledReadonlySheetCollection GetPooledCollection(IEnumerable<Sheet> sheetsEnumerable)
    {
        var collectionObj = CollectionPool<List<Sheet>, Sheet>.Get(out var enumerableToCallWith);
        enumerableToCallWith.AddRange(sheetsEnumerable);

        var counter = new DisposableUsage(collectionObj);

        return new PooledReadonlySheetCollection(counter, enumerableToCallWith);
    }

    /// <summary>
    /// Same as the sheet overload, for DocumentChange entries.
    /// </summary>
    private static PooledReadonlySheetChangeCollection GetPooledCollection(IEnumerable<DocumentChange> changesEnumerable)
    {
        var collectionObj = CollectionPool<List<DocumentChange>, DocumentChange>.Get(out var enumerableToCallWith);
        enumerableToCallWith.AddRange(changesEnumerable);

        var counter = new DisposableUsage(collectionObj);

        return new PooledReadonlySheetChangeCollection(counter, enumerableToCallWith);
    }
}

/// <summary>
/// A typed struct that wrap a <see cref="PooledObject{T}"/> of a sheet list behind a '<see cref="DisposableUsage"/>', thus allowing to keep track of its usages and others lways use thread-safely
/// </summary>
public readonly struct PooledReadonlySheetCollection
{
    public readonly DisposableUsage counter;
    /// <summary>
    /// The list taken together with the pool handle that counter holds, exposed read-only to
    /// handlers.
    /// </summary>
    public readonly IReadOnlyCollection<Sheet> list;

    public PooledReadonlySheetCollection(DisposableUsage counter, IReadOnlyCollection<Sheet> list)
    {
        this.counter = counter;
        this.list = list;
    }
}

/// <summary>
/// A typed struct that wrap a <see cref="PooledObject{T}"/> of a document change list behind a '<see cref="DisposableUsage"/>', thus allowing to keep track of its usages and others lways use thread-safely
/// </summary>
public readonly struct PooledReadonlySheetChangeCollection
{
    public readonly DisposableUsage counter;
    public readonly IReadOnlyCollection<DocumentChange> list;

    public PooledReadonlySheetChangeCollection(DisposableUsage counter, IReadOnlyCollection<DocumentChange> list)
    {
        this.counter = counter;
        this.list = list;
    }
}
