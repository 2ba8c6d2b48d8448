/*
 * Builds the list of context menu elements from shared settings properties and permission flags.
 * Refresh clears and rebuilds the list, so Elements is empty until it has run, and the permission
 * flags are read only while it runs. Each element reads and writes its settings property directly:
 * checkbox elements toggle a bool, Pyre2d elements each set one MarkupsFilterMode value and act as
 * a mutually exclusive set, and action elements call a callback. Each element carries one of three
 * group ids, and OrderInGroup strings order rows only within their group.
 */
using System.Collections.Generic;

namespace Split
{
    public class SplitContextMenuModel
    {
        /// <summary>
        /// Contract read by the menu. GroupId and OrderInGroup place the row, IsChecked and
        /// DisplayWithCheckbox style it, and IsCloseDropdownOnClick decides whether the menu closes
        /// after HandleClick.
        /// </summary>
        public interface IElement
        {
            string GroupId { get; }
            string OrderInGroup { get; }
            string Caption { get; }
            bool DisplayWithCheckbox { get; }
            bool IsChecked { get; }
            bool IsCloseDropdownOnClick { get; }
            void HandleClick();
        }
        
        private readonly EventedProperty<MarkupsFilterMode> settingsSplitPyre2DMode;
        private readonly EventedProperty<bool> settingsSplitHalftoneMode;
        private readonly EventedProperty<bool> settingsSplitShowIssueIds;
        private readonly EventedProperty<bool> settingsSplitOverlaysVisible;
        private readonly EventedProperty<bool> settingsSplitShowHyperlinks;
        /// <summary>
        /// Optional; when null, the MoreTools action is left out.
        /// </summary>
        private readonly System.Action open2DCallback;
        
        private readonly IGetEventedProperty<bool> allowHalftoneControl;
        private readonly IGetEventedProperty<bool> allowIssueIdsControl;
        private readonly IGetEventedProperty<bool> allowPyre2dModeControl;
        private readonly IGetEventedProperty<bool> allowHyperlinksVisibilityControl;

        public IReadOnlyCollection<IElement> Elements => elements;
        /// <summary>
        /// One statistics sink per model, given to checkbox options as their after-click report.
        /// </summary>
        private readonly ISplitContextMenuStatistics statConnection = new SplitContextMenuStatistics();

        private readonly List<IElement> elements = new List<IElement>();

        /// <summary>
        /// Group ids. PossibleGroupIds lists all three so the menu can register every group in
        /// advance.
        /// </summary>
        private const string GroupId_CheckboxOptions = "C";
        private const string GroupId_Pyre2dModeOptions = "P";
        private const string GroupId_ActionOptions = "X";
        
        public static readonly IEnumerable<string> PossibleGroupIds = new[] {GroupId_CheckboxOptions, GroupId_Pyre2dModeOptions, GroupId_ActionOptions};
        
        public SplitContextMenuModel(EventedProperty<MarkupsFilterMode> settingsSplitPyre2DMode, EventedProperty<bool> settingsSplitHalftoneMode, EventedProperty<bool> settingsSplitShowIssueIds, EventedProperty<bool> settingsSplitOverlaysVisible, EventedProperty<bool> settingsSplitShowHyperlinks, System.Action open2DCallback, IGetEventedProperty<bool> allowHalftoneControl, IGetEventedProperty<bool> allowIssueIdsControl, IGetEventedProperty<bool> allowPyre2dModeControl, IGetEventedProperty<bool> allowHyperlinksVisibilityControl)
        {
            this.settingsSplitPyre2DMode = settingsSplitPyre2DMode;
            this.settingsSplitHalftoneMode = settingsSplitHalftoneMode;
            this.settingsSplitShowIssueIds = settingsSplitShowIssueIds;
            this.settingsSplitOverlaysVisible = settingsSplitOverlaysVisible;
            this.settingsSplitShowHyperlinks = settingsSplitShowHyperlinks;
            this.open2DCallback = open2DCallback;
            
            this.allowHalftoneControl = allowHalftoneControl;
            this.allowIssueIdsControl = allowIssueIdsControl;
            this.allowPyre2dModeControl = allowPyre2dModeControl;
            this.allowHyperlinksVisibilityControl = allowHyperlinksVisibilityControl;
        }
        
