/*
 * Base class for logic that shows or hides a singleton Sharepoint screen as the FeaturesController
 * state changes. The constructor subscribes to state changes. Each change calls Enter when the new
 * state equals the subclass's ScreenEnum, and Exit when a visible screen's state is left. Message
 * and modal boxes are ignored.
 */
using application.logic;
using aux;
using UnityEngine;

namespace integration.sharepoint
{
    public abstract class AbstractSharepointScreenLogic<TScreen> where TScreen : MonoBehaviour, ISharepointScreen
    {
        protected abstract ScreensEnum ScreenEnum { get; }

        protected static TScreen View => Singleton<TScreen>.Instance;
        private static bool IsViewExist => Singleton<TScreen>.IsInstantiated();

        protected AbstractSharepointScreenLogic()
        {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;

            // A screen singleton that is not instantiated counts as hidden. A switch away from the
            // state therefore does nothing for it.
            bool viewExistAndVisible = IsViewExist && View.IsVisible.Value;
            bool viewShouldBeVisible = to == ScreenEnum;

            if (viewShouldBeVisible != viewExistAndVisible)
            {
                if (viewShouldBeVisible)
                {
                    View.Enter();
                }
                else
                {
                    View.Exit();
                }
            }
        }
    }
}
