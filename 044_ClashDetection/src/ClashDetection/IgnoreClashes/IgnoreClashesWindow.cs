/*
 * Edits the settings for which clashes to skip: six on/off flags and a list of ignore rules. The
 * toggle component and the rules list follow the same cycle. Refresh copies an IgnoreClashesData
 * into local state, user clicks change that state, and FillData writes it back into a data object.
 * Each rule lives in a presenter that keeps its data whether or not a view exists, and spawns a
 * pooled view only when Create is called with a parent. IgnoreClashesRuleData turns a saved rule
 * into a ClashTestIgnoreRule for the clash test.
 */
using System;
using System.Collections.Generic;
using AppProfiler;
using aux;
using static Evvirel.Clashes.ClashesAPI;
using UnityEngine;
using UnityEngine.UI;
using Dropdown = AppProfiler.Dropdown;
using UnityEngine.Events;

using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

namespace ClashDetection.IgnoreClashes
{
	/// <summary>
	/// Keeps the six flags in private fields rather than reading them from the buttons, so
	/// RefreshView must run after every change to keep the buttons in step with the fields.
	/// </summary>
	public class IgnoreClashesTogglesComponent : MonoBehaviour
	{
		[SerializeField] private ui6.ToggleButton6 ignoreDuplicatesToggle;
		[SerializeField] private ui6.ToggleButton6 ignoreBothObjsInSameModelToggle;
		[SerializeField] private ui6.ToggleButton6 ignoreRoomsToggle;
		[SerializeField] private ui6.ToggleButton6 ignoreAreasToggle;
		[SerializeField] private ui6.ToggleButton6 ignoreZonesToggle;
		[SerializeField] private ui6.ToggleButton6 ignoreSpacesToggle;
		
		private bool ignoreDuplicates;
		private bool ignoreBothObjsInSameModel;
		private bool ignoreRooms;
		private bool ignoreAreas;
		private bool ignoreZones;
		private bool ignoreSpaces;

		private void Awake()
		{
			// Each click flips only its own flag and then redraws all six buttons; the data object
			// is not touched until FillData is called.
			ignoreDuplicatesToggle.OnClick.AddListener(() =>
			{
				ignoreDuplicates = !ignoreDuplicates;
				RefreshView();
			});

			ignoreBothObjsInSameModelToggle.OnClick.AddListener(() =>
			{
				ignoreBothObjsInSameModel = !ignoreBothObjsInSameModel;
				RefreshView();
			});

			ignoreRoomsToggle.OnClick.AddListener(() =>
			{
				ignoreRooms = !ignoreRooms;
				RefreshView();
			});

			ignoreAreasToggle.OnClick.AddListener(() =>
			{
				ignoreAreas = !ignoreAreas;
				RefreshView();
			});

			ignoreZonesToggle.OnClick.AddListener(() =>
			{
				ignoreZones = !ignoreZones;
				RefreshView();
			});

			ignoreSpacesToggle.OnClick.AddListener(() =>
			{
				ignoreSpaces = !ignoreSpaces;
				RefreshView();
			});
		}

		/// <summary>
		/// Edit mode only changes whether the buttons react; the flag values are left as they are.
		/// </summary>
		public void SetIsEditMode(bool value)
		{
			ignoreDuplicatesToggle.SetInteractable(value);
			ignoreBothObjsInSameModelToggle.SetInteractable(value);
			ignoreRoomsToggle.SetInteractable(value);
			ignoreAreasToggle.SetInteractable(value);
			ignoreZonesToggle.SetInteractable(value);
			ignoreSpacesToggle.SetInteractable(value);
		}

		public void Refresh(IgnoreClashesData data)
		{
			ignoreDuplicates = data.IgnoreDuplicates;
			ignoreBothObjsInSameModel = data.IgnoreBothObjectsInSameModel;
			ignoreRooms = data.IgnoreRooms;
			ignoreAreas = data.IgnoreAreas;
			ignoreZones = data.IgnoreZones;
			ignoreSpaces = data.IgnoreSpaces;
			RefreshView();
		}

		/// <summary>
		/// Copies the current flags into the caller's object in place rather than returning a new
		/// one.
		/// </summary>
		public void FillData(IgnoreClashesData rule)
		{
			rule.IgnoreDuplicates = ignoreDuplicates;
			rule.IgnoreBothObjectsInSameModel = ignoreBothObjsInSameModel;
			rule.IgnoreRooms = ignoreRooms;
			rule.IgnoreAreas = ignoreAreas;
			rule.IgnoreZones = ignoreZones;
			rule.IgnoreSpaces = ignoreSpaces;
		}

