/*
 * Wraps one sheet at one database project revision and keeps a set of evented properties in step
 * with an optional CDE revision for it. The constructor and Update both resolve the sheet for the
 * revision and then call SetCDERevision. SetCDERevision falls back to building a CDE revision from
 * the sheet's CDE link, moves the history-ID handler to the new object, repoints the linked
 * offline, sync-date and version-label properties, and picks the export button connection. A
 * separate extension decides whether a sheet counts as vector.
 */
using aux;
using System;
using ralveto;
using ralveto.db;
using static ralveto.Project;

public class SheetRevision
{
    public readonly NN<Sheet> sheetDoc;
    public NN<ProjectRev> dbRevision;
    /// <summary>
    /// Sheet resolved from sheetDoc for dbRevision; it is recomputed only when Update receives a
    /// revision with a different uuid.
    /// </summary>
    public NN<Sheet> evvirelRevSheet;

    public readonly EventedProperty<IIconButtonConnection> exportConnectionProp = new EventedProperty<IIconButtonConnection>(default);
    public readonly EventedProperty<string> cdeIdProp = new();

    public readonly EventedProperty<bool> IsOfflineProp = new EventedProperty<bool>(false);
    public readonly IEventedProperty<string> cdeVersionLabelProp = new EventedProperty<string>(null);
    public readonly EventedProperty<DateTime?> OfflineSyncDateProp = new EventedProperty<DateTime?>(null);
    /// <summary>
    /// Created with no source; SetCDERevision repoints them to the current cde's properties, or to
    /// none when there is no cde.
    /// </summary>
    public readonly LinkedProps<string> versionLabelLink;
    public readonly LinkedProps<bool> offlineLink;
    public readonly LinkedProps<DateTime?> offlineSyncDateLink;

    public readonly EventedProperty<bool> IsRevisionWithCdeLinkProp = new();

    public ISheetCdeRevision? cde { get; private set; } = null;

    public readonly IconButtonConnection openInCdeConnection;

    public SheetRevision(NN<Sheet> sheet, NN<ProjectRev> dbRevision, ISheetCdeRevision? cdeRev)
    {
        this.sheetDoc = sheet;
        this.dbRevision = dbRevision;
        this.evvirelRevSheet = SheetsHelper.GetSheetByRevision(sheetDoc, dbRevision);

        offlineLink = new(null, IsOfflineProp, false);
        versionLabelLink = new(null, cdeVersionLabelProp, null);
        offlineSyncDateLink = new(null, OfflineSyncDateProp, null);

        // Driven by IsRevisionWithCdeLinkProp, which SetCDERevision sets to whether a CDE revision
        // is attached.
        openInCdeConnection = new IconButtonConnection(IsRevisionWithCdeLinkProp, TypeHelperShared.CreateTrueProp(), ShowInCdeGallery);

        SetCDERevision(cdeRev, evvirelRevSheet);
    }

    public void Update(NN<ProjectRev> rev, ISheetCdeRevision? cdeRev)
    {
        // Revisions are compared by uuid, so an equal revision passed as another object does not
        // re-resolve the sheet; the CDE revision is still replaced on every call.
        if (dbRevision.nn.uuid != rev.nn.uuid)
        {
            dbRevision = rev;
            this.evvirelRevSheet = SheetsHelper.GetSheetByRevision(sheetDoc, dbRevision);
        }

        SetCDERevision(cdeRev, evvirelRevSheet);
    }

    /// <summary>
    /// Returns null when the sheet has no usable CDE link or the CDE cannot create the file; the
    /// file is named after the parent sheet's full name, not the revision sheet.
    /// </summary>
    ISheetCdeRevision? TryCreateCorrespondingLastCdeRevision(NN<Sheet> sheetRevision)
    {
        var optionalCdeLink = CdeHelper.CreateCdeLink(SheetsHelper.GetCdeLink(sheetRevision.nn));
        if (optionalCdeLink.HasValue)
        {
            string? revisionName = sheetDoc.nn.GetFullName();
            var cdeLink = optionalCdeLink.Value;
            var cdeFile = cdeLink.cdeObj.nn.TryCreateFile(revisionName, cdeLink.fileId);
            if (cdeFile != null)
            {
                return new SheetCdeRevizion(cdeFile);
            }
        }

        return null;
    }

    void SetCDERevision(ISheetCdeRevision? newCdeRev, NN<Sheet> sheetRevision)
    {
        if (newCdeRev == null)
        {
            newCdeRev = TryCreateCorrespondingLastCdeRevision(sheetRevision);
        }

        // Unsubscribe from the old history ID first, otherwise the replaced object would keep
        // writing cdeIdProp.
        if (this.cde != null)
            this.cde.HistoryID.OnChanged -= SetCdeId;

        this.cde = newCdeRev;

        // Subscribes SetCdeId to the new history ID; with no cde, cdeIdProp is cleared to null
        // instead.
        if (this.cde != null)
        {
            this.cde.HistoryID.SetHandlerAndCall(SetCdeId);
        } else
        {
            SetCdeId(null);
        }

        this.IsRevisionWithCdeLinkProp.Value = this.cde != null;

        offlineLink.ChangeSource(this.cde?.isOffline);
        offlineSyncDateLink.ChangeSource(this.cde?.offlineSyncDate);
        versionLabelLink.ChangeSource(this.cde?.versionLabel);

        UpdateExportConnection(this.cde);
    }

    void UpdateExportConnection(ISheetCdeRevision? cdeRevision)
    {
        // Without a CDE revision, export goes straight to PDF through the platform service;
        // otherwise the CDE revision supplies its own connection, which may be null.
        if (cdeRevision == null)
            exportConnectionProp.Value = new IconButtonConnection(RuntimePropertiesShared.IsPcStandalone, RuntimePropertiesShared.Instance.IsExportSheetToPdfEnabled, OnExportRegularSheet);
        else
            exportConnectionProp.Value = cde?.GetExportConnection();
    }

    void OnExportRegularSheet()
    {
        SingletonShared<IPlatformSpecific>.Instance.ExportSheetToPdf(evvirelRevSheet.nn);
    }

    public ICde? GetCdeObj() => cde?.GetCdeObj().nn;

    void SetCdeId(string? cdeId)
    {
        cdeIdProp.Value = cdeId;
    }

    void ShowInCdeGallery()
    {
        cde?.ShowInCdeGallery();
    }

    public static NN<SheetRevision> GenerateLastVersion(NN<Sheet> sheet)
    {
        // No CDE revision is passed, so the constructor tries to derive one from the sheet's CDE
        // link.
        return new SheetRevision(sheet, SheetsHelper.GetRevisionNN(sheet), null).CreateNN().Value;
    }
}

public static class SheetExtension
{
    public static bool IsVector(this Sheet sheet)
    {
        // A null sheet is not vector.
        if (sheet == null)
            return false;

        // Drafting or Legacy2D bodies are vector, and so is any sheet connected to a CDE, whatever
        // its body type.
        return sheet.BodyType == Sheet.BodyTypeEnum.Drafting || sheet.BodyType == Sheet.BodyTypeEnum.Legacy2D || SheetsHelper.IsConnectedToCDE(sheet);
    }
}
