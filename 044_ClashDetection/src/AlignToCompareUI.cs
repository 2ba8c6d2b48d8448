/*
 * Holds scene references for an align-to-compare panel: zoom, reset and done buttons, four
 * ContiniousButton5 arrow buttons, a container and a GUIGesturesHandler5. It has no behavior of
 * its own.
 */
using UnityEngine;
using UnityEngine.UI;

public class AlignToCompareUI : MonoBehaviour
{
    public GameObject Container;
    public Button ButtonZoomIn;
    public Button ButtonZoomOut;
    public Button ButtonZoomFit;

    public ContiniousButton5 ButtonArrowUp;
    public ContiniousButton5 ButtonArrowDown;
    public ContiniousButton5 ButtonArrowLeft;
    public ContiniousButton5 ButtonArrowRight;

    public Button ButtonReset;
    public Button ButtonDone;
    public GUIGesturesHandler5 GUIBlockers;
}
