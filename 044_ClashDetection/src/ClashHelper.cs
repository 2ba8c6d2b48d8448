/*
 * Drives the 3D view of clash detection results and runs clash tests in interactive or silent
 * mode. SetCurrentClashesV6View_WithBlockerUI queues SetClashesVewAsync, which works out the
 * section and camera boxes from the current selection, builds and applies the scene's visual
 * operations, colours the clashes, flies the camera and records the result in lastCalculated. The
 * IsSelectedOnly* helpers and the GetEnumerationOf* iterators turn the selected and filtered flags
 * on top-level clashes and their children into sets to highlight, dim or colour. The Run* methods
 * wrap a clash automation process in a progress UI or silent reporter, and
 * RunCDOperationInSilentModeAsync checks, filters and reports a scheduled run step by step.
 */
using ClashDetection;
using ClashDetection.ResultsPanel;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using application.logic;
using aux;
using clashes;
using UnityEngine;
using V50;
using static ralveto.Project.Props5;
using vim;
using Box = Evvirel.Clashes.ClashesAPI.Box;
using Camera = Evvirel.Clashes.ClashesAPI.Camera;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;

public static class ClashHelper
{
  /// <summary>
  /// Saves the current section box and viewpoint into the resolved clash. A null comparison value
  /// always saves. A value whose GUID matches the clash saves only when the box or camera differs
  /// from it. A value for a different clash saves nothing.
  /// </summary>
  public static void TrySaveCameraAndBoxForCurrentClash(bool flushChanges, ClashHelperShared.ClashCameraAndBox? saveOnlyIfCameraOrBoxAreChanged)
  {
    Box selectionBox = SectionBoxHelperShared.GetCurrentSectionBox();
    Transform cameraTransform = UnityHelpersShared.CameraTransform;
    // The camera is rebuilt from the live Unity transform's position and forward vector, so it can
    // be compared with a stored one by value.
    Camera camera = ClashCameraHelper.GetClashCamera(cameraTransform.position, cameraTransform.forward);
    if (selectionBox != null && camera != null){

      List<ClashBase> highClashes = ClashTestsManager.Instance.Clashes;
      // A single selected top-level clash is tried first. A single selected subclash is used only
      // when that fails, and it is what gets saved under its own GUID.
      ClashBase highClash = IsSelectedOnlyOneHighClashWithHisChildren(highClashes);
      if (highClash == null){
        highClash = IsSelectedOnlyOneSubClash(highClashes);
      }

      if (highClash != null){
        bool skip = false;
        if (saveOnlyIfCameraOrBoxAreChanged != null){
          if (highClash.GUID == saveOnlyIfCameraOrBoxAreChanged.Value.clashGuid){
            // Despite its name, skip set to true means "save". Here it is true only when the box
            // or the camera no longer matches the comparison value.
            skip = !ClashHelperShared.SameBox(selectionBox, saveOnlyIfCameraOrBoxAreChanged.Value.box) || !ClashHelperShared.SameCamera(camera, saveOnlyIfCameraOrBoxAreChanged.Value.camera);
          }
        }else{
          skip = true;
        }

        if (skip){
          SaveCameraAndBox(highClash, selectionBox, camera, flushChanges);
        }
      }
    }
  }

  /// <summary>
  /// Applies the view for the current clash list through the scene operations queue. Awaiting the
  /// returned task waits until the queued SetClashesVewAsync has run.
  /// </summary>
  public static async Task SetCurrentClashesV6View_WithBlockerUI(bool moveCamera=true, bool lockSectionBox=false)
  {
    List<ClashBase> highClashes = ClashTestsManager.Instance.Clashes;
    if (highClashes != null)
    {
      var v6Settings = ClashHelperShared.GetRuntimeClashViewSettings();
      // The OR means the caller can force the section box to be locked, but can never unlock a box
      // the runtime settings already lock.
      v6Settings.lockSectionBox |= lockSectionBox;

      await SceneOperationsQueue.Instance.EnqueueThreadingOperation(
          "SetCurrentClashesV6View",
          (x) => SetClashesVewAsync(x, highClashes, moveCamera, v6Settings, ClashHelper.GetClashTestViewSettings())
        );
    }
  }

  public static async Task<amazon.lib.Result> SetClashesVewAsync(CancellationToken cancelTokenParam, List<ClashBase> highClashes, bool moveCamera, ClashHelperShared.RuntimeClashViewSettings rtSettings, ClashHelperShared.ClashTestViewSettings ctSettings)
  {
    // Without a tree model there is nothing to render. The literal 0 is converted to the Result
    // enum member whose value is zero.
    if (SceneBuilder.Instance?.TreeModel == null){
      return 0;
    }

    // When nothing is selected and unfiltered, the current clash operation is cleared instead of
    // building an empty view.
    if (!ClashHelper.GetEnumerationOfClashesToHightlightIn3D(highClashes).Any())
    {
      LSingleton<ClashOperation>.Instance.Clear();
      return 0;
    }

    ClashHelperShared.IHighClashesList<ClashBase, ClashBase> presentersList = new PresentersListWrapper(highClashes);

    // The using declaration keeps the accumulator alive until the method returns on any path,
    // including every early return below.
    using var undoBatch = V50.UndoRedo3D.AccumulateChangesS();

    #region RECALCULATE SECTION_BOX and CAMERA_BOX for CURRENT CLASH and HIS CHILDREN
    GetClashesSectionBox(highClashes, ctSettings, out Box boxSbox, out Box boxCbox, out ClashBase singleClash);

    // When the section box is locked, the computed box is still kept. It is used for colouring and
    // for lastCalculated, but it is not applied to the scene.
    if (boxSbox != null){
      if (! rtSettings.lockSectionBox)
      {
        ClashHelperShared.ApplyClashSectionSettings(boxSbox);
      }
    }else{
      Debug.LogError("custom clash sb is null");
    }
    #endregion

    (amazon.lib.Result res, List<SceneBuilder.VisualOperation> visual_operations) = await ClashHelper.GetClashVisualOperations(cancelTokenParam, rtSettings);
    if (res != amazon.lib.Result.Ok)
    {
      return res;
    }

    var at = ClashSettings.Isolation;
    // Dimming is on for any setting other than OtherClashesColor.NONE.
    var dim = rtSettings.othersColor != ClashHelperShared.OtherClashesColor.NONE;
    if (at == ClashSettings.Visual.AS_IS){
      // Hide mode merges the clash selection into the existing operations (as the markers'
      // AS_IS visual does). Every other isolation mode puts its own isolation operation first in the
      // list.
      SceneBuilder.SmartSelection selection = ClashHelperShared.GetSelectionFromClashes(presentersList, dim);

      await HelperV5.MergeSelectionWithIsolateOperation(visual_operations, selection,
        HelperV5.VisualOperationMergeStrategy.Add, cancelTokenParam);
    }else{
      var isolationOperation = ClashHelperShared.GetClashIsolationOperation(presentersList, dim, at);
      HelperV5.RemoveIsolationAndPlaceAsFirst(isolationOperation, visual_operations);
    }

    #region SET_TO_SCENE

    // While this flag is true, listeners of IsChangingSelectionProp can tell that the selection
    // change comes from this method and not from the user.
    ClashHelper.SetIsChangingSelectionState(true);
    SceneBuilder.TreeModelResult result = await HelperV5.SetVisualOperationsAsync(true, cancelTokenParam, visual_operations, false);
    ClashHelper.SetIsChangingSelectionState(false);
    if (result != SceneBuilder.TreeModelResult.Ok)
    {
      return HelperV5.TreeModelResult2amazonLibResult(result);
    }

    // A null section box was only logged earlier. Here it aborts with FatalError, after the visual
    // operations have already been applied, because ApplyClashesColors needs the box.
    if(boxSbox == null){
      Debug.LogError("box can not be null");
      return amazon.lib.Result.FatalError;
    }

    bool pinTheColorofClashA = ClashSettings.IsClashAOpaque;
    bool pinTheColorofClashB = ClashSettings.IsClashBOpaque;
    amazon.lib.Result res2 = await ClashHelperShared.ApplyClashesColors(presentersList, rtSettings, ctSettings.colors, pinTheColorofClashA, pinTheColorofClashB, boxSbox, cancelTokenParam);

    Camera newCamera = null;

    // The camera moves only when a camera box exists, moveCamera is true and the runtime settings
    // don't lock the camera. Otherwise newCamera stays null.
    if (boxCbox != null){
      if (moveCamera && !rtSettings.lockCamera){
        V50.UndoRedo3D.Instance.NotifyCameraChanged(true);
        newCamera = ClashHelper.ApplyClashesCamera(highClashes, boxCbox, ctSettings);
      }

      if(ClashHelperShared.debug){
        Debug.LogWarning(ClashHelperShared.DebugString);
        ClashHelperShared.DebugString = string.Empty;
      }
    }

    // lastCalculated is set only when one clash was resolved and the camera actually moved. When
    // several clashes are shown, or the camera is locked, the previous value is kept.
    if (singleClash != null && boxSbox != null && newCamera != null){
      ClashHelper.lastCalculated = new ClashHelperShared.ClashCameraAndBox(singleClash.GUID, boxSbox, newCamera);
    }

    // The overall result is the colouring result. Scene application errors have already returned
    // above.
    return res2;
    #endregion
  }

