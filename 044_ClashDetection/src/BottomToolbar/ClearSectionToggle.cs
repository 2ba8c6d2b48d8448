/*
 * Drives a toggle that clears the current section cut and can bring it back. Init hooks the button
 * click and the scene's clipping-mode event, then syncs the toggle. Clicking while on saves the
 * current cut into lastSave and clears it; clicking while off restores lastSave and forgets it.
 * The changesByThisButton flag is set only around ClearCut, so a clipping-mode change raised
 * during that call keeps the saved cut instead of discarding it.
 */
using UnityEngine.Events;
using section;
using aux;
using UnityEngine;
using ui6;

namespace BottomToolbar
{
    public class ClearSectionToggle
    {
        private SectionCutSave lastSave;

        /// <summary>
        /// True only while this button's own ClearCut call runs, so clipping events from that call
        /// are told apart from outside changes.
        /// </summary>
        private bool changesByThisButton;
        private ToggleButton6 toggleBtn;

        public ClearSectionToggle(ToggleButton6 tgl)
        {
            toggleBtn = tgl;
        }

        public void Init()
        {
            toggleBtn.OnClick.AddListener(HandleClick);
            SceneBuilder.ClippingModeChanged += SceneBuilder2_ClippingModeChanged;

            UpdateToggleState();
        }

        private void HandleClick()
        {
            if (toggleBtn.IsOn)
            {
                lastSave = SectionCutSave.GetCurrent();
                changesByThisButton = true;
                LSingleton<SectionCutManager>.Instance.ClearCut();
                changesByThisButton = false;
            }
            else
            {
                // Passes lastSave back to SectionCutSave.Restore and then drops it, so a second
                // restore cannot reuse the same saved cut.
                SectionCutSave.Restore(lastSave);
                lastSave = null;

                UpdateToggleState();
            }
        }

        private void UpdateToggleState()
        {
            var scb = SceneBuilder.Instance;

            bool visible = (scb != null) && (scb.Clipping == true && scb.IsSectionClipping == true);
            // The toggle stays interactable while a saved cut exists even with clipping off, which
            // lets the user switch it back and restore.
            toggleBtn.SetInteractable(visible == true || lastSave != null);
            toggleBtn.SetState(visible);
        }

        private void SceneBuilder2_ClippingModeChanged(bool byMapClipping)
        {
            // A clipping change made elsewhere, and not by map clipping, makes the saved cut
            // stale, so it is dropped.
            if (!changesByThisButton && !byMapClipping)
            {
                lastSave = null;
            }

            UpdateToggleState();
        }
    }
}
