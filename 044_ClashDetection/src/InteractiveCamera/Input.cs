/*
 * Base camera input component that sits next to an AdvancedCamera and switches itself off when the
 * app moves to a screen outside a fixed list. Subclasses hook their input through InputSubscribe
 * and InputUnsubscribe. Unity runs these whenever the component becomes enabled or disabled, so
 * disabling it here also unsubscribes their input.
 */
using UnityEngine;
using aux;
using application.logic;

namespace InteractiveCamera
{
    [RequireComponent(typeof(AdvancedCamera))]
    public abstract class Input : MonoBehaviour
    {
        protected AdvancedCamera advancedCamera;

        protected virtual void Awake()
        {
            advancedCamera = GetComponent<AdvancedCamera>();
        }

        protected virtual void Start()
        {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += OnScreenWasChanged;
        }

        protected virtual void OnDestroy()
        {
            // Checked first because OnDestroy can run when no FeaturesController instance is
            // available; the unsubscribe is then skipped.
            if (Singleton<FeaturesController>.Instance != null)
            {
                Singleton<FeaturesController>.Instance.CurrentStateChanged -= OnScreenWasChanged;
            }
        }

        void OnEnable()
        {
            InputSubscribe();
        }

        void OnDisable()
        {
            InputUnsubscribe();
        }

        protected virtual void InputSubscribe() { }
        protected virtual void InputUnsubscribe() { }

        protected bool IsActive { get { return enabled; } }

        protected virtual void OnScreenWasChanged(ScreensEnum from, ScreensEnum to)
        {
            bool keep = to == ScreensEnum.MODAL_SCREEN
                        || to == ScreensEnum.INITIALIZATiON
                        || to == ScreensEnum.SCENE_SCREEN
                        || to == ScreensEnum.COMMENTFORM_SCREEN
                        || to == ScreensEnum.SELECTEDACTION_SCREEN
                        || to == ScreensEnum.TRACK_RECORDER_SCREEN
                        || to == ScreensEnum.STAMPS_3D_SCREEN
                        || to == ScreensEnum.POSITION_3D_POINT;
            // This only ever turns input off; screens in the list leave the current state as it
            // is, and nothing here turns it back on.
            if (!keep)
                enabled = false;
        }
    }
}
