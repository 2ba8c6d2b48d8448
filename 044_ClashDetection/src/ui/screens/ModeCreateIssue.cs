/*
 * Runs the markup editor in creation mode for a new issue and passes its finish or cancel back to
 * the owner through OnDone and OnCancel. The constructor only stores its inputs, and FinishInit
 * builds the OpenData and picks the background, so the editor opens only after that call. The
 * background is the passed externalTexture, a blank 1024x768 RGB24 texture when no scene is
 * loaded, or a scene screenshot that arrives later. Close clears both events, closes the editor
 * and sets the closed flag, which a late screenshot callback checks before it opens anything.
 */
using application.logic;
using aux;
using issue;
using markup;
using markup.create;
using UnityEngine;

namespace ui.screens
{
    public class ModeCreateIssue : IMode, input2.IConsumer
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
        private readonly TextureInfo? externalTexture;

        public ModeCreateIssue(Context context, TextureInfo? externalTexture)
        {
            this.context = context;
            this.externalTexture = externalTexture;
            // Zero offsets on every side, so this mode reserves no margin around the 3D camera
            // view.
            cameraConnection = new EventedProperty<RectOffsetStruct>(new RectOffsetStruct(0, 0, 0, 0));
            Subscribe();
        }

        public void FinishInit()
        {
            // Both callbacks read the events only when they fire, so once Close has set them to
            // null a late editor result raises nothing.
            var openData = new OpenData(OpenData.Mode.eCREATION, returnData => { OnDone?.Invoke(returnData); },
                () => { OnCancel?.Invoke(); });
            OpenWithTexture(externalTexture, openData);
        }

        public void Tick()
        {
        }

        /// <summary>
        /// True only when the target is a progress state and the markup editor reports that it
        /// ignores that state.
        /// </summary>
        public bool IgnoresStateShageTo(application.logic.ScreensEnum to) =>
            TypeHelper.IsProgressState(to) && LSingleton<MarkupEditor>.Instance.IgnoresProgressScreenState();

        public void Close()
        {
            OnDone = null;
            OnCancel = null;
            Unsubscribe();

            LSingleton<MarkupEditor>.Instance.Close();
            // Set after the editor closes; the screenshot callback in OpenWithTexture reads it to
            // drop a capture that comes back after the mode was left.
            closed = true;
        }

        private bool closed;

        private void Subscribe()
        {
        }

        private void Unsubscribe()
        {
        }

        private void OpenWithTexture(TextureInfo? externalTexture, OpenData data)
        {
            // Shared opener: a non-null texture is put into the OpenData first, and with null the
            // editor opens with whatever OpenData already holds.
            var openEditUI = new System.Action<TextureInfo?>((textureInfo) =>
            {
                if (textureInfo != null)
                {
                    data.SetTexturePart(textureInfo.Value);
                }

                LSingleton<MarkupEditor>.Instance.Open(data);
            });


            // With a scene loaded and VR not active, the editor starts in 3D positioning and goes
            // straight into setting the position, and externalTexture is passed on even when it is
            // null.
            if (SceneBuilder.Instance != null && !VRManagerShared.Active)
            {
                data.enabledPositioning = OpenData.PositionMode.Mode3D;
                data.enterSetPositionMode = true;
                openEditUI(externalTexture);
            }
            else if (SceneBuilder.Instance == null)
            {
                if (externalTexture != null)
                {
                    openEditUI(externalTexture);
                    return;
                }

                // With no scene and no texture, a blank 1024x768 texture gives the editor a
                // surface to draw on.
                var baked = TextureHelper.CreateEmpty("CreateNewIssue blank texture", 1024, 768,
                    UnityEngine.TextureFormat.RGB24);
                var openIssue = new TextureInfo(new LocalTexture(baked), BackgroundType.UNKNOWN);
                openEditUI(openIssue);
            }
            else if (externalTexture != null)
            {
                // With a scene loaded, VR active and a texture given, that texture is used as it
                // is.
                openEditUI(externalTexture);
            }
            else
            {
                // With a scene loaded, VR active and no texture, a screenshot is taken and shrunk
                // by Scale2FitIfLargerForIssue before it becomes the background.
                var onScreenshot = new System.Action<UnityEngine.Texture2D>(texture =>
                {
                    // The screenshot comes back after this method returns, so if Close ran in the
                    // meantime the editor must not open again.
                    if (closed)
                        return;

                    texture = TextureOperations.Scale2FitIfLargerForIssue(texture);

                    var openIssue =
                        new TextureInfo(new LocalTexture(texture), BackgroundType
                            .EVVIREL_SCENE_3D_NO_ISSUE_PIN);
                    openEditUI(openIssue);
                });

                Singleton<ScreenBaker>.Instance.CreateScreenShot(true,
                    onScreenshot);
            }
        }

        void input2.IConsumer.Consume(input2.IReusableData inputData) { }
        void input2.IConsumer.Fill(input2.Input2Log log) { }
        public bool IsAllowsNavigation()
        {
            return true;
        }
    }
}
