/*
 * Drives the section-cut viewport overlay, showing the panel and the instruction label that fit
 * each stage of the cut workflow. SetState is the only entry point. It also tells the shared top
 * toolbar to stay hidden whenever the overlay is visible. Awake fills two of the instruction texts
 * once, so they are ready before the first state change.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

public class SectionCutViewportUI : MonoBehaviour {

    [SerializeField] private GameObject container;
    [SerializeField] private Text labelPositionCut;
    [SerializeField] private Text labelPositionPivots;
    [SerializeField] private Text labelPositionSheet;
    [SerializeField] private Text labelPositionBoundPlanes;
    [SerializeField] public Button cancel;
    [SerializeField] public Button done;
    [SerializeField] public Button reset;
    [SerializeField] public GameObject boundsTextsContainer;
    [SerializeField] public Text boundsUpperText;
    [SerializeField] public Text boundsLowerText;
    /// <summary>
    /// Each label, the reset button and the bounds texts are shown for exactly one mode. Example:
    /// VIEWPORT_POSITION shows the pivots and sheet labels and hides everything else.
    /// </summary>
    public void SetState(Mode mode) {
        container.SetActive(mode != Mode.HIDDEN);
        // The toolbar flag is tied to the container's visibility, so any mode other than HIDDEN
        // also keeps the top toolbar hidden.
        Singleton<SuperTopToolbar>.Instance.forceHideOnPositionSheetIn3D = mode != Mode.HIDDEN;

        reset.gameObject.SetActive(mode == Mode.VIEWPORT_INIT);

        labelPositionCut.gameObject.SetActive(mode == Mode.VIEWPORT_INIT);
        labelPositionPivots.gameObject.SetActive(mode == Mode.VIEWPORT_POSITION);
        labelPositionSheet.gameObject.SetActive(mode == Mode.VIEWPORT_POSITION);
        labelPositionBoundPlanes.gameObject.SetActive(mode == Mode.VIEWPORT_BOUNDS);
        boundsTextsContainer.SetActive(mode == Mode.VIEWPORT_BOUNDS);
    }

    private void Awake() {
        labelPositionPivots.text = string.Format(UserText.InstructionPositionPivots, UIHelperShared.LocalizeModifier(KeyCode.LeftAlt));
        // The two format arguments wrap part of the instruction in rich-text size and color tags.
        labelPositionSheet.text = string.Format(UserText.InstructionPositionSheet,
            "<size=15><color=yellow>",
            "</color></size>"
        );
    }

    public enum Mode {
        HIDDEN,
        VIEWPORT_INIT,
        VIEWPORT_POSITION,
        VIEWPORT_BOUNDS
    }
}