  /// <summary>
  /// Picks the base visual operations for the scene colour mode: one all-white operation, a copy of
  /// the tree model's current operations, or the operations loaded from an appearance template. A
  /// null template or an unknown mode falls back to an empty list, and the result is Ok.
  /// </summary>
  public static async Task<(amazon.lib.Result, List<SceneBuilder.VisualOperation>)> GetClashVisualOperations(CancellationToken cancelTokenParam, ClashHelperShared.RuntimeClashViewSettings rtSettings)
  {
    List<SceneBuilder.VisualOperation> visualOperations;
    switch (rtSettings.sceneColor)
    {
      case ClashHelperShared.SceneColor.WHITE:
        visualOperations = new List<SceneBuilder.VisualOperation>{ HelperV5.GetColorAllWhiteVOP() };
        break;
      case ClashHelperShared.SceneColor.CURRENT:
        visualOperations = SceneBuilder.Instance?.TreeModel?.GetVisualOperations() ?? new List<SceneBuilder.VisualOperation>();
        break;
      case ClashHelperShared.SceneColor.USER_APPEARANCE_TEMPLATE:
        vim.AppearSet template = rtSettings.sceneAT;
        if (template != null){
          SceneBuilder.GetVisualOpsResult opsResult = await SceneBuilder.Instance.GetVisualOpsFromAppearSet(cancelTokenParam, template);
          // Cancellation is checked after the await. If the token fired, UserCancel with a null
          // list is returned, even when the load itself reported success.
          if (opsResult.resInfo.IsOk && !cancelTokenParam.IsCancellationRequested){
            visualOperations = opsResult.visual_operations;
          }else if (cancelTokenParam.IsCancellationRequested){
            return (amazon.lib.Result.UserCancel, null);
          }else{
            return (opsResult.resInfo.res, null);
          }
        }else{
          Debug.LogError("template is null");
          visualOperations = null;
        }
        break;
      default:
        visualOperations = null;
        break;
    }

    if (visualOperations == null){
      visualOperations = new List<SceneBuilder.VisualOperation>();
    }
    return (amazon.lib.Result.Ok, visualOperations);
  }

  /// <summary>
  /// Appends to entities the items on both sides of each clash (false and then true). Only clashes
  /// with ClashData are used. includeAllClashes picks every member clash; otherwise only the
  /// members highlighted in 3D are used.
  /// </summary>
  public static void AddIdsFromClashes(List<ClashBase> highClashes, bool includeAllClashes, List<ralveto.Project.Props5.EntityID> entities)
  {
    var clashes = includeAllClashes ? GetEnumerationOfAllClashes(highClashes) : GetEnumerationOfClashesToHightlightIn3D(highClashes);
    foreach (ClashBase item in clashes)
    {
      if (item.ClashData != null)
      {
        item.GetClashingItem(false, entities);
        item.GetClashingItem(true, entities);
      }
    }
  }

  /// <summary>
  /// These getters return null when the clash has no ClashData. PresentersListWrapper exposes them
  /// as delegates.
  /// </summary>
  private static string GetLevel(ClashBase clash)
  {
    return clash.ClashData?.Level;
  }

  private static string GetSpace(ClashBase clash)
  {
    return clash.ClashData?.Space;
  }

  private static string GetZone(ClashBase clash)
  {
    return clash.ClashData?.Zone;
  }

  private static string GetRoom(ClashBase clash)
  {
    return clash.ClashData?.Room;
  }

  private static string GetArea(ClashBase clash)
  {
    return clash.ClashData?.Area;
  }

  private static vim.SGrid GetGrid(ClashBase clash)
  {
    return clash.ClashData?.ClosestGrid;
  }

