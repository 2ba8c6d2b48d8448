using BribeRo;
using vim;
using Xunit;

namespace Program.Tests.Share
{
    // Issues: the kind column the issue workbook gets for each marker — clash
    // first, then BCF, a 2D sheet (Plan), a camera, else Issue.
    public class IssueKindTests
    {
        [Fact]
        public void MarkerKindsAsTheIssueWorkbookNamesThem()
        {
            Assert.Equal("Issue", SMarkersHelper.GetIdentificationType(new SMarker()));
            Assert.Equal("Camera", SMarkersHelper.GetIdentificationType(new SMarker { camera = new SMarker.CameraTransform() }));
            Assert.Equal("Plan", SMarkersHelper.GetIdentificationType(new SMarker { sheet = new SMarker.Sheet { is3d = false }, camera = new SMarker.CameraTransform() }));
            Assert.Equal("Camera", SMarkersHelper.GetIdentificationType(new SMarker { sheet = new SMarker.Sheet { is3d = true }, camera = new SMarker.CameraTransform() }));
            Assert.Equal("ClashTest", SMarkersHelper.GetIdentificationType(new SMarker { clash = new SMarker.Clash(), sheet = new SMarker.Sheet() }));
        }
    }
}
