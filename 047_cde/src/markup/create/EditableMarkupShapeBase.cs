/*
 * Adapts a drawable markup shape for interactive editing. Rendering, body hit-testing, bounds and
 * serialization are delegated to innerData, while this layer manages selection state, pooled
 * handle widgets spawned from uidata, and a rotation gizmo. Shapes work in relative coordinates,
 * where x spans 0 to 1 across the image width and y is scaled by that same width; relative2gui and
 * gui2relative convert to and from GUI pixels. Subclasses supply the handle count and positions,
 * dragging and property values, and hit-testing and cursor choice are built on those. Position
 * edits are recorded by calling SavePositionData before a change and GetChangePositionData after
 * it.
 */
using System.Collections.Generic;
using UnityEngine;
using vim;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

namespace markup.create {
    public abstract class EditableMarkupShapeBase<DATA> : IEditableMarkup where DATA : IDrawbleMarkup {
        protected DATA innerData;

        // data for editing
        protected List<ISelectionHandle> spawnedHandles;
        protected bool _showSelection;
        protected bool isHandlesVisible;
        protected bool isRotationHandlerVisible;
        
        protected IUIData uidata;
        /// <summary>
        /// редактируемый размер по ширине в некоторых условных точках, задаёт размер в котором всё рисуется на самом деле
        /// </summary>
        protected float widthPoints = 1000;
        
        /// <summary>
        /// Ratio between the maximum and minimum thickness and text size below. With widthPoints
        /// 1000, thickness runs from 0.0002 to 0.02 of image width and thiknessToInt is 5000, so
        /// the maximum maps to 100; text size runs from 0.001 to 0.1 and textSizeToInt is 1000.
        /// </summary>
        private const float ValuesRange = 100f;
        /// <summary>
        /// Pick radius of 11 pixels, stored squared; handleThresholdSqr converts it to relative
        /// units.
        /// </summary>
        protected float _handleThresholdSqr = 11*11; // eto pikseli
        protected float _dist2RotationHandle = 30f;
        /// <summary>
        /// Rotation step in degrees. The gizmo draws 360/snapAngle ticks and emphasises every
        /// (45/snapAngle)-th tick, so the value must lie between 1 and 45 for both integer
        /// divisions to be nonzero.
        /// </summary>
        protected int snapAngle = 15;
        protected float snapRadiusDeg = 2f; // для привязки к шагу в градусах

        private List<ISelectionLine> rotationGizmoLines = new List<ISelectionLine>();
        /// <summary>
        /// Indexes of handles marked as selected. They survive respawns of the handle widgets, so
        /// RefreshSelectedHandles can reapply the highlight to new widgets.
        /// </summary>
        private HashSet<int> selectedHandleIndexes = new HashSet<int>();
        private ISelectionLine mouseRotationDragLine;
        private ISelectionHandle mouseRotationDragHandle;
        /// <summary>
        /// Snapshot taken by SavePositionData and consumed by GetChangePositionData.
        /// </summary>
        protected IPositionData oldPositionData;

        public EditableMarkupShapeBase(DATA innerData, IUIData uidata) {
            this.innerData = innerData;
            this.uidata = uidata;
            // widthPoints from uidata replaces the 1000 default, which changes every thickness and
            // text size range below.
            widthPoints = uidata.initialWidthPoints;
            ChangeImageSize(uidata.initialImgSize);

            spawnedHandles = new List<ISelectionHandle>();
            // Both flags start set, so a new shape is drawn and its area refreshed on the first
            // update.
            innerData.renderShapeChanged = true;
            refreshRect = true;
        }
        
        public Vector2 imgSize {
            get => innerData.imgSize;
        }
        public bool renderShapeChanged {
            get => innerData.renderShapeChanged;
            set => innerData.renderShapeChanged = value;
        }

        public bool UpdateRenderShape {
            get => innerData.UpdateRenderShape;
            set {
                if (innerData.UpdateRenderShape != value) {
                    innerData.UpdateRenderShape = value;
                }
            }
        }
        /// <summary>
        /// принудительно устанавливает флаг перерисовки фигуры, для новосозданных примитивов
        /// </summary>
        public void ForceSetUpdateRenderShape(bool value) {
            innerData.UpdateRenderShape = value;
        }

