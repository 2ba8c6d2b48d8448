/*
 * Drives one row in a dropdown of location tags. The presenter stores a CaptionAndWarningData and
 * pushes its caption, selection state, toggle state and warning text into the row view on each
 * refresh. Instances come from the static Create factory, and IsMatchRegex lets a caller filter
 * presenters by caption.
 */
using System.Text.RegularExpressions;
using ui6;

namespace ClashDetection.IssueAutomation.Advanced.FilterByLocationTags
{
    public class LocationTagPresenter : ListItemPresenter6<DropdownItemSimpleWithWarning, CaptionAndWarningData>
    {
        private bool isToggledLastValue;
        protected override string GetCaption()
        {
            return data.Caption;
        }

        /// <summary>
        /// The caption is also passed to the base class, alongside the data. This matches
        /// GetCaption, which returns the same Caption.
        /// </summary>
        private LocationTagPresenter(DropdownItemSimpleWithWarning viewPrefab, CaptionAndWarningData data)
            :base(viewPrefab, data, data.Caption, 32f)
        {
        }

        /// <summary>
        /// The view may not be attached yet, so the refresh is skipped until View is set.
        /// </summary>
        protected override void RefreshView()
        {
            
            if (View != null)
            {
                View.Refresh(Caption, IsSelected, IsToggled, data.WarningCaption);
            }
        }

        public static LocationTagPresenter Create(CaptionAndWarningData data, DropdownItemSimpleWithWarning prefab)
        {
            return new LocationTagPresenter(prefab, data);
        }

        /// <summary>
        /// Static with a (presenter, regex) signature so it can be passed directly as a filter
        /// predicate. It matches against the raw Caption from the data.
        /// </summary>
        public static bool IsMatchRegex(LocationTagPresenter presenter, Regex regex)
        {
            return regex.IsMatch(presenter.data.Caption);
        }
    }
}
