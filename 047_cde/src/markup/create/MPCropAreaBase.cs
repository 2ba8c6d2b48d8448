/*
 * Implements an abstract axis-aligned crop rectangle with its center and size stored in innerData.
 * It has eight resize handles taken from MPRect.GetHandlePosition and no rotation handle. When
 * drawOuterArea is on, RefreshOuterArea lays out four panels over the image outside the crop
 * bounds. Subclasses create, release and place these panels through TryToSpawnPanels,
 * TryToReleasePanels and SetPanelPositionAndSize. A creation drag starts at zero size on the press
 * point and then moves handle 4.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using vim;
using static aux.MarkupHelper;
using Vector2 = UnityEngine.Vector2;


namespace markup.create
{
    public abstract class MPCropAreaBase : SingleEditableMarkupShape<CropMarkupData>
    {
        private const int TOP_RIGHT = 4;
        private const int HANDLES_COUNT = 8;

        public Vector2 size { get { return innerData.size; } }
        public Vector2 center { get { return innerData.center; } }
        public Polygon polygon { get { return innerData.polygon; } }
        public override StatActionType? StatisticsEvent => StatActionType.PlacedCrop;
        
        protected override string ShapeSaveKey => "MPViewPort";

        /// <summary>
        /// The setter refreshes the outer panels only when the value actually changes.
        /// </summary>
        public bool drawOuterArea
        {
            get
            {
                return _drawOuterArea;
            }
            set
            {
                if (_drawOuterArea != value)
                {
                    _drawOuterArea = value;
                    RefreshOuterArea();
                }
            }
        }

        private bool _drawOuterArea = false;
        public virtual void SetOuterPanelsAlpha(bool transparent)
        {
            transparentPanels = transparent;
        }

        /// <summary>
        /// Implemented by subclasses; RefreshOuterArea keeps it in step with drawOuterArea.
        /// </summary>
        protected abstract bool isOuterCropAreaEnabled { get; set; }

        public List<ISelectionLine> spawnedLines = new List<ISelectionLine>();
        protected bool transparentPanels = true;
        protected const float alphaWhenTransparent = 0.7f;

        public MPCropAreaBase(CropMarkupData baseData, IUIData auxData, Vector2 positionCenter, Vector2 pSize)
            :base(baseData, auxData)
        {
            // The initial center and size are written through SetPosition, so innerData already
            // has geometry before the first draw.
            SetPosition(positionCenter, pSize);
        }
        
        public override Vector2 GetMassCenter()
        {
            return center;
        }

        public override void DrawSelection()
        {
            if (!selectionChanged) return;
            selectionChanged = false;
            // One selection line per polygon vertex is spawned on the first draw after a change
            // and then only repositioned.
            if (spawnedLines.Any() == false)
            {
                for (int i = 0; i < polygon.vcount; ++i)
                {
                    var line = uidata.SpawnLine();
                    spawnedLines.Add(line);
                }
                refreshRect = true;
            }

            PositionLines(polygon.edges, spawnedLines);
            if (isHandlesVisible)
                RedrawHandles();
        }

        public HandleData GetCreationHandleData()
        {
            // Creation drags the TOP_RIGHT handle, index 4, which in DragHandle grows the size by
            // the full delta while the opposite corner stays at the press point.
            return GetHandleByIndex(new HandleIndex(TOP_RIGHT));
        }

        public void SetPositionByDragStart(Vector2 pos, float imgWidth)
        {
            // Starts with zero size at the press point, and the first handle drag gives it its
            // extent.
            SetPosition(pos, Vector2.zero);
        }

        public void RefreshOuterArea()
        {

            // Syncs the subclass flag before the panels are spawned or released.
            if (isOuterCropAreaEnabled != drawOuterArea)
                isOuterCropAreaEnabled = drawOuterArea;

            if (drawOuterArea)
            {
                // refreshRect is set only when panels were actually spawned, and the same applies
                // to the release branch below.
                if (TryToSpawnPanels())
                    refreshRect = true;

                // Relative coordinates run from 0 to 1 across the width and from 0 to ratio up the
                // height, for example an image size of (1000, 500) gives ratio 0.5.
                float ratio = imgSize.y / imgSize.x;

                var bounds = GetBounds();
                float pixelWidth = Mathf.Ceil(imgSize.x);
                float pixelHeight = Mathf.Ceil(imgSize.y);
                
                // Panel 0 covers x from 0 to bounds.xMin over the full height. It is widened by
                // pixelWidth on its outer side and by pixelHeight at both ends, so it reaches past
                // the image.
                Vector2 topPos = relative2gui(new Vector2(0, ratio)) - new Vector2(pixelWidth, pixelHeight);
                Vector2 topSize = relative2guiSize(new Vector2(bounds.xMin, ratio)) + new Vector2(pixelWidth, pixelHeight * 2);
                SetPanelPositionAndSize(0, topPos, topSize);

                // Panel 1 covers the crop's x range above bounds.yMax, and its x is taken from the
                // end of panel 0 so the two share an edge exactly.
                Vector2 rightPos = relative2gui(new Vector2(bounds.xMin, ratio));
                rightPos.x = topPos.x + topSize.x;
                Vector2 rightSize = relative2guiSize(new Vector2(bounds.xMax - bounds.xMin, ratio - bounds.yMax));
                rightPos -= new Vector2(0, pixelHeight);
                rightSize += new Vector2(0, pixelHeight);
                SetPanelPositionAndSize(1, rightPos, rightSize);

                // Panel 2 covers the crop's x range below bounds.yMin and also starts where panel
                // 0 ends.
                Vector2 bottomPos = relative2gui(new Vector2(bounds.xMin, bounds.yMin));
                bottomPos.x = topPos.x + topSize.x;
                Vector2 bottomSize = relative2guiSize(new Vector2(bounds.xMax - bounds.xMin, bounds.yMin));
                bottomSize += new Vector2(0, pixelHeight);
                SetPanelPositionAndSize(2, bottomPos, bottomSize);

                // Panel 3 covers x from bounds.xMax to 1 over the full height, starting where
                // panel 1 ends, with the same outward padding as panel 0.
                Vector2 leftPos = relative2gui(new Vector2(bounds.xMax, ratio));
                leftPos.x = rightPos.x + rightSize.x;
                Vector2 leftSize = relative2guiSize(new Vector2(1 - bounds.xMax, ratio));
                leftPos -= new Vector2(0, pixelHeight);
                leftSize += new Vector2(pixelWidth, pixelHeight * 2);
                SetPanelPositionAndSize(3, leftPos, leftSize);

            }
            else
            {
                if (TryToReleasePanels())
                    refreshRect = true;
            }
        }

        public void SetPosition(Vector2 positionCenter, Vector2 pSize)
        {
            innerData.SetPosition(positionCenter, pSize);
        }
        public override void Move(Vector2 offset)
        {
            SetPosition(center + offset, size);
        }
        public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
        {
            // Uses the same handle layout as the callout, without rotation. Corner handles move
            // the center by half the delta and change the size by the full delta so the opposite
            // corner stays fixed, for example handle 0 dragged by (0.1, 0.1) moves the center by
            // (0.05, 0.05) and shrinks the size by (0.1, 0.1). Side handles use only one axis.
            var diff = p2 - p1;
            switch (handle)
            {
                case 0:
                    SetPosition(center + diff / 2, size - diff);
                    break;
                case 1:
                    var diffHor = new Vector2(0, diff.y);
                    var horOffset = diffHor / 2;
                    SetPosition(center + horOffset, size - diffHor);
                    break;
                case 2:
                    var diffVer = new Vector2(diff.x, -diff.y);
                    SetPosition(center + diff / 2, size + diffVer);
                    break;
                case 3:
                    var diffVerHor = new Vector2(diff.x, 0);
                    var verHorOffset = diffVerHor / 2;
                    SetPosition(center + verHorOffset, size + diffVerHor);
                    break;
                case 4:
                    SetPosition(center + diff / 2, size + diff);
                    break;
                case 5:
                    var diagHorDiff = new Vector2(0, diff.y);
                    var diagHorOffset = diagHorDiff / 2;
                    SetPosition(center + diagHorOffset, size + diagHorDiff);
                    break;
                case 6:
                    var diagVerDiff = new Vector2(-diff.x, diff.y);
                    SetPosition(center + diff / 2, size + diagVerDiff);
                    break;
                case 7:
                    var diagVerHorDiff = new Vector2(diff.x, 0);
                    var diagVerHorOffset = diagVerHorDiff / 2;
                    SetPosition(center + diagVerHorOffset, size - diagVerHorDiff);
                    break;
            }
        }

        public override void OnMouseUp()
        {
            base.OnMouseUp();
            // Dragging past the opposite side makes the size negative. Here it is made positive
            // again around the same center, and only if a component was negative.
            var size = this.size;
            bool hasNegatives = false;
            if(size.x < 0)
            {
                size.x = -size.x;
                hasNegatives = true;
            }
            if(size.y < 0)
            {
                size.y = -size.y;
                hasNegatives = true;
            }
            if(hasNegatives)
            {
                SetPosition(this.center, size);
            }            
        }

        public override bool IsRotationHandler(int handleIndx)
        {
            return false;
        }

        protected override int InnerGetHandlesCount()
        {
            // Two handles per polygon edge, so a four-edge rectangle gives eight.
            return polygon.edges.Length * 2;
        }

        public override Vector2 GetHandlePosition(HandleIndex handle)
        {
            return MPRect.GetHandlePosition(handle, polygon);
        }

        
        protected abstract bool TryToSpawnPanels();
        protected abstract bool TryToReleasePanels();
        protected abstract void SetPanelPositionAndSize(int index, Vector2 position, Vector2 size);

        protected override void ReleaseSelection()
        {
            base.ReleaseSelection();
            RecycleItems(spawnedLines);
        }

        public override void CallInspector(IHasInspectors manager, bool dummyInspector, InspectorOpenData openData) {}

        public override IPositionData GetCurrentPositionData()
        {
            // Rotation is always stored as 0, and SetPositionFromData reads back only the center
            // and size.
            return new PositionData(center, size, 0);
        }

        public override void SetPositionFromData(IPositionData pData)
        {
            var data = pData as PositionData;
            if (data != null)
                SetPosition(data.position, data.size);
        }
        
        /// <summary>
        /// The constructor fills position (the center), size and rotation only.
        /// </summary>
        public class PositionData : IPositionData
        {
            public Vector2 position;
            public Vector2 size;
            public float rotation;
            public Vector2 positionJoint;
            public Vector2 positionEnd;

            public PositionData(Vector2 position, Vector2 size, float rotation)
            {
                this.position = position;
                this.size = size;
                this.rotation = rotation;
            }
        }
    }
}
