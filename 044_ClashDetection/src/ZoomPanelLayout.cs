/*
 * Places the zoom-in and zoom-out buttons symmetrically around the fit button, and redoes this
 * when the container or fit width changes.
 */
using UnityEngine;
using iGUI;

[ExecuteInEditMode()]
public class ZoomPanelLayout : MonoBehaviour
{
    [SerializeField]
    [HideInInspector]
    private iGUIElement contaner;
    public ui.common.Element zoomIn;
    public ui.common.Element fit;
    public ui.common.Element zoomOut;

    private float lastSelfWidth;
    private float lastFitWidth;

    private void Awake()
    {
        contaner = GetComponent<iGUIElement>();
    }

    void Update()
    {
        if (fit.rect.width != lastFitWidth || lastSelfWidth != contaner.rect.width)
        {
            lastFitWidth = fit.rect.width;
            lastSelfWidth = contaner.rect.width;
            Refresh();
        }
    }

    private void Refresh()
    {
        var currentWidth = contaner.rect.width;
        var fitWidth = fit.rect.width;
        var fitXset = 9f;

        var centralSpace = currentWidth - fitWidth;

        // For example, width 300 and fit 100 give 100 - 48 - 9 = 43, so zoomIn sits at 43 and
        // zoomOut at 300 - 43 - 48 = 209. Space never drops below 2.
        var space = centralSpace / 2 - 48f - fitXset;
        if (space < 2)
        {
            space = 2;
        }

        zoomIn.setX(space);
        zoomOut.setX(currentWidth - space - 48);
    }
}
