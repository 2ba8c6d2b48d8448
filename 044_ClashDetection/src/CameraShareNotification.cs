/*
 * Shows one other network user in a camera-sharing list and offers the single action that fits
 * that user's state. Initialize stores the user and state, fills the name labels and enables the
 * one action element whose list index equals the state's integer value. A click on any action
 * element dispatches on the stored state: it sends a join request, accepts a swap request, or
 * joins the user's session master, and then raises OnSelectorClick. The join requests go to the
 * NetworkControl client only after the 3D scene reports it has loaded.
 */
using System;
using System.Collections.Generic;
using amazon.lib.Notifier;
using aux;
using iGUI;
using UnityEngine;
using UnityEngine.Events;
using vim;
using Object = UnityEngine.Object;
using ui.common;
using ui.text;
using Color = UnityEngine.Color;


public class CameraShareNotification : BaseNotification
{
    /// <summary>
    /// The integer values double as indexes into actionElements: Free 0, AnotherSessionUser 1,
    /// HaveSentRequestToSwap 2, Empty 3.
    /// </summary>
    public enum StateEnum
    {
        Free,
        AnotherSessionUser,
        HaveSentRequestToSwap,
        Empty
    }

    public iGUIPanel Holder { get; private set; }

    public iGUIPanel backgroundCollaborationStatusHolder;
    public TextControl textLabel;
    public TextControl secondTextLabel;
    public Color backgroundHaveSentRequestToSwap = Color.blue;
    public Color backgroundDefaultColor = Color.white;
    public Color defaultTextColor = new Color(76, 76, 76);

    public iGUIImage avatar;
    public iGUIImage avatarBorder;
    public iGUIImage avatarBackground;
    public Texture2D defaultAvatarImage;
    public Element WholeElement;

    /// <summary>
    /// Both callbacks start as empty delegates, so they can be invoked without a null check even
    /// when nothing has subscribed.
    /// </summary>
    public System.Action OnWholeElementClick = () => { };
    public System.Action OnSelectorClick = () => { };

    /// <summary>
    /// The list order must match StateEnum, because UpdateActionUI picks the element at index
    /// (int)state.
    /// </summary>
    [SerializeField] public List<Element> actionElements;
    private Coroutine getUserInfoCoroutine = null;

    private void Awake()
    {
        Holder = GetComponent<iGUIPanel>();
        if (WholeElement != null)
            WholeElement.clickCallback += WholeElementClicked;

        // Every non-null element gets the same handler, so the action that runs depends on _state
        // at click time, not on which element was clicked.
        actionElements.ForEach(e => { if (e != null) e.clickCallback += SetActionOnActionElement; });
        Type = NotificationType.CameraShare;

    }

    private void WholeElementClicked()
    {
        OnWholeElementClick();
    }

    private bool hasStatusLine = false;
    private NetworkUser _user;
    private StateEnum _state;

    /// <summary>
    /// With no status line, SetUserName puts the first name in textLabel and the last name in
    /// secondTextLabel, and Value is left as it was.
    /// </summary>
    public virtual void Initialize(NetworkUser user, StateEnum state)
    {
        _user = user;
        _state = state;
        hasStatusLine = false;
        SetUserName(user);
        UpdateUI(user, state);
    }

    public virtual void Initialize(NetworkUser user, StateEnum state, string statusLine)
    {
        _user = user;
        _state = state;
        hasStatusLine = true;
        SetUserName(user, statusLine);
        UpdateUI(user, state);
        // Value feeds Equals. For FirstName "A", LastName "B" and status "x" it becomes "A_B_x".
        Value = $"{user.FirstName}_{user.LastName}_{statusLine}";
    }


    private void SetActionOnActionElement()
    {
        // Empty has no case here, so it runs no network action, but OnSelectorClick below still
        // fires.
        switch (_state)
        {
            case StateEnum.Free:
                SendRequestToJoin();
                break;
            case StateEnum.HaveSentRequestToSwap:
                AcceptRequestToSwap();
                break;
            case StateEnum.AnotherSessionUser:
                JoinToSession();
                break;
        }

        OnSelectorClick();
    }

    private void SendRequestToJoin()
    {
        Debug.Log($"SendRequestToJoin");
        // A request is sent only for a remote user who is not yet in any camera-share state.
        if (_user == null || _user.IsLocal || _user.CameraShare_State != NetworkUser.CameraShareState.None)
            return;

        Scene3DHelper.LoadTheSceneIfNotLoaded(state =>
        {
            // The request is sent only when the loader reports Loaded; any other reported state
            // drops it.
            if (state == SceneLoader.StateEnum.Loaded)
            {
                Singleton<NetworkControl>.Instance.Client.OpCameraShare_Request_Join(_user);
            }
        }, true);
    }

