/*
 * Shows the isolate options message box for a preset, turns the pressed button into an
 * IsolateDialogResult and records the preset's statistic for that result. A preset with a
 * non-empty DecisionOverride gets four buttons: Override, Combine, Intersect and Cancel. Any other
 * preset gets three: Combine, Intersect and Cancel. The button order set in
 * CreateMessageBoxContext and the mapping in UserDecisionToIsolateDialogResult rely on each other,
 * so changing one means changing the other.
 */
using System;
using System.Threading.Tasks;
using aux;
using static IMessageBoxPopup;
using static ShowMessageBoxStrategy;
using Styles;
using vim;
using static Styles.eButtonStyle;
using static Styles.eMessageBoxHeaderType;
using Styles;

public static class ShowIsolateSelectOptionsDialogStrategy
{
    /// <summary>
    /// Built once, when the class is first used, from the message box popup singleton at that
    /// moment.
    /// </summary>
    private static readonly ShowMessageBoxStrategy showMessageBoxStrategy = new(SingletonShared<IMessageBoxPopup>.Instance);

    /// <summary>
    /// A statistic is recorded for every outcome, including Cancel.
    /// </summary>
    public static async Task<IsolateDialogResult> ShowDialogAndSendStatistic(IsolateDialogPreset preset)
    {
        var dialogResult = await ShowDialog(preset);
        Statistics.AddStat(GetStatActionTypeFor(dialogResult, preset));
        return dialogResult;
    }

    private static async Task<IsolateDialogResult> ShowDialog(IsolateDialogPreset preset)
    {
        var messageBoxContext = CreateMessageBoxContext(preset);
        var userDecision = await showMessageBoxStrategy.ShowDialog(preset.Title, messageBoxContext);
        return UserDecisionToIsolateDialogResult(userDecision, preset);
    }
    
    private static MessageBoxContext CreateMessageBoxContext(IsolateDialogPreset preset)
    {
        var messageBoxContext = new MessageBoxContext
        {
            HeaderContext = new MessageBoxHeader(Warning),
        };
        
        // Button positions here must match the switch cases in UserDecisionToIsolateDialogResult.
        if (!string.IsNullOrEmpty(preset.DecisionOverride))
        {
            messageBoxContext.Button1= (new MessageBoxButton(preset.DecisionOverride, style: Tetriary));
            messageBoxContext.Button2 = (new MessageBoxButton(preset.DecisionCombine, style: Tetriary)); 
            messageBoxContext.Button3 = (new MessageBoxButton(preset.DecisionIntersect, style: Tetriary)); 
            messageBoxContext.Button4 = (new MessageBoxButton(preset.DecisionCancel, style: Tetriary));
        }
        else
        {
            messageBoxContext.Button1 = (new MessageBoxButton(preset.DecisionCombine, style: Tetriary));
            messageBoxContext.Button2 = (new MessageBoxButton(preset.DecisionIntersect, style: Tetriary));
            messageBoxContext.Button3 = (new MessageBoxButton(preset.DecisionCancel, style: Tetriary));
        }

        return messageBoxContext;
    }

    /// <summary>
    /// Any result not listed below maps to Cancel. In the three-button layout, Button3 is Cancel
    /// and lands in the default branch.
    /// </summary>
    private static IsolateDialogResult UserDecisionToIsolateDialogResult(
        UserDialogResultEnum decisionEnum,
        IsolateDialogPreset preset)
    {
        // We have in dialog now 2 or 3 buttons so we need to support both
        if (!string.IsNullOrEmpty(preset.DecisionOverride))
        {
            switch (decisionEnum)
            {
                case UserDialogResultEnum.Button1: return IsolateDialogResult.Override;
                case UserDialogResultEnum.Button2: return IsolateDialogResult.Combine;
                case UserDialogResultEnum.Button3: return IsolateDialogResult.Intersect;
                default: return IsolateDialogResult.Cancel;
            }
        }
        else
        {
            switch (decisionEnum)
            {
                case UserDialogResultEnum.Button1: return IsolateDialogResult.Combine;
                case UserDialogResultEnum.Button2: return IsolateDialogResult.Intersect;
                default: return IsolateDialogResult.Cancel;
            }
        }
    }

    /// <summary>
    /// Cancel, and any value not listed, uses the preset's cancel action type.
    /// </summary>
    private static StatActionType GetStatActionTypeFor(
        IsolateDialogResult isolateDialogResult,
        IsolateDialogPreset dialogPreset)
    {
        switch (isolateDialogResult)
        {
            case IsolateDialogResult.Intersect:
                return dialogPreset.DecisionActionTypeIntersect;
            case IsolateDialogResult.Combine:
                return dialogPreset.DecisionActionTypeCombine;
            case IsolateDialogResult.Override:
                return dialogPreset.DecisionActionTypeOverride;
            default:
                return dialogPreset.DecisionActionTypeCancel;
        }
    }
    
    public enum IsolateDialogResult
    {
        Intersect,
        Combine,
        Override,
        Cancel
    }
}
