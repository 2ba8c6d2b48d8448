/*
 * Logs an error naming this object's full hierarchy path when it starts.
 */
using UnityEngine;


public class SchemeChangeBlocker : MonoBehaviour
{
    void Start()
    {
        Debug.LogError("remove SchemeChangeBlocker script " + aux.UnityHelpersShared.FullName(this));
    }
}
