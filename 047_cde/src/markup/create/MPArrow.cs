/*
 * Implements an editable two-point markup shape that is drawn either as an arrow or as a plain
 * line. Its geometry lives in innerData.position, an Edge whose endpoints p1 and p2 are read
 * through the properties below. A creation drag first puts both endpoints on the press point and
 * then moves the second handle. Handle drags go through SetPosition2, which snaps the direction to
 * 15-degree steps while Shift is held. The save key and the thickness bucket choose between line
 * and arrow from the arrowheads, unless LoadArrowProps or LoadLineProps force one during a
 * LoadProps call.
 */
using UnityEngine;
using static aux.MarkupHelper;
using vim;
using Vector2 = UnityEngine.Vector2;


namespace markup.create
{
    public class MPArrow : SingleEditableMarkupShape<ArrowMarkupData>, ICreatableByDrag
    {
        private const int FIRST_HANDLE = 0;
        private const int SECOND_HANDLE = 1;
        /// <summary>
        /// Midpoint of the two endpoints, for example p1 (0,0) and p2 (2,4) give (1,2).
        /// </summary>
        public Vector2 Position { get { return (position.p2 + position.p1) / 2; } }
        public Vector2 pos1 { get { return position.p1; } }
        public Vector2 pos2 { get { return position.p2; } }

        public Edge position { get { return innerData.position; } }
        public override StatActionType? StatisticsEvent => StatActionType.PlacedArrow;

        protected override string ShapeSaveKey
        {
            get
            {
                // The forced flags are checked before the arrowhead test, with the arrow flag
                // checked first.
                if (forceLoadArrowProps) return "arrow";
                if (forceLoadLineProps) return "line";
                // If either end has an arrowhead the shape counts as an arrow, so it uses the
                // arrow save key.
                return (eArrowEnd == ArrowheadTypeEnum.None && eArrowStart == ArrowheadTypeEnum.None) ? "line" : "arrow";
            }
        }
        protected override bool HasDefaultOpacity => false;

        protected override Save.LineThicknessBucket GetLineThicknessBucket
        {
            get
            {
                if (forceLoadArrowProps) return Save.LineThicknessBucket.PenAndArrow;
                if (forceLoadLineProps) return Save.LineThicknessBucket.Private;
                return (eArrowEnd == ArrowheadTypeEnum.None && eArrowStart == ArrowheadTypeEnum.None) ? 
                    Save.LineThicknessBucket.Private : Save.LineThicknessBucket.PenAndArrow;
            }
        }
        
        /// <summary>
        /// isLineCreation later decides whether CallInspector opens the line inspector or the arrow
        /// inspector.
        /// </summary>
        public MPArrow(ArrowMarkupData innerData, IUIData data, bool isLineCreation) : base(innerData, data) {
            this.isLineCreation = isLineCreation;
        }

        private bool forceLoadArrowProps = false;
        private bool forceLoadLineProps = false;

        public void SetMovable(bool value)
        {
            innerData.SetMovable(value);
        }
        
        public void LoadArrowProps()
        {
            // The flag is true only for the length of LoadProps, so ShapeSaveKey and
            // GetLineThicknessBucket report an arrow while loading and fall back to the arrowhead
            // test afterwards.
            forceLoadArrowProps = true;
            LoadProps();
            forceLoadArrowProps = false;
        }

        public void LoadLineProps()
        {
            forceLoadLineProps = true;
            LoadProps();
            forceLoadLineProps = false;
        }

        public override IPositionData GetCurrentPositionData()
        {
            return new PositionData(position);
        }

        public override void SetPositionFromData(IPositionData pData)
        {
            // Data of another shape's PositionData type fails the cast and is ignored.
            var data = pData as PositionData;
            if (data != null)
                SetPosition(data.position.p1, data.position.p2);
        }

        public ISelectionLine spawnedLine;

        public override void DrawSelection()
        {
            // Runs only after a selection change, and the selection line is spawned once and then
            // reused, setting refreshRect when first created.
            if (!selectionChanged) return;
            selectionChanged = false;
            if (spawnedLine == null)
            {
                spawnedLine = uidata.SpawnLine();
                refreshRect = true;
            }
            spawnedLine.SetPosition(
                relative2gui(position.p1),
                relative2gui(position.p2));
            if (isHandlesVisible)
                RedrawHandles();
        }

