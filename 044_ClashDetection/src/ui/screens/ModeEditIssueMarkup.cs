/*
 * Opens the markup editor so markups can be changed on an issue's existing snapshot image, then
 * writes the result back to the marker. The caller supplies an Input bundle. FinishInit calls
 * TryOpen, which requests the snapshot for the last selected comment, downloads its image and
 * opens the editor over it with the selected markups. If the marker has no markups over a texture,
 * TryOpen returns false and FinishInit raises OnCancel at once. When the editor finishes,
 * ChangeMarkerMarkupByMarkupEditor stores the change before OnDone is raised, and deleting the
 * issue while editing cancels the mode with a message.
 */
using System;
using amazon.lib;
using application.logic;
using aux;
using issue;
using markup;
using markup.create;
using UnityEngine;
using vim;
using Vector3 = UnityEngine.Vector3;

namespace ui.screens
{
    public class ModeEditIssueMarkup : IMode, input2.IConsumer
    {
        /// <summary>
        /// Values the caller captures for the edit; this class reads only marker,
        /// lastSelectedComment and selectedMarkups.
        /// </summary>
        public struct Input
        {
            public bool isHistoryMode;
            public Vector3? issuePos;
            public bool issueTrackerWasOpen;
            public Marker marker;
            public Marker selectedIssueData;
            public Marker.Comment lastSelectedComment;
            public IssueMarkupPacks selectedMarkups;
            public ImgProps screenshotProps;
            public bool openEditPosition;
        }

        public event System.Action OnCancel;
        public event System.Action OnDone;

        public bool IsAllowsNavigation()
        {
            return true;
        }

        private readonly EventedProperty<bool> Allows3dToolbar = new EventedProperty<bool>(false);
        IGetEventedProperty<bool> IMode.Allows3dToolbar => Allows3dToolbar;
        private readonly EventedProperty<bool> Allows3dWalk = new EventedProperty<bool>(false);
        IGetEventedProperty<bool> IMode.Allows3dWalk => Allows3dWalk;

        public bool IsVisible => true;
        private readonly EventedProperty<RectOffsetStruct> cameraConnection;
        IGetEventedProperty<RectOffsetStruct> IMode.cameraConnection => cameraConnection;
        public IClicks3DConnection clicks3DHandler => null;

        private static IssueTrackerScreen issueTracker => Singleton<IssueTrackerScreen>.Instance;
        private static Markers2 markers2 => Singleton<Markers2>.Instance;

        private readonly Context context;
        private readonly MarkerComponent issue;
        private readonly Input input;

        public ModeEditIssueMarkup(Context context, MarkerComponent issue, Input input)
        {
            this.context = context;
            this.issue = issue;
            this.input = input;
            // Offsets of 0, 0, 48, 0 reserve 48 units on one side of the camera area, where the
            // other editor modes use zeros.
            cameraConnection = new EventedProperty<RectOffsetStruct>(new RectOffsetStruct(0, 0, 48, 0));
            Subscribe();
        }


        public void FinishInit()
        {
            // A false return means there is no snapshot to edit, so the owner is told to cancel
            // right away.
            if (!TryOpen())
            {
                OnCancel?.Invoke();
            }
        }


        public void Tick()
        {
        }

        public bool IgnoresStateShageTo(application.logic.ScreensEnum to) =>
            TypeHelper.IsProgressState(to) && LSingleton<MarkupEditor>.Instance.IgnoresProgressScreenState();

        /// <summary> Close markupEditor & other </summary>
        public void Close()
        {
            OnDone = null;
            OnCancel = null;
            Unsubscribe();

            LSingleton<MarkupEditor>.Instance.Close();
            // Checked by the download callback so an image that arrives late does not open the
            // editor again.
            closed = true;
        }

        private bool closed;

        private void Subscribe()
        {
            Singleton<Markers2>.Instance.OnMarkersDeleted += MarkerDeletedHandler;
        }

        private void Unsubscribe()
        {
            Singleton<Markers2>.Instance.OnMarkersDeleted -= MarkerDeletedHandler;
        }

        /// <summary> return false if need cancel operation </summary>
        private bool TryOpen()
        {
            // Image of the issue to which we will add new lines
            var OpenEditGui = new System.Action<TextureInfo, string>((tex, backgroundName) =>
            {
                // A TextureInfo with a null texture is logged and cancels the mode instead of
                // opening an empty editor.
                if (tex.texture == null)
                {
                    Debug.LogError("issue image is empty");
                    OnCancel?.Invoke();
                }
                else
                {
                    var openData = new OpenData(OpenData.Mode.eEDIT, returnData =>
                        {
                            // The change is applied to the marker with the same texture and
                            // background name the editor was opened with, and only then does
                            // OnDone tell the owner.
                            MarkersHelperShared.ChangeMarkerMarkupByMarkupEditor(tex, issue, input.marker,
                                backgroundName, returnData);
                            OnDone?.Invoke();
                        },
                        () => { OnCancel?.Invoke(); });
                    // The selected markups are laid over the snapshot so existing lines can be
                    // edited along with new ones.
                    openData.SetTexturePart(tex, input.selectedMarkups.markupsOverTexture);
                    LSingleton<MarkupEditor>.Instance.Open(openData);
                }
            });

            if (MarkersHelperShared.IsOverTexture(input.marker))
            {
                void onSnapshotDownloaded(ResultInfo result, string path, string backgroundName, int backgroundType)
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        void onDownloaded(Texture texture)
                        {
                            // closed is checked here because the download finishes after the
                            // request returns, possibly after Close.
                            if (texture != null && !closed)
                            {
                                var tex2D = texture as Texture2D;
                                if (tex2D != null)
                                {
                                    var tex = new TextureInfo(new CacheTexture(tex2D),
                                        MarkersHelperShared.ConvertToSnapshotBackgroundType(backgroundType));

                                    OpenEditGui(tex, backgroundName);
                                }
                            }
                        }

                        ProjectHelperShared.RequestToDownloadImage(path, false, FilterMode.Point, onDownloaded);
                    }
                }

                MarkersHelperShared.RequestSnapshot(issue, input.lastSelectedComment, false, onSnapshotDownloaded);
                // true only means the request was sent; the editor opens later, from the
                // callbacks.
                return true;
            }
            else
            {
                Debug.LogError("issue does not have a screenshot to show markups on");
                return false;
            }
        }

        private void MarkerDeletedHandler(System.Collections.Generic.List<MarkerComponent> issues)
        {
            // Only a deletion that includes this mode's issue cancels it, followed by a message to
            // the user.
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
