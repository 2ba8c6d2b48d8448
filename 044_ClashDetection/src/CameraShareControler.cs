/*
 * Keeps a filterable list of remote collaborators for camera sharing and turns their row buttons
 * into network camera-share requests. A project change clears the list; when a project is loaded
 * and change operations are enabled, it subscribes to connection, network-user and scene events
 * that add, remove or refresh one presenter per remote user. Toolbar text, the Invite-all button
 * and the empty-list caption are recomputed from that list. While the panel is hidden, additions
 * and removals only mark the toolbar dirty, and SetIsActive(true) catches up.
 */
using amazon.lib;
using amazon.lib.Notifier;
using aux;
using collaboration;
using Localization;
using notifications;
using System;
using System.Collections.Generic;
using System.Linq;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class CameraShareControler : MonoBehaviour
{
    [SerializeField]
    private CameraShareView view;

    /// <summary>
    /// Shared by every presenter this class creates: the row prefab and a coroutine starter taken
    /// from the shared holder.
    /// </summary>
    private CollaborationUserElement5Presenter.Context presenterContext;

    private List<CollaborationUserElement5Presenter> users = new List<CollaborationUserElement5Presenter>();
    private FilterImpl<string> filter = new FilterImpl<string>();

    private DummyCoroutineHolder _dummyCoroutineHolder;
    private bool isToolbarStateDirty;

    /// <summary>
    /// Fetched from the singleton on first use and then cached.
    /// </summary>
    private DummyCoroutineHolder dummyCoroutineHolder
    {
        get
        {
            if (_dummyCoroutineHolder == null)
            {
                _dummyCoroutineHolder = Singleton<DummyCoroutineHolder>.Instance;
            }
            return _dummyCoroutineHolder;
        }
    }

    /// <summary>
    /// Visibility is read from the canvas, which SetIsActive toggles.
    /// </summary>
    private bool isActive => view.Canvas.enabled;

    //--Mono methods-----------------
    private void Awake()
    {
        presenterContext = new CollaborationUserElement5Presenter.Context
        {
            ViewPrefab = view.UserElementPrefab,
            StartCoroutine = dummyCoroutineHolder.StartCoroutine
        };
        // The list builder is linked to this same users list, so adding or removing here changes
        // what it lays out after SetDirty.
        ElementsHolderCustom<CollaborationUserElement5Presenter> elementsHolder = new ElementsHolderCustom<CollaborationUserElement5Presenter>(users);
        view.ListBuilder.LinkList(elementsHolder);

        // Network and connection handlers are attached only in LoadedProjectChanged, so the list
        // stays empty until a project change event arrives.
        LoadedProject.OnProjectWasChanged += LoadedProjectChanged;
        view.ButtonInviteAll.onClick.AddListener(InviteAllButtonClickedHandler);
        filter.OnFilterChanged += FilterRefreshedHandler;
        filter.ConnectRequest(new StringFilterRequest5(view.FilterView));
        LocalizationImpl.Instance.OnLanguageWasChanged += RefreshNoUsersCaption;
    }

    //--Public methods-----------------
    public void SetIsActive(bool value)
    {
        // Showing applies any toolbar refresh deferred while hidden, then recomputes the caption
        // and filter flags. Hiding calls Release on each presenter but keeps it in the list,
        // whereas ClearUserList also disposes and removes them.
        view.Canvas.enabled = value;
        view.ListBuilder.IsActive = value;
        if (value)
        {
            if (isToolbarStateDirty)
            {
                isToolbarStateDirty = false;
                RefreshToolbar();
            }
            view.ListBuilder.SetDirty();
            RefreshNoUsersCaption();
            FilterRefreshedHandler();
            HelperV5.HackRefreshCanvasPixelPerfect(view.Canvas);
        }
        else
        {
            foreach (CollaborationUserElement5Presenter user in users)
            {
                user.Release();
            }
        }
    }

    private void ClearUserList()
    {
        foreach (CollaborationUserElement5Presenter user in users)
        {
            ReleaseUserPresenter(user);
        }
        users.Clear();
        view.ListBuilder.SetDirty();
    }

    private void BuildUserList()
    {
        // The room is taken only from a client that exists and reports ready; otherwise no rows
        // are built.
        EvvirelRoom room = Singleton<NetworkControl>.Instance.Client != null && Singleton<NetworkControl>.Instance.Client.IsReady ? Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom : null;
        if (room == null)
            return;

        foreach (KeyValuePair<string, NetworkUser> kvp in room.Users)
        {
            TryAddUserToList(kvp.Value);
        }

        //after we filled our list we need to recalc our layout
        FilterRefreshedHandler();
        RefreshNoUsersCaption();
        RefreshToolbar();
        view.ListBuilder.SetDirty();
    }

    private void TryAddUserToList(NetworkUser user)
    {
        // Skips null, the local user and users the collaboration manager disables for camera
        // share, so the list holds only selectable remote users.
        if (user == null)
            return;
        if (user.IsLocal)
            return;
        if (Singleton<CollaborationManager>.Instance.IsDisableCameraShareUser(user))
            return;
        CollaborationUserElement5Presenter userPresenter = SpawnUserPresenter(user);
        users.Add(userPresenter);
        view.ListBuilder.SetDirty();
    }

    private CollaborationUserElement5Presenter SpawnUserPresenter(NetworkUser user)
    {
        CollaborationUserElement5Presenter userPresenter = new CollaborationUserElement5Presenter(presenterContext, user);
        // Each lambda captures its own presenter, so a click reaches the handler with the right
        // row.
        userPresenter.OnInviteButtonClicked += () => Presenter_InviteButtonClickHandler(userPresenter);
        userPresenter.OnGiveControlButtonClicked += () => Presenter_GiveControlButtonClickHandler(userPresenter);
        userPresenter.OnJoinButtonClicked += () => Presenter_JoinButtonClickHandler(userPresenter);
        userPresenter.StateChanged += SendNotification;
        return userPresenter;
    }

    private void SendNotification(CollaborationUserElement5Presenter.StateEnum previousState, CollaborationUserElement5Presenter.StateEnum state, NetworkUser user)
    {
        // Notifies only when a master user's row moves from Free to one of the three
        // AnotherSession states.
        if (user.CameraShare_State != NetworkUser.CameraShareState.MASTER)
            return;
        if (previousState != CollaborationUserElement5Presenter.StateEnum.Free)
            return;
        if (state != CollaborationUserElement5Presenter.StateEnum.AnotherSessionAdminFree && state != CollaborationUserElement5Presenter.StateEnum.AnotherSessionUser && state != CollaborationUserElement5Presenter.StateEnum.AnotherSessionAdminBuzy)
            return;
        NotificationModel notification = Singleton<NotificationBuilder>.Instance.BuildUserStartedNewSessionNotification(user);
        Singleton<NotificationViewer>.Instance.AddNotification(notification);
    }

    private void Presenter_InviteButtonClickHandler(CollaborationUserElement5Presenter user)
    {
        InviteUser(user);
    }

    private void Presenter_GiveControlButtonClickHandler(CollaborationUserElement5Presenter user)
    {
        NetworkUser userModel = user.Person;
        if (userModel == null)
            return;
        if (userModel.IsLocal)
            return;
        // Control can be handed only to a remote user who is currently a slave in the share.
        if (userModel.CameraShare_State != NetworkUser.CameraShareState.SLAVE)
            return;
        Singleton<NetworkControl>.Instance.Client.OpCameraShare_SwapSlave(userModel);
    }

    private void Presenter_JoinButtonClickHandler(CollaborationUserElement5Presenter user)
    {
        NetworkUser userModel = user.Person;
        if (userModel == null)
            return;
        // Joining through a master's row or a slave's row both target the master; for a slave, the
        // master comes from CameraShare_Master.
        NetworkUser master = userModel.CameraShare_State == NetworkUser.CameraShareState.MASTER ? userModel : userModel.CameraShare_Master;

        if (master.IsLocal)
            return;
        if (master.CameraShare_State != NetworkUser.CameraShareState.MASTER)
            return;
        // A local user who is already a slave must confirm first, and the join runs only if the
        // dialog returns true.
        if (Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_State == NetworkUser.CameraShareState.SLAVE)
        {
            SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(UserText.CollaborationSwitchToAnotherSession, (ok) =>
            {
                if (ok)
                    Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(master);
            });
            return;
        }
        else
        {
            Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(master);
        }
    }

    private void WebConnectionChanged(bool state)
    {
        // Any connection change rebuilds from scratch: the list is cleared and refilled from the
        // current room only when connected.
        ClearUserList();
        if (state)
            BuildUserList();
        RefreshNoUsersCaption();
    }

    private void UserAddedHandler(NetworkUser user)
    {
        TryAddUserToList(user);
        // While hidden, only the dirty flag is set; SetIsActive recomputes the toolbar, caption
        // and filter when the panel is shown.
        if (isActive)
        {
            RefreshToolbar();
            RefreshNoUsersCaption();
            FilterRefreshedHandler();
        }
        else
        {
            isToolbarStateDirty = true;
        }
    }

    private void UserRemovedHandler(NetworkUser user)
    {
        if (user.IsLocal)
            return;
        // Removes the first presenter whose Id equals the user's UserId. If none matches, the list
        // is unchanged, but the toolbar is still refreshed or marked dirty.
        for (var i = 0; i < users.Count; i++)
        {
            if (users[i].Id == user.UserId)
            {
                ReleaseUserPresenter(users[i]);
                users.RemoveAt(i);
                break;
            }
        }
        if (isActive)
        {
            RefreshToolbar();
            RefreshNoUsersCaption();
        }
        else
        {
            isToolbarStateDirty = true;
        }
        view.ListBuilder.SetDirty();
    }

    private void ReleaseUserPresenter(CollaborationUserElement5Presenter presenter)
    {
        // Used for presenters leaving the list; SetIsActive(false) calls only Release on
        // presenters that stay.
        presenter.Release();
        presenter.Dispose();
    }

    //--Toolbar-----------------
    private void RefreshToolbar()
    {
        RefreshUsersOnlineCaption();
        RefreshInviteAllInteractable();
    }

    private void RefreshUsersOnlineCaption()
    {
        // Counts every listed user, including those hidden by the filter.
        view.UsersOnlineCaption.text = string.Format(UserText.OnlineUserCount, users.Count);
    }

    private void RefreshInviteAllInteractable()
    {
        // Invite all is clickable only with at least one listed user and with change operations
        // enabled.
        view.ButtonInviteAll.interactable = users.Count > 0 && RuntimeProperties.Instance.IsChangeOperationsEnabled.Value;
    }

    private void InviteAllButtonClickedHandler()
    {
        foreach (CollaborationUserElement5Presenter user in users)
        {
            // Only Free rows are sent on; InviteUser checks again against the user's network
            // state.
            if (user.State == CollaborationUserElement5Presenter.StateEnum.Free)
                InviteUser(user);
        }
    }

    private void InviteUser(CollaborationUserElement5Presenter user)
    {
        NetworkUser person = user.Person;
        if (person == null)
            return;
        if (person.IsLocal)
            return;
        // A join is requested only for a remote user with no camera-share role and a Free row, and
        // the row state is refreshed at once.
        if (person.CameraShare_State != NetworkUser.CameraShareState.NONE)
            return;
        if (user.State != CollaborationUserElement5Presenter.StateEnum.Free)
            return;
        Singleton<NetworkControl>.Instance.Client.OpCameraShare_Request_Join(person);
        user.RefreshState();
    }

    //--State changed-----------------
    private void UserChangedHandler(NetworkUser user)
    {
        foreach (CollaborationUserElement5Presenter userElement in users)
        {
            // Rows are matched by reference to the NetworkUser object.
            if (userElement.Person == user)
                userElement.RefreshState();
        }
    }

    private void UserSyncStateChangedHandler()
    {
        foreach (CollaborationUserElement5Presenter userElement in users)
        {
            userElement.RefreshState();
        }
    }

    //--Filter-----------------
    private void FilterRefreshedHandler()
    {
        foreach (CollaborationUserElement5Presenter user in users)
        {
            // The filter is applied to the first and last name joined by one space, e.g. "Ann" and
            // "Lee" give "Ann Lee". The result is stored on each presenter for the list builder.
            user.isFiltered = !filter.PassFilter(user.FirstName + " " + user.LastName);
        }
        view.ListBuilder.SetDirty();
        RefreshNoUsersCaption();
    }

    //--No user caption-----------------
    private void RefreshNoUsersCaption()
    {
        string caption = GetNoUserCaption();
        // A null or empty caption hides the whole caption container.
        view.NoUserCaptionContainer.SetActive(!string.IsNullOrEmpty(caption));
        view.NoUserCaption.text = caption;
    }

    private string GetNoUserCaption()
    {
        // Checks run in priority order: view-only mode, no ready client, no team, an empty list,
        // then everything filtered out. With no listed users, a team of more than one member gives
        // the everyone-offline message, and a team of one or none gives nobody-invited. Null is
        // returned when at least one row passes the filter.
        if (!RuntimeProperties.Instance.IsChangeOperationsEnabled.Value)
            return UserText.CameraShare_ViewOnlyMode;
        if (Singleton<NetworkControl>.Instance.Client == null || !Singleton<NetworkControl>.Instance.Client.IsReady)
            return UserText.noConnectionToServiceMessage;
        vim.Marker.api.GetTeam(out List<ralveto.Project.TeamUser> team);
        if (team == null)
            return UserText.noMatchesMessage;
        if (users.Count == 0)
        {
            if (team.Count > 1)
                return UserText.everyoneOfflineMessage;
            else
                return UserText.nobodyInvitedMessage;
        }
        if (users.Any(u => !u.isFiltered))
        {
            return null;
        }
        else
        {
            return UserText.noMatchesMessage;
        }
    }

    //--LoadProject-----------------
    private void LoadedProjectChanged(ralveto.Project from, ralveto.Project to)
    {
        // Clears and unsubscribes first, so handlers are not attached twice across project
        // switches.
        ClearUserList();
        UnsubscribeFromEvents();
        if (to != null && RuntimeProperties.Instance.IsChangeOperationsEnabled.Value)
        {
            SubscribeToEvents();
            // Any connection value other than true is passed as false, which leaves the list
            // empty.
            WebConnectionChanged(Web.IsConnected == true);
        }
        else
        {
            // With no project, or in view-only mode, the list stays empty and only the toolbar is
            // refreshed.
            RefreshToolbar();
        }
    }

    private void SubscribeToEvents()
    {
        // Every handler added here is removed in UnsubscribeFromEvents; keep the two lists
        // identical.
        Web.OnConnectionChanged += WebConnectionChanged;
        // the network client is missing while the viewer runs without one (NetworkControl.Client: callers use ?.)
        var client = Singleton<NetworkControl>.Instance.Client;
        if (client != null)
        {
            client.NetworkUser_Joined += UserAddedHandler;
            client.NetworkUser_Leaved += UserRemovedHandler;

            client.NetworkUser_SyncStates += UserSyncStateChangedHandler;
            // Join cancellations and swap requests refresh only the matching row, while a
            // sync-state update refreshes every row.
            client.CameraShare_AnswerJoin_Cancel += UserChangedHandler;
            client.CameraShare_RequestSwap += UserChangedHandler;
            client.CameraShare_RequestSwap_Cancel += UserChangedHandler;
            client.OnRoomReadyEstablished += RoomReadyEstablishedHandler;
        }
        ProjectManager.Instance.Prj4_ChangedViewerScene += ChangedViewerSceneHandler;
    }

    private void UnsubscribeFromEvents()
    {
        Web.OnConnectionChanged -= WebConnectionChanged;
        // the network client is missing while the viewer runs without one (NetworkControl.Client: callers use ?.)
        var client = Singleton<NetworkControl>.Instance.Client;
        if (client != null)
        {
            client.NetworkUser_Joined -= UserAddedHandler;
            client.NetworkUser_Leaved -= UserRemovedHandler;

            client.NetworkUser_SyncStates -= UserSyncStateChangedHandler;
            client.CameraShare_AnswerJoin_Cancel -= UserChangedHandler;
            client.CameraShare_RequestSwap -= UserChangedHandler;
            client.CameraShare_RequestSwap_Cancel -= UserChangedHandler;
            client.OnRoomReadyEstablished -= RoomReadyEstablishedHandler;
        }
        ProjectManager.Instance.Prj4_ChangedViewerScene -= ChangedViewerSceneHandler;
    }

    private void RoomReadyEstablishedHandler()
    {
        RefreshNoUsersCaption();
    }

    private void ChangedViewerSceneHandler()
    {
        // A viewer scene change refreshes the state of every row.
        users.ForEach(u => u.RefreshState());
    }
}
