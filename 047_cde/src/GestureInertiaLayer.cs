/*
 * Runs time-based inertia that keeps a drag or zoom going after the user lets go. Callers record
 * each user step with RecordUserInput and call Start with a callback when the gesture ends.
 * ApplyInertia must then be called repeatedly. Each call emits the increment since the previous
 * call and stops once the full duration has passed or little distance remains. Total distance and
 * duration both scale with the Inertia setting read from SettingsServiceBase, normalized to 0..1.
 * Drag and zoom inertia share one clock, and while both run, zoom centers on the drag's current
 * position.
 */
using UnityEngine;
using aux;

public abstract class GestureInertiaLayer
{
    /// <summary>
    /// Limits of the multiplier applied to the last user delta and of the duration in seconds; the
    /// setting moves each linearly between its pair.
    /// </summary>
    private const float INERTIA_DISTANCE_MIN = 0.1f;
    private const float INERTIA_DISTANCE_MAX = 14.0f;
    private const float INERTIA_DURATION_MIN = 0.5f; // minimum for non-zero distance
    private const float INERTIA_DURATION_MAX = 0.7f; // duration for INERTIA_DISTANCE_MAX

    protected DragInertia dragInertia;
    protected ZoomInertia zoomInertia;

    protected GestureInertiaLayer(bool IsLogicalPixels)
    {
        dragInertia = new DragInertia(IsLogicalPixels);
        zoomInertia = new ZoomInertia();
    }

    static EventedPropertyWithLimits<float> inertiaSetting => aux.Singleton<SettingsServiceBase>.Instance.CurrentSettings.Inertia;

    /// <summary>
    /// Maps the setting to 0..1 between its limits. For limits 0 and 10 and value 5 this gives 0.5,
    /// so distance is 0.1 + 0.5 * 13.9 = 7.05 and duration 0.5 + 0.5 * 0.2 = 0.6 seconds.
    /// </summary>
    static float inertia01 => (inertiaSetting.Value - inertiaSetting.minValue) / (inertiaSetting.maxValue - inertiaSetting.minValue);

    /// <summary>
    /// A normalized value of 0.03 or below turns inertia off, including a setting at its minimum.
    /// </summary>
    protected static bool GetInertiaIsAllowed => inertia01 > 0.03f;
    protected static float GetInertiaDistance => INERTIA_DISTANCE_MIN + inertia01 * (INERTIA_DISTANCE_MAX - INERTIA_DISTANCE_MIN);
    protected static float GetInertiaDuration => INERTIA_DURATION_MIN + inertia01 * (INERTIA_DURATION_MAX - INERTIA_DURATION_MIN);

    protected float currentTime => Time.time;

    /// <summary>
    /// Drag advances first so zoomInertia receives the drag's updated position; if drag inertia
    /// ends during this call, mousePos is null and zoom falls back to its own recorded center.
    /// </summary>
    public void ApplyInertia()
    {
        dragInertia.UpdateTo(currentTime);
        zoomInertia.UpdateTo(currentTime, dragInertia.mousePos);
    }

    /// <summary>
    /// DragInertia.Stop fires its finish callback, while ZoomInertia.Stop only clears its flag.
    /// </summary>
    public void StopInertia()
    {
        dragInertia.Stop();
        zoomInertia.Stop();
    }

    /// <summary>
    /// Progress curve shared by both inertias; its value at 1 sets the total, and earlier values
    /// give how much of it has been covered.
    /// </summary>
    static float InertiaFunction(float percents01)
    {
        return 2.0f * UIHelperShared.easeInOutCubicInverse01_integral(percents01);
    }

    public class DragInertia
    {
        private const float MinDeltaForInertia_LogicalPixels = 3.0f;
        /// <summary>
        /// Comparisons use squared lengths, so no square root is taken.
        /// </summary>
        private const float MinDeltaForInertiaSqr_LogicalPixels = 3.0f * 3.0f;
        private const float StopInertiaWhenRemains_LogicalPixels = 1.0f;
        private const float StopInertiaWhenRemainsSqr_LogicalPixels = 1.0f;

        readonly bool isLogicalPixels;

        float MinDeltaForInertiaSqr_Adjusted;
        float StopInertiaWhenRemainsSqr_Adjusted;

        bool isInProgress;

        float startTime;
        DragAction dragAction;
        DragFinishAction dragFinishAction;

        Vector2 totalDistanceToComplete;

        /// <summary>
        /// Finger position after the last recorded step and that step's offset; inertia starts from
        /// the position and moves along multiples of the offset.
        /// </summary>
        Vector2 lastUserFingerPos;
        Vector2 lastUserDragDelta;

        Vector2 lastMouse;
        float inertiaDuration;
        float inertiaDistance;

        public delegate void DragAction(Vector2 mouseFrom, Vector2 delta);
        public delegate void DragFinishAction(bool canceled);

        public DragInertia(bool isLogicalPixels)
        {
            this.isLogicalPixels = isLogicalPixels;
        }

        public Vector2? mousePos => isInProgress ? lastMouse : (Vector2?)null;

        public void RecordUserInput(Vector2 mouseFrom, Vector2 offset)
        {
            lastUserFingerPos = mouseFrom + offset;
            lastUserDragDelta = offset;
        }

