/*
 * Keeps one row of the collaboration user list in step with a networked user's camera-share
 * status. The presenter derives a StateEnum from the shown user's and the local user's
 * camera-share states and masters. It turns that state into caption text, text and border colours
 * and one button mode, and caches them in fields so a view spawned later by Create gets the same
 * look. Create and Release take and return the view through ElementsPool and wire or unwire its
 * buttons, whose clicks are re-raised as the presenter's own events. Name and avatar are fetched
 * from the account service and applied whenever a view is present.
 */
using System;
using System.Threading.Tasks;
using amazon.lib;
using amazon.lib.Notifier;
using services;
using ui6;
using UnityEngine;

namespace collaboration
{
    public class CollaborationUserElement5Presenter : IDrawableCustomHeight
    {
        /// <summary>
        /// Dependencies supplied by the owner: the prefab spawned for each row and a coroutine
        /// starter.
        /// </summary>
        public struct Context
        {
            public CollaborationUserElement5View ViewPrefab;
            public Func<System.Collections.IEnumerator, Coroutine> StartCoroutine;
        }

        /// <summary>
        /// Copied from the user's UserId in the constructor; keeps its previous value, null on a
        /// new instance, when the user is null.
        /// </summary>
        public string Id;

        public NetworkUser Person { get; private set; }

        /// <summary>
        /// Evaluated on every access, so state checks always read the client's current local user.
        /// </summary>
        private static NetworkUser localUser => aux.Singleton<NetworkControl>.Instance.Client.LocalUser;
        private static NetworkUser localUserMaster => localUser.CameraShare_Master;
        /// <summary>
        /// Masters are compared against users to decide whether two rows belong to one camera-share
        /// session.
        /// </summary>
        private NetworkUser personMaster => Person.CameraShare_Master;

        StateEnum _state;

        public event System.Action<StateEnum, StateEnum, NetworkUser> StateChanged;
        /// <summary>
        /// An equal value does nothing. Otherwise StateChanged gets the old state, the new state
        /// and the person before the field changes, so handlers reading State still see the old
        /// value; the UI is then recomputed.
        /// </summary>
        public StateEnum State
        {
            get => _state;
            set
            {
                if (_state == value) { return; }
                StateChanged?.Invoke(_state, value, Person);
                _state = value;
                UpdateUI();
            }
        }

        public enum StateEnum
        {
            Unknown,
            Buzy,
            Free,
            IsRequestingToJoin,
            AnotherSessionAdminFree,
            AnotherSessionAdminBuzy,
            AnotherSessionUser,
            TheSameSessionAdmin,
            TheSameSessionUser,
            HaveSentRequestToSwap
        }

        public string FirstName;
        public string LastName;
        /// <summary>
        /// Last computed look, kept so Create can apply it to a freshly spawned pooled view.
        /// </summary>
        private bool isConnectingOrRequesting;
        private string secondLineCaption;
        private Context context;
        private CollaborationUserElement5View view;
        private Texture rawAvatarTexture;
        private Color borderColor;
        private Color textColor;
        private CollaborationUserElement5View.eButtonContentState buttonState;

        /// <summary>
        /// The State assignment runs UpdateUI only when the result differs from Unknown. The
        /// explicit UpdateUI call covers the case where it stays Unknown and the setter returns
        /// early. No view exists yet, so only the cached fields are filled and the profile fetch
        /// starts.
        /// </summary>
        public CollaborationUserElement5Presenter(Context context, NetworkUser user)
        {
            this.context = context;
            Person = user;
            Id = user != null ? user.UserId : Id;

            State = DetermineState();
            UpdateUI();
        }

        /// <summary>
        /// Hands the downloaded avatar texture back to the texture cache; the view is left alone,
        /// so Release is still needed for it.
        /// </summary>
        public void Dispose()
        {
            if (rawAvatarTexture != null)
            {
                aux.TextureCacheExtension.UnUse(rawAvatarTexture);
                rawAvatarTexture = null;
            }
        }

