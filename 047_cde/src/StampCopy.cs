/*
 * Holds a detached copy of a stamp marker for listing and re-creation. The constructor snapshots
 * the marker's abbreviation, title, colour and captured markups. It also builds an issue template
 * filled from the marker, with its pin data set. TryGetStamp returns null because the copy has no
 * stamp type, and CreateIssueTemplate ignores lastSize and returns the same template each call.
 */
using aux;
using UnityEngine;
using vim;

public class StampCopy : IStampDataForList, IStampDataForCreation {
    public StampType TryGetStamp() {
        return null;
    }
    public string ABR { get; private set; }
    public string desc { get; private set; }
    public int order { get; set; }
    public ColorTypeEnum colorEnum { get; private set; }
    public StampMarkupsSaveData markups { get; }
    private static int lastID;
    private NN<IssueTemplateData> template;
    private string id;
    string IStampDataForCreation.id {
        get { return this.id; }
    }

    public StampCopy(Marker stampMarker, StampMarkupsSaveData markups) {
        // Ids come from a static counter starting at 0 that is never reset, so each copy made in
        // the process gets a distinct id.
        id = lastID.ToString();
        lastID++;
        this.markups = markups;
        ABR = StampsHelperShared.GetABR(stampMarker);
        desc = stampMarker.Title;
        colorEnum = StampsHelperShared.GetStampEnumColor(stampMarker);
        template = GeneralHelper.CreateNN<IssueTemplateData>(new IssueTemplateData(desc)).Value;
        template.nn.FillFromStampIssue(stampMarker);
        template.nn.SetPinData(new MarkupHelper.StampIssueApplyData(MarkersHelperShared.GetSheetPinScale(stampMarker), colorEnum, ABR, true, 0));
    }

    public NN<IssueTemplateData> CreateIssueTemplate(float? lastSize = null) {
        return template;
    }
}
