/*
 * Applies one of several inspector-configured style sets, chosen by the index a subclass returns
 * from State, using the hover and interactable flags; only the chosen state's font, color and
 * sprite styles are refreshed, the others are left as they were.
 */
using UnityEngine;

namespace ui6.styles
{
    public abstract class BaseMultiStateStyleController6 : BaseSelectableStyleController6
    {
        [SerializeField]
        private StyleState[] states;

        protected abstract int State { get; }

        protected override void Refresh(bool isHover, bool isInteractable)
        {
            Refresh(isHover, isInteractable, State);
        }

        private void Refresh(bool isHover, bool isInteractable, int state)
        {
            // An index outside the array, such as -1 or states.Length, logs an error and changes
            // nothing; within a state a missing style array is skipped.
            if (state >= 0 && state < states.Length)
            {
                var styleState = states[state];
                if (styleState.fontStyles != null)
                {
                    foreach (var fontStyle in styleState.fontStyles)
                    {
                        fontStyle.Refresh(isHover, isInteractable);
                    }
                }

                if (styleState.colorStyles != null)
                {
                    foreach (var colorStyle in styleState.colorStyles)
                    {
                        colorStyle.Refresh(isHover, isInteractable);
                    }
                }

                if (styleState.spriteStyles != null)
                {
                    foreach (var spriteStyle in styleState.spriteStyles)
                    {
                        spriteStyle.Refresh(isHover, isInteractable);
                    }
                }
            }
            else
            {
                Debug.LogError("no such state: " + state);
            }
        }

        /// <summary>
        /// Applies a given state index directly, bypassing State.
        /// </summary>
        public void TestRefresh(bool isHover, bool isInteractable, int state)
        {
            Refresh(isHover, isInteractable, state);
        }
    }
}
