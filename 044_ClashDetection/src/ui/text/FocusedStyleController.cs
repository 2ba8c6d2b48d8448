/*
 * Styles a text field so that, while it has focus, focusedStyle replaces both the normal and the
 * hover style. It subscribes to the field's focus and unfocus callbacks so the style changes at
 * once, not only on the next pointer event. In the focused branch, the texture, font and title are
 * taken from styleData after SetStyle.
 */
namespace ui.text
{
    using ui.common;
    using UnityEngine;

    public class FocusedStyleController : StyleController
    {
        [SerializeField]
        protected TextControl inputField = null;
    
        [SerializeField]
        private StyleSet focusedStyle = default;
    
        protected override void Initialize()
        {
            base.Initialize();
            if (inputField != null)
            {
                inputField.focusCallback += (element) =>
                {
                    RefreshStyle();
                };
                inputField.unFocusCallback += (element) =>
                {
                    RefreshStyle();
                };
            }
        }
    
        /// <summary>
        /// With no field, or when the field is not focused, the base behavior is used unchanged.
        /// </summary>
        protected override void SetNormalStyle()
        {
            if (inputField == null || !inputField.Focused)
            {
                base.SetNormalStyle();
            }
            else
            {
                SetStyle(focusedStyle);
                // A null texture is still applied when forceUpdateTexture is set, which lets the
                // style clear the texture. The font is applied only when present, and the title
                // only when non-empty; otherwise the current ones remain.
                if (styleData.texture != null || styleData.forceUpdateTexture)
                {
                    SetTexture(styleData.texture);
                }

                if (styleData.font != null)
                {
                    SetFont(styleData.font, styleData.fontsize);
                }

                if (!string.IsNullOrEmpty(styleData.title))
                {
                    SetTitle(styleData.title);
                }
            }
        }
    
        protected override void SetHoverStyle()
        {
            if (inputField == null || !inputField.Focused)
            {
                base.SetHoverStyle();
            }
            else
            {
                SetStyle(focusedStyle);
                if (styleData.texture != null || styleData.forceUpdateTexture)
                {
                    SetTexture(styleData.texture);
                }

                if (styleData.font != null)
                {
                    SetFont(styleData.font, styleData.fontsize);
                }

                if (!string.IsNullOrEmpty(styleData.title))
                {
                    SetTitle(styleData.title);
                }
            }
        }
    
        /// <summary>
        /// Validation runs only in play mode and only once a field is assigned.
        /// </summary>
        protected override void Validate()
        {
            if (!Application.isPlaying) return;
            if (inputField == null) return;
            base.Validate();
        }
    }
}
