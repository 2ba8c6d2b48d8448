/*
 * Dialog for picking a sheet and then one of its revisions to compare. Open gets a pooled list of
 * sheets and builds one presenter per sheet, applying the current text filter. It selects the
 * current sheet, which loads that sheet's revisions into the revisions table. Compare, the compare
 * button or a double click on a sheet or revision hands the chosen revision to the caller's
 * callback. The cancel button only invokes the cancel callback, so the caller must call Close to
 * clear the callbacks and hide the dialog.
 */
using aux;
using ui.groups_list;
using ui;
using ui6;
using info;
using RevisionStory;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;
using ralveto;
using ralveto.db;
using static ralveto.Project;
using com.evvirel.shared.Runtime;

public class SelectSheetAndRevisionUI : MonoBehaviour
{
	[SerializeField]
	private GameObject container;

	[SerializeField]
	public RectTransform areaRect;

	[SerializeField]
	private SimpleFilterViewImpl5 objectsFilterView;

	[SerializeField]
	private CustomHeightListBuilder5 listBuilder;

	[SerializeField]
	private ToggleDocumentElementView5 itemPrefab;

	[SerializeField]
	private DelimeterView5 delimeterPrefab;

	[SerializeField]
	private Text noMatchesFoundLabel;

	[SerializeField]
	private Button compareBtn;

	[SerializeField]
	private Button closeBtn;

	[SerializeField]
	private RevisionsStoryTable_SelectOnly revisions;

	private FilterImpl<SheetSelectableToggleablePresenter> filter = new FilterImpl<SheetSelectableToggleablePresenter>();

	private List<SheetSelectableToggleablePresenter> presenters = new List<SheetSelectableToggleablePresenter>();

	private GroupsListGeneric<SheetSelectableToggleablePresenter> _itemsList;

	private ToggleHolder<SheetSelectableToggleablePresenter> toggleHolder = new ToggleHolder<SheetSelectableToggleablePresenter>();

	private Action<NN<IRevision>> OnRevisionSelected;

	private Action OnCancel;

	private bool Visible
	{
		get
		{
			return container.activeSelf;
		}
		set
		{
			container.SetActive(value);
			listBuilder.IsActive = value;
		}
	}

	/// <summary>
	/// Built on first use: the item and delimiter pools are created before the list that draws from
	/// them. Clear uses this property too, so any path reaches it before it is needed.
	/// </summary>
	private GroupsListGeneric<SheetSelectableToggleablePresenter> itemsList
	{
		get
		{
			if (_itemsList == null)
			{
				itemPrefab.CreatePool();
				delimeterPrefab.CreatePool();
				_itemsList = new GroupsListGeneric<SheetSelectableToggleablePresenter>(listBuilder, DelimeterBuilder, null, new NaturalOrderComparer());
				_itemsList.ToggleMultiOpertaions(false);
				_itemsList.ReOrder();
			}
			return _itemsList;
		}
	}

	public void Init()
	{
		filter.ConnectRequest(new StringFilterRequest5<SheetSelectableToggleablePresenter>(objectsFilterView));
		filter.OnFilterChanged += OnFilterChanged;
		revisions.OnRevisionDoubleClicked += Revisions_OnRevisionDoubleClicked;
		compareBtn.onClick.AddListener(Compare);
		closeBtn.onClick.AddListener(CancelBtnHandler);
	}

	public void Open(Sheet current, string histroyID, bool clearPreviousSearch, Action<NN<IRevision>> OnRevisionSelected, Action OnCancel)
	{
		Visible = true;
		this.OnRevisionSelected = OnRevisionSelected;
		this.OnCancel = OnCancel;
		// The sheets come from a pooled list that is released when the using block ends, so
		// Refresh copies what it needs into presenters and does not keep the list.
		using (SheetsHelper.GetSheetsPooled(out var sheetsC))
		{
			Refresh(sheetsC, current, histroyID, clearPreviousSearch);
		}
	}

	public void Close()
	{
		OnRevisionSelected = null;
		OnCancel = null;
		Clear();
		Visible = false;
	}

	private void CancelBtnHandler()
	{
		this.OnCancel?.Invoke();
	}

	private void Clear()
	{
		presenters.Clear();
		itemsList.FullRefresh(presenters);
		// A null selection also loads an empty revisions table.
		SelectPresenter(null, null);
	}

