/*
 * Presents a diff comment that links to a CDE document, along with the identity and viewer adapter
 * types that match it. The CDE type is resolved from the link once and supplies the icon.
 * Filtering uses the link name or provider. Opening prefers a connected sheet viewer when the
 * link's integration is active and otherwise falls back to a CDE file viewer. The id and adapter
 * types match by diff GUID plus an equal link and reject plain attachment comments.
 */
using System;
using System.Text.RegularExpressions;
using vim;
using embedded_viewer;
using issueTracker.chat;
using ui6;
using static ralveto.Project;
using CDELink = ralveto.Project.CDELink;

namespace Chat
{
    public class CdeAttachDiffMessage : BaseMessage<Marker.DiffComment>
    {
        private Marker.CDELink vimCdeLink;
        
        private ICde cdeType;
        
        protected override float defaultHeight => 48f;

        public CdeAttachDiffMessage(Marker issue, Marker.DiffComment cmnt, Marker.CDELink cdeLink) : base(issue, cmnt)
        {
            vimCdeLink = cdeLink;
            // This may be null, and CreateView then passes a null sprite.
            cdeType = CdeHelper.GetCdeType(cdeLink);
        }
        
        public override eChatMessageType MessageType => eChatMessageType.CDE_VersionDiff;

        public override bool IsMatchesTypes(MarkerChatFilterContext.TypeFilterFlags typeFlags)
        {
            return (typeFlags & MarkerChatFilterContext.TypeFilterFlags.Attachments) != 0;
        }

        public override bool IsMatchesStringFilter(Regex wildcardRegex)
        {
            // A null name or provider becomes empty; the message matches if either field matches.
            return wildcardRegex.IsMatch(vimCdeLink.Name ?? String.Empty) || 
                   wildcardRegex.IsMatch(vimCdeLink.Provider ?? String.Empty);
        }

        public override IAttachmentViewerCaller TryGetEmbeddedViewerCaller()
        {
            IViewerCaller viewerCaller = null;
            
            // The sheet path needs both a link object and a sheet connected to it.
            if (CdeHelper.CreateCdeLink(vimCdeLink) is { } link &&
                SheetsHelper.GetConnectedSheet(link) is { } sheet)
            {
                // If the integration is inactive, viewerCaller stays null and the fallback below
                // runs.
                if (link.cdeObj.nn.IsIntegrationActive())
                {
                    viewerCaller = CdeHelper.GetSheetViewerCaller(new NN<Sheet>(sheet), default, SheetViewType.MarkerAttachment).nn;
                }
            }
            
            // The fallback runs only when no sheet viewer was chosen. CdeFileGetter resolves the
            // CDE type from the link again on each call.
            viewerCaller ??= CdeHelper.TryGetCdeViewerCaller(
                CdeHelper.IsEmbeddedType(vimCdeLink.Name), CdeFileGetter(), SheetViewType.MarkerAttachment);
            
            // Wrapping lets the embedded viewer match the caller back to this diff and link. Null
            // means nothing can be shown.
            return viewerCaller != null ? new CdeAttachmentViewerCallerAdapter(comment, vimCdeLink, viewerCaller) : null;
        }
        
        public override bool IsThis(IAttachId attachId)
        {
            return attachId.isThisMsg(comment, vimCdeLink);
        }
        
        protected override ChatMessageBaseView CreateView(ChatMessageBodyView parent)
        {
            return parent.CreateCDEFileMessage(vimCdeLink.Name, cdeType?.GetSprite24());
        }

        private ICdeFile CdeFileGetter()
        {
            // A null CDE type yields a null file.
            return CdeHelper.GetCdeType(vimCdeLink)?.TryCreateFile(vimCdeLink);
        }
    }

    /// <summary>
    /// Identifies a CDE attachment by issue GUID, diff GUID and link. Only isThisIssue uses the
    /// issue GUID.
    /// </summary>
    public struct CdeAttachmentId : IAttachId
    {
        private Guid issueGuid;
        private Guid diffGuid;
        private Marker.CDELink cdeLink;
        
        public Guid CommentGuid => diffGuid;
        public CdeAttachmentId(Guid issueGuid, Guid diffGuid, Marker.CDELink cdeLink)
        {
            this.issueGuid = issueGuid;
            this.diffGuid = diffGuid;
            this.cdeLink = cdeLink;
        }
        bool IAttachId.isThisIssue(Marker data) => data is { } && data.GUID == issueGuid;

        /// <summary>
        /// Plain attachment comments never match this identity.
        /// </summary>
        bool IAttachId.isThisMsg(Marker.BaseAttachmentComment vimAttachmentFile) => false;

        /// <summary>
        /// Both arguments must be non-null, the diff GUID must equal the stored one, and the links
        /// must be equal by CDELink.IsEquals.
        /// </summary>
        bool IAttachId.isThisMsg(Marker.DiffComment diffCmnt, Marker.CDELink cdeLink) =>
            diffCmnt is { } && cdeLink is { } &&
            diffCmnt.GUID == diffGuid && CDELink.IsEquals(this.cdeLink, cdeLink);
    }

    /// <summary>
    /// Forwards the document name and display to the wrapped viewer and answers identity checks for
    /// one diff and link.
    /// </summary>
    public class CdeAttachmentViewerCallerAdapter : IAttachmentViewerCaller
    {
        private Marker.DiffComment diff;
        private Marker.CDELink cdeLink;
        private IViewerCaller viewerCaller;
        
        public CdeAttachmentViewerCallerAdapter(Marker.DiffComment cmnt, Marker.CDELink cdeLink,
            IViewerCaller viewerCaller)
        {
            diff = cmnt;
            this.cdeLink = cdeLink;
            this.viewerCaller = viewerCaller;
        }

        bool IAttachmentViewerCaller.CheckIsThis(Marker.AttachmentComment attach) => false;

        bool IAttachmentViewerCaller.CheckIsThis(Marker.DiffComment diff, Marker.CDELink cdeLink) =>
            diff is { } && cdeLink is { } && diff.GUID == this.diff.GUID && CDELink.IsEquals(this.cdeLink, cdeLink);

        public string DocumentName => viewerCaller.DocumentName;
        
        void IViewerCaller.ShowIn(IEmbeddedViewer viewer) => viewerCaller.ShowIn(viewer);
    }
}
