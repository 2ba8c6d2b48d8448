/*
 * Serialized Unity view holding the controls row root and its layout height. For each of reset,
 * apply and cancel it also holds a root GameObject to toggle and the Button that receives clicks.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DynamicDropdown
{
    public class ControlsButtonsView_Old : DynamicElementView
    {
        [field: SerializeField] public Transform Root { get; private set; }
        /// <summary>
        /// The factory passes this value as the presenter's height. It stays 0 unless it is set in
        /// the inspector.
        /// </summary>
        [field: SerializeField] public float Height { get; private set; } = 0;

        [field: SerializeField] public GameObject ResetButtonRoot { get; private set; }
        [field: SerializeField] public Button ResetButton { get; private set; }
        
        [field: SerializeField] public GameObject ApplyButtonRoot { get; private set; }
        [field: SerializeField] public Button ApplyButton { get; private set; }
        
        [field: SerializeField] public GameObject CancelButtonRoot { get; private set; }
        [field: SerializeField] public Button CancelButton { get; private set; }
    }
}
