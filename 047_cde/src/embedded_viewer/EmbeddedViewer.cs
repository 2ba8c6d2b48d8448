/*
 * Holds the data types and viewer items that feed an image viewer, the viewer itself, and a
 * container for stepping through a marker's attachments. An IImageViewerItem (an attachment, a CDE
 * file or a markup) is given to ImageViewer. When the viewer loads, it calls the item's LoadIn
 * with its presenter. The presenter's HasContent flag then turns the gesture system on or off and
 * refits the image. AttachmentsContainer builds viewer callers from a marker's comments, skipping
 * repeated GUIDs. While active it listens for newly added comments, moves its current item forward
 * or back, and raises OnContextChanged when the item set or the current item changes.
 */
#nullable enable
using aux;
using markup;
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using loader;
using RevisionStory;
using vim;

namespace embedded_viewer
{
    /// <summary>
    /// Immutable pair of a project revision and its CDE file; both fields are readonly and set only
    /// by the constructor.
    /// </summary>
    public struct RevisionItemStruct
    {
        public readonly ralveto.db.ProjectRev projRev;
        public readonly ICdeFile cdeFile;

        public RevisionItemStruct(ralveto.db.ProjectRev projRev, ICdeFile cdefile)
        {
            this.projRev = projRev;
            this.cdeFile = cdefile;
        }
    }
    
    /// <summary>
    /// Everything needed to show a markup; MarkupViewerItem passes the whole struct to the
    /// presenter's Load.
    /// </summary>
    public struct MarkupConfig
    {
        public MarkerComponent issue;
        public IMarkupsPack vimMarkups;
        public vim.Marker.Comment comment;
        /// <summary>
        /// Defaults to false when the constructor's last argument is omitted.
        /// </summary>
        public bool loadFromAttachment;

        public MarkupConfig(MarkerComponent issue, IMarkupsPack vimMarkups, vim.Marker.Comment comment, bool loadFromAttachment = false)
        {
            this.issue = issue;
            this.vimMarkups = vimMarkups;
            this.comment = comment;
            this.loadFromAttachment = loadFromAttachment;
        }
    }

    /// <summary>
    /// Image attachment plus a flag for 360 display; both properties have private setters, so they
    /// are fixed once constructed.
    /// </summary>
    public struct ImageAttachConfig
    {
        public MarkerAttach attach { get; private set; }
        public bool as360 { get; private set; }

        /// <summary>
        /// Takes the 360 flag from the attachment's own comment (Is360), so callers of CreateSimple
        /// don't have to choose it.
        /// </summary>
        private ImageAttachConfig(MarkerAttach imgInput) : this(imgInput, imgInput.comment.Is360) { }

        public ImageAttachConfig(MarkerAttach imgInput, bool as360)
        {
            attach = imgInput;
            this.as360 = as360;
        }

        /// <summary>
        /// Uses the attachment's Is360 flag; call the public constructor instead to override it.
        /// </summary>
        public static ImageAttachConfig CreateSimple(MarkerAttach attach)
        {
            return new ImageAttachConfig(attach);
        }
    }

    public class ImageViewer : BaseImageViewer
    {
        /// <summary>
        /// Viewer item for a marker attachment: it has no revisions and no latest-version
        /// selection, but it can be exported as an image.
        /// </summary>
        public class AttachmentImageViewerItem : AttachmentViewerItemBase, IImageViewerItem
        {
            private IIconButtonConnection? exportConnection;
            /// <summary>
            /// Field initializers run before the constructor body, and nothing in this class
            /// assigns the field afterwards, so the constructor's check sees true and creates the
            /// export connection.
            /// </summary>
            private bool isFunctionAvaliable = true;

            public AttachmentImageViewerItem(MarkerAttach attach) : base(attach)
            {
                if (isFunctionAvaliable)
                {
                    exportConnection = new IconButtonConnection(HandleExport);
                }
            }

            public override IIconButtonConnection GetExportConnection()
            {
                return exportConnection;
            }