  /// <summary>
  /// Resolves the section box and the camera box from the selection, in this order: one selected
  /// top-level clash with no selected children, one selected subclash, one top-level clash or its
  /// children, or else every shown clash. singleClash is set only for the first two cases.
  /// </summary>
  private static void GetClashesSectionBox(List<ClashBase> highClashes, ClashHelperShared.ClashTestViewSettings viewSettings, out Box sectionBox, out Box cameraBox, out ClashBase singleClash)
  {
    sectionBox = null; cameraBox = null; singleClash = null;

    Box standardBox = null;
    Box levelBox = null;
    // The standard box is also needed when the target is Level but the camera should not focus on
    // the level, because it then becomes the camera box.
    bool needStandardBox = viewSettings.FitSectionBoxTarget == ClashHelperShared.SectionBoxFitAround.Clash || viewSettings.FocusCameraOnLevel == false;
    bool needLevelBox = viewSettings.FitSectionBoxTarget == ClashHelperShared.SectionBoxFitAround.Level;
    // Without a level model, no level box is built. If the target is Level and FocusCameraOnLevel
    // is true, neither box is built, and both outputs end up null.
    if (needLevelBox && ! viewSettings.getLevelModel.HasValue){
      Debug.LogError("Can't get model for levels");
      needLevelBox = false;
    }

    // The half size is fixed at 15 whenever a level box is needed, so viewSettings.halfBoxSize is
    // ignored in that case.
    float halfSize = needLevelBox ? 15.0f : viewSettings.halfBoxSize;
    ClashBase highClash = IsSelectedOnlyOneHighClashWithHisChildren(highClashes);
    if (highClash != null)
    {
      // A box stored on the clash wins over any computed one and serves as both the section box
      // and the camera box. The early return below then skips target selection.
      if (highClash.Box != null){
        sectionBox = highClash.Box;
        cameraBox = highClash.Box;
      }else{
        if (needStandardBox) standardBox = SectionBoxHelper.CalculateClashSectionBox(highClash, halfSize, viewSettings.getLevelModel);
        if (needLevelBox) levelBox = SectionBoxHelper.CalculateLevelSectionBox(highClash, viewSettings);
      }
      singleClash = highClash;
    }
    else
    {
      ClashBase subClash = IsSelectedOnlyOneSubClash(highClashes);
      if (subClash != null)
      {
        if (needStandardBox) standardBox = SectionBoxHelper.CalculateClashSectionBoxForLowClash(subClash, halfSize, viewSettings.getLevelModel);
        if (needLevelBox) levelBox = SectionBoxHelper.CalculateLevelSectionBoxForLowClash(subClash, viewSettings);
        singleClash = subClash;
      }
      else
      {
        highClash = IsSelectedOnlyOneHighClashOrHisChildren(highClashes);
        if (highClash != null)
        {
          if (needStandardBox) standardBox = SectionBoxHelper.CalculateClashSectionBox(highClash, halfSize, viewSettings.getLevelModel);
          if (needLevelBox) levelBox = SectionBoxHelper.CalculateLevelSectionBox(highClash, viewSettings);
        }
        else
        {
          // Apply section box around all shown clashes
          if (needStandardBox) standardBox = SectionBoxHelper.CalculateQuickSectionBox(highClashes, halfSize, viewSettings.getLevelModel, true);
          if (needLevelBox)    levelBox    = SectionBoxHelper.CalculateQuickLevelSectionBox(highClashes, viewSettings, true);
        }
      }
    }

    if(sectionBox != null && cameraBox != null) return;
    // For Clash both outputs are the standard box. For Level the section box is the level box and
    // the camera box depends on FocusCameraOnLevel. For any other target both stay null.
    if (viewSettings.FitSectionBoxTarget == ClashHelperShared.SectionBoxFitAround.Clash)
    {
      sectionBox = standardBox; cameraBox = standardBox;
    }
    else if (viewSettings.FitSectionBoxTarget == ClashHelperShared.SectionBoxFitAround.Level)
    {
      sectionBox = levelBox;
      if (viewSettings.FocusCameraOnLevel) cameraBox = levelBox;
      else                                 cameraBox = standardBox;
    }
  }

  /// <summary>
  /// Chooses the camera in this order: one stored on the single selected top-level clash, then one
  /// stored on the single selected subclash, then one computed from the angle settings, then a
  /// plain fit to the box. It flies the view to the chosen camera and returns it, or null when the
  /// box is null.
  /// </summary>
  private static Evvirel.Clashes.ClashesAPI.Camera ApplyClashesCamera(List<ClashBase> highClashes, Box sectionBox, ClashHelperShared.ClashTestViewSettings viewSettings)
  {
    if (sectionBox == null)
    {
      Debug.LogError("section box null");
      return null;
    }

    float zoomFactor01 = Mathf.Clamp01(viewSettings.cameraZoomFactor);

    Evvirel.Clashes.ClashesAPI.Camera camera = null;

    var theOnlyHighClash = IsSelectedOnlyOneHighClashWithHisChildren(highClashes);
    if (theOnlyHighClash != null && theOnlyHighClash.Camera != null)
    {
      camera = theOnlyHighClash.Camera;
    }

    if (camera == null)
    {
      var theOnlySubClash = IsSelectedOnlyOneSubClash(highClashes);
      if (theOnlySubClash != null && theOnlySubClash.Camera != null)
      {
        camera = theOnlySubClash.Camera;
      }
    }

    if (camera == null)
    {
      if (viewSettings.CameraAngle == ClashHelperShared.CameraAngle.Automatic)
      {
        // If CreateNN yields no value, a fixed camera at the origin looking along +X is used
        // instead of an automatic one.
        var sb = GeneralHelper.CreateNN(sectionBox);
        if (sb.HasValue){
          camera = GetAutomaticCamera(highClashes, sb.Value, viewSettings);
        }else{
          camera = ClashCameraHelper.GetClashCamera(Vector3.zero, new Vector3(1,0,0));
        }
      }
      else
      {
        // A manual angle builds the forward vector from the angle settings and fits the camera to
        // the box's min/max corners along it.
        Vector3 cameraForward = ClashHelperShared.GetCameraForward(viewSettings.CameraAngle, viewSettings.CameraHorizontalAngle, viewSettings.CameraVerticalAngle);
        Vector3 min = default, max = default;
        sectionBox.GetMinMax(out min, out max);

        camera =  ClashCameraHelper.GetClashCamera(AdvancedCameraHelper.GetCameraByAABB(
            cameraForward,
            min, max,
            viewSettings.cameraZoomFactor
          ), cameraForward);
      }
    }

    // This is reached when GetAutomaticCamera returned null, for example when the target is Clash
    // and neither a single top-level clash nor a single subclash is selected. It uses the clamped
    // zoom factor.
    if (camera == null && sectionBox != null)
    {
      Vector3 min = default, max = default;
      sectionBox.GetMinMax(out min, out max);
      camera = AdvancedCameraHelper.GetCameraByAABB(min, max, zoomFactor01);
    }

    if (camera != null)
    {
      LSingleton<FlyCameraShared>.Instance.FlyCamera(camera.Position, camera.Forward, camera.Up, false, null);
    }

    return camera;
  }

  /// <summary>
  /// For the Clash target it returns an automatic camera for a single top-level clash or the best
  /// position for a single subclash, and null when neither is selected. Any other target always
  /// gets a front view fitted to the box.
  /// </summary>
  private static Evvirel.Clashes.ClashesAPI.Camera GetAutomaticCamera(List<ClashBase> highClashes, NN<Box> sectionBox, ClashHelperShared.ClashTestViewSettings viewSettings)
  {
    Evvirel.Clashes.ClashesAPI.Camera camera = null;
    var theOnlyHighClash = IsSelectedOnlyOneHighClashWithHisChildren(highClashes);
    float zoomFactor01 = Mathf.Clamp01(viewSettings.cameraZoomFactor);

    if (viewSettings.FitSectionBoxTarget == ClashHelperShared.SectionBoxFitAround.Clash)
    {
      if (theOnlyHighClash != null)
      {
        camera = ClashCameraHelper.GetAutomaticCameraPosition<ClashBase, ClashBase>(theOnlyHighClash, sectionBox, zoomFactor01);
      }
      else
      {
        var theOnlySubClash = IsSelectedOnlyOneSubClash(highClashes);
        if (theOnlySubClash != null)
        {
          camera = GetBestCameraPositionForSingleSubclash(theOnlySubClash, sectionBox, zoomFactor01);
        }
      }
    }
    else
    {
      var v = ClashHelperShared.ToVector3(ClashHelperShared.CameraAngle.Front);
      Vector3 min = default, max = default;
      sectionBox.nn.GetMinMax(out min, out max);
      camera = ClashCameraHelper.GetClashCamera(AdvancedCameraHelper.GetCameraByAABB(v, min, max, zoomFactor01), v);
    }

    return camera;
  }

