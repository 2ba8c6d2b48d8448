/*
 * Drives the right-hand issue panel in stamps mode. It holds the current marker and switches
 * between an info panel and a chat panel. Its toolbar buttons copy, delete, move or edit the
 * markup of that marker. Refresh stores the marker, picks the panel and shows it; Close clears the
 * marker and hides it. The chat panel's visibility combines the panel's own visibility with a
 * local flag that is true only while the chat tab is current. Chat-panel events are forwarded
 * outward, some with the current marker added, and hotkey input reaches the info panel through a
 * consumer queue.
 */
using aux;
using Chat;
using info;
using input2;
using input2.tools;
using issue;
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using vim;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;

public class StampModeRightPanel : MonoBehaviour, IToggleConsumer
{
    [SerializeField] RectTransform container;
    [SerializeField] private GameObject toolbarContainer;
    [SerializeField] private GameObject tabsContainer;
    [SerializeField] private Button deleteBtn;
    [SerializeField] private Button copyBtn;
    [SerializeField] private Button moveBtn;
    [SerializeField] private Button editMarkupBtn;
    [SerializeField] private Tabs toggleInfoChat;
    [SerializeField] private StampInfoController6 infoPanel;
    [SerializeField] private Canvas markerInfoContainer;
    [SerializeField] private Canvas markerChatContainer;
    [SerializeField] private GUIMarkerChat chatPanel;

    /// <summary>
    /// Its OnChanged handler sets the active state of the container.
    /// </summary>
    public EventedProperty<bool> IsVisible = new(true);
    /// <summary>
    /// SetCurrentPanel sets this to true only while the chat panel is current.
    /// </summary>
    private EventedProperty<bool> chatVisibleLocal = new();

    /// <summary>
    /// This is the current marker, or null after Close; the copy, delete, move and edit actions
    /// ignore clicks while it is null.
    /// </summary>
    MarkerComponent issue;
    private iMarkerPanel currentPanel;
    private AllTrueProps chatTotalVisibleFlags;
    public bool Visible => IsVisible.Value;

    private ConsumersQueueAll queue;
    private Markers2 _markers2;

    public event Action<MarkerAttach> OnAttachClicked;
    public event Action<GUIMarkerChatCdeAttachClick> OnCdeAttachClicked;
    public event Action<ChatPastedTextureData, ChatData> OnTexturePastedInChat;
    public event Action<ChatPastedTextureData, ChatData> OnEditTextureInChat;
    public event Action<MarkerComponent, MarkupsComment> OnMarkupsImageCommentClicked;

    /// <summary>
    /// SetHandlerForMove and SetHandlerForEditMarkup assign these events, replacing any earlier
    /// handler. Each button is shown only while its handler is non-null.
    /// </summary>
    private event Action<MarkerComponent> OnMove;
    private event Action<MarkerComponent> OnEditMarkup;

    private void Awake()
    {
        toggleInfoChat.InfoToggleButton.OnClick.AddListener(ToggleInfoChat_clickCallback);
        toggleInfoChat.ChatToggleButton.OnClick.AddListener(ToggleInfoChat_clickCallback);
        IsVisible.OnChanged += HandleVisibleChanged;

        chatTotalVisibleFlags = new(new List<IGetEventedProperty<bool>>()
        {
            IsVisible,
            chatVisibleLocal
        });
        chatPanel.Init(chatTotalVisibleFlags);

        chatPanel.OnCommentClicked += ChatPanel_OnCommentClicked;
        chatPanel.OnMarkupsImageCommentClicked += ChatPanel_OnMarkupsImageCommentClicked;
        chatPanel.OnTexturePasted += ChatPanel_OnTexturePasted;
        chatPanel.OnTextureEdit += ChatPanel_OnTextureEdit;
        chatPanel.OnAttachClicked += ChatPanel_OnAttachImageClicked;
        chatPanel.OnCdeAttachClicked += ChatPanel_OnCdeAttachClicked;

        // This is the first use of the markers2 property, which fetches and caches the Markers2
        // singleton.
        markers2.OnCurrentMarkerCommentsAdded += HandleCurrentMarkerCommentsAdded;
        infoPanel.OnTakePhoto += InfoPanel_OnTakePhoto;
        deleteBtn.onClick.AddListener(DeleteCurrentIssue);
        copyBtn.onClick.AddListener(CopyCurrentIssue);
        moveBtn.onClick.AddListener(MoveBtn_clickCallback);
        editMarkupBtn.onClick.AddListener(EditMarkup_clickCallback);
        // Integration changes redraw the panel only while the info panel is current, because
        // RefreshInfoPanelIfVisible checks IsInfoMode.
        RuntimeProperties.Instance.IsProcoreRfiIntegrationActive.OnChanged += (bool isActive) => RefreshInfoPanelIfVisible();
        RuntimeProperties.Instance.CanOperateWithIntegrations.OnChanged += (bool canOperate) => RefreshInfoPanelIfVisible();

        // OnMove and OnEditMarkup are still null here, so both buttons start hidden until their
        // handlers are set.
        RefreshMoveButtonVisiblity();
        RefreshEditMarkupButtonVisiblity();
        InitHotkeys();
    }

