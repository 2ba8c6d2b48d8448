/*
 * Defines a toolbar mode whose private handlers each raise one public event (back, refresh shape
 * labels, toggle snapping, create issue) for other code to handle. It holds an evented flag for
 * the snapping state and shows or hides itself by activating its body object.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
    public class ToolbarDefaultMode : MonoBehaviour, IToolbarMode
    {
        public event Action OnButtonBackClicked;
        public event Action OnRefreshShapeLabelsRequested;
        public event Action OnToggleSnappingClicked;
        public event Action OnButtonCreateIssueClicked;

        [SerializeField]
        GameObject modeBody;

        [SerializeField]
        Button buttonBack;
        [SerializeField]
        UnitsDropdowns unitsDropdown;
        [SerializeField]
        ToggleButton6 toggleIPadSnapping;
        [SerializeField]
        GameObject toggleIPadSnapObject;
        [SerializeField]
        Button buttonCreateIssue;

        /// <summary>
        /// SetIPadSnappingState writes through Value, so anything subscribed to the property's
        /// OnChanged is notified.
        /// </summary>
        public EventedProperty<bool> IsIPadSnappingEnabled = new EventedProperty<bool>();

        public void SetIPadSnappingState(bool value) => IsIPadSnappingEnabled.Value = value;
        /// <summary>
        /// Only modeBody is switched, so this component's own GameObject stays active.
        /// </summary>
        public void SetIsVisible(bool value) => modeBody.SetActive(value);

        private void ButtonBack_OnClick() => OnButtonBackClicked?.Invoke();
        private void RequestRefreshShapeLabels() => OnRefreshShapeLabelsRequested?.Invoke();
        private void ToggleSnapping_OnClick() => OnToggleSnappingClicked?.Invoke();
        private void ButtonCreateIssue_OnClick() => OnButtonCreateIssueClicked?.Invoke();
        private void SetCreateIssueInteractable(bool value) => buttonCreateIssue.interactable = value;
    }
}
