/*
 * Revision state flags and the data a project revision entry exposes, including cloud and cache
 * status.
 */
using System;

using ralveto;

namespace ui.screens.revisions
{
    /// <summary>
    /// Powers of two, so states combine: Current | Latest is 3.
    /// </summary>
    [Flags]
    public enum RevisionModelStateEnum
    {
        None = 0,
        Current = 1,
        Latest = 2,
        Selected = 4
    }

    public interface IProjectRevisionContext
    {
        string Id { get; }
        string Title { get; }

        bool IsCloud { get; }
        bool IsCacheValid { get; }
        string CacheRevision { get; }
        ProjectReference Reference { get; }
    }
}
