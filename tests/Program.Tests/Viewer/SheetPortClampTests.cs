// Sheet ports and image crop (047 markup/create): a port or crop area is measured against the
// sheet by CreateSheetPortHelper.ClampRect_A_by_B; the callers snap, clip or reset it by the result.
extern alias viewer;
using UnityEngine;
using Xunit;
using CreateSheetPortHelper = viewer::markup.create.CreateSheetPortHelper;
using Intersection = viewer::markup.create.CreateSheetPortHelper.eRectIntersection;

namespace Program.Tests.Viewer
{
    public class SheetPortClampTests
    {
        static readonly Rect Sheet = new Rect(0, 0, 1, 0.5f);

        [Fact]
        public void An_area_over_the_sheet_edge_is_clipped_to_the_overlap()
        {
            Assert.Equal(Intersection.PARTIAL, CreateSheetPortHelper.ClampRect_A_by_B(new Rect(0.5f, 0.25f, 1, 1), Sheet, out Rect clipped));
            Assert.Equal(new Rect(0.5f, 0.25f, 0.5f, 0.25f), clipped);
        }

        [Fact]
        public void Areas_inside_around_and_outside_the_sheet_are_told_apart()
        {
            Assert.Equal(Intersection.FULL_OVERLAY, CreateSheetPortHelper.ClampRect_A_by_B(new Rect(0.1f, 0.1f, 0.2f, 0.2f), Sheet, out _));
            Assert.Equal(Intersection.CONTAINS_B, CreateSheetPortHelper.ClampRect_A_by_B(new Rect(-1, -1, 3, 3), Sheet, out _));
            Assert.Equal(Intersection.EMPTY, CreateSheetPortHelper.ClampRect_A_by_B(new Rect(2, 2, 1, 1), Sheet, out _));
        }
    }
}
