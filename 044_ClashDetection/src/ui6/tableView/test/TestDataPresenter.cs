/*
 * Test row presenter that holds name, description, date and fixed test text, plus a selection flag
 * mirrored to its view's checkbox. Views are spawned from and released to ElementsPool. The
 * checkbox handler is attached on spawn and detached on release, so a pooled view does not keep
 * calling a presenter it no longer belongs to.
 */
namespace ui6.tableView.test
{
    using UnityEngine;

    public class TestDataPresenter : TableView<TestDataPresenter, TestElementView>.TableViewBasePresenter
    {
        public string Name;
        public string Description;
        public string Date;
        public string Test = "<<<TEST";
        private bool isSelected;
        private TestElementView prefab;
        private TestElementView view;

        /// <summary>
        /// The setter writes to the checkbox only while a view exists. A newly spawned view gets
        /// its checkbox set through RefreshColumnsView, by the Name column.
        /// </summary>
        public bool IsSelected
        {
            set {
                this.isSelected = value;
                if (this.IsViewExist)
                {
                    this.view.Name.isSelected = value;
                }
            }
            get => this.isSelected;
        }
        public override bool IsViewExist => this.view != null;
        /// <summary>
        /// Every test row is 48 high.
        /// </summary>
        public override float height => 48;

        public TestDataPresenter(string name, string description, string date, TestElementView prefab)
        {
            this.Name = name;
            this.Description = description;
            this.Date = date;
            this.prefab = prefab;
        }

        public override void SetPosition(float x, float y)
        {
            if (this.IsViewExist)
            {
                view.SetPosition(x, y);
            }
        }

        protected override void CreateView(Transform parent)
        {
            // The guard prevents spawning a second view and attaching the handler twice.
            if (!this.IsViewExist)
            {
                this.view = ElementsPool.Spawn<TestElementView>(this.prefab, parent);
                this.view.Name.checkbox.StateChanged += CheckboxClickedHandler;
            }
        }

        protected override void ReleaseView()
        {
            if (this.IsViewExist)
            {
                // Hides the side views before the row goes back to the pool.
                view.BeforeRelease();
                view.Name.checkbox.StateChanged -= CheckboxClickedHandler;
                ElementsPool.Release<TestElementView>(this.view, false);
                this.view = null;
            }
        }

        protected override void RefreshColumnsView()
        {
            if (this.IsViewExist)
            {
                tableViewContext.RefreshRowView(this, this.view);
            }
        }

        protected override void InitView(Transform leftParent, Transform rightParent)
        {
            // Relies on CreateView having already assigned the view.
            this.view.Init(leftParent, rightParent);
        }

        private void CheckboxClickedHandler(CheckboxStatesEnum _)
        {
            // The flag is toggled whatever checkbox state is reported, and the setter then writes
            // the result back to the checkbox.
            IsSelected = !IsSelected;
        }
    }
}
