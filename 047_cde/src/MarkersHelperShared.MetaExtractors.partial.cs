/*
 * Walks a marker's clash items or its prop with an extractor from MetaExtractors. It either
 * collects every value found or stops at the first one. A marker is read from one source only,
 * checked in the order rclash, clash, prop, so a marker holding both clash kinds never reads the
 * old ones. An optional ClashPair narrows the item loop to the one item whose position equals its
 * index. Two small context structs carry that filter, and for extraction the caller's output
 * collection, into the generic loops by reference.
 */
using System.Collections.Generic;

using vim;

using static vim.Marker;

static partial class MarkersHelperShared
{
    private struct ExtractContext<T>
    {
        public ClashPair? clashId;
        public ICollection<T> result;
    }

    private struct HasMetaContext<T>
    {
        public ClashPair? clashId;
    }

    private static void ExtractFromItems<T, TSource>(IReadOnlyList<TSource> items, MetaExtractors.IExtractor<TSource, T> innerExtractor, ref ExtractContext<T> context)
    {
        if (items == null)
        {
            return;
        }

        for (int i = 0; i < items.Count; i++)
        {
            // With a clash id, only the item at cId.index is offered to the extractor. An id with
            // index 2 over five items tests items[2] alone; an index past the end tests nothing.
            if (context.clashId is { } cId && cId.index != i)
            {
                continue;
            }

            if (innerExtractor.TryExtractFrom(items[i], out var meta))
            {
                // Values are added as found, with no deduplication here. Duplicates disappear only
                // when the caller's collection is a set, as in ExtractLocationTagsSet.
                context.result.Add(meta);
            }
        }
    }

    private static bool HasMetaInItems<T, TSource>(IReadOnlyList<TSource> items, MetaExtractors.IExtractor<TSource, T> innerExtractor, ref HasMetaContext<T> context)
    {
        if (items == null)
        {
            return false;
        }

        for (int i = 0; i < items.Count; i++)
        {
            if (context.clashId is { } cId && cId.index != i)
            {
                continue;
            }

            if (innerExtractor.TryExtractFrom(items[i], out _))
            {
                return true;
            }
        }

        return false;
    }

    public static void ExtractMetaNonAlloc<T>(Marker marker, ICollection<T> result, MetaExtractors.IExtractor<T> extractor, ClashPair? clashId = null)
    {
        ExtractContext<T> context;
        context.clashId = clashId;
        context.result = result;
        // Cleared up front, so a reused collection holds only this marker's values, even when
        // nothing is found.
        context.result.Clear();

        // Once rclash is present the method returns after it, even when its Items is null and
        // nothing is added.
        if (marker.rclash is { } rclash)
        {
            ExtractFromItems<T, RClashItem>(rclash.Items, extractor, ref context);
            return;
        }

        if (marker.clash is { } clash)
        {
            ExtractFromItems<T, ClashItem>(clash.Items, extractor, ref context);
            return;
        }

        // The cast works because every extractor shown also implements the Prop overload. An
        // IExtractor<T> without it would throw InvalidCastException here. The clash id plays no
        // part for a prop.
        if (marker.prop is { } prop && ((MetaExtractors.IExtractor<Prop, T>)extractor).TryExtractFrom(prop, out var meta))
        {
            context.result.Add(meta);
        }

        return;
    }

    public static bool HasMeta<T>(Marker marker, MetaExtractors.IExtractor<T> extractor, ClashPair? clashId = null)
    {
        HasMetaContext<T> context;
        context.clashId = clashId;

        if (marker.rclash is { } rclash)
        {
            return HasMetaInItems<T, RClashItem>(rclash.Items, extractor, ref context);
        }

        if (marker.clash is { } clash)
        {
            return HasMetaInItems<T, ClashItem>(clash.Items, extractor, ref context);
        }

        return marker.prop is { } prop && ((MetaExtractors.IExtractor<Prop, T>)extractor).TryExtractFrom(prop, out _);
    }
}