		private void RefreshView()
		{
			ignoreDuplicatesToggle.SetState(ignoreDuplicates);
			ignoreBothObjsInSameModelToggle.SetState(ignoreBothObjsInSameModel);
			ignoreRoomsToggle.SetState(ignoreRooms);
			ignoreAreasToggle.SetState(ignoreAreas);
			ignoreZonesToggle.SetState(ignoreZones);
			ignoreSpacesToggle.SetState(ignoreSpaces);
		}
	}
	
	/// <summary>
	/// Base for a rule row view: reports its height from the RectTransform and forwards
	/// delete-button clicks through OnDeleteButtonClicked.
	/// </summary>
	public class RuleBodyBaseElement : MonoBehaviour
	{
		[SerializeField] private RectTransform rectTrasnform;
		[SerializeField] private Button buttonDelete;

		public event Action OnDeleteButtonClicked;

		public float Height => rectTrasnform.rect.height;
		
		protected virtual void Awake()
		{
			buttonDelete.onClick.AddListener(() => OnDeleteButtonClicked?.Invoke());
		}
		
		public void SetPosition(float x, float y)
		{
			rectTrasnform.anchoredPosition = new Vector2(x, y);
		}

		/// <summary>
		/// A non-interactive row hides the delete button entirely instead of disabling it;
		/// subclasses may override this to cover their own controls.
		/// </summary>
		public virtual void SetInteractable(bool value)
		{
			buttonDelete.gameObject.SetActive(value);
		}
	}

	/// <summary>
	/// Saved form of one rule, where the fields that matter depend on Type: Attrib for
	/// SameProperties, SearchSets[0] for SameSet, and SearchSets[0] and [1] for SpecifiedSets.
	/// </summary>
	public struct IgnoreClashesRuleData
	{
		public eRuleType Type;
		public SetRef[] SearchSets;
		public AttribBase Attrib;

		public ClashTestIgnoreRule BuildRule()
		{
			switch (Type)
			{
				case eRuleType.SameProperties:
					return new ClashTestIgnoreRule
					{
						RuleType = (int)Evvirel.Clashes.IgnoreRuleType.BothProperty,
						Condition = AttribToCondition()
					};
					
				// Needs SearchSets to hold at least two entries; the first becomes set A and the
				// second set B.
				case eRuleType.SpecifiedSets:
					return new ClashTestIgnoreRule
					{
						RuleType = (int)Evvirel.Clashes.IgnoreRuleType.BothABSearchSet,
						SearchSets = new List<SetRef> { SearchSets[0] },
						SearchSetsB = new List<SetRef> { SearchSets[1] }
					};
					
				case eRuleType.SameSet:
					return new ClashTestIgnoreRule
					{
						RuleType = (int)Evvirel.Clashes.IgnoreRuleType.BothSearchSet,
						SearchSets = new List<SetRef> { SearchSets[0] }
					};
					
				// An unknown type logs an error and returns the default value of
				// ClashTestIgnoreRule.
				default:
					Debug.LogError($"Unhandled ignore type {Type}");
					return default;
			}
		}

		/// <summary>
		/// Builds a property condition from Attrib using the default condition flags, the
		/// attribute's category and property names, its value type with null as the data type's
		/// second argument, and TestEnum.prop as the test.
		/// </summary>
		private ralveto.Project.Props5.Search.PropertyCondition AttribToCondition()
		{
			var this_flags = HelperV5.GetDefaultPropertyConditionFlags();

			var this_dt = new ralveto.Project.Props5.Search.PropertyCondition.DataType(Attrib.ValueTypeAsDataTypeEnum, null);

			const PropertyCondition.TestEnum val_test = PropertyCondition.TestEnum.prop;

			return new ralveto.Project.Props5.Search.PropertyCondition(this_flags,
				Attrib.CategoryAsNameType, Attrib.PropertyAsNameType, this_dt, val_test);
		}
	}

	/// <summary>
	/// Holds the rule presenters in order and keeps their interactable state matching isEditMode,
	/// including presenters added after the mode was set.
	/// </summary>
	public class RulesListComponent : MonoBehaviour
	{
		[SerializeField] private RectTransform buttonAddNewRuleContent;
		[SerializeField] private DropdownButton buttonAddNewRule;
		[SerializeField] private SameSearchSetRuleElement sameSearchSetRuleElementPrefab;
		[SerializeField] private SamePropertiesRuleElement samePropertyRuleElementPrefab;
		[SerializeField] private SpecifiedSearchSetsRuleElement specifiedSetsRuleElementPrefab;
		[SerializeField] private Dropdown contextMenu;
		
		/// <summary>
		/// Passed to every search-set presenter at creation; SetSearchSetSelectionController has to
		/// run before such a rule is added, or the presenter receives null.
		/// </summary>
		private SearchSetsSelectionController searchSetSelectionController;
		private bool isEditMode;
		
