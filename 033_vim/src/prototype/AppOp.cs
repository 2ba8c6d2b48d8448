/*
 * Enums for app operations, their steps, icon kinds, resources and user decisions; each enum's
 * default value is its first member.
 */
namespace prototype;

public enum AppOpEnum2
{
	Unknown = 0,

	AppOpQueueBlock,
	CloudSync,
}

public enum AppOpEnum
{
	Unknown = 0,

	CloudSync,
}

public enum AppOpStepEnum
{
	Default = 0,
	CloudUpdate,
	CloudCommit
}

public enum IconTypeEnum
{
	Information,
	Error,
	Warning,
	Confirmation,
	Success
}

public enum ResourceEnum
{
    App,
    Project,
}

/// <summary>
/// Aliases share a button's value, so a switch cannot tell Ok from Retry or No from Skip.
/// </summary>
public enum UserDecisionEnum
{
    Button1,
    Ok = Button1,
    Yes = Button1,
    Continue = Button1,
    Retry = Button1,

    Button2,
    No = Button2,
    Cancel = Button2,
    Skip = Button2,

    Button3,
    SkippAll = Button3,
}
