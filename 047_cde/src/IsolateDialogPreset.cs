/*
 * Holds the title, the four button captions and the statistic action recorded for each choice of
 * one isolate dialog.
 */
using vim;

public class IsolateDialogPreset
{
    public string Title;
    public string DecisionIntersect;
    public string DecisionCombine;
    /// <summary>
    /// Left null or empty, this makes the dialog show three buttons with no Override choice.
    /// </summary>
    public string DecisionOverride;
    public string DecisionCancel;

    public StatActionType DecisionActionTypeIntersect;
    public StatActionType DecisionActionTypeCombine;
    public StatActionType DecisionActionTypeOverride;
    public StatActionType DecisionActionTypeCancel;
}
