// Written from their callers (InfoElements6, ChatMultipleInfoField, GUIMarkerEditDate6,
// MultiIssueInfoContainer): the issue info panel's chat field, its date picker and the batch
// "elevate to RFI" choice.
using System;
using aux;
using ui.common;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace info
{
    /// <summary>
    /// The chat message field of the multi-issue panel: shown while a selected issue takes chat,
    /// hidden otherwise; the typed message stays in View until View.Clear. Its paste, edit and
    /// attach requests are the chat field's own.
    /// </summary>
    public sealed class ChatMessageInfoView : IFieldViewController
    {
        public ChatMessageController6 View { get; }

        public event Action<Texture2D> OnPasteTextureRequested { add => View.OnTexturePasted += value; remove => View.OnTexturePasted -= value; }
        public event Action<ChatMessageController6.EditTextureData> OnEditTextureRequested { add => View.OnTextureEditPressed += value; remove => View.OnTextureEditPressed -= value; }
        public event Action OnAttachCdeFileClicked { add => View.OnNeedAttachCDELinks += value; remove => View.OnNeedAttachCDELinks -= value; }

        public ChatMessageInfoView(ChatMessageController6 view)
        {
            View = view;
        }

        public void Show() => View.gameObject.SetActive(true);

        public void Clear() => View.gameObject.SetActive(false);
    }

    /// <summary>
    /// Date field editor: a calendar with done, cancel and "no date" buttons. Every collapse reports
    /// once: Done with the calendar's date unless it was cancelled.
    /// </summary>
    public class DatePickerDropdown : ui6.Dropdown
    {
        public enum EditResult { Done, Cancel }

        public event Action<EditResult, DateTime?> OnFinishedPickingValue;

        [SerializeField] private RectTransform rt;
        [SerializeField] private DatePickerCalendar calendar;
        [SerializeField] private Button doneBtn;
        [SerializeField] private Button cancelBtn;
        [SerializeField] private Button noneBtn;

        private EditResult result;

        public RectTransform RectTransform => rt;

        public DateTime? CurrentValue
        {
            get => calendar.Value.Value;
            set => calendar.Show(value);
        }

        private void Awake()
        {
            doneBtn.onClick.AddListener(() => Collapse(EditResult.Done));
            cancelBtn.onClick.AddListener(CollapseWithCancel);
            noneBtn.onClick.AddListener(() =>
            {
                calendar.ClearToNoneDate();
                Collapse(EditResult.Done);
            });
        }

        public void SetAvailableButtons(bool done, bool cancel, bool none)
        {
            doneBtn.gameObject.SetActive(done);
            cancelBtn.gameObject.SetActive(cancel);
            noneBtn.gameObject.SetActive(none);
        }

        public void CollapseWithCancel() => Collapse(EditResult.Cancel);

        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                bool wasExpanded = base.Expanded;
                if (value && !wasExpanded)
                    result = EditResult.Done;

                base.Expanded = value;

                if (wasExpanded && !value)
                    OnFinishedPickingValue?.Invoke(result, CurrentValue);
            }
        }

        private void Collapse(EditResult collapseResult)
        {
            result = collapseResult;
            Expanded = false;
        }
    }
}

/// <summary>
/// Asks what to do with several issues on the way to Procore: a new RFI, an existing RFI, go on
/// without one, or cancel. The callback gets exactly one choice per Show.
/// </summary>
public sealed class BatchElevateToRFIPopup : MonoBehaviour
{
    public enum Choice { ElevateToNewRFI, ElevateToExistingRFI, DoNotElevateAndContinue, Cancel }

    [SerializeField] private Area holder;
    [SerializeField] private Element newRfiElement;
    [SerializeField] private Element existingRfiElement;
    [SerializeField] private Element continueElement;
    [SerializeField] private Element cancelElement;

    private Action<Choice> callback;

    public static BatchElevateToRFIPopup Instance => Singleton<BatchElevateToRFIPopup>.Instance;

    private void Awake()
    {
        newRfiElement.clickCallback += () => Close(Choice.ElevateToNewRFI);
        existingRfiElement.clickCallback += () => Close(Choice.ElevateToExistingRFI);
        continueElement.clickCallback += () => Close(Choice.DoNotElevateAndContinue);
        cancelElement.clickCallback += () => Close(Choice.Cancel);
    }

    public void Show(Action<Choice> callback)
    {
        this.callback = callback;
        holder.enabled = true;
    }

    private void Close(Choice choice)
    {
        holder.enabled = false;
        var localCallback = callback;
        callback = null;
        localCallback?.Invoke(choice);
    }
}
