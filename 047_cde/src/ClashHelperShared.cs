/*
 * Static helpers that turn clash data into viewer state: per-entity color groups, isolation and
 * selection operations, section cuts, camera directions, and the text shown after a clash run. For
 * coloring, callers pass an IHighClashesList. ApplyClashesColors picks a mode from
 * RuntimeClashViewSettings, and each mode fills a ClashColors dictionary keyed by (color,
 * opacity). ApplyColorStrategy then combines the highlighted and the "other" clashes into a
 * List<ClashV70> and hands it to the IClashOperation singleton. The property and
 * appearance-template modes compute per-clash colors once and then set a cache flag on the
 * IPlatformSpecific singleton; the random-group mode clears both flags. MarkerClashWrapper and
 * RClashListWrapper present a single RClash as a one-element list so the same generic code colors
 * one marker, while markers holding only the older clash block go through ApplyClashesOld.
 */
using amazon.lib;
using aux;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Pool;
using ralveto.db;
using vim;
using static SceneBuilder;
using V50;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;
using Evvirel.Clashes;

public static class ClashHelperShared
{
    /// <summary>
    /// Lower limit on the red/blue difference in GenerateRandomNotGreyColor; below it the third
    /// channel is shifted. It is also the smallest shift that can be applied.
    /// </summary>
    private const int minColorOffsetFromGrey = 20;

    /// <summary>
    /// Filled by the navisStatus2Data property on first access and null until then.
    /// </summary>
    private static Dictionary<vim.Marker.Clash.NavisworksClashStatus, Status> _navisStatus2Data = null;

    /// <summary>
    /// True for every OtherClashesColor except NONE. The setting is read from the platform
    /// singleton on each call, so a change is seen at once.
    /// </summary>
    public static bool IncludeAllClashes()
    {
        return SingletonShared<IPlatformSpecific>.Instance.OtherClashesColor != OtherClashesColor.NONE;
    }

    public static RuntimeClashViewSettings GetRuntimeClashViewSettings()
    {
        return SingletonShared<IPlatformSpecific>.Instance.GetRuntimeClashViewSettings();
    }

    /// <summary>
    /// Returns a level model id only when the view settings need levels: either height comes from
    /// neighbouring levels, or the section box fits around something other than Clash (the enum's
    /// zero value). The customization's own LinkIdNamed wins over the global level setting. An id
    /// that is empty after that choice becomes null, so callers only need a HasValue check.
    /// </summary>
    public static ralveto.Project.Props5.EntityID? GetLevelsIdToUse(Evvirel.Clashes.ClashesAPI.IClashesTestCustomization custom)
    {
        ralveto.Project.Props5.EntityID? getLevelModelToUse = null;
        if (custom.IssueViewSettings.HeightIsDefinedByNeigboringLevels || custom.IssueViewSettings.SectionBoxFitAroundAsEnum() != 0)
        {
            if (custom.LevelModel.LinkIdNamed != null)
            {
                getLevelModelToUse = custom.LevelModel.LinkIdNamed.Value.EntityId;
            }
            else
            {
                getLevelModelToUse = project.settings.VisualTabModelImpl.Instance.Level.LinkIdNamed.EntityId;
            }
        }

        if (getLevelModelToUse.HasValue)
        {
            if (getLevelModelToUse.Value.IsEmpty)
                getLevelModelToUse = null;
        }

        return getLevelModelToUse;
    }

    /// <summary>
    /// Converts the three RGBA values stored in the view settings into Unity colors, in the order A
    /// side, B side, then resolved or ignored clashes.
    /// </summary>
    public static ClashABSolvedColors GetColors(Evvirel.Clashes.SClashesTestIssueViewSettings viewSettings)
    {
        Color32 colorA = TypeHelperShared.RGBAToColor(viewSettings.ClashColorSelectionA);
        Color32 colorB = TypeHelperShared.RGBAToColor(viewSettings.ClashColorSelectionB);
        Color32 solvedColor = TypeHelperShared.RGBAToColor(viewSettings.ClashColorResolvedIgnored);
        return new ClashABSolvedColors(colorA, colorB, solvedColor);
    }

    /// <summary>
    /// Passes Automatic as the fallback value to EnumUtil.FromInt for the stored integer.
    /// </summary>
    public static CameraAngle CameraAngleAsEnum(this Evvirel.Clashes.SClashesTestIssueViewSettings settings)
    {
        return EnumUtil.FromInt<CameraAngle>(settings.CameraAngle, CameraAngle.Automatic);
    }

    /// <summary>
    /// Passes Clash as the fallback value to EnumUtil.FromInt for the stored integer.
    /// </summary>
    public static SectionBoxFitAround SectionBoxFitAroundAsEnum(this Evvirel.Clashes.SClashesTestIssueViewSettings settings)
    {
        return EnumUtil.FromInt(settings.SectionBoxFitAround, SectionBoxFitAround.Clash);
    }

    /// <summary>
    /// Asks SceneProps to restore the model referenced by SectionBoxExtendModelLIIL and returns the
    /// first id it reports. removed becomes true only when Restore ran but put nothing into the
    /// list. When SceneProps is missing (logged as an error) or the stored reference is empty, the
    /// result is Empty and removed stays false.
    /// </summary>
    public static ralveto.Project.Props5.EntityID RestoreHorizontalExtendModel(this Evvirel.Clashes.SClashesTestIssueViewSettings viewSettings, out bool removed)
    {
        removed = false;
        if (SceneProps.Instance == null)
        {
            UnityEngine.Debug.LogError("Can't restore horizontal extends model");
            return ralveto.Project.Props5.EntityID.Empty;
        }

        if (viewSettings.SectionBoxExtendModelLIIL.IsEmpty)
            return ralveto.Project.Props5.EntityID.Empty;

        var horExtEntityId = ralveto.Project.Props5.EntityID.Empty;

        // The list comes from Unity's CollectionPool and goes back to the pool when the using
        // block ends, so the id is copied into horExtEntityId rather than keeping a reference to
        // the list.
        using (CollectionPool<List<ralveto.Project.Props5.EntityID>, ralveto.Project.Props5.EntityID>.Get(out var removedList))
        {
            SceneProps.Instance.Restore(viewSettings.SectionBoxExtendModelLIIL, removedList);
            if (removedList.Count > 0)
            {
                horExtEntityId = removedList[0];
            }
            else
            {
                removed = true;
            }

            return horExtEntityId;
        }
    }

    /// <summary>
    /// Collects entity ids through the list's own AddIdsFromClashes and wraps them in one Add
    /// condition. How includeAllClashes widens the set is up to the list implementation; the two
    /// wrappers in this class do not use it.
    /// </summary>
    public static ralveto.Project.Props5.Search.SelectionCondition GetSelectionConditionFromClashes<HC, LC>(
        IHighClashesList<HC, LC> highClashes,
        bool includeAllClashes) where HC : IHighClash<LC> where LC : ILowClash
    {
        List<ralveto.Project.Props5.EntityID> vItems = new List<ralveto.Project.Props5.EntityID>();
        highClashes.AddIdsFromClashes(includeAllClashes, vItems);

        ralveto.Project.Props5.Search.SelectionCondition condition = new ralveto.Project.Props5.Search.SelectionCondition(
            ralveto.Project.Props5.Search.SelectionCondition.OperationEnum.Add,
            vItems);
        return condition;
    }

    /// <summary>
    /// Builds the isolation operation for the chosen ClashSettings.Visual mode. AS_IS, unknown
    /// values and a missing tree model all give null.
    /// </summary>
    public static VisualOperation GetClashIsolationOperation<HC, LC>(
        IHighClashesList<HC, LC> highClashes,
        bool includeAllClashes,
        ClashSettings.Visual clashOP) where HC : IHighClash<LC> where LC : ILowClash
    {
        if (Instance?.TreeModel == null)
            return null;

        switch (clashOP)
        {
            case ClashSettings.Visual.AS_IS:
            {
                return null;
            }

            case ClashSettings.Visual.ISOLATE:
            {
                // Both isolate modes use the same selection built from the clash ids. They differ
                // only in the visual data: plain Isolate versus the default
                // isolate-in-transparency data.
                return VisualOperation.SafeCreate(
                    GetSelectionFromClashes(highClashes, includeAllClashes),
                    VisualOpData.CreateParametless(VisualOperationEnum.Isolate));
            }

            case ClashSettings.Visual.ISOLATE_IN_TRASPARENCY:
            {
                return VisualOperation.SafeCreate(
                    GetSelectionFromClashes(highClashes, includeAllClashes),
                    VisualOpData.DefaultIsolateInTransparency());
            }

            default: return null;
        }
    }

    /// <summary>
    /// For every low clash, appends the A-side items and then the B-side items. An entity shared by
    /// several clashes is appended once per clash; duplicates are not removed.
    /// </summary>
    public static void AddIdsFromClashes(RClashWrapper clash, List<ralveto.Project.Props5.EntityID> entities)
    {
        foreach (var lowClash in clash.GetEnumerationOfClashes())
        {
            lowClash.GetClashingItem(false, entities);
            lowClash.GetClashingItem(true, entities);
        }
    }

    /// <summary>
    /// Wraps the single Add condition from GetSelectionConditionFromClashes in a SmartSelection in
    /// Selected mode.
    /// </summary>
    public static SmartSelection GetSelectionFromClashes<HC, LC>(
        IHighClashesList<HC, LC> highClashes,
        bool includeAllClashes) where HC : IHighClash<LC> where LC : ILowClash
    {
        var condition = GetSelectionConditionFromClashes(highClashes, includeAllClashes);
        return new SmartSelection(
            ralveto.Project.Props5.Search.SmartSelectionCondition.ModeEnum.Selected,
            new System.Collections.Generic.List<ralveto.Project.Props5.Search.Condition>() { condition });
    }

    /// <summary>
    /// Selecting the clash in the tree model is a side effect of this call; the returned selection
    /// is whatever the model reports as current afterwards. Non-clash or null markers and a missing
    /// model give OK with no selection. A user cancel gives E_USER_CANCEL, and any other model
    /// result falls through to OK with null.
    /// </summary>
    public static async Task<(amazon.lib.Result, SmartSelection)> GetMarkerClashSelectionButChangeSelection(vim.Marker data)
    {
        if (data == null || !MarkersHelperShared.IsClash(data))
            return (amazon.lib.Result.OK, null);

        ITreeModel model = Instance?.TreeModel;
        if (model == null)
            return (amazon.lib.Result.OK, null);

        // No clash index is passed here, unlike GetClashIsolationOperationButChangeSelection,
        // which forwards the index of the given clash.
        switch(await model.SetIsSelectedClashAsync(data, null))
        {
            case TreeModelResult.OK:
            {
                return (amazon.lib.Result.OK, model.GetCurrentSelection());
            }

            case TreeModelResult.UserCancel:
            {
                return (amazon.lib.Result.E_USER_CANCEL, null);
            }
        }
        
        return (amazon.lib.Result.OK, null);
    }

    /// <summary>
    /// Selects the clash at the given index, then turns the resulting selection into an isolation
    /// operation per clashOP. The operation is built from the model's current selection, not from
    /// clash ids, so it reflects exactly what SetIsSelectedClashAsync left selected. Non-clash
    /// markers skip selection and return OK with a null operation.
    /// </summary>
    public static async Task<(amazon.lib.Result, VisualOperation)> GetClashIsolationOperationButChangeSelection(vim.Marker data, ClashPair? clashId, ClashSettings.Visual clashOP)
    {
        VisualOperation clashIsolationOP = null;
        ITreeModel model = Instance?.TreeModel;
        if (model == null)
            return (amazon.lib.Result.OK, clashIsolationOP);

        if (MarkersHelperShared.IsClash(data))
        {
            switch (await model.SetIsSelectedClashAsync(data, clashId?.index))
            {
                case TreeModelResult.OK:
                {
                    var selection = model.GetCurrentSelection();
                    // AS_IS leaves the operation null; any other Visual value also leaves it null,
                    // since there is no default branch.
                    switch (clashOP)
                    {
                        case ClashSettings.Visual.AS_IS:
                        {
                            clashIsolationOP = null;
                            break;
                        }

                        case ClashSettings.Visual.ISOLATE:
                        {
                            clashIsolationOP = VisualOperation.SafeCreate(
                                selection, 
                                VisualOpData.CreateParametless(VisualOperationEnum.Isolate));
                            break;
                        }

                        case ClashSettings.Visual.ISOLATE_IN_TRASPARENCY:
                        {
                            clashIsolationOP = VisualOperation.SafeCreate(
                                selection,
                                VisualOpData.DefaultIsolateInTransparency());
                            break;
                        }
                    }

                    break;
                }
                
                // Only a user cancel returns early. Any result other than OK and UserCancel
                // reaches the final OK return with a null operation.
                case TreeModelResult.UserCancel:
                {
                    return (amazon.lib.Result.E_USER_CANCEL, clashIsolationOP);
                }
            }
        }
        
        return (amazon.lib.Result.OK, clashIsolationOP);
    }

    /// <summary>
    /// With CutSectionBox on, the given box becomes the section box; otherwise clipping is turned
    /// off. A null box leaves the scene unchanged in both cases.
    /// </summary>
    public static void ApplyClashSectionSettings(Evvirel.Clashes.ClashesAPI.Box box)
    {
        if (box == null)
            return;

        if (ClashSettings.CutSectionBox)
        {
            Singleton<SectionBoxModel>.Instance.SetSectionBox(box, false);
        }
        else
        {
            Instance.DisableClipping(false);
        }
    }

    /// <summary>
    /// The number of section cuts stored on the marker decides the clip shape. Exactly one cut
    /// becomes a single section plane via toMinusUnityPlane, exactly six become a section box, and
    /// any other count, including zero or null, changes nothing. With CutSectionBox off, clipping
    /// is disabled whatever cuts the marker holds.
    /// </summary>
    public static void ApplyClashSectionSettings(vim.Marker marker)
    {
        if(marker == null)
            return;

        if (ClashSettings.CutSectionBox)
        {
            var sectionCubes = marker.Sectioncuts;
            if (sectionCubes != null && sectionCubes.Count > 0)
            {
                if (sectionCubes.Count == 1)
                {
                    Singleton<SectionPlaneModel>.Instance.SetSectionPlane(MarkersHelperShared.toMinusUnityPlane(sectionCubes[0]), Vector3.zero);
                }
                else if (sectionCubes.Count == 6)
                {
                    Singleton<SectionBoxModel>.Instance.SetSectionBox(marker);
                }
            }
        }
        else
        {
            Instance.DisableClipping(false);
        }
    }

