/*
 * Describes an issue sort setting: primary and secondary type and direction plus an unread-first
 * flag. It can be built from a vim preset or from two options, and IsSame compares it field by
 * field. It is saved to and loaded from PlayerPrefs under keys built from a caller prefix.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

namespace issue.sorting
{
    public class SortingPreset
    {
        /// <summary>
        /// Status ascending, then creation date descending, with unread markers first.
        /// </summary>
        public static readonly SortingPreset DEFAULT = new SortingPreset
        {
            primary = new SortingOption
            {
                type = SortingType.Status,
                isAscending = true
            },
            secondary = new SortingOption
            {
                type = SortingType.CreationDate,
                isAscending = false
            },
            unreadFirst = true
        };
        public SortingOption primary;
        public SortingOption secondary;
        public bool unreadFirst;

        /// <summary>
        /// Keys are the prefix plus "1" or "2" for each option, followed by "type" or "order", and
        /// the prefix plus "3" for unread. E.g. prefix "p" gives p1type, p1order, p2type, p2order
        /// and p3.
        /// </summary>
        private const string PRIMARY_KEY = "1";
        private const string SECONDARY_KEY = "2";
        private const string UNREADSTATE_KEY = "3";
        private const string TYPE_KEY = "type";
        private const string ASCENDING_KEY = "order";

        public SortingPreset() { }

        /// <summary>
        /// Stored integer types are converted with EnumUtil.FromInt, passing LastUpdateDate as the
        /// fallback.
        /// </summary>
        public SortingPreset(vim.MarkerFilterPreset.SortingPreset vimPreset)
        {
            primary = new SortingOption
            {
                isAscending = vimPreset.Primary.IsAscending,
                type = aux.EnumUtil.FromInt(vimPreset.Primary.Type, SortingType.LastUpdateDate)
            };
            secondary = new SortingOption
            {
                isAscending = vimPreset.Secondary.IsAscending,
                type = aux.EnumUtil.FromInt(vimPreset.Secondary.Type, SortingType.LastUpdateDate)
            };
            unreadFirst = vimPreset.UnreadFirst;
        }

        public SortingPreset(SortingOption primaryOption, SortingOption secondaryOption, bool unreadFirst)
        {
            primary = new SortingOption
            {
                isAscending = primaryOption.isAscending,
                type = primaryOption.type
            };
            secondary = new SortingOption
            {
                isAscending = secondaryOption.isAscending,
                type = secondaryOption.type
            };
            this.unreadFirst = unreadFirst;
        }

        /// <summary>
        /// Equal only when both types, both directions and unreadFirst all match; other is
        /// dereferenced, so it must not be null.
        /// </summary>
        public bool IsSame(SortingPreset other)
        {
            var primaryDiff = this.primary.type != other.primary.type ||
                              this.primary.isAscending != other.primary.isAscending;
            var secondaryDiff = this.secondary.type != other.secondary.type ||
                                this.secondary.isAscending != other.secondary.isAscending;
            var differenceFound = other.unreadFirst != this.unreadFirst || primaryDiff || secondaryDiff;
            return !differenceFound;
        }

        /// <summary>
        /// Types are written as their enum integers and flags as 1 or 0.
        /// </summary>
        public static void SaveSorting(string keyPrefix, SortingPreset preset)
        {
            SaveOption(keyPrefix + PRIMARY_KEY, preset.primary);
            SaveOption(keyPrefix + SECONDARY_KEY, preset.secondary);
            SaveUnreadFirstState(keyPrefix + UNREADSTATE_KEY, preset.unreadFirst);
        }

        /// <summary>
        /// Each value falls back to its own default when its key is absent, and a new preset is
        /// returned.
        /// </summary>
        public static SortingPreset LoadSorting(
            string keyPrefix,
            SortingType defaultPrimaryType,
            bool defaultPrimaryAscending,
            SortingType defaultSecondaryType,
            bool defaultSecondaryAscending,
            bool defaultUnreadFirstState)
        {
            var primary = LoadOption(keyPrefix + PRIMARY_KEY, defaultPrimaryType, defaultPrimaryAscending);
            var secondary = LoadOption(keyPrefix + SECONDARY_KEY, defaultSecondaryType, defaultSecondaryAscending);
            var unreadState = LoadUnreadState(keyPrefix + UNREADSTATE_KEY, defaultUnreadFirstState);
            return new SortingPreset
            {
                primary = primary,
                secondary = secondary,
                unreadFirst = unreadState
            };
        }

        private static void SaveOption(string keyPrefix, SortingOption option)
        {
            PlayerPrefs.SetInt(keyPrefix + TYPE_KEY, (int) option.type);
            PlayerPrefs.SetInt(keyPrefix + ASCENDING_KEY, option.isAscending ? 1 : 0);
        }

        private static void SaveUnreadFirstState(string keyPrefix, bool value)
        {
            PlayerPrefs.SetInt(keyPrefix, value ? 1 : 0);
        }

        /// <summary>
        /// Reads ascending only when the stored value is exactly 1, so any other integer reads as
        /// descending; the type integer goes through EnumUtil.FromInt with defaultType as the
        /// fallback.
        /// </summary>
        private static SortingOption LoadOption(string keyPrefix, SortingType defaultType, bool defaultAscending)
        {
            int typeId = PlayerPrefs.GetInt(keyPrefix + TYPE_KEY, (int) defaultType);
            int ascending = PlayerPrefs.GetInt(keyPrefix + ASCENDING_KEY, defaultAscending ? 1 : 0);

            SortingType type = aux.EnumUtil.FromInt(typeId, defaultType);
            return new SortingOption
            {
                type = type,
                isAscending = ascending == 1
            };
        }

        /// <summary>
        /// Same rule: only a stored 1 reads as true.
        /// </summary>
        private static bool LoadUnreadState(string keyPrefix, bool defaultState)
        {
            var savedState = PlayerPrefs.GetInt(keyPrefix, defaultState ? 1 : 0);
            return savedState == 1;
        }
    }
}
