using UnityEngine;
using System;
using System.Collections.Generic;
using amazon.lib;
using static ralveto.Project.Props5;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public sealed partial class SceneBuilder {
	#region Tree Model Scene
	private partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback {

		/// <summary>
		/// Reads one fixed-layout record from a packed byte buffer. Returns false when the record
		/// would run past the end of the buffer, and item is then left as a default value.
		/// </summary>
		private unsafe bool getSelectionStorageSlotLIIL(byte[] storage, int indx, out vim.SearchProto.SelectionStorageItemLIIL item) {
			item = new vim.SearchProto.SelectionStorageItemLIIL();
			// Bounds check before the raw read: slot indx is readable only if its whole fixed-size
			// record lies inside the buffer. With a 24-byte record and a 100-byte buffer, indices
			// 0..3 pass and index 4 fails, because 5 * 24 = 120 exceeds 100.
			if ((indx + 1) * sizeof(vim.SearchProto.SelectionStorageItemLIIL) <= storage.Length) {
				fixed (byte* ptr = &storage[0]) {
					// Reinterprets the byte buffer as an array of records and copies out the
					// record at indx. This relies on the buffer holding tightly packed records of
					// exactly this struct's layout, starting at byte zero.
					item = ((vim.SearchProto.SelectionStorageItemLIIL*)ptr)[indx];
				}
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Rebuilds the entity lists of selection conditions from their stored slots. A cancel
		/// request leaves the current condition unfinished, so setItemsFromStorage is never reached
		/// for it.
		/// </summary>
		private void restoreSelectionFromStorages() {
			Search.ForeachPostfix(delegate (ralveto.Project.Props5.Search.Condition _condition) {
				_condition.TraverseStorages(delegate (ralveto.Project.Props5.Search.SelectionCondition selectionCondition) {
					if (userCancelState.request) return;
					// A condition is rebuilt only when it has stored data and either has no items
					// yet or its item count differs from the stored count. A condition whose count
					// already matches is left as it is.
					if (selectionCondition.Items == null && selectionCondition.storage_slot?.storage != null || selectionCondition.storage_slot?.storage != null && selectionCondition.storage_slot.count != selectionCondition.Items.Count) {
						var storage_slot = selectionCondition.storage_slot;
						List<EntityID> entities = new List<EntityID>(storage_slot.count);
						// Format 1 is a packed array of fixed-size records, read slot by slot.
						// Format 2 is a serialized message. Any other format produces an empty
						// list.
						if (storage_slot.storage_format == 1) {
							for (int i = 0; i < storage_slot.count; ++i) {
								if (userCancelState.request) return;
								vim.SearchProto.SelectionStorageItemLIIL item;
								if (getSelectionStorageSlotLIIL(storage_slot.storage, i, out item))
									restore(item, entities);
							}
						} else if (storage_slot.storage_format == 2) {
							// A payload that fails to deserialize is logged and not rethrown, so
							// the condition still receives whatever entities were collected,
							// possibly none.
							try {
								var items = vim.SearchProto.SelectionStorageItemsLIILS.Deserialize(storage_slot.storage);
								if (items.items != null) {
									foreach (var item in items.items) {
										if (userCancelState.request) return;
										restore(item, entities);
									}
								}
							} catch (Exception e) {
								amazon.lib.Log.Write(e.ToString());
							}
						}
						// Runs even when format 2 parsing threw, so the condition ends up holding
						// a list built from the storage rather than keeping stale items.
						selectionCondition.setItemsFromStorage(entities);
					}
				});
			});
		}

		#region ISwitchback
		Task<(TreeModelResult result, List<EntityID> selected)> ITreeModelSwitchback.SearchCondition(ralveto.Project.Props5.Search.Condition condition) {
			return SafeSearchAsync(condition);
		}
		#endregion

		/// <summary>
		/// Releases the semaphore without letting an exception escape, for example from releasing
		/// more times than it was acquired. The failure is logged under the caller's name.
		/// </summary>
		private void TryReleaseSemaphore(System.Threading.SemaphoreSlim concurrencySemaphore, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "") {
			try {
				concurrencySemaphore.Release();
			}
			catch (Exception e) {
				Log.WriteError(memberName + ".TryReleaseSemaphore", e);
			}
		}

		/// <summary>
		/// Marks every entity whose triangles overlap the six section-box planes, then lets the
		/// group resolver extend the marks to whole objects. Nothing happens unless the part can be
		/// drawn, has a tree, and exactly six planes are given.
		/// </summary>
		private void doSectionBoxtCondition(ralveto.Project.Props5.ArrayStates states, ralveto.Project.Props5.DBConnection dbc, ralveto.Project.Props5.Search.SectionBoxCondition condition) {
			if (dbc.ownerObject is InstanceCadPartRegular instanceCadPartRegular && instanceCadPartRegular.AccessibleDraw) {
				if (instanceCadPartRegular.cadPart.tree != null && condition.Sectioncuts != null && condition.Sectioncuts.Count == 6) {
					var planes = new Plane[6];
					for (int i = 0; i < 6; i++) {
						vim.Marker.Plane p = condition.Sectioncuts[i];
						planes[i] = new Plane(aux.TypeHelperShared.ToV3(p.normal), p.dist);
					}
					// The planes are given in world space. Transforming them by the part's matrix
					// puts them in the same space as the tree before the overlap test.
					TransformPlanes(instanceCadPartRegular.matrix, planes, planes);
					instanceCadPartRegular.cadPart.tree.reportPlanesOverlappingNodex((int subPart, int triangleIndex, Code _) => {
						// Packs the subpart and triangle into one map index: the subpart goes into
						// the high bits and the triangle into the low 16 bits. Subpart 2 with
						// triangle 5 gives 131077.
						int mapIndx = (subPart << 16) | triangleIndex;
								// Indices outside the map are skipped instead of throwing, and a
								// negative index is skipped too.
								if (mapIndx < 0 || mapIndx >= dbc.objectToEntityMap.Length) {
							return;
						}
						var entityId = dbc.objectToEntityMap[mapIndx];
						states.Set(entityId, true);
					}, planes);
					SelectionResolver.GroupResolveSelection(states, dbc);
				}
			}
		}

#if REPEAT_OF_SETSELECTIONASYNCINTERNAL // older copy of setSelectionAsyncInternal in SceneBuilder.TreeModelSetSelection.cs (the one built, through SetSelectionAsync in SceneBuilder.Overloads.cs: a selector per drawable part)
		/// <summary>
		/// Selects by selection box across all factories on a worker thread. It stops at the first
		/// factory that does not report Ok, so later factories are left untouched.
		/// </summary>
		public async Task<TreeModelResult> SetSelectionAsync(SelectBox.SelectBoxContours selectBox, SelectionTypeEnum selectionType, bool includeTransparent = true, bool partialSelection = false, SelectionResolver.SelectionResolutionType selectionResolutionType = SelectionResolver.SelectionResolutionType.FirstObject, TreeModelCancelToken token = null, double timeoutInSec = 0) {
			if (selectBox.BoxPlanes.Length == 0) {
				Log.Write("SetSelectionAsync break: planes is empty");
				return TreeModelResult.UnexpectedError;
			}
			// This refuses to run while the changed-visual-state cache is locked. The
			// null-conditional means a null Instance also counts as "not zero" and is refused.
			if (Instance?.ChangedVisualStateCacheLockCounter != 0) {
				Log.Write("SetSelectionAsync break: ChangedVisualStateCacheLockCounter != 0"); 
				return TreeModelResult.UnexpectedError;
			}
			request_start(token, timeoutInSec);
			using(var batch = new BatchModeGuard(this)) {
				TreeModelResult result;
				List<SceneBuilderTool.SelectBoxObjectSelector> selectors = new List<SceneBuilderTool.SelectBoxObjectSelector>();
				result = await Task.Run(() => {
					try {
					foreach (var factory in items) {
						SceneBuilderTool.SelectBoxObjectSelector selector = factory.CreateSelectBoxObjectSelector(selectBox, selectionType, includeTransparent, partialSelection, selectionResolutionType);
						selectors.Add(selector);
						TreeModelResult res = factory.SetIsSelected(selector);
						if (res != TreeModelResult.Ok) {
							return res;
						}
					}
					return TreeModelResult.Ok;
					} finally {
						request_end();
					}
				});
				// Sent after the batch work but inside the guard, so listeners are told even when
				// a factory failed partway through.
				THIS.sendChangedVisualState(new ChangedVisualState { Selection = true });
				return result;
			}
		}
#endif

		/// <summary>
		/// Snapshots the selection flags of each factory and of each part with accessible props.
		/// The cached count is invalidated because a later restore can change it.
		/// </summary>
		internal void SaveIsSelectedStates() {
			foreach (var factory in items) {
				factory.cad.dbc.SaveIsSelectedStates();
				foreach (var cadParts in factory.cad.instanceCadParts) {
					if (cadParts.AccessibleProps) {
						cadParts.dbc.SaveIsSelectedStates();
					}
				}
			}
			selectionCountValid = false;
		}
		
		internal void RestoreIsSelectedStates() {
			foreach (var factory in items) {
				factory.cad.dbc.RestoreIsSelectedStates();
				foreach (var cadParts in factory.cad.instanceCadParts) {
					if (cadParts.AccessibleProps) {
						cadParts.dbc.RestoreIsSelectedStates();
					}
				}
			}
			selectionCountValid = false;
		}		

		/// <summary>
		/// Copies the current selection flags into pooled arrays, keyed by factory id and by part
		/// entity id. The caller must hand the result to FreeSelectedStates so the arrays go back
		/// to their pools.
		/// </summary>
		SelectedStatesCadData GetSelectedStates() {
			Dictionary<string, ralveto.Project.Props5.ArrayStates> stateDictionary = new Dictionary<string, ralveto.Project.Props5.ArrayStates>();
			foreach (var factory in items) {
				var selectedStates = factory.cad.dbc.poolArrayStates.Get();
				selectedStates.Set(factory.cad.dbc.IsSelectedStates);
				string id = factory.EntitiesFactoryId.ToString();
				stateDictionary[id] = selectedStates;
				foreach (var cadParts in factory.cad.instanceCadParts) {
					if (cadParts.AccessibleProps) {
						var cadPartsSelectedStates = cadParts.dbc.poolArrayStates.Get();
						cadPartsSelectedStates.Set(cadParts.dbc.IsSelectedStates);
						string cadPartsid = cadParts.entityID.ToString();
						stateDictionary[cadPartsid] = cadPartsSelectedStates;
					}
				}
			}
			return new SelectedStatesCadData { SelectedStates = stateDictionary };
		}

		/// <summary>
		/// Ids that are missing from the dictionary leave that factory or part unchanged. Parts
		/// that have lost prop access are skipped.
		/// </summary>
		void RestoreSelectedStates(SelectedStatesCadData selectedStatesCadData) {
			Dictionary<string, ralveto.Project.Props5.ArrayStates> stateDictionary = selectedStatesCadData.SelectedStates;
			foreach (var factory in items) {
				string id = factory.EntitiesFactoryId.ToString();
				if (stateDictionary.TryGetValue(id, out ralveto.Project.Props5.ArrayStates storedStates)) {
					factory.cad.dbc.IsSelectedStates.Set(storedStates);
				}
				foreach (var cadParts in factory.cad.instanceCadParts) {
					if (cadParts.AccessibleProps) {
						string cadPartsid = cadParts.entityID.ToString();
						if (stateDictionary.TryGetValue(cadPartsid, out ralveto.Project.Props5.ArrayStates storedCadPartsStates)) {
							cadParts.dbc.IsSelectedStates.Set(storedCadPartsStates);
						}
					}
				}
			}
			selectionCountValid = false;
		}

		/// <summary>
		/// Returns each stored array to the pool of the factory or part that currently matches its
		/// id. An array whose id no longer matches is not returned to any pool here.
		/// </summary>
		void FreeSelectedStates(SelectedStatesCadData selectedStatesCadData) {
			Dictionary<string, ralveto.Project.Props5.ArrayStates> stateDictionary = selectedStatesCadData.SelectedStates;
			foreach (var factory in items) {
				string id = factory.EntitiesFactoryId.ToString();
				if(stateDictionary.TryGetValue(id, out ralveto.Project.Props5.ArrayStates storedStates)) {
					factory.cad.dbc.poolArrayStates.Put(storedStates);
				}
				foreach (var cadParts in factory.cad.instanceCadParts) {
					if (cadParts.AccessibleProps) {
						string cadPartsid = cadParts.entityID.ToString();
						if(stateDictionary.TryGetValue(cadPartsid, out ralveto.Project.Props5.ArrayStates storedCadPartsStates)) {
							cadParts.dbc.poolArrayStates.Put(storedCadPartsStates);
						}
					}
				}
			}
		}
		
		public void SetIsSelected(EntityID entityID, bool value) {
			setIsSelected(entityID, value, false);
		}
		
		/// <summary>
		/// Passing skipWaitingMainThread = true lets code already running inside a busy operation
		/// select entities without waiting on itself, which would deadlock.
		/// </summary>
		private void setIsSelected(EntityID entityID, bool value, bool skipWaitingMainThread) {
			IEntitiesFactory factory = TryGetFactory(entityID);
			if (factory == null) {
				return;
			}
			if (!skipWaitingMainThread) {
				WaitUnBusyMainThread();
			}
			factory.EntitySetIsSelected(entityID, value);
			// The smart selection mirrors each individual change so it stays in step with the
			// per-entity flags.
			if (value)
				smartSelection.Select(entityID);
			else
				smartSelection.Unselect(entityID);
			smartSelectionChanged = true;
			THIS.sendChangedVisualState(new ChangedVisualState { Selection = true });
		}

		public bool GetIsSelected(EntityID entityID) {
			return getIsSelected(entityID, false);
		}

		bool getIsSelected(EntityID entityID, bool isInternalInvoke) {
			IEntitiesFactory factory = TryGetFactory(entityID);
			if (factory != null) {
				if (!isInternalInvoke) {
					WaitUnBusyMainThread();
				}
				return factory.EntityGetIsSelected(entityID);
			}
			return false;
		}

		public bool GetIsSelectedInHierarchy(EntityID entityID) {
			IEntitiesFactory factory = TryGetFactory(entityID);
			if (factory != null) {
				WaitUnBusyMainThread();
				// Rebuilds the hierarchy states before reading them, since they may be stale. The
				// lowercase variant below skips both the wait and the rebuild.
				MakeSelectedStatesInInHierarchy();
				return factory.EntityGetIsSelectedInHierarchy(entityID);
			}
			return false;
		}

		public bool getIsSelectedInHierarchy(EntityID entityID) {
			IEntitiesFactory factory = TryGetFactory(entityID);
			return factory != null && factory.EntityGetIsSelectedInHierarchy(entityID);
		}

		public void SetIsPostSelected(EntityID entityID, bool value) {
			IEntitiesFactory factory = TryGetFactory(entityID);
			if (factory == null) {
				return;
			}
			WaitUnBusyMainThread();
			factory.EntitySetIsPostSelected(entityID, value);
			postSelectionCountValid = false;
			THIS.sendChangedVisualState(new ChangedVisualState { PostSelection = true });
		}

		/// <summary>
		/// Copies the selected range [indx, indx + count) into the post-selection. The range is
		/// clamped to the selected count. With 10 selected, indx 8 and count 5 copy 2. Returns the
		/// number copied.
		/// </summary>
		public int SetPostSelectedFromSelected(int indx, int count) {
			WaitUnBusyMainThread();
			if (indx < 0 || indx >= CountSelected || count <= 0) {
				return 0;
			}
			if (indx + count > CountSelected) {
				count = CountSelected - indx;
			}
			int count1 = count;
			int fitemidx = 0;
			foreach (var factory in items) {
				// Walks the factories in order. fitemidx is the global index where the current
				// factory's selected items begin, and indx advances as each factory consumes part
				// of the range. Factories with nothing selected are skipped without moving
				// fitemidx.
				int factory_count = factory.CountSelected;
				if (factory_count > 0) {
					int cnt1 = factory.SetPostSelectedFromSelected(fitemidx, indx, count1);
					indx += cnt1;
					count1 -= cnt1;
					if (count1 <= 0) {
						break;
					}
					fitemidx += factory_count;
				}
			}
			// A nonzero remainder means the per-factory counts added up to less than the clamped
			// range. This is only logged.
			if (count1 != 0) {
				Log.Write("OOPS!!! TreeModel.SetPostSelectedFromSelected.cnt = {0}", count1);
			}
			postSelectionCountValid = false;
			THIS.sendChangedVisualState(new ChangedVisualState { PostSelection = true });
			return count - count1;
		}
		
		public bool GetIsPostSelected(EntityID entityID) {
			IEntitiesFactory factory = TryGetFactory(entityID);
			if (factory != null) {
				WaitUnBusyMainThread();
				return factory.EntityGetIsPostSelected(entityID);
			}
			return false;
		}
		
		public bool GetIsAnyChildsSelected(EntityID entityID) { 
			WaitUnBusyMainThread();
			// An empty id means the root, so the answer checks every factory.
			if (entityID.IsEmpty) {
				foreach (var item in items) {
					if (item.IsSelected || item.IsAnyChildsSelected) {
						return true;
					}
				}
			} else {
				IEntitiesFactory factory = TryGetFactory(entityID);
				return factory?.EntityIsAnyChildsSelected(entityID) ?? false;
			}
			return false;
		}

		public int GetAllSelectedChildrenCount(EntityID entityID) {
			WaitUnBusyMainThread();
			if (entityID.IsEmpty) {
				return CountSelected;
			}
			IEntitiesFactory factory = TryGetFactory(entityID);
			return factory?.EntityGetAllSelectedChildrenCount(entityID) ?? 0;
		}

		public IEnumerable<EntityID> GetChildrenIsSelectedOrIsAnyChildsSelected(EntityID entityID) {
			WaitUnBusyMainThread();
			if (entityID.IsEmpty) {
				foreach (var item in items) {
					if (item.IsSelected || item.IsAnyChildsSelected) {
						yield return item.EntitiesFactoryEntityID;
					}
				}
				yield break;
			}
			IEntitiesFactory factory = TryGetFactory(entityID);
			if (factory != null) {
				foreach (var item in factory.EntityChildrenIsSelectedOrIsAnyChildsSelected(entityID)) {
					yield return item;
				}
			}
		}

		/// <summary>
		/// Entities already covered by a selection higher in the hierarchy are replaced by their
		/// selected descendants. All other entities pass through unchanged.
		/// </summary>
		public IEnumerable<EntityID> PruneBelowWithoutHeads(IEnumerable<EntityID> entities) {
			foreach (var item in entities) {
				if (GetIsSelectedInHierarchy(item)) {
					foreach (var child in GetChildrenIsSelectedOrIsAnyChildsSelected(item)) {
						yield return child;
					}
				} else {
					yield return item;
				}
			}
		}

		/// <summary>
		/// The count is set to zero and marked valid directly, so clearing everything does not
		/// trigger a recount. This must come after the smartSelectionChanged assignment, which
		/// invalidates the count.
		/// </summary>
		void unSelectedAll() {
			smartSelection.Reset();
			smartSelectionChanged = true;
			selectionCountValid = true;
			selectionCount = 0;
			unSelectAllItems();
			unPostSelectedAll();
		}

		void unSelectAllItems() {
			foreach (var item in items) {
				item.unSelectAll();
			}
		}		
		
		public void UnSelectedAll() {
			WaitUnBusyMainThread();
			unSelectedAll();
			THIS.sendChangedVisualState(new ChangedVisualState { Selection = true });
		}

		/// <summary>
		/// Collects the post-selected entities first, because deselecting changes the
		/// post-selection while it is being iterated. Grouping the changes makes them raise their
		/// notifications together.
		/// </summary>
		public void DeselectPostSelectedInSelected() {
			List<EntityID> list = new List<EntityID>();
			GetPostSelected(list, 0, CountPostSelected);
			using (var _changedVisualState = new CollectChangedVisualState(false)) {
				list.ForEach(delegate (EntityID x) {
					SetIsSelected(x, value: false);
				});
				UnPostSelectedAll();
			}
		}
		
		void unPostSelectedAll() {
			postSelectionCountValid = true;
			postSelectionCount = 0;
			foreach (var item in items) {
				item.unPostSelectAll();
			}
		}

		public void UnPostSelectedAll() {
			WaitUnBusyMainThread();
			unPostSelectedAll();
			THIS.sendChangedVisualState(new ChangedVisualState { PostSelection = true });
		}
				
		public int CountSelected { 
			get {
				WaitUnBusyMainThread();
				return countSelected;
			} 
		}
		
		/// <summary>
		/// A lazy total: while the cached value is invalid, each factory recounts, and the sum is
		/// cached until the next invalidation.
		/// </summary>
		int countSelected {
			get {
				if (!selectionCountValid) {
					int count = 0;
					foreach (var item in items) {
						item.UpdateCountSelected();
						count += item.CountSelected;
					}
					selectionCount = count;
					selectionCountValid = true;
				}
				return selectionCount;
			}
		}   

		public int CountPostSelected { 
			get {
				WaitUnBusyMainThread();
				return countPostSelected;
			} 
		}
		
		int countPostSelected {
			get {
				if (!postSelectionCountValid) {
					int count = 0;
					foreach (var item in items) {
						item.UpdateCountPostSelected();
						count += item.CountPostSelected;
					}
					postSelectionCount = count;
					postSelectionCountValid = true;
				}
				return postSelectionCount;
			}
		}

		public int GetAllSelected(List<EntityID> buffer) {
			return GetSelected(buffer, 0, CountSelected);
		}
		
		public int GetSelected(List<EntityID> buffer, int indx, int count) {
			WaitUnBusyMainThread();
			return getSelected(buffer, indx, count);
		}

		int getAllSelected(List<EntityID> buffer) {
			return getSelected(buffer, 0, countSelected);
		}
		
		/// <summary>
		/// The same ranged walk as SetPostSelectedFromSelected, with no wait, for callers that are
		/// already inside a busy operation.
		/// </summary>
		int getSelected(List<EntityID> buffer, int indx, int count) {
			if (indx < 0 || indx >= countSelected || count <= 0) {
				return 0;
			}
			if (indx + count > countSelected) {
				count = countSelected - indx;
			}
			int count1 = count;
			int fitemidx = 0;
			foreach (var factory in items) {
				int factory_count = factory.CountSelected;
				if (factory_count > 0) {
					int cnt1 = factory.GetSelected(fitemidx, buffer, indx, count1);
					indx += cnt1;
					count1 -= cnt1;
					if (count1 <= 0) {
						break;
					}
					fitemidx += factory_count;
				}
			}
			if (count1 != 0) {
				Log.Write("OOPS!!! TreeModel.GetSelected.cnt = {0}", count1);
			}
			return count - count1;
		}
		
		public int GetAllPostSelected(List<EntityID> buffer) {
			return GetPostSelected(buffer, 0, CountPostSelected);
		}
		
		public int GetPostSelected(List<EntityID> buffer, int indx, int count) {
			WaitUnBusyMainThread();
			if (indx < 0 || indx >= CountPostSelected || count <= 0) {
				return 0;
			}
			if (indx + count > CountPostSelected) {
				count = CountPostSelected - indx;
			}
			int count1 = count;
			int fitemidx = 0;
			foreach (var factory in items) {
				int factory_count = factory.CountPostSelected;
				if (factory_count > 0) {
					int cnt1 = factory.GetPostSelected(fitemidx, buffer, indx, count1);
					indx += cnt1;
					count1 -= cnt1;
					if (count1 <= 0) {
						break;
					}
					fitemidx += factory_count;
				}
			}
			if (count1 != 0) {
				Log.Write("OOPS!!! TreeModel.GetPostSelected.cnt = {0}", count1);
			}
			return count - count1;
		}

		/// <summary>
		/// Returns true when correcting the post-selection against the selection changed its size.
		/// An empty post-selection returns false at once.
		/// </summary>
		public bool CorrectPostSelectedFromSelected() {
			WaitUnBusyMainThread();
			int pc = countPostSelected;
			if (pc == 0) {
				return false;
			}
			foreach (var item in items) {
				item.CorrectPostSelectedFromSelected();
			}
			postSelectionCountValid = false;
			return pc != countPostSelected;
		}

		public int GetAllSelectedAndNotPostSelected(List<EntityID> buffer) {
			WaitUnBusyMainThread();
			int count = 0; 
			foreach (var item in items) {
				if (item.CountSelected > 0) {
					count += item.GetAllSelectedAndNotPostSelected(buffer);
				}					
			}
			return count;			
		}

		public int GetPathSelected(List<int> index, List<EntityID> buffer, int indx, int count) {
			WaitUnBusyMainThread();
			if (indx < 0 || indx >= CountSelected || count <= 0) {
				return 0;
			}
			if (indx + count > CountSelected) {
				count = CountSelected - indx;
			}
			int count1 = count;
			int fitemidx = 0;
			foreach (var factory in items) {
				int factory_count = factory.CountSelected;
				if (factory_count > 0) {
					int cnt1 = factory.GetPathSelected(fitemidx, index, buffer, indx, count1);
					indx += cnt1;
					count1 -= cnt1;
					if (count1 <= 0) {
						break;
					}
					fitemidx += factory_count;
				}
			}
			if (count1 != 0) {
				Log.Write("OOPS!!! TreeModel.GetPathSelected.cnt = {0}", count1);
			}
			return count - count1;
		}

		void InvalidSelectedStatesInInHierarchy() {
			foreach (var item in items) {
				item.InvalidSelectedStatesInInHierarchy();
			}
		}

		public void MakeSelectedStatesInInHierarchy() {
			foreach (var item in items) {
				item.MakeSelectedStatesInInHierarchy();
			}
		}
		
		/// <summary>
		/// Skipped while batch mode is on, so batched changes reach the visuals once, after the
		/// batch ends.
		/// </summary>
		public void UpdateVisualSelected() {
			if (!IsBatchMode && smartSelectionChanged) {
				MakeSelectedStatesInInHierarchy();
				smartSelectionChanged = false;
				foreach (var item in items) {
					item.updateVisualSelected();
				}
			}
		}

		/// <summary>
		/// An empty selection counts as "not all hidden".
		/// </summary>
		public bool IsAllSelectedAreHidden() {
			if (CountSelected == 0) {
				return false;
			}
			foreach (var item in items) {
				if (!item.IsAllSelectedAreHidden()) {
					return false;
				}
			}
			return true;
		}

		public bool GetIsHiden(EntityID entityID) {
			var factory = TryGetFactory(entityID);
			return factory?.EntityGetIsHidden(entityID) ?? false;
		}

		public bool GetIsHidenInHierarchy(EntityID entityID) {
			var factory = TryGetFactory(entityID);
			return factory?.EntityGetIsHiddenInHierarchy(entityID) ?? false;
		}

#if SCENEBUILDER14_HIDDEN_STATES // repeat of GetAllHiddenAndUnloadedStates in SceneBuilder.Phase7.cs (per factory, with the zones)
		/// <summary>
		/// Stops at the first factory that returns null, so factories after it are not listed.
		/// </summary>
		public IEnumerable<KeyValuePair<int, ralveto.Project.Props5.ArrayStates>> GetAllHiddenAndUnloadedStates() {
			foreach (var item in items) {
				var f = item.GetAllHiddenAndUnloadedStates();
				if (f == null) {
					yield break;
				}
				yield return f;
			}
		}
#endif

		public bool GetIsRequired(EntityID entityID) {
			var factory = TryGetFactory(entityID);
			return factory?.EntityGetIsRequired(entityID) ?? false;
		}

		public bool GetIsRequiredInHierarchy(EntityID entityID) {
			var factory = TryGetFactory(entityID);
			return factory?.EntityGetIsRequiredInHierarchy(entityID) ?? false;
		}

		/// <summary>
		/// Replaces the whole selection with the search result. Only an Ok result is recorded in
		/// the smart selection. The busy state is cleared in the finally block even when the search
		/// throws.
		/// </summary>
		public async Task<TreeModelResult> SetIsSelectedAsync(ralveto.Project.Props5.Search.Condition condition, TreeModelCancelToken token = null, double timeout_sec = 0) {
			request_start(token, timeout_sec);
			using (var batch = new BatchModeGuard(this)) {
				TreeModelResult result = await Task.Run(async () => {
					TreeModelResult res = TreeModelResult.UnexpectedError;
					try {
						unSelectedAll();
						res = await ChangeSelection(condition);
						if (res == TreeModelResult.Ok) {
							if (condition is ralveto.Project.Props5.Search.SmartSelectionCondition SmartSelectionCondition) {
								smartSelection.internalSet(SmartSelectionCondition, true);
							} else {
								smartSelection.Items.Add(condition);
							}
							smartSelectionChanged = true;
							InvalidSelectedStatesInInHierarchy();
						}
					} catch (Exception e) {
						Log.Write(e.ToString());
					} finally {
						request_end();
					}
					return res;
				});
				THIS.sendChangedVisualState(new ChangedVisualState { Selection = true });
				return result;
			}
		}
		
		/// <summary>
		/// Fire-and-forget wrapper. The result is handed to the callback, which is wrapped in
		/// tryCatchAnswer.
		/// </summary>
		public async void RequestSetIsSelected(ralveto.Project.Props5.Search.Condition condition, Action<TreeModelResult> answer) {
			var res = await SetIsSelectedAsync(condition);
			tryCatchAnswer(answer, res);
		}
		
#if SCENEBUILDER14_CLASH_ELEMENTS // repeat of the clash selection run by ClashGroupSelection (SceneBuilder.Phase7.cs), which the method below starts
		/// <summary>
		/// Selects both entities of every clash in either group. The clash chosen by clashIndex is
		/// not selected; its points instead go into the animation info. Positive indexes count into
		/// the normal group from 0, and negative indexes point into the red group as -1 for item 0,
		/// -2 for item 1, and so on.
		/// </summary>
		public async Task<TreeModelResult> SetIsSelectedClashAsync(vim.Marker marker, int? clashIndex) {
			var clash_group = marker.clash;
			bool valid_clash_group = clash_group != null && clash_group.Items != null && clash_group.Items.Count != 0;
			var rclash_group = marker.rclash;
			bool valid_rclash_group = rclash_group != null && rclash_group.Items != null && rclash_group.Items.Count != 0;
			if (!valid_clash_group && !valid_rclash_group) {
				return TreeModelResult.UnexpectedError;
			}
			request_start();
			using (var batch = new BatchModeGuard(this)) {
				var result = await Task.Run(()=> {
					try {
						unSelectedAll();
						int clash_count = valid_clash_group ? clash_group.Items.Count : 0;
						int rclash_count = valid_rclash_group ? rclash_group.Items.Count : 0;
						AnimateClashIndexInfo animateClashIndexInfo = default(AnimateClashIndexInfo);
						uint mask = 0u;
						if (valid_clash_group && clash_count != 0) {
							// The index must lie within [0, clash_count) to count as chosen in the
							// normal group.
							bool clashAnim = clashIndex != null && 0 <= clashIndex.Value && clashIndex.Value < clash_count;
							for (int i = 0; i < clash_count; i++) {
								vim.Marker.ClashElement clash = clash_group.Items[i];
								if (clashAnim && clashIndex.Value == i) {
									animateClashIndexInfo.indexClosestPointOfA = clash.indexClosestPointOfA;
									animateClashIndexInfo.indexClosestPointOfB = clash.indexClosestPointOfB;
									animateClashIndexInfo.clashType = clash.clashType;
									mask = clash.hierarchyMask;
								} else {
									vim.Marker.ClashElement clash2 = clash;
									// Passes true for skipWaitingMainThread because this runs
									// while busy. Waiting here would deadlock.
									setIsSelected(IdentifiedObjectUtils.GetEntityIDFromId(clash2.guidA, TryGetFactory(null, clash2.guidA)), true, true);
									vim.Marker.ClashElement clash3 = clash;
									setIsSelected(IdentifiedObjectUtils.GetEntityIDFromId(clash3.guidB, TryGetFactory(null, clash3.guidB)), true, true);
								}
							}
						}
						if (valid_rclash_group && rclash_count != 0) {
							bool rclashAnim = clashIndex != null && clashIndex < 0 && clashIndex >= -rclash_count;
							int j = 0;
							for (; j < rclash_count; j++) {
								vim.Marker.ClashElement rclash = rclash_group.Items[j];
								if (rclashAnim && clashIndex.Value == -j - 1) {
									animateClashIndexInfo.redClashIndexClosestPointOfA = rclash.indexClosestPointOfA;
									animateClashIndexInfo.redClashIndexClosestPointOfB = rclash.indexClosestPointOfB;
									animateClashIndexInfo.redClashType = rclash.clashType;
									if (valid_clash_group && clash_count != 0) {
										animateClashIndexInfo.highlightedRedClash = true;
									} else {
										mask = rclash.hierarchyMask;
									}
								} else {
									vim.Marker.ClashElement rclash2 = rclash;
									setIsSelected(IdentifiedObjectUtils.GetEntityIDFromId(rclash2.guidA, TryGetFactory(null, rclash2.guidA)), true, true);
									vim.Marker.ClashElement rclash3 = rclash;
									setIsSelected(IdentifiedObjectUtils.GetEntityIDFromId(rclash3.guidB, TryGetFactory(null, rclash3.guidB)), true, true);
								}
							}
						}
						return TreeModelResult.Ok;
					} finally {
						request_end();
					}
				});
				THIS.sendChangedVisualState(new ChangedVisualState { Selection = true });
				return result;
			}
		}

#endif

		/// <summary>
		/// Selects the entities of the marker's clashes (only the one at clashIndex when given), as
		/// ClashGroupSelection does; a marker without clashes gives UnexpectedError.
		/// </summary>
		public async Task<TreeModelResult> SetIsSelectedClashAsync(vim.Marker marker, int? clashIndex) {
			var selection = new ClashGroupSelection { scene = this, clash_group = marker.clash, rclash_group = marker.rclash, clashIndex = clashIndex };
			selection.valid_clash_group = selection.clash_group?.Items?.Count > 0;
			selection.valid_rclash_group = selection.rclash_group?.Items?.Count > 0;
			if (!selection.valid_clash_group && !selection.valid_rclash_group) {
				return TreeModelResult.UnexpectedError;
			}
			request_start();
			using (var batch = new BatchModeGuard(this)) {
				var result = await Task.Run(selection.execute);
				THIS.sendChangedVisualState(new ChangedVisualState { Selection = true });
				return result;
			}
		}

		public EntityID? LastInteracted { get; private set; }
		public void SetLastInteracted(EntityID? entity) { 
			LastInteracted = entity;
			THIS.sendChangedVisualState(new ChangedVisualState { LastInteracted = true });
		}

		public bool IsBusy { get { return busy; } }

		public void RequestCancel(TreeModelCancelToken token = null) {
			// The token records which operation it belongs to. A token from an earlier operation
			// has a stale busy_count, so it cannot cancel a newer one.
			if (token != null && token.busy_count != busy_count) {
				return;
			}
			lock (userCancelState) {
				if(IsBusy && !userCancelState.request) {
					userCancelState.request = true;
					foreach (var item in items) {
						// Interrupts SQLite queries that are in progress so that long searches
						// stop promptly instead of running until the next cancel check.
						item.SQLiteConnectionInterrupt();
					}
				}
			}
		}

		public void Cancel(TreeModelCancelToken token = null) {
			if (token != null && token.busy_count != busy_count) {
				return;
			}
			RequestCancel(token);
			WaitUnBusyMainThread();
		}

		public bool IsCancelRequested { get { return userCancelState.request; } }
		
		public void ThrowIfCancellationRequested() {
			userCancelState.Token.ThrowIfCancellationRequested();
		}

		/// <summary>
		/// Blocks the caller, polling every 10 ms, until the current operation ends. Calling it
		/// from inside that operation never returns.
		/// </summary>
		public void WaitUnBusyMainThread() {
			while(IsBusy) {
				System.Threading.Thread.Sleep(10);
			}
		}

		/// <summary>
		/// Starts an operation: waits for the previous one to end, clears the cancel flag, and
		/// gives this operation a new busy_count for token matching.
		/// </summary>
		void request_start(TreeModelCancelToken token = null, double timeout_sec = 0) {
			WaitUnBusyMainThread();
			userCancelState.request = false;
			busy = true;            
			busy_count++;
			if (token != null) {
				token.busy_count = busy_count;
			}
			if (timeout_sec > 0) {
				// The timeout captures this operation's count, so a timer that fires after the
				// operation ended, or after a newer one started, does nothing.
				var cnt = busy_count;
				vim.MainThreadActions.Add(timeout_sec, delegate {
					if (cnt == busy_count) {
						RequestCancel();
					}
				});
			}
		}

		void request_end() {
			lock (userCancelState) {
				userCancelState.request = false;
				busy = false;
				// Incrementing here as well makes tokens and timers from the finished operation
				// stale.
				busy_count++;
			}
		}

		/// <summary>
		/// Setting this to true invalidates the cached selection count. The counter increases on
		/// every set, whether true or false, so observers can tell that a change happened.
		/// </summary>
		bool smartSelectionChanged {
			get { return _smartSelectionChanged; }
			set {
				_smartSelectionChanged = value;
				if (value) {
					selectionCountValid = false;
				}
				_smartSelectionChangedCounter++;
			}
		}

		public bool IsBatchMode { get { return batchModeCounter > 0; } }
    }
	#endregion
}
