/*
 * Opens the markup editor in edit mode on a texture pasted into chat and passes the editor's
 * finish or cancel back through OnDone and OnCancel. Unlike the issue modes, the editor is opened
 * from the constructor, so FinishInit has nothing left to do. The pasted texture is handed over
 * without view projection properties, and deleteAttachOnCancel is passed through for the editor to
 * act on if editing is cancelled. Navigation is not allowed while this mode is active.
 */
using application.logic;
using aux;
using issue;
using markup;
using markup.create;
using UnityEngine;

namespace ui.screens
{
    public class ModeEditTexture : IMode, input2.IConsumer
    {
        public event System.Action OnCancel;
        public event System.Action<ReturnData> OnDone;

        public bool IsVisible => true;
        private readonly EventedProperty<RectOffsetStruct> cameraConnection;
        IGetEventedProperty<RectOffsetStruct> IMode.cameraConnection => cameraConnection;
        private readonly EventedProperty<bool> Allows3dToolbar = new EventedProperty<bool>(false);
        IGetEventedProperty<bool> IMode.Allows3dToolbar => Allows3dToolbar;
        private readonly EventedProperty<bool> Allows3dWalk = new EventedProperty<bool>(false);
        IGetEventedProperty<bool> IMode.Allows3dWalk => Allows3dWalk;

        public IClicks3DConnection clicks3DHandler => null;

        private readonly Context context;
        private readonly ChatPastedTextureData pasteData;
        private bool deleteAttachOnCancel;

        public ModeEditTexture(Context context, ChatPastedTextureData pasteData, bool deleteAttachOnCancel)
        {
            this.context = context;
            this.pasteData = pasteData;
            this.deleteAttachOnCancel = deleteAttachOnCancel;
            cameraConnection = new EventedProperty<RectOffsetStruct>(new RectOffsetStruct(0, 0, 0, 0));
            // The editor opens during construction, yet handlers added to OnDone or OnCancel
            // afterwards still receive results, because the callbacks read the events only when
            // they fire.
            Open();
        }

        public void FinishInit()
        {
        }

        public void Tick()
        {
        }

        public bool IgnoresStateShageTo(application.logic.ScreensEnum to) =>
            TypeHelper.IsProgressState(to) && LSingleton<MarkupEditor>.Instance.IgnoresProgressScreenState();

        public bool IsAllowsNavigation()
        {
            return false;
        }

        public void Close()
        {
            OnDone = null;
            // Clearing the events stops late editor callbacks from reaching the owner after Close.
            OnCancel = null;

            LSingleton<MarkupEditor>.Instance.Close();
        }

        private void Open()
        {
            var onDone = new System.Action<ReturnData>(r => { OnDone?.Invoke(r); });
            var onCancel = new System.Action(() => { OnCancel?.Invoke(); });

            var openData = new OpenData(OpenData.Mode.eEDIT, onDone, onCancel);

            var textureInfo = new TextureInfo(pasteData.texture, issue.BackgroundType.UNKNOWN);

            // A texture should be without texture props (View Projection matrix), for proper edit and overwritten back in MarkupEditor
            openData.SetTexturePart(textureInfo, null, null, true);
            openData.DeleteAttachOnCancel = deleteAttachOnCancel;
            LSingleton<MarkupEditor>.Instance.Open(openData);
        }


        void input2.IConsumer.Consume(input2.IReusableData inputData) { }
        void input2.IConsumer.Fill(input2.Input2Log log) { }
    }
}
