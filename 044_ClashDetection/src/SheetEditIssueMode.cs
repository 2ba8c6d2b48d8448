/*
 * Runs the sheet sub-mode in which the markup editor edits an existing issue. The issue's markups
 * over a screenshot texture are loaded when a texture is supplied, and its markups over the sheet
 * are always loaded. The editor enters positioning mode only when the issue is not placed over a
 * texture. Results are relayed to OnDone and OnCancel, and isHalftoneAllowed follows the editor's
 * halftone flag. If the edited marker is deleted meanwhile, the mode cancels itself and tells the
 * user.
 */
using System;
using System.Collections.Generic;
using aux;
using issue;
using markup;
using issue.filter;
using markup.create;

public class SheetEditIssueMode : SheetModeBase
{
    /// <summary>
    /// Bundles the issue, its marker data, the selected markups, optional texture and screenshot
    /// properties, and the zoom handler.
    /// </summary>
    public struct Input
    {
        public MarkerComponent issue;
        public vim.Marker issueData;
        public IssueMarkupPacks selectedMarkups;
        /// <summary>
        /// Null means the issue has no texture part, and no texture is given to the editor.
        /// </summary>
        public TextureInfo? texInfo;
        public ImgProps screenshotProps;
        public IZoomButtonsHandler zoomHandler;

        public Input(MarkerComponent issue, vim.Marker issueData, IssueMarkupPacks selectedMarkups, TextureInfo? texInfo, ImgProps screenshotProps, IZoomButtonsHandler zoomHandler)
        {
            this.issue = issue;
            this.issueData = issueData;
            this.selectedMarkups = selectedMarkups;
            this.texInfo = texInfo;
            this.screenshotProps = screenshotProps;
            this.zoomHandler = zoomHandler;
        }
    }

    /// <summary>
    /// Kept only to recognise this issue in marker deletion notifications.
    /// </summary>
    private MarkerComponent issue;

    public override bool CanCreateIssueFromThisMode => false;
    public event Action OnCancel;
    public event Action<markup.create.ReturnData> OnDone;

    public SheetEditIssueMode(SheetFullscreenLogic.SharedData shared, ISheetView sheetView, Input input) : base(shared)
    {
        // The events are looked up when invoked, so clearing them in Exit stops any later relay.
        Action<markup.create.ReturnData> OnMarkupCreated = (returnData) => OnDone?.Invoke(returnData); ;
        Action OnMarkupCanceled = () => OnCancel?.Invoke();

        this.issue = input.issue;
        var data = new markup.create.OpenData(markup.create.OpenData.Mode.eEDIT, OnMarkupCreated, OnMarkupCanceled)
        {
            issueWrapper = new markup.create.OpenData.IssueObject(input.issue, input.issueData),
            enterSetPositionMode = !MarkersHelperShared.IsOverTexture(input.issueData),
            CustomVectorDocumentViewportUIRect = shared.CustomVectorDocumentViewportUIRect,
        };
        if (input.texInfo != null)
        {
            data.SetTexturePart(input.texInfo.Value, input.selectedMarkups.markupsOverTexture, input.screenshotProps, false);
        }
        // Set after the texture part is added, so 2D is the positioning mode the editor receives.
        data.enabledPositioning = markup.create.OpenData.PositionMode.Mode2D;
        data.SetSheetPart(sheetView, sheetDocument, sheetView, input.zoomHandler, input.selectedMarkups.markupsOverSheet);
        LSingleton<MarkupEditor>.Instance.Open(data);
        // Syncs the halftone flag before the subscription keeps it updated.
        RefreshHalftoneAvailability();
        HandleSheetViewportMarginsChanged(false);
        Subscribe();
    }

    public override void Exit()
    {
        OnDone = null;
        OnCancel = null;
        Unsubscribe();
        RefreshHalftoneAvailability();
        LSingleton<MarkupEditor>.Instance.Close();
    }

    protected override void Subscribe()
    {
        base.Subscribe();
        LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.OnChanged += RefreshHalftoneAvailability;
        aux.Singleton<Markers2>.Instance.OnMarkersDeleted += MarkerDeletedHandler;
    }
    protected override void Unsubscribe()
    {
        base.Unsubscribe();
        LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.OnChanged -= RefreshHalftoneAvailability;
        aux.Singleton<Markers2>.Instance.OnMarkersDeleted -= MarkerDeletedHandler;
    }

    void RefreshHalftoneAvailability()
    {
        var availability = LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.Value;
        RefreshHalftoneAvailability(availability);
    }

    /// <summary>
    /// When a deletion batch contains the edited marker, OnCancel lets the owner leave the mode and
    /// an information popup explains why; if no issue was given, nothing happens.
    /// </summary>
    void MarkerDeletedHandler(List<MarkerComponent> issues)
    {
        if (issue != null && issues.Contains(issue))
        {
            OnCancel?.Invoke();
            MessageBoxPopup.Instance.ShowInformation(aux.UserText.MarkupEditor_CloseOnIssueDeleted);
        }
    }

    void RefreshHalftoneAvailability(bool available) => isHalftoneAllowed.Value = available;
}
