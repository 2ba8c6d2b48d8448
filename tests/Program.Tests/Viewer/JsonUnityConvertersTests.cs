// The viewer's JSON helper (047 json.cs): a read builds Unity vectors and rotations through the helper's
// own converters (named components, rotations as x, y, z, w rather than Euler angles).
extern alias viewer;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Json = viewer::Json;

namespace Program.Tests.Viewer
{
    public class JsonUnityConvertersTests
    {
        [Fact]
        public void A_read_builds_vectors_and_rotations_from_their_named_components()
        {
            var v = Json.Deserialize<Vector3>("{\"z\": 3, \"x\": 1.5, \"y\": -2}");
            var q = Json.Deserialize<Quaternion>("{\"x\": 0, \"y\": 0.7071, \"z\": 0, \"w\": 0.7071}");
            var list = Json.Deserialize<List<Vector2>>("[{\"x\": 1, \"y\": 2}, {\"x\": 3, \"y\": 4}]");

            Assert.Equal(new Vector3(1.5f, -2f, 3f), v);
            Assert.Equal(0.7071f, q.y, 4);
            Assert.Equal(0.7071f, q.w, 4);
            Assert.Equal(new[] { new Vector2(1, 2), new Vector2(3, 4) }, list);
        }

        [Fact]
        public void A_vector_missing_a_component_is_not_read()
        {
            Assert.ThrowsAny<KeyNotFoundException>(() => Json.Deserialize<Vector3>("{\"x\": 1, \"y\": 2}"));
        }
    }
}