		public event Action OnRulesChanged;
		
		public RectTransform ButtonAddNewRuleContent => buttonAddNewRuleContent;

		/// <summary>
		/// Public and mutable; the add and delete helpers keep it in step and raise OnRulesChanged
		/// after each change.
		/// </summary>
		public List<IRulePresenter> Presenters = new List<IRulePresenter>();
		
		private void Awake()
		{
			// The menu options are rebuilt each time the add button is about to open its dropdown.
			buttonAddNewRule.BeforeOpening += BuildAddNewRuleContextMenu;
		}
		
		public void SetIsEditMode(bool value)
		{
			isEditMode = value;
			buttonAddNewRule.gameObject.SetActive(value);
			foreach (var presenter in Presenters)
			{
				presenter.SetInteractable(value);
			}
		}

		public void SetSearchSetSelectionController(SearchSetsSelectionController controller)
		{
			searchSetSelectionController = controller;
		}
		
		/// <summary>
		/// Releases every existing presenter's view before clearing, then rebuilds from data.Rules,
		/// which must not be null; AddRule raises OnRulesChanged once for each rule it accepts.
		/// </summary>
		public void Refresh(IgnoreClashesData data)
		{
			Presenters.ForEach(p => p.Release());
			Presenters.Clear();
			foreach (var rule in data.Rules)
			{
				AddRule(rule);
			}
		}

		/// <summary>
		/// Replaces data.Rules with a new list holding only presenters whose IsFilled is true, so a
		/// rule the user added but never completed is dropped; the presenter count is only an upper
		/// bound for the capacity.
		/// </summary>
		public void FillData(IgnoreClashesData data)
		{
			data.Rules = new List<IgnoreClashesRuleData>(Presenters.Count);
			foreach (var presenter in Presenters)
			{
				if (presenter.IsFilled)
				{
					data.Rules.Add(presenter.GetData());
				}
			}
		}

		/// <summary>
		/// Skips saved rules that lack what their type needs: SameProperties without an Attrib,
		/// SameSet with no set, SpecifiedSets with fewer than two sets. Types not listed here are
		/// ignored.
		/// </summary>
		private void AddRule(IgnoreClashesRuleData rule)
		{
			switch (rule.Type)
			{
				case eRuleType.SameProperties:
					if (rule.Attrib != null)
					{
						AddSamePropertyRule(rule.Attrib);
					}
					break;

				case eRuleType.SameSet:
					if (rule.SearchSets != null
						&& rule.SearchSets.Length > 0)
					{
						AddSameSearchSetRule(rule.SearchSets[0]);
					}
					break;

				case eRuleType.SpecifiedSets:
					if (rule.SearchSets != null
						&& rule.SearchSets.Length > 1)
					{
						AddSpecifiedSetsRule(rule.SearchSets[0], rule.SearchSets[1]);
					}
					break;
			}
		}
		
		/// <summary>
		/// Unlike FillData, this includes every presenter, filled or not, so unfinished rules
		/// appear with null fields.
		/// </summary>
		public List<IgnoreClashesRuleData> GetRulesData()
		{
			var result = new List<IgnoreClashesRuleData>();
			foreach (var presenter in Presenters)
			{
				result.Add(presenter.GetData());
			}
			return result;
		}
		
		/// <summary>
		/// Each option adds an empty rule of its type, with a null attribute or null sets, which
		/// stays unfilled until a value is chosen in its view.
		/// </summary>
		private void BuildAddNewRuleContextMenu()
		{
			var options = new List<DropdownOptions>
			{
				new DropdownOptions(
					UserText.IgnoreClashes_Rule_SamePropertiesMenuOption,
					null,
					null,
					() =>
					{
						AddSamePropertyRule(null);
					}),
				new DropdownOptions(
					UserText.IgnoreClashes_Rule_SameSearchSetsMenuOption,
					null,
					null,
					() =>
					{
						AddSameSearchSetRule(null);
					}),
				new DropdownOptions(
					UserText.IgnoreClashes_Rule_SpecifiedSearchSetsMenuOption,
					null,
					null,
					() =>
					{
						AddSpecifiedSetsRule(null, null);
					})
			};
			
			contextMenu.SetOptions(options);
		}

		private void AddSameSearchSetRule(SetRef setRef)
		{
			// The new presenter takes the current edit mode before it is listed, and the delete
			// lambda captures this presenter so the right one is removed later.
			var presenter = new SameSearchSetRulePresenter(sameSearchSetRuleElementPrefab, searchSetSelectionController, setRef);
			presenter.SetInteractable(isEditMode);
			presenter.OnDeleteRequested += () => { RuleDeleteRequestHandler(presenter); };

			Presenters.Add(presenter);

			OnRulesChanged?.Invoke();
		}

