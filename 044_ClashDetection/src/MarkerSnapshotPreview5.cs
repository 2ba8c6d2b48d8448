/*
 * Shows an issue's snapshot or attachment image with its markups drawn over it, and lets the user
 * zoom and pan the image through a gesture system. Refresh and ShowOnlySnapshot clear the view and
 * request an image path. GotTexture then downloads the texture, and SetPreview sizes it, fits it
 * and hands the unpacked markups to the drawer. Update keeps the drawer aligned with the image
 * rect. Two guards drop late results: the path callbacks compare the captured issue and comment
 * with the latest ones, and the download callback checks a request id that Clear bumps.
 */
using amazon.lib;
using aux;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using markup.create;

public class MarkerSnapshotPreview5 : MonoBehaviour {
    /// <summary>
    /// Records which request produced the image, so ViewIn360 can tell the viewer whether it shows
    /// an attachment.
    /// </summary>
    private enum LoadedImageType {
        Snapshot,
        Attachment
    }

    [SerializeField]
    private GameObject container;
    [SerializeField]
    private GameObject screenshotContainer;
    [SerializeField]
    private RectTransform screenshotRt;
    public Image ScreenshotImage;
    [SerializeField]
    private GameObject noImageContainer;
    [SerializeField]
    private RectTransform noImageCaptionRect;
    [SerializeField]
    private Text noImageCaption;
    [SerializeField]
    private GameObject loadingAnimation;
    [SerializeField]
    private markup.MarkupShapeDrawer5 markupsDrawer;
    [SerializeField]
    private Button viewIn360;

    [SerializeField]
    private GestureSystem2 gestureSystem;
    [SerializeField]
    private ImageGestureHandler5 imageGestures;

    /// <summary>
    /// Combines the SelfVisible and ImgLoaded flags; its changed state is passed to
    /// gestureSystem.SetActive.
    /// </summary>
    private FlagsAllTrue gestureEnableFlags;
    private enum eGestureEnableFlags {
        SelfVisible,
        ImgLoaded,

        COUNT
    }

    private FullscreenUISizeObserver fullscreenUISizeObserver;

    /// <summary>
    /// The rect to fit the next loaded image to. SetPreview uses it once and resets it to zero,
    /// after which images get the default Fit.
    /// </summary>
    private Rect lastFitRect = Rect.zero;
    private MarkerComponent lastIssue;
    private vim.Marker.Comment lastComment;
    private LoadedImageType loadedImageType;
    private markup.IMarkupsPack vimMarkups2Show;
    private IEnumerable<IGestureHandler2> guiBlockers;

    /// <summary>
    /// Set when the screen size changes while the preview is hidden, so the viewport is resized the
    /// next time Visible becomes true.
    /// </summary>
    private bool viewportDirty;

    /// <summary>
    /// Incremented by every Clear; GotTexture captures it before it starts a download.
    /// </summary>
    private int imageRequestId;

    private int marginRight;

    public event System.Action<Vector2> doubleClick;

