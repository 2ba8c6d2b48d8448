/*
 * Turns a Procore status string on a marker into a displayable status, reading it both as an RFI
 * state and as a legacy coordination-issue state. TryCreate runs both parsers and keeps both
 * results. GetCaption shows the RFI caption when one was matched and falls back to the legacy
 * title otherwise. Strings matched by neither parser produce no object at all.
 */
using aux;
using vim;

public class ProcoreStatus
{
    public enum RFI
    {
        Draft = 1,
        Open = 2,
        Accepted = 3,
        Closed = 4,
    }

    private enum CoordinationIssue
    {
        Open = 0,
        Elevated = 1,
        Released = 2,
        ReadyForReview = 3,
        Closed = 4,
        NotConnected = 99,
    }

    private const string ProcoreDraftStatusId = "draft";
    private const string ProcoreOpenStatusId = "open";
    private const string ProcoreAcceptedStatusId = "accepted";
    private const string ProcoreClosedStatusId = "closed";

    private const string LEGACY_ProcoreOpenStatusId = "open";
    private const string LEGACY_ProcoreElevatedStatusId = "blocked";
    private const string LEGACY_ProcoreReleasedStatusId = "unblocked";
    private const string LEGACY_ProcoreReadyForReviewStatusId = "ready_for_review";
    private const string LEGACY_ProcoreClosedStatusId = "closed";

    /// <summary>
    /// Kept even when Value is set; GetCaption consults it only when Value is null.
    /// </summary>
    private CoordinationIssue legacyValue;
    
    public RFI? Value { get; private set; }
    
    /// <summary>
    /// Returns null for a null marker or an unrecognised status. For example, "open" yields Value
    /// Open and legacy Open; "blocked" yields a null Value and legacy Elevated; "accepted" yields
    /// Value Accepted with legacy NotConnected; "xyz" yields null.
    /// </summary>
    public static ProcoreStatus TryCreate(Marker.Procore markerProcore)
    {
        if (markerProcore == null)
        {
            return null;
        }

        var rfiValue = TryParseValue(markerProcore.status);
        var legacyValue = ParseLegacyValue(markerProcore.status);

        // NotConnected is the legacy parser's no-match result, so getting past this check
        // guarantees at least one parse succeeded.
        if (rfiValue == null && legacyValue == CoordinationIssue.NotConnected)
        {
            return null;
        }

        return new ProcoreStatus(rfiValue, legacyValue);
    }

    private ProcoreStatus(RFI? rfiValue, CoordinationIssue legacyValue)
    {
        Value = rfiValue;
        this.legacyValue = legacyValue;
    }

    public string GetCaption()
    {
        if (Value != null)
        {
            return Value.Value.GetCaption();
        }
        else
        {
            // TryCreate guarantees legacyValue is a matched state here, so GetLegacyTitle's null
            // default is not reached through this path.
            return GetLegacyTitle(legacyValue);
        }
    }

    private static RFI? TryParseValue(string statusStr)
    {
        // A null status string matches no case and falls to default.
        switch (statusStr)
        {
            case ProcoreDraftStatusId:
                return RFI.Draft;
            
            case ProcoreOpenStatusId:
                return RFI.Open;
            
            case ProcoreAcceptedStatusId:
                return RFI.Accepted;
            
            case ProcoreClosedStatusId:
                return RFI.Closed;
            
            default:
                return null;
        }
    }

    private static CoordinationIssue ParseLegacyValue(string statusStr)
    {
        // "open" and "closed" are matched by both parsers, so those statuses carry both an RFI and
        // a legacy value.
        switch (statusStr)
        {
            case LEGACY_ProcoreOpenStatusId:
                return CoordinationIssue.Open;
            
            case LEGACY_ProcoreElevatedStatusId:
                return CoordinationIssue.Elevated;
            
            case LEGACY_ProcoreReleasedStatusId:
                return CoordinationIssue.Released;
            
            case LEGACY_ProcoreReadyForReviewStatusId:
                return CoordinationIssue.ReadyForReview;
            
            case LEGACY_ProcoreClosedStatusId:
                return CoordinationIssue.Closed;
            
            default:
                return CoordinationIssue.NotConnected;
        }
    }

    private string GetLegacyTitle(CoordinationIssue status)
    {
        // Open and Closed use localized string keys, while the other legacy states use fixed
        // UserText properties.
        switch (status)
        {
            case CoordinationIssue.Open:
                return UserText.GetLocalizedString("StatusOpen");

            case CoordinationIssue.Closed:
                return  UserText.GetLocalizedString("Closed");

            case CoordinationIssue.Elevated:
                return UserText.LEGACY_ProcoreElevatedStatus;

            case CoordinationIssue.ReadyForReview:
                return UserText.LEGACY_ProcoreReadyForReviewStatus;

            case CoordinationIssue.Released:
                return UserText.LEGACY_ProcoreReleasedStatus;

            default:
                return null;
        }
    }
}

public static class ProcoreStatusExt
{
    /// <summary>
    /// Values outside the four declared members, such as a cast integer, get a null caption.
    /// </summary>
    public static string GetCaption(this ProcoreStatus.RFI status)
    {
        switch (status)
        {
            case ProcoreStatus.RFI.Closed:
                return "IssueTracker.RFIStatus.ClosedCaption".LocalizeString();
            
            case ProcoreStatus.RFI.Accepted:
                return UserText.ProcoreAcceptedStatus;

            case ProcoreStatus.RFI.Open:
                return "IssueTracker.RFIStatus.OpenCaption".LocalizeString();
            
            case ProcoreStatus.RFI.Draft:
                return "Draft".LocalizeString();
            
            default:
                return null;
        }
    }
}
