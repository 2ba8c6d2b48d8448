/*
 * Detects and removes references in a marker preset that no longer resolve. These are an assignee
 * or watcher email with no matching user that also fails AccountController.IsSelf, a tag unknown
 * to the Markers2 singleton, or a custom type that is null or invisible while issue types are
 * enabled. CheckPresetHasMissings returns a short-circuit yes or no. TryGetMissingsInPreset
 * collects the unresolved values per kind. RemoveMissingsFromPreset takes that dictionary, strips
 * the listed values from the preset and sends one change to the presets API.
 */
using aux;
using services;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;

public class StampBrokenHelper {
    public enum MissingType {
        Assignee,
        Watchers,
        Tags,
        CustomType,
    }

    /// <summary>
    /// Maps each kind of broken reference to the values found missing. TryGetMissingsInPreset adds
    /// a kind only when at least one value of that kind is missing.
    /// </summary>
    public class MissingsDict : Dictionary<MissingType, HashSet<string>> { }

    public static bool CheckPresetHasMissings(MarkerPreset preset)
    {
        if (preset == null)
        {
            return false;
        }
        // A null or empty assignee counts as existing, so an unassigned preset is not broken. The
        // custom type is checked only while the issue-type flag is on.
        return !CheckUserExists(preset.Assigned) ||
               HasMissingUsers(preset.Watchers) ||
               HasMissingTags(preset.Tags) ||
               CustomStatusHelper.IssueTypeEnabled.Value && CustomStatusHelper.CustomTypeIsNullOrInvisible(preset.CustomType);
    }

    public static MissingsDict TryGetMissingsInPreset(MarkerPreset preset) {
        var missings = new MissingsDict();

        if (preset == null) {
            return missings;
        }

        if (!CheckUserExists(preset.Assigned)) {
            missings.Add(MissingType.Assignee, new HashSet<string> { preset.Assigned });
        }
        if (preset.Watchers != null) {
            var watchers = FindMissingUsers(preset.Watchers);
            if (watchers.Any()) {
                missings.Add(MissingType.Watchers, watchers);
            }
        }
        if (preset.Tags != null) {
            var tags = FindMissingTags(preset.Tags);
            if (tags.Any()) {
                missings.Add(MissingType.Tags, tags);
            }
        }
        if (CustomStatusHelper.IssueTypeEnabled.Value && CustomStatusHelper.CustomTypeIsNullOrInvisible(preset.CustomType))
        {
            // CustomType may itself be null here, so the set can hold a single null entry.
            // RemoveMissingsFromPreset only needs this set to be non-empty.
            missings.Add(MissingType.CustomType, new HashSet<string> { preset.CustomType });
        }
        return missings;
    }
    public static void RemoveMissingsFromPreset(MarkerPreset preset, MissingsDict missings) {
        if (!missings.Any()) {
            return;
        }
        // Every change below is staged with applyImmediately false, and the preset is pushed once
        // after the loop, so several kinds of removal produce a single API change.
        foreach (var pair in missings) {
            var mode = pair.Key;
            var missingsSet = pair.Value;
            if (!missingsSet.Any()) {
                continue;
            }
            switch (mode) {
                case MissingType.Assignee:
                    // The assignee is cleared only if it still equals the recorded missing value,
                    // so a preset reassigned since the check keeps its new assignee.
                    if (!missingsSet.Contains(preset.Assigned)) {
                        continue;
                    }
                    StampsHelperShared.ChangeNullableAssignee(preset, null, applyImmediately: false);
                    break;
                case MissingType.Watchers:
                    // The watchers set was built with AccountController.EmailEqualityComparer, so
                    // this Contains matches emails by that comparer rather than by plain string
                    // equality.
                    StampsHelperShared.ChangeWatchers(preset, preset.Watchers.FindAll(watcher => !missingsSet.Contains(watcher)), applyImmediately: false);
                    break;
                case MissingType.Tags:
                    StampsHelperShared.ChangeTags(preset, preset.Tags.FindAll(tag => !missingsSet.Contains(tag)), applyImmediately: false);
                    break;
                case MissingType.CustomType:
                    // Unlike the assignee, the custom type is cleared without comparing it to the
                    // recorded value.
                    StampsHelperShared.ChangeNullableCustomType(preset, null, applyImmediately: false);
                    break;
                default:
                    break;
            }
        }
        // This runs even when every set was empty, as long as the dictionary itself had entries.
        Marker.api.Presets.Change(new List<MarkerPreset>{preset});
    }

    private static bool HasMissingTags(ICollection<string> tags) {
        var markers2 = Singleton<Markers2>.Instance;
        return tags != null && tags.Any(x => !markers2.TagExists(x));
    }

    private static bool HasMissingUsers(ICollection<string> emails) {
        if (emails == null) {
            return false;
        }
        return emails.Any(x => !CheckUserExists(x));
    }

    private static HashSet<string> FindMissingTags(ICollection<string> tags) {
        // Tags use the default string comparer, so tag matching is case-sensitive exact equality.
        var missingTags = new HashSet<string>();
        if (tags != null) {
            var markers2 = Singleton<Markers2>.Instance;
            missingTags.UnionWith(tags.Where(x => !markers2.TagExists(x)));
        }
        return missingTags;
    }
    private static HashSet<string> FindMissingUsers(ICollection<string> emails) {
        // Duplicate emails, and the later Contains checks in RemoveMissingsFromPreset, follow
        // AccountController.EmailEqualityComparer.
        var missingEmails = new HashSet<string>(AccountController.EmailEqualityComparer);
        if (emails != null) {
            missingEmails.UnionWith(emails.Where(x => !CheckUserExists(x)));
        }
        return missingEmails;
    }

    /// <summary>
    /// Null or empty emails count as existing. Otherwise FindUser must find the email, or IsSelf
    /// must accept it.
    /// </summary>
    private static bool CheckUserExists(string email) {
        if (string.IsNullOrEmpty(email)) {
            return true;
        }
        return Singleton<AccountController>.Instance.FindUser(email) != null || AccountController.IsSelf(email);
    }
}
