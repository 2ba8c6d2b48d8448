/*
 * Holds the scene references ShowroomPopup works with: the type tree and its description texts,
 * the video player with its variant toggles, and the name field with its error label.
 */
using ClashDetection.GroupingPopupComponents;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class ShowroomPopupView : PopupBaseView
    {
        [Header("Main")]
        [SerializeField]
        public ShowroomPopupTree treeView;
        [SerializeField]
        public Text clashTypeName;
        [SerializeField]
        public Text clashTypeDesc;
        [SerializeField]
        public Text clashTypeExample;
        [SerializeField]
        public GameObject exampleContainer;

        [Header("Animation")]
        [SerializeField]
        public VideoPlayerComponent clashTypeAnimation;
        [SerializeField]
        public GameObject animationTypeContainer;
        [SerializeField]
        public ToggleButton6[] animationTypeToggles;


        [Header("Name")]
        [SerializeField]
        public InputField nameInputField;
        [SerializeField]
        public Text nameErrorText;
    }
}
