/*
 * Shares the width of a horizontal iGUI area among child content size fitters before each rect
 * refresh. Fitters without DoNotShrinkIfPossible are flexible, and the others are fixed at their
 * preferred width. When everything fits, the free width is split equally among the flexible
 * fitters. Otherwise the flexible fitters drop to their minimum, and the fixed ones share what is
 * left: those no wider than the average keep their preferred width, and the rest split the
 * remainder.
 */
using System.Collections.Generic;
using iGUI;
using UnityEngine;

namespace ui.common
{
    public sealed class ui3HorizontalLayoutGroup : AreaController
    {
        [SerializeField]
        private iGUILayout layout = (iGUILayout)4;

        [SerializeField]
        private bool ignoreDisabledElements = true;

        protected override void Initialize()
        {
            base.Initialize();
            Holder.layout = layout;
            Holder.ignoreDisabledElements = ignoreDisabledElements;
            // Runs before each refresh of the holder's rect, so fitter limits are in place before
            // the children are laid out.
            Holder.OnRectWillRefresh += RefreshLayout;
        }

        private void RefreshLayout()
        {
            float availableWidth = Holder.rect.width;
            var (flexibleFitters, fixedFitters, fixedSize) = GetFlexibleFittersAndFixedSize();
            // Example: width 400, fixedSize 250 and two flexible fitters give each flexible fitter
            // a maximum width of 75.
            float freeWidth = availableWidth - fixedSize;

            if (freeWidth >= 0)
            {
                //если ширины хватает всем, то разделяем свободное место между flexibleFitters
                SetMaxSizeForFlexible(freeWidth, flexibleFitters);
                return;
            }
            
            //нет места для отображения fitters отображаются на минимально возможном размере 
            float contentWidth = freeWidth;
            foreach (ui3ContentSizeFitter fixedFitter in fixedFitters)
            {
                contentWidth += fixedFitter.PreferredSize.x;
            }
            SetMaxSizeForAll(contentWidth, flexibleFitters, fixedFitters);
        }
        
        private static void SetMaxSizeForFlexible(float availableWidth, IReadOnlyList<ui3ContentSizeFitter> flexibleFitters)
        {
            if (flexibleFitters.Count == 0)
            {
                return;
            }
            
            var maxSize = new Vector2(availableWidth / flexibleFitters.Count, float.MaxValue);
            foreach (ui3ContentSizeFitter fitter in flexibleFitters)
            {
                fitter.SetMaxSize(maxSize);
            }
        }

        private static void SetMaxSizeForAll(float availableWidth,
            IReadOnlyList<ui3ContentSizeFitter> flexibleFitters, 
            IReadOnlyList<ui3ContentSizeFitter> fixedFitters)
        {
            //для всех flexible устанавливаем максимальный размер в минимальный, раньше они будут сжиматься
            foreach (ui3ContentSizeFitter flexibleFitter in flexibleFitters)
            {
                Vector2 flexibleMinSize = flexibleFitter.MinSize;
                flexibleFitter.SetMaxSize(flexibleMinSize);
                availableWidth -= flexibleMinSize.x;
            }
            
            //подсчитываем средний размер fitter
            float averageFitterWidth = availableWidth / fixedFitters.Count;
            //список тех, размер которых больше чем существующие средние значения
            var fittersWithElementsWithLargeWidth = new List<ui3ContentSizeFitter>();
            //если размер fitter не превышает средний, то устанавливаем размер как есть
            //иначе добавляем их в список и подсчитываем новый размер в последующем цикле
            foreach (ui3ContentSizeFitter fixedFitter in fixedFitters)
            {
                // Continuing the example, a flexible fitter with minimum 20 leaves 155, so the
                // average is 77.5. The 60-wide fitter keeps 60, leaving 95, which the 150-wide
                // fitter then gets.
                Vector2 fitterPreferredSize = fixedFitter.PreferredSize;
                if (fitterPreferredSize.x <= averageFitterWidth)
                {
                    fixedFitter.SetMaxSize(fitterPreferredSize);
                    availableWidth -= fitterPreferredSize.x;
                }
                else
                {
                    fittersWithElementsWithLargeWidth.Add(fixedFitter);
                }
            }
            
            // новый средний размер для fitter с элементами, размер которых превышает доступный
            var largeWidthFitterMaxSize = new Vector2(availableWidth / fittersWithElementsWithLargeWidth.Count, float.MaxValue);
            foreach (ui3ContentSizeFitter fixedFitter in fittersWithElementsWithLargeWidth)
            {
                fixedFitter.SetMaxSize(largeWidthFitterMaxSize);
            }
        }
        
        private (IReadOnlyList<ui3ContentSizeFitter> flexibleFitters, IReadOnlyList<ui3ContentSizeFitter> fixedFitters, float fixedSize) 
            GetFlexibleFittersAndFixedSize()
        {
            var flexibleFitters = new List<ui3ContentSizeFitter>();
            var fixedFitters = new List<ui3ContentSizeFitter>();
           
            float fixedSize = Holder.padding.horizontal;
           
            var infiniteSize = new Vector2(float.MaxValue, float.MaxValue);
            for (int i = 0; i < Holder.itemCount; i++)
            {
                iGUIElement child = Holder.items[i];
                if (child == null || !child.isActiveAndEnabled)
                {
                    continue;
                }
                
                // A margin is counted for every active child, fitter or not, but the widths of
                // plain children are not added.
                fixedSize += Holder.itemsMargin.horizontal;
                var fitter = child.GetComponent<ui3ContentSizeFitter>();
                if (fitter == null)
                {
                    continue;
                }
                
                // Limits are lifted first so that PreferredSize measures the unclamped width, not
                // one held down by the previous pass.
                fitter.SetMaxSize(infiniteSize);
                if (!fitter.DoNotShrinkIfPossible)
                {
                    flexibleFitters.Add(fitter);
                }
                else
                {
                    fixedFitters.Add(fitter);
                    fixedSize += fitter.PreferredSize.x;
                }
            }
            
            return (flexibleFitters, fixedFitters, fixedSize);
        }
    }
}
