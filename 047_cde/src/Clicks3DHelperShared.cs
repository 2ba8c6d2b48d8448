/*
 * Turns rays and screen clicks into 3D hits and selection changes in the scene tree, and moves the
 * camera to a clicked surface. Layer indices for UI, markers, section cuts and rulers are looked
 * up by name and cached in static fields, and maskOnlyScene combines them into a mask that leaves
 * those layers out. GetHitByUIPos and GetHitByCamPos build a ray for GetHitByRay, which tests
 * issue markers before scene geometry, then record the hit in lastSceneClick when its normal is
 * not vertical. ClickObjectOrUnselectAll takes such a hit and either selects its object through
 * ClickSelect and SelectOnlyThis or clears the whole selection.
 */
using System;
using System.Collections.Generic;
using aux;
using JetBrains.Annotations;
using static ralveto.Project.Props5;
using UnityEngine;
using UnityEngine.Assertions;

public static class Clicks3DHelperShared
{
    /// <summary>
    /// Zero doubles as the not-yet-looked-up marker, here and in the three layer properties below,
    /// so a name that resolves to index 0 is looked up again on every read, while any other result
    /// is kept for the rest of the run.
    /// </summary>
    public static int layerUIS
    {
        get
        {
            if (_layerUIS == 0)
                _layerUIS =
                    LayerMask.NameToLayer(
                        "UI")
                    ; 
            return _layerUIS;
        }
    }

    public static int layerMarkersS
    {
        get
        {
            if (_layerMarkersS == 0)
                _layerMarkersS = LayerMask.NameToLayer("markers");
            return _layerMarkersS;
        }
    }

    public static int layerSectionS
    {
        get
        {
            if (_layerSectionS == 0)
                _layerSectionS =
                    LayerMask.NameToLayer(
                        "sectionCut");
            return _layerSectionS;
        }
    }

    public static int layerRulerS
    {
        get
        {
            if (_layerRulerS == 0)
                _layerRulerS = LayerMask.NameToLayer("ruler");
            return _layerRulerS;
        }
    }

    /// <summary>
    /// Clears the bit of each of the four layers and keeps every other bit set; if the layers were
    /// 5, 8, 9 and 10, only bits 5, 8, 9 and 10 would be zero.
    /// </summary>
    public static int maskOnlyScene
    {
        get
        {
            return ~((1 << layerMarkersS) | (1 << layerSectionS) | (1 << layerRulerS) | (1 << layerUIS));
        }
    }


    private  static int _layerUIS;
    
    private  static int _layerMarkersS;
    
    private static int _layerSectionS; 
    
    private static int _layerRulerS;

    /// <summary>
    /// Copies point and distance from the scene builder's hit and reverses the normal when the hit
    /// was on a back face.
    /// </summary>
    public static RaycastHit Convert(this SceneBuilder.RaycastHitObj hitObj)
    {
        return new RaycastHit
        {
            point = hitObj.point,
            normal = hitObj.backface ? -hitObj.normal : hitObj.normal,
            distance = hitObj.distance
        };
    }
        
    /// <summary>
    /// Unlike the RaycastPolygon overloads, the caller picks the layer mask; the ray reaches to the
    /// 3D camera's far clip distance and the hit triangle's corners come back in v1, v2 and v3. hit
    /// is filled from hitObject even when hitRes is false, so only the return value tells whether
    /// it is meaningful.
    /// </summary>
    public static bool RaycastOnTriangle(
        Ray ray, int layersMask, bool ignoreTransparency,
        out RaycastHit hit, out Vector3 v1, out Vector3 v2, out Vector3 v3)
    {

        var hitRes = SceneBuilder.Instance.Raycast(ray,  out var hitObject, UnityHelpersShared.Camera3d.farClipPlane,
            layersMask, ignoreTransparency, out v1, out v2, out v3);
        hit = new RaycastHit
        {
            point = hitObject.point,
            normal = hitObject.backface ? -hitObject.normal : hitObject.normal,
            distance = hitObject.distance
        };
        return hitRes;
    }

