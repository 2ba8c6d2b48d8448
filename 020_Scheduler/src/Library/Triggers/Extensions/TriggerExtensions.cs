#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace Scheduler.Library.Triggers.Extensions;

/// <summary>
///     Contains extensions meant only to be used for triggers
/// </summary>
public static class TriggerExtensions
{
    /// <summary>
    ///     Get the earliest occurence time amongst a <see cref="IEnumerable{DateTime}" />
    /// </summary>
    /// <param name="times">Times to consider</param>
    /// <returns>
    ///     The closest occurence time among the values, or <c>null</c> if the given <paramref name="times" /> is empty
    /// </returns>
    [Pure]
    public static DateTime? Closest(this IEnumerable<DateTime> times) {
        // Never is the starting value, so any earlier time replaces it; a sequence holding only
        // Never also yields null.
        var fartherstOccurence = Constants.Never;

        foreach (var time in times) {
            if (time < fartherstOccurence) {
                fartherstOccurence = time;
            }
        }

        // For example, 10:00 and 09:30 give 09:30, while an empty sequence keeps Never and gives
        // null.
        return fartherstOccurence == Constants.Never
            ? null
            : fartherstOccurence;
    }

    /// <summary>
    ///     Filters only the non-null elements from the given <paramref name="enumerable" />
    /// </summary>
    /// <param name="enumerable">The enumerable to filter</param>
    /// <typeparam name="T">Enumerable type</typeparam>
    /// <returns>The same enumerable but with no null element</returns>
    [Pure]
    public static IEnumerable<T> NotNull<T>(this IEnumerable<T?> enumerable)
        => enumerable.OfType<T>();
}
