/*
 * Holds one clash test revision as a RevisionData value and drives a row for it made of two pooled
 * views. The main view shows the number and the add view shows the other columns, and the two sit
 * under different parents. A presenter can exist without views. Create spawns both, links their
 * button state controllers, fills them and subscribes to their clicks; Release undoes this and
 * returns the views to the pool. The captions shown depend on whether the data is local changes,
 * archived or normal. Column layout always follows the shared header list in the context.
 */
using AppProfiler;
using System;
using ui6;
using UnityEngine;
using UnityEngine.Pool;
using static Evvirel.Clashes.ClashesAPI;
using ClashDetection.TestPanel;
using SelInspector;

namespace ClashDetection.ClashTestRevision
{
    /// <summary>
    /// Holds a revision's display values. It is built either from a stored test revision or as a
    /// local changes entry that has no number, date or test reference.
    /// </summary>
    public struct RevisionData
    {
        public int Number;
        public DateTime LocalDateTime;
        public string Author;
        public int TotalClashes;
        public int ClashGroups;
        public int Clashing;
        public int Issues;
        public bool IsArchived;
        public bool IsLocalChanges;
        public string Name;
        public string StampSync;
        public IClashesTest ClashTest;
        public Guid TestGUID;

        /// <summary>
        /// Zero when there is no test or revision, so local changes entries count as version 0.
        /// </summary>
        public int RevisionVersion => ClashTest?.Revision?.Version ?? 0;

        public bool IsVersionUnsupported => RevisionVersion > ClashTestsManager.MaxSupportedVersion;
        public RevisionData(IClashesTest test, string stampSync)
        {
            Number = test.Revision.Number;
            LocalDateTime = test.Revision.Created.ToLocalTime();
            Author = MarkersHelperShared.GetUserName(test.Revision.Autor);
            // Totals add resolved counts to still-clashing ones. For example, 7 clashing and 3
            // resolved clashes give 10.
            TotalClashes = test.Revision.Stat.ClashesClashing + test.Revision.Stat.ClashesResolved;
            ClashGroups = test.Revision.Stat.GroupsClashing + test.Revision.Stat.GroupsResolved;
            // The count of still-clashing groups, shown as the second number in the clash groups
            // caption.
            Clashing = test.Revision.Stat.GroupsClashing;
            Issues = test.Revision.Stat.Issue;
            IsArchived = test.Revision.IsRemoved;
            this.ClashTest = test;
            Name = test.Name;
            StampSync = stampSync;
            IsLocalChanges = false;
            TestGUID = test.GUID;
            // Stored as text and shown only when not empty, in GetCompatibilityCaption.
            EarliestRevVersion = ClashTestsManager.GetEarliestSupportedVersion(test?.Revision?.Version ?? 0);
        }

        /// <summary>
        /// Copies only the stats, name, author and GUID. Number, date, ClashTest and
        /// EarliestRevVersion keep their defaults, so only the version check can produce a
        /// compatibility caption.
        /// </summary>
        public static RevisionData CreateLocalChanges(string testName,  IClashesTest test, string currentUser)
        {
            return new RevisionData
            {
                IsLocalChanges = true,
                TotalClashes = test.Revision.Stat.ClashesClashing + test.Revision.Stat.ClashesResolved,
                ClashGroups = test.Revision.Stat.GroupsClashing + test.Revision.Stat.GroupsResolved,
                Clashing = test.Revision.Stat.GroupsClashing,
                Issues = test.Revision.Stat.Issue,
                Name = testName,
                Author = currentUser,
                TestGUID = test.GUID,
            };
        }

        public string EarliestRevVersion;


        /// <summary>
        /// The unsupported-version message comes before the earliest-version note. Returning null
        /// means no compatibility text.
        /// </summary>
        public string GetCompatibilityCaption()
        {
            if (RevisionVersion > ClashTestsManager.MaxSupportedVersion)
            {
                return aux.UserText.GetLocalizedString("ClashDetection.IncompatibilityVersion");
            }
            else  if (!string.IsNullOrEmpty(EarliestRevVersion))
            {
                return string.Format(aux.UserText.GetLocalizedString("ClashDetection.Revisions.CompatibilityCaption"), EarliestRevVersion);
            }

            return null;
        }

