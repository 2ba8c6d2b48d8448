/*
 * Ties the scenes-and-scheduler settings screen to FeaturesController's global screen state. Open
 * sets the state, the change handler shows or hides the component, and a validator blocks entry
 * while SceneProps.Instance is null.
 */
using application.logic;
using ui.screens.SceneAndScheduler;

public class SceneAndSchedulerV5
{
    private SceneAndSchedulerComponent component => SceneAndSchedulerComponent.Instance;

    application.logic.ScreensEnum THIS_STATE = application.logic.ScreensEnum.PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN_V5;

    public SceneAndSchedulerV5()
    {
        FeaturesController.Instance.CurrentStateChanged += Instance_CurrentStateChanged;
        FeaturesController.Instance.ChangeValidators += IsLogicStateChangeValid;
    }

    bool IsLogicStateChangeValid(application.logic.ScreensEnum fromState, application.logic.ScreensEnum toState)
    {
        // Only transitions into this screen are checked; every other transition is allowed.
        if (toState == THIS_STATE)
            if (SceneProps.Instance == null)
                return false;

        return true;
    }

    private void Instance_CurrentStateChanged(application.logic.ScreensEnum old, application.logic.ScreensEnum now)
    {
        // Message and modal boxes overlay the screen, so switching to them neither shows nor hides
        // it.
        if (now == application.logic.ScreensEnum.MEASSAGE_BOX || now == application.logic.ScreensEnum.MODAL_BOX) return;
        if (now == THIS_STATE) Show();
        else if (old == THIS_STATE) Hide();
    }

    public void Open()
    {
        FeaturesController.Instance.CurrentState = THIS_STATE;
    }

    private void Close()
    {
        // A late back callback does nothing unless this screen is still current.
        if (FeaturesController.Instance.CurrentState != THIS_STATE) return;
        FeaturesController.OpenPreviousStateOrDefault();
    }

    private void Show()
    {
        var onBack = new System.Action(Close);
        component.ShowHeads(onBack);
    }

    private void Hide()
    {
        component.Hide();
    }
}
