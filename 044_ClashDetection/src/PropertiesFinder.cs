/*
 * Finds properties whose name or value passes the text filter typed into the filter view, and lets
 * the user step through the hits. RefreshFilter runs on every filter change or on StartRefind. It
 * rewrites every property's name and value find state, rebuilds the hit list and selects the first
 * hit. SelectNext and SelectPrev move the selection: the chosen hit is marked SELECTED and the
 * context callback is asked to focus it. The hit list and selectedIndex are shared by these paths.
 * The list is handed to RebuildIntervalRequested listeners after each refilter and whenever the
 * content height changes.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PropertiesFinder
{
    /// <summary>
    /// Raised with the current hit list after every refilter and whenever the observed content
    /// height changes, so listeners can recompute where the hits sit.
    /// </summary>
    public event System.Action<List<FindedElement>> RebuildIntervalRequested;

    /// <summary>
    /// Bundles the UI references and two callbacks the finder needs. Create sets only the
    /// callbacks, so the caller assigns the public UI fields on the returned copy. Because this is
    /// a struct, the finder keeps its own copy from the constructor.
    /// </summary>
    public struct Context
    {
        public RectTransform ListBuilderScrollViewContent;

        public SimpleFilterViewImpl5 FilterView;

        public UnityEngine.GameObject FindLayer;

        public UnityEngine.UI.Button SelectPrevFinded;
        public UnityEngine.UI.Button SelectNextFinded;
        public UnityEngine.UI.Text FindedObjectsCountLabel;

        Action onSetListBuilderDirtyRequested;
        Action<PropertiesCategoryPresenter, PropertiesPropertyPresenter> onFocusOnPropertyRequested;

        public static Context Create(Action setListBuilderDirtyAct, Action<PropertiesCategoryPresenter, PropertiesPropertyPresenter> focusOnPropertyAct)
        {
            return new Context()
            {
                onSetListBuilderDirtyRequested = setListBuilderDirtyAct,
                onFocusOnPropertyRequested = focusOnPropertyAct
            };
        }

        public void SetListBuilderDirty()
        {
            onSetListBuilderDirtyRequested?.Invoke();
        }

        public void FocusOnProperty(PropertiesCategoryPresenter category, PropertiesPropertyPresenter property)
        {
            onFocusOnPropertyRequested?.Invoke(category, property);
        }
    }

    /// <summary>
    /// One hit: a property, its category and which of its two texts matched. A property that
    /// matches in both name and value yields two entries.
    /// </summary>
    public struct FindedElement
    {
        public PropertiesCategoryPresenter Category;
        public PropertiesPropertyPresenter Element;
        public FindedTarget FindedTarget;

        public FindedElement(PropertiesCategoryPresenter category, PropertiesPropertyPresenter elt, FindedTarget target)
        {
            this.Category = category;
            this.Element = elt;
            this.FindedTarget = target;
        }
    }

    public enum FindedTarget
    {
        NAME,
        VALUE
    }

    private List<FindedElement> findedElements;
    private List<PropertiesCategoryPresenter> categories = new List<PropertiesCategoryPresenter>();

    private HeightChangeObserver contentHeightObserver;
    private Context context;
    /// <summary>
    /// Index into findedElements of the highlighted hit, or -1 when none. It is reset on every
    /// refilter.
    /// </summary>
    private int selectedIndex = -1;
    private FilterImpl<string> filter = new FilterImpl<string>();

    public PropertiesFinder(List<PropertiesCategoryPresenter> categories, Context context)
    {
        this.context = context;
        findedElements = new List<FindedElement>();
        this.categories = categories;
        // The observer is ticked from Update. Its change notification re-raises
        // RebuildIntervalRequested with the unchanged hit list.
        contentHeightObserver = new HeightChangeObserver(context.ListBuilderScrollViewContent);
        contentHeightObserver.OnChanged += ContentHeight_ChangeHandler;

        context.SelectPrevFinded.onClick.AddListener(SelectPrev);
        context.SelectNextFinded.onClick.AddListener(SelectNext);

        // Typing in the filter view reaches RefreshFilter through OnFilterChanged. StartRefind
        // runs the same path on demand.
        filter.OnFilterChanged += RefreshFilter;

        filter.ConnectRequest(new StringFilterRequest5(context.FilterView, 0));
    }

    public void Clear()
    {
        context.FilterView.Clear();
    }

    void ContentHeight_ChangeHandler()
    {
        RebuildIntervalRequested?.Invoke(findedElements);
    }

    public void Update()
    {
        contentHeightObserver.Tick();
    }

    public void StartRefind() 
    {
        RefreshFilter();
    }

    void RefreshFilter()
    {
        // The old index is dropped without calling DeselectElement, because both branches below
        // rewrite the name and value state of every property anyway.
        selectedIndex = -1;
        findedElements.Clear();

        if (!context.FilterView.IsNullOrEmpty)
        {
            foreach (var item in categories)
            {
                var currentCategory = item;

                item.ForEachProp((p) =>
                {
                    if (filter.PassFilter(p.Name))
                    {
                        p.NameFindState = PropertiesPropertyPresenter.FindSelectState.FINDED;
                        findedElements.Add(new FindedElement(currentCategory, p, FindedTarget.NAME));
                    }
                    else
                    {
                        p.NameFindState = PropertiesPropertyPresenter.FindSelectState.NONE;
                    }

                    // Name and value are tested separately, so hits come in category order and,
                    // within one property, NAME before VALUE.
                    if (filter.PassFilter(p.Value))
                    {
                        p.ValueFindState = PropertiesPropertyPresenter.FindSelectState.FINDED;
                        findedElements.Add(new FindedElement(currentCategory, p, FindedTarget.VALUE));
                    }
                    else
                    {
                        p.ValueFindState = PropertiesPropertyPresenter.FindSelectState.NONE;
                    }
                });
            }
        }
        else
        {
            // Empty filter: every highlight is cleared and the hit list stays empty.
            foreach (var item in categories)
            {
                item.ForEachProp((p) =>
                {
                    p.NameFindState = PropertiesPropertyPresenter.FindSelectState.NONE;
                    p.ValueFindState = PropertiesPropertyPresenter.FindSelectState.NONE;
                });
            }
        }

        // Selecting hit 0 focuses it and fills the counter label. With no hits nothing is
        // selected.
        if(findedElements.Count > 0)
        {
            SelectFinded(0);
        }

        RebuildIntervalRequested?.Invoke(findedElements);
        // The find layer is visible only while there is at least one hit.
        context.FindLayer.SetActive(findedElements.Count > 0);
    }

    public void SelectNext()
    {
        // Clamped to the last hit, so "next" at the end asks for the same index and SelectFinded
        // returns early. For example, with 3 hits at index 2, Min(2, 3) = 2.
        int i = Mathf.Min(findedElements.Count - 1, selectedIndex + 1);
        SelectFinded(i);
    }

    public void SelectPrev()
    {
        // Clamped at 0, so "previous" on the first hit repeats index 0 and does nothing.
        int i = Mathf.Max(0, selectedIndex - 1);
        SelectFinded(i);
    }

    public void SelectFinded(int i)
    {
        // The same index changes nothing, which also avoids re-running the focus callback.
        if(selectedIndex == i)
        {
            return;
        }

        // The previous hit drops back to FINDED before the new one is raised to SELECTED, so at
        // most one hit shows SELECTED.
        if(selectedIndex != -1)
        {
            DeselectElement(findedElements[selectedIndex]);
        }

        // The counter is 1-based: index 0 of 5 hits is formatted with 1 and 5.
        context.FindedObjectsCountLabel.text = string.Format(UserText.NumberOf, i + 1, findedElements.Count);
        selectedIndex = i;
        if(i != -1)
        {
            SelectElement(findedElements[selectedIndex]);
        }
    }

    private void SelectElement(FindedElement elt)
    {
        // Focus is requested first. FindedTarget then decides whether the name or the value turns
        // SELECTED.
        context.FocusOnProperty(elt.Category, elt.Element);

        if (elt.FindedTarget == FindedTarget.NAME)
        {
            elt.Element.NameFindState = PropertiesPropertyPresenter.FindSelectState.SELECTED;
        }
        else
        {
            elt.Element.ValueFindState = PropertiesPropertyPresenter.FindSelectState.SELECTED;
        }
    }

    private void DeselectElement(FindedElement elt)
    {
        if (elt.FindedTarget == FindedTarget.NAME)
        {
            elt.Element.NameFindState = PropertiesPropertyPresenter.FindSelectState.FINDED;
        }
        else
        {
            elt.Element.ValueFindState = PropertiesPropertyPresenter.FindSelectState.FINDED;
        }
    }
}
