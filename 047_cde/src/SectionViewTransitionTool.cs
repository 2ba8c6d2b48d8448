/*
 * Two parts: a MonoBehaviour for a handle made of two cones and a sphere, which sizes its capsule
 * collider from the dimensions captured in Awake and tints each part's own material; and a
 * disposable snapshot of the current section cut. GetCurrent records either one clipping plane
 * plus any active sheet, or the six box planes. Disposing the snapshot reapplies it, and the
 * static Restore clears the cut when it is given null.
 */
using UnityEngine;
using aux;

public class SectionCutMoveObject : MonoBehaviour
{
    [SerializeField] public GameObject rightCone;
    [SerializeField] public GameObject leftCone;
    [SerializeField] public GameObject centerSphere;
    [SerializeField] private CapsuleCollider thisCollider;

    public Transform rightConeTransform;

    /// <summary>
    /// Reading .material from a MeshRenderer gives that renderer its own material instance, so
    /// color changes affect only this handle's parts.
    /// </summary>
    private Material leftConeMaterial;
    private Material rightConeMaterial;
    private Material sphereMaterial;
    private float baseColliderRadius;
    private float baseColliderHeight;
    /// <summary>
    /// A zero value means no scale was set before Awake, and Awake then uses 1.
    /// </summary>
    private float colliderScale;

    void Awake()
    {
        rightConeTransform = rightCone.transform;
        rightConeMaterial = rightCone.GetComponent<MeshRenderer>().material;
        leftConeMaterial = leftCone.GetComponent<MeshRenderer>().material;
        sphereMaterial = centerSphere.GetComponent<MeshRenderer>().material;
        baseColliderHeight = thisCollider.height;
        baseColliderRadius = thisCollider.radius;
        // If SetColliderScale ran before Awake, its stored scale is applied now that base sizes
        // exist; otherwise a scale of 1 leaves the collider at its authored size.
        if (Mathf.Approximately(colliderScale, 0f))
        {
            colliderScale = 1f;
        }
        else
        {
            RefreshColliderByCurrentScale();
        }
    }

    public void SetColliderScale(float scale)
    {
        colliderScale = scale;
        // Base sizes stay zero until Awake captures them, so a call made before Awake only stores
        // the scale, which Awake applies later.
        if (!Mathf.Approximately(baseColliderRadius, 0f) && !Mathf.Approximately(baseColliderHeight, 0f))
        {
            RefreshColliderByCurrentScale();
        }
    }

    private void RefreshColliderByCurrentScale()
    {
        // Scaling from the captured base rather than the current size keeps repeated calls from
        // compounding: base height 2 with scale 1.5, then 0.5, ends at 1, not 1.5.
        thisCollider.height = baseColliderHeight * colliderScale;
        thisCollider.radius = baseColliderRadius * colliderScale;
    }

    public void SetRightConeColor(Color col)
    {
        rightConeMaterial.color = col;
    }
    public void SetLeftConeColor(Color col)
    {
        leftConeMaterial.color = col;
    }
    public void SetSphereColor(Color col)
    {
        sphereMaterial.color = col;
    }
    public void SetColor(Color col)
    {
        SetRightConeColor(col);
        SetLeftConeColor(col);
        SetSphereColor(col);
    }
}


public class SectionCutSave : System.IDisposable
{
    /// <summary>
    /// Holds one plane for a section plane or six for a section box; Restore does nothing for any
    /// other count.
    /// </summary>
    private System.Collections.Generic.List<Plane> planes = new System.Collections.Generic.List<Plane>();

    private bool sheetVisible;
    private ralveto.Project.Sheet sheetDoc;
    private vim.SViewPort sheetPort;
    private Vector3 sheetPos;

    private void Restore()
    {
        var sceneBuilder = SceneBuilder.Instance;
        if (sceneBuilder != null)
        {
            if (planes.Count == 1)
            {
                var plane = planes[0];
                Singleton<SectionPlaneModel>.Instance.SetSectionPlane(plane, Vector3.zero);

                // The sheet is reapplied only if one was captured and its document has not been
                // removed since; otherwise any current sheet is cleared.
                if (sheetDoc != null && sheetPort != null && !sheetDoc.removed)
                {
                    Singleton<SceneSheet>.Instance.SetSheet(sheetDoc, sheetPort, sheetPos, false);
                    Singleton<SceneSheet>.Instance.SetSheetVisible(sheetVisible);
                }
                else
                {
                    Singleton<SceneSheet>.Instance.Clear();
                }
            }
            else if (planes.Count == 6)
            {
                Singleton<SceneSheet>.Instance.Clear();

                var p1 = planes[0];
                var p2 = planes[1];
                var p3 = planes[2];
                var p4 = planes[3];
                var p5 = planes[4];
                var p6 = planes[5];
                // Planes are read in pairs, with the normal taken from the first plane of each
                // pair and both distances taken from the pair, all negated before being passed on.
                Singleton<SectionBoxModel>.Instance.SetSectionBox(-p1.normal, -p1.distance, -p2.distance, -p3.normal,
                    -p3.distance, -p4.distance, -p5.normal, -p5.distance, -p6.distance, false);
            }
        }
    }

    public void Dispose()
    {
        Restore();
    }

    /// <summary>
    /// Returns null when section clipping is inactive, so passing the result to the static Restore
    /// clears the cut.
    /// </summary>
    public static SectionCutSave GetCurrent()
    {
        SectionCutSave save = null;

        var sceneBuilder = SceneBuilder.Instance;
        if (sceneBuilder != null && sceneBuilder.Clipping && sceneBuilder.IsSectionClipping)
        {
            save = new SectionCutSave();

            if (sceneBuilder.IsClippingCube)
            {
                // The box case records no sheet state, and restoring a box clears any sheet.
                save.planes.AddRange(sceneBuilder.clippingBoxPlanes);
            }
            else
            {
                save.planes.Add(sceneBuilder.ClippingPlane);

                var sceneSheet = Singleton<SceneSheet>.Instance;
                if (sceneSheet.IsActive())
                {
                    save.sheetVisible = sceneSheet.IsVisible();
                    save.sheetDoc = sceneSheet.currentSheetDoc;
                    save.sheetPort = sceneSheet.sheetPort;
                    save.sheetPos = sceneSheet.GetSheetContainer().position;
                }
            }
        }

        return save;
    }

    public static void Restore(SectionCutSave cutSave)
    {
        if (cutSave != null)
        {
            cutSave.Restore();
        }
        else
        {
            // A null snapshot means no section cut was active at capture time, so any cut made
            // since then is removed.
            SceneBuilder.ClearSectionCut();
        }
    }
}
