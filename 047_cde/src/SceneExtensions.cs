/*
 * Yields every transform in a scene: each root object's transform, then all of its descendants in
 * the order GetChildren's deep search gives them, one root at a time in root order.
 */
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine;

public static class SceneExtensions
{
    public static IEnumerable<Transform> GetAllObjectsTransforms(this UnityEngine.SceneManagement.Scene scene)
    {
        var rootObjects = scene.GetRootGameObjects();
        for (var index = 0; index < rootObjects.Length; index++)
        {
            var rootObject = rootObjects[index];
            var root = rootObject.transform;
            yield return root;
            foreach (var child in root.GetChildren(true))
                yield return child;
        }
    }
}
