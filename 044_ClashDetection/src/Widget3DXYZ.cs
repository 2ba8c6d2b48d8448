/*
 * Renders a small XYZ axis gizmo with a dedicated camera in a corner of the main camera's
 * viewport. On every physics step, FixedUpdate first syncs the active state with CameraOptimizer.
 * While the widget is visible, it copies the main camera's viewport corner, the screen size and
 * the UI scale into the widget camera rect, and copies the main camera's X and Y rotations into
 * cameraAnchor. Whenever either of these changed, it refreshes each axis's visibility and caption
 * orientation. Visibility needs both an enabled main camera and the widget3dXYZ setting, whose
 * changes are watched from Awake until OnDestroy. TryRenderToTexture draws the gizmo into a given
 * texture on demand.
 */
using amazon.lib.CDE;
using System;
using aux;
using UnityEngine;

public class Widget3DXYZ : MonoBehaviour, IWidget3DXYZ
{
    [SerializeField]
    private float size = 100f;
    /// <summary>
    /// In degrees. An axis within this angle of the view direction, or of its opposite, is hidden.
    /// </summary>
    private const float FadeAxisAngle = 20f;

    [SerializeField]
    private Transform cameraAnchor;
    [SerializeField]
    private Camera widgetCamera;
    [SerializeField]
    private Camera mainCamera;
    [SerializeField]
    private Transform mainCameraXRotationComponent;
    [SerializeField]
    private Transform mainCameraYRotationComponent;
    [SerializeField]
    private AxisVisual xAxis;
    [SerializeField]
    private AxisVisual yAxis;
    [SerializeField]
    private AxisVisual zAxis;

    /// <summary>
    /// Meshes and caption for one axis. An axis is drawn only when isEnabled (the widget is shown)
    /// and isVisible (the axis is not pointing along the view) are both true.
    /// </summary>
    [Serializable]
    private struct AxisVisual
    {
        public Color Color;
        [SerializeField]
        private MeshRenderer stickMesh;
        [SerializeField]
        private MeshRenderer coneMesh;
        [SerializeField]
        private Transform captionMesh;

        private bool isEnabled;
        private bool isVisible;

        /// <summary>
        /// Points from the stick toward the cone, that is, along the positive axis.
        /// </summary>
        public Vector3 VectorDirrection => this.coneMesh.transform.position - this.stickMesh.transform.position;
        public Vector3 TextAnchorPosition => this.coneMesh.transform.position;

        public void RefreshVisual(Camera camera, Vector3 rotation)
        {
            var isVisible = this.IsVisible(camera.transform.forward);
            if (this.isVisible != isVisible)
            {
                this.isVisible = isVisible;
                this.RefreshVisibility();
            }

            if (isVisible == true)
            {
                this.RefreshCaptionRotation(camera);
            }
        }

        private bool IsVisible(Vector3 currentRotation)
        {
            Vector3 directionToAnchor = this.VectorDirrection * -1;

            float angle = Vector3.Angle(currentRotation, directionToAnchor);
            // Example: looking straight along an axis gives about 0 or 180 degrees, both outside
            // (20, 160), so that axis hides. An axis seen side-on at 90 degrees stays shown.
            return angle > FadeAxisAngle && angle < 160;
        }

        private void RefreshCaptionRotation(Camera camera)
        {
            // Copies the camera rotation so the caption text always faces the widget camera.
            this.captionMesh.rotation = camera.transform.rotation;
        }

        public void RefreshMaterial()
        {
            // Renderer.material returns an instance owned by this renderer, so recolouring it
            // leaves the shared asset untouched. The cone is then given that same instance.
            var material = this.stickMesh.material;
            material.color = this.Color;
            this.stickMesh.material = material;
            this.coneMesh.material = material;
        }

        public void SetIsEnabled(bool value)
        {
            this.isEnabled = value;
            this.RefreshVisibility();
        }

        private void RefreshVisibility()
        {
            // isVisible starts false, so an axis stays hidden after SetIsEnabled(true) until the
            // next RefreshVisual finds it visible.
            var value = this.isVisible && this.isEnabled;
            this.stickMesh.gameObject.SetActive(value);
            this.coneMesh.gameObject.SetActive(value);
            this.captionMesh.gameObject.SetActive(value);
        }
    }

    public Camera Camera => this.widgetCamera;
    private float prevUIScale;

    private Vector2Int lastScreenSize;
    private Vector2 lastMainCameraRectXY;
    private Vector3 lastRotation;
    private bool isActive;

    /// <summary>
    /// isActive follows CameraOptimizer's camera state, so the gizmo shows only while the main
    /// camera renders and the setting is on.
    /// </summary>
    public bool IsVisible => this.isActive && SettingsService.Instance.CurrentSettings.widget3dXYZ.Value;

    private void Awake()
    {
        this.xAxis.RefreshMaterial();
        this.yAxis.RefreshMaterial();
        this.zAxis.RefreshMaterial();
        // Starts hidden. The first FixedUpdate switches the widget on once CameraOptimizer reports
        // the camera as enabled.
        this.SetIsEnabled(false);
        SettingsService.Instance.CurrentSettings.widget3dXYZ.OnChanged += this.OnWidgetSettingChanged;
    }

    private void OnDestroy()
    {
        SettingsService.Instance.CurrentSettings.widget3dXYZ.OnChanged -= this.OnWidgetSettingChanged;
    }