    /// <summary>
    /// The same scene-builder raycast fixed to maskOnlyScene, returning the raw hit object instead
    /// of a RaycastHit.
    /// </summary>
    public static bool RaycastPolygon(
        Ray ray, bool ignoreTransparent, 
        out SceneBuilder.RaycastHitObj hitObject,  
        out Vector3 v1, out Vector3 v2, out Vector3 v3)
    {
        float cameraFarClipPlane = UnityHelpersShared.Camera3d.farClipPlane;
        return SceneBuilder.Instance.Raycast(ray,  out hitObject, cameraFarClipPlane,
            maskOnlyScene, ignoreTransparent, out v1, out v2, out v3);
    }
    /// <summary>
    /// Goes through UnityHelpersShared.Raycast and derives distance itself as the length from ray
    /// origin to hit point, e.g. origin (0,0,0) and hit (3,4,0) give 5.
    /// </summary>
    public static bool RaycastPolygon( Ray ray, out RaycastHit hit, bool ignoreTransparent)
    {
        float cameraFarClipPlane = UnityHelpersShared.Camera3d.farClipPlane; 
        bool hitRes =
            UnityHelpersShared.Raycast( ray, out var hitPoint, out var normal, out var backface,
                cameraFarClipPlane, maskOnlyScene, ignoreTransparent);
      
      
        hit = new RaycastHit() {
            normal = backface ? -normal : normal,
            point = hitPoint,
            distance = (ray.origin - hitPoint).magnitude
        };
    
        return hitRes;
    }
 

    /// <summary>
    /// Matches the RaycastPolygon overload with the same parameters except that distance is not set
    /// and stays at zero.
    /// </summary>
    public static bool RaycastScene( Ray ray, out RaycastHit hit, bool ignoreTransparent)
    {
        float cameraFarClipPlane = UnityHelpersShared.Camera3d.farClipPlane;
        bool hitRes =
            UnityHelpersShared.Raycast( ray, out var hitPoint, out var normal, out var backface,
                cameraFarClipPlane, maskOnlyScene, ignoreTransparent);
            
            
        hit = new RaycastHit()
        {
            normal = backface ? -normal : normal,
            point = hitPoint
        };
    
        return hitRes;
    }

    
    /// <summary>
    /// Maps the clicked object to a tree entity according to selectionType; an empty entity ends
    /// the call with no change. With isMultiselect the entity's selection is toggled and it becomes
    /// the last interacted entity only when being turned on; otherwise it becomes the sole
    /// selection. Only when the entity ends up selected is its path sent to the platform layer's
    /// objects tree.
    /// </summary>
    public static void ClickSelect(NN<SceneBuilder.Obj> sceneObj, bool isMultiselect, 
        SelectionResolver.SelectionResolutionType selectionType)
    {
        var treeModel = SceneBuilder.Instance?.TreeModel;
        if (treeModel == null) return;
        
        EntityID entityIdToActOn = treeModel.EntityIDbyObj(sceneObj.nn, selectionType);
        if (entityIdToActOn.IsEmpty)
            return;

        bool isSelected = false;
        var currentIsSelected = treeModel.GetIsSelected(entityIdToActOn);


        if (isMultiselect)
        {
            using (new SceneBuilder.CollectChangedVisualState(false))
            {
                if (!currentIsSelected)
                {
                    treeModel.SetLastInteracted(entityIdToActOn);
                }

                treeModel.SetIsSelected(entityIdToActOn, !currentIsSelected);
            }

            isSelected = !currentIsSelected;
        }
        else
        {
            SelectOnlyThis(entityIdToActOn);
            isSelected = true;
        }

        if (isSelected)
        {
            var path = HelperV5.GetPath(entityIdToActOn);
            SingletonShared<IPlatformSpecific>.Instance.ObjectsTree_HandleUserSelectedElementInScene(path);
        }
    }

