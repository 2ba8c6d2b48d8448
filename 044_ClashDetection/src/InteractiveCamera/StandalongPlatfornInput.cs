/*
 * Adds a second switch: each time NavigationManager raises its mode-change event, the component is
 * enabled or disabled to match IsThisNavigationMode.
 */
namespace InteractiveCamera
{
    public abstract class StandalongPlatfornInput : Input
    {
        protected override void Start()
        {
            base.Start();      
            NavigationManager.OnIsThisNavigationModeWasChanged += CheckActivity;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            NavigationManager.OnIsThisNavigationModeWasChanged -= CheckActivity;
        }

        void CheckActivity()
        {
            enabled = NavigationManager.IsThisNavigationMode;
        }
    }
}
