/*
 * Plain data for issue info fields and their editors. Display structs carry a value plus flags
 * such as isInherited and IsMultiple, and many hold a shared BaseView with edit and warning state;
 * those implementing IHasBaseView can be read uniformly. Every struct named ...Edit is an editor
 * request that carries the current value or options, an OnReturn callback and a nullable OnCancel.
 * SheetWrapper and CommonInfo add small logic for sheet grouping and for choosing a view mode and
 * style.
 */
#nullable enable

using System;
using System.Collections.Generic;
using aux;
using ralveto;
using UnityEngine;

namespace info
{
    /// <summary>
    /// A static class with no members of its own; it only scopes the nested types.
    /// </summary>
    public static class IssueInfoData
    {
        /// <summary>
        /// CommonInfo.GetModeFor ranks MULTIPLE over NORMAL and falls back to NONE. NORMAL is 0, so
        /// a default CommonInfo starts in NORMAL.
        /// </summary>
        public enum ViewMode
        {
            NORMAL,
            MULTIPLE,
            NONE
        }

        /// <summary>
        /// Sheet picker request: the wrapped choices, whether None is allowed, the current wrapper,
        /// and OnReturn, which gets a raw nullable sheet rather than a wrapper.
        /// </summary>
        public struct DefaultSheetEdit
        {
            /// <summary>
            /// Pairs an optional sheet with a caption and a group id; because the constructor is
            /// private, instances come only from None and the two factories.
            /// </summary>
            public sealed class SheetWrapper
            {
                /// <summary>
                /// Shared no-sheet instance in group 0 with the UserText.None caption. It can use
                /// the const declared below because consts are compile-time values, not ordered
                /// static initializers.
                /// </summary>
                public static readonly SheetWrapper None = new SheetWrapper(null, NoneAndPossible_GroupID);
                
                private const int NoneAndPossible_GroupID = 0;
                private const int Other_GroupID = 1;
                
                public readonly ralveto.Project.Sheet? Sheet;
                /// <summary>
                /// Left writable so that MakeThisPossible can move an other sheet from group 1 to
                /// group 0.
                /// </summary>
                public int GroupID;
                public readonly string Caption;
                
                public bool IsNone => Sheet == null;
                
                private SheetWrapper(ralveto.Project.Sheet? sheet, int groupID)
                {
                    // The caption is computed once here, so it won't follow a later change to the
                    // sheet's full name.
                    Caption = sheet == null ? UserText.None : sheet.GetFullName();
                    Sheet = sheet;
                    GroupID = groupID;
                }

                /// <summary>
                /// Sets GroupID to 0 in place and leaves Sheet and Caption untouched.
                /// </summary>
                public void MakeThisPossible() => GroupID = NoneAndPossible_GroupID;
                
                public override string ToString() => Caption;

                /// <summary>
                /// CreatePossible gives group 0 and CreateOther gives group 1; an other sheet later
                /// passed to MakeThisPossible also ends in group 0.
                /// </summary>
                public static SheetWrapper CreatePossible(ralveto.Project.Sheet sheet) => new SheetWrapper(sheet, NoneAndPossible_GroupID);
                public static SheetWrapper CreateOther(ralveto.Project.Sheet sheet) => new SheetWrapper(sheet, Other_GroupID);
            }
            
            public List<SheetWrapper> Sheets;
            public bool CanSelectNone;
            public SheetWrapper Current;
            /// <summary>
            /// Gets the raw sheet; the nullable type leaves room for a None choice.
            /// </summary>
            public Action<ralveto.Project.Sheet?> OnReturn;
            public Action? OnCancel;
        }

        
        /// <summary>
        /// Stamp picker request; the constructor lets OnCancel be omitted, which leaves it null.
        /// </summary>
        public struct SelectStampEdit
        {
            public List<StampSelectableData> stamps;
            public bool canSelectNone;
            public StampSelectableData current;
            public Action<StampSelectableData> OnReturn;
            public Action? OnCancel;