        public virtual void ClearView() {
            innerData.ClearView();

            // Hiding selection through the setter releases rotation gizmo widgets before the
            // handles are recycled.
            ShowSelection = false;
            ToggleHandlesVisible(false);
        }
        
        public bool ShowSelection {
            get => _showSelection;
            set {
                // Assigning the same value returns early, so the flags are raised and rotation
                // widgets released only on an actual change.
                if (_showSelection == value) return;

                _showSelection = value;

                if (!_showSelection) {
                    ReleaseSelection();
                }

                selectionChanged = true;
                refreshRect = true;

            }   
        }

        public bool selectionChanged {
            get => innerData.selectionChanged;
            set => innerData.selectionChanged = value;
        }

        protected float handleThresholdSqr {
            get {
                // The pixel radius is squared and divided by the squared image width to match
                // relative coordinates. For example, width 1100 gives 121/1210000 = 0.0001, a
                // radius of 0.01, which is 11 pixels. On touch the result is multiplied by 4,
                // which doubles the radius to 22 pixels.
                var res =  _handleThresholdSqr / (imgSize.x * imgSize.x);
                if (InputHelper.IsCurrentFingerTouch) {
                    return 4 * res;
                }
                return res;
            }
        }
        /// <summary>
        /// Rotation handle distance of 30 pixels, converted to relative units by the image width.
        /// </summary>
        protected float dist2RotationHandle => _dist2RotationHandle / imgSize.x;

        public bool refreshRect { get; set; }

        public void SavePositionData() {
            oldPositionData = GetCurrentPositionData();
        }

        public MarkupChangePositionData GetChangePositionData() {
            // Returns null unless SavePositionData was called first. The snapshot is cleared after
            // use, so each save yields at most one change record.
            if (oldPositionData == null) {
                return null;
            }

            var currentPositionData = GetCurrentPositionData();
            if (currentPositionData == null) {
                return null;
            }

            var changeData = new MarkupChangePositionData(oldPositionData, currentPositionData);
            oldPositionData = null;
            return changeData;
        }

        public virtual bool IsClickedOnText(Vector2 pos) {
            return false;
        }
        
        protected virtual void ReleaseSelection() {
            ClearRotationHelper();
            RecycleLine(ref mouseRotationDragLine);
            if (mouseRotationDragHandle != null) {
                mouseRotationDragHandle.Recycle();
                mouseRotationDragHandle = null;
            }
        }
        
        public void ChangeImageSize(Vector2 size) {
            innerData.ChangeImageSize(size);
        }
        
        public bool IsShift() {
            // Only the left Shift key is checked.
            return UnityEngine.Input.GetKey(KeyCode.LeftShift);
        }


        // relative image coords
        public HandleData? GetHandleByPosition(Vector2 pos) {
            // pos is in relative image coordinates; the result pairs the hit index with the cursor
            // to show.
            var handleIndex = GetHandleIndex(pos, out var handlePos);
            if (handleIndex != null) {
                var cursorType = GetCursor(handleIndex.Value);
                return new HandleData(handleIndex.Value, cursorType, handlePos);
            }
            return null;
        }

        protected HandleData GetHandleByIndex(HandleIndex handleIndex) { 
            Vector2 handlePos;
            // Only normal indexes have a handle position; others get the zero vector.
            if (handleIndex.isNormal) {  
                handlePos = GetHandlePosition(handleIndex);
            } else {
                handlePos = Vector2.zero;
            }

            CursorManager.CURSOR cursorType = GetCursor(handleIndex);
            return new HandleData(handleIndex, cursorType, handlePos);
        }

        public bool IsHandlesEnabled { get; private set; }

        protected int GetHandlesCount() {
            return InnerGetHandlesCount();
        }

        public virtual int GetRotateHandleIndex() {
            return -1;
        }

        public virtual void ToggleHandlesVisible(bool select) {
            // Handle widgets are respawned only when their count no longer matches the shape's
            // handle count. RefreshSelectedHandles then restores the highlight on the new widgets,
            // and RedrawHandles positions them each time the handles are shown.
            if (isHandlesVisible == select) {
                return;
            }

            isHandlesVisible = select;
            if (select) {
                var needed = GetHandlesCount();
                if (spawnedHandles.Count != needed) {
                    ClearHandles();
                    for (int i = 0; i < needed; i++) {
                        var handle = uidata.SpawnHandle();
                        spawnedHandles.Add(handle);
                    }
                    RefreshSelectedHandles();
                }
                RedrawHandles();
            } else {
                ClearHandles();
            }

            refreshRect = true;
        }

