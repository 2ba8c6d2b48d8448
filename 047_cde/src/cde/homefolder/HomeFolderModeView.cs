/*
 * Unity view for the home folder mode that turns a list of integration models into sorted,
 * selectable rows. It turns button clicks, row clicks, double clicks, Enter and browser
 * back/forward keys into events for an outside controller, and does no navigation itself. Start
 * builds the grouped list and only then registers it for hotkeys. Refresh may run before Start; in
 * that case presenters are only collected, and the list built in Start shows them. The presenters
 * list is the shared state: Refresh fills it, Clear empties it, selection searches it, and each
 * change goes to the grouped list through FullRefresh.
 */
using System;
using System.Collections.Generic;
using cde.multioperations;
using ui.groups_list;
using UnityEngine;
using UnityEngine.UI;
using com.evvirel.shared.Runtime;

namespace cde.homefolder
{
    public class HomeFolderModeView : MonoBehaviour, input2.IToggleConsumer, input2.IConsumer
    {
        [SerializeField] private Canvas canvas;

        [Header("Top Toolbar")] [SerializeField]
        private Button newIntegrationBtn;

        [SerializeField] private Button refreshBtn;
        [SerializeField] private Button backNavButton;
        [SerializeField] private Button forwardNavButton;

        [Header("Multi Op")] [SerializeField] private ZText applyMultiOpBtnLabel;
        [SerializeField] private Button applyMultiOpBtn;
        [SerializeField] private Button cancelMultiOpBtn;

        [Header("List")] [SerializeField] private GameObject tableHeaderContainer;
        [SerializeField] private GameObject noItemsContainer;
        [SerializeField] private ui6.CustomHeightListBuilder5 listBuilder;
        [SerializeField] private HomeFolderItem itemPrefab;
        [SerializeField] private DelimeterView5 delimeterPrefab;
        private List<HomeFolderItemPresenter> presenters = new List<HomeFolderItemPresenter>();
        /// <summary>
        /// Null until Start runs, so methods that may be called earlier check it first.
        /// </summary>
        private GroupsListGeneric<HomeFolderItemPresenter> itemsList;
        private input2.tools.ConsumersQueueAll consumersQueue = new input2.tools.ConsumersQueueAll("Home Folder Mode View", true);
        /// <summary>
        /// Routes browser back and forward keys to the same handlers as the navigation buttons.
        /// </summary>
        private input2.tools.BrowserKeysConsumer browserConsumer = new input2.tools.BrowserKeysConsumer();
        public event Action OnApplyCurrentMultiOpRequested;
        public event Action OnCancelCurrentMultiOpRequested;
        public event Action OnRefreshRequested;
        public event Action OnHistoryGoBackRequested;
        public event Action OnHistoryGoForwardRequested;
        public event Action OnNewIntegrationRequested;
        public event Action<IHomeFolderItemModel> OnEnterFolderRequested;
        public event Action<IHomeFolderItemModel> OnDetachIntegrationRequested;

        private void Start()
        {
            // InitList must run before InitHotkeys, which registers itemsList with the input
            // queue; in the other order a null list would be registered.
            InitList();
            InitHotkeys();
            refreshBtn.onClick.AddListener(HandleRefreshBtnClick);
            backNavButton.onClick.AddListener(HandleBackBtnClick);
            forwardNavButton.onClick.AddListener(HandleForwardBtnClick);
            newIntegrationBtn.onClick.AddListener(DispatchOnNewIntegrationClick);
            cancelMultiOpBtn.onClick.AddListener(CancelMultiOpBtn_OnClick);
            applyMultiOpBtn.onClick.AddListener(ApplyMultiOpBtn_OnClick);
        }

