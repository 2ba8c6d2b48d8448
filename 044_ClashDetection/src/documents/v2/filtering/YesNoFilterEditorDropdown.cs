/*
 * A dropdown with two fixed checkbox rows, yes and no, that edit a YesNoFilterModel in place. Open
 * takes a Connection carrying the model, the rect that opened it and a close callback. It places
 * the dropdown near that rect, copies the model's two flags into the rows and expands. Each toggle
 * writes directly to the model, and the owner hears of it only when the connection closes, on
 * collapse or when another connection replaces it. Up/down arrows and mouse hover move one shared
 * highlight, Enter flips the highlighted row and Escape collapses the dropdown.
 */
using System;
using System.Collections.Generic;
using aux;
using documents.v2.infoPanel.multiEditTags;
using input2;
using ui.groups_list;
using ui6;
using UnityEngine;

namespace documents.v2.filtering
{
    public class YesNoFilterEditorDropdown : DropdownWithCanvas, IFilterEditorView, IToggleConsumer
    {
        [SerializeField]
        private ElementView yesElementView;

        [SerializeField]
        private ElementView noElementView;

        private Presenter yesPresenter;
        private Presenter noPresenter;
        private Connection currentConnection;
        private List<TriggerData> hotkeys;
        private UpDownArrowsConsumer arrowsConsumer;
        /// <summary>
        /// The row highlighted by hover or arrow keys, or null when none is.
        /// </summary>
        private Presenter passiveSelectedItem;

        /// <summary>
        /// Collapsing releases the connection, which runs its close callback and removes its click
        /// rect.
        /// </summary>
        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                base.Expanded = value;

