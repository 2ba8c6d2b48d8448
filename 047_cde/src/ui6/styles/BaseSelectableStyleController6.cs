/*
 * Base for components that restyle a Selectable by hover and interactable state. Pointer enter,
 * exit and move events go to a HoverImpl, whose begin-hover and end-hover events call Refresh.
 * Update polls the Selectable's interactable flag and refreshes when it changes. Subclasses draw
 * the state in the abstract Refresh overload and can add setup in AdditionalInit, which runs once
 * during initialization. Hover state is reset on disable and by ResetBeforeRelease.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui6.styles {
    public abstract class BaseSelectableStyleController6 : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler {

        [SerializeField]
        protected Selectable thisButton;

        [System.NonSerialized]
        private bool isInteractable = true;

        private HoverImpl hoverImpl = new HoverImpl();
        /// <summary>
        /// Ensures the setup runs once, whether Awake or an earlier Refresh call starts it.
        /// </summary>
        private bool initialized = false;

        // Use this for initialization
        private void Awake() {
            InitInternal();
            Refresh();
        }

        private void InitInternal() {
            if (!this.initialized) {
                this.initialized = true;
                // The interactable state is copied only when the Selectable is found here. A
                // button assigned in the inspector starts as interactable until the first Update
                // syncs it.
                if (this.thisButton == null) {
                    this.thisButton = this.GetComponent<Selectable>();
                    this.isInteractable = this.thisButton.interactable;
                }
                // The lookup can still fail; then an error is logged and setup continues.
                if (this.thisButton == null) {
                    Debug.LogError("[SelectableStyleController6] missing target button on " + this.gameObject.name);
                }
                this.hoverImpl.OnBeginHover += this.Refresh;
                this.hoverImpl.OnEndHover += this.Refresh;
                AdditionalInit();
            }
        }

        protected virtual void AdditionalInit() {

        }

        /// <summary>
        /// Обработать и отрисовать изменения в состоянии, если они есть.
        /// </summary>
        protected void Refresh() {
            // Refresh can run before Awake, for example from a subclass event, so initialization
            // happens on demand.
            if (!this.initialized) {
                this.InitInternal();
            }
            this.Refresh(this.hoverImpl.isHover, this.isInteractable);
        }

        protected abstract void Refresh(bool isHover, bool isInteractable);

        protected virtual void Update() {
            // Only a change in the flag triggers a redraw, so an unchanged button costs one
            // comparison per frame.
            if (this.isInteractable != this.thisButton.interactable) {
                this.isInteractable = this.thisButton.interactable;
                Refresh();
            }
            this.hoverImpl.Update();
        }

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData) {
            this.hoverImpl.OnPointerEnter(eventData);
        }

        void IPointerExitHandler.OnPointerExit(PointerEventData eventData) {
            this.hoverImpl.OnPointerExit(eventData);
        }

        void IPointerMoveHandler.OnPointerMove(PointerEventData eventData) {
            this.hoverImpl.OnPointerMove(eventData);
        }

        public void ResetBeforeRelease() {
            this.hoverImpl.Reset();
        }
        private void OnDisable() {
            this.hoverImpl.Reset();
        }
    }

}