        protected virtual void ClearHandles() {
            foreach (var h in spawnedHandles) {
                h.Recycle();
            }
            spawnedHandles.Clear();
        }

        protected virtual void RedrawHandles() {
            // Assumes spawnedHandles holds at least GetHandlesCount widgets, as
            // ToggleHandlesVisible ensures before calling this.
            for (int i = 0; i < GetHandlesCount(); i++) {
                var handlePos = GetHandlePosition(new HandleIndex(i));
                var guiPos = relative2gui(handlePos);
                spawnedHandles[i].SetPosition(guiPos);
            }
        }

        public void ToggleSelection(HandleData handle, bool state) {
            bool changed = false;

            if (state) {
                // HashSet Add and Remove report whether the set changed, so selecting an already
                // selected handle, or deselecting an unselected one, skips the refresh.
                changed = selectedHandleIndexes.Add(handle.index.val);
            } else {
                changed = selectedHandleIndexes.Remove(handle.index.val);
            }

            if (changed) {
                RefreshSelectedHandles();    
            }
        }

        private void RefreshSelectedHandles() {
            for (int i = 0; i < spawnedHandles.Count; ++i) {
                spawnedHandles[i].ToggleSelection(selectedHandleIndexes.Contains(i));
            }
        }

        protected CursorManager.CURSOR GetCursor(HandleIndex handle) {
            CursorManager.CURSOR cursorType;
            // The index returned by GetRotateHandleIndex gets the rotate cursor and other normal
            // handles get the drag cursor. A non-normal index, such as a body hit, gets the move
            // cursor.
            if (handle.isNormal) {
                if (handle.val == GetRotateHandleIndex()) {
                    cursorType = CursorManager.CURSOR.eROTATE;
                } else {
                    cursorType = CursorManager.CURSOR.eDRAG;
                }
            } else {
                cursorType = CursorManager.CURSOR.eMOVE;
            }

            return cursorType;
        }

        /// <summary>
        /// Picks the nearest handle whose squared distance is below handleThresholdSqr; because the
        /// comparison is strict, ties keep the earlier index. If no handle is close enough, a hit
        /// on the shape body returns index -1 with handlePos left at zero, and a miss returns null.
        /// </summary>
        protected HandleIndex? GetHandleIndex(Vector2 pos, out Vector2 handlePos) {
            float minDist = float.MaxValue;
            int index = -1;
            handlePos = Vector2.zero;

            for (var i = 0; i < GetHandlesCount(); i++) {
                Vector2 pointPos = GetHandlePosition(new HandleIndex(i));
                Vector2 delta = pos - pointPos;
                var mdist = delta.sqrMagnitude;
                if (mdist < handleThresholdSqr && mdist < minDist) {
                    minDist = mdist;
                    index = i;
                    handlePos = pointPos;
                }
            }

            if (index >= 0) {
                return new HandleIndex(index);
            } 
            
            if(IsClicked(pos)) {
                return new HandleIndex(-1);
            }

            return null;
        }

        public virtual void ShowIfRotationHandler(int handleIndx, Vector2 mouseposRelative) {
        }

        public virtual bool IsRotationHandler(int handleIndx) => false;
        
