/*
 * Draws a filled arc that shows an angle, with a label next to it. Awake builds a fan mesh of
 * steps + 2 vertices whose vertex 0 sits at the center. ShowAngle spreads the other vertices over
 * the angle, sets the label text and places the label on the arc's bisector. Colors are vertex
 * colors with a fixed serialized alpha.
 */
using UnityEngine;

namespace TestFit
{
    public sealed class TestFitSector : MonoBehaviour
    {
        [Min(0.01f)] [SerializeField] private float radius = 1f;
        [Min(0f)] [SerializeField] private float labelOffset = .5f;
        [Min(1f)] [SerializeField] private int steps = 16;
        [SerializeField] private Transform root;
        [SerializeField] private Renderer sectorRenderer;
        [SerializeField] private TestFitLabel label;
        [SerializeField, Range(0, 255)] private byte alpha;

        public Vector3 Position
        {
            set => root.position = value;
        }

        public bool IsVisible
        {
            set
            {
                sectorRenderer.forceRenderingOff = !value;
                label.SetVisible(value);
            }
        }

        private Vector3[] vertices;
        private Color32[] colors;
        private Mesh mesh;

        private void Awake()
        {
            CreateMesh();

            var meshFilter = sectorRenderer.GetComponent<MeshFilter>();
            meshFilter.mesh = mesh;

            sectorRenderer.sortingLayerID = (int)aux.SortingLayersHelper.ToolsLayer;
            sectorRenderer.sortingOrder = -7;
        }

        public void SetSectorColor(Color32 color)
        {
            color.a = alpha;
            // Every vertex gets the same color; the alpha is replaced by the serialized value.
            for (var i = 0; i < colors.Length; i++) colors[i] = color;
            mesh.SetColors(colors);
        }

        public void SetTextColor(Color32 color)
        {
            label.SetColor(color);
        }

        public void ShowAngle(in Vector3 axis, float angle, in Vector3 startDirection)
        {
            //update vertices
            {
                var direction = radius * startDirection.normalized;
                var rotation = Quaternion.AngleAxis(angle / steps, axis);

                // Vertex 0 stays at the center. Vertices 1 to steps + 1 sit on the rim, angle /
                // steps apart. Example: angle 90 with 16 steps gives 5.625-degree steps, with
                // vertex 17 at 90 degrees.
                for (int i = 1; i < vertices.Length; i++)
                {
                    vertices[i] = direction;
                    direction = rotation * direction;
                }

                mesh.SetVertices(vertices);
            }
            // The absolute value is shown, so negative sweeps display as positive angles.
            label.SetText(UnitsConverter.FormatAngleToString(Mathf.Abs(angle), true));

            //update label
            var offsetDirection = Quaternion.AngleAxis(angle / 2f, axis) * startDirection.normalized;
            var extentProjection = Vector3.Dot(label.LocalLabelExtents, offsetDirection);
            // Example: radius 1, labelOffset 0.5 and an extent projection of 0.3 give a distance
            // of 0.8 along the bisector.
            float offset = labelOffset * radius + Mathf.Abs(extentProjection);
            label.transform.localPosition = offset * offsetDirection;

            // Showing an angle always makes the sector and label visible.
            IsVisible = true;
        }

        public void Hide()
        {
            IsVisible = false;
        }

        private void OnDestroy()
        {
            // The mesh is created in code, so it is destroyed along with this component.
            Destroy(mesh);
        }

        private void CreateMesh()
        {
            mesh = new Mesh { name = "Sector" };
            // Example: 16 steps give 18 vertices and 16 triangles, each added with both windings
            // so the fan is visible from either side, for 96 indices.
            int vertexCount = steps + 2;
            vertices = new Vector3[vertexCount];
            mesh.SetVertices(vertices);
            var indices = new System.Collections.Generic.List<int>(vertexCount * 3 * 2);
            for (int i = 0; i < vertexCount - 2; i++)
            {
                indices.Add(0);
                indices.Add(i + 2);
                indices.Add(i + 1);

                indices.Add(0);
                indices.Add(i + 1);
                indices.Add(i + 2);

            }
            mesh.SetIndices(indices, MeshTopology.Triangles, 0);

            colors = new Color32[vertexCount];
        }

        public void RefreshRender(Camera cam)
        {
            label.RotateToCamera(cam);    
        }
    }
}
