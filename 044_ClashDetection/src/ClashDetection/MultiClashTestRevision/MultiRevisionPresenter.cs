/*
 * Presents one revision as a two-part table row: a name half and a column half, spawned from
 * prefabs and laid out by the shared headers. The constructor caches the number, date, time and
 * author captions and the archived and local-changes flags from RevisionData, which both the view
 * and the search filter read. Create spawns both views, links their button state controllers,
 * fills them by one of three layouts and subscribes to clicks. Release reverses this and returns
 * the views to ElementsPool. Selection is tracked even while no views exist.
 */
using System;
using System.Collections.Generic;
using ClashDetection.ClashTestRevision;
using SelInspector;
using ui6;
using UnityEngine;
using UnityEngine.Pool;

namespace ClashDetection.MultiClashTestRevision
{
    public class MultiRevisionPresenter : IDrawableCustomHeight
    {
        public event Action OnClicked;

        /// <summary>
        /// Both views are created and released together; most view calls check this first.
        /// </summary>
        public bool IsViewExist => mainView != null && addView != null;
        
        public bool isFiltered { get; set; }
        /// <summary>
        /// Fixed row height of 32, used by the drawing list.
        /// </summary>
        public float height => 32;

        public bool IsSelected { get; private set; } = false;
        public string Name => Data.Name;
        public string NumberCaption { get; private set; }
        public string DateCaption { get; private set; }
        public string TimeCaption { get; private set; }
        public string Author { get; private set; }
        public bool IsArchived { get; private set; }
        public bool IsLocalChanges { get; private set; }
        
        public RevisionData Data;

        /// <summary>
        /// Prefabs come from the constructor, while the context supplies the parent for the column
        /// half and the headers.
        /// </summary>
        private MultiRevisionMainView mainViewPrefab;
        private MultiRevisionAddView addViewPrefab;
        private MultiRevisionMainView mainView;
        private MultiRevisionAddView addView;

        private ButtonStatesAggregator buttonStateAggregator;

        private Context context;

        public MultiRevisionPresenter(RevisionData data, MultiRevisionMainView mainPrefab, MultiRevisionAddView addPrefab, Context context)
        {
            this.Data = data;
            this.context = context;
            mainViewPrefab = mainPrefab;
            addViewPrefab = addPrefab;
            buttonStateAggregator = new ButtonStatesAggregator();

            NumberCaption = data.Number.ToString();
            // LocalDateTime is formatted as is, without a further local conversion.
            DateCaption = MarkersHelperShared.GetDateStringNoLocalConvert(Data.LocalDateTime);
            TimeCaption = MarkersHelperShared.GetTimeStringNoLocalConvert(Data.LocalDateTime);
            Author = data.Author;
            IsArchived = data.IsArchived;
            IsLocalChanges = data.IsLocalChanges;
        }

        /// <summary>
        /// On a language change only the compatibility caption is re-read from the data; captions
        /// cached in the constructor stay as they are.
        /// </summary>
        public void LocalizationChangedHandler()
        {
            if (IsViewExist)
            {
                addView.SetCompatibilityCaption(Data.GetCompatibilityCaption());
            }
        }

        public void SetIsSelected(bool value)
        {
            IsSelected = value;

            if (IsViewExist)
            {
                mainView.SetIsSelected(value);
                addView.SetIsSelected(value);
            }
        }

        /// <summary>
        /// Skips when views exist, so repeated calls spawn nothing; controllers are linked before
        /// the views are filled and click handlers attached.
        /// </summary>
        public void Create(Transform parent)
        {
            if (IsViewExist == false)
            {
                mainView = mainViewPrefab.Spawn(parent);
                addView = addViewPrefab.Spawn(context.AddViewParent);

                // The buffer is a pooled list, returned when the using block ends.
                using (ListPool<IStateAggregatorElement>.Get(out var buffer))
                {
                    buffer.Add(mainView.GetButtonStateController());
                    buffer.Add(addView.GetButtonStateController());
                    buttonStateAggregator.LinkControllers(buffer);

                    RefreshView();
                    SubscribeToEvents();
                }
            }
        }

        /// <summary>
        /// Handlers are removed before the views go back to the pool, and the aggregator is cleared
        /// only after that, leaving the presenter with no views and no links.
        /// </summary>
        public void Release()
        {
            if (IsViewExist == true)
            {
                UnsubscribeFromEvents();
                ElementsPool.Release(mainView, false);
                ElementsPool.Release(addView, false);
                mainView = null;
                addView = null;

                buttonStateAggregator.Clear();
            }
        }

