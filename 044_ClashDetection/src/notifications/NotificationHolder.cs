/*
 * Animated container that keeps notifications stacked just above the bottom panel and toolbar. Its
 * target Y is the screen height minus the bottom UI height minus the Height set by
 * NotificationViewer. Setting a new Height starts an animation from the current position, and the
 * base class steps it through updateHolderPosition. Screen changes switch it on only for the
 * listed screens.
 */
using ui.common;
using UnityEngine;

namespace notifications
{
    public sealed class NotificationHolder : Animatable
    {
        /// <summary>
        /// Adds the bottom panel's height plus 1 when it is visible, and the toolbar height when it
        /// is active. For example, a visible 40-pixel panel and an inactive toolbar give 41.
        /// </summary>
        private float BottomPanelHeight
        {
            get
            {
                float bottomPanelHeight = 0;
                ui.screens.BottomPanel bottomPanel = aux.Singleton<ui.screens.BottomPanel>.Instance;
                if (bottomPanel != null && bottomPanel.Visible)
                {
                    bottomPanelHeight += bottomPanel.Holder.rect.height + 1;
                }

                if (BottomToolbar_ui7.Instance.IsActive)
                {
                    bottomPanelHeight += MainBottomToolbarExpanderer.Instance.BottomToolbarHeight;
                }

                return bottomPanelHeight;
            }
        }

        private float VisibleYMin => aux.UnityHelpersShared.ui3ScreenHeight - BottomPanelHeight;

        private float _height;
        /// <summary>
        /// Changes within float tolerance are ignored, so repeated equal sets don't restart the
        /// animation.
        /// </summary>
        public float Height
        {
            get => _height;
            set
            {
                if (Mathf.Approximately(_height, value))
                {
                    return;
                }

                this._height = value;
                this.Animate();
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // This string matches the public method updateHolderPosition below, so keep the two
            // names the same.
            this.onUpdateName = "updateHolderPosition";
        }

        private Vector2 previousPosition;

        /// <summary>
        /// Moves the holder by the change since the last step. It then records the current offset
        /// from baseRect, which becomes the reference for the next call.
        /// </summary>
        public void updateHolderPosition(Vector2 position)
        {
            this.Holder.updatePositionDiff(position - this.previousPosition);
            this.previousPosition = this.Holder.rect.position - this.Holder.baseRect.position;
        }

        private void Start()
        {
            Events.Subscribe<ResolutionChange>(OnResolutionChange);
            // Snaps to the target without animating on start and on each resolution change.
            this.Holder.setY(this.TargetPosition.y);
        }

        private void OnResolutionChange(ResolutionChange eventobject)
        {
            this.Holder.setY(this.TargetPosition.y);
        }

        protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {
            // Message and modal boxes leave visibility unchanged. Any screen not listed below
            // hides the holder.
            if (to == application.logic.ScreensEnum.MEASSAGE_BOX || to == application.logic.ScreensEnum.MODAL_BOX)
            {
                return;
            }

            bool isEnabled = to == application.logic.ScreensEnum.SCENE_SCREEN
                             || to == application.logic.ScreensEnum.RULER_SCREEN
                             || to == application.logic.ScreensEnum.TEST_FIT_SCREEN
                             || to == application.logic.ScreensEnum.SECTION_CUT
                             || to == application.logic.ScreensEnum.MAP_SCREEN
                             || to == application.logic.ScreensEnum.STAMPS_3D_SCREEN
                             || to == application.logic.ScreensEnum.POSITION_3D_POINT;
            this.Holder.setEnabled(isEnabled);
        }


        private Vector2 FromPosition => this.Holder.rect.position;

        /// <summary>
        /// Keeps x and puts the top edge at VisibleYMin minus Height. For example, with screen
        /// height 1080, bottom height 41 and Height 200, the target y is 839.
        /// </summary>
        private Vector2 TargetPosition => new Vector2(this.Holder.rect.x, this.VisibleYMin - this.Height);
        protected override object From => FromPosition;
        protected override object Target => TargetPosition;
        protected override void SetFrom()
        {
            this.Holder.setY(FromPosition.y);
            this.previousPosition = this.Holder.rect.position - this.Holder.baseRect.position;
        }

        protected override void SetTarget()
        {
            this.Holder.setY(TargetPosition.y);
        }
    }
}
