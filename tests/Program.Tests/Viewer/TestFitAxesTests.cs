// The viewer's test fit (044 TestFit): clicking a model surface gives the gizmo custom axes,
// the axis closest to the surface normal turned onto it with the others turned alike; resetting
// brings back the default frame (up, and minus forward).
// Its annotations built from their prefabs (TestFitAnnotations' constructor) hand out an annotation.
extern alias viewer;
using System.Reflection;
using UnityEngine;
using Xunit;
using TestFitAxes = viewer::TestFit.TestFitAxes;
using V = viewer::TestFit;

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

        [Fact]
        public void Annotations_built_from_their_prefabs_hand_out_an_annotation()
        {
            var ruler = new GameObject("ruler").AddComponent<viewer::RulerSystem.RulerView>();
            // the handles' mesh, on their prefab and their strategy
            var strategy = new viewer::RulerSystem.RulerView.Handle.Strategy { mesh = new Mesh() };
            var handlePrefab = (Component)typeof(viewer::RulerSystem.RulerView).GetField("handleViewPrefab", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ruler);
            foreach (var filter in handlePrefab.GetComponentsInChildren<MeshFilter>(true))
                filter.sharedMesh = strategy.mesh;
            var annotations = new V.TestFitAnnotations(ruler, strategy,
                new GameObject("label").AddComponent<V.TestFitLabel>(), new GameObject("axes").AddComponent<TestFitAxes>(),
                new GameObject("sector").AddComponent<V.TestFitSector>());

            var annotation = annotations.GetAnnotation();

            Assert.NotNull(annotation);
            annotation.ReturnToParent();
        }
    }
}
