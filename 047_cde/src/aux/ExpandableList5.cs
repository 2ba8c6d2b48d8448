/*
 * A Unity component that shows or hides a container of buttons. The expand button toggles it, and
 * so does each button placed into it. When an ExternalClick5 is set, its OnExternalClick event
 * toggles it as well. Awake wires all three to the same Toggle method.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace aux
{
    public class ExpandableList5 : MonoBehaviour
    {
        [SerializeField]
        private Button expandButton;

        [SerializeField]
        private GameObject container;

        [SerializeField]
        private ExternalClick5 containerExternalClick;

        [SerializeField]
        private List<Button> sceneElements;

        private void Awake()
        {
            expandButton.onClick.AddListener(Toggle);

            if (containerExternalClick)
            {
                // The expand button's rect joins the external-click areas, next to the component's
                // own transform.
                containerExternalClick.AddArea(expandButton.transform as RectTransform);
                containerExternalClick.OnExternalClick += Toggle;
            }

            foreach (var button in sceneElements)
            {
                Add(button.transform, button);
            }
        }

        public void Add(Transform trans, Button element)
        {
            // Passing false for worldPositionStays keeps the child's local layout values, so it
            // lays out inside the container.
            trans.SetParent(container.transform, false);
            element.onClick.AddListener(Toggle);
        }

        public void Toggle()
        {
            ToggleVisible(!container.activeSelf);
        }

        public void ToggleVisible(bool visible)
        {
            container.SetActive(visible);
        }

        private void OnValidate()
        {
            if (containerExternalClick == null && container != null)
                containerExternalClick = container.GetComponent<ExternalClick5>();
            if (containerExternalClick == null && container != null)
                containerExternalClick = container.GetComponentInChildren<ExternalClick5>();
        }
    }
}
