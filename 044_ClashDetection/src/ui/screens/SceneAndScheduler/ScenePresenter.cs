/*
 * Represents one scene tree node that pairs a main row (icon, name, expand button, checkbox) with
 * a row of extra column cells, each placed under its own parent transform. Views are created on
 * demand by Create and torn down by Release, while the node keeps its data, selection, expansion
 * and children. Events from both rows are forwarded as this node's events. A state aggregator
 * links the two rows' button controllers, and its combined hover state is applied to the column
 * row. Hierarchy level, column sizes, column order and Tick all recurse through Children.
 */
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using UnityEngine.Pool;

namespace ui.screens.SceneAndScheduler
{
    public class ScenePresenter : IScenePresenter, IDrawableCustomHeight, IDrawable, IFilterable, IHasHeight
    {
        public event Action OnClick;
        public event Action OnRightClick;
        public event Action OnCheckboxClick;
        public event Action OnExpandClick;

        Transform mainParent;
        Transform addParent;
        SceneMainPresenter mainPresenter;
        SceneAddContainerPresenter addPresenter;
        SelInspector.ButtonStatesAggregator stateAggregator;

        /// <summary>
        /// The user's and the app's expand states are kept apart, so a temporary expansion during a
        /// search does not overwrite the user's choice, which RefreshIsExpandedByUser restores.
        /// </summary>
        bool IsExpandedByUser;//expand state, that set by the user
        bool IsExpandedByApp;//expand state, that set by the app
        /// <summary>
        /// A node counts as having a view only when both rows exist.
        /// </summary>
        public bool IsViewExist => mainPresenter.IsViewExist && addPresenter.IsViewExist;
        public bool isFiltered { get; set; }
        public float height => HelperV5.UIElementHeight;
        public int HierarchyLevel { get; private set; } = 0;
        public CheckboxState SelectionState { get; set; }
        public IScenePresenter Parent => parent;
        /// <summary>
        /// The main presenter receives this list object in the constructor and reads it to decide
        /// whether to show the expand button.
        /// </summary>
        public List<ScenePresenter> Children { get; set; } = new List<ScenePresenter>();
        public HeadData data { get; set; }
        public bool IsSelected { get; set; }
        public bool IsExpanded { get; set; }
        public ScenePresenter parent { get; private set; }

        /// <summary>
        /// Starts true; SetIsFinded sets isFiltered to its negation.
        /// </summary>
        bool IsFinded = true;
        public ScenePresenter(HeadData data, Transform mainParent, Transform addParent, SceneMainElement mainEltPrefab, SceneAddContainerElement addEltPrefab)
        {
            this.data = data;
            this.mainParent = mainParent;
            this.addParent = addParent;
            var spr = HelperV5.GetIconForEntity(data.entity, false);
            mainPresenter = new SceneMainPresenter(mainEltPrefab, data.Name, spr, Children);
            addPresenter = new SceneAddContainerPresenter(addEltPrefab);

            stateAggregator = new SelInspector.ButtonStatesAggregator();
            stateAggregator.OnRefreshEvent += StateAggregator_OnRefreshed;

            mainPresenter.OnClick += () => OnClick?.Invoke();
            mainPresenter.OnRightClick += () => OnRightClick?.Invoke();
            mainPresenter.OnCheckboxClick += () => OnCheckboxClick?.Invoke();
            mainPresenter.OnExpandBtnClick += () => OnExpandClick?.Invoke();

            addPresenter.OnClick += () => OnClick?.Invoke();
            addPresenter.OnRightClick += () => OnRightClick?.Invoke();

            // Initial selection follows whether the data is loaded.
            SetIsSelected(data.IsLoaded);
            // Column value changes raised by the data are pushed straight to the column row's cell
            // for that column type.
            data.OnColumnDataChanged += (ColumnType type, string value) => { addPresenter?.SetData(type, value); };
        }
        public ColumnData[] GetColumnsData() => addPresenter.datas;
        public void SetName(string name)
        {
            data.Name = name;
            mainPresenter.SetName(name);
        }
        public void SetIsFinded(bool value)
        {
            IsFinded = value;
            RefreshIsFiltered();
        }
        void RefreshIsFiltered()
        {
            isFiltered = !IsFinded;
        }