        /// <summary>
        /// Local changes take priority over archived, and archived over a normal revision; a
        /// revision flagged as both is shown as local changes.
        /// </summary>
        private void RefreshView()
        {
            if (Data.IsLocalChanges)
            {
                RefreshViewAsLocalChanges();
                return;
            }

            if (Data.IsArchived)
            {
                RefreshViewAsArchived();
                return;
            }

            RefreshViewAsNormal();
        }

        private void RefreshViewAsLocalChanges()
        {
            if (IsViewExist)
            {
                mainView.SetCaption(Data.Name);
                mainView.SetIsSelected(IsSelected);
                addView.SetIsSelected(IsSelected);

                // Shows the local-changes line and caption and blanks the number, instead of
                // filling in the date and number.
                addView.SetAsLocalChanges();
                addView.SetAuthorCaption(Data.Author);
                addView.SetTotalClashesCaption(Data.TotalClashes.ToString());
                // The caption reads ClashGroups/Clashing, so 10 and 4 give 10/4.
                addView.SetClashGroupsCaption($"{Data.ClashGroups}/{Data.Clashing}");
                addView.SetIssuesCaption(Data.Issues.ToString());
                addView.SetCompatibilityCaption(Data.GetCompatibilityCaption());
                addView.SetIsSelected(IsSelected);
                addView.SetIsPassive(Data.IsArchived);
                RefreshColumnsSizeAndPosition();
            }
        }

        private void RefreshViewAsNormal()
        {
            if (IsViewExist)
            {
                mainView.SetCaption(Name);
                mainView.SetIsSelected(IsSelected);

                // Setting the number and date first switches off any local-changes line and
                // caption left on this view.
                addView.SetNumberCaption(Data.Number.ToString());
                addView.SetDayTimeCaption(DateCaption, TimeCaption);
                addView.SetAuthorCaption(Data.Author);
                addView.SetTotalClashesCaption(Data.TotalClashes.ToString());
                addView.SetClashGroupsCaption($"{Data.ClashGroups}/{Data.Clashing}");
                addView.SetIssuesCaption(Data.Issues.ToString());
                addView.SetIsSelected(IsSelected);
                addView.SetIsPassive(Data.IsArchived);

                addView.SetCompatibilityCaption(Data.GetCompatibilityCaption());
                RefreshColumnsSizeAndPosition();
            }
        }

        private void RefreshViewAsArchived()
        {
            if (IsViewExist)
            {
                mainView.SetCaption(Name);
                mainView.SetIsSelected(IsSelected);

                addView.SetNumberCaption(Data.Number.ToString());
                addView.SetDayTimeCaption(DateCaption, TimeCaption);
                addView.SetAuthorCaption(Data.Author);
                // Archived revisions keep their number, date and author but show empty clash,
                // group and issue counts.
                addView.SetTotalClashesCaption(string.Empty);
                addView.SetClashGroupsCaption(string.Empty);
                addView.SetIssuesCaption(string.Empty);
                addView.SetIsSelected(IsSelected);
                addView.SetIsPassive(Data.IsArchived);

                addView.SetCompatibilityCaption(Data.GetCompatibilityCaption());
                RefreshColumnsSizeAndPosition();
            }
        }

        public void RefreshColumnsSizeAndPosition()
        {
            if (IsViewExist)
            {
                addView.RefreshSizeAndPositions(context.Headers);
            }
        }

        private void SubscribeToEvents()
        {
            if (IsViewExist)
            {
                mainView.OnClicked += ClickHandler;
                addView.OnClicked += ClickHandler;
            }
        }

        /// <summary>
        /// Called only from Release after its view check, so both views are present here.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            mainView.OnClicked -= ClickHandler;
            addView.OnClicked -= ClickHandler;
        }

        private void ClickHandler()
        {
            OnClicked?.Invoke();
        }

        /// <summary>
        /// y is negated for both halves, so a row at y 96 sits at anchored y -96.
        /// </summary>
        public void SetPosition(float x, float y)
        {
            if (IsViewExist)
            {
                mainView.SetPosition(x, -y);
                addView.SetPosition(x, -y);
            }
        }

        public struct Context
        {
            public List<HeaderPresenter> Headers;
            public Transform AddViewParent;
        }
    }
}