    /// <summary>
    /// Dispatches on the selected coloring mode. The two A/B modes share InnerApplyColorsMode and
    /// differ only in whether resolved clashes get their own color. The grouping modes share
    /// ApplyMetaColorsForEachClash with a different key getter. Grid grouping uses gridMeta2color,
    /// while level, area, zone, room and space all share stringMeta2color, so equal names under any
    /// of them map to the same color. Unknown modes return OK without touching the scene.
    /// </summary>
    public static async Task<Result> ApplyClashesColors<HC, LC>(
        IHighClashesList<HC, LC> highClashes,
        RuntimeClashViewSettings rtSettings,
        ClashABSolvedColors colors,
        bool isOpaqueA,
        bool isOpaqueB,
        Evvirel.Clashes.ClashesAPI.Box sectionBox,
        CancellationToken cancelTokenParam) where HC : class, IHighClash<LC> where LC : ILowClash
    {
        OtherClashesColor others = rtSettings.othersColor;
        switch (rtSettings.slectedColor)
        {
            case SelectedClashColor.A_B:
                {
                    return await InnerApplyColorsMode(highClashes, isOpaqueA, isOpaqueB, sectionBox, false, others, colors, cancelTokenParam);
                }

            case SelectedClashColor.A_B_SOLVED:
                {
                    return await InnerApplyColorsMode(highClashes, isOpaqueA, isOpaqueB, sectionBox, true, others, colors, cancelTokenParam);
                }

            case SelectedClashColor.COLOR_EACH_GROUP_DIFFERENTLY:
            {
                return await ApplyRandomColorsForEachGroup(highClashes, isOpaqueA, isOpaqueB, others, sectionBox, cancelTokenParam);
            }

            case SelectedClashColor.COLOR_EACH_GROUP_BY_LEVEL:
            {
                return await ApplyMetaColorsForEachClash(SingletonShared<IPlatformSpecific>.Instance.stringMeta2color, highClashes.GetLevelFunc(), highClashes, isOpaqueA, isOpaqueB, others, sectionBox, cancelTokenParam);
            }

            case SelectedClashColor.COLOR_EACH_GROUP_BY_AREA:
                {
                    return await ApplyMetaColorsForEachClash(SingletonShared<IPlatformSpecific>.Instance.stringMeta2color, highClashes.GetAreaFunc(), highClashes, isOpaqueA, isOpaqueB, others, sectionBox, cancelTokenParam);
                }

            case SelectedClashColor.COLOR_EACH_GROUP_BY_EVVIREL_ZONE:
                {
                    return await ApplyMetaColorsForEachClash(SingletonShared<IPlatformSpecific>.Instance.stringMeta2color, highClashes.GetZoneFunc(), highClashes, isOpaqueA, isOpaqueB, others, sectionBox, cancelTokenParam);
                }

            case SelectedClashColor.COLOR_EACH_GROUP_BY_ROOM:
                {
                    return await ApplyMetaColorsForEachClash(SingletonShared<IPlatformSpecific>.Instance.stringMeta2color, highClashes.GetRoomFunc(), highClashes, isOpaqueA, isOpaqueB, others, sectionBox, cancelTokenParam);
                }

            case SelectedClashColor.COLOR_EACH_GROUP_BY_SPACE:
                {
                    return await ApplyMetaColorsForEachClash(SingletonShared<IPlatformSpecific>.Instance.stringMeta2color, highClashes.GetSpaceFunc(), highClashes, isOpaqueA, isOpaqueB, others, sectionBox, cancelTokenParam);
                }

            case SelectedClashColor.COLOR_EACH_GROUP_BY_GRID:
            {
                return await ApplyMetaColorsForEachClash(SingletonShared<IPlatformSpecific>.Instance.gridMeta2color, highClashes.GetGridFunc(), highClashes, isOpaqueA, isOpaqueB, others, sectionBox, cancelTokenParam);
            }

            case SelectedClashColor.BY_PROPERTY:
            {
                return await ApplyProperyColorsForEachClash(highClashes, isOpaqueA, isOpaqueB, others, sectionBox, rtSettings.property, cancelTokenParam);
            }

            case SelectedClashColor.USER_APPEARANCE_TEMPLATE:
            {
                return await ApplyAppearanceColorsForEachClash(highClashes, isOpaqueA, isOpaqueB, others, sectionBox, rtSettings.selectedAT, cancelTokenParam);
            }

            default: return Result.OK;
        }
    }

    /// <summary>
    /// Extension for a single RClash. Colors come from the issue view settings, and other clashes
    /// are never shown (NONE). ClashColors equal to zero selects the mode that colors resolved
    /// clashes differently; any other value uses plain A/B colors.
    /// </summary>
    public static async Task<Result> ApplyClashesColors(
        this RClashListWrapper wrapper,
        bool isOpaqueA,
        bool isOpaqueB,
        Evvirel.Clashes.SClashesTestIssueViewSettings viewSettings,
        Evvirel.Clashes.ClashesAPI.Box sectionBox,
        CancellationToken cancellationToken)
    {
        var colors = GetColors(viewSettings);
        var others = OtherClashesColor.NONE;

        if (viewSettings.IssueScreenshotSettings.ClashColors == 0)
        {
            return await InnerApplyColorsMode(wrapper, isOpaqueA, isOpaqueB, sectionBox, true, others, colors, cancellationToken);
        }
        else
        {
            return await InnerApplyColorsMode(wrapper, isOpaqueA, isOpaqueB, sectionBox, false, others, colors, cancellationToken);
        }
    }

    /// <summary>
    /// Grouping mode: every low clash is colored by the value GetMeta returns for it. The
    /// synchronous builder is wrapped in Task.FromResult so it fits the async callback
    /// ApplyColorStrategy expects.
    /// </summary>
    private static async Task<Result> ApplyMetaColorsForEachClash<META_TYPE, HC,LC>(
        Dictionary<META_TYPE,Color32> meta2color, 
        Func<LC, META_TYPE> GetMeta, 
        IHighClashesList<HC,LC> highClashes, 
        bool isOpaqueA, 
        bool isOpaqueB,
        OtherClashesColor others,
        Evvirel.Clashes.ClashesAPI.Box sectionBox,
        CancellationToken cancelTokenParam) where HC : IHighClash<LC>  where LC : ILowClash
    {
        return await ApplyColorStrategy(highClashes, others, sectionBox, 
            (presenters, isDimmed, enumerator) =>
            {
                var (colors, clashcount) = GetMetaColorsDict(meta2color, GetMeta, presenters, isOpaqueA, isOpaqueB, isDimmed, enumerator);
                return Task.FromResult((colors, clashcount));
            }
            , cancelTokenParam);
    }


    /// <summary>
    /// Walks each high clash and the low clashes the enumerator yields for it, and clashcount
    /// counts those low clashes. meta2color is shared and written to, so a value keeps its color
    /// across calls while the dictionary lives. A value not yet in it gets a color seeded by its
    /// GetHashCode, so equal values still map to equal colors as long as that hash is stable. A
    /// null value is drawn black.
    /// </summary>
    private static (ClashColors, int) GetMetaColorsDict<META_TYPE, HC, LC>(Dictionary<META_TYPE, Color32> meta2color, 
        Func<LC, META_TYPE> GetMeta, 
        IHighClashesList<HC, LC> highClashes, 
        bool isOpaqueA, 
        bool isOpaqueB, 
        bool isDimmed, 
        Func<HC, IEnumerable<LC>> enumerator) where HC : IHighClash<LC>  where LC : ILowClash
    {
        ClashColors colors = new ClashColors();

        List<ClashV70Item> auxList = new List<ClashV70Item>();
        int clashcount = 0;

        foreach (var clash in highClashes.Enumeration())
        {
            var clashesList = enumerator(clash);

            if (clashesList.Any())
            {
                foreach (var lowClash in clashesList)
                {
                    var metavalue = GetMeta(lowClash);
                    Color32 color;
                    if (metavalue == null)
                    {
                        color = new Color32(0, 0, 0, 255);
                    }
                    else
                    {
                        if (!meta2color.TryGetValue(metavalue, out color))
                        {
                            color = GenerateRandomNotGreyColor(metavalue.GetHashCode());
                            meta2color[metavalue] = color;
                        }
                    }
                    // Dimming happens after the lookup, so the dictionary always holds the
                    // undimmed color. For example, a cached (0, 100, 200) stays stored as is and
                    // is drawn as (178, 208, 238) in the dimmed pass.
                    Color32 color2 = isDimmed ? DimColor(color) : color;
                    // Both sides share one color here and differ only in their opacity flag. A and
                    // B items therefore still land in separate groups when isOpaqueA and isOpaqueB
                    // differ.
                    AddEntities(colors, auxList, lowClash, color2, clashesB: false, isOpaqueA);
                    AddEntities(colors, auxList, lowClash, color2, clashesB: true, isOpaqueB);
                    clashcount++;
                }
            }
        }

        return (colors, clashcount);
    }

    /// <summary>
    /// Fetches one side's items into the reused auxList, then appends them to the group keyed by
    /// (color, isOpaque). A new group gets its own copy of auxList. Storing auxList itself would
    /// let the next Clear and refill change every group that held it.
    /// </summary>
    private static void AddEntities(ClashColors colors, List<ClashV70Item> auxList, ILowClash data, Color32 color, bool clashesB, bool isOpaque)
    {
        auxList.Clear();
        data.GetClashingItem(clashesB, auxList);
        if (colors.dict.TryGetValue((color, isOpaque), out var entityIds))
        {
            entityIds.AddRange(auxList);
        }
        else
        {
            colors.dict[(color, isOpaque)] = new List<ClashV70Item>(auxList);
        }
    }

    /// <summary>
    /// Property mode: colors come from the value that each clash's first A and B entities have for
    /// the given attribute. When ApplyColorStrategy runs the builder twice (dimmed and
    /// highlighted), the cache flag set by a successful first run makes the second run skip the
    /// attribute query.
    /// </summary>
    private static async Task<Result> ApplyProperyColorsForEachClash<HC, LC>(
        IHighClashesList<HC, LC> highClashes,
        bool isOpaqueA,
        bool isOpaqueB,
        OtherClashesColor others,
        Evvirel.Clashes.ClashesAPI.Box sectionBox,
        AttribBase property,
        CancellationToken cancelTokenParam) where HC : IHighClash<LC> where LC : ILowClash
    {
        return await ApplyColorStrategy(highClashes, others, sectionBox, async (presenters, isDimmed, enumerator) =>
        {
            var (colors, clashcount) = await GetProperyColorsForEachClash(
                presenters,
                isOpaqueA,
                isOpaqueB,
                dimColor: isDimmed,
                enumerator,
                property,
                cancelTokenParam);
            return (colors, clashcount);
        },
        cancelTokenParam);
    }

    /// <summary>
    /// Works in two phases. If the platform's property cache flag is not valid, it queries
    /// attribute values for the first A and B entity of every low clash (all of them, not only the
    /// highlighted ones), assigns a color per distinct value, writes colorA/colorB on the low
    /// clashes and marks the flag valid. In every case it then builds color groups from
    /// colorA/colorB of the low clashes the enumerator yields, dimming them when asked.
    /// </summary>
    private static async Task<(ClashColors, int)> GetProperyColorsForEachClash<HC, LC>(
        IHighClashesList<HC, LC> highClashes,
        bool isOpaqueA,
        bool isOpaqueB,
        bool dimColor,
        Func<HC, IEnumerable<LC>> GetEnumerationOfClashesToHightlightIn3D_FUNC,
        AttribBase property,
        CancellationToken cancelTokenParam) where HC : IHighClash<LC> where LC : ILowClash
    {
        ClashColors colorsDict = new ClashColors();
        int clashcount = 0;
        List<ralveto.Project.Props5.EntityID> auxList = new List<ralveto.Project.Props5.EntityID>();

        if (!SingletonShared<IPlatformSpecific>.Instance.IsProprtyColorsCacheValid) // first call, request value
        {
            // Without a property there is nothing to query: empty groups and a zero count are
            // returned, and the cache flag stays invalid.
            if (property == null)
                return (colorsDict, clashcount);

            List<ralveto.Project.Props5.EntityID> resolvedClashes = new List<ralveto.Project.Props5.EntityID>();
            foreach (var highClash in highClashes.Enumeration())
            {
                highClash.randomColorsCalculated = false;
                foreach (var lowClash in highClash.GetEnumerationOfClashes())
                {
                    auxList.Clear();
                    lowClash.GetClashingItem(false, auxList);

                    // Only the first item of each side is sent to the query. In the lookup below,
                    // the color found for that first item is written to the whole side.
                    if (auxList.Count > 0)
                        resolvedClashes.Add(auxList[0]);

                    auxList.Clear();
                    lowClash.GetClashingItem(true, auxList);

                    if (auxList.Count > 0)
                        resolvedClashes.Add(auxList[0]);
                }
            }

            AttribBase.FlagsEnum flags = 0;
            // The token from CreateAndLinkTreeModelCancelToken is built from cancelTokenParam and
            // disposed when the block ends.
            using (var treeModelCancelToken = HelperV5.CreateAndLinkTreeModelCancelToken(cancelTokenParam))
            {
                var classResult = await SceneProps.Instance.GetQuickAttribValuesAsync(
                    resolvedClashes,
                    new List<AttribBase> { property },
                    false,
                    flags,
                    treeModelCancelToken).ConfigureAwait(continueOnCapturedContext: true);

                // The caller's token is checked again after the query returns. A cancellation that
                // arrives meanwhile still stops the run before any color or the cache flag is
                // written.
                if (classResult.Result == SceneBuilder.TreeModelResult.OK && !cancelTokenParam.IsCancellationRequested)
                {
                    var mapVal2color = new Dictionary<ralveto.Project.Props5.Value, Color32>();
                    var entityToValueDict = new Dictionary<ralveto.Project.Props5.EntityID, ralveto.Project.Props5.Value>();
                    foreach (var attribValue in classResult.Items)
                    {
                        if (attribValue.Props != null && attribValue.Props.Count > 0)
                        {
                            // Only the first returned property of an entity is used. Each distinct
                            // value gets a color seeded by its Hash cast to int, so the same value
                            // gives the same color on every run, and two entities with equal
                            // values share a color.
                            var value = attribValue.Props[0].Value;
                            entityToValueDict[attribValue.EntityID] = value;
                            if (!mapVal2color.ContainsKey(value))
                            {
                                mapVal2color[value] = GenerateRandomNotGreyColor((int)value.Hash);
                            }
                        }
                    }

                    // Entities whose value was not returned, or that had no properties, are drawn
                    // black.
                    Color32 defaultColor = Color.black;
                    foreach (var clash in highClashes.Enumeration())
                    {
                        foreach (var lowClash in clash.GetEnumerationOfClashes())
                        {
                            auxList.Clear();
                            lowClash.GetClashingItem(false, auxList);
                            if (auxList.Count > 0)
                            {
                                if (entityToValueDict.TryGetValue(auxList[0], out ralveto.Project.Props5.Value value) && mapVal2color.TryGetValue(value, out var tempColor))
                                {
                                    lowClash.colorA = tempColor;
                                }
                                else
                                {
                                    lowClash.colorA = defaultColor;
                                }
                            }

                            auxList.Clear();
                            lowClash.GetClashingItem(true, auxList);
                            if (auxList.Count > 0)
                            {
                                if (entityToValueDict.TryGetValue(auxList[0], out ralveto.Project.Props5.Value value) && mapVal2color.TryGetValue(value, out var tempColor))
                                {
                                    lowClash.colorB = tempColor;
                                }
                                else
                                {
                                    lowClash.colorB = defaultColor;
                                }
                            }
                        }
                    }

                    // Set only after the whole mapping succeeded. A failed query or a cancellation
                    // returns empty results with the flag still invalid, so the next call queries
                    // again.
                    SingletonShared<IPlatformSpecific>.Instance.SetIsProprtyColorsCacheValid(true);
                }
                else
                {
                    return (colorsDict, clashcount);
                }
            }
        }

        // Second phase, reached both right after computing and when the cache flag was already
        // valid. It only reads stored colors, so repeated redraws do not repeat the attribute
        // query.
        List<ClashV70Item> auxList2 = new List<ClashV70Item>();
        foreach (var clash in highClashes.Enumeration())
        {
            var clashesList = GetEnumerationOfClashesToHightlightIn3D_FUNC(clash);

            if (clashesList.Any())
            {
                foreach (var lowClash in clashesList)
                {
                    Color32 color1 = dimColor ? DimColor(lowClash.colorA) : lowClash.colorA;
                    Color32 color2 = dimColor ? DimColor(lowClash.colorB) : lowClash.colorB;
                    AddEntities(colorsDict, auxList2, lowClash, color1, clashesB: false, isOpaqueA);
                    AddEntities(colorsDict, auxList2, lowClash, color2, clashesB: true, isOpaqueB);
                    clashcount++;
                }
            }
        }

        return (colorsDict, clashcount);
    }

