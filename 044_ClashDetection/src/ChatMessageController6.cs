/*
 * Runs the chat message input panel: it takes text, attachments, pasted clipboard images and
 * camera photos and raises events for its owner to send, edit or link documents. Nearly all text,
 * attachment and validity state lives in the content component, and this class adds to or reads
 * from it. Init must run before the panel is used: it wires the content, send, attachment-menu and
 * photo buttons and creates the height observer that Update ticks each frame. Files picked from
 * disk become image or file attachments. Photos are added first and then handed out through
 * OnTextureEditPressed with a callback that either removes the photo or sends the message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using aux;
using UnityEngine;
using UnityEngine.UI;
using AppProfiler;
using amazon.lib;
using issue;
using services;
using vim;
using static vim.Marker;
using Object = UnityEngine.Object;
using issue.chat;

public class ChatMessageController6 : MonoBehaviour
{
    /// <summary>
    /// Holds the typed text, the list of attachment elements and the IsInputDataValid flag that
    /// sending and HasAnyData depend on.
    /// </summary>
    [SerializeField]
    private MarkerMessageContent6 content;

    [SerializeField]
    private Button sendButton;

    [SerializeField] 
    private AppProfiler.Dropdown attachmentsContextMenu;

    [SerializeField] 
    private ui6.ToggleButton6 attachmentsButton;

    [SerializeField] 
    private Button takePhotoButton;

    [SerializeField]
    private LayoutElement layoutElement;

    [SerializeField]
    private VerticalLayoutGroup verticalLayoutGroup;

    [SerializeField]
    private RectTransform inputFieldContainer;

    [SerializeField]
    private Sprite filesSprite;

    [SerializeField]
    private Sprite imagesSprite;

    [SerializeField]
    private Sprite photoSprite;

    [SerializeField]
    private Sprite photo360Sprite;

    [SerializeField]
    private Sprite docsSprite;

    /// <summary>
    /// Created in Init and null until then, which is why Update ticks it through a null check.
    /// </summary>
    private HeightChangeObserver panelHeightObs;

    public bool HasAnyData => content.IsInputDataValid.Value;

    /// <summary>
    /// Describes one image handed to the editor: the texture, the attachment's position in
    /// content.attaches and an optional callback receiving whether the edit was canceled.
    /// </summary>
    public struct EditTextureData
    {
        public Texture2D Texture;
        public int AttachIndex;
        public Action<bool> Callback;
        /// <summary>
        /// True for a photo just taken, whose attachment is removed on cancel; false when an
        /// existing attachment is re-edited.
        /// </summary>
        public bool WillDeleteOnCancel;

        public EditTextureData(Texture2D texture, int index, bool willDeleteOnCancel)
        {
            Texture = texture;
            AttachIndex = index;
            Callback = null;
            WillDeleteOnCancel = willDeleteOnCancel;
        }
        public EditTextureData(Texture2D texture, int index, bool willDeleteOnCancel, Action<bool> callback)
            : this(texture, index, willDeleteOnCancel)
        {
            Callback = callback;
        }
    }

    public event Action<Texture2D> OnTexturePasted;
    public event Action<EditTextureData> OnTextureEditPressed;
    public event Action OnSend;
    public event Action OnNeedAttachCDELinks;

    /// <summary>
    /// Subscribers are attached directly to content.OnHeightChanged, so this controller never
    /// raises the event itself.
    /// </summary>
    public event Action<float> OnContentHeightChanged
    {
        add => content.OnHeightChanged += value;
        remove => content.OnHeightChanged -= value;
    }

    private void Update()
    {
        // Only left Control plus V counts, and only while the text field has focus; the clipboard
        // image arrives asynchronously in OnGetClipboardImage.
        if (content.isTextFocused() && Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.V) && gameObject.activeInHierarchy)
            PlatformHelper.RequestClipboardGetImage(OnGetClipboardImage);
        panelHeightObs?.Tick();
    }

    /// <summary>
    /// Each call adds listeners again, so it is meant to run once per instance.
    /// </summary>
    public void Init()
    {
        content.Init();
        content.OnEnterPressed += OnSendClick;
        content.OnEditButtonPressed += EditButtonPressed;
        content.OnTexturePasted += PastePicture;

        // The send button's interactable state is tied to the content's validity flag, matching
        // the check OnSendClick repeats.
        TypeHelperShared.SetHandlerAndCall(content.IsInputDataValid, value => sendButton.interactable = value);
        sendButton.onClick.AddListener(OnSendClick);

        TypeHelperShared.SetHandlerAndCall(attachmentsContextMenu.IsVisible, (value) => attachmentsButton.SetState(value));
        attachmentsButton.OnClick.AddListener(BuildAttachmentsMenuAndOpenIt);

        TypeHelperShared.SetHandlerAndCall(RuntimeProperties.Instance.HasCamera, 
            (value) => takePhotoButton.gameObject.SetActive(value));
        takePhotoButton.onClick.AddListener(() => 
            TakePhoto(false));

        // The observer watches the input container's height; RefreshLayoutHeight runs on each
        // change it reports and whenever LayoutCorrector's corrected state flips.
        panelHeightObs = new HeightChangeObserver(inputFieldContainer);
        panelHeightObs.OnChanged += RefreshLayoutHeight;

        LayoutCorrector.Instance.OnIsLayoutCorrectedWasChanged += _ => RefreshLayoutHeight();
    }

    public void SetIsVisible(bool value)
    {
        // Camera availability is re-checked only when the panel is shown, which updates the
        // take-photo button through the HasCamera handler set in Init.
        if (value) RuntimeProperties.Instance.RefreshHasCameraProp();
    }

    public bool isTextFocused()
    {
        return content.isTextFocused();
    }

    /// <summary>
    /// Wraps the PhotoTaker result so AddScreenShot also receives autoSend, the panorama mark and
    /// the caller's callback; useCamera is passed straight through.
    /// </summary>
    public void TakePhoto(bool autoSend, bool markAsPanorama = false, bool useCamera = true, Action<bool> callback = null)
    {
        void callback1(bool r, Texture2D tex) => AddScreenShot(r, tex, autoSend, markAsPanorama, callback);
        Singleton<PhotoTaker>.Instance.TakePhoto(callback1, useCamera);
    }

    public void AddAttach(Attach attach)
    {
        content.AddAttach(attach);
    }

    public ChatData GetCurrentData()
    {
        // Attachments come back in the order of content.attaches, unwrapped from their view
        // elements.
        List<Attach> attaches = content.attaches.ConvertAll(cv => cv.attachEnvelope);

        return new ChatData(attaches, content.GetText());
    }

    public void Clear(bool disposeData)
    {
        content.Clear(disposeData);
    }

    public string GetText()
    {
        return content.GetText();
    }

    public void SetText(string text)
    {
        content.SetText(text);
    }

    public void SetFocusOnText()
    {
        // Focus is set after the end of the current frame rather than immediately.
        StartCoroutine(SetFocusOnTextRoutine());
    }

    public void UnfocusText()
    {
        StartCoroutine(UnfocusTextRoutine());
    }

    private void BuildAttachmentsMenuAndOpenIt()
    {
        // Files always comes first and Documents always last; Images is added when IsAndroid is
        // set, Photo when a camera exists and Photo360 on every platform except Android. On
        // Android with a camera the menu is Files, Images, Photo, Documents.
        var options = new List<DropdownOptions>
        {
            new DropdownOptions(UserText.Files, filesSprite, null, GetAttachment)
        };
        if (RuntimePropertiesShared.IsAndroid.Value)
            options.Add(new DropdownOptions(UserText.Chat_AttachImages, imagesSprite, null, GetImages));
        if (PhotoTaker.HasCamera())
            options.Add(new DropdownOptions(UserText.Photo, photoSprite, null, ()=>TakePhoto(false)));
        if (Application.platform != RuntimePlatform.Android)
            options.Add(new DropdownOptions(UserText.Photo360, photo360Sprite, null, GetPanoramaAttachment));
        options.Add(new DropdownOptions(UserText.Documents, docsSprite, null, GetCDEDocsAttachments));

        attachmentsContextMenu.SetOptions(options);
        attachmentsContextMenu.OpenBySquareButton(attachmentsButton.transform as RectTransform);
    }

    private void GetAttachment()
    {
        AttachPictureWindow.Instance.BeginInvoke(AddAttachment, AttachPictureWindow.FilterMode.ISSUE_COMMENT_ATTACH);
    }

    private void GetImages()
    {
    }

    static StringBuilder extensionsBuilder = new StringBuilder();

    private static string extensions2string(ICollection<string> extensions)
    {
        extensionsBuilder.Clear();
        int index = 1;
        foreach (var ex in extensions)
        {
            var ext = ex.Substring(1);
            extensionsBuilder.Append(ext);
            if (index < extensions.Count)
                extensionsBuilder.Append(";");
            ++index;
        }

        return extensionsBuilder.ToString();
    }

    private void GetCDEDocsAttachments()
    {
        OnNeedAttachCDELinks?.Invoke();
    }

    private void AddAttachments(bool result, string[] paths)
    {
        if (!result || paths == null)
            return;

        foreach (string p in paths)
            AddAttachment(true, p);
    }

    /// <summary>
    /// Used as the file-picker callback; a false result or an empty path means nothing was chosen.
    /// </summary>
    private void AddAttachment(bool result, string path)
    {
        if (!result || string.IsNullOrEmpty(path))
            return;

        try
        {
            // Short-circuiting tries the picture path first. If the extension is a supported image
            // but AddPicture returns false, the path is still tried as a file when its extension
            // is also in the file list. Only when both fail is it logged as unsupported.
            bool attachSuccessful = IsPicture(path) && AddPicture(path) || IsFile(path) && AddFile(path);
            if (!attachSuccessful)
                Debug.LogError("not supported attachment: " + path);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    private void GetPanoramaAttachment()
    {
        // On iPhone and Android, a panorama is a photo marked as 360 with useCamera false, so the
        // picker window is never opened there.
        if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android)
        {
            TakePhoto(false, true, false);
            return;
        }

        AttachPictureWindow.Instance.BeginInvoke(AddPanoramaAttachment, AttachPictureWindow.FilterMode.PICTURE);
    }

    private void AddPanoramaAttachment(bool result, string path)
    {
        if (!result || string.IsNullOrEmpty(path))
            return;

        try
        {
            // Unlike AddAttachment, there is no fallback to a plain file: a panorama must load as
            // a picture.
            bool attachSuccessful = IsPicture(path) && AddPicture(path, true);
            if (!attachSuccessful)
                Debug.LogError("could not add attachment: " + path);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    private bool IsPicture(string path)
    {
        string ext = Path.GetExtension(path).ToLower();
        return SerializedDataHolder.SupportedImageFiles.Exists(extData => extData.ext == ext);
    }

    private bool IsFile(string path)
    {
        string ext = Path.GetExtension(path).ToLower();
        return SerializedDataHolder.SupportedFiles.Exists(extData => extData.ext == ext);
    }

    /// <summary>
    /// Empty or missing clipboard data is ignored; otherwise the bytes are decoded into a texture
    /// and go through the same checks as a picture pasted into the text field.
    /// </summary>
    private void OnGetClipboardImage(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
            return;

        Debug.Log("image pasted from clipboard, bytes:" + bytes.Length);
        var texture = TextureHelper.CreateFromBytes(bytes, "OnGetClipboardImage");
        PastePicture(texture);
    }

    private void PastePicture(Texture2D texture)
    {
        // A texture with zero width or height is destroyed here, so listeners of OnTexturePasted
        // only receive non-empty textures and take over their lifetime.
        if (texture.height == 0 || texture.width == 0)
        {
            TextureHelper.DestroyTexture(texture);
            return;
        }

        OnTexturePasted?.Invoke(texture);
    }

    /// <summary>
    /// Loads, size-limits and encodes an image into a snapshot and preview and appends it as an IMG
    /// attachment. It returns false on an empty texture or an oversized snapshot, which also lets
    /// AddAttachment fall back to treating the file as a plain file.
    /// </summary>
    private bool AddPicture(string path, bool is360 = false)
    {
        Texture2D tex = TextureOperations.LoadTexture(path, false);
        if (tex.height == 0 || tex.width == 0)
        {
            TextureHelper.DestroyTexture(tex);
            return false;
        }

        // When the fitted texture is a new object, the loaded original is no longer needed and is
        // destroyed; when it is the same object, it must be kept.
        Texture2D texLimit =
            TextureOperations.FitTextureIfLarger(tex, 4096, 4096);
        if (texLimit != tex)
            TextureHelper.DestroyTexture(tex);

        if (texLimit.height == 0 || texLimit.width == 0)
        {
            TextureHelper.DestroyTexture(texLimit);
            return false;
        }

        var snapshotAndPreview = new SnapshotAndPreview(texLimit, false);
        // The limit applies to the encoded snapshot bytes, not to the texture's pixel count.
        if (snapshotAndPreview.Snapshot.Length > Web.MAX_UPLOAD_SIZE)
        {
            TextureOperations.ShowAttachmentTooLargeMsg();
            return false;
        }

        var snapshot = new MemoryStream(snapshotAndPreview.Snapshot);
        var preview = new MemoryStream(snapshotAndPreview.Preview);
        string sMime = BaseAttachmentComment.Mime[1];
        var attachComment = new AttachmentComment(AccountController.UserEmail, sMime, snapshot.Length,
            Path.GetFileName(path), snapshot, preview, is360);
        content.AddAttach(new Attach(attachComment, eAttachType.IMG));

        return true;
    }

    /// <summary>
    /// Reads the whole file into memory and rejects it if it is over the upload limit before
    /// wrapping it as a FILE attachment with no preview.
    /// </summary>
    private bool AddFile(string path)
    {
        string mime = ralveto.Utils.MimeTypeFromExtension(Path.GetExtension(path).ToLower());
        byte[] array = File.ReadAllBytes(path);
        if (array.Length > Web.MAX_UPLOAD_SIZE)
        {
            TextureOperations.ShowAttachmentTooLargeMsg();
            return false;
        }

        var file = new MemoryStream(array);
        var attachComment = new AttachmentComment(AccountController.UserEmail, mime, file.Length,
            Path.GetFileName(path), file, null, false);
        content.AddAttach(new Attach(attachComment, eAttachType.FILE));
        return true;
    }

    /// <summary>
    /// Failed or empty captures are discarded, destroying any texture. Otherwise the photo is
    /// encoded, added as a PHOTO attachment, and the original texture is passed to the editor
    /// through OnTextureEditPressed.
    /// </summary>
    private void AddScreenShot(bool result, Texture2D texture, bool autoSend, bool is360, Action<bool> callback)
    {
        if (!result || texture == null || texture.height == 0 || texture.width == 0)
        {
            if (texture != null)
                TextureHelper.DestroyTexture(texture);

            return;
        }

        try
        {
            var snapshotAndPreview = new SnapshotAndPreview(texture, false);
            if (snapshotAndPreview.Snapshot.Length > Web.MAX_UPLOAD_SIZE)
            {
                TextureOperations.ShowAttachmentTooLargeMsg();
                return;
            }

            var snapshot = new MemoryStream(snapshotAndPreview.Snapshot);
            var preview = new MemoryStream(snapshotAndPreview.Preview);
            string sMime = BaseAttachmentComment.Mime[1];
            string userEmail = AccountController.UserEmail;
            // Colons become dots, so the name reads "photo dd.MM.yyyy HH.mm.ss.jpg" and contains
            // no colon characters.
            string datePart = string.Format("{0:dd.MM.yyyy} {0:HH:mm:ss}", DateTime.Now).Replace(':', '.');
            string pictureExtension = string.Format("photo {0}.jpg", datePart);
            var attachComment = new AttachmentComment(userEmail, sMime, snapshot.Length, pictureExtension, snapshot,
                preview, is360);

            var attach = new Attach(attachComment, eAttachType.PHOTO);
            content.AddAttach(attach);
            // The index is looked up right after AddAttach so the editor and the cancel callback
            // can find this exact attachment again.
            int editedIndex = content.attaches.FindIndex(a => a.attachEnvelope == attach);
            var data = new EditTextureData(texture, editedIndex, true, canceled =>
            {
                // The caller's callback runs first with the canceled flag. Then a cancel removes
                // and disposes the new attachment, while a confirm sends the message only when
                // autoSend was requested.
                callback?.Invoke(canceled);
                if (canceled)
                {
                    content.RemoveAttachElement(content.attaches[editedIndex], dispose: true);
                    return;
                }
                
                if (autoSend)
                    OnSendClick();
            });
            OnTextureEditPressed?.Invoke(data);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    /// <summary>
    /// Only image and photo attachments can be edited; edit presses for other types do nothing.
    /// </summary>
    private void EditButtonPressed(Attach attachEnvelope)
    {
        if (attachEnvelope.type == eAttachType.IMG || attachEnvelope.type == eAttachType.PHOTO)
        {
            ShowWarningWindow(attachEnvelope);
        }
    }

    /// <summary>
    /// Editing proceeds only when the awaited strategy result is true; otherwise the press is
    /// dropped.
    /// </summary>
    private async void ShowWarningWindow(Attach attachEnvelope)
    {
        var warningIsShown = await MessageAboutChatAttachImageEditionStrategy.ShowWarningIfRequired();
        if (!warningIsShown) return;

        EditImage(attachEnvelope);
    }

    private void EditImage(Attach attachEnvelope)
    {
        // An attachment no longer in the list gives index -1 and is logged instead of being
        // edited.
        int index = content.attaches.FindIndex(a => a.attachEnvelope == attachEnvelope);
        if (index == -1)
        {
            Debug.LogError("Can't get index");
            return;
        }

        Texture2D texture = MarkersHelperShared.GetTextureFromAttach(attachEnvelope.attach);
        if (texture == null)
            return;

        // WillDeleteOnCancel is false, so canceling the edit of an existing attachment keeps it.
        OnTextureEditPressed?.Invoke(new EditTextureData(texture, index, false));
    }

    void OnSendClick()
    {
        // Both the Enter key and the send button come through here, so neither can send while the
        // content is invalid.
        if (!content.IsInputDataValid.Value)
            return;

        OnSend?.Invoke();
    }

    private IEnumerator SetFocusOnTextRoutine()
    {
        yield return new WaitForEndOfFrame();

        content.SetFocusOnText();
    }

    private IEnumerator UnfocusTextRoutine()
    {
        // Each zero-second wait yields until the next frame: unfocusing happens one frame later,
        // and clearing the text one frame after that.
        yield return new WaitForSeconds(0f);

        content.UnfocusText();
        yield return new WaitForSeconds(0f);
        content.SetText(string.Empty);
    }

    /// <summary>
    /// A preferred height of -1 leaves the LayoutElement free to size naturally. A fixed height is
    /// applied only when the layout is corrected and the input has grown to the available space,
    /// and then the content scrolls to the bottom.
    /// </summary>
    private void RefreshLayoutHeight()
    {
        var isLayoutCorrected = LayoutCorrector.Instance.IsLayoutCorrected;
        float setHeight = -1f;
        if (isLayoutCorrected)
        {
            // For example, a screen height of 800 and a keyboard height of 300 give 800 - 33 - 300
            // = 467, so an input container measuring 467 or more is capped at 467.
            float parentHeight = UnityHelpersShared.ui3ScreenHeight -
                                 33 -
                                 KeyboardHeight.Instance.iOSKeyboardHeight;
            if (GetInputFieldContainerHeight() >= parentHeight)
                setHeight = parentHeight;
        }

        // The height is written, and the content scrolled, only when the value changes, so
        // repeated observer ticks with the same result do nothing.
        if (layoutElement.preferredHeight != setHeight)
        {
            layoutElement.preferredHeight = setHeight;
            if (setHeight > 0)
                content.ScrollToBot();
        }
    }

    private float GetInputFieldContainerHeight()
    {
        // The padding, the container's rect height and the fixed 36 units are summed and compared
        // with parentHeight above.
        return verticalLayoutGroup.padding.vertical + inputFieldContainer.rect.height +
               36f;
    }
}