            /// <summary>
            /// Loads the attachment directly, with null as the second argument.
            /// </summary>
            void IImageViewerItem.LoadIn(BaseImagePresenter presenter)
            {
                presenter.Load(attach, null);
            }

            /// <summary>
            /// Has no effect for attachment items.
            /// </summary>
            void IImageViewerItem.SelectRevision(NN<IRevisionItem> revisionItem)
            {

            }

            /// <summary>
            /// A fresh exporter is created for each export request.
            /// </summary>
            void HandleExport()
            {
                ExportAttachmentAsImage audio = new ExportAttachmentAsImage();
                audio.Export(attach);
            }

            /// <summary>
            /// Null tells callers this item offers no latest-version selection.
            /// </summary>
            ICanSelectMyLastVersion? IImageViewerItem.CanSelectLastVersion()
            {
                return null;   
            }
        }

        /// <summary>
        /// Viewer item for a CDE file; loading and revision selection are handed to the base class
        /// helpers.
        /// </summary>
        public class CdeImageViewerItem : CdeViewerItemBase, IImageViewerItem
        {
            public CdeImageViewerItem(ICdeFile cdeFile) : base(cdeFile)
            {

            }

            /// <summary>
            /// Returns the item itself, so the latest-version selection acts on this same file.
            /// </summary>
            ICanSelectMyLastVersion? IImageViewerItem.CanSelectLastVersion()
            {
                return this;
            }

            void IImageViewerItem.LoadIn(BaseImagePresenter presenter)
            {
                this.LoadImageIn(presenter);
            }
                
            void IImageViewerItem.SelectRevision(NN<IRevisionItem> revisionItem)
            {
                // Unwraps the NN holder before passing the revision item to the base helper.
                this.SelectRevisionInternal(revisionItem.nn);
            }
        }

        /// <summary>
        /// Viewer item for a markup; it reports no history IDs, revisions, offline state, gallery
        /// link or export, and its latest-version flag starts as true.
        /// </summary>
        public class MarkupViewerItem : IImageViewerItem
        {
            private MarkupConfig data;

            private readonly EventedProperty<bool?> IsLatestRevisionProp = new EventedProperty<bool?>(true);
            protected readonly EventedProperty<string> nameProp;
            /// <summary>
            /// One property, always null, backs both HistoryID and HistoryIDAux.
            /// </summary>
            private readonly EventedProperty<string?> nulId = new EventedProperty<string?>(null);

            public MarkupViewerItem(MarkupConfig data)
            {
                this.data = data;

                // A null issue title shows as an empty name.
                nameProp = new EventedProperty<string>(data.issue.data.Title ?? "");
            }

            void IImageViewerItem.LoadIn(BaseImagePresenter presenter)
            {
                presenter.Load(data, null);
            }
                
            void IImageViewerItem.SelectRevision(NN<IRevisionItem> revisionItem)
            {
            }

            ICanSelectMyLastVersion? IImageViewerItem.CanSelectLastVersion()
            {
                return null;
            }

            IGetEventedProperty<string?> IViewerItem.HistoryID => nulId;
            
            IGetEventedProperty<string?> IViewerItem.HistoryIDAux => nulId;
            
            void IViewerItem.Close()
            {
                
            }

            /// <summary>
            /// Consistent with CreateNewRevisionsHolder returning null below.
            /// </summary>
            bool IViewerItem.SupportsRevisions => false;

            IRevisionsHolder? IViewerItem.CreateNewRevisionsHolder()
            {
                return null;
            }

            IGetEventedProperty<string> IViewerItem.GetNameProp()
            {
                return nameProp;
            }

            IGetEventedProperty<bool?> IViewerItem.IsLatestVersionProp()
            {
                return IsLatestRevisionProp;
            }

            IconButtonConnection? IViewerItem.GetShowInCdeGalleryConnection()
            {
                return null;
            }

            IGetEventedProperty<bool>? IViewerItem.IsOfflineProp()
            {
                return null;
            }

