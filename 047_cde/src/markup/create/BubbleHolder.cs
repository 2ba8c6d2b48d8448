/*
 * Unity component that owns one 3D bubble, either a stamp pin or a comment marker, and drives its
 * visibility and scale animation from evented boolean flags. Awake must run first, since creating
 * a bubble reads the combined flags that Awake builds. RefreshBubble replaces the bubble and keeps
 * its position. SetPosition, Raycast and SetColliderMultiplier all need an existing bubble.
 */
using UnityEngine;
using aux;

namespace markup.create
{
    public class BubbleHolder : MonoBehaviour, IBubbleHolder
    {
        [SerializeField] private SceneIssuePositioningGO markerPrefab;
        [SerializeField] private SceneStampPositioningGO stampPrefab;
        
        private EventedProperty<bool> IsAnimating = new();
        private EventedProperty<bool> IsVisible = new();
        private EventedProperty<bool> BehaviourOn = new();
        private EventedProperty<bool> IsBubbleCloseToCamera = new();
        private AllTrueProps bubbleVisiblity;
        private AllTrueProps bubbleAnimatingFlags;
        
        private StampsHelperShared.StampBubbleData? stampData;
        public bool isStampPin => stampData.HasValue;

        private I3DIssueBubble bubble { get; set; }

        public Vector3 Position => bubble.Position;

        public void Awake()
        {
            // Visible when IsVisible is true and not both of (hide-on-close behaviour on, bubble
            // close to camera). Example: IsVisible, BehaviourOn and close all true gives hidden.
            // Animation then also requires visibility.
            bubbleVisiblity = new AllTrueProps(IsVisible, new PropertyNot(new AllTrueProps(BehaviourOn, IsBubbleCloseToCamera)));
            bubbleVisiblity.OnChanged += RefreshBubbleVisibility;

            bubbleAnimatingFlags = new AllTrueProps(bubbleVisiblity, IsAnimating);
            bubbleAnimatingFlags.OnChanged += RefreshBubbleAnimation;
        }

        /// <summary>
        /// The old position is read before DestroyBubble nulls the reference. On the first call it
        /// is null, so the new bubble keeps the position it was instantiated with.
        /// </summary>
        public void RefreshBubble(StampsHelperShared.StampBubbleData? stampData)
        {
            this.stampData = stampData;
            var oldPos = bubble?.Position;
            DestroyBubble();
            CreateBubbleAndRefresh();
            if (oldPos != null)
                SetPosition(oldPos.Value);
        }

        public void DestroyBubble()
        {
            if (bubble != null)
            {
                bubble.DestroySelf();
                bubble = null;
            }
        }

        private void CreateBubbleAndRefresh()
        {
            // The new bubble is created after the flags were set, so their current combined values
            // are pushed to it directly.
            bubble = CreateBubble(stampData);

            RefreshBubbleVisibility(bubbleVisiblity.Value);
            RefreshBubbleAnimation(bubbleAnimatingFlags.Value);
        }

        public void SetPosition(Vector3 pos)
        {
            bubble.SetPosition(pos);
            // Close means a squared distance below 1, that is, within 1 unit of the camera.
            // Updating this flag can change visibility through the combined property.
            IsBubbleCloseToCamera.Value = Vector3.SqrMagnitude(UnityHelpersShared.CameraTransform.position - bubble.Position) < 1f;
            // When hiding on approach is on and the bubble is close, the bubble is moved onto the
            // camera position itself.
            if (BehaviourOn.Value && IsBubbleCloseToCamera.Value)
            {
                bubble.SetPosition(UnityHelpersShared.CameraTransform.position);
            }
            bubble.RotateOnCamera();
        }

        private void RefreshBubbleVisibility(bool visible)
        {
            bubble.SetVisible(visible);
            DisableScreenshot.Call();
        }

        private void RefreshBubbleAnimation(bool anim)
        {
            if (anim)
                bubble.StartScaleAnimation();
            else
                bubble.StopScaleAnimation();
        }

        public void ToggleBehaviour_HideOnCloseToCamera(bool hideWhenCloseToCamera)
        {
            BehaviourOn.Value = hideWhenCloseToCamera;
        }

        public void SetAnimationState(bool animating)
        {
            IsAnimating.Value = animating;
        }

        public bool IsCloseToCamera() => IsBubbleCloseToCamera.Value;

        public void SetVisible(bool value)
        {
            IsVisible.Value = value;
        }

        /// <summary>
        /// With stamp data, the stamp prefab is instantiated and given the abbreviation and color;
        /// otherwise the comment marker prefab is used.
        /// </summary>
        private I3DIssueBubble CreateBubble(StampsHelperShared.StampBubbleData? stampData)
        {
            if (stampData.HasValue)
            {
                // stamp pin
                var bubble = Instantiate(stampPrefab);
                bubble.Refresh(stampData.Value.ABR, stampData.Value.color);
                return bubble;
            }
            
            // comment bubble
            var marker = Instantiate(markerPrefab);
            return marker;
        }

        public bool Raycast(Ray ray, out RaycastHit hit, float farClipPlane)
        {
            return bubble.Raycast(ray, out hit, farClipPlane);
        }

        public void SetColliderMultiplier(float mul)
        {
            bubble.SetColliderMultiplier(mul);
        }
    }
}