    private void OnWidgetSettingChanged(bool _)
    {
        this.RefreshIsVisible();
    }

    private void FixedUpdate() // сравнения в FixedUpdate лучше, чем в Update, иначе "мигание"
    {
        var isDirty = false;

        this.RefreshIsActive();
        if (this.IsVisible == false)
        {
            return;
        }

        // The single | evaluates both Try methods, so size and rotation are each brought up to
        // date even when the other one already changed.
        if (isDirty |=
            this.TryUpdateSize()
            | this.TryUpdateRotation())
        {
            this.RefreshCaptionsPosition();
        }
    }

    private void RefreshIsActive()
    {
        if (this.isActive != Singleton<CameraOptimizer>.Instance.IsCameraEnabled)
        {
            this.SetIsEnabled(Singleton<CameraOptimizer>.Instance.IsCameraEnabled);
        }
    }

    private bool TryUpdateSize()
    {
        // Non-short-circuit | again: all three cached values refresh in one pass, keeping later
        // comparisons accurate.
        var isChanged =
                this.TryRefreshMainCameraRectXY()
                | this.TryRefreshScreenSize()
                | this.TryRefreshUIScale();

        if (isChanged)
        {
            var rect = this.widgetCamera.rect;
            rect.x = this.lastMainCameraRectXY.x;
            rect.y = this.lastMainCameraRectXY.y;
            // Width and height are viewport fractions that keep the gizmo square in pixels.
            // Example: size 100 at scale 1.5 on a 1920x1080 screen gives 150/1920 ≈ 0.078 by
            // 150/1080 ≈ 0.139, which is 150x150 px placed at the main camera's lower-left
            // viewport corner.
            rect.width = (this.size * this.prevUIScale) / this.lastScreenSize.x;
            rect.height = (this.size * this.prevUIScale) / this.lastScreenSize.y;
            this.widgetCamera.rect = rect;
        }

        return isChanged;
    }

    private bool TryUpdateRotation()
    {
        var isChanged = this.TryRefreshRotation();
        if (isChanged == true)
        {
            // Roll is fixed at zero, so the gizmo follows only the pitch and yaw read from the two
            // main camera transforms.
            this.cameraAnchor.localRotation = Quaternion.Euler(this.lastRotation);
        }

        return isChanged;
    }

    private void RefreshCaptionsPosition()
    {
        var rotation = this.cameraAnchor.localRotation.eulerAngles;

        this.xAxis.RefreshVisual(this.widgetCamera, rotation);
        this.yAxis.RefreshVisual(this.widgetCamera, rotation);
        this.zAxis.RefreshVisual(this.widgetCamera, rotation);
    }

    private bool TryRefreshMainCameraRectXY()
    {
        var rect = this.mainCamera.rect;
        if (rect.x != this.lastMainCameraRectXY.x || rect.y != this.lastMainCameraRectXY.y)
        {
            this.lastMainCameraRectXY.x = rect.x;
            this.lastMainCameraRectXY.y = rect.y;
            return true;
        }

        return false;
    }

    private bool TryRefreshScreenSize()
    {
        // lastScreenSize starts at (0,0), so the first visible step always recomputes the camera
        // rect.
        if (Screen.width != this.lastScreenSize.x || Screen.height != this.lastScreenSize.y)
        {
            this.lastScreenSize = new Vector2Int(Screen.width, Screen.height);
            return true;
        }

        return false;
    }

    private bool TryRefreshUIScale()
    {
        if (prevUIScale != UnityHelpersShared.ui3Scale)
        {
            this.prevUIScale = UnityHelpersShared.ui3Scale;
            return true;
        }

        return false;
    }

    private bool TryRefreshRotation()
    {
        if (this.lastRotation.x != this.mainCameraXRotationComponent.localRotation.eulerAngles.x || this.lastRotation.y != this.mainCameraYRotationComponent.localRotation.eulerAngles.y)
        {
            this.lastRotation = new Vector3(this.mainCameraXRotationComponent.localRotation.eulerAngles.x, this.mainCameraYRotationComponent.localRotation.eulerAngles.y, 0);
            return true;
        }

        return false;
    }

    private void SetIsEnabled(bool value)
    {
        this.isActive = value;
        this.RefreshIsVisible();
    }

    private void RefreshIsVisible()
    {
        // The widget camera and all three axes switch together, so a hidden widget costs no
        // rendering.
        this.widgetCamera.enabled = this.IsVisible;
        this.xAxis.SetIsEnabled(this.IsVisible);
        this.yAxis.SetIsEnabled(this.IsVisible);
        this.zAxis.SetIsEnabled(this.IsVisible);
    }

    public void TryRenderToTexture(RenderTexture texture)
    {
        // Does nothing while the gizmo is hidden. The camera is disabled during the manual Render
        // and its previous enabled state is restored afterwards.
        if (this.IsVisible && this.Camera != null)
        {
            var isCameraEnabled = this.Camera.enabled;
            this.Camera.enabled = false;

            // The texture stays assigned after rendering, so ClearCameraTargetTexture must be
            // called before the camera draws to the screen again.
            this.Camera.targetTexture = texture;
            this.Camera.SetTargetBuffers(texture.colorBuffer, texture.depthBuffer);
            this.Camera.Render();

            this.Camera.enabled = isCameraEnabled;
        }
    }

    public void ClearCameraTargetTexture()
    {
        if (this.Camera != null)
        {
            this.Camera.targetTexture = null;
        }
    }
}
