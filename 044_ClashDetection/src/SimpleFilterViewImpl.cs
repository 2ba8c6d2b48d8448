/*
 * Wraps the attached TextControl as a filter view, exposing its text and raising
 * OnFilterValueChanged on every edit.
 */
using System;
using ui.text;
using UnityEngine;

[RequireComponent(typeof(TextControl))]
public class SimpleFilterViewImpl : MonoBehaviour, IFilterView
{
    public TextControl TextField { get; private set; }
    
    public string Value
    {
        get => TextField.Value;
        set => TextField.Value = value;
    }
    public event Action OnFilterValueChanged;
    
    public void Clear()
    {
        if (TextField != null)
            TextField.Value = string.Empty;
    }

    protected virtual void Awake()
    {
        TextField = GetComponent<TextControl>();
    }
    
    /// <summary>
    /// Subscribes in Start, after Awake has fetched TextField, so the control is always assigned
    /// first.
    /// </summary>
    protected virtual void Start()
    {
        TextField.valueChangeCallback += OnChangeCallback;
    }

    
    protected virtual void OnChangeCallback(TextControl textControl)
    {
        OnFilterValueChanged?.Invoke();
    }
}
