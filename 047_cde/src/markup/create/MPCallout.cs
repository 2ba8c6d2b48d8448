/*
 * Implements a callout shape made of a rotatable text rectangle plus a pointer. The pointer runs
 * in two segments, from jointStart on the rectangle to positionJoint and from there to the
 * arrowhead at positionEnd. There are ten handles: 0 to 7 sit on the rectangle via
 * MPRect.GetHandlePosition, 8 is the joint and 9 is the arrowhead. Rectangle edits go through
 * innerData.SetPositionByArrowheadAndRectCenter, which keeps the arrowhead where it is, and sizes
 * that turn negative while dragging are flipped back to positive on mouse up. Whether the callout
 * has a border is saved to and loaded from PlayerPrefs under a key built from the "callout" save
 * key.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using vim;
using UnityEngine.Assertions;
using static aux.MarkupHelper;
using Vector2 = UnityEngine.Vector2;


namespace markup.create
{
    public class MPCallout : SingleEditableMarkupShape<CalloutMarkupData>, ICreatableByDrag
    {
        public override StatActionType? StatisticsEvent => StatActionType.PlacedText;
        
        protected override string ShapeSaveKey => "callout";

        protected override bool HasDefaultOpacity => true;

        protected override Save.TextAndBackgroundBucket GetTextAndBackgroundBucket => Save.TextAndBackgroundBucket.CalloutAndText;

        /// <summary>
        /// Indices 0 to 7 belong to the rectangle, and these two come after them, giving
        /// HANDLES_COUNT of 10.
        /// </summary>
        private const int JOINT_HANDLE_INDEX = 8;
        private const int ARROWHEAD_HANDLE_INDEX = 9;
        private const int HANDLES_COUNT = 10;
    
        /// <summary>
        /// Holds one line per polygon vertex, placed along the polygon edges when the selection is
        /// drawn.
        /// </summary>
        public List<ISelectionLine> spawnedRectLines = new List<ISelectionLine>();        
        private ISelectionLine jointLine = null;
        private ISelectionLine arrowLine = null;

        public Vector2 position { get { return innerData.position; } }
        public Vector2 size { get { return innerData.size; } }
        public Polygon polygon { get { return innerData.polygon; } }
        public Vector2 positionJoint { get { return innerData.positionJoint; } }
        public Vector2 positionEnd { get { return innerData.positionEnd; } }
        public Vector2 jointStart { get { return innerData.jointStart; } }
        private int jointEdgeIndex { get { return innerData.jointEdgeIndex; } }

        public float rotation { get { return innerData.rotation; } }

        public float rotationRad { get { return innerData.rotationRad; } }

        public MPCallout(CalloutMarkupData baseData, IUIData auxData) : base(baseData, auxData) { }

        public void SetPosition(Vector2 position, Vector2 size, float rotation, Vector2 positionJoint, Vector2 positionEnd)
        {
            innerData.SetPosition(position, size, rotation, positionJoint, positionEnd);
        }

        public override IPositionData GetCurrentPositionData()
        {
            return new PositionData(position, size, rotation, positionJoint, positionEnd);
        }

        public override void SetPositionFromData(IPositionData pData)
        {
            var data = pData as PositionData;
            if (data != null)
                SetPosition(data.position, data.size, data.rotation, data.positionJoint, data.positionEnd);
        }

        public override Vector2 GetMassCenter()
        {
            // The mass center is the arrowhead tip rather than the rectangle center.
            return positionEnd;
        }


        public override void DrawSelection()
        {
            if (!selectionChanged) return;
            selectionChanged = false;
            // All selection lines are spawned lazily on the first draw after a change and are then
            // only repositioned, and each creation sets refreshRect.
            if (spawnedRectLines.Any() == false)
            {
                for (int i = 0; i < polygon.vcount; ++i)
                {
                    var line = uidata.SpawnLine();
                    spawnedRectLines.Add(line);
                }
                refreshRect = true;
            }
            if (jointLine == null)
            {
                jointLine = uidata.SpawnLine();
                refreshRect = true;
            }
            if (arrowLine == null)
            {
                arrowLine = uidata.SpawnLine();
                refreshRect = true;
            }
            // The joint line goes from the rectangle's jointStart to the joint, and the arrow line
            // goes from the joint to the tip.
            jointLine.SetPosition(relative2gui(jointStart), relative2gui(positionJoint));
            arrowLine.SetPosition(relative2gui(positionJoint), relative2gui(positionEnd));

            PositionLines(polygon.edges, spawnedRectLines);
            if (isHandlesVisible)
                RedrawHandles();
        }

        public HandleData GetCreationHandleData()
        {
            // Requests handle index -1 instead of one of the ten regular handle indices.
            return GetHandleByIndex(new HandleIndex(-1));
        }

        public void SetPositionByDragStart(Vector2 pos, float imgPixelWidth)
        {
            // The default size of 250 by 50 pixels is converted into image-relative units, for
            // example imgPixelWidth 1000 gives (0.25, 0.05). The arrowhead and the rectangle
            // center both start at the press point.
            Vector2 defaultSize = new Vector2(250, 50) / imgPixelWidth;
            innerData.SetPositionByArrowheadAndRectCenter(pos,pos,defaultSize);
        }
        
        public override void Move(Vector2 offset)
        {
            // If the text area was the last thing selected, only the rectangle moves and the
            // arrowhead stays fixed. Otherwise the center, the joint and the tip all shift
            // together.
            if (innerData.lastSelectedByTextArea)
            {
                innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + offset, size);
            }
            else
            {
                SetPosition(position + offset, size, rotation, positionJoint + offset, positionEnd + offset);
            }
        }

        public override Vector2 GetHandlePosition(HandleIndex handle)
        {
            if(handle.isNormal)
            {
                // Indices below the joint handle are the eight rectangle handles.
                if (handle.val < JOINT_HANDLE_INDEX)
                    return MPRect.GetHandlePosition(handle, polygon);
                if(handle.val == JOINT_HANDLE_INDEX)
                    return positionJoint;
                if (handle.val == ARROWHEAD_HANDLE_INDEX)
                    return positionEnd;
            }
            // Reached for handles that are not normal and for normal indices above 9.
            Debug.LogError("wrong GetHandlePosition call");
            return new Vector2(0, 0);
        }

        protected override int InnerGetHandlesCount()
        {
            return HANDLES_COUNT;
        }

        public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
        {
            // The mouse delta is rotated by -rotationRad into the rectangle's own axes, so size
            // changes follow the rotated sides while center shifts stay in world space.
            var diff = p2 - p1;
            var localDiff = Math2d.RotateVertex(diff, -rotationRad);
            switch (handle)
            {
                // Corner handles (0, 2, 4, 6) move the center by half the world delta and change
                // the size by the local delta, with the signs set per corner so the opposite
                // corner stays in place. For example, with no rotation, handle 4 dragged by (0.1,
                // 0.2) moves the center by (0.05, 0.1) and grows the size by (0.1, 0.2).
                case 0:
                    innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + diff / 2, size - localDiff);
                    break;
                case 1:
                    // Side handles (1, 3, 5, 7) keep only one local axis of the delta and rotate
                    // that part back to world space, so the center moves by half of it along the
                    // rectangle's side only.
                    var localHorDiff = new Vector2(0, localDiff.y);
                    var horDiff = Math2d.RotateVertex(localHorDiff, rotationRad) / 2;
                    innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + horDiff, size - localHorDiff);
                    break;
                case 2:
                    var localVerDiff = new Vector2(localDiff.x, -localDiff.y);
                    innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + diff / 2, size + localVerDiff);
                    break;
                case 3:
                    var localVerHorDiff = new Vector2(localDiff.x, 0);
                    var verHorDiff = Math2d.RotateVertex(localVerHorDiff, rotationRad) / 2;
                    innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + verHorDiff, size + localVerHorDiff);
                    break;
                case 4:
                    innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + diff / 2, size + localDiff);
                    break;
                case 5:
                    var localDiagHorDiff = new Vector2(0, localDiff.y);
                    var diagHorDiff = Math2d.RotateVertex(localDiagHorDiff, rotationRad) / 2;
                    innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + diagHorDiff, size + localDiagHorDiff);
                    break;
                case 6:
                    var localDiagVerDiff = new Vector2(-localDiff.x, localDiff.y);
                    innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + diff / 2, size + localDiagVerDiff);
                    break;
                case 7:
                    var localDiagVerHorDiff = new Vector2(localDiff.x, 0);
                    var diagVerHorDiff = Math2d.RotateVertex(localDiagVerHorDiff, rotationRad) / 2;
                    innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + diagVerHorDiff, size - localDiagVerHorDiff);
                    break;
                case 8:
                    // The joint and arrowhead handles move only their own point by the raw delta,
                    // and the rectangle is left as it is.
                    SetPosition(position, size, rotation, positionJoint + diff, positionEnd);
                    break;
                case 9:
                    SetPosition(position, size, rotation, positionJoint, positionEnd + diff);
                    break;
            }
        }

        public override void OnMouseUp()
        {
            base.OnMouseUp();
            // Dragging a handle past the opposite side leaves negative size components. Here they
            // are made positive with the same center and tip, for example (-0.2, 0.1) becomes
            // (0.2, 0.1), and nothing is rewritten if no component is negative.
            var size = this.size;
            bool hasNegatives = false;
            if (size.x < 0)
            {
                size.x = -size.x;
                hasNegatives = true;
            }
            if (size.y < 0)
            {
                size.y = -size.y;
                hasNegatives = true;
            }
            if (hasNegatives)
            {
                innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position, size);
            }            
        }
        
        public override bool IsClickedOnText(Vector2 pos)
        {
            // Only a point inside the rectangle polygon counts as a hit on the text, and the
            // pointer segments do not.
            if (polygon.IsPointInside(pos))
            {
                return true;
            }
            return false;
        }

        public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData)
        {
            inspectors.HandleShowCallout(this, dummyInspector, openData);
        }

        protected override void ReleaseSelection()
        {
            base.ReleaseSelection();
            RecycleItems(spawnedRectLines);
            RecycleLine(ref jointLine);
            RecycleLine(ref arrowLine);
        }

        public override bool hasCalloutBorder
        {
            get
            {
                return innerData.hasCalloutBorder;
            }
            set
            {
                // The setter writes through innerData.SetCalloutBorder instead of storing a local
                // field.
                innerData.SetCalloutBorder(value);
            }
        }

        private string keyHasBorder
        {
            get
            {
                // Builds the PlayerPrefs key from the shape save key, shared by SaveProps and
                // LoadProps.
                return Save.GetKey(this.ShapeSaveKey, "hasCalloutBorder");
            }
        }

        public override void Scale(float mod)
        {
            base.Scale(mod);
            textSize *= mod;
            strokeThickness *= mod;
            // Rotation stays the same, while positions, size, text size and stroke thickness are
            // all multiplied by mod.
            SetPosition(position * mod, size * mod, rotation, positionJoint * mod, positionEnd * mod);
        }

        public override void SaveProps()
        {
            base.SaveProps();
            PlayerPrefs.SetInt(keyHasBorder, hasCalloutBorder ? 1 : 0);
        }

        public override void LoadProps()
        {
            base.LoadProps();
            // If nothing has been saved yet the default is 1, so a new callout has a border.
            hasCalloutBorder = PlayerPrefs.GetInt(keyHasBorder, 1) == 1 ? true : false;
        }

        /// <summary>
        /// Snapshot of the five values that SetPositionFromData passes back into SetPosition.
        /// </summary>
        public class PositionData : IPositionData
        {
            public Vector2 position;
            public Vector2 size;
            public float rotation;
            public Vector2 positionJoint;
            public Vector2 positionEnd;

            public PositionData(Vector2 position, Vector2 size, float rotation, Vector2 positionJoint, Vector2 positionEnd)
            {
                this.position = position;
                this.size = size;
                this.rotation = rotation;
                this.positionJoint = positionJoint;
                this.positionEnd = positionEnd;
            }
        }
    }
}
