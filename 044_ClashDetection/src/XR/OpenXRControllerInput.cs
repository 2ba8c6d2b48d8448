/*
 * Maps the OpenXR controllers' input actions onto the app's VR controls: left stick movement, run,
 * fly/walk toggle, UI toggle, right stick look, fly up and down, jump, and a laser pointer clicked
 * with the right trigger. The component must start disabled. Activate, called once, enables the
 * tracking and button actions, takes the camera singleton, enables the component and creates the
 * VRLazer, after which Update and LateUpdate run each frame. Update returns early unless both
 * controllers are present. OculusScheme, fixed at activation, swaps which buttons toggle the UI
 * and fly mode and turns on jumping with the right primary button.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Pool;
using UnityEngine.XR;

namespace XR
{

    public class OpenXRControllerInput : BaseVRControllersInput
    {
        [SerializeField] LineRenderer lineRenderer;
        [SerializeField] LazerEndpoint reticleCanvasPrefab;
        [SerializeField] Transform raycastControllerTransform;
        [Header("left")] 
        [SerializeField] Transform leftControllerModelParent;
        [SerializeField] UnityEngine.XR.Interaction.Toolkit.ActionBasedController leftController;
        
        [Space]
        [SerializeField] InputActionReference leftTrigger;
        [SerializeField] InputActionReference leftPrimaryButton;
        [SerializeField] InputActionReference leftSecondaryButton;
        [SerializeField] InputActionReference leftMenuButton;
        [SerializeField] InputActionReference leftAxis;
        [SerializeField] InputActionReference leftGrip;
        
        [Header("right")] 
        [SerializeField] Transform rightControllerModelParent;
        [SerializeField] UnityEngine.InputSystem.XR.TrackedPoseDriver rightControllerAim;
        [SerializeField] UnityEngine.XR.Interaction.Toolkit.ActionBasedController rightController;
        
        [Space]
        [SerializeField] InputActionReference rightTrigger;
        [SerializeField] InputActionReference rightMenuButton;
        [SerializeField] InputActionReference rightPrimaryButton;
        [SerializeField] InputActionReference rightSecondaryButton;
        [SerializeField] InputActionReference rightAxis;
    
        /// <summary>
        /// Created at the end of Activate; the members that reach it through ?. do nothing or
        /// return a default ray before then.
        /// </summary>
        private VRLazer lazerClick;
        
        [NonSerialized] private bool activated;
        [NonSerialized] private AdvancedCamera advancedCamera;

        /// <summary>
        /// Analog values above this count as pressed or moved.
        /// </summary>
        private const float IDLE_THRESHOLD = 0.2f;
        /// <summary>
        /// The right trigger counts as a laser click only above this value.
        /// </summary>
        private const float CLICK_THRESHOLD = 0.9f;

        private bool OculusScheme;

        /// <summary>
        /// If the component is enabled before Activate has run, it disables itself, so Update and
        /// LateUpdate, which use the laser and the camera, wait for Activate to enable it.
        /// </summary>
        void Awake()
        {
            if (!activated && enabled)
            {
                Debug.LogError("this script should be disabled by default");
                enabled = false;
            }
        }

        public override void ToggleRaycast(bool enabled)
        {
            lazerClick?.ToggleRaycast(enabled);
        }

        public Ray GetRayFromController()
        {
            return lazerClick?.GetRayFromController() ?? default;
        }

        public bool IsActive()
        {
            return activated;
        }

        /// <summary>
        /// A second call only logs an error. activated is set before enabled, so if Awake runs
        /// afterwards its guard leaves the component enabled. The laser is created last and gets
        /// IsRightTrigger_Click as its click test.
        /// </summary>
        public void Activate(bool OculusScheme)
        {
            if (activated)
            {
                Debug.LogError("this script should be activated only once");
                return;
            }
            
            this.OculusScheme = OculusScheme;

            leftController.gameObject.SetActive(true);
            rightController.gameObject.SetActive(true);
            rightControllerAim.gameObject.SetActive(true);
            
            leftController.positionAction.action.Enable();
            leftController.rotationAction.action.Enable();
            leftController.trackingStateAction.action.Enable();
            
            rightController.positionAction.action.Enable();
            rightController.rotationAction.action.Enable();
            rightController.trackingStateAction.action.Enable();
            
            leftTrigger.action.Enable();
            leftPrimaryButton.action.Enable();
            leftSecondaryButton.action.Enable();
            leftMenuButton.action.Enable();
            leftAxis.action.Enable();
            leftGrip.action.Enable();
            
            rightTrigger.action.Enable();
            rightPrimaryButton.action.Enable();
            rightMenuButton.action.Enable();
            rightSecondaryButton.action.Enable();
            rightAxis.action.Enable();
            
            rightControllerAim.positionInput.action.Enable();
            rightControllerAim.rotationInput.action.Enable();
            
            advancedCamera = Singleton<AdvancedCamera>.Instance;

            activated = true;
            enabled = true;
        
            var lazerEndPoint = Instantiate(reticleCanvasPrefab);
            lazerClick = new VRLazer(lazerEndPoint, lineRenderer, raycastControllerTransform, IsRightTrigger_Click);
        }

        public override Transform GazeTransform => rightControllerAim.transform;

        /// <summary>
        /// Update calls this every frame. It looks up left and right XR devices and refreshes both
        /// controller render models with the first device name found, or null when none is found.
        /// The device list comes from a collection pool and is released before returning. On the
        /// first frame that both devices are found, it logs the right device, then fetches the left
        /// again and logs it.
        /// </summary>
        public override bool IsBothControllersActive()
        {
            if (!activated) return false;

            var list = CollectionPool<List<UnityEngine.XR.InputDevice>, UnityEngine.XR.InputDevice>.Get();
            
            InputDevices.GetDevicesWithCharacteristics(
                InputDeviceCharacteristics.Left,
                list);
            bool leftControllerFound = list.Count > 0;
            Singleton<ControllerRenderModel>.Instance.RefreshControllerRenderModel(leftControllerModelParent, leftControllerFound ? list[0].name : null, true);
            
            InputDevices.GetDevicesWithCharacteristics(
                InputDeviceCharacteristics.Right,
                list);
            bool rightControllerFound = list.Count > 0;
            
            Singleton<ControllerRenderModel>.Instance.RefreshControllerRenderModel(rightControllerModelParent, rightControllerFound ? list[0].name : null, false);

            if (leftControllerFound && rightControllerFound && !loggedDevices){
                loggedDevices = true;
                Debug.LogWarning("XR Controllers found:");
                Helper.LogDevice(list[0]);
                InputDevices.GetDevicesWithCharacteristics(
                    InputDeviceCharacteristics.Left,
                    list);
                Helper.LogDevice(list[0]);
            }
            
            CollectionPool<List<UnityEngine.XR.InputDevice>, UnityEngine.XR.InputDevice>.Release(list);
            
            return leftControllerFound && rightControllerFound;
        }

        /// <summary>
        /// Set once, so device details are logged only the first time both controllers are found.
        /// </summary>
        bool loggedDevices = false;

        public bool IsRaycastControllerPresent()
        {
            return IsBothControllersActive();
        }

        void LateUpdate()
        {
            lazerClick.LateUpdate();
        }

        void Update()
        {
            if (!IsBothControllersActive()) return;

            if (IsFlyWalkButton_Down()){
                RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode = !RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode;
            }

            // The larger stick axis wins, so each frame injects either forward/back or sideways
            // movement, and sideways also needs |x| above the idle threshold. Movement is scaled
            // by 1 in fly mode and 1.8 when walking. Example: stick (0.1, 0.5) while walking
            // injects (0, 0.9).
            if (IsPadPressed(leftAxis)) {
                var pos = PadValue(leftAxis);
                var y = pos.y;
                var x = pos.x;

                var multiplier = RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode ? 1f : 1.8f;
                if (Mathf.Abs(y) > Mathf.Abs(x)) {
                    advancedCamera.InjectMovementAxis(new Vector2(0f, multiplier * y));
                } else if(Mathf.Abs(x) > IDLE_THRESHOLD){
                    advancedCamera.InjectMovementAxis(new Vector2(multiplier * x, 0f));
                }
            }

            if(IsPressingRun()){
                advancedCamera.SetFastMove();
            }

            if(IsToggleUIButton_Down()){
                Singleton<VRGUI>.Instance.ToggleGui();
            }

            if (UseRightPadForNavigation) {
                // Navigation
                if (IsPadPressed(rightAxis)) {
                    // A dominant horizontal axis turns the view by 0.3 times x, so x 0.8 gives
                    // 0.24. A dominant vertical axis flies up or down. Equal magnitudes do
                    // neither.
                    var pos = PadValue(rightAxis);
                    var y = pos.y;
                    var x = pos.x;
            
                    if (Mathf.Abs(x) > IDLE_THRESHOLD && Mathf.Abs(x) > Mathf.Abs(y)) {
                        Singleton<InputSystem>.Instance.InjectXR_HorisontalLook(x * 0.3f);
                    }

                    if (Mathf.Abs(y) > IDLE_THRESHOLD && Mathf.Abs(y) > Mathf.Abs(x)) {
                        if (y > 0f) {
                            advancedCamera.InjectXR_FlyUp();
                        }
                        else {
                            advancedCamera.InjectXR_FlyDown();
                        }
                    }
                }

                // Holding the right primary button above the idle threshold injects a jump every
                // frame, and releasing it stops the jump.
                if (OculusScheme) {
                    if (Helper.ReadFloatValue(rightPrimaryButton.action) > IDLE_THRESHOLD)
                        advancedCamera.InjectXR_Jump();

                    if (IsActionReleased(rightPrimaryButton))
                        advancedCamera.InjectXR_StopJump();
                }

                // Releasing the right stick also ends a jump, in either scheme.
                if (IsActionReleased(rightAxis)) {
                    advancedCamera.InjectXR_StopJump();
                }

            }

            // The laser updates after this frame's navigation input has been handled.
            lazerClick.Update();
        }

        private bool IsRightTrigger_Click() {
            return Helper.ReadFloatValue(rightTrigger.action) > CLICK_THRESHOLD;
        }

        public override bool IsRightTrigger_Down() {
            return IsActionDown(rightTrigger);
        }

        public override bool IsRightTrigger_Up() {
            return IsActionReleased(rightTrigger);
        }

        /// <summary>
        /// Update calls SetFastMove on every frame that this holds.
        /// </summary>
        private bool IsPressingRun() {
            return Helper.ReadFloatValue(leftTrigger) > IDLE_THRESHOLD;
        }

        public override Vector2 RightPad_Value() {
            return PadValue(rightAxis);
        }

        /// <summary>
        /// Oculus uses the left secondary button and other controllers the right menu button;
        /// either is true only on the frame of the press.
        /// </summary>
        public override bool IsToggleUIButton_Down()
        {
            if (OculusScheme) {
                return IsActionDown(leftSecondaryButton);
            }
            else {
                return IsActionDown(rightMenuButton);
            }
        }

        /// <summary>
        /// Oculus uses the right secondary button and other controllers the left menu button;
        /// Update flips fly mode on that frame.
        /// </summary>
        private bool IsFlyWalkButton_Down()
        {
            if (OculusScheme) {
                return IsActionDown(rightSecondaryButton);
            }
            else {
                return IsActionDown(leftMenuButton);
            }
        }

        /// <summary>
        /// The pad direction queries share bool? helpers: true means top or right, false means
        /// bottom or left, and null means no press or that the other axis dominates.
        /// </summary>
        public override bool IsRightPadTop_Down() {
            var top_down = IsPadTop_Down(rightAxis);
            return top_down != null && top_down.Value;
        }
        public override bool IsRightPadBottom_Down() {
            var top_down = IsPadTop_Down(rightAxis);
            return top_down != null && !top_down.Value;
        }
        
        public override bool IsRightPadTop_Pressed() {
            var top_down = IsPadTop_Pressed(rightAxis);
            return top_down != null && top_down.Value;
        }

        public override bool IsRightPadBottom_Pressed() {
            var top_down = IsPadTop_Pressed(rightAxis);
            return top_down != null && !top_down.Value;
        }

        public override bool IsRightPadRight_Down() {
            var right_down = IsPadRight_Down(rightAxis);
            return right_down != null && right_down.Value;
        }
        public override bool IsRightPadLeft_Down() {
            var right_down = IsPadRight_Down(rightAxis);
            return right_down != null && !right_down.Value;
        }

        /// <summary>
        /// Returns 0 inside the idle threshold; otherwise it returns raw y even when x is larger.
        /// </summary>
        public override float IsRightPadVertical_Value() {
            if (IsPadPressed(rightAxis)) {
                return PadValue(rightAxis).y;
            }
            return 0f;
        }

        public override bool IsRightPad_Up() {
            return IsActionReleased(rightAxis);
        }

        public override bool IsClashToggler_Down() {
            return IsActionDown(leftGrip);
        }

        /// <summary>
        /// Held variant, tested every frame against the idle threshold: true for up, false for
        /// down, and null when the stick is idle or |y| does not exceed |x|.
        /// </summary>
        private static bool? IsPadTop_Pressed(InputActionReference action) {
            bool? result = null;
            if (IsPadPressed(action)) {
                var value = PadValue(action);
                // vertical
                if (Mathf.Abs(value.y) > Mathf.Abs(value.x)) {
                    result = value.y > 0.0f;
                }
            }
            return result;
        }

        /// <summary>
        /// Edge variant for the horizontal axis: set only on the frame the stick action registers a
        /// press, then true for right and false for left when |x| exceeds |y|.
        /// </summary>
        private static bool? IsPadRight_Down(InputActionReference action) {
            bool? result = null;
            if (IsPadDown(action)) {
                var value = PadValue(action);
                // horizontal
                if (Mathf.Abs(value.x) > Mathf.Abs(value.y)) {
                    result = value.x > 0.0f;
                }
            }
            return result;
        }
        
        /// <summary>
        /// Same as IsPadTop_Pressed, but set only on the frame the action registers a press.
        /// </summary>
        private static bool? IsPadTop_Down(InputActionReference action) {
            bool? isTouch = null;
            if (IsPadDown(action)) {
                var value = PadValue(action);
                // vertical
                if (Mathf.Abs(value.y) > Mathf.Abs(value.x)) {
                    isTouch = value.y > 0.0f;
                }
            }
            return isTouch;
        }

        private static bool IsPadDown(InputActionReference actionRef) {
            return IsActionDown(actionRef);
        }

        /// <summary>
        /// A stick counts as pressed when either axis exceeds the idle threshold; for example
        /// (0.15, 0.25) is pressed and (0.15, 0.15) is not.
        /// </summary>
        private static bool IsPadPressed(InputActionReference actionRef) {
            var value = Helper.ReadVector2Value(actionRef);
            return Math.Abs(value.x) > IDLE_THRESHOLD || Math.Abs(value.y) > IDLE_THRESHOLD;
        }

        private static Vector2 PadValue(InputActionReference actionRef) {
            return Helper.ReadVector2Value(actionRef);
        }

        /// <summary>
        /// Frame-edge tests: true only during the frame the action was released, or pressed in
        /// IsActionDown below.
        /// </summary>
        private static bool IsActionReleased(InputActionReference actionRef) {
            return actionRef.action.WasReleasedThisFrame();
        }
        
        private static bool IsActionDown(InputActionReference actionRef) {
            return actionRef.action.WasPressedThisFrame();
        }


    }
}
