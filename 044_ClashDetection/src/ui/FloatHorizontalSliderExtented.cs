/*
 * Float slider that stops reacting to input while it is switched off through IsInteractableSetter
 * or while a message box or modal box screen is current. Awake combines the two conditions into
 * one property. Start subscribes to FeaturesController screen changes, which keep the overlay flag
 * up to date. Around each base draw, input events are swapped for Ignore and the original type is
 * restored afterwards.
 */
using System;
using application.logic;
using iGUI;
using aux;
using UnityEngine;

namespace ui
{
    public class FloatHorizontalSliderExtented : iGUIFloatHorizontalSlider
    {
        #region Private members

        private EventedProperty<bool> IsOverlayedByMessageBox = new EventedProperty<bool>();

        private IGetEventedProperty<bool> IsInteractableProp;

        [NonSerialized]
        private EventType backupEvent;

        #endregion Private members

        #region Properties

        public EventedProperty<bool> IsInteractableSetter = new EventedProperty<bool>(true);

        #endregion Properties

        #region Unity events

        protected virtual void Awake() {
            IsInteractableProp = new AllTrueProps(
                IsInteractableSetter,
                new PropertyNot(IsOverlayedByMessageBox)
            );
        }

        protected virtual void Start() {
            FeaturesController.Instance.CurrentStateChanged += StateChangedHandler;
        }

        #endregion Unity events

        /// <summary>
        /// Until Awake builds the combined property, the slider counts as interactable.
        /// </summary>
        private bool IsInteractable => IsInteractableProp == null || IsInteractableProp.Value;

        #region Event handlers

        private void StateChangedHandler(ScreensEnum from, ScreensEnum to) {
            IsOverlayedByMessageBox.Value = to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX;
        }

        #endregion Event handlers


        protected override void beforeDraw() {
            backupEvent = e.type;
            // Repaint, Layout and already used or ignored events pass through, so the slider still
            // draws while other events such as mouse and key input reach the base as Ignore.
            if (!IsInteractable) {
                if (e.type != EventType.Repaint
                    && e.type != EventType.Layout
                    && e.type != EventType.Used
                    && e.type != EventType.Ignore
                ) {
                    e.type = EventType.Ignore;
                }
            }
            base.beforeDraw();
        }

        protected override void afterDraw() {
            if (!IsInteractable) {
                e.type = backupEvent;
            }
            base.afterDraw();
        }
    }
}
