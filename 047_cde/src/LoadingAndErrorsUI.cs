/*
 * Shows either a progress view or a message view for file loading and its failure states, toggling
 * two containers so exactly one is active. Each public Show method first calls ToggleContainers
 * and then ShowUpdateMessage with a message type, a text from Helper and up to three button
 * configs. The message component and the extra-action button are created lazily from prefabs under
 * the message container on first use. An optional extra-action button is kept positioned below the
 * message, shown only while a message is displayed, and recoloured whenever the message type
 * changes.
 */
using aux;
using cde.messageBox;
using loader;
using System;
using UnityEngine;
using com.evvirel.shared.Runtime;

public class LoadingAndErrorsUI : LoadingAndErrorsUIBase
{
    [SerializeField] MessageComponent messageComponentPrefab;
    [SerializeField] float messageWidth;
    [SerializeField] float messageMaxHeight;
    /// <summary>
    /// Instantiated on first access under messageContainer and initialised in embedded mode with
    /// the serialized width and max height, so the prefab and container must be assigned before any
    /// message or extra action is shown.
    /// </summary>
    IMessageComponent messageComponent
    {
        get
        {
            if (_messageComponent == null)
            {
                _messageComponent = Instantiate(messageComponentPrefab, messageContainer.transform);
                _messageComponent.Init(MessageComponent.DisplayMode.Embedded, messageWidth, messageMaxHeight, new Vector2(0.5f, 0.5f));
            }
            return _messageComponent;
        }
    }

    IMessageComponent _messageComponent;
    [SerializeField] GameObject messageContainer;

    [SerializeField] GameObject progressContainer;

    [SerializeField] ExtraActionButton extraActionButtonPrefab;
    IExtraActionButton _extraActionButtonFassad;
    /// <summary>
    /// Also instantiated lazily under messageContainer, so it shares that container with the
    /// message and is positioned relative to it.
    /// </summary>
    IExtraActionButton extraActionButtonFassad
    {
        get
        {
            if (_extraActionButtonFassad == null)
            {
                _extraActionButtonFassad = Instantiate(extraActionButtonPrefab, messageContainer.transform);
            }
            return _extraActionButtonFassad;
        }
    }

    /// <summary>
    /// Null means no extra action: ShowExtraAction then hides the button instead of refreshing it.
    /// </summary>
    ButtonConfig extraActionConfig;

    MessageComponent.MessageType _currentMessageType;
    /// <summary>
    /// The setter returns early when the value is unchanged, so the button colour is only
    /// recomputed on a real change of type.
    /// </summary>
    MessageComponent.MessageType currentMessageType
    {
        get
        {
            return _currentMessageType;
        }

        set
        {
            if (_currentMessageType == value)
            {
                return;
            }

            _currentMessageType = value;
            UpdateExtraActionButtonStyle();
        }
    }


    /// <summary>
    /// Records which container is active, so SetExtraAction can apply the same visibility later.
    /// </summary>
    bool displayingMessage;
   
    void Awake()
    {
        // Only logs; execution continues, and the lazy getters will fail later if a prefab is
        // missing.
        if (extraActionButtonPrefab == null || messageComponentPrefab == null)
        {
            Debug.LogError("prefabs missing");
        }
    }

    public override void ShowLoadingState()
    {
        ToggleContainers(false);
    }

    public override void ShowBodyNull()
    {
        ToggleContainers(true);
        ShowUpdateMessage(MessageComponent.MessageType.Warning, Helper.SheetError_BodyNull());
    }
    
    public override void ShowOffline(Action retry, Action openCache = null)
    {
        ToggleContainers(true);
        // When openCache is null, TryGetCacheConfig yields null and null is passed as the second
        // button config.
        ShowUpdateMessage(MessageComponent.MessageType.Warning, Helper.DownloadFileError_Offline(), new ButtonConfig(UserText.Retry, retry), TryGetCacheConfig(openCache));

    }