            IGetEventedProperty<DateTime?>? IViewerItem.OfflineSyncDateProp()
            {
                return null;
            }
         
            public IIconButtonConnection? GetExportConnection()
            {
                return null;
            }

            IconToggleButtonConnection? IViewerItem.makeAvaliableOfflineConnection()
            {
                return null;
            }
        }

        /// <summary>
        /// Serialized by Unity; the container is switched on and off with the mode, and
        /// gestureTarget joins the presenter's gesture handler whenever content loads.
        /// </summary>
        [System.Serializable]
        public struct ModeData
        {
            [SerializeField]
            public ui5.ToggleActive5 container;
            [SerializeField]
            public GestureTargetHandler5 gestureTarget;
        }

        public struct InitData
        {
            public ImagePresenter presenter;
            public RevisionStory.IRevisionStoryTable? revisions;
            public ModeData modeData;
            public GestureSystem2 gestureSystem;

            public InitData(ImagePresenter presenter, RevisionStory.IRevisionStoryTable? revisions, ModeData modeData, GestureSystem2 gestureSystem)
            {
                this.presenter = presenter;
                this.revisions = revisions;
                this.modeData = modeData;
                this.gestureSystem = gestureSystem;
            }
        }

        /// <summary>
        /// Raised only by the toolbar's 360 button; the viewer does not switch modes itself, so a
        /// subscriber must act on it.
        /// </summary>
        public event Action? OnViewAs360Image;
        private readonly ImagePresenter presenter;
        private readonly ModeData modeData;
        private readonly GestureSystem2 gestureSystem;
        /// <summary>
        /// Read on every Fit, so the margins follow the current layout rather than the layout at
        /// construction time.
        /// </summary>
        private readonly Func<RectOffset> marginsGetter;

        /// <summary>
        /// Wires the four toolbar buttons, shows the mode container and subscribes to the
        /// presenter's content flag; the base class receives the item, the revision table and the
        /// panel flag.
        /// </summary>
        public ImageViewer(InitData initData, IImageViewerItem item, Func<RectOffset> marginsGetter, bool tryOpenRevisionsPanel = false) : base(item, initData.revisions, tryOpenRevisionsPanel)
        {
            this.presenter = initData.presenter;
            this.modeData = initData.modeData;
            this.gestureSystem = initData.gestureSystem;
            this.marginsGetter = marginsGetter;

            ImageToolbarConnection toolBarConnection = new ImageToolbarConnection()
            {
                zoomIn = new IconButtonConnection(HandleZoomIn),
                zoomOut = new IconButtonConnection(HandleZoomOut),
                fitToScreen = new IconButtonConnection(Fit),
                viewAs360Image = new IconButtonConnection(ViewAs360Image)
            };
            this.toolbarConnection.imageToolbarConnection = toolBarConnection;

            this.Toggle(true);
            this.Subscribe();
        }

        private void ViewAs360Image()
        {
            OnViewAs360Image?.Invoke();
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            // Registered through SetHandlerAndCall, so the handler is tied to the presenter's
            // content flag from construction on.
            presenter.HasContent.SetHandlerAndCall(HandleLoadedChanged);
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            // Must remove the same handler that Subscribe registered, or closed viewers keep
            // reacting to presenter changes.
            presenter.HasContent.OnChanged -= HandleLoadedChanged;
        }

        /// <summary>
        /// When content arrives, the gesture handler list is rebuilt from the presenter's handler
        /// and the mode target. The gesture system's active state then follows the loaded flag, and
        /// Fit runs in both cases; with no content, Fit only resets margins.
        /// </summary>
        private void HandleLoadedChanged(bool loaded)
        {
            if (loaded)
            {
                gestureSystem.Refresh(new List<IGestureHandler2>() { presenter.GetGestureHandler() ,
                    modeData.gestureTarget
                });
            }

            gestureSystem.SetActive(loaded);
            this.Fit();
        }

        private void Toggle(bool modeActive)
        {
            modeData.container.SetState(modeActive);
        }

