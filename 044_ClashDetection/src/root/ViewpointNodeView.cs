/*
 * Displays a viewpoint node in the document tree, adding a home marker, an update button and an
 * input blocker to the shared node view. Refresh lets the base refresh first and then reads the
 * scene's viewpoints manager. The home marker shows when the node is the home viewpoint. The
 * update button shows only when the node is the applied viewpoint and the loaded project allows
 * creating model viewpoints. Clicks on the icon and the update areas are forwarded as events, and
 * the animation calls pass through to the button's controller.
 */
using System;
using documents;
using UnityEngine;
using UnityEngine.EventSystems;
using ui5;

namespace root
{
    public sealed class ViewpointNodeView : DocumentNodeView
    {
        [Header("common")]
        [SerializeField] private CanvasGroup blocker;

        [Header("viewpoints attributes")]
        [SerializeField] private RectTransform homeElement;
        [SerializeField] private Area5 iconElement;
        [SerializeField] private Area5 updateElement;
        [SerializeField] private UpdateButtonAnimationController animationController;

        protected override void Start()
        {
            base.Start();
            iconElement.onPointerClickWasOccurred += FireWasClicked;
            updateElement.onPointerClickWasOccurred += FireUpdateDataWasClicked;
        }

        public override bool Refresh(INode node)
        {
            if (!base.Refresh(node))
            {
                return false;
            }

            var viewpoint = node as ViewpointNode;
            // A node that is not a viewpoint leaves the blocker interactable, while a viewpoint
            // with invalid raw data makes it non-interactable.
            blocker.interactable = viewpoint?.IsRawDataValid ?? true;
            if (viewpoint == null)
            {
                return false;
            }

            // With no loaded root or manager, both comparisons below test null against a non-null
            // viewpoint and give false, which hides the marker and the button.
            var vpManager = Scene.vimRoot?.ViewpointsManager;
            bool isHome = vpManager?.HomeViewPoint == viewpoint;
            homeElement.gameObject.SetActive(isHome);
            // Without a loaded project, edit access defaults to false, so the update button stays
            // hidden.
            bool editAccess = LoadedProject.Instance?.IsEnable(vim.Marker.OP.CREATE_MODEL_VIEWPOINTS, true) ?? false;
            bool isApplied = vpManager?.AppliedViewPoint == viewpoint;
            updateElement.gameObject.SetActive(editAccess && isApplied);
            return true;
        }

        public event Action<INode, PointerEventData.InputButton> OnUpdateDataWasClicked;
        
        private void FireUpdateDataWasClicked(PointerEventData data)
        {
            FocusCollection();
            OnUpdateDataWasClicked?.Invoke(Node, data.button);
        }

        public override void Release()
        {
            base.Release();
            // Clearing the subscribers on release keeps a reused view from calling handlers that
            // belonged to its previous node.
            OnUpdateDataWasClicked = null;
        }

        public void ActivateUpdateAnimation()
        {
            animationController.Animate();
        }

        public void StopUpdateAnimation()
        {
            animationController.Stop();
        }
    }
}
