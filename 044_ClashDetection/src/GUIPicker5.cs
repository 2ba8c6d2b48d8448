/*
 * Builds a single-choice list of toggles from a data list and keeps at most one of them on. Init
 * clones the prefab once per item under elementsContainer and wires each clone's click to
 * OnElemClick with its list index. A click on an off toggle and a call to Select both go through
 * SelectItem, which turns the previous toggle off and the new one on, then raises onSelected with
 * the data and index. A click on the toggle that is already on raises clickedOnSelected instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class GUIPicker5<T, G> : MonoBehaviour where G : AdvancedToggle5<T> {
    [SerializeField]
    public GameObject container;
    [SerializeField]
    private G prefab;
    [SerializeField]
    private GameObject elementsContainer;
    [SerializeField]
    private Image collapseTriangle;

    /// <summary>
    /// Last toggle turned on by SelectItem; null until the first selection.
    /// </summary>
    private G selectedElem;
    private List<G> toggles = new List<G>();

    public event Action<T, int> onSelected;
    public event Action clickedOnSelected;

    public bool IsVisble {
        get { return container.activeSelf; }
    }

    public void Toggle() {
        ToggleVisible(!IsVisble);
    }

    public void ToggleVisible(bool visible) {
        container.SetActive(visible);
        if (collapseTriangle != null) {
            collapseTriangle.color = visible ? Color.white : ColorsDef.FromInt(178, 178, 178);
        }
    }

    public void Init(List<T> datas, int numToSelect = -1) {
        for (int i = 0; i < datas.Count; i++) {
            var elemObject = Instantiate(prefab.gameObject);
            elemObject.transform.SetParent(elementsContainer.transform, false);
            var item = elemObject.GetComponent<G>();
            item.SetData(datas[i]);
            item.SetState(false);
            // Captures this toggle's position in the list so each click handler keeps its own index.
            var index = toggles.Count;
            item.clickCallback += () => OnElemClick(item, index);
            toggles.Add(item);
        }
        if (numToSelect < datas.Count && numToSelect >= 0) {
            SelectItem(numToSelect);
        }
    }

    public int SelectedIndex() {
        // Reads the toggles' own IsOn state rather than selectedElem, and returns -1 when none is
        // on.
        return toggles.FindIndex(t => t.IsOn);
    }

    public T GetSelectedData() {
        var index = toggles.FindIndex(t => t.IsOn);
        if (index >= 0) {
            return toggles[index].GetData();
        }
        return default;
    }

    public void Select(int indx) {
        if (toggles.Any()) {
            // Out-of-range indexes snap to the ends: with three toggles, 7 selects index 2 and -1
            // selects index 0.
            indx = Mathf.Clamp(indx, 0, toggles.Count - 1);
            SelectItem(indx);
        }
    }

    private void OnElemClick(G circle, int indx) {
        if (circle.IsOn) {
            clickedOnSelected?.Invoke();
            return;
        }
        SelectItem(indx);
    }

    private void SelectItem(int i) {
        if (selectedElem != null) {
            selectedElem.SetState(false);
        }
        selectedElem = toggles[i];
        selectedElem.SetState(true);
        onSelected?.Invoke(selectedElem.GetData(), i);
    }
}
