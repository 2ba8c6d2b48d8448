/*
 * References for a pooled room label; RoomsInScene5 writes LastIconSize to rank overlapping
 * labels.
 */
using UnityEngine;
using UnityEngine.UI;

public class SceneRoom5 : MonoBehaviour
{
    public RectTransform container;
    public Image icon;
    public Text label;
    public int LastIconSize;
}
