public struct MarkerAttach
{
    public readonly vim.Marker marker;
    public readonly vim.Marker.AttachmentComment comment;
    private MarkerAttach(vim.Marker marker, vim.Marker.AttachmentComment attachment)
    {
        this.marker = marker;
        this.comment = attachment;
    }

    /// <summary>
    /// Returns null instead of a struct holding a null marker or comment, so callers can rely on
    /// both fields being set.
    /// </summary>
    public static MarkerAttach? TryCreate(vim.Marker marker, vim.Marker.AttachmentComment attachment) 
    {
        if(marker == null || attachment == null)
            return null;
        return new MarkerAttach(marker, attachment);
    }
}

/// <summary>
/// Stores the attachment data in vim format and the cde link informations
/// </summary>
public class Attach
{
    public vim.Marker.AttachmentComment attach;
    public issue.VimCdeLinkData CdeData;
    public issue.eAttachType type;

    /// <summary>
    /// To call when creating a new attachment and that we need to associate attachment data and cde data.
    /// </summary>
    /// <param name="attach"></param>
    /// <param name="type"></param>
    public Attach(vim.Marker.AttachmentComment attach, issue.eAttachType type)
    {
        this.attach = attach;
        this.type = type;
    }

    /// <summary>
    /// To call for attachment with CDE link only (not yet downloaded on device)
    /// </summary>
    /// <param name="data"></param>
    public Attach(issue.VimCdeLinkData data)
    {
        this.CdeData = data;
        this.type = issue.eAttachType.CDE;
    }

    /// <summary>
    /// Releases both data streams of the attachment; a CDE-only attachment has nothing to release.
    /// </summary>
    public void Dispose()
    {
        if (attach != null)
        {
            attach.Data_original?.Dispose();
            attach.Data_small?.Dispose();
        }
    }

    /// <summary>
    /// Packs attachment for transmission i.e. between devices etc
    /// </summary>
    /// <param name="stream"></param>
    public void Pack(MarkersStash.DataStream stream)
    {
        // The wire order is type byte, name, then either provider, file id and url for CDE, or
        // mime type, length-prefixed original data and, for images, the thumbnail block. Unpack
        // reads in exactly this order.
        stream.Write((byte)type);

        stream.Write(GetName());
        
        // A CDE attachment built from link data has no attach object, so it must return before
        // anything touches attach.
        if (type == issue.eAttachType.CDE)
        {
            stream.Write(CdeData.linkData.cdeObj.nn.Provider());
            stream.Write(CdeData.linkData.fileId);
            stream.Write(CdeData.url);
            return;
        }
        
        stream.Write(attach.MimeType);
        
        // The length is written as an int before the bytes so Unpack knows how many bytes to take;
        // data longer than int.MaxValue would not round-trip.
        int attachLength = (int)attach.Data_original.Length;
        stream.Write(attachLength);
        stream.Write(attach.Data_original);

        // Only IMG and PHOTO carry a thumbnail and 360 flag; Unpack reads these fields under the
        // same condition, so both sides must change together.
        if (type == issue.eAttachType.IMG || type == issue.eAttachType.PHOTO)
        {
            stream.Write((int)attach.Data_small.Length);
            stream.Write(attach.Data_small);
            stream.Write(attach.Is360);
        }
    }

    /// <summary>
    /// Attachment data wins over CDE data for the name; CDE link data is only used when there is no
    /// attachment.
    /// </summary>
    private string GetName()
    {
        if(attach != null)
            return attach.Filename;
        return CdeData.name;
    }

