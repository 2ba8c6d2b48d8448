/*
 * Holds the pin-positioning state for one issue. The state is a base bubble position plus a slider
 * distance, combined by moving the position along the camera-to-position direction. The
 * constructor turns the gyroscope off, sets up the bottom toolbar, hides 3D issue bubbles
 * (restored in Dispose), subscribes to marker deletion, and starts the pin at the issue's saved
 * target or camera position, or else at the screen centre. Done builds a result from the current
 * camera pose, with the base position as its target. Cancel, and deletion of this issue, call the
 * cancel handler. Dispose must be called to restore the option and unsubscribe.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;

namespace issueTracker
{
    public sealed class Adjust3dPositionScreenViewModel : IDisposable
    {
        /// <summary>
        /// Created lazily on the first read of CombinedBubblePosition and disposed in Dispose.
        /// </summary>
        private IGetEventedPropertyOperator<Vector3> combinedBubblePosition = null;
        /// <summary>
        /// Null when the selected marker is not a stamp; otherwise carries its ABR value and stamp
        /// colour.
        /// </summary>
        public StampsHelperShared.StampBubbleData? StampBubbleData
        {
            get
            {
                if (!issueComponent.selectedData.IsStamp())
                    return null;
                return new StampsHelperShared.StampBubbleData()
                {
                    ABR = issueComponent.selectedData.GetABR(),
                    color = issueComponent.selectedData.GetStampColor(),
                };
            }
        }

        /// <summary>
        /// A marker without a saved camera has never been positioned, so this is a first placement.
        /// </summary>
        public bool IsInitialPositionSetup => issueComponent.selectedData.Camera == null;

        /// <summary>
        /// The combined value recomputes whenever either the base position or the distance changes.
        /// </summary>
        public IGetEventedProperty<Vector3> CombinedBubblePosition =>
            combinedBubblePosition ??= this.bubblePosition
                .Combine(BubbleToCameraDistance, CombinePositionAndDistance);

        const float MAX_STARTING_ISSUE_TO_CAMERA_DISTANCE = 70;
        public const float DEFAULT_ISSUE_TO_CAMERA_DISTANCE = 0;

        /// <summary>
        /// Created lazily with distance 0 on the first read of BubbleToCameraDistance.
        /// </summary>
        private IEventedProperty<float> bubbleToCameraDistance;
        public IGetEventedProperty<float> BubbleToCameraDistance =>
            bubbleToCameraDistance ??= new EventedProperty<float>(DEFAULT_ISSUE_TO_CAMERA_DISTANCE);
        readonly EventedProperty<Vector3> bubblePosition = new EventedProperty<Vector3>();

        readonly bool prevShowIssueBubblesIn3D;
        readonly Markers2 markersAPI;
        readonly settings.ApplicationOptionsBase optionService;
        readonly IMessageBoxPopup messageBoxService;
        readonly GyroscopeController gyroscopeService;

        readonly MarkerComponent issueComponent;
        readonly Action<PositioningResult> doneHandler;
        readonly Action<MarkerComponent> cancelHandler;

        public struct PositioningResult
        {
            public MarkerComponent issueComponent;
            public vim.Marker.CameraTransform cameraTransform;
        }

        public Adjust3dPositionScreenViewModel(
            MarkerComponent issueComponent,
            Markers2 markersAPI,
            settings.ApplicationOptionsBase optionService,
            IMessageBoxPopup messageBoxService,
            GyroscopeController gyroscopeService,
            BottomToolbar.Connection bottomToolbarService,
            Action<PositioningResult> doneHandler,
            Action<MarkerComponent> cancelHandler)
        {
            this.markersAPI = markersAPI;
            this.optionService = optionService;
            this.messageBoxService = messageBoxService;
            this.gyroscopeService = gyroscopeService;
            this.issueComponent = issueComponent;
            this.doneHandler = doneHandler;
            this.cancelHandler = cancelHandler;

            gyroscopeService.IsActivated = false;
            UpdateToolbarConnection(bottomToolbarService);

            // The user's setting is remembered before it is forced off, so Dispose can put it
            // back.
            prevShowIssueBubblesIn3D = optionService.ShowIssueBubblesIn3D.Value;
            optionService.ShowIssueBubblesIn3D.Value = false;

            Subscribe();

            // The saved target or camera position is preferred; otherwise the pin starts where the
            // camera's forward ray lands.
            bubblePosition.Value = GetBubblePosition(issueComponent.selectedData) ?? GetBubblePositionAtScreenCenter();
        }

        public void Dispose()
        {
            optionService.ShowIssueBubblesIn3D.Value = prevShowIssueBubblesIn3D;

            combinedBubblePosition?.Dispose();
            Unsubscribe();
        }

        public void DoneEventHandler()
        {
            // Without a done handler nothing is recorded or reported.
            if (doneHandler == null) return;

            // The statistic key depends on whether the issue already had a camera, and the flag
            // true marks a confirmation.
            Statistics.AddStat(new Adjust3dPositionFor2dIssueStatisticEvent(issueComponent.selectedData.Camera != null, true));

            var mainCameraTransform = UnityHelpersShared.CameraTransform;

            // The main camera's position, forward, up and FOV are captured as they are now. The
            // target set below is the base bubble position, not the combined one.
            var result = new PositioningResult()
            {
                issueComponent = issueComponent,
                cameraTransform = new vim.Marker.CameraTransform(
                    TypeHelperShared.ToMrkrV3(mainCameraTransform.position),
                    TypeHelperShared.ToMrkrV3(mainCameraTransform.forward),
                    TypeHelperShared.ToMrkrV3(mainCameraTransform.up),
                    SettingsServiceBase.Instance.CurrentSettings.FOV
                ),
            };
            result.cameraTransform.SetTarget(TypeHelperShared.ToMrkrV3(bubblePosition.Value));

            doneHandler.Invoke(result);
        }

        public void CancelEventHandler()
        {
            Statistics.AddStat(new Adjust3dPositionFor2dIssueStatisticEvent(issueComponent.selectedData.Camera != null, false));

            FireCancel();
        }

        private void FireCancel()
        {
            cancelHandler?.Invoke(issueComponent);
        }

        public void SetPinPosition(Vector3 value)
        {
            bubblePosition.Value = value;
        }

        public void SetAdjustmentDistance(float value)
        {
            bubbleToCameraDistance.Value = value;
        }

        public void StopPositionAdjustment()
        {
            // Example: a camera at the origin, a pin at (0,0,10) and a distance of 3 give (0,0,13)
            // as the new base. The distance then goes back to 0, so the combined position does not
            // jump.
            var bubbleConfirmedPosition = CombinePositionAndDistance(bubblePosition.Value, bubbleToCameraDistance.Value);
            SetPinPosition(bubbleConfirmedPosition);
            SetAdjustmentDistance(0);
        }

        /// <summary>
        /// Same commit pattern as StopPositionAdjustment, but the base becomes the screen-centre
        /// point and any slider offset is dropped.
        /// </summary>
        public void FireResetPosition()
        {
            var bubbleConfirmedPosition = GetBubblePositionAtScreenCenter();
            SetPinPosition(bubbleConfirmedPosition);
            SetAdjustmentDistance(0);
        }

        void Subscribe()
        {
            markersAPI.OnMarkersDeleted += MarkersDeletedHandler;
        }

        void Unsubscribe()
        {
            markersAPI.OnMarkersDeleted -= MarkersDeletedHandler;
        }

        void MarkersDeletedHandler(ICollection<MarkerComponent> issues)
        {
            // Only deletion of the issue being positioned closes the screen, after an information
            // message.
            if (issueComponent == null || !issues.Contains(issueComponent)) return;

            var errorMessage = "CyteMex.IssueTracker.Adjust3dPositionFor2dIssue.ErrorMessage.CloseOnIssueDeleted".LocalizeString();
            messageBoxService.ShowInformation(errorMessage);

            FireCancel();
        }

        /// <summary>
        /// With no camera the position is returned unchanged. A direction shorter than 0.01 units
        /// (squared length under 0.0001) cannot be normalised reliably, so the camera's forward is
        /// used instead. A negative distance moves the point toward the camera.
        /// </summary>
        static Vector3 CombinePositionAndDistance(Vector3 position, float distance)
        {
            var cameraTransform = UnityHelpersShared.CameraTransform;
            if (cameraTransform == null) return position;

            var cameraDirection = UnityHelpersShared.GetDirectionFromCameraToPosition(position);

            if (cameraDirection.sqrMagnitude < 0.0001f)
                cameraDirection = cameraTransform.forward;
            else
                cameraDirection = cameraDirection.normalized;

            return position + distance * cameraDirection;
        }

        static Vector3? GetBubblePosition(vim.Marker issue)
        {
            if (issue.Camera == null)
                return null;
            // A saved target is preferred over the saved camera position.
            return issue.Camera.IsExistTarget ? issue.Camera.Target.ToV3() : issue.Camera.Position.ToV3();
        }

        static Vector3 GetBubblePositionAtScreenCenter()
        {
            var ray = UnityHelpersShared.GetCameraForwardRay();
            // Without a camera forward ray the pin starts at the world origin.
            if (ray == null) return Vector3.zero;
            return MarkersHelperShared.GetIssuePositionByRay(ray.Value, 10f,
                MAX_STARTING_ISSUE_TO_CAMERA_DISTANCE);
        }

        /// <summary>
        /// A null connection is skipped. Otherwise the 3D block is replaced wholesale, hiding the
        /// viewpoint control and the issue-bubble toggle, and CallChange publishes the change.
        /// </summary>
        static void UpdateToolbarConnection(BottomToolbar.Connection toolbarConnection)
        {
            if (toolbarConnection == null)
                return;

            toolbarConnection.view3D = new BottomToolbar.ViewBlock3D
            {
                visible = true,
                viewpointVisible = false,
                undoRedoVisible = true,
                walkVisible = true,
                gyroscopeVisible = true,
                unhideAndIsolateBlock = true,
                toggleSection = true,
                toggle3dSheet = true,
                showTestFit = true,
                showIssueBubblesToggle3D = false,
                showGridsIn3D = true,
                cameraButtonsVisible = true,
                homeVisible = true,
                lastAppearanceVisible = true,
            };
            toolbarConnection.CallChange();
        }

        /// <summary>
        /// The key tells adding from adjusting a 3D position, and the single Confirmation parameter
        /// is "yes" or "no".
        /// </summary>
        readonly struct Adjust3dPositionFor2dIssueStatisticEvent : IStatisticData
        {
            readonly string key;
            readonly IDictionary<string, string> parameters;
            string IStatisticData.Key => key;
            IDictionary<string, string> IStatisticData.SerializeParams() => parameters;

            public Adjust3dPositionFor2dIssueStatisticEvent(bool wasCameraInitiallyAssigned, bool changesConfirmed)
            {
                key = wasCameraInitiallyAssigned
                    ? "Adjust3DPositionFor2DCreatedIssue"
                    : "Add3DPositionFor2DCreatedIssue";

                parameters = new Dictionary<string, string>
                {
                    { "Confirmation", changesConfirmed ? "yes" : "no" },
                };
            }
        }
    }
}
