/*
 * Edit-mode preview helper for ToggleStyleController6: each frame it sends the Inspector's hover,
 * interactable and boolean state values to TestRefresh. It logs an error from Awake in Play mode.
 */
using UnityEngine;

namespace ui6.styles
{
    [ExecuteInEditMode]
    public class Test_ToggleStyleController6 : MonoBehaviour
    {
        [SerializeField] private ToggleStyleController6 controller;
        [SerializeField] private bool testHover;
        [SerializeField] private bool testIntercatable;
        [SerializeField] private bool testState;

        void Awake()
        {
            if (Application.isPlaying)
            {
                Debug.LogError($"{nameof(Test_ToggleStyleController6)} should be removed");
            }

            // Uses a controller on the same GameObject when none is assigned; without one, Update
            // skips the call.
            if (controller == null)
            {
                controller = GetComponent<ToggleStyleController6>();
            }
        }

        private void Update()
        {
            if(controller != null)
            {
                controller.TestRefresh(testHover, testIntercatable, testState);
            }
        }
    }
}
