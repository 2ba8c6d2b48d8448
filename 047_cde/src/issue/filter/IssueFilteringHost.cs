/*
 * Coordinates issue filtering and sorting by wrapping three objects: an IssueFilteringCore that
 * holds the filter rules, a MarkerComparerBase that holds the sort order, and an
 * IssuePresetListCore that holds saved presets. Each public filter setter follows the same steps:
 * it mutates the core through one shared change accumulator, re-detects which preset (if any) now
 * matches both the rules and the sorting, and raises OnFiltersChanged. Sorting setters change the
 * comparer and write the result back to the current preset when that preset has a save prefix. The
 * constructor subscribes to many external sources; many of their handlers pass a set of affected
 * rule types to presetsList.CheckPresetsForBeingBroken. Consumers that need to know which rule
 * types changed register their own accumulator through ConnectChangeAccumulatorHandler.
 */
using aux;
using Date.Filter;
using issue.filter.sheet;
using issue.sorting;
using System;
using System.Collections.Generic;
using vim;
using ralveto;
using System.Linq;
using UnityEngine;

namespace issue.filter
{
	public class IssueFilteringHost
	{
		/// <summary>
		/// Shared instance resolved through LSingleton; the constructor is where every event
		/// subscription of this host is made.
		/// </summary>
		public static IssueFilteringHost Instance => LSingleton<IssueFilteringHost>.Instance;

		/// <summary>
		/// Read side given to subscribers: they poll HasChange per rule type and then call
		/// ConsumeAllChanges to start a fresh window.
		/// </summary>
		public interface IChangeAccumulator
		{
			bool HasChange(IssueFilterRuleType ruleType);

			void ConsumeAllChanges();
		}

		/// <summary>
		/// Implements both the public read interface and the core's write interface;
		/// AddRuleTypeChange is reached only through ChangeAccumulatorCompound.
		/// </summary>
		private class ChangeAccumulator : IChangeAccumulator, IssueFilteringCore.IChangeAccumulator
		{
			/// <summary>
			/// A set, so repeated changes to the same rule type between two consumptions collapse
			/// into one entry.
			/// </summary>
			private HashSet<IssueFilterRuleType> ruleTypeChanges;

			public ChangeAccumulator()
			{
				ruleTypeChanges = new HashSet<IssueFilterRuleType>();
			}

			/// <summary>
			/// Copy constructor: the new accumulator starts with the other's pending, not yet
			/// consumed, rule types.
			/// </summary>
			public ChangeAccumulator(ChangeAccumulator other)
			{
				ruleTypeChanges = new HashSet<IssueFilterRuleType>(other.ruleTypeChanges);
			}

			public bool HasChange(IssueFilterRuleType ruleType)
			{
				return ruleTypeChanges.Contains(ruleType);
			}

			/// <summary>
			/// Clears every recorded type, not only the ones the caller checked; HasChange then
			/// returns false for all types until the core reports new changes.
			/// </summary>
			public void ConsumeAllChanges()
			{
				ruleTypeChanges.Clear();
			}

			public void AddRuleTypeChange(IssueFilterRuleType ruleType)
			{
				ruleTypeChanges.Add(ruleType);
			}
		}

		/// <summary>
		/// Fan-out handed to IssueFilteringCore: each change the core reports is recorded in every
		/// registered child, so each consumer clears its own copy independently.
		/// </summary>
		private class ChangeAccumulatorCompound : IssueFilteringCore.IChangeAccumulator
		{
			private List<ChangeAccumulator> children = new List<ChangeAccumulator>();

			public void AddRuleTypeChange(IssueFilterRuleType ruleType)
			{
				// With no children a reported change is simply dropped.
				foreach (ChangeAccumulator child in children)
				{
					child.AddRuleTypeChange(ruleType);
				}
			}

			public IChangeAccumulator AddChangeAccumulator()
			{
				// Seeds only from children[0]. If the first child still holds {BySheets}, the new
				// child also starts with BySheets pending, even if other children have already
				// consumed it.
				ChangeAccumulator changeAccumulator = ((children.Count > 0) ? new ChangeAccumulator(children[0]) : new ChangeAccumulator());
				children.Add(changeAccumulator);
				return changeAccumulator;
			}
		}

		public event Action OnSortingChanged;

		public event Action OnFiltersChanged;

		public event Action OnCurrentSheetChanged;

		public event Action OnSelectedSheetsChanged;

		public event Action OnFilterAvailabilityChanged;

		/// <summary>
		/// Live rule state; GetFilteringCoreClone hands out copies made through its copy
		/// constructor.
		/// </summary>
		private readonly IssueFilteringCore filteringCore;

