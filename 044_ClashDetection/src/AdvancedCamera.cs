/*
 * Gathers camera input from mouse, wheel, keyboard, gamepad, touch, gyro, XR controllers and a
 * space-mouse device (SpaceWareEvent), and applies it once per frame in Update. The Inject*
 * methods mostly add into per-frame movement and look fields, or keep the latest message, and do
 * no movement themselves. The movement fields are deltaAxis, touchDeltaAxis, deltaWheel and
 * mouseMoveAxis; the look fields are deltaAngles, touchDeltaAngles, deltaSpaceWare and
 * deltaWheelLook. Update chooses a game-style path or a non-game path for movement and for look,
 * then clears those fields so nothing carries into the next frame. Game-style movement drives the
 * character motor on foot or flies the camera through Move. Non-game movement writes the transform
 * position directly and orbits around a pivot, including a Navisworks-style fly/move driven by
 * mouse offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.XR;

using aux;
using iGUI;

public class AdvancedCamera : AdvancedCameraShared
{
	public static AdvancedCamera Instance => Singleton<AdvancedCamera>.Instance;

	[SerializeField]
	public GameObject iglooCrosshair;

	/// <summary>
	/// Update activates this while flyDirection is non-zero; its Value scales vertical fly speed in
	/// UpdateGameMode.
	/// </summary>
	private readonly SmoothFloat flyValue = new SmoothFloat(0.4f, 0.25f);

	/// <summary>
	/// Touch movement, summed per frame; when non-zero, Update uses it instead of deltaAxis. x is
	/// sideways and y is forward.
	/// </summary>
	private Vector3 touchDeltaAxis = Vector3.zero;
	/// <summary>
	/// Movement summed from InjectMovementAxis calls within one frame; two calls of (0,1) give a
	/// forward value of 2.
	/// </summary>
	private Vector3 deltaAxis = Vector3.zero;

	/// <summary>
	/// Replaced, not summed, by InjectLookAxis in Pan mode; ApplyMoveMoveAxisAsPan multiplies it by
	/// 20 before panning.
	/// </summary>
	private Vector2 mouseMoveAxis = Vector2.zero;
	private SceneNavigationSubModeEnum _navigateSubMode;

	/// <summary>
	/// World-space displacement built from wheel ticks by zoomSensitivityCalculator; it is applied
	/// only during the movement half of Update.
	/// </summary>
	private Vector3 deltaWheel = Vector3.zero;
	/// <summary>
	/// Set again by every hold message and reset after use in UpdateGameMode and in the Navisworks
	/// branch, so it lasts only while the key or button is held.
	/// </summary>
	public bool fastMovement;
	/// <summary>
	/// +1 for up, -1 for down, 0 for none; only the fly branch of UpdateGameMode resets it to 0
	/// after applying it.
	/// </summary>
	private int flyDirection;
	private MouseMove mouseMove;
	[NonSerialized]
	public Vector2 normalizedMouseOffset = Vector2.zero;
	/// <summary>
	/// Active only while the sub-mode is Rotate; passed to both OrbitHorisontal and OrbitVertical.
	/// </summary>
	private readonly OrbitRotationData mouseKeyboardOrbitData = new OrbitRotationData();
	/// <summary>
	/// Latch so the pivot is chosen once per space-device rotation hold; an event with no rotation
	/// re-arms it.
	/// </summary>
	private bool _updateSketchUpPivot = true;

	/// <summary>
	/// Look deltas from touch and gyro; when non-zero they take priority over deltaAngles in
	/// Update.
	/// </summary>
	private Vector2 touchDeltaAngles = Vector2.zero;
	private Vector2 deltaAngles = Vector2.zero;
	/// <summary>
	/// Space-device rotation in degrees; consumed by ApplySpaceMouse or the non-game helper
	/// methods, then cleared at the end of Update.
	/// </summary>
	private Vector2 deltaSpaceWare = Vector2.zero;

	private SpaceWareEvent spaceWareMoveEvent;

	/// <summary>
	/// Multiplies gamepad look input before it goes through the common InjectLookAxis path.
	/// </summary>
	private const float gamepadLookSensitivity = 1.5f;
	/// <summary>
	/// In VR, leaving fly mode with the camera's local height more than 0.2 m from zero triggers a
	/// recenter.
	/// </summary>
	private const float recenterHeightMetersThreshold = 0.2f;
	/// <summary>
	/// Base Navisworks fly/move speed; fast movement raises it to 210 for forward and sideways
	/// motion.
	/// </summary>
	private const float navisFlyMultiplier = 70.0f;
	/// <summary>
	/// Keyboard look is scaled down to 0.18 of the mouse sensitivity.
	/// </summary>
	private const float keyboardRotationSensivity = 0.18f;

	/// <summary>
	/// Overwritten, not summed, by each wheel event; only MouseWheelVerticalNavisworkMode reads it.
	/// </summary>
	private float deltaWheelLook;

	public SceneNavigationSubModeEnum navigateSubMode
	{
		get
		{
			return this._navigateSubMode;
		}
		set
		{
			this._navigateSubMode = value;
		}
	}

	/// <summary>
	/// Reads and writes the current settings directly, so the mode buttons on the device change the
	/// stored setting.
	/// </summary>
	public settings.Navigation3dConnexionModeEnum navigateSpaceWareMode
	{
		get
		{
			return Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode;
		}
		set
		{
			Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = value;
		}
	}

	/// <summary>
	/// Returns the vertical speed limit of whichever speed profile the current fastMovement flag
	/// selects.
	/// </summary>
	public float FlySpeed()
	{		
		return fastMovement ? this.flySpeedFast.maxVerticalSpeed : this.flySpeedNormal.maxVerticalSpeed;
	}

	public void InjectMovementAxis(Vector2 axis)
	{
		this.deltaAxis.x += axis.x;
		this.deltaAxis.y += axis.y;
	}

	public void InjectTouchMovement(Vector2 axis)
	{
		this.touchDeltaAxis.x += axis.x;
		this.touchDeltaAxis.y += axis.y;
	}

	public void InjectLookAxisGamepad(Vector2 axis)
	{
		this.InjectLookAxis(gamepadLookSensitivity * axis);
	}

	/// <summary>
	/// In Pan mode the axis replaces mouseMoveAxis. In game or compatible navigation it is scaled
	/// by the per-axis sensitivities. In Rotate sub-mode it is multiplied by 10. Any other state
	/// drops it. The Pan check reads NavigationManager.SceneNavigationMode, not
	/// this.navigateSubMode.
	/// </summary>
	public void InjectLookAxis(Vector2 axis)
	{
		if (NavigationManager.SceneNavigationMode == SceneNavigationSubModeEnum.Pan)
		{			
			this.mouseMoveAxis = axis;
		}
		else if (IsGameOrCompatableNavigation())
		{
			axis.x *= this.inputSettings.sensitivityX;
			axis.y *= this.inputSettings.sensitivityY;
			this.InjectLookAxisByMouse(axis);
		}
		else if (this.navigateSubMode == SceneNavigationSubModeEnum.Rotate)
		{
			axis.x *= 10.0f;
			axis.y *= 10.0f;
			this.InjectLookAxisByMouse(axis);
		}
	}

	/// <summary>
	/// True for game navigation in settings, or for the Game sub-mode inside Zoompan, Target,
	/// Navisworks or Sketchup modes.
	/// </summary>
	public bool IsGameOrCompatableNavigation()
	{
		return Singleton<SettingsService>.Instance.CurrentSettings.IsGameNavigation || this.IsGameNavigationCompatible();
	}

	public bool IsGameNavigationCompatible()
	{
		var mode = Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode;
		return this.navigateSubMode == SceneNavigationSubModeEnum.Game && (mode == settings.NavigationModeEnum.Zoompan || mode == settings.NavigationModeEnum.Target || mode == settings.NavigationModeEnum.Navisworks || mode == settings.NavigationModeEnum.Sketchup);
	}

	/// <summary>
	/// The raw wheel value is first stored for Navisworks pitch, then turned into a displacement
	/// along a ray. The ray comes from the VR controller, the camera's forward direction or the
	/// mouse, in that order of precedence. Modes other than game, Sketchup, Zoompan and Target get
	/// no wheel displacement.
	/// </summary>
	public void InjectMouseWheel(float _deltaWheel)
	{
		InjectMouseWheelLook(_deltaWheel);

		// Passed as true on every path here.
		bool hasHit = true;
		if (Singleton<SettingsService>.Instance.CurrentSettings.IsGameNavigation || Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == settings.NavigationModeEnum.Sketchup)
		{

			Ray ray;
			if (VRManagerShared.Active)
			{
				ray = VRManagerShared.Instance.RayCast();
			}
			else if (NavigationManager.IsThisNavigationMode)
			{
				ray = UnityHelpersShared.GetCameraForwardRay().Value;
			}
			else
			{
				ray = UnityHelpersShared.GetRayFromMouse();
			}

			this.deltaWheel += this.zoomSensitivityCalculator.GetDelta(_deltaWheel, ray, hasHit, controlledCamera.farClipPlane);
		}
		else if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == settings.NavigationModeEnum.Zoompan || Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == settings.NavigationModeEnum.Target)
		{
			Ray ray = UnityHelpersShared.GetRayFromMouse();
			this.deltaWheel += this.zoomSensitivityCalculator.GetDelta(_deltaWheel, ray, hasHit, controlledCamera.farClipPlane);
		}
	}

	public void InjectMouseMove(MouseMove message)
	{
		this.mouseMove = message;
	}

	/// <summary>
	/// Releases jump on foot, but only when the sub-mode is Game under a compatible navigation
	/// mode.
	/// </summary>
	public void InjectGamepadButtonsUp(HashSet<GamepadButtons> buttons)
	{
		if (!this.IsGameNavigationCompatible())
		{
			return;
		}

		if (!flyMode)
		{
			this._characterMotor.inputJump = false;
		}
	}

	/// <summary>
	/// On foot, the Jump button drives jump directly. In fly mode, with the right stick set to move
	/// the camera, Up takes precedence over Down when both are held.
	/// </summary>
	public void InjectGamepadButtonsHolded(HashSet<GamepadButtons> holdedButtons)
	{
		this.fastMovement = holdedButtons.Contains(GamepadButtons.FastMove);
		if (!flyMode)
		{
			this._characterMotor.inputJump = holdedButtons.Contains(GamepadButtons.Jump);
		}
		else if (InputSystem.MoveCameraInsteadOfLookingOnGamepadRight())
		{
			if (holdedButtons.Contains(GamepadButtons.Up))
			{
				this.flyDirection = 1;
			}
			else if (holdedButtons.Contains(GamepadButtons.Down))
			{
				this.flyDirection = -1;
			}
		}
	}

	/// <summary>
	/// Jump is cleared first, so outside game navigation or in fly mode the call just cancels any
	/// jump.
	/// </summary>
	public void InjectXR_Jump()
	{
		this._characterMotor.inputJump = false;
		if (!Singleton<SettingsService>.Instance.CurrentSettings.IsGameNavigation)
		{
			return;
		}
		if (!this.flyMode)
		{
			this._characterMotor.inputJump = true;
		}
	}

	public void InjectXR_StopJump()
	{
		if (!Singleton<SettingsService>.Instance.CurrentSettings.IsGameNavigation)
		{
			return;
		}
		if (!this.flyMode)
		{
			this._characterMotor.inputJump = false;
		}
	}

	/// <summary>
	/// In fly mode this sets upward flight; on foot it acts as a jump.
	/// </summary>
	public void InjectXR_FlyUp()
	{
		this._characterMotor.inputJump = false;
		if (!Singleton<SettingsService>.Instance.CurrentSettings.IsGameNavigation)
		{
			return;
		}
		if (this.flyMode)
		{
			this.flyDirection = 1;
			return;
		}
		this._characterMotor.inputJump = true;
	}


	public void InjectXR_FlyDown()
	{
		if (!Singleton<SettingsService>.Instance.CurrentSettings.IsGameNavigation)
		{
			return;
		}
		if (this.flyMode)
		{
			this.flyDirection = -1;
			return;
		}
	}

	/// <summary>
	/// Releases jump on foot when any keyboard button is released in game or compatible navigation.
	/// </summary>
	public void InjectKeyboardButtonsUp(KeyboardButtonsUp message)
	{
		if (!this.IsGameOrCompatableNavigation())
		{
			return;
		}
		if (!this.flyMode)
		{
			this._characterMotor.inputJump = false;
		}
	}

	public void InjectKeyboardButtonsHolded(KeyboardButtonsHolded message)
	{
		var buttons = message.buttons;
		// Fast movement is on if any held button is in fastMovementKeys.
		this.fastMovement = buttons.Any(button => this.inputSettings.fastMovementKeys.Contains(button));
		if (this.IsGameOrCompatableNavigation())
		{
			if (this.flyMode)
			{
			var keyboardMapping = InputSystem.Instance.CurrentMapping;

				// Fly keys are polled through Input.GetKey rather than taken from the message;
				// they are blocked only when Shift and Control are both held, and up takes
				// precedence over down.
				bool up = Input.GetKey(keyboardMapping.FlyUp) && (!InputHelper.IsAnyShiftPressed || !InputHelper.IsAnyControlPressed);
				bool down = Input.GetKey(keyboardMapping.FlyDown) && (!InputHelper.IsAnyShiftPressed || !InputHelper.IsAnyControlPressed);

				if (up)
				{
					this.flyDirection = 1;
				}
				else if (down)
				{
					this.flyDirection = -1;
				}
			}

            if (this.inputSettings.enableNavigationKeys && !InputHelper.IsAnyControlPressed)
			{
				var delta = Vector2.zero;

				// Opposite look keys cancel each other: holding right and left gives delta.x of 0.
				if (buttons.Any(button => this.inputSettings.lookRight == button))
				{
					delta.x += 1;
				}

				if (buttons.Any(button => this.inputSettings.lookLeft == button))
				{
					delta.x -= 1;
				}

				if (buttons.Any(button => this.inputSettings.lookUp == button))
				{
					delta.y += 1;
				}

				if (buttons.Any(button => this.inputSettings.lookDown == button))
				{
					delta.y -= 1;
				}

				delta.x *= this.inputSettings.sensitivityX;
				delta.y *= this.inputSettings.sensitivityY;

                // Called on every hold message that reaches this block, even when the resulting
                // delta is zero.
                Clicks3D.Instance.HandleUserMovedCameraWithKeys();

				this.InjectLookAxisByKeyboard(delta);
			}
		}
	}

	/// <summary>
	/// Rotation becomes a look delta with axes swapped: x comes from -rotate.y and y from rotate.x,
	/// scaled by 100 times deltaTime. For example, rotate.y 0.5 at deltaTime 0.02 gives dtScale 2
	/// and delta.x -1. Translation is kept in spaceWareMoveEvent for Update.
	/// </summary>
	public void InjectSpaceWare(SpaceWareEvent message)
	{
		this.spaceWareMoveEvent = message;

		if (message.rotate.x != 0 || message.rotate.y != 0)
		{
			const float speed = 100.0f;
			float dtScale = speed * Time.deltaTime;
			Vector2 delta = new Vector2(-message.rotate.y * dtScale, message.rotate.x * dtScale);

			if (this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Object)
			{
				delta *= -1;
			}

			// update pivot once per button hold
			if ((this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Object || this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Target) && this._updateSketchUpPivot)
			{
				UpdateSketchUpPivot();
				this._updateSketchUpPivot = false;
			}

			this.InjectSpaceWare(delta);
		}
		else
		{
			this._updateSketchUpPivot = true;
		}

        // Each button bit is tested on its own, so one event can trigger several actions; when
        // several mode bits are set, the last one checked (Helicopter) wins.
        if ((message.buttons & (1 << SpaceWareEvent.FIT_BIT)) != 0)
		{
			CameraHelper.ZoomToFit(this, true);
		}

        if ((message.buttons & (1 << SpaceWareEvent.FRONT_BIT)) != 0)
		{
			CameraHelper.Camera2Front(this.controlledCamera);
		}

        if ((message.buttons & (1 << SpaceWareEvent.RIGHT_BIT)) != 0)
		{
			CameraHelper.Camera2Right(this.controlledCamera);
		}

        if ((message.buttons & (1 << SpaceWareEvent.TOP_BIT)) != 0)
		{
			CameraHelper.Camera2Top(this.controlledCamera);
		}

        if ((message.buttons & (1 << SpaceWareEvent.OBJECT_BIT)) != 0)
		{
			this.navigateSpaceWareMode = settings.Navigation3dConnexionModeEnum.Object;
		}

        if ((message.buttons & (1 << SpaceWareEvent.CAMERA_BIT)) != 0)
		{
			this.navigateSpaceWareMode = settings.Navigation3dConnexionModeEnum.Camera;
		}

        if ((message.buttons & (1 << SpaceWareEvent.TARGET_BIT)) != 0)
		{
			this.navigateSpaceWareMode = settings.Navigation3dConnexionModeEnum.Target;
		}

        if ((message.buttons & (1 << SpaceWareEvent.HELICOPTER_BIT)) != 0)
		{
			this.navigateSpaceWareMode = settings.Navigation3dConnexionModeEnum.Helicopter;
		}
	}

	/// <summary>
	/// Sets the pivot from the mouse ray, passing false as the second argument, unlike the
	/// forward-ray callers.
	/// </summary>
	public static void UpdateHybridPivotByMouse()
	{
		Ray ray = UnityHelpersShared.GetRayFromMouse();

		AdvancedCameraHelper.UpdatePivotByRay(ray, false);
	}

	/// <summary>
	/// Sets the pivot from the camera's forward ray, or leaves it unchanged when no ray is
	/// returned.
	/// </summary>
	public static void UpdateSketchUpPivot()
	{
		Ray? ray = UnityHelpersShared.GetCameraForwardRay();

		if (ray != null)
			AdvancedCameraHelper.UpdatePivotByRay(ray.Value, true);
	}

	/// <summary>
	/// Has an effect only in fly mode: it picks the pivot along the forward ray and activates
	/// gesture orbiting. Outside fly mode it does nothing.
	/// </summary>
	public void StartRotationGesture()
	{
		if (RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode)
		{
			Ray? ray = UnityHelpersShared.GetCameraForwardRay();

			if (ray != null)
				AdvancedCameraHelper.UpdatePivotByRay(ray.Value, true);

            gestureOrbitData.SetIsActive(true);
		}
	}

	/// <summary>
	/// Always deactivates gesture orbiting and stops the orbit point animation, whether or not a
	/// gesture started.
	/// </summary>
	public void StopRotationGesture()
	{
        gestureOrbitData.SetIsActive(false);
        OrbitPointUI.StopAnimate();
	}

    protected override void Awake()
    {
        base.Awake();

        // On a switch into Game mode, lookX and lookY reapply their transforms.
        Singleton<SettingsService>.Instance.CurrentSettings.NavigationModeChanged += delegate (settings.NavigationModeEnum from, settings.NavigationModeEnum to)
		{
            if (to == settings.NavigationModeEnum.Game)
            {
                this.lookX.ApplyTransform();
                this.lookY.ApplyTransform();
            }
        };	
    }

	/// <summary>
	/// After base toggling, landing outside Game mode reapplies the look transforms. In VR, landing
	/// with the camera above the height threshold also recenters tracking.
	/// </summary>
	public override void ToggleFly(bool value)
	{
		base.ToggleFly(value);
		if (!this.flyMode && Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode != settings.NavigationModeEnum.Game)
		{
			this.lookX.ApplyTransform();
			this.lookY.ApplyTransform();
		}

        if (VRManagerShared.Active)
        {
            if (!this.flyMode && Mathf.Abs(controlledCamera.transform.localPosition.y) > recenterHeightMetersThreshold)
            {
                RecenterVR();
            }
        }
    }

    private void RecenterVR()
    {
        // Applies the configured camera height before InputTracking.Recenter resets the tracking
        // origin.
        Singleton<EffectsService>.Instance.CameraHeightChangedHandler(Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight);
        InputTracking.Recenter();
    }

    /// <summary>
    /// Movement runs first and its fields are cleared, then look runs and its fields are cleared.
    /// deltaWheelLook and deltaSpaceWare survive until after look because the look code reads them.
    /// While any touch is on screen without touch deltas, neither path runs and that frame's input
    /// is discarded.
    /// </summary>
    protected override void Update()
	{
		base.Update();


		this.flyValue.SetIsActive(this.flyDirection != 0);

		if (this.touchDeltaAxis != Vector3.zero)
		{
			this.UpdateGameMode(this.touchDeltaAxis);
		}
		else if (Input.touchCount == 0)
		{
			if (this.IsGameOrCompatableNavigation())
			{
				this.UpdateGameMode(this.deltaAxis);
			}
			else
			{
				this.UpdateNonGameMode();
			}
		}

		this.deltaAxis = Vector3.zero;
		this.touchDeltaAxis = Vector3.zero;
		this.mouseMove = null;
		this.mouseMoveAxis = Vector2.zero;
		this.deltaWheel = Vector3.zero;
		this.spaceWareMoveEvent = null;

		if (this.touchDeltaAngles != Vector2.zero)
		{
			this.UpdateGameModeLook(this.touchDeltaAngles);
		}
		else if (Input.touchCount == 0)
		{
			if (currentSettings.IsGameNavigation || this.IsGameNavigationCompatible())
			{
				this.UpdateGameModeLook(this.deltaAngles);
			}
			else
			{
				this.UpdateNonGameModeLook();
			}
		}

		this.touchDeltaAngles = Vector2.zero;
		this.deltaAngles = Vector2.zero;
		this.deltaSpaceWare = Vector2.zero;
		this.deltaWheelLook = 0;
	}

	/// <summary>
	/// Game-style movement. Wheel and space-device translation go through Move. The character motor
	/// gets the chosen speed profile. The camera then walks on foot, pans, or flies, and is finally
	/// pushed back across the collision plane if it has crossed it.
	/// </summary>
	private void UpdateGameMode(Vector3 dMovement)
	{
		if (this.deltaWheel != Vector3.zero)
		{
			this.Move(this.deltaWheel);
		}

		if (this.spaceWareMoveEvent != null)
        {
			// Helicopter translates at 90 units per second per unit of device input, the other
			// modes at 30; Object mode inverts the direction.
			float speed = this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter ? 90.0f : 30.0f;
			float dtScale = speed * Time.deltaTime;
			Vector3 delta = new Vector3(dtScale * this.spaceWareMoveEvent.move.x, dtScale * this.spaceWareMoveEvent.move.y, dtScale * this.spaceWareMoveEvent.move.z);

			if (this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Object)
			{
				delta *= -1;
			}

			// Helicopter moves in the body transform's frame; the other modes move in the camera's
			// frame.
			if (this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter)
			{
				delta = this._transform.TransformDirection(delta);
			}
			else
			{
				delta = this._cameraTransform.TransformDirection(delta);
			}
			
			this.Move(delta);
		}

		this.RefreshCharacterMotorEnabled();

		CharacterMotorAdvanced.CharacterMotorMovement movement = this.fastMovement ? this.movementFast : this._normalMovement;
		FlySpeeds flySpeeds = this.fastMovement ? this.flySpeedFast : this.flySpeedNormal;
		// Reset right after choosing the profile, so fast movement must be asserted again every
		// frame.
		this.fastMovement = false;

		// Runtime state such as velocity, collision flags and hit points is copied into the chosen
		// profile before it is assigned, so switching speed profiles keeps the motor's current
		// motion.
		movement.collisionFlags = this._characterMotor.movement.collisionFlags;
		movement.velocity = this._characterMotor.movement.velocity;
		movement.frameVelocity = this._characterMotor.movement.frameVelocity;
		movement.hitPoint = this._characterMotor.movement.hitPoint;
		movement.lastHitPoint = this._characterMotor.movement.lastHitPoint;
		this._characterMotor.movement = movement;

		// Change camera collider layer
		if (this.flyMode && this.ignoreCollisions)
		{
			this.gameObject.layer = this._ignoreCollisionsLayer;
		}
		else
		{
			this.gameObject.layer = this._defaultLayer;
		}

		if (!this.flyMode)
		{
			// Input length is capped at 1 and then squared for finer control of small deflections.
			// For example, (0.3,0.4) has length 0.5 and becomes direction times 0.25.
			Vector3 directionVector = new Vector3(dMovement.x, 0, dMovement.y);

			if (directionVector != Vector3.zero)
			{
				float directionLength = directionVector.magnitude;
				directionVector = directionVector / directionLength;

				directionLength = Mathf.Min(1, directionLength);
				directionLength = directionLength * directionLength;
				directionVector = directionVector * directionLength;
			}

			this._characterMotor.inputMoveDirection = this._cameraTransform.rotation * directionVector;
		}
		else if (this.navigateSubMode == SceneNavigationSubModeEnum.Pan)
		{
            ApplyMoveMoveAxisAsPan();
		}
		else
		{
			Vector3 forward = this._cameraTransform.forward;
			Vector3 left = this._cameraTransform.right;


			Vector3 moveVector = Vector3.zero;
			
			// Forward and backward use different speed limits, chosen by the sign of dMovement.y;
			// each speed is scaled by FlySpeedFactor, clamped, and multiplied by deltaTime.
			moveVector += forward * dMovement.y * AdvancedCameraHelper.ClampSpeed((dMovement.y < 0 ? flySpeeds.maxBackwardsSpeed : flySpeeds.maxForwardSpeed) * this.FlySpeedFactor) * Time.deltaTime;
			moveVector += left * dMovement.x * AdvancedCameraHelper.ClampSpeed((flySpeeds.maxSidewaysSpeed) * this.FlySpeedFactor) * Time.deltaTime;

			Vector3 yCoordDirection;
			if (this.inputSettings.upDirectionInLocalSpace)
			{
				yCoordDirection = this._cameraTransform.up;
			}
			else
			{
				yCoordDirection = Vector3.up;
			}

			if (InputSystem.MoveCameraInsteadOfLookingOnGamepadRight())
			{
				// When the right gamepad stick moves the camera, the vertical part of forward
				// flight is removed, so height changes only through flyDirection or dMovement.z.
				moveVector.y = 0;
			}

			if (this.flyDirection != 0)
			{
				// Held up/down flight is scaled by the smoothed flyValue; it takes precedence over
				// any z axis input.
				moveVector += yCoordDirection * AdvancedCameraHelper.ClampSpeed(flySpeeds.maxVerticalSpeed * this.FlySpeedFactor) * Time.deltaTime * (this.flyDirection * this.flyValue.Value);
			}
            else if (dMovement.z != 0)
			{
                moveVector.y += dMovement.z * AdvancedCameraHelper.ClampSpeed(flySpeeds.maxVerticalSpeed * this.FlySpeedFactor) * Time.deltaTime;
			}
			this.flyDirection = 0;

			this.Move(moveVector);
		}

		// If the camera ended on the wrong side of the collision plane, it is moved along the
		// normal by its distance to the plane, which puts it back on the plane.
		if (this.collisionPlane.collisionPlaneEabled)
		{
			if (this._collisionPlane.GetSide(this._transform.position) != this._collisionSide)
			{
				Vector3 directionVector = this._collisionSide ? this._collisionPlane.normal : -this._collisionPlane.normal;
				this.Move(directionVector * Mathf.Abs(this._collisionPlane.GetDistanceToPoint(this._transform.position)));
			}
		}
	}

	/// <summary>
	/// Non-game movement. The character motor is switched off and the transform is written
	/// directly. Pan uses the mouse axis, Pivot re-picks the pivot under the mouse, Navisworks
	/// sub-modes move by the accumulated mouse offset, and other modes apply the wheel
	/// displacement.
	/// </summary>
	private void UpdateNonGameMode()
	{
		if (this._characterMotor.enabled)
		{
			this._characterMotor.enabled = false;
		}

		if (this.navigateSubMode == SceneNavigationSubModeEnum.Pan)
		{            
            ApplyMoveMoveAxisAsPan();
		}
		else if (this.navigateSubMode == SceneNavigationSubModeEnum.Pivot)
		{
			Ray ray = UnityHelpersShared.GetRayFromMouse();

			AdvancedCameraHelper.UpdatePivotByRay(ray, true);
		}

		if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == settings.NavigationModeEnum.Navisworks)
		{
			if (this.mouseMove != null)
			{
				if (this.navigateSubMode == SceneNavigationSubModeEnum.NavisFly || this.navigateSubMode == SceneNavigationSubModeEnum.NavisMove)
				{
					this.normalizedMouseOffset.x += this.mouseMove.normalizedDelta.x;
					this.normalizedMouseOffset.y += this.mouseMove.normalizedDelta.y;
				}
			}

			// Fast movement raises the speed from 70 to 210 and is reset at once, so it needs a
			// hold in the same frame.
			float speed = fastMovement ? 210.0f : navisFlyMultiplier;
			fastMovement = false;

			if (this.navigateSubMode == SceneNavigationSubModeEnum.NavisFly)
			{
				// Forward is flattened onto the horizontal plane. For example, offset.y 0.5 at
				// deltaTime 0.02 and speed 70 moves 0.7 units per frame.
				Vector3 moveVector = CameraHelper.FlattenVectorByYAndNormalize(this._cameraTransform.TransformDirection(Vector3.forward)) * this.normalizedMouseOffset.y * Time.deltaTime * speed;

				this._transform.position += moveVector;
			}
			else if (this.navigateSubMode == SceneNavigationSubModeEnum.NavisMove)
			{
				// The vertical part always uses the base multiplier, so fast movement speeds up
				// only the sideways part.
				Vector3 upDownMove = Vector3.up * this.normalizedMouseOffset.y * Time.deltaTime * navisFlyMultiplier;
				Vector3 leftRightMove = this._cameraTransform.TransformDirection(Vector3.right) * this.normalizedMouseOffset.x * Time.deltaTime * speed;
				
				this._transform.position += upDownMove + leftRightMove; 
			}
		}
		else if (this.deltaWheel.sqrMagnitude > 0.01f) {
			this._transform.position += this.deltaWheel;
		}

		// Same scaling as the game path, but added straight to the position instead of going
		// through Move.
		if (this.spaceWareMoveEvent != null)
        {
			float speed = this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter ? 90.0f : 30.0f;
			float dtScale = speed * Time.deltaTime;
			Vector3 delta = new Vector3(dtScale * this.spaceWareMoveEvent.move.x, dtScale * this.spaceWareMoveEvent.move.y, dtScale * this.spaceWareMoveEvent.move.z);

			if (this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Object)
			{
				delta *= -1;
			}

			if (this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter)
			{
				delta = this._transform.TransformDirection(delta);
			}
			else
			{
				delta = this._cameraTransform.TransformDirection(delta);
			}

			this._transform.position += delta;
		}
	}

    /// <summary>
    /// Scales the stored axis by 20 before panning; the field is cleared later in Update.
    /// </summary>
    private void ApplyMoveMoveAxisAsPan()
    {
        this.mouseMoveAxis *= 20.0f;
        this.Pan(this.mouseMoveAxis);
    }

	public void SetFastMove()
	{
		this.fastMovement = true;
	}

	/// <summary>
	/// Gyro deltas skip the sensitivity and invert settings that touch input gets.
	/// </summary>
	public void InjectLookAxisByGyro(Vector2 delta)
	{
		this.touchDeltaAngles += delta;
	}

	public void InjectLookAxisByTouch(Vector2 delta)
	{
		delta *= currentSettings.MouseSensitivity;
		delta = ApplyInvertSettings(delta);
		this.touchDeltaAngles += delta;
	}

	/// <summary>
	/// Keyboard look uses the mouse sensitivity times 0.18, then the invert settings.
	/// </summary>
	public void InjectLookAxisByKeyboard(Vector2 delta)
	{
		this.deltaAngles += ApplyInvertSettings(delta * currentSettings.MouseSensitivity * keyboardRotationSensivity);
	}

	public void InjectLookAxisByMouse(Vector2 delta)
	{
		this.deltaAngles += ApplyInvertSettings(delta * currentSettings.MouseSensitivity);
	}

	public void InjectSpaceWare(Vector2 delta)
	{
		this.deltaSpaceWare += delta;
	}
	

	public void InjectMouseWheelLook(float _deltaWheelLook)
	{
		this.deltaWheelLook = _deltaWheelLook;
	}

	/// <summary>
	/// The space device is applied before the controller-bridge check, so its orbit movement still
	/// happens even when the bridge takes over and the normal rotation is skipped.
	/// </summary>
	private void UpdateGameModeLook(Vector2 delta)
	{
		delta = this.ApplySpaceMouse(delta);
        
		if (ViewerIglooControllerBridge.IsActiveAndIgooControlsNavigation())
		{
			return;
		}

		this.Rotate(delta, false);
    }

	/// <summary>
	/// In Camera or Helicopter mode, the device delta is added to the look delta. Otherwise the
	/// camera orbits the navigate pivot, or the world origin when there is none, and the input
	/// delta is returned unchanged.
	/// </summary>
	private Vector2 ApplySpaceMouse(Vector2 delta)
	{
   		if (this.deltaSpaceWare != Vector2.zero)
		{
			if (this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Camera || this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter)
			{
				delta += ApplyInvertSettings(this.deltaSpaceWare);
			}
			else
			{
				Vector3 pivot = Vector3.zero;
				if (Scene.vimRoot != null && Scene.vimRoot.navigatePivot != null)
				pivot = Scene.vimRoot.navigatePivot.Value;

				// The camera offset from the pivot is stored in lookX's local frame; after yawing,
				// turning it back into world space gives the new orbit position, and Move goes
				// there.
				Vector3 relativePos = this.lookX.transform.position - pivot;
				relativePos = this.lookX.transform.InverseTransformDirection(relativePos);
				// Deltas of 0.001 degrees or less are ignored.
				if (Mathf.Abs(this.deltaSpaceWare.x) > 0.001f)
				{
					this.lookX.transform.localRotation *= Quaternion.Euler(0.0f, deltaSpaceWare.x, 0.0f);
					relativePos = this.lookX.transform.TransformDirection(relativePos);

					this.Move(pivot + relativePos - this.lookX.transform.position);
				}

				this.lookX.ApplyTransform();

				relativePos = this.lookY.transform.position - pivot;
				relativePos = this.lookY.transform.InverseTransformDirection(relativePos);

				if (Mathf.Abs(this.deltaSpaceWare.y) > 0.001f)
				{
					// Pitch is rebuilt from the local euler x, then offset and clamped. The
					// previous local height of lookY is subtracted so its offset inside the rig is
					// not added twice.
					float prevY = this.lookY.transform.localPosition.y;
					this.lookY.rotation = -this.lookY.transform.localEulerAngles.x;
					this.lookY.rotation += this.deltaSpaceWare.y;
					this.lookY.rotation = this.lookY.ClampRotation(this.lookY.rotation);
					this.lookY.transform.localRotation = Quaternion.Euler(-this.lookY.rotation, this.lookY.transform.localEulerAngles.y, 0.0f);
					relativePos = this.lookY.transform.TransformDirection(relativePos);

					Vector3 moveVect = pivot + relativePos;
					moveVect.y -= prevY; 
					this.Move(moveVect - this.transform.position);
				}

				this.lookY.ApplyTransform();
			}
		}

		return delta;
	}

	/// <summary>
	/// Yaw is done and applied before pitch, so the pitch step sees the updated yaw; Object/Target
	/// device deltas join mouse orbiting, while Camera/Helicopter deltas rotate directly.
	/// </summary>
	private void UpdateNonGameModeLook()
	{
		this.deltaAngles += ApplyInvertSettings(this.GetDeltaSpaceWareTarget());

		this.mouseKeyboardOrbitData.SetIsActive(this.navigateSubMode == SceneNavigationSubModeEnum.Rotate);
		this.OrbitHorisontal(this.deltaAngles.x, this.mouseKeyboardOrbitData);
		this.MouseWheelHorisontalNavisworkMode();
		this.AddDeltaSpaceWareHelicopterX();
		this.lookX.ApplyTransform();

		this.OrbitVertical(this.deltaAngles.y, this.mouseKeyboardOrbitData);
		this.MouseWheelVerticalNavisworkMode();
		this.AddDeltaSpaceWareHelicopterY();
		this.lookY.ApplyTransform();
	}

	/// <summary>
	/// Non-game yaw for Camera and Helicopter device modes; these are the modes
	/// GetDeltaSpaceWareTarget leaves out.
	/// </summary>
	private void AddDeltaSpaceWareHelicopterX()
	{
		if (this.deltaSpaceWare != Vector2.zero)
		{
			if (this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Camera || this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter)
			{
				this.lookX.transform.localRotation *= Quaternion.Euler(0.0f, deltaSpaceWare.x, 0.0f);
			}
		}
	}

	private void AddDeltaSpaceWareHelicopterY()
	{
		if (this.deltaSpaceWare != Vector2.zero)
		{
			if (this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Camera || this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter)
			{
				// Pitch is taken from the negated local euler x, has the device delta added, is
				// clamped by lookY, then written back with the current yaw.
				this.lookY.rotation = -this.lookY.transform.localEulerAngles.x;
				this.lookY.rotation += this.deltaSpaceWare.y;
				this.lookY.rotation = this.lookY.ClampRotation(this.lookY.rotation);
				this.lookY.transform.localRotation = Quaternion.Euler(-this.lookY.rotation, this.lookY.transform.localEulerAngles.y, 0.0f);
			}
		}
	}

	/// <summary>
	/// Returns device rotation only in Object or Target mode, otherwise zero, so it can be added to
	/// deltaAngles without checking the mode.
	/// </summary>
	private Vector2 GetDeltaSpaceWareTarget()
	{
		if (this.deltaSpaceWare != Vector2.zero)
		{
			if (this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Object || this.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Target)
			{
				return this.deltaSpaceWare;
			}
		}

		return Vector2.zero;
	}

	/// <summary>
	/// In NavisFly, horizontal mouse offset turns the view: offset.x 0.25 at deltaTime 0.02 gives 1
	/// degree per frame.
	/// </summary>
	private void MouseWheelHorisontalNavisworkMode()
	{
		if (currentSettings.NavigationMode == settings.NavigationModeEnum.Navisworks)
		{
			if (this.navigateSubMode == SceneNavigationSubModeEnum.NavisFly)
			{
				this.lookX.transform.localRotation *= Quaternion.Euler(0.0f, normalizedMouseOffset.x * Time.deltaTime * 200.0f, 0.0f);
			}
		}
	}

	/// <summary>
	/// In the Navisworks None sub-mode, the wheel pitches the view by -50 degrees per wheel unit,
	/// so a wheel value of 0.1 changes the rotation by -5.
	/// </summary>
	private void MouseWheelVerticalNavisworkMode()
	{
		if (Mathf.Approximately(this.deltaWheelLook, 0))
		{
			return;
		}

		if (currentSettings.NavigationMode == settings.NavigationModeEnum.Navisworks)
		{
			if (this.navigateSubMode == SceneNavigationSubModeEnum.None)
			{
				this.lookY.rotation = -this.lookY.transform.localEulerAngles.x;
				this.lookY.rotation += -this.deltaWheelLook * 50;
				this.lookY.rotation = this.lookY.ClampRotation(this.lookY.rotation);
				this.lookY.transform.localRotation = Quaternion.Euler(-this.lookY.rotation, this.lookY.transform.localEulerAngles.y, 0.0f);
			}
		}
	}

	/// <summary>
	/// Explicit values keep each member's number fixed if members are reordered.
	/// </summary>
	public enum SceneNavigationSubModeEnum
	{
		None = 0,
		Pan = 1,
		Rotate = 2,
		Pivot = 3,
		NavisFly = 4,
		NavisMove = 5,
		Game = 6,
	}
}
