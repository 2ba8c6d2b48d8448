/*
 * Drives the sheet filter panel by keeping one presenter per filter model from filterCore and
 * attaching pooled row views from FiltersView to the presenters that should be shown. The six
 * presenters built in BuildStaticFilters are created once. Non-static presenters are thrown away
 * and rebuilt from filterCore.AllFilters whenever the core reports a change to its filter list. A
 * presenter gets a row when its model is static or active, and the add-filter button's dropdown
 * can show or hide the rest. Every presenter opens one of two dropdown editors shared through
 * EditorsContext, and a search field and full-text-search container are wired to the core beside
 * them. After each change canReset is recomputed, and it controls whether the reset button is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using @async;
using aux;
using documents.v2.filtering;
using fts;
using ui7;
using UnityEngine;
using UnityEngine.Pool;
using ralveto;
using vim;

namespace documents.v2
{
	internal class SheetFilterPanelPresenter
	{
		/// <summary>
		/// Runs the add-filter button. A click fills the shared simple editor with an entry for
		/// each presenter that is not always visible, and checking or unchecking entries raises
		/// RequestChangeFilterVisibility with the matching presenters.
		/// </summary>
		private class AddFilterController
		{
			private readonly UnityEngine.UI.Button view;
			/// <summary>
			/// The button's RectTransform, used to tell whether the shared editor is open from this
			/// button rather than from a filter row.
			/// </summary>
			private readonly RectTransform openArea;
			private readonly EditorsContext context;
			/// <summary>
			/// The same list instance as the outer presenter's filters, so native presenters added
			/// or removed later are seen on the next open.
			/// </summary>
			private readonly List<IFilterPresenter> filters;
			
			public Transform ViewContainer => view.transform;
			/// <summary>
			/// Carries the presenters whose row visibility should change and the new visibility.
			/// </summary>
			public event Action<List<IFilterPresenter>, bool> RequestChangeFilterVisibility;

			public AddFilterController(UnityEngine.UI.Button view, EditorsContext context, List<IFilterPresenter> filters)
			{
				this.view = view;
				openArea = view.transform as RectTransform;
				this.context = context;
				this.filters = filters;
				
				SubscribeForEvents();
			}

			private void SubscribeForEvents()
			{
				view.onClick.AddListener(ViewClickHandler);
			}
			
			/// <summary>
			/// A second click while the editor is open from this button closes it. In any other
			/// state, closed or opened by a filter row, the editor reopens with a freshly built
			/// entry list.
			/// </summary>
			private void ViewClickHandler()
			{
				if (context.SimpleFilterEditor.IsExpandedBy(openArea))
				{
					context.SimpleFilterEditor.Expanded = false;
					return;
				}

				OpenEditor();
			}

			private void OpenEditor()
			{
				var connection = BuildConnection();
				context.SimpleFilterEditor.Open(connection);
			}
			
			private SimpleFilterEditorDropdown.Connection BuildConnection()
			{
				// The close listener does nothing, because this button has no expanded state to
				// undo.
				var connection = new SimpleFilterEditorDropdown.Connection(BuildPresentersList(), view.transform as RectTransform, () => {});
				connection.OnChangeSelectionManyRequested += MultipleSelectionChangedRequestHandler;
				return connection;
			}

			/// <summary>
			/// Maps dropdown entries back to presenters by display string, which is the value
			/// GetFilterName returned. Entries with no matching presenter are neither toggled nor
			/// reported. The pooled list goes back to ListPool when the method exits, so handlers
			/// must not keep it.
			/// </summary>
			private void MultipleSelectionChangedRequestHandler(IEnumerable<SimpleFilterEditorDropdown.Presenter> items, bool value)
			{
				using var _ = ListPool<IFilterPresenter>.Get(out var list);
				
				foreach (var item in items)
				{
					var presenter = GetFilter(item.DisplayString);
					
					if (presenter != null)
					{
						item.Toggle(value);
						list.Add(presenter);
					}
				}
				
				RequestChangeFilterVisibility?.Invoke(list, value);
			}

			/// <summary>
			/// Each entry is preselected from IsVisible, so a checked entry means the filter
			/// currently has a row. Always-visible presenters are left out, because their rows
			/// cannot be hidden.
			/// </summary>
			private List<SimpleFilterEditorDropdown.Presenter> BuildPresentersList()
			{
				var list = new List<SimpleFilterEditorDropdown.Presenter>();
				
				foreach (var filter in filters)
				{
					if (filter.AlwaysVisible)
					{
						continue;
					}

					list.Add(context.SimpleFilterEditor.BuildPresenter(filter.GetFilterName(), filter.IsVisible));
				}

				list.Sort(Comparer);

				return list;
			}

			/// <summary>
			/// Selected entries sort first, because the arguments are compared in reverse and true
			/// sorts after false. For example, a selected "Zone" comes before an unselected "Area".
			/// Ties are ordered by NaturalOrderComparer on the display string.
			/// </summary>
			private static int Comparer(SimpleFilterEditorDropdown.Presenter a, SimpleFilterEditorDropdown.Presenter b)
			{
				var result = b.IsSelected.CompareTo(a.IsSelected);
				
				if (result == 0)
				{
					result = NaturalOrderComparer.Instance.Compare(a.DisplayString, b.DisplayString);
				}

				return result;
			}
			
			/// <summary>
			/// Returns the first presenter whose name matches, so if two names are the same the
			/// first one wins. Returns null when nothing matches.
			/// </summary>
			private IFilterPresenter GetFilter(string name)
			{
				return filters.Find(f => f.GetFilterName() == name);
			}
		}
		
		/// <summary>
		/// Holds the two dropdown editors shared by every presenter, which the outer constructor
		/// assigns, and builds the connections that attach a filter model to them.
		/// </summary>
		private class EditorsContext
		{
			public SimpleFilterEditorDropdown SimpleFilterEditor;
			public YesNoFilterEditorDropdown YesNoEditor;
			
			public static YesNoFilterEditorDropdown.Connection BuildYesNoEditorConnection(YesNoFilterModel model, RectTransform openedBy, Action closeListener)
			{
				return new YesNoFilterEditorDropdown.Connection(model, openedBy, closeListener);
			}

			/// <summary>
			/// Lists model.Items sorted by model.EditorValuesComparer, with each entry preselected
			/// from the item's IsSelected. The local functions below capture model, view,
			/// filterNameKey and connection.
			/// </summary>
			public SimpleFilterEditorDropdown.Connection BuildSimpleFilterEditorConnection<T>(SimpleSheetFilter<T> model, FilterItem7 view, string filterNameKey)
			{
				var list = new List<SimpleFilterEditorDropdown.Presenter>();
				var values = model.Items.ToList();
				
				values.Sort(model.EditorValuesComparer);

				foreach (var item in values)
				{
					var presenter = SimpleFilterEditor.BuildPresenter(item.DisplayString, item.IsSelected);

					list.Add(presenter);
				}

				// Declared before it is assigned so that the local functions can capture it. They
				// run only from dropdown callbacks, after the assignment.
				SimpleFilterEditorDropdown.Connection connection = null;
				
				connection = new SimpleFilterEditorDropdown.Connection(list, view.RectTransform, CloseListener);
				connection.OnChangeSelectionManyRequested += MultipleSelectionChangedRequestHandler;

				return connection;
				
				// Collapses the filter row when the editor closes. A usage statistic is sent only
				// if the connection reports changes.
				void CloseListener()
				{
					view.SetIsExpanded(false);
					
					if (connection.HasChanges)
					{
						SendStatistic();
					}
				}
				
				// Writes the selection to the model first and then toggles the entries, so the
				// dropdown matches the model.
				void MultipleSelectionChangedRequestHandler(IEnumerable<SimpleFilterEditorDropdown.Presenter> presenters, bool isSelected)
				{
					var selectedItems = presenters.Select(i => i.DisplayString);

					model.SetIsSelectedMany(selectedItems, isSelected);
					
					foreach (var presenter in presenters)
					{
						presenter.Toggle(isSelected);
					}
				}
				
				void SendStatistic()
				{
					// hasAll is true only when at least one item is selected and all items are
					// selected. For example, 3 of 3 gives true, 2 of 3 gives false, and 0 of 0
					// gives false.
					var hasAll = model.SelectedItems.Count > 0 && model.SelectedItems.Count == model.Items.Count;
					var condition = StatisticController.UseFilterCondition.none;

					// With no filter mode the condition stays none, and any mode not listed also
					// maps to none.
					if (connection.FilterMode.HasValue)
					{
						condition = connection.FilterMode.Value switch
						{
							FilterModeEnum.All => StatisticController.UseFilterCondition.all,
							FilterModeEnum.Any => StatisticController.UseFilterCondition.any,
							FilterModeEnum.NoneOf => StatisticController.UseFilterCondition.none_of,
							_ => StatisticController.UseFilterCondition.none
						};
					}

					StatisticController.Event_UseFilter_FillValue(filterNameKey, hasAll, condition);
				}
			}
		}

		/// <summary>
		/// Yes/no presenter for the has-issues filter. It is always visible and its name key is
		/// localized.
		/// </summary>
		private class FilterHasIssuesPresenter : YesNoFilterPresenter<SheetFilterByHasIssue>
		{
			protected override string filterNameKey => UserText.HasIssuesFilterKey;
			protected override bool shouldLocalizeFilterName => true;

			public FilterHasIssuesPresenter(SheetFilterByHasIssue model) : base(model, true)
			{
			}
		}
		
		/// <summary>
		/// Yes/no presenter for the overlay filter. It is always visible and its name key is
		/// localized.
		/// </summary>
		private class FilterHasOverlayPresenter : YesNoFilterPresenter<SheetFilterByHasOverlay>
		{
			protected override string filterNameKey => UserText.OverlayFilterKey;
			protected override bool shouldLocalizeFilterName => true;

			public FilterHasOverlayPresenter(SheetFilterByHasOverlay model) : base(model, true)
			{
			}
		}
		
		/// <summary>
		/// Base for filters whose value is a selection from a list of items. It shows the selected
		/// items as the caption and uses the shared simple editor, plus a filter mode editor when
		/// the model has one.
		/// </summary>
		private abstract class SimpleFilterPresenter<T, VALUE> : FilterPresenter<T> where  T : SimpleSheetFilter<VALUE>
		{
			protected abstract string GetNoneOfModeTitle();
			
			protected SimpleFilterPresenter(T model, bool alwaysVisible) : base(model, alwaysVisible)
			{
			}

			protected override void RefreshValueCaption()
			{
				valueCaption = SheetFilterHelper.GetValueCaption(Model.SelectedItems, VALUE_ALL_KEY.LocalizeString());
			}

			protected override void OpenEditor()
			{
				var connection = editorsContext.BuildSimpleFilterEditorConnection(Model, View, filterNameKey);
				
				// The mode editor is offered only when the model has a FilterModeComponent. A
				// chosen mode is written back through SetFilterMode.
				if (Model.FilterModeComponent != null)
				{
					var component = Model.FilterModeComponent;
					
					connection.EnableFilterModeEditor(component.FilterMode, component.ModeAllAvailable, (mode) =>
					{
						component.SetFilterMode(mode);
					});
				}
				
				// The row is marked expanded before opening, and EditorsContext's close listener
				// collapses it again.
				View.SetIsExpanded(true);
				
				editorsContext.SimpleFilterEditor.Open(connection);
			}

			protected override IFilterEditorView GetEditor()
			{
				return editorsContext.SimpleFilterEditor;
			}

			/// <summary>
			/// The none-of title is used only while the mode is NoneOf and the filter is active.
			/// Otherwise the key is always localized here, whatever shouldLocalizeFilterName says.
			/// </summary>
			protected override string GetTitleCaption()
			{
				var filterMode = Model.TryGetFilterMode();

				if (filterMode == FilterModeEnum.NoneOf && Model.IsActive)
				{
					return GetNoneOfModeTitle();
				}

				return filterNameKey.LocalizeString();
			}
		}

		/// <summary>
		/// Owns one filter model and at most one row view, so IsVisible simply means a view is
		/// attached. The model subscription made in the constructor stays until Release.
		/// </summary>
		private abstract class FilterPresenter<T> : IFilterPresenter where T : SheetFilterBase
		{
			protected const string VALUE_ALL_KEY = "Documents2.SheetFilter.All";
			
			private T model;
			protected FilterItem7 view;
			protected string valueCaption;
			protected EditorsContext editorsContext;
			
			protected abstract string filterNameKey { get; }
			protected abstract bool shouldLocalizeFilterName { get; }
			
			protected abstract void RefreshValueCaption();
			protected abstract void OpenEditor();
			protected abstract IFilterEditorView GetEditor();

			public T Model => model;
			public FilterItem7 View => view;

			public bool IsVisible => view != null;
			public bool AlwaysVisible { get; }
			
			/// <summary>
			/// Null-conditional because Release clears model, after which both properties report
			/// false.
			/// </summary>
			public bool IsStaticFilter => model?.IsStaticFilter ?? false;
			public bool IsActive => model?.IsActive ?? false;
			public SheetFilterBase BaseModel => model;

			/// <summary>
			/// Subscribing runs ModelChangedHandler at once. The view is still null then, so only
			/// the caption is computed, and the derived RefreshValueCaption override runs before
			/// the derived constructor body.
			/// </summary>
			protected FilterPresenter(T model, bool alwaysVisible)
			{
				this.model = model;
				AlwaysVisible = alwaysVisible;
				SubscribeForModelEvents();
			}
			
			/// <summary>
			/// DisposePresenter releases the view before calling this, so the view is usually
			/// already null here.
			/// </summary>
			public void Release()
			{
				UnsubscribeFromModelEvents();
				UnsubscribeFromViewEvents();
				view = null;
				model = null;
			}

			/// <summary>
			/// Passing null is how a row is detached: handlers are removed from the old view,
			/// nothing new is subscribed, and RefreshView returns early.
			/// </summary>
			public void SetView(FilterItem7 view)
			{
				UnsubscribeFromViewEvents();
				this.view = view;
				SubscribeForViewEvents();

				RefreshValueCaption();
				RefreshView();
			}
			
			public void RefreshView()
			{
				if (view == null)
				{
					return;
				}

				view.Refresh(GetTitleCaption(), valueCaption);
				// The delete button is shown only while the filter is active.
				view.SetButtonDeleteVisible(Model.IsActive);
			}
			
			public FilterItem7 GetView()
			{
				return View;
			}

			public void SetEditors(EditorsContext editors)
			{
				editorsContext = editors;
			}
			
			private void SubscribeForModelEvents()
			{
				model.OnChanged += ModelChangedHandler;
				ModelChangedHandler();
			}
			
			private void UnsubscribeFromModelEvents()
			{
				model.OnChanged -= ModelChangedHandler;
			}
			
			private void SubscribeForViewEvents()
			{
				if (view != null)
				{
					view.OnClicked += ViewClickedHandler;
					view.OnDeleteClicked += ViewDeleteClickHandler;
				}
			}

			private void UnsubscribeFromViewEvents()
			{
				if (view != null)
				{
					view.OnClicked -= ViewClickedHandler;
					view.OnDeleteClicked -= ViewDeleteClickHandler;
				}
			}
			
			private void ModelChangedHandler()
			{
				RefreshValueCaption();
				RefreshView();
			}
			
			/// <summary>
			/// Resets the model, and its OnChanged refreshes the row. It also closes this
			/// presenter's shared editor, whichever row opened it.
			/// </summary>
			private void ViewDeleteClickHandler()
			{
				Model.Reset();
				
				if (!filterNameKey.IsNullOrEmpty())
				{
					StatisticController.Event_UseFilter_ResetValue(filterNameKey);
				}

				var editor = GetEditor();
				
				if (editor == null)
				{
					return;
				}

				editor.Expanded = false;
			}
			
			/// <summary>
			/// Clicking the row whose editor is open closes it. Any other click opens the editor
			/// for this row, which retargets the shared dropdown.
			/// </summary>
			private void ViewClickedHandler()
			{
				var editor = GetEditor();
				
				if (editor == null)
				{
					return;
				}

				if (editor.Expanded && editor.IsExpandedBy(view.RectTransform))
				{
					editor.Expanded = false;
					return;
				}

				OpenEditor();
			}
			
			/// <summary>
			/// An empty key gives an empty name. Otherwise the key is localized or returned raw,
			/// depending on shouldLocalizeFilterName.
			/// </summary>
			public virtual string GetFilterName()
			{
				if (filterNameKey.IsNullOrEmpty())
				{
					return string.Empty;
				}

				if (shouldLocalizeFilterName)
				{
					return filterNameKey.LocalizeString();
				}

				return filterNameKey;
			}

			protected virtual string GetTitleCaption()
			{
				return GetFilterName();
			}
		}

		/// <summary>
		/// Yes/no presenter for the local-changes filter. It is always visible and its name key is
		/// localized.
		/// </summary>
		private class FilterHasLocalChangesPresenter : YesNoFilterPresenter<SheetFilterByHasLocalChanges>
		{
			protected override string filterNameKey => UserText.HasLocalChangesKey;
			protected override bool shouldLocalizeFilterName => true;

			public FilterHasLocalChangesPresenter(SheetFilterByHasLocalChanges model) : base(model, true)
			{
			}
		}
		
		/// <summary>
		/// Presenter for a filter listed by the core rather than built in. Its name is the model's
		/// NameKey used raw, and it is not always visible, so it gets a row only when active or
		/// when chosen in the add-filter dropdown.
		/// </summary>
		private class NativeSheetFilterPresenter : SimpleFilterPresenter<SheetFilterNative, string>
		{
			protected override string filterNameKey => Model.NameKey;
			protected override bool shouldLocalizeFilterName => false;

			public NativeSheetFilterPresenter(SheetFilterNative model) : base(model, false)
			{
			}
			
			protected override string GetNoneOfModeTitle()
			{
				// Fills the localized template with the raw key.
				return "Documents2.Filters.FilterNameNotFormat".LocalizeString().FormatString(filterNameKey);
			}
		}
		
		/// <summary>
		/// Source-file filter, always visible, with its own localized none-of title.
		/// </summary>
		private class SourceFileFilterPresenter : SimpleFilterPresenter<SheetFilterBySourceFile, string>
		{
			private const string FILTER_NAME_NOT_KEY = "Documents2.Filters.SourceFileNot";
			
			protected override string filterNameKey => UserText.SourceFilesFilterKey;
			protected override bool shouldLocalizeFilterName => true;
			
			public SourceFileFilterPresenter(SheetFilterBySourceFile model) : base(model, true)
			{
			}

			protected override string GetNoneOfModeTitle()
			{
				return FILTER_NAME_NOT_KEY.LocalizeString();
			}
		}

		private class TagsFilterPresenter : SimpleFilterPresenter<SheetFilterByTag, string>
		{
			private const string FILTER_NAME_NOT_KEY = "Documents2.Filters.TagsNot";
			
			protected override string filterNameKey => UserText.TagsFilterKey;
			protected override bool shouldLocalizeFilterName => true;

			public TagsFilterPresenter(SheetFilterByTag model) : base(model, true)
			{
			}

			protected override string GetNoneOfModeTitle()
			{
				return FILTER_NAME_NOT_KEY.LocalizeString();
			}
		}

		/// <summary>
		/// Update-date filter over DateTime values, always visible, with its own localized none-of
		/// title.
		/// </summary>
		private class UpdateDateFilterPresenter : SimpleFilterPresenter<SheetFilterByUpdateDate, DateTime>
		{
			private const string FILTER_NAME_NOT_KEY = "Documents2.Filters.LastVersionNot";
			
			protected override string filterNameKey => UserText.LastRevisionFilterKey;
			protected override bool shouldLocalizeFilterName => true;

			public UpdateDateFilterPresenter(SheetFilterByUpdateDate model) : base(model, true)
			{
			}

			protected override string GetNoneOfModeTitle()
			{
				return FILTER_NAME_NOT_KEY.LocalizeString();
			}
		}

		/// <summary>
		/// Base for filters with yes/no values. The caption is taken from the All, Yes and No
		/// flags, checked in that order, and keeps its previous value if none of them is set.
		/// </summary>
		private abstract class YesNoFilterPresenter<T> : FilterPresenter<T> where T : YesNoFilterBase
		{
			private const string VALUE_YES_KEY = "Documents2.SheetFilter.Yes";
			private const string VALUE_NO_KEY = "Documents2.SheetFilter.No";
			
			/// <summary>
			/// Set by any change of the inner model and cleared on open and on close, so only edits
			/// made while the editor is open lead to a statistic.
			/// </summary>
			private bool hasChanges;
			
			protected YesNoFilterPresenter(T model, bool alwaysVisible) : base(model, alwaysVisible)
			{
				model.Model.OnChanged += () => { hasChanges = true; };
			}

			protected override void RefreshValueCaption()
			{
				var model = Model.Model;

				if (model.All)
				{
					valueCaption = VALUE_ALL_KEY.LocalizeString();
					return;
				}
				
				if (model.Yes)
				{
					valueCaption = VALUE_YES_KEY.LocalizeString();
					return;
				}

				if (model.No)
				{
					valueCaption = VALUE_NO_KEY.LocalizeString();
				}
			}
			
			protected override IFilterEditorView GetEditor()
			{
				return editorsContext.YesNoEditor;
			}

			protected override void OpenEditor()
			{
				// hasChanges is cleared before the connection opens, so changes made before
				// opening are not counted.
				View.SetIsExpanded(true);
				hasChanges = false;
				var connection = EditorsContext.BuildYesNoEditorConnection(Model.Model, View.RectTransform, EditorClosedHandler);
				editorsContext.YesNoEditor.Open(connection);
			}

			private void EditorClosedHandler()
			{
				View.SetIsExpanded(false);

				if (hasChanges)
				{
					SendStatistic();
				}
				
				hasChanges = false;
			}
			
			private void SendStatistic()
			{
				// Yes/no filters always report hasAll as false and the condition as none.
				StatisticController.Event_UseFilter_FillValue(filterNameKey, false, StatisticController.UseFilterCondition.none);
			}
		}

		/// <summary>
		/// Lets the outer presenter and AddFilterController handle simple and yes/no presenters
		/// alike.
		/// </summary>
		private interface IFilterPresenter
		{
			bool IsVisible { get; }
			bool AlwaysVisible { get; }
			bool IsStaticFilter { get; }
			bool IsActive { get; }
			SheetFilterBase BaseModel { get; }

			string GetFilterName();
			
			FilterItem7 GetView();
			void SetView(FilterItem7 view);
			void SetEditors(EditorsContext editors);
			void Release();
			void RefreshView();
		}
		
		private readonly SheetFilterPanelView view;
		private readonly SheetFilterCore filterCore;

		private readonly EditorsContext editors = new();
		private readonly List<IFilterPresenter> filters = new();
		
		/// <summary>
		/// Drives the reset button. It is true when the core has an active filter or any native
		/// filter has a row.
		/// </summary>
		private readonly EventedProperty<bool> canReset = new();
		private readonly SheetsWithoutFtsObserver hasSheetsWithoutFtsObserver = new();
		
		private AddFilterController addFiltersController;
		/// <summary>
		/// Cached result of RefreshAnyNativeFilterVisible. HideNativeFilters also clears it.
		/// </summary>
		private bool anyNativeFilterVisible;
		
		/// <summary>
		/// The editors are assigned before any presenter is built, because CreatePresenter hands
		/// them over. The add button is spawned before the rows, and each refresh adds its view to
		/// FiltersView again after them.
		/// </summary>
		public SheetFilterPanelPresenter(SheetFilterPanelView view, SheetFilterCore filterCore)
		{
			this.filterCore = filterCore;
			this.view = view;
			
			filterCore.OnFilterValueChanged += OnFiltersChanged;
			filterCore.OnFiltersListChanged += RefreshNativeFilters;
			filterCore.OnFilterByContentChanged += SearchFilterChanged;
			
			editors.SimpleFilterEditor = view.SimpleFilterEditorDropdown;
			editors.YesNoEditor = view.YesNoEditorDropdown;
			
			// SetHandlerAndCall also applies the current value, so the reset button starts in the
			// right state.
			canReset.SetHandlerAndCall(v =>
			{
				view.ButtonReset.gameObject.SetActive(v);
			});
			view.ButtonReset.onClick.AddListener(ResetButtonClicked);
			
			filterCore.SearchByContentEnabled.SetHandlerAndCall(v => view.FtsContainer.SetContentSearchEnabled(v));
			// The warning shows only while content search is enabled and the observer reports
			// sheets without full-text-search data.
			new AllTrueProps(filterCore.SearchByContentEnabled, hasSheetsWithoutFtsObserver.HasSheetsWithoutFts).SetHandlerAndCall(v => view.FtsContainer.SetHasWarning(v));
			view.FtsContainer.OnSearchByContentCheckboxStateChanged += value => filterCore.SearchByContentEnabled.Value = value;
			view.FtsContainer.OnWarningButtonClicked += TryGenerateFtsData;
			view.FtsContainer.IsFocused.OnChanged += SearchFilterFocusedChanged;
			
			view.SearchField.OnFilterValueChanged += OnSearchFieldValueChangedHandler;
			
			InitAddFilterController();
			BuildStaticFilters();
			RefreshNativeFilters();
		}
		
		public void Tick()
		{
			filterCore.Tick();
		}
		
		public void RefreshLocalization()
		{
			foreach (var filter in filters)
			{
				filter.RefreshView();
			}
		}

		/// <summary>
		/// On a project switch, the observer is pointed at the new project and then every filter is
		/// reset and the native rows are hidden.
		/// </summary>
		public void LoadedProjectChangedHandler(Project currentProject)
		{
			hasSheetsWithoutFtsObserver.SetProject(currentProject);
			ResetFilters(true);
		}

		public void RefreshSheetsWithoutFtsObs()
		{
			hasSheetsWithoutFtsObserver.RefreshSheetsWithoutFtsProps();
		}

		/// <summary>
		/// Resets every value in the core. When hideNativeFilters is true the native rows are also
		/// released, and canReset is recomputed afterwards.
		/// </summary>
		public void ResetFilters(bool hideNativeFilters)
		{
			filterCore.ResetFilters();

			if (hideNativeFilters)
			{
				HideNativeFilters();
			}
			
			RefreshAddFiltersViewPosition();
			RefreshCanResetProperty();
		}
		
		private void BuildStaticFilters()
		{
			filters.Add(CreatePresenter(() => new SourceFileFilterPresenter(filterCore.filterBySourceFile)));
			filters.Add(CreatePresenter(() => new TagsFilterPresenter(filterCore.filterByTag)));
			filters.Add(CreatePresenter(() => new UpdateDateFilterPresenter(filterCore.filterByUpdateDate)));
			filters.Add(CreatePresenter(() => new FilterHasLocalChangesPresenter(filterCore.filterByHasLocalChanges)));
			filters.Add(CreatePresenter(() => new FilterHasOverlayPresenter(filterCore.filterByHasOverlay)));
			filters.Add(CreatePresenter(() => new FilterHasIssuesPresenter(filterCore.filterByHasIssue)));
		}

		/// <summary>
		/// The parameter hides the filters field. On hide, the filter's value is reset in the core
		/// before its row is released, so a hidden filter stops filtering. Always-visible
		/// presenters are skipped both ways.
		/// </summary>
		private void ChangeFiltersVisibility(List<IFilterPresenter> filters, bool value)
		{
			foreach (var filter in filters)
			{
				if (filter.AlwaysVisible)
				{
					continue;
				}

				if (value)
				{
					CreateFilterView(filter);
				}
				else
				{
					filterCore.ResetFilter(filter.BaseModel);
					ReleaseFilterView(filter);
				}
			}
			
			RefreshAddFiltersViewPosition();
			RefreshAnyNativeFilterVisible();
			RefreshCanResetProperty();
		}
		
		private void InitAddFilterController()
		{
			var prefab = view.ButtonAddFilterPrefab;
			var parent = view.FiltersView.transform;
			var addViewInstance = ElementsPool.Spawn(prefab, parent);

			addFiltersController = new AddFilterController(addViewInstance, editors, filters);
			addFiltersController.RequestChangeFilterVisibility += ChangeFiltersVisibility;
		}
		
		private void RefreshAnyNativeFilterVisible()
		{
			// Native filters are identified as the non-static presenters.
			anyNativeFilterVisible = filters.Exists(f => !f.IsStaticFilter && f.IsVisible);
		}

		private void RefreshCanResetProperty()
		{
			canReset.Value = filterCore.IsActive || anyNativeFilterVisible;
		}
		
		/// <summary>
		/// Walks the list backwards so that RemoveAt does not skip items. Static presenters stay.
		/// Each non-static SheetFilterNative gets a new presenter, which gets a row only if it is
		/// active, and any other non-static type is logged and skipped.
		/// </summary>
		private void RefreshNativeFilters()
		{
			if (filterCore == null)
			{
				return;
			}
			
			for (var i = filters.Count - 1; i >= 0; i--)
			{
				var presenter = filters[i];

				if (presenter.IsStaticFilter)
				{
					continue;
				}

				DisposePresenter(presenter);
				filters.RemoveAt(i);
			}
			
			foreach (var filter in filterCore.AllFilters)
			{
				if (filter.IsStaticFilter)
				{
					continue;
				}
				
				if (filter is SheetFilterNative sheetFilter)
				{
					filters.Add(CreatePresenter(() => new NativeSheetFilterPresenter(sheetFilter)));
				}
				else
				{
					Debug.LogError($"Unhandled sheet filter. {filter}");
				}
			}

			RefreshAddFiltersViewPosition();
			RefreshAnyNativeFilterVisible();
			RefreshCanResetProperty();
		}

		private void HideNativeFilters()
		{
			foreach (var filter in filters)
			{
				if (filter.IsStaticFilter)
				{
					continue;
				}
			
				ReleaseFilterView(filter);
			}
			
			anyNativeFilterVisible = false;
		}
		
		private void RefreshAddFiltersViewPosition()
		{
			view.FiltersView.AddView(addFiltersController.ViewContainer);
		}
		
		/// <summary>
		/// A row is created only for static or active filters. Editors are set after the row, which
		/// works because they are used only when the row is clicked.
		/// </summary>
		private T CreatePresenter<T>(Func<T> presenterConstructor) where T : IFilterPresenter
		{
			var presenter = presenterConstructor.Invoke();

			if (presenter.IsStaticFilter || presenter.IsActive)
			{
				CreateFilterView(presenter);
			}
			
			presenter.SetEditors(editors);
			return presenter;
		}
		
		private void DisposePresenter(IFilterPresenter presenter)
		{
			ReleaseFilterView(presenter);
			presenter.Release();
		}

		/// <summary>
		/// Does nothing if the presenter already has a view, so calling it twice never creates a
		/// second row.
		/// </summary>
		private void CreateFilterView(IFilterPresenter filter)
		{
			if (filter.GetView() != null)
			{
				return;
			}
			
			var viewItem = view.FiltersView.CreateFilterView();
			filter.SetView(viewItem);
		}

		/// <summary>
		/// Hands the row back to FiltersView and detaches it from the presenter. A presenter
		/// without a row is left as it is.
		/// </summary>
		private void ReleaseFilterView(IFilterPresenter filter)
		{
			var viewItem = filter.GetView();

			if (viewItem == null)
			{
				return;
			}
			
			view.FiltersView.ReleaseFilterView(viewItem);
			filter.SetView(null);
		}

		/// <summary>
		/// Copies the core's search string into the field and recomputes canReset.
		/// </summary>
		private void OnFiltersChanged()
		{
			view.SearchField.ValueSilent = filterCore.SearchString;
			RefreshCanResetProperty();
		}
		
		private void OnSearchFieldValueChangedHandler()
		{
			filterCore.SearchString = view.SearchField.Value;
		}

		/// <summary>
		/// A search statistic is sent only when the field loses focus while holding text.
		/// </summary>
		private void SearchFilterFocusedChanged(bool value)
		{
			if (!value && !view.SearchField.Value.IsNullOrEmpty())
			{
				StatisticController.Event_Search(filterCore.SearchByContentEnabled.Value);
			}
		}

		private static void SearchFilterChanged()
		{
			StatisticController.SearchFilterChanged();
		}

		private void ResetButtonClicked()
		{
			ResetFilters(true);
			StatisticController.Event_UseFilter_ResetAll();
		}

		/// <summary>
		/// When IndexFTS is enabled for the project, offers to index the sheets that lack
		/// full-text-search data, and the completion callback refreshes the observer so the warning
		/// updates. Otherwise only a warning with the same count caption is shown.
		/// </summary>
		private void TryGenerateFtsData()
		{
			var isCloudOnline = LoadedProject.Instance.IsEnable(Marker.OP.IndexFTS, true);
			var caption = string.Format(UserText.NoFtsSheetsCaption, hasSheetsWithoutFtsObserver.CountSheetsWithoutFts);

			if (isCloudOnline)
			{
				var interruptionViewParams = new InterruptionViewParams 
				{
					iconType = IconTypeEnum.Loop,
					DecisionTitle1 = string.Format (UserText.IndexSheetsButtonCaption, hasSheetsWithoutFtsObserver.CountSheetsWithoutFts),
					DecisionReaction1 = () =>
					{
						FtsManager.Instance.GenerateFtsDataForAllEvvirelSheets (LoadedProject.Instance,
							hasSheetsWithoutFtsObserver.CountSheetsWithoutFts,
							() => hasSheetsWithoutFtsObserver.RefreshSheetsWithoutFtsProps ());
					},
					DecisionTitle2 = UserText.Cancel,
					DecisionReaction2 = () => { },
					DecisionHotkey2 = KeyCode.Escape,
				};

				SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(caption, interruptionViewParams);
				return;
			}

			SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(caption);
		}
	}
}
