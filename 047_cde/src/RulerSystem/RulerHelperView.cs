/*
 * Shows a guide at a chosen position: a horizontal line, a horizontal and a vertical line, or a
 * plane outline. Awake builds one inner and one outer colour block and assigns them and their
 * sorting orders to each element's renderers. Show places and orients root and picks which
 * elements are visible. RefreshGizmoSize rescales root against a camera, but only while the guide
 * is shown. RulerView calls these methods from its own helper and gizmo refresh.
 */
using System;
using UnityEngine;

namespace RulerSystem
{
    public sealed class RulerHelperView : MonoBehaviour
    {
        [SerializeField]
        private Transform root;

        [SerializeField]
        private Element horizontalLine;

        [SerializeField]
        private Element verticalLine;

        [SerializeField]
        private Element plane;

        [SerializeField, Space]
        private float gizmoSize;

        /// <summary>
        /// Fill colour for the inner renderers. Awake writes it into innerBlock, so a change after
        /// Awake does not reach the renderers.
        /// </summary>
        [SerializeField]
        private Color innerColor = ColorsDef.FromInt(0, 225, 255);

        [SerializeField]
        private Color outerColor = Color.black;

        private static readonly int ColorPropertyId = Shader.PropertyToID("_Color");

        private MaterialPropertyBlock innerBlock;
        private MaterialPropertyBlock outerBlock;

        /// <summary>
        /// Set by Show and cleared by Hide. RefreshGizmoSize checks it so a hidden guide is not
        /// rescaled.
        /// </summary>
        private bool isVisible;

        private void Awake()
        {
            // Renderers left empty in the inspector are skipped. The outer renderer gets the lower
            // sorting order, so the inner one draws on top of it.
            void SetupElementRender(Element element)
            {
                if (element.outerRenderer != null)
                {
                    element.outerRenderer.SetPropertyBlock(outerBlock);
                    element.outerRenderer.sortingOrder = RulerView.OuterSortingOrder;
                }

                if (element.innerRenderer != null)
                {
                    element.innerRenderer.SetPropertyBlock(innerBlock);
                    element.innerRenderer.sortingOrder = RulerView.InnerSortingOrder;
                }
            }

            this.outerBlock = new MaterialPropertyBlock();
            this.outerBlock.SetColor(ColorPropertyId, outerColor);

            this.innerBlock = new MaterialPropertyBlock();
            this.innerBlock.SetColor(ColorPropertyId, innerColor);

            // Runs before the per-element setup below, so the sorting orders assigned there are
            // set after the layer has been applied.
            aux.SortingLayersHelper.ToolsLayer.ApplyToChildRenderers(root.gameObject);

            SetupElementRender(horizontalLine);
            SetupElementRender(verticalLine);
            SetupElementRender(plane);

            // Redraws the plane's inner mesh as a closed outline through vertices 0, 1, 3, 2 and
            // back to 0, instead of a filled surface.
            plane.innerRenderer.GetComponent<MeshFilter>().mesh.SetIndices(new[] { 0, 1, 3, 2, 0 }, MeshTopology.LineStrip, 0);
        }

        public void Show(in Vector3 pos, in Vector3? direction, RulerView.HelperType helperType)
        {
            // With no direction given, the guide faces the camera by using the reverse of its
            // forward vector.
            Vector3 dir = direction ?? -aux.UnityHelpersShared.CameraTransform.forward;

            root.position = pos;

            // A line guide lays its horizontal element along root.right. Point and plane guides
            // turn root.forward toward the direction instead.
            if (helperType == RulerView.HelperType.Line)
            {
                root.right = dir;
            }
            else
            {
                root.forward = dir;
            }

            // Line shows the horizontal element only, Point shows horizontal and vertical, and
            // Plane shows the plane only.
            horizontalLine.IsVisible = helperType == RulerView.HelperType.Line || helperType == RulerView.HelperType.Point;
            verticalLine.IsVisible = helperType == RulerView.HelperType.Point;
            plane.IsVisible = helperType == RulerView.HelperType.Plane;

            isVisible = true;
            root.gameObject.SetActive(isVisible);
        }

        public void Hide()
        {
            isVisible = false;
            root.gameObject.SetActive(isVisible);
        }

        public void RefreshGizmoSize(Camera cam)
        {
            if (!isVisible)
            {
                return;
            }

            root.localScale = aux.CameraScaler.CalculateGizmoScale(root.position, cam, gizmoSize, true);
        }

        /// <summary>
        /// Groups one guide element with its inner and outer renderers, so Awake can treat all
        /// three elements the same way.
        /// </summary>
        [Serializable]
        private class Element
        {
            public GameObject gameObject;
            public Renderer innerRenderer;
            public Renderer outerRenderer;

            /// <summary>
            /// Write-only: it toggles the whole GameObject, including both renderers.
            /// </summary>
            public bool IsVisible { set => gameObject.SetActive(value); }
        }
    }
}
