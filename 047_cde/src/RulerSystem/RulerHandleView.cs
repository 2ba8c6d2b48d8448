/*
 * Drives one ruler handle's visuals: a root transform that is shown, placed and scaled, an inner
 * and an outer shell that share one mesh, and a collider used for picking. SetHandleStrategy sets
 * the mesh, offset, shell scales and base gizmo size. RefreshGizmoSize then turns that base size
 * into a camera-dependent root scale, but only while the view has been made visible through
 * IsVisible. Awake puts every child renderer on the tools sorting layer and sorts the outer shell
 * behind the inner one.
 */
using System;
using aux;
using UnityEngine;

namespace RulerSystem
{
    public class RulerHandleView : MonoBehaviour
    {
        /// <summary>
        /// Groups the transform, mesh filter and renderer of one shell, so the inner and outer
        /// shells are set up the same way in the inspector.
        /// </summary>
        [Serializable]
        private class Render
        {
            public Transform transform;
            public MeshFilter meshFilter;
            public Renderer renderer;
        }
        
        /// <summary>
        /// Scales every strategy's gizmo size for this view: with 1 SetHandleStrategy uses the
        /// strategy value unchanged, with 2 it doubles it.
        /// </summary>
        [SerializeField] private float gizmoMultiplier = 1;
        [SerializeField] private Transform root;
        [SerializeField] private Transform handleOffset;
        [SerializeField] private Render innerRender;
        [SerializeField] private Render outerRender;
        [SerializeField] private Collider collider;
        
        private float gizmoSize;
        /// <summary>
        /// Kept so RefreshGizmoSize can skip rescaling while the root is inactive.
        /// </summary>
        private bool isVisible;

        public bool IsVisible
        {
            set
            {
                isVisible = value;
                root.gameObject.SetActive(isVisible);
            }
        }

        public bool ShowOuter
        {
            // Hides only the outer shell through forceRenderingOff, leaving its GameObject and the
            // inner shell active.
            set => outerRender.renderer.forceRenderingOff = !value;
        }

        public bool IsInteractable
        {
            set => collider.enabled = value;
        }

        private void Awake()
        {
            SortingLayersHelper.ToolsLayer.ApplyToChildRenderers(root.gameObject);
            // Lower sorting order renders first, so the outer shell at -6 is drawn beneath the
            // inner shell at -5.
            outerRender.renderer.sortingOrder = -6;
            innerRender.renderer.sortingOrder = -5;
        }

        public void ApplyPropertyBlocks(MaterialPropertyBlock innerBlock, MaterialPropertyBlock outerBlock)
        {
            innerRender.renderer.SetPropertyBlock(innerBlock);
            outerRender.renderer.SetPropertyBlock(outerBlock);
        }

        public bool IsPickedObject(GameObject pickedObject)
        {
            return collider.gameObject.Equals(pickedObject);
        }

        public void SetPoint(in Vector3 position, in Vector3 forward)
        {
            root.position = position;

            // A default (zero) forward keeps the previous orientation, because a zero vector
            // cannot define a facing direction.
            if (forward != default)
            {
                root.forward = forward;
            }
        }

        public void SetHandleStrategy(RulerView.Handle.Strategy handleStrategy)
        {
            // The mesh is reassigned only when it differs, and both shells get the same mesh.
            if (!outerRender.meshFilter.sharedMesh.Equals(handleStrategy.mesh))
            {
                outerRender.meshFilter.sharedMesh = handleStrategy.mesh;
                innerRender.meshFilter.sharedMesh = handleStrategy.mesh;
            }

            handleOffset.localPosition = handleStrategy.offset;
            outerRender.transform.localScale = handleStrategy.meshScale;
            innerRender.transform.localScale = handleStrategy.innerObjScale;
            gizmoSize = handleStrategy.gizmoSize * gizmoMultiplier;
        }

        public void RefreshGizmoSize(Camera cam)
        {
            if (isVisible) root.localScale = CameraScaler.CalculateGizmoScale(root.position, cam, gizmoSize, true);
        }
    }
}
