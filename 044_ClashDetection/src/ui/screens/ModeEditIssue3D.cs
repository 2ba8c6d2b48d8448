/*
 * Opens the markup editor in edit mode for an existing 3D issue and reports the result together
 * with the background texture that was loaded for it. FinishInit captures the issue's selected
 * data, comment and markups. If the issue's markups lie over a texture, it requests a snapshot,
 * downloads its image and opens the editor with it; otherwise the editor opens with no texture.
 * Each asynchronous step can finish after the mode was closed or after the selection changed, so
 * the opener checks both before it goes on. The constructor subscribes to marker deletion, which
 * cancels the mode with a message if its issue is deleted, and Close unsubscribes.
 */
using System.Collections.Generic;
using amazon.lib;
using application.logic;
using aux;
using issue;
using markup;
using markup.create;
using UnityEngine;
using vim;

namespace ui.screens
{
    public class ModeEditIssue3D : IMode, input2.IConsumer
    {
        public event System.Action OnCancel;
        /// <summary>
        /// The texture is the one passed into EditIssue3D, which is null when no snapshot image was
        /// loaded.
        /// </summary>
        public event System.Action<ReturnData, TextureInfo?> OnDone;

        private readonly EventedProperty<bool> Allows3dToolbar = new EventedProperty<bool>(false);
        IGetEventedProperty<bool> IMode.Allows3dToolbar => Allows3dToolbar;
        private readonly EventedProperty<bool> Allows3dWalk = new EventedProperty<bool>(false);
        IGetEventedProperty<bool> IMode.Allows3dWalk => Allows3dWalk;

        public bool IsVisible => true;
        private readonly EventedProperty<RectOffsetStruct> cameraConnection;
        IGetEventedProperty<RectOffsetStruct> IMode.cameraConnection => cameraConnection;
        public IClicks3DConnection clicks3DHandler => null;

        private static IssueTrackerScreen issueTracker => Singleton<IssueTrackerScreen>.Instance;

        private readonly Context context;
        private readonly MarkerComponent issue;

        public ModeEditIssue3D(Context context, MarkerComponent issue)
        {
            this.context = context;
            this.issue = issue;
            cameraConnection = new EventedProperty<RectOffsetStruct>(new RectOffsetStruct(0, 0, 0, 0));
            Subscribe();
        }


        public void FinishInit()
        {
            // Editing starts here rather than in the constructor, and a null issue opens nothing.
            EditIssue3d(this.issue);
        }


        public void Tick()
        {
        }

        public bool IgnoresStateShageTo(application.logic.ScreensEnum to) =>
            TypeHelper.IsProgressState(to) && LSingleton<MarkupEditor>.Instance.IgnoresProgressScreenState();

        public void Close()
        {
            OnDone = null;
            OnCancel = null;
            Unsubscribe();
            LSingleton<MarkupEditor>.Instance.Close();
            // Read by the texture and screenshot callbacks, so work that finishes after Close does
            // not open the editor again.
            closed = true;
        }

        private bool closed;

        public bool IsAllowsNavigation()
        {
            return true;
        }

        private void Subscribe()
        {
            // Paired with the removal in Unsubscribe, which Close calls; without it the Markers2
            // singleton would keep calling into a closed mode.
            Singleton<Markers2>.Instance.OnMarkersDeleted += MarkersDeletedHandler;
        }

        private void Unsubscribe()
        {
            Singleton<Markers2>.Instance.OnMarkersDeleted -= MarkersDeletedHandler;
        }

