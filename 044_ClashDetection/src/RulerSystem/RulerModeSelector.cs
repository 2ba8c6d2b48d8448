/*
 * Keeps one mode toggle selected at a time and reports each selection through ModeChangedEvent;
 * only the selected mode's units selector is shown. The new button just raises NewRulerEvent. Both
 * events start with empty handlers, so invoking them needs no null check.
 */
using System;
using System.Collections.Generic;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace RulerSystem
{
    public sealed class RulerModeSelector : MonoBehaviour
    {
        [SerializeField]
        private List<SelectModeButtonData> _modesDataList = new List<SelectModeButtonData>();
        [SerializeField]
        private Button _newButton;

        public event Action NewRulerEvent = () => { };
        public event Action<RulerStrategy> ModeChangedEvent = a => { };

        [Serializable]
        private sealed class SelectModeButtonData
        {
            [SerializeField]
            private RulerStrategy _rullerMode;
            [SerializeField]
            private ButtonToggle5 _toggleButton;
            [SerializeField]
            private UnitsSelectorBase _unitsSelector;

            public RulerStrategy EditorStrategy => _rullerMode;
            public ButtonToggle5 ToggleButton => _toggleButton;
            public UnitsSelectorBase UnitsSelector => _unitsSelector;
        }

        private SelectModeButtonData _lastSelected;

        private void Awake()
        {
            _newButton.onClick.AddListener(() => { NewRulerEvent.Invoke(); });
            _modesDataList.ForEach((x) => x.ToggleButton.clickCallback += () => ToggleClickHandler(x));
        }

        /// <summary>
        /// Ignores a strategy that converts to false, such as null, and one that is already
        /// selected. Otherwise every list entry with that strategy is selected in turn, and the
        /// last one stays selected.
        /// </summary>
        public void SetMode(RulerStrategy strategy)
        {
            if (!strategy)
            {
                return;
            }

            if (_lastSelected != null && object.Equals(_lastSelected.EditorStrategy, strategy))
            {
                return;
            }

            foreach (var item in _modesDataList)
            {
                if (!object.Equals(item.EditorStrategy, strategy))
                {
                    continue;
                }

                ToggleClickHandler(item);
            }
        }

        /// <summary>
        /// The previous toggle is flipped back and its units selector hidden before the new one is
        /// shown. Clicking the selected toggle again flips it off and on, and raises
        /// ModeChangedEvent with the same strategy.
        /// </summary>
        private void ToggleClickHandler(SelectModeButtonData data)
        {
            if (_lastSelected != null)
            {
                _lastSelected.ToggleButton.Toggle();
                _lastSelected.UnitsSelector.gameObject.SetActive(false);
            }

            _lastSelected = data;
            ModeChangedEvent.Invoke(data.EditorStrategy);
            data.ToggleButton.Toggle();
            data.UnitsSelector.gameObject.SetActive(true);
        }
    }
}