        /// <summary>
        /// Margins are applied on every call; the image itself is refit only while gestures are
        /// active, which happens only after content has loaded. A null getter passes null margins.
        /// </summary>
        private void Fit()
        {
            presenter.SetMargins(marginsGetter?.Invoke());

            if (gestureSystem.IsActive)
            {
                presenter.Fit();
            }
        }
        
        /// <summary>
        /// Zoom is ignored until the gesture system is active, for example before the image loads.
        /// </summary>
        private void HandleZoomOut()
        {
            if (gestureSystem.IsActive)
            {
                presenter.ZoomOut();
            }
        }

        private void HandleZoomIn()
        {
            if (gestureSystem.IsActive)
            {
                presenter.ZoomIn();
            }
        }
        
        /// <summary>
        /// The operation argument is unused; the item decides what to load into the presenter.
        /// </summary>
        protected override void Load(Operation op)
        {
            item.LoadIn(presenter);
        }

        /// <summary>
        /// Order matters: after clearing the presenter, HandleLoadedChanged(false) deactivates
        /// gestures so the toolbar buttons stop acting on an empty presenter.
        /// </summary>
        public override void Close()
        {
            base.Close();
            this.Toggle(false);
            presenter.AbortLoadingAndClear();
            HandleLoadedChanged(false);
        }
    }
    /// <summary>
    /// Ordered list of viewer callers built from one marker's comments, with a current pointer for
    /// next and previous navigation.
    /// </summary>
    public class AttachmentsContainer : IItemsContainer
    {
        public event Action? OnContextChanged;

        /// <summary>
        /// Returns null when the requested attachment produced no caller, so callers never get a
        /// container without a current item.
        /// </summary>
        public static IItemsContainer? CreateIfValid(Marker marker, Marker.AttachmentComment attach)
        {
            IItemsContainer result = new AttachmentsContainer(marker, attach);
            if (result.GetCurrent() != null)
            {
                return result;
            }
            return null;
        }
        
