/*
 * Sizes an iGUI text element to its text. It reuses the base fitter's refresh cycle but measures
 * with the element's GUIStyle instead of summing children. Width is the single-line width from
 * CalcSize, and height is the wrapped height at the element's current width. Changes to the
 * localized title or the UI scale request a new refresh, and each refresh also asks the element to
 * update its visible text.
 */
using Localization;

namespace ui.common
{
    using UnityEngine;
    using iGUI;
    
    [RequireComponent(typeof(Element))]
    public sealed class ui3TextContentSizeFitter : ui3ContentSizeFitter
    {
        private GUIContent contentCache = new GUIContent();

        private new Element Holder => base.Holder as Element;

        private string GetText()
        {
            // In edit mode, when there is no localized text, the label text is used so that sizing
            // can be previewed outside play mode.
            var result = Holder.LocalazedText;
            if (string.IsNullOrEmpty(result) && !Application.isPlaying)
            {
                result = Holder.label.text;
            }
            
            return result;
        }
        
        protected override void Initialize()
        {
            // Holder is set to the Element on this object; the base Initialize is not called.
            base.Holder = GetComponent<Element>();
        }
        
        protected override void Start()
        {
            base.Start();
            Holder.OnLocalizedTitleWasChanged += (value) => { FireRepaintRequest(); };
            SettingsService.Instance.CurrentSettings.UIScale.OnChanged += (value) => FireRepaintRequest();
        }
        
        protected override bool Refresh()
        {
            var result = base.Refresh();
            // Runs even when the base refresh skipped a hidden holder.
            Holder.RefreshVisibleText();
            return result;
        }

        protected override float Width
        {
            get
            {
                if (Holder == null)
                {
                    return 0f;
                }

                if (!fitByX)
                {
                    return Holder.positionAndSize.width;
                }

                var text = GetText();
                float num = CalculateWidth(text);
                return ClampWidth(num);
            }
        }
        
        protected override float Height
        {
            get
            {
                if (Holder == null)
                {
                    return 0f;
                }

                if (!fitByY)
                {
                    return Holder.positionAndSize.height;
                }

                var text = GetText();
                float num = CalculateHeight(text);
                return ClampHeight(num);
            }
        }

        private float CalculateHeight(string text)
        {
            if (Holder == null || string.IsNullOrEmpty(text))
            {
                return 0f;
            }

            float availableWidth = Holder.rect.width;
            contentCache.text = text;
            float calcHeight = Holder.Style.CalcHeight(contentCache, availableWidth);
            // This lineHeight holds calcHeight divided by the style's line height, which is
            // roughly the number of lines. Example: 48 over 16 gives 3, so at a UI DPI scale above
            // 1 another 1.5 is added.
            float lineHeight = calcHeight / Holder.Style.lineHeight;
            calcHeight += Holder.margin.vertical + Holder.padding.vertical;
            
            // We need to slightly increase the height so that the descender is not partially hidden.
            var addValue = RetinaSupport.uiDPIScale > 1f ? 0.5f : 0;
            var additionalSize = addValue * lineHeight;
            calcHeight += additionalSize;
            calcHeight = Mathf.Max(minimalSize.y, calcHeight);
            
            return calcHeight;
        }

        private float CalculateWidth(string text)
        {
            if (Holder == null || string.IsNullOrEmpty(text))
            {
                // Empty text measures 0, which ClampWidth then raises to minimalSize.x.
                return 0f;
            }

            contentCache.text = text;
            float calcWidth = Holder.Style.CalcSize(contentCache).x;
            
            calcWidth += Holder.margin.horizontal + Holder.padding.horizontal;
            calcWidth = Mathf.Max(minimalSize.x, calcWidth);
            
            return calcWidth;
        }
    }
}
