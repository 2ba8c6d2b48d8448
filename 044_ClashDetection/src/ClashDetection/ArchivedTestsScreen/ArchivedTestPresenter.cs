/*
 * Turns one archived clash test into a two-part table row and manages that row's views.
 * ArchivedTestData copies the test's fields once, taking deletion time and author from the test's
 * revision and converting times to local time. The presenter then formats the captions once in its
 * constructor, so the row and the search filter reuse the same strings. Create spawns the main and
 * add views, fills them and links their button controllers and click events; Release unhooks them
 * and returns both views to ElementsPool, while the selection stays in IsSelected.
 */
using System;
using System.Collections.Generic;
using ClashDetection.ClashTestRevision;
using static Evvirel.Clashes.ClashesAPI;
using SelInspector;
using ui6;
using UnityEngine;
using UnityEngine.Pool;
using aux;

namespace ClashDetection.ArchivedTestsScreen
{
    /// <summary>
    /// Snapshot of an archived test; it also keeps the test object itself in ClashTest.
    /// </summary>
    public struct ArchivedTestData
    {
        public string Name;
        public int Number;
        public DateTime DeletedAt;
        public string DeletedBy;
        public DateTime CreatedAt;
        public string CreatedBy;
        public int TotalClashes;
        public int ClashGroupsTotal;
        public int ClashGroupsClashing;
        public int Issues;

        public IClashesTest ClashTest;

        public ArchivedTestData(IClashesTest test)
        {
            ClashTest = test;

            Name = test.Name;
            Number = test.Revision.Number;
            DeletedAt = test.Revision.Created.ToLocalTime();
            DeletedBy = test.Revision.Autor;
            CreatedAt = test.Created.ToLocalTime();
            CreatedBy = test.Autor;
            // Total clashes counts both clashing and resolved ones; with 5 clashing and 3 resolved
            // it holds 8.
            TotalClashes = test.Revision.Stat.ClashesClashing + test.Revision.Stat.ClashesResolved;
            // The groups total likewise adds clashing and resolved groups, and the clashing count
            // is kept separately for the total/clashing caption.
            ClashGroupsTotal = test.Revision.Stat.GroupsClashing + test.Revision.Stat.GroupsResolved;
            ClashGroupsClashing = test.Revision.Stat.GroupsClashing;
            Issues = test.Revision.Stat.Issue;
        }
    }

    public class ArchivedTestPresenter : IDrawableCustomHeight
    {
        public event Action OnToggleClicked;
        public event Action OnClicked;

        /// <summary>
        /// Views exist only as a pair; every view call below is guarded by this, so a presenter
        /// without views can still take selection and position calls.
        /// </summary>
        public bool IsViewExist => mainView != null && addView != null;
        public bool isFiltered { get; set; }
        public float height => 32;

        public ArchivedTestData Data;
        public bool IsSelected { get; private set; } = false;
        public string NumberCaption { get; private set; }
        public string DeletedAtDateCaption { get; private set; }
        public string DeletedAtTimeCaption { get; private set; }
        public string DeletedByCaption { get; private set; }
        public string CreatedAtDateCaption { get; private set; }
        public string CreatedAtTimeCaption { get; private set; }
        public string CreatedByCaption { get; private set; }

        private ButtonStatesAggregator buttonsStateAggregator = new ButtonStatesAggregator();
        private Context context;

        public struct Context
        {
            public ArchivedTestAddView AddViewPrefab;
            public ArchivedTestMainView MainViewPrefab;
            public Transform AddViewParent;

            public List<HeaderPresenter> Headers;
        }

        private ArchivedTestMainView mainView;
        private ArchivedTestAddView addView;

        public ArchivedTestPresenter(ArchivedTestData data, Context context)
        {
            this.context = context;
            Data = data;
            NumberCaption = data.Number.ToString();
            // Date and time are formatted without another local conversion because
            // ArchivedTestData already applied ToLocalTime.
            DeletedAtDateCaption = MarkersHelperShared.GetDateStringNoLocalConvert(Data.DeletedAt);
            DeletedAtTimeCaption = MarkersHelperShared.GetTimeStringNoLocalConvert(Data.DeletedAt);
            DeletedByCaption = MarkersHelperShared.GetUserName(Data.DeletedBy);
            CreatedAtDateCaption = MarkersHelperShared.GetDateStringNoLocalConvert(Data.CreatedAt);
            CreatedAtTimeCaption = MarkersHelperShared.GetTimeStringNoLocalConvert(Data.CreatedAt);
            CreatedByCaption = MarkersHelperShared.GetUserName(Data.CreatedBy);
        }

