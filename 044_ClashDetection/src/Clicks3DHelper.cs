/*
 * Static selection logic behind 3D clicks. A UI position or ray is turned into a Hit3D by
 * Clicks3DHelperShared, then Click(Hit3D) chooses multiselect while Ctrl is held, or otherwise an
 * issue click or an object click that may clear the selection. HoverVR shows tooltips anchored at
 * the screen centre. The second-click and right-click helpers act on the tree model's selection
 * and do nothing when no model is loaded.
 */
using iGUI;
using ui7;
using UnityEngine;
using System;
using System.Collections.Generic;
using aux;
using V50;
using static ralveto.Project.Props5;

public static class Clicks3DHelper
{
    /// <summary>
    /// Returns the hit so the caller can see what was under the position.
    /// </summary>
    public static Hit3D Click(in Vector2 positionUI)
    {
        var hit = Clicks3DHelperShared.GetHitByUIPos(positionUI);
        Click(hit);
        return hit;
    }

    public static void ClickVR(Ray ray)
    {
        Hit3D hit;
        Clicks3DHelperShared.GetHitByRay(ray, out hit);
        Click(hit);
    }

    public static void HoverVR(Ray ray)
    {
        Hit3D hit;
        Clicks3DHelperShared.GetHitByRay(ray, out hit);
        // A VR ray has no pointer position, so the tooltip is anchored at the screen centre
        // converted to UI coordinates.
        Vector2 positionUI = UnityHelpersShared.AdoptScreenToUI(new Vector2(Screen.width / 2f, Screen.height / 2f));
        var sceneObj = Clicks3DHelperShared.TryGetClickedObjectOrClash(hit);
        if (sceneObj != null)
        {
            SelectionResolver.SelectionResolutionType resolutionType = SettingsService.Instance.CurrentSettings.SelectionResolution.Value;
            EntityID entityID = SceneBuilder.Instance.TreeModel.EntityIDbyObj(sceneObj.Value.nn, resolutionType);
            if (!entityID.IsEmpty)
            {
                LSingleton<Tooltip3D>.Instance.LoadAndShowObjectProps(positionUI, entityID);
            }
        }
        else if (hit?.hitType == Hit3DType.ISSUE)
        {
            if (hit.issueObj?.issue != null)
            {
                LSingleton<Tooltip3D>.Instance.ShowIssueProps(positionUI, hit.issueObj.issue);
            }
        }
    }
    
    public static void Click(Hit3D hitData)
    {
        if (IsMultiselectClick)
        {
            MultiselectClick(hitData);
        }
        else
        {
            NotMultiselectClick(hitData);
        }
    }
            
    /// <summary>
    /// Either Ctrl key turns a click into a multiselect click.
    /// </summary>
    public static bool IsMultiselectClick => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    public static bool IsSingleSelectClick => !IsMultiselectClick;

    public static bool SecondClickCanOpenProperties()
    {
        SceneBuilder.ITreeModel treeModel = SceneBuilder.Instance?.TreeModel;
        if (treeModel == null)
        {
            return false;
        }

        return treeModel.CountSelected > 0;
    }