    /// <summary>
    /// Appearance-template mode. It follows the property mode, but each entity's color is the one
    /// the viewer shows once the template's visual operations are applied.
    /// </summary>
    private static async Task<Result> ApplyAppearanceColorsForEachClash<HC, LC>(
        IHighClashesList<HC, LC> highClashes,
        bool isOpaqueA,
        bool isOpaqueB,
        OtherClashesColor others,
        Evvirel.Clashes.ClashesAPI.Box sectionBox,
        AppearSet selectedAT,
        CancellationToken cancelTokenParam) where HC : IHighClash<LC> where LC : ILowClash
    {
        return await ApplyColorStrategy(highClashes, others, sectionBox, async (presenters, isDimmed, enumerator) =>
        {
            var (colors, clashcount) = await GetAppearanceColorsForClash(
                presenters,
                isOpaqueA,
                isOpaqueB,
                dimColor: isDimmed,
                enumerator,
                selectedAT,
                cancelTokenParam);
            return (colors, clashcount);
        },
        cancelTokenParam);
    }

    /// <summary>
    /// Takes in a function that provides the actual method to either dim or highlight the clashes.
    /// </summary>
    private static async Task<Result> ApplyColorStrategy<HC, LC>(
        IHighClashesList<HC, LC> highClashes,
        OtherClashesColor others,
        Evvirel.Clashes.ClashesAPI.Box sectionBox,
        Func<IHighClashesList<HC, LC>, bool, Func<HC, IEnumerable<LC>>, Task<(ClashColors, int)>> function,
        CancellationToken cancelTokenParam) where HC : IHighClash<LC> where LC : ILowClash
    {
        // Without a tree model nothing is drawn and OK is returned. Otherwise the
        // OtherClashesColor mode decides which enumerator feeds the callback. NONE colors only the
        // highlighted clashes. DIMMED calls the callback twice, once with the dimmed enumerator
        // and isDimmed true and once for the highlighted set, then merges the groups. GREY paints
        // every dimmed-set item grey and adds the highlighted groups. Any other value colors the
        // same-color set in full colors.
        if (Instance?.TreeModel != null)
        {
            List<ClashV70> clashColors;
            int clashcount;
            if (others == OtherClashesColor.NONE)
            {
                var (colorsDict, clashCountVar) = await function(highClashes, false, highClashes.GetEnumerationOfClashesToHightlightIn3D_FUNC());
                clashColors = GetColorsListFromDict(colorsDict);
                clashcount = clashCountVar;
            }
            else if (others == OtherClashesColor.DIMMED)
            {
                // The dimmed pass runs first. In the cached property and appearance modes it is
                // therefore the call that fills the cache, and the highlighted pass only reads it.
                var (colorsDictDim, clashcountDim) = await function(highClashes, true, highClashes.GetEnumerationOfClashesDimmed_FUNC());
                var (colorsSelected, clashcountSelected) = await function(highClashes, false, highClashes.GetEnumerationOfClashesToHightlightIn3D_FUNC());
                clashcount = clashcountDim + clashcountSelected;
                clashColors = MergeSelectedAndDimmed(colorsDictDim, colorsSelected);
            }
            else if (others == OtherClashesColor.GREY)
            {
                var (unselectedGreyColors, clashcountDim) = GetAllUnselectedAsGrey(highClashes);
                var (colorsSelected, clashcountSelected) = await function(highClashes, false, highClashes.GetEnumerationOfClashesToHightlightIn3D_FUNC());
                clashcount = clashcountDim + clashcountSelected;
                clashColors = unselectedGreyColors;
                // The grey groups come first and the highlighted groups are appended after them;
                // equal keys are not merged here.
                AddColorsToListFromDict(colorsSelected, clashColors);
            }
            else
            {
                var (colorsDict, clashCountVar) = await function(highClashes, false, highClashes.GetEnumerationOfClashesForSameColor_FUNC());
                clashColors = GetColorsListFromDict(colorsDict);
                clashcount = clashCountVar;
            }

            // The combined groups, the clash count and the section box go to the clash operation
            // singleton in one call.
            return await ApplyClashesAndSaveBox_ClashDetection(sectionBox, clashColors, clashcount, cancelTokenParam);
        }

        return Result.OK;
    }

    /// <summary>
    /// Reads colors by actually applying the template. The current visual operations are saved, the
    /// template's operations are applied, colors of the first A and B entities are queried, and the
    /// saved operations are put back before any color is written. This order matters because the
    /// queried colors reflect whatever visual operations are active when the query runs.
    /// </summary>
    private static async Task<(ClashColors, int)> GetAppearanceColorsForClash<HC, LC>(
        IHighClashesList<HC, LC> highClashes,
        bool isOpaqueA,
        bool isOpaqueB,
        bool dimColor,
        Func<HC, IEnumerable<LC>> GetEnumerationOfClashesToHightlightIn3D_FUNC,
        AppearSet selectedAT,
        CancellationToken cancelTokenParam) where HC : IHighClash<LC> where LC : ILowClash
    {
        Color32 defaultColor = Color.black;

        ClashColors colorsDict = new ClashColors();
        int clashcount = 0;
        List<ralveto.Project.Props5.EntityID> auxList = new List<ralveto.Project.Props5.EntityID>();

        if (!SingletonShared<IPlatformSpecific>.Instance.IsAppearanceColorsCacheValid) // first call, request value
        {
            // With no template selected, the result is empty and the cache flag stays invalid.
            if (selectedAT == null)
                return (colorsDict, clashcount);

            // A null list from GetVisualOperations is replaced by an empty one, so each restore
            // step below always has a list to apply.
            var savedVops = Instance.TreeModel.GetVisualOperations() ?? new List<VisualOperation>();

            // 1. ask for "desired color" visual Ops for AT
            var data = await Instance.GetVisualOpsFromAppearSet(cancelTokenParam, selectedAT).ConfigureAwait(continueOnCapturedContext: true);

            // 2. apply "desired color" visual Ops
            if (data.resInfo.IsOk == true && !cancelTokenParam.IsCancellationRequested)
            {
                await HelperV5.SetVisualOperationsAsync(
                    HelperV5.IsCurrentVisualsAreIssueVisuals,
                    cancelTokenParam,
                    data.visual_operations,
                    preserveCurrentSelection: false).ConfigureAwait(continueOnCapturedContext: true);

                List<ralveto.Project.Props5.EntityID> resolvedClashes = new List<ralveto.Project.Props5.EntityID>();
                foreach (var highClash in highClashes.Enumeration())
                {
                    highClash.randomColorsCalculated = false;
                    foreach (var lowClash in highClash.GetEnumerationOfClashes())
                    {
                        auxList.Clear();
                        lowClash.GetClashingItem(false, auxList);
                        if (auxList.Count > 0)
                            resolvedClashes.Add(auxList[0]);

                        auxList.Clear();
                        lowClash.GetClashingItem(true, auxList);
                        if (auxList.Count > 0)
                            resolvedClashes.Add(auxList[0]);
                    }
                }

                // 3. ask for colors
                using (var treeModelToken = HelperV5.CreateAndLinkTreeModelCancelToken(cancelTokenParam))
                {
                    var (result, resColorsDict) = await Instance.TreeModel.GetColorsAsync(resolvedClashes, treeModelToken, 0d).ConfigureAwait(continueOnCapturedContext: true);
                    if (result == TreeModelResult.OK)
                    {
                        // 4. apply Vops back
                        var changeVopBackResult = await HelperV5.SetVisualOperationsAsync(
                            HelperV5.IsCurrentVisualsAreIssueVisuals,
                            cancelTokenParam,
                            savedVops,
                            preserveCurrentSelection: false).ConfigureAwait(continueOnCapturedContext: true);

                        // If putting the saved operations back fails, no colors are written and
                        // the cache stays invalid, so the next call repeats the whole sequence.
                        if (changeVopBackResult == TreeModelResult.OK)
                        {
                            foreach (var clash in highClashes.Enumeration())
                            {
                                foreach (var lowClash in clash.GetEnumerationOfClashes())
                                {
                                    auxList.Clear();
                                    lowClash.GetClashingItem(false, auxList);
                                    if (auxList.Count > 0)
                                    {
                                        if (resColorsDict.TryGetValue(auxList[0], out Color32 tempColor))
                                        {
                                            lowClash.colorA = tempColor;
                                        }
                                        else
                                        {
                                            lowClash.colorA = defaultColor;
                                        }
                                    }

                                    auxList.Clear();
                                    lowClash.GetClashingItem(true, auxList);
                                    if (auxList.Count > 0)
                                    {
                                        if (resColorsDict.TryGetValue(auxList[0], out Color32 tempColor))
                                        {
                                            lowClash.colorB = tempColor;
                                        }
                                        else
                                        {
                                            lowClash.colorB = defaultColor;
                                        }
                                    }
                                }
                            }

                            SingletonShared<IPlatformSpecific>.Instance.SetIsAppearanceColorCacheValid(true);
                        }
                        else
                        {
                            return (colorsDict, clashcount);
                        }
                    }
                    else
                    {
                        // When the color query fails, the saved operations are restored with
                        // CancellationToken.None. A cancellation already requested on
                        // cancelTokenParam therefore cannot stop the scene from getting its
                        // previous visuals back.
                        await HelperV5.SetVisualOperationsAsync(
                            HelperV5.IsCurrentVisualsAreIssueVisuals,
                            CancellationToken.None,
                            savedVops,
                            preserveCurrentSelection: false).ConfigureAwait(continueOnCapturedContext: true);
                        return (colorsDict, clashcount);
                    }
                }
            }
            else
            {
                // A failed or cancelled template fetch returns here before anything was applied,
                // so no restore is done on this path.
                return (colorsDict, clashcount);
            }
        }

        // The same read-only phase as in the property mode: groups come from the stored
        // colorA/colorB, dimmed for the dimmed pass.
        List<ClashV70Item> auxList2 = new List<ClashV70Item>();
        foreach (var clash in highClashes.Enumeration())
        {
            var clashesList = GetEnumerationOfClashesToHightlightIn3D_FUNC(clash);

            if (clashesList.Any())
            {
                foreach (var lowClash in clashesList)
                {
                    Color32 color1 = dimColor ? DimColor(lowClash.colorA) : lowClash.colorA;
                    Color32 color2 = dimColor ? DimColor(lowClash.colorB) : lowClash.colorB;
                    AddEntities(colorsDict, auxList2, lowClash, color1, clashesB: false, isOpaqueA);
                    AddEntities(colorsDict, auxList2, lowClash, color2, clashesB: true, isOpaqueB);
                    clashcount++;
                }
            }
        }

        return (colorsDict, clashcount);
    }

    /// <summary>
    /// One color per high clash. The synchronous builder is wrapped in Task.FromResult for
    /// ApplyColorStrategy.
    /// </summary>
    private static async Task<Result> ApplyRandomColorsForEachGroup<HC, LC>(
        IHighClashesList<HC, LC> highClashes,
        bool isOpaqueA,
        bool isOpaqueB,
        OtherClashesColor others,
        Evvirel.Clashes.ClashesAPI.Box sectionBox,
        CancellationToken cancelTokenParam) where HC : class, IHighClash<LC> where LC : ILowClash
    {
        return await ApplyColorStrategy(highClashes, others, sectionBox, (highClashesP, isDimmed, enumerator) =>
        {
            var (colorsDict, clashcount) = GetRandomColorsForEachGroup(highClashesP, isOpaqueA, isOpaqueB, isDimmed, enumerator);
            return Task.FromResult((colorsDict, clashcount));
        },
        cancelTokenParam);
    }

    /// <summary>
    /// Clears both the appearance and the property cache flags, so switching back to either mode
    /// recomputes its colors. Each high clash gets a color seeded by its Number, the same for A and
    /// B. Groups numbered 3 and 4, for example, get two colors that are the same on every run.
    /// Opacity still differs per side.
    /// </summary>
    private static (ClashColors, int) GetRandomColorsForEachGroup<HC, LC>(
        IHighClashesList<HC, LC> highClashes,
        bool isOpaqueA,
        bool isOpaqueB,
        bool isDimmed,
        Func<HC, IEnumerable<LC>> enumerator) where HC : class, IHighClash<LC> where LC : ILowClash
    {
        ClashColors colorsDict = new ClashColors();
        int clashcount = 0;

        List<ClashV70Item> auxList = new List<ClashV70Item>();
        SingletonShared<IPlatformSpecific>.Instance.SetIsAppearanceColorCacheValid(false);
        SingletonShared<IPlatformSpecific>.Instance.SetIsProprtyColorsCacheValid(false);
        foreach (HC clash in highClashes.Enumeration())
        {
            // The color is generated only while randomColorsCalculated is false; colorB is given
            // the same value as colorA.
            if (!clash.randomColorsCalculated)
            {
                clash.colorA = GenerateRandomNotGreyColor((int)clash.Number);
                clash.colorB = clash.colorA;
                clash.randomColorsCalculated = true;
            }
            Color32 color = isDimmed ? DimColor(clash.colorA) : clash.colorA;
            IEnumerable<LC> lowClashes = enumerator(clash);
            if (lowClashes.Any())
            {
                foreach (LC lowClash in lowClashes)
                {
                    AddEntities(colorsDict, auxList, lowClash, color, clashesB: false, isOpaqueA);
                    AddEntities(colorsDict, auxList, lowClash, color, clashesB: true, isOpaqueB);
                    clashcount++;
                }
            }
        }

        return (colorsDict, clashcount);
    }

