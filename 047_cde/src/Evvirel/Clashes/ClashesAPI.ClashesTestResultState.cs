/*
 * Holds a stored clash-test result record together with in-memory dictionaries of its active
 * clashes and groups, and derives statistics and issue eligibility from them. computeStat fills
 * one SClashesTestStat in two passes: an optional issue pass over groups and clashes, then a clash
 * pass over clashes and each group extension with its clash set. setRevisionStartState only
 * records the revision's result state as a baseline, and setBody replaces the record without
 * touching the dictionaries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using amazon.lib;
using static ralveto.Project.Props5.Search;
using static ralveto.Project.Props5;
using static Evvirel.Clashes.ClashesAPI;
using vim;
using System.Text.Json;
using SQLite;

namespace Evvirel.Clashes
{
    public partial class ClashesAPI
    {
        #region IClashesTestResult
        public sealed partial class ClashesTestResult : IClashesTestResult
        {
            #region Internal
            private SClashesTestResult s = default(SClashesTestResult);
            private Guid startResultState;
            private Texture2D syncScreenShot;
            private RenderTexture syncRenderTexture;
            private SQLiteConnection sqlc;
            #region groups, version control
            /// <summary>
            /// Pairs each group with its own clash dictionary and feeds the group pass of
            /// computeClashesStat. It has no initializer, so it must be assigned before computeStat
            /// runs.
            /// </summary>
            private Dictionary<Guid, ClashesTestResult.GroupExt> groupExts;
            /// <summary>
            /// contains all active clashes base
            /// </summary>
            private Dictionary<Guid, Clash> clashes = new Dictionary<Guid, Clash>();
            /// <summary>
            /// contains all active groups
            /// </summary>
            private Dictionary<Guid, Group> groups = new Dictionary<Guid, Group>();
            private HashSet<long> clashesRemoved = new HashSet<long>();
            private HashSet<long> groupsRemoved = new HashSet<long>();
            private long lastClashNumber;
            #endregion
            #endregion

            #region test version control
            /// <summary>
            /// iteration of test in format and logic, starts with 1
            /// it need for support new functional in outdated version of app
            /// </summary>
            public const int TEST_FORMAT = 1;
            #endregion

            #region IClashesTestResult
            public bool IsRO => s.IsRO;
            public bool NeedToFlush { get; set; } = false;
            public Guid GUID => s.GUID;
            public void setRevisionStartState(ClashesTestRevision rev)
            {
                startResultState = rev.ResultState;
            }
            public ref SClashesTestResult internal_body => ref s;
            public SClashesTestResult body => s;
            public void setBody(SClashesTestResult s)
            {
                this.s = s;
            }
            #endregion

            public ClashesTestResult(SClashesTestResult s)
            {
                setBody(s);
            }

            #region compute stat
            /// <summary>
            /// With computeIssueStat false, the issue pass is skipped and the issue figures keep
            /// the defaults of a new SClashesTestStat.
            /// </summary>
            SClashesTestStat computeStat(bool computeIssueStat = true)
            {
                var stat = new SClashesTestStat();
                if (computeIssueStat)
                {
                    computeIssuesStat(ref stat);
                }
                computeClashesStat(ref stat);
                return stat;
            }
            void computeIssuesStat(ref SClashesTestStat stat)
            {
                // compute stat for groups
                foreach (var group in groups)
                {
                    Group clashGroup = group.Value;
                    // Each group's record is passed by reference from its internal_body instead of
                    // as a copy.
                    stat.IssueUpdateStep(ref clashGroup.internal_body);
                }

                // compute stat for clashes base 
                foreach (var clash in clashes)
                {
                    Clash clashBase = clash.Value;
                    stat.IssueUpdateStep(ref clashBase.internal_body);
                }
            }
            void computeClashesStat(ref SClashesTestStat stat)
            {
                // compute stat for clashes
                foreach (var clash in clashes)
                {
                    Clash clashBase = clash.Value;
                    SClashesTestExtensions.ClashesUpdateStep(ref stat, clashBase);
                }


                // compute stat for group
                foreach (var group in groupExts)
                {
                    ClashesTestResult.GroupExt groupExt = group.Value;
                    // Each group is counted together with the clashes in its extension, not only
                    // by its own record.
                    SClashesTestExtensions.ClashesUpdateStep(ref stat, groupExt.group, groupExt.clashes.Values);
                }
            }
            #endregion

            #region clashes for issues
            /// <summary>
            /// A clash that belongs to a group never qualifies on its own, and neither does
            /// anything that already has an issue. With reviewedOnly, only Approved qualifies;
            /// otherwise NotReviewed or Approved. For example, an ungrouped NotReviewed clash with
            /// no issue gives false when reviewedOnly is true and true when it is false.
            /// </summary>
            bool shouldCreateIssueFromThisGroup(IClashBase clashBase, bool reviewedOnly)
            {
                if (clashBase is Clash clash && clash.GroupGUID != Guid.Empty)
                {
                    return false;
                }

                if (clashBase.IssueGUID == Guid.Empty)
                {
                    if (reviewedOnly)
                    {
                        return clashBase.ReviewStatus == ClashReviewStatus.Approved;
                    }
                    else
                    {
                        return clashBase.ReviewStatus == ClashReviewStatus.NotReviewed 
                            || clashBase.ReviewStatus == ClashReviewStatus.Approved;
                    }
                }
                return false;
            }
            #endregion
        }
        #endregion
    }
}
