// Written from its callers: what a ui7 slider binds to.
global using ISliderConnection = ui7.ISliderConnection;
using System.Collections.Generic;
using System;
using UnityEngine.UI;
using UnityEngine;
using aux;

namespace ui7
{
    public interface ISliderConnection
    {
        IGetEventedProperty<float> ValueProperty { get; }
        IGetEventedProperty<bool> VisibleProperty { get; }
        IWithLimits<float> Limits { get; }
        IGetEventedProperty<bool> InteractbleProperty { get; }
        Slider7.eValueType ValueType { get; }
        int Sections { get; }
    }
}
