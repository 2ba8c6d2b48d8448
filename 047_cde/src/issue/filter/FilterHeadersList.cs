/*
 * Builds and maintains the list of filter-category headers shown beside the issue filter editor.
 * Init creates one header presenter per rule type, pairs each with its provider from the host's
 * read-only core access, wires their clicks, and links them into a custom-height list. An
 * availability pass hides headers by combining project-data checks with the search text. It reruns
 * on search changes and on host availability changes. Header clicks are re-raised as a rule type,
 * clear clicks go straight to the host, and language changes re-localize every caption.
 */
using aux;
using System;
using System.Collections.Generic;
using ui6;
using vim;
using Localization;

namespace issue.filter
{
	public class FilterHeadersList
	{
		/// <summary>
		/// Subscribers receive only the rule type of the clicked header, not the presenter itself.
		/// </summary>
		public event Action<IssueFilterRuleType> OnFilterHeaderClick;

		private IssueFilteringHost filteringHost;
		private List<IFilterHeaderPresenter> headerPresenters = new List<IFilterHeaderPresenter>();
		private SearchComponent6 searchComponent;
		/// <summary>
		/// Holds the header currently marked as open in the editor. RefreshCurrentVisibleFilter and
		/// ClearCurrentVisibleFilter set it.
		/// </summary>
		private ToggleHolder<IFilterHeaderPresenter> currentToggleElement = new ToggleHolder<IFilterHeaderPresenter> ();
		private CustomHeightListBuilder listBuilder;

		public FilterHeadersList(IssueFilteringHost filteringHost)
		{
			this.filteringHost = filteringHost;
			// Both subscriptions are made before Init runs. UpdateFiltersAvailability reads the
			// search component and list builder, which only Init assigns, so Init must run before
			// the host raises availability changes.
			filteringHost.OnFilterAvailabilityChanged += UpdateFiltersAvailability;
			LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
		}

		public void Init (CustomHeightListBuilder listBuilder, IFilterHeaderFactory headerFactory, SimpleFilterViewImpl6 searchField)
		{
			this.listBuilder = listBuilder;
			searchComponent = new SearchComponent6 (searchField);
			// Each value change of the search field reruns the availability pass over all headers.
			searchComponent.OnValueChanged += this.UpdateFiltersAvailability;

			CreatePresenters (headerFactory);

			// Initial pass, so headers unavailable for the current project are hidden from the
			// start.
			UpdateFiltersAvailability();
		}

