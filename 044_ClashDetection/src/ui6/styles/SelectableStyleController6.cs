/*
 * Forwards one hover/interactable change to four serialized lists: font styles, color styles,
 * sprite styles and nested style controllers. Each entry gets the same two flags, in that list
 * order. The base class decides when Refresh runs, and this class only distributes the call.
 * RequireComponent keeps a Selectable on the same GameObject for the base class to work with.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui6.styles
{
    [RequireComponent(typeof(Selectable))]
    public sealed class SelectableStyleController6 : BaseSelectableStyleController6
    {
        [SerializeField] private FontStyle6[] fontStyles;
        [SerializeField] private ColorStyle6[] colorStyles;
        [SerializeField] private SpriteStyle6[] spriteStyles;
        [SerializeField] private StyleController[] styleControllers;

        #region OVERRIDE FROM BaseSelectableStyleController6

        protected override void Refresh(bool isHover, bool isInteractable)
        {
            // Each list is null-checked on its own, so an unassigned array is skipped without
            // blocking the others. An empty array simply refreshes nothing.
            if (fontStyles != null)
            {
                foreach (var style in fontStyles)
                {
                    style.Refresh(isHover, isInteractable);
                }
            }
            if (colorStyles != null)
            {
                foreach (var style in colorStyles)
                {
                    style.Refresh(isHover, isInteractable);
                }
            }
            if (spriteStyles != null)
            {
                foreach (var style in spriteStyles)
                {
                    style.Refresh(isHover, isInteractable);
                }
            }
            if (styleControllers != null)
            {
                foreach (var styleController in styleControllers)
                {
                    styleController.Refresh(isHover, isInteractable);
                }
            }
        }

        #endregion
    }
}
