/*
 * Hides the scene screen and detaches the bottom toolbar handler for as long as the mode is
 * active, and Close restores both. The constructor does the hiding, so Close has to be called to
 * bring the scene and toolbar back. The mode reports itself as not visible, gives no camera
 * connection, blocks navigation and ignores input.
 */
using application.logic;

namespace ui.screens {

    public class ModeMinimized : IMode, input2.IConsumer {
        public bool IsVisible => false;
        public IGetEventedProperty<RectOffsetStruct> cameraConnection => null;
        private readonly EventedProperty<bool> Allows3dToolbar = new EventedProperty<bool>(false);
        IGetEventedProperty<bool> IMode.Allows3dToolbar => Allows3dToolbar;
        private readonly EventedProperty<bool> Allows3dWalk = new EventedProperty<bool>(false);
        IGetEventedProperty<bool> IMode.Allows3dWalk => Allows3dWalk;

        public IClicks3DConnection clicks3DHandler => null;

        private Context context;

        public ModeMinimized(Context context) {
            this.context = context;
            // Hidden here and shown again in Close, so each instance needs exactly one Close.
            context.sceneScreen.Visible = false;
            BottomToolbar_ui7.Instance.DisconnectHandler(context.toolbarConnection);
        }

        public void FinishInit() { }

        public void Tick() { }

        public bool IgnoresStateShageTo(application.logic.ScreensEnum to) => false;

        public bool IsAllowsNavigation() {
            return false;
        }

        public void Close() {
            context.sceneScreen.Visible = true;
            BottomToolbar_ui7.Instance.ConnectHandler(context.toolbarConnection);
        }


        void input2.IConsumer.Consume(input2.IReusableData inputData) { }
        void input2.IConsumer.Fill(input2.Input2Log log) { }
    }
}
