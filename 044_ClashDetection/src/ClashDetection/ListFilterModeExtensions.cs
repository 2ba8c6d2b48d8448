/*
 * Maps each mode set to its ordered list of modes and each mode to a localized caption. The radio
 * group uses both to build and label its options.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection
{
    public static class ListFilterModeExtensions
    {
        /// <summary>
        /// List order is display order. GetModes returns these same list instances, so a caller
        /// that changes a returned list changes the table.
        /// </summary>
        private static Dictionary<ListFilterModeSet, List<ListFilterMode>> dict = new Dictionary<ListFilterModeSet, List<ListFilterMode>>()
        {
            { ListFilterModeSet.EMPTY, new List<ListFilterMode>() },
            { ListFilterModeSet.ANY_NONE, new List<ListFilterMode>() { ListFilterMode.Any, ListFilterMode.NoneOf } },
            { ListFilterModeSet.ALL_ANY_NONE, new List<ListFilterMode>() { ListFilterMode.All, ListFilterMode.Any, ListFilterMode.NoneOf } }
        };

        public static List<ListFilterMode> GetModes(this ListFilterModeSet modeSet)
        {
            // An unknown set logs an error and yields a new empty list, so the group is built with
            // no options.
            if (!dict.TryGetValue(modeSet, out List<ListFilterMode> modes))
            {
                Debug.LogErrorFormat("Unknown list filter mode set {0}, defaulting to empty set", modeSet);
                modes = new List<ListFilterMode>();
            }

            return modes;
        }

        public static string GetCaption(this ListFilterMode mode)
        {
            string caption = null;

            switch (mode)
            {
                case ListFilterMode.All:
                    caption = aux.UserText.FilterModeAll;
                    break;
                case ListFilterMode.Any:
                    caption = aux.UserText.FilterModeAny;
                    break;
                case ListFilterMode.NoneOf:
                    caption = aux.UserText.FilterModeNoneOf;
                    break;
                // Any mode other than these three logs a warning, and the method returns null as
                // the caption.
                default:
                    Debug.LogWarningFormat("Cannot localize list filter mode {0}", mode);
                    break;
            }

            return caption;
        }
    }
}