            public SelectStampEdit(List<StampSelectableData> stamps, bool canSelectNone, StampSelectableData current, Action<StampSelectableData> onReturn, Action? onCancel = null)
            {
                this.stamps = stamps;
                this.canSelectNone = canSelectNone;
                this.current = current;
                OnReturn = onReturn;
                OnCancel = onCancel;
            }
        }

        
        /// <summary>
        /// User picker request; when omitted, OnCancel is null and IsMultipleValue is false.
        /// </summary>
        public struct SelectUserEdit
        {
            public List<UserSelectableData> users;
            public bool canSelectNone;
            public UserSelectableData current;
            public Action<UserSelectableData> OnReturn;
            public Action? OnCancel;
            public bool IsMultipleValue;

            public SelectUserEdit(List<UserSelectableData> users, bool canSelectNone, UserSelectableData current,
                    Action<UserSelectableData> onReturn, Action? onCancel = null, bool isMultipleValue = false)
            {
                IsMultipleValue = isMultipleValue;
                this.users = users;
                this.canSelectNone = canSelectNone;
                this.current = current;
                OnReturn = onReturn;
                OnCancel = onCancel;
            }
        }


        public struct SelectStampTemplate : IHasBaseView
        {
            public BaseView baseData { get; set; }
        }

        public struct ColorInfo : IHasBaseView
        {
            public RefNullable<vim.ColorTypeEnum> valueEnum;
            public bool isInherited;
            public bool IsMultiple;
            public BaseView baseData { get; set; }
        }

        /// <summary>
        /// Immutable pair built from a named tuple; for example, ("B", "4") gives GridX "B" and
        /// GridY "4".
        /// </summary>
        public readonly struct GridData
        {
            public readonly string GridX;
            public readonly string GridY;
            
            public GridData((string gridX, string gridY) tuple)
            {
                GridX = tuple.gridX;
                GridY = tuple.gridY;
            }
        }
        
        public struct CustomType : IHasBaseView
        {
            public string customTypeName;
            public bool isInherited;
            public bool IsMultiple;

            public bool hasChanges;
            
            public BaseView baseData { get; set; }
        }

        public struct Status : IHasBaseView
        {
            public string      customStatusName;
            public bool        isAutoClosed;
            public bool        isInherited;
            public bool        IsMultiple;
            public BaseView    baseData { get; set; }
        }

        /// <summary>
        /// Keeps main and inherited strings in separate lists, with an expansion flag and its click
        /// callback.
        /// </summary>
        public struct ListInfo : IHasBaseView
        {
            public List<string> mainList;
            public List<string> inheritedList;
            public bool isExpanded;
            public Action OnExpandClick;
        
            public BaseView baseData { get; set; }
        }

        public struct Priority : IHasBaseView
        {
            public RefNullable<vim.Marker.PriorityEnum> priorityEnum;
            public bool isInherited;
            public bool IsMultiple;
        
            public BaseView baseData { get; set; }
        }

        /// <summary>
        /// Generic text field whose constructors derive style from BaseView. They pick only Blue or
        /// Normal, so Red comes only from setting style afterwards.
        /// </summary>
        public struct CommonInfo : IHasBaseView
        {
            public             string text;
            public             ViewMode mode;
            public             Style style;
            public             bool isInherited;
            public             BaseView baseData { get; set; }

            /// <summary>
            /// Full constructor: showSelectionBackground true gives Style.Blue, and false gives
            /// Style.Normal.
            /// </summary>
            public CommonInfo(BaseView baseData, string text, ViewMode mode, bool isInherited)
            {
                this.text = text;
                this.mode = mode;
                this.isInherited = isInherited;
                this.baseData = baseData;
                style = baseData.showSelectionBackground ? Style.Blue : Style.Normal;
            }

            /// <summary>
            /// Derives mode from the text: "abc" gives NORMAL, "" or null gives NONE, and
            /// isMultiple true gives MULTIPLE whatever the text.
            /// </summary>
            public CommonInfo(BaseView baseData, string text, bool isMultiple = false, bool isInherited = false)
                        : this(baseData, text, GetModeFor(!string.IsNullOrEmpty(text), isMultiple), isInherited) { }