		public List<ralveto.Project.Sheet> currentSelectedSheets => filteringCore.currentSelectedSheets;

		public ralveto.Project.Sheet currentSheet => filteringCore.currentSheet;

		public IIssueFilteringDataProvider coreReadonlyAccess => filteringCore;

		public IssuePresetListCore presetsList { get; }

		public MarkerComparerBase markerComparer { get; }

		/// <summary>
		/// Preset whose filtering and sorting equal the current state, or null when none does; most
		/// mutators recompute it through TryFindCurrentPreset.
		/// </summary>
		public PresetCore currentPreset { get; private set; }

		/// <summary>
		/// Preset last applied through ApplyPreset. The reset methods clear it, and so does
		/// deletion of it on the API side; TryFindCurrentPreset prefers it and
		/// GetPossiblePresetsForUpdate uses it as the default target.
		/// </summary>
		public PresetCore lastUIClickedPreset { get; private set; }

		/// <summary>
		/// One compound passed to every core mutation, so all connected accumulators record the
		/// same rule types.
		/// </summary>
		private ChangeAccumulatorCompound changeAccumulatorCompound = new ChangeAccumulatorCompound();

		/// <summary>
		/// Chooses what the custom cluster filter targets: clash pairs through customClashFilter,
		/// or issue GUIDs through the core.
		/// </summary>
		private bool isClashGroupMode;

		/// <summary>
		/// Null until ConnectCustomClashFilter is given one; while null, SetCustomClashesFilter
		/// reports false.
		/// </summary>
		private ICustomClashFilterRequest customClashFilter;

		public event Action<string> OnSearchFilterChanged;

		public IssueFilteringHost()
		{
			markerComparer = new MarkerComparerBase();
			markerComparer.SetPrimarySortingOptions(SortingPreset.DEFAULT.primary);
			markerComparer.SetSecondarySortingOptions(SortingPreset.DEFAULT.secondary);
			markerComparer.SetUnreadOption(SortingPreset.DEFAULT.unreadFirst);
			filteringCore = new IssueFilteringCore();
			filteringCore.OnSelectedSheetsChanged += FilteringCore_OnSelectedSheetsChanged;
			presetsList = new IssuePresetListCore(filteringCore);
			Marker.api.OnPropChanged += Vim_Marker_api_OnPropChanged;
			Marker.api.OnClashesExistChanged += Vim_Marker_api_OnClashesExistChanged;
			Marker.api.FilterPresets.OnAdded += API_HandleFilterPresetsAdded;
			Marker.api.FilterPresets.OnChanged += API_HandleFilterPresetsChanged;
			Marker.api.FilterPresets.OnDeleted += API_HandleFilterPresetsDeleted;
			Marker.api.FilterPresets.OnReordered += API_HandleFilterPresetsReordered;
			// Added, removed and changed sheets are handled alike: only the BySheets rule type is
			// re-checked.
			SheetsEventDispatcher.Instance.OnAddedSheets += delegate(PooledReadonlySheetCollection _)
			{
				HandleSheetsChanged();
			};
			SheetsEventDispatcher.Instance.OnRemovedSheets += delegate(PooledReadonlySheetCollection _)
			{
				HandleSheetsChanged();
			};
			SheetsEventDispatcher.Instance.OnChangedSheets += delegate(PooledReadonlySheetCollection _)
			{
				HandleSheetsChanged();
			};
			LSingleton<services.MissingStampTracker>.Instance.OnUpdated += HandleStampTrackerUpdated;
			LSingleton<services.MissingAssigneeTracker>.Instance.OnCollectionChanged += HandleAssigneeTrackerUpdated;
			LSingleton<SheetsTagsCollector>.Instance.OnAdded += delegate
			{
				HandleSheetTagsChanged();
			};
			LSingleton<SheetsTagsCollector>.Instance.OnFullRefreshed += HandleSheetTagsChanged;
			LSingleton<services.CompaniesTracker>.Instance.OnCompaniesChanged += HandleCompaniesTrackerUpdated;
			LSingleton<services.DepartmentsTracker>.Instance.OnDepartmentsChanged += HandleDepartmentsTrackerUpdated;
			LSingleton<services.LocationsTracker>.Instance.OnLocationsChanged += HandleLocationsTrackerUpdated;
			Markers2 singleton = Singleton<Markers2>.Instance;
			singleton.OnTagsChanged += HandleTagsChanged;
			singleton.OnPermissionsChanged += Markers2_OnPermissionsChanged;
			singleton.OnMarkersAdded += delegate
			{
				UpdateCustomStatusesData();
			};
			singleton.OnLoadedProjectChanged += HandleLoadedProjectChanged;
			singleton.OnLoadFiltersWhenProjectOpen += HandleLoadFiltersWhenProjectOpen;
			RuntimePropertiesShared.Instance.IsProcoreRfiIntegrationActive.OnChanged += IsProcoreIssueIntegrationActive_OnChanged;
			// A project change only re-announces filter availability; the loaded-project reset is
			// handled by HandleLoadedProjectChanged.
			LoadedProject.OnProjectWasChanged += delegate
			{
				FireFilterAvailabilityChanged();
			};
			CustomStatusHelper.OnEvvirelPlusCustomStatusesChanged += FireFilterAvailabilityChanged;
			// Starts from the CURRENT_ISSUES preset, which also replaces the default sorting set
			// above with that preset's sorting.
			ResetToCurrentIssues();
			cde.DocIssuesTracker.Instance.OnWasChanged += HandleAttachedDocsChanged;
		}

