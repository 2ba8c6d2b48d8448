/*
 * Base camera rig that moves its root through one of two controllers and turns a horizontal look
 * object (lookX) and a vertical look object (lookY), with smoothing. It supports screen-plane
 * panning, floor-plane panning, ray zooming and orbiting around a lazily resolved pivot. Awake
 * must run first: it builds the collision layer mask, the collision plane and the walk-speed
 * getters, and it binds the enabled flag to a set of disabling sources. FixedUpdate sphere-checks
 * nearby geometry, and that result caps FlySpeedFactor and WalkSpeedFactor. A static helper at the
 * end checks whether changed user attributes appear in the selection conditions of visual
 * operations, searching nested sets recursively, and reapplies every operation when one matches.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Pool;

using aux;

/// <summary>
/// The attribute guarantees a CharacterMotorAdvanced exists on this object, since Awake reads its
/// movement and RefreshCharacterMotorEnabled toggles it.
/// </summary>
[RequireComponent(typeof(CharacterMotorAdvanced))]
public abstract class AdvancedCameraShared : MonoBehaviour
{
    /// <summary>
    /// Gesture pan deltas are multiplied by this and divided by ui3Scale before reaching Pan or
    /// PanAlongFloor.
    /// </summary>
    protected const float panSensitivity = 1.5f;
    protected PanSensitivityCalculator panSensitivityCalculator;
    protected ZoomSensitivityCalculator zoomSensitivityCalculator;
    [SerializeField]
    protected MouseLookX lookX;
    [SerializeField]
    protected MouseLookY lookY;
    /// <summary>
    /// Awake looks this layer up; if it is missing, the rig's own layer is used in its place.
    /// </summary>
    public const string ignoreCollisionsLayerName = "Ignore Collision";
    public InputSettings inputSettings;
    /// <summary>
    /// Awake installs a WalkSpeedFactor getter on this movement and on the motor's normal movement,
    /// so both read the collision speed cap.
    /// </summary>
    public CharacterMotorAdvanced.CharacterMotorMovement movementFast;
    public FlySpeeds flySpeedNormal;
    public FlySpeeds flySpeedFast;
    public CollisionPlanePoints collisionPlane;
    public SuperSphereConfig superSphere;
    /// <summary>
    /// Move uses _characterController2 whenever SceneBuilder.Instance exists, and this controller
    /// otherwise.
    /// </summary>
    [SerializeField]
    private CharacterController _characterController1;
    [SerializeField]
    private KinematicController _characterController2;
    [SerializeField]
    protected CharacterMotorAdvanced _characterMotor;
    protected Transform _transform;
    protected CharacterMotorAdvanced.CharacterMotorMovement _normalMovement;
    protected Plane _collisionPlane;
    /// <summary>
    /// Set in Awake to the side of _collisionPlane the rig starts on.
    /// </summary>
    protected bool _collisionSide;
    protected int _defaultLayer;
    protected int _ignoreCollisionsLayer;
    /// <summary>
    /// Built in Awake as every layer except the ignore-collisions layer and the rig's own layer.
    /// </summary>
    protected int _superSphereCastMask;
    private const float zoomTabletGestureSensitivity = 0.9f;
    private const float rotationSensitivity = 0.14f;
    /// <summary>
    /// When two quaternions' dot product is above this they count as equal, and Smooth returns the
    /// first one unchanged.
    /// </summary>
    private const float smoothEpsilon = 0.999999f;

    /// <summary>
    /// OrbitGesture multiplies gesture deltas by this after dividing them by native screen size;
    /// subclasses may override it.
    /// </summary>
    protected virtual float orbitGestureSensitivity
    {
        get { return 2000f; }
    }

    protected Camera controlledCamera
    {
        get { return UnityHelpersShared.Camera3d; }
    }

    public float LookXRotationEuler
    {
        get { return lookX.transform.localRotation.eulerAngles.x; }
    }

    public virtual void ToggleFly(bool value)
    {
        flyMode = value;
        RefreshCharacterMotorEnabled();
    }

    public void ToggleCamera(bool enable)
    {
        controlledCamera.enabled = enable;
        RefreshCharacterMotorEnabled();
    }

    protected void RefreshCharacterMotorEnabled()
    {
        // The motor runs only while not flying and while the camera is enabled; enabled is written
        // only when the value actually changes.
        bool motorEnabled = !flyMode && controlledCamera.enabled;
        if (motorEnabled != _characterMotor.enabled)
            _characterMotor.enabled = motorEnabled;
    }

    protected Transform _cameraTransform
    {
        // Yields null when Camera3d is null.
        get { return controlledCamera?.transform; }
    }

    protected virtual void Awake()
    {
        panSensitivityCalculator = new PanSensitivityCalculator();
        zoomSensitivityCalculator = new ZoomSensitivityCalculator();

        if (!LayersHelper.HasLayer(ignoreCollisionsLayerName))
        {
            DebugConsole.Log("Ignore collisions layer with name \"Ignore Collision\" not found!");
            // In this fallback the ignore layer equals _defaultLayer, so the cast mask below
            // clears only one layer.
            _ignoreCollisionsLayer = gameObject.layer;
        }
        else
        {
            _ignoreCollisionsLayer = LayerMask.NameToLayer(ignoreCollisionsLayerName);
        }
        _defaultLayer = gameObject.layer;

        // These checks only log; the object's layer is not changed.
        if (!LayersHelper.HasLayer(superSphere.playerLayer))
            DebugConsole.Log("Camera layer with name \"" + superSphere.playerLayer + "\" not found!");
        else if (LayerMask.LayerToName(gameObject.layer) != superSphere.playerLayer)
            DebugConsole.Log("Camera layer must be \"" + superSphere.playerLayer + "\"!");

        // -1 sets every bit, and each &= ~(1 << n) clears layer n; for example layers 2 and 8
        // leave a mask with only bits 2 and 8 cleared.
        _superSphereCastMask = -1;
        _superSphereCastMask &= ~(1 << _ignoreCollisionsLayer);
        _superSphereCastMask &= ~(1 << _defaultLayer);

        _transform = transform;
        _normalMovement = _characterMotor.movement;
        // The plane passes through the three configured points; the defaults all lie at y = 100,
        // which gives a horizontal plane at height 100.
        _collisionPlane = new Plane(collisionPlane.p1, collisionPlane.p2, collisionPlane.p3);
        _collisionSide = _collisionPlane.GetSide(_transform.position);

        // The lambdas read WalkSpeedFactor on every call, so the cap follows collisions as they
        // change rather than a value captured here.
        movementFast.WalkSpeedFactorGetter = () => WalkSpeedFactor;
        _normalMovement.WalkSpeedFactorGetter = () => WalkSpeedFactor;

        // flyMode starts true, so this first refresh leaves the motor disabled.
        RefreshCharacterMotorEnabled();
        // Binds the component's enabled flag to enabledProp, so SetEnabled calls from any source
        // end up driving it.
        TypeHelperShared.SetHandlerAndCall<bool>(enabledProp, val => enabled = val);
    }

    protected virtual void Start()
    {
        lookX.ApplyTransform();
        lookY.ApplyTransform();
    }

    protected virtual void FixedUpdate()
    {
        // With collisions ignored the flag is forced false, so the speed caps in FlySpeedFactor
        // and WalkSpeedFactor never engage.
        if (ignoreCollisions)
        {
            superSphere.isCollidesWithAny = false;
            return;
        }
        // True when any collider on the mask layers overlaps a sphere of sphereRadius at the rig
        // position; the check runs at the physics rate.
        superSphere.isCollidesWithAny = Physics.CheckSphere(_transform.position, superSphere.sphereRadius, _superSphereCastMask);
    }

    protected virtual void Update()
    {
        LSingleton<FlyCameraShared>.Instance.Tick();
    }

    public void SetEnabled(bool value, object source)
    {
        // The component stays enabled only while no source has a pending disable; see EnabledProp.
        enabledProp.SetIsEnabled(value, source);
    }

    public float FlySpeedFactor
    {
        get
        {
            float factor = SettingsServiceBase.Instance.CurrentSettings.KeyboardSensitivity;
            // Example: keyboard sensitivity 3 with a collision nearby and a cap of 2 returns 2;
            // with no collision it returns 3, and a value of 1.5 passes through either way.
            if (!ignoreCollisions && superSphere.isCollidesWithAny && factor > superSphere.maxSpeedFactorWithCollisions)
                return superSphere.maxSpeedFactorWithCollisions;
            return factor;
        }
    }

    public float WalkSpeedFactor
    {
        get
        {
            // The same cap rule as FlySpeedFactor, applied to the walk sensitivity setting; the
            // movement getters installed in Awake call it.
            float factor = SettingsServiceBase.Instance.CurrentSettings.GetWalkSensitivity.Value;
            if (!ignoreCollisions && superSphere.isCollidesWithAny && factor > superSphere.maxSpeedFactorWithCollisions)
                return superSphere.maxSpeedFactorWithCollisions;
            return factor;
        }
    }

    public void ZoomGesture(Vector2 centerScreen, float delta)
    {
        // The gesture centre is adapted to camera space before the ray is cast, and the zoom moves
        // along that ray through Move, so the controllers' collisions apply.
        Ray ray = UnityHelpersShared.Camera3d.ScreenPointToRay(UnityHelpersShared.AdoptScreenToCamera((Vector3)centerScreen));
        Vector3 moveDelta = zoomSensitivityCalculator.GetDelta(zoomTabletGestureSensitivity * delta, ray, false, controlledCamera.farClipPlane);
        Move(moveDelta);
    }

    public void PanGesture(Vector2 delta)
    {
        // Dividing by ui3Scale makes the same physical drag give the same pan at any UI scale.
        Pan(panSensitivity * delta / UnityHelpersShared.ui3Scale);
    }

    public void Pan(Vector2 delta)
    {
        if (delta != Vector2.zero)
        {
            delta = AdjustPanDeltaBySensitivity(delta);
            // TransformDirection maps x to the camera's right and y to its up, so the pan stays in
            // the screen plane; the negation in AdjustPanDeltaBySensitivity moves the rig opposite
            // to the drag.
            Vector3 offset = _cameraTransform.TransformDirection((Vector3)delta);
            // The position is written directly, bypassing the character controllers and their
            // collisions.
            _transform.position += offset;
        }
    }

    public void PanAlongFloorGesture(Vector2 delta)
    {
        PanAlongFloor(panSensitivity * delta / UnityHelpersShared.ui3Scale);
    }

    public void PanAlongFloor(Vector2 delta)
    {
        if (delta != Vector2.zero)
        {
            delta = AdjustPanDeltaBySensitivity(delta);
            // When the camera looks down, its up vector projects onto the floor as the view
            // direction. When it looks level, up projects to zero, so the camera's forward is used
            // instead; example: a level camera has up (0,1,0), and its projection is zero.
            Vector3 forward = Vector3.ProjectOnPlane(_cameraTransform.up, Vector3.up);
            if (Mathf.Approximately(forward.sqrMagnitude, 0f))
                forward = Vector3.ProjectOnPlane(_cameraTransform.forward, Vector3.up);
            forward.Normalize();
            // In Unity's left-handed axes Cross(up, forward) gives right; for forward (0,0,1) it
            // yields (1,0,0).
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            right.Normalize();
            // Both axes lie in the horizontal plane, so this pan never changes height.
            Vector3 offset = delta.y * forward + delta.x * right;
            _transform.position += offset;
        }
    }

    private Vector2 AdjustPanDeltaBySensitivity(Vector2 delta)
    {
        // Sensitivity comes from the calculator, based on far clip distance and the
        // transparent-navigation flag; both axes are then negated.
        Vector2 sensitivity = panSensitivityCalculator.GetSensitivity(controlledCamera.farClipPlane, AdvancedCameraHelper.IgnoreTransparentForNav);
        delta = new Vector2(-delta.x * sensitivity.x, -delta.y * sensitivity.y);
        return delta;
    }

    public void RecalculatePanSpeed()
    {
        panSensitivityCalculator.Recalculate(controlledCamera.farClipPlane, AdvancedCameraHelper.IgnoreTransparentForNav);
    }

    public void RecalculatePanSpeedFast()
    {
        panSensitivityCalculator.RecalculateFast(controlledCamera.farClipPlane, AdvancedCameraHelper.IgnoreTransparentForNav);
    }

    protected void Move(Vector3 moveDelta)
    {
        if (SceneBuilder.Instance != null)
        {
            _characterController2.Move(moveDelta);
            return;
        }
        _characterController1.Move(moveDelta);
    }

    public void SetCameraRotation(Vector3 forward, Vector3 up)
    {
        ApplyRotation(forward, up);
    }

    public void MoveToCenter(Vector3 a, Vector3 b)
    {
        // Places the rig's local position at the midpoint of the two points, for example (0,0,0)
        // and (10,2,0) give (5,1,0).
        _transform.localPosition = (a + b) / 2f;
    }

    public void MoveRootPositionVertical(float diff)
    {
        // Fly mode is switched on through the runtime property before height changes; only y is
        // altered.
        if (!RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode)
            RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode = true;
        Transform root = transform;
        float height = root.position.y;
        height += diff;
        root.position = new Vector3(root.position.x, height, root.position.z);
    }

    protected static settings.ApplicationOptionsBase currentSettings
    {
        get { return SingletonShared<SettingsServiceBase>.Instance.CurrentSettings; }
    }

    public void ApplyRotation(Vector3 forward, Vector3 up)
    {
        // An up vector pointing below the horizon is replaced with one derived from forward.
        if (up.y < 0f)
            up = Scene3DHelperShared.CalculateUp(forward);
        forward.Normalize();
        up.Normalize();

        // Under VR or AR the camera can turn apart from lookX. The requested forward is rotated by
        // the yaw between their flattened forwards, so the camera ends up facing it.
        if (VRManagerShared.Active || ARManagerShared.Active)
        {
            Vector3 cameraForward = controlledCamera.transform.forward;
            cameraForward.y = 0f;
            Vector3 lookForward = lookX.transform.forward;
            lookForward.y = 0f;
            forward = Quaternion.FromToRotation(cameraForward, lookForward) * forward;
        }

        // lookX keeps only yaw; pitch is handled by lookY below.
        Vector3 euler = Quaternion.LookRotation(forward, up).eulerAngles;
        euler.x = 0f;
        euler.z = 0f;
        lookX.transform.eulerAngles = euler;
        lookX.ApplyTransform();

        if (!VRManagerShared.Active && !ARManagerShared.Active)
        {
            Vector3 lookYEuler = lookY.transform.localEulerAngles;
            float upDot = Vector3.Dot(up, Vector3.up);
            float forwardDot = Vector3.Dot(forward, Vector3.up);
            // Pitch is the angle between up and world up, negated when forward points upward;
            // example: looking 30° down gives +30, and 30° up gives -30.
            lookYEuler.x = Mathf.Acos(upDot) * Mathf.Rad2Deg;
            if (forwardDot > 0f)
                lookYEuler.x *= -1f;
            lookY.transform.localEulerAngles = lookYEuler;
            lookY.ApplyTransform();
        }
    }

    public static Vector2 ApplyInvertSettings(Vector2 delta)
    {
        delta.x = ApplyXInvertSettings(delta.x);
        delta.y = ApplyYInvertSettings(delta.y);
        return delta;
    }

    public static float ApplyXInvertSettings(float delta)
    {
        // Each axis inverts only when its own setting is on.
        if (!(bool)currentSettings.MouseInvertionHorizontal)
            return delta;
        return -delta;
    }

    private static float ApplyYInvertSettings(float delta)
    {
        if (!(bool)currentSettings.MouseInvertionVertical)
            return delta;
        return -delta;
    }

    public void Rotate(Vector2 delta, bool applyInvertSettings)
    {
        RotateX(delta.x, applyInvertSettings);
        // Yaw always applies; pitch is skipped under VR and when AR disallows head rotation.
        if (!VRManagerShared.Active && ARManagerShared.CanRotateHead)
            RotateY(delta.y, applyInvertSettings);
    }

    protected void RotateX(float delta, bool applyInvertSettings)
    {
        if (applyInvertSettings)
            delta = ApplyXInvertSettings(delta);
        Camera camera = controlledCamera;
        // The camera's world position is recorded before the yaw and restored through Move
        // afterwards, so turning pivots about the camera rather than the lookX origin.
        Vector3 positionBefore = camera.transform.position;
        // lookX.rotation accumulates the target yaw, and the transform eases toward it through
        // Smooth.
        lookX.rotation *= Quaternion.Euler(0f, delta, 0f);
        lookX.transform.localRotation = Smooth(lookX.transform.localRotation, lookX.rotation);
        Vector3 positionAfter = camera.transform.position;
        Move(positionBefore - positionAfter);
    }

    protected void RotateY(float delta, bool applyInvertSettings)
    {
        if (applyInvertSettings)
            delta = ApplyYInvertSettings(delta);
        // The accumulated pitch is clamped by lookY before building the target; the Euler x is
        // negated and the current local y is kept.
        lookY.rotation += delta;
        lookY.rotation = lookY.ClampRotation(lookY.rotation);
        Quaternion current = lookY.transform.localRotation;
        Quaternion target = Quaternion.Euler(-lookY.rotation, lookY.transform.localEulerAngles.y, 0f);
        lookY.transform.localRotation = Smooth(current, target);
    }

    private Quaternion Smooth(Quaternion q1, Quaternion q2)
    {
        if (Quaternion.Dot(q1, q2) > smoothEpsilon)
            return q1;
        // Example at 60 fps: 0.0167 / 0.14 ≈ 0.12 of the remaining angle per frame. Any frame of
        // 0.14 s or longer snaps straight to the target.
        float t = Mathf.Clamp(Time.deltaTime / rotationSensitivity, 0f, 1f);
        return Quaternion.Slerp(q1, q2, t);
    }

    public void OrbitGesture(Vector2 delta)
    {
        if (!RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode)
            RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode = true;
        // Deltas are normalised by native screen size; example: 10 px on a 2000 px wide screen
        // gives 10° before mouse sensitivity is applied.
        OrbitHorisontalWithSensitivity(orbitGestureSensitivity * delta.x / UnityHelpersShared.NativeScreenWidth, gestureOrbitData);
        // Each axis applies its look transform before the next axis reads positions.
        lookX.ApplyTransform();
        OrbitVerticalWithSensitivity(orbitGestureSensitivity * delta.y / UnityHelpersShared.NativeScreenHeight, gestureOrbitData);
        lookY.ApplyTransform();
    }

    public void OrbitHorisontalWithSensitivity(float delta, IHasPointData pointData)
    {
        OrbitHorisontal(delta * currentSettings.MouseSensitivity, pointData);
    }

    public void OrbitVerticalWithSensitivity(float delta, IHasPointData pointData)
    {
        OrbitVertical(delta * currentSettings.MouseSensitivity, pointData);
    }

    protected void OrbitHorisontal(float delta, IHasPointData pointData)
    {
        // Deltas of 0.001 or less and a missing pivot are ignored; reading Point may trigger the
        // pivot raycast.
        if (Mathf.Abs(delta) <= 0.001f || !pointData.Point.HasValue)
            return;
        // The offset is stored in lookX's local frame, and after the yaw it is mapped back to
        // world, so the rig swings around the pivot by delta degrees.
        Vector3 offset = lookX.transform.position - pointData.Point.Value;
        offset = lookX.transform.InverseTransformDirection(offset);
        lookX.transform.localRotation *= Quaternion.Euler(0f, delta, 0f);
        offset = lookX.transform.TransformDirection(offset);
        lookX.transform.position = pointData.Point.Value + offset;
        OrbitPointUI.Animate();
    }

    protected void OrbitVertical(float delta, IHasPointData pointData)
    {
        if (Mathf.Abs(delta) <= 0.001f || !pointData.Point.HasValue)
            return;
        Vector3 offset = lookY.transform.position - pointData.Point.Value;
        offset = lookY.transform.InverseTransformDirection(offset);
        float localHeight = lookY.transform.localPosition.y;
        // The pitch is reseeded from the transform's current angle, so orbiting starts from the
        // real orientation rather than the value accumulated by RotateY.
        lookY.rotation = -lookY.transform.localEulerAngles.x;
        lookY.rotation += delta;
        lookY.rotation = lookY.ClampRotation(lookY.rotation);
        lookY.transform.localRotation = Quaternion.Euler(-lookY.rotation, lookY.transform.localEulerAngles.y, 0f);
        offset = lookY.transform.TransformDirection(offset);
        Vector3 position = pointData.Point.Value + offset;
        // The position is computed for lookY but assigned to the root, so localHeight is
        // subtracted to put lookY back at the orbited point.
        position.y -= localHeight;
        transform.localPosition = position;
        OrbitPointUI.Animate();
    }

    public static bool UpdateHybridPivotByScreenCenter()
    {
        Ray? ray = UnityHelpersShared.GetCameraForwardRay();
        // Returns false when no forward ray is available or the pivot update reports failure.
        return ray.HasValue && AdvancedCameraHelper.UpdatePivotByRay(ray.Value, true);
    }

    private EnabledProp enabledProp = new EnabledProp();

    protected bool flyMode { get; private set; } = true;

    public bool ignoreCollisions = true;

    protected virtual IHasPointData gestureOrbitData { get; set; } = new OrbitRotationData();

    [System.Serializable]
    public class InputSettings
    {
        public KeyCode[] fastMovementKeys = new KeyCode[] { KeyCode.LeftShift, KeyCode.RightShift };
        public bool upDirectionInLocalSpace = true;
        public bool enableNavigationKeys = true;
        public KeyCode lookRight = KeyCode.H;
        public KeyCode lookLeft = KeyCode.F;
        public KeyCode lookUp = KeyCode.T;
        public KeyCode lookDown = KeyCode.G;
        public float sensitivityX = 15f;
        public float sensitivityY = 10f;
    }

    [System.Serializable]
    public class CollisionPlanePoints
    {
        public Vector3 p1 = new Vector3(10f, 100f, 10f);
        public Vector3 p2 = new Vector3(10f, 100f, -10f);
        public Vector3 p3 = new Vector3(-10f, 100f, 0f);
        public bool collisionPlaneEabled = true;
        public bool showControlsInScene = true;
    }

    [System.Serializable]
    public class FlySpeeds
    {
        public float maxForwardSpeed = 10f;
        public float maxSidewaysSpeed = 10f;
        public float maxBackwardsSpeed = 10f;
        public float maxVerticalSpeed = 10f;
    }

    [System.Serializable]
    public class SuperSphereConfig
    {
        public bool isCollidesWithAny;
        public string playerLayer = "Player";
        public float sphereRadius = 5f;
        public float maxSpeedFactorWithCollisions = 2f;
    }

    public class OrbitRotationData : IHasPointData
    {
        /// <summary>
        /// An automatic pivot is reused only while it lies within this many degrees of the camera's
        /// forward direction.
        /// </summary>
        private const float availabelAngleToAutomaticPivotPoint = 40f;
        private Vector3? point;
        private bool isActive;
        private bool isPointDirty = true;

        /// <summary>
        /// The point is resolved on first read after being marked dirty, then cached until
        /// SetIsActive changes state.
        /// </summary>
        public Vector3? Point
        {
            get
            {
                if (isPointDirty)
                {
                    isPointDirty = false;
                    RefreshPoint();
                }
                return point;
            }
        }

        /// <summary>
        /// Activating marks the point dirty for lazy recompute, and deactivating drops it; passing
        /// the current state again does nothing.
        /// </summary>
        public void SetIsActive(bool value)
        {
            if (isActive != value)
            {
                isActive = value;
                if (value)
                {
                    isPointDirty = true;
                    return;
                }
                isPointDirty = false;
                point = null;
            }
        }

        private void RefreshPoint()
        {
            (Vector3? pivot, bool setByUser) = GetPivotPoint();
            point = pivot;
            // The resolved pivot and whether the user set it are also pushed to the orbit point
            // display.
            Scene3DHelperShared.SetOrbitPoint(pivot, setByUser);
        }

        /// <summary>
        /// The order is: no root gives none, then the user-set pivot regardless of angle, then none
        /// without a camera, then the stored pivot if within 40°, then two raycasts, else none.
        /// </summary>
        private (Vector3?, bool) GetPivotPoint()
        {
            if (Scene.vimRoot == null)
                return (null, false);
            if (Scene.vimRoot.navigatePivotSetByUser)
                return (Scene.vimRoot.navigatePivot, true);

            Camera camera = UnityHelpersShared.Camera3d;
            if (camera == null)
                return (null, false);

            Vector3? pivot = Scene.vimRoot.navigatePivot;
            if (pivot.HasValue && CanUseAutomaticPivotPoint(pivot.Value))
                return (pivot, false);

            Vector3 hit = Vector3.zero;
            Ray ray = UnityHelpersShared.GetCameraForwardRay().Value;
            // The two raycasts differ only in their fifth argument; the second runs only when the
            // first misses.
            if (UnityHelpersShared.Raycast(ray, out hit, camera.farClipPlane, Clicks3DHelperShared.maskOnlyScene, true, false))
                return (hit, false);
            if (UnityHelpersShared.Raycast(ray, out hit, camera.farClipPlane, Clicks3DHelperShared.maskOnlyScene, false, false))
                return (hit, false);
            return (null, false);
        }

        private bool CanUseAutomaticPivotPoint(Vector3 point)
        {
            Transform cameraTransform = UnityHelpersShared.CameraTransform;
            // Example: a pivot 30° off the view axis is reused, while one 50° off falls through to
            // raycasting.
            return Vector3.Angle(point - cameraTransform.position, cameraTransform.forward) <= availabelAngleToAutomaticPivotPoint;
        }
    }

    private class EnabledProp : EventedProperty<bool>
    {
        /// <summary>
        /// Sources are kept in a set, so repeated disables from one source count once and a single
        /// enable from it clears them. Enabling from a source not in the set changes nothing.
        /// </summary>
        private HashSet<object> disabledBy = new HashSet<object>();

        public EnabledProp()
        {
            // Starts with no disabling sources, so the value begins true.
            Refresh();
        }

        public void SetIsEnabled(bool value, object source)
        {
            if (value)
                disabledBy.Remove(source);
            else
                disabledBy.Add(source);
            Refresh();
        }

        private void Refresh()
        {
            Value = disabledBy.Count == 0;
        }
    }

    public interface IHasPointData
    {
        Vector3? Point { get; }
        void SetIsActive(bool isActive);
    }
}

public static class AppearanceHelper
{
    /// <summary>
    /// Null whenever no SceneBuilder instance exists.
    /// </summary>
    private static SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;

    public static void UserAttribChangedHandler(ralveto.db.UserAttrib userAttrib)
    {
        // The single attribute is wrapped in a pooled list to reuse the list overload; the
        // returned task is not awaited here.
        using (CollectionPool<List<ralveto.db.UserAttrib>, ralveto.db.UserAttrib>.Get(out var list))
        {
            list.Add(userAttrib);
            UserAttribChangedHandler(list).HandleExceptions();
        }
    }

    public static async System.Threading.Tasks.Task UserAttribChangedHandler(List<ralveto.db.UserAttrib> userAttribs)
    {
        if (treeModel == null)
        {
            Debug.LogError("Can't get tree model");
            return;
        }
        var vops = treeModel.GetVisualOperations();
        bool needUpdateVops = false;
        foreach (var vop in vops)
        {
            // The loop stops at the first operation with a matching condition, so the flag is true
            // only if some operation matched.
            needUpdateVops = await HasUserAttribInConditions(userAttribs, vop);
            if (needUpdateVops)
                break;
        }

        if (needUpdateVops)
        {
            // All operations are reapplied together, not just the matching one, with a blocking UI
            // while the update runs.
            await HelperV5.SetVisualOperationsAsync_WithBlockerUI(HelperV5.IsCurrentVisualsAreIssueVisuals, vops, true);
        }
    }


    private static async System.Threading.Tasks.Task<bool> HasUserAttribInConditions(List<ralveto.db.UserAttrib> userAttribs, SceneBuilder.VisualOperation vop)
    {
        bool result = false;
        // Property conditions are compared directly and set conditions are searched recursively;
        // any other condition type leaves the result false.
        foreach (ralveto.Project.Props5.Search.Condition condition in vop.Selection.Items)
        {
            if (condition.ConditionType == ralveto.Project.Props5.Search.ConditionEnum.Property)
            {
                var propCondition = condition as ralveto.Project.Props5.Search.PropertyCondition;
                result = HasUserAttribInPropCondition(userAttribs, propCondition);
            }
            else if (condition.ConditionType == ralveto.Project.Props5.Search.ConditionEnum.Set)
            {
                var setCondition = condition as ralveto.Project.Props5.Search.SetCondition;
                result = await HasUserAttribInSetCondition(userAttribs, setCondition);
            }

            if (result)
                break;
        }

        return result;
    }

    private static async System.Threading.Tasks.Task<bool> HasUserAttribInSetCondition(List<ralveto.db.UserAttrib> userAttribs, ralveto.Project.Props5.Search.SetCondition setCondition)
    {
        bool result = false;

        // A set condition without a set never matches.
        if (setCondition.set != null)
        {
            result = await HasUserAttribInSet(userAttribs, setCondition.set);
        }

        return result;
    }

    private static async System.Threading.Tasks.Task<bool> HasUserAttribInSet(List<ralveto.db.UserAttrib> userAttribs, ralveto.Project.Props5.Search.Set set)
    {
        bool result = false;
        // Only condition tokens are inspected, and nested sets recurse through
        // HasUserAttribInSetCondition. A match anywhere in the expression counts, however the
        // tokens are combined.
        foreach (var token in set.Expression)
        {
            if (token.Type == ralveto.Project.Props5.Search.Set.TokenEnum.Condition)
            {
                if (token.condition.ConditionType == ralveto.Project.Props5.Search.ConditionEnum.Property)
                {
                    var propCondition = token.condition as ralveto.Project.Props5.Search.PropertyCondition;
                    result = HasUserAttribInPropCondition(userAttribs, propCondition);
                }
                else if (token.condition.ConditionType == ralveto.Project.Props5.Search.ConditionEnum.Set)
                {
                    result = await HasUserAttribInSetCondition(userAttribs, token.condition as ralveto.Project.Props5.Search.SetCondition);
                }
            }

            if (result)
                break;
        } 
        return result;
    }

    private static bool HasUserAttribInPropCondition(List<ralveto.db.UserAttrib> userAttribs, ralveto.Project.Props5.Search.PropertyCondition propCondition)
    {
        bool result = false;

        foreach (var user_attrib in userAttribs)
        {
            // Both names must match under C#'s ordinal string equality: category to category_name
            // and property to name; a property of the same name in another category does not
            // match.
            if (propCondition.Category.Internal == user_attrib.category_name && propCondition.Property.Internal == user_attrib.name)
            {
                result = true;
                break;
            }
        }

        return result;
    }
}
