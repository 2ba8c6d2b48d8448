/*
 * Turns one popup result into a batch of search sets, one per value of the chosen property, run
 * through the scene operations queue. CreateBatchAsync fetches the property's values with a short
 * timeout and refuses the batch, with a message and a statistic, when there are more than
 * MaxBatchSizeLimit. Otherwise it rechecks the folder, optionally queues a new folder, and builds
 * one condition and one set per value. Each set is then prepared on a background task, and
 * overwritten and new sets are written through DataBridge, followed by a statistic. existingValues
 * carries the fetched values across these steps.
 */
using System;
using vim;
using aux;
using Styles;
using System.Linq;
using loader;
using amazon.lib;
using static ralveto.Project.Props5;
using System.Threading;
using static ralveto.Project.Props5.Search;
using System.Threading.Tasks;
using FindItems;

namespace SSet
{
    public class BatchSearchSetsCreator
    {
        /// <summary>
        /// Batches with more values than this are refused; exactly 1000 values is still allowed.
        /// </summary>
        private const int MaxBatchSizeLimit = 1000;
        private const string CannotCreateSearchsetsText = "SSet.BatchCreateSearchSetsPopup.CannotCreateSearchsets";
        private const string BatchSizeExceededErrorText = "SSet.BatchCreateSearchSetsPopup.BatchSizeExceededError";
        private const string NoFolderErrorText = "SSet.BatchCreateSearchSetsPopup.NoFolderError";
        private const float QuickRequestTimeoutSeconds = 0.6f;
        
        public enum SourcePopup
        {
            SearchSets = 0,
            Properties = 1,
            FindItems = 2
        }

        /// <summary>
        /// Settings shared by every set in a batch: condition operator, flags, resolution filter
        /// and pruning. The optional batchSource, when set, makes ConditionBuilder build each set
        /// instead of a single condition token.
        /// </summary>
        public class BaseSearchSetContext
        {
            public BatchSearchSetsBuildSource batchSource = null;
            public OpData selectedConditionOperation;
            public bool pruneBelowResult;
            public Set.ResolutionEnum resolutionFilter;
            public PropertyCondition.FlagsEnum flags;
            public SourcePopup sourcePopupForStatistics;
        }

        private readonly BatchCreateSearchSetsPopup.BatchCreateSearchSetsResult data;
        private readonly BaseSearchSetContext baseSearchSetContext;
        /// <summary>
        /// Loader of the running fetch; a new CreateBatchAsync on the same instance cancels it
        /// first.
        /// </summary>
        private ICancelable currentLoader;
        /// <summary>
        /// Filled by CreateBatchAsync and read both when sets are built and by the created
        /// statistic, whose Count is this list's size.
        /// </summary>
        private readonly System.Collections.Generic.List<ValueData> existingValues = new System.Collections.Generic.List<ValueData>();

        /// <summary>
        /// Default context: equality operator, default flags and resolution filter, no pruning and
        /// no batch source.
        /// </summary>
        public BatchSearchSetsCreator(BatchCreateSearchSetsPopup.BatchCreateSearchSetsResult data, SourcePopup sourcePopupForStatistics)
        {
            this.data = data;
            baseSearchSetContext = CreateDefaultSearchSetContext();
            baseSearchSetContext.sourcePopupForStatistics = sourcePopupForStatistics;
        }

        public BatchSearchSetsCreator(BatchCreateSearchSetsPopup.BatchCreateSearchSetsResult data, BaseSearchSetContext baseSearchSetContext)
        {
            this.data = data;
            this.baseSearchSetContext = baseSearchSetContext;
        }

        /// <summary>
        /// Returns whether the folder can receive the batch and shows the no-folder message when it
        /// cannot; Guid.Empty always passes.
        /// </summary>
        public static bool CheckFolderWithError(Guid folderGuid)
        {
            var result = CanSaveBatchToFolder(folderGuid);
            if (!result)
            {
                ShowNoFolderError();
            }
            return result;
        }

        public void CreateBatch_WithBlockerUi()
        {
            // Only enqueues CreateBatchAsync under this label; the queue supplies the cancellation
            // token it receives.
            SceneOperationsQueue.Instance.EnqueueThreadingOperation("CreateBatch_WithBlockerUi", CreateBatchAsync);
        }

