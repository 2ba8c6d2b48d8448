/*
 * Test table that fills itself with 100 rows of random data and builds one of three column
 * layouts; each step can also be re-run from the component's context menu. Awake runs the base
 * setup, starts the gesture system, sets a column state key, builds the default columns, fills the
 * rows and then activates the table. Each nested column class maps one presenter value onto one
 * field of TestElementView through RefreshRowView, and GetField returns that field so the table
 * can position and size it.
 */
namespace ui6.tableView.test
{
    using System.Collections.Generic;
    using UnityEngine;

    public class TestTableView : TableView<TestDataPresenter, TestElementView>
    {
        [SerializeField]
        private GestureSystem2 gestureSystem;
         [SerializeField]
        private TestElementView elementPrefab;
        [SerializeField]
        private ColumnHeaderCheckboxTextView mainHeaderPrefab;
        [SerializeField]
        private ColumnTextHeaderView textHeaderPrefab;
         [SerializeField]
        private ColumnHeaderViewBase emptyHeaderPrefab;

        protected override void Awake()
        {
            // The base Awake runs first, before anything here uses the table.
            base.Awake();

            // The gesture system is given the table's handlers before it is switched on.
            this.gestureSystem.Refresh(GetGestureHandlers());
            this.gestureSystem.SetActive(true);

            // A fixed key string is passed to the column state holder before any columns are set.
            this.SetupColumnStateHolder("TEST_TABLEVIEW");
            // Columns are set up before the presenters are added, and the table is activated last.
            TestSetupColumnsAsDefault();
            this.TestSpawnTestView();
            this.IsActive = true;
        }

        [UnityEngine.ContextMenu("Tests/Spawn test view")]
        private void TestSpawnTestView()
        {
            var list = new List<TestDataPresenter>();
            // Builds 100 presenters. The name and description numbers fall in 0 to 9999, because
            // the upper bound of Random.Range for integers is exclusive. The date parts fall in 1
            // to 31, 1 to 12 and 2000 to 2023, and are not checked against each other.
            for (int i = 0; i < 100; i++)
            {
                var new_one = new TestDataPresenter(
                    string.Format("Item#{0}", UnityEngine.Random.Range(0, 10000)),
                    string.Format("Description {0}", UnityEngine.Random.Range(0, 10000)),
                    string.Format("{0}/{1}/{2}", UnityEngine.Random.Range(1, 32), UnityEngine.Random.Range(1, 13), UnityEngine.Random.Range(2000, 2024)),
                    elementPrefab
                );

                list.Add(new_one);
            }

            // Replaces the table's presenters with the new list in one call.
            this.RefreshPresenters(list);
        }

        [UnityEngine.ContextMenu("Tests/Columns/As default")]
        private void TestSetupColumnsAsDefault()
        {
            var columns = new List<ColumnPresenterBase<TestDataPresenter, TestElementView>>();



            // Headers are spawned under the middle header parent in every layout, including for
            // static columns.
            var col_name_header = this.mainHeaderPrefab.Spawn(this.headersMiddleParent);
            col_name_header.RefreshCaption("Name", true);
            col_name_header.OnClicked += () => {
                // The header click only logs an error message.
                Debug.LogError("Main checkbox clicked");
            };

            // Default width 150, and the column cannot be made narrower than 140.
            var col_name = new NameColumn(col_name_header, 150, 140);
            // The name column stays first, because it cannot be dragged.
            col_name.SetCanDrag(false);
            columns.Add(col_name);

            var col_description_header = this.textHeaderPrefab.Spawn(this.headersMiddleParent);
            col_description_header.Refresh("Description", true, ColumnTextHeaderView.ElementsAlign.Left);
            // Description starts 300 wide with a minimum of 20.
            columns.Add(new DescriptionColumn(col_description_header, 300, 20));

            var col_date_header = this.textHeaderPrefab.Spawn(this.headersMiddleParent);
            col_date_header.Refresh("Date", true, ColumnTextHeaderView.ElementsAlign.Left);
            var col_date = new DateColumn(col_date_header, 100, 20);
            // The date column keeps its width of 100, because it cannot be resized.
            col_date.SetCanResize(false);
            columns.Add(col_date);

            this.SetColumns(columns);
        }

        [UnityEngine.ContextMenu("Tests/Columns/With static right resizable")]
        private void TestSetupColumnsAsStaticRightResizable()
        {
            var columns = new List<ColumnPresenterBase<TestDataPresenter, TestElementView>>();



            var col_name_header = this.mainHeaderPrefab.Spawn(this.headersMiddleParent);
            col_name_header.RefreshCaption("Name", true);
            col_name_header.OnClicked += () => {
                Debug.LogError("Main checkbox clicked");
            };

            var col_name = new NameColumn(col_name_header, 150, 140);
            col_name.SetCanDrag(false);
            // Moves this column into the left side views, so its field is placed under the left
            // side transform.
            col_name.SetColumnPosition(ColumnPresenterBase.ColumnPositions.LeftStatic);
            col_name.SetCanDisable(false);
            columns.Add(col_name);

            var col_description_header = this.textHeaderPrefab.Spawn(this.headersMiddleParent);
            col_description_header.Refresh("Description", true, ColumnTextHeaderView.ElementsAlign.Left);
            columns.Add(new DescriptionColumn(col_description_header, 300, 20));

            var col_date_header = this.textHeaderPrefab.Spawn(this.headersMiddleParent);
            col_date_header.Refresh("Date", true, ColumnTextHeaderView.ElementsAlign.Left);
            var col_date = new DateColumn(col_date_header, 100, 20);
            col_date.SetCanResize(false);
            columns.Add(col_date);

            var test_header = this.emptyHeaderPrefab.Spawn(this.headersMiddleParent);
            var col_test = new TestColumn(test_header, 80, 20);
            // Here the right border is turned off on the column presenter.
            col_test.SetIsRightBorderEnabled(false);
            columns.Add(col_test);

            this.SetColumns(columns);
        }