            public static ViewMode GetModeFor(bool isValueExist, bool isMultiple)
            {
                // isMultiple is checked first, so a multiple selection reads MULTIPLE even when a
                // value exists.
                if(isMultiple)
                    return IssueInfoData.ViewMode.MULTIPLE;

                if(isValueExist)
                    return IssueInfoData.ViewMode.NORMAL;

                return IssueInfoData.ViewMode.NONE;
            }
        
            /// <summary>
            /// Normal is 0, so a default CommonInfo has Normal style.
            /// </summary>
            public enum Style
            {
                Normal = 0,
                Red = 1,
                Blue = 2,
            }
        }

        public struct StampInfo: IHasBaseView
        {
            private BaseView baseDataValue;
            public string Abr;
            public vim.ColorTypeEnum? Color;
            public bool IsClash;
            public bool IsMultiple;
        
            public IssueInfoData.BaseView baseData 
            { 
                // The readonly getter lets baseData be read from a readonly StampInfo without a
                // defensive copy.
                readonly get => baseDataValue; 
                set => baseDataValue = value;
            }
        }

        /// <summary>
        /// One editor for either tags or labels, chosen by contentType; OnReturn gets the result as
        /// a List of strings.
        /// </summary>
        public struct TagsEdit
        {
            public enum ContentType { Tags, Labels }

            public IReadOnlyCollection<string> allTags;
            public IReadOnlyCollection<string> selected;
            public bool forceHideAddButton;
            public bool addAccessGranted;
            public Action<List<string>> OnReturn;
            public Action? OnCancel;
            public ContentType contentType;
            public bool canSelectNone;
        }

        /// <summary>
        /// Carries no options, only callbacks and canSelectNone; OnReturn gets a string.
        /// </summary>
        public struct TypeEdit
        {
            public bool canSelectNone;
            public Action<string> OnReturn;
            public Action? OnCancel;
        }

        /// <summary>
        /// Lists CustomStatus choices, but OnReturn gets a string, not a CustomStatus; canClose is
        /// a separate flag from canSelectNone.
        /// </summary>
        public struct StatusEdit
        {
            public IEnumerable<vim.Marker.CustomStatus> availableStatuses;
            public bool                 canSelectNone;
            public bool                 canClose;
            public Action<string> OnReturn;
            public Action?       OnCancel;
        }

        public struct ColorEdit
        {
            public RefNullable<vim.ColorTypeEnum> toSelect;
            public bool canSelectNone;
            public Action<RefNullable<vim.ColorTypeEnum>> OnReturn;
            public Action? OnCancel;
        }

   

        public struct PriorityEdit
        {
            public RefNullable<vim.Marker.PriorityEnum> toSelect;
            public bool canSelectNone;
            public Action<RefNullable<vim.Marker.PriorityEnum>> OnReturn;
            public Action? OnCancel;
        }

        public struct MultiRFIAttachment
        {
            public bool isSelected;
            public bool isInteractable;
            public string mainCaption;
            public string hintCaption;
            public string btnCaption;
            public Action ClickHandler;
        }

        /// <summary>
        /// Generic read-only list: the Elements to show, and OnClick, which takes one element.
        /// </summary>
        public struct ReadonlyList<TData>
        {
            public ICollection<TData> Elements;
            public Action<TData> OnClick;
        }

        /// <summary>
        /// Add and remove editor state; baseData here is a plain field, so this struct doesn't
        /// implement IHasBaseView.
        /// </summary>
        public struct MultiAddRemoveList
        {
            public bool isExpanded;
            public bool isAddBlocked;
            public bool isRemoveBlocked;
            public bool isAddOpen;
            public bool isRemoveOpen;
            public Dictionary<string, int> elementsCountDict;
            public int maxElementsCount;
            
            public List<string> elementsToAdd;
            public List<string> elementsToRemove;
            public Action OnExpandClick;
            public InfoFieldButtonClickDelegate? OnAddClick;
            public InfoFieldButtonClickDelegate? OnRemoveClick;
            public Action OnTick;
            public BaseView baseData;
        }

        /// <summary>
        /// errorMessage is nullable while clickHandler is not, so a handler is expected even when
        /// there is no error.
        /// </summary>
        public struct RFIAttachment
        {
            public bool        isAttached;
            public bool        isWaitingForChange;
            public string? errorMessage;
            public InfoFieldButtonClickDelegate clickHandler;
        }