        private async Task CreateBatchAsync(CancellationToken cancellationToken)
        {
            // Cancel any earlier load from this instance before starting a new one.
            currentLoader?.Cancel();
            var quickValuesLoader = new TreeModelCancelation();
            currentLoader = quickValuesLoader;

            var accessor = await TreeModelValuesLoader.TryGetAllValuesAccessAsync(data.property, quickValuesLoader, QuickRequestTimeoutSeconds);
            // Cleared after the fetch, so values from an earlier batch are never mixed in.
            existingValues.Clear();

            // Example: 1001 values shows the size message with 1001 and 1000, sends the rejection
            // statistic and creates nothing.
            if (accessor.ValuesCount > MaxBatchSizeLimit)
            {
                ShowBatchSizeExceededMessage(accessor.ValuesCount);
                SendBatchSizeExceededStat(accessor.ValuesCount);
                return;
            }

            // Copies every value, from index 0 to the count, into existingValues.
            accessor.Get(existingValues, 0, accessor.ValuesCount);

            await CreateSetsFromAccessedData(cancellationToken);
            // The early return for oversized batches skips this cleanup and the reset of
            // currentLoader.
            baseSearchSetContext.batchSource?.Cleanup();
            currentLoader = null;
        }

        private async Task CreateSetsFromAccessedData(CancellationToken cancellationToken)
        {
            // Checked again because the folder may have been removed after the popup closed.
            if (!CheckFolderWithError(data.selectedFolderGuid))
            {
                return;
            }

            // Concurrent queues because PrepareAndQueueAsync enqueues from thread-pool tasks.
            var setsToCreate = new System.Collections.Concurrent.ConcurrentQueue<MarkerSearchSet>();
            var setsToUpdate = new System.Collections.Concurrent.ConcurrentQueue<MarkerSearchSet>();

            var allSearchSets = new System.Collections.Generic.List<MarkerSearchSet>();
            DataBridge.LoadSearchSets(allSearchSets);
            // parent_guid is stored as a string, so the selected GUID is converted once for the
            // comparison below.
            var folderGuidString = data.selectedFolderGuid.ToString();

            // When two entries in the folder have the same name, the first one is used.
            var existingNamesInFolder = allSearchSets
                .Where(marker => marker.parent_guid == folderGuidString)
                .GroupBy(m => m.name)
                .ToDictionary(g => g.Key, g => g.First().GUID);

            // When a new folder is made, the name map is emptied, so every set in the batch is
            // created rather than overwriting a same-named set in the parent folder.
            var folderGuid = CreateFolderOrGetSelected(setsToCreate, existingNamesInFolder);

            var searchSetsCreated = await TryCreateSetsFromAllValuesTask(folderGuid, setsToUpdate, setsToCreate, existingNamesInFolder, cancellationToken);
            if (!searchSetsCreated)
            {

                return;
            }

            SaveInMemorySets(setsToUpdate, setsToCreate);
            SendStatForCreatedSets(setsToUpdate);
        }

        private async Task<bool> TryCreateSetsFromAllValuesTask(Guid parentFolderGuid,
            System.Collections.Concurrent.ConcurrentQueue<MarkerSearchSet> setsToUpdate,
            System.Collections.Concurrent.ConcurrentQueue<MarkerSearchSet> setsToCreate,
            System.Collections.Generic.IDictionary<string, Guid> existingNamesInFolder,
            CancellationToken cancellationToken)
        {
            var tasks = new System.Collections.Generic.List<Task>();
            foreach (var value in existingValues)
            {
                var propertyCondition = CreatePropertyCondition(value);
                var set = CreateSetForProperty(propertyCondition);
                if (set == null)
                {
                    // A value whose set cannot be built aborts the whole batch, so nothing is
                    // saved.
                    return false;
                }
                // Example: prefix "Doors Level " and value caption "L2" give "Doors Level L2"; a
                // name already in the folder sends the set to the update queue, any other name to
                // the create queue.
                var setName = data.namePrefix + value.GetCaption();
                var mss = GetOrCreateSearchset(setName, existingNamesInFolder, parentFolderGuid);
                var saveTo = existingNamesInFolder.ContainsKey(setName) ? setsToUpdate : setsToCreate;
                tasks.Add(Task.Run(async () => { await PrepareAndQueueAsync(mss, set, saveTo); }, cancellationToken));
            }

            await Task.WhenAll(tasks);

            // If cancellation was requested by the time all tasks finish, this reports failure and
            // nothing is saved.
            return !cancellationToken.IsCancellationRequested;
        }
        /// <summary>
        /// Only sets that the tree model reports as OK are queued; others are dropped without a
        /// message.
        /// </summary>
        internal static async Task PrepareAndQueueAsync(MarkerSearchSet mss, Set set, System.Collections.Concurrent.ConcurrentQueue<MarkerSearchSet> saveTo)
        {
            if (await ((SceneBuilder.ISceneProps)SceneBuilder.Instance.TreeModel).PrepareForSaveAsync(mss, set) == SceneBuilder.TreeModelResult.OK)
            {
                saveTo.Enqueue(mss);
            }
        }

