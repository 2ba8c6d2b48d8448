/*
 * Builds a vim.SViewPort from a Revit view and the viewport that places it on a sheet. It fills in
 * the phase, id and detail number, the viewport box, and data specific to sections or plans. For
 * any view other than a drafting view it also sets a crop box and sheet links from the transforms
 * made by CreateBoundingBoxTransform. That helper returns the viewer transform, the inverse of the
 * crop-box transform, and the outline extents, recentring all of them when the outline lies far
 * from the origin. Any exception is logged with the view name and makes Create return null.
 */
#region

using System;
using amazon.lib;
using Autodesk.Revit.DB;
using vim;
using vimexp;

#endregion

namespace GarveNia;

public static class SViewPortFactory
{
    public static vim.SViewPort? Create(View view, Viewport viewport)
    {
        try
        {
            var svp = new vim.SViewPort();
            // Starts as the level's project elevation, or null when the view has no level; the
            // plan branch below may replace it by ref before it reaches the viewer transform.
            double? elevationOffset = view.GenLevel?.ProjectElevation;
            svp.ActivePhaseName = Phases.GetCurrentPhaseName(view);
            svp.ActivePhaseFilter = (int)Phases.GetPhaseFilterView(view);
            svp.Id = viewport.UniqueId;
            svp.detailNumber = viewport.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString();
            svp.SetViewportBox(view, viewport);
            svp.links = new();
            if (view is ViewSection vs)
            {
                svp.SetViewSectionSpecificData(vs);
            }
            else if (view is ViewPlan vp)
            {
                svp.SetViewPlanSpecificData(vp, ref elevationOffset);
            }

            // Drafting views get no crop box or sheet links, so their SViewPort keeps only the
            // fields set above.
            if (view.ViewType != ViewType.DraftingView)
            {
                var transform = CreateBoundingBoxTransform(view, viewport, elevationOffset);
                var m_ToViewer = transform.Item1;
                var m_ToRevit = transform.Item2;
                var minOut = transform.Item3;
                var maxOut = transform.Item4;
                svp.SetCropBox(minOut, maxOut, m_ToViewer);
                var rotTran = CommonUtils.GetViewportRotationTransform(viewport.Rotation, view);
                svp.SetSheetLinks(view, m_ToRevit, rotTran.Inverse);
            }

            return svp;
        }
        catch (Exception ex)
        {
            Log.Write("Error on View {0} at fillViewport : '{1}'", view.Name, ex.ToString());
            return null;
        }
    }

    private static (Transform_d, Transform, Vector3d, Vector3d) CreateBoundingBoxTransform(
        View view,
        Viewport viewport,
        double? elevationOffset
    )
    {
        var boundCs = CommonUtils.GetRotatedCropBoxTransform(viewport.Rotation, view);

        var m_ToViewer = CommonUtils.ToViewerCs(boundCs);
        // A non-null offset overrides only the y of the viewer origin; x and z stay as the crop
        // box gave them.
        if (elevationOffset != null)
            m_ToViewer.Orig.y = (double)elevationOffset;

        var min = view.Outline.Min.ToVector3d();
        var max = view.Outline.Max.ToVector3d();
        var center = (min + max) / 2;
        // LenghtSq above 1000 means the centre is more than about 31.6 units from the origin
        // (31.6² ≈ 1000). The extents are then moved so they centre on zero, and the same shift,
        // scaled by view.Scale, is taken out of both transforms so points still map to the same
        // places.
        if (center.LenghtSq() > 1000)
        {
            min -= center;
            max -= center;
            center *= view.Scale;
            m_ToViewer.Orig -= m_ToViewer.TransformVector(center);

            center = Vector3d.ConvertToNavis(center);
            boundCs.Origin -= view.CropBox.Transform.OfVector(new XYZ(center.x, center.y, center.z));
        }

        // Taken after the origin shift so the Revit-side transform includes the recentring.
        var m_ToRevit = boundCs.Inverse;
        return (m_ToViewer, m_ToRevit, min, max);
    }
}
