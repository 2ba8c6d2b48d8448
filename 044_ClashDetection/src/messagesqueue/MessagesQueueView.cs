/*
 * Displays the messages of the MessagesQueue singleton as a filterable list panel. Awake wires the
 * buttons, filters and the Escape hotkey once. Show builds a presenter for each current message
 * and subscribes to queue and language events. Close marks everything read, unsubscribes, releases
 * the list and hides the panel, so Show and Close must alternate. Text and severity filters set
 * each presenter's isFiltered flag, and the severity view keeps per-severity counts in step with
 * additions and removals. The visibility property drives the fade animation and lets outside code
 * track whether the panel is open.
 */
using Localization;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using aux;
using ui.common;
using ui6;
using UnityEngine;

namespace messagesqueue
{
    [RequireComponent(typeof(TransparencyAnimation))]
    [RequireComponent(typeof(Area))]
    public class MessagesQueueView : MonoBehaviour, input2.IToggleConsumer, input2.IConsumer
    {
        [SerializeField] private iGUI.iGUIElement container;
        [SerializeField] private Animatable transparencyAnimation;
        [Space]
        [SerializeField] private SeverityFiltersView severityFiltersView;
        [SerializeField] private SimpleFilterViewImpl filterView;
        [SerializeField] private Element clearAllBtn;
        [SerializeField] private Element closeBtn;
        [SerializeField] private Element closeElementBottom; // closeBtn does not receive click events somehow.
        [SerializeField] private Element blocker;
        [SerializeField] private CustomHeightListBuilderIGUI listBuilder;
        [SerializeField] private Element emptyListLabel;
        [Space]
        [SerializeField] private MessagePresenterPrefabs prefabs;

        public iGUI.iGUIElement GestureBlockerElement => blocker;

        /// <summary>
        /// Changes fade the panel through the transparency animation, and outside listeners such as
        /// MessagesQueueViewLogic follow it through VisibleProp.
        /// </summary>
        private EventedProperty<bool> visibleProp = new EventedProperty<bool>();
        public bool IsActive => visibleProp.Value;
        public IGetEventedProperty<bool> VisibleProp => visibleProp;

        /// <summary>
        /// Binds Escape to the close button; Consume and Fill both use this list.
        /// </summary>
        private List<input2.TriggerData> triggers;
        private List<IMessagePresenter> presenters;
        /// <summary>
        /// Built over presenters and indexed in step with it, so a presenters index also addresses
        /// the holder entry in Controller_OnMessageRemoved.
        /// </summary>
        private ElementsHolderCustom<IMessagePresenter> holder;

        private MessagesQueue controller;
       

        protected void Awake()
        {
            triggers = new List<input2.TriggerData>()
            {
                UIHelper.Generate(closeBtn, new input2.HotKeyConfig(KeyCode.Escape)),
            };

            presenters = new List<IMessagePresenter>();
            holder = new ElementsHolderCustom<IMessagePresenter>(presenters);
            controller = aux.LSingleton<MessagesQueue>.Instance;

            // Pools are set up here because Show and later message events create presenters from
            // these prefabs.
            prefabs.InitPools();
            
            severityFiltersView.OnFlagsChanged += RefreshFilter;
            filterView.OnFilterValueChanged += RefreshFilter;
            visibleProp.OnChanged += VisibleProp_OnChanged;

            blocker.clickCallback += () => { }; // To consume click if this element is overlapped by others.
            closeBtn.clickCallback += Close;
            closeElementBottom.clickCallback += Close;
            clearAllBtn.clickCallback += ClearBtn_clickCallback;

            iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);
        }
       
        public void Show()
        {
            // Presenters are only appended, so this relies on the previous Close having emptied
            // the list; messages for which no presenter is created are skipped.
            foreach (var viewPresenter in controller.GetMessagesForDisplay())
            {
                var presenter = viewPresenter.CreateQueueViewPresenter(prefabs);
                if (presenter != null)
                {
                    presenters.Add(presenter);
                } 
            }
            // Recounts severities and resets the severity flags to none, so each opening starts
            // without a severity filter; Close has already cleared the text filter.
            severityFiltersView.Refresh(presenters);
            RefreshEmptyLabel();
            
            // These subscriptions are removed only in Close; calling Show twice without Close
            // would attach each handler twice.
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
            controller.OnMessageAdded += Controller_OnMessageAdded;
            controller.OnMessageRemoved += Controller_OnMessageRemoved;
            controller.OnCloseViewRequired += Controller_OnCloseViewRequired;
            listBuilder.LinkList(holder);
            listBuilder.IsActive = true;
            visibleProp.Value = true;
        }