        private void EditIssue3d(MarkerComponent issue)
        {
            if (issue == null)
            {
                return;
            }

            // Captured now so that the later asynchronous callbacks use the selection as it was
            // when editing began.
            var issueIndex = issue.selectedData;
            var selectedComment = issue.selectedComment;
            var selectedMarkups = issue.selectedMarkups;

            var OpenEditGui = new System.Action<TextureInfo?>((TextureInfo? originalTexture) =>
            {
                // The cast to object makes this a reference comparison: if the issue's selected
                // comment was replaced while the snapshot loaded, the stale result is dropped and
                // nothing opens.
                if (closed || (object)selectedComment != (object)issue.selectedComment)
                {
                    return;
                }

                EditIssue3D(issue, issueIndex, selectedMarkups.markupsOverTexture, originalTexture);
            });


            if (MarkersHelperShared.IsOverTexture(issue))
            {
                // Callback for RequestSnapshot: an empty path means there is no snapshot image, so
                // the editor opens without a background.
                void onSnapshotDownloaded(ResultInfo result, string path, string backgroundName, int backgroundType)
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        void onDownloaded(Texture texture)
                        {
                            if (texture != null)
                            {
                                // A downloaded texture that is not a Texture2D still opens the
                                // editor, only with no background texture.
                                var tex2D = texture as Texture2D;
                                TextureInfo? __tex = null;
                                if (tex2D != null)
                                {
                                    TextureInfo tex = new TextureInfo(new CacheTexture(tex2D),
                                        MarkersHelperShared.ConvertToSnapshotBackgroundType(backgroundType));
                                    __tex = tex;
                                }

                                OpenEditGui(__tex);
                            }
                            else
                            {
                                OpenEditGui(null);
                            }
                        }

                        ProjectHelperShared.RequestToDownloadImage(path, false, FilterMode.Point, onDownloaded);
                    }
                    else
                    {
                        OpenEditGui(null);
                    }
                }

                MarkersHelperShared.RequestSnapshot(issue, selectedComment, false, onSnapshotDownloaded);
            }
            else
            {
                OpenEditGui(null);
            }
        }

        private void EditIssue3D(MarkerComponent issue, Marker selectedData, IMarkupsPack selectedMarkups,
            TextureInfo? originalTexture = null)
        {
            // The result is reported along with originalTexture so the caller knows which
            // background the markups were drawn on.
            var onDone = new System.Action<ReturnData>(returnData =>
            {
                OnDone?.Invoke(returnData,
                    originalTexture);
            });

            var onCancel = new System.Action(() => { OnCancel?.Invoke(); });

            var openData = new OpenData(OpenData.Mode.eEDIT, onDone, onCancel)
            {
                issueWrapper = new OpenData.IssueObject(issue, selectedData),
                allowTakeSceneScreenshot = true
            };

            // Outside VR the editor opens in 3D positioning and goes into setting the position at
            // once.
            if (!VRManagerShared.Active)
            {
                openData.enabledPositioning = OpenData.PositionMode.Mode3D;
                openData.enterSetPositionMode = true;
            }

            // In VR with no texture yet in OpenData, the downloaded snapshot is not set; a new
            // screenshot becomes the background instead, without the selected markups, and the
            // editor opens only when the capture returns.
            if (VRManagerShared.Active && openData.texture == null)
            {
                void onScreenshotTaken(UnityEngine.Texture2D texture)
                {
                    if (closed)
                    {
                        return;
                    }

                    texture = TextureOperations.Scale2FitIfLargerForIssue(texture);
                    var textureInfo = new TextureInfo(new LocalTexture(texture), BackgroundType.EVVIREL_SCENE_3D_NO_ISSUE_PIN);
                    openData.SetTexturePart(textureInfo);
                    LSingleton<MarkupEditor>.Instance.Open(openData);
                }

                Singleton<ScreenBaker>.Instance.CreateScreenShot(true, onScreenshotTaken);
            }
            else
            {
                // Otherwise a loaded snapshot is set with the selected markups laid over it, and
                // without one the editor opens with no background.
                if (originalTexture != null)
                {
                    openData.SetTexturePart(originalTexture.Value, selectedMarkups);
                }

                LSingleton<MarkupEditor>.Instance.Open(openData);
            }
        }

        private void MarkersDeletedHandler(List<MarkerComponent> issues)
        {
            // Only a deletion batch that contains this mode's issue closes it; the cancel is
            // raised before the information message is shown.
            if (issue != null && issues.Contains(issue))
            {
                OnCancel?.Invoke();
                MessageBoxPopup.Instance.ShowInformation(UserText.MarkupEditor_CloseOnIssueDeleted);
            }
        }


        void input2.IConsumer.Consume(input2.IReusableData inputData) { }
        void input2.IConsumer.Fill(input2.Input2Log log) { }
    }
}
