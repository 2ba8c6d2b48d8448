/*
 * Drives a chat filter toolbar: a search toggle that shows or hides the search field, and a filter
 * toggle that opens a panel of per-type toggles. Clicks only raise events (search text, reset, a
 * single type flag) and change no filter state here. RefreshView then redraws every toggle, the
 * filter icon and the search text from an IMarkerChatFilterContext, so the owner is expected to
 * call it after handling each event.
 */
using System;
using amazon.lib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;

public class GUIMarkerChatFilters6 : MonoBehaviour
{
    /// <summary>
    /// Two separate visuals: the toggle state shows whether the filter panel is open, and the icon
    /// sprite shows whether any type filter is active.
    /// </summary>
    [Serializable]
    private class FilterButton
    {
        [SerializeField]
        private Sprite emptyTexture;

        [SerializeField]
        private Sprite filledTexture;

        [SerializeField]
        private ui6.ToggleButton6 toggle;

        [SerializeField]
        private Image icon;

        public UnityEngine.UI.Button.ButtonClickedEvent OnClick => toggle.OnClick;

        public void SetToggleState(bool value)
        {
            toggle.SetState(value);
        }

        public void SetFilteredState(bool value)
        {
            icon.sprite = value ? filledTexture : emptyTexture;
        }
    }

    /// <summary>
    /// The panel opened by the filter button: a reset button and one toggle per message type.
    /// </summary>
    [Serializable]
    private class FiltersBlock
    {
        public GameObject Container;

        public Button ResetBtn;

        public ui6.ToggleButton6 UserCommentsToggle;
        public ui6.ToggleButton6 AttachmentsToggle;
        public ui6.ToggleButton6 FieldChangesToggle;
        public ui6.ToggleButton6 MarkupChangesToggle;
    }

    [SerializeField]
    private ui6.ToggleButton6 searchBtn;

    [SerializeField]
    private FilterButton filterBtn;

    [SerializeField]
    private GameObject searchContainer;

    [SerializeField]
    private ui6.SimpleFilterViewImpl6 searchImpl;

    [SerializeField]
    private FiltersBlock filters;

    public event Action<string> OnSearchInputValueChanged;
    public event Action OnResetTypeClicked;
    public event Action<MarkerChatFilterContext.TypeFilterFlags> OnSingleTypeToggled;

    /// <summary>
    /// Each type toggle only raises OnSingleTypeToggled with its own flag; its on/off look is set
    /// later from the context in RefreshView.
    /// </summary>
    public void Awake()
    {
        searchBtn.OnClick.AddListener(HandleSearchBtnClick);
        filterBtn.OnClick.AddListener(HandleFilterBtnClick);

        searchImpl.OnFilterValueChanged += () => OnSearchInputValueChanged?.Invoke(searchImpl.Value);
        filters.ResetBtn.onClick.AddListener(() => OnResetTypeClicked?.Invoke());

        filters.AttachmentsToggle.OnClick.AddListener(() =>
            OnSingleTypeToggled?.Invoke(MarkerChatFilterContext.TypeFilterFlags.Attachments));
        filters.FieldChangesToggle.OnClick.AddListener(() =>
            OnSingleTypeToggled?.Invoke(MarkerChatFilterContext.TypeFilterFlags.FieldChanges));
        filters.MarkupChangesToggle.OnClick.AddListener(() =>
            OnSingleTypeToggled?.Invoke(MarkerChatFilterContext.TypeFilterFlags.MarkupChanges));
        filters.UserCommentsToggle.OnClick.AddListener(() =>
            OnSingleTypeToggled?.Invoke(MarkerChatFilterContext.TypeFilterFlags.UserComments));
    }

    public void SetSearchVisible(bool value)
    {
        searchContainer.SetActive(value);
        RefreshSearchBtnState();
    }

    private void HandleSearchBtnClick()
    {
        // The search field's active state is the single source of truth, so each click flips it
        // and the button is redrawn to match.
        SetSearchVisible(!searchContainer.activeSelf);
    }

    private void HandleFilterBtnClick()
    {
        // Opening or closing the panel changes only the toggle look, not the filled icon, which
        // depends on the context.
        filters.Container.SetActive(!filters.Container.activeSelf);
        RefreshFilterBtnState();
    }

    public void RefreshView(IMarkerChatFilterContext context)
    {
        RefreshSearchBtnState();
        RefreshFilterBtnState();

        // Each type toggle shows on when its flag is set in the context's TypeFlags.
        filterBtn.SetFilteredState(context.HasTypeFilter);

        filters.AttachmentsToggle.SetState(
            context.TypeFlags.HasFlag(MarkerChatFilterContext.TypeFilterFlags.Attachments));
        filters.FieldChangesToggle.SetState(
            context.TypeFlags.HasFlag(MarkerChatFilterContext.TypeFilterFlags.FieldChanges));
        filters.MarkupChangesToggle.SetState(
            context.TypeFlags.HasFlag(MarkerChatFilterContext.TypeFilterFlags.MarkupChanges));
        filters.UserCommentsToggle.SetState(
            context.TypeFlags.HasFlag(MarkerChatFilterContext.TypeFilterFlags.UserComments));

        // Written through ValueSilent rather than Value, so restoring the search text is not
        // reported back through OnSearchInputValueChanged.
        searchImpl.ValueSilent = context.SearchString;
    }

    private void RefreshSearchBtnState()
    {
        searchBtn.SetState(searchContainer.activeSelf);
    }

    private void RefreshFilterBtnState()
    {
        filterBtn.SetToggleState(filters.Container.activeSelf);
    }
}
