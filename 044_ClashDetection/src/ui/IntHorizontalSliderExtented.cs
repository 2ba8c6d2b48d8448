/*
 * Integer slider that ignores input unless it is Active, meaning neither Passive, which callers
 * set, nor Blocked. Blocked is set on each screen change and is true for the message box and modal
 * box screens. Input events are replaced with Ignore before the base draw and restored after it.
 */
using System;
using application.logic;
using iGUI;
using UnityEngine;

namespace ui
{
    public sealed class IntHorizontalSliderExtented : iGUIIntHorizontalSlider {
        public bool Active => !Passive && !Blocked;
        /// <summary>
        /// The getters are private, so outside code can only set these flags and read Active.
        /// </summary>
        public bool Passive { private get; set; }
        public bool Blocked { private get; set; }

        [NonSerialized]
        private EventType backupEvent;

        #region Unity events

        private void Start() {
            FeaturesController.Instance.CurrentStateChanged += StateChangedHandler;
        }
        #endregion Unity events

        #region Event handlers

        private void StateChangedHandler(ScreensEnum from, ScreensEnum to) {
            Blocked = to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX;
        }

        #endregion Event handlers
        protected override void beforeDraw() {
            backupEvent = e.type;
            if (!Active) {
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
            if (!Active) {
                e.type = backupEvent;
            }
            base.afterDraw();
        }
    }
}