		/// <summary>
		/// Each caller gets its own accumulator. Only changes reported after this call reach it,
		/// apart from the pending changes copied from the first accumulator.
		/// </summary>
		public IChangeAccumulator ConnectChangeAccumulatorHandler()
		{
			return changeAccumulatorCompound.AddChangeAccumulator();
		}

		/// <summary>
		/// Calling with no argument stores null, which disconnects any previous clash filter.
		/// </summary>
		public void ConnectCustomClashFilter(ICustomClashFilterRequest customClashFilter = null)
		{
			this.customClashFilter = customClashFilter;
		}

		public bool MatchFilter(MarkerComponent markerComponent)
		{
			return filteringCore.MatchFilter(markerComponent);
		}

		public IFilteringPreset GetCurrentRules()
		{
			return filteringCore.GetCurrentRules();
		}

		/// <summary>
		/// lastUIClickedPreset is cleared so a reset is not later preferred as a user pick.
		/// ApplyPresetInternal is told not to notify, so OnFiltersChanged fires once from here.
		/// </summary>
		public void ResetToCurrentIssues()
		{
			lastUIClickedPreset = null;
			ApplyPresetInternal(presetsList.CURRENT_ISSUES, callChanges: false);
			OnFiltersChanged?.Invoke();
		}

		public void ResetToALLIssues()
		{
			lastUIClickedPreset = null;
			ApplyPresetInternal(presetsList.ALL_ISSUES, callChanges: false);
			OnFiltersChanged?.Invoke();
		}

		/// <summary>
		/// Recorded as the user's pick before applying, which gives it priority in later
		/// TryFindCurrentPreset matches.
		/// </summary>
		public void ApplyPreset(PresetCore presetCore)
		{
			lastUIClickedPreset = presetCore;
			ApplyPresetInternal(presetCore, callChanges: true);
		}

		/// <summary>
		/// Order: set the rules into the core, then apply sorting (raising OnSortingChanged), then
		/// silently clear the cluster and search filters so leftovers don't narrow the preset's
		/// result. If either reset actually changes something, it recomputes currentPreset through
		/// TryFindCurrentPreset and overrides the direct assignment below.
		/// </summary>
		private void ApplyPresetInternal(PresetCore presetCore, bool callChanges)
		{
			currentPreset = presetCore;
			filteringCore.ApplyPreset(presetCore.filteringPreset, changeAccumulatorCompound);
			// A preset without its own sorting is applied with the default sorting.
			ApplySortingPreset(presetCore.sortingPreset ?? SortingPreset.DEFAULT);
			ResetCustomClusterFilter(callChanges: false);
			ResetCustomSearchFilter(callChanges: false);
			if (callChanges)
			{
				OnFiltersChanged?.Invoke();
			}
		}

		/// <summary>
		/// Raises OnSortingChanged even when nothing differs, and does not persist the sorting to
		/// any preset.
		/// </summary>
		private void ApplySortingPreset(SortingPreset preset)
		{
			// Legacy presets are normalised first, so the comparer never receives Unread as a sort
			// type through this path.
			preset = FixOldSortingPreset(preset);
			markerComparer.SetPrimarySortingOptions(preset.primary);
			markerComparer.SetSecondarySortingOptions(preset.secondary);
			markerComparer.SetUnreadOption(preset.unreadFirst);
			this.OnSortingChanged?.Invoke();
		}

		public SortingPreset GetCurrentSortingAsPreset()
		{
			return new SortingPreset(markerComparer.GetPrimarySortingOptions(), markerComparer.GetSecondarySortingOptions(), markerComparer.IsUnreadFirst());
		}

		public void SetPrimarySortingAscending(bool ascending)
		{
			markerComparer.SetPrimarySortingAscending(ascending);
			// Persisting happens before notification, so listeners see the preset already holding
			// the new sorting.
			TrySaveSortingToCurrentPreset();
			this.OnSortingChanged?.Invoke();
		}

