/*
 * A polled height tracker. Each Tick reads the rect's height and raises OnChanged only when it
 * differs from the last seen height, which the constructor seeds.
 */
using System;
using UnityEngine;

public class HeightChangeObserver : IChangeEventHolder
{
    public event Action OnChanged;

    private RectTransform target;
    private float lastValue;

    public HeightChangeObserver(RectTransform target)
    {
        this.target = target;
        lastValue = target.rect.height;
    }

    public void Tick()
    {
        var value = target.rect.height;
        if (lastValue != value)
        {
            lastValue = value;
            OnChanged?.Invoke();
        }
    }
}
