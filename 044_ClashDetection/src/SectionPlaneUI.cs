/*
 * Groups the section-plane panel's content root and its buttons so that SectionUI can expose them.
 */
using UnityEngine;
using UnityEngine.UI;
using ui5;

public class SectionPlaneUI : MonoBehaviour {
    [SerializeField] public GameObject content;
    [SerializeField] public Button clearButton;
    [SerializeField] public Button newButton;
    [SerializeField] public ButtonToggle5 linkSheet;
}