		public void SetSecondarySortingAscending(bool ascending)
		{
			markerComparer.SetSecondarySortingAscending(ascending);
			TrySaveSortingToCurrentPreset();
			this.OnSortingChanged?.Invoke();
		}

		public void SetPrimarySortingType(SortingType type)
		{
			// Choosing a new type also resets its direction to that type's default.
			markerComparer.SetPrimarySortingOptions(type, type.GetDefaultAscending());
			TrySaveSortingToCurrentPreset();
			this.OnSortingChanged?.Invoke();
		}

		public void SetSecondarySortingType(SortingType type)
		{
			markerComparer.SetSecondarySortingOptions(type, type.GetDefaultAscending());
			TrySaveSortingToCurrentPreset();
			this.OnSortingChanged?.Invoke();
		}

		public void ToggleUnreadFirstSorting()
		{
			// Flips the flag; the comparer decides how unread markers are ordered relative to the
			// primary and secondary keys.
			markerComparer.SetUnreadOption(!markerComparer.IsUnreadFirst());
			TrySaveSortingToCurrentPreset();
			this.OnSortingChanged?.Invoke();
		}

		public bool IsCurrentSortingPreset(SortingPreset sortingPreset)
		{
			return sortingPreset.IsSame(GetCurrentSortingAsPreset());
		}

		/// <summary>
		/// Only presets that have an entry in preset2savePrefix are persisted; for any other preset
		/// the change lives only in the comparer.
		/// </summary>
		private void TrySaveSortingToCurrentPreset()
		{
			if (currentPreset != null && presetsList.preset2savePrefix.TryGetValue(currentPreset, out var prefix))
			{
				SortingPreset sortingPreset = GetCurrentSortingAsPreset();
				currentPreset.UpdateSortingPreset(sortingPreset);
				SortingPreset.SaveSorting(prefix, sortingPreset);
			}
		}

		/// <summary>
		/// Turns the old use of Unread as a sort type into the unreadFirst flag. Primary Unread
		/// with secondary X gives unreadFirst, primary X and default secondary. Both Unread gives
		/// unreadFirst with both keys at default. Primary X with secondary Unread keeps X and
		/// resets the secondary only.
		/// </summary>
		private SortingPreset FixOldSortingPreset(SortingPreset preset)
		{
			if (preset.primary.type == SortingType.Unread)
			{
				preset.unreadFirst = true;
				if (preset.secondary.type == SortingType.Unread)
				{
					preset.primary = SortingPreset.DEFAULT.primary;
				}
				else
				{
					preset.primary = preset.secondary;
				}
				preset.secondary = SortingPreset.DEFAULT.secondary;
			}
			if (preset.secondary.type == SortingType.Unread)
			{
				preset.secondary = SortingPreset.DEFAULT.secondary;
			}
			return preset;
		}

		/// <summary>
		/// True only when exactly one sheet is selected and its UUID equals sh's. A null sheet
		/// gives false, and so does a given checkMode that differs from the core's mode.
		/// </summary>
		public bool IsSelectedOnlyThisSheetFilter(ralveto.Project.Sheet sh, SheetFilterMode? checkMode = null)
		{
			if (sh == null)
			{
				return false;
			}
			if (checkMode.HasValue && checkMode != filteringCore.SheetFilterMode)
			{
				return false;
			}
			List<ralveto.Project.Sheet> list = filteringCore.currentSelectedSheets;
			return list != null && list.Count == 1 && list[0].UUID == sh.UUID;
		}

		/// <summary>
		/// True when the state differs from the reset default: no preset matches, the match isn't
		/// CURRENT_ISSUES, or resettable custom filters are active.
		/// </summary>
		public bool HasChanges()
		{
			return currentPreset == null || currentPreset != presetsList.CURRENT_ISSUES || filteringCore.HasResetableCustomFilters();
		}

		/// <summary>
		/// Returns a copy, so callers may reorder it freely. The index stays -1 when there is no
		/// current preset or it is not in the list.
		/// </summary>
		public List<PresetCore> GetCopyOfCurrentPresets(out int currentSelectedPresetIndex)
		{
			currentSelectedPresetIndex = -1;
			List<PresetCore> list = new List<PresetCore>(presetsList.GetPresetsListLink());
			if (currentPreset != null)
			{
				currentSelectedPresetIndex = list.FindIndex((PresetCore core) => core == currentPreset);
			}
			return list;
		}

		private void FilteringCore_OnSelectedSheetsChanged()
		{
			OnSelectedSheetsChanged?.Invoke();
		}