  /// <summary>
  /// Dispatches on IsGroup. Groups store the camera and box together with their children's
  /// ClashData, and single clashes store them directly.
  /// </summary>
  public static void SaveCameraAndBox(ClashBase сlash, Box sectionBox, Evvirel.Clashes.ClashesAPI.Camera camera, bool flushChanges)
  {
    if (сlash.IsGroup) SaveCameraAndBoxForHighClash(сlash, sectionBox, camera, flushChanges);
    else               SaveCameraAndBoxForLowClash(сlash, sectionBox, camera, flushChanges);
  }

  private static void SaveCameraAndBoxForHighClash(ClashBase highClash, Box sectionBox, Evvirel.Clashes.ClashesAPI.Camera camera, bool flushChanges)
  {
    if (highClash.ClashGroupData != null)
    {
      // Nothing is saved for a group without ClashGroupData or with no children. In that case no
      // flush happens either.
      List<IClash> childrenClashes = highClash.Children?.ConvertAll<IClash>(child => child.ClashData);
      if (childrenClashes != null && childrenClashes.Any())
      {
        highClash.SetCameraAndBox(childrenClashes, camera, sectionBox);
        if (flushChanges) ClashTestsManager.Instance.CurrentTest_FlushChanges();
      }
    }
  }

  private static void SaveCameraAndBoxForLowClash(ClashBase lowClash, Box sectionBox, Evvirel.Clashes.ClashesAPI.Camera camera, bool flushChanges)
  {
    if (lowClash.ClashData != null)
    {
      lowClash.SetCameraAndBox(camera, sectionBox);
      if (flushChanges) ClashTestsManager.Instance.CurrentTest_FlushChanges();
    }
  }

  /// <summary>
  /// Mirrors SaveCameraAndBox. The flush runs only when the clash had data to clear and
  /// flushChanges is true.
  /// </summary>
  public static void ClearCameraAndBox(ClashBase сlash, bool flushChanges = false)
  {
    if (сlash.IsGroup) ClearCameraAndBoxForHighClash(сlash, flushChanges);
    else               ClearCameraAndBoxForLowClash(сlash, flushChanges);
  }

  private static void ClearCameraAndBoxForHighClash(ClashBase highClash, bool flushChanges)
  {
    if (highClash.ClashGroupData != null)
    {
      highClash.ClearCameraAndBox();
      if (flushChanges) ClashTestsManager.Instance.CurrentTest_FlushChanges();
    }
  }

  private static void ClearCameraAndBoxForLowClash(ClashBase lowClash, bool flushChanges)
  {
    if (lowClash.ClashData != null)
    {
      lowClash.ClearCameraAndBox();
      if (flushChanges) ClashTestsManager.Instance.CurrentTest_FlushChanges();
    }
  }

  /// <summary>
  /// Returns the one unfiltered top-level clash that is either selected itself or has a selected,
  /// unfiltered child, and null if there is none. Example: A is selected and B has a selected
  /// child; when B is reached, selectedHighClash is already A, so the result is null.
  /// </summary>
  public static ClashBase IsSelectedOnlyOneHighClashOrHisChildren(List<ClashBase> highClashes)
  {
    ClashBase selectedHighClash = null;
    foreach (ClashBase hclash in highClashes)
    {
      if (!hclash.IsFiltered)
      {
        // A selected parent's own children are not inspected, so selecting a group and some of its
        // children still counts as one.
        if (hclash.IsSelected)
        {
          if (selectedHighClash != null)
          {
            return null;
          }
          else selectedHighClash = hclash;
        }
        else if (hclash?.Children?.Count > 0)
        {
          foreach (ClashBase child in hclash.Children)
          {
            if (SelectedAndNotFiltered(child)){
              // Several selected children under the same parent keep the result. A child under a
              // different parent ends the search with null.
              if (selectedHighClash == null) selectedHighClash = hclash;
              else if (selectedHighClash != hclash) return null;
            }
          }
        }
      }
    }

    return selectedHighClash;
  }

  /// <summary>
  /// Stricter than the method above. Exactly one unfiltered top-level clash must be selected, and
  /// no unfiltered, unselected top-level clash may have a selected, unfiltered child. Children
  /// under filtered top-level clashes are not examined.
  /// </summary>
  public static ClashBase IsSelectedOnlyOneHighClashWithHisChildren(List<ClashBase> highClashes)
  {
    ClashBase selectedHighClash = null;
    foreach (ClashBase hclash in highClashes)
    {
      if (!hclash.IsFiltered)
      {
        if (hclash.IsSelected)
        {
          if (selectedHighClash != null)
          {
            return null;
          }
          else selectedHighClash = hclash;
        }
        else if (hclash?.Children?.Count > 0)
        {
          foreach (ClashBase child in hclash.Children)
          {
            if (SelectedAndNotFiltered(child)){
              return null;
            }
          }
        }
      }
    }

    return selectedHighClash;
  }

  /// <summary>
  /// Returns the only selected, unfiltered child across all unfiltered groups. Any selected
  /// unfiltered top-level clash, or a second selected child, makes the result null.
  /// </summary>
  public static ClashBase IsSelectedOnlyOneSubClash(List<ClashBase> highClashes)
  {
    ClashBase selectedSubClash = null;
    foreach (ClashBase hclash in highClashes)
    {
      if (!hclash.IsFiltered)
      {
        if (hclash.IsSelected)
        {
          return null;
        }
        else if (hclash?.Children?.Count > 0)
        {
          foreach (ClashBase child in hclash.Children)
          {
            if (!child.IsFiltered && child.IsSelected){
              if (selectedSubClash == null) selectedSubClash = child;
              else return null;
            }
          }
        }
      }
    }
    return selectedSubClash;
  }

  /// <summary>
  /// These predicates are passed to GetChildren to choose which children of a group take part in
  /// each enumeration.
  /// </summary>
  private static bool SelectedAndNotFiltered(ClashBase child)
  {
    return child.IsSelected && !child.IsFiltered;
  }

  private static bool NotSelectedAndNotFiltered(ClashBase child)
  {
    return !child.IsSelected && !child.IsFiltered;
  }

  private static bool FilteredOrNotSelected(ClashBase child)
  {
    return !child.IsSelected || child.IsFiltered;
  }

  private static bool Filtered(ClashBase child)
  {
    return child.IsFiltered;
  }

  private static bool NotFiltered(ClashBase child)
  {
    return !child.IsFiltered;
  }

  /// <summary>
  /// A lazy iterator. A null or empty Children list yields nothing, and the condition runs only as
  /// the caller enumerates.
  /// </summary>
  private static IEnumerable<ClashBase> GetChildren(ClashBase highClash, Predicate<ClashBase> condition)
  {
    if (highClash?.Children?.Count > 0)
    {
      foreach (ClashBase child in highClash.Children)
      {
        if (condition(child)) yield return child;
      }
    }
  }

