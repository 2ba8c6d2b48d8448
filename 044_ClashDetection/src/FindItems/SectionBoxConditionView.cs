/*
 * View for a section-box condition that relays the settings dropdown's apply, use-current-box and
 * edit requests and its own test-selection button as events. The plane list is passed through
 * unchanged, and the height is a fixed serialized value.
 */
using aux;
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search;
using vim;

namespace FindItems
{
    public class SectionBoxConditionView : BaseConditionView<SectionBoxSettingsDropdown>
    {
        [SerializeField] private float height;
        [SerializeField] private Button testSelectionBtn;
        public event Action OnTestSelectionClick;
        public event Action OnApplyTo3D_Requested;
        public event Action<System.Collections.Generic.List<Marker.Plane>> OnUseCurrent3DSectionBoxAsCondition_Requested;
        public event Action OnEditRequested;
        public float Height => height;

        /// <summary>
        /// The relays are anonymous lambdas that cannot be removed later, so calling Init again
        /// would add a second relay for each event.
        /// </summary>
        public override void Init()
        {
            base.Init();
            settingsDropdown.OnApplyTo3D_Requested += () => OnApplyTo3D_Requested?.Invoke();
            settingsDropdown.OnUseCurrent3DSectionBoxAsCondition_Requested += (System.Collections.Generic.List<Marker.Plane> planes) => OnUseCurrent3DSectionBoxAsCondition_Requested?.Invoke(planes);
            settingsDropdown.OnEditRequested += () => OnEditRequested?.Invoke();
            testSelectionBtn.onClick.AddListener(TestSelectionBtn_OnClick);
        }
        
        private void TestSelectionBtn_OnClick()
        {
            OnTestSelectionClick?.Invoke();
        }
    }
}
