using System.Linq;
using Localization;
using ui6;
using ImporterLogic = ui6.ImporterLogic;
using ui6.ConflictResolve;
using vim;
using System.Collections.Generic;
using ui.common;
using ui5;

public sealed class CategoriesConflictResolver : PresetsConflictResolverBase {
    public CategoriesConflictResolver(ImporterLogic.RegisterPresetStrategy registerPresetStrategy) :
        base(registerPresetStrategy) {
    }

    /// <summary>
    /// The skip text counts presets in AllPresets whose ParentGUID equals the conflicted category's
    /// GUID, so it reports how many child templates would be skipped with it. The suggested name is
    /// computed here and again on resolve, each time against the categories present at that moment.
    /// </summary>
    protected override StampsPresetConflictData GetConflictData(StampPresetConflict conflict) {
        var uniqueCategoryName = GetUniqueCategoryName(conflict.ConflictedPreset.title);
        var count = AllPresets.Count(x => object.Equals(conflict.ConflictedPreset.GUID, x.ParentGUID));
        var locImpl = LocalizationImpl.Instance;
        return new StampsPresetConflictData {
                ConflictTitle = locImpl.Localize("There is already category with the same name"),
                SkipText =
                        string.Format(locImpl.Localize("<b>Skip</b> (new) {0} and {1} child Templates"),
                                conflict.ConflictedPreset.title, count),
                ImportText =
                        string.Format(locImpl.Localize("<b>Import</b> (new) {0} <b>as</b> {1}"),
                                conflict.ConflictedPreset.title, uniqueCategoryName),
                ConflictText = conflict.ConflictedPreset.title,
                ApplyToAllText = locImpl.Localize("Apply the similar choice for the next {0} category conflicts")
        };
    }

    /// <summary>
    /// Renames the incoming preset in place and returns that same object.
    /// </summary>
    protected override MarkerPreset ResolveConflictInternal(StampPresetConflict conflict) {
        conflict.ConflictedPreset.title = GetUniqueCategoryName(conflict.ConflictedPreset.title);
        return conflict.ConflictedPreset;
    }

    /// <summary>
    /// Appends 1, 2, 3 and so on to the name until the result is not an existing category name. The
    /// bare name is never returned. Example: with "Walls1" taken, "Walls" becomes "Walls2". The
    /// loop also stops when the counter reaches int.MaxValue.
    /// </summary>
    private string GetUniqueCategoryName(string oldName) {
        var uniqueNames = new HashSet<string>(aux.LSingleton<Stamps>.Instance.GetCategories().Select(x => x.nameStr));
        var i = 1;
        string resultName;
        do {
            resultName = oldName + i;
            i++;
        } while (uniqueNames.Contains(resultName) && i != int.MaxValue);

        return resultName;
    }
}

/// <summary>
/// Resolves abbreviation clashes by giving the incoming stamp the first free three-character
/// abbreviation. It tries the digits "000" to "999" first, then three-letter codes.
/// </summary>
public sealed class StampConflictResolver : PresetsConflictResolverBase {
    private const int CaptionSize = 3;
    private const int MaxFormatNumber = 1000;
    private const int AlphaStart = 65;
    private const int AlphaSize = 26;
    private const int MaxNumberSize = 17576;

    public StampConflictResolver(ImporterLogic.RegisterPresetStrategy registerPresetStrategy) :
        base(registerPresetStrategy) {
    }

    /// <summary>
    /// The import text shows the result that ResolveConflictInternal produces: "new abbreviation -
    /// old abbreviation title".
    /// </summary>
    protected override StampsPresetConflictData GetConflictData(StampPresetConflict conflict) {
        var stampPreset = conflict.ConflictedPreset;
        var uniqueStampAbbr = GetUniqueStampAbbr(stampPreset.StampAbbr);
        var newAbbrAndTitle = $"{uniqueStampAbbr} - {stampPreset.StampAbbr} {stampPreset.title}";
        var newTextTitle = $"{stampPreset.StampAbbr} - {stampPreset.title}";
        var existName = $"{conflict.ExistPreset.StampAbbr} - {conflict.ExistPreset.title}";
        var locImpl = LocalizationImpl.Instance;
        return new StampsPresetConflictData {
                ConflictTitle = locImpl.Localize("There is already a template with the same abbreviation"),
                ImportText =
                        string.Format(locImpl.Localize("<b>Import</b> (new) {0} <b>as</b> {1}"),
                                newTextTitle, newAbbrAndTitle),
                SkipText =
                        string.Format(locImpl.Localize("<b>Skip</b> (new) {0}"),
                                conflict.ConflictedPreset.title),
                ConflictText =
                        string.Format(locImpl.Localize("Existing template: (ex) {0}"),
                                existName),
                SecondConflictText =
                        string.Format(locImpl.Localize("Imported template: (new) {0}"),
                                newTextTitle),
                ApplyToAllText = locImpl.Localize("Apply the similar choice for the next {0} template conflicts")
        };
    }

    protected override MarkerPreset ResolveConflictInternal(StampPresetConflict conflict) {
        var preset = conflict.ConflictedPreset;
        var newAbbr = GetUniqueStampAbbr(preset.StampAbbr);
        // When every candidate abbreviation is taken, the resolver returns null instead of a
        // preset.
        if (string.IsNullOrEmpty(newAbbr)) {
            return null;
        }
        //  Stamp abbr added to title because in the core(or revit plugin) the stamps resolves by abbr and title
        preset.title = $"{preset.StampAbbr} {preset.title}";
        preset.StampAbbr = newAbbr;
        return preset;
    }

    /// <summary>
    /// Candidates 0 to 999 become zero-padded digits. Higher indexes have 1000 subtracted and are
    /// turned into letters. Each candidate is tested in order against all current stamp
    /// abbreviations, and the first free one wins.
    /// </summary>
    private string GetUniqueStampAbbr(string oldName) {
        var uniqueAbbrs = new HashSet<string>(aux.LSingleton<Stamps>.Instance.GetStamps().Select(x => x.ABR));
        for (var i = 0; i < MaxNumberSize; i++) {
            var newAbbr = i < MaxFormatNumber
                    ? i.ToString("D3")
                    : ConvertNumberToChars(i - MaxFormatNumber, CaptionSize);
            if (!uniqueAbbrs.Contains(newAbbr)) {
                return newAbbr;
            }
        }

        return null;
    }

    /// <summary>
    /// Writes the number in base 26 from the rightmost character leftward, with 0 as 'A'. Example:
    /// 27 gives 1 ('B') on the right, then 1 ('B'), then 0 ('A'), so the result is "ABB". Digits
    /// beyond the given size are dropped.
    /// </summary>
    private string ConvertNumberToChars(int number, int size) {
        var specialNumber = new System.Text.StringBuilder(new string(' ', size));
        for (var i = size - 1; i >= 0; i--) {
            specialNumber[i] = (char) (AlphaStart + number % AlphaSize);
            number /= AlphaSize;
        }

        return specialNumber.ToString();
    }
}