        private bool isLineCreation;

        public void SetPosition(Vector2 start, Vector2 end)
        {
            innerData.SetPosition(start, end);
        }
        public void SetPositionWhileCreation(Vector2 start, Vector2 end)
        {
            SetPosition2(start, end);
        }

        public override Vector2 GetMassCenter()
        {
            return position.GetMiddle();
        }

        public override void Move(Vector2 offset)
        {
            SetPosition(position.p1 + offset, position.p2 + offset);
        }

        public void SetPositionByDragStart(Vector2 pos, float imgWidth)
        {
            // Both endpoints start on the press point, so the arrow has zero length until the
            // creation handle moves.
            SetPositionWhileCreation(pos, pos);
        }

        protected override int InnerGetHandlesCount()
        {
            return 2;
        }

        public Vector2 GetDirection()
        {
            return position.p2 - position.p1;
        }

        public HandleData GetCreationHandleData()
        {
            // The creation handle is the second endpoint, so dragging after the press moves p2
            // while p1 stays at the press point.
            return GetHandleByIndex(new HandleIndex(SECOND_HANDLE));
        }

        public override Vector2 GetHandlePosition(HandleIndex handle)
        {
            if(handle.isNormal)
            switch (handle.val)
            {
                case FIRST_HANDLE:
                    return position.p1;
                case SECOND_HANDLE:
                    return position.p2;
                    
            }
            // Handles that are not normal, or indices other than 0 and 1, fall through to the zero
            // vector.
            return Vector2.zero;
        }
       
        /// <summary>
        /// Unlike DragHandle, this sets the endpoint directly without Shift snapping.
        /// </summary>
        public void SetHandlePosition(int handle, Vector2 pos)
        {
            switch (handle)
            {
                case FIRST_HANDLE:
                    SetPosition(pos, position.p2);
                    break;
                case SECOND_HANDLE:
                    SetPosition(position.p1, pos);
                    break;
            }
        }

        public override void DragHandle(Vector2 p1, Vector2 finish, int handle)
        {
            switch (handle)
            {
                case FIRST_HANDLE:
                    // For the first handle the fixed end p2 is passed as the anchor and switched
                    // is true, so snapping pivots around p2 and the dragged point is still stored
                    // as p1.
                    SetPosition2(position.p2, finish,true);
                    break;
                case SECOND_HANDLE:
                    SetPosition2(position.p1, finish);
                    break;
            }
        }

        private void SetPosition2(Vector2 v1, Vector2 v2, bool switched=false)
        {
            // With Shift held, v1 stays fixed and only v2 moves, to v1 plus the direction snapped
            // by Math2d.GetSnap with 15 and 16.
            if (IsShift())
            {
                int angle = 15;

                Vector2 direction = v2 - v1;
                direction = Math2d.GetSnap(direction, angle, angle + 1);
                v2 = v1 + direction;
            }
            if (switched)
                SetPosition(v2, v1);
            else
                SetPosition(v1, v2);
        }

        protected override void ReleaseSelection()
        {
            base.ReleaseSelection();
            // The spawned selection line is handed back through RecycleLine together with the base
            // selection cleanup.
            RecycleLine(ref spawnedLine);
        }

        public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData)
        {
            if (isLineCreation)
                inspectors.HandleShowLine(this, dummyInspector, openData);
            else
                inspectors.HandleShowArrow(this, dummyInspector, openData);
        }
        
        public override void Scale(float mod)
        {
            base.Scale(mod);
            // Endpoints and stroke thickness scale by the same factor, for example mod 2 turns
            // (1,1)-(3,1) into (2,2)-(6,2).
            SetPosition(pos1 * mod, pos2 * mod);
            strokeThickness *= mod;
        }
        
        public class PositionData : IPositionData
        {
            public Edge position;
            public PositionData(Edge position)
            {
                this.position = position;
            }
        }
    }
}