  public static IEnumerable<ClashBase> GetEnumerationOfClashesToHightlightIn3D(List<ClashBase> highClashes)
  {
    foreach (var highClash in highClashes)
    {
      foreach (var it in GetEnumerationOfClashesToHightlightIn3D(highClash)) yield return it;
    }
  }

  /// <summary>
  /// A filtered clash yields nothing. A selected group yields all its unfiltered children, an
  /// unselected group yields only its selected, unfiltered children, and a non-group yields itself
  /// if selected. The group object itself is never yielded.
  /// </summary>
  public static IEnumerable<ClashBase> GetEnumerationOfClashesToHightlightIn3D(ClashBase highClash)
  {
    if (highClash.IsFiltered)
    {
      yield break; 
    }
    else if (highClash.IsGroup)
    {
      if (highClash.IsSelected) 
      {
        var children = GetChildren(highClash, NotFiltered);
        foreach (var child in children) yield return child;
      }
      else
      {
        var children = GetChildren(highClash, SelectedAndNotFiltered);
        foreach (var child in children) yield return child;
      }
    }
    else
    {
      if (highClash.IsSelected)
      {
        yield return highClash;
      }
    }
    
    yield break;
  }

  /// <summary>
  /// Despite the name, this yields the clashes that are not filtered: every unfiltered child of an
  /// unfiltered group, and each unfiltered non-group clash.
  /// </summary>
  public static IEnumerable<ClashBase> GetEnumerationOfAllFilteredClashes(List<ClashBase> highClashes)
  {
    foreach (var highClash in highClashes)
    {
      foreach (var it in GetEnumerationOfAllFilteredClashes(highClash)) yield return it;
    }
  }

  public static IEnumerable<ClashBase> GetEnumerationOfAllFilteredClashes(ClashBase highClash)
  {
    if (highClash.IsFiltered)
    {
      yield break; 
    }
    else if (highClash.IsGroup)
    {
      var children = GetChildren(highClash, NotFiltered);
      foreach (var child in children) yield return child;
    }
    else
    {
      yield return highClash;
    }
    
    yield break;
  }

  /// <summary>
  /// Ignores the filtered and selected flags. Each group contributes its children and each
  /// non-group contributes itself.
  /// </summary>
  public static IEnumerable<ClashBase> GetEnumerationOfAllClashes(List<ClashBase> highClashes)
  {
    foreach (var highClash in highClashes)
    {
      foreach (var it in GetEnumerationOfAllClashes(highClash)) yield return it;
    }
  }

  public static IEnumerable<ClashBase> GetEnumerationOfClashesDimmed(List<ClashBase> highClashes)
  {
    foreach (var highClash in highClashes)
    {
      foreach (var it in GetEnumerationOfClashesDimmed(highClash)) yield return it;
    }
    yield break;
  }

  /// <summary>
  /// A filtered clash and a selected group yield nothing. An unselected group yields its children
  /// that are neither selected nor filtered, and an unselected non-group yields itself.
  /// </summary>
  public static IEnumerable<ClashBase> GetEnumerationOfClashesDimmed(ClashBase highClash)
  {
    if (highClash.IsFiltered)
    {
      yield break;
    }
    else if (highClash.IsGroup)
    {
      if (!highClash.IsSelected)
      {
        var children = GetChildren(highClash, NotSelectedAndNotFiltered);
        foreach (var child in children) yield return child;
      }
    }
    else
    {
      if(!highClash.IsSelected) yield return highClash;
    }
    
    yield break;
  }

  /// <summary>
  /// The exact complement of GetEnumerationOfClashesToHightlightIn3D. Every member that
  /// GetEnumerationOfAllClashes yields for this clash comes out of exactly one of the two. Example:
  /// for a selected group, highlight takes the unfiltered children and this method takes the
  /// filtered ones.
  /// </summary>
  public static IEnumerable<ClashBase> GetEnumerationOfClashesDimmed2(ClashBase highClash)
  {
    if (highClash.IsFiltered)
    {
      var children = GetEnumerationOfAllClashes(highClash);
      foreach (var child in children) yield return child;
    }
    else if (highClash.IsGroup)
    {
      if (highClash.IsSelected)
      {
        var children = GetChildren(highClash, Filtered);
        foreach (var child in children) yield return child;
      }
      else
      {
        var children = GetChildren(highClash, FilteredOrNotSelected);
        foreach (var child in children) yield return child;
      }
    }
    else
    {
      if (!highClash.IsSelected)
      {
        yield return highClash;
      }
    }

    yield break;
  }

  public static IEnumerable<ClashBase> GetEnumerationOfAllClashes(ClashBase highClash)
  {
    if (highClash.IsGroup)
    {
      if (highClash?.Children?.Count > 0)
      {
        foreach (var child in highClash.Children) yield return child;
      }
    }
    else
    {
      yield return highClash;
    }

    yield break; 
  }

  /// <summary>
  /// Holds the clash GUID, box and camera from the last SetClashesVewAsync run that resolved a
  /// single clash. It has the same type as the comparison argument of
  /// TrySaveCameraAndBoxForCurrentClash.
  /// </summary>
  public static ClashHelperShared.ClashCameraAndBox? lastCalculated { get; private set; } = null;
  /// <summary>
  /// Writable only through SetIsChangingSelectionState. It is exposed read-only through
  /// IsChangingSelectionProp.
  /// </summary>
  private static EventedProperty<bool> isChangingSelectionProp = new EventedProperty<bool>();
  public static IGetEventedProperty<bool> IsChangingSelectionProp { get=>isChangingSelectionProp; }

  public static void SetIsChangingSelectionState(bool value)
  {
    isChangingSelectionProp.Value = value;
  }

  /// <summary>
  /// Searches for a viewpoint around the clash centre with the clash as the only candidate in the
  /// list. Without ClashData it logs an error and returns a camera at the origin facing
  /// Vector3.forward.
  /// </summary>
  public static Evvirel.Clashes.ClashesAPI.Camera GetBestCameraPositionForSingleSubclash(ClashBase clash, NN<Box> sectionBox, float zoomFactor01)
  {  
    if (clash.ClashData != null){
      var highClashes = new List<ClashBase>{clash};
      if (ClashCameraHelper.debug) ClashHelperShared.DebugString += "\nraycasting single clash";
      ClashCameraHelper.Camera cam = ClashCameraHelper.GetBestCameraPosition(clash.ClashData.Center, sectionBox, zoomFactor01, highClashes);
      return ClashCameraHelper.GetClashCamera(cam.pos, cam.forward);
    }else{
      Debug.LogError("error uxp687625");
      return ClashCameraHelper.GetClashCamera(Vector3.zero, Vector3.forward);
    }
  }