    /// <summary>
    /// Picks two random channels. If they lie within minColorOffsetFromGrey of each other, the
    /// third is shifted away from them so the result cannot be a near-grey. A seed calls
    /// Random.InitState, which resets Unity's shared random state: equal seeds give equal colors,
    /// and later unseeded Random calls elsewhere continue from that seed. A null seed continues
    /// from the current state.
    /// </summary>
    public static Color32 GenerateRandomNotGreyColor(int? seed)
    {
        if (seed != null)
        {
            UnityEngine.Random.InitState((int)seed);
        }

        int r = UnityEngine.Random.Range(0, 256);
        int b = UnityEngine.Random.Range(0, 256);
        if (UnityEngine.Mathf.Abs(r - b) < minColorOffsetFromGrey)
        {
            // Range(int, int) excludes its upper bound, so the shift is 20 to 235 and the sum is
            // 20 to 490 before wrapping. For example, r = 200, b = 210 and a shift of 100 give
            // 310, which the subtraction below turns into 55.
            int g = UnityEngine.Mathf.Max(r, b) + UnityEngine.Random.Range(minColorOffsetFromGrey, 256 - minColorOffsetFromGrey);
            if (g > 255)
            {
                g -= 255;
            }

            // Color32 takes red, green, blue, alpha. In case 0 the value named b becomes green and
            // the shifted g becomes blue. Case 1 puts g in red and r in blue, and the default case
            // puts g in green.
            switch (UnityEngine.Random.Range(0, 3))
            {
                case 0:
                {
                    return new Color32((byte)r, (byte)b, (byte)g, 255);
                }
                case 1:
                {
                    return new Color32((byte)g, (byte)b, (byte)r, 255);
                }
                default:
                {
                    return new Color32((byte)r, (byte)g, (byte)b, 255);
                }
            }
        }

        // When r and b already differ by 20 or more, the third channel is fully random.
        int g2 = UnityEngine.Random.Range(0, 256);
        return new Color32((byte)r, (byte)b, (byte)g2, 255);
    }

    /// <summary>
    /// Fixed-color mode. The A side, the B side and, when colorSolvedDifferently is set, resolved
    /// clashes each get one of the three given colors. In the dimmed pass all three are lightened
    /// with DimColor before grouping.
    /// </summary>
    public static async Task<Result>  InnerApplyColorsMode<HC, LC>(
        IHighClashesList<HC, LC> highClashes,
        bool isOpaqueA,
        bool isOpaqueB,
        Evvirel.Clashes.ClashesAPI.Box sectionBox,
        bool colorSolvedDifferently,
        OtherClashesColor others,
        ClashABSolvedColors colors,
        CancellationToken cancelTokenParam) where HC : IHighClash<LC> where LC : ILowClash
    {
        return await ApplyColorStrategy(highClashes, others, sectionBox, (highClashesP, isDimmed, enumerator) =>
        {
            var colorA = colors.colorA;
            var colorB = colors.colorB;
            var solvedColor = colors.solvedColor;
            if (isDimmed)
            {
                var (colorsDictDim, clashcountDim) = InnerGetColors(DimColor(colorA), DimColor(colorB), DimColor(solvedColor), isOpaqueA, isOpaqueB, highClashesP, colorSolvedDifferently, enumerator);
                return Task.FromResult((colorsDictDim, clashcountDim));
            }
            else
            {
                var (colorsDictSelected, clashcountSelected) = InnerGetColors(colorA, colorB, solvedColor, isOpaqueA, isOpaqueB, highClashesP, colorSolvedDifferently, enumerator);
                return Task.FromResult((colorsDictSelected, clashcountSelected));
            }
        }
        , cancelTokenParam);
    }

    /// <summary>
    /// Decides per entity which of the three colors it gets. An entity is on the A side if it is in
    /// the A set from DetermineClashesABAndResolved, otherwise on B. With colorSolvedDifferently,
    /// it gets the solved color only when no still-clashing, unapproved clash contains it.
    /// clashcount counts low clashes.
    /// </summary>
    private static (ClashColors, int) InnerGetColors<HC, LC>(
        Color32 colorA, 
        Color32 colorB, 
        Color32 solvedColor, 
        bool isOpaqueA,
        bool isOpaqueB,
        IHighClashesList<HC, LC> highClashes, 
        bool colorSolvedDifferently, 
        Func<HC, IEnumerable<LC>> enumerator) where HC : IHighClash<LC> where LC : ILowClash
    {
        ClashColors colorsDict = new ClashColors();
        int clashcount = 0;
        if (Instance?.TreeModel != null)
        {
            // The flattened sequence is lazy and is walked twice, once by
            // DetermineClashesABAndResolved and once by the loop below, so the enumerator runs
            // twice per high clash.
            IEnumerable<LC> clashes = CombinedEnumeration(highClashes.Enumeration(), enumerator);
            // The unresolved set is created only when solved clashes get their own color. Passing
            // null makes DetermineClashesABAndResolved skip that bookkeeping.
            HashSet<ralveto.Project.Props5.EntityID> unresolvedClashes = colorSolvedDifferently ? new HashSet<ralveto.Project.Props5.EntityID>() : null;
            DetermineClashesABAndResolved(clashes, out var clashesA, ref unresolvedClashes);
            List<ClashV70Item> idsAndAB = new List<ClashV70Item>();
            foreach (var clash in clashes)
            {
                clashcount++;
                // Both sides of every clash go into one list. An entity in several clashes appears
                // several times and is added to its group once per occurrence.
                clash.GetClashingItem(false, idsAndAB);
                clash.GetClashingItem(true, idsAndAB);
            }

            if (colorSolvedDifferently)
            {
                foreach (ClashV70Item entityIdAndState in idsAndAB)
                {
                    // Example: entity 7 is on the A side in two clashes, one resolved and one
                    // still clashing and unapproved. It is in the unresolved set, so it gets
                    // colorA, not solvedColor.
                    bool inA = clashesA.Contains(entityIdAndState.Entity);
                    (Color32, bool) colorKey;
                    bool isSolved = !unresolvedClashes.Contains(entityIdAndState.Entity);
                    if (inA)
                    {
                        if (!isSolved)
                        {
                            colorKey = (colorA, isOpaqueA);
                        }
                        else
                        {
                            colorKey = (solvedColor, isOpaqueA);
                        }
                    }
                    else if (!isSolved)
                    {
                        colorKey = (colorB, isOpaqueB);
                    }
                    else
                    {
                        colorKey = (solvedColor, isOpaqueB);
                    }

                    AddEntity(colorsDict, entityIdAndState, colorKey);
                }
            }
            else
            {
                foreach (ClashV70Item entityIdAndState2 in idsAndAB)
                {
                    bool inA2 = clashesA.Contains(entityIdAndState2.Entity);
                    (Color32, bool) colorKey2 = (inA2 ? colorA : colorB, inA2 ? isOpaqueA : isOpaqueB);
                    AddEntity(colorsDict, entityIdAndState2, colorKey2);
                }
            }
        }

        return (colorsDict, clashcount);
    }

    /// <summary>
    /// Single-item form of AddEntities: appends to the group for colorKey, creating the group on
    /// first use.
    /// </summary>
    private static void AddEntity(ClashColors colors, ClashV70Item entityId, (Color32 color, bool isOpaque) colorKey)
    {
        if (colors.dict.TryGetValue(colorKey, out var entities))
        {
            entities.Add(entityId);
        }
        else
        {
            colors.dict[colorKey] = new List<ClashV70Item>() { entityId };
        }
    }

    /// <summary>
    /// Groups clash items by (color, opacity). Each distinct pair later becomes one ClashV70 entry
    /// in AddColorsToListFromDict.
    /// </summary>
    private class ClashColors
    {
        public readonly Dictionary<(Color32 color, bool isOpaque), List<ClashV70Item>> dict;

        public ClashColors()
        {
            dict = new Dictionary<(Color32, bool), List<ClashV70Item>>();
        }
    }

    /// <summary>
    /// Where the dimmed and highlighted passes produced the same key, the highlighted items are
    /// moved into the dimmed list and that key is removed from the highlighted dictionary, so each
    /// key appears once in the output. Dimmed entries come first, then the remaining highlighted
    /// ones. Both input dictionaries are changed by this call.
    /// </summary>
    private static List<ClashV70> MergeSelectedAndDimmed(ClashColors colorsDim, ClashColors colorsSelected)
    {
        var clashColors = new List<ClashV70>();
        foreach (KeyValuePair<(Color32 color, bool isOpaque), List<ClashV70Item>> kvp in colorsDim.dict)
        {
            if (colorsSelected.dict.TryGetValue(kvp.Key, out List<ClashV70Item> entitiesNotClashing))
            {
                colorsSelected.dict.Remove(kvp.Key);
                kvp.Value.AddRange(entitiesNotClashing);
            }
        }

        AddColorsToListFromDict(colorsDim, clashColors);
        AddColorsToListFromDict(colorsSelected, clashColors);
        return clashColors;
    }

    /// <summary>
    /// Runs the final apply on the clash operation singleton under a token from
    /// CreateAndLinkTreeModelCancelToken. The tree-model result is converted with HelperV5's
    /// conversion helper.
    /// </summary>
    private static async Task<Result> ApplyClashesAndSaveBox_ClashDetection(Evvirel.Clashes.ClashesAPI.Box sectionBox, List<ClashV70> clashColors, int clashcount, CancellationToken cancelTokenParam)
    {
        using (var treeModelCancelToken = HelperV5.CreateAndLinkTreeModelCancelToken(cancelTokenParam))
        {
            var r = await SingletonShared<IClashOperation>.Instance.ApplyClashesAndSaveBox(clashcount, clashColors, sectionBox, treeModelCancelToken).ConfigureAwait(continueOnCapturedContext: true);
            var treeModelResult = r;
            return HelperV5.TreeModelResult2amazonLibResult(treeModelResult);
        }
    }

    /// <summary>
    /// Issue-tracker counterpart of the method above: it passes the marker and the optional clash
    /// index along with the color groups.
    /// </summary>
    private static async Task<Result> ApplyNewClashes_IssueTracker(vim.Marker marker, int? clashIndex, List<ClashV70> clashColors, CancellationToken cancelTokenParam)
    {
        using (var treeModelCancelToken = HelperV5.CreateAndLinkTreeModelCancelToken(cancelTokenParam))
        {
            var r = await SingletonShared<IClashOperation>.Instance.ApplyNewClashes_IssueTracker(marker, clashIndex, clashColors, treeModelCancelToken).ConfigureAwait(continueOnCapturedContext: true);
            var treeModelResult = r;
            return HelperV5.TreeModelResult2amazonLibResult(treeModelResult);
        }
    }

    private static List<ClashV70> GetColorsListFromDict(ClashColors colorsDict)
    {
        var clashColors = new List<ClashV70>();
        AddColorsToListFromDict(colorsDict, clashColors);
        return clashColors;
    }

    /// <summary>
    /// Chooses the path by which clash data the marker carries, and rclash takes precedence when
    /// both are set. A marker with neither clears the clash operation's state and returns OK.
    /// marker is dereferenced directly, so it must not be null.
    /// </summary>
    public static async Task<Result> ApplyClashes(CancellationToken cancelTokenParam, vim.Marker marker, ClashPair? clashIdP)
    {
        if (marker.rclash != null) //new Navis detection
        {
            return await ApplyClashesNew(cancelTokenParam, marker, clashIdP);
        }
        else if (marker.clash != null) //we assume old Navis detection from legacy version.
        {
            return await ApplyClashesOld(cancelTokenParam, marker, clashIdP);
        }

        SingletonShared<IClashOperation>.Instance.Clear();
        return Result.OK;
    }

    /// <summary>
    /// Builds the color groups synchronously from the marker's own colors, then applies them for
    /// the single index when clashIdP has a value, or for all items otherwise.
    /// </summary>
    private static async Task<Result> ApplyClashesNew(CancellationToken cancelTokenParam, vim.Marker marker, ClashPair? clashIdP)
    {
        int? clashIndex = null;
        if (clashIdP.HasValue)
            clashIndex = clashIdP.Value.index;
        List<ClashV70> clashColors = GetColorsClashesNew(marker, clashIndex);

        return await ApplyNewClashes_IssueTracker(marker, clashIndex, clashColors, cancelTokenParam);
    }

    /// <summary>
    /// Uses the colors stored with the marker's rclash and the global A/B opacity settings;
    /// resolved clashes always get the resolved/ignored color here. With a clashIndex only that
    /// item is colored, because MarkerClashWrapper then yields a single low clash.
    /// </summary>
    public static List<ClashV70> GetColorsClashesNew(vim.Marker marker, int? clashIndex)
    {
        var colorSelectionA = marker.rclash.ColorSelectionA.ToColor32();
        var colorSelectionB = marker.rclash.ColorSelectionB.ToColor32();
        var colorResolvedIgnored = marker.rclash.ColorResolvedIgnored.ToColor32();

        IHighClashesList<RClashWrapper, RLowClashWrapper> hClashList = new MarkerClashWrapper(marker, clashIndex);

        var (colorsDict, clashCount) = InnerGetColors(colorSelectionA, colorSelectionB, colorResolvedIgnored, ClashSettings.IsClashAOpaque, ClashSettings.IsClashBOpaque, hClashList, true, hClashList.GetEnumerationOfClashesToHightlightIn3D_FUNC());

        return GetColorsListFromDict(colorsDict);
    }

    /// <summary>
    /// Older marker data is applied through per-clash red flags rather than color groups.
    /// DetermineClashRedIds gives the ids placed on the A side, and each clash pair records whether
    /// its first and second id are among them. With clashIdP only that clash is applied; otherwise
    /// there is one ClashV50 per clash index, in index order. Only UserCancel is reported as
    /// E_USER_CANCEL; every other tree-model result counts as OK.
    /// </summary>
    private static async Task<Result> ApplyClashesOld(CancellationToken cancelTokenParam, vim.Marker marker, ClashPair? clashIdP)
    {
        if (Instance?.TreeModel == null)
        {
            return Result.OK;
        }

        Result result;
        int clash_count = MarkersHelperShared.GetClashesCount(marker);
        bool isFirstClashOpaque = ClashSettings.IsClashAOpaque;
        HashSet<ClashId5> determineClashRedIds = DetermineClashRedIds(marker);
        if (clashIdP.HasValue)
        {
            var clashId = clashIdP.Value;
            ClashSingleV50 clashesData = new ClashSingleV50
            {
                index = clashId.index,
                IsRedFirst = determineClashRedIds.Contains(clashId.id1),
                IsRedSecond = determineClashRedIds.Contains(clashId.id2)
            };
            using (var treeModelCancelToken = HelperV5.CreateAndLinkTreeModelCancelToken(cancelTokenParam))
            {
                TreeModelResult resultTreeModel = await SingletonShared<IClashOperation>.Instance.ApplyClashOneAsync(marker, clashesData, isFirstClashOpaque, treeModelCancelToken).ConfigureAwait(continueOnCapturedContext: true);
                result = ((resultTreeModel != TreeModelResult.UserCancel) ? Result.OK : Result.E_USER_CANCEL);
            }

            if (result != 0)
            {
                return result;
            }
        }
        else
        {
            List<ClashV50> clashColors = new List<ClashV50>(clash_count);
            for (int i = 0; i < clash_count; i++)
            {
                ClashPair clashIds = MarkersHelperShared.CreateClashIDs(marker, i);
                ClashV50 c = new ClashV50
                {
                    IsRedFirst = determineClashRedIds.Contains(clashIds.id1),
                    IsRedSecond = determineClashRedIds.Contains(clashIds.id2)
                };
                clashColors.Add(c);
            }

            using (var treeModelCancelToken = HelperV5.CreateAndLinkTreeModelCancelToken(cancelTokenParam))
            {
                TreeModelResult resultTreeModel = await SingletonShared<IClashOperation>.Instance.ApplyClashAllAsync(marker, clashColors, isFirstClashOpaque, treeModelCancelToken).ConfigureAwait(continueOnCapturedContext: true);
                result = ((resultTreeModel != TreeModelResult.UserCancel) ? Result.OK : Result.E_USER_CANCEL);
            }

            if (result != 0)
            {
                return result;
            }
        }

        return Result.OK;
    }

