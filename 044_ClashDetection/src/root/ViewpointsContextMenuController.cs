/*
 * Runs the viewpoints context menu, an expand toggle that opens a dropdown with set-home, delete
 * and create-per-level actions. Initialize must be called first to wire the clicks and build the
 * hotkey list. Each action raises its event and then closes the menu. The menu also closes on
 * Escape through the input consumer, or on a click outside both the menu and the toggle, which
 * Update checks.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using UnityEngine;
using UnityEngine.UI;
using ui5;

namespace root
{
    [Serializable]
    public sealed class ViewpointsContextMenuController : IToggleConsumer
    {
        [SerializeField] private MultistateArea5 expandElement;

        [Header("Context menu")]
        [SerializeField] private Canvas holder;
        [Space]
        [SerializeField] private Area5 setHomeElement;
        [SerializeField] private Area5 deleteElement;
        [SerializeField] private Area5 createPerLevelElement;
        
        /// <summary>
        /// Built on first use, once the serialized fields are assigned. It covers both the menu and
        /// the toggle, so a click on either is not counted as external.
        /// </summary>
        private RectTransform[] ClickRects => clickRects ??= new[]
        {
            holder.transform as RectTransform,
            expandElement.Area.transform as RectTransform
        };

        public Area5 setHomeElementBlocker => setHomeElement;
        public Area5 deleteElementBlocker => deleteElement;
        public Area5 createPerLevelElementBlocker => createPerLevelElement;

        public bool IsExpanded
        {
            get => holder.enabled;
            set
            {
                // The early return keeps repeated assignments from repositioning the menu or
                // rewriting the toggle state.
                if (IsExpanded == value) return;
                ShowMenu(value);
                // The state is read back from the holder after ShowMenu: 1 marks the toggle as
                // expanded and 0 as collapsed.
                expandElement.State = IsExpanded ? 1 : 0;
            }
        }

        public event Action OnSetHome;
        public event Action OnDelete;
        public event Action OnCreatePerLevel;

        public void Initialize()
        {
            expandElement.Area.onPointerClickWasOccurred += _ => IsExpanded = !IsExpanded;
            setHomeElement.onPointerClickWasOccurred += _ =>
            {
                OnSetHome?.Invoke();
                IsExpanded = false;
            };
            deleteElement.onPointerClickWasOccurred += _ =>
            {
                OnDelete?.Invoke();
                IsExpanded = false;
            };
            createPerLevelElement.onPointerClickWasOccurred += _ =>
            {
                OnCreatePerLevel?.Invoke();
                IsExpanded = false;
            };
            InitializeHotkeys();
        }

        public void Update()
        {
            if (aux.UnityHelpersShared.CheckExternalClick(ClickRects))
            {
                IsExpanded = false;
            }
        }

        private void ShowMenu(bool isExpanded)
        {
            holder.enabled = isExpanded;
            // Positioning beside the toggle is needed only when opening; closing just disables the
            // canvas.
            if (!isExpanded) return;
            DropdownOpener.UpdatePositionBySquareButton(
                holder.transform as RectTransform,
                expandElement.transform as RectTransform,
                null,
                2, 0);
        }

        #region Input

        private IEnumerable<TriggerData> hotkeys;
        private RectTransform[] clickRects;

        private void InitializeHotkeys()
        {
            // The list is built once, and its Escape trigger closes the menu through the same
            // IsExpanded path as a click.
            hotkeys = GetTriggers();
        }

        private IEnumerable<TriggerData> GetTriggers()
        {
            return new List<TriggerData>
            {
                new("External click", () => { IsExpanded = false; }, new HotKeyConfig(KeyCode.Escape)),
            };
        }

        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, hotkeys);
        }

        public void Fill(Input2Log log)
        {
            log.Add(nameof(ViewpointsContextMenuController));
            UIHelperShared.Fill(log, hotkeys, true);
        }

        bool IToggleConsumer.IsActive => IsExpanded;

        #endregion
    }
}
