/*
 * Each frame places a quad two units from this object toward the directional light, tinted with
 * the light colour and sized by sun height and light intensity. The quad is hidden when the scene
 * blocks that direction or when realtime shadows are off in settings.
 */
using UnityEngine;
using Random = UnityEngine.Random;

public class SimpleLensFlare : MonoBehaviour
{
    public Light dirLight;
    public Material flareMat;

    private GameObject go;
    private MeshRenderer mr;

	private static readonly int TintColor = Shader.PropertyToID("_TintColor");

	private void Start()
    {
        go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        Destroy(go.GetComponent<Collider>());
        mr = go.GetComponent<MeshRenderer>();
        mr.material = flareMat;
    }

	private Vector3 shift;

    private void LateUpdate()
    {
        if(!aux.UnityHelpersShared.IsRendering3D) return;

		SceneBuilder sceneBuilder = SceneBuilder.Instance;
        if (sceneBuilder != null && SettingsServiceBase.Instance.CurrentSettings.AreRealtimeShadowsSetByUserEnabled)
        {
            Color col = dirLight.color;
            col.a = 0.3f;
            mr.material.SetColor(TintColor, col);

            // Rotating (0,0,-2) by the light points against the light's forward direction, toward
            // where the light comes from.
            shift = dirLight.transform.rotation * new Vector3(0, 0, -2);
            // Scale ramps with sun height and is clamped to 0..1. ToSun.y of 0 gives 0.4, 0.03 or
            // more gives 1, and -0.02 or less gives 0.
            float scale = (sceneBuilder.ToSun.y + 0.02f)* 20;
            if (scale > 1) scale = 1;
            if (scale < 0) scale = 0;

            Vector3 flarePos = transform.position;
            go.transform.localScale = Vector3.one * (2*dirLight.intensity* scale);
            go.transform.position = flarePos + shift;
            go.transform.localRotation = Quaternion.LookRotation(shift);

            Ray ray = new Ray(flarePos, shift);
            if (sceneBuilder.Raycast(ray, out SceneBuilder.RaycastHitObj ray_hit, true))
            {
                mr.enabled = false;
            }
            else
            {
                mr.enabled = true;    
            }
        }
        else
        {
            mr.enabled = false;
        }
    }
}