    public void SetChatType(MarkersHelper.eGoBackToChatModes chatType)
    {
        chatPanel.SetChatType(chatType);
    }

    bool IToggleConsumer.IsActive => Visible;
    private void InitHotkeys()
    {
        // Only the info panel is registered, so hotkey input from Consume reaches that panel
        // alone.
        queue = new ConsumersQueueAll("stamps panel", true);
        queue.Register(infoPanel);
    }
    void IConsumer.Consume(IReusableData inputData)
    {
        queue.Consume(inputData);
    }
    void IConsumer.Fill(Input2Log log)
    {
        queue.Fill(log);
    }

    public void SetHandlerForMove(Action<MarkerComponent> handler)
    {
        // Passing null removes the handler and hides the move button.
        OnMove = handler;
        RefreshMoveButtonVisiblity();
    }
    private void RefreshMoveButtonVisiblity()
    {
        moveBtn.gameObject.SetActive(OnMove != null);
    }
    public void SetHandlerForEditMarkup(Action<MarkerComponent> handler)
    {
        OnEditMarkup = handler;
        RefreshEditMarkupButtonVisiblity();
    }
    private void RefreshEditMarkupButtonVisiblity()
    {
        editMarkupBtn.gameObject.SetActive(OnEditMarkup != null);
    }

    /// <summary>
    /// This compares references. Before any panel is chosen, currentPanel is null, so this is false
    /// and RefreshCurrentPanel opens the chat panel.
    /// </summary>
    private bool IsInfoMode => currentPanel == infoPanel;

    public void SetChatFocusAttach(IAttachId attach)
    {
        chatPanel.attachIdToSelect = attach;
    }

    public void FillInputData(ChatData inputData)
    {
        chatPanel.FillInputData(inputData);
    }

    private void HandleVisibleChanged(bool visib)
    {
        container.gameObject.SetActive(visib);
    }
    /// <summary>
    /// The panel that is already current is kept, and a null marker closes the whole panel.
    /// </summary>
    public void RefreshCurrentPanel(MarkerComponent issue)
    {
        Refresh(issue, IsInfoMode);
    }
    public void ChangeCurrentPanelToChat()
    {
        ChangeCurrentPanel(false);
    }
    public void ChangeCurrentPanelToInfo()
    {
        ChangeCurrentPanel(true);
    }

    private void HandleCurrentMarkerCommentsAdded(MarkerComponent marker, List<Comment> comments)
    {
        chatPanel.HandleCurrentMarkerCommentsAdded(marker, comments);
    }
    private void RefreshInfoPanelIfVisible()
    {
        if (IsInfoMode)
            RefreshCurrentPanel(issue);
    }
    private void ChangeCurrentPanel(bool info)
    {
        // The panel is refreshed only when the tab actually changed and a marker is present.
        // Asking for the tab that is already shown does nothing.
        if (SetCurrentPanel(GetPanel(info)) && issue != null)
            currentPanel.Refresh(issue, null);
    }
    private void Refresh(MarkerComponent issue, bool infoMode)
    {
        this.issue = issue;
        SetCurrentPanel(GetPanel(infoMode));
        if (issue != null)
        {
            currentPanel?.Refresh(issue, null);
            // Move and edit-markup share the UPDATE permission check, while delete needs DELETE.
            moveBtn.interactable = editMarkupBtn.interactable = MarkersHelperShared.IsEnabled(OP.UPDATE, issue.data);
            deleteBtn.interactable = MarkersHelperShared.IsEnabled(OP.DELETE, issue.data);

            IsVisible.Value = true;
        }
        else
            Close();
    }

    /// <summary>
    /// The current panel stays selected but is cleared, so the next RefreshCurrentPanel reopens the
    /// same tab.
    /// </summary>
    public void Close()
    {
        this.issue = null;
        IsVisible.Value = false;
        currentPanel?.Clear();
    }

