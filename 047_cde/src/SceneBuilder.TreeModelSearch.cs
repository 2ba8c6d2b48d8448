/*
 * Runs a condition-based search over the tree model's CAD entities and returns a result code
 * together with the IDs of the selected entities. ITreeModel.Search runs the work on a background
 * task, saving the selected states beforehand and restoring them afterwards. ChangeSelection
 * compiles the condition into postfix form. It then repeats parallel execution steps over every
 * model connection and every accessible linked part until the search ends or the user cancels.
 * Cancellation is read from userCancelState throughout, and per-connection search state is reset
 * at the end so the next search starts clean.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using static ralveto.Utils;
using Log = amazon.lib.Log;

public sealed partial class SceneBuilder
{
 private partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback
    {
        /// <summary>
        /// res starts as UnexpectedError, so an exception before ChangeSelection returns yields
        /// that code with an empty list. Exceptions are logged here and never rethrown to the
        /// caller.
        /// </summary>
        async Task<ValueTuple<TreeModelResult, List<EntityID>>> ITreeModel.Search( Condition condition, bool doPruneBelow, bool Internal )
        {
            // Internal callers skip request_start, and the finally block below skips request_end
            // for them as well, keeping the two calls paired.
            if ( !Internal ) request_start( null, 0 );

            using BatchModeGuard batchGuard = new(this, true);
            // The batch guard declared above belongs to the whole method, so it stays active until
            // this task has been awaited.
            var searchAsync = Task.Run( async () =>
            {
                TreeModelResult res = TreeModelResult.UnexpectedError;
                List<EntityID> selectedItems = new List<EntityID>();

                try
                {
                    try
                    {
                        // Pairs with RestoreIsSelectedStates in the finally block, which runs even
                        // after an exception or a cancellation.
                        SaveIsSelectedStates();

                        res = await ChangeSelection( condition );

                        // Marks any cached selection count as stale, since the selection may have
                        // changed.
                        selectionCountValid = false;
                        if (res == TreeModelResult.OK)
                        {
                            foreach (var item in items)
                                foreach (var instIt in item.cad.instanceCadParts)
                                    if (instIt.AccessibleProps)
                                    {
                                        // With doPruneBelow, each accessible linked part prunes
                                        // below its selected states, and its revision is bumped so
                                        // the change can be detected.
                                        if ( doPruneBelow ) instIt.dbc.MakePruneBelow( instIt.dbc.IsSelectedStates, false );
                                        instIt.dbc.IsSelectedStates.IncRevision();
                                    }

                            // Selected IDs are gathered only on OK, so a cancelled or failed
                            // search returns an empty list.
                            this.getAllSelected( selectedItems );
                        }
                    }
                    catch ( Exception ex )
                    {
                        Log.Write( ex.ToString() );
                    }
                }
                finally
                {
                    RestoreIsSelectedStates();
                    
                    if ( !Internal ) 
                        request_end();
                }
                return (res, selectedItems);
            } );

            var result = await searchAsync;
            return (result.Item1, result.Item2);
        }
        public async Task<TreeModelResult> ChangeSelection(Condition condition)
        {
            // Both loop helpers fill this list through pushTask, then await and clear it in their
            // finally block. Because passes are awaited one after another, tasks from one pass
            // never carry into the next.
            var tasks = new List<Task>();
            int maxConcurrency = GlobalConfig.MaxConcurrency();

            // cads queues each model connection and links queues each accessible linked part.
            // Returns true on cancellation, but the finally block still awaits every task already
            // started.
            async Task<bool> loopCollection( Action<object> work, bool cads, bool links )
            {
                // A fresh semaphore per pass limits running work items to maxConcurrency.
                using (var concurrencySemaphore = new SemaphoreSlim(maxConcurrency, maxConcurrency))
                {
                    try
                    {
                        foreach ( var item in items )
                        {
                            if ( cads && pushTask( concurrencySemaphore, work, item.cad.dbc ) ) 
                                return true;
                                
                            if ( links )
                                foreach ( var instIt in item.cad.instanceCadParts )
                                    if ( instIt.AccessibleProps && pushTask( concurrencySemaphore, work, instIt.dbc ) )
                                        return true;
                        }
                    }
                    finally
                    {
                        await Task.WhenAll( tasks );

                        tasks.Clear();
                    }

                    return userCancelState.request; //true if user cancelled
                }
            }

            // Same pattern as loopCollection, but the work receives each entities factory itself
            // rather than a connection.
            async Task<bool> loopFactories( Action<object> work )
            {
                using (var concurrencySemaphore = new SemaphoreSlim(maxConcurrency, maxConcurrency))
                {
                    try
                    {
                        foreach ( var item in items )
                        {
                            if ( pushTask( concurrencySemaphore, work, item ) )
                                return true;
                        }
                    }
                    finally
                    {
                        await Task.WhenAll( tasks );

                        tasks.Clear();
                    }

                    return userCancelState.request; //true if user cancelled
                }
            }

            // The task blocks on the semaphore with the cancel token. If cancelled while waiting,
            // the work is skipped and nothing is released. Work exceptions are only logged, so
            // WhenAll never faults. Returns the cancel flag so the caller stops queuing.
            bool pushTask( SemaphoreSlim concurrencySemaphore, Action<object> work, object obj )
            {
                var task = Task.Factory.StartNew( ( obj )=> {
                    try
                    {
                        concurrencySemaphore.Wait(userCancelState.Token);
                    }
                    catch ( OperationCanceledException )
                    {
                        return;
                    }

                    try
                    {
                        work(obj);
                    }
                    catch ( Exception ex )
                    {
                        Log.Write($"exception in work [{ex.Message}]");
                    }
                    finally
                    {
                        TryReleaseSemaphore(concurrencySemaphore, "search");
                    }
                }, obj );
                    
                tasks.Add( task );
                    
                return userCancelState.request;
            }

            // With no items, the Search state is never touched and the result depends only on the
            // cancel flag.
            if ( items.Count > 0 )
            {
                try
                {
                    Search.Reset();

                    // isLink is true only for a SmartSelectionCondition whose IsLink is set; any
                    // other condition gives false.
                    var appendContext = new AppendContext
                    {
                        cancellationToken = userCancelState.Token,
                        isLink = (condition as SmartSelectionCondition)?.IsLink ?? false
                    };

                    var appendRes = await Search.Append( condition, appendContext );
                    if ( !appendRes.IsOk )
                    {
                        // A Cancel result maps to UserCancel; any other failure maps to
                        // UnexpectedError.
                        return appendRes.res == Result.Cancel ? TreeModelResult.UserCancel : TreeModelResult.UnexpectedError;
                    }

                    // The condition must be in postfix form before ExecStep runs on any
                    // connection.
                    Search.TranslateToPostfix( THIS.project );

                    restoreSelectionFromStorages();

                    // The step result is read only from the first model's connection, and it
                    // chooses the next pass for all connections.
                    var dbc = items[0].cad.dbc;

                    // exec linearly
                    do
                    {
                        Action<object> workBelowBool = ( state ) => {
                            var dbc = state as DBConnection;
                            dbc.MakePruneBelow( dbc.SearchContext.synced, dbc.SearchContext.isAnyParentSelected );
                        };

                        Action<object> workBelow = ( state ) => {
                            var dbc = state as DBConnection;
                            dbc.MakeBelow( dbc.SearchContext.synced, dbc.SearchContext.isAnyParentSelected );
                        };

                        Action<object> work = ( state ) => Search.ExecStep(state as DBConnection);

                        Action<object> setIsAnyParentSelected = (state) => (state as EntitiesFactoryCad).SearchSetIsAnyParentSelected();

                        // Each iteration runs one ExecStep on every model and linked-part
                        // connection in parallel.
                        if ( await loopCollection( work, true, true ) )   
                            break;

                        var resultStep  = dbc.SearchContext.resultStep;

                        // End finishes the search. Any other result besides Below and PruneBelow
                        // simply loops into another step.
                        if      ( resultStep == ResultExecStep.End ) break;

                        else if ( resultStep == ResultExecStep.Below )
                        {
                            // Order matters: models expand first, then factories derive
                            // isAnyParentSelected from them, then linked parts use that flag. On
                            // cancellation, continue reaches the while test and exits the loop.
                            if ( await loopCollection( workBelow, true, false ) ) continue;
                            if ( await loopFactories( setIsAnyParentSelected ) ) continue;
                            if ( await loopCollection( workBelow, false, true ) ) continue;
                        }
                        else if ( resultStep == ResultExecStep.PruneBelow )
                        {
                            if ( await loopCollection( workBelow, true, false ) ) continue;
                            if ( await loopFactories( setIsAnyParentSelected ) ) continue;
                            // PruneBelow differs from Below in its last pass, which prunes below on
                            // both models and linked parts instead of expanding linked parts.
                            if ( await loopCollection( workBelowBool, true, true ) ) continue;
                        }
                    }
                    while ( !userCancelState.request );
                }
                finally
                {
                    // Runs after success, failure or cancellation, clearing the shared Search
                    // state and every connection's SearchContext and pooled states.
                    Search.Reset();
                    
                    foreach (var entitiesFactory in items)
                    {
                        entitiesFactory.cad.dbc.SearchContext.Reset( entitiesFactory.cad.dbc );
                        entitiesFactory.cad.dbc.poolArrayStates.Reset();
                        foreach ( var part in entitiesFactory.cad.instanceCadParts )
                            if ( part.AccessibleProps )
                            {
                                part.dbc.SearchContext.Reset( (DBConnection)part.dbc );
                                part.dbc.poolArrayStates.Reset();
                            }
                    }
                }
            }

            // Even after a completed search, a cancel flag set during the final pass reports
            // UserCancel.
            return userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.OK;
        }
     }
}
