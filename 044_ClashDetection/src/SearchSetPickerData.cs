/*
 * Holds one row of the search-set picker tree: its search set, folder or leaf type, depth,
 * selection, expansion, broken and shared flags, and child rows. The row holds at most one pair of
 * pooled views, taken in Create and returned in Release; setters store state first and push it to
 * the views only while they exist, and Create replays that state onto fresh views. Clicks on the
 * main view are re-raised as this row's own events. AddChild keeps Parent, children and depth
 * consistent.
 */
using SSet;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class SearchSetPickerData : ISearchSetSortingData
{
    /// <summary>
    /// уровень глубины папки
    /// </summary>
    public int HierarchyLevel;
    public vim.MarkerSearchSet MarkerSearchSet;
    public SearchSetPicker.DataTypeEnum type;

    //UI view
    private SearchSetPickerElementMain mainView = null;
    private SearchSetPickerIconElement iconView = null;

    private bool isSelectable = true;
    /// <summary>
    /// isOpenByUser remembers the state the user chose; isOpenAuto is the state shown, exposed as
    /// IsExpanded. Automatic expansion changes only the shown state, and ReturnToUserOpenState puts
    /// the remembered one back.
    /// </summary>
    private bool isOpenByUser;
    private bool isOpenAuto;
    
    public SearchSetPickerData Parent;
    
    private string name;
    private bool enableToggle;

    /// <summary>
    /// Set from outside; a filtered row takes no list space, releases its subtree and is skipped
    /// along with that subtree by the visible enumeration.
    /// </summary>
    public bool isFiltered;

    private UnityEngine.TextGenerationSettings txtGenSettings;

    private Context context;

    public event System.Action OnExpandClicked;

    public event System.Action OnClick;

    public event System.Action OnDoubleClick;

    public event System.Action OnToggleButtonClicked;

    public bool IsViewerExist => mainView != null && iconView != null;

    public bool IsBroken { get; private set; }
    
    public bool IsShared { get; private set; }
    
    public List<SearchSetPickerData> children = new List<SearchSetPickerData>();

    public bool IsExpanded => isOpenAuto;

    public string Name => name;

    public bool IsFolder => type == SearchSetPicker.DataTypeEnum.Folder;


    public float Width { get; private set; }
    public SearchSetPickerData(vim.MarkerSearchSet data, UnityEngine.TextGenerationSettings txtGenSettings, Context context, bool isSelectable, bool enabledToggle)
    {
        this.context = context;
        this.enableToggle = enabledToggle;
        IsShared = data.IsShared();
        IsBroken = data.Status != vim.MarkerSearchSet.SearchSetStatus.NoChange;
        MarkerSearchSet = data;
        name = data.Name;
        this.isSelectable = isSelectable;
        if (data.IsFolder())
        {
            type = SearchSetPicker.DataTypeEnum.Folder;
        }
        else
        {
            type = SearchSetPicker.DataTypeEnum.SearchSet;
        }

        this.txtGenSettings = txtGenSettings;
    }

    /// <summary>
    /// Shared by all rows. While a group fills it, the nested GetWarningCaption calls run only on
    /// leaves, since GetEnumOfBrokenSets yields rows without children, and the leaf path never
    /// touches the builder.
    /// </summary>
    static System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

    private static readonly TextGenerator TextGen = new TextGenerator();
    /// <summary>
    /// The caption is measured at the UI DPI scale, converted back and rounded, then toggle and
    /// caption offsets plus 8 units per level are added. Example: level 2 with a 100-unit caption
    /// gives 32 + 16 + 57 + 100 = 205.
    /// </summary>
    private void RecalcWidth(UnityEngine.TextGenerationSettings settings)
    {
        settings.scaleFactor = RetinaSupport.uiDPIScale;
        float captionWidth = UnityEngine.Mathf.Round(TextGen.GetPreferredWidth(Name, settings) / RetinaSupport.uiDPIScale);
        Width = toggleWidth + 8 * HierarchyLevel + captionLeftOffset + captionWidth;
    }
    const float toggleWidth = 32;
    const float captionLeftOffset = 57;

    public bool IsSelected { get; private set; }

    public void SetIsSelectable(bool value)
    {
        isSelectable = value;

        if(IsViewerExist)
        {
            mainView.SetIsSelectable(value);
        }
    }

    public void SetIsSelected(bool value)
    {
        IsSelected = value;

        if (IsViewerExist)
        {
            mainView.SetIsSelected(IsSelected);
            iconView.SetIsSelected(IsSelected);
        }
    }

    public void SetIsBroken(bool value)
    {
        IsBroken = value;
        RefreshIsBrokenIconView();
    }

    /// <summary>
    /// An expanded folder hides its warning icon; collapsed folders and leaves show IsBroken with a
    /// caption from GetWarningCaption.
    /// </summary>
    private void RefreshIsBrokenIconView()
    {
        if (IsViewerExist)
        {
            if (IsFolder && IsExpanded)
                iconView.SetIsBroken(false, null);
            else
                iconView.SetIsBroken(IsBroken, GetWarningCaption());
        }
    }

    /// <summary>
    /// A leaf returns its own status text, or empty without a search set. A group with one broken
    /// leaf fills the one-problem format with that leaf's caption; with several it writes the count
    /// format and at most ten captions, then "..." once ten are reached; with none it returns
    /// empty.
    /// </summary>
    private string GetWarningCaption()
    {
        if (children.Count == 0)
        {
            if (MarkerSearchSet != null)
                return HelperV5.searchSetStatusUtil.GetNodeStatusString(MarkerSearchSet);
        }
        else //группа
        {
            stringBuilder.Clear();
            var enumOfBroken = GetEnumOfBrokenSets();
            int countOfBroken = enumOfBroken.Count(s => true);

            if (countOfBroken == 1)
            {
                stringBuilder.AppendFormat(aux.UserText.SS_FolderWithOneProblematicSet, enumOfBroken.FirstOrDefault().GetWarningCaption());
            }
            else if (countOfBroken > 1)
            {
                stringBuilder.AppendFormat(aux.UserText.SS_FolderWithFewProblematicSets, countOfBroken);

                int index = 0;
                foreach (var badset in enumOfBroken)
                {
                    stringBuilder.AppendLine(badset.GetWarningCaption());
                    index++;
                    if (index >= 10)
                        break;
                }
                if (index >= 10)
                    stringBuilder.Append("...");
            }

            return stringBuilder.ToString().Trim();
        }

        return string.Empty;
    }
    /// <summary>
    /// Lazily yields, in child order, every leaf under this row whose status is not NoChange; a
    /// leaf yields only itself or nothing.
    /// </summary>
    private IEnumerable<SearchSetPickerData> GetEnumOfBrokenSets()
    {
        if (children.Count != 0) //группа
        {
            foreach (var child in children)
            {
                foreach (var item in child.GetEnumOfBrokenSets())
                {
                    yield return item;
                }
            }
        }
        else
        {
            if (MarkerSearchSet != null && MarkerSearchSet.Status != vim.MarkerSearchSet.SearchSetStatus.NoChange)
            {
                yield return this;
            }
        }       
    }

    public void SetIsShared(bool value)
    {
        IsShared = value;

        if (IsViewerExist)
        {
            iconView.SetIsShared(value && HierarchyLevel == 0);
        }
    }
    
    /// <summary>
    /// Does nothing if views exist; otherwise spawns both and replays the stored flags before
    /// subscribing, so a recycled view shows this row's state rather than the previous row's.
    /// </summary>
    public void Create()
    {
        if (!IsViewerExist)
        {
            mainView = ElementsPool.Spawn(context.MainViewPrefab, context.MainViewParent);
            iconView = ElementsPool.Spawn(context.IconViewPrefab, context.IconViewParent);

            mainView.SetIsSelected(IsSelected);
            mainView.SetIsFolder(type == SearchSetPicker.DataTypeEnum.Folder);
            mainView.SetName(Name);
            mainView.SetIsOpen(IsExpanded);
            // Must follow SetIsFolder, which hides the arrow; only folders with children show it.
            mainView.SetArrowIsVisible(type == SearchSetPicker.DataTypeEnum.Folder && children.Count > 0);
            mainView.SetLevel(HierarchyLevel);
            mainView.SetIsSelectable(isSelectable);
            RefreshIsBrokenIconView();
            iconView.SetIsShared(IsShared && HierarchyLevel == 0);
            iconView.SetIsSelected(IsSelected);

            mainView.SetIsSelectable(isSelectable);
            mainView.SetIsToggleEnabled(isSelectable && enableToggle);
            SubscribeToEvents();
        }
    }

    /// <summary>
    /// Recurses into all children even when this row had no views, so releasing a row frees its
    /// whole subtree.
    /// </summary>
    public void Release()
    {
        if (IsViewerExist)
        {
            UnsubscribeFromEvents();
            ElementsPool.Release(mainView);
            ElementsPool.Release(iconView);
            mainView = null;
            iconView = null;
        }
        foreach (var child in children)
        {
            child.Release();
        }
    }

    private void SubscribeToEvents()
    {
        if (type == SearchSetPicker.DataTypeEnum.Folder)
        {
            mainView.OnExpandBtnClick += ExpandArea_ClickHandler;
        }
        mainView.OnClick += ClickHandler;
        mainView.OnDoubleClick += DoubleClickHandler;
        mainView.OnToggleBtnClicked += ToggleClickHandler;
    }

    private void UnsubscribeFromEvents()
    {
        // The expand handler is removed for leaves too; removing a handler that was never added
        // does nothing.
        mainView.OnExpandBtnClick -= ExpandArea_ClickHandler;
        mainView.OnClick -= ClickHandler;
        mainView.OnDoubleClick -= DoubleClickHandler;
        mainView.OnToggleBtnClicked -= ToggleClickHandler;
    }


    private void ToggleClickHandler()
    {
        OnToggleButtonClicked?.Invoke();
    }

    private void ClickHandler()
    {
        OnClick?.Invoke();
    }

    private void DoubleClickHandler()
    {
        OnDoubleClick?.Invoke();
    }

    private void ExpandArea_ClickHandler()
    {
        OnExpandClicked?.Invoke();
    }

    public void ReturnToUserOpenState()
    {
        SetIsExpanded(isOpenByUser, true);
    }

    public void SetCurrentIsOpenAsUser()
    {
        SetIsExpanded(IsExpanded, true);
    }

    /// <summary>
    /// The warning icon is refreshed because its visibility depends on expansion.
    /// </summary>
    public void SetIsExpanded(bool value, bool byUser)
    {
        if (byUser)
            isOpenByUser = value;

        isOpenAuto = value;

        if (IsViewerExist)
        {
            mainView.SetIsOpen(value);
        }

        RefreshIsBrokenIconView();
    }

    public void SetPosition(float y)
    {
        if (IsViewerExist)
        {
            // The main view takes y through its own SetPosition while the icon row gets -y as its
            // anchored position.
            Vector2 iconRowPos = new Vector2(0, -y);
            (mainView as ui6.BaseView).SetPosition(0, y);
            iconView.SetPosition(iconRowPos);
        }
    }
    /// <summary>
    /// Each node is visited once: a child runs the action on itself as the root of its own
    /// recursive call.
    /// </summary>
    public void RunActionRecursive(Action<SearchSetPickerData> action)
    {
        if (action != null)
        {
            action.Invoke(this);
        }

        foreach (var child in children)
        {
            child.RunActionRecursive(action);
        }
    }

    public void Sort()
    {
        children.Sort((data, pickerData) => SearchSetController.SearchSetComparer(data, pickerData));
        foreach (var child in children)
        {
            child.Sort();
        }
    }

    /// <summary>
    /// An unchanged level stops here, which also stops the recursion; otherwise indent and Width
    /// are updated and each child moves one level deeper.
    /// </summary>
    public void SetLevel(int lvl)
    {
        if (lvl != HierarchyLevel)
        {
            HierarchyLevel = lvl;
            if (IsViewerExist)
            {
                mainView.SetLevel(lvl);
            }
            RecalcWidth(txtGenSettings);
            foreach (var child in children)
            {
                child.SetLevel(lvl + 1);
            }
        }
    }

    public void SetName(string name)
    {
        this.name = name;
        if (IsViewerExist)
        {
            mainView.SetName(name);
        }
    }

    /// <summary>
    /// Detaches the row from any previous parent so it sits in one children list only. Example: a
    /// row added under a level-0 folder becomes level 1, and its children level 2.
    /// </summary>
    public void AddChild(SearchSetPickerData data)
    {
        data.Parent?.children.Remove(data);

        children.Add(data);
        data.Parent = this;
        data.SetLevel(HierarchyLevel + 1);
    }

    public struct Context
    {
        public SearchSetPickerElementMain MainViewPrefab;
        public SearchSetPickerIconElement IconViewPrefab;
        public Transform MainViewParent;
        public Transform IconViewParent;
    }
}
