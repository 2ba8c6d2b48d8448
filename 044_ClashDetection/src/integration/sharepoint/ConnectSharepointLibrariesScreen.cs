/*
 * Shows a Unity screen that loads the SharePoint libraries of one host, lets the user tick some,
 * and then either attaches the project to them (connect mode) or brings the project's shortcuts in
 * line with the ticked set (edit mode). ShowConnect or ShowEdit set hostName and applyAction and
 * then call EnterInternal, which makes the screen visible, creates a fresh cancellation source and
 * starts the library request. A three-way state (Common, Loading, Error) drives the panels and the
 * buttons, and the isLoading flag derived from it blocks overlapping refreshes. On success the
 * apply action unwinds the SharePoint screen states and raises OnComplete. On failure it shows a
 * modal with a retry option.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using amazon.lib;
using amazon.lib.CDE;
using static amazon.lib.CDE.SharePoint;
using application.logic;
using @async;
using aux;
using ClashDetection;
using input2;
using loader;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using vim;
using static vim.ProjectExternalLinks;

namespace integration.sharepoint
{
    public class ConnectSharepointLibrariesScreen : MonoBehaviour, ISharepointScreen, IConnectSharepointLibrariesScreen, IToggleConsumer, IConsumer
    {
        [SerializeField] private Canvas canvas;

        [Header("Header")]
        [SerializeField] private ZText titleLabel;
        [SerializeField] private ZText siteNameLabel;
        [SerializeField] private Button refreshBtn;

        [SerializeField] private Button cancelBtn;
        [SerializeField] private Button applyBtn;
        [SerializeField] private ZText applyBtnText;

        [Header("List")]
        [SerializeField] private SimpleFilterViewImpl6 searchView;
        [SerializeField] private CustomListView listView;
        [SerializeField] private SharepointLibraryDropdownItem itemPrefab;
        [SerializeField] private SceneScreen5Delimiter delimiterPrefab;

        [Header("Other")]
        [SerializeField] private GameObject loadingHolder;
        [SerializeField] private ui5.RawImageAnimation loadingAnimation;
        [SerializeField] private ZText loadingLabel;
        [SerializeField] private GameObject errorHolder;
        [SerializeField] private ZText errorLabel;
        [SerializeField] private Button retryBtn;
        [SerializeField] private ZText retryBtnText;

        /// <summary>
        /// Drives canvas.enabled through the handler set in Awake, and IToggleConsumer.IsActive
        /// reads it.
        /// </summary>
        private readonly EventedProperty<bool> isVisible = new EventedProperty<bool>();
        /// <summary>
        /// Shared by ChangeSelection, LoadSelection, the list presenter and the apply button; the
        /// apply button hands this same set object to applyAction, not a copy.
        /// </summary>
        private readonly HashSet<SPLibrary> selection = new HashSet<SPLibrary>();
        private CustomListPresenter<SharepointLibraryDropdownItem, SPLibrary, ItemPresenter> listPresenter;

        private System.Action retryBtnAction;
        private System.Action<ICollection<SPLibrary>> applyAction;
        /// <summary>
        /// Replaced on every entry. A refresh keeps its own reference, so it can tell whether an
        /// Exit, or an Exit and re-entry, happened while it awaited.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private List<TriggerData> triggers;
        private string hostName;
        /// <summary>
        /// Mirrors the Loading state: SetState writes it, and EnterInternal also forces it false.
        /// </summary>
        private bool isLoading;
        public event Action OnComplete;
        public IGetEventedProperty<bool> IsVisible => isVisible;
        bool IToggleConsumer.IsActive => isVisible.Value;

        private void Awake()
        {
            listPresenter = new CustomListPresenter<SharepointLibraryDropdownItem, SPLibrary, ItemPresenter>(true, ItemPresenter.Create, ItemPresenter.IsMatchRegex, itemPrefab, delimiterPrefab);
            listPresenter.SetView(listView);
            refreshBtn.onClick.AddListener(TryRefreshFolders);
            retryBtn.onClick.AddListener(() => retryBtnAction?.Invoke());
            cancelBtn.onClick.AddListener(CloseOnCancel);
            applyBtn.onClick.AddListener(() => applyAction?.Invoke(selection));
            isVisible.SetHandlerAndCall(value => canvas.enabled = value);
            // Each change to the filter text runs the search again over the loaded items.
            searchView.OnFilterValueChanged += () => listPresenter.ProcessSearch(searchView.Value, false);
            // The presenter only asks for selection changes; ChangeSelection updates the set and
            // then pushes it back to the presenter.
            listPresenter.OnChangeSelectItemsRequested += ChangeSelection;
            Input2.Instance.RegisterMainLogic(this);
            // F5 triggers refresh and Escape triggers cancel; IConsumer.Consume evaluates these
            // bindings.
            triggers = new List<TriggerData>
            {
                refreshBtn.Generate(KeyCode.F5.PureHotKeyConfig()),
                cancelBtn.Generate(KeyCode.Escape.PureHotKeyConfig()),
            };

            // Starts in Common so the loading and error panels are hidden before the first entry.
            ShowCommonState();
        }

        public void ShowConnect(string hostName)
        {
            titleLabel.text = UserText.SelectSharepointLibrariesToConnect;
            applyBtnText.text = UserText.ConnectToSharepoint;
            this.hostName = hostName;
            applyAction = ConnectProject;
            // Takes the site title from the stored login whose HostName equals the requested host.
            siteNameLabel.text = amazon.lib.CDE.SharePoint.Instance.UserLogins.FirstOrDefault(x => x.HostName == hostName).ResourceTitle;
            EnterInternal();
        }

        public void ShowEdit()
        {
            titleLabel.text = UserText.SelectSharepointLibrariesToConnect;
            applyBtnText.text = UserText.Apply;
            // On failure the error panel is shown with no retry button, and EnterInternal is not
            // reached, so no library request is made.
            var site = SPSite.FromProject(LoadedProject.Instance, out var result);
            if (!result.IsOk)
            {
                ShowLocalError(result.info);
                return;
            }

            // In edit mode the host comes from SharepointHelper, and the project site gives only
            // the title.
            hostName = SharepointHelper.SharepointHostName;
            applyAction = ApplyEdit;
            siteNameLabel.text = site.Title;
            EnterInternal();
        }

        /// <summary>
        /// Re-enters with whatever hostName and applyAction the last ShowConnect or ShowEdit left
        /// in place.
        /// </summary>
        void ISharepointScreen.Enter()
        {
            EnterInternal();
        }

        private void EnterInternal()
        {
            // isLoading is cleared so the refresh below starts even if an earlier request was
            // still in Loading when the screen was left.
            isVisible.Value = true;
            FeaturesController.Instance.CurrentState = ScreensEnum.CONNECT_SHAREPOINT_LIBRARIES_SCREEN;
            cancellationTokenSource = new CancellationTokenSource();
            isLoading = false;
            TryRefreshFolders();
        }

        void ISharepointScreen.Exit()
        {
            isVisible.Value = false;
            // The token is not passed to the request. Cancelling only makes TryRefreshFolders drop
            // the reply when it arrives.
            cancellationTokenSource?.Cancel();
        }

        private async void TryRefreshFolders()
        {
            // Ignores refresh clicks and F5 presses while a request runs. ShowLoading below sets
            // the flag before the first await.
            if (isLoading)
                return;
            // Clearing first empties the selection, so the apply button stays disabled until the
            // new reply arrives.
            ClearFolders();
            ShowLoading(UserText.LoadingLibraries);
            var requestTokenSource = cancellationTokenSource;
            var (result, answer) = await SharepointHelper.RequestLibrariesAsync(hostName);
            // Exit may have happened during the await. In that case the reply is discarded and the
            // screen is only reset to the common state, unless it has been entered again since.
            if (requestTokenSource.IsCancellationRequested)
            {
                if (requestTokenSource == cancellationTokenSource)
                    ShowCommonState();
                return;
            }

            // A missing login gets a "log in" action in place of retry; after a successful login
            // the refresh runs again.
            if (loader.Helper.IsNoLoginResult(result.res))
            {
                ShowLocalError(SharepointHelper.NotLoggedInText ?? "", TryToLogin, UserText.LogIn);
                return;
            }

            if (!result.IsOk)
            {
                // The retry button reruns this same refresh.
                ShowLocalError(UserText.LoadingLibrariesFailed + "\n" + result.info, TryRefreshFolders);
                return;
            }

            // The selection is filled before RefreshItems, so rows are created already ticked for
            // libraries that have shortcuts.
            LoadSelection(answer.Libraries);
            listPresenter.RefreshItems(answer.Libraries, selection);
            RefreshApplyButtonAvailability();
            ShowCommonState();
        }

        /// <summary>
        /// The selection is a HashSet, so adding a library twice or removing one that is absent
        /// changes nothing.
        /// </summary>
        private void ChangeSelection(IEnumerable<SPLibrary> items, bool state)
        {
            foreach (SPLibrary item in items)
            {
                if (state)
                    selection.Add(item);
                else
                    selection.Remove(item);
            }

            listPresenter.RefreshSelection(selection, false);
            RefreshApplyButtonAvailability();
        }

        /// <summary>
        /// A library is pre-selected only when its RootFolder matches one of the project's existing
        /// shortcuts.
        /// </summary>
        private void LoadSelection(IReadOnlyList<SPLibrary> libraries)
        {
            selection.Clear();
            var shortcuts = SharepointHelper.GetShortcuts();
            foreach (SPLibrary library in libraries)
            {
                if (!SharepointHelper.TryGetShortcut(shortcuts, library.RootFolder, out _))
                    continue;
                selection.Add(library);
            }
        }

        private void ClearFolders()
        {
            selection.Clear();
            listPresenter.Clear();
            RefreshApplyButtonAvailability();
        }

        private void RefreshApplyButtonAvailability()
        {
            // Loading forces the button off directly, so this check decides it only in the Common
            // and Error states.
            applyBtn.interactable = selection.Count > 0 && applyAction != null;
        }

        /// <summary>
        /// The retry button is shown only when an action is given, and its label falls back to the
        /// standard Retry text.
        /// </summary>
        private void ShowLocalError(string errorText, Action retryBtnAction = null, string text = null)
        {
            this.retryBtnAction = retryBtnAction;
            retryBtnText.text = text ?? UserText.Retry;
            retryBtn.gameObject.SetActive(this.retryBtnAction != null);
            errorLabel.text = errorText;
            SetState(ScreenState.Error);
        }

        /// <summary>
        /// Cancel closes the modal and does nothing else, so the screen stays in Common with the
        /// selection kept.
        /// </summary>
        private void ShowModalError(string text, Action retryAction)
        {
            ShowCommonState();
            Trace.Instance.Message(text, new InterruptionViewParams
            {
                iconType = IconTypeEnum.Error,
                DecisionTitle1 = UserText.Retry,
                DecisionReaction1 = retryAction,
                DecisionHotkey1 = KeyCode.Return,
                DecisionTitle2 = UserText.Cancel,
                DecisionReaction2 = () => {},
                DecisionHotkey2 = KeyCode.Escape,
            });
        }

        private void ShowLoading(string text)
        {
            loadingLabel.text = text;
            SetState(ScreenState.Loading);
        }

        private void ShowCommonState()
        {
            SetState(ScreenState.Common);
        }

        private void SetState(in ScreenState mode)
        {
            // This is the only place isLoading follows the visual state, so every switch into or
            // out of Loading must go through here.
            isLoading = mode == ScreenState.Loading;
            switch (mode)
            {
                case ScreenState.Common:
                    errorHolder.SetActive(false);
                    loadingHolder.SetActive(false);
                    loadingAnimation.Stop();
                    RefreshApplyButtonAvailability();
                    cancelBtn.interactable = true;
                    refreshBtn.interactable = true;
                    retryBtnAction = null;
                    break;
                case ScreenState.Loading:
                    errorHolder.SetActive(false);
                    loadingHolder.SetActive(true);
                    loadingAnimation.Play();
                    applyBtn.interactable = false;
                    cancelBtn.interactable = false;
                    refreshBtn.interactable = false;
                    retryBtnAction = null;
                    break;
                // Unlike the other two states, Error keeps retryBtnAction, because ShowLocalError
                // sets it just before calling here.
                case ScreenState.Error:
                    errorHolder.SetActive(true);
                    loadingHolder.SetActive(false);
                    loadingAnimation.Stop();
                    RefreshApplyButtonAvailability();
                    cancelBtn.interactable = true;
                    refreshBtn.interactable = true;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        private void TryToLogin()
        {
            // Only a successful login triggers a new refresh; otherwise the error panel stays as
            // it was.
            IntegrationLoginWindow.Instance.LoginToSharepointWithCustomUrl(hostName, success =>
            {
                if (success)
                {
                    TryRefreshFolders();
                }
            }, false);
        }

        /// <summary>
        /// Reverts one state, and only if this screen is current. OnComplete is not raised on
        /// cancel.
        /// </summary>
        private void CloseOnCancel()
        {
            var featuresController = FeaturesController.Instance;
            if (featuresController.CurrentState == ScreensEnum.CONNECT_SHAREPOINT_LIBRARIES_SCREEN)
            {
                featuresController.RevertState();
            }

            Cleanup();
        }

        private void CloseOnComplete()
        {
            var featuresController = FeaturesController.Instance;
            // Pops every consecutive SharePoint flow state, for example the URL-entry screen
            // followed by this screen takes two reverts. The user then lands on whatever came
            // before the flow.
            while (IsSharepointScreen(featuresController.CurrentState))
            {
                featuresController.RevertState();
            }
            // Subscribers run before Cleanup, while hostName and the selection are still set.
            OnComplete?.Invoke();
            Cleanup();
        }

        private async void ConnectProject(ICollection<SPLibrary> collection)
        {
            ShowLoading(UserText.ConnectingProject);
            var result = await SharepointHelper.RequestAttachProjectAsync(hostName, collection);
            if (result.IsOk)
            {
                CloseOnComplete();
                return;
            }

            ShowCommonState();
            // The retry reuses the same collection object that was passed in.
            ShowModalError(UserText.ConnectingProjectToSharepointFailed + "\n" + result.info, () => ConnectProject(collection));
        }

        /// <summary>
        /// Works out the changes against the current shortcuts. For example, with shortcuts {A, B}
        /// and selection {B, C}: B is matched and removed from the list, C goes to toAdd, and A is
        /// left in the list to be removed.
        /// </summary>
        private async void ApplyEdit(ICollection<SPLibrary> collection)
        {
            ShowLoading(UserText.ApplyingChanges);
            var toAdd = new HashSet<SPLibrary>();
            var shortcuts = SharepointHelper.GetShortcuts();
            foreach (SPLibrary library in collection)
            {
                if (SharepointHelper.TryGetShortcut(shortcuts, library.RootFolder, out Shortcut item))
                {
                    shortcuts.Remove(item);
                    continue;
                }

                toAdd.Add(library);
            }

            // Additions run before removals, and removals start only after the additions succeed.
            // An add failure retries the whole method, which reads the shortcuts again.
            if (toAdd.Count > 0)
            {
                var result = await SharepointHelper.RequestAddShortcutCurrentProjectAsync(toAdd);
                if (!result.IsOk)
                {
                    ShowModalError(UserText.ConnectingProjectToSharepointFailed + "\n" + result.info, () => ApplyEdit(collection));
                    return;
                }
            }

            // What is left in shortcuts are the entries whose libraries were not selected.
            RemoveShortcuts(shortcuts);
        }

        private async void RemoveShortcuts(ICollection<Shortcut> toRemove)
        {
            // With nothing to remove, the screen completes at once. A failed removal retries only
            // the removal, not the additions.
            if (toRemove.Count > 0)
            {
                ShowLoading(UserText.ApplyingChanges);
                var result = await SharepointHelper.RequestRemoveShortcutCurrentProject(toRemove);
                if (!result.IsOk)
                {
                    ShowModalError(UserText.ConnectingProjectToSharepointFailed + "\n" + result.info, () => RemoveShortcuts(toRemove));
                    return;
                }
            }

            CloseOnComplete();
        }

        /// <summary>
        /// After this, hostName and applyAction are null, so ShowConnect or ShowEdit must run again
        /// before the screen is usable.
        /// </summary>
        private void Cleanup()
        {
            listPresenter.Clear();
            selection.Clear();
            ShowCommonState();
            retryBtnAction = null;
            applyAction = null;
            hostName = null;
        }

        /// <summary>
        /// These three states count as the SharePoint flow that CloseOnComplete unwinds.
        /// </summary>
        private static bool IsSharepointScreen(ScreensEnum screen)
        {
            return screen == ScreensEnum.CONNECT_SHAREPOINT_LIBRARIES_SCREEN
                || screen == ScreensEnum.ENTER_SHAREPOINT_URL_LOGIN
                || screen == ScreensEnum.ENTER_SHAREPOINT_URL_CONNECT;
        }

        void IConsumer.Consume(IReusableData inputData)
        {
            // The list gets the input first, then the F5 and Escape triggers.
            listPresenter.Consume(inputData);
            Strategy.Consume(inputData, triggers);
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add("ConnectSharepointLibrariesScreen");
            listPresenter.Fill(log);
            UIHelperShared.Fill(log, triggers, true);
        }

        /// <summary>
        /// Each row's caption, and the text that search matches, is the library Title.
        /// </summary>
        private class ItemPresenter : ListItemPresenter6<SharepointLibraryDropdownItem, SPLibrary>
        {
            private ItemPresenter(SharepointLibraryDropdownItem prefab, SPLibrary data) : base(prefab, data, data.Title, 49)
            {
            }

            protected override void RefreshView()
            {
                if (IsViewExist)
                {
                    // The presenter's height is applied to the view before the caption and toggle
                    // are refreshed.
                    View.overrideHeight = height;
                    View.Refresh(Caption, IsToggled);
                }
            }

            protected override string GetCaption()
            {
                return data.Title;
            }

            public static ItemPresenter Create(SPLibrary data, SharepointLibraryDropdownItem prefab)
            {
                return new ItemPresenter(prefab, data);
            }

            public static bool IsMatchRegex(ItemPresenter presenter, Regex regex)
            {
                return regex.IsMatch(presenter.data.Title);
            }
        }

        private enum ScreenState
        {
            Common, Loading, Error
        }
    }
}
