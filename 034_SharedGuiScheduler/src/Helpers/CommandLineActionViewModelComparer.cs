/*
 * Equality comparer for CommandLineActionViewModel that defers to IsSameAs and hashes ActionText
 * with ActionType; a null first argument never equals anything.
 */
using System;
using System.Collections.Generic;
using SharedGui.Scheduler.ViewModels;

namespace SharedGui.Scheduler.Helpers;

public class CommandLineActionViewModelComparer : IEqualityComparer<CommandLineActionViewModel>
{
    public bool Equals(CommandLineActionViewModel x, CommandLineActionViewModel y)
    {
        return x?.IsSameAs(y) ?? false;
    }

    public int GetHashCode(CommandLineActionViewModel obj)
    {
        return HashCode.Combine(obj.ActionText, obj.ActionType);
    }
}
