/*
 * Filterable dropdown listing LevelMem entries for selection. Awake links the presenter list to a
 * list builder that creates views on demand, and connects a text filter whose changes mark
 * presenters as filtered. It also computes the maximum content height. RefreshAndOpen releases the
 * old presenters, builds one per level with the selected index marked, and opens. Clicking a level
 * raises OnLevelClicked and closes. Update keeps the layout's minimum height equal to the list
 * content height, capped at that maximum.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using static SceneBuilder;

namespace ui7.bottomToolbar
{
    public class DropdownLevels : DropdownWithCanvas
    {
        [Space]
        [SerializeField]
        private DropdownItemSimple itemPrefab;

        [SerializeField]
        private CustomHeightListBuilder5 listBuilder;

        [SerializeField]
        private SimpleFilterViewImpl5 filterView;

        [SerializeField]
        private int maxVisibleItemsInContent = 5;

        [SerializeField]
        private int itemPrefabHeight = 24;

        [SerializeField]
        private int contentSpacing = 6;

        [SerializeField]
        private LayoutElement contentLayout;

        /// <summary>
        /// The list builder was given this exact list instance in Awake, so it must be changed in
        /// place rather than reassigned.
        /// </summary>
        private List<LevelPresenter> levelPresenters = new List<LevelPresenter>();

        private FilterImpl<string> filter;
        private float lastScrollContentHeight;

        /// <summary>
        /// Height in pixels of maxVisibleItemsInContent rows with the spacing between them; content
        /// taller than this is capped.
        /// </summary>
        private int maxContentHeight;

        public event Action<LevelMem> OnLevelClicked;

        protected override void Awake()
        {
            base.Awake();

            // The list builder reads presenters through this holder and calls their Create,
            // SetPosition and Release as it draws.
            listBuilder.LinkList(new ElementsHolderCustom<LevelPresenter>(levelPresenters));

            filter = new FilterImpl<string>();
            filter.ConnectRequest(new StringFilterRequest5(filterView, 0));
            filter.OnFilterChanged += ReapplyFilter;
            // With the defaults, 5 * 24 + 6 * (5 - 1) = 144.
            maxContentHeight = maxVisibleItemsInContent * itemPrefabHeight + contentSpacing * (maxVisibleItemsInContent - 1);
        }

        private void Update()
        {
            // The 0.1 threshold skips layout writes when the height has not really changed.
            // Example: content 300 gives minHeight 144, and content 48 gives 48.
            if (Math.Abs(lastScrollContentHeight - listBuilder.scrollView.content.rect.height) > 0.1f)
            {
                lastScrollContentHeight = listBuilder.scrollView.content.rect.height;

                float value = Mathf.Min(lastScrollContentHeight, maxContentHeight);
                contentLayout.minHeight = value;
            }
        }

        public void RefreshAndOpen(ReadOnlyCollection<LevelMem> levels, int selectedIndex)
        {
            // Returns every existing view to the pool before the presenters are replaced.
            Clear();

            for (int i = 0; i < levels.Count; i++)
            {
                // A selectedIndex outside 0..Count-1, such as -1, leaves no row selected.
                SpawnPresenter(levels[i], i == selectedIndex);
            }

            // Marks the list for rebuild so the builder spawns views for the new presenters.
            listBuilder.SetDirty();

            Expanded = true;
            listBuilder.IsActive = true;
        }

        public void Close()
        {
            Expanded = false;
            listBuilder.IsActive = false;
        }

        private void SpawnPresenter(LevelMem level, bool select)
        {
            LevelPresenter p = new LevelPresenter(level, itemPrefab, select);
            // Each closure captures its own level, so a click reports that row's level.
            p.OnClicked += () => LevelClickedHandler(level);
            levelPresenters.Add(p);
        }

        private void LevelClickedHandler(LevelMem level)
        {
            OnLevelClicked?.Invoke(level);
            Close();
        }

        private void Clear()
        {
            foreach (LevelPresenter p in levelPresenters)
            {
                p.Release();
            }

            levelPresenters.Clear();
        }

        private void ReapplyFilter()
        {
            // With the filter inactive, every row is shown again; otherwise a row is hidden when
            // its Name fails the filter.
            if (filter.IsActive)
            {
                foreach (LevelPresenter p in levelPresenters)
                {
                    p.isFiltered = !filter.PassFilter(p.Name);
                }
            }
            else
            {
                foreach (LevelPresenter p in levelPresenters)
                {
                    p.isFiltered = false;
                }
            }

            listBuilder.SetDirty();
        }

        /// <summary>
        /// Presenter for one level row. It holds the data and selection flag and owns a pooled view
        /// only between Create and Release.
        /// </summary>
        private class LevelPresenter : IDrawableCustomHeight
        {
            private DropdownItemSimple prefab;
            private DropdownItemSimple view;
            private LevelMem data;
            private bool isSelected;

            public bool isFiltered { get; set; }
            public bool IsViewExist => view != null;
            /// <summary>
            /// Every row reports a fixed height of 24.
            /// </summary>
            public float height => 24;
            /// <summary>
            /// Falls back to an empty string when data is null, so the filter always gets a
            /// non-null name.
            /// </summary>
            public string Name => data?.name ?? string.Empty;

            public event Action OnClicked;

            public LevelPresenter(LevelMem data, DropdownItemSimple prefab, bool isSelected)
            {
                this.data = data;
                this.prefab = prefab;
                this.isSelected = isSelected;
            }

            /// <summary>
            /// Does nothing if a view already exists, so repeated calls never spawn duplicates.
            /// </summary>
            public void Create(Transform parent)
            {
                if (IsViewExist)
                {
                    return;
                }

                view = ElementsPool.Spawn(prefab, parent);

                SubscribeForEvents();
                RefreshView();
            }

            public void SetPosition(float x, float y)
            {
                if (!IsViewExist)
                {
                    return;
                }

                view.SetPosition(x, y);
            }

            public void Release()
            {
                if (!IsViewExist)
                {
                    return;
                }

                // Unsubscribes before returning the view to the pool, so a reused view never calls
                // back into this presenter.
                UnsubscribeFromEvents();
                ElementsPool.Release(view);
                view = null;
            }

            private void RefreshView()
            {
                if (!IsViewExist)
                {
                    return;
                }

                view.Refresh(data.name, false, isSelected);
            }

            private void SubscribeForEvents()
            {
                if (!IsViewExist)
                {
                    return;
                }

                view.OnClick += ClickHandler;
            }

            private void UnsubscribeFromEvents()
            {
                if (!IsViewExist)
                {
                    return;
                }

                view.OnClick -= ClickHandler;
            }

            private void ClickHandler()
            {
                OnClicked?.Invoke();
            }
        }
    }
}
