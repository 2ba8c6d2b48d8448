/*
 * A tumbler loads captioned, tooltipped values with a selected index and returns a typed value
 * accessor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ui6
{
    public interface ITumbler
    {
        GameObject Container { get; }
        float Height { get; }
        ITumblerValueAccessor<T> Load<T>(List<TumblerRefreshData<T>> datas, int selectedIndex);
        void Clear();
    }

    /// <summary>
    /// A tumbler button takes a click handler, text, tooltip and on/off state.
    /// </summary>
    public interface ITumblerButton
    {
        void Subscribe(Action clickHandler);
        void Unsubscribe();
        void SetText(string caption);
        void SetTooltip(string tooltip);
        void SetState(bool isOn);
    }
}
