/*
 * Modal dialog that takes a photo with a device camera and hands it back as a Texture2D. Open
 * stores the callback, shows the take view and starts a WebCamTexture for the chosen camera.
 * Taking a snapshot pauses the live feed and switches to the apply view, Retake resumes it, and
 * Apply copies the paused frame into a new texture, closes the dialog and calls back with true.
 * Closing by the user, or opening with no cameras, calls back with false and null. While visible,
 * the dialog as a toggle input consumer swallows all input.
 */
using UnityEngine;
using iGUI;
using System;

public class WebCameraPhotoTaker : MonoBehaviour, input2.IToggleConsumer
{
    [SerializeField]
    public iGUIElement container;
    [SerializeField]
    private iGUIImage img;
    [SerializeField]
    private iGUIElement imageContainer;
    [SerializeField]
    private iGUIElement takeContainer;
    [SerializeField]
    private iGUIElement applyContainer;
    [SerializeField]
    private ui.common.Element closeBtn;
    [SerializeField]
    private ui.common.Element closeBtn2;
    [SerializeField]
    private ui.common.Element takeBtn;
    [SerializeField]
    private iGUIElement nextPrevCameraContainer;
    [SerializeField]
    private ui.common.Element cameraName;
    [SerializeField]
    private ui.common.Element nextCameraBtn;
    [SerializeField]
    private ui.common.Element prevCameraBtn;
    [SerializeField]
    private ui.common.Element retakeBtn;    
    [SerializeField]
    private ui.common.Element applyBtn;
    [SerializeField]
    private ui.common.Element blocker;
    [SerializeField] 
    private iGUIElement gestureBlocker;
    public iGUIElement GestureBlockerElement
    {
        get
        {
            return gestureBlocker;
        }
    }
    /// <summary>
    /// Static, so it switches the diagnostic logging for every instance at once.
    /// </summary>
    public static bool logsEnabled = false;

    /// <summary>
    /// Setting it enables or disables the container and updates VisibleProp, which Start registers
    /// with iGUIHelper with an initial value of false.
    /// </summary>
    public bool IsVisible
    {
        get
        {
            return VisibleProp.Value;
        }
        private set
        {
            container.setEnabled(value);
            VisibleProp.Value = value;
        }
    }
    

    private void Start()
    {
        blocker.clickCallback += () => { };
        closeBtn.clickCallback += () => OnUserClosed();
        closeBtn2.clickCallback += () => OnUserClosed();
        takeBtn.clickCallback += () => TakeSnapshot();
        nextCameraBtn.clickCallback += () => NextCamera();
        prevCameraBtn.clickCallback += () => PrevCamera();
        retakeBtn.clickCallback += () => Retake();
        applyBtn.clickCallback += () => Apply();
        iGUIHelper.RegisterIGUIMsg(VisibleProp, false, this);
    }
    bool input2.IToggleConsumer.IsActive
    {
        get
        {
            return IsVisible;
        }
    }
    /// <summary>
    /// Marks all incoming input data as consumed while the dialog is active.
    /// </summary>
    void input2.IConsumer.Consume(input2.IReusableData inputData)
    {
        inputData.ConsumeAllData();
    }
    void input2.IConsumer.Fill(input2.Input2Log log)
    {
    }

    /// <summary>
    /// Success is simply whether a texture was produced; a null texture reports false.
    /// </summary>
    private void CallResult(Texture2D tex)
    {
        Debug.LogWarning("result: " + (tex != null).ToString());
        onFinish?.Invoke(tex != null, tex);
    }

    public void Open(Action<bool, Texture2D> onFinish)
    {
        this.onFinish = onFinish;
        ToggleTakeContainer();
        IsVisible = true;
        var devices = WebCamTexture.devices;
        if (logsEnabled)
        {
            Debug.LogWarning("Open, devices: " + devices.Length.ToString());
        }

        // With no cameras the dialog closes at once and the caller gets false and null.
        if (devices.Length == 0)
        {
            Close();
            CallResult(null);
            return;
        }
        // The next and previous buttons appear only when there is more than one camera.
        nextPrevCameraContainer.setEnabled(devices.Length > 1);
        // An unset or out-of-range index (initially -1, or when fewer devices are present) picks
        // the first camera that is not front-facing, falling back to 0; a valid index from an
        // earlier opening is kept, so the last used camera is reopened.
        if (currentCamera < 0 || currentCamera >= devices.Length)
        {
            var found = false;
            for (var i=0; i < devices.Length; i++)
            {
                if (devices[i].isFrontFacing == false)
                {
                    found = true;
                    currentCamera = i;
                    break;
                }
            }
            if (found == false)
            {
                currentCamera = 0;
            }
        }
        StartCamera(devices[currentCamera]);
    }
    private int currentCamera = -1;
    /// <summary>
    /// Stops and destroys any running feed first, then plays a new WebCamTexture by device name;
    /// the image is fitted now and again once the first frame arrives.
    /// </summary>
    private void StartCamera(WebCamDevice device)
    {
        Clear();
        var name = device.name;
        if (logsEnabled)
        {
            Debug.LogWarning("StartCamera: " + name);
        }
        cameraName.Title = name;
        Debug.LogWarning(name);
        wct = new WebCamTexture(name);
        wct.Play();
        SetTexureAndFit(wct);
        pendingFit = true;
    }
    /// <summary>
    /// The real texture size is known only once the first frame has arrived, so the image is
    /// fitted again then.
    /// </summary>
    private void Update()
    {
        // Runs once per started camera, since the flag is cleared on the first updated frame.
        if (pendingFit && wct != null && wct.didUpdateThisFrame)
        {
            pendingFit = false;
            SetTexureAndFit(wct);
        }
    }
    /// <summary>
    /// The caller is told of the cancellation before the feed is stopped and the dialog hidden.
    /// </summary>
    private void OnUserClosed()
    {
        if (logsEnabled)
        {
            Debug.LogWarning("OnUserClosed");
        }
        CallResult(null);
        Close();
    }
    private void Close()
    {
        if (logsEnabled)
        {
            Debug.LogWarning("Close");
        }
        Clear();
        IsVisible = false;
    }