		private void AddSamePropertyRule(AttribBase attrib)
		{
			var presenter = new SamePropertiesRulePresenter(samePropertyRuleElementPrefab, attrib);
			presenter.SetInteractable(isEditMode);
			presenter.OnDeleteRequested += () => { RuleDeleteRequestHandler(presenter); };

			Presenters.Add(presenter);

			OnRulesChanged?.Invoke();
		}

		private void AddSpecifiedSetsRule(SetRef setA, SetRef setB)
		{
			var presenter = new SpecifiedSearchSetsRulePresenter(specifiedSetsRuleElementPrefab, searchSetSelectionController, setA, setB);
			presenter.SetInteractable(isEditMode);
			presenter.OnDeleteRequested += () => { RuleDeleteRequestHandler(presenter); };

			Presenters.Add(presenter);

			OnRulesChanged?.Invoke();
		}
		
		/// <summary>
		/// The view goes back to the pool before the presenter leaves the list, and listeners are
		/// notified only after the list is updated.
		/// </summary>
		private void RuleDeleteRequestHandler(IRulePresenter presenter)
		{
			presenter.Release();
			Presenters.Remove(presenter);
			OnRulesChanged?.Invoke();
		}
	}
	
	/// <summary>
	/// Keeps the chosen attribute apart from its view, so the data survives while no view exists
	/// and is pushed into a fresh view by Create.
	/// </summary>
	public class SamePropertiesRulePresenter : IRulePresenter
	{
		private SamePropertiesRuleElement prefab;
		private SamePropertiesRuleElement view;
		
		private AttribBase attrib;
		
		/// <summary>
		/// Remembered so that a view spawned later by Create gets the same state.
		/// </summary>
		private bool isInteractable;

		public event Action OnDeleteRequested;
		
		public bool IsViewExist => view != null;
		
		public bool isFiltered { get; set; }
		/// <summary>
		/// Fixed row height of 97 rather than a value read from the view.
		/// </summary>
		public float height => 97;
		public bool IsFilled => attrib != null;

		public SamePropertiesRulePresenter(SamePropertiesRuleElement prefab, AttribBase attr)
		{
			this.prefab = prefab;
			attrib = attr;
		}
		
		/// <summary>
		/// Does nothing if a view already exists, so repeated calls spawn no duplicates; a new view
		/// receives the stored attribute and interactable state before its events are wired.
		/// </summary>
		public void Create(Transform parent)
		{
			if (!IsViewExist)
			{
				view = ElementsPool.Spawn(prefab, parent);
				view.Refresh(attrib);
				view.SetInteractable(isInteractable);
				SubscribeToEvents();
			}
		}

		public void SetInteractable(bool value)
		{
			isInteractable = value;
			if (view != null)
			{
				view.SetInteractable(value);
			}
		}

		public IgnoreClashesRuleData GetData()
		{
			return new IgnoreClashesRuleData
			{
				Type = eRuleType.SameProperties,
				Attrib = attrib
			};
		}

		/// <summary>
		/// Unsubscribes before returning the view to the pool, so a reused element won't call into
		/// this presenter; clearing view lets Create spawn a new one.
		/// </summary>
		public void Release()
		{
			if (IsViewExist)
			{
				UnsubscribeFromEvents();
				ElementsPool.Release(view,false);
				view = null;
			}
		}

		public void SetPosition(float x, float y)
		{
			if (IsViewExist)
			{
				// The y argument is negated, so callers pass a downward offset: y = 120 gives
				// anchoredPosition (x, -120).
				view.SetPosition(x, -y);
			}
		}

		private void SubscribeToEvents()
		{
			if (IsViewExist)
			{
				view.OnSelectionChanged += SelectionChangedHandler;
				view.OnDeleteButtonClicked += DeleteRuleRequestHandler;
			}
		}
		
		private void UnsubscribeFromEvents()
		{
			if (IsViewExist)
			{
				view.OnSelectionChanged -= SelectionChangedHandler;
				view.OnDeleteButtonClicked -= DeleteRuleRequestHandler;
			}
		}

		/// <summary>
		/// Copies the view's current attribute into attrib, which is what makes IsFilled true once
		/// the user picks one.
		/// </summary>
		private void SelectionChangedHandler()
		{
			if (IsViewExist)
			{
				if (attrib != view.CurrentAttrib)
				{
					attrib = view.CurrentAttrib;
				}
			}
		}

		private void DeleteRuleRequestHandler()
		{
			OnDeleteRequested?.Invoke();
		}
	}
}
