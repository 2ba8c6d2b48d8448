/*
 * Places an avatar on the current sheet at the spot that matches the scene camera, and points it
 * along the camera's view direction. The sheet, fixed viewport and visibility setters each force a
 * refresh, but only when their value actually changes. ManualUpdate refreshes only after the
 * camera has moved. Refresh hides the avatar when visibility is off, when there is no sheet, or
 * when the sheet has no overlay viewports. Otherwise it asks TryFindSheetPositionFor for a
 * position and viewport. That viewport is then used for the direction and kept as the current
 * unfixed viewport.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;
using aux;
using static aux.MarkupHelper;
using vim;
using static ralveto.Project;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using ralveto;


public sealed class SheetUserPosition2D: MonoBehaviour
{
    [SerializeField] private SheetUserAvatar2D avatar = default;

    public Vector2 SheetUvPos{ get{ return avatar.SheetPos; } }
    public SViewPort CurrentFixedViewport{ get{ return fixedViewport; } }
    /// <summary>
    /// Returns the fixed viewport when one is set. Otherwise it returns the viewport that Refresh
    /// last used to place the avatar, which is null after a failed placement.
    /// </summary>
    public SViewPort CurrentUnfixedViewport{ get{ return CurrentFixedViewport ?? currentUnfixedViewport; } }
    public Transform UserAvatarRt{ get{ return avatar.transform; } }
    public void SetSheet(Sheet sheet)
    {
        if(currentSheet != sheet)
        {
            currentSheet = sheet;
            Refresh(true);
        }
    }
    public void FixViewport(SViewPort fixViewport)
    {
        if(fixedViewport != fixViewport)
        {
            fixedViewport = fixViewport;
            Refresh(true);
        }
    }
    /// <summary>
    /// Clears the fixed viewport only when it no longer belongs to the current sheet's data. When
    /// there is no sheet, null is passed to the check.
    /// </summary>
    public void ClearFixedViewportIfItDoesntBelongToSheet()
    {
        if(fixedViewport != null)
        {
            if(!SheetsHelper.CheckViewportBelongsToSheet(currentSheet?.sheet, fixedViewport))
            {
                fixedViewport = null;
                Refresh(true);
            }
        }
    }
    public void ToggleVisible(bool value)
    {
        if(this.visible != value)
        {
            this.visible = value;
            Refresh(true);
        }
    }
    /// <summary>
    /// Passes force false, so the avatar's position and direction are recomputed only when the
    /// camera pose has changed.
    /// </summary>
    public void ManualUpdate()
    {
        Refresh(false);
    }

    private Sheet currentSheet;
    /// <summary>
    /// Camera pose from the last refresh that got past the early checks. ManualUpdate compares
    /// against it to skip unchanged frames.
    /// </summary>
    private Vector3 savedCameraPosition;
    private Vector3 savedCameraForward;
    private SViewPort fixedViewport, currentUnfixedViewport;
    private bool visible;

    private void Refresh(bool force)
    {
        if(!visible)
        {
            avatar.IsVisible = false;
            return;
        }

        // Turned into an array once, so it can be checked for length here and then indexed or
        // counted inside TryFindSheetPositionFor.
        var overlayViewports = currentSheet?.GetOverlayViewports().ToArray();
        if(overlayViewports == null || overlayViewports.Length == 0)
        {
            avatar.IsVisible = false;
            return;
        }

        var cameraTransform = UnityHelpersShared.CameraTransform;
        var cameraPosition = cameraTransform.position;
        var cameraForward = cameraTransform.forward;
        if(!force)
        {
            // Both position and forward must approximately match. Moving or turning the camera
            // alone is enough to recompute.
            var isSameCamera = savedCameraPosition.ApproximatelySame(cameraPosition) && savedCameraForward.ApproximatelySame(cameraForward);
            if(isSameCamera)
            {
                return; // nothing should be changed
            }
        }
        // The pose is saved before the lookup. A failed placement is therefore not retried on
        // non-forced refreshes until the camera moves again.
        savedCameraPosition = cameraPosition;
        savedCameraForward = cameraForward;

        if(TryFindSheetPositionFor(this.currentSheet, this.fixedViewport, in savedCameraPosition, overlayViewports, out var sheetPos, out var portSort))
        {
            // The direction is transformed through the same viewport that produced the position,
            // so the sector and the marker agree.
            var sheetDirection = SheetsHelper.TransformSceneDirectionToSheet(this.currentSheet, portSort.viewport, in savedCameraForward);
            avatar.SetPosition(in sheetPos);
            avatar.SetDirection(ref sheetDirection);
            avatar.IsVisible = true;
            currentUnfixedViewport = portSort.viewport;
            return;
        }
        // No viewport could place the camera, so the avatar is hidden and CurrentUnfixedViewport
        // falls back to null.
        avatar.IsVisible = false;
        currentUnfixedViewport = null;
    }

    /// <summary>
    /// A null list gives false with a zero position. The fixed viewport is used only when its Id
    /// matches an entry in the list. A list with exactly one viewport uses that one directly. Both
    /// of these direct calls pass true for the last two flags, while the grouped calls below pass
    /// false.
    /// </summary>
    public static bool TryFindSheetPositionFor(Sheet sheet, SViewPort fixedViewport, in Vector3 scenePosition, IReadOnlyList<SViewPort> allViewPorts, out Vector2 sheetPos, out SheetsHelper.PortSort portSort)
    {
        if(allViewPorts == null)
        {
            sheetPos = Vector2.zero;
            portSort = default;
            return false;
        }

        // if fixed viewport is used
        if((fixedViewport != null) && allViewPorts.Any(vp => vp.Id == fixedViewport.Id))
            return SheetsHelper.TransformScenePosition2Sheet(sheet, in scenePosition, fixedViewport, out sheetPos, out portSort, true, true);
        else if(allViewPorts.Count == 1)
            return SheetsHelper.TransformScenePosition2Sheet(sheet, in scenePosition, allViewPorts[0], out sheetPos, out portSort, true, true);
        
        // ListPool hands out reusable lists; disposing the returned handle at the end of the scope
        // gives them back to the pool.
        using var horizontalPorts = ListPool<SViewPort>.Get(out var horizontalViewports);
        using var verticalPorts = ListPool<SViewPort>.Get(out var verticalViewports);
        foreach(var viewPort in allViewPorts)
        {
            // Each viewport goes into one of two groups, using IsHorizontalViewport with a
            // tolerance of 0.01.
            if(SheetsHelper.IsHorizontalViewport(sheet, viewPort, 0.01f))
            {
                horizontalViewports.Add(viewPort);
            }
            else
            {
                verticalViewports.Add(viewPort);
            }
        }

        // Horizontal viewports are tried first. Vertical ones are tried only if that call returns
        // false, and the second call then overwrites both out values.
        return SheetsHelper.TransformScenePosition2Sheet(sheet, in scenePosition, horizontalViewports, out sheetPos, out portSort, false, false)
            || SheetsHelper.TransformScenePosition2Sheet(sheet, in scenePosition, verticalViewports, out sheetPos, out portSort, false, false);
    }
}