        /// <summary>
        /// Looks the test up again by GUID in the manager instead of using ClashTest. The revision
        /// counts as legacy when the test's supported version is higher than the revision's; for
        /// example, 3 against 2 gives true. A missing test is logged and counts as not legacy.
        /// </summary>
        public static bool IsRevisionLegacy(in RevisionData data)
        {
            var revisionVersion = ClashTestsManager.Instance.GetClashTest(data.TestGUID);
            if (revisionVersion == null)
            {
                Debug.LogError($"Can't get clash test with guid {data.TestGUID}");
                return false;
            }
            var clashTestVersion = ClashTestsManager.GetSupportedClashTestVersion(revisionVersion.Data);
            return clashTestVersion > data.RevisionVersion;
        }

    }

    public class RevisionPresenter : IDrawableCustomHeight
    {
        public RevisionData Data;
        RevisionMainView mainViewPrefab;
        RevisionAddView addViewPrefab;
        RevisionMainView mainView;
        RevisionAddView addView;
        ButtonStatesAggregator buttonStateAggregator;
        public event System.Action OnClicked;
        Context context;
        /// <summary>
        /// Both views are created and released together, so if either is null there is no view.
        /// </summary>
        public bool IsViewExist => mainView != null && addView != null;
        /// <summary>
        /// SearchComponent sets this to true when the row does not match the current search.
        /// </summary>
        public bool isFiltered { get; set; }
        /// <summary>
        /// Every row reports the same height of 32.
        /// </summary>
        public float height => 32.0f;
        public bool IsSelected { get; private set; }
        public string NumberCaption { get; private set; }
        public string DateCaption { get; private set; }
        public string TimeCaption { get; private set; }
        public string AuthorCaption { get; private set; }
        public bool IsArchived { get; private set; }
        public bool IsLocalChanges { get; private set; }

        public RevisionPresenter(RevisionData data, RevisionMainView mainPrefab, RevisionAddView addPrefab, Context context)
        {
            this.Data = data;
            this.context = context;
            mainViewPrefab = mainPrefab;
            addViewPrefab = addPrefab;
            buttonStateAggregator = new ButtonStatesAggregator(false);
            NumberCaption = data.Number.ToString();
            // LocalDateTime was already converted to local time in RevisionData, so the no-convert
            // formatters are used. These captions are computed once and reused by search and
            // refreshes.
            DateCaption = MarkersHelperShared.GetDateStringNoLocalConvert(Data.LocalDateTime);
            TimeCaption = MarkersHelperShared.GetTimeStringNoLocalConvert(Data.LocalDateTime);
            AuthorCaption = MarkersHelperShared.GetUserName(data.Author);
            IsArchived = data.IsArchived;
            IsLocalChanges = data.IsLocalChanges;
        }

        /// <summary>
        /// Only the compatibility caption is built from localized strings here, so a language
        /// change refreshes just that cell.
        /// </summary>
        public void LocalizationChangedHandler()
        {
            if (IsViewExist)
                RefreshCompatibilityCaption();
        }

        /// <summary>
        /// The flag is kept even when there are no views, so a later Create applies it through
        /// RefreshView.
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

        public void Create(Transform parent)
        {
            // Does nothing if the views already exist, so calling it twice spawns no extra views.
            if (!IsViewExist)
            {
                mainView = mainViewPrefab.Spawn(parent);
                // The add view goes under the context's shared parent, not the given parent.
                addView = addViewPrefab.Spawn(context.AddViewParent);
                // The pooled list only carries the two controllers into LinkControllers. It
                // returns to the pool when the enclosing block ends.
                using var states = ListPool<IStateAggregatorElement>.Get(out var bstates);
                {
                    bstates.Add(mainView.GetButtonStateController());
                    bstates.Add(addView.GetButtonStateController());
                    buttonStateAggregator.LinkControllers(bstates);
                }

                // The views are filled before the click handlers are attached.
                RefreshView();
                SubscribeToEvents();
            }
        }

        public void Release()
        {
            if (IsViewExist)
            {
                // Handlers are removed before the views go back to the pool, so a reused view no
                // longer raises this presenter's OnClicked.
                UnsubscribeFromEvents();
                ElementsPool.Release(mainView, false);
                ElementsPool.Release(addView, false);
                mainView = null;
                addView = null;
                buttonStateAggregator.Clear();
            }
        }

