/*
 * Makes an image swallow clicks whenever any GUI message is visible, by switching its
 * raycastTarget from a visibility observer's value.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

public class ClicksBlockerPanel5 : MonoBehaviour
{
    public static ClicksBlockerPanel5 Instance => Singleton<ClicksBlockerPanel5>.Instance;
    [SerializeField] Image img;
    [SerializeField] GUIGesturesHandler5 gestureHandler;

    bool BlockRaycasts
    {
        get { return img.raycastTarget; }
        set { img.raycastTarget = value; }
    }

    public IGestureHandler GetBloker()
    {
        return gestureHandler;
    }

    /// <summary>
    /// Registers the image as a blocker, then applies the observer's current value once, so the
    /// starting state is right before the first change event arrives.
    /// </summary>
    void Awake()
    {
        gestureHandler.AddGraphicBlocker(img);
        var vObserver = LSingleton<IGUIMsg_VisibilityObserver>.Instance;
        vObserver.OnChanged += IGUIMsg_VisibilityObserver_OnChangedS;
        IGUIMsg_VisibilityObserver_OnChangedS(vObserver.Value);
    }

    void IGUIMsg_VisibilityObserver_OnChangedS(bool anyMsgVisible)
    {
        BlockRaycasts = anyMsgVisible;
    }
}
