using UnityEngine;

namespace aux
{
    public static class SceneHelper
    {
        public static bool IsObjectMatchHeight(float objY, float height)
        {
            float deltaY = objY - height;
            return deltaY > -9.84252f && deltaY < 3.28084f;
        }

        public static void DrawCube(Vector3 pos, Color color, float scale = 0.3f, float time = 0.0f)
        {
        }

        public static void DrawPlane(Vector3[] vertices, Color color, float time = 0.0f)
        {
#if RZ_EDITOR
            GameObject go = DrawTriangle(vertices, color, time);
            go.name = "CloseMeshPlanesVisualisationPlane";
#endif
        }

        public static GameObject DrawTriangle(Vector3[] vertices, Color color, float time = 0.0f, bool destroy = true)
        {
            var plane = SectionPlaneModel.CreatePlane();
            plane.triangles = new int[] { 0, 1, 2, 2, 1, 0 };
            plane.SetIndices(new int[] { 0, 1, 2, 0 }, MeshTopology.LineStrip, 0);
            plane.vertices = vertices;
            GameObject go = new GameObject("plane");
            var meshFilter = go.AddComponent<MeshFilter>();
            meshFilter.mesh = plane;
            var meshRenderer = go.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            meshRenderer.material.shader = Shader.Find("Custom/SolidColorZTest");
            meshRenderer.material.color = color;
            if (destroy)
                Object.Destroy(go, time);
            return go;
        }
    }
}