        private void SaveInMemorySets(System.Collections.Concurrent.ConcurrentQueue<MarkerSearchSet> setsToUpdate,
            System.Collections.Concurrent.ConcurrentQueue<MarkerSearchSet> setsToCreate)
        {
            // Returns true after showing a message on failure. If the folder is gone, the
            // no-folder message is shown; otherwise the result text is shown.
            bool TryShowError(ResultInfo result)
            {
                if (!result.IsSucceeded)
                {
                    if (!CanSaveBatchToFolder(data.selectedFolderGuid))
                    {
                        ShowNoFolderError();
                    }
                    else
                    {
                        ShowUnexpectedError(result);
                    }

                    return true;
                }

                return false;
            }

            // Updates are written first; if they fail, the new sets, including any newly made
            // folder, are not added.
            if (setsToUpdate.Count > 0)
            {
                var updateResult = DataBridge.UpdateSearchSets(setsToUpdate.ToList());
                if (TryShowError(updateResult))
                {
                    return;
                }
            }

            if (setsToCreate.Count > 0)
            {
                var addResult = DataBridge.AddSearchSets(setsToCreate.ToList());
                TryShowError(addResult);
            }
        }

        /// <summary>
        /// Guid.Empty is accepted without a lookup; any other GUID must be loaded in
        /// Marker.api.SearchSets.
        /// </summary>
        private static bool CanSaveBatchToFolder(Guid folderGuid)
        {
            if (folderGuid == Guid.Empty)
            {
                return true;
            }

            var existing = Marker.api.SearchSets.GetLoaded(folderGuid);
            return existing != null;
        }

        /// <summary>
        /// For a known name, returns the loaded set so the update targets it; if that GUID is not
        /// loaded, a new set with the same name is built under the folder.
        /// </summary>
        private MarkerSearchSet GetOrCreateSearchset(string name, System.Collections.Generic.IDictionary<string, Guid> existingNamesInFolder, Guid folderGuid)
        {
            if (existingNamesInFolder.ContainsKey(name))
            {
                var guid = existingNamesInFolder[name];
                var loaded = Marker.api.SearchSets.GetLoaded(guid);
                return loaded ?? new MarkerSearchSet(MarkerSearchSet.NodeRole.ROLE_SET, name) { ParentGUID = folderGuid };
            }
            return new MarkerSearchSet(MarkerSearchSet.NodeRole.ROLE_SET, name) { ParentGUID = folderGuid };
        }

        /// <summary>
        /// The new folder is enqueued before any set, so it goes into the same AddSearchSets call
        /// ahead of its children. It gets shared edit access when its parent is shared.
        /// </summary>
        private Guid CreateFolderOrGetSelected(System.Collections.Concurrent.ConcurrentQueue<MarkerSearchSet> createdSets, System.Collections.Generic.IDictionary<string, Guid> existingNamesInFolder)
        {
            if (data.createNewFolder)
            {
                // The name is made unique against the parent folder's names before that map is
                // cleared.
                var uniqName = GetUniqName(data.newFolderName, existingNamesInFolder.Keys);
                existingNamesInFolder.Clear();

                var set = new MarkerSearchSet(MarkerSearchSet.NodeRole.ROLE_SETS, uniqName)
                {
                    ParentGUID = data.selectedFolderGuid,
                    share = (data.selectedFolderIsShared ? MarkerSearchSet.ShareEnum.SHARE_EDIT : MarkerSearchSet.ShareEnum.SHARE_NONE)
                };

                createdSets.Enqueue(set);

                return set.GUID;
            }

            return data.selectedFolderGuid;
        }

        private string GetUniqName(string name, System.Collections.Generic.IEnumerable<string> existing)
        {
            return DocumentHelperShared.GenerateNewName(name, existing.ToList());
        }