  /// <summary>
  /// Reads the colours from the current test's issue view settings. Without a test, revision or
  /// customization it falls back to red, green and a 50% blend of cyan and grey, which is (0.25,
  /// 0.75, 0.75, 1).
  /// </summary>
  public static ClashHelperShared.ClashABSolvedColors GetCurrentColors()
  {
    var testWrapper = ClashTestsManager.Instance.GetCurrentTest();
    if (testWrapper != null
          && testWrapper.Revision != null
          && testWrapper.Revision.Customization != null){
      return ClashHelperShared.GetColors(testWrapper.Revision.Customization.IssueViewSettings);
    }else{
      Debug.LogError("no active clash test");
      return new ClashHelperShared.ClashABSolvedColors(Color.red, Color.green, Color.Lerp(Color.cyan, Color.grey, 0.5f));
    }
  }

  /// <summary>
  /// Returns false, with default settings, when there is no current test customization.
  /// </summary>
  private static bool TryGetCurrentClashIssueViewSettings(out Evvirel.Clashes.SClashesTestIssueViewSettings settings)
  {
    IClashesTestCustomization customization = TryGetCurrentClashCustomization();
    if (customization != null){
      settings = customization.IssueViewSettings;
      return true;
    }else{
      settings = default;
      return false;
    }
  }

  /// <summary>
  /// Null when there is no current test, or when the test has no revision or customization.
  /// </summary>
  public static IClashesTestCustomization TryGetCurrentClashCustomization()
  {
    return ClashTestsManager.Instance.GetCurrentTest()?.Revision?.Customization;
  }

  /// <summary>
  /// Builds the view settings from the current test. Without a customization the level ids stay
  /// null, the issue settings are default, and GetCurrentColors logs its own error as well.
  /// </summary>
  public static ClashHelperShared.ClashTestViewSettings GetClashTestViewSettings()
  {
    ClashHelperShared.ClashABSolvedColors colors = GetCurrentColors();
    ralveto.Project.Props5.EntityID? levelsIdToUse = null;

    IClashesTestCustomization customization = TryGetCurrentClashCustomization();
    SClashesTestIssueViewSettings clashesTestIssueViewSettings = default;
    if(customization != null){
      clashesTestIssueViewSettings = customization.IssueViewSettings;
      levelsIdToUse = ClashHelperShared.GetLevelsIdToUse(customization);
    }else{
      Debug.LogError("no active clash test");
    }

    return new ClashHelperShared.ClashTestViewSettings(colors, levelsIdToUse, clashesTestIssueViewSettings);
  }

  public static IEnumerable<IClashesTest> VisibleClashTests
  {
    get
    {
      var tests = ClashesAPI.Instance.ClashesTests;
      // The filter is lazy, so visibility is checked when the sequence is enumerated. The property
      // is null when the API has no test list.
      return tests?.Where(test => ClashesAPI.Instance.IsVisible(test.GUID));
    }
  }

  public static List<IClashesTest> FindClashTests(IEnumerable<IClashesTest> tests, ISet<string> tags)
  {
    // A test matches if it has tags and shares at least one with the given set. A null tag set
    // matches nothing, so the result is an empty list; null tests give null. Example: tags {A} and
    // test tags {B, A} give a match.
    return tests?.Where(test => test.Tags != null && ((tags?.Overlaps(test.Tags) ?? false))).ToList();
  }

  public static List<IClashesTest> FindClashTests(IEnumerable<IClashesTest> tests, ICollection<Guid> guids)
  {
    return tests?.Where(test => guids.Contains(test.GUID)).ToList();
  }

  public static Task<(amazon.lib.ResultInfo res, int successful_tests)> RunClashDetectionProcessAsync(IReadOnlyCollection<IClashesTest> clashTests, SilentReporter silentReporter, CancellationToken token, Action callback)
  {
    // Errors stop the run only in interactive mode, that is, when there is no silent reporter.
    var proc = new ClashDetectionProcess(clashTests, breakOnAnyError: silentReporter == null);
    return RunCDProcessAsync(proc, showStatsOnFinish: true, callback, silentReporter, token);  
  }

  public static Task<(amazon.lib.ResultInfo res, int successful_tests)> RunSyncClashTestsProcessAsync(IReadOnlyCollection<IClashesTest> clashTests, bool reviewedOnlyForManualTest, ClashesTestResult.OverrideClashIssueGeneration overrideClashIssueGeneration, SilentReporter silentReporter, CancellationToken token, Action callback)
  {
    // Statistics are shown only when no override for issue generation is given.
    bool showStats = overrideClashIssueGeneration == null;
    var proc = new SyncClashTestsProcess(clashTests, 
                                          reviewedOnlyForManualTest, overrideClashIssueGeneration,
                                          breakOnAnyError: silentReporter == null);
    return RunCDProcessAsync(proc, showStats, callback, silentReporter, token);
  }

  public static Task<(amazon.lib.ResultInfo res, int successful_tests)> RunClashDetectionAndSyncProcess(IReadOnlyCollection<IClashesTest> clashTests, bool userResponseReviewedOnlyForManualTest, SilentReporter silentReporter, CancellationToken token, Action callback)
  {
    var proc = new ClashDetectionAndSyncProcess(clashTests, userResponseReviewedOnlyForManualTest, breakOnAnyError: silentReporter == null);
    return RunCDProcessAsync(proc, showStatsOnFinish: true, callback, silentReporter, token);  
  }

  /// <summary>
  /// Runs a process under a progress state, then invokes the callback and returns to the scene
  /// screen whatever the outcome. Cancellation is checked first, so a cancelled run reports
  /// UserCancel with a count of 0 even if the process finished.
  /// </summary>
  private static async Task<(amazon.lib.ResultInfo res, int successful_tests)> RunCDProcessAsync(ClashAutomationProcessBase proc, bool showStatsOnFinish, Action callback, SilentReporter silentReporter, CancellationToken token)
  {
    bool success = await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(proc.operationName, "", 0f, true);
    // If the progress state can't be opened, the process never starts.
    if (!success) return (new ResultInfo(amazon.lib.Result.FatalError, null, null), 0);

    SceneBuilder.Instance.TestFitClear();

    var opname = proc.operationType.ToString();

    var guard = vim.UserInfo.Project.Guard;
    var (success_run, res_info) = await ((silentReporter==null) 
      ? ProgressHelperShared.RunInteractable(guard, opname, (ctx, progress) => proc.Run(ctx, progress))
      : ProgressHelperShared.RunInSilentMode(guard, token, opname, (ctx, progress) => proc.Run(ctx, progress), silentReporter));

    callback?.Invoke();
    application.logic.FeaturesController.Instance.CurrentState = application.logic.ScreensEnum.SCENE_SCREEN;

    if(token.IsCancellationRequested){
      return (ResultInfo.UserCancel, 0);
    }else if (!success_run){
      return (new ResultInfo(amazon.lib.Result.FatalError, null, null), 0);
    }else if(!showStatsOnFinish){
      // Without statistics, res_info is discarded and a plain Ok is returned along with the
      // completed-test count.
      return (ResultInfo.Ok, proc.SuccessfullyCompletedTests);
    }

    if(silentReporter!=null){ // <== silent mode
      // In silent mode the reporter's text becomes the finish report, or on failure a localized
      // message that names the operation and the reason.
      res_info.info = res_info.user_info = res_info.IsOk ? ClashHelperShared.CDFinishReport(proc.stats, proc.operationType, false).Item1 : string.Format("ClashDetection.Notification.Scheduler.FailedReport.Errors.CantFinishCDRun".LocalizeString(), GetOperationDisplayName(proc.operationType), SkipContextBase.GetReason(res_info.res, string.Empty));
    }else{ // <== user interaction mode
      if (res_info.IsOk)
        ClashHelperShared.ShowCDFinishedMessage(proc.stats, proc.operationType);
    }
    return (res_info, proc.SuccessfullyCompletedTests);
  }

