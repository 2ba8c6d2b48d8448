/*
 * Anything that exposes a parameterless OnChanged event to signal changes.
 */
using System;

public interface IChangeEventHolder
{
    event Action OnChanged;
}
