/*
 * Declares the filter contracts used by the clash detection panels. A filter controller or
 * presenter is activated into a header holder and a dropdown holder, deactivated and relocalised.
 * A list filter keeps a core filter that holds all data and the selected data, with an optional
 * All, Any or NoneOf mode. Its presenter asks for selection changes through an event and is
 * refreshed with the items and the selection. Numbered enums name the statistic types for results
 * and tests.
 */
using System;
using System.Collections.Generic;
using ClashDetection.IssueAutomation;
using ClashDetection.IssueAutomation.Advanced;
using ClashDetection.ResultsPanel;
using ClashDetection.TestPanel;
using Date.Filter;
using UnityEngine;

namespace ClashDetection
{
    public interface IFilterController
    {
        event Action OnSelectionChanged;
        bool IsActive { get; }
        string Title { get; }
        input2.IInteractableConsumer HotkeysConsumer { get; }
        void GetActiveGesturesBlockers(List<RectTransform> list);
        void Activate(RectTransform headerHolder, RectTransform dropdownHolder);
        void Reset();
        void Deactivate();
        void RefreshLocale();
    }

    /// <summary>
    /// Besides its filter members, a filter presenter is an input consumer for interactions and
    /// toggles, and it can ask its owner to deactivate it.
    /// </summary>
    public interface IFilterPresenter : input2.IInteractableConsumer, input2.IToggleConsumer, input2.IConsumer
    {
        event Action OnDeactivateRequested;
        string Title { get; }
        void GetActiveGesturesBlockers(List<RectTransform> list);
        void RefreshLocale();
        void Activate(RectTransform headerHolder, RectTransform dropdownHolder);
        void Deactivate();
    }

    public interface IFilterCustomViewPresenter
    {
        void CreateView(CustomFilterDropdown dropdown);
        void ReleaseView();
        void RefreshLocale();
    }
    
    public interface IFilterRadioGroupPresenter : ui6.IHasHeight
    {
        void CreateView(IFilterRadioGroupHolder dropdown);
        void ReleaseView();
        void RefreshLocale();
    }

    public interface IListCoreFilter<T> : ICoreFilter
    {
        IEnumerable<T> GetAllDatas();
        IEnumerable<T> GetSelectedDatas();
        void SetSelection(IEnumerable<T> items, bool state);
        bool ClearSelection();
    }

    public interface ICoreFilter
    {
        bool IsDefaultState { get; }
        bool Reset();
    }

    /// <summary>
    /// Adds a ListFilterMode that can be read and set to the list core filter.
    /// </summary>
    public interface IListModedCoreFilter<T> : IListCoreFilter<T>, ICoreFilter
    {
        ListFilterMode Mode { get; }
        void SetMode(ListFilterMode mode);
    }

    public interface IListFilterPresenter<T> : IFilterPresenter
    {
        /// <summary>
        /// The event arguments match IListCoreFilter.SetSelection(items, state), so a handler can
        /// pass them straight to the core filter.
        /// </summary>
        event Action<IEnumerable<T>, bool> OnChangeSelectItemsRequested;
        event Action OnSelectionCompleted;
        void RefreshItems(IEnumerable<T> allItems, IEnumerable<T> selectedItems);
        void RefreshSelection(IEnumerable<T> selectedItems, bool reGroup);
    }

    public enum ListFilterMode
    {
        All,
        Any,
        NoneOf
    }

    public enum ListFilterModeSet
    {
        EMPTY,
        ANY_NONE,
        ALL_ANY_NONE
    }

    /// <summary>
    /// This IMode is separate from AppSetPicker.IMode. It receives window state transitions as the
    /// previous and the new eWindowState.
    /// </summary>
    public interface IMode
    {
        void WindowChangedStateHandler(ClashDetectionWindowController.eWindowState from, ClashDetectionWindowController.eWindowState to);
        void Activate();
        void Close();
    }

    public interface ICustomListPresenter : input2.IInteractableConsumer, input2.IToggleConsumer, input2.IConsumer
    {
        bool AnyItemsVisible { get; }
        void PassiveSelectSet();
        void PassiveSelectClear();
    }

    /// <summary>
    /// Values are explicit, so they do not change if members are reordered. NONE is zero, which is
    /// also the default of an unset field.
    /// </summary>
    public enum FilterClashResultStatType
    {
        NONE = 0,
        Clashing = 1,
        New = 2,
        Status = 3,
        Selection = 4,
        SearchSets = 5,
        Grid = 6,
        Level = 7,
        ApprovedBy = 8,
        Area = 9,
        Assignee = 10,
        Deadline = 11,
        Grouping = 12,
        IssueLink = 13,
        Priority = 14,
        Room = 15,
        Space = 16,
        Stamp = 17,
        Tags = 18,
        Zone = 19,
        AdvancedAutomation = 20
    }

    /// <summary>
    /// Explicit values here too; NONE is the zero default.
    /// </summary>
    public enum FilterClashTestStatType
    {
        NONE = 0,
        Labels = 1
    }

}