        /// <summary>
        /// Shows the label with one of two texts: one for an empty queue, and one when an active
        /// filter hides every presenter.
        /// </summary>
        private void RefreshEmptyLabel()
        {
            var isEmptyQueue = presenters.Count == 0;
            // At least one filter must be active. For example, with three presenters all flagged
            // as filtered, empty text and Severity.NONE, this is false and the label stays hidden,
            // so stale flags alone never show the "filtered out" text.
            var allElementsFilteredOut =
                (!string.IsNullOrEmpty(filterView.TextField.Value) || severityFiltersView.SeverityFlags != Severity.NONE) &&
                presenters.TrueForAll(x => x.isFiltered);
            
            emptyListLabel.enabled = isEmptyQueue || allElementsFilteredOut;
            if (isEmptyQueue)
            {
                emptyListLabel.Title = UserText.MessagesQueueEmpty;
            }
            else if (allElementsFilteredOut)
            {
                emptyListLabel.Title = UserText.MessagesQueueAllElementsFilteredOut;
            }
        }

        private void RefreshFilter()
        {
            // A null text becomes an empty pattern, so no text filter still yields a usable regex.
            Regex wildcardRegex = TypeHelperShared.WildcardToRegex(filterView.TextField.Value ?? string.Empty, RegexOptions.IgnoreCase);
            bool hasChanged = false;
            foreach (var presenter in presenters)
            {
                bool wasFiltered = presenter.isFiltered; 
                presenter.isFiltered = !presenter.MatchFilter(wildcardRegex, severityFiltersView.SeverityFlags);
                // Counts only real flips, so the label and the list are refreshed only when at
                // least one presenter changed visibility.
                hasChanged |= presenter.isFiltered != wasFiltered;
            }

            if (hasChanged)
            {
                RefreshEmptyLabel();
                listBuilder.SetDirty();
            }
        }

        private void VisibleProp_OnChanged(bool visible)
        {
            transparencyAnimation.Visible = visible;
        }

        /// <summary>
        /// A new presenter is counted and then checked against the current text and severity
        /// filters before it is appended, so it appears already filtered. The label and the list
        /// are refreshed even when no presenter was created.
        /// </summary>
        private void Controller_OnMessageAdded(IMessage message)
        {
            var presenter = message.CreateQueueViewPresenter(prefabs);
            if (presenter != null)
            {
                severityFiltersView.HandlePresenterAdded(presenter);
                presenter.isFiltered = !presenter.MatchFilter(TypeHelperShared.WildcardToRegex(filterView.TextField.Value ?? string.Empty, RegexOptions.IgnoreCase), severityFiltersView.SeverityFlags);
                presenters.Add(presenter);
            }
            RefreshEmptyLabel();
            listBuilder.SetDirty();
        }
        
        private void Controller_OnMessageRemoved(IMessage message)
        {
            // Messages are matched to presenters by Guid; an unknown Guid changes nothing but the
            // refreshes below.
            var presenterIndex = presenters.FindIndex(x => x.Guid == message.Guid);
            if (presenterIndex >= 0)
            {
                // The release and the counter update happen before RemoveAt, because after removal
                // this index points at the next presenter.
                holder.Get(presenterIndex).Release();
                severityFiltersView.HandlePresenterRemoved(presenters[presenterIndex]);
                presenters.RemoveAt(presenterIndex);
            }
            RefreshEmptyLabel();
            listBuilder.SetDirty();
        }

        private void Controller_OnCloseViewRequired()
        {
            Close();
        }

        /// <summary>
        /// Dismisses only presenters the current filters show; FindAll returns a separate list, so
        /// presenters may leave presenters during the loop without breaking the iteration.
        /// </summary>
        private void ClearBtn_clickCallback()
        {
            foreach (var presenter in presenters.FindAll(x => !x.isFiltered))
            {
                presenter.TriggerDismissCommand();
            }
        }

        /// <summary>
        /// Undoes Show: unsubscribing stops queue events from adding to the list, and the list
        /// builder is released before presenters is emptied.
        /// </summary>
        public void Close()
        {
            controller.MarkAllMessagesAsRead();
            controller.OnMessageAdded -= Controller_OnMessageAdded;
            controller.OnMessageRemoved -= Controller_OnMessageRemoved;
            controller.OnCloseViewRequired -= Controller_OnCloseViewRequired;
            LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshLocale;
            listBuilder.Release();
            listBuilder.IsActive = false;
            presenters.Clear();
            filterView.Clear();
            // Turning the property off starts the fade-out and notifies VisibleProp listeners.
            visibleProp.Value = false;
        }

        /// <summary>
        /// Re-localizes each presenter and the empty-list label, then redraws the list.
        /// </summary>
        private void RefreshLocale()
        {
            foreach (var presenter in presenters)
            {
                presenter.RefreshLocale();
            }
            
            RefreshEmptyLabel();
            listBuilder.SetDirty();
        }
        
        /// <summary>
        /// All input data is marked consumed even when no trigger matched, so nothing reaches
        /// consumers behind the open panel.
        /// </summary>
        public void Consume(input2.IReusableData inputData)
        {
            input2.Strategy.Consume(inputData, triggers);
            inputData.ConsumeAllData();
        }

        public void Fill(input2.Input2Log log)
        {
            log.Add("MessagesQueueView");
            UIHelperShared.Fill(log, triggers, true);
        }
    }
}
