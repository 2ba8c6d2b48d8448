/*
 * Hosts a list filter editor: a search field, a clear button, an element list and any number of
 * tumblers stacked above the list. Activate shows it with a filter string, ActivateTumblerFor
 * spawns pooled tumblers one at a time, and Release hides everything and recycles every tumbler.
 * Each time the tumbler set changes, the layout is recomputed so the element list starts below the
 * tumblers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace issue.filter
{
  public class ListFilterView6 : MonoBehaviour, IListFilterView
  {
    /// <summary>
    /// Top offset of the element list when there are no tumblers; the tumblers' total height is
    /// added to it.
    /// </summary>
    private const float MinElementsContainerMargin = 98f;

    [SerializeField]
    private GameObject container;

    [Header("Clear Button")]
    [SerializeField]
    private Button clear;

    [Header("Search Area")]
    [SerializeField]
    private SimpleFilterViewImpl6 objectsFilterView;
    [Header("Elements")]
    [SerializeField]
    private RectTransform elementsContainer;
    [SerializeField]
    private CustomHeightListBuilder5 listBuilder;
    [Header("Tumblers")]
    [SerializeField]
    private RectTransform tumblersContainer;
    [SerializeField]
    private Tumbler6 tumblerPrefab;

    private List<Tumbler6> tumblers = new List<Tumbler6>();

    public event System.Action ClearClicked;
    public event Action<string> FilterValueChanged;

    public CustomHeightListBuilder5 ListBuilder { get { return listBuilder; } }

    void Awake()
    {
      tumblerPrefab.CreatePool();
      clear.onClick.AddListener(HandleClear);
      objectsFilterView.OnFilterValueChanged += HandleFilterValueChanged;
    }

    public void Activate(string filterString)
    {
      container.SetActive(true);
      this.ListBuilder.IsActive = true;
      objectsFilterView.ValueSilent = filterString;
      RefreshDynamicElementsHeight();
    }

    public ITumblerValueAccessor<T> ActivateTumblerFor<T>(List<TumblerRefreshData<T>> datas, int selectedIndex)
    {
      var tumbler = tumblerPrefab.Spawn(tumblersContainer);
      // Names the tumbler by its position and type; for example, the first one for string data is
      // "0.StringTumbler".
      tumbler.gameObject.name = $"{tumblers.Count}.{typeof(T).Name}Tumbler";
      // The tumbler is added before the height refresh, so its height is already counted.
      tumblers.Add(tumbler);
      RefreshDynamicElementsHeight();
      return tumbler.Load(datas, selectedIndex);
    }

    private void RefreshDynamicElementsHeight()
    {
      float tumblersHeight = tumblers.Sum(x => x.Height);
      tumblersContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, tumblersHeight);

      // Example: two tumblers of height 30 give a container height of 60 and a top offset of 98 +
      // 60 = 158. The int cast truncates fractional sums.
      int resultTopOffsetForElements = (int)(MinElementsContainerMargin + tumblersHeight);
      elementsContainer.SetTop(resultTopOffsetForElements);
    }

    void HandleFilterValueChanged()
    {
      FilterValueChanged?.Invoke(objectsFilterView.Value);
    }

    void HandleClear()
    {
      ClearClicked?.Invoke();
    }

    public void Release()
    {
      container.SetActive(false);
      ListBuilder.Release();
      ListBuilder.IsActive = false;

      foreach (var tumbler in tumblers)
      {
        tumbler.Clear();
        tumbler.Recycle();
      }
      tumblers.Clear();
      // With the list emptied, the tumbler container height drops to 0 and the top offset returns
      // to 98.
      RefreshDynamicElementsHeight();
    }
  }
}