  /// <summary>
  /// Runs a scheduled operation without UI and maps the outcome to a run status. The silentReporter
  /// argument is dereferenced at once, so it must be non-null. Rights and lock problems are logged
  /// but don't stop the run; only the suitable tests go on.
  /// </summary>
  public static async Task<Evvirel.Clashes.ClashDetectionRunStatus> RunCDOperationInSilentModeAsync(ClashTestsManager.OperationCD operation, bool syncOnlyReviewedTests, List<IClashesTest> clashTests, SilentReporter silentReporter, CancellationToken token)
  {
    ILogger logger = silentReporter.Logger;

    #region Step 1: Pre-execution validation of tests

    if (ClashesAPI.Instance?.IsOpen() != true)
    {
      logger.Report(ralveto.MessageLevel.Error, "ClashDetection.Notification.Scheduler.Errors.ClashesAPINotInitialized.Title".LocalizeString(), string.Empty);
      return ClashDetectionRunStatus.Failure;
    }

    if (clashTests?.Count is not > 0)
    {
      logger.Report(ralveto.MessageLevel.Error, "ClashDetection.Notification.Scheduler.Errors.NoTestsToRun.Title".LocalizeString(), string.Empty);
      return ClashDetectionRunStatus.Failure;
    }

    var (suitableTests, intransigentTests, lockedTests) = CheckClashTestSuitabitityForCDRun(clashTests);

    if (lockedTests?.Count > 0)
    {
      logger.Report(ralveto.MessageLevel.Error, "ClashDetection.Notification.Scheduler.Errors.NotEnoughRightsToRunClashTests.Title".LocalizeString(), 
                                            string.Format("ClashDetection.Notification.Scheduler.Errors.NotEnoughRightsToRunClashTests.Description".LocalizeString(), lockedTests.Select((test) => test.Name).FormStringWithQuotes()));
    }

    if (intransigentTests?.Count > 0)
    {
      logger.Report(ralveto.MessageLevel.Error, "ClashDetection.Notification.Scheduler.Errors.ClashTestsCantBeLocked.Title".LocalizeString(),
                                            string.Format("ClashDetection.Notification.Scheduler.Errors.ClashTestsCantBeLocked.Description".LocalizeString(), intransigentTests.Select((test) => test.Name).FormStringWithQuotes()));
    }

    if (token.IsCancellationRequested)
    {
      return ClashDetectionRunStatus.Cancelled;
    }
    #endregion

    #region Step 2: Issue driver conflict version warning in log
    var versionCheckResult = ClashTestsManager.CheckClashTestVersion(suitableTests);
    List<IClashesTest> driverConflictTests = versionCheckResult.Item1;

    if (driverConflictTests?.Count > 0)
    {
      // The singular title names suitableTests[0] and applies when only one suitable test remains;
      // otherwise the conflicting names go into the description.
      logger.Report(ralveto.MessageLevel.Warning, suitableTests.Count == 1 ? string.Format("ClashDetection.Notification.Scheduler.Errors.VersionWarning.Title.Singular".LocalizeString(), suitableTests[0].Name) 
                                                                       : "ClashDetection.Notification.Scheduler.Errors.VersionWarning.Title.Plural".LocalizeString(),
                                              suitableTests.Count == 1 ? string.Empty : string.Format("ClashDetection.Notification.Scheduler.Errors.VersionWarning.Description.Plural".LocalizeString(), driverConflictTests.Select((test) => test.Name).FormStringWithQuotes()));
    }
    #endregion

    if (token.IsCancellationRequested)
    {
      return ClashDetectionRunStatus.Cancelled;
    }

    #region Step 3: Handle overlapping clash tests

    var (checked_tests, overlap_area, has_error, has_warning) = ClashTestsManager.CollectErrorsAndWarnings(operation, suitableTests, null);
    // The overlap check can narrow the list further, and later steps use only the tests it
    // returns.
    suitableTests = checked_tests;

    if(!string.IsNullOrEmpty(overlap_area))
    {
      logger.Report(has_error ? ralveto.MessageLevel.Error : ralveto.MessageLevel.Warning, "ClashDetection.Notification.Scheduler.Errors.ErrorsAndWarnings.Title".LocalizeString(), overlap_area);
    }

    if (token.IsCancellationRequested)
    {
      return ClashDetectionRunStatus.Cancelled;
    }

    #endregion

    #region Step 4: Prepare clash tests for sync operation

    // The open clash test is closed before running, so the automation process does not act on it
    // while it is shown.
    ClashTestsManager.Instance.CloseCurrentClashTestWithoutClearing();

    if (operation == ClashTestsManager.OperationCD.SYNC)
    {
      (amazon.lib.Result prepare_res, string reason, List<ClashesAPI.SyncPreviewData> sync_button_data) = await ClashTestsManager.Instance.PerformClashTestsAction(suitableTests, null, token);
      // A failed sync preparation is only logged, and execution continues with the same tests.
      if (prepare_res != amazon.lib.Result.Ok)
      {
        logger.Report(ralveto.MessageLevel.Error, "ClashDetection.Notification.Scheduler.Errors.PrepareTestsForSyncWithIT.Title".LocalizeString(), reason);
      }
    }

    if (token.IsCancellationRequested)
    {
      return ClashDetectionRunStatus.Cancelled;
    }
    #endregion

    #region Step 5: Execute clash tests in a silent mode

    var (res, successful_tests) 
      = operation 
        switch
        {
          ClashTestsManager.OperationCD.CLASH_DETECTION 
                                => await RunClashDetectionProcessAsync(suitableTests, silentReporter, token, null),
          ClashTestsManager.OperationCD.CD_AND_SYNC     
                                => await RunClashDetectionAndSyncProcess(suitableTests, syncOnlyReviewedTests, silentReporter, token, null),
          ClashTestsManager.OperationCD.SYNC            
                                => await RunSyncClashTestsProcessAsync(suitableTests, syncOnlyReviewedTests, null, silentReporter, token, null),
          _                                             => (new amazon.lib.ResultInfo(amazon.lib.Result.FatalError, string.Format("ClashDetection.Notification.Scheduler.FailedReport.Errors.UnsupportedCDOperation".LocalizeString(), operation.ToString()), null), 0),
        };

    if (res.IsUserCancel)
    {
      return ClashDetectionRunStatus.Cancelled;
    }
    #endregion

    // The completed-test count is compared with the original clashTests count, which still
    // includes tests dropped for rights or overlap. Example: 3 requested, 1 locked, 2 succeed; 2
    // is not 3, so the status is PartialFailure.
    ClashDetectionRunStatus section_status = res.res switch
    {
      amazon.lib.Result.Ok when successful_tests == 0  => ClashDetectionRunStatus.Failure,
      amazon.lib.Result.Ok when successful_tests == clashTests.Count => ClashDetectionRunStatus.Success,
      amazon.lib.Result.Ok   => ClashDetectionRunStatus.PartialFailure,
      amazon.lib.Result.UserCancel => ClashDetectionRunStatus.Cancelled,
      _ => ClashDetectionRunStatus.Failure
    };
    #region Step 6: Report to the user page about what has happened here
    ILogger section_logger = logger;
    // Success is logged as Info, PartialFailure as Warning and every other status as Error, with
    // the run's info text as the body.
    section_logger.Report(section_status == ClashDetectionRunStatus.Success ? ralveto.MessageLevel.Info : section_status == ClashDetectionRunStatus.PartialFailure ? ralveto.MessageLevel.Warning : ralveto.MessageLevel.Error,
                          section_status == ClashDetectionRunStatus.Success ? "ClashDetection.Notification.Scheduler.SuccessReport.Title".LocalizeString() : section_status == ClashDetectionRunStatus.PartialFailure ? "ClashDetection.Notification.Scheduler.PartialFailureReport.Title".LocalizeString() : "ClashDetection.Notification.Scheduler.FailedReport.Title".LocalizeString(),
                          res.info);
    #endregion

    return section_status;
  }

