/*
 * Edits a list of tag names shown as selectable items in a filterable scroll, loading them from
 * Markers2 and sending create, rename, delete and merge requests through vim.Marker.api. Refresh
 * matches the models to the current tag list, both on entry and whenever Markers2 reports a change
 * while the canvas is visible. Selection is stored twice: each model's isSelected flag and the
 * selectedItems set, which ToggleModel keeps in step and which decides which buttons are enabled.
 * Removal runs in stages: RemoveTags saves the chosen names in tagsToRemove and opens confirmUI.
 * The dialog's remove, cancel or merge handler then uses that list; merge first switches to a
 * single-select mode in which MergeIntoSelected or MergeCancel ends the flow.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;
using UnityEngine.UI;
using vim;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class IssueTagsEdit : FilteredScroll<ResizableGridListTags, GridEditTagModel, GridEditTagView>
{
    [SerializeField] string letters;
    [SerializeField] List<string> updateListEditor;
    [SerializeField] Canvas canvas;
    [SerializeField] Button close;
    [SerializeField] Button addBtn;
    [SerializeField] Button removeBtn;
    [SerializeField] Button renameBtn;
    [SerializeField] ConfirmTagsRemoveUI confirmUI;
    [SerializeField] Button mergeSelectedBtn;
    [SerializeField] Button mergeCancelBtn;
    [SerializeField] List<Button> areaButtons;
    [SerializeField] ui5.Toggle5 toggleMergeMode;
    /// <summary>
    /// While true, a click makes the clicked tag the only selection so a merge target can be
    /// picked; set only through ToggleSelectMergeTagMode so the toggle widget and filter text
    /// change with it.
    /// </summary>
    bool selectMergeTagMode;
    /// <summary>
    /// Mirrors the models whose isSelected is true; changing a model's selection anywhere except
    /// ToggleModel or UnselectAll would let the two drift apart.
    /// </summary>
    [System.NonSerialized] HashSet<GridEditTagModel> selectedItems = new();
    /// <summary>
    /// Names captured when removal is requested, kept across the confirm dialog and merge mode, and
    /// cleared when the remove, cancel or merge flow finishes.
    /// </summary>
    List<string> tagsToRemove = new();
    /// <summary>
    /// Anchor for shift-click ranges; null after Clear, in which case ShiftSelect starts the range
    /// at index 0.
    /// </summary>
    GridEditTagModel lastUserClickedModel;
    [SerializeField] bool refresh;
    /// <summary>
    /// Seconds left during which AddTag ignores clicks; set to 0.3 when input finishes and counted
    /// down in Update.
    /// </summary>
    [System.NonSerialized] float dontAllowTagCreationTime;
    /// <summary>
    /// The setter also switches IsActive, so the scroll's active state follows the canvas.
    /// </summary>
    public bool Visible
    {
        get => canvas.enabled;
        private set { this.IsActive = value; canvas.enabled = value; }
    }
    /// <summary>
    /// Screen position of the last left-button press while visible, compared against the release
    /// position in OnAreaClicked.
    /// </summary>
    Vector2 lastMouseDownPos = Vector2.zero;
    private void Awake()
    {
        Init();
        ConnectRequest(new SearchRequest(filterInput));
        foreach (var b in areaButtons)
        {
            b.onClick.AddListener(OnAreaClicked);
        }
        renameBtn.onClick.AddListener(RenameTag);
        removeBtn.onClick.AddListener(RemoveTags);
        addBtn.onClick.AddListener(AddTag);
        confirmUI.OnCancel += ConfirmUI_OnCancel;
        confirmUI.OnMerge += ConfirmUI_OnMerge;
        confirmUI.OnRemove += ConfirmUI_OnRemove;
        mergeSelectedBtn.onClick.AddListener(MergeIntoSelected);
        mergeCancelBtn.onClick.AddListener(MergeCancel);
        close.onClick.AddListener(() =>
        {
            Singleton<application.logic.FeaturesController>.Instance.RevertState(true);
        });
        Singleton<Markers2>.Instance.OnTagsChanged += Instance_OnTagsChanged;
    }

    private void Instance_OnTagsChanged()
    {
        if (Visible)
        {
            Refresh();
        }
    }

    void OnAreaClicked()
    {
        // Only a click that moved less than 5 pixels clears the selection, so dragging over the
        // area keeps it; press at (100,100) and release at (103,104) is exactly 5 away and keeps
        // the selection.
        if ((UnityEngine.Input.mousePosition - (Vector3)this.lastMouseDownPos).magnitude < 5)
        {
            UnselectAll();
        }
    }

    private void Update()
    {
        if (!Visible)
        {
            return;
        }
        if (UnityEngine.Input.GetMouseButtonDown(0))
        {
            lastMouseDownPos = UnityEngine.Input.mousePosition;

        }
        if(dontAllowTagCreationTime > 0)
        {
            // Counts down by frame time and clamps at 0 so the comparison in AddTag settles.
            dontAllowTagCreationTime = Mathf.Max(0, dontAllowTagCreationTime - Time.deltaTime);
        }
        // The serialized flag is consumed once, giving a one-shot rebuild when it is set from
        // outside the code.
        if (refresh)
        {
            refresh = false;
            Refresh();
        }
    }

    /// <summary>
    /// Shows the canvas, builds models for the current tags and scrolls back to the left edge.
    /// </summary>
    public void Enter()
    {
        Visible = true;
        Refresh();
        listBuilder.SetHorisontalToZero();
    }

    public void Exit()
    {
        Visible = false;
        // Drops every model, the selection, merge mode and any open dialog, so the next Enter
        // starts from scratch.
        Clear();
    }
    /// <summary>
    /// Returns false while any tag is being renamed or the confirm dialog is open.
    /// </summary>
    public bool IsWhitelistState()
    {
        if (items.Exists((item) => { return item.inputState == GridEditTagModel.InputState.Rename; }))
        {
            return false;
        }
        if (confirmUI.Visible)
        {
            return false;
        }
        return true;
    }
    void Refresh()
    {
        Refresh(Singleton<Markers2>.Instance.GetTags());
    }
    /// <summary>
    /// The matcher compares names exactly. The helper returns the indexes in tags that have no
    /// model, and models it leaves with isExist false are removed, except those in Create state, so
    /// a tag still being typed survives a refresh.
    /// </summary>
    void Refresh(List<string> tags)
    {
        List<int> allNewIndexes = UIHelperShared.CheckNewAndDeleted(items, tags, (m, str) => { return m.str == str; });
        // Runs backwards so RemoveAt(i) doesn't shift items not yet visited, and i stays valid as
        // the index passed to RemoveModel.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            GridEditTagModel item = items[i];
            if (item.inputState != GridEditTagModel.InputState.Create && !item.isExist)
            {
                RemoveModel(item, i);
            }
        }
        foreach (int newIndx in allNewIndexes)
        {
            string str = tags[newIndx];
            items.Add(CreateModel(str));
        }
        items.Sort();
        this.listBuilder.SetDirty();
        RefreshButtons();
    }

    void Clear()
    {
        confirmUI.Hide();
        listBuilder.Release();
        selectedItems.Clear();
        ToggleSelectMergeTagMode(false);
        items.Clear();
        this.lastUserClickedModel = null;
    }

    GridEditTagModel CreateModel(string mname)
    {
        // Each handler closure captures its own model, so clicks and input results come back with
        // the right item.
        var newModel = new GridEditTagModel(mname, false);
        newModel.Click += () => { Model_Click(newModel); };
        newModel.OnInputFinished += (s) => { Model_InputFinished(newModel, s); };
        return newModel;
    }
    /// <summary>
    /// Deselects first so selectedItems holds no released model, and closes any open input field.
    /// The index is used only when it is in range; otherwise the model is removed by reference.
    /// </summary>
    void RemoveModel(GridEditTagModel model, int indxIfKnown = -1)
    {
        if (model.isSelected)
        {
            ToggleModel(model, false);
        }
        if (model.inputState != GridEditTagModel.InputState.None)
        {
            model.ToggleInputField(GridEditTagModel.InputState.None);
        }
        model.Release();
        if (indxIfKnown >= 0 && indxIfKnown < items.Count)
        {
            items.RemoveAt(indxIfKnown);
        }
        else
        {
            items.Remove(model);
        }
    }
    void Model_Click(GridEditTagModel model)
    {
        if (selectMergeTagMode)
        {
            // Clearing everything first means this toggle always leaves the clicked tag as the
            // single selection.
            UnselectAll();
            ToggleModel(model, !model.isSelected);
        }
        else if (UnityEngine.Input.GetKey(KeyCode.LeftShift))
        {
            ShiftSelect(lastUserClickedModel, model);
        }
        else
        {
            ToggleModel(model, !model.isSelected);
        }
        lastUserClickedModel = model;
    }

    /// <summary>
    /// The range's direction follows the clicked tag's state: with the anchor at 2 and an
    /// unselected tag at 5 shift-clicked, items 2 to 5 are selected, skipping filtered ones.
    /// </summary>
    private void ShiftSelect(GridEditTagModel modelFrom, GridEditTagModel modelTo)
    {
        int indxTo = items.IndexOf(modelTo);
        if(indxTo < 0)
        {
            return;
        }
        int indxFrom = items.IndexOf(modelFrom);
        if(indxFrom < 0)
        {
            indxFrom = 0;
        }
        bool selectAction = !modelTo.isSelected;
        var start = Mathf.Min(indxTo,indxFrom);
        var end = Mathf.Max(indxTo,indxFrom);
        for(int i = start;i<=end;i++)
        {
            if (!items[i].isFiltered)
            {
                ToggleModel(items[i], selectAction);
            }
        }
    }
    void AddTag()
    {
        // An empty model is inserted at the top in Create mode; its name is checked and sent in
        // Model_InputFinished.
        if (dontAllowTagCreationTime <= 0.001f)
        {
            UnselectAll();
            var model = CreateModel(string.Empty);
            items.Insert(0, model);
            model.ToggleInputField(GridEditTagModel.InputState.Create);
            listBuilder.SetHorisontalToZero();
            listBuilder.SetDirty();
        }
        // Resetting to zero means only the first click inside the window is swallowed.
        dontAllowTagCreationTime = 0;
    }
    void RenameTag()
    {
        if (selectedItems.Count == 1)
        {
            selectedItems.First().ToggleInputField(GridEditTagModel.InputState.Rename);
        }
    }
    /// <summary>
    /// Reads the input state before clearing it, then normalizes the text. The name is invalid if
    /// empty or equal, ignoring case, to another model's name. An invalid rename leaves the old
    /// name; an invalid create removes the placeholder.
    /// </summary>
    void Model_InputFinished(GridEditTagModel model, string str)
    {
        var prevState = model.inputState;
        ToggleModel(model, false);
        model.ToggleInputField(GridEditTagModel.InputState.None);
        str = str.FormatStringFromInputField();
        string lowerstr = str.ToLower();
        bool isNotValid = string.IsNullOrEmpty(str) || items.Exists((m) => m != model && m.str.ToLower() == lowerstr);
        if (prevState == GridEditTagModel.InputState.Rename)
        { 
            if (!isNotValid)
            {
                // The request gets the old name from model.str, so it must run before UpdateName
                // changes it.
                vim.Marker.api.RequestEditTags(model.str, str,null);
                model.UpdateName(str);
            }
        }
        else if (prevState == GridEditTagModel.InputState.Create)
        {
            if (!isNotValid)
            {
                model.UpdateName(str);
                vim.Marker.api.RequestAddTags(new List<string>() { str },null);
            }
            else
            {
                RemoveModel(model);
            }
        }
        // Reapplies the filter and sort so a new or renamed tag lands in place.
        HandleOnFilterChanged();
        items.Sort();
        this.listBuilder.SetDirty();
        dontAllowTagCreationTime = .3f;//since we create new tag by pressing plus, 
        //and then we enter the name for replace, we handle mouse click preventing new tag creation
        //this prevents bug when we try to create empty tag
    }
    void ToggleModel(GridEditTagModel model, bool selected)
    {
        // Does nothing when the state already matches, so the set and buttons are touched only on
        // a real change.
        if (model.isSelected != selected)
        {
            model.ToggleSelected(selected);
            if (selected)
            {
                selectedItems.Add(model);
            }
            else
            {
                selectedItems.Remove(model);
            }
            RefreshButtons();
        }
    }
    void UnselectAll()
    {
        items.ForEach((t) => { t.ToggleSelected(false); });
        selectedItems.Clear();
        RefreshButtons();
    }
    void RemoveTags()
    {
        // Names are saved before UnselectAll so the dialog and cancel path know which tags to
        // handle.
        List<string> selectedTags = selectedItems.ToList().ConvertAll((t) => t.str);
        if (selectedTags.Count > 0)
        {
            UnselectAll();
            tagsToRemove.Clear();
            tagsToRemove.AddRange(selectedTags);
            confirmUI.Show(selectedTags);
        }
    }

    private void ConfirmUI_OnRemove()
    {
        confirmUI.Hide();
        UnselectAll();
        foreach (GridEditTagModel model in GetModelsByTagNames(this.tagsToRemove))
        {
            RemoveModel(model);
        }
        this.listBuilder.SetDirty();
        // Local models go first, then the server request; the second argument is null here,
        // whereas MergeIntoSelected passes the target name there.
        vim.Marker.api.RequestDelTags(new List<string>(tagsToRemove),(string)null, null);
        tagsToRemove.Clear();
    }

    private void ConfirmUI_OnCancel()
    {
        confirmUI.Hide();
        UnselectAll();
        // Cancelling restores the selection that existed before the dialog opened.
        foreach (GridEditTagModel model in GetModelsByTagNames(this.tagsToRemove))
        {
            ToggleModel(model, true);
        }
        this.tagsToRemove.Clear();
    }

    private void ConfirmUI_OnMerge()
    {
        confirmUI.Hide();
        UnselectAll();
        // Hides the tags being merged so none can be picked as the target; tagsToRemove is kept
        // for MergeIntoSelected or MergeCancel.
        foreach (GridEditTagModel model in GetModelsByTagNames(this.tagsToRemove))
        {
            model.SetForceHide(true);
        }
        this.listBuilder.SetDirty();
        ToggleSelectMergeTagMode(true);
    }
    void MergeIntoSelected()
    {
        // Requires exactly one target; otherwise the click does nothing and merge mode stays on.
        if (selectedItems.Count == 1)
        {
            var selMergeTag = selectedItems.First();
            ToggleSelectMergeTagMode(false);
            var models = GetModelsByTagNames(this.tagsToRemove);
            // Every model is unhidden before the merged ones are released and removed.
            items.ForEach((t) => { t.SetForceHide(false); });
            foreach (GridEditTagModel model in models)
            {
                RemoveModel(model);
            }
            this.listBuilder.SetDirty();
            vim.Marker.api.RequestDelTags(new List<string>(tagsToRemove),selMergeTag.str, null);
            tagsToRemove.Clear();
        }
    }
    void MergeCancel()
    {
        UnselectAll();
        // Unhides every model and reselects the pending tags, returning to the state before the
        // remove button.
        items.ForEach((t) => { t.SetForceHide(false); });
        var models = GetModelsByTagNames(this.tagsToRemove);
        ToggleSelectMergeTagMode(false);
        foreach (GridEditTagModel model in models)
        {
            ToggleModel(model, true);
        }
        tagsToRemove.Clear();
        this.listBuilder.SetDirty();
    }

    private void ToggleSelectMergeTagMode(bool mergeMode)
    {
        this.selectMergeTagMode = mergeMode;
        toggleMergeMode.SetState(mergeMode);
        // Clearing the filter also shows every tag when the mode changes.
        filterInput.Clear();
    }

    List<GridEditTagModel> GetModelsByTagNames(List<string> tagNames)
    {
        List<GridEditTagModel> res = new List<GridEditTagModel>();
        foreach (string tag in tagNames)
        {
            // Exact, case-sensitive match; names with no model are skipped.
            var model = items.Find((m) => m.str == tag);
            if (model != null)
            {
                res.Add(model);
            }
        }
        return res;
    }

    void RefreshButtons()
    {
        removeBtn.interactable = selectedItems.Count > 0;
        // Rename and merge need exactly one tag; remove needs at least one.
        renameBtn.interactable = selectedItems.Count == 1;
        mergeSelectedBtn.interactable = selectedItems.Count == 1;
    }

    class SearchRequest : SearchRequest5<GridEditTagModel>
    {
        public override bool MatchFilter(GridEditTagModel item)
        {
            // An empty query matches every tag; otherwise the name is tested against the base
            // class's wildcardRegex.
            if (StringRequest == string.Empty)
                return true;
            if (wildcardRegex.IsMatch(item.str))
                return true;
            return false;
        }
        public SearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId)
        { }
    }
}