        /// <summary>
        /// Does nothing if a view already exists. Applies the cached caption, colours, button mode
        /// and avatar before subscribing to the view's buttons. The default avatar sprite is used
        /// until a download has arrived.
        /// </summary>
        public void Create(Transform parent)
        {
            if (view == null)
            {
                view = ElementsPool.Spawn(context.ViewPrefab, parent);
                RefreshCaption();
                view.SetBorderColor(borderColor);
                view.SetTextColor(textColor);
                view.SetButtonContentState(buttonState);
                if (rawAvatarTexture == null)
                {
                    view.SetAvatar(aux.Singleton<SerializedDataHolder>.Instance.CSDefaultAvatar);
                }
                else
                {
                    view.SetAvatar(rawAvatarTexture);
                }
                SubscribeToEvents();
            }
        }

        /// <summary>
        /// Calls made before Create, or after Release, are dropped.
        /// </summary>
        public void SetPosition(float x, float y)
        {
            if (view != null)
            {
                view.SetPosition(x, y);
            }
        }

        /// <summary>
        /// Unsubscribes before returning the view to the pool, so a reused view does not call back
        /// into this presenter.
        /// </summary>
        public void Release()
        {
            if (view != null)
            {
                UnsubscribeFromEvents();
                ElementsPool.Release(view);
                view = null;
            }
        }

        /// <summary>
        /// Re-evaluates the state; the UI is refreshed only when the result differs.
        /// </summary>
        public void RefreshState()
        {
            State = DetermineState();
        }

