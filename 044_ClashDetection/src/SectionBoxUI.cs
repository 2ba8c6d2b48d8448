using System.Collections.Generic;

using aux;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using ui5;

public class SectionBoxUI : MonoBehaviour
{
    /// <summary>
    /// Starts with an empty handler, so invoking it needs no null check.
    /// </summary>
    public event System.Action<SectionBoxModel.Mode> OnModeClicked = a => {};
    public event System.Action OnMoveBackfaceClicked;

    public GameObject content;
    public Button clearButton;
    public Button newButton;

    [SerializeField] ButtonToggle5 moveOneFaceBtn;
    [SerializeField] ButtonToggle5 moveBtn;
    [SerializeField] ButtonToggle5 scalebtn;
    [SerializeField] ButtonToggle5 rotateBtn;
    
    [SerializeField] MultistateArea5 ctrlToDragBackface;
    [SerializeField] Text ctrlToDragBackfaceLabel;

    Dictionary<ButtonToggle5, SectionBoxModel.Mode> btn2mode;

    void Awake()
    {
        btn2mode = new Dictionary<ButtonToggle5, SectionBoxModel.Mode>
        {
            {moveOneFaceBtn, SectionBoxModel.Mode.MOVE_ONE_FACE},
            {moveBtn, SectionBoxModel.Mode.MOVE},
            {scalebtn, SectionBoxModel.Mode.SCALE},
            {rotateBtn, SectionBoxModel.Mode.ROTATE},
        };

        foreach (KeyValuePair<ButtonToggle5, SectionBoxModel.Mode> kv in btn2mode)
        {
            // Copies the pair so each closure keeps its own button and mode.
            var localItem = kv;
            localItem.Key.clickCallback += () => OnModeClicked(localItem.Value);
        }
        
        LocalizeText();
        // Relabels when the language changes.
        Localization.LocalizationImpl.Instance.OnLanguageWasChanged += LocalizeText;
    }

    void Start()
    {
        // Subscribed in Start, presumably so the Area is ready by then.
        ctrlToDragBackface.Area.onPointerClickWasOccurred += OnBackfaceClick;
    }

    public void Refresh(SectionBoxModel.Mode mode, SectionBoxModel.MoveMode moveMode)
    {
        foreach (var kv in btn2mode)
        {
            kv.Key.SetState(mode == kv.Value);
        }

        // The backface hint only shows in one-face mode when the move mode is not plain Face.
        ctrlToDragBackface.gameObject.SetActive(mode == SectionBoxModel.Mode.MOVE_ONE_FACE && moveMode != SectionBoxModel.MoveMode.Face);
        ctrlToDragBackface.State = moveMode == SectionBoxModel.MoveMode.FaceWithModifier ? 1 : 0;
    }

    void LocalizeText()
    {
        // Standalone builds show the Ctrl hotkey hint; other builds show a plain label.
        ctrlToDragBackfaceLabel.text = RuntimePropertiesShared.IsStandalone.Value?
            string.Format("SectionCut.BoxPanel.DragBackfaceHotkey".LocalizeString(), KeyCode.LeftControl.LocalizeModifier()) : 
            UserText.MoveBackface;
    }

    void OnBackfaceClick(PointerEventData p)
    {
        OnMoveBackfaceClicked?.Invoke();
    }
}