        public struct RFIResultedIn
        {
            public string caption;
            public string url;
        }

        /// <summary>
        /// GetSelectedIssuesAction is a Func, so the issue list is fetched when it is invoked, not
        /// when the struct is built.
        /// </summary>
        public struct IssueId
        {
            public bool IsOneItem;
            public int Id;
            public bool IsOneItemLocal;
            public bool IsNew;
            public Func<IReadOnlyList<vim.Marker>> GetSelectedIssuesAction;
            public bool IsOffline;
            public string rfiUrl;
        }

        public struct RFIStatus
        {
            public string statusCaption;
        }
        
        
        /// <summary>
        /// Like MultiAddRemoveList, holds BaseView as a field rather than implementing
        /// IHasBaseView.
        /// </summary>
        public struct DefectCode
        {
            public string caption;
            public bool IsMultiple;
            public BaseView baseData;
        }
        
        public struct SingleToggle
        {
            public bool state;
            public Action? EditHandler;
            public bool isInteractable;
        }
        
        
        public struct SingleButton
        {
            public Action? ClickHandler;
        }


        /// <summary>
        /// The starting date is a plain DateTime, but OnReturn takes RefNullable&lt;DateTime&gt;.
        /// </summary>
        public struct DateEdit
        {
            public DateTime date;
            public bool canSelectNone;
            public Action<RefNullable<DateTime>> OnReturn;
            public Action? OnCancel;
        }

        public struct DateOffsetEdit
        {
            public Date.DerivativeDateData dateData;
            public bool canSelectNone;
            public Action<Date.DerivativeDateData> OnReturn;
            public Action? OnCancel;
        }

        public struct BoolEdit
        {
            public RefNullable<bool> refvalue;
            public Action<RefNullable<bool>> OnReturn;
            public Action? OnCancel;
            public bool canSelectNone;
        }

        
       
        
        
        
        /// <summary>
        /// Pairs a clash info source with the ClashPair that names the clash.
        /// </summary>
        public struct ClashInfo
        {
            public IHasClashInfo comp;
            public ClashPair clashId;
        }

        /// <summary>
        /// number is display text; isClickable and ClickHandler are separate, so a handler can be
        /// present while clicking is off.
        /// </summary>
        public struct ClashNum
        {
            public string number;
            public Action? ClickHandler;
            public bool isClickable;
        }

        
        
        /// <summary>
        /// Takes two user lists and returns a list, unlike SelectUserEdit, which returns one user.
        /// </summary>
        public struct WatchersEdit
        {
            public List<UserSelectableData> users;
            public List<UserSelectableData> watchers;
            public Action<List<UserSelectableData>> OnReturn;
            public Action? OnCancel;
            public bool canSelectNone;
        }
        
        public struct TitleEdit
        {
            public string title;
            public bool allowRestore;
            public Action<string> OnReturn;
            public Action? OnCancel;
            /// <summary>
            /// Optional; when set, it maps a candidate title to a string.
            /// </summary>
            public Func<string, string>? ValidatorFunc;
        }

        /// <summary>
        /// Takes an IStampExistsChecker and a color alongside the title; OnReturn gets a string.
        /// </summary>
        public struct StampTemplateAbrEdit
        {
            public string title;
            public vim.ColorTypeEnum colorEnum;
            public IStampExistsChecker stampExistsChecker;
            public Action<string> OnReturn;
            public Action? OnCancel;
        }
        
        /// <summary>
        /// Reading baseData through this interface boxes the struct, so the value seen is a copy.
        /// </summary>
        public interface IHasBaseView
        {
            BaseView baseData { get; }
        }

        
        /// <summary>
        /// Shared edit and warning state; CommonInfo turns showSelectionBackground into Style.Blue,
        /// and the warning caption and click handler are optional.
        /// </summary>
        public struct BaseView
        {
            public bool isEditable;
            public InfoFieldButtonClickDelegate? EditHandler;
            public bool showSelectionBackground;
            public bool isEditingNow;
            
            public string? warningCaption;
            public WarningButtonClickDelegate? warningClickHandler;
        }
    }
}