        private void InitList()
        {
            itemPrefab.CreatePool(1);
            delimeterPrefab.CreatePool(1);
            itemsList = new GroupsListGeneric<HomeFolderItemPresenter>(listBuilder, CreateDelimiter);
            itemsList.ToggleMultiOpertaions(false);
            // Starts in step with the canvas, since SetVisible may already have run before Start.
            itemsList.IsActive = canvas.enabled;
            // Shows any presenters that Refresh collected before the list existed.
            itemsList.FullRefresh(presenters);
            itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
            // A presenter already marked selected before the list existed is selected again
            // through the list, so the list's toggle state agrees with it.
            var selectedPresenter = presenters.Find(x => x.IsSelected);
            if (selectedPresenter != null)
            {
                SetSelection(selectedPresenter);
            }
        }

        private IDelimeterInGroup CreateDelimiter()
        {
            return new info.DelimeterPresenter(delimeterPrefab);
        }

        /// <summary>
        /// Выноситься в метод для того чтобы "кнопка обновить" смогла выполнить его повторно
        /// </summary>
        public void Refresh(List<IHomeFolderItemModel> homeFolders)
        {
            // Old presenters are dropped first so repeated refreshes do not stack rows; a null or
            // empty list leaves only the no-items placeholder visible.
            Clear();
            var listHasItems = homeFolders != null && homeFolders.Count > 0;
            tableHeaderContainer.SetActive(listHasItems);
            noItemsContainer.SetActive(!listHasItems);
            if (listHasItems)
            {
                foreach (var model in homeFolders)
                {
                    var presenter = new HomeFolderItemPresenter(model, itemPrefab);
                    // Each handler captures the model and presenter of its own pass, because
                    // foreach gives a fresh variable on each iteration.
                    presenter.OnDetachClick += () => HandleDetachIntegrationRequested(model);
                    presenter.OnDoubleClick += () => HandleEnterFolderRequested(model);
                    presenter.OnClick += () => HandlePresenterClick(presenter);
                    presenters.Add(presenter);
                }

                // Rows are ordered by integration title, then by Title using NameComparer.
                presenters.Sort(ComparePresenters);
                // в порядке внутри группы нужно для того чтобы работала групповая мультиоперация - она работает с этим полем
                var numberPadding = presenters.Count.ToString().Length;
                for (var i = 0; i < presenters.Count; i++)
                {
                    presenters[i].orderInGroup = i.ToString().PadLeft(numberPadding,
                        '0');
                }

                // Before Start the list is null, and the presenters wait for InitList.
                itemsList?.FullRefresh(presenters);
            }

        }

        public void RefreshMultiOperations(IMultiOperationDataProvider dataProvider)
        {
            // A null provider counts as no operation: only the new integration button shows, and
            // the label falls back to Done.
            var operationType = dataProvider?.CurrentOperationType ?? MultiOperationType.None;
            applyMultiOpBtnLabel.text = operationType == MultiOperationType.Attach ? aux.UserText.Attach : aux.UserText.Done;
            newIntegrationBtn.gameObject.SetActive(operationType == MultiOperationType.None);
            applyMultiOpBtn.gameObject.SetActive(operationType != MultiOperationType.None);
            cancelMultiOpBtn.gameObject.SetActive(operationType != MultiOperationType.None);
            // True when there is no provider or the current selection is empty; this value is
            // passed to SetPassive for the apply button.
            var hasSelection = dataProvider == null || dataProvider.CheckCurrentSelectionIsEmpty();
            UIHelperShared.SetPassive(applyMultiOpBtn, hasSelection);
        }

        public void TrySelectItemById(IHomeFolderItemId id)
        {
            if (id != null)
            {
                // Matching goes through the model's IsThis double dispatch; the first matching row
                // wins, and no match leaves the selection unchanged.
                var presenter = presenters.Find(x => x.data.IsThis(id));
                if (presenter != null)
                {
                    SetSelection(presenter);
                }
            }
        }

        public void SetNewIntegrationAvailability(bool hasRightsToAddAnyNewIntegration)
        {
            // The flag is negated because SetPassive takes the passive state rather than
            // availability.
            UIHelperShared.SetPassive(newIntegrationBtn, !hasRightsToAddAnyNewIntegration);
        }

        public void SetNavHistoryAvailability(bool canGoBack, bool canGoForward)
        {
            backNavButton.interactable = canGoBack;
            forwardNavButton.interactable = canGoForward;
        }

