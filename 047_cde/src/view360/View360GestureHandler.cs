/*
 * Turns drag, pan, wheel, pinch and zoom-button input into rotation and field-of-view changes on
 * the shared View360Controller. Every drag route, whether a primary pan or a secondary drag, goes
 * through Drag. Every zoom route goes through HandleZoom, which scales and clamps the delta.
 * Pointer handlers set hand cursors and report the input as handled, while right click and
 * mouse-down blocking are declined.
 */
using aux;
using UnityEngine;
using UnityEngine.EventSystems;

namespace view360
{
    public class View360GestureHandler : MonoBehaviour, IGestureHandler2, IZoomButtonsHandler, IHaveInertia
    {
        [SerializeField, Range( 1, 10 )] private float zoomMagnitude = 10;
        [SerializeField, Range( 0, 1 )] private float zoomFixedStepDelta = 0.1f;
        [SerializeField, Range( 0, 10 )] private float zoomTouchDeltaFactor = 2f;
        [SerializeField, Range( 0, 10 )] private float zoomMouseWheelDeltaFactor = 1.5f;
        [SerializeField, Range( 1, 30 )] private float zoomMaxDelta = 10f;

        private View360Controller view360Controller;
        /// <summary>
        /// These are the last deltas sent to the controller. They are cleared on disable so nothing
        /// carries over when the component is re-enabled.
        /// </summary>
        private Vector2 lastRotationDelta = Vector2.zero;
        private float lastFovDelta = 0;

        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }


        private void Start() {
            view360Controller = Singleton<View360Controller>.Instance;
        }

        private void OnDisable() {
            lastRotationDelta = Vector2.zero;
            lastFovDelta = 0;
        }

        public void Drag( Vector2 mouseFrom, Vector2 delta ) {
            Vector2 v1 = mouseFrom;
            Vector2 v2 = mouseFrom + delta;
            // vSame shares the start x and the end y, which splits the drag into a pure vertical
            // leg (v1 to vSame) and a pure horizontal leg (vSame to v2).
            Vector2 vSame = v1;
            vSame.y = v2.y;

            Ray ray1 = view360Controller.ScreenPointToRay( v1 );
            Ray ray2 = view360Controller.ScreenPointToRay( v2 );
            Ray raySame = view360Controller.ScreenPointToRay( vSame );

            // Measuring angles between camera rays, rather than pixels, turns each leg into the
            // view angle it spans at the current field of view. Vector3.Angle is unsigned, so the
            // sign comes from the direction of the leg.
            float vertDelta = Vector3.Angle( ray1.direction, raySame.direction );
            if ( v1.y > vSame.y ) {
                vertDelta = -vertDelta;
            }

            float horDelta = Vector3.Angle( ray2.direction, raySame.direction );
            if ( v2.x > vSame.x ) {
                horDelta = -horDelta;
            }

            // x carries the vertical leg and y carries the horizontal leg.
            lastRotationDelta = new Vector2( vertDelta, horDelta );
            view360Controller.ModifyRotation( lastRotationDelta );
        }

        public bool DragStart( Vector2 mouseFrom, Vector2 delta ) {
            Drag( mouseFrom, delta );
            return true;
        }

        public void Fit() {
        }
        public bool Hover( Vector2 mouse ) {
            CursorManager.SetCursor( CursorManager.CURSOR.eHAND );
            return true;
        }

        public bool Press( Vector2 mouse ) {
            CursorManager.SetCursor( CursorManager.CURSOR.eHAND_HOLD );
            return true;
        }

        public bool Click( Vector2 mouse ) {
            return true;
        }

        public bool DoubleClick( Vector2 mouse ) {
            return true;
        }

        public bool ZoomGesture( Vector2 center, float value ) {
            // Values are negated so that a positive pinch or wheel value narrows the field of
            // view, which zooms in.
            HandleZoom( -value * zoomTouchDeltaFactor );
            return true;
        }

        public bool Wheel( Vector2 center, float value ) {
            HandleZoom( -value * zoomMouseWheelDeltaFactor );
            return true;
        }

        public void ZoomIn() {
            HandleZoom( -zoomFixedStepDelta );
        }

        public void ZoomOut() {
            HandleZoom( zoomFixedStepDelta );
        }
        /// <summary>
        /// The delta is scaled by zoomMagnitude and capped at zoomMaxDelta either way. With the
        /// defaults, ZoomIn gives -0.1 * 10 = -1, while a wheel value of 3 gives -3 * 1.5 * 10 =
        /// -45, which is clamped to -10.
        /// </summary>
        private void HandleZoom( float delta ) {
            lastFovDelta = Mathf.Clamp( delta * zoomMagnitude, -zoomMaxDelta, zoomMaxDelta );
            view360Controller.ModifyFieldOfView( lastFovDelta );
        }

        bool IGestureHandler2.RightClick( Vector2 mouse ) {
            return false;
        }

        bool IGestureHandler2.PressPrimary( Vector2 mouse ) {
            return Press( mouse );
        }

        void IGestureHandler2.PressUpPrimary() {
        }

        bool IGestureHandler2.PanStart( Vector2 mouseFrom, Vector2 delta ) {
            return DragStart( mouseFrom, delta );
        }

        void IGestureHandler2.Pan( Vector2 mouseFrom, Vector2 delta ) {
            Drag( mouseFrom, delta );
        }

        void IGestureHandler2.FinishPan() {
            FinishDrag( false );
        }

        bool IGestureHandler2.DragStartSecondary( Vector2 mouseFrom, Vector2 delta ) {
            return DragStart( mouseFrom, delta );
        }

        void IGestureHandler2.DragSecondary( Vector2 mouseFrom, Vector2 delta ) {
            Drag( mouseFrom, delta );
        }

        void IGestureHandler2.FinishDragSecondary( bool canceled ) {
            FinishDrag( canceled );
        }

        public void FinishDrag( bool canceled ) {
        }
    }

}
