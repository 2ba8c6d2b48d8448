/*
 * Holds what one location filter row needs to draw itself: its texts, the operation code, the
 * chosen location values, the remove click handler and the shared base view settings.
 */
using System.Collections.Generic;
using info;

namespace ClashDetection.IssueAutomation.Advanced.FilterByLocationTags
{
    public struct LocationFilterInfoData : IssueInfoData.IHasBaseView
    {
        public LocationFilterLocalizations.Texts localizations;
        public int operation;
        public List<string> locations;
        public InfoFieldButtonClickDelegate removeHandler;
        public IssueInfoData.BaseView baseData { get; set; }
    }
}
