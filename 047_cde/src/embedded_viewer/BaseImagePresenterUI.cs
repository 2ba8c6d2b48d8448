/*
 * Holds the scene objects that BaseImagePresenter switches between and the handler it uses for
 * loading and error screens.
 */
using UnityEngine;

namespace embedded_viewer
{
    public class BaseImagePresenterUI : MonoBehaviour
    {
        public GameObject imageContainer;
        public GameObject loadingContainer;
        public LoadingAndErrorsUIBase loadingHandler;
    }
}
