/*
 * Filter contract: requests are connected or disconnected, PassFilter tests one item, and
 * FireOnFilterChanged raises OnFilterChanged for listeners.
 */
using System;
using aux;
using JetBrains.Annotations;
using vim;

public interface Filter<T>
{
    public bool IsActive { get; }
    public string NoMatchesFoundMessage { get; }
    
    public void ConnectRequest(FilterRequest<T> request);
    public void DisconnectRequest(FilterRequest<T> request);
    public bool PassFilter(T item);

    public event Action? OnFilterChanged;

    public void FireOnFilterChanged();
}
