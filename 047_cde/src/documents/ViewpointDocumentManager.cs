/*
 * Defines the nodes of a viewpoint tree: a leaf ViewpointNode that wraps one document and optional
 * camera data, a titled catalog node, and a root catalog with an empty title. A viewpoint's Title
 * and Order read and write through its document, and Order is cached after its first read. Fly
 * mode and camera height come from RawData5 when it is present.
 */
using UnityEngine;
using static ralveto.Project;

namespace documents
{
    public sealed class ViewpointNode : DocumentNode
    {
        private IDocument _document;
        /// <summary>
        /// Holds the order parsed from the document's ViewOrder description; it stays null until
        /// the first read.
        /// </summary>
        private int? cachedOrder = null;
        public override IDocument Document
        {
            get => _document;
            protected internal set
            {
                // Reassigning the same document keeps the current Id.
                if (_document == value) return;
                _document = value;
                ResetId();
            }
        }

        public bool IsRawDataValid { get; set; }
        public vim.SViewPoint5 RawData5 { get; set; }
        
        public override int Order {
            get
            {
                // A missing description gives -1. A non-numeric one gives 0, because int.TryParse
                // sets its out value to 0 when it fails.
                if (!cachedOrder.HasValue)
                {
                    var orderPropDesc =  Document.GetDesc("ViewOrder");
                    var vc = -1;
                    if (orderPropDesc != null)
                        int.TryParse(orderPropDesc, out vc);
                    cachedOrder = vc;
                }
                return cachedOrder.Value; }
            // Writes the value to the document as text, and later reads return the cached value
            // without re-reading the document.
            internal set
            {
                if (Order != value)
                {
                    cachedOrder = value;
                    Document.SetDesc("ViewOrder", value.ToString());
                }
            }
        }
        
        public override string Title
        { 
            // The title is the last element of the document path; with no document it is empty.
            get => Document == null ? string.Empty : Document.path[Document.path.Count-1];
            set
            {
                if(Document == null || Document.path[Document.path.Count-1] == value)
                   return;
                // Renaming edits the document's path list in place, then resets the Id.
                Document.path[Document.path.Count-1] = value;
                ResetId();
            }
        }

        /// <summary>
        /// Unknown marks the viewpoint type as not yet computed.
        /// </summary>
        private SceneChangeTypeEnum _viewpointFilterType = SceneChangeTypeEnum.Unknown;

        public ViewpointNode(IDocument data) : base(DocumentNodeTypeEnum.Item)
        {
            Document = data;
            IsRawDataValid = true;
        }

        /// <summary>
        /// A viewpoint is a leaf and has no children.
        /// </summary>
        public override int ChildrenCount => 0;
        public override INode GetChild(int index) => null;
        public override int IndexOf(INode child) => 0;


        public SceneChangeTypeEnum ViewpointType
        {
            get
            {
                // Computed once: Sheet is set if a sheet GUID exists and SectionCut if there is at
                // least one section, so both may be set. None remains when RawData5 is null or has
                // neither. Later changes to RawData5 are not reflected.
                if (_viewpointFilterType == SceneChangeTypeEnum.Unknown)
                {
                    _viewpointFilterType = SceneChangeTypeEnum.None;
                    if (RawData5 != null)
                    {
                        if (!string.IsNullOrEmpty(RawData5.sheetGuid))
                            _viewpointFilterType |= SceneChangeTypeEnum.Sheet;

                        if (RawData5.sections != null && RawData5.sections.Count >0)
                            _viewpointFilterType |= SceneChangeTypeEnum.SectionCut;
                        
                    }
                }
                return _viewpointFilterType;
            }
        }

        /// <summary>
        /// Fly mode is the inverse of walkMode; without raw data it reads as true and setting it
        /// does nothing.
        /// </summary>
        public bool FlyMode
        {
            get
            {
                if (RawData5 == null)
                    return true;
                return !RawData5.walkMode;
            }
            set
            {
                if (RawData5 == null || FlyMode == value) 
                    return;
                RawData5.walkMode = !value;
            }
        }
        
        /// <summary>
        /// Without raw data, the height comes from the current settings and writes are ignored;
        /// values approximately equal to the current one are not written.
        /// </summary>
        public float CameraHeight
        {
            get
            {
                if (RawData5 == null)
                {
                    return SettingsServiceBase.Instance.CurrentSettings.CameraHeight;
                }
                return RawData5.cameraHeight;
            }
            set
            {
                if (RawData5 == null || Mathf.Approximately(RawData5.cameraHeight, value)) return;
                RawData5.cameraHeight = value;
            }
        }
    }

    /// <summary>
    /// A catalog with a given title; the protected constructor lets the root pass its own node
    /// type.
    /// </summary>
    public class ViewpointCatalogNode : CatalogNode
    {
        public ViewpointCatalogNode(string title) : base(DocumentNodeTypeEnum.Catalog)
        {
            Title = title;
        }

        protected ViewpointCatalogNode(DocumentNodeTypeEnum type) : base(type)
        {
        }
    }

    public sealed class ViewpointRootNode : ViewpointCatalogNode
    {
        public ViewpointRootNode() : base(DocumentNodeTypeEnum.Root)
        {
            Title = string.Empty;
        }
    }
}
