/*
 * Switches the global water vertex displacement shader keywords on while this component is enabled
 * and back off when it is disabled.
 */
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent (typeof(WaterBase))]
public class Displace : MonoBehaviour {

    WaterBase waterBase;

	public void Start() {
        if (!waterBase)
            waterBase = gameObject.GetComponent(typeof(WaterBase)) as WaterBase;
    }

    /// <summary>
    /// Each method enables one keyword and clears its opposite, so only one of the pair is left
    /// active.
    /// </summary>
    public void OnEnable() {
        Shader.EnableKeyword("WATER_VERTEX_DISPLACEMENT_ON");
        Shader.DisableKeyword("WATER_VERTEX_DISPLACEMENT_OFF");
    }

    public void OnDisable() {
        Shader.EnableKeyword("WATER_VERTEX_DISPLACEMENT_OFF");
        Shader.DisableKeyword("WATER_VERTEX_DISPLACEMENT_ON");
    }
}
