/*
 * A polled width tracker. Each Tick compares the rect's current width with the stored Value and,
 * when they differ, updates Value first and then raises OnChanged.
 */
using System;
using UnityEngine;

public class WidthChangeObserver : IChangeEventHolder
{
    public event Action OnChanged;

    private RectTransform target;
    public float Value { get; private set; } = 0;

    public WidthChangeObserver(RectTransform target)
    {
        this.target = target;
        Value = target.rect.width;
    }

    public void Tick()
    {
        var value = target.rect.width;
        if(Value != value)
        {
            Value = value;
            OnChanged?.Invoke();
        }
    }
}
