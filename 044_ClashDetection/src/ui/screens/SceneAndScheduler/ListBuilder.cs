/*
 * Virtualizes the scene tree shown in the main scroll view. Only rows whose top lies inside the
 * viewport plus a 100-unit margin have views, and every other row's view is released. Each frame,
 * Update checks for a viewport height change or scroll movement. If either happened, or SetDirty
 * was called, it walks the tree from the rows given to LinkList in display order, adding up row
 * heights to place visible rows, and finally sets the total content height.
 */
using System.Collections.Generic;
using UnityEngine;
using SSet;

namespace ui.screens.SceneAndScheduler
{
    public class ListBuilder : MonoBehaviour
    {
        [SerializeField] LinkedScrolls linkedScrolls;

        List<ScenePresenter> topLevelPresenters;

        public bool IsActive;

        private bool isDirty;
        /// <summary>
        /// Extra distance above and below the viewport within which rows keep their views, so rows
        /// near the edge exist before they scroll in.
        /// </summary>
        private float renderDistance = 100f;
        private float lastContentPosition;
        /// <summary>
        /// -1 means no height has been measured yet, so the first measurement does not mark the
        /// list dirty.
        /// </summary>
        private float lastViewportHeight = -1;

        public void LinkList(List<ScenePresenter> presenters)
        {
            topLevelPresenters = presenters;
        }

        public void SetDirty()
        {
            isDirty = true;
        }

        public void ForceRefresh()
        {
            isDirty = true;
            Refresh();
        }

        void Update()
        {
            float viewportHeight = linkedScrolls.mainScroll.viewport.rect.height;
            if (lastViewportHeight != viewportHeight)
            {
                if (lastViewportHeight != -1)
                {
                    SetDirty();
                }
                lastViewportHeight = viewportHeight;
            }
            Refresh();
        }

        void Refresh()
        {
            if (!IsActive)
            {
                return;
            }

            float normalizedPosition = linkedScrolls.mainScroll.verticalNormalizedPosition;

            // Scroll changes under 0.0001 in normalized position are ignored unless the list is
            // dirty.
            if (isDirty || Mathf.Abs(lastContentPosition - normalizedPosition) >= 0.0001f)
            {
                // Overscroll outside 0..1 is clamped back, and the clamped value is stored so the
                // next frame does not treat it as movement.
                if (normalizedPosition < 0 || normalizedPosition > 1)
                {
                    linkedScrolls.mainScroll.verticalNormalizedPosition = Mathf.Clamp01(normalizedPosition);
                }
                isDirty = false;
                lastContentPosition = linkedScrolls.mainScroll.verticalNormalizedPosition; 
                RefreshVisibility();
            }
        }

        private void RefreshVisibility()
        {
            // TopOffset 500 and a viewport height of 400 give a window from 400 to 1000.
            float minY = linkedScrolls.mainScroll.TopOffset() - renderDistance;
            float maxY = linkedScrolls.mainScroll.TopOffset() + linkedScrolls.mainScroll.viewport.rect.height + renderDistance;

            float currentContentHeight = 0;
            foreach (var item in topLevelPresenters)
            {
                currentContentHeight = CheckState(item, currentContentHeight, minY, maxY);
            }
            linkedScrolls.SetContentHeight(currentContentHeight);
        }

        /// <summary>
        /// Returns y after this presenter and its shown subtree. Filtered rows take no height and
        /// lose their views along with all descendants. Only a row's top y is tested against the
        /// window. A collapsed row releases its children's views and adds no height for them.
        /// </summary>
        private float CheckState(ScenePresenter presenter, float y, float minY, float maxY)
        {
            if (presenter.isFiltered)
            {
                ReleaseSelfAndChilds(presenter);
                return y;
            }

            if (minY <= y && maxY >= y)
            {
                if (!presenter.IsViewExist)
                {
                    presenter.Create(null);
                }
                presenter.SetPosition(0, y);
            } else if (presenter.IsViewExist)
            {
                presenter.Release();
            }

            y += presenter.height;

            if (presenter.IsExpanded)
            {
                foreach (var child in presenter.Children)
                {
                    y = CheckState(child, y, minY, maxY);
                }
            } else
            {
                foreach (var child in presenter.Children)
                {
                    ReleaseSelfAndChilds(child);
                }
            }

            return y;
        }

        private void ReleaseSelfAndChilds(ScenePresenter presenter)
        {
            if (presenter.IsViewExist)
            {
                presenter.Release();
            }
            foreach (var child in presenter.Children)
            {
                ReleaseSelfAndChilds(child);
            }
        }
    }
}