		/// <summary>
		/// OnCurrentSheetChanged fires first. The filter follows the new sheet only when a
		/// current-sheet filter is active, and only then does OnFiltersChanged fire.
		/// </summary>
		public void SetCurrentSheet(ralveto.Project.Sheet sheet)
		{
			filteringCore.SetCurrentSheet(sheet);
			OnCurrentSheetChanged?.Invoke();
			if (filteringCore.HasCurrentSheetFilter)
			{
				filteringCore.SetFilterByCurrentSheet(changeAccumulatorCompound);
				currentPreset = TryFindCurrentPreset();
				OnFiltersChanged?.Invoke();
			}
		}

		public bool HasFilterByCurrentSheetCreatedOn()
		{
			return filteringCore.HasCurrentSheetFilter && filteringCore.SheetFilterMode == SheetFilterMode.CreatedOn;
		}

		public void SetFilterByCurrentSheet()
		{
			filteringCore.SetFilterByCurrentSheet(changeAccumulatorCompound);
			currentPreset = TryFindCurrentPreset();
			OnFiltersChanged?.Invoke();
		}

		/// <summary>
		/// Unlike the other setters, this replaces all rules, resets sorting and custom filters,
		/// and leaves lastUIClickedPreset untouched.
		/// </summary>
		public void SetFilterByAttachedDocs(cde.CDEId id)
		{
			PresetCore presetCore = presetsList.CreateByAttachedDocsPreset(id);
			ApplyPresetInternal(presetCore, callChanges: true);
		}

		public void SetFilterByIssueLocation(info.IssueLocationPropType type, string value)
		{
			filteringCore.SetFilterByIssueLocation(type, value, changeAccumulatorCompound);
			currentPreset = TryFindCurrentPreset();
			OnFiltersChanged?.Invoke();
		}

		public void SetFilterByGrids(string gridX, string gridY)
		{
			filteringCore.SetFilterByGrids(gridX, gridY, changeAccumulatorCompound);
			currentPreset = TryFindCurrentPreset();
			OnFiltersChanged?.Invoke();
		}

		/// <summary>
		/// Same pattern as the other setters: mutate the core through the compound, re-detect the
		/// matching preset, then notify.
		/// </summary>
		public void ClearFilter(IssueFilterRuleType ruleType)
		{
			filteringCore.ClearFilter(ruleType, changeAccumulatorCompound);
			currentPreset = TryFindCurrentPreset();
			OnFiltersChanged?.Invoke();
		}

		public void SetFilterByDate(IssueFilterRuleType ruleType, IDateFilterRule rule)
		{
			filteringCore.SetFilterByDate(ruleType, rule, changeAccumulatorCompound);
			currentPreset = TryFindCurrentPreset();
			OnFiltersChanged?.Invoke();
		}

		public void SetListFilterMode(IssueFilterRuleType ruleType, IssueFilterMode mode)
		{
			filteringCore.SetListFilterMode(ruleType, mode, changeAccumulatorCompound);
			currentPreset = TryFindCurrentPreset();
			OnFiltersChanged?.Invoke();
		}

		public void ToggleListFilterSingleElement(IssueFilterRuleType ruleType, string element)
		{
			filteringCore.ToggleListFilterSingleElement(ruleType, element, changeAccumulatorCompound);
			currentPreset = TryFindCurrentPreset();
			OnFiltersChanged?.Invoke();
		}

		public void ToggleListFilterMultiElements(IssueFilterRuleType ruleType, IEnumerable<string> elements, bool isToggled)
		{
			filteringCore.ToggleListFilterMultiElements(ruleType, elements, isToggled, changeAccumulatorCompound);
			currentPreset = TryFindCurrentPreset();
			OnFiltersChanged?.Invoke();
		}

		public void SetSheetFilterMode(SheetFilterMode mode)
		{
			filteringCore.SetSheetFilterMode(mode, changeAccumulatorCompound);
			currentPreset = TryFindCurrentPreset();
			OnFiltersChanged?.Invoke();
		}

		public void SetSheetTagsFilterMode(SheetFilterMode mode)
		{
			filteringCore.SetSheetTagsFilterMode(mode, changeAccumulatorCompound);
			currentPreset = TryFindCurrentPreset();
			OnFiltersChanged?.Invoke();
		}

		public void ResetSheetFilter()
		{
			filteringCore.ResetSheetFilter(changeAccumulatorCompound);
			currentPreset = TryFindCurrentPreset();
			OnFiltersChanged?.Invoke();
		}

