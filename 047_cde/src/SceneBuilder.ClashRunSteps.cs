// Written from its call in SceneBuilder.TreeModelScene.cs (the clash run's error log): the file and line
// of the code that reads it, for log lines.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evvirel.Clashes;
using UnityEngine;
using static ralveto.Utils;

namespace ralveto.Rfail
{
    public static class Rfail
    {
        /// <summary>"file:line" of the caller (from its debug symbols; the method name when there are none).</summary>
        public static string __FILE_LINE_STR__
        {
            get
            {
                var frame = new System.Diagnostics.StackFrame(1, true);
                var file = frame.GetFileName();
                return file != null ? $"{System.IO.Path.GetFileName(file)}:{frame.GetFileLineNumber()}" : frame.GetMethod()?.Name;
            }
        }
    }
}

// The clash run's managed steps over the scene's clash data (written from their calls in
// SceneBuilder.TreeModelScene.cs RunClashesTestAsync / prepareBothPropertyIgnoreRules4ClashesTest).
public sealed partial class SceneBuilder
{
    public partial class InstanceCadPartRegular
    {
        // The run's ignore rules, handed over by PreProcessInstances4Clashes for this part's next RunClash.
        internal List<ClashesBothSearchSetIgnoreRule> pendingSearchSetIgnoreRules;
        internal List<ClashesBothPropertyIgnoreRule> pendingPropertyIgnoreRules;

        /// <summary> Finds this part's pairs with instB under the rule (and the ignore rules handed over) and
        /// gives them to accum; where the rule tests all parts (CheckInside, RequireAllPartsTest) the search keeps its
        /// pairs to the end, and those go to accumInside, or to accum when none is given. A fresh cancel state and
        /// progress stand for those not given; uiProgressData is the scene's progress step, kept as given. </summary>
        internal Task<TreeModelResult> RunClash(InstanceCadPartRegular instB, ClashesPairRules rule, TreeModelCancelToken token,
            Func<ClashesPair, bool> accum, ralveto.Project.Props5.DBConnection.UserCancelState cancelState, ClashesAPI.ProgressData progress,
            Func<ClashesPair, bool> accumInside, object uiProgressData)
        {
            if (clashesData == null)
                return Task.FromResult(TreeModelResult.OK);
            token.throwIfCancel();
            rule.BothSearchSetIgnoreRules = pendingSearchSetIgnoreRules;
            rule.BothPropertyIgnoreRules = pendingPropertyIgnoreRules;
            var (_, insidePairs) = clashesData.FindPairs(instB, rule, cancelState ?? new ralveto.Project.Props5.DBConnection.UserCancelState(), accum,
                progress ?? new ClashesAPI.ProgressData(Name));
            if ((rule.CheckInside || rule.RequireAllPartsTest) && insidePairs != null)
                foreach (var pair in insidePairs)
                    (accumInside ?? accum)(pair);
            return Task.FromResult(TreeModelResult.OK);
        }

        /// <summary> Adds this part's layer of a both-property ignore rule (its rule.indx): the attribute's
        /// cached values in this part's database, null where the part has none, so layers stay aligned. </summary>
        public void PrepareClashClashGetIsSelectedStates(ralveto.db.Attrib attrib, ralveto.Project.Props5.Search.PropertyCondition.FlagsEnum flags)
        {
            if (clashesData == null)
                return;
            clashesData.bothAttribIgnore ??= new List<ralveto.Project.Props5.DBConnection.CachedAttrib>();
            clashesData.bothAttribIgnore.Add(dbc?.GetCachedAttrib(attrib, (ralveto.db.AttribBase.FlagsEnum)flags));
        }
    }

    public partial class InstanceCadPartPointCloud
    {
        /// <summary> Objects the cloud adds to its selection set's count: the cloud is one object. </summary>
        internal int baseCount => 1;
    }

    partial class TreeModelScene
    {
        /// <summary> Marks, for each part's tree, the nodes holding objects of set A and of set B, so the broad
        /// phase walks only those (sizeHint: the sets' average size, unused by the marking itself); and makes each
        /// part's first objects, which the broad phase reads for every pair, where no search has made them yet. </summary>
        private void ClashesPrepareTreeStatesForBroadPhase(int sizeHint)
        {
            foreach (var instance in GetInstancesCadPartRegular())
            {
                instance.clashesData?.FillTreeStates();
                if (instance.clashesData != null && instance.dbc != null)
                    Search.MakeFirstObjectStates(instance.dbc);
            }
        }

        /// <summary> Readies a pair for RunClash: with withIgnoreRules, A takes the run's ignore rules (the rule
        /// goes to RunClash by value); else A runs without them. </summary>
        private void PreProcessInstances4Clashes(InstanceCadPartRegular instA, InstanceCadPartRegular instB, ClashesPairRules rule,
            Action checkingAndRestoringObjectIDsAction, ProgressData uiProgressData,
            List<ClashesBothSearchSetIgnoreRule> bsIgnoreRules, List<ClashesBothPropertyIgnoreRule> bpIgnoreRules, bool withIgnoreRules)
        {
            instA.pendingSearchSetIgnoreRules = withIgnoreRules ? bsIgnoreRules : null;
            instA.pendingPropertyIgnoreRules = withIgnoreRules ? bpIgnoreRules : null;
        }

        /// <summary> Whether the boxes of A's and B's whole trees meet: in world space (the collision transforms)
        /// or each in its own; touching counts when inclusive; anyDistance lets every pair through. The
        /// clash log (level 2) names the pairs let through (logHit) or left out (logMiss). </summary>
        private bool BoundingBoxIntersects4Clashes(bool inWorld, InstanceCadPartRegular a, InstanceCadPartRegular b, bool inclusive,
            bool anyDistance = false, bool logMiss = false, bool logHit = false)
        {
            var (minA, maxA) = treeBox(a, inWorld);
            var (minB, maxB) = treeBox(b, inWorld);
            bool meet = anyDistance || (inclusive
                ? minA.x <= maxB.x && minB.x <= maxA.x && minA.y <= maxB.y && minB.y <= maxA.y && minA.z <= maxB.z && minB.z <= maxA.z
                : minA.x < maxB.x && minB.x < maxA.x && minA.y < maxB.y && minB.y < maxA.y && minA.z < maxB.z && minB.z < maxA.z);
            if (GlobalConfig.logClashTest >= 2 && (meet ? logHit : logMiss))
                amazon.lib.Log.Write($"boxes of {a.Name} and {b.Name}: {(meet ? "meet" : "apart")}");
            return meet;
        }

        // The box of a part's whole tree (its root node): the eight corners through the collision transform when inWorld.
        static (vim.Vector3d min, vim.Vector3d max) treeBox(InstanceCadPartRegular part, bool inWorld)
        {
            var tree = part.cadPart.tree;
            var root = tree.m_quantizedContiguousNodes[0];
            Vector3 lo = tree.unQuantize(ref root.aabbMin), hi = tree.unQuantize(ref root.aabbMax);
            if (!inWorld)
                return (new vim.Vector3d(lo.x, lo.y, lo.z), new vim.Vector3d(hi.x, hi.y, hi.z));
            var min = new vim.Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
            var max = new vim.Vector3d(double.MinValue, double.MinValue, double.MinValue);
            for (int i = 0; i < 8; i++)
            {
                var p = part.transform_collision.TransformPoint(new vim.Vector3d((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                min = new vim.Vector3d(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new vim.Vector3d(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            return (min, max);
        }
    }
}
