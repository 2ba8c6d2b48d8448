// Written from its callers: the message box as shared code reaches it (SingletonShared<IMessageBoxPopup>; MessageBoxPopup).
using System;
using Styles;
using RememberChoiceParams = IMessageBoxWithRememberedChoiceAsync.RememberChoiceParams;

public interface IMessageBoxPopup
{
    void ShowConfirmation(string message, Action<bool> _callback);
    void ShowConfirmation(string message, string titleOk, string titleCancel, Action<bool> _callback);
    void ShowError(Action<bool> _callback, string message, params object[] args);
    void ShowError(string message, params object[] args);
    void ShowError(string message, string buttonTitle, Action reaction);
    void ShowInformation(Action<bool> _callback, string message, params object[] args);
    void ShowInformation(string message, params object[] args);
    void ShowInformation(string message, string buttonTitle, Action reaction);
    void ShowMessage(string message, @async.InterruptionViewParams viewParams);
    void ShowMessage(string message, @async.InterruptionViewParams viewParams, RememberChoiceParams rememberChoiceParams);
    void ShowMessage(string message, MessageBoxContext viewContext);
    void ShowMessage(string message, MessageBoxContext viewContext, RememberChoiceParams rememberChoiceParams);
    void ShowWarning(Action<bool> _callback, string message, params object[] args);
    void ShowWarning(string message, params object[] args);
    void ShowWarning(string message, string buttonTitle, Action reaction);
    void ShowWarning(string header, string text, string button, Action onOk, string cancel, Action cancelCallback);
    void ApplyDecision(@async.UserDecisionEnum decision);
}