        public void SetVisible(bool value)
        {
            canvas.enabled = value;
            // Before Start only the canvas changes; InitList copies canvas.enabled into the list
            // later.
            if (itemsList != null)
            {
                itemsList.IsActive = value;
            }
        }

        public void Clear()
        {
            presenters.Clear();
            itemsList?.FullRefresh(presenters);
        }

        private void ApplyMultiOpBtn_OnClick()
        {
            OnApplyCurrentMultiOpRequested?.Invoke();
        }

        private void CancelMultiOpBtn_OnClick()
        {
            OnCancelCurrentMultiOpRequested?.Invoke();
        }

        private void HandleBackBtnClick()
        {
            OnHistoryGoBackRequested?.Invoke();
        }

        private void HandleForwardBtnClick()
        {
            OnHistoryGoForwardRequested?.Invoke();
        }

        private void HandleRefreshBtnClick()
        {
            OnRefreshRequested?.Invoke();
        }

        /// <summary>
        /// Сортировка элементов
        /// </summary>
        private int ComparePresenters(HomeFolderItemPresenter x, HomeFolderItemPresenter y)
        {
            // Uses string.CompareTo, which compares by the current culture; when the providers are
            // equal, the names decide the order.
            var providerCompare = x.data.IntegrationTitle.CompareTo(y.data.IntegrationTitle);
            if (providerCompare == 0) // значит таки одинаковые
            {
                return cde.util.NameComparer.Instance.Compare(x.data.Title, y.data.Title);
            }

            return providerCompare;
        }

        private void SetSelection(HomeFolderItemPresenter presenter)
        {
            // Without the list, selection is exclusive: every presenter is cleared and only the
            // given one is selected.
            if (itemsList == null)
            {
                foreach (var presenter2 in presenters)
                {
                    presenter2.Select(false);
                }

                presenter.Select(true);
            }
            else
            {
                // With the list, the list decides the selection; each returned entry carries a
                // toggle state, which is copied onto its presenter.
                var presentersInGroup = itemsList.Presenter_OnClick(presenter);
                foreach (var presenterInGroup in presentersInGroup)
                {
                    presenterInGroup.data.Select(presenterInGroup.IsToggled);
                }
            }
        }

        private void HandlePresenterClick(HomeFolderItemPresenter presenter)
        {
            SetSelection(presenter);
        }

        private void HandleItemsSelectedByEnter(List<ToggleDataStruct<HomeFolderItemPresenter>> items)
        {
            // Only the first of several selected rows is opened; a null or empty list does
            // nothing.
            if (items != null && items.Count > 0)
            {
                // items[0].data is the presenter, and its data is the row's model.
                HandleEnterFolderRequested(items[0].data.data);
            }
        }

        private void HandleEnterFolderRequested(IHomeFolderItemModel model)
        {
            OnEnterFolderRequested?.Invoke(model);
        }

        private void HandleDetachIntegrationRequested(IHomeFolderItemModel model)
        {
            OnDetachIntegrationRequested?.Invoke(model);
        }

        private void DispatchOnNewIntegrationClick()
        {
            OnNewIntegrationRequested?.Invoke();
        }

        /// <summary>
        /// Reports activity exactly as the canvas visibility.
        /// </summary>
        bool input2.IToggleConsumer.IsActive => canvas.enabled;


        #region Hotkeys

        private void InitHotkeys()
        {
            browserConsumer.HandleBack += HandleBackBtnClick;
            browserConsumer.HandleForward += HandleForwardBtnClick;
            consumersQueue.Register(itemsList);
        }

        void input2.IConsumer.Consume(input2.IReusableData inputData)
        {
            // The list queue receives input before the browser keys consumer, both for consuming
            // and for filling the log.
            consumersQueue.Consume(inputData);
            browserConsumer.Consume(inputData);
        }

        void input2.IConsumer.Fill(input2.Input2Log log)
        {
            consumersQueue.Fill(log);
            browserConsumer.Fill(log);
        }

        #endregion
    }
}
