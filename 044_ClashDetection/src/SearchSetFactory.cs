/*
 * Spawns and recycles the three pooled views that make up one row: checkbox, main and activate.
 * Each view goes under the content of its own scroll, which the constructor takes from the viewer.
 * Spawned views get the shared row height, and the main view is filled from the row. Recycle
 * releases all three and clears the row's references to them.
 */
using UnityEngine;

public class SearchSetFactory
{
    private SearchSetElementCheckbox checkboxPf;
    private SearchSetElementMain mainPf;
    private SearchSetElementActivate activatePf;

    private RectTransform checkboxParent;
    private RectTransform mainParent;
    private RectTransform activateParent;

    public SearchSetFactory(SearchSetViewer viewer)
    {
        checkboxPf = viewer.checkboxPrefab;
        mainPf = viewer.mainPrefab;
        activatePf = viewer.activatePrefab;

        checkboxParent = viewer.checkboxScroll.content;
        mainParent = viewer.mainScroll.content;
        activateParent = viewer.activateScroll.content;
    }

    public void SpawnElement(SearchSetRowPresenter row)
    {        
        // spawn & set params
        row.checkboxViewer = ElementsPool.Spawn(checkboxPf, checkboxParent);
        UpdateSize(row.checkboxViewer.rectTransform);

        row.mainViewer = ElementsPool.Spawn(mainPf, mainParent);        
        row.mainViewer.SetData(row);        
        UpdateSize(row.mainViewer.rectTransform);

        row.activateViewer = ElementsPool.Spawn(activatePf, activateParent);        
        UpdateSize(row.activateViewer.rectTransform);
    }

    private void UpdateSize(RectTransform rt)
    {
        Vector2 size = rt.sizeDelta;        
        // Only the height is forced; the prefab's width is kept.
        size.y = SearchSetController.ROW_HEIGHT;
        rt.sizeDelta = size;
    }

    public void Recycle(SearchSetRowPresenter row)
    {
        ElementsPool.Release(row.checkboxViewer, false);
        row.checkboxViewer = null;

        // Stops the main view's blink animation before the view goes back to the pool.
        row.mainViewer.BeforeRelease();
        ElementsPool.Release(row.mainViewer, false);
        row.mainViewer = null;

        ElementsPool.Release(row.activateViewer, false);
        row.activateViewer = null;
    }
}
