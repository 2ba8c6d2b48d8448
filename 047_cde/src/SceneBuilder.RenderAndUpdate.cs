/*
 * Drives per-frame scene drawing and background fragment streaming. Update runs each frame: under
 * env.Lock it copies camera, clipping and frustum state into env, then raises env.revision and
 * wakes the loader thread when the view or the visible set changes. It then runs queued fragment
 * load and unload works within a time budget and calls renderUpdate, which sets
 * update.FragmentsCount and steps the screenshot state machine. renderScene draws renderList
 * entries with Graphics.DrawMesh, up to that count. Once the view settles, renderMakeScreenshot
 * captures it into backupTexture, and renderScene skips drawing on desktop while that capture
 * stands; pooled free lists recycle Fragment.Buf and FragmentCombine objects.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Unity.Mathematics;
using FTS.Core;
using aux;
using amazon.lib;
using UnityEngine;
using Unity.Collections;
using System.Runtime.CompilerServices;
using static System.Runtime.InteropServices.Marshal;
using static ralveto.Utils;
using com.evvirel.shared.Runtime;

public sealed partial class SceneBuilder {
  /// <summary>
  /// Fills the shared tmpPropertyBlock with per-draw overrides taken from the visible_color flags
  /// and returns it. It returns null when no clash, transparent, selected or colored flag is set,
  /// so the draw uses the material's own values. The same block instance is returned on every call,
  /// so each caller must pass it to DrawMesh before the next call rewrites it.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  MaterialPropertyBlock GetMaterialPropertyBlock(int visible_color, float transpFactor)
  {
    MaterialPropertyBlock pp = null;
    if (VisibleColor.Clash(visible_color))
    {
      // A selected clash adds the select color to the clash color channel by channel; the Color to
      // Color32 conversion clamps each channel to 255.
      Color32 c = VisibleColor.Selected(visible_color) ?
        (Color32)((Color)Color_Select + (Color)VisibleColor.Color32(visible_color)) :
        VisibleColor.Color32(visible_color);
      tmpPropertyBlock.SetColor(ShaderProperty._Color, c);
      pp = tmpPropertyBlock;
    }
    else
    {
      if (VisibleColor.Transparent(visible_color))
      {
        // The transparency is scaled by the caller's factor, and billboards pass 1. For example, a
        // flag value of 0.5 with a factor of 0.6 gives 0.3.
        float fTransparentFactor = VisibleColor.TransparentFloat(visible_color) * transpFactor;
        tmpPropertyBlock.SetFloat(ShaderProperty._Color_Transparency, fTransparentFactor);
        tmpPropertyBlock.SetColor(ShaderProperty._Color_None, Color_None);
        pp = tmpPropertyBlock;
      }
      else
      {
        // Opaque items reset transparency in the shared block, so a block returned later for
        // selection or color does not carry an earlier item's transparency.
        tmpPropertyBlock.SetFloat(ShaderProperty._Color_Transparency, 0f);
      }
      // Selection takes priority over a main color, so at most one of _Color_Select and
      // _Color_Main is written per call.
      if (VisibleColor.Selected(visible_color))
      {
        // _Color_Select update
        tmpPropertyBlock.SetColor(ShaderProperty._Color_Select, Color_Select);
        pp = tmpPropertyBlock;
      }
      else if (VisibleColor.Colored(visible_color))
      {
        // _Color_Main update
        Color32 c = VisibleColor.Color32(visible_color);
        tmpPropertyBlock.SetColor(ShaderProperty._Color_Main, c);
        pp = tmpPropertyBlock;
      }
    }
    return pp;
  }

  /// <summary>
  /// Issues DrawMesh calls for the current renderList, stopping after update.FragmentsCount entries
  /// unless isRenderAll is set. Entries skipped with continue do not count toward that limit.
  /// </summary>
  public void renderScene(Camera renderCamera, Camera depthCamera) 
  {
    if (_applicationPaused) {
      return;
    }
    // On desktop nothing is drawn while a screenshot exists or its interval runs, because the
    // captured image stands in for the scene. VR and AR always draw, since screenshots are never
    // made there.
    if(screenShot.ExistOrInterval && !(VRManagerShared.Active || ARManagerShared.Active))
    {
      return;
    }
    if(update.FragmentsCount > 0)
    {
      // Point size depends on projection, and a zero setting becomes 0.1 so that points stay
      // visible.
      float pointSize = renderCamera.orthographic == true ? SettingsServiceBase.Instance.CurrentSettings.CloudPointSiseForOrthographic : SettingsServiceBase.Instance.CurrentSettings.PointCloudSizeAdoptedForGraphicAPI;
      if (pointSize == 0f)
        pointSize = 0.1f;
      bool doDepth = depthCamera != null;
      ralveto.MaterialBuilder materialBuilder = ralveto.MaterialBuilder.Instance;
      int itemsCount = renderList.Items.Count;
      int rendered = 0;
      int combined = 0;
      // The profiler scope is disposed explicitly after the loop.
      var scopedProfiler = new Unity.Profiling.ProfilerMarker("SceneBuilder.renderScene()").Auto();
      for (int i = 0; i < itemsCount; i += 1) {
        var list_item = renderList.Items[i];
        ObjRegularAccess access;
        ObjPointCloudAccess accessC;
        // An entry resolves to either a regular object or a point-cloud object. An entry where
        // neither access is valid still reaches the rendered counter below.
        GetObjAccess(list_item.objId, out access, out accessC);
        if(access.IsValid)
        {
          if(!access.instanceCadPart.AccessibleDraw)
            continue;
          ObjRegularConst obj_const = access.Const;
          CadPartRegular cad_part = access.instanceCadPart.cadPart;
          // The instance's fragment slot is the object's base ofragment_index plus the entry's
          // offset.
          Fragment fragment = access.instanceCadPart.ofragments[obj_const.ofragment_index + list_item.fragment_offset];
          if(fragment == null)
            continue;
          var visible_color = list_item.visible_color;
          if(VisibleColor.Hide(visible_color))
            continue;
          MaterialMem material = null;
          Matrix4x4 matrix = Matrix4x4.identity;
          // A combined fragment that is not loaded yet falls back to the object's own FragmentMem.
          // That fallback comes from cad_part.fragments, indexed from fragment_index rather than
          // ofragment_index, and the entry is skipped if it is not loaded either.
          if (fragment is FragmentCombine)
          {
            if(!fragment.IsLoaded)
            {
              var fm = cad_part.fragments[obj_const.fragment_index + list_item.fragment_offset] as FragmentMem;
              if(!fm.IsLoaded)
              {
                continue;
              }
              material = cad_part.materials[fm.MaterialIndex];
              ObjectMem obj_mem = cad_part.getObject(access.indxObj);
              matrix = access.instanceCadPart.matrix * obj_mem.matrix;
              fragment = fm;
            }
            else
            {
              // A loaded combined fragment is drawn with the identity matrix and its own material.
              var fc = fragment as FragmentCombine;
              material = fc.materialMem;
              // Counts the extra objects merged into this mesh, so FargmentsRendered reflects the
              // original count. For example, a combine of 5 items adds 4.
              combined += fc.items.Count - 1;
            }
          }
          else
          {
            if(!fragment.IsLoaded)
            {
              continue;
            }
            var fm = fragment as FragmentMem;
            material = cad_part.materials[fm.MaterialIndex];
            ObjectMem obj_mem = cad_part.getObject(access.indxObj);
            matrix = access.instanceCadPart.matrix * obj_mem.matrix;
            //by test fit rendering
            Matrix4x4 tmMatrix4X4;
            int tmp_visible_color;
            // Test-fit data, checked only for non-combined fragments, prepends an extra transform
            // and replaces the visibility flags for this draw.
            if (GetTestFitRenderData(list_item.objId, visible_color, out tmMatrix4X4, out tmp_visible_color))
            {
              matrix = tmMatrix4X4 * matrix;
              visible_color = tmp_visible_color;
            }
          }
          bool selectedOpaqueClash = false;
          Material material_instance;
          // Clash items use one of four shared clash materials. Otherwise the item's material is
          // instanced in the Selected, Alphablend or Normal category, in that order of priority.
          if (VisibleColor.Clash(visible_color))
          {
            if(VisibleColor.ClashOpaque(visible_color))
            {
              if (VisibleColor.Selected(visible_color))
              {
                material_instance = materialBuilder.GetCommon(ralveto.ShaderType.ClashOpaque_select);
                // An opaque selected clash gets a second depth-writing draw below.
                selectedOpaqueClash = true;
              }
              else
              {
                material_instance = materialBuilder.GetCommon(ralveto.ShaderType.ClashOpaque);
              }
            }
            else
            {
              if (VisibleColor.Selected(visible_color))
              {
                material_instance = materialBuilder.GetCommon(ralveto.ShaderType.ClashTransparent_select);
              }
              else
              {
                material_instance = materialBuilder.GetCommon(ralveto.ShaderType.ClashTransparent);
              }
            }
          }
          else if (VisibleColor.Selected(visible_color))
          {
            material_instance = material.Instance(ralveto.MaterialBuilder.ShaderCategory.Selected);
          }
          else
          {
            if (VisibleColor.Transparent(visible_color))
            {
              material_instance = material.Instance(ralveto.MaterialBuilder.ShaderCategory.Alphablend);
            }
            else
            {
              material_instance = material.Instance(ralveto.MaterialBuilder.ShaderCategory.Normal);
            }
          }
          Mesh mesh = fragment.mesh;
          // Only triangle meshes cast and receive shadows and go to the depth camera; line or
          // point topologies skip these.
          var render_face = mesh.GetTopology(0) == MeshTopology.Triangles;

          bool isBillboardMaterial = false;
          float transpFactor = transparencyFactor;
          // Billboard materials never use shadows and ignore the global transparency factor.
          if (material.shaderType == ralveto.ShaderType.Billboard || material.shaderType == ralveto.ShaderType.Billboard16)
          {
            isBillboardMaterial = true;
            transpFactor = 1.0f;
          }
          var materialPropertyBlock = GetMaterialPropertyBlock(visible_color, transpFactor);
          // The arguments are layer 0, submesh 0, then the castShadows and receiveShadows flags.
          Graphics.DrawMesh(
            mesh,
            matrix,
            material_instance,
            0,
            renderCamera,
            0,
            materialPropertyBlock,
            !isBillboardMaterial && render_face,
            !isBillboardMaterial && render_face);
          if (selectedOpaqueClash)
          {
            // This extra pass uses the shared WriteDepth material with no property block, drawn
            // with the same mesh and matrix.
            Graphics.DrawMesh(
              mesh,
              matrix,
              materialBuilder.GetCommon(ralveto.ShaderType.WriteDepth),
              0,
              renderCamera);
          }
          // The depth camera gets triangle meshes only, with shadows controlled by the billboard
          // check alone.
          if(doDepth && render_face)
          {
            Graphics.DrawMesh(
              mesh,
              matrix,
              material_instance,
              0,
              depthCamera,
              0,
              materialPropertyBlock,
              !isBillboardMaterial,
              !isBillboardMaterial);
          }
        } else if(accessC.IsValid)
        {
          if(!accessC.instanceCadPart.AccessibleDraw)
            continue;
          CadPartPointCloud cad_part = accessC.instanceCadPart.cadPart;
          Fragment fragment = cad_part.fragments[accessC.indxFragment];
          if(!fragment.IsLoaded)
          {
            continue;
          }
          Matrix4x4 matrix = accessC.instanceCadPart.matrix;
          // The instance-level flags apply unless the part's own flags carry a clash; the existing
          // comment notes that clash comes only with selection.
          int visible_color = accessC.instanceCadPart.visible_color;
          //in instance object can be hide, transparency, select, clash.
          //clash is only when selected
          int visible_color_part = accessC.visible_color;
          if (VisibleColor.Clash(visible_color_part))
          {
            visible_color = visible_color_part;
          }
          var materialPropertyBlock = GetMaterialPropertyBlock(visible_color, 1.0f);
          Mesh mesh = fragment.mesh;
          // Point clouds always use their part's first material.
          MaterialMem material = cad_part.materials[0];
          Material material_instance;
          if (VisibleColor.Clash(visible_color))
          {
            if (VisibleColor.ClashOpaque(visible_color))
            {
              if (VisibleColor.Selected(visible_color))
              {
                material_instance = materialBuilder.GetCommon(ralveto.ShaderType.PointCloudClashOpaque_select);
              }
              else
              {
                material_instance = materialBuilder.GetCommon(ralveto.ShaderType.PointCloudClashOpaque);
              }
            }
            else
            {
              if (VisibleColor.Selected(visible_color))
              {
                material_instance = materialBuilder.GetCommon(ralveto.ShaderType.PointCloudClashTransparent_select);
              }
              else
              {
                material_instance = materialBuilder.GetCommon(ralveto.ShaderType.PointCloudClashTransparent);
              }
            }
          }
          else if (VisibleColor.Selected(visible_color))
          {
            material_instance = material.Instance(ralveto.MaterialBuilder.ShaderCategory.Selected);
          }
          else
          {
            if (VisibleColor.Transparent(visible_color))
            {
              material_instance = material.Instance(ralveto.MaterialBuilder.ShaderCategory.Alphablend);
            }
            else
            {
              material_instance = material.Instance(ralveto.MaterialBuilder.ShaderCategory.Normal);
            }
          }
          // Point size is written on the material instance itself, not the property block, so
          // every draw sharing that instance gets the same size.
          material_instance.SetFloat(PointSizePropertyId, pointSize);
          // Point clouds are drawn without shadows and never to the depth camera.
          Graphics.DrawMesh(
            mesh,
            matrix,
            material_instance,
            0,
            renderCamera,
            0,
            materialPropertyBlock,
            false,
            false);
        }
        rendered += 1;
        // With isRenderAll off, only the first FragmentsCount drawable entries in list order are
        // drawn. For example, a count of 500 stops after 500 draws.
        if(isRenderAll == 0)
        {
          if(rendered >= update.FragmentsCount)
            break;
        }
      }
      scopedProfiler.Dispose();
      if(rendered > 0)
      {
        // The stored total includes the merged objects counted in combined. It is left unchanged
        // when nothing was drawn.
        update.FargmentsRendered = rendered + combined;
      }
    }
  }

  //
  // Screenshot
  //
  public static void RefreshRender(bool force_tree_traverse = false)
  {
    // Does nothing when no SceneBuilder instance exists.
    SceneBuilder self = SceneBuilder.Instance;
    if(self != null)
      self.renderDisableScreenshotRequest(force_tree_traverse);
  }

  public bool IsScreenShotExist()
  {
    return screenShot.state == ScreenShot.State.Exist ? true : false;
  }

  /// <summary>
  /// Acts only in the Request state and never in VR or AR. It renders the ScreenshotMaker target
  /// into backupTexture and moves the state on from the result.
  /// </summary>
  public void renderMakeScreenshot()
  {
    if (VRManagerShared.Active || ARManagerShared.Active)
      return;

    if(screenShot.state != ScreenShot.State.Request)
    {
      return;
    }

    if (screenShot.backupTexture != null)
    {
      // A backup texture whose size or anti-aliasing no longer matches the 3D view is released and
      // recreated below.
      if (screenShot.backupTexture.width != UnityHelpersShared.Width3d || screenShot.backupTexture.height != UnityHelpersShared.Height3d
        || screenShot.backupTexture.antiAliasing != QualitySettings.antiAliasing)
      {
        TextureHelper.ReleaseRenderTexture(screenShot.backupTexture);
        screenShot.backupTexture = null;
      }
    }

    // The high-resolution capture runs once per F12 press, set up in Update, and is written as a
    // numbered PNG in the working folder.
    if (makeBigScreenshot && doMakeBigScreenshot)
    {
      var tex = TextureHelper.CreateEmpty("Screenshot image texture", bigScreenshotWidth, bigScreenshotHeight, TextureFormat.RGB24, false, false, false);
      tex.filterMode = FilterMode.Point;
      var camera = Singleton<ScreenshotMaker>.Instance.TargetCamera();
      RenderTexture rt = TextureHelper.GetRenderTexture("Big Render Texture", true, bigScreenshotWidth, bigScreenshotHeight);

      // The camera viewport is widened to the full target for the capture and restored afterward,
      // so the whole render texture is filled.
      Rect cameraRect = camera.rect;
      camera.rect = new Rect(0.0f, 0.0f, 1.0f, 1.0f);
      ScreenshotMaker.RenderToTarget(camera, rt, () => {
        tex.ReadPixels(new Rect(0, 0, bigScreenshotWidth, bigScreenshotHeight), 0, 0);
      });
      camera.rect = cameraRect;
      tex.Apply();
      var bytes = tex.EncodeToPNG();
      File.WriteAllBytes(GlobalConfig.WorkingFolder + "/screenshot_" + bigScreenshotCounter.ToString() + ".png", bytes);
      bigScreenshotCounter += 1;
      TextureHelper.ReleaseRenderTexture(rt);
      TextureHelper.DestroyTexture(tex);
      doMakeBigScreenshot = false;
    }

    if (screenShot.backupTexture == null)
    {
      // QualitySettings.antiAliasing is 0 when disabled, while a render texture needs at least 1
      // sample, hence the Math.Max.
      screenShot.backupTexture = TextureHelper.GetRenderTexture("SceneBuilder screenshot backup", true,
        UnityHelpersShared.Width3d, UnityHelpersShared.Height3d, 
        antiAliasing: Math.Max(1, QualitySettings.antiAliasing));
    }

    // After a successful capture the state becomes Exist if every requested object was included or
    // the screenshot is pinned (Top). Otherwise it becomes ExistInterval and starts a timer, so
    // renderUpdate can add more objects and capture again.
    if (Singleton<ScreenshotMaker>.Instance.RenderToTarget(screenShot.backupTexture))
    {
      if (screenShot.RequestObjectsAll == screenShot.RequestObjects || screenShot.Top)
      {
        screenShot.state = ScreenShot.State.Exist;
      }
      else
      {
        screenShot.IntervalStart = Environment.TickCount;
        screenShot.state = ScreenShot.State.ExistInterval;
      }
    }
    else
    {
      // A failed capture drops to None, except that an Interval state is kept.
      if (screenShot.state != ScreenShot.State.Interval)
        screenShot.state = ScreenShot.State.None;
    }

    screenShot.UpdatePostEffectsByScreenShotState();
  }

  /// <summary>
  /// Discards the current capture so drawing resumes, unless a pinned (Top) screenshot is active.
  /// Passing true also raises env.revision, forcing the loader thread to recompute its work even if
  /// the view did not change.
  /// </summary>
  public void renderDisableScreenshotRequest(bool force_tree_traverse = false)
  {
    if(screenShot.Top)
    {
      return;
    }

    if(screenShot.state != ScreenShot.State.Interval)
      screenShot.state = ScreenShot.State.None;

    if(force_tree_traverse)
      env.revision++;
    thread.wakeup();
    screenShot.UpdatePostEffectsByScreenShotState();
  }

  /// <summary>
  /// Releases the backup texture and unpins the screenshot. The Interval state survives, as in the
  /// other reset paths.
  /// </summary>
  void renderDeleteScreenshot()
  {
    if (screenShot.backupTexture != null)
    {
      aux.TextureHelper.ReleaseRenderTexture(screenShot.backupTexture);
      screenShot.backupTexture = null;
    }
    screenShot.Top = false;
    if (screenShot.state != ScreenShot.State.Interval)
      screenShot.state = ScreenShot.State.None;
    screenShot.UpdatePostEffectsByScreenShotState();
  }

  /// <summary>
  /// Exposes the captured image only while it is shown in place of live drawing.
  /// </summary>
  public RenderTexture RenderImage
  {
    get
    {
      return screenShot.ExistOrInterval ? screenShot.backupTexture : null;
    }
  }

  /// <summary>
  /// Pins the screenshot; renderUpdate then requests a capture on its next pass. Returns false only
  /// in VR or AR.
  /// </summary>
  public bool MakeScreenshotTop()
  {
    if (VRManagerShared.Active || ARManagerShared.Active)
      return false;

    if(screenShot.Top)
      return true;
    screenShot.Top = true;
    return true;
  }

  /// <summary>
  /// Unpinning wakes the loader thread so that streaming resumes.
  /// </summary>
  public void ClearScreenShotTop()
  {
    if (VRManagerShared.Active || ARManagerShared.Active)
      return;

    if (!screenShot.Top)
      return;
    screenShot.Top = false;
    thread.wakeup();
  }

  /// <summary>
  /// True while the loader thread or any queue still has work or loaded counts are pending. The
  /// last test relies on the declaration order of ScreenShot.State: any state at or before Interval
  /// counts as not yet settled.
  /// </summary>
  public bool SceneStreamingInProgress
  {
    get
    {
      return
        thread.threadWakeuped ||
        thread.threadStepActive ||
        thread.threadLoadingBusy ||
        thread.LoadingList?.Count > 0 ||
        thread.LoadList?.Count > 0 ||
        worksList.Count > 0 ||
        renderList._NotLoadedCount != 0 ||
        screenShot.state <= ScreenShot.State.Interval; //to make screenshot we need an exact matrix
    }
  }

  /// <summary>
  /// Per-frame entry point. It refreshes env under the lock, runs queued works, updates render
  /// counts and screenshot state, and handles the F12 capture request.
  /// </summary>
  public void Update() 
  {
    if (_applicationPaused) {
      return;
    }
    Camera mainCamera = this.getMainCamera();
    // With the main camera disabled, only unload works run, with a 10 ms budget. The next frame
    // then skips its timer tick.
    if (update.checkCameraEnable && !(VRManagerShared.Active || ARManagerShared.Active) && !mainCamera.enabled && !IsAviMode)
    {
      update.IgnorePrevTick = true;
      if(worksList != null)
        execWorks(10, true);
      return;
    }

    // A disabled camera is enabled briefly inside the lock so that frustum and clip data can be
    // read, then disabled again.
    bool need_disable = !mainCamera.enabled;
    if(!update.IgnorePrevTick)
      update.DoTimerTick();
    update.IgnorePrevTick = false;

    int work_tick = Environment.TickCount;

    if(worksList == null)
      return;

    var listenerModel = this.TreeModel as TreeModelScene;
    listenerModel?.UpdateVisualSelected();

    // update render data from Unity objects
    lock(env.Lock) {
      bool need_revision = false;
      if(need_disable) {
        mainCamera.enabled = true;
      }
      // Movement of at least 0.1 units or an Euler angle change of at least 0.001 degrees counts
      // as camera motion and forces a new revision.
      if (Vector3.Distance(env.CameraLastPosition, cameraTransform.position) >= 0.1f || 
        Vector3.Distance(env.CameraLastRotation.eulerAngles, cameraTransform.rotation.eulerAngles) >= 0.001f)
      {
        env.CameraTransformChanged = true;
        env.CameraLastPosition = cameraTransform.position;
        env.CameraLastRotation = cameraTransform.rotation;
        need_revision = true;
      }
      else
      {
        // On the first still frame after motion, the tick is recorded; the work budget below uses
        // it.
        if (env.CameraTransformChanged)
        {
          env.CameraTransformNotChangedStartTick = Environment.TickCount;
        }
        env.CameraTransformChanged = false;
      }
      env.CameraPos = cameraTransform.position;
      env.CameraOrtho = mainCamera.orthographic;
      env.LimitPriority = computeLimitPriority(mainCamera);
      env.NearClipPlane = mainCamera.nearClipPlane;
      env.FarClipPlane = mainCamera.farClipPlane;
      // A sun without shadows sets the shadow clip distance to 0.
      if(Sun.shadows == LightShadows.None)
      {
        env.ShadowClipPlane = 0;
      }
      else
      {
        env.ShadowClipPlane = QualitySettings.shadowDistance;
      }
      // The new planes are computed into the spare array, which is then swapped into env.
      // prevFrustumPlanes therefore keeps last frame's planes for comparison.
      PreparePlanesArray(ref prevFrustumPlanes);
      GeometryUtility.CalculateFrustumPlanes(mainCamera, prevFrustumPlanes);
      {
        var tmp = env.FrustumPlanes;
        env.FrustumPlanes = prevFrustumPlanes;
        prevFrustumPlanes = tmp;
      }
      if(!need_revision)
      {
        // cmpResult means "changed". A missing previous array, as on the first frame, counts as
        // changed, as does any differing plane.
        bool cmpResult = prevFrustumPlanes == null;
        if (!cmpResult)
        {
          for (int i = 0; i < env.FrustumPlanes.Length; i += 1)
          {
            if (!TypeHelperShared.Equals(ref prevFrustumPlanes[i], ref env.FrustumPlanes[i])) {
              cmpResult = true;
              break;
            }
          }
        }
        if (cmpResult)
        {
          need_revision = true;
        }
      }
      if (Clipping && IsSectionClipping)
      {
        if (IsClippingCube)
        {
          env.FrustumPlanesClip = env.FrustumPlanesClip6;
          var origPlanes = this.clippingBoxPlanes;
          // Negating both normal and distance gives the same geometric plane facing the other way,
          // so the kept side is reversed.
          for (int i = 0; i < 6; i++)
          {
            Plane p = origPlanes[i];
            p.normal.Normalize();
            p.normal = -p.normal;
            p.distance = -p.distance; //keep distance above origin
            env.FrustumPlanesClip6[i] = p;
          }
        }
        else
        {
          env.FrustumPlanesClip = env.FrustumPlanesClip1;
          var origPlane = ClippingPlane;
          origPlane.normal.Normalize();
          origPlane.normal = -origPlane.normal;
          origPlane.distance = -origPlane.distance; //keep distance above origin
          env.FrustumPlanesClip1[0] = origPlane;
        }
      }
      else
      {
        env.FrustumPlanesClip = null;
      }
      
      // The cave-system setting turns on render-all in env.
      env.RenderAll = RuntimePropertiesShared.Instance.CaveSystem.Value;
      PreparePlanesArray(ref env.BoxPlanes);
      // Builds planes around the camera at the far clip distance.
      GenerateBoxPlanesAroundPoint(ref env.CameraPos, env.FarClipPlane, ref env.BoxPlanes);
      if(need_disable) {
        mainCamera.enabled = false;
      }
      if(env.ClippingModeChanged) {
        env.ClippingModeChanged = false;
        need_revision = true;
      }
      if(env.visibleChanged) {
        env.visibleChanged = false;
        need_revision = true;
      }

      // A changed load/unload counter also forces a revision.
      if(env.loadUnloadCounter != loadUnloadCounter) {
        env.loadUnloadCounter = loadUnloadCounter;
        need_revision = true;
      }
      // A new revision plus a wakeup makes the loader thread recompute visible fragments.
      if(need_revision) {
        env.revision++;
        thread.wakeup();
      }
    }
    // execute accumulated works
    {
      int maxTicks = 10;
      // The work budget is 10 ms per frame. It rises to 100 ms once a perspective camera has been
      // still for more than 500 ms.
      if(!env.CameraOrtho && ! env.CameraTransformChanged && DeltaTicks(Environment.TickCount, env.CameraTransformNotChangedStartTick) > 500)
      {
        maxTicks = 100;
      }
      execWorks(maxTicks, false);
    }
    strategy.CheckAppMem(this, true);
    // Stores the time spent this frame on works, converted from milliseconds to seconds.
    update.workDeltaTime = DeltaTicks(Environment.TickCount, work_tick) * 0.001f;

    if (mainCamera.enabled || VRManagerShared.Active || ARManagerShared.Active || IsAviMode) {
      renderUpdate();
    }

    //Screenshot
    if (makeBigScreenshot && Input.GetKeyDown(KeyCode.F12))
    {
      doMakeBigScreenshot = true;
      screenShot.state = ScreenShot.State.Request;
      Scene.vimRoot.renderScreenShotRequest();
    }
  }

  /// <summary>
  /// Processes works from the head of worksList until maxTicks milliseconds pass or an entry with a
  /// null cadPart is reached. With onlyUnload it stops at the first entry that is still loading,
  /// leaving that entry in place.
  /// </summary>
  void execWorks(int maxTicks, bool onlyUnload) {
    int time_begin = Environment.TickCount;
    for(;;) {
      int dt = DeltaTicks(Environment.TickCount, time_begin);
      if(dt > maxTicks) {
        // The budget check happens before each item, so a single item running more than 5 s raises
        // a low-memory warning.
        if(dt > 5000) //critical situation when waiting was more than 5 seconds
        {
          UnityEngine.Debug.Log($"execWorks ticks {dt}, GENERATE LOW MEMORY WARNING!");
          this.strategy.OnLowMemoryWarning(this);
        }
        break;
      }
      FragmentLoad item = default(FragmentLoad);
      CadPart cad_part = null;
      Fragment fragment = null;
      bool done = false;
      lock(worksList) {
        item = worksList.Peek();
        if(item.cadPart == null) 
          break;
        cad_part = item.cadPart;
        fragment = item.fragment;
        // Under memory pressure, or when no one uses the fragment any longer, a load in progress
        // on the main thread is marked as broken off and handled as done.
        if(this.strategy.LowMemoryWarning_activated || this.strategy.MemCurGtMax || fragment.useCounter == 0) {
          if(fragment.IsLoadingMain) {
            fragment.loadState = Fragment.LoadState.LoadingMainBreak;
            done = true;
          }
        }
        if(onlyUnload) {
          if(fragment.IsLoadingMain) {
            // Breaking here, before First is called, leaves the loading entry at the head.
            break;
          }
        }
        worksList.First();
      }
      // A main-thread load step either hands the item to the thread's LoadingList or finishes it,
      // in which case setting _LoadedCount to -1 forces a recount. Either way LoadListEvent wakes
      // the loader.
      if(fragment.IsLoadingMain) {
        update.FragmentsChanged = true;
        fragment.Update(cad_part);
        if(fragment.IsLoadingThread) {
          lock(thread.LoadingList)
          {
            thread.LoadingList.AddLast(item);
          }
        } else {
          renderList._LoadedCount = -1;
        }
        thread.LoadListEvent.Set();
      }
      if(!done) {
        // Items that are neither broken off nor unloading need no further step here.
        if(!fragment.IsUnloadingMeshOrMaterial(cad_part)) {
          continue;
        }
      }
      fragment.Update(cad_part);
      // A combined fragment no longer in use goes back to the pool.
      if(fragment.useCounter == 0) {
        FragmentCombine fc = fragment as FragmentCombine;
        if(fc != null)
        {
          this.fragmentCombine_Free(fc);
        }
      }
      if(!done) {
        renderList._LoadedCount = -1;
        thread.LoadListEvent.Set();
      }
    }
    workExecCounter += 1;
  }

  // only UpdateRenderList
  void renderUpdate() {
    // render fragments
    renderList.MainFromBuf(); //important add fragments to list even if now UpdateObject
    if(isRenderAll != 0) {
      return;
    } 
    // The starting count is the number of loaded fragments.
    int need_add = this.renderList.LoadedCount();
    // A pinned screenshot skips the settle interval and requests a capture right away from None,
    // Interval or ExistInterval.
    if(screenShot.Top)
    {
      switch(screenShot.state)
      {
        case ScreenShot.State.None:
        {
          need_add = update.FragmentsCompute(need_add);
          update.FragmentsSave();
          screenShot.state = ScreenShot.State.Request;
          Scene.vimRoot.renderScreenShotRequest();
          break;
        }
        case ScreenShot.State.Interval:
        case ScreenShot.State.ExistInterval:
        {
          need_add = update.FragmentsCount;
          screenShot.state = ScreenShot.State.Request;
          Scene.vimRoot.renderScreenShotRequest();
          break;
        }
        case ScreenShot.State.Request:
        case ScreenShot.State.Exist:
        {
          need_add = update.FragmentsCount;
          break;
        }
      }
    }
    else
    {
      if (update.FragmentsCount > 0)
      {
        switch (screenShot.state)
        {
          // In None, a capture is scheduled only when the camera is still, no fragments changed,
          // memory is within limits and nothing waits to load. The interval length comes from
          // settings.
          case ScreenShot.State.None:
          {
              if (IsAviMode)
                break;

            need_add = update.FragmentsCompute(need_add);
            if (env.CameraTransformChanged || update.FragmentsChanged || this.strategy.MemCurGtMax || thread.LoadList.Count > 0)
              break;
            screenShot.Interval = SettingsServiceBase.Instance.CurrentSettings.ScreenShotInterval;
            update.FragmentsSave();
            screenShot.IntervalStart = Environment.TickCount;
            screenShot.state = ScreenShot.State.Interval;
            break;
          }
          // Any change during the interval restores the saved counts and returns to None.
          case ScreenShot.State.Interval:
          {
            if (env.CameraTransformChanged || update.FragmentsChanged || this.strategy.MemCurGtMax || thread.LoadList.Count > 0)
            {
              update.FragmentsRestore();
              need_add = update.FragmentsCompute(need_add);
              screenShot.state = ScreenShot.State.None;
            }
            else
            {
              if (DeltaTicks(Environment.TickCount, screenShot.IntervalStart) > screenShot.Interval)
              {
                // Plans the capture in 1 to 8 steps. For example, 2000 loaded with a count of 500
                // gives 4 steps of 500. 10000 loaded gives 20, clamped to 8 steps of 1250. 300
                // loaded gives 0, raised to 1 step of 300.
                int requestObjectsSegmentsCount = need_add / update.FragmentsCount;
                if (requestObjectsSegmentsCount < 1)
                  requestObjectsSegmentsCount = 1;
                else if (requestObjectsSegmentsCount > 8)
                  requestObjectsSegmentsCount = 8;
                screenShot.RequestObjectsStep = need_add / requestObjectsSegmentsCount;
                if(screenShot.RequestObjectsStep == 0)
                  screenShot.RequestObjectsStep = 1;
                screenShot.RequestObjects = screenShot.RequestObjectsStep;
                screenShot.RequestObjectsAll = need_add;
                need_add = screenShot.RequestObjects;
                screenShot.state = ScreenShot.State.Request;
                Scene.vimRoot.renderScreenShotRequest();
              }
              else
              {
                need_add = update.FragmentsCompute(need_add);
                update.FragmentsSave();
              }
            }
            break;
          }
          case ScreenShot.State.Request:
          {
            // While a capture is pending, the drawn count stays fixed.
            need_add = update.FragmentsCount;
            break;
          }
          case ScreenShot.State.ExistInterval:
          {
            // Camera motion or a changed loaded count ends the staged capture and restores normal
            // drawing.
            if (env.CameraTransformChanged || need_add != screenShot.RequestObjectsAll)
            {
              update.FragmentsRestore();
              need_add = update.FragmentsCompute(need_add);
              screenShot.state = ScreenShot.State.None;
              screenShot.UpdatePostEffectsByScreenShotState();
            }
            else
            {
              // Under memory pressure the partial capture is kept as final.
              if (this.strategy.MemCurGtRed || this.strategy.LowMemoryWarning_activated)//Memory released
              {
                screenShot.state = ScreenShot.State.Exist;
                need_add = update.FragmentsCount;
                break;
              }
              // Every 2000 ms one more step of objects is added and captured again, capped at
              // RequestObjectsAll. For example, with a step of 500 and 2000 objects: 500, 1000,
              // 1500, 2000. At the cap renderMakeScreenshot sets Exist.
              if (DeltaTicks(Environment.TickCount, screenShot.IntervalStart) > 2000)
              {
                screenShot.RequestObjects += screenShot.RequestObjectsStep;
                if (screenShot.RequestObjects > screenShot.RequestObjectsAll)
                  screenShot.RequestObjects = screenShot.RequestObjectsAll;
                need_add = screenShot.RequestObjects;
                screenShot.state = ScreenShot.State.Request;
                Scene.vimRoot.renderScreenShotRequest();
              }
              else
              {
                need_add = update.FragmentsCount;
              }
            }
            break;
          }
          case ScreenShot.State.Exist:
          {
            // A finished capture stays until the camera moves or the loaded count differs from the
            // one captured.
            if (env.CameraTransformChanged || need_add != screenShot.RequestObjectsAll)
            {
              update.FragmentsRestore();
              need_add = update.FragmentsCompute(need_add);
              screenShot.state = ScreenShot.State.None;
              screenShot.UpdatePostEffectsByScreenShotState();
            }
            else
            {
              need_add = update.FragmentsCount;
            }
            break;
          }
        }
      }
    }
    update.FragmentsCount = need_add;
    update.FragmentsChanged = false;

    return;
  }

  /// <summary>
  /// Created on first access and cached in a static field afterward.
  /// </summary>
  static GCHandle intersectHandle
    {
      get {
        if (!_intersectHandleInited) {
          _intersectHandle = GCHandleAlloc(_intersectArgs);
          _intersectHandleInited = true;
        }
        return _intersectHandle;
      }
    }

  // fragment buf
  Fragment.Buf fragmentBuf_New()
  {
    lock(fragmentBufLock)
    {
      if(fragmentBufFree != null)
      {
        Fragment.Buf tmp = fragmentBufFree;
        fragmentBufFree = tmp.next;
        tmp.next = null;
        return tmp;
      }
    }
    return new Fragment.Buf();
  }

  /// <summary>
  /// Pushes the buffer onto the free-list head; the caller must not use it afterward.
  /// </summary>
  void fragmentBuf_Free(Fragment.Buf buf)
  {
    lock(fragmentBufLock)
    {
      buf.next = fragmentBufFree;
      fragmentBufFree = buf;
    }
  }

  /// <summary>
  /// Unlinks every pooled buffer, so the pool no longer holds them.
  /// </summary>
  void fragmentBuf_PoolClear()
  {
    lock(fragmentBufLock)
    {
      while(fragmentBufFree != null)
      {
        Fragment.Buf tmp = fragmentBufFree;
        fragmentBufFree = tmp.next;
        tmp.next = null;
      }
    }
  }

  // fragmentCombine
  FragmentCombine fragmentCombine_New()
  {
    lock(fragmentCombineLock)
    {
      if(fragmentCombineFree != null)
      {
        FragmentCombine tmp = fragmentCombineFree;
        fragmentCombineFree = tmp.next;
        tmp.next = null;
        return tmp;
      }
    }
    return new FragmentCombine();
  }

  /// <summary>
  /// Resets the usage counter, items, load state, ticks and material, so a reused instance starts
  /// empty.
  /// </summary>
  void fragmentCombine_Free(FragmentCombine fragment)
  {
    lock(fragmentCombineLock)
    {
      fragment.next = fragmentCombineFree;
      fragmentCombineFree = fragment;
      fragment.useCounter = 0;
      fragment.memUsage.clear();
      fragment.items.Clear();
      fragment.loadState = Fragment.LoadState.None;
      fragment.strategy_tick = 0;
      fragment.render_tick = 0;
      fragment.materialMem = null;
    }
  }

  /// <summary>
  /// Unlinks every pooled combined fragment.
  /// </summary>
  void fragmentCombine_PoolClear()
  {
    lock(fragmentCombineLock)
    {
      while(fragmentCombineFree != null)
      {
        FragmentCombine tmp = fragmentCombineFree;
        fragmentCombineFree = tmp.next;
        tmp.next = null;
      }
    }
  }

  // public event OnChangedAliasEvvirelName
  static public event System.Action OnChangedAliasEvvirelName;
  /// <summary>
  /// An exception from a handler is logged and not rethrown. Handlers after the one that threw are
  /// not invoked, since a multicast call stops at the exception.
  /// </summary>
  static void SendChangedAliasEvvirelName()
  {
    if(OnChangedAliasEvvirelName != null)
    {
      try
      {
        OnChangedAliasEvvirelName();
      }
      catch (Exception e)
      {
        Log.Write(e.ToString());
      }
    }
  }


  // utils
  public static int DeltaTicks(int cur, int prev)
  {
    cur &= int.MaxValue;
    prev &= int.MaxValue;
    if (cur >= prev)
    {
      return cur - prev;
    }
    else
    {
      return (cur - 0) + (int.MaxValue - prev);
    }
  }

  /// <summary>
  /// Logs a warning if Stopwatch ever reads negative over 100 sleeps of 1 ms. It then busy-waits
  /// for TickCount to change and logs the step size in seconds.
  /// </summary>
  void checkTimer() {
    Stopwatch w = new Stopwatch();
    w.Start();
    for(int i = 0; i < 100; i += 1) {
      long ms = w.ElapsedMilliseconds;
      if(ms < 0) {
        DebugConsole.Log("SceneBuilder: BAD BIOS {0}", ms);
      }
      Thread.Sleep(1);
    }
    int tick0 = Environment.TickCount;
    int tick1;
    for(;;) {
      tick1 = Environment.TickCount;
      if(tick1 != tick0)
        break;
    }
    DebugConsole.Log("SceneBuilder: Environment.TickCount Min Interval: {0}[sec]", (tick1 - tick0) * 0.001f);
  }

}
