/*
 * A [Button]-tagged method hands mainScript to the DynamicUI singleton's ConvertToDynamicUI, or
 * logs an error against this object when none is assigned.
 */
using UnityEngine;
using aux;
using JetBrains.Annotations;

public sealed class MarkedForDynamicConversion : MonoBehaviour
{
    [SerializeField] public MonoBehaviour mainScript;

    [Button] 
    [UsedImplicitly]
    void Convert()
    {
        if (mainScript != null)
        {
            Singleton<DynamicUI>.Instance.ConvertToDynamicUI(mainScript);
        }
        else
        {
            Debug.LogError("Can't convert due mainScript is null", this);
        }
    }

}
