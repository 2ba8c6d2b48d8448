/*
 * Builds section boxes around clashes. The "quick" methods take the centers of several clashes and
 * build an axis-aligned bounding box from them. The other methods hand a single clash, or its
 * highlighted children, to SectionBoxHelperShared.CalculateSectionBoxE. Each method has two
 * variants: one pads the box by a fixed half size, and one uses level settings from
 * ClashTestViewSettings. Each method returns null when its clash is null, and the level variants
 * also return null when no level model is set.
 */
using System.Collections.Generic;
using static Evvirel.Clashes.ClashesAPI;
using UnityEngine;
using ClashDetection.ResultsPanel;
using static ralveto.Project.Props5;

public static class SectionBoxHelper
{
    /// <summary>
    /// Pads the clash-center bounds by boxHalfSize on every axis. For example, centers (0,0,0) and
    /// (4,2,0) with half size 1 give min (-1,-1,-1) and max (5,3,1). Both the padded and the raw
    /// bounds are passed on, together with the padding and useLevels.
    /// </summary>
    public static Evvirel.Clashes.ClashesAPI.Box CalculateQuickSectionBox(List<ClashBase> clashPresenters,
                                                                          float boxHalfSize,
                                                                          EntityID? useLevels, bool forFilteredAndSelected = true)
    {
        Vector3 dimensions = Vector3.one * boxHalfSize;
        GetQuickClashesAABB(clashPresenters, out var clashesMin, out var clashesMax, forFilteredAndSelected);
        var minPoint = clashesMin - dimensions;
        var maxPoint = clashesMax + dimensions;
        return SectionBoxHelperShared.InnerCreateClashBox(minPoint, maxPoint, clashesMin, clashesMax, dimensions, useLevels);
    }
    
    /// <summary>
    /// Uses only the Y extent of the clash bounds, padded by halfBoxSize, together with the bottom
    /// and top offsets, the level model and the horizontal extend model from the view settings.
    /// </summary>
    public static Evvirel.Clashes.ClashesAPI.Box CalculateQuickLevelSectionBox(List<ClashBase> clashes, ClashHelperShared.ClashTestViewSettings viewSettings, bool forFilteredAndSelected = true)
    {
        if (viewSettings.getLevelModel.HasValue == false)
            return null;
        GetQuickClashesAABB(clashes, out var clashesMin, out var clashesMax, forFilteredAndSelected);
        return SectionBoxHelperShared.InnerCreateClashBox(
            clashesMin.y - viewSettings.halfBoxSize, clashesMax.y + viewSettings.halfBoxSize, clashesMin.y, clashesMax.y, 
            viewSettings.SectionBoxOffsetBot, viewSettings.SectionBoxOffsetTop, viewSettings.getLevelModel.Value, viewSettings.horizontalExtendModel);
    }

    /// <summary>
    /// Starts from the box given by CreateMaxMinBox and grows it by each clash center. With no
    /// clashes, min and max stay at their starting values. forFilteredAndSelected chooses between
    /// the clashes highlighted in 3D and all clashes.
    /// </summary>
    private static void GetQuickClashesAABB(List<ClashBase> clashes, out Vector3 min, out Vector3 max, bool forFilteredAndSelected = true)
    {
        SectionBoxHelperShared.CreateMaxMinBox(out min, out max);

        var list = forFilteredAndSelected
            ? ClashHelper.GetEnumerationOfClashesToHightlightIn3D(clashes)
            : ClashHelper.GetEnumerationOfAllClashes(clashes);
        foreach (var child in list)
        {
            ExpandAABBByClashIntersection(ref min, ref max, child);
        }
    }
    
    /// <summary>
    /// Only the clash center contributes, not the clash's extent. Clashes without ClashData are
    /// skipped. The center goes to Decrease for the minimum corner and to Increase for the maximum
    /// corner.
    /// </summary>
    private static void ExpandAABBByClashIntersection(ref Vector3 aabbMin, ref Vector3 aabbMax,
                                                      ClashBase child)
    {
        var clashData = child.ClashData;
        if (clashData != null)
        {
            var center = clashData.Center;
            SectionBoxHelperShared.Decrease(ref aabbMin, center);
            SectionBoxHelperShared.Increase(ref aabbMax, center);
        }
    }

    /// <summary>
    /// Uses the clashes that GetEnumerationOfClashesToHightlightIn3D returns for this clash, not
    /// the clash alone.
    /// </summary>
    public static Evvirel.Clashes.ClashesAPI.Box CalculateClashSectionBox(ClashBase highClash, float boxHalfSize, EntityID? useLevels)
    {
        if (highClash == null)
            return null;
        return SectionBoxHelperShared.CalculateSectionBoxE(ClashHelper.GetEnumerationOfClashesToHightlightIn3D(highClash), boxHalfSize, useLevels);
    }

    public static Evvirel.Clashes.ClashesAPI.Box CalculateLevelSectionBox(ClashBase highClash, ClashHelperShared.ClashTestViewSettings viewSettings)
    {
        if (highClash == null || viewSettings.getLevelModel.HasValue == false)
            return null;
        return SectionBoxHelperShared.CalculateSectionBoxE(ClashHelper.GetEnumerationOfClashesToHightlightIn3D(highClash), viewSettings.SectionBoxOffsetBot, viewSettings.SectionBoxOffsetTop, viewSettings.getLevelModel.Value, viewSettings.horizontalExtendModel);
    }

    /// <summary>
    /// Wraps the single clash in a one-element sequence, so only that clash shapes the box.
    /// </summary>
    public static Evvirel.Clashes.ClashesAPI.Box CalculateClashSectionBoxForLowClash(ClashBase lowClash, float boxHalfSize, EntityID? useLevels)
    {
        if (lowClash == null)
            return null;
        return SectionBoxHelperShared.CalculateSectionBoxE(IEnumerableExt.Yield(lowClash), boxHalfSize, useLevels);
    }
    
    public static Evvirel.Clashes.ClashesAPI.Box CalculateLevelSectionBoxForLowClash(ClashBase lowClash, ClashHelperShared.ClashTestViewSettings viewSettings)
    {
        if (lowClash == null || viewSettings.getLevelModel.HasValue == false)
            return null;
        return SectionBoxHelperShared.CalculateSectionBoxE(IEnumerableExt.Yield(lowClash), viewSettings.SectionBoxOffsetBot, viewSettings.SectionBoxOffsetTop, viewSettings.getLevelModel.Value, viewSettings.horizontalExtendModel);
    }
}
