/*
 * A Unity asset, created from the Scriptable Objects menu, that ties one Marker priority value to
 * a localization key, two sprites and two colors that start white.
 */
using UnityEngine;
using vim;
using Color = UnityEngine.Color;

[CreateAssetMenu(fileName = "Data", menuName = "Scriptable Objects/IssuePriorityData")]
public class IssuePriorityData : ScriptableObject
{
    [SerializeField]
    public Marker.PriorityEnum priority;
    [SerializeField]
    public string localizationKey;
    [SerializeField]
    public Sprite sprite;
    public Sprite bigSprite;
    [SerializeField]
    public Color backgroundColor = Color.white;
    [SerializeField]
    public Color textureColor = Color.white;
}
