/*
 * Hides the grids on the map screen by adding that condition to the base visibility rule, and
 * refreshes them whenever the app enters or leaves the map screen.
 */
using application.logic;
using aux;

public class GridsController : GridsControllerBase
{
    public GridsController()
    {
        // Subscribed in the constructor, so refreshes follow screen changes for the whole life of
        // the object.
        Singleton<FeaturesController>.Instance.CurrentStateChanged += OnLogicStateChanged;
    }

    private void OnLogicStateChanged(application.logic.ScreensEnum fromState, application.logic.ScreensEnum toState)
    {
        if (toState == application.logic.ScreensEnum.MAP_SCREEN || fromState == application.logic.ScreensEnum.MAP_SCREEN)
        {
            RefreshGrids();
        }
    }
    protected override bool ShouldGridsBeVisible()
    {
        bool isMapMode = Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.MAP_SCREEN;
        return base.ShouldGridsBeVisible() && !isMapMode;
    }
}
