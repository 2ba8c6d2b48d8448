/*
 * In VR mode, turns a UI canvas into a world-space panel that follows the VR GUI render plane, and
 * swaps 2D graphic raycasters for VR_Raycaster components. Start does the one-time setup, or
 * disables the component outside VR. LateUpdate then places and scales the canvas each frame and
 * hides it through CanvasGroup alpha while the GUI is not visible. TransformScreenPos3d maps
 * screen positions onto the canvas's world rectangle.
 */
using iGUI;
using UnityEngine;
using UnityEngine.UI;

public class VR_UI5Transform : MonoBehaviour
{
    public static VR_UI5Transform Instance => aux.Singleton<VR_UI5Transform>.Instance;
    [SerializeField]
    private Canvas rootCanvas;

    private CanvasGroup canvasGroup;
    private Transform canvasTransform;
    private RectTransform canvasRect;
    private VRGUI vrgui;

    private void Start()
    {
        if (VRManagerShared.Active)
        {
            Canvas.GetDefaultCanvasMaterial().shader = Shader.Find("UI/EvvirelVR");
            StencilMaterial.ClearAll();
            rootCanvas.renderMode = RenderMode.WorldSpace;
            VRManagerShared.FixSortingLayerInChildCanvases(rootCanvas.gameObject);
            vrgui = aux.Singleton<VRGUI>.Instance;
            canvasTransform = rootCanvas.transform;
            canvasRect = canvasTransform as RectTransform;
            ChangeChildRaycastersToVR(gameObject);
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }
        else
        {
            // Disabling stops LateUpdate, which reads fields assigned only on the VR path.
            enabled = false;
        }
    }

    public void ChangeChildRaycastersToVR(GameObject gameObject)
    {
        if (VRManagerShared.Active)
        {
            GraphicRaycaster[] raycaster2Ds = gameObject.GetComponentsInChildren<GraphicRaycaster>();
            if (raycaster2Ds.Length != 0)
            {
                foreach (GraphicRaycaster raycaster2D in raycaster2Ds)
                {
                    ChangeRaycasterToVR(raycaster2D);
                }
            }
            else
            {
                // Missing raycasters are reported only for objects without an iGUIElement
                // component.
                if(gameObject.GetComponent<iGUIElement>() == null)
                {
                    Debug.LogError(gameObject.name + " doesn't contain GraphicRaycaster");
                }
            }
        }
        else
        {
            Debug.LogError("calling ChangeChildRaycastersToVR on " + gameObject.name + " while it's not VR");
        }
    }

    public void ChangeCanvasRaycasterToVR(Canvas canvas)
    {
        if (VRManagerShared.Active)
        {
            GraphicRaycaster raycaster2D = canvas.GetComponent<GraphicRaycaster>();
            if(raycaster2D != null)
            {
                ChangeRaycasterToVR(raycaster2D);
            }
        }
    }

    private void ChangeRaycasterToVR(GraphicRaycaster raycaster2D)
    {
        if (VRManagerShared.Active)
        {
            // Skipping objects that already carry a VR_Raycaster keeps repeated calls from adding
            // duplicates.
            if (raycaster2D.gameObject.GetComponent<VR_Raycaster>() != null)
            {
                return;
            }

            // The 2D raycaster is disabled rather than removed, so VR_Raycaster is the active one
            // on that object.
            raycaster2D.enabled = false;
            VR_Raycaster raycaster = raycaster2D.gameObject.AddComponent<VR_Raycaster>();
            raycaster.enabled = true;
        }
    }

    private void LateUpdate()
    {
        bool guiVisible = VRGUI.IsGUIVisible() && vrgui.guiRenderPlaneTransform != null;
        if (guiVisible)
        {
            // produce 1:1 relationship between screen and GUI pixels
            float scale = 2 * vrgui.guiRenderPlaneTransform.lossyScale.y / Screen.height;
            canvasTransform.rotation = vrgui.guiRenderPlaneTransform.rotation;
            // Turning 180 degrees about local Y makes the canvas face opposite to the render
            // plane's forward direction.
            canvasTransform.Rotate(0, 180, 0, Space.Self);
            canvasTransform.position = vrgui.guiRenderPlaneTransform.position;
            // With a plane lossy Y scale of 1 and a 1080-pixel screen, scale is 2/1080, so the
            // 1080-unit-tall canvas spans 2 world units.
            canvasTransform.localScale = new Vector3(scale, scale, scale);
            canvasRect.sizeDelta = new Vector2(Screen.width, Screen.height);
        }

        if (canvasGroup != null)
        {
            canvasGroup.alpha = guiVisible ? 1 : 0;
        }
    }
    public Vector3 GetMouse3dPos()
    {
        return TransformScreenPos3d(Input.mousePosition);
    }

    public Vector3 TransformScreenPos3d(Vector2 pos)
    {
        if (canvasRect == null)
        {
            return pos;
        }

        Vector3[] corners = new Vector3[4];
        canvasRect.GetWorldCorners(corners);
        // GetWorldCorners yields bottom-left, top-left, top-right, bottom-right, so x and y are
        // the canvas's world-space width and height edges.
        Vector3 x = corners[3] - corners[0];
        Vector3 y = corners[1] - corners[0];
        Vector2 scaledPos = new Vector2(pos.x / Screen.width, pos.y / Screen.height);
        // Screen centre (960,540) on 1920x1080 scales to (0.5,0.5), giving the canvas's
        // world-space centre.
        return corners[0] + x * scaledPos.x + y * scaledPos.y;
    }
}
