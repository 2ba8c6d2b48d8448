/*
 * Drives a dropdown context menu whose rows come from a SplitContextMenuModel. Init must run once
 * first, because it creates the grouped list that the Expanded setter and Open rely on, and it
 * registers the Escape hotkey. Open stores the model and the button that opened the menu, builds
 * one presenter per model element, sizes the menu to its visible rows, shows it and positions it
 * against the button. Close hides the menu and drops the model. A click or Enter calls the
 * element's HandleClick, after which every row is redrawn from the model; input reaches the list
 * before the hotkeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;
using aux;
using JetBrains.Annotations;
using ui6;
using ui.groups_list;
using input2;
using ui;

namespace Split
{
    public class SplitContextMenu : ui6.Dropdown, IDropdownWithRectBlocker, IInteractableConsumer
    {
        public event Action OnInteracted;
        
        [SerializeField]
        private RectTransform rt;
        
        [SerializeField]
        private Canvas canvas;
            
        [SerializeField]
        private ui6.CustomHeightListBuilder5 listBuilder;
        
        [SerializeField]
        private SplitDelimiterView delimiterPrefab;
        
        [SerializeField]
        private SplitContextMenuItemView itemPrefab;
        
        [SerializeField]
        private float delimiterHeight = 11;

        RectTransform IDropdownWithRectBlocker.BlockerRt => rt;
        
        bool IDropdownWithRectBlocker.IsVisible => Expanded;

        private RectTransform openButtonRt;
        private SplitContextMenuModel model;
        private GroupsListGeneric<ElementPresenter> itemsList;
        private readonly List<ElementPresenter> presenters = new List<ElementPresenter>();

        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                // Captured before the base value is assigned, so it tells whether this set
                // actually changes the state.
                bool needToRefresh = Expanded != value;
                base.Expanded = value;
                // Canvas visibility and list activity always follow the new state.
                canvas.enabled = Expanded;
                itemsList.IsActive = Expanded;
                

                // Only a real change to open refreshes the canvas, registers the open button's
                // rect and raises OnInteracted.
                if (needToRefresh && Expanded)
                {
                    HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);

                    if (openButtonRt != null)
                    {
                        AddClickRect(openButtonRt);
                    }
                    
                    OnInteracted?.Invoke();
                }
                else
                {
                    // Reached when closing and also on any assignment that leaves the state
                    // unchanged; in both cases the button rect is removed.
                    if (openButtonRt != null)
                    {
                        RemoveClickRect(openButtonRt);
                    }
                }
            }
        }

        public void Init()
        {
            EnsureVRCompatibility();
            BuildItemsList();
            InitHotkeys();
        }

        public void Open(SplitContextMenuModel model, RectTransform openButtonRt)
        {
            // openButtonRt is set before Expanded so the setter can register its rect. Presenters
            // are rebuilt before RefreshHeight because the height is summed from the list's
            // wrappers.
            this.openButtonRt = openButtonRt;
            this.model = model;
            RebuildPresenters();
            RefreshHeight();
            Expanded = true;
            DropdownOpener.UpdatePositionBySquareButton(rt, openButtonRt);
        }

        public void Close()
        {
            // Expanded is cleared before openButtonRt is set to null, so the setter can still
            // remove the button's rect.
            Expanded = false;
            presenters.Clear();
            model = null;
            openButtonRt = null;
        }

        private void RebuildPresenters()
        {
            // Presenters are recreated on each open, so the rows match the model's current
            // Elements.
            presenters.Clear();

            foreach (var element in model.Elements)
            {
                AddPresenterFor(element);
            }
            
            itemsList.FullRefresh(presenters);
        }

        private void RefreshHeight()
        {
            // Height is the two paddings plus each unfiltered wrapper's height. For example,
            // paddings of 4 and 4 with two unfiltered wrappers of 24 give 56.
            float newHeight = listBuilder.PaddingTop + listBuilder.PaddingBottom;
            foreach (var wrapper in itemsList.Wrappers)
            {
                if(wrapper.isFiltered) continue;
                newHeight += wrapper.height;
            }

            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newHeight);
        }

        private void AddPresenterFor(SplitContextMenuModel.IElement element)
        {
            // Rows use HelperV5.UIElementHeight, the same height the item view reports. Each
            // handler captures its own presenter, so it knows which row fired.
            var presenter = new ElementPresenter(itemPrefab, element, element.OrderInGroup, HelperV5.UIElementHeight);
            presenter.OnClick += () => HandleItemClicked(presenter);
            presenter.OnBeginHover += () => HandleItemBeginHover(presenter);
            presenter.OnEndHover += () => HandleItemEndHover(presenter);
            presenters.Add(presenter);
        }

        private void HandleItemClicked(ElementPresenter presenter)
        {
            // Every row is refreshed, not just this one, because one click can change others, such
            // as the mutually exclusive Pyre2d options. The refresh runs before Close clears the
            // presenters.
            presenter.data.HandleClick();
            RefreshVisualStateFromModel();
            if (presenter.data.IsCloseDropdownOnClick)
            {
                Close();
            }
        }
        
        private void HandleItemsSelectedByEnter(List<ToggleDataStruct<ElementPresenter>> toggleData)
        {
            // Only the first entry of the Enter selection is acted on, and it stays passively
            // selected afterwards.
            var firstItem = toggleData.FirstOrDefault().data;
            HandleItemClicked(firstItem);
            itemsList.SelectSpecificPresenterPassive(firstItem);
        }

        private void HandleItemBeginHover(ElementPresenter presenter)
        {
            // Hover drives the list's passive selection, which ElementPresenter passes to the view
            // as IsSelected.
            itemsList.SelectSpecificPresenterPassive(presenter);
        }
        
        private void HandleItemEndHover(ElementPresenter presenter)
        {
            itemsList.DeselectSpecificPresenterPassive(presenter);
        }

        private void RefreshVisualStateFromModel()
        {
            foreach (var presenter in presenters)
            {
                presenter.RefreshVisualStateFromModel();
            }
        }

        private void EnsureVRCompatibility()
        {
            // Raycasters are swapped and the sorting layer is adjusted only in VR.
            if (VRManagerShared.Active)
            {
                aux.SingletonShared<IPlatformSpecific>.Instance.ChangeCanvasRaycastersToVr(canvas);
                VRManagerShared.FixSortingLayer(canvas);
            }
        }

        private void BuildItemsList()
        {
            // Delimiters are disabled, and one group is registered for each id in
            // SplitContextMenuModel.PossibleGroupIds so each element's GroupId has a matching
            // group. Multi-item operations are turned off.
            itemsList = new GroupsListGeneric<ElementPresenter>(listBuilder, GetDelimiter, canShowDelimeter: false);
            itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
            
            if (SplitContextMenuModel.PossibleGroupIds != null)
            {
                foreach (var groupId in SplitContextMenuModel.PossibleGroupIds)
                    itemsList.SetGroup(groupId, new Group(groupId));
            }
            
            itemsList.ToggleMultiOpertaions(false);
            itemsList.ReOrder();
        }

        private IDelimeterInGroup GetDelimiter()
        {
            // Creates a new delimiter on each call, sized by the serialized delimiterHeight.
            return new DelimiterPresenter(delimiterPrefab, delimiterHeight);
        }

        public bool IsActive => Expanded;
        /// <summary>
        /// Exposes the list as an IConsumer so Consume and Fill can forward input to it.
        /// </summary>
        [UsedImplicitly] private IConsumer itemsListConsumer => itemsList;
        
        //Input

        private IList<TriggerData> triggers;

        private void InitHotkeys()
        {
            // Escape closes the menu; it is the only hotkey.
            triggers = new List<TriggerData>
            {
                new TriggerData ("Collapse Escape", Close, KeyCode.Escape)
            };
        }
        
        public void Consume(IReusableData inputData)
        {
            // The list receives input before the Escape trigger.
            itemsListConsumer.Consume(inputData);
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            itemsListConsumer.Fill(log);
            UIHelperShared.Fill(log, triggers);
        }


        private class ElementPresenter : ListItemPresenter6<SplitContextMenuItemView, SplitContextMenuModel.IElement>
        {
            public ElementPresenter(SplitContextMenuItemView prefab, SplitContextMenuModel.IElement data, string orderInGroup, float height) : base(prefab, data, orderInGroup, height)
            {
                // Copying the element's GroupId places the row in its model group.
                this.groupId = data.GroupId;
            }

            public void RefreshVisualStateFromModel()
            {
                RefreshView();
            }

            protected override void RefreshView()
            {
                // Skipped while no view is bound. The checked state and the checkbox flag are read
                // from the model element on each call.
                if (IsViewExist)
                {
                    View.Refresh(Caption, data.IsChecked, IsSelected, data.DisplayWithCheckbox);
                }
            }

            protected override string GetCaption()
            {
                return data.Caption;
            }
        }

        private class DelimiterPresenter : Presenter<SplitDelimiterView>, IDelimeterInGroup
        {
            public float height { get; }
            /// <summary>
            /// Delimiters carry no order, and all the overrides below are empty, so only height
            /// affects layout.
            /// </summary>
            public string orderInGroup => string.Empty;

            public DelimiterPresenter(SplitDelimiterView prefab, float height) : base(prefab)
            {
                this.height = height;
            }
            protected override void RefreshView()
            {
            }

            protected override void SubscribeForView()
            {
            }

            protected override void UnsubscribeFromView()
            {
            }

            public void Refresh(Group group)
            {
            }
        }
    }
}
