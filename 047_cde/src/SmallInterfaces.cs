// Written from their callers: small interfaces the viewer's classes implement and its callers use.
using System;
using System.Collections.Generic;

// Written from its callers: checks whether a stamp abbreviation is already taken.
public interface IStampExistsChecker
{
    bool IsExistsAbreviation(string abr);
}

// Written from its callers: a tumbler (segmented switch) seen through its selected value (TumblerModel).
public interface ITumblerValueAccessor<T>
{
    T CurrentSelectedValue { get; }
    event Action<T> SelectedValueChanged;
    void SetSelectedValue(T value);
}

// Written from its callers: a tumbler seen through its selected index (TumblerModel).
public interface ITumblerIndexAccessor
{
    int CurrentSelectedIndex { get; }
    event Action SelectedIndexChanged;
    void SetSelectedIndex(int index);
    void Clear();
}

// Written from its callers: one usage-statistics event: its name and its parameters.
public interface IStatisticData
{
    string Key { get; }
    IDictionary<string, string> SerializeParams();
}

// Written from its callers: marks a gesture handler whose pan keeps moving after release (GestureInertiaFacade).
public interface IHaveInertia
{
}
