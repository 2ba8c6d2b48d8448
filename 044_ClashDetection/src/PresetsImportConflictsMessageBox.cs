/*
 * Steps through a list of import conflicts one at a time and asks, for each, whether to update,
 * keep both or skip. The three choices act as radio toggles held in a single state. OK resolves
 * the shown conflict and moves to the next one, or, with the apply-to-remaining toggle on,
 * resolves it and every later conflict with the same choice. Cancel hides the box and calls the
 * finish callback without resolving what is left. While open, it consumes all input so nothing
 * behind it reacts.
 */
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using ui.common;
using input2;

public class PresetsImportConflictsMessageBox : MonoBehaviour, IToggleConsumer
{
    [SerializeField] public iGUIElement container;
    [SerializeField] Element presetNameLbl;
    [SerializeField] ToggleButton updateTgl;
    [SerializeField] ToggleButton keepBothTgl;
    [SerializeField] ToggleButton skipTgl;
    [SerializeField] iGUIElement applyToggleContainer;
    [SerializeField] ToggleButton aplyForRemainingConflictsTgl;
    [SerializeField] Element aplyForRemainingConflictsLabel;
    [SerializeField] Element cancelBtn;
    [SerializeField] Element okBtn;

    State current = State.UPDATE;
    List<IConflict> conflicts = new List<IConflict>();
    /// <summary>
    /// Index into conflicts of the one now shown.
    /// </summary>
    int currentConflict;

    System.Action OnFinished;

    public interface IConflict : IGotName
    {
        void Resolve(State state);
    }

    public enum State
    {
        UPDATE,
        KEEP_BOTH,
        SKIP
    }

    private void Awake()
    {
        updateTgl.clickCallback += UpdateTgl_clickCallback;
        keepBothTgl.clickCallback += KeepBothTgl_clickCallback;
        skipTgl.clickCallback += SkipTgl_clickCallback;
        aplyForRemainingConflictsTgl.clickCallback += AplyForRemainingConflictsTgl_clickCallback;
        cancelBtn.clickCallback += CancelBtn_clickCallback;
        okBtn.clickCallback += OkBtn_clickCallback;

        // Links VisibleProp to the iGUI message system, so the IsVisible setter updates the
        // container and this property together.
        iGUIHelper.RegisterIGUIMsg(VisibleProp, false, this);
    }

    EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    bool IsVisible
    {
        set
        {
            container.setEnabled(value);
            VisibleProp.Value = value;
        }
    }
    public bool IsActive
    {
        get
        {
            // Active only while the container is enabled, so the input swallowing below applies
            // only while the box is shown.
            return container.enabled;
        }
    }

    public void Open(List<IConflict> conflicts, System.Action OnFinished)
    {
        this.conflicts = conflicts;
        this.OnFinished = OnFinished;
        // Each opening resets to Update with the apply-to-remaining toggle off, and it shows index
        // 0 straight away, so the list is expected to hold at least one conflict.
        SetState(State.UPDATE);
        aplyForRemainingConflictsTgl.CurrentState = 0;
        ShowConflict(0);
        IsVisible = true;
    }

    private void OkBtn_clickCallback()
    {
        if (aplyForRemainingConflictsTgl.IsOn)
        {
            // Starts at the current conflict, so earlier ones keep the choices they were resolved
            // with one by one.
            for (int i = currentConflict; i < conflicts.Count; i++)
            {
                conflicts[i].Resolve(current);
            }
            IsVisible = false;
            OnFinished?.Invoke();
        }
        else
        {
            var conflict = conflicts[currentConflict];
            conflict.Resolve(current);

            var nextIndx = currentConflict + 1;
            // After the last conflict is resolved, the box closes and reports completion.
            if (nextIndx < conflicts.Count)
                ShowConflict(nextIndx);
            else
            {
                IsVisible = false;
                OnFinished?.Invoke();

            }
        }
    }

    private void CancelBtn_clickCallback()
    {
        IsVisible = false;
        OnFinished?.Invoke();
    }

    void ShowConflict(int indx)
    {
        currentConflict = indx;
        // Example: with 4 conflicts, showing index 1 leaves 4 - 1 - 1 = 2 later conflicts.
        ShowConflict(conflicts[indx], conflicts.Count - indx - 1);
    }

    void ShowConflict(IConflict conflict, int remaining)
    {
        presetNameLbl.Title = conflict.nameStr;
        RefreshNextConflictsCaption(remaining);
    }

    void RefreshNextConflictsCaption(int conflicts)
    {
        // The apply-to-remaining option is hidden on the last conflict, where there are none left
        // to apply it to.
        applyToggleContainer.setEnabled(conflicts > 0);
        aplyForRemainingConflictsLabel.Title = string.Format(aux.UserText.DoThisForTheNextXConflicts, conflicts);
    }

    private void UpdateTgl_clickCallback()
    {
        SetState(State.UPDATE);
    }

    private void KeepBothTgl_clickCallback()
    {
        SetState(State.KEEP_BOTH);
    }

    private void SkipTgl_clickCallback()
    {
        SetState(State.SKIP);
    }

    void SetState(State state)
    {
        current = state;
        // Only the chosen toggle shows on (state 1), and the others are set to 0.
        updateTgl.CurrentState = current == State.UPDATE ? 1 : 0;
        keepBothTgl.CurrentState = current == State.KEEP_BOTH ? 1 : 0;
        skipTgl.CurrentState = current == State.SKIP ? 1 : 0;
    }

    private void AplyForRemainingConflictsTgl_clickCallback()
    {
        aplyForRemainingConflictsTgl.Toggle();
    }

    public void Consume(IReusableData inputData)
    {
        // Swallows every input while active, which makes the box modal for hotkeys.
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add("PresetsImportConflictsMessageBox");
    }
}
