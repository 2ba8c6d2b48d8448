/*
 * Defines the key and value types for indexing CDE documents and their linked issues, plus the
 * equality comparers those collections rely on. CDEId pairs a provider with a file id and can be
 * parsed back from its dotted string form. CDEData groups the issues and markers linked to one
 * document. CDEData's two sets, and dictionaries keyed by CDEId, use the comparers here, so
 * markers and issues match by GUID and ids by their two string fields.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using amazon.lib.CDE;

namespace cde
{
    public struct CDEId
    {
        public string provider;
        public string fileId;
        public string strId => $"{provider}.{fileId}";

        /// <summary>
        /// Tries each provider in the order CdeHelper.CDEProviders gives and returns the first
        /// whose name prefixes strId. For a provider "p", the string "p.42" yields provider "p" and
        /// fileId "42". Null or empty input, or no matching provider, gives null.
        /// </summary>
        public static CDEId? Create(string strId)
        {
            if (string.IsNullOrEmpty(strId))
                return null;

            foreach (var provider in CdeHelper.CDEProviders)
            {
                if (TryGetByProvider(strId, provider, out var cdeId))
                    return cdeId;
            }

            return null;
        }

        private static bool TryGetByProvider(string strId, string provider, out CDEId? cdeId)
        {
            cdeId = null;
            // The character right after the provider prefix is skipped as the separator that strId
            // puts there.
            if (strId.StartsWith(provider))
                cdeId = new CDEId{ provider = provider, fileId = strId.Substring(provider.Length + 1)};

            return cdeId != null;
        }
    }
    
    public sealed class CDEData
    {
        public readonly string cdeFileName;
        public readonly HashSet<MarkerComponent> issues = new HashSet<MarkerComponent>(MarkerComponentComparer.Instance);
        public readonly HashSet<vim.Marker> markers = new HashSet<vim.Marker>(MarkerComparer.Instance);

        public CDEData(string cdeFileName)
        {
            this.cdeFileName = cdeFileName;
        }

        /// <summary>
        /// The non-short-circuit | makes both sets update even when the first one already held the
        /// issue; the result is true if either set changed.
        /// </summary>
        public bool Add(MarkerComponent issue)
        {
            return issues.Add(issue) |
                   markers.Add(issue.data);
        }

        public bool Remove(MarkerComponent issue)
        {
            return issues.Remove(issue) |
                   markers.Remove(issue.data);
        }
    }

    /// <summary>
    /// Equality compares both strings ordinally. Hashing needs provider and fileId to be non-null,
    /// which DocIssuesTracker ensures by skipping links with an empty Provider or FileId.
    /// </summary>
    sealed class CDEIdComparer : IEqualityComparer<CDEId>
    {
        public static CDEIdComparer Instance => aux.LSingleton<CDEIdComparer>.Instance;

        public bool Equals(CDEId x, CDEId y)
        {
            return string.Equals(x.provider, y.provider) && string.Equals(x.fileId, y.fileId);
        }

        public int GetHashCode(CDEId id)
        {
            unchecked
            {
                var hashCode = 17;
                hashCode = (hashCode * 31) + id.provider.GetHashCode();
                hashCode = (hashCode * 31) + id.fileId.GetHashCode();
                return hashCode;
            }
        }
    }

    sealed class MarkerComponentComparer : IEqualityComparer<MarkerComponent>
    {
        public static MarkerComponentComparer Instance => aux.LSingleton<MarkerComponentComparer>.Instance;

        public bool Equals(MarkerComponent x, MarkerComponent y)
        {
            if (x == null && y == null) {
                return true;
            }
            if (x == null || y == null)
            {
                return false;
            }
            // Only a null data on x against a non-null data on y is rejected here; every other
            // pair, including both data null, is decided by comparing GuidString.
            if (x.data is null && y.data != null)
                return false;
            return string.Equals(x.GuidString, y.GuidString);
        }

        public int GetHashCode(MarkerComponent component)
        {
            if (component == null || component.data is null)
                return 0;
            return component.data.GUID.GetHashCode();
        }
    }

    sealed class MarkerComparer : IEqualityComparer<vim.Marker>
    {
        public static MarkerComparer Instance => aux.LSingleton<MarkerComparer>.Instance;

        public bool Equals(vim.Marker x, vim.Marker y)
        {
            if (x is null && y is null)
            {
                return true;
            }
            if (x is null || y is null)
            {
                return false;
            }
            return x.GUID.Equals(y.GUID);
        }

        public int GetHashCode(vim.Marker x)
        {
            if (x is null)
                return 0;
            return x.GUID.GetHashCode();
        }
    }
}