    /// <summary>
    /// Re-applies the marker's stored view without moving the camera. If the issue appearance is
    /// locked, only the last appearance and selection are applied; otherwise everything is. A
    /// marker whose GUID is not found logs an error and returns E_MARKER_NOT_FOUND. Without a tree
    /// model, OK is returned and nothing is done.
    /// </summary>
    public static async Task<amazon.lib.Result> ChangeClashIsolation(CancellationToken cancelToken, vim.Marker data, ClashPair? clashId, bool lockSectionBox = false, bool clearTestFit = false)
    {
        if (Instance?.TreeModel == null)
            return amazon.lib.Result.OK;

        var markerComponent = Singleton<Markers2>.Instance.FindIssue(data.GUID);
        if (markerComponent == null)
        {
            UnityEngine.Debug.LogError(string.Format("Can't find MarkerComponent. GUID: {0}", data.GUID));
            return amazon.lib.Result.E_MARKER_NOT_FOUND;
        }

        issue.IssueViewOptions issueViewOption = SingletonShared<IPlatformSpecific>.Instance.IsIssuesAppearanceLocked() ? issue.IssueViewOptions.APPLY_LAST_APPEARANCE_AND_SELECTION : issue.IssueViewOptions.APPLY_ALL;
        var setViewData = new issue.SetViewFromMarkerData()
        {
            viewOptions = new issue.ApplyIssueView(issue.IssueCameraOptions.DONT_MOVE, 
                issueViewOption, 
                true, 
                lockSectionBox)
        };
        return await MarkersHelperShared.SetViewFromMarkerAsync(cancelToken, setViewData, markerComponent, clashId, clearTestFit: clearTestFit);
    }

    /// <summary>
    /// Replaces the isolation with one built from ClashSettings.Isolation. The accumulator from
    /// AccumulateChangesS lives for the whole block and is disposed on every return path. A null
    /// operation from AS_IS is still passed to ReplaceIsolationAndApply. Results map to OK,
    /// E_USER_CANCEL, or E_CLASHTEST_DEFAULT for any other failure.
    /// </summary>
    public static async Task<amazon.lib.Result> ChangeClashIsolation<HC, LC>(
        IHighClashesList<HC, LC> highClashes,
        bool includeAllClashes) where HC : IHighClash<LC> where LC : ILowClash
    {
        if (Instance?.TreeModel == null)
            return amazon.lib.Result.OK;

        using (V50.UndoRedo3D.Accumulator accumulator = V50.UndoRedo3D.AccumulateChangesS())
        {
            var entities = GetClashIsolationOperation(highClashes, includeAllClashes, ClashSettings.Isolation);
            var result = await HelperV5.ReplaceIsolationAndApply(true, entities);

            if (result != TreeModelResult.OK)
            {
                if (result == TreeModelResult.UserCancel)
                    return amazon.lib.Result.E_USER_CANCEL;
                else
                    return amazon.lib.Result.E_CLASHTEST_DEFAULT;
            }

            return amazon.lib.Result.OK;
        }
    }

    /// <summary>
    /// Each group's item list is handed over as the same list object, not copied. Later changes to
    /// the dictionary's lists therefore show up in the ClashV70 entries.
    /// </summary>
    private static void AddColorsToListFromDict(ClashColors colors, List<ClashV70> clashColors)
    {
        foreach (KeyValuePair<(Color32 color, bool isOpaque), List<ClashV70Item>> kvp in colors.dict)
        {
            var colorV50 = new ClashV70
            {
                color = kvp.Key.color,
                IsOpaque = kvp.Key.isOpaque,
                Items = kvp.Value
            };
            clashColors.Add(colorV50);
        }
    }

    /// <summary>
    /// Moves each channel 70% of the way toward white: c becomes 255 - 0.3 * (255 - c), truncated
    /// by the byte cast. So 0 becomes 178, 100 becomes 208 and 255 stays 255. Alpha is unchanged.
    /// The color is a struct copy, so the caller's value is not modified.
    /// </summary>
    private static Color32 DimColor(Color32 color)
    {
        float d = 0.3f;
        color.r = (byte)(255f - d * (255 - color.r));
        color.g = (byte)(255f - d * (255 - color.g));
        color.b = (byte)(255f - d * (255 - color.b));
        return color;
    }

    /// <summary>
    /// Every A item and every B item of the dimmed set is painted Color.grey, in at most two groups
    /// (one per side). Opacity comes from ClashSettings, not from the caller's flags. A side with
    /// no items produces no group, and clashcount counts the dimmed low clashes.
    /// </summary>
    private static (List<ClashV70>, int) GetAllUnselectedAsGrey<HC, LC>(IHighClashesList<HC, LC> highClashes) where HC : IHighClash<LC> where LC : ILowClash
    {
        Color32 greyForAll = Color.grey;
        int clashcount = 0;
        var noneClashesAA = highClashes.GetEnumerationOfClashesDimmed_FUNC();
        List<ClashV70Item> allClashA = new List<ClashV70Item>();
        List<ClashV70Item> allClashB = new List<ClashV70Item>();
        foreach (var highClash in highClashes.Enumeration())
        {
            foreach (var lowClash in noneClashesAA(highClash))
            {
                clashcount++;
                lowClash.GetClashingItem(false, allClashA);
                lowClash.GetClashingItem(true, allClashB);
            }
        }

        List<ClashV70> clashColors = new List<ClashV70>();
        if (allClashA.Any())
        {
            ClashV70 colorV5 = new ClashV70
            {
                color = greyForAll,
                IsOpaque = ClashSettings.IsClashAOpaque,
                Items = allClashA
            };
            clashColors.Add(colorV5);
        }

        if (allClashB.Any())
        {
            ClashV70 colorV6 = new ClashV70
            {
                color = greyForAll,
                IsOpaque = ClashSettings.IsClashBOpaque,
                Items = allClashB
            };
            clashColors.Add(colorV6);
        }

        return (clashColors, clashcount);
    }

    /// <summary>
    /// Lazily flattens list through enumerator. Nothing runs until the result is iterated, and each
    /// iteration calls enumerator again for every element.
    /// </summary>
    private static IEnumerable<Y> CombinedEnumeration<X,Y>(IEnumerable<X> list, Func<X, IEnumerable<Y>> enumerator)
    {
        foreach (X x in list)
        {
            IEnumerable<Y> ys = enumerator(x);
            foreach (Y y in ys)
            {
                yield return y;
            }
        }
        yield break;
    }

    /// <summary>
    /// Adapts one RClash as a high clash. index, when set, limits the low clashes to that single
    /// item; otherwise all items are yielded. Colors start as opaque black and
    /// randomColorsCalculated as false.
    /// </summary>
    public struct RClashWrapper : IHighClash<RLowClashWrapper>
    {
        private vim.Marker.RClash highclash;
        private int? index;

        /// <summary>
        /// Tells whether #randomColorsCalculated was overwritten by setting up the specific colors (per grouping or AT)
        /// used for EACH_GROUP_DIFFERENTLY
        /// </summary>
        public bool randomColorsCalculated { get; set; }

        /// <summary>
        /// Color for A set
        /// </summary>
        public Color32 colorA { get; set; }

        /// <summary>
        /// Color for B set
        /// </summary>
        public Color32 colorB { get; set; }

        public long Number => highclash.Number;

        public RClashWrapper(vim.Marker.RClash highclash, int? index)
        {
            this.highclash = highclash;
            this.index = index;
            this.colorA = new Color32(0, 0, 0, 255);
            this.colorB = new Color32(0, 0, 0, 255);
            this.randomColorsCalculated = false;
        }

        /// <summary>
        /// Lazy iterator: highclash.Items and index are read each time the sequence is iterated,
        /// not when the method is called.
        /// </summary>
        public IEnumerable<RLowClashWrapper> GetEnumerationOfClashes()
        {
            // getting only one clash line
            if (this.index.HasValue)
            {
                yield return new RLowClashWrapper(this.highclash.Items[this.index.Value]);
            }
            else
            {
                foreach (var clash in this.highclash.Items)
                {
                    yield return new RLowClashWrapper(clash);
                }
            }
        }
    }

    /// <summary>
    /// Adapts one RClashItem as a low clash. Properties read through to the item, and positions are
    /// converted from the loaded project's coordinates with toUnity2.
    /// </summary>
    public struct RLowClashWrapper : ILowClash
    {
        public readonly vim.Marker.RClashItem clash;

        public Color32 colorA { get; set; }

        public Color32 colorB { get; set; }

        public bool IsStillClashing => clash.IsClashing;

        public bool IsApproved => clash.IsApproved;

        public Vector3 Center => clash.GetCenter(LoadedProject.Instance).toUnity2();

        public bool IsCollideAsFirstObject => clash.IsCollideAsFirstObject;

        /// <summary>
        /// Null when GetContacts returns null; otherwise each contact is converted.
        /// </summary>
        public List<Vector3> OtherContacts => clash.GetContacts(LoadedProject.Instance)?.ConvertAll(contactVim => contactVim.toUnity2());

        public RLowClashWrapper(vim.Marker.RClashItem lowClash)
        {
            this.clash = lowClash;
            this.colorA = new Color32(0, 0, 0, 255);
            this.colorB = new Color32(0, 0, 0, 255);
        }

        /// <summary>
        /// IsCollideAsFirstObject decides which lookup produces the ids: FirstObject when set,
        /// Geometry otherwise. second selects the B side. With no Instance nothing is added. The
        /// two overloads differ only in the element type of the result list.
        /// </summary>
        public void GetClashingItem(bool second, System.Collections.Generic.List<ralveto.Project.Props5.EntityID> result)
        {
            if (this.clash.IsCollideAsFirstObject)
            {
                Instance?.FirstObject(this.clash, second, result);
            }
            else
            {
                Instance?.Geometry(this.clash, second, result);
            }
        }

        public void GetClashingItem(bool second, List<ClashV70Item> result)
        {
            if (this.clash.IsCollideAsFirstObject)
            {
                Instance?.FirstObject(this.clash, second, result);
            }
            else
            {
                Instance?.Geometry(this.clash, second, result);
            }
        }

        /// <summary>
        /// Static getters used by the list wrappers' Get...Func methods to supply the key for each
        /// grouping mode. A null value is drawn black by GetMetaColorsDict.
        /// </summary>
        public static String Area(RLowClashWrapper lowClash) { return lowClash.clash.Area;}
        public static vim.SGrid Grid(RLowClashWrapper lowClash) { return lowClash.clash.ClosestGrid; }
        public static String Level(RLowClashWrapper lowClash) { return lowClash.clash.Level; }
        public static String Room(RLowClashWrapper lowClash) { return lowClash.clash.Room; }
        public static String Space(RLowClashWrapper lowClash) { return lowClash.clash.Space; }
        public static String Zone(RLowClashWrapper lowClash) { return lowClash.clash.Zone; }
    }

    /// <summary>
    /// Presents a marker's rclash as a list with exactly one high clash, optionally limited to one
    /// clash index. All three enumerator functions return every low clash of that high clash, so
    /// the DIMMED, GREY and SAME modes work on the same items as the highlighted set.
    /// </summary>
    public struct MarkerClashWrapper : IHighClashesList<RClashWrapper,RLowClashWrapper>
    {
        private readonly vim.Marker.RClash highclash;
        public RClashWrapper wrapper { get; private set; }
        public MarkerClashWrapper(vim.Marker marker, int? index)
        {
            this.highclash = marker.rclash;
            this.wrapper = new RClashWrapper(highclash, index);
        }

        /// <summary>
        /// includeAllClashes has no effect here: all A and B items of the wrapped clash are added.
        /// </summary>
        void IHighClashesList<RClashWrapper, RLowClashWrapper>.AddIdsFromClashes(bool includeAllClashes, List<ralveto.Project.Props5.EntityID> entities)
        {
            ClashHelperShared.AddIdsFromClashes(this.wrapper, entities);
        }

        Func<RClashWrapper, IEnumerable<RLowClashWrapper>> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetEnumerationOfClashesForSameColor_FUNC()
        {
            return (someWrapper) => someWrapper.GetEnumerationOfClashes();
        }

        Func<RClashWrapper, IEnumerable<RLowClashWrapper>> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetEnumerationOfClashesDimmed_FUNC()
        {
            return (someWrapper) => someWrapper.GetEnumerationOfClashes();
        }

        Func<RClashWrapper, IEnumerable<RLowClashWrapper>> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetEnumerationOfClashesToHightlightIn3D_FUNC()
        {
            return (someWrapper) => someWrapper.GetEnumerationOfClashes();
        }

