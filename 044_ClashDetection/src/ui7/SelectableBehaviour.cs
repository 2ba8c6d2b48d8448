/*
 * Holds a selected flag and raises SelectedChanged with the sender and new value when it changes,
 * unless the change is silent; setting the same value does nothing.
 */
using System;
using ui6;
using UnityEngine;

namespace ui7
{
    public class SelectableBehaviour : MonoBehaviour, ISelectableBehaviour, IHasSelectedState
    {
        [SerializeField] private bool _isSelected;

        public bool IsSelected => _isSelected;

        public event Action<ISelectableBehaviour, bool> SelectedChanged;
        public event Func<bool> ShouldRedirectHoveredToSelectedChecker;

        public void SetSelected(bool state, bool silent = false)
        {
            if (state == _isSelected)
                return;

            _isSelected = state;

            if (!silent)
                SelectedChanged?.Invoke(this, state);
        }

        /// <summary>
        /// Re-raises the current flag after an inspector edit so listeners follow the serialized
        /// value.
        /// </summary>
        private void OnValidate()
        {
            SelectedChanged?.Invoke(this, _isSelected);
        }
    }
}
