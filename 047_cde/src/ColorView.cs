/*
 * Shows or hides its game object and tints the serialized background image with the given colour.
 */
using UnityEngine;
using UnityEngine.UI;

public class ColorView : MonoBehaviour
{
    [SerializeField]
    private Image bg;

    public bool Visible
    {
        get => gameObject.activeSelf;
        set => gameObject.SetActive(value);
    }

    public void Refresh(Color color) => bg.color = color;
}
