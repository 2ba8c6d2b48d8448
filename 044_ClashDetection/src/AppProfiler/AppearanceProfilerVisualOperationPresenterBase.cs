/*
 * Abstract base for visual-operation presenters. It exposes the view's drag handle and its drop
 * holder as RectTransforms, and returns null for both while no view exists.
 */
using ui6;
using UnityEngine;

namespace AppProfiler
{
    public abstract class AppearanceProfilerVisualOperationPresenterBase : Presenter<AppearanceProfilerElementVisualOperation>
    {

        public RectTransform GetActiveDragableRT()
        {
            return IsViewExist ? View.dragElement : null;
        }
        public RectTransform GetActiveDropTargetRT()
        {
            return IsViewExist ? View.Holder : null;
        }

        protected AppearanceProfilerVisualOperationPresenterBase(AppearanceProfilerElementVisualOperation prefab) : base(prefab)
        {
        }
    }
}