                if (value)
                {
                    TryToStopFoldRoutine();
                }
                else
                {
                    SetConnection(null);
                }
            }
        }

        public bool IsActive => Expanded;

        protected override void Awake()
        {
            base.Awake();
            yesPresenter = BuildPresenter(yesElementView, YesCheckboxCheckChangedHandler);
            noPresenter = BuildPresenter(noElementView, NoCheckboxCheckChangedHandler);

            InitHotkeys();
        }

        /// <summary>
        /// The connection must not be null, because its OpenedBy and Model are read. RefreshView
        /// runs after the new connection is stored, so the toggle events it raises write the
        /// model's own values back to that model and not to the previous one.
        /// </summary>
        public void Open(Connection connection)
        {
            ClearPassiveSelection();
            SetConnection(connection);
            DropdownOpener.UpdatePositionByRectButtonPreferTop(transform as RectTransform, connection.OpenedBy);
            RefreshView();
            Expanded = true;
        }

        /// <summary>
        /// Collapsing clears the connection, so this is true only while a connection opened from
        /// this rect is held.
        /// </summary>
        public bool IsExpandedBy(RectTransform openArea)
        {
            return currentConnection?.OpenedBy == openArea;
        }

        private void RefreshView()
        {
            yesPresenter.SetIsToggled(currentConnection.Model.Yes);
            noPresenter.SetIsToggled(currentConnection.Model.No);
        }

        private void YesCheckboxCheckChangedHandler(bool state)
        {
            // silent: true writes the model without raising its own change event; the owner
            // learns of edits through the close listener.
            currentConnection?.Model?.SetYes(state, silent: true);
        }

        private void NoCheckboxCheckChangedHandler(bool state)
        {
            currentConnection?.Model?.SetNo(state, silent: true);
        }

        /// <summary>
        /// Closes the old connection and removes its click rect before the new one is stored and
        /// its rect is added.
        /// </summary>
        private void SetConnection(Connection connection)
        {
            if (currentConnection != null)
            {
                currentConnection.Close();

                if (currentConnection.OpenedBy != null)
                {
                    RemoveClickRect(currentConnection.OpenedBy);
                }
            }

            currentConnection = connection;

            if (currentConnection != null && currentConnection.OpenedBy != null)
            {
                AddClickRect(currentConnection.OpenedBy);
            }
        }

        private void TryToStopFoldRoutine()
        {
            if (foldCoroutine != null)
            {
                StopCoroutine(foldCoroutine);
                foldCoroutine = null;
            }
        }

        private void ClearPassiveSelection()
        {
            SetPassiveSelectedPresenter(null);
        }

        private Presenter BuildPresenter(ElementView view, Action<bool> isToggleChangedHandler)
        {
            var result = new Presenter(view);

            result.OnClicked += () => result.SetIsToggled(!result.IsToggled);
            result.OnHoverStart += () => SetPassiveSelectedPresenter(result);

            result.OnHoverEnd += () =>
            {
                if (passiveSelectedItem == result)
                {
                    SetPassiveSelectedPresenter(null);
                }
            };
            
            // Toggle changes, from a click, Enter or RefreshView, go to the row's handler, which
            // writes them to the model.
            result.OnIsToggleChanged += value => isToggleChangedHandler?.Invoke(result.IsToggled);

            return result;
        }

        private void InitHotkeys()
        {
            hotkeys = new List<TriggerData>()
            {
                new TriggerData("Enter", EnterKeyHandler, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
                new TriggerData("Escape", EscapeKeyHandler, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)),
            };

            arrowsConsumer = new UpDownArrowsConsumer();
            arrowsConsumer.HandleArrow += VerticalArrowsHandler;
        }

        /// <summary>
        /// Arrows are handled first, then the Enter and Escape hotkeys. All input is then marked
        /// consumed.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            arrowsConsumer.Consume(inputData);
            Strategy.Consume(inputData, hotkeys);
            inputData.ConsumeAllData();
        }

        public void Fill(Input2Log log)
        {
            log.Add("YesNotFilter editor");
            arrowsConsumer.Fill(log);
            UIHelperShared.Fill(log, hotkeys, true);
        }

        private void EnterKeyHandler()
        {
            if (passiveSelectedItem == null) return;
            passiveSelectedItem.SetIsToggled(!passiveSelectedItem.IsToggled);
        }

        private void EscapeKeyHandler()
        {
            Expanded = false;
        }

        private void VerticalArrowsHandler(bool down, IReusableData inputData)
        {
            if (down) SelectNext();
            else SelectPrev();
            
        }

        /// <summary>
        /// With only two rows, Down from no highlight goes to yes and from any highlight goes to
        /// no. For example: none, then yes, then no, then no again.
        /// </summary>
        private void SelectNext()
        {
            if (passiveSelectedItem == null)
            {
                SetPassiveSelectedPresenter(yesPresenter);
            }
            else
            {
                SetPassiveSelectedPresenter(noPresenter);
            }
        }

        /// <summary>
        /// The mirror of SelectNext: Up from no highlight goes to no and from any highlight goes to
        /// yes.
        /// </summary>
        private void SelectPrev()
        {
            if (passiveSelectedItem == null)
            {
                SetPassiveSelectedPresenter(noPresenter);
            }
            else
            {
                SetPassiveSelectedPresenter(yesPresenter);
            }
        }

        /// <summary>
        /// Does nothing when the presenter is unchanged. Otherwise the old highlight is turned off
        /// before the new one is turned on.
        /// </summary>
        private void SetPassiveSelectedPresenter(Presenter presenter)
        {
            if (passiveSelectedItem == presenter) return;
            var oldPresenter = passiveSelectedItem;
            passiveSelectedItem = presenter;
            oldPresenter?.SetIsPassiveSelected(false);
            presenter?.SetIsPassiveSelected(true);
        }

        public class Connection
        {
            public readonly YesNoFilterModel Model;
            public readonly RectTransform OpenedBy;

            private Action closeListener;
            
            public Connection(YesNoFilterModel model, RectTransform openedBy, Action closeListener)
            {
                Model = model;
                OpenedBy = openedBy;
                this.closeListener = closeListener;
            }

            /// <summary>
            /// The listener is cleared after it runs, so repeated Close calls notify the owner at
            /// most once.
            /// </summary>
            public void Close()
            {
                closeListener?.Invoke();
                closeListener = null;
            }
        }

        /// <summary>
        /// Wraps one fixed ElementView. It holds the toggle and highlight flags, repaints the view
        /// when either changes and passes on the view's click and hover events.
        /// </summary>
        private class Presenter
        {
            public event Action OnClicked;
            public event Action OnHoverStart;
            public event Action OnHoverEnd;
            public event Action<bool> OnIsToggleChanged;

            public bool IsPassiveSelected { get; private set; } = false;
            public bool IsToggled { get; private set; } = false;

            private readonly ElementView view;

            public Presenter(ElementView view)
            {
                this.view = view;
                RefreshView();

                view.OnClick += ClickHandler;
                view.OnBeginHover += () => OnHoverStart?.Invoke();
                view.OnEndHover += () => OnHoverEnd?.Invoke();
            }

            public void SetIsPassiveSelected(bool value)
            {
                IsPassiveSelected = value;
                RefreshView();
            }

            /// <summary>
            /// Does nothing when the value is unchanged, so OnIsToggleChanged fires only on a real
            /// change.
            /// </summary>
            public void SetIsToggled(bool value)
            {
                if (IsToggled == value)
                {
                    return;
                }

                IsToggled = value;
                RefreshView();
                OnIsToggleChanged?.Invoke(value);
            }
            
            private void RefreshView()
            {
                view.RefreshHoverToggleStates(IsPassiveSelected, IsToggled);
            }
            
            private void ClickHandler()
            {
                OnClicked?.Invoke();
            }
        }
    }
}