        public void SetSelectionState(CheckboxState state)
        {
            SelectionState = state;
            mainPresenter.SetSelectionState(state);
        }
        public void SetParent(ScenePresenter parent)
        {
            this.parent = parent;
            // The level derives from the parent's, and SetHierarchyLevel passes it down. A parent
            // at level 2 makes this node 3 and its children 4.
            SetHierarchyLevel(parent.HierarchyLevel + 1);
        }

        public void RefreshSize(float[] array)
        {
            // The same width array is applied to every node in the subtree.
            addPresenter.RefreshSize(array);
            foreach (ScenePresenter child in Children)
            {
                child.RefreshSize(array);
            }
        }

        public void RefreshDataOrder(List<ColumnPresenter> columns)
        {
            // Builds one cell per column in the current column order. The value is what each
            // column extracts from this node's data, and the width, alignment and type come from
            // the column itself. The result is then applied to this node and, recursively, to
            // every descendant.
            ColumnData[] columnDatas = new ColumnData[columns.Count];
            for (int i = 0; i < columnDatas.Length; i++)
            {
                ColumnPresenter.Data datasForColumn = columns[i].GetHeadColumnData(data);
                columnDatas[i] = new ColumnData()
                {
                    Value = datasForColumn.Value,
                    Width = columns[i].Width,
                    AlignTextOnLeftSide = columns[i].TextOnLeftSide,
                    Type = columns[i].Type
                };
            }
            addPresenter.RefreshData(columnDatas);
            foreach (ScenePresenter child in Children)
            {
                child.RefreshDataOrder(columns);
            }
        }
        public void SetHierarchyLevel(int lvl)
        {
            HierarchyLevel = lvl;
            mainPresenter.SetHierarchyLevel(lvl);
            foreach (ScenePresenter child in Children)
            {
                child.SetHierarchyLevel(lvl + 1);
            }
        }
        void StateAggregator_OnRefreshed(bool value)
        {
            if (IsViewExist)
            {
                addPresenter.SetIsHover(value);
            }
        }
        public void Tick()
        {
            // Children tick before this node's aggregator does.
            foreach (ScenePresenter child in Children)
            {
                child.Tick();
            }
            stateAggregator.Tick();//mouse over AddView or mainView
        }


        public void Create(Transform parent)
        {
            //for expand itself presenter we may create wiout parent
            if (IsViewExist == false)
            {
                mainPresenter.Create(mainParent);
                addPresenter.Create(addParent);
                // The pooled list is returned to the pool when the using declaration leaves scope
                // at the end of this block.
                using var _ = CollectionPool<List<SelInspector.IStateAggregatorElement>, SelInspector.IStateAggregatorElement>.Get(out var cont);
                cont.Add(mainPresenter.GetButtonController());
                cont.Add(addPresenter.GetButtonController());
                stateAggregator.LinkControllers(cont);
            }
        }
        public void Release()
        {
            // The aggregator unlinks its controllers before the rows are released, and the column
            // row is reset before its own release.
            if (IsViewExist)
            {
                stateAggregator.Clear();
                mainPresenter.Release();
                addPresenter.ResetBeforeRelease();
                addPresenter.Release();
            }
        }
        public void SetPosition(float x, float y)
        {
            mainPresenter.SetPosition(x, y);
            addPresenter.SetPosition(x, y);
        }

        public void SetIsSelected(bool value)
        {
            IsSelected = value;
            mainPresenter.SetIsSelected(value);
            addPresenter.SetIsSelected(value);
        }

        public void RefreshIsExpandedByUser()
        {
            // Restores through the user path, so the stored user choice becomes the visible
            // expansion again in place of the app's.
            SetIsExpanded(IsExpandedByUser, true);
        }

        /// <summary>
        /// Only the matching flag is stored, but IsExpanded and the row always follow the latest
        /// call from either source. For example, if the user expanded a row and a search then
        /// collapses it as the app, IsExpanded is false while IsExpandedByUser stays true until
        /// restored.
        /// </summary>
        public void SetIsExpanded(bool value, bool byUser)
        {
            if (byUser) IsExpandedByUser = value;
            else IsExpandedByApp = value;
            IsExpanded = value;//factial expand state
            mainPresenter.SetIsExpanded(value);
        }

        public IEnumerable<IScenePresenter> GetEnumerationOfChildren()
        {
            // Yields direct children only; grandchildren are not included.
            foreach (ScenePresenter child in Children)//not expanded childrens included.
            {
                yield return child;
            }
        }
    }
}
