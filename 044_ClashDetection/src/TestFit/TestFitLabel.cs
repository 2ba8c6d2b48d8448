/*
 * Billboard distance label for a measured segment. Show stores the text, color, line center and
 * direction, and RefreshRender moves, scales and turns the label for a camera so it sits beside
 * the line and faces the viewer. Several TextMesh children carry the same text, but only the main
 * one is recolored and drawn above the rest. Visibility is switched through renderer flags, not by
 * deactivating objects.
 */
using System;
using System.Linq;
using aux;
using RulerSystem;
using UnityEngine;

namespace TestFit
{

    public sealed class TestFitLabel : MonoBehaviour
    {
        [SerializeField] Transform root;
        [SerializeField] Transform container;
        [SerializeField] TextMesh mainLabel;
        [SerializeField, Min(1f)] float offsetMult = 1f;
        [SerializeField] float gizmoSize = 4f;

        private Renderer[] allRenderers;
        private TextMesh[] allLabels;
        private int mainLabelIndex;
        private Vector3 lineDirection;
        private Vector3 lineCenter;

        public Vector3 LocalLabelExtents => MainLabelRenderer.localBounds.extents;

        private Renderer MainLabelRenderer => allRenderers[mainLabelIndex];

        /// <summary>
        /// mainLabel must be one of the TextMesh children; otherwise mainLabelIndex is -1, every
        /// renderer gets order -4 and LocalLabelExtents fails. The main label gets order -3 so it
        /// draws over the other copies, and labels start hidden until Show.
        /// </summary>
        private void Awake()
        {
            SortingLayersHelper.ToolsLayer.ApplyToChildRenderers(root.gameObject);
            allLabels = GetComponentsInChildren<TextMesh>();
            allRenderers = allLabels.Select(x => x.GetComponent<Renderer>()).ToArray();

            // Digits are put into the font texture up front, ready for the distance text.
            mainLabel.font.RequestCharactersInTexture("0123456789", mainLabel.fontSize, mainLabel.fontStyle);
            mainLabelIndex = Array.IndexOf(allLabels, mainLabel);

            for (int i = 0; i < allRenderers.Length; i++)
            {
                if (i != mainLabelIndex)
                {
                    allRenderers[i].sortingOrder = -4;
                }
                else
                {
                    allRenderers[i].sortingOrder = -3;
                }
            }

            Hide();
        }

        public void SetColor(Color32 color)
        {
            mainLabel.color = color;
        }

        public void SetText(string text)
        {
            foreach (TextMesh textMesh in allLabels)
            {
                textMesh.text = text;
            }
        }

        public void Show(string text, RulerView.Line line, Color32 color)
        {
            var center = Vector3.Lerp(line.FirstPoint, line.SecondPoint, 0.5f);
            Show(text, center, line.Direction, color);
        }

        public void Show(string text, in Vector3 center, in Vector3 direction, Color32 color)
        {
            SetColor(color);
            SetText(text);
            lineDirection = direction;
            lineCenter = center;
            SetVisible(true);
        }

        public void Hide()
        {
            SetVisible(false);
        }

        /// <summary>
        /// The label sits at the line center and is offset sideways along the direction
        /// perpendicular to both the line and the view ray. The offset is the label's extent in
        /// that direction times the gizmo scale and offsetMult, so the text lands beside the line
        /// rather than across it.
        /// </summary>
        public void RefreshRender(Camera cam)
        {
            root.position = lineCenter;
            Vector3 camPos = cam.transform.position;
            float gizmoScale = CameraScaler.CalculateGizmoFloatScale(lineCenter, cam, gizmoSize);
            container.localScale = gizmoScale * Vector3.one;
            Vector3 viewDir = camPos - lineCenter;
            Vector3 right = Vector3.Cross(lineDirection, viewDir).normalized;
            Vector3 dirSpace = container.TransformDirection(LocalLabelExtents);
            container.localPosition = gizmoScale * offsetMult * Vector3.Dot(dirSpace, right) * right;
            RotateToCamera(cam);
        }

        public void RotateToCamera(Camera cam)
        {
            Transform camTform = cam.transform;
            if (cam.orthographic)
            {
                container.rotation = Quaternion.LookRotation(-camTform.forward, camTform.up);
                return;
            }

            SceneIssueBase.RotateIssueToCamera(container, camTform, false);
        }

        /// <summary>
        /// forceRenderingOff hides the renderers while their objects stay active.
        /// </summary>
        public void SetVisible(bool isVisible)
        {
            foreach (Renderer renderer in allRenderers)
            {
                renderer.forceRenderingOff = !isVisible;
            }
        }

        /// <summary>
        /// Editor defaults: root is this transform and the main label is the TextMesh on this
        /// object.
        /// </summary>
        private void Reset()
        {
            root = transform;
            mainLabel = GetComponent<TextMesh>();
        }
    }
}
