/*
 * Asset type created from the Scriptable Objects/Grids3DSettings menu entry, holding switches and
 * numbers whose names point to grid visibility, zoom and label font scaling. No field is read in
 * this file; the values shown are defaults for new assets.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Data", menuName = "Scriptable Objects/Grids3DSettings")]
public class Grids3DSettings : ScriptableObject
{
    [SerializeField] public bool EnableCollinearToCamera;
    [SerializeField] public bool EnableHorizontalVisibilityReduce = true;
    [SerializeField] public float CollinearToCameraFactor = 0.97f;
    [SerializeField] public float AbsoluteDistanceThreshold = 15000;
    [SerializeField] public float HorizontalDistanceThreshold = 200;
   
    [SerializeField] public float MinZoomIn2d = 10000;
    
    
    
    ////LineMatRendere fields
    [SerializeField] public float visibleFontSize = 500;
    [SerializeField] public float scaleFactor = 0.0018f;
    [SerializeField] public int prefabFontSize = 18;
    [SerializeField] public float linearFactor = 0.001351f;
}