        public void Refresh()
        {
            // Rebuilt from scratch, so repeated calls do not duplicate rows.
            elements.Clear();

            if (allowHalftoneControl.Value)
            {
                AddCheckboxOption("Split.ContextMenu.HalftoneMode".LocalizeString(), settingsSplitHalftoneMode, statConnection.HandleClickedHalftone, "0");
            }

            if (allowIssueIdsControl.Value)
            {
                AddCheckboxOption("Split.ContextMenu.IssueIDs".LocalizeString(), settingsSplitShowIssueIds, statConnection.HandleClickedIssueIds, "1");
            }
            
            // Overlays has no permission flag and is always listed.
            AddCheckboxOption("Split.ContextMenu.Overlays".LocalizeString(), settingsSplitOverlaysVisible, statConnection.HandleClickedShowOverlays, "2");

            if (allowHyperlinksVisibilityControl.Value)
            {
                // No statistics action is passed; CheckboxOptionElement accepts null.
                AddCheckboxOption("Split.ContextMenu.Hyperlinks".LocalizeString(), settingsSplitShowHyperlinks, null, "3");
            }

            // Order strings restart at "0" in each group because they rank rows only within one
            // group.
            if (allowPyre2dModeControl.Value)
            {
                AddPyre2dOption("Split.ContextMenu.Pins".LocalizeString(), MarkupsFilterMode.OnlyPins, settingsSplitPyre2DMode, "0");
                AddPyre2dOption("Split.ContextMenu.Markups".LocalizeString(), MarkupsFilterMode.OnlyDrawings, settingsSplitPyre2DMode, "1");
                AddPyre2dOption("Split.ContextMenu.None".LocalizeString(), MarkupsFilterMode.None, settingsSplitPyre2DMode, "2");
            }

            if (open2DCallback != null)
            {
                AddActionOption("Split.ContextMenu.MoreTools".LocalizeString(), open2DCallback, "0");
            }

        }

        private void AddCheckboxOption(string caption, EventedProperty<bool> source, System.Action<bool> statisticsAction, string orderInGroup)
        {
            elements.Add(new CheckboxOptionElement(caption, source, statisticsAction, orderInGroup));
        }

        private void AddPyre2dOption(string caption, MarkupsFilterMode thisOptionValue, EventedProperty<MarkupsFilterMode> source, string orderInGroup)
        {
            elements.Add(new Pyre2dOptionElement(caption, thisOptionValue, source, orderInGroup));
        }
        
        private void AddActionOption(string caption, System.Action callback, string orderInGroup)
        {
            elements.Add(new ActionElement(caption, callback, orderInGroup));
        }

        private class CheckboxOptionElement : IElement
        {
            private readonly EventedProperty<bool> source;
            private readonly System.Action<bool> statisticsAction;

            public string Caption { get; }
            public string OrderInGroup { get; }
            public string GroupId => GroupId_CheckboxOptions;
            public bool DisplayWithCheckbox => true;
            
            public bool IsCloseDropdownOnClick => false;
            public bool IsChecked => source.Value;

            public CheckboxOptionElement(string caption, EventedProperty<bool> source, System.Action<bool> statisticsAction, string orderInGroup)
            {
                this.source = source;
                this.statisticsAction = statisticsAction;
                Caption = caption;
                OrderInGroup = orderInGroup;
            }

            public void HandleClick()
            {
                // Toggles first and then reports, so statistics receive the state after the click.
                source.Value = !source.Value;
                statisticsAction?.Invoke(source.Value);
            }
        }

        private class Pyre2dOptionElement : IElement
        {
            private readonly EventedProperty<MarkupsFilterMode> source;
            private readonly MarkupsFilterMode thisOptionValue;
            
            public string Caption { get; }
            public string OrderInGroup { get; }
            
            public string GroupId => GroupId_Pyre2dModeOptions;
            
            /// <summary>
            /// Closes the menu after a choice, while checkbox options keep it open for further
            /// toggles.
            /// </summary>
            public bool IsCloseDropdownOnClick => true;
            
            public bool DisplayWithCheckbox => false;
            
            /// <summary>
            /// Checked when the shared mode equals this option's value, so at most one of the
            /// options built by Refresh is checked at a time.
            /// </summary>
            public bool IsChecked => source.Value == thisOptionValue;

            public Pyre2dOptionElement(string caption, MarkupsFilterMode thisOptionValue, EventedProperty<MarkupsFilterMode> source, string orderInGroup)
            {
                this.source = source;
                this.thisOptionValue = thisOptionValue;
                Caption = caption;
                OrderInGroup = orderInGroup;
            }

            public void HandleClick()
            {
                source.Value = thisOptionValue;
            }
        }

        public class ActionElement : IElement
        {
            private readonly System.Action callback;
            public string Caption { get; }
            public string OrderInGroup { get; }
            public bool IsCloseDropdownOnClick => true;
            public bool DisplayWithCheckbox => false;
            /// <summary>
            /// Never shown as checked.
            /// </summary>
            public bool IsChecked => false;
            public string GroupId => GroupId_ActionOptions;

            public ActionElement(string caption, System.Action callback, string orderInGroup)
            {
                this.callback = callback;
                Caption = caption;
                OrderInGroup = orderInGroup;
            }

            public void HandleClick()
            {
                callback?.Invoke();
            }
        }
    }
}
