/*
 * Lays out the shared presenter list as a grid inside a ScrollRect. Views exist only for rows near
 * the viewport, and the rest are released. Update redraws at most every 0.2 seconds, and only when
 * the list was marked dirty or the scroll offset moved by 10 or more. A dirty mark is handled on
 * the next frame. The newest presenter, the list's last element, gets grid index 0 at the top
 * left.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public class RecentColorListBuilder : MonoBehaviour
{
    public bool IsActive;

    [SerializeField]
    private ScrollRect scrollRect;

    private float updateInterval = 0.2f;

    private float nextUpdateTime;

    private float lastScrollPos;

    private int renderDistance = 100;

    private RectTransform content;

    private bool isDirty;

    private List<RecentColorPresenter> presenters;

    private Vector2 offsets => RuntimePropertiesShared.IsTablet.Value ? Vector2.zero : Vector2.one;

    private int elementsPerRow => RuntimePropertiesShared.IsTablet.Value ? 6 : 7;

    private void Awake()
    {
        content = scrollRect.content;
    }

    public void LinkList(List<RecentColorPresenter> _presenters)
    {
        presenters = _presenters;
    }

    public void SetIsDirty()
    {
        isDirty = true;
    }

    private void Update()
    {
        // LinkList must run before the first Update. While the list is empty nothing is redrawn,
        // so the content keeps its last size.
        if (presenters.Count == 0 || !IsActive)
        {
            return;
        }

        if (isDirty || nextUpdateTime <= Time.time)
        {
            // The timer restarts even when the scroll check below skips the redraw.
            nextUpdateTime = Time.time + updateInterval;

            var scrollPos = UIHelperShared.TopOffset(scrollRect);
            if (!isDirty && Mathf.Abs(scrollPos - lastScrollPos) < 10)
            {
                return;
            }

            isDirty = false;
            lastScrollPos = scrollPos;

            RefreshVisibility();
        }
    }

    #region VISIBILITY

    private void RefreshVisibility()
    {
        if (presenters.Count > 0)
        {
            var bottomY = UIHelperShared.TopOffset(scrollRect);
            // The visible band extends 100 units above and below the viewport.
            float visTop = bottomY - renderDistance;
            float visBottom = bottomY + scrollRect.viewport.rect.height + renderDistance;

            float widthPerRow = -1;
            float height = 0f;

            var i = presenters.Count - 1;

            foreach (var presenter in presenters)
            {
                if (widthPerRow == -1)
                {
                    // Cell size comes from the first presenter; every presenter's height depends
                    // only on the platform.
                    widthPerRow = presenter.height;
                }

                // For example, on a phone (7 per row, cell 30, gap 1), i=9 gives column 2 and row
                // 1, so x = 60+2 = 62 and y = 30+1 = 31.
                float posX = (i % elementsPerRow) * widthPerRow + ((i % elementsPerRow) * offsets.x);
                float posY = Mathf.Floor((i / elementsPerRow)) * widthPerRow + (Mathf.Floor((i / elementsPerRow)) * offsets.y);

                var currentPresenter = presenter;

                if (posY < visTop || posY > visBottom)
                {
                    if (currentPresenter.IsViewExist)
                    {
                        currentPresenter.Release();
                    }
                }
                else
                {
                    UpdateElement(posX, posY, currentPresenter);
                }

                i--;

                height = Mathf.Max(height, posY);
            }

            // Content height is the lowest row's top plus one cell.
            height += widthPerRow;
            content.sizeDelta = new Vector2(content.sizeDelta.x, height);
        }
    }

    private void Release(RecentColorPresenter presenter)
    {
        if (presenter.IsViewExist)
        {
            presenter.Release();
        }
    }

    private void UpdateElement(float x, float y, RecentColorPresenter presenter)
    {
        if (!presenter.IsViewExist)
        {
            // The view is created under content the first time its presenter comes into range.
            presenter.Create(content);
        }

        presenter.SetPosition(x, y);
    }

    #endregion
}
