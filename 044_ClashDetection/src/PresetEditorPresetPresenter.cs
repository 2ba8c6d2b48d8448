/*
 * Keeps the state of one preset row (name, selected, current, shared, height) and binds it to a
 * PresetEditorElementPreset view only while one exists. Each setter stores its value and forwards
 * it to the view only when IsViewExist. SubscribeForView replays the stored state onto a newly
 * attached view, and RefreshView pushes the selection and current-preset marks. Height follows the
 * name: a name change asks the view to remeasure, the view answers through OnHeightUpdated, and
 * RefreshHeight clamps, stores and applies the height, then raises OnChangedHeight so the list can
 * relayout.
 */
using System;
using JetBrains.Annotations;
using UnityEngine;
using ui6;

public class PresetEditorPresetPresenter : Presenter<PresetEditorElementPreset>, IDrawableCustomHeight
{
    /// <summary>
    /// Rows never shrink below the list's standard row height.
    /// </summary>
    private float minHeight = PresetEditorViewer.ROW_HEIGHT;
    private float _height = PresetEditorViewer.ROW_HEIGHT;
    public float height
    {
        get => _height;
        set => _height = value;
    }
    bool isLocked;
    bool isShare;

    string Name;
    public PropertiesPresetData preset;
    bool IsCurrentPreste = false;
    bool isHeightDirty;
    public bool IsDefault { get; private set; }
    public bool IsCurrentPreset
    {
        get => IsCurrentPreste;
        set
        {
            IsCurrentPreste = value;
            if(IsViewExist)
                View.SetCurrentPreset(value);
        }
    }
    /// <summary>
    /// A missing preset maps to Guid.Empty.
    /// </summary>
    public Guid GUID => preset == null ? Guid.Empty : preset.GUID;

    public event Action OnClick;
    public event Action OnToggleClick;
    public event Action OnRightClick;
    public event Action OnDoubleClick;
    public event Action OnChangedHeight;

    public PresetEditorPresetPresenter(PropertiesPresetData preset, [NotNull]PresetEditorElementPreset prefab, bool isSelected, bool isDefault): base(prefab)
    {
        this.preset = preset;
        IsDefault = isDefault;
        
        // preset must be non-null, because its Name, CanBeEdited and IsShared are read here. Name
        // starts out null, so this first call with a real name already marks the height dirty.
        SetName(preset.Name);
        IsSelected = isSelected;
        isLocked = !preset.CanBeEdited;
        
        isShare = preset.IsShared;
    }

    public void SetIsShared(bool value)
    {
        isShare = value;
        if(IsViewExist) View.SetIsShared(value);
    }

    public void SetName(string name)
    {
        // Only a changed name triggers remeasuring, so setting the same name again costs nothing.
        if (Name != name) SetHeightDirty();
        Name = name;
        if (IsViewExist) View.SetName(name);
    }

    private void SetHeightDirty()
    {
        if (IsViewExist)
        {
            CalculateHeight();
        }
        else
        {
            // Without a view, the request waits in the flag until SubscribeForView attaches one.
            isHeightDirty = true;
        }
    }
    
    private void CalculateHeight()
    {
        isHeightDirty = false;
        View.SetHeightDirty();
    }

    protected override void RefreshView()
    {
        View.SetCurrentPreset(IsCurrentPreset);
        View.SetSelected(IsSelected);
    }

    protected override void SubscribeForView()
    {
        // The stored height is applied before the name, so a new view keeps the last known size
        // until its next Update reports a fresh measurement.
        if (isHeightDirty)
        {
            CalculateHeight();
        }
        View.SetHeight(height);
        View.SetName(Name);
        View.SetIsShared(isShare);
        SubscribeToEvents();
    }

    protected override void UnsubscribeFromView()
    {
        UnsubscribeFromEvents();
    }

    private void SubscribeToEvents()
    {
        View.OnClick += OnClick_Handler;
        View.OnSelectToggleClick += ToggleSelection_ClickHandler;
        View.OnHeightUpdated += RefreshHeight;
        View.OnRightClick += OnRightClick_Handler;
        View.OnDoubleClick += OnDoubleClickHandler;
    }

    private void UnsubscribeFromEvents()
    {
        View.OnClick -= OnClick_Handler;
        View.OnSelectToggleClick -= ToggleSelection_ClickHandler;
        View.OnHeightUpdated -= RefreshHeight;
        View.OnRightClick -= OnRightClick_Handler;
        View.OnDoubleClick -= OnDoubleClickHandler;
    }

    private void OnDoubleClickHandler()
    {
        OnDoubleClick?.Invoke();
    }

    private void OnClick_Handler()
    {
        OnClick?.Invoke();
    }

    private void ToggleSelection_ClickHandler()
    {
        OnToggleClick?.Invoke();
    }

    private void RefreshHeight(float height)
    {
        
        // For example, with a minimum of 40, a one-line caption measuring 28 keeps the row at 40,
        // while a two-line caption of 56 grows it to 56.
        height = Mathf.Max(minHeight, height);
        this.height = height;
        
        View.SetHeight(height);
        OnChangedHeight?.Invoke();
    }

    private void OnRightClick_Handler() => OnRightClick?.Invoke();

    public bool IsSelected { get; private set; }

    /// <summary>
    /// Apart from the constructor, this is the only path that changes IsSelected; the view's toggle
    /// click only raises OnToggleClick.
    /// </summary>
    public void Select(bool state)
    {
        IsSelected = state;
        if (IsViewExist) View.SetSelected(state);
    }
}