    /// <summary>
    /// Focus runs first, then the custom action only if something is selected; in VR the GUI is
    /// also revealed so its result can be seen.
    /// </summary>
    public static void SecondClickStrategy(Action custom)
    {
        FocusOnSingleObjectIfTabletAndDistanceIsFar();
        if (SecondClickCanOpenProperties())
        {
            custom?.Invoke();
            if (VRManagerShared.Active)
            {
                Singleton<VRGUI>.Instance.ShowGuiIfItsHidden(false);
            }
        }
    }
    /// <summary>
    /// Only on tablets with exactly one object selected. Example: AABB from (0,0,0) to (2,0,0)
    /// gives centre (1,0,0) and radius 1; a camera at (10,0,0) is 9-1=8 beyond the surface, more
    /// than 3, so the camera is refit; from (4,0,0) it is 2, so nothing happens.
    /// </summary>
    public static void FocusOnSingleObjectIfTabletAndDistanceIsFar()
    {
        if(!RuntimePropertiesShared.IsTablet.Value)
        {
            return;
        }
        SceneBuilder.ITreeModel treeModel =  SceneBuilder.Instance?.TreeModel;
        if (treeModel != null && treeModel.CountSelected == 1)
        {  
            treeModel.GetIsSelectedAABB(out Vector3 min, out Vector3 max);
            Vector3 center = (min + max) / 2f;
            float radius = Vector3.Distance(min, max) / 2;
            float distance = (center - UnityHelpersShared.CameraTransform.position).magnitude - radius;
            if (distance >  3 * radius)
            {
                AdvancedCameraHelper.FitCameraByAABB( UnityHelpersShared.CameraTransform.forward,min, max, false);
            }
        }
    }
    
    /// <summary>
    /// Issues are ignored here; only an object or clash under the hit is passed to ClickSelect with
    /// true as the second argument. Returns whether such an object was found.
    /// </summary>
    public static bool MultiselectClick(Hit3D hitData)
    {
        bool somethingClicked = false;
        NN<SceneBuilder.Obj>? clickedObject = Clicks3DHelperShared.TryGetClickedObjectOrClash(hitData);
        if (clickedObject != null)
        {
            somethingClicked = true;
            SelectionResolver.SelectionResolutionType selectionResolution = SettingsService.Instance.CurrentSettings.SelectionResolution.Value;
            Clicks3DHelperShared.ClickSelect(clickedObject.Value, true, selectionResolution);
        }
        return somethingClicked;
    }

    /// <summary>
    /// An issue hit counts as clicked whenever its type is ISSUE; other hits either select an
    /// object or clear the selection.
    /// </summary>
    static bool NotMultiselectClick(Hit3D hitData)
    {
        bool somethingClicked;
        
        if (hitData?.hitType == Hit3DType.ISSUE)
        {
            IssueClick(hitData);
            somethingClicked = true;
        }
        else 
        {
            somethingClicked = Clicks3DHelperShared.ClickObjectOrUnselectAll(hitData);
        }

        return somethingClicked;
    }

    /// <summary>
    /// In VR the GUI is brought back for issues but not for clashes.
    /// </summary>
    public static void IssueClick(Hit3D hitData)
    {
        SceneIssueBase issueObj = hitData?.issueObj;
        if(issueObj != null)
        {
            MarkersHelper.HandleMarkerMouseDown(issueObj);
            if (VRManagerShared.Active && !issueObj.IsClash())
            {
                Singleton<VRGUI>.Instance.ShowGuiIfItsHidden(false);
            }
        }
    }
    
    /// <summary>
    /// An already selected entity leaves the selection untouched, so a multi-selection survives the
    /// right-click; otherwise only this entity is selected and the object tree is sent its path.
    /// </summary>
    public static void RightClickSelect(NN<SceneBuilder.Obj> sceneObj, SelectionResolver.SelectionResolutionType selectionType)
    {
        SceneBuilder.ITreeModel treeModel = SceneBuilder.Instance?.TreeModel;
        if (treeModel != null)
        {
            EntityID entityID = treeModel.EntityIDbyObj(sceneObj.nn, selectionType);
            if (!entityID.IsEmpty)
            {
                bool selectionChanged = false;
                if (!treeModel.GetIsSelected(entityID))
                {
                    // Select id with use single click strategy
                    Clicks3DHelperShared.SelectOnlyThis(entityID);
                    selectionChanged = true;
                }

                if (selectionChanged)
                {
                    List<EntityID> path = HelperV5.GetPath(entityID);
                    LSingleton<ObjectsTree>.Instance.HandleUserSelectedElementInScene(path);
                }
            }
        }
    }
}
