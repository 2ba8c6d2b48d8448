/*
 * An iGUI integer vertical slider that ignores input while Passive is set or while the feature
 * state is a message box or a modal box. beforeDraw saves the event type and turns input events
 * into Ignore. afterDraw puts the saved type back, so the base slider still draws but reacts to no
 * clicks or drags.
 */
using application.logic;
using aux;
using iGUI;
using UnityEngine;

namespace ui
{
    public sealed class IntVerticalSliderExtented : iGUIIntVerticalSlider
    {
        [System.NonSerialized]private EventType backupEvent;

        void Start() {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += StateChangedHandler;
        }

        public bool Active {
            get {
                return !Passive && !Blocked;
            }
        }

        public bool Passive {
            private get;
            set;
        }

        public bool Blocked
        {
            private get;
            set;
        }

        private void StateChangedHandler(ScreensEnum from, ScreensEnum to) {
            Blocked = (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX);
        }

        protected override void beforeDraw()
        {
            backupEvent = e.type;
            // Layout, Used, Ignore and Repaint pass through unchanged, so drawing still happens
            // and only input is masked.
            if (!Active && e.type != EventType.Layout && e.type != EventType.Used && e.type != EventType.Ignore && e.type != EventType.Repaint) {
                e.type = EventType.Ignore;
            }
            base.beforeDraw();
        }

        protected override void afterDraw()
        {
            if (!Active) {
                e.type = backupEvent;
            }
            base.afterDraw();
        }
    }
}
