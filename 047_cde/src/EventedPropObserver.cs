/*
 * A boolean property that is true while a source property's value equals a fixed target, under the
 * given comparer or the default one when none is passed. It is computed in the constructor and
 * again on each source change. For example, with target 3, a source value of 3 gives true and a
 * change to 4 gives false.
 */
using System;
using JetBrains.Annotations;
using UnityEngine;
using aux;

public class EventedPropObserver<T> : EventedPropertyGet<bool>
{
    private T targetValue;
    private IGetEventedProperty<T> sourceProp;
    private System.Collections.Generic.IEqualityComparer<T> comaprer;

    public EventedPropObserver(T targetValue, IGetEventedProperty<T> sourceProp, System.Collections.Generic.IEqualityComparer<T> comaprer = null) : base(false) {
        if (comaprer != null) {
            this.comaprer = comaprer;
        } else {
            this.comaprer = System.Collections.Generic.EqualityComparer<T>.Default;
        }
        this.targetValue = targetValue;
        this.sourceProp = sourceProp;
        RefreshValue();
        sourceProp.OnChanged += v => RefreshValue();
    }

    private void RefreshValue()
    {
        Value = comaprer.Equals(targetValue, sourceProp.Value);
    }
}