    /// <summary>
    /// The last interacted entity is updated before the early return, so clicking the entity that
    /// is already the only selection still marks it while skipping the unselect-all and reselect
    /// pair.
    /// </summary>
    public static void SelectOnlyThis(EntityID entityId)
    {
        var treeModel = SceneBuilder.Instance?.TreeModel;
        if (treeModel == null) return;
        
        using (new SceneBuilder.CollectChangedVisualState(false))
        {
            SetLastInteracted(entityId);
            if (treeModel.CountSelected == 1 && treeModel.GetIsSelected(entityId))
                return;

            treeModel.UnSelectedAll();
            treeModel.SetIsSelected(entityId, true);
        }
    }

    /// <summary>
    /// Writes only when LastInteracted is unset or holds a different entity.
    /// </summary>
    private static void SetLastInteracted(EntityID entityId)
    {
        var treeModel = SceneBuilder.Instance?.TreeModel;
        if (treeModel == null) return;

        if (treeModel.LastInteracted == null || !treeModel.LastInteracted.Value.Equals(entityId))
        {
            treeModel.SetLastInteracted(entityId);
        }
    }

    /// <summary>
    /// Returns true when the hit resolves to a scene or clash object, which then becomes the only
    /// selection using the selection resolution from the current settings; any other hit, null
    /// included, clears the selection and returns false.
    /// </summary>
    public static bool ClickObjectOrUnselectAll(Hit3D hitData)
    {
        bool res;
        
        var sceneObj = TryGetClickedObjectOrClash(hitData);
        if (sceneObj != null)
        {
            res = true;
            var selectionType = SettingsServiceBase.Instance.CurrentSettings.SelectionResolution.Value;
            Clicks3DHelperShared.ClickSelect(sceneObj.Value, false, selectionType);
        }
        else
        {
            res = false;
            using (new SceneBuilder.CollectChangedVisualState(false))
                SceneBuilder.Instance?.TreeModel.UnSelectedAll();
        }

        return res;
    }
    
    /// <summary>
    /// A SCENE_OBJ hit gives its sceneObj only when it is a SceneBuilder.Obj, a CLASH_OBJECT hit
    /// gives its clashObj, and any other hit type or a null hitData passes null to TryCreate.
    /// </summary>
    public static NN<SceneBuilder.Obj>? TryGetClickedObjectOrClash([CanBeNull] Hit3D hitData)
    {
        SceneBuilder.Obj sceneObj = null;
        if (hitData != null)
        {
            if (hitData.hitType == Hit3DType.SCENE_OBJ)
            {
                sceneObj = hitData.sceneObj as SceneBuilder.Obj;
            }
            else if (hitData.hitType == Hit3DType.CLASH_OBJECT)
            {
                sceneObj = hitData.clashObj;
            }
        }

        return NN<SceneBuilder.Obj>.TryCreate(sceneObj);
    }

    public static Hit3D GetHitByUIPos(Vector2 positionUI)
    {
        return GetHitByCamPos(UnityHelpersShared.AdoptUIToCamera(positionUI));
    }

    /// <summary>
    /// The hit of the last click on a scene object whose surface normal is not vertical.
    /// </summary>
    public static Hit3D lastSceneClick { get; private set; }
    
    /// <summary>
    /// hit stays null when GetHitByRay finds nothing; that null is still returned and
    /// UpdateLastSceneNotVerticalClick ignores it.
    /// </summary>
    public static Hit3D GetHitByCamPos(Vector3 positionCamera)
    {
        GetHitByRay(UnityHelpersShared.Camera3d.ScreenPointToRay(positionCamera), out var hit);

        UpdateLastSceneNotVerticalClick(hit);
        return hit;
    }

    /// <summary>
    /// Only scene and clash object hits count, and a normal with any nonzero x or z is stored: a
    /// floor hit with normal (0,1,0) leaves lastSceneClick as it was, while a wall with (1,0,0) or
    /// a slope with (0.2,0.98,0) replaces it.
    /// </summary>
    private static void UpdateLastSceneNotVerticalClick([CanBeNull] Hit3D hitData)
    {
        if (hitData != null)
        {
            if (hitData.hitType == Hit3DType.CLASH_OBJECT || hitData.hitType == Hit3DType.SCENE_OBJ)
            {
                if (Mathf.Abs(hitData.normal.x) > 0 || Mathf.Abs(hitData.normal.z) > 0)
                    lastSceneClick = hitData;
            }
        }
    }
    
