/*
 * Base for editable info fields. Each refresh copies one base-data record into an edit button, a
 * warning area and a background tint, and stores the edit and warning callbacks that the buttons
 * later invoke. Awake wires the buttons once, so a callback swapped in by a later refresh takes
 * effect without re-subscribing. Subclasses call ConsumeBaseData from their own Refresh and may
 * override which transform the edit callback receives.
 */
using UnityEngine;
using UnityEngine.UI;

namespace info {
    public abstract class BaseEditableInfoView : MonoBehaviour, IInfoFieldView {
        [Header("BaseEditableInfo")]
        [SerializeField]
        private GameObject holder;
        [SerializeField]
        private RectTransform editBtnHolder;
        [SerializeField]
        private ui6.ToggleButton6 editBtn;
        [SerializeField]
        protected Image bg;
        [SerializeField]
        private GameObject warningHolder;
        [SerializeField]
        private StaticTooltip warningTooltip;
        [SerializeField]
        private Button warningBtn;

        private InfoFieldButtonClickDelegate editHandler;
        private WarningButtonClickDelegate warningClickHandler;

        /// <summary>
        /// Passed to the edit callback, while visibility is still driven by editBtnHolder even when
        /// a subclass returns a different transform.
        /// </summary>
        protected virtual RectTransform EditBtnTransform => editBtnHolder;

        string IInfoFieldView.FieldName { set { } }

        protected virtual void Awake() {
            editBtn.OnClick.AddListener(EditBtn_OnClick);
            
            // The warning button may be unassigned in the prefab, but the warning holder and
            // tooltip are used without a null check.
            if (warningBtn != null) {
                warningBtn.onClick.AddListener(WarningBtn_OnClick);
            }
        }

        private void EditBtn_OnClick() {
            editHandler?.Invoke(EditBtnTransform);
        }

        private void WarningBtn_OnClick() {
            warningClickHandler?.Invoke();
        }

        protected void ConsumeBaseData(in IssueInfoData.BaseView baseData) {
            editHandler = baseData.EditHandler;
            editBtnHolder.gameObject.SetActive(baseData.isEditable);
            editBtn.SetState(baseData.isEditingNow);

            // Example: an empty caption with a click handler still shows the warning area, and its
            // button is clickable.
            warningHolder.SetActive(!string.IsNullOrEmpty(baseData.warningCaption) || baseData.warningClickHandler != null);
            
            if (warningBtn != null) {
                warningBtn.interactable = baseData.warningClickHandler != null;
            }
            
            warningTooltip.SetText(baseData.warningCaption);
            warningClickHandler = baseData.warningClickHandler;

            bg.color = baseData.showSelectionBackground ? ColorsDef.lightBlueInfo : Color.white;
        }

        void IInfoFieldView.SetVisible(bool visible) {
            holder.SetActive(visible);
        }

        void IInfoFieldView.Clear() {
            editHandler = null;
            editBtnHolder.gameObject.SetActive(false);
            editBtn.SetState(false);
            
            warningHolder.SetActive(false);
            warningTooltip.SetText(null);
        }
    }
}
