/*
 * A results-table cell that shows a priority icon with a tooltip, or a localized "multiple"
 * caption in place of the icon. The caption is set in Awake and set again on every language change
 * through a stored delegate, which lets OnDestroy unsubscribe that same instance. Refresh always
 * leaves multiple mode before showing a single priority.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using vim;

namespace ClashDetection.ResultsPanel {
    public class StampPriorityColumnElement : ColumnElement {
        // ============ Fields
        [SerializeField] private IssuePriorityView priorityView;
        [SerializeField] private StaticTooltip tooltip;
        [SerializeField] private Text multipleCaption;
        private Action refreshMultipleCaption;

        // ============ Unity events
        private void Awake() {
            refreshMultipleCaption = () => {
                multipleCaption.text = aux.UserText.multiple;
            };
            refreshMultipleCaption();
            Localization.LocalizationImpl.Instance.OnLanguageWasChanged += refreshMultipleCaption;
        }

        private void OnDestroy() {
            Localization.LocalizationImpl.Instance.OnLanguageWasChanged -= refreshMultipleCaption;
        }

        // ============ Functions
        public void Refresh(Marker.PriorityEnum priority, bool isActive = true) {
            SetIsMultipleMode(false);

            priorityView.Refresh(priority);
            if (isActive) {
                tooltip.SetText(MarkersHelperShared.GetLocalizedPriorityName(priority));
            } else {
                // Inactive rows still show the priority icon but get a null tooltip text.
                tooltip.SetText(null);
            }
        }

        public void SetIsMultipleMode(bool value) {
            multipleCaption.gameObject.SetActive(value);
            priorityView.gameObject.SetActive(!value);
        }
        
        public override SelInspector.ButtonStateController GetButtonStateController() {
            return null;
        }
    }
}
