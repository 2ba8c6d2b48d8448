/*
 * Drives the issues list header bar in one of three modes: a plain issue count, a
 * selected-of-total count with a checkbox, or a clash group count with a back button. Each Show
 * method first records the mode through SetState, then writes both captions, then recomputes which
 * buttons are visible, so that check sees the new mode. Filter changes reported by the issue
 * filtering host re-run the check. Clicks on the back button and the checkbox are re-raised as
 * this component's own events.
 */
#pragma warning disable 0649

using UnityEngine;
using UnityEngine.UI;
using aux;
using ui5;
using System;
using static vim.Marker;
using amazon.lib;


public class GUIIssuesListBar6 : MonoBehaviour {
    enum State {
        NORMAL,
        SELCTED,
        SUB_CLASHES,
    }

    [SerializeField] SearchSetPickerComponent.MultistateCheckbox checkbox;
    [SerializeField] Text topCaption, bottomCaption;
    [SerializeField] Button backFromClashGroup;
    [SerializeField] Button resetFilters;
    [SerializeField] HorizontalLayoutGroup layoutGroup;
    [SerializeField] RectOffset normalPadding;
    [SerializeField] RectOffset selectedStatePadding;

    /// <summary>
    /// The mode read by RefreshButtonsVisible; only SetState writes it.
    /// </summary>
    State current;

    private issue.filter.IssueFilteringHost issueFilteringHost { get { return LSingleton<issue.filter.IssueFilteringHost>.Instance; } }


    public event Action OnClashClickBack;
    public event Action OnCheckboxClicked;

    public SearchSetPickerComponent.MultistateCheckbox.eCheckboxState CheckboxState { get { return checkbox.State; } }

    private void Awake() {
        backFromClashGroup.onClick.AddListener(() => OnClashClickBack?.Invoke());
        resetFilters.onClick.AddListener(HandleResetAllIssuesCallback);
        issueFilteringHost.OnFiltersChanged += HandleOnFilterValueChanged;

        checkbox.OnClick += () => OnCheckboxClicked?.Invoke();
    }

    public void ShowNormalView(int count) {
        SetState(State.NORMAL);

        topCaption.text = UserText.Issues;
        bottomCaption.text = count.ToString();

        RefreshButtonsVisible();
    }

    public void ShowSelectedView(int selected, int total) {
        SetState(State.SELCTED);

        topCaption.text = UserText.SelectedIssues;
        // For example, 3 selected out of 10 fills NumberOf with 3 and 10, in that order.
        bottomCaption.text = string.Format(UserText.NumberOf, selected, total);

        RefreshButtonsVisible();
    }

    public void ShowClashView(int clashes) {
        SetState(State.SUB_CLASHES);

        topCaption.text = UserText.Clashes;
        bottomCaption.text = clashes.ToString();

        RefreshButtonsVisible();
    }

    public void RefreshCheckboxState(SearchSetPickerComponent.MultistateCheckbox.eCheckboxState state) {
        checkbox.Refresh(state);
    }

    private void HandleOnFilterValueChanged() {
        RefreshButtonsVisible();
    }

    /// <summary>
    /// Restores the host's filters to the current issues and empties the filter text input on
    /// GUIMarkers.
    /// </summary>
    private void HandleResetAllIssuesCallback() {
        issueFilteringHost.ResetToCurrentIssues();
        Singleton<GUIMarkers>.Instance.ClearFilterInput();
    }

    private void RefreshButtonsVisible() {
        backFromClashGroup.gameObject.SetActive(current == State.SUB_CLASHES);

        // The reset button appears only in the plain-count mode, and only while the host reports
        // filter changes.
        resetFilters.gameObject.SetActive(current == State.NORMAL && issueFilteringHost.HasChanges());
    }

    private void SetState(State state) {
        current = state;

        checkbox.gameObject.SetActive(state == State.SELCTED);

        var padding = state == State.SELCTED ? selectedStatePadding : normalPadding;
        layoutGroup.padding = padding;
    }
}
