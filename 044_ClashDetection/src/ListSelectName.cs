/*
 * Shows a scrollable list of IGotName entries, filtered by the text in the inherited filterInput,
 * and reports the clicked entry through OnSelected. Refresh wraps each name in a SelectNameModel
 * whose OnClick calls back into the list. When a view is bound, SelectNameModel.RefreshView hooks
 * that SelectNameView's button to the model. LateUpdate sizes the container to the built content,
 * capped at maxHeight. Init must run before Refresh or Clear, because both use the request that
 * Init creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ui5;
using UnityEngine;

public class ListSelectName : FilteredScroll<NamesListBuilder, SelectNameModel, SelectNameView>
{
    [SerializeField] private RectTransform listContainer;

    /// <summary>
    /// Upper limit on the container height. LateUpdate takes the smaller of this and the content
    /// height, so 500 of content gives 210 and 90 gives 90.
    /// </summary>
    [SerializeField] private float maxHeight = 210;

    public Action<IGotName> OnSelected = (a) => { };

    private ItemSearchRequest request;

    public override void Init()
    {
        request = new ItemSearchRequest(this.filterInput);
        ConnectRequest(request);
        base.Init();
    }

    public void Clear()
    {
        Refresh(new List<IGotName>());
    }

    public void Refresh(List<IGotName> names)
    {
        // Old models are released before the list is cleared. Each new model gets isFiltered from
        // the filter when it is created, and SetDirty then asks the builder to rebuild.
        request.RefreshValue();
        items.ForEach(it => it.Release());
        items.Clear();
        for (int j = 0; j < names.Count; j++)
        {
            var newitem = new SelectNameModel(names[j]);
            newitem.OnClick += () =>
            {
                HandleClick(newitem);
            };
            newitem.isFiltered = filter.PassFilter(newitem) == false;

            items.Add(newitem);
        }

        listBuilder.SetDirty();
    }

    void LateUpdate()
    {
        if (!listBuilder.IsActive)
        { return; }

        var height = Mathf.Min(maxHeight, listBuilder.GetContentHeight());
        listContainer.sizeDelta = new Vector2(listContainer.sizeDelta.x, height);
    }

    void HandleClick(SelectNameModel model)
    {
        OnSelected(model.name);
    }

    class ItemSearchRequest : SearchRequest5<SelectNameModel>
    {
        public override bool MatchFilter(SelectNameModel item)
        {
            // An empty query lets every name through. Otherwise a name equal to the query,
            // ignoring case, is rejected, and any other name passes only if wildcardRegex matches
            // it.
            if (StringRequest == string.Empty)
            { return true; }

            if (item.name.nameStr.ToLower() != StringRequest.ToLower() && wildcardRegex.IsMatch(item.name.nameStr))
            { return true; }

            return false;
        }

        public ItemSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId)
        {

        }
    }

}

public class NamesListBuilder : ReusableItemController5<SelectNameModel, SelectNameView>
{

}
public class SelectNameModel : ViewModelBase<SelectNameView>
{
    public System.Action OnClick = () => { };
    public IGotName name;

    public SelectNameModel(IGotName name)
    {
        this.name = name;
    }

    void HandleClick()
    {
        this.OnClick();
    }

    protected override void RefreshView()
    {
        // A recycled view may still carry the previous model's handler.
        View.ResetEvents();
        View.OnCickEvent += HandleClick;
        View.text = name.nameStr;
    }
}

public class SelectNameView : TextButton5, IView5
{
    [SerializeField] private RectTransform rect;

    public event System.Action OnCickEvent = () => { };

    private void Awake()
    {
        onClick.AddListener(HandleClick);
    }

    public bool reparentOnRecycle => true;

    public void ResetEvents()
    {
        OnCickEvent = () => { };
    }

    public void Repaint(float y)
    {
        rect.anchoredPosition = new Vector2(0f, -y);
    }
    void HandleClick()
    {
        Debug.LogWarning("HandleClick");
        this.OnCickEvent();
    }
}
