/*
 * Holds the canvas, buttons and two message labels used by the delete custom properties dialog.
 */
using UnityEngine;
using UnityEngine.UI;

public class WindowDeleteCustomPropertiesViewer : MonoBehaviour
{
    public Canvas canvas;
    public Button DeleteBtn;
    public Button CancelBtn;
    public GameObject DeleteOnlyPropsLabel;
    public GameObject DeletePropsAndCategoriesLabel;
}