        [UnityEngine.ContextMenu("Tests/Columns/With static right not resizable")]
        private void TestSetupColumnsAsStaticRightNotResizable()
        {
            var columns = new List<ColumnPresenterBase<TestDataPresenter, TestElementView>>();



            var col_name_header = this.mainHeaderPrefab.Spawn(this.headersMiddleParent);
            col_name_header.RefreshCaption("Name", true);
            col_name_header.OnClicked += () => {
                Debug.LogError("Main checkbox clicked");
            };

            var col_name = new NameColumn(col_name_header, 150, 140);
            col_name.SetCanDrag(false);
            col_name.SetColumnPosition(ColumnPresenterBase.ColumnPositions.LeftStatic);
            col_name.SetCanDisable(false);
            columns.Add(col_name);

            var col_description_header = this.textHeaderPrefab.Spawn(this.headersMiddleParent);
            col_description_header.Refresh("Description", true, ColumnTextHeaderView.ElementsAlign.Left);
            columns.Add(new DescriptionColumn(col_description_header, 300, 20));

            var col_date_header = this.textHeaderPrefab.Spawn(this.headersMiddleParent);
            col_date_header.Refresh("Date", true, ColumnTextHeaderView.ElementsAlign.Left);
            var col_date = new DateColumn(col_date_header, 100, 20);
            col_date.SetCanResize(false);
            columns.Add(col_date);

            var test_header = this.emptyHeaderPrefab.Spawn(this.headersMiddleParent);
            // Here the right border is turned off on the header view itself, not on the column
            // presenter.
            test_header.SetIsRightBorderEnabled(false);
            var col_test = new TestColumn(test_header, 80, 20);
            // The Test column keeps its width of 80, because it cannot be resized.
            col_test.SetCanResize(false);
            columns.Add(col_test);

            this.SetColumns(columns);
        }

        /// <summary>
        /// Shared base that passes the fixed column name and size limits through to
        /// ColumnPresenterBase.
        /// </summary>
        private abstract class ColumnPresenter : ColumnPresenterBase<TestDataPresenter, TestElementView>
        {
            public ColumnPresenter(string name, ColumnHeaderViewBase headerView, float defaultWidth, float minWidth)
                : base(name, headerView, defaultWidth, minWidth)
            {

            }
        }

        private class NameColumn : ColumnPresenter
        {
            public NameColumn(ColumnHeaderViewBase headerView, float defaultWidth, float minWidth)
                : base("Name", headerView, defaultWidth, minWidth)
            {

            }

            /// <summary>
            /// Writes both the text and the checkbox, so a spawned view shows the presenter's
            /// selection.
            /// </summary>
            public override void RefreshRowView(TestDataPresenter data, TestElementView view)
            {
                view.Name.text = data.Name;
                view.Name.isSelected = data.IsSelected;
            }

            public override ITableViewRowField GetField(TestElementView view)
            {
                return view.Name;
            }
        }

        private class DescriptionColumn : ColumnPresenter
        {
            public DescriptionColumn(ColumnHeaderViewBase headerView, float defaultWidth, float minWidth)
                : base("Description", headerView, defaultWidth, minWidth)
            {

            }

            public override void RefreshRowView(TestDataPresenter data, TestElementView view)
            {
                view.Description.text = data.Description;
            }

            public override ITableViewRowField GetField(TestElementView view)
            {
                return view.Description;
            }
        }

        private class DateColumn : ColumnPresenter
        {
            public DateColumn(ColumnHeaderViewBase headerView, float defaultWidth, float minWidth)
                : base("Date", headerView, defaultWidth, minWidth)
            {

            }

            public override void RefreshRowView(TestDataPresenter data, TestElementView view)
            {
                view.Date.text = data.Date;
            }

            public override ITableViewRowField GetField(TestElementView view)
            {
                return view.Date;
            }
        }

        private class TestColumn : ColumnPresenter
        {
            public TestColumn(ColumnHeaderViewBase headerView, float defaultWidth, float minWidth)
                : base("Test", headerView, defaultWidth, minWidth)
            {
                // Every Test column is pinned to the right static area, whichever layout creates
                // it.
                this.SetColumnPosition(ColumnPresenterBase.ColumnPositions.RightStatic);
            }

            public override void RefreshRowView(TestDataPresenter data, TestElementView view)
            {
                view.Test.text = data.Test;
            }

            public override ITableViewRowField GetField(TestElementView view)
            {
                return view.Test;
            }
        }
    }
}