        /// <summary>
        /// Returns false when inertia already runs or the last offset is too short, so callers can
        /// finish the gesture themselves.
        /// </summary>
        public bool Start(float currentTime, DragAction dragAction, DragFinishAction dragFinishAction)
        {
            if (isInProgress)
                return false;

            // For physical pixels the thresholds scale by the square of uiDPIScale; with scale 2
            // the minimum becomes 9 * 4 = 36, so the last offset must be at least 6 pixels long.
            MinDeltaForInertiaSqr_Adjusted = isLogicalPixels ? MinDeltaForInertiaSqr_LogicalPixels : MinDeltaForInertiaSqr_LogicalPixels * RetinaSupport.uiDPIScale * RetinaSupport.uiDPIScale;
            StopInertiaWhenRemainsSqr_Adjusted = isLogicalPixels ? StopInertiaWhenRemainsSqr_LogicalPixels : StopInertiaWhenRemainsSqr_LogicalPixels * RetinaSupport.uiDPIScale * RetinaSupport.uiDPIScale;

            if (lastUserDragDelta.sqrMagnitude < MinDeltaForInertiaSqr_Adjusted)
                return false;

            inertiaDuration = GetInertiaDuration;
            inertiaDistance = GetInertiaDistance;

            this.dragAction = dragAction;
            this.dragFinishAction = dragFinishAction;

            totalDistanceToComplete = DistanceToComplete(lastUserDragDelta, 1.0f);

            startTime = currentTime;
            // lastMouse holds the last emitted position, and each step sends the difference from
            // it.
            lastMouse = lastUserFingerPos;

            isInProgress = true;

            return true;
        }

        public void UpdateTo(float currentTime)
        {
            if (!isInProgress) return;

            float duration = currentTime - startTime;
            bool finished = ApplyInertia(duration);

            if (finished)
                Stop();
        }

        public void Stop()
        {
            if (isInProgress)
            {
                dragFinishAction?.Invoke(false);
                isInProgress = false;
            }
        }

        Vector2 DistanceToComplete(Vector2 initDragDelta, float percentsComplete01)
        {
            return inertiaDistance * InertiaFunction(percentsComplete01) * initDragDelta;
        }

        bool ApplyInertia(float currentDuration)
        {
            // Positions are recomputed from the start point on each call rather than summed, so
            // the emitted deltas add up to the curve's position at the last call. Once elapsed
            // time reaches inertiaDuration, the clamp pins progress at 1.
            float percentsComplete01 = Mathf.Clamp01(currentDuration / inertiaDuration);

            Vector2 distance = DistanceToComplete(lastUserDragDelta, percentsComplete01);
            Vector2 mousePos = lastUserFingerPos + distance;
            Vector2 delta = mousePos - lastMouse;
            dragAction?.Invoke(lastMouse, delta);
            lastMouse = mousePos;

            bool durationComplete = currentDuration >= inertiaDuration;
            // Ends early once the remaining vector is within the stop distance, 1 logical pixel.
            bool distanceToCompleteSmal = (totalDistanceToComplete - distance).sqrMagnitude <= StopInertiaWhenRemainsSqr_Adjusted;

            return durationComplete || distanceToCompleteSmal;
        }
    }

    public class ZoomInertia
    {
        private const float MinDeltaForInertia = 0.02f;
        private const float StopInertiaWhenRemains = 0.02f;

        bool isInProgress;

        float startTime;

        Vector2 lastUserZoomPos;
        float lastUserZoomValue;

        float zoomSign = 1.0f;

        float zoomApplied;

        float totalZoomDelta;
        ZoomAction zoomAction;

        float inertiaDuration;
        float inertiaDistance;
        public delegate void ZoomAction(Vector2 center, float delta);

        public void RecordUserInput(Vector2 center, float delta)
        {
            lastUserZoomPos = center;
            lastUserZoomValue = delta;
        }

        /// <summary>
        /// The sign is kept apart so a shrinking pinch replays negative deltas, and
        /// lastUserZoomValue is replaced by its magnitude. For -0.05, zoomSign is -1 and 0.05
        /// passes the 0.02 minimum.
        /// </summary>
        public void Start(float currentTime, ZoomAction zoomAction)
        {
            zoomSign = Mathf.Sign(lastUserZoomValue);
            lastUserZoomValue = Mathf.Abs(lastUserZoomValue);

            if (lastUserZoomValue < MinDeltaForInertia)
                return;

            inertiaDuration = GetInertiaDuration;
            inertiaDistance = GetInertiaDistance;

            this.zoomAction = zoomAction;

            startTime = currentTime;

            zoomApplied = 0.0f;

            isInProgress = true;

            totalZoomDelta = ZoomToComplete(lastUserZoomValue, 1.0f);
        }

        public void UpdateTo(float currentTime, Vector2? customCenter)
        {
            if (!isInProgress) return;

            float duration = currentTime - startTime;
            bool finished = ApplyInertia(customCenter, duration);

            if (finished)
                Stop();
        }

        float ZoomToComplete(float initZoomValue, float percentsComplete01)
        {
            return inertiaDistance * InertiaFunction(percentsComplete01) * initZoomValue;
        }

        bool ApplyInertia(Vector2? customCenter, float currentDuration)
        {
            float percentsComplete01 = Mathf.Clamp01(currentDuration / inertiaDuration);

            Vector2 center = customCenter != null ? (Vector2)customCenter : lastUserZoomPos;
            // zoomTotal is cumulative, so only its growth since the last call is sent, multiplied
            // by the stored sign.
            float zoomTotal = ZoomToComplete(lastUserZoomValue, percentsComplete01);
            float delta = zoomTotal - zoomApplied;
            zoomAction?.Invoke(center, zoomSign * delta);
            zoomApplied = zoomTotal;

            bool durationComplete = currentDuration >= inertiaDuration;
            // Stops once 0.02 or less of the total zoom remains, or when the duration is over.
            bool distanceToCompleteSmal = totalZoomDelta - zoomTotal <= StopInertiaWhenRemains;

            return durationComplete || distanceToCompleteSmal;
        }

        public void Stop()
        {
            if (isInProgress)
                isInProgress = false;
        }
    }
}
