/*
 * Static helpers for the clash-test panel, with no shared state, so each method can be called on
 * its own. One method checks, by GUID, whether a test already pairs two marker search sets in
 * either order. Others turn the A/B element or geometry grouping options into localized captions,
 * read optional grid and level model customization from a test's revision, and reduce split test
 * types to their base type. GetClip picks a video resource name from the test type and, for
 * above/below types, from the surface pair and vertical-distance flag. It then loads that clip and
 * returns a rotation for it.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.Video;
using static ralveto.Project.Props5.Search;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection.TestPanel
{
    public static class ClashTestHelper
    {
        /// <summary>
        /// True when setA is found in SetsA and setB in SetsB, or when they are found the other way
        /// round. Example: SetsA = {X}, SetsB = {Y}, called with (Y, X): the first pass finds
        /// nothing, then the reversed pass finds X in SetsA and Y in SetsB, so the result is true.
        /// If either list is null, the result is false.
        /// </summary>
        public static bool ClashTestContaingsPairOfSets(ClashTestDataWrapper data, vim.MarkerSearchSet setA, vim.MarkerSearchSet setB)
        {
            if (data.SetsA == null || data.SetsB == null)
                return false;

            // List.Find returns null when no element matches, so both lookups must hit before a
            // pair counts as present.
            var setARef = data.SetsA.Find(s => s.GUID.Equals(setA.GUID));
            var setBref = data.SetsB.Find(s => s.GUID.Equals(setB.GUID));
            if (setARef != null && setBref != null)
                return true;

            //also need to check reversed set
            setARef = data.SetsA.Find(s => s.GUID.Equals(setB.GUID));
            setBref = data.SetsB.Find(s => s.GUID.Equals(setA.GUID));
            if (setARef != null && setBref != null)
                return true;

            return false;
        }

        /// <summary>
        /// Each of the four known selections maps to its localized caption. Any other value is
        /// logged as an error and yields an empty string, so the caller gets a blank caption
        /// instead of an exception.
        /// </summary>
        public static string GetCaption(this SGroupingBySelection.SelectionEnum value)
        {
            switch (value)
            {
                case SGroupingBySelection.SelectionEnum.ElementA:       return UserText.ClashTestInfo_Grouping_ElementA;
                case SGroupingBySelection.SelectionEnum.ElementB:       return UserText.ClashTestInfo_Grouping_ElementB;
                case SGroupingBySelection.SelectionEnum.GeometryA:      return UserText.ClashTestInfo_Grouping_GeometryA;
                case SGroupingBySelection.SelectionEnum.GeometryB:      return UserText.ClashTestInfo_Grouping_GeometryB;

                default:
                    Debug.LogErrorFormat("Unknown grouping by selection type {0}", value);
                    return string.Empty;
            }
        }

        /// <summary>
        /// Mirrors the selection-based overload and uses the same four captions, so the A/B element
        /// and geometry labels read the same whichever grouping kind is active.
        /// </summary>
        public static string GetCaption(this SGroupingByProperty.SelectionEnum value)
        {
            switch (value)
            {
                case SGroupingByProperty.SelectionEnum.ElementA:        return UserText.ClashTestInfo_Grouping_ElementA;
                case SGroupingByProperty.SelectionEnum.ElementB:        return UserText.ClashTestInfo_Grouping_ElementB;
                case SGroupingByProperty.SelectionEnum.GeometryA:       return UserText.ClashTestInfo_Grouping_GeometryA;
                case SGroupingByProperty.SelectionEnum.GeometryB:       return UserText.ClashTestInfo_Grouping_GeometryB;

                default:
                    Debug.LogErrorFormat("Unknown grouping by selection type {0}", value);
                    return string.Empty;
            }
        }

        /// <summary>
        /// The null-conditional chain turns a missing revision, customization or grid models value
        /// into false. The lifted comparison `?.Count &gt; 0` is false when the list is null. At
        /// least one entry must carry a non-empty EntityId, so a list of two entries that both have
        /// empty ids gives false.
        /// </summary>
        public static bool IsCustomGridModels(this ClashTestDataWrapper clashTest)
        {
            var gridModels = clashTest.Data?.Revision?.Customization?.GridModels;
            return gridModels != null && gridModels.Value.LinkIdNameds?.Count > 0 && gridModels.Value.LinkIdNameds.Exists(x => !x.EntityId.IsEmpty);
        }

        /// <summary>
        /// Both the level model and its LinkIdNamed are nullable values, and each must be present
        /// before the EntityId is checked; an empty EntityId counts as no custom level model.
        /// </summary>
        public static bool IsCustomLevelModel(this ClashTestDataWrapper clashTest)
        {
            var levelModel = clashTest.Data?.Revision?.Customization?.LevelModel;
            return levelModel != null && levelModel.Value.LinkIdNamed != null && !levelModel.Value.LinkIdNamed.Value.EntityId.IsEmpty;
        }

        /// <summary>
        /// Because IsCustomLevelModel has already checked every link in the chain, the chain below
        /// reads it without null-conditionals. Otherwise `default` of the nullable return type is
        /// null, so callers test HasValue.
        /// </summary>
        public static ralveto.Project.Props5.EntityIdNamed? GetCustomLevelModel(this ClashTestDataWrapper clashTest)
        {
            if(clashTest.IsCustomLevelModel())
                return clashTest.Data.Revision.Customization.LevelModel.LinkIdNamed;

            return default;
        }

        /// <summary>
        /// Chooses a resource name and loads it with Resources.Load. Rotation is 180 only for
        /// DirectBelow. A type or surface pair with no case leaves the name null, which logs an
        /// error and returns a null clip.
        /// </summary>
        public static void GetClip(this TestTypeEnum type, SurfaceType surfaceType, bool useVerticalDistance, out VideoClip clip, out float rotation)
        {
            // Starting from null is what lets an unmatched type or surface type fall through to
            // the error branch below.
            string videoPath = null;

            switch (type)
            {
                case TestTypeEnum.Hard: videoPath = "ClashingType_Hard"; break;
                case TestTypeEnum.Clearance: videoPath = "ClashingType_Clearance"; break;
                case TestTypeEnum.ClearanceSplit: videoPath = "ClashingType_Clearance H&V"; break;
                case TestTypeEnum.TT_Tolerance: videoPath = "ClashingType_Tolerance"; break;
                case TestTypeEnum.ToleranceSplit: videoPath = "ClashingType_Tolerance H&V"; break;
                case TestTypeEnum.Inside: videoPath = "ClashingType_Inside"; break;
                case TestTypeEnum.FindDublicates: videoPath = "ClashingType_Duplicates"; break;

                // The useVerticalDistance branches swap the clip pair relative to the enum name,
                // for example BottomToTop with the flag off loads the MaxA_MinB clip.
                case TestTypeEnum.DirectAbove:
                    switch (surfaceType)
                    {
                        case SurfaceType.TopToTop: videoPath = "ClashingType_MaxA_MaxB"; break;
                        case SurfaceType.BottomToTop: videoPath = useVerticalDistance ? "ClashingType_TopA_to_BottomB" : "ClashingType_MaxA_MinB"; break;
                        case SurfaceType.TopToBottom: videoPath = useVerticalDistance ? "ClashingType_BottomA_to_TopB" : "ClashingType_MinA_MaxB"; break;
                        case SurfaceType.BottomToBottom: videoPath = "ClashingType_MinA_MinB"; break;
                    }
                    break;

                // DirectBelow reuses the DirectAbove clip set with the min/max sides swapped, and
                // the 180 rotation set below turns it over. Example: DirectBelow with TopToTop
                // loads "ClashingType_MinA_MinB" and returns rotation 180.
                case TestTypeEnum.DirectBelow:
                    switch (surfaceType)
                    {
                        case SurfaceType.TopToTop: videoPath = "ClashingType_MinA_MinB"; break;
                        //this fliping is to fix wrong clip direction clip 
                        case SurfaceType.BottomToTop: videoPath = useVerticalDistance ? "ClashingType_BottomA_to_TopB" : "ClashingType_MinA_MaxB"; break;
                        case SurfaceType.TopToBottom: videoPath = useVerticalDistance ? "ClashingType_TopA_to_BottomB" : "ClashingType_MaxA_MinB"; break;
                        case SurfaceType.BottomToBottom: videoPath = "ClashingType_MaxA_MaxB"; break;
                    }
                    break;


                // The required-proximity types have their own clip set and ignore surfaceType and
                // useVerticalDistance.
                case TestTypeEnum.RequiredObjectProximity: videoPath = "Required_Type_Proximity"; break;
                case TestTypeEnum.RequiredObjectProximitySplit: videoPath = "Required_Type_Vertical_Proximity"; break;
                case TestTypeEnum.RequiredObjectProximityInside: videoPath = "Required_Type_Inside"; break;

                // Unlike DirectAbove/DirectBelow, the required above and below variants each have
                // a dedicated clip per surface pair.
                case TestTypeEnum.RequiredObjectProximityAbove:
                    switch (surfaceType)
                    {
                        case SurfaceType.TopToTop: videoPath = "Required type_Directly above Max A Max B"; break;
                        case SurfaceType.BottomToTop: videoPath = useVerticalDistance ? "Required type_Directly above_Top A Bottom B" : "Required type_Directly above Max A Min B"; break;
                        case SurfaceType.TopToBottom: videoPath = useVerticalDistance ? "Required type_Directly above_Bottom A Top B" : "Required type_Directly above Min A Max B"; break;
                        case SurfaceType.BottomToBottom: videoPath = "Required type_Directly above Min A Min B"; break;
                    }
                    break;

                // These clips keep rotation 0, because the rotation check below matches only
                // DirectBelow.
                case TestTypeEnum.RequiredObjectProximityBelow:
                    switch (surfaceType)
                    {
                        case SurfaceType.TopToTop: videoPath = "Required type Directly bellow Max A Max B"; break;
                        case SurfaceType.BottomToTop: videoPath = useVerticalDistance ? "Required type_Directly bellow_Top A Bottom B" : "Required type Directly bellow Max A Min B"; break;
                        case SurfaceType.TopToBottom: videoPath = useVerticalDistance ? "Required type_Directly bellow_Bottom A top B" : "Required type Directly bellow Min A Max B"; break;
                        case SurfaceType.BottomToBottom: videoPath = "Required type Directly bellow Min A Min B"; break;
                    }
                    break;
            }

            // Rotation is computed whatever the outcome of the clip lookup, so it is set even when
            // the clip ends up null.
            rotation = type == TestTypeEnum.DirectBelow ? 180f : 0f;

            // Resources.Load takes a path relative to a Resources folder, without extension. If no
            // asset with that name exists it returns null, and that case is not logged here.
            if (!string.IsNullOrEmpty(videoPath))
                clip = Resources.Load<VideoClip>(videoPath);
            else
            {
                Debug.LogError($"Can't get video clip for clashing type:{type} surface type:{surfaceType}");
                clip = null;
            }
        }

        /// <summary>
        /// Maps the three split variants to their base types. Example: ToleranceSplit gives
        /// TT_Tolerance. Every other value, split or not, is returned unchanged.
        /// </summary>
        public static TestTypeEnum ConvertSplitTypeToNormal(TestTypeEnum type)
        {
            switch (type)
            {
                case TestTypeEnum.ClearanceSplit: return TestTypeEnum.Clearance;
                case TestTypeEnum.ToleranceSplit: return TestTypeEnum.TT_Tolerance;
                case TestTypeEnum.RequiredObjectProximitySplit: return TestTypeEnum.RequiredObjectProximity;
                default: return type;
            }
        }
    }

}