		/// <summary>
		/// Preference order resolves ties between presets with identical rules: the last clicked
		/// preset, then CURRENT_ISSUES, then the first match in list order. Returns null when
		/// nothing matches.
		/// </summary>
		private PresetCore TryFindCurrentPreset()
		{
			List<PresetCore> presetsListLink = presetsList.GetPresetsListLink();
			PresetCore presetCore = presetsList.CURRENT_ISSUES;
			if (lastUIClickedPreset != null && IsCurrentPreset(lastUIClickedPreset))
			{
				return lastUIClickedPreset;
			}
			if (presetCore != null && IsCurrentPreset(presetCore))
			{
				return presetCore;
			}
			foreach (PresetCore item in presetsListLink)
			{
				if (IsCurrentPreset(item))
				{
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// A match needs both equal rules and equal sorting; a preset without sorting matches only
		/// the default sorting.
		/// </summary>
		private bool IsCurrentPreset(PresetCore presetCore)
		{
			SortingPreset preset = presetCore.sortingPreset ?? SortingPreset.DEFAULT;
			return filteringCore.IsCurrentPreset(presetCore.filteringPreset) && IsCurrentSortingPreset(preset);
		}

		/// <summary>
		/// Personal presets are always offered, shared ones only with rights. The index defaults to
		/// 0 even for an empty list, so callers must check Count.
		/// </summary>
		public List<PresetCore> GetPossiblePresetsForUpdate(out int defaultUpdateIndex)
		{
			List<PresetCore> presetsListLink = presetsList.GetPresetsListLink();
			bool canChangeSharedPresets = presetsList.hasRights;
			List<PresetCore> list = presetsListLink.FindAll((PresetCore core) => core.type == PresetCore.pType.PERSONAL || core.type == PresetCore.pType.SHARED && canChangeSharedPresets);
			defaultUpdateIndex = 0;
			if (lastUIClickedPreset != null)
			{
				defaultUpdateIndex = list.FindIndex((PresetCore p) => p == lastUIClickedPreset);
				if (defaultUpdateIndex < 0)
				{
					defaultUpdateIndex = 0;
				}
			}
			return list;
		}

		/// <summary>
		/// The new preset goes to the API, not straight into presetsList. currentPreset picks it up
		/// only if presetsList already holds it when TryFindCurrentPreset runs.
		/// </summary>
		public void CreatePresetFromCurrentFilters(string caption)
		{
			IFilteringPreset currentRules = GetCurrentRules();
			SortingPreset currentSortingAsPreset = GetCurrentSortingAsPreset();
			List<PresetCore> presetsListLink = presetsList.GetPresetsListLink();
			// The caption is made unique against the existing presets before the API preset is
			// built.
			caption = IssueFiltersHelper.GetUniqueName(caption, presetsListLink);
			List<MarkerFilterPreset.Rule> rules = IssueFiltersHelper.CreateApiRulesFromLocal(currentRules);
			MarkerFilterPreset.SortingPreset sorting = IssueFiltersHelper.CreateApiSortingFromLocal(currentSortingAsPreset);
			MarkerFilterPreset preset = new MarkerFilterPreset(caption, MarkerFilterPreset.ShareEnum.Everyone, rules, sorting);
			Marker.api.FilterPresets.Add(new List<MarkerFilterPreset> { preset });
			presetsList.SaveCurrentOrder();
			currentPreset = TryFindCurrentPreset();
		}

		public void UpdatePresetByCurrentFilters(PresetCore presetCore)
		{
			IFilteringPreset currentRules = GetCurrentRules();
			SortingPreset currentSortingAsPreset = GetCurrentSortingAsPreset();
			List<PresetCore> presetsListLink = presetsList.GetPresetsListLink();
			// Lookup is by GUID, so a stale PresetCore instance still resolves; an unknown GUID
			// does nothing.
			int num = presetsListLink.FindIndex((PresetCore p) => p.GUID == presetCore.GUID);
			if (num >= 0)
			{
				PresetCore presetCore2 = presetsListLink[num];
				UpdatePresetData(presetCore2, currentSortingAsPreset, currentRules);
			}
		}

		private void UpdatePresetData(PresetCore presetToUpdate, SortingPreset sorting, IFilteringPreset filtering)
		{
			// Edits the loaded API object in place and submits it through Change; a missing API
			// preset is only logged.
			MarkerFilterPreset loaded = Marker.api.FilterPresets.GetLoaded(presetToUpdate.GUID);
			if (loaded != null)
			{
				loaded.Rules = IssueFiltersHelper.CreateApiRulesFromLocal(filtering);
				loaded.Sorting = IssueFiltersHelper.CreateApiSortingFromLocal(sorting);
				Marker.api.FilterPresets.Change(new List<MarkerFilterPreset> { loaded });
				currentPreset = TryFindCurrentPreset();
			}
			else
			{
				Debug.LogError("UpdatePresetRules: could not find api preset to update: " + presetToUpdate.nameStr);
			}
		}

		private void Vim_Marker_api_OnClashesExistChanged()
		{
			RefreshPropertyRules();
			FireFilterAvailabilityChanged();
		}

		private void FireFilterAvailabilityChanged()
		{
			OnFilterAvailabilityChanged?.Invoke();
		}

		private void Vim_Marker_api_OnPropChanged(Marker.PropEnum prop)
		{
			// Only the single rule type mapped from the changed property is re-checked.
			HashSet<IssueFilterRuleType> changedRules = new HashSet<IssueFilterRuleType> { IssueFiltersHelper.GetRuleType(prop) };
			HandleFilterIdsSetChanged(changedRules);
		}

		private void RefreshPropertyRules()
		{
			// Every property-based rule type is re-checked, as the set of available properties may
			// have changed.
			HashSet<IssueFilterRuleType> issueFilterRuleTypes = IssueFiltersHelper.GetPropRuleTypes();
			HandleFilterIdsSetChanged(issueFilterRuleTypes);
		}

		private void API_HandleFilterPresetsAdded(List<MarkerFilterPreset> apiPresets)
		{
			presetsList.HandlePresetsAdded(apiPresets);
		}

		private void API_HandleFilterPresetsDeleted(List<MarkerFilterPreset> apiPresets)
		{
			presetsList.HandlePresetsDeleted(apiPresets);
			// Forgets the user's pick if it was deleted, so TryFindCurrentPreset cannot return a
			// removed preset.
			if (lastUIClickedPreset != null && apiPresets.Any((MarkerFilterPreset x) => x.GUID == lastUIClickedPreset.GUID))
			{
				lastUIClickedPreset = null;
			}
			currentPreset = TryFindCurrentPreset();
		}

		private void API_HandleFilterPresetsReordered()
		{
			ApplyAPIOrderToPresets();
		}

		private void API_HandleFilterPresetsChanged(List<MarkerFilterPresetChanges> apiPresetsChanges)
		{
			presetsList.HandlePresetsChanged(apiPresetsChanges);
			currentPreset = TryFindCurrentPreset();
		}

		private void HandleLoadedProjectChanged(ralveto.Project proj)
		{
			// Filters are reset before rights and sheets are refreshed. The current sheet is
			// cleared only when no project is loaded.
			ResetToCurrentIssues();
			RefreshPropertyRules();
			presetsList.RefreshRights();
			if (proj == null)
			{
				SetCurrentSheet(null);
			}
			HandleSheetsChanged();
			UpdateCustomStatusesData();
		}

		private void IsProcoreIssueIntegrationActive_OnChanged(bool value)
		{
			OnFilterAvailabilityChanged?.Invoke();
		}

		private void HandleStampTrackerUpdated()
		{
			HashSet<IssueFilterRuleType> stampsRuleTypes = IssueFiltersHelper.GetStampsRuleTypes();
			HandleFilterIdsSetChanged(stampsRuleTypes);
		}

		private void Markers2_OnPermissionsChanged()
		{
			presetsList.RefreshRights();
		}

		private void HandleLoadFiltersWhenProjectOpen(List<MarkerFilterPreset> apiPresets)
		{
			presetsList.HandleLoadFiltersWhenProjectOpen(apiPresets);
		}

		private void ApplyAPIOrderToPresets()
		{
			presetsList.API_HandleReorder();
		}

		/// <summary>
		/// The handlers below differ only in which rule types they report.
		/// </summary>
		private void HandleSheetsChanged()
		{
			HashSet<IssueFilterRuleType> changedRules = new HashSet<IssueFilterRuleType> { IssueFilterRuleType.BySheets };
			HandleFilterIdsSetChanged(changedRules);
		}

		private void HandleAttachedDocsChanged()
		{
			HashSet<IssueFilterRuleType> changedRules = new HashSet<IssueFilterRuleType> { IssueFilterRuleType.ByAttachedDocs };
			HandleFilterIdsSetChanged(changedRules);
		}

		private void HandleAssigneeTrackerUpdated()
		{
			HashSet<IssueFilterRuleType> changedRules = new HashSet<IssueFilterRuleType>
			{
				IssueFilterRuleType.ByAssigne,
				IssueFilterRuleType.ByReporter,
				IssueFilterRuleType.ByWatchers
			};
			HandleFilterIdsSetChanged(changedRules);
		}

		private void HandleSheetTagsChanged()
		{
			HashSet<IssueFilterRuleType> changedRules = new HashSet<IssueFilterRuleType> { IssueFilterRuleType.BySheetTags };
			HandleFilterIdsSetChanged(changedRules);
		}

		private void HandleCompaniesTrackerUpdated()
		{
			HashSet<IssueFilterRuleType> changedRules = new HashSet<IssueFilterRuleType> { IssueFilterRuleType.ByAssigneeCompany };
			HandleFilterIdsSetChanged(changedRules);
		}

		private void HandleDepartmentsTrackerUpdated()
		{
			HashSet<IssueFilterRuleType> changedRules = new HashSet<IssueFilterRuleType> { IssueFilterRuleType.ByAssigneeDepartment };
			HandleFilterIdsSetChanged(changedRules);
		}

		private void HandleLocationsTrackerUpdated()
		{
			HashSet<IssueFilterRuleType> changedRules = new HashSet<IssueFilterRuleType> { IssueFilterRuleType.ByAssigneeLocation };
			HandleFilterIdsSetChanged(changedRules);
		}

		private void UpdateCustomStatusesData()
		{
			HashSet<IssueFilterRuleType> changedRules = new HashSet<IssueFilterRuleType>
			{
				IssueFilterRuleType.ByCustomStatus,
				IssueFilterRuleType.ByCustomType
			};
			HandleFilterIdsSetChanged(changedRules);
		}

		private void HandleTagsChanged()
		{
			HashSet<IssueFilterRuleType> changedRules = new HashSet<IssueFilterRuleType> { IssueFilterRuleType.ByTag };
			HandleFilterIdsSetChanged(changedRules);
		}

		/// <summary>
		/// Single funnel for data-source changes: only presets are re-checked, while the active
		/// filter rules stay as they are.
		/// </summary>
		private void HandleFilterIdsSetChanged(HashSet<IssueFilterRuleType> changedRules)
		{
			presetsList.CheckPresetsForBeingBroken(changedRules);
		}

		public void Toggle3dStampsOnlyFilter(bool state)
		{
			// The core reports whether the flag changed; preset detection and notification happen
			// only then.
			if (filteringCore.Toggle3dStampsOnlyFilter(state))
			{
				currentPreset = TryFindCurrentPreset();
				OnFiltersChanged?.Invoke();
			}
		}

		/// <summary>
		/// An empty set, as ResetCustomClusterFilter passes, clears the issue selection. Without a
		/// reported change there is no recompute and no event.
		/// </summary>
		public bool SetCustomIssuesFilter(HashSet<Guid> refreshGuids, bool callChanges = true)
		{
			bool num = filteringCore.SetCustomSelectedIssues(refreshGuids);
			if (num)
			{
				currentPreset = TryFindCurrentPreset();
				if (callChanges)
				{
					OnFiltersChanged?.Invoke();
				}
			}
			return num;
		}

		public bool SetCustomClashesFilter(HashSet<ClashPair> clashIds, bool callChanges = true)
		{
			// A missing clash filter counts as no change.
			if (customClashFilter?.Refresh(clashIds) ?? false)
			{
				currentPreset = TryFindCurrentPreset();
				if (callChanges)
				{
					OnFiltersChanged?.Invoke();
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// OnSearchFilterChanged fires whenever the string changes; callChanges gates only
		/// OnFiltersChanged.
		/// </summary>
		public bool SetCustomSearchFilter(string searchString, bool callChanges = true)
		{
			bool num = filteringCore.SetCustomSearchString(searchString);
			if (num)
			{
				currentPreset = TryFindCurrentPreset();
				this.OnSearchFilterChanged?.Invoke(searchString);
				if (callChanges)
				{
					OnFiltersChanged?.Invoke();
				}
			}
			return num;
		}

		public void ToggleClashMode(bool openClashMode)
		{
			// Only switches the target; a filter already set in the other mode is not cleared
			// here.
			isClashGroupMode = openClashMode;
		}

		public bool ResetCustomSearchFilter(bool callChanges = true)
		{
			return SetCustomSearchFilter(string.Empty, callChanges);
		}

		public bool ResetCustomClusterFilter(bool callChanges = true)
		{
			// Clears only the filter of the current mode, using an empty set in both branches.
			return isClashGroupMode ? SetCustomClashesFilter(new HashSet<ClashPair>(), callChanges) : SetCustomIssuesFilter(new HashSet<Guid>(), callChanges);
		}

		public bool HasCustomClusterFilterActive()
		{
			// In clash mode, a missing clash filter counts as inactive.
			return isClashGroupMode ? (customClashFilter?.IsActive).GetValueOrDefault() : filteringCore.HasSpecificIssueFilterActive();
		}

		public IssueFilteringCore GetFilteringCoreClone()
		{
			// An independent copy; changes made to it don't affect this host's filter.
			return new IssueFilteringCore(filteringCore);
		}
	}
}
