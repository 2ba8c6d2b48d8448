/*
 * Holds runtime-added font, color and sprite toggle styles and passes each the hover, interactable
 * and toggle-on flags. It hooks the toggle's IsOn.OnChanged during AdditionalInit, so flipping the
 * toggle repaints every style, while adding styles repaints only when asked.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ui6.styles
{
    public class DynamicToggleStyleController6 : BaseSelectableStyleController6
    {
        [SerializeField] private ToggleButton6 thisToggle;

        private List<SpriteToggleStyle6> spriteStyles = new List<SpriteToggleStyle6>();
        private List<FontToggleStyle6> fontStyles = new List<FontToggleStyle6>();
        private List<ColorToggleStyle6> colorStyles = new List<ColorToggleStyle6>();

        protected override void AdditionalInit()
        {
            base.AdditionalInit();
            
            // An unassigned reference falls back to a ToggleButton6 on the same GameObject.
            if (thisToggle == null)
            {
                thisToggle = GetComponent<ToggleButton6>();
            }

            // Without a toggle the change subscription is skipped and an error naming the
            // GameObject is logged.
            if (thisToggle == null)
            {
                Debug.LogError($"[DynamicToggleStyleController6] missing target button on {gameObject.name}");
                return;
            }

            thisToggle.IsOn.OnChanged += IsOn_OnChanged;
        }

        public void AddColorStyle(ColorToggleStyle6 style, bool immediateRefresh = false)
        {
            colorStyles.Add(style);
            if (immediateRefresh)
            {
                Refresh();
            }
        }

        public void AddSpriteStyle(SpriteToggleStyle6 style, bool immediateRefresh = false)
        {
            spriteStyles.Add(style);
            if (immediateRefresh)
            {
                Refresh();
            }
        }

        public void AddFontStyle(FontToggleStyle6 style, bool immediateRefresh = false)
        {
            fontStyles.Add(style);
            if (immediateRefresh)
            {
                Refresh();
            }
        }

        public void ClearStyles()
        {
            spriteStyles.Clear();
            fontStyles.Clear();
            colorStyles.Clear();
        }

        protected override void Refresh(bool isHover, bool isInteractable)
        {
            // The toggle state is read fresh on every refresh rather than cached, so hover-driven
            // refreshes also reflect it.
            bool isToggled = CheckIsToggled();
            
            Refresh(isHover, isInteractable, isToggled);
        }

        private void Refresh(bool isHover, bool isInteractable, bool isToggled)
        {
            foreach (var fontStyle in fontStyles)
            {
                fontStyle.Refresh(isHover, isInteractable, isToggled);
            }

            foreach (var colorStyle in colorStyles)
            {
                colorStyle.Refresh(isHover, isInteractable, isToggled);
            }

            foreach (var spriteStyle in spriteStyles)
            {
                spriteStyle.Refresh(isHover, isInteractable, isToggled);
            }
        }

        /// <summary>
        /// Any IsOn change goes through the inherited parameterless Refresh rather than passing
        /// isOn directly.
        /// </summary>
        private void IsOn_OnChanged(bool isOn)
        {
            Refresh();
        }

        protected bool CheckIsToggled()
        {
            return thisToggle.IsOn.Value;
        }
    }
}
