/*
 * Declares the types for clash result filtering: scope and match enums, a generic header
 * description, and the async filter contracts. An async core filter processes a list of clashes
 * under a cancellation token. Its cache remembers the selection it was computed for and stores one
 * match per clash, keyed by Guid.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using ui6;
using Evvirel.Clashes;
using static UIHelperShared;

namespace ClashDetection.ResultsPanel
{
    public enum ClashResultFilterScope
    {
        Groups,
        Subclashes
    }

    /// <summary>
    /// A plain struct, so unset fields default to zero width, zero minimum width, disabled and
    /// position zero.
    /// </summary>
    public struct HeaderData<T>
    {
        public string Tooltip;
        public int Width;
        public int MinWidth;
        public bool IsEnabled;
        public T Type;
        public int Position;
    }

    public enum ClashResultEntitiesMatch
    {
        BothObjects,
        AnyObject,
        None
    }

    /// <summary>
    /// SetMatch stores results by clash Guid. IsForSameData lets a caller tell whether the cached
    /// matches belong to the current selection before it reuses them.
    /// </summary>
    public interface IAsyncFilterCache<T>
    {
        bool IsForSameData(T selection);
        void Reset();
        void SetKey(T selection);
        void SetMatch(Guid clashDataGuid, ClashResultEntitiesMatch match);
        IReadOnlyDictionary<Guid, ClashResultEntitiesMatch> Matches { get; }
    }

    public interface IAsyncCoreFilter : ICoreFilter
    {
        Task ProcessFilter(CancellationToken cancelToken, List<ClashBase> clashDatas, AsyncFiltersCache cache);
    }

    public interface IAdvancedAutomationRuleWrapper
    {
        string Title { get; }
        int OrderNumber { get; }
        bool IsDefaultRule { get; }
        bool RuleEquals(SAdvancedAutomationRule other);
    }
}