        /// <summary>
        /// Draws a ring of tick lines starting at radius 130 around centerPosGui, plus a line and a
        /// handle from the centre to the mouse. With snapAngle 15 there are 24 ticks, and
        /// strongerInt 3 makes ticks 0, 3, 6 and so on (every 45 degrees) 40 pixels long, while the
        /// rest are 20.
        /// </summary>
        protected void DrawRotationHelper(Vector2 centerPosGui, Vector2 mousePosGui) {

            var r = 130f;
            var maxh = 20f;
            var minh = 40f;
            var totalCount = 360 / snapAngle;
            var strongerInt = 45 / snapAngle;
            // Tick lines are respawned only when the tick count changes, for example after
            // snapAngle is modified.
            if (rotationGizmoLines.Count != totalCount) {
                ClearRotationHelper();

                for (int i = 0; i < totalCount; i++) {
                    var line = uidata.SpawnLine();
                    rotationGizmoLines.Add(line);
                }

                refreshRect = true;
            }

            for (int i = 0; i < totalCount; i++) {
                var line = rotationGizmoLines[i];
                var a = snapAngle * i * Mathf.PI / 180;
                var h = i % strongerInt == 0 ? minh : maxh;

                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                line.SetPosition(centerPosGui + dir * r, centerPosGui + (dir * (r + h)));
            }

            // The drag line and handle are spawned lazily and reused until ClearRotationHelper
            // recycles them.
            if (mouseRotationDragLine == null) {
                mouseRotationDragLine = uidata.SpawnLine();
            }

            if (mouseRotationDragHandle == null) {
                mouseRotationDragHandle = uidata.SpawnHandle();
            }

            mouseRotationDragHandle.SetPosition(mousePosGui);
            mouseRotationDragLine.SetPosition(centerPosGui, mousePosGui);
        }

        protected void ClearRotationHelper() {
            rotationGizmoLines.ForEach(ln => ln.Recycle());
            rotationGizmoLines.Clear();


            if (mouseRotationDragHandle != null) {
                mouseRotationDragHandle.Recycle();
                mouseRotationDragHandle = null;
            }

            RecycleLine(ref mouseRotationDragLine);
        }

        protected void RecycleItems<R>(List<R> lines) where R : IRecyclable {
            foreach (var l in lines) {
                l.Recycle();
            }

            lines.Clear();
        }

        /// <summary>
        /// Takes the field by ref so it is nulled after recycling, and a later call on the same
        /// field does nothing.
        /// </summary>
        protected void RecycleLine(ref ISelectionLine item) {
            if (item != null) {
                item.Recycle();
                item = null;
            }
        }

        protected void PositionLines(Edge[] edges, List<ISelectionLine> lines) {
            // Does nothing when the counts differ, so callers must size lines to match edges
            // beforehand.
            if (edges.Length != lines.Count) {
                return;
            }

            for (int i = 0; i < edges.Length; i++) {
                var mline = edges[i];
                lines[i].SetPosition(relative2gui(mline.p1), relative2gui(mline.p2));
            }
        }

        /// <summary>
        /// in gui coord
        /// </summary>
        protected Vector2 gui2relative(Vector2 gui) {
            // Flips y against the image height, then divides both axes by the width. With imgSize
            // (1000, 500), gui (250, 100) becomes y 400 and then (0.25, 0.4).
            gui.y = imgSize.y - gui.y;
            gui /= imgSize.x;
            return gui;
        }

        /// <summary>
        /// in gui coord
        /// </summary>
        public Vector2 relative2gui(Vector2 relative) {
            // Inverse of gui2relative, rounded up to whole pixels: (0.25, 0.4) with imgSize (1000,
            // 500) scales to (250, 400), then y flips to 100.
            var relSize = relative * imgSize.x;
            relSize.y = imgSize.y - relSize.y;

            relSize.x = Mathf.Ceil(relSize.x);
            relSize.y = Mathf.Ceil(relSize.y);
            Measurements2DHelper.CheckPositionForSmallVaules(ref relSize);
            return relSize;
        }

        /// <summary>
        /// in gui coord
        /// </summary>
        protected Vector2 relative2guiSize(Vector2 relativeSize) {
            // Sizes are scaled by the width without the y flip, since they are extents rather than
            // positions.
            var relSize = relativeSize * imgSize.x;
            relSize.x = Mathf.Ceil(relSize.x);
            relSize.y = Mathf.Ceil(relSize.y);
            Measurements2DHelper.CheckPositionForSmallVaules(ref relSize);
            return relSize;
        }

        /// <summary>
        /// minimal visible thickness in image width for this range
        /// </summary>
        public float minThickness => 0.2f / widthPoints;

        /// <summary>
        /// thickness change range
        /// </summary>
        public float maxThickness => ValuesRange * minThickness;

        /// <summary>
        /// convert float to int
        /// </summary>
        public float thiknessToInt => 1f / minThickness;

        /// <summary>
        /// minimal visible text size in image width for this range
        /// </summary>
        public float minTextSize => 1f / widthPoints;