    private iMarkerPanel GetPanel(bool info)
    {
        if (info)
            return infoPanel;
        else
            return chatPanel;
    }
    private void ToggleInfoChat_clickCallback()
    {
        ChangeCurrentPanel(!IsInfoMode);
    }

    /// <summary>
    /// The old panel is cleared before the switch. currentPanel is assigned before IsInfoMode is
    /// read, so the canvases, tab buttons and chat flag all follow the new panel. It returns
    /// whether a switch happened.
    /// </summary>
    private bool SetCurrentPanel(iMarkerPanel panel)
    {
        if (panel != currentPanel)
        {
            currentPanel?.Clear();
            currentPanel = panel;
            markerInfoContainer.enabled = IsInfoMode;
            markerChatContainer.enabled = !IsInfoMode;
            toggleInfoChat.SetIsInfoTab(IsInfoMode);
            chatVisibleLocal.Value = !IsInfoMode;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Holds the two tab buttons; SetIsInfoTab turns exactly one of them on.
    /// </summary>
    [Serializable]
    private class Tabs
    {
        public ToggleButton6 InfoToggleButton;
        public ToggleButton6 ChatToggleButton;

        public bool IsInfoTabEnabled { get; private set; }

        public void SetIsInfoTab(bool value)
        {
            InfoToggleButton.SetState(value);
            ChatToggleButton.SetState(!value);
            IsInfoTabEnabled = value;
        }
    }

    private void InfoPanel_OnTakePhoto()
    {
        Statistics.AddStat(StatActionType.ISSUE_ADD_PHOTO);

        // The photo is taken from the chat panel; if the capture is cancelled, the view returns to
        // the info tab.
        ChangeCurrentPanelToChat();
        chatPanel.TakePhoto(true, (bool canceled) =>
        {
            if (canceled)
                ChangeCurrentPanelToInfo();
        });
    }

    private void ChatPanel_OnCommentClicked(Comment cmnt)
    {
        LSingleton<IssueInHistory>.Instance.SelectComment(issue, cmnt);
    }
    private void ChatPanel_OnMarkupsImageCommentClicked(MarkupsComment cmnt)
    {
        OnMarkupsImageCommentClicked?.Invoke(issue, cmnt);
    }
    private void ChatPanel_OnTexturePasted(ChatPastedTextureData data, ChatData inputData)
    {
        OnTexturePastedInChat?.Invoke(data, inputData);
    }
    private void ChatPanel_OnTextureEdit(ChatPastedTextureData data, ChatData inputData)
    {
        OnEditTextureInChat?.Invoke(data, inputData);
    }
    private void ChatPanel_OnAttachImageClicked(MarkerAttach data)
    {
        OnAttachClicked?.Invoke(data);
    }
    private void ChatPanel_OnCdeAttachClicked(GUIMarkerChatCdeAttachClick data)
    {
        OnCdeAttachClicked?.Invoke(data);
    }

    private void CopyCurrentIssue()
    {
        // The sheet size is passed only when the full-view sheet exists and is not minimized;
        // otherwise null is passed.
        static Vector2? tryToGetSheetSize()
        {
            var sheet = Singleton<SheetFullViewScreen>.Instance;
            if (sheet != null && !sheet.Minimized)
                return sheet.GetImageSize();

            return null;
        }

        if (issue != null)
            LSingleton<CopiedStamps>.Instance.AddStamp(issue.selectedData, tryToGetSheetSize());
    }

    private void DeleteCurrentIssue()
    {
        if (issue != null)
        {
            // Deletion runs only after the user confirms; the message is formatted for a count of
            // one.
            Action<bool> callback = (bool ok) =>
            {
                if (ok)
                    Singleton<Markers2>.Instance.DeleteMarkers(new List<MarkerComponent>() { issue });
            };
            string message = string.Format(UserText.DeleteIssues, 1);
            SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(message, callback);
        }
    }
    private void MoveBtn_clickCallback()
    {
        if (issue != null)
            OnMove?.Invoke(issue);
    }
    private void EditMarkup_clickCallback()
    {
        if (issue != null)
            OnEditMarkup?.Invoke(issue);
    }
    /// <summary>
    /// Fetches the Markers2 singleton on first access and reuses the cached reference afterwards.
    /// </summary>
    private Markers2 markers2
    {
        get
        {
            if (_markers2 == null)
                _markers2 = Singleton<Markers2>.Instance;
            return _markers2;
        }
    }
}
