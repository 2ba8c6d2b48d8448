// The viewer's test fit (044 TestFit): clicking a model surface gives the gizmo custom axes,
// the axis closest to the surface normal turned onto it with the others turned alike; resetting
// brings back the default frame (up, and minus forward).
extern alias viewer;
using UnityEngine;
using Xunit;
using TestFitAxes = viewer::TestFit.TestFitAxes;

namespace Program.Tests.Viewer
{
    public class TestFitAxesTests
    {
        [Fact]
        public void A_surface_normal_turns_the_closest_axis_onto_it_and_reset_restores_the_default_frame()
        {
            var axes = new GameObject("test fit axes").AddComponent<TestFitAxes>();
            var changes = 0;
            axes.OnAxesChanged += () => changes++;
            // 30 degrees off up, towards x: up is the closest axis
            var normal = new Vector3(0.5f, 0.8660254f, 0f);

            axes.SetCustomAxesFromNormal(normal);

            Assert.True(axes.IsUsingCustomAxis);
            Assert.Equal(1, changes);
            Assert.Equal(0f, Vector3.Angle(axes.Up.Direction, normal), 1);
            Assert.Equal(90f, Vector3.Angle(axes.Up.Direction, axes.Forward.Direction), 1);
            Assert.Equal(90f, Vector3.Angle(axes.Right.Direction, axes.Forward.Direction), 1);
            Assert.Equal(90f, Vector3.Angle(axes.Right.Direction, axes.Up.Direction), 1);

            axes.ResetAxes();

            Assert.False(axes.IsUsingCustomAxis);
            Assert.Equal(0f, Vector3.Angle(axes.Up.Direction, Vector3.up), 1);
            Assert.Equal(0f, Vector3.Angle(axes.Forward.Direction, -Vector3.forward), 1);
        }
    }
}
