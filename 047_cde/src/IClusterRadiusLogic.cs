/*
 * Exposes the current radius and an event for radius changes.
 */
using System;
using UnityEngine;

public interface IClusterRadiusLogic
{
    public float currentRadius { get; }
    public event Action OnRadiusChanged;
}
