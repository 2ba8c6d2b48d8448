/*
 * Base for pooled table rows that can have left and right static side views, each instantiated
 * under its own parent. Init creates each side from its prefab only once and forwards side clicks
 * to OnClicked; later calls only reactivate the sides. The pool hooks AfterSpawn and BeforeRelease
 * show and hide the sides, SetPosition moves them along with the row, and GetFieldParent picks the
 * transform under which a column's field is placed.
 */
namespace ui6.tableView
{
    using System;
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.EventSystems;
    using ui7;

    public abstract class TableViewRowViewBase<ADD_ROW_VIEW> : BaseView5, ITableViewRowView where ADD_ROW_VIEW : RowAdditionalView
    {
        public event Action OnClicked;

        [SerializeField]
        protected ADD_ROW_VIEW leftSidePrefab;
        [SerializeField]
        protected ADD_ROW_VIEW rightSidePrefab;
        [SerializeField]
        protected Button clickArea;

        protected ADD_ROW_VIEW leftSide;
        protected ADD_ROW_VIEW rightSide;

        protected virtual void Awake()
        {
            // The click area is wired once per instance, so reuse from the pool adds no duplicate
            // listener.
            clickArea.onClick.AddListener(ClickHandler);
        }

        protected virtual void Update()
        {

        }

        public void Init(Transform leftSideParent, Transform rightSideParent)
        {
            // The null check on leftSide keeps a reused row from instantiating a second side view;
            // a null parent skips creating that side.
            if (leftSideParent != null && leftSide == null)
            {
                leftSide = Instantiate(this.leftSidePrefab, leftSideParent);
                leftSide.OnClicked += ClickHandler;
                InnerAddRowInit(leftSide);
            }

            if (rightSideParent != null && rightSide == null)
            {
                rightSide = Instantiate(this.rightSidePrefab, rightSideParent);
                rightSide.OnClicked += ClickHandler;
                InnerAddRowInit(rightSide);
            }

            // Reactivates sides that BeforeRelease hid when the row returned to the pool.
            if (leftSide != null)
            {
                leftSide.gameObject.SetActive(true);
            }

            if (rightSide != null)
            {
                rightSide.gameObject.SetActive(true);
            }
        }

        public virtual void SetIsInteractable(bool value)
        {
            this.leftSide?.SetIsInteractable(value);
            this.rightSide?.SetIsInteractable(value);
        }

        /// <summary>
        /// Called once for each side view when it is created, after its click is wired.
        /// </summary>
        protected virtual void InnerAddRowInit(ADD_ROW_VIEW addRow)
        {

        }

        public override void AfterSpawn()
        {
            base.AfterSpawn();

            if (this.leftSide != null)
            {
                this.leftSide.gameObject.SetActive(true);
            }

            if (this.rightSide != null)
            {
                this.rightSide.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Side views receive the same x and y as the row.
        /// </summary>
        public override void SetPosition(float x, float y)
        {
            base.SetPosition(x, y);
            if (this.leftSide != null)
            {
                this.leftSide.SetPosition(x, y);
            }
            if (this.rightSide != null)
            {
                this.rightSide.SetPosition(x, y);
            }
        }

        /// <summary>
        /// The side views are hidden together with the row's release, and AfterSpawn or Init shows
        /// them again.
        /// </summary>
        public override void BeforeRelease()
        {
            base.BeforeRelease();
            if (this.leftSide != null)
            {
                this.leftSide.gameObject.SetActive(false);
            }
            if (this.rightSide != null)
            {
                this.rightSide.gameObject.SetActive(false);
            }
        }

        public Transform GetFieldParent(ColumnPresenterBase.ColumnPositions columnPos)
        {
            // Middle columns go in the row's own container, and static columns go in the matching
            // side view. Any other position gives null.
            return columnPos switch {
                ColumnPresenterBase.ColumnPositions.Middle => thisContainer,
                ColumnPresenterBase.ColumnPositions.LeftStatic => this.leftSide.transform,
                ColumnPresenterBase.ColumnPositions.RightStatic => this.rightSide.transform,
                _ => null
            };
        }

        protected virtual void ClickHandler()
        {
            OnClicked?.Invoke();
        }
    }
}