  /// <summary>
  /// Puts each test into exactly one bucket. Tests that can be locked are suitable, tests lacking
  /// create or edit rights are locked, and already-locked tests or any other status are
  /// intransigent.
  /// </summary>
  private static (List<IClashesTest> suitableTests, List<IClashesTest> intransigentTests, List<IClashesTest> lockedTests) CheckClashTestSuitabitityForCDRun(IReadOnlyCollection<IClashesTest> clashTests)
  {
    var suitableTests = new List<IClashesTest>(clashTests.Count);
    var intransigentTests = new List<IClashesTest>();
    var lockedTests = new List<IClashesTest>();
    foreach (IClashesTest clashTest in clashTests)
    {
      switch (ClashTestsRightsHelper.CanCurrentUserProcessTest(clashTest))
      {
        case ClashTestsRightsHelper.ClashTestLockStatusEnum.CanBeLocked:
          suitableTests.Add(clashTest);
          break;
        case ClashTestsRightsHelper.ClashTestLockStatusEnum.NoRightsToCreateClashTest:
        case ClashTestsRightsHelper.ClashTestLockStatusEnum.NoRightsToEditClashTest:
          lockedTests.Add(clashTest);
          break;
        case ClashTestsRightsHelper.ClashTestLockStatusEnum.AlreadyLocked:
        default:
          intransigentTests.Add(clashTest);
          break;
      }
    }

    return (suitableTests, intransigentTests, lockedTests);
  }

  public static void OpenClashTestLevelModelSettings(IClashesTest clashTest, Action applyCallbackHandler)
  {
    if (clashTest == null) return;
    ClashesTestLevelModel? currentLevelModel = clashTest?.Revision?.Customization?.LevelModel;
    // Only a level model with a link id counts as custom. Otherwise the popup opens with Default
    // tagging and an empty descriptor.
    bool customModel = currentLevelModel.HasValue && currentLevelModel.Value.LinkIdNamed.HasValue;
    clashes.WayOfLevelTaggingEnum tagging = customModel ? currentLevelModel.Value.IsUseLevelAboveClash ? clashes.WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact : clashes.WayOfLevelTaggingEnum.Default : clashes.WayOfLevelTaggingEnum.Default;
    ralveto.Project.Props5.EntityIdNamed linkIdNamed = customModel ? currentLevelModel.Value.LinkIdNamed.Value : ralveto.Project.Props5.EntityIdNamed.Empty;
    // When applied, the popup's choice is written to the test first and the caller's callback runs
    // after that.
    Action<bool, clashes.WayOfLevelTaggingEnum, ralveto.Project.Props5.EntityIdNamed> levelsForClashApplyHandler = (bool custom, clashes.WayOfLevelTaggingEnum tagging, ralveto.Project.Props5.EntityIdNamed descriptor) =>
    {
      ClashTestsManager.Instance.SetClashTestLevels(clashTest, custom, tagging == clashes.WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact, descriptor);
      applyCallbackHandler?.Invoke();
      return;
    };
    LevelsForClashPopup.Instance.Show(clashTest.Name, customModel, tagging, linkIdNamed, levelsForClashApplyHandler);
  }

  /// <summary>
  /// Returns the localized operation name used in the silent failure report, and an empty string
  /// for any other operation.
  /// </summary>
  internal static string GetOperationDisplayName(ClashHelperShared.CD_Operation operation)
  {
    switch (operation)
    {
      case ClashHelperShared.CD_Operation.RUN:
        return "ClashDetection.Notification.Scheduler.FailedReport.Errors.CantFinishCDRun.CDOperation.RUN".LocalizeString();
      case ClashHelperShared.CD_Operation.RUN_SYNC:
        return "ClashDetection.Notification.Scheduler.FailedReport.Errors.CantFinishCDRun.CDOperation.RUN+SYNC".LocalizeString();
      case ClashHelperShared.CD_Operation.SYNC:
        return "ClashDetection.Notification.Scheduler.FailedReport.Errors.CantFinishCDRun.CDOperation.SYNC".LocalizeString();
      default:
        return string.Empty;
    }
  }

  /// <summary>
  /// Presents a list of top-level clashes to the shared colouring and selection code. It keeps a
  /// reference to the caller's list, so later changes to that list are visible through it.
  /// </summary>
  public class PresentersListWrapper : ClashHelperShared.IHighClashesList<ClashBase, ClashBase>
  {
    private List<ClashBase> highClashes;
    public void AddIdsFromClashes(bool includeAllClashes, List<ralveto.Project.Props5.EntityID> entities) => ClashHelper.AddIdsFromClashes(highClashes, includeAllClashes, entities);

    public IEnumerable<ClashBase> Enumeration() => highClashes;
    /// <summary>
    /// Same-colour members come from all clashes. Dimming uses GetEnumerationOfClashesDimmed2, the
    /// complement of the highlight set, so each member is either highlighted or dimmed.
    /// </summary>
    public System.Func<ClashBase, IEnumerable<ClashBase>> GetEnumerationOfClashesForSameColor_FUNC() => GetEnumerationOfAllClashes;
    public System.Func<ClashBase, IEnumerable<ClashBase>> GetEnumerationOfClashesDimmed_FUNC() => GetEnumerationOfClashesDimmed2;
    public System.Func<ClashBase, IEnumerable<ClashBase>> GetEnumerationOfClashesToHightlightIn3D_FUNC() => GetEnumerationOfClashesToHightlightIn3D;

    public System.Func<ClashBase, string> GetAreaFunc() => GetArea;
    public System.Func<ClashBase, vim.SGrid> GetGridFunc() => GetGrid;
    public System.Func<ClashBase, string> GetLevelFunc() => GetLevel;
    public System.Func<ClashBase, string> GetRoomFunc() => GetRoom;
    public System.Func<ClashBase, string> GetSpaceFunc() => GetSpace;
    public System.Func<ClashBase, string> GetZoneFunc() => GetZone;

    public PresentersListWrapper(List<ClashBase> highClashes)
    {
      this.highClashes = highClashes;
    }
  }
}
