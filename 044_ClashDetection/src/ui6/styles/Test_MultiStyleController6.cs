/*
 * Edit-mode preview helper: every frame it pushes the Inspector's hover, interactable and integer
 * state values into a MultiStateButtonStyleController6 through TestRefresh. It logs an error from
 * Awake when the game is playing.
 */
using UnityEngine;

namespace ui6.styles
{
    [ExecuteInEditMode]
    public class Test_MultiStyleController6 : MonoBehaviour
    {
        [SerializeField] private MultiStateButtonStyleController6 controller;
        [SerializeField] private bool testHover;
        [SerializeField] private bool testIntercatable;
        [SerializeField] private int testState;

        void Awake()
        {
            if (Application.isPlaying)
            {
                Debug.LogError($"{nameof(Test_MultiStyleController6)} should be removed");
            }

            // Falls back to a controller on the same GameObject; if none is found, Update does
            // nothing.
            if (controller == null)
            {
                controller = GetComponent<MultiStateButtonStyleController6>();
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
