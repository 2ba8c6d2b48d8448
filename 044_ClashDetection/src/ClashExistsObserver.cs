/*
 * Two boolean observers that cache a value and raise OnChanged only when it differs from the
 * previous value. The first tracks the ClashOperation singleton's Exists from construction on. The
 * second is true while any current clash is returned for 3D highlighting and refreshes on
 * result-panel selection changes. It starts listening only when Awake is called explicitly.
 */
using ClashDetection;
using ClashDetection.ResultsPanel;
using System;
using System.Linq;
using UnityEngine;

public class ClashExistsObserver : IGetEventedProperty<bool>
{
    public event Action<bool> OnChanged;

    public ClashExistsObserver()
    {
        aux.LSingleton<ClashOperation>.Instance.OnChanged += HandleOnChanged;
        // This runs before anyone can subscribe, so an initial true changes Value without
        // notifying anyone.
        Refresh();
    }

    void HandleOnChanged()
    {
        Refresh();
    }

    void Refresh()
    {
        var prevValue = Value;
        Value = aux.LSingleton<global::ClashOperation>.Instance.Exists;

        if (prevValue != Value)
            OnChanged?.Invoke(Value);
    }

    public bool Value { get; private set;} = false;
    
}

public class SelectedClashDetectionClashExistsObserver : IGetEventedProperty<bool>
{
    public event Action<bool> OnChanged;

    public void Awake()
    {
        aux.LSingleton<ResultPanelController>.Instance.OnSelectionChanged += HandleOnChanged;
        Refresh();
    }

    void HandleOnChanged()
    {
        Refresh();
    }

    public void Refresh()
    {
        var prevValue = Value;

        var clashes = ClashDetection.ClashTestsManager.Instance.Clashes;
        this.Value = ClashHelper.GetEnumerationOfClashesToHightlightIn3D(clashes).Any();

        if (prevValue != Value)
            OnChanged?.Invoke(Value);
    }

    public bool Value { get; private set; } = false;

}