    /// <summary>
    /// Does nothing unless a feed is running, so camera switching only works while the dialog is
    /// open.
    /// </summary>
    private void NextCamera()
    {
        if (wct == null)
        {
            return;
        }
        var devices = WebCamTexture.devices;
        if (devices.Length == 0)
        {
            return;
        }        
        // Wraps around: with 3 devices, index 2 goes to 0.
        currentCamera++;
        if (currentCamera >= devices.Length)
        {
            currentCamera = 0;
        }
        StartCamera(devices[currentCamera]);
    }
    private void PrevCamera()
    {
        if (wct == null)
        {
            return;
        }
        var devices = WebCamTexture.devices;
        if (devices.Length == 0)
        {
            return;
        }
        // Wraps around: with 3 devices, index 0 goes to 2.
        currentCamera--;
        if (currentCamera < 0)
        {
            currentCamera = devices.Length - 1;
        }
        StartCamera(devices[currentCamera]);
    }
    private EventedProperty<bool> VisibleProp 
        = new EventedProperty<bool>();

    /// <summary>
    /// Stops the feed, destroys the WebCamTexture and drops the reference, then clears the image;
    /// with no feed only the image is cleared.
    /// </summary>
    private void Clear()
    {
        if (logsEnabled)
        {
            Debug.LogWarning("Clear");
        }
        if (wct != null)
        {
            if (logsEnabled)
            {
                Debug.LogWarning("Stop");
            }
            wct.Stop();
            if (logsEnabled)
            {
                Debug.LogWarning("Destroy");
            }
            Destroy(wct);
            wct = null;
        }

        img.image = null;
    }

    private void ToggleTakeContainer()
    {
        ToggleView(true);
    }
    private void ToggleApplyContainer()
    {
        ToggleView(false);
    }
    /// <summary>
    /// Exactly one of the take and apply views is enabled at a time.
    /// </summary>
    private void ToggleView(bool take)
    {
        takeContainer.setEnabled(take);
        applyContainer.setEnabled(!take);
    }

    WebCamTexture wct = null;
    private bool pendingFit = false;

    private Action<bool, Texture2D> onFinish;

    private void TakeSnapshot()
    {
        if (logsEnabled)
        {
            Debug.LogWarning("TakeSnapshot");
        }
        if (wct == null)
        {
            return;
        }
        if (logsEnabled)
        {
            Debug.LogWarning("wct.Pause ();");
        }
        // Pausing freezes the current frame, which Apply later reads; Retake resumes the same
        // texture.
        wct.Pause();
        if (logsEnabled)
        {
            Debug.LogWarning("ToggleApplyContainer");
        }
        ToggleApplyContainer();
    }

    private void Retake()
    {
        if (logsEnabled)
        {
            Debug.LogWarning("Retake");
        }
        if (wct == null)
        {
            return;
        }
        ToggleTakeContainer();
        if (logsEnabled)
        {
            Debug.LogWarning("Play");
        }
        wct.Play();
    }

    private void Apply()
    {
        if (logsEnabled)
        {
            Debug.LogWarning("Apply");
        }
        if (wct == null)
        {
            return;
        }
        if (logsEnabled)
        {
            Debug.LogWarning("webCam texture: " + wct.width.ToString() + "x" + wct.height.ToString());
        }
        // Copies the paused frame's pixels into a new RGB24 texture of the feed's size; this must
        // come before Close, which destroys the WebCamTexture and nulls wct.
        var texture = aux.TextureHelper.CreateFromPixels(wct.GetPixels(), "camera photo", wct.width, wct.height, TextureFormat.RGB24, false, true, false, FilterMode.Bilinear);
        Close();
        if (logsEnabled)
        {
            Debug.LogWarning("CallResult");
        }
        CallResult(texture);
    }

    /// <summary>
    /// Shows the texture at native size if it fits the image container, otherwise scales it down,
    /// keeping the aspect ratio, to the side of the container that limits it. Example: a 1280x720
    /// feed in an 800x600 container has factor 1.78, the container ratio 1.33 is smaller, so width
    /// is bound and the image becomes 800x450.
    /// </summary>
    private void SetTexureAndFit(Texture texture)
    {        
        img.image = texture;
        var containerSize = imageContainer.rect.size;
        var textureSize = new Vector2(texture.width, texture.height);
        if (containerSize.x < textureSize.x 
            || containerSize.y < textureSize.y)
        {            
            var size = Vector2.zero;
            var factor = textureSize.x / textureSize.y;
            // A container proportionally wider than the texture is bound by height, so the width
            // follows as height times factor.
            if (containerSize.x / containerSize.y > factor)
            {
                size.y = containerSize.y;
                size.x = containerSize.y * factor;
            }
            else
            {
                size.x = containerSize.x;
                size.y = containerSize.x / factor;
            }
            img.setWidth(size.x);
            img.setHeight(size.y);
            if (logsEnabled)
            {
                Debug.LogWarning("setSize 1 " + size.ToString());
            }
        }
        else
        {
            img.setWidth(textureSize.x);
            img.setHeight(textureSize.y);
            if (logsEnabled)
            {
                Debug.LogWarning("setSize 2 " + textureSize.ToString());
            }
        }
    }
}