    public bool Visible {
        get {
            return container.activeSelf;
        }
        set {
            if (viewIn360 != null) {
                viewIn360.gameObject.SetActive(value);
            }
            // Resizing before the container is activated applies any size change that arrived
            // while it was hidden.
            if (value && viewportDirty) {
                RefreshViewport(fullscreenUISizeObserver.Value);
                viewportDirty = false;
            }
            container.SetActive(value);

            gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, value);
        }
    }

    public void SetGuiBlockers(IEnumerable<IGestureHandler2> guiBlockers) {
        // Copies the blockers into a list, so later changes to the passed sequence have no effect.
        this.guiBlockers = new List<IGestureHandler2>(guiBlockers);
        RefreshGestureSystem();
    }

    private void RefreshGestureSystem() {
        // imageGestures always comes first, followed by any GUI blockers.
        var list = new List<IGestureHandler2>() { imageGestures };
        if (guiBlockers != null) {
            foreach (var item in guiBlockers) {
                list.Add(item);
            }
        }
        gestureSystem.Refresh(list);
    }

    public ImgProps GetProps() {
        var props = imageGestures.GetProps();
        var imgSize = imageGestures.GetImageSize();
        ConvertUIPropsToIGUIProps(props, imgSize);
        return props;
    }

    private void ConvertUIPropsToIGUIProps(ImgProps props, Vector2 imgSize) {
        // Shifts x and flips y against ui3ScreenHeight, correcting both by half the size lost to
        // scaling. For example, x 100, width 200 and scale 0.5 give 100 - 200*0.5*0.5 = 50. With a
        // screen height of 1000, y 100 and height 200, y becomes 1000 - 100 - 200 + 50 = 750.
        var x = props.position.x - imgSize.x * 0.5f * (1f - props.scale);
        var y = aux.UnityHelpersShared.ui3ScreenHeight - props.position.y - imgSize.y + imgSize.y * 0.5f * (1 - props.scale);
        var t = new Vector2(x, y);
        props.position = t;
    }

    // disabled & subscribe
    public void Init() {

        if (viewIn360 != null) {
            viewIn360.gameObject.SetActive(false);
            viewIn360.onClick.AddListener(ViewIn360);
        }
        else {
            Debug.LogError("viewIn360 btn is not specified");
        }

        markupsDrawer.Init(MarkupsViewDecorator.TextureType.Default);

        if (container == null)
            Debug.LogError("container == null:" + UnityHelpersShared.FullName(gameObject.transform));

        RefreshGestureSystem();

        // Init must run before Visible is set or any Refresh, Show or Clear call, since those use
        // these flags and the size observer created here. Both flags start false.
        gestureEnableFlags = new FlagsAllTrue((int)eGestureEnableFlags.COUNT);
        gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, false);
        gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, false);

        gestureEnableFlags.OnChanged += (state) => {
            gestureSystem.SetActive(state);
        };

        imageGestures.OnDoubleClick += OnDoubleClick;

        fullscreenUISizeObserver = new FullscreenUISizeObserver();
        fullscreenUISizeObserver.OnChanged += HandleScreenSizeChanged;
        // Sizes the viewport once up front; later sizes arrive through HandleScreenSizeChanged.
        RefreshViewport(fullscreenUISizeObserver.Value);
    }

    private void HandleScreenSizeChanged(Vector2 screenSize) {
        if (Visible) {
            RefreshViewport(screenSize);
            viewportDirty = false;
        }
        else {
            viewportDirty = true;
        }
    }

    private void RefreshViewport(Vector2 viewportSize) {
        markupsDrawer.ChangeViewport(viewportSize);
        (screenshotContainer.transform as RectTransform).sizeDelta = viewportSize;
    }

    private void ViewIn360() {
        if (lastIssue != null) {
            GUIMarkerChat.ShowMarkup360InEmbeddedOrExternalViewer(lastIssue, vimMarkups2Show, lastComment, loadedImageType == LoadedImageType.Attachment);
        }
    }

    private void OnDoubleClick() {
        doubleClick?.Invoke(Input.mousePosition);
    }

    public void SetMarginFromRight(int margin) {
        this.marginRight = margin;
        // Moves the no-image caption's right edge in by the margin.
        noImageCaptionRect.offsetMax = new Vector2(-marginRight, noImageCaptionRect.offsetMax.y);

        if (Visible)
            CheckForBetterHorisontalPosition(marginRight);
    }

    private void CheckForBetterHorisontalPosition(int marginFromRight) {
        // The allowed right bound is the screen width minus the margin and 6; for example, 1920
        // and 256 give 1658.
        imageGestures.CheckForBetterHorisontalPosition(0, UnityHelpersShared.ui3ScreenWidth - marginFromRight - 6);
    }

    public void Refresh(MarkerComponent issue, markup.IMarkupsPack vimMarkups, vim.Marker.Comment comment) {
        Refresh(issue, vimMarkups, comment, Rect.zero);
    }

    /// <summary>
    /// A non-zero fitRect is applied to the next loaded image instead of the default fit.
    /// </summary>
    public void Refresh(MarkerComponent issue, markup.IMarkupsPack vimMarkups, vim.Marker.Comment comment, Rect fitRect) {
        Clear();
        ToggleBackgrounds(true);
        ToggleIndicator(true);

        vimMarkups2Show = vimMarkups;
        lastFitRect = fitRect;
        lastIssue = issue;
        lastComment = comment;
        var localMarker = lastIssue;
        var localComment = lastComment;

        var callback = new System.Action<ResultInfo, string, string, int>((result, path, backgroundName, backgroundType) => {
            loadedImageType = LoadedImageType.Snapshot;

            // Drops the result if a later Refresh or ShowOnlySnapshot has since replaced the issue
            // or comment.
            if (lastIssue != localMarker || lastComment != localComment) {
                return;
            }

            ToggleIndicator(false);
            GotTexture(result, path);
        });
        MarkersHelperShared.RequestSnapshot(issue, comment, false, callback);
    }

    /// <summary>
    /// Loads a comment's attachment image without markups; ViewIn360 then reports it as an
    /// attachment.
    /// </summary>
    public void ShowOnlySnapshot(MarkerComponent issue, vim.Marker.MarkupsComment comment) {
        Clear();
        ToggleBackgrounds(true);
        ToggleIndicator(true);

        vimMarkups2Show = null;
        lastFitRect = Rect.zero;
        lastIssue = issue;
        lastComment = comment;
        var localMarker = lastIssue;
        var localComment = lastComment;

        var callback = new System.Action<ResultInfo, string>((result, path) => {
            loadedImageType = LoadedImageType.Attachment;

            if (lastIssue != localMarker || lastComment != localComment)
                return;
            ToggleIndicator(false);
            GotTexture(result, path);
        });
        vim.Marker.api.RequestAttachment(issue.data, comment, false, callback);
    }

    public void ShowNoIssueSnapshot() {
        Clear();
        ToggleBackgrounds(false);
    }

    public void Clear() {
        // Invalidates any download still in flight.
        imageRequestId++;
        gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, false);
        SetPreview(null);
        markupsDrawer.Visible = false;
        markupsDrawer.Clear();

        vimMarkups2Show = null;
        ToggleIndicator(false);
    }

    private void GotTexture(ResultInfo result, string path) {
        // no snapshot
        if (string.IsNullOrEmpty(path)) {
            ToggleBackgrounds(false);
            SetPreview(null);
            return;
        }
        ToggleIndicator(true);
        var requestId = imageRequestId;
        aux.ProjectHelperShared.RequestToDownloadImage(path, true, FilterMode.Point, (texture) => {
            // A download that finishes after the preview was cleared or changed is dropped.
            if (requestId != imageRequestId)
                return;
            OnRequestComplete(texture);
        });
    }

    private void ToggleBackgrounds(bool showImage) {
        noImageContainer.SetActive(!showImage);
        screenshotContainer.SetActive(showImage);
    }

    private void OnRequestComplete(Texture texture) {
        ToggleIndicator(false);
        SetPreview(texture);
        gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, texture != null);

        // A failed download gives no texture, so the no-image container is shown again and
        // ImgLoaded stays false.
        if (texture == null) {
            noImageContainer.SetActive(true);
        }
    }

    private void ToggleIndicator(bool visible) {
        if (loadingAnimation != null) {
            loadingAnimation.SetActive(visible);
        }
    }

    private void SetPreview(Texture texture) {
        TextureCache.RefreshOverrideSprite(ScreenshotImage, texture);

        if (texture != null) {
            screenshotRt.sizeDelta = new Vector2(texture.width, texture.height);

            // A zero width or height means no fit rect was given.
            if (lastFitRect.width != 0 && lastFitRect.height != 0) {
                imageGestures.FitTo(lastFitRect);
                lastFitRect = Rect.zero;
            }
            else {
                imageGestures.Fit();
            }

            var isSuccessfullyParsed = false;
            if (vimMarkups2Show != null) {
                // Markups are unpacked against the texture's pixel size; when none result, the
                // drawer is cleared and hidden.
                var markupsUnpacked = vimMarkups2Show.Unpack(new Vector2(texture.width, texture.height));
                if (markupsUnpacked.Any()) {
                    markupsDrawer.Visible = true;
                    markupsDrawer.Refresh(() => {
                        AddMarkups(markupsUnpacked);
                    }, null, imageGestures.GetRect(), null);

                    CheckForBetterHorisontalPosition(marginRight);
                    isSuccessfullyParsed = true;
                }
            }
            if (!isSuccessfullyParsed) {
                markupsDrawer.Clear();
                markupsDrawer.Visible = false;
            }
        }
    }

    void Update() {
        SetImageRect();
    }

    private void SetImageRect() {
        // Each frame, while both the preview and the markups are visible, the drawer follows the
        // image rect as gestures move or zoom it.
        if (!Visible || !markupsDrawer.Visible)
            return;

        var rect = imageGestures.GetRect();

        markupsDrawer.SetImageRect(rect);
    }

    private void OnDestroy() {
        // Pairs with the TextureCache.RefreshOverrideSprite calls in SetPreview.
        TextureCache.UnuseOverrideSpriteTexture(ScreenshotImage);
    }

    public void ZoomIn() {
        // Zoom and fit requests are ignored while the gesture system is inactive.
        if (gestureSystem.IsActive) {
            imageGestures.ZoomIn();
        }
    }

    public void ZoomOut() {
        if (gestureSystem.IsActive) {
            imageGestures.ZoomOut();
        }
    }

    public void Fit(Rect rect) {
        if (gestureSystem.IsActive) {
            imageGestures.FitTo(rect);
            // Syncs the markups at once rather than waiting for Update.
            SetImageRect();
        }
    }

    //--------------Markups--------------
    private void AddMarkups(List<markup.IRawData> data) {
        // A null list adds nothing.
        if (data != null) {
            foreach (var item in data) {
                var drawbleMarkup = item.GetDrawbleMarkup();
                markupsDrawer.AddMarkup(drawbleMarkup);
            }
        }
    }
}
