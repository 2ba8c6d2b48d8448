namespace async;

using System;
using System.Collections;
using aux;
using amazon.lib;

/// <summary>
/// None is -1 so that a default of 0 means ReadyToStart, not an unset value.
/// </summary>
public enum ExecutionStateEnum
{
	None = -1,
	ReadyToStart = 0,
	InProgress = 1,
	Suspended = 2,
	Completed = 3,
	Terminated = 4,
}

/// <summary>
/// A long task driven as a coroutine through the enumerator that Activate returns.
/// </summary>
public interface IEnumerableProcess : IAsyncProcess
{
	IEnumerator Activate();
	/// <summary>
	/// Settable, so whoever drives the enumerator can move the task between states.
	/// </summary>
	ExecutionStateEnum ExecutionState { get; set; }
	/// <summary>
	/// Callers should check this before calling Terminate.
	/// </summary>
	bool IsAbortable { get; }
	void Terminate();
	event Action OnChanged;
	/// <summary>
	/// Hands back the user's answer to a pending interrupt while the task waits.
	/// </summary>
	void ProvideUserDecision(UserDecisionEnum decision);
}

public interface IAsyncProcess : IDisposable
{
	/// <summary>
	/// Reports progress together with the Operation and Details text meant for display.
	/// </summary>
	float Progress { get; }
	string Operation { get; }
	string Details { get; }
	ResultInfo Result { get; }
	bool IsCompleted { get; }
	/// <summary>
	/// Nullable: it holds nothing when the task gives no object result.
	/// </summary>
	object? ResultObject { get; }
}

public enum IconTypeEnum
{
	Information, Error, Warning, Confirmation, Success, None,
	// the names 044's UIHelper colours interruptions by (a question is a confirmation)
	INFORMATION = Information, ERROR = Error, WARNING = Warning, QUESTION = Confirmation, NULL = None,
	// the other names the viewer's prompts use; Loop is the indexing prompt's own icon
	ICON_INFORMATION = Information, ICON_ERROR = Error, ICON_WARNING = Warning, ICON_CONFIRMATION = Confirmation, ICON_NONE = None,
	Info = Information, system = Information, warning = Warning, eWarning = Warning, Attention = Warning, Exclamation = Warning,
	eConfirmation = Confirmation, Question = Confirmation, Questionmark = Confirmation, eDeny = Error, NoIcon = None, Loop = 6,
}

public interface IInterruptHandler
{
	/// <summary>
	/// Each call reports a message with one button; reaction runs as the response to that button.
	/// </summary>
	void Error(string message, string buttonTitle, Action reaction);
	void Warning(string message, string buttonTitle, Action reaction);
	void Information(string message, string buttonTitle, Action reaction);
	/// <summary>
	/// Confirmations take InterruptionViewParams in place of a single button and reaction.
	/// </summary>
	void Confirmation(string message, InterruptionViewParams viewParams);
}

/// UserDecisionEnum is used instead of bool,
/// because Cancel or Skip should be possible
/// as well as "Same for All" feature
public enum UserDecisionEnum
{
	/// <summary>
	/// Members share values: Ok, Yes, Continue and Retry are all 0, and No, Cancel and Skip are all
	/// 1, so a switch on the value cannot tell names in the same group apart.
	/// </summary>
	None = -1,
	Ok = 0,
	Yes = 0,
	Continue = 0,
	Retry = 0,
	No = 1,
	Cancel = 1,
	Skip = 1,
	Terminate = 2,
	/// <summary>
	/// Value 3 applies one answer to every later prompt.
	/// </summary>
	SkippAll = 3,
	// the viewer's names: the first, second and third button, a prompt closed without an answer (None)
	OK = Ok, Save = Ok, Decision1 = Ok, DECISION1 = Ok, DECISION_1 = Ok, USER_DECISION_1 = Ok, eFirstDecision = Ok, Option1 = Ok,
	DontSave = No, AlternateDecision = No, CANCEL = Cancel, Decision2 = No, DECISION2 = No, USER_DECISION_2 = No, eSecondDecision = No, Option2 = No,
	Reject = Terminate, Abort = Terminate, ABORT = Terminate, Decision3 = Terminate, DECISION3 = Terminate, USER_DECISION_3 = Terminate, eThirdDecision = Terminate, Option3 = Terminate,
	USER_DECISION_CANCELED = None, eCanceled = None, Unobtainable = None, Other = None,
	YES = Yes, UserOK = Ok, FirstOption = Ok, FIRST_DECISION = Ok, Story1Result = Ok, SecondOption = No, Hotkey1 = Terminate, UserCancel = None,
}

public interface IInterruptionView
{
	void ShowError(string message, string buttonTitle, Action reaction);
	void ShowWarning(string message, string buttonTitle, Action reaction);
	void ShowInformation(string message, string buttonTitle, Action reaction);
	void ShowMessage(string message, InterruptionViewParams viewParams);
	/// <summary>
	/// Clears whatever messages the view is showing.
	/// </summary>
	void Clear();
}
