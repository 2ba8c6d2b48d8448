using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Works on color indexes. 
/// See ColorSelector for manual mode.
/// Should not be used with PlanMarkerColorsManager but for self managed cases.
/// </summary>
public abstract class ColorSelectorBase : MonoBehaviour
{
    public abstract event Action<Color> ColorChangeEvent;

    public abstract List<Color> AvailableColors { get; }
    public abstract Color CurrentColor { get; }

    /// <summary>
    /// The index into AvailableColors.
    /// </summary>
    public abstract int ColorNum { get; set; }
}