    public override void ShowServerError(Action retry, Action openCache = null)
    {
        ToggleContainers(true);
        ShowUpdateMessage(MessageComponent.MessageType.Error, Helper.DownloadFileError_Server(), new ButtonConfig(UserText.Retry, retry), TryGetCacheConfig(openCache));
    }

    public override void ShowUnexpectedError(string extraReason = null)
    {
        ToggleContainers(true);
        ShowUpdateMessage(MessageComponent.MessageType.Error, Helper.DownloadFileError_Unexpected(optionalExtraReason: extraReason));
    }

    public override void ShowLogin(NN<ICde> cde, Action login, Action openCache = null)
    {
        ToggleContainers(true);
        ShowUpdateMessage(MessageComponent.MessageType.Info, Helper.DownloadFileError_NoLogin(cde), new ButtonConfig(UserText.LogInTitle, login), TryGetCacheConfig(openCache));
    }

    public override void ShowNoAccess(Action retry, Action openCache = null)
    {
        ToggleContainers(true);
        ShowUpdateMessage(MessageComponent.MessageType.Error, Helper.DownloadFileError_NoAccess(), new ButtonConfig(UserText.Retry, retry), TryGetCacheConfig(openCache));
    }

    public override void SetExtraAction(ButtonConfig newExtraActionConfig)
    {
        extraActionConfig = newExtraActionConfig;
        // Uses the current state, so an extra action set while loading stays hidden until a
        // message is shown.
        ShowExtraAction(displayingMessage);
    }

    /// <summary>
    /// Reading messageComponent here creates the message component if needed, because the button is
    /// placed below its rect.
    /// </summary>
    void ShowExtraAction(bool visible)
    {
        if (extraActionConfig == null)
        {
            extraActionButtonFassad.SetVisible(false);
            return;
        }

        extraActionButtonFassad.SetVisible(visible);
        extraActionButtonFassad.Refresh(extraActionConfig);
        extraActionButtonFassad.SetPositionBellow(messageComponent.GetRectTransform());
    }

    void UpdateExtraActionButtonStyle()
    {
        var color = messageComponent.GetMessageTypeColor(currentMessageType);
        extraActionButtonFassad.UpdateColorStyle(color);
    }

    /// <summary>
    /// The type is assigned before Refresh so the extra button colour is updated from the same type
    /// the message is drawn with.
    /// </summary>
    void ShowUpdateMessage(MessageComponent.MessageType newMessageType, string messageText, ButtonConfig btnConfig1 = null, ButtonConfig btnConfig2 = null, ButtonConfig btnConfig3 = null)
    {
        currentMessageType = newMessageType;
        messageComponent.Refresh(currentMessageType, messageText, btnConfig1, btnConfig2, btnConfig3);
    }

    /// <summary>
    /// true shows the message and hides progress; false does the reverse, and the extra button
    /// follows the message visibility.
    /// </summary>
    void ToggleContainers(bool message)
    {
        displayingMessage = message;
        messageContainer.SetActive(displayingMessage);
        progressContainer.SetActive(!displayingMessage);
        ShowExtraAction(displayingMessage);
    }

    /// <summary>
    /// Returns null when no cache action is given, so callers can pass the result directly as an
    /// optional button.
    /// </summary>
    static ButtonConfig TryGetCacheConfig(Action openCache)
    {
        ButtonConfig cacheButtonConfig = null;

        if (openCache != null)
        {
            cacheButtonConfig = new ButtonConfig(UserText.OpenFileCache, openCache);
        }

        return cacheButtonConfig;
    }
}

public abstract class LoadingAndErrorsUIBase : MonoBehaviour
{
    public abstract void ShowLoadingState();

    public abstract void SetExtraAction(ButtonConfig extraAction);

    public abstract void ShowUnexpectedError(string extraReason = null);

    public abstract void ShowLogin(NN<ICde> value, Action login, Action loadFromCacheAction);

    public abstract void ShowOffline(Action retry, Action openCache = null);

    public abstract void ShowNoAccess(Action retry, Action loadFromCacheAction);

    public abstract void ShowServerError(Action retry, Action loadFromCacheAction);

    public abstract void ShowBodyNull();
}
