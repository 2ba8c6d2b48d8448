/*
 * Shows a draggable pivot marker made of an outer sphere and a center sphere, colored by two
 * flags: whether it is being dragged and whether it is in regular or change-position mode. Awake
 * caches the transform and per-renderer materials that SetDrag, SetMode and SetOffset use, so
 * those calls rely on Awake having run. SetOffset moves the outer sphere along its parent's z
 * axis.
 */
using UnityEngine;

public class SheetPivotPin : MonoBehaviour
{
    public Vector3 position
    {
        get => trf.position;
        set => trf.position = value;
    }

    /// <summary>
    /// Assigned in Awake; the position property depends on it.
    /// </summary>
    [System.NonSerialized]
    public Transform trf;

    [SerializeField]
    private Color regularColor = Color.green;

    [SerializeField]
    private Color regularEmissionColor = Color.green;

    [SerializeField]
    private Color changePositionColor = Color.blue;

    [SerializeField]
    private Color changePositionEmissionColor = Color.blue;

    [SerializeField]
    private float alphaWhenDragged = 0.3f;

    [SerializeField]
    public GameObject sphere;

    [SerializeField]
    private GameObject centerSphere;

    [SerializeField]
    private Color centerSphereColorRegular = Color.green;

    [SerializeField]
    private Color centerSphereColorChangePosition = Color.blue;

    [SerializeField]
    private Color centerSphereEmissionColorRegular = Color.green;

    [SerializeField]
    private Color centerSphereEmissionColorChangePosition = Color.blue;

    private Transform offsetTransform;
    private Material sphereMaterial;
    private Material centerSphereMaterial;

    private void Awake()
    {
        trf = transform;

        {
            Renderer renderer = sphere.GetComponent<Renderer>();
            // Renderer.material gives this renderer its own material instance, so later color
            // changes affect only this pin.
            sphereMaterial = renderer.material;
            Renderer centerRenderer = centerSphere.GetComponent<Renderer>();
            centerSphereMaterial = centerRenderer.material;
        }

        //need to render this sphere above all markups
        sphereMaterial      .renderQueue = 3200;
        // The center sphere gets a higher queue than the outer one, so it is drawn after it.
        centerSphereMaterial.renderQueue = 3300;

        offsetTransform = sphere.transform;
    }

    private bool dragged = false;

    public void SetDrag(bool drag)
    {
        dragged = drag;
        RefreshState();
    }
    
    private bool regularMode = true;
    
    /// <summary>
    /// Regular drag mode or on angle drag
    /// </summary>   
    public  void SetMode(bool regularMode)
    {
        this.regularMode = regularMode;
        RefreshState();
    }

    public void SetOffset(float offset)
    {
        offsetTransform.localPosition = new Vector3(0, 0, offset);
    }    

    private void RefreshState()
    {
        var color       = (regularMode) ? regularColor : changePositionColor;
        // While dragged, the outer sphere becomes translucent at alphaWhenDragged; otherwise it is
        // opaque. For example, a dragged pin in regular mode is green at alpha 0.3 with the
        // default values.
        color.a    = (dragged) ? alphaWhenDragged : 1.0f;
        sphereMaterial.color = color;
        sphereMaterial.SetColor("_EmissionColor", (regularMode) ? regularEmissionColor : changePositionEmissionColor);
        
        // The center sphere is visible only while dragged, and its colors are updated only in that
        // case.
        centerSphere.SetActive(dragged);
        if (dragged)
        {
            centerSphereMaterial.color   = (regularMode) ? centerSphereColorRegular       : centerSphereColorChangePosition;
            centerSphereMaterial.SetColor("_EmissionColor", (regularMode) ? centerSphereEmissionColorRegular : centerSphereEmissionColorChangePosition);
        }

        // The render queues are reapplied on every refresh, keeping the outer sphere at 3200 and
        // the center sphere at 3300.
        sphereMaterial      .renderQueue = 3200;
        centerSphereMaterial.renderQueue = 3300;
    }
}