        /// <summary>
        /// The flag is kept even without views, so RefreshView applies it when the row is created
        /// later.
        /// </summary>
        public void SetIsSelected(bool value)
        {
            IsSelected = value;

            if (IsViewExist)
            {
                mainView.SetIsSelected(value);
                addView.SetIsSelected(value);
            }
        }

        public void RefreshColumnsSizeAndPosition()
        {
            if (IsViewExist)
            {
                addView.RefreshSizeAndPositions(context.Headers);
            }
        }

        /// <summary>
        /// Does nothing if views already exist, so repeated calls never spawn a second pair;
        /// captions and column layout are applied before events are linked.
        /// </summary>
        public void Create(Transform parent)
        {
            if (IsViewExist == false)
            {
                mainView = context.MainViewPrefab.Spawn(parent);
                addView = context.AddViewPrefab.Spawn(context.AddViewParent);
                RefreshView();
                SubscribeToEvents();
            }
        }

        /// <summary>
        /// Unsubscribes before returning the views to the pool, so a reused view carries no handler
        /// pointing at this presenter.
        /// </summary>
        public void Release()
        {
            if (IsViewExist)
            {
                UnsubscribeFromEvents();
                ElementsPool.Release(mainView, false);
                ElementsPool.Release(addView, false);
                mainView = null;
                addView = null;
            }
        }

        private void RefreshView()
        {
            if (IsViewExist)
            {
                mainView.SetIsSelected(IsSelected);
                mainView.Refresh(Data.Name);

                addView.SetIsSelected(IsSelected);
                addView.SetNumberCaption(NumberCaption);
                addView.SetDeletedAtCaption(DeletedAtDateCaption, DeletedAtTimeCaption);
                addView.SetDeletedByCaption(DeletedByCaption);
                addView.SetCreatedAtCaption(CreatedAtDateCaption, CreatedAtTimeCaption);
                addView.SetCreatedByCaption(CreatedByCaption);
                addView.SetToltalClashesCaption(Data.TotalClashes.ToString());
                // Clash groups show as total/clashing; 7 total with 2 clashing reads 7/2.
                addView.SetClashGroupsCaption($"{Data.ClashGroupsTotal}/{Data.ClashGroupsClashing}");
                addView.SetIssuesCaption(Data.Issues.ToString());

                // Columns are laid out last, from the shared header list in the context.
                RefreshColumnsSizeAndPosition();
            }
        }

        private void SubscribeToEvents()
        {
            if (IsViewExist)
            {
                // The list comes from ListPool and goes back to it when the using block ends.
                using (ListPool<IStateAggregatorElement>.Get(out var toAggregate))
                {
                    toAggregate.Add(mainView.GetButtonController());
                    toAggregate.Add(addView.GetButtonStateController());
                    // Links both halves' button state controllers in one aggregator;
                    // UnsubscribeFromEvents clears it again.
                    buttonsStateAggregator.LinkControllers(toAggregate);

                    // Clicks on either half raise the same OnClicked; only the main view has a
                    // toggle.
                    mainView.OnClicked += ClickHandler;
                    mainView.OnToggleClicked += ToggleClickHandler;
                    addView.OnClicked += ClickHandler;
                }
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (IsViewExist)
            {
                buttonsStateAggregator.Clear();
                mainView.OnClicked -= ClickHandler;
                mainView.OnToggleClicked -= ToggleClickHandler;
                addView.OnClicked -= ClickHandler;
            }
        }

        private void ClickHandler()
        {
            OnClicked?.Invoke();
        }

        private void ToggleClickHandler()
        {
            OnToggleClicked?.Invoke();
        }

        /// <summary>
        /// Rows are placed downward from the top: y is negated, so y 64 gives an anchored y of -64
        /// for both halves.
        /// </summary>
        public void SetPosition(float x, float y)
        {
            if (IsViewExist)
            {
                mainView.SetPosition(x, -y);
                addView.SetPosition(x, -y);
            }
        }
    }
}