        /// <summary>
        /// text size change range
        /// </summary>
        public float maxTextSize => ValuesRange * minTextSize;

        /// <summary>
        /// convert float to int
        /// </summary>
        public float textSizeToInt => 1f / minTextSize;

        public abstract StatActionType? StatisticsEvent { get; }

        /// <summary>
        /// Returning null here makes GetChangePositionData return null.
        /// </summary>
        public abstract IPositionData GetCurrentPositionData();

        public abstract void SetPositionFromData(IPositionData pData);


        public float ChangeTextSize(float curSize, float speed, float time) {
            // Grows the size in proportion to itself: curSize 0.01, speed 0.5 and time 0.1 give
            // 0.0105; a negative speed shrinks it.
            return curSize + curSize * speed * time;
        }

        public abstract void DragHandle(Vector2 p1, Vector2 p2, int handle);

        public abstract void Move(Vector2 offset);

        public abstract Vector2 GetMassCenter();

        public abstract void DrawSelection();
        /// <summary>
        /// Drives the handle widget count, hit-testing and redraw through GetHandlesCount.
        /// </summary>
        protected abstract int InnerGetHandlesCount();

        /// <summary>
        /// Called with indexes from 0 to the count minus 1; results are in relative image
        /// coordinates.
        /// </summary>
        public abstract Vector2 GetHandlePosition(HandleIndex handleIndex);

        public abstract void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData);

        public abstract void SaveProps();

        public abstract void LoadProps();

        public abstract IPinMarkup As2DPin();

        public abstract bool CanEditText { get; }
        public abstract bool Movable { get; }
        public abstract string text { get; set;  }
        public abstract ColorTypeEnum eTextColor { get; set; }
        public abstract float textSize { get; set; }
        public abstract TextAlignmentEnum textAlignment { get; set; }
        public abstract float strokeThickness { get; set; }
        public abstract Color strokeColor { get; }
        public abstract ColorTypeEnum eStrokeColor { get; set; }
        public abstract LineTypeEnum eStrokeType { get; set; }
        public abstract Color fillColor { get; }
        public abstract ColorTypeEnum eFillColor { get; set; }
        public abstract float opacity { get; }
        public abstract OpacityTypeEnum eOpacity { get; set; }
        public abstract float arrowSize { get; set; }
        public abstract ArrowheadTypeEnum eArrowStart { get; set; }
        public abstract ArrowheadTypeEnum eArrowEnd { get; set; }
        public abstract bool hasCalloutBorder { get; set; }

        public bool IsTextElement() {
            return innerData.IsTextElement();
        }

        public void RefreshWithTextExtents(float tWidth, float tHeight) {
            innerData.RefreshWithTextExtents(tWidth, tHeight);
        }

        /// <summary>
        /// Body hit test used by GetHandleIndex when no handle is within reach.
        /// </summary>
        public virtual bool IsClicked(Vector2 pos) {
            return innerData.IsClicked(pos);
        }
        

        public Rect GetBounds() {
            return innerData.GetBounds();
        }

        public virtual void OnStartDrag() { }

        public virtual void OnMouseUp() { }

        public virtual void OnBeforeRender() {
            innerData.OnBeforeRender();
        }

        public int partsCount => innerData.partsCount;
        
        public List<VectorDocumentProcessor.MarkupData> GetRenderData() {
            return innerData.GetRenderData();
        }

        /// <summary>
        /// Rendering into the texture holder is delegated to innerData.
        /// </summary>
        public bool UpdateIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView) {
            return innerData.UpdateIn(holder, mupView);
        }

        public bool ChangeMarkupLayerIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer) {
            return innerData.ChangeMarkupLayerIn(holder, mupView, layer);
        }

        public IVectorMarkupDrawablePart TextExtentsPart_ToUpdate() {
            return innerData.TextExtentsPart_ToUpdate();
        }

        public void RemoveMarkupPartsIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView) {
            innerData.RemoveMarkupPartsIn(holder, mupView);
        }

        public IRawData Convert2Raw() {
            return innerData.Convert2Raw();
        }

        /// <summary>
        /// No scaling by default; shapes that support it override this.
        /// </summary>
        public virtual void Scale(float mod) { }
    }
}
