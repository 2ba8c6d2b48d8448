/*
 * A base mode for creating markups of type MP. It holds one current sub-mode and forwards
 * gestures, ticks and paste or history calls to it. The constructor switches the context to the
 * markups layer, selects the toolbar button and starts in a regular sub-mode. Clicks and drags
 * over empty space reported by that sub-mode are turned into creating sub-modes by the two
 * abstract getters. When a creation finishes, the mode goes back to a regular sub-mode, optionally
 * preselecting the new shape. A selection-area gesture shares the selected-markups container and
 * gets the first claim on drags.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static InputSystem;
using static markup.create.CopyPasteMarkups;
using aux;
using issue;

namespace markup.create
{
    public abstract class MarkupCreationMode<MP> : IMarkupMode where MP : class, IEditableMarkup 
    {
        public IGetEventedProperty<bool> IsUndoRedoAvaliable => TypeHelperShared.TRUE_PROP;
        public bool IsAttachmentOrPhotoTakeAvaliable => true;
        public bool IsPosition3DIssueMode => false;
        public bool IsPin2DMode => false;
        public bool IsAllowsOtherSheetMarkups => true;
        public bool IsAllowsPinChange => true;
        public bool IsAllowsHalftone => true;

        public event Action<MP> OnCreated;
        public event Action OnInspectorClose;
        public event Action<IEditableMarkup> OnClickedOn;
        public event Action<IEnumerable<IEditableMarkup>> OnSelectMarkupsRequested;
        public event Action<IEditableMarkup> OnDoubleClicked;

        protected IContext context;
        /// <summary>
        /// Null only until the constructor's first ChangeCurrentMode. The forwarding methods
        /// dereference it without a check.
        /// </summary>
        IMarkupCreationSubMode currentMode;
        /// <summary>
        /// Shared by every regular sub-mode and the selection-area gesture, so both kinds of
        /// selection work on one set.
        /// </summary>
        SelectedMarkupsContainer selectedMarkups = new SelectedMarkupsContainer();
        SelectionAreaGesture selectionAreaGesture;
        bool selectShapeAfterCreation;
        /// <summary>
        /// Left at its default false, so the Override...Clicked methods return false unless a
        /// subclass overrides them.
        /// </summary>
        bool overrideModesClick;

        public MarkupCreationMode(IContext context, ui.common.ToggleButton2 toolbarButton, bool selectShapeAfterCreation)
        {
            this.context = context;
            this.selectShapeAfterCreation = selectShapeAfterCreation;

            context.RefreshCurrentLayer(context.markupsLayer);
            context.toolbar.SelectToggleBtn(toolbarButton);

            // currentMode is still null here, so the conditional Close inside ChangeCurrentMode is
            // skipped.
            ChangeCurrentMode(RegularModeGetter);

            selectionAreaGesture = new SelectionAreaGesture(selectedMarkups, context);
        }

        RegularMarkupCreationSubMode RegularModeGetter() => RegularModeGetter(null);
        /// <summary>
        /// Each call builds a fresh sub-mode with ConstuctorWithProps as its shape factory and the
        /// shared selection. The click lambda captures this sub-mode, so the handler can deselect
        /// on the one that reported the click.
        /// </summary>
        RegularMarkupCreationSubMode RegularModeGetter(IEditableMarkup shape)
        {
            RegularMarkupCreationSubMode mode = new RegularMarkupCreationSubMode(context, shape,
                ConstuctorWithProps, selectedMarkups);

            mode.OnClickedOn += (mouse, mp) => Mode_OnClickedOn(mode, mouse, mp);
            mode.OnDoubleClicked += Mode_OnDoubleClicked;
            mode.OnDragStartOverEmptySpace += Mode_OnDragStartOverEmptySpace;
            mode.OnInspectorClose += Mode_OnInspectorClose;
            return mode;
        }
        void Mode_OnInspectorClose()
        {
            OnInspectorClose?.Invoke();
        }
        void Mode_OnDragStartOverEmptySpace(Vector2 from, Vector2 delta) => ChangeCurrentMode(() => CreatingModeGetterByDragStart(from, delta));
        void Mode_OnDoubleClicked(IEditableMarkup mp)
        {
            OnDoubleClicked?.Invoke(mp);
        }

        /// <summary>
        /// The subclass getter goes first: a non-null getter starts a creation sub-mode. Next, a
        /// click on empty space while something is selected only deselects. Anything else goes to
        /// OnClickedOn, possibly with a null markup.
        /// </summary>
        void Mode_OnClickedOn(RegularMarkupCreationSubMode regularMode, Vector2 mouse, IEditableMarkup mp)
        {
            var getter = GetCreationModeGetterByClick(mouse, mp);
            if (getter != null)
            {
                ChangeCurrentMode(getter);
            }
            else if (regularMode.GetSelectedMarkup() != null && mp == null)
            {
                regularMode.UnselectMarkup();
            }
            else OnClickedOn?.Invoke(mp);
        }

        /// <summary>
        /// Subclasses call this on each creating sub-mode they build; OnCreated and
        /// OnInspectorDelete are the two hooked paths that switch back to a regular sub-mode.
        /// </summary>
        protected void SubscribeCreatingMode(ICreatingSubMode<MP> creatingMode)
        {
            creatingMode.OnCreated += CreatingMode_OnCreated;
            creatingMode.OnInspectorClose += Mode_OnInspectorClose;
            creatingMode.OnInspectorDelete += CreatingMode_OnInspectorDelete;
        }

        void CreatingMode_OnInspectorDelete()
        {
            ChangeCurrentMode(RegularModeGetter);
        }

        /// <summary>
        /// The switch happens before OnCreated is raised, so listeners already see the regular
        /// sub-mode that holds the optional selection.
        /// </summary>
        void CreatingMode_OnCreated(MP mp)
        {
            MP toSelect = selectShapeAfterCreation ? mp : null;
            ChangeCurrentMode(() => RegularModeGetter(toSelect));
            OnCreated?.Invoke(mp);
        }

        void ChangeCurrentMode(Func<IMarkupCreationSubMode> modeGetter)
        {
            // The old sub-mode is closed before the getter runs, so the new one is built after the
            // old one has shut down.
            currentMode?.Close();
            currentMode = modeGetter.Invoke();
        }

        /// <summary>
        /// Returning null marks the click as not starting a creation.
        /// </summary>
        protected abstract Func<IMarkupCreationSubMode> GetCreationModeGetterByClick(Vector2 mouse, IEditableMarkup mp);
        protected abstract IMarkupCreationSubMode CreatingModeGetterByDragStart(Vector2 mousefrom, Vector2 delta);
        protected virtual void LoadShapeProps(MP pshape)
        {
            pshape.LoadProps();
        }
        protected abstract MP Constuctor();

        /// <summary>
        /// The shape is built by the subclass first and then has its stored properties loaded.
        /// </summary>
        public MP ConstuctorWithProps()
        {
            var ret = Constuctor();
            LoadShapeProps(ret);
            return ret;
        }
        /// <summary>
        /// An iterator, so the sub-mode is read only when enumeration starts. It always yields
        /// exactly one item, which may be null.
        /// </summary>
        public IEnumerable<IEditableMarkup> GetSelectedMarkups()
        {
            yield return currentMode.GetSelectedMarkup();
        }

        public List<IEditableMarkup> PasteMarkups()
        {
            return currentMode.PasteMarkups();
        }

        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
            currentMode.HandleDeletingMarkupViaHistory(shape);
        }

        public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos)
        {
        }

        public void Tick()
        {
            currentMode.Tick();
        }

        public void HandlePhotoMode(bool v)
        {
        }

        public void Activate()
        {
        }
        public void Close()
        {
            // Subscribers are dropped first, so nothing raised while the sub-mode closes reaches
            // them through these four events.
            OnCreated = null;
            OnInspectorClose = null;
            OnDoubleClicked = null;
            OnClickedOn = null;

            currentMode.Close();
        }

        public virtual bool Click(Vector2 mouse)
        {
            return currentMode.Click(mouse);
        }
        public virtual bool DoubleClick(Vector2 mouse)
        {
            return currentMode.DoubleClick(mouse);
        }
        
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            // The selection-area gesture gets the first claim; the sub-mode sees the drag start
            // only if the gesture declines it.
            if (selectionAreaGesture.DragStart(mouseFrom))
                return true;

            return currentMode.DragStart(mouseFrom, delta);
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            // While a selection rectangle is active it receives every drag, and the sub-mode gets
            // none.
            if(selectionAreaGesture.Enabled)
            {
                selectionAreaGesture.Drag(mouseFrom);
                return;
            }

            // A non-zero scroll from the screen border is converted to UI units and added to
            // delta, so the sub-mode's delta includes the scroll.
            var scrollMouse = context.TryScrollOnScreenBorder(mouseFrom);
            if (scrollMouse != Vector2.zero)
            {
                scrollMouse = scrollMouse.AdoptScreenToUI();
                delta += scrollMouse;
            }

            currentMode.Drag(mouseFrom, delta);
        }

        void IGestureHandler2.FinishDrag(bool canceled)
        {
            // The selected markups are copied into a pooled list that goes back to the pool when
            // the using scope ends, so listeners must not keep the list. The event is raised only
            // if something is selected.
            if (selectionAreaGesture.DragFinish())
            {
                if(selectedMarkups.Markups.Count > 0)
                {
                    using var _ = UnityEngine.Pool.CollectionPool<List<IEditableMarkup>, IEditableMarkup>.Get(out var list);
                    list.AddRange(selectedMarkups.Markups);
                    OnSelectMarkupsRequested?.Invoke(list);
                }
                return;
            }

            currentMode.FinishDrag(canceled);
        }

        public virtual bool OverrideDeafultModeClicked() => overrideModesClick;
        public virtual bool OverrideFinishAllClicked() => overrideModesClick;
        public virtual bool OverrideCancelAllClicked() => overrideModesClick;
        public virtual bool OverridePinModeClicked() => overrideModesClick;
        public virtual bool OverrideTextModeClicked() => overrideModesClick;
        public virtual bool OverrideArrowModeClicked() => overrideModesClick;
        public virtual bool OverrideLineModeClicked() => overrideModesClick;
        public virtual bool OverrideCalloutModeClicked() => overrideModesClick;
        public virtual bool OverrideRectModeClicked() => overrideModesClick;
        public virtual bool OverrideEllipseModeClicked() => overrideModesClick;
        public virtual bool OverridePenModeClicked() => overrideModesClick;
        public virtual bool OverridePolylineModeClicked() => overrideModesClick;
        public virtual bool OverridePolygonModeClicked() => overrideModesClick;
        public bool OverrideCropModeClicked() => overrideModesClick;

        public bool OverrideChangingImageByPhotoOrAttach(TextureInfo info) => false;
        public bool OverrideTakeSceneScreenshotClicked() => false;


        public bool BlockMouseDown(Vector2 mouse) => currentMode.BlockMouseDown(mouse);
        public bool Hover(Vector2 mouse)
        {
            // While any control key is held, the idle cursor is shown and the sub-mode's hover is
            // skipped.
            if (InputHelper.IsAnyControlPressed)
            {
                CursorManager.SetCursor(CursorManager.CURSOR.IDLE);
                return true;
            }
            return currentMode.Hover(mouse); 
        }

        public bool Wheel(Vector2 center, float value) => currentMode.Wheel(center, value); 
        public bool ZoomGesture(Vector2 center, float value) => currentMode.ZoomGesture(center, value); 

        /// <summary>
        /// Right click, secondary drags and pans are declined here; PressPrimary is routed to the
        /// sub-mode's Press.
        /// </summary>
        bool IGestureHandler2.RightClick(Vector2 mouse) => false;
        bool IGestureHandler2.PressPrimary(Vector2 mouse) => currentMode.Press(mouse);
        void IGestureHandler2.PressUpPrimary() { }
        bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) => false;
        void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) { }
        void IGestureHandler2.FinishDragSecondary(bool canceled) { }
        bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) => false;
        void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) { }
        void IGestureHandler2.FinishPan() { }
        public bool IgnoresProgressScreenStateChange()
        {
            return false;
        }
    }

}