    /// <summary>
    /// Collects up to two candidates, scene geometry and sheet tiles, sorts them with Hit3D's own
    /// ordering and returns the first. The scene mask leaves out only markers and section cuts, so
    /// unlike maskOnlyScene it accepts ruler and UI layer geometry, and markers themselves are
    /// never tested here.
    /// </summary>
    public static bool GetHitForIssuePosition(Ray ray, out Hit3D hit)
    {
        hit = null;
        var result = new List<Hit3D>();

        float cameraFarClipPlane = UnityHelpersShared.Camera3d.farClipPlane;
        if (!result.Exists(h => h.fallThrough))
        {
            //SCENE_OBJ
            if (SceneBuilder.Instance is { } sceneBuilder)
            {
                var maskExceptMarkersAndSectioncut = ~((1 << layerMarkersS) | (1 << layerSectionS));
              
                bool sceneObjHit = sceneBuilder.Raycast(ray, out var hitObj, cameraFarClipPlane,
                    maskExceptMarkersAndSectioncut
                    , true, SettingsServiceBase.ignoreTransparentOnClick);

                if (sceneObjHit)
                {
                    result.Add(new Hit3D
                    {
                        position = hitObj.point,
                        distance = hitObj.distance,
                        fallThrough = false,
                        normal = hitObj.backface ? -hitObj.normal : hitObj.normal,
                        color = Color.blue,
                        hitType = Hit3DType.SCENE_OBJ,
                        sceneObj = hitObj.obj
                    });
                }
            }

            //SHEET_TILE
            bool sheetTileHit = Physics.Raycast(ray, out RaycastHit hitSheet, cameraFarClipPlane,
                (int)Singleton<SceneSheet>.Instance.layerSheetTiles);

            if (sheetTileHit)
            {
                result.Add(new Hit3D
                {
                    position = hitSheet.point,
                    distance = hitSheet.distance,
                    fallThrough = false,
                    normal = hitSheet.normal,
                    color = Color.blue,
                    hitType = Hit3DType.SHEET_TILE,
                });
            }
        }


        if (result.Count > 0)
        {
            // Which candidate wins depends on the comparison Hit3D defines for sorting.
            result.Sort();
            hit = result[0];
        }

        return hit != null;
    }

    /// <summary>
    /// Issue markers are tested first and their SceneIssueBase is searched on the hit collider,
    /// then on its parents. A marker of a clash is returned at once, so geometry behind it is never
    /// tested; any other marker stays a candidate and is sorted against the scene-object hit found
    /// with maskOnlyScene.
    /// </summary>
    public static bool GetHitByRay(Ray ray, out Hit3D hit)
    {
        hit = null;
        var result = new List<Hit3D>();

        float cameraFarClipPlane = UnityHelpersShared.Camera3d.farClipPlane;
        RaycastHit hitMarker;
        //Markers (aux.Issue)
        bool markerHit = Physics.Raycast(ray, out hitMarker, cameraFarClipPlane, 1 << layerMarkersS);
        if (markerHit)
        {
            var issueObj = hitMarker.collider.GetComponent<SceneIssueBase>();
            if (issueObj == null)
                issueObj = hitMarker.collider.GetComponentInParent<SceneIssueBase>();

            // A marker collider with no SceneIssueBase on it or any parent adds no candidate.
            if (issueObj != null)
            {
                var hitmarker = new Hit3D
                {
                    position = hitMarker.point,
                    distance = hitMarker.distance,
                    fallThrough = issueObj.IsClash(),
                    normal = hitMarker.normal,
                    color = issueObj.GetColor() /*ЭТО ВАЖНО*/,
                    hitType = Hit3DType.ISSUE,
                    issueObj = issueObj
                };

                result.Add(hitmarker);
                //если кликнули по кластеру то дальше не идем
                if (issueObj.IsClash())
                {
                    hit = hitmarker;
                    return true;
                }
            }
        }


        if (!result.Exists(h => h.fallThrough))
        {
            var sceneBuilder = SceneBuilder.Instance;
            if (sceneBuilder != null)
            {
                bool hitsceneObj = sceneBuilder.Raycast(
                    ray, out var hitObj, cameraFarClipPlane,
                    maskOnlyScene, true, SettingsServiceBase.ignoreTransparentOnClick
                );

                if (hitsceneObj)
                {
                    result.Add(new Hit3D
                    {
                        position = hitObj.point,
                        distance = hitObj.distance,
                        fallThrough = false,
                        normal = hitObj.backface ? -hitObj.normal : hitObj.normal,
                        color = Color.blue,
                        hitType = Hit3DType.SCENE_OBJ,
                        sceneObj = hitObj.obj
                    });
                }
            }
        }

        if (result.Count > 0)
        {
            result.Sort();
            hit = result[0];
        }


        return hit != null;
    }