        IEnumerable<RClashWrapper> IHighClashesList<RClashWrapper, RLowClashWrapper>.Enumeration()
        {
            yield return this.wrapper;
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetAreaFunc()
        {
            return (lowClash) => RLowClashWrapper.Area(lowClash);
        }

        Func<RLowClashWrapper, vim.SGrid> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetGridFunc()
        {
            return (lowClash) => RLowClashWrapper.Grid(lowClash);
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetLevelFunc()
        {
            return (lowClash) => RLowClashWrapper.Level(lowClash);
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetRoomFunc()
        {
            return (lowClash) => RLowClashWrapper.Room(lowClash);
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetSpaceFunc()
        {
            return (lowClash) => RLowClashWrapper.Space(lowClash);
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetZoneFunc()
        {
            return (lowClash) => RLowClashWrapper.Zone(lowClash);
        }
    }

    /// <summary>
    /// Same adapter as MarkerClashWrapper, but built directly from an RClash and never limited to
    /// an index.
    /// </summary>
    public struct RClashListWrapper : IHighClashesList<RClashWrapper,RLowClashWrapper>
    {
        private vim.Marker.RClash highclash;
        public RClashWrapper wrapper { get; private set; }
        public RClashListWrapper(vim.Marker.RClash highclash)
        {
            this.highclash = highclash;
            this.wrapper = new RClashWrapper(highclash, null);
        }

        void IHighClashesList<RClashWrapper, RLowClashWrapper>.AddIdsFromClashes(bool includeAllClashes, List<ralveto.Project.Props5.EntityID> entities)
        {
            ClashHelperShared.AddIdsFromClashes(this.wrapper, entities);
        }

        Func<RClashWrapper, IEnumerable<RLowClashWrapper>> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetEnumerationOfClashesForSameColor_FUNC()
        {
            return (someWrapper) => someWrapper.GetEnumerationOfClashes();
        }

        Func<RClashWrapper, IEnumerable<RLowClashWrapper>> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetEnumerationOfClashesDimmed_FUNC()
        {
            return (someWrapper) => someWrapper.GetEnumerationOfClashes();
        }

        Func<RClashWrapper, IEnumerable<RLowClashWrapper>> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetEnumerationOfClashesToHightlightIn3D_FUNC()
        {
            return (someWrapper) => someWrapper.GetEnumerationOfClashes();
        }

        IEnumerable<RClashWrapper> IHighClashesList<RClashWrapper, RLowClashWrapper>.Enumeration()
        {
            yield return this.wrapper;
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetAreaFunc()
        {
            return (lowClash) => RLowClashWrapper.Area(lowClash);
        }

        Func<RLowClashWrapper, vim.SGrid> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetGridFunc()
        {
            return (lowClash) => RLowClashWrapper.Grid(lowClash);
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetLevelFunc()
        {
            return (lowClash) => RLowClashWrapper.Level(lowClash);
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetRoomFunc()
        {
            return (lowClash) => RLowClashWrapper.Room(lowClash);
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetSpaceFunc()
        {
            return (lowClash) => RLowClashWrapper.Space(lowClash);
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetZoneFunc()
        {
            return (lowClash) => RLowClashWrapper.Zone(lowClash);
        }
    }

    /// <summary>
    /// A group of low clashes. Number seeds the random-group color, and the color and flag
    /// properties are read and written by that mode.
    /// </summary>
    public interface IHighClash<LC> where LC : ILowClash
    {
        long Number { get; }

        /// <summary>
        /// Tells whether #randomColorsCalculated was overwritten by setting up the specific colors (per grouping or AT)
        /// used for EACH_GROUP_DIFFERENTLY
        /// </summary>
        bool randomColorsCalculated { get; set; }

        /// <summary>
        /// Color for A set
        /// </summary>
        Color32 colorA { get; set; }

        /// <summary>
        /// Color for B set
        /// </summary>
        Color32 colorB { get; set; }

        IEnumerable<LC> GetEnumerationOfClashes();
    }

    /// <summary>
    /// The source the coloring code reads from. Enumeration gives the high clashes. The three
    /// enumerator functions give, per high clash, the low clashes to highlight, to draw in the same
    /// color and to dim, and ApplyColorStrategy picks one by the OtherClashesColor mode. The
    /// Get...Func members supply grouping keys.
    /// </summary>
    public interface IHighClashesList<HC, LC> where HC : IHighClash<LC> where LC : ILowClash
    {
        void AddIdsFromClashes(bool includeAllClashes, List<ralveto.Project.Props5.EntityID> entities);
        IEnumerable<HC> Enumeration();

        Func<HC, IEnumerable<LC>> GetEnumerationOfClashesToHightlightIn3D_FUNC();
        Func<HC, IEnumerable<LC>> GetEnumerationOfClashesForSameColor_FUNC();
        Func<HC, IEnumerable<LC>> GetEnumerationOfClashesDimmed_FUNC();

        Func<LC, string> GetLevelFunc();
        Func<LC, string> GetAreaFunc();
        Func<LC, string> GetZoneFunc();
        Func<LC, string> GetRoomFunc();
        Func<LC, string> GetSpaceFunc();
        Func<LC, vim.SGrid> GetGridFunc();
    }

    /// <summary>
    /// A single clash between an A side and a B side. GetClashingItem fills the given list for one
    /// side (second selects B). Callers here clear the list first when they need one side alone,
    /// while InnerGetColors passes one list for both sides of every clash.
    /// </summary>
    public interface ILowClash
    {
        Color32 colorA { get; set; }
        Color32 colorB { get; set; }
        bool IsStillClashing { get; }
        bool IsApproved { get; }
        Vector3 Center { get; }
        List<Vector3> OtherContacts { get; }
        bool IsCollideAsFirstObject { get; }

        void GetClashingItem(bool second, List<ralveto.Project.Props5.EntityID> auxList);
        void GetClashingItem(bool second, List<ClashV70Item> auxList);
    }

    /// <summary>
    /// Settings that control how the clash view is colored. Only lockSectionBox has a public
    /// setter; the rest are fixed at construction.
    /// </summary>
    public struct RuntimeClashViewSettings
    {
        public SceneColor sceneColor { get; private set; }
        public AppearSet sceneAT { get; private set; }
        public SelectedClashColor slectedColor { get; private set; }
        public AppearSet selectedAT { get; private set; }
        public AttribBase property { get; private set; }
        public OtherClashesColor othersColor { get; private set; }
        public bool lockCamera { get; private set; }
        public bool lockSectionBox { get; set; }

        public RuntimeClashViewSettings(
            SceneColor sceneColor, AppearSet sceneAT,
            SelectedClashColor selectedColor, AppearSet selectedAT, AttribBase property,
            OtherClashesColor othersColor,
            bool lockCamera, bool lockSectionBox)
        {
            // Assigning default first initialises every auto-property's backing field, since a
            // struct constructor must fully assign this before the properties are set.
            this = default(RuntimeClashViewSettings);
            this.sceneColor = sceneColor;
            this.sceneAT = sceneAT;
            this.slectedColor = selectedColor;
            this.selectedAT = selectedAT;
            this.property = property;
            this.othersColor = othersColor;
            this.lockCamera = lockCamera;
            this.lockSectionBox = lockSectionBox;
        }
    }

    public enum SceneColor
    {
        WHITE,
        CURRENT,
        USER_APPEARANCE_TEMPLATE
    }

    public enum SelectedClashColor
    {
        A_B_SOLVED,
        A_B,
        COLOR_EACH_GROUP_DIFFERENTLY,
        COLOR_EACH_GROUP_BY_LEVEL,
        COLOR_EACH_GROUP_BY_GRID,
        COLOR_EACH_GROUP_BY_ROOM,
        COLOR_EACH_GROUP_BY_EVVIREL_ZONE,
        COLOR_EACH_GROUP_BY_AREA,
        COLOR_EACH_GROUP_BY_SPACE,
        BY_PROPERTY,
        USER_APPEARANCE_TEMPLATE
    }

    /// <summary>
    /// NONE is the zero value that IncludeAllClashes tests against. ApplyColorStrategy sends SAME,
    /// and any value it does not name, to the same-color branch.
    /// </summary>
    public enum OtherClashesColor
    {
        NONE,
        DIMMED,
        GREY,
        SAME
    }

    public struct ClashABSolvedColors
    {
        public Color32 colorA { get; private set; }
        public Color32 colorB { get; private set; }
        public Color32 solvedColor { get; private set; }

        public ClashABSolvedColors(Color32 colorA, Color32 colorB, Color32 solvedColor)
        {
            this = default(ClashABSolvedColors);
            this.colorA = colorA;
            this.colorB = colorB;
            this.solvedColor = solvedColor;
        }
    }

    /// <summary>
    /// Clash is the zero value that GetLevelsIdToUse compares against. Level is also the value that
    /// makes ClashTestViewSettings restore a model.
    /// </summary>
    public enum SectionBoxFitAround
    {
        Clash,
        Level //+horizontal extends model
    }

    /// <summary>
    /// Holds the per-test view settings. The level model id is passed in, while the horizontal
    /// extends model is restored only when the section box fits around Level and stays Empty
    /// otherwise. Constructing it can therefore call into SceneProps and log errors.
    /// </summary>
    public struct ClashTestViewSettings
    {
        private ClashABSolvedColors colorsValue;
        public ClashABSolvedColors colors
        {
            get => this.colorsValue;
            private set => this.colorsValue = value;
        }

        private float cameraZoomFactorValue;
        public float cameraZoomFactor
        {
            get => this.cameraZoomFactorValue;
            private set => this.cameraZoomFactorValue = value;
        }

        private float halfBoxSizeValue;
        public float halfBoxSize
        {
            get => this.halfBoxSizeValue;
            private set => this.halfBoxSizeValue = value;
        }

        public SectionBoxFitAround FitSectionBoxTarget;

        public ralveto.Project.Props5.EntityID? getLevelModel;
        public ralveto.Project.Props5.EntityID horizontalExtendModel;

        public readonly float SectionBoxOffsetBot;
        public readonly float SectionBoxOffsetTop;
        public readonly bool FocusCameraOnLevel;

        public readonly CameraAngle CameraAngle;
        public readonly float CameraHorizontalAngle;
        public readonly float CameraVerticalAngle;

        public ClashTestViewSettings(
            ClashABSolvedColors colors, 
            ralveto.Project.Props5.EntityID? getLevelModel, 
            Evvirel.Clashes.SClashesTestIssueViewSettings viewSettings)
        {
            this = default(ClashTestViewSettings);
            this.colors = colors;
            this.cameraZoomFactor = viewSettings.DefaultZoomFactor;
            this.halfBoxSize = viewSettings.DefaultBoxSize;
            this.FitSectionBoxTarget = viewSettings.SectionBoxFitAroundAsEnum();

            this.getLevelModel = getLevelModel;
            if (FitSectionBoxTarget == SectionBoxFitAround.Level)
            {
                bool removed;
                this.horizontalExtendModel = ClashHelperShared.RestoreHorizontalExtendModel(viewSettings, out removed);
                if (removed)
                    UnityEngine.Debug.LogError("Horizontal extends model is deleted");
            }
            else
            {
                this.horizontalExtendModel = ralveto.Project.Props5.EntityID.Empty;
            }

            SectionBoxOffsetBot = viewSettings.SectionBoxBotOffset;
            SectionBoxOffsetTop = viewSettings.SectionBoxTopOffset;
            FocusCameraOnLevel = viewSettings.FocusCameraOnLevel;

            CameraAngle = viewSettings.CameraAngleAsEnum();
            CameraHorizontalAngle = viewSettings.CameraHorizontalAngle;
            CameraVerticalAngle = viewSettings.CameraVerticalAngle;
        }
    }

    /// <summary>
    /// Automatic is the fallback of CameraAngleAsEnum. Automatic and Manual have no fixed direction
    /// in ToVector3.
    /// </summary>
    public enum CameraAngle
    {
        Top,   
        Automatic,
        Bottom,
        Left,   
        Right,  
        Front,   
        Back,
        TopFrontLeft,
        TopFrontRight,
        TopBackLeft,
        TopBackRight,
        Manual
    }

    /// <summary>
    /// Manual uses the two stored angles. Every other value uses its fixed direction, which is the
    /// zero vector for Automatic.
    /// </summary>
    public static UnityEngine.Vector3 GetCameraForward(CameraAngle angle, float hor, float vert)
    {
        if (angle == CameraAngle.Manual)
            return ManualAngleToVector3(hor, vert);
        else
            return angle.ToVector3();
    }

    /// <summary>
    /// Forward direction of a camera looking from the named side: Top looks down along negative y,
    /// Front along negative z. Diagonals are normalized; (-1, -1, -1), for example, becomes about
    /// (-0.577, -0.577, -0.577). Automatic and Manual give the zero vector.
    /// </summary>
    public static UnityEngine.Vector3 ToVector3(this CameraAngle angle)
    {
        switch (angle)
        {
            case CameraAngle.Top: return new UnityEngine.Vector3(0, -1, 0);
            case CameraAngle.Bottom: return new UnityEngine.Vector3(0, 1, 0);
            case CameraAngle.Left: return new UnityEngine.Vector3(-1, 0, 0);
            case CameraAngle.Right: return new UnityEngine.Vector3(1, 0, 0);
            case CameraAngle.Front: return new UnityEngine.Vector3(0, 0, -1);
            case CameraAngle.Back: return new UnityEngine.Vector3(0, 0, 1);
            case CameraAngle.TopFrontLeft: return new UnityEngine.Vector3(-1, -1, -1).normalized;
            case CameraAngle.TopFrontRight: return new UnityEngine.Vector3(1, -1, -1).normalized;
            case CameraAngle.TopBackLeft: return new UnityEngine.Vector3(-1, -1, 1).normalized;
            case CameraAngle.TopBackRight: return new UnityEngine.Vector3(1, -1, 1).normalized;
            default: return UnityEngine.Vector3.zero;
        }
    }

    /// <summary>
    /// hor rotates about x and vert about y, and the result is the Front direction (0, 0, -1)
    /// rotated by them. For example, (0, 0) gives (0, 0, -1), the same as Front, and (-90, 0) gives
    /// (0, -1, 0), the same as Top.
    /// </summary>
    public static UnityEngine.Vector3 ManualAngleToVector3(float hor, float vert)
    {
        if (vert != 0)
            //90 degrees view is bad - it breaks decomposition
            hor = UnityEngine.Mathf.Clamp(hor, -89.99f, 89.99f);

        var quat = UnityEngine.Quaternion.Euler(new UnityEngine.Vector3(hor, vert, 0.0f));
        var val = quat * new UnityEngine.Vector3(0, 0, -1);
        return val;
    }

    /// <summary>
    /// Angle pairs for the fixed sides, in the form ManualAngleToVector3 takes. The diagonals use
    /// -35 degrees, close to the roughly 35.26 degree drop of a normalized (±1, -1, ±1) vector, so
    /// they match ToVector3 only approximately. Automatic and Manual give (0, 0).
    /// </summary>
    public static (float,float) CameraAngleToHorAndVerAngles(CameraAngle angle)
    {
        switch (angle)
        {
            case CameraAngle.Top: return (-90, 0);
            case CameraAngle.Bottom: return (90, 0);
            case CameraAngle.Left: return (0, 90);
            case CameraAngle.Right: return (0, -90);
            case CameraAngle.Front: return (0, 0);
            case CameraAngle.Back: return (0, 180.0f);
            case CameraAngle.TopFrontLeft: return (-35.0f, 45.0f);
            case CameraAngle.TopFrontRight: return (-35, -45);
            case CameraAngle.TopBackLeft: return (-35, 135);
            case CameraAngle.TopBackRight: return (-35, -135);
            default: return (0, 0);
        }
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException for values outside the enum. Back uses a differently
    /// keyed localization string from the other sides.
    /// </summary>
    public static string GetLocalizedCaption(this CameraAngle angle)
    {
        switch (angle)
        {
            case CameraAngle.Automatic: return UserText.ClashDetection_CameraAngle_Automatic;
            case CameraAngle.Top: return UserText.GetLocalizedString("Top");
            case CameraAngle.Bottom: return UserText.GetLocalizedString("Bottom");
            case CameraAngle.Left: return UserText.GetLocalizedString("Left");
            case CameraAngle.Right: return UserText.GetLocalizedString("Right");
            case CameraAngle.Front: return UserText.GetLocalizedString("Front");
            case CameraAngle.Back: return UserText.GetLocalizedString("CameraPosition.Back");
            case CameraAngle.TopFrontLeft: return UserText.GetLocalizedString("Top front left");
            case CameraAngle.TopFrontRight: return UserText.GetLocalizedString("Top front right");
            case CameraAngle.TopBackLeft: return UserText.GetLocalizedString("Top back left");
            case CameraAngle.TopBackRight: return UserText.GetLocalizedString("Top back right");
            case CameraAngle.Manual: return UserText.ClashDetection_CameraAngle_Manual;
            default:
                throw new ArgumentOutOfRangeException(nameof(angle), angle, null);
        }
    }

    /// <summary>
    /// E_WRONG_VERSION gets a localized explanation; every other result is shown by its enum name.
    /// </summary>
    private static string CDOperationResultToString(amazon.lib.ResultInfo result)
    {
        if (result.res == amazon.lib.Result.E_WRONG_VERSION)
            return UserText.GetLocalizedString("ClashDetection.CheckoutError.WrongVersionMessage.Single");

        return result.res.ToString();
    }

    public struct ClashCameraAndBox
    {
        public System.Guid clashGuid;
        public Evvirel.Clashes.ClashesAPI.Box box;
        public Evvirel.Clashes.ClashesAPI.Camera camera;

        public ClashCameraAndBox(Guid clashGuid, Evvirel.Clashes.ClashesAPI.Box box, Evvirel.Clashes.ClashesAPI.Camera camera)
        {
            this.clashGuid = clashGuid;
            this.box = box;
            this.camera = camera;
        }
    }

    public enum eAllOrOnlyVisibleState
    {
        AllClashes,
        OnlyVisible
    }

    /// <summary>
    /// Shows a three-button confirmation. The first two buttons call doneCallback with AllClashes
    /// or OnlyVisible. The third, also bound to Escape, does nothing, so cancelling never calls the
    /// callback. A null callback is tolerated by the ?. calls.
    /// </summary>
    public static void OpenSelectionAllOrOnlyVisibleClashesWindow(Action<eAllOrOnlyVisibleState> doneCallback)
    {
        @async.InterruptionViewParams viewParams = new @async.InterruptionViewParams()
        {
            iconType = @async.IconTypeEnum.Confirmation,

            DecisionTitle1 = UserText.ClashDetection_ResultPanel_WarningAnsw_AllSelected,
            DecisionReaction1 = () => doneCallback?.Invoke(eAllOrOnlyVisibleState.AllClashes),

            DecisionTitle2 = UserText.ClashDetection_ResultPanel_WarningAnsw_VisibleSelected,
            DecisionReaction2 = () => doneCallback?.Invoke(eAllOrOnlyVisibleState.OnlyVisible),

            DecisionTitle3 = UserText.Cancel,
            DecisionReaction3 = () => { },
            DecisionHotkey3 = KeyCode.Escape
        };


        SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(UserText.ClashDetection_ResultPanel_WarningActionWithVisibleOrAllClashes, viewParams);
    }

    public enum CD_Operation
    {
        RUN,
        SYNC,
        RUN_SYNC
    }

    /// <summary>
    /// Totals across all tests of one run, filled by UpdateSummary. Each testsWith... counter
    /// counts the tests whose matching number was above zero.
    /// </summary>
    private class ClashRunSummary
    {
        public int testsWithNewClashes = 0;
        public long newClashes = 0;
        public long newGroups = 0;

        public int testsWithIssuesClosed = 0;
        public long issuesClosed = 0;

        public int testsWithIssuesReopened = 0;
        public long issuesReopened = 0;

        public int screenshotsDone = 0;
        public bool anyIssueStatusChanged = false;

        public long createdIssues = 0;
        public int testsWithIssuesCreated = 0;

        public List<Evvirel.Clashes.ClashesAPI.RunTestStat> stats;

        internal long clashesResolved;
        internal int testsWithClashesResolved;
        public long issuesNotCreatedDueAdvancedAutomation;
        public long issuesNotCreatedDueClashingObjectsNotFound;
    }

    /// <summary>
    /// Shows an error box when any test or relinquish failed, an information box otherwise.
    /// </summary>
    public static void ShowCDFinishedMessage(List<Evvirel.Clashes.ClashesAPI.RunTestStat> stats, CD_Operation op)
    {
        var (messageOut, hasError) = CDFinishReport(stats, op);

        if (!hasError)
            SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(messageOut);
        else
            SingletonShared<IMessageBoxPopup>.Instance.ShowError(messageOut);
    }

    /// <summary>
    /// With useRichText the markers carry color and size tags. Without it, the error and warning
    /// markers are plain bracketed words and the emphasis strings are empty.
    /// </summary>
    public static (string, bool) CDFinishReport(List<Evvirel.Clashes.ClashesAPI.RunTestStat> stats, CD_Operation op, bool useRichText = true)
    {
        string formatErrorLeft = useRichText ? "<color=#C83F22><b>[Error]</b></color> " : "[Error]";
        string formatWarnLeft = useRichText ? "<color=#FF8C19><b>[Warning]</b></color> " : "[Warning]";
        string formatImportantLeft = useRichText ? "<color=#000000><size=15>" : string.Empty;
        string formatImportantRight = useRichText ? "</size></color>" : string.Empty;

        var summary = GetSummary(stats);

        var (message, hasError) = GetCDFinishedMessage(summary, op, formatErrorLeft, formatWarnLeft, formatImportantLeft, formatImportantRight);

        return (message, hasError);
    }

    private static ClashRunSummary GetSummary(List<Evvirel.Clashes.ClashesAPI.RunTestStat> stats)
    {
        // Sums every stat in list order; the stats list itself is kept for the per-test lines of
        // the message.
        var summary = new ClashRunSummary() { stats = stats};
        foreach (var runTestStat in stats)
        {
            UpdateSummary(summary, runTestStat);
        }

        return summary;
    }

    /// <summary>
    /// Null data gives false. The ?. with &gt; 0 also makes a null rule list compare false, leaving
    /// the result to HasLocationFilters.
    /// </summary>
    public static bool HasAdvancedIssueAutomation(this Evvirel.Clashes.SAdvancedAutomationData data)
    {
        if (data == null)
            return false;

        return data.AdvancedAutomationRules?.Count > 0 || data.HasLocationFilters();
    }

    /// <summary>
    /// True when LocationFilters is non-null and at least one of its five filters is non-null. A
    /// null LocationFilters matches none of the patterns and gives false.
    /// </summary>
    public static bool HasLocationFilters(this Evvirel.Clashes.SAdvancedAutomationData data)
    {
        if (data == null)
            return false;
        
        return data.LocationFilters is { LevelFilter: not null } 
               or { RoomFilter: not null } 
               or { SpaceFilter: not null } 
               or { ZoneFilter: not null } 
               or { AreaFilter: not null };
    }

    /// <summary>
    /// Example: a test with 5 added clashes, 2 groups and 1 single group adds 5 to newClashes, 3 to
    /// newGroups and 1 to testsWithNewClashes. A test with 0 added clashes touches none of them.
    /// The two "not created" counters are summed unconditionally.
    /// </summary>
    private static void UpdateSummary(ClashRunSummary summary, Evvirel.Clashes.ClashesAPI.RunTestStat runTestStat)
    {
        if (runTestStat.addedClashesCount > 0)
        {
            summary.newClashes += runTestStat.addedClashesCount;
            summary.newGroups += runTestStat.addedGroupsCount + runTestStat.addedSingleGroupsCount;
            summary.testsWithNewClashes++;
        }
        if (runTestStat.clashesResolved > 0)
        {
            summary.clashesResolved += runTestStat.clashesResolved;
            summary.testsWithClashesResolved++;
        }
        if (runTestStat.closedIssuesCount > 0)
        {
            summary.issuesClosed += runTestStat.closedIssuesCount;
            summary.testsWithIssuesClosed++;
        }
        if (runTestStat.reopenedIssuesCount > 0)
        {
            summary.issuesReopened += runTestStat.reopenedIssuesCount;
            summary.testsWithIssuesReopened++;
        }
        if (runTestStat.screenshotsTaken > 0)
        {
            summary.screenshotsDone += runTestStat.screenshotsTaken;
        }
        if (runTestStat.anyIssueStatusChanged)
        {
            summary.anyIssueStatusChanged = true;
        }
        if (runTestStat.createdIssuesCount > 0)
        {
            summary.createdIssues += runTestStat.createdIssuesCount;
            summary.testsWithIssuesCreated++;
        }

        summary.issuesNotCreatedDueAdvancedAutomation += runTestStat.issueNotCreatedDueToAdvancedAutomation;
        summary.issuesNotCreatedDueClashingObjectsNotFound += runTestStat.issuesNotCreatedForClashingObjectsNotFound;
    }

    /// <summary>
    /// RUN, and any value not listed, falls to the generic clash detection caption.
    /// </summary>
    public static string Localize(this CD_Operation operation)
    {
        switch (operation)
        {
            case CD_Operation.SYNC:
                return UserText.GetLocalizedString("Sync with issue tracker");
            case CD_Operation.RUN_SYNC:
                return UserText.GetLocalizedString("Clash detection and sync with issue tracker");
            default:
                return UserText.GetLocalizedString("Clash detection");
        }
    }

    /// <summary>
    /// Builds the report in a fixed order: the overall pass/fail line, relinquish failures,
    /// completed test names, new and resolved clash counts, issue changes, skipped issues,
    /// screenshot updates, a rollback hint when anything changed, then one line per failed test and
    /// per failed relinquish. The result is trimmed, so blank lines at either end are dropped.
    /// </summary>
    private static (string, bool) GetCDFinishedMessage(ClashRunSummary summary, CD_Operation op, string errorStr, string warningStr, string formatImportantLeft, string formatImportantRight)
    {
        bool hasError = false;

        StringBuilder message = new StringBuilder();
        string operationName = op.Localize();
        int testCount = summary.stats.Count;

        // A test counts as passed only when both its run and its relinquish succeeded; a failure
        // of either in any test sets hasError.
        int passTestsCount = summary.stats.Count(s => s.TestResult.res == amazon.lib.Result.OK && s.RelinquishResult.res == amazon.lib.Result.OK);
        if (passTestsCount != testCount)
            hasError = true;

        int passRelinquishCount = summary.stats.Count(s => s.RelinquishResult.res == amazon.lib.Result.OK);
        if (passRelinquishCount != testCount)
            hasError = true;

        // A single test is reported by its own name and by TestResult only. A relinquish failure
        // then shows only in the per-test lines at the end.
        if (testCount == 1)
        {
            var stat = summary.stats[0];
            string testName = stat.clashTestName;
            if (stat.TestResult.res == amazon.lib.Result.OK)
            {
                message.Clear();
                message.AppendLine(string.Format(UserText.GetLocalizedString("{0} has completed on test {1}"), operationName, testName));
            }
            else
            {
                message.Clear();
                message.AppendLine(string.Format(UserText.GetLocalizedString("{0} failed on test {1}"), operationName, testName));
            }
        }
        else if (passTestsCount == testCount)
        {
            // An empty stats list also lands here, since 0 passing equals 0 tests.
            message.Clear();
            message.AppendLine(string.Format(UserText.GetLocalizedString("{0} completed on all {1} selected tests."),
                operationName,
                testCount));
        }
        else if (passTestsCount == 0)
        {
            message.Clear();
            message.Append(errorStr);
            message.AppendLine(string.Format(UserText.GetLocalizedString("{0} failed on {1} of {2} tests."), operationName, testCount, testCount));
        }
        else
        {
            // Example: 5 tests with 3 passing produce "completed on 3 of 5" followed by an error
            // line "failed on 2 of 5".
            message.Clear();
            message.AppendLine(string.Format(UserText.GetLocalizedString("{0} completed on {1} of {2} tests."),
                                             operationName,
                                             passTestsCount,
                                             testCount));

            message.Append(errorStr);
            message.AppendLine(string.Format(UserText.GetLocalizedString("{0} failed on {1} of {2} tests."),
                                             operationName,
                                             testCount - passTestsCount,
                                             testCount));
        }

        if (passRelinquishCount != testCount && testCount > 1)
        {
            message.AppendLine();
            message.Append(errorStr);
            message.AppendLine(string.Format(UserText.GetLocalizedString("Failed to relinquish {0} of {1} tests."),
                        testCount - passRelinquishCount,
                        testCount));
        }

        if (testCount > 1)
        {
            // Lists tests whose run succeeded, even if their relinquish failed.
            var success = summary.stats.FindAll(st => st.TestResult.res == amazon.lib.Result.OK);
            if (success.Count > 0)
            {
                message.AppendLine();
                string strNames = success.Select(t => t.clashTestName).ToList().FormStringWithQuotes();
                message.AppendLine(string.Format(UserText.GetLocalizedString("Completed tests: {0}"), strNames));
            }
        }

        bool anyChanges = false;
        // For SYNC the new-clash and resolved-clash lines are left out.
        if (op != CD_Operation.SYNC)
        {
            message.AppendLine();

            if (summary.newClashes > 0)
            {
                message.AppendLine(
                string.Format(UserText.GetLocalizedString("{0} new clashes were found, and grouped into {1} groups across {2} tests"),
                                summary.newClashes,
                                summary.newGroups,
                                summary.testsWithNewClashes));
            }
            else
            {
                message.AppendLine(string.Format(UserText.GetLocalizedString("No new clashes were found across {0} tests"),
                                                testCount));
            }

            if (summary.clashesResolved > 0)
            {
                message.AppendLine(
                string.Format(UserText.GetLocalizedString("{0} clashes are not clashing anymore across {1} tests"),
                                summary.clashesResolved,
                                summary.testsWithClashesResolved));
            }
        }

        if (summary.testsWithIssuesClosed > 0)
        {
            anyChanges = true;
            // The count and the word itself are both wrapped in the emphasis strings; with plain
            // text those strings are empty.
            message.AppendLine(
            string.Format(UserText.GetLocalizedString("{0} issues were {1}closed{2} across {3} tests"),
                            formatImportantLeft + summary.issuesClosed.ToString() + formatImportantRight,
                            formatImportantLeft,
                            formatImportantRight,
                            summary.testsWithIssuesClosed));
        }
        if (summary.testsWithIssuesReopened > 0)
        {
            anyChanges = true;
            message.AppendLine(
            string.Format(UserText.GetLocalizedString("{0} issues were {1}reopened{2} across {3} tests"),
                            formatImportantLeft + summary.issuesReopened.ToString() + formatImportantRight,
                            formatImportantLeft,
                            formatImportantRight,
                            summary.testsWithIssuesReopened));
        }
        if(summary.testsWithIssuesCreated > 0)
        {
            anyChanges = true;
            message.AppendLine(
            string.Format(UserText.GetLocalizedString("{0} issues were {1}created{2} across {3} tests"),
                            formatImportantLeft + summary.createdIssues.ToString() + formatImportantRight,
                            formatImportantLeft,
                            formatImportantRight,
                            summary.testsWithIssuesCreated));
        }

        if (summary.issuesNotCreatedDueAdvancedAutomation > 0)
        {
            message.AppendLine(
                string.Format(
                    UserText.ClashDetection_DoNotCreateIssueDueAdvancedAutomation,
                    $"{formatImportantLeft}{summary.issuesNotCreatedDueAdvancedAutomation}{formatImportantRight}",
                    formatImportantLeft,
                    formatImportantRight)
            );
        }

        if (summary.issuesNotCreatedDueClashingObjectsNotFound > 0)
        {
            message.Append(warningStr);
            message.AppendLine(
                StringExtensions.LocalizeString("CD.DoNotCreateIssueDueClashingObjectsNotFound").FormatString(
                    $"{formatImportantLeft}{summary.issuesNotCreatedDueClashingObjectsNotFound}{formatImportantRight}"));
        }

        if (summary.anyIssueStatusChanged)
        {
            anyChanges = true;
            message.AppendLine(UserText.GetLocalizedString("Statuses of issues sub-clashes were updated"));
        }

        // createdIssues is subtracted from the screenshots taken. For example, 7 taken and 3
        // created report 4; a result of zero or less prints nothing.
        var screenshots = summary.screenshotsDone - summary.createdIssues;
        if (screenshots > 0)
        {
            anyChanges = true;
            message.AppendLine(
            string.Format(UserText.GetLocalizedString("Screenshots of {0} issues were updated"),
                            screenshots));
        }

        if (anyChanges)
        {
            message.AppendLine();
            message.AppendLine(UserText.GetLocalizedString("In case you would need to roll back the issues, you can go to version history of the target clash test, revert it to a previous version and sync it with the issue tracker."));
        }

        // Failed runs are described through CDOperationResultToString, while relinquish failures
        // below print the raw result value.
        foreach (var stat in summary.stats)
        {
            if (stat.TestResult.res != amazon.lib.Result.OK)
            {
                message.AppendLine();
                message.Append(errorStr);
                message.AppendLine(
                string.Format(UserText.GetLocalizedString("{0} failed on test {1}: {2}."),
                                operationName,
                                stat.clashTestName,
                                CDOperationResultToString(stat.TestResult)));
            }
        }

        foreach (var stat in summary.stats)
        {
            if (stat.RelinquishResult.res != amazon.lib.Result.OK)
            {
                message.AppendLine();
                message.Append(errorStr);
                message.AppendLine(
                string.Format(UserText.GetLocalizedString("Failed to relinquish test {0}: {1}."),
                                stat.clashTestName,
                                stat.RelinquishResult.res));
            }
        }

        return (message.ToString().Trim(), hasError);
    }

    /// <summary>
    /// Returns the item after the first match of target. With [a, b, c]: b gives c; c, the last,
    /// gives c itself; a missing target gives a; an empty sequence gives default. The sequence is
    /// enumerated a second time when the target is missing.
    /// </summary>
    public static T FindNextOrFirst<T>(this IEnumerable<T> enumOfItems, T target)
    {
        bool next = false;
        foreach(var item in enumOfItems)
        {
            if (next)
                return item;

            if (item.Equals(target))
            {
                next = true;
            }
        }

        if (next)
            return target;

        return enumOfItems.FirstOrDefault();
    }

    /// <summary>
    /// Returns the item just before the first match. With [a, b, c]: a, the first, gives a itself;
    /// c gives b; a missing target gives the first item, or null when the sequence is empty.
    /// </summary>
    public static T FindPreviousOrFirst<T>(this IEnumerable<T> enumOfItems, T target) where T : class
    {
        T before = null;
        foreach(var item in enumOfItems)
        {
            if (item.Equals(target))
            {
                return before == null ? target : before;
            }

            before = item;
        }

        return enumOfItems.FirstOrDefault();
    }

    /// <summary>
    /// Compares the level model stored in the test's customization with the one set globally.
    /// Either may be null (from a missing test, revision or customization, or a missing
    /// VisualTabModelImpl instance), and both are passed on as they are.
    /// </summary>
    public static (bool, string, bool) GetClashTestLevelModelsError(
        this Evvirel.Clashes.ClashesAPI.IClashesTest clashTest)
    {
        ralveto.Project.Props5.EntityIdNamed? guessedLevelModel =
            clashTest?.Revision?.Customization?.LevelModel.LinkIdNamed;

        ralveto.Project.Props5.EntityIdNamed? currentLevelModel =
            project.settings.VisualTabModelImpl.Instance?.Level.LinkIdNamed;

        return aux.ModelStateHelper.GetCantUseLevelsWarning(guessedLevelModel, currentLevelModel);
    }

    public static bool debug = false;

    public static String DebugString = string.Empty;

    /// <summary>
    /// Boxes compare with a looser tolerance (0.05) than cameras (0.001).
    /// </summary>
    private static float boxCompareDelta = 0.05f;
    private static float cameraCompareDelta = 0.001f;

    /// <summary>
    /// Only position and forward are compared; other camera fields do not affect the result.
    /// </summary>
    public static bool SameCamera(Evvirel.Clashes.ClashesAPI.Camera camera1, Evvirel.Clashes.ClashesAPI.Camera camera2)
    {
        return MarkupHelper.Math2d.ApproximatelySame(camera1.Position, camera2.Position, cameraCompareDelta) && 
               MarkupHelper.Math2d.ApproximatelySame(camera1.Forward, camera2.Forward, cameraCompareDelta);
    }

    /// <summary>
    /// Center, extents and the right and up axes must all match within boxCompareDelta.
    /// </summary>
    public static bool SameBox(Evvirel.Clashes.ClashesAPI.Box box1, Evvirel.Clashes.ClashesAPI.Box box2)
    {
        return MarkupHelper.Math2d.ApproximatelySame(box1.Center, box2.Center, boxCompareDelta) && 
               MarkupHelper.Math2d.ApproximatelySame(box1.Ext, box2.Ext, boxCompareDelta) && 
               MarkupHelper.Math2d.ApproximatelySame(box1.Right, box2.Right, boxCompareDelta) && 
               MarkupHelper.Math2d.ApproximatelySame(box1.Up, box2.Up, boxCompareDelta);
    }

    /// <summary>
    /// Assigns entities to an A or B side by walking clashes in order. A clash whose items are all
    /// new puts its A items in A and its B items in B. Otherwise the first known item fixes the
    /// orientation, and the other side's items join the opposite set unless one of them is already
    /// there. Example: (1 vs 2) gives A={1}, B={2}; then (2 vs 3) flips and puts 3 in A; then (3 vs
    /// 1) adds nothing, since 1 is already in A.
    /// </summary>
    public static void DetermineClashesABAndResolved<LC>(IEnumerable<LC> lowClashes, out HashSet<ralveto.Project.Props5.EntityID> selectionA, ref HashSet<ralveto.Project.Props5.EntityID> unresolvedClashes) where LC : ILowClash
    {
        List<ClashV70Item> idsAndStateA = new List<ClashV70Item>();
        List<ClashV70Item> idsAndStateB = new List<ClashV70Item>();
        HashSet<ralveto.Project.Props5.EntityID> selectionATemp = new HashSet<ralveto.Project.Props5.EntityID>();
        HashSet<ralveto.Project.Props5.EntityID> selectionBTemp = new HashSet<ralveto.Project.Props5.EntityID>();
        foreach (LC clash in lowClashes)
        {
            idsAndStateA.Clear();
            clash.GetClashingItem(false, idsAndStateA);
            idsAndStateB.Clear();
            clash.GetClashingItem(true, idsAndStateB);

            bool isIdA_InAsofar = idsAndStateA.Exists(id => selectionATemp.Contains(id.Entity));
            bool isIdA_InBsofar = idsAndStateA.Exists(id => selectionBTemp.Contains(id.Entity));
            bool isIdB_InAsofar = idsAndStateB.Exists(id => selectionATemp.Contains(id.Entity));
            bool isIdB_InBsofar = idsAndStateB.Exists(id => selectionBTemp.Contains(id.Entity));

            if (isIdA_InAsofar || isIdA_InBsofar || isIdB_InAsofar || isIdB_InBsofar)
            {
                if (isIdA_InAsofar)
                {
                    PutIntoHashIfNotPresent(idsAndStateB, isIdB_InAsofar, selectionBTemp);
                }
                else if (isIdA_InBsofar)
                {
                    PutIntoHashIfNotPresent(idsAndStateB, isIdB_InBsofar, selectionATemp);
                }
                else if (isIdB_InBsofar)
                {
                    PutIntoHashIfNotPresent(idsAndStateA, isIdA_InBsofar, selectionATemp);
                }
                else if (isIdB_InAsofar)
                {
                    PutIntoHashIfNotPresent(idsAndStateA, isIdA_InAsofar, selectionBTemp);
                }
            }
            else
            {
                foreach (ClashV70Item item in idsAndStateA)
                {
                    selectionATemp.Add(item.Entity);
                }

                foreach (ClashV70Item item2 in idsAndStateB)
                {
                    selectionBTemp.Add(item2.Entity);
                }
            }

            // Items of clashes that are still clashing and not approved are recorded as
            // unresolved, on both sides. An entity stays unresolved once any such clash contains
            // it.
            if (unresolvedClashes != null)
            {
                if (clash.IsStillClashing && !clash.IsApproved)
                {
                    foreach (var lowClash2 in idsAndStateA)
                    {
                        unresolvedClashes.Add(lowClash2.Entity);
                    }

                    foreach (var lowClash3 in idsAndStateB)
                    {
                        unresolvedClashes.Add(lowClash3.Entity);
                    }
                }
            }
        }

        // Only the A set is returned; InnerGetColors treats any entity not in it as B.
        selectionA = selectionATemp;
    }

    /// <summary>
    /// Adds every id of one side to hash, or none of them when inOtherHash reports that one is
    /// already on the opposite side.
    /// </summary>
    private static void PutIntoHashIfNotPresent(List<ClashV70Item> ids, bool inOtherHash, HashSet<ralveto.Project.Props5.EntityID> hash)
    {
        if (!inOtherHash)
            foreach (var entityId in ids)
            {
                hash.Add(entityId.Entity);
            }
    }

    /// <summary>
    /// Same side assignment as DetermineClashesABAndResolved, applied to the id pairs of an older
    /// marker's clashes by index. Returns the ids that ended up on the A side; a marker with no
    /// clashes gives an empty set.
    /// </summary>
    public static HashSet<ClashId5> DetermineClashRedIds(vim.Marker data)
    {
        HashSet<ClashId5> inAThusfar = new HashSet<ClashId5>();
        int clashesCount = MarkersHelperShared.GetClashesCount(data);
        if (clashesCount > 0)
        {
            Func<int, ClashPair> getClashIDsFunc = (int indx) => MarkersHelperShared.CreateClashIDs(data, indx);
            HashSet<ClashId5> inBThusfar = new HashSet<ClashId5>();
            for (int i = 0; i < clashesCount; i++)
            {
                var clashPair = getClashIDsFunc(i);
                ClashId5 idA = clashPair.id1;
                ClashId5 idB = clashPair.id2;
                bool isIdA_InAsofar = inAThusfar.Contains(idA);
                bool isIdA_InBsofar = inBThusfar.Contains(idA);
                bool isIdB_InAsofar = inAThusfar.Contains(idB);
                bool isIdB_InBsofar = inBThusfar.Contains(idB);

                if (isIdA_InAsofar || isIdA_InBsofar || isIdB_InAsofar || isIdB_InBsofar)
                {
                    if (isIdA_InAsofar)
                    {
                        PutIntoHashIfNotPresent(idB, isIdB_InAsofar, inBThusfar);
                    }
                    else if (isIdA_InBsofar)
                    {
                        PutIntoHashIfNotPresent(idB, isIdB_InBsofar, inAThusfar);
                    }
                    else if (isIdB_InBsofar)
                    {
                        PutIntoHashIfNotPresent(idA, isIdA_InBsofar, inAThusfar);
                    }
                    else if (isIdB_InAsofar)
                    {
                        PutIntoHashIfNotPresent(idA, isIdA_InAsofar, inBThusfar);
                    }
                }
                else
                {
                    inAThusfar.Add(idA);
                    inBThusfar.Add(idB);
                }
            }
        }

        return inAThusfar;
    }

    private static void PutIntoHashIfNotPresent(ClashId5 id, bool inOtherHash, HashSet<ClashId5> hash)
    {
        if (!inOtherHash)
        {
            hash.Add(id);
        }
    }


    /// <summary>
    /// Gives the first entity of each side, or null when that side is empty. auxList is reused and
    /// is left holding the B items.
    /// </summary>
    public static void GetFirstEnities<LC>(List<ClashV70Item> auxList, LC lowClash, out ClashV70Item? entityA, out ClashV70Item? entityB) where LC : ILowClash
    {
        auxList.Clear();
        lowClash.GetClashingItem(false, auxList);
        entityA = null;
        if (auxList.Count > 0)
        {
            entityA = auxList[0];
        }

        auxList.Clear();
        lowClash.GetClashingItem(true, auxList);
        entityB = null;
        if (auxList.Count > 0)
        {
            entityB = auxList[0];
        }
    }

    /// <summary>
    /// Returns status data only for markers whose older clash block is at least
    /// CURRENT_CLASH_VERSION. Lower versions, markers without that block, and statuses missing from
    /// the table give null.
    /// </summary>
    public static Status GetOldClashStatusData(Marker marker, vim.Marker.ClashItem clashItem)
    {
        if (marker.clash is { version: >= vim.Marker.Clash.CURRENT_CLASH_VERSION })
        {
            if (navisStatus2Data.TryGetValue(clashItem.navisworks_status, out var status))
            {
                return status;
            }
        }

        return null;
    }

    /// <summary>
    /// Built once on first access with five statuses, each with a display name and color, and
    /// reused afterwards.
    /// </summary>
    private static Dictionary<vim.Marker.Clash.NavisworksClashStatus, Status> navisStatus2Data
    {
        get
        {
            if (_navisStatus2Data != null)
                return _navisStatus2Data;

            _navisStatus2Data = new Dictionary<vim.Marker.Clash.NavisworksClashStatus, Status>(capacity: 6);
            _navisStatus2Data[vim.Marker.Clash.NavisworksClashStatus.new_] = 
                new Status() { navisStatus = vim.Marker.Clash.NavisworksClashStatus.new_, name = "New", color = ColorsDef.FromInt(204, 041, 041) };
            _navisStatus2Data[vim.Marker.Clash.NavisworksClashStatus.active] = 
                new Status() { navisStatus = vim.Marker.Clash.NavisworksClashStatus.active, name = "Active", color = ColorsDef.FromInt(255, 140, 025) };
            _navisStatus2Data[vim.Marker.Clash.NavisworksClashStatus.reviewed] = 
                new Status() { navisStatus = vim.Marker.Clash.NavisworksClashStatus.reviewed, name = "Reviewed", color = ColorsDef.FromInt(029, 133, 237)};
            _navisStatus2Data[vim.Marker.Clash.NavisworksClashStatus.approved] =
                new Status() { navisStatus = vim.Marker.Clash.NavisworksClashStatus.approved, name = "Approved", color = ColorsDef.FromInt(044, 185, 044)};
            _navisStatus2Data[vim.Marker.Clash.NavisworksClashStatus.resolved] =
                new Status() { navisStatus = vim.Marker.Clash.NavisworksClashStatus.resolved, name = "Resolved", color = ColorsDef.FromInt(255, 255, 025) };
            return _navisStatus2Data;
        }
    }

    /// <summary>
    /// Display data for one status: the status value, its name and its color.
    /// </summary>
    public class Status
    {
        public vim.Marker.Clash.NavisworksClashStatus navisStatus;
        public String name;
        public Color color;
    }
}
