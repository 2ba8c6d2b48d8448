/*
 * Builds the isolate dialog presets for the selection, search-set and appearance flows. The
 * presets share localized button captions and differ in title and statistic action types. They are
 * passed to ShowIsolateSelectOptionsDialogStrategy, which lays out the buttons and records the
 * matching statistic.
 */
using aux;
using settings;
using Styles;
using vim;

public static class IsolateDialogProvider
{
    /// <summary>
    /// These are expression-bodied, so each preset build looks the caption up again and picks up
    /// the current language.
    /// </summary>
    private static string IntersectLocale => "Popup.IsolateDialog.Button.Intersect".LocalizeString();
    private static string CombineLocale => "Popup.IsolateDialog.Button.Combine".LocalizeString();
    private static string OverrideLocale => "Popup.IsolateDialog.Button.Override".LocalizeString();
    private static string CancelLocale => "Popup.IsolateDialog.Button.Cancel".LocalizeString();

    public static IsolateDialogPreset GetSelectionPreset()
    {
        return new IsolateDialogPreset()
        {
            Title = "Popup.IsolateDialog.Selection.Title".LocalizeString(),
            DecisionIntersect = IntersectLocale,
            DecisionCombine = CombineLocale,
            DecisionOverride = OverrideLocale,
            DecisionCancel = CancelLocale,
            
            DecisionActionTypeIntersect = StatActionType.IsolateActionIntersect,
            DecisionActionTypeCombine = StatActionType.IsolateActionCombine,
            DecisionActionTypeOverride = StatActionType.IsolateActionOverride,
            DecisionActionTypeCancel = StatActionType.IsolateActionCancel,
        };
    }
    
    public static IsolateDialogPreset GetSearchSetPreset()
    {
        return new IsolateDialogPreset
        {
            Title = "Popup.IsolateDialog.SearchSet.Title".LocalizeString(),
            DecisionIntersect = IntersectLocale,
            DecisionCombine = CombineLocale,
            DecisionOverride = OverrideLocale,
            DecisionCancel = CancelLocale,

            DecisionActionTypeIntersect = StatActionType.IsolateActionFromSetIntersect,
            DecisionActionTypeCombine = StatActionType.IsolateActionFromSetCombine,
            DecisionActionTypeOverride = StatActionType.IsolateActionFromSetOverride,
            DecisionActionTypeCancel = StatActionType.IsolateActionFromSetCancel,
        };
    }
    
    /// <summary>
    /// DecisionOverride is left unset, so the dialog strategy shows only Combine, Intersect and
    /// Cancel. Override can never be chosen here, and DecisionActionTypeOverride keeps the enum's
    /// default value.
    /// </summary>
    public static IsolateDialogPreset GetAppearancePreset()
    {
        return new IsolateDialogPreset()
        { 
            Title = "Popup.IsolateDialog.Appearance.Title".LocalizeString() ,
            DecisionIntersect = IntersectLocale,
            DecisionCombine = CombineLocale, 
            DecisionCancel = CancelLocale,
            
            DecisionActionTypeIntersect = StatActionType.IsolateActionFromByAppearanceIntersect,
            DecisionActionTypeCombine = StatActionType.IsolateActionFromByAppearanceCombine,
            DecisionActionTypeCancel = StatActionType.IsolateActionFromByAppearanceCancel,
            
        };
    }
}
