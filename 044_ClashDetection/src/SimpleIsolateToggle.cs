/*
 * Links a toolbar button to an isolate or remove visual operation. After Init subscribes to
 * toolbar visibility and selection changes, RefreshState shows the button only while the toolbar
 * flag is true and enables it only when a 3D object is selected. Each click records a statistic,
 * but it runs the operation only if a selection existed at the last refresh.
 */
using static SceneBuilder;
using UnityEngine.UI;
using vim;
using aux;

public class SimpleIsolateToggle
{
    private Button button;
    private AllTrueProps visibleRegularToolbar;
    private VisualOperationEnum targetOperation;
    private System.Action clickAction;
    private StatActionType stat;

    public SimpleIsolateToggle(VisualOperationEnum targetOperation, AllTrueProps visibleRegularToolbar, Button btn, StatActionType stat)
    {
        this.targetOperation = targetOperation;
        this.visibleRegularToolbar = visibleRegularToolbar;
        button = btn;
        this.stat = stat;
        // The click listener is attached here, but the button's state is not refreshed until Init
        // is called.
        button.onClick.AddListener(ClickCallback);
    }

    public void Init()
    {
        visibleRegularToolbar.OnChanged += VisibleRegularToolbar_OnChanged;
        RuntimeProperties.Instance.HasAny3dObjectSelected.OnChanged += HasAny3dObjectSelected_OnChanged;
        RefreshState();
    }

    private void HasAny3dObjectSelected_OnChanged(bool obj)
    {
        RefreshState();
    }

    private void ClickCallback()
    {
        Statistics.AddStat(stat);
        clickAction?.Invoke();
    }

    private void VisibleRegularToolbar_OnChanged(bool obj)
    {
        RefreshState();
    }

    private void RefreshState()
    {
        button.gameObject.SetActive(visibleRegularToolbar.Value);
        var hasAny3DObjSelected = RuntimeProperties.Instance.HasAny3dObjectSelected.Value;
        button.interactable = hasAny3DObjSelected;
        // Clearing the action stops a click that arrives while there is no selection from running
        // the operation.
        clickAction = hasAny3DObjSelected ? Isolate : null;
    }

    private void Isolate()
    {
        // Isolate uses the default transparent isolate data, Remove builds parameterless data, and
        // any other value only logs an error.
        if (targetOperation == VisualOperationEnum.Isolate)
        {
            var op = VisualOpData.DefaultIsolateInTransparency();
            DoVisualOP(op);
        }
        else if (targetOperation == VisualOperationEnum.Remove)
        {
            DoVisualOP(VisualOpData.CreateParametless(targetOperation));
        }
        else
        {
            UnityEngine.Debug.LogError("unexpected operation");
        }
    }

    private void DoVisualOP(VisualOpData op)
    {
        AppearanceProfilerController.DoVisualOperationS(op);
    }
}