		private void CreatePresenters (IFilterHeaderFactory headerFactory)
		{
			IIssueFilteringDataProvider coreReadonlyAccess = filteringHost.coreReadonlyAccess;

			// Headers are added in this sequence, and this same list is handed to the list builder
			// below. Each rule type is passed together with the read-only provider for that rule.
			headerPresenters.Add (headerFactory.CreateHeaderPresenter(IssueFilterRuleType.ByCustomType, coreReadonlyAccess.IssueTypeDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByCustomStatus, coreReadonlyAccess.IssueStatusDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByStatusCategory, coreReadonlyAccess.StatusCategoryDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByType3, coreReadonlyAccess.IsClashDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByStamp2, coreReadonlyAccess.StampDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByCreatedFrom, coreReadonlyAccess.IssueCreatedFromDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByAssigne, coreReadonlyAccess.IssueAssigneeDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByAssigneeCompany, coreReadonlyAccess.IssueAssigneeCompanyDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByAssigneeDepartment, coreReadonlyAccess.IssueAssigneeDepartmentDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByAssigneeLocation, coreReadonlyAccess.IssueAssigneeLocaltionDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByPriority, coreReadonlyAccess.IssuePriorityDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByDeadline, coreReadonlyAccess.DeadlineDateDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByCreatedDate, coreReadonlyAccess.CreatedDateDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByClosedDate, coreReadonlyAccess.ClosedDateDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByReporter, coreReadonlyAccess.IssueReporterDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByWatchers, coreReadonlyAccess.IssueWatcherDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByTag, coreReadonlyAccess.IssueTagDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByStampCategory, coreReadonlyAccess.StampCategoryDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByStampColor, coreReadonlyAccess.StampColorDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByPrivacy, coreReadonlyAccess.IssuePrivacyDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.BySheets, coreReadonlyAccess.IssueSheetDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.BySheetTags, coreReadonlyAccess.IssueSheetTagsDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByDiscipline, coreReadonlyAccess.ClashDisciplineDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByCategory, coreReadonlyAccess.ClashCategoryDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByLevel, coreReadonlyAccess.LevelDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByArea, coreReadonlyAccess.AreaDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByRoom, coreReadonlyAccess.RoomDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.BySpace, coreReadonlyAccess.SpaceDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter (IssueFilterRuleType.ByZone, coreReadonlyAccess.ZoneDataProvider));
            headerPresenters.Add(headerFactory.CreateHeaderPresenter(IssueFilterRuleType.BySourceFile, coreReadonlyAccess.SourceFileDataProvider));
            headerPresenters.Add(headerFactory.CreateHeaderPresenter(IssueFilterRuleType.ByTest, coreReadonlyAccess.ClashTestDataProvider));
			headerPresenters.Add(headerFactory.CreateHeaderPresenter(IssueFilterRuleType.ByGridX, coreReadonlyAccess.ClashGridXDataProvider));
            headerPresenters.Add(headerFactory.CreateHeaderPresenter(IssueFilterRuleType.ByGridY, coreReadonlyAccess.ClashGridYDataProvider));
            headerPresenters.Add(headerFactory.CreateHeaderPresenter(IssueFilterRuleType.ByProcoreRFIType, coreReadonlyAccess.ProcoreRFIDataProvider));
            headerPresenters.Add(headerFactory.CreateHeaderPresenter(IssueFilterRuleType.ByProcoreRFIStatus, coreReadonlyAccess.ProcoreRFIStatusDataProvider));
            headerPresenters.Add(headerFactory.CreateHeaderPresenter(IssueFilterRuleType.ByAttachedDocs, coreReadonlyAccess.AttachedDocsDataProvider));

            // In C# 5 and later the foreach variable is fresh on each iteration, so each lambda
            // captures its own header rather than the last one.
            foreach (IFilterHeaderPresenter header in headerPresenters)
			{
				header.OnClick += () => Header_OnClick (header);
				// Clear clicks bypass OnFilterHeaderClick and clear the rule directly on the host.
				header.OnClearClick += () => Header_OnClearClick (header.data);
			}

			listBuilder.LinkList (new ElementsHolderCustom<IFilterHeaderPresenter> (headerPresenters));
			listBuilder.IsActive = true;
		}

		/// <summary>
		/// Only headers whose rule type the accumulator reports as changed re-query their counts.
		/// The rest keep their stored value.
		/// </summary>
		public void RefreshSelection (IssueFilteringHost.IChangeAccumulator changeAccumulator)
		{
			foreach (var header in headerPresenters)
			{
				if (changeAccumulator.HasChange (header.data))
				{
					header.RefreshSelectedCount ();
				}
			}
		}

		public void RefreshCurrentVisibleFilter (IssueFilterRuleType ruleType)
		{
			// List.Find returns null when no header has this rule type, and the toggle holder is
			// then set to null, the same as in ClearCurrentVisibleFilter.
			IFilterHeaderPresenter foundPresenter = headerPresenters.Find (x => x.data == ruleType);
			currentToggleElement.Set (foundPresenter);
		}

		public void ClearCurrentVisibleFilter ()
		{
			this.currentToggleElement.Set (null);
		}

		private void UpdateFiltersAvailability ()
		{
			// Tracks whether any header flipped. The list is then marked dirty at most once per
			// pass, and not at all when nothing changed. For example, a search that hides three
			// headers and shows one triggers a single SetDirty.
			bool hasChanges = false;
			foreach (IFilterHeaderPresenter header in headerPresenters)
			{
				bool old = header.isFiltered;
				// A header is marked filtered when its rule is unavailable for the project data or
				// when the search component finds no match for it. It stays unfiltered only if
				// both checks pass.
				bool isFiltered = !CheckIsAvailableByProjectData (header.data) || !searchComponent.HasMatch (header);
				header.isFiltered = isFiltered;
				hasChanges |= (header.isFiltered != old);
			}

			if (hasChanges)
			{
				listBuilder.SetDirty ();
			}
		}

		/// <summary>
		/// Decides per rule type whether the project has data for it. The two RFI rules follow the
		/// RFI integration flag, the four clash-related rules need existing clashes, and the
		/// custom-type rule needs a helper check for custom statuses. Every other rule is always
		/// available.
		/// </summary>
		private bool CheckIsAvailableByProjectData (IssueFilterRuleType ruleType)
		{
			bool result;
			switch (ruleType)
			{
				case IssueFilterRuleType.ByProcoreRFIType:
					result = ProcoreHelper.IsRFIIntegrationActive;
					break;
				case IssueFilterRuleType.ByProcoreRFIStatus:
					result = ProcoreHelper.IsRFIIntegrationActive;
					break;
				case IssueFilterRuleType.ByCategory:
				case IssueFilterRuleType.ByTest:
				case IssueFilterRuleType.ByDiscipline:
				case IssueFilterRuleType.BySourceFile:
					result = Marker.api.IsExistClashes ();
					break;
				case IssueFilterRuleType.ByCustomType:
					result = HelperV5.HasEvvirelPlusCustomStatuses ();
					break;
				default:
					result = true;
					break;
			}
			return result;
		}

		/// <summary>
		/// Runs when the language changes. Each header rebuilds its own caption.
		/// </summary>
		private void RefreshLocale ()
		{
			foreach (IFilterHeaderPresenter header in headerPresenters)
			{
				header.RefreshLocale ();
			}
		}

		private void Header_OnClearClick (IssueFilterRuleType ruleType)
		{
			this.filteringHost.ClearFilter (ruleType);
		}

		private void Header_OnClick (IFilterHeaderPresenter header)
		{
			this.OnFilterHeaderClick?.Invoke (header.data);
		}
	}
}