        void RefreshView()
        {
            // Local changes takes priority over archived, and archived over normal.
            if (Data.IsLocalChanges)
                RefreshViewAsLocalChanges();
            else if (Data.IsArchived)
                RefreshViewAsArchived();
            else
                RefreshViewAsNormal();
        }

        void RefreshViewAsLocalChanges()
        {
            if (IsViewExist)
            {
                // A null caption makes the main view show its horizontal line instead of a number.
                mainView.SetCaption(null);
                mainView.SetIsSelected(IsSelected);
                mainView.SetIsPassive(Data.IsArchived);
                addView.SetIsSelected(IsSelected);
                addView.SetAsLocalChanges();
                // The author cell is left blank for local changes rows.
                addView.SetAuthorCaption(string.Empty);
                addView.SetTotalClashesCaption(Data.TotalClashes.ToString());
                // Shown as total groups over clashing groups; for example, 12 groups with 5
                // clashing reads "12/5".
                addView.SetClashGroupsCaption(string.Format("{0}/{1}", Data.ClashGroups, Data.Clashing));
                addView.SetIssuesCaption(Data.Issues.ToString());
                RefreshCompatibilityCaption();
                addView.SetIsSelected(IsSelected);
                addView.SetIsPassive(Data.IsArchived);
                // The cells are laid out again from the shared header list each time the row is
                // filled.
                RefreshColumnsSizeAndPosition();
            }
        }

        void RefreshViewAsNormal()
        {
            if (IsViewExist)
            {
                mainView.SetCaption(NumberCaption);
                mainView.SetIsSelected(IsSelected);
                mainView.SetIsPassive(Data.IsArchived);
                addView.SetDayTimeCaption(DateCaption, TimeCaption);
                addView.SetAuthorCaption(AuthorCaption);
                addView.SetTotalClashesCaption(Data.TotalClashes.ToString());
                addView.SetClashGroupsCaption(string.Format("{0}/{1}", Data.ClashGroups, Data.Clashing));
                addView.SetIssuesCaption(Data.Issues.ToString());
                RefreshCompatibilityCaption();
                addView.SetIsSelected(IsSelected);
                addView.SetIsPassive(Data.IsArchived);
                RefreshColumnsSizeAndPosition();
            }
        }

        void RefreshViewAsArchived()
        {
            if (IsViewExist)
            {
                mainView.SetCaption(NumberCaption);
                mainView.SetIsSelected(IsSelected);
                mainView.SetIsPassive(Data.IsArchived);
                addView.SetDayTimeCaption(DateCaption, TimeCaption);
                addView.SetAuthorCaption(AuthorCaption);
                // Archived rows keep the date and author but blank all counts.
                addView.SetTotalClashesCaption(string.Empty);
                addView.SetClashGroupsCaption(string.Empty);
                addView.SetIssuesCaption(string.Empty);
                RefreshCompatibilityCaption();
                addView.SetIsSelected(IsSelected);
                addView.SetIsPassive(Data.IsArchived);
                RefreshColumnsSizeAndPosition();
            }
        }

        /// <summary>
        /// Can be called on its own after header widths change, without refilling captions. It does
        /// nothing when there are no views.
        /// </summary>
        public void RefreshColumnsSizeAndPosition()
        {
            if (IsViewExist)
                addView.RefreshSizeAndPositions(context.Headers);
        }

        void SubscribeToEvents()
        {
            if (IsViewExist)
            {
                mainView.OnClicked += ClickHandler;
                addView.OnClicked += ClickHandler;
            }
        }

        void UnsubscribeFromEvents()
        {
            // Reached only from Release, after IsViewExist has been checked.
            mainView.OnClicked -= ClickHandler;
            addView.OnClicked -= ClickHandler;
        }

        void ClickHandler()
        {
            OnClicked?.Invoke();
        }

        public void SetPosition(float x, float y)
        {
            if (IsViewExist)
            {
                // Callers give y as a distance downward, while anchored y grows upward, so y is
                // negated for both views.
                mainView.SetPosition(x, -y);
                addView.SetPosition(x, -y);
            }
        }

        void RefreshCompatibilityCaption()
        {
            // Assumes the add view exists; every caller checks IsViewExist first.
            addView.SetCompatibilityCaption(Data.GetCompatibilityCaption());
        }
    }
}