        private void SubscribeToEvents()
        {
            if (view != null)
            {
                view.OnInviteButtonClicked += InviteButtonClickHandler;
                view.OnJoinButtonClicked += JoinButtonClickHandler;
                view.OnGiveControlButtonClicked += GiveControlButtonClickHandler;
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (view != null)
            {
                view.OnInviteButtonClicked -= InviteButtonClickHandler;
                view.OnJoinButtonClicked -= JoinButtonClickHandler;
                view.OnGiveControlButtonClicked -= GiveControlButtonClickHandler;
            }
        }

        public bool IsViewExist => view != null;

        /// <summary>
        /// Unknown when there is no person or no loaded scene. A Free person is offered only while
        /// the local user is Free or MasterPotential, and shows as Buzy otherwise. Example: the
        /// person is a Client whose master M is also the local user's master, so the row is
        /// TheSameSessionUser, or HaveSentRequestToSwap when the swap flag is set.
        /// </summary>
        private StateEnum DetermineState()
        {
            if (Person == null) { return StateEnum.Unknown; }

            if (LoadedProject.Instance == null || !LoadedProject.Instance.IsExistScene()) { return StateEnum.Unknown; }

            switch (Person.CameraShare_State)
            {
                case NetworkUser.CameraShareState.Free:
                    if (localUser.CameraShare_State == NetworkUser.CameraShareState.Free || localUser.CameraShare_State == NetworkUser.CameraShareState.MasterPotential)
                        // FREE Admin
                        return Person.CameraShare_JoinRequests >= 1 ? StateEnum.IsRequestingToJoin : StateEnum.Free;
                    // FREE User
                    return StateEnum.Buzy;
                case NetworkUser.CameraShareState.Buzy:
                    // BUZY
                    return StateEnum.Buzy;
                case NetworkUser.CameraShareState.MasterPotential:
                    // BUZY
                    return Person == localUserMaster ? StateEnum.TheSameSessionAdmin : localUser.CameraShare_State == NetworkUser.CameraShareState.MasterPotential ? StateEnum.AnotherSessionAdminBuzy : StateEnum.AnotherSessionAdminFree;
                case NetworkUser.CameraShareState.Client:
                    if (personMaster != localUser && personMaster != localUserMaster)
                    {
                        // OTHER SESSION
                        return StateEnum.AnotherSessionUser;
                    }
                    else
                    {
                        // SAME SESSION
                        return Person.CameraShare_SwapRequest ? StateEnum.HaveSentRequestToSwap : StateEnum.TheSameSessionUser;
                    }
                default:
                    return StateEnum.Unknown;
            }
        }

        /// <summary>
        /// Text colour, caption flag and second line are reset before they are recomputed, so
        /// values from a previous state do not carry over.
        /// </summary>
        private void UpdateUI()
        {
            textColor = aux.Singleton<SerializedDataHolder>.Instance.CSDefaultTextColor;
            isConnectingOrRequesting = false;
            secondLineCaption = string.Empty;

            // Same session when the person is the local user's master, or when the person's master
            // is the local user or the local user's master. The personMaster null checks stop two
            // null masters from counting as a match.
            bool isCurrentSession = localUserMaster == Person || (Person != null && personMaster != null && localUser == personMaster) || (Person != null && personMaster != null && localUserMaster == personMaster);

            if (Person != null)
            {
                if (Person.CameraShare_SwapRequest && isCurrentSession)
                {
                    textColor = aux.Singleton<SerializedDataHolder>.Instance.CSSendRequestToSwap;
                }
                // The two-line caption is used for a same-session swap request or for a join
                // request.
                isConnectingOrRequesting = Person.CameraShare_SwapRequest && isCurrentSession || State == StateEnum.IsRequestingToJoin;
                // Connecting text for a join request, RequestingControl text otherwise; it is
                // displayed only while isConnectingOrRequesting is set.
                secondLineCaption = string.Format(State == StateEnum.IsRequestingToJoin ? aux.UserText.CameraShare_Connecting : aux.UserText.CameraShare_RequestingControl);
            }

            // Runs after the flag and second line above are set, because RefreshCaption inside it
            // reads them.
            SetUserName(Person);

            UpdateCollaborationStatusBorderColor();
            RefreshButtonState();

            if (view != null)
            {
                view.SetTextColor(textColor);
            }
            // Starts a profile fetch; an empty id is passed when there is no person.
            UpdateUserInfo(Person?.UserId ?? string.Empty);
        }

        private Task getUserInfoTask;
        /// <summary>
        /// While a fetch is pending, further calls return null and are not queued, so a userId
        /// passed in the meantime is not fetched.
        /// </summary>
        private Task UpdateUserInfo(string userId)
        {
            if (getUserInfoTask != null)
            {
                return null;
            }
            getUserInfoTask = UpdateUserInfoAsync(userId);
            return getUserInfoTask;
        }

        private async Task UpdateUserInfoAsync(string userId)
        {
            var (result, userInfo) = await AccountController.Instance.GetUserInfoAsync(userId);
            Debug.Log($"AccountController.GetUserInfoAsync result: {result}");
            RefreshUI(userInfo);

            // Cleared after the result is applied, which lets UpdateUserInfo start the next fetch.
            getUserInfoTask = null;
        }

        /// <summary>
        /// Resets the view to the default avatar and replaces the names from the profile, or with
        /// empty names when info is null. It then starts a download whose callback stores the
        /// texture for Create and Dispose, and shows it if a view is present.
        /// </summary>
        private void RefreshUI(vim.UserInfo info)
        {
            if (view != null)
            {
                view.SetAvatar(aux.Singleton<SerializedDataHolder>.Instance.CSDefaultAvatar);
            }
            SetUserName(info);
            if (info != null && !string.IsNullOrEmpty(info.AvatarUrl))
            {
                aux.ProjectHelperShared.RequestToDownloadImage(info.AvatarUrl, makeNoLongerReadable: true, FilterMode.Bilinear, (Texture texture) =>
                {
                    rawAvatarTexture = texture;
                    if (view != null)
                    {
                        view.SetAvatar(rawAvatarTexture);
                    }
                });
            }
        }

        /// <summary>
        /// Names come from Person, not from the argument.
        /// </summary>
        private void SetUserName(NetworkUser user)
        {
            if (Person != null)
            {
                FirstName = Person.FirstName;
                LastName = Person.LastName;
            }
            else
            {
                FirstName = string.Empty;
                LastName = string.Empty;
            }
            RefreshCaption();
        }

        private void SetUserName(vim.UserInfo info)
        {
            if (info != null)
            {
                FirstName = info.FirstName;
                LastName = info.LastName;
            }
            else
            {
                FirstName = string.Empty;
                LastName = string.Empty;
            }
            RefreshCaption();
        }

        /// <summary>
        /// Uses a freshly computed state for the same-session checks but the stored State for the
        /// swap check. The swap-request colour wins because it is applied last.
        /// </summary>
        private void UpdateCollaborationStatusBorderColor()
        {
            borderColor = aux.Singleton<SerializedDataHolder>.Instance.CSDefaultColor;
            if (DetermineState() == StateEnum.TheSameSessionUser)
            {
                borderColor = aux.Singleton<SerializedDataHolder>.Instance.CSSameSessionColor;
            }
            else if (DetermineState() == StateEnum.TheSameSessionAdmin)
            {
                borderColor = aux.Singleton<SerializedDataHolder>.Instance.CSSameSessionColor;
            }
            if (State == StateEnum.HaveSentRequestToSwap)
            {
                borderColor = aux.Singleton<SerializedDataHolder>.Instance.CSSendRequestToSwap;
            }
            if (view != null)
            {
                view.SetBorderColor(borderColor);
            }
        }

        /// <summary>
        /// At most one button is shown: Free gives Invite, a swap request gives GiveControl, a join
        /// request gives the loading indicator, and another session's user or free admin gives
        /// Join. All other states show none.
        /// </summary>
        private void RefreshButtonState()
        {
            switch (State)
            {
                case StateEnum.Free:
                    buttonState = CollaborationUserElement5View.eButtonContentState.Invite;
                    break;

                case StateEnum.HaveSentRequestToSwap:
                    buttonState = CollaborationUserElement5View.eButtonContentState.GiveControl;
                    break;

                case StateEnum.IsRequestingToJoin:
                    buttonState = CollaborationUserElement5View.eButtonContentState.Loading;
                    break;

                case StateEnum.AnotherSessionUser:
                case StateEnum.AnotherSessionAdminFree:
                    buttonState = CollaborationUserElement5View.eButtonContentState.Join;
                    break;

                default:
                    buttonState = CollaborationUserElement5View.eButtonContentState.None;
                    break;
            }

            // Unity's overloaded truth test for objects, which is also false for a destroyed view.
            if (view)
            {
                view.SetButtonContentState(buttonState);
            }
        }

        private void RefreshCaption()
        {
            if (view == null) { return; }

            // With the flag set, the full name goes on line one and the status text on line two.
            // Otherwise first and last name take one line each.
            if (isConnectingOrRequesting)
            {
                view.SetCaption(FirstName + " " + LastName, secondLineCaption);
            }
            else
            {
                view.SetCaption(FirstName, LastName);
            }
        }

        /// <summary>
        /// Owners subscribe to the presenter rather than to the pooled view, which can be swapped
        /// out by Release and Create.
        /// </summary>
        private void InviteButtonClickHandler()
        {
            OnInviteButtonClicked?.Invoke();
        }

        private void JoinButtonClickHandler()
        {
            OnJoinButtonClicked?.Invoke();
        }

        private void GiveControlButtonClickHandler()
        {
            OnGiveControlButtonClicked?.Invoke();
        }

        public event Action OnInviteButtonClicked;
        public event Action OnGiveControlButtonClicked;
        public event Action OnJoinButtonClicked;

        public bool isFiltered { get; set; }
        /// <summary>
        /// Fixed row height used by the list layout through IDrawableCustomHeight.
        /// </summary>
        public float height { get => 48f; }
    }
}
