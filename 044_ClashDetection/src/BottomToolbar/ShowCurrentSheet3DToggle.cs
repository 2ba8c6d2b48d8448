/*
 * Mirrors, on a toggle, whether the current sheet is shown in the 3D scene, and flips it on click.
 * Init subscribes to the sheet singleton's visible-sheet change. If the singleton is not
 * instantiated yet, the subscription waits for its OnInstantiated event. Each change re-reads
 * interactability and state, and a click also notifies the 3D undo/redo history.
 */
using aux;
using ui6;
using UnityEngine;
using UnityEngine.Events;

namespace BottomToolbar
{
    public class ShowCurrentSheet3DToggle
    {
        private ToggleButton6 toggleBtn;

        public ShowCurrentSheet3DToggle(ToggleButton6 tgl)
        {
            toggleBtn = tgl;
        }

        public void Init()
        {
            toggleBtn.OnClick.AddListener(HandleClick);

            if(Singleton<SceneSheet>.IsInstantiated())
            {
                Singleton<SceneSheet>.Instance.visibleSheetChanged += HandleSheetChanged;
            }
            else
            {
                // Defers the subscription until the sheet singleton exists, so Init can run before
                // it is created.
                Singleton<SceneSheet>.OnInstantiated += () => Singleton<SceneSheet>.Instance.visibleSheetChanged += HandleSheetChanged;
            }

            UpdateToggleState();
        }

        private void HandleClick()
        {
            DisableScreenshot.Call();
            // The new visibility is the negation of IsOn as read when the click handler runs.
            Singleton<SceneSheet>.Instance.SetSheetVisible(!toggleBtn.IsOn);
            // Reported as a section-cut change so the 3D undo/redo history records the sheet
            // visibility switch.
            V50.UndoRedo3D.Instance.NotifySectionCutChanged();
        }

        private void UpdateToggleState()
        {
            toggleBtn.SetInteractable(Singleton<SceneSheet>.Instance.IsActive() == true);
            toggleBtn.SetState(Singleton<SceneSheet>.Instance.IsVisible());
        }

        /// <summary>
        /// All three event arguments are ignored; the toggle re-reads the sheet state directly.
        /// </summary>
        private void HandleSheetChanged(string arg1, string arg2, Vector3 arg3)
        {
            UpdateToggleState();
        }
    }
}
