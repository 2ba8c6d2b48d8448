// Written from its callers: the AdvancedAutomationActionType values they name.
public enum AdvancedAutomationActionType
{
    CreateIssue,
    DontCreateIssue,
    Empty,
    None,
    Unknown,
}
