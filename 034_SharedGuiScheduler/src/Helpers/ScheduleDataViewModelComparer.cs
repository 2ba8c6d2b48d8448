/*
 * Equality comparer for ScheduleDataViewModel that defers to IsSameAs and hashes the type,
 * reference date and time; a null first argument never equals anything.
 */
using System;
using System.Collections.Generic;
using SharedGui.Scheduler.ViewModels;

namespace SharedGui.Scheduler.Helpers;

public class ScheduleDataViewModelComparer : IEqualityComparer<ScheduleDataViewModel>
{
    public bool Equals(ScheduleDataViewModel x, ScheduleDataViewModel y)
    {
        return x?.IsSameAs(y) ?? false;
    }

    public int GetHashCode(ScheduleDataViewModel obj)
    {
        return HashCode.Combine((int) obj.Type, obj.ReferenceDate, obj.Time);
    }
}