	private void Refresh(IReadOnlyList<Sheet> sheets, Sheet current, string histroyID, bool clearPreviousSearch)
	{
		Clear();
		SheetSelectableToggleablePresenter sheetSelectableToggleablePresenter = null;
		foreach (Sheet sheet in sheets)
		{
			// If several sheets match current, the last match is the one selected.
			bool flag = sheet == current;
			SheetSelectableToggleablePresenter.InitData data = new SheetSelectableToggleablePresenter.InitData(sheet, "", itemPrefab);
			SheetSelectableToggleablePresenter sheetSelectableToggleablePresenter2 = new SheetSelectableToggleablePresenter(data);
			// Each new presenter is checked against the current filter text right away, so a
			// search kept from the last opening still hides rows.
			sheetSelectableToggleablePresenter2.isFiltered = !filter.PassFilter(sheetSelectableToggleablePresenter2);
			SheetSelectableToggleablePresenter presenter = sheetSelectableToggleablePresenter2;
			presenter.OnClick += delegate
			{
				SelectPresenter(presenter, null);
			};
			presenter.OnDoubleClick += delegate
			{
				Presenter_OnDoubleClick(presenter);
			};
			presenters.Add(presenter);
			if (flag)
			{
				sheetSelectableToggleablePresenter = presenter;
			}
		}
		if (clearPreviousSearch)
		{
			objectsFilterView.Clear();
		}
		RefreshNoMatchesLabel();
		itemsList.FullRefresh(presenters);
		SelectPresenter(sheetSelectableToggleablePresenter, histroyID);
		itemsList.FocusOnElem(sheetSelectableToggleablePresenter);
		objectsFilterView.ActivateInputField();
	}

	private void SelectPresenter(SheetSelectableToggleablePresenter presenter, string histroyID)
	{
		itemsList.Presenter_OnClick(presenter);
		// The revisions table is reloaded, and the given history id selected, only when
		// toggleHolder.Set returns true.
		if (toggleHolder.Set(presenter))
		{
			IRevisionsHolder revisionsHolder = null;
			if (presenter != null)
			{
				revisionsHolder = new SheetRevisionsHolder(presenter.data);
			}
			revisions.Refresh(revisionsHolder);
			revisions.SelectRevision(histroyID);
		}
	}

	private void OnFilterChanged()
	{
		presenters.ForEach(delegate(SheetSelectableToggleablePresenter p)
		{
			p.isFiltered = !filter.PassFilter(p);
		});
		itemsList.RefreshDelimeters();
		RefreshNoMatchesLabel();
	}

	private void RefreshNoMatchesLabel()
	{
		if (noMatchesFoundLabel != null)
		{
			// The label appears only when there is at least one sheet and every sheet is filtered
			// out, so an empty list shows no "no matches" text.
			bool active = presenters.Count > 0 && presenters.TrueForAll((SheetSelectableToggleablePresenter p) => p.isFiltered);
			noMatchesFoundLabel.gameObject.SetActive(active);
			noMatchesFoundLabel.text = UserText.NoMatchesFound;
		}
	}

	private void Revisions_OnRevisionDoubleClicked(NN<IRevision> revision)
	{
		Compare(revision);
	}

	private void Presenter_OnDoubleClick(SheetSelectableToggleablePresenter presenter)
	{
		SelectPresenter(presenter, null);
		Compare();
	}

	private IDelimeterInGroup DelimeterBuilder()
	{
		return new DelimeterPresenter(delimeterPrefab);
	}

	/// <summary>
	/// If no revision is chosen, the code falls back to the selected sheet's revisions, sorted with
	/// SheetsHelper.RevisionsCompare, and takes the first one. With no sheet selected or no
	/// revisions, nothing is passed on.
	/// </summary>
	private void Compare()
	{
		IRevision iRevision = revisions.selectedRevision;
		if (iRevision == null)
		{
			Sheet data = toggleHolder.current?.data;
			if (data != null)
			{
				List<ProjectRev> list = data.Revisions();
				if (list.Count > 0)
				{
					list.Sort(SheetsHelper.RevisionsCompare);
					ProjectRev rev = list[0];
					iRevision = new EvvirelSheetRevision(data, GeneralHelper.CreateNN(rev).Value);
				}
			}
		}
		if (GeneralHelper.CreateNN(iRevision).HasValue)
		{
			Compare(GeneralHelper.CreateNN(iRevision).Value);
		}
	}

	private void Compare(NN<IRevision> sheetRevison)
	{
		this.OnRevisionSelected?.Invoke(sheetRevison);
	}
}