        /// <summary>
        /// Same check as above, matching on a diff comment and its CDE link.
        /// </summary>
        public static IItemsContainer? CreateIfValid(Marker marker, Marker.DiffComment diff, Marker.CDELink link)
        {
            IItemsContainer result = new AttachmentsContainer(marker, diff, link);
            if(result.GetCurrent() != null)
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Callers in the order their comments were processed; messagesGUIDs records every comment
        /// GUID already seen, including those that produced no caller.
        /// </summary>
        List<IAttachmentViewerCaller> items = new List<IAttachmentViewerCaller>();
        HashSet<Guid> messagesGUIDs = new HashSet<Guid>();

        private IAttachmentViewerCaller? current;
        private Marker marker;

        private AttachmentsContainer(Marker marker, Marker.AttachmentComment attach)
        {
            this.marker = marker;
            this.AddAttachmentsFromComments(marker, marker.notNullComments());
            // Current stays null if no caller matches; OnContextChanged raised during construction
            // reaches no one yet.
            this.current = items.Find(caller => caller.CheckIsThis(attach));
        }

        /// <summary>
        /// Unlike the other constructor this one is public, so a container built directly may have
        /// a null current item.
        /// </summary>
        public AttachmentsContainer(Marker marker, Marker.DiffComment diff, Marker.CDELink link)
        {   
            this.marker = marker;
            this.AddAttachmentsFromComments(marker, marker.notNullComments());
            this.current = items.Find(caller => caller.CheckIsThis(diff, link));
        }

        /// <summary>
        /// Removing the handler before adding it keeps repeated Activate calls from subscribing
        /// twice; the sync request may then add comments through HandleCommentsAdded.
        /// </summary>
        void IItemsContainer.Activate()
        {
            Marker.api.OnCurrentMarkerAddedComments -= this.HandleCommentsAdded;
            Marker.api.OnCurrentMarkerAddedComments += this.HandleCommentsAdded;
            Markers2.Instance.SyncComments(marker, null);
        }

        void IItemsContainer.Deactivate()
        {
            Marker.api.OnCurrentMarkerAddedComments -= this.HandleCommentsAdded;
        }
        
        IViewerCaller? IItemsContainer.GetCurrent()
        {
            return this.current;
        }

        void IItemsContainer.GoNext()
        {
            this.TrySetConsecutiveItemAsCurrent(true);
        }

        void IItemsContainer.GoPrevious()
        {
            this.TrySetConsecutiveItemAsCurrent(false);
        }

        /// <summary>
        /// A missing neighbour gives a false flag and a null document name in that direction.
        /// </summary>
        void IItemsContainer.GetNextPreviousState(out NextPrevData? state)
        {
            IAttachmentViewerCaller? nextCaller = this.GetConsecutive(true);
            IAttachmentViewerCaller? prevCaller = this.GetConsecutive(false);

            state = new NextPrevData(nextCaller != null, prevCaller != null, nextCaller?.DocumentName, prevCaller?.DocumentName);
        }

        /// <summary>
        /// Reports a zero-based position and the item count, for example (1, 3) when the second of
        /// three items is current, or -1 if current is not in the list.
        /// </summary>
        void IItemsContainer.GetCurrentIndex(out IndexData? state)
        {
            state = new IndexData(GetCurrentIndex(), items.Count);
        }

        bool IItemsContainer.IsIssueItems()
        {
            return true;
        }

        private int GetCurrentIndex()
        {
            return items.FindIndex(v => v == current);
        }

        /// <summary>
        /// When there is no neighbour in that direction, the current item stays the same and no
        /// event is raised.
        /// </summary>
        private void TrySetConsecutiveItemAsCurrent(bool next)
        {
            IAttachmentViewerCaller? caller = this.GetConsecutive(next);

            if (caller != null)
            {
                this.current = caller;
                OnContextChanged?.Invoke();
            }
        }
        
        /// <summary>
        /// The neighbour lookup is left to FindConsecutiveElem; a null result means no move.
        /// </summary>
        private IAttachmentViewerCaller? GetConsecutive(bool next)
        {
            return this.items.FindConsecutiveElem(current, next);
        }

        /// <summary>
        /// HashSet.Add returns false for a GUID already present, so repeated comments are dropped.
        /// ToList runs this filter exactly once. Each remaining comment can expand into several
        /// holders, and only non-null callers are kept. OnContextChanged fires once, and only if at
        /// least one caller was added.
        /// </summary>
        private void AddAttachmentsFromComments(Marker marker, List<vim.Marker.Comment> comments)
        {
            bool anyItemWasAdded = false;

            // Skip comments whose Guid is already in messagesGUIDs hash
            List<vim.Marker.Comment> filteredComments = comments.Where(cmnt => messagesGUIDs.Add(cmnt.GUID)).ToList();

            foreach (Chat.IHasEmbeddedViewer item in filteredComments.SelectMany(cmnt => SingletonShared<IPlatformSpecific>.Instance.Convert2CallerHolder(marker, cmnt)))
            {
                IAttachmentViewerCaller? kit = item.TryGetEmbeddedViewerCaller();
                if (kit != null)
                {
                    this.items.Add(kit);
                    anyItemWasAdded = true;
                }
            }

            if (anyItemWasAdded)
            {
                OnContextChanged?.Invoke();
            }
        }

        /// <summary>
        /// Comments for other markers and null lists are ignored.
        /// </summary>
        private void HandleCommentsAdded(Marker marker, List<vim.Marker.Comment> comments)
        {
            if (this.marker == marker && comments != null)
            {
                this.AddAttachmentsFromComments(marker, comments);
            }
        }
    }
    
    /// <summary>
    /// Pairs sheet-mode data of any type with a page; both are set only by the constructor.
    /// </summary>
    public struct SheetModeInput<DATA>
    {
        public DATA data { get; private set; }
        public Page page { get; private set; }

        public SheetModeInput(DATA data, Page page)
        {
            this.data = data;
            this.page = page;
        }
    }
}