    /// <summary>
    /// Unpacks attachment from transmission stream
    /// A new comment is created when unpacking, so no comment unarchiving is needed
    /// </summary>
    /// <param name="stream"></param>
    /// <returns></returns>
    public static Attach Unpack(MarkersStash.DataStream stream)
    {
        // Any type byte other than CDE, FILE, IMG or PHOTO falls through to a null return after
        // the data block is read.
        issue.eAttachType type = (issue.eAttachType)stream.ReadByte();
        
        string name = stream.ReadStr();

        if (type == issue.eAttachType.CDE)
        {
            string provider = stream.ReadStr();
            string fileId = stream.ReadStr();
            string url = stream.ReadStr();
            
            // The provider string is mapped back to a CDE type here, so it must be a value that
            // GetCdeType recognises.
            NN<ICde>? nnCde = GeneralHelper.CreateNN<ICde>(CdeHelper.GetCdeType(provider));
            CdeFileLink cdelink = new CdeFileLink(nnCde.Value, fileId);
            return new Attach(new issue.VimCdeLinkData(name, cdelink, url));
        }

        string mimeType = stream.ReadStr();
        // The unpacked comment takes the local user's email as author; the sender's author is
        // never transmitted.
        string author = services.AccountController.UserEmail; //we just need this parameter for our system
        //read attachment
        int attachLength = stream.ReadInt();
        var attach = new System.IO.MemoryStream(stream.GetBytes(attachLength));

        //new attach creation
        if (type == issue.eAttachType.FILE)
        {
            var attachment = new vim.Marker.AttachmentComment(reporter: author, mime_type: mimeType, size: attach.Length, 
                filename: name, data_original: attach, data_small: null, is360: false);
            return new Attach(attachment,type);
        }
        if (type == issue.eAttachType.IMG || type == issue.eAttachType.PHOTO)
        {
            int smallAttachLength = stream.ReadInt();
            var smallAttach = new System.IO.MemoryStream(stream.GetBytes(smallAttachLength));
            bool is360 = stream.ReadBool();
            var attachment = new vim.Marker.AttachmentComment(reporter: author, mime_type: mimeType, size: attach.Length, 
                filename: name, data_original: attach, data_small: smallAttach, is360: is360);
            return new Attach(attachment, type);
        }

        return null;
    }
}

/// <summary>
/// Contains infos about an issue change: permitting to know if some fields requires update on the visuals
/// </summary>
public class IssueChange
{
    /// <summary>
    /// Field bits used to test the changed-field mask in IsMarkupsChanged; each constant must match
    /// the bit of the field it names.
    /// </summary>
    private const vim.Marker.Field ColorField = (vim.Marker.Field)8388608L;
    private const vim.Marker.Field Point2dField = (vim.Marker.Field)16777216L;
    private const vim.Marker.Field Info2dSizeField = (vim.Marker.Field)33554432L;
    private const vim.Marker.Field Sheet2dIndexField = (vim.Marker.Field)1024L;
    private const vim.Marker.Field Placement2dField = (vim.Marker.Field)134217728L;
    /// <summary>
    /// A combined mask of several field bits; any one of them being set means the scene view must
    /// refresh.
    /// </summary>
    private const vim.Marker.Field SceneViewFields = (vim.Marker.Field)1074784256L;

    public MarkerComponent issue;
    /// <summary>
    /// The fields that were updated on the issue
    /// </summary>

    public vim.Marker.Field fields;
    /// <summary>
    /// Has this issue moved in 3D space
    /// </summary>
    public bool positionChanged;
    /// <summary>
    /// Has this issue been hidden/shown as a result of a filter change
    /// </summary>
    public bool filteredChanged;

    public IssueChange(MarkerComponent issue)
    {
        this.issue = issue;
    }

    public IssueChange(MarkerComponent issue, vim.Marker.Field change, bool positionChanged, bool wasChangedPassFilter)
    {
        this.issue = issue;
        fields = change;
        this.positionChanged = positionChanged;
        this.filteredChanged = wasChangedPassFilter;
    }

    /// <summary>
    /// Does the change in the issue require the markups associated with the issue to be updated
    /// </summary>
    /// <param name="change"></param>
    /// <returns></returns>
    public static bool IsMarkupsChanged(IssueChange change)
    {
        // 2D stamps also redraw on colour, 2D point and 2D size changes; other markers redraw only
        // on filter, sheet index, 2D placement or 3D position changes.
        if (StampsHelperShared.IsStamp2D(change.issue.data))
        {
            return change.filteredChanged || (change.fields & ColorField) != 0 || (change.fields & Point2dField) != 0 ||
                   (change.fields & Info2dSizeField) != 0 || (change.fields & Sheet2dIndexField) != 0 || (change.fields & Placement2dField) != 0 || change.positionChanged;
        }
        
        return change.filteredChanged || (change.fields & Sheet2dIndexField) != 0 || (change.fields & Placement2dField) != 0 || change.positionChanged;
    }

    /// <summary>
    /// Does the change in the issue require the the SceneView to be updated
    /// </summary>
    /// <param name="change"></param>
    /// <returns></returns>
    public static bool IsSceneViewChanged(IssueChange change)
    {
        vim.Marker.Field fields = SceneViewFields;
        return (change.fields & fields) != 0;
    }
}
