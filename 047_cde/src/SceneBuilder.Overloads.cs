// Written from their callers: the activity log's camera hook, the distance-only raycasts of the camera
// focus and the issue binding, and the frustum plane comparison of the scene update.
using System.Threading.Tasks;
using UnityEngine;

public sealed partial class SceneBuilder
{
    // Written from setMatrices_d: off, the scene-center translation goes before the node transform.
    const bool cad_3d_optimize = false;

    internal void ResetZonesError() => zonesSearchSetRefEror = null;

    // The activity log puts the camera where the survey screenshot was taken.
    public void SetCamera(Survey.Screenshot screenshot) => aux.UnityHelpersShared.SetCameraTransformation(screenshot?.Camera);

    partial class TreeModelScene
    {
        // The tree model's box selection runs setSelectionAsyncInternal (SceneBuilder.TreeModelSetSelection.cs).
        public Task<TreeModelResult> SetSelectionAsync(SelectBox.SelectBoxContours selectBox, SelectionTypeEnum selectionType, bool includeTransparent = true, bool partialSelection = false, SelectionResolver.SelectionResolutionType selectionResolutionType = SelectionResolver.SelectionResolutionType.FirstObject, TreeModelCancelToken token = null, double timeoutInSec = 0)
            => setSelectionAsyncInternal(selectionType, selectionResolutionType, includeTransparent, partialSelection, selectBox, token, timeoutInSec);
    }

    public bool Raycast(Ray ray, out RaycastHitObj hit, float distance) { var args = RaycastDefaultArgs; args.Distance = distance; return Raycast(ray, args, out hit); }
    // ignoreFire as SceneBinding passes it: the raycast has nothing fired to skip, so it only keeps the call's form.
    public bool Raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask, bool ignoreFire) { var args = RaycastDefaultArgs; args.Distance = distance; args.LayerMask = layerMask; return Raycast(ray, args, out hit); }
}

namespace aux
{
    public static partial class TypeHelperShared
    {
        public static bool Equals(ref Plane a, ref Plane b) => a.normal == b.normal && a.distance == b.distance;
    }
}