    private void AcceptRequestToSwap()
    {
        Debug.Log($"AcceptRequestToSwap");
        // A swap can be accepted only from a remote user whose state is Slave_Request.
        if (_user == null || _user.IsLocal || _user.CameraShare_State != NetworkUser.CameraShareState.Slave_Request)
            return;
        Singleton<NetworkControl>.Instance.Client.OpCameraShare_SwapSlave(_user);
    }

    private void JoinToSession()
    {
        if (_user == null)
            return;
        Debug.Log($"JoinToSession");
        // If the user is a master, the target is that user; otherwise it is the master recorded on
        // the user, which may be null.
        NetworkUser master = _user.CameraShare_State ==
                             NetworkUser.CameraShareState.Master
            ? _user
            : _user.CameraShare_Master;

        if (master == null)
            return;

        // A local or no-longer-master target is ignored.
        if (master.IsLocal || master.CameraShare_State != NetworkUser.CameraShareState.Master)
            return;
        
        Scene3DHelper.LoadTheSceneIfNotLoaded(state =>
        {
            if (state == SceneLoader.StateEnum.Loaded)
            {
                // If the local user already has a pending Slave_Request, joining needs
                // confirmation; declining leaves things unchanged.
                if (Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_State ==
                    NetworkUser.CameraShareState.Slave_Request)
                {
                    SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(
                        UserText.CollaborationSwitchToAnotherSession, ok =>
                        {
                            if (ok)
                            {
                                Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(master);
                            }
                        });
                }
                else
                {
                    Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(master);

                }
            }
        }, true);


    }

    private void UpdateUI(NetworkUser user, StateEnum state)
    {
        // The action UI is left untouched while a user-info coroutine is pending.
        if (getUserInfoCoroutine != null)
            return;

        UpdateActionUI(state);
    }

    private void UpdateActionUI(StateEnum state)
    {
        int stateInt = (int)state;

        // With no project scene loaded, every action element is set Passive, and the index
        // selection below still runs.
        bool IsProjectLoaded = LoadedProject.HasScene();
        foreach (var e in actionElements)
        {
            e.Passive = !IsProjectLoaded;
        }

        // A state whose index is past the list end returns before the disable loop, so all
        // elements keep their previous enabled flags.
        if (actionElements.Count <= stateInt)
            return;

        var activeElement = actionElements[stateInt];
        // Everything is disabled before the chosen element is enabled, so at most one action
        // element stays enabled.
        actionElements.ForEach(e => e.setEnabled(false));

        activeElement.setEnabled(true);
    }


    private void UpdateBackgroundStatusColor(StateEnum state)
    {
        // Only HaveSentRequestToSwap changes the colour. The same colour is applied to both the
        // background and textLabel's text.
        Color displayColor = backgroundDefaultColor;
        switch (state)
        {
            case StateEnum.HaveSentRequestToSwap:
                displayColor = backgroundHaveSentRequestToSwap;
                break;
        }

        backgroundCollaborationStatusHolder.backgroundColor = displayColor;
        textLabel.Style.normal.textColor = displayColor;
    }

    private void RefreshUI(UserInfo info)
    {
        if (avatar != null)
        {
            // The avatar is reset to the default first, and the downloaded texture replaces it
            // later in the callback.
            avatar.image = defaultAvatarImage;
        }

        SetUserName(info);

        if (info != null && !string.IsNullOrEmpty(info.AvatarUrl) && avatar != null)
        {
            ProjectHelperShared.RequestToDownloadImage(info.AvatarUrl, true, FilterMode.Bilinear,
                texture => { iGUIHelper.RefreshGameObjectTexture(avatar, texture, defaultAvatarImage); });
        }
    }

    private void SetUserName(NetworkUser person, string statusLine = null)
    {
        if (person != null)
        {
            if (!string.IsNullOrEmpty(statusLine))
            {
                textLabel.Value = person.FirstName + " " + person.LastName;
                secondTextLabel.Value = statusLine;
            }
            else
            {
                textLabel.Value = person.FirstName;
                secondTextLabel.Value = person.LastName;
            }
        }
        else
        {
            textLabel.Value = string.Empty;
            secondTextLabel.Value = string.Empty;
        }
    }

    /// <summary>
    /// A null info leaves the labels as they are. Without a status line only textLabel changes, and
    /// secondTextLabel keeps the last name.
    /// </summary>
    private void SetUserName(UserInfo info)
    {
        if (info == null)
            return;

        if (hasStatusLine)
        {
            textLabel.Value = info.FirstName + " " + info.LastName;
            return;
        }

        textLabel.Value = info.FirstName;
    }

    private void OnDestroy()
    {
        // Releases the avatar texture through iGUIHelper when the component is destroyed.
        iGUIHelper.UnuseTexture(avatar);
    }
}