        /// <summary>
        /// Each condition compares the chosen category and property against exactly one value,
        /// using the context's operator and flags.
        /// </summary>
        private PropertyCondition CreatePropertyCondition(ValueData value)
        {
            var propertyConditionData = new PropertyConditionData()
            {
                Category = data.category,
                Property = data.property,
                Operation = baseSearchSetContext.selectedConditionOperation,
                Values = new System.Collections.Generic.List<ValueData>()
                {
                    value
                }
            };

            return HelperV5.CreatePropertyCondition(propertyConditionData, baseSearchSetContext.flags);
        }

        /// <summary>
        /// With a batchSource, the source rewrites the condition and ConditionBuilder builds the
        /// set, showing a message and returning null on failure; without one, the set comes from a
        /// single condition token.
        /// </summary>
        private Set CreateSetForProperty(PropertyCondition propertyCondition)
        {
            if (baseSearchSetContext.batchSource != null)
            {
                baseSearchSetContext.batchSource.ModifyBatchCondition(propertyCondition);

                var builder = new ConditionBuilder();
                var set = builder.TryBuildSearchSet(
                    baseSearchSetContext.batchSource,
                    baseSearchSetContext.pruneBelowResult,
                    baseSearchSetContext.resolutionFilter,
                    out var message);

                if (set == null)
                {
                    HelperV5.ShowOperationCannotBeExecutedMessage(message);
                }

                return set;
            }

            return HelperV5.GetSearchSetFromTokens(new System.Collections.Generic.List<Set.Token>()
                    {
                        HelperV5.CreateConditionToken(propertyCondition)
                    }, baseSearchSetContext.pruneBelowResult, baseSearchSetContext.resolutionFilter);
        }

        private static BaseSearchSetContext CreateDefaultSearchSetContext()
        {
            return new BaseSearchSetContext()
            {
                selectedConditionOperation = OpData.EqualOp,
                resolutionFilter = HelperV5.GetDefaultSSetResolutionFilter(),
                flags = HelperV5.GetDefaultPropertyConditionFlags(),
                pruneBelowResult = false,
            };
        }

        /// <summary>
        /// Count is the number of fetched values, not of sets saved; Overwritten counts the sets
        /// queued for update.
        /// </summary>
        private void SendStatForCreatedSets(System.Collections.ICollection setsToUpdate)
        {
            var statType = StatActionType.SSET_BATCH_SS_CREATED;
            var parameters = new System.Collections.Generic.Dictionary<string, string>();
            parameters.Add("Count", existingValues.Count.ToString());
            parameters.Add("Source", baseSearchSetContext.sourcePopupForStatistics.ToString());
            parameters.Add("Category", data.category.Caption);
            parameters.Add("Property", data.property.Caption);
            parameters.Add("NewFolder", data.createNewFolder.ToString());
            parameters.Add("FolderName", data.newFolderName);
            parameters.Add("Overwritten", setsToUpdate.Count.ToString());
            Statistics.AddStat(statType, parameters);
        }

        private void SendBatchSizeExceededStat(int accessorValuesCount)
        {
            var statType = StatActionType.SSET_BATCH_SS_CREATION_REJECTED;
            var parameters = new System.Collections.Generic.Dictionary<string, string>();
            parameters.Add("Limit", MaxBatchSizeLimit.ToString());
            parameters.Add("Count", accessorValuesCount.ToString());
            parameters.Add("Source", baseSearchSetContext.sourcePopupForStatistics.ToString());
            parameters.Add("Category", data.category.Caption);
            parameters.Add("Property", data.property.Caption);
            Statistics.AddStat(statType, parameters);
        }
        private static void ShowNoFolderError()
        {
            ShowError(NoFolderErrorText.LocalizeString());
        }
        private static void ShowUnexpectedError(ResultInfo result)
        {
            ShowError(string.Format(UserText.UnexpectedErrorFormat, result.ToString()));
        }

        private static void ShowBatchSizeExceededMessage(int valuesCount)
        {
            // The format receives the value count first, then the limit.
            ShowError(string.Format(BatchSizeExceededErrorText.LocalizeString(), valuesCount, MaxBatchSizeLimit));
        }

        /// <summary>
        /// All errors share one message box with the cannot-create header and a single OK button
        /// whose action is empty.
        /// </summary>
        private static void ShowError(string errorText)
        {
            SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(
                errorText,
                new MessageBoxContext()
                {
                    HeaderContext = new MessageBoxHeader(eMessageBoxHeaderType.Error, CannotCreateSearchsetsText.LocalizeString()),
                    Button1 = new MessageBoxButton(UserText.OK.LocalizeString(), () => { })
                });
        }
    }
}