    /// Teleports camera to the position indicated by the ray.
    public static void TeleportByRay(Ray ray)
    {
        // Nothing happens without a scene builder or when the first ray hits nothing.
        var sceneBuilder = SceneBuilder.Instance;
        if (sceneBuilder is null)
            return;
        
        if (sceneBuilder.Raycast(ray, out var hitObj, AdvancedCameraHelper.IgnoreTransparentForNav))
        {
            var normal = hitObj.normal;
            if (hitObj.backface)
                normal = -normal;

            var eyesHeight = SettingsServiceBase.Instance.CurrentSettings.CameraHeight;
            Vector3? destination;
            destination = null;
            // A second ray drops straight down from 0.7 of the eye height off the clicked surface
            // along its normal to look for a floor. With eye height 1.7 the start is 1.19 out;
            // clicking a wall at (0,1,0) with normal (1,0,0) drops from (1.19,1,0) onto a floor at
            // (1.19,0,0), about 1.55 from the click and so within eye height.
            var ray2 = new Ray(
                hitObj.point + 0.7f * eyesHeight * normal, 
                Vector3.down
            );
            if (sceneBuilder.Raycast(ray2, out var hitObj2, AdvancedCameraHelper.IgnoreTransparentForNav))
            {
                if ((hitObj2.point - hitObj.point).magnitude < eyesHeight)
                {
                    //раз все таки мы касались поверхности стены
                    var ray3 = new Ray(hitObj2.point + Vector3.up * 0.1f, Vector3.up);

                    // A third ray goes up from 0.1 above that floor; the space counts as big when
                    // nothing is above or the ceiling is more than eye height away, e.g. a ceiling
                    // at y 3 over the floor at y 0 passes with eye height 1.7 and the destination
                    // becomes (1.19,1.7,0).
                    bool plckedSpaceBetweenFloorAndCeiling = 
                        sceneBuilder.Raycast(ray3, out var hitObj3, AdvancedCameraHelper.IgnoreTransparentForNav);
                    bool isBigSpace = !plckedSpaceBetweenFloorAndCeiling 
                                      || plckedSpaceBetweenFloorAndCeiling && (hitObj3.point - hitObj2.point).magnitude > eyesHeight;
                    
                    if (isBigSpace)
                    {
                        //устанавливаем камеру в плоскости найденного предыдущим рейкастом
                        destination = hitObj2.point + Vector3.up * eyesHeight;
                    }
                }
            }

            // With no floor found, a floor too far from the click or too little headroom, the
            // camera goes 0.7 of the eye height out from the clicked point along the oriented
            // normal.
            if (destination is null)
            {
                destination = hitObj.point + normal * 0.7f * eyesHeight;
            }

            // The camera's current forward vector is passed on as the view direction, with world
            // up as up.
            var position3D = UnityHelpersShared.Camera3d.transform.forward;
           
            var viewDirection = new Vector3(position3D.x, position3D.y, position3D.z);

            SingletonShared<IPlatformSpecific>.Instance.SetCameraTransformation(
                destination.Value,
                viewDirection,
                Vector3.up
            );
        }
    }
}
