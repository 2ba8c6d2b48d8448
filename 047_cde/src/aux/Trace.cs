/*
 * Routes user-facing errors, warnings, information and confirmations to whichever presenter is
 * available. Each static entry point first checks the singleton Instance for an attached
 * interruption view, then a subscriber of the matching static event, and last the shared
 * IMessageBoxPopup. The instance methods show through the interruption view when one is set and
 * through the popup otherwise. Confirmation answers reach callers either through a handler or
 * through DecisionReceiver, which EmulateUserAction can also drive.
 */
using System;
using @async;
using UnityEngine;

namespace aux
{
    public sealed class Trace : IInterruptHandler
    {
        /// <summary>
        /// A host that presents messages itself subscribes here; once a receiver is attached, the
        /// popup fallback for that kind is skipped.
        /// </summary>
        public static event Action<string, string> ErrorReceiver;
        public static event Action           ClearReceiver;
        public static event Action<string, string> InformationReceiver;
        public static event Action<string, string> WarningReceiver;
        public static event Action<string, string, string, Action<bool>> ConfirmationReceiver;
        public static event Action<UserDecisionEnum> DecisionReceiver;

        public static void Clear()
        {
            ClearReceiver?.Invoke();
        }

        public static void Error(string message)
        {
            Error(message, UserText.OK);
        }
        
        /// <summary>
        /// An interruption view takes precedence over ErrorReceiver; it is given a null reaction,
        /// so closing it triggers no callback.
        /// </summary>
        public static void Error(string message, string buttonTitle)
        {
            if (Instance.InterruptionView != null)
            {
                Instance.Error(message, buttonTitle, null);
                return;
            }

            if (ErrorReceiver == null)
                SingletonShared<IMessageBoxPopup>.Instance.ShowError(message);
            else
                ErrorReceiver(message, buttonTitle);
        }
        
        /// <summary>
        /// With an interruption view, a warning is shown through Information, not through
        /// ShowWarning.
        /// </summary>
        public static void Warning(string message)
        {
            if (Instance.InterruptionView != null)
            {
                Instance.Information(message, UserText.OK, null);
                return;
            }

            if (WarningReceiver == null)
                SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(message);
            else
                WarningReceiver(message, UserText.OK);
        }

        public static void Information(string message)
        {
            Information(message, UserText.OK);
        }
        
        /// <summary>
        /// Without a view, InformationReceiver is tried, then WarningReceiver, and only then the
        /// popup, which does not take buttonTitle.
        /// </summary>
        public static void Information(string message, string buttonTitle)
        {
            if (Instance.InterruptionView != null)
            {
                Instance.Information(message, buttonTitle, null);
                return;
            }

            if (InformationReceiver != null)
                InformationReceiver(message, buttonTitle);
            else
            if (WarningReceiver != null)
                WarningReceiver(message, buttonTitle);
            else
                SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(message);
        }

        /// <summary>
        /// Without a handler, the answer is reported through DecisionReceiver: continue or Return
        /// gives Ok, while cancel, Escape or native back gives No. The receiver and popup paths get
        /// no callback.
        /// </summary>
        public static void Confirmation(string message, string titleContinue, string titleCancel)
        {
            if (Instance.InterruptionView != null)
            {
                var viewParams = new InterruptionViewParams
                {
                    iconType = IconTypeEnum.Confirmation,
                    DecisionTitle1 = titleContinue,
                    DecisionReaction1 = () => DecisionReceiver?.Invoke(UserDecisionEnum.Ok),
                    DecisionHotkey1 = KeyCode.Return,
                    
                    DecisionTitle2 = titleCancel, 
                    DecisionReaction2 = () => DecisionReceiver?.Invoke(UserDecisionEnum.No),
                    DecisionHotkey2 = KeyCode.Escape,
                    
                    NativeBackAction = () => DecisionReceiver?.Invoke(UserDecisionEnum.No)
                };
                    
                Instance.Confirmation(message, viewParams);
                return;
            }

            if (ConfirmationReceiver == null)
                SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(message, null);
            else
                ConfirmationReceiver(message, titleContinue, titleCancel, null);
        }

        /// <summary>
        /// Same routing as the overload above, but the answer goes to handler: true for continue or
        /// Return, false for cancel, Escape or native back.
        /// </summary>
        public static void Confirmation(string message, string titleContinue, string titleCancel, Action<bool> handler)
        {
            if (Instance.InterruptionView != null)
            {
                var viewParams = new InterruptionViewParams
                {
                    iconType = IconTypeEnum.Confirmation,
                    DecisionTitle1 = titleContinue,
                    DecisionReaction1 = () => handler(true),
                    DecisionHotkey1 = KeyCode.Return,
                    
                    DecisionTitle2 = titleCancel, 
                    DecisionReaction2 = () => handler(false),
                    DecisionHotkey2 = KeyCode.Escape,
                    
                    NativeBackAction = () => handler(false)
                };
                    
                Instance.Confirmation(message, viewParams);
                return;
            }

            if (ConfirmationReceiver == null)
                SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(message, titleContinue, titleCancel, handler);
            else
                ConfirmationReceiver(message, titleContinue, titleCancel, handler);
        }

        /// <summary>
        /// Feeds a decision as if the user had chosen it: to DecisionReceiver subscribers when
        /// there are any, otherwise to the popup.
        /// </summary>
        public static void EmulateUserAction(UserDecisionEnum decision)
        {
            if (DecisionReceiver == null)
                SingletonShared<IMessageBoxPopup>.Instance.ApplyDecision(decision);
            else
                DecisionReceiver(decision);
        }

        /// <summary>
        /// Every static method reads InterruptionView through this LSingleton instance, so
        /// attaching a view changes routing everywhere.
        /// </summary>
        public static Trace Instance { get { return LSingleton<Trace>.Instance; } }

        IInterruptionView currentView;
        /// <summary>
        /// Assigning the same reference again does nothing; a real change is logged with the old
        /// and new view.
        /// </summary>
        public IInterruptionView InterruptionView
        {
            set
            {
                if (ReferenceEquals(currentView, value))
                    return;
                var prevValue = currentView;
                currentView = value;
                DebugConsole.Log("..... Interaption view was changed {0} => {1}", prevValue, currentView);
            }
            get { return currentView; }
        }
        
        /// <summary>
        /// The popup path wraps reaction in a lambda that discards the popup's argument.
        /// </summary>
        public void Error(string message, string buttonTitle, Action reaction)
        {
            if (InterruptionView != null)
                InterruptionView.ShowError(message, buttonTitle, reaction);
            else
                SingletonShared<IMessageBoxPopup>.Instance.ShowError(_ => reaction(), message);
        }
        
        /// <summary>
        /// Without a view, a warning uses the popup's ShowInformation.
        /// </summary>
        public void Warning(string message, string buttonTitle, Action reaction)
        {
            if (InterruptionView != null)
                InterruptionView.ShowWarning(message, buttonTitle, reaction);
            else
                SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(_ => reaction(), message);
        }

        public void Information(string message, string buttonTitle, Action reaction)
        {
            if (InterruptionView != null)
                InterruptionView.ShowInformation(message, buttonTitle, reaction);
            else
                SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(_ => reaction(), message);
        }

        /// <summary>
        /// Overwrites iconType with Confirmation on the passed params, whatever the caller set.
        /// </summary>
        public void Confirmation(string message, InterruptionViewParams viewParams)
        {
            viewParams.iconType = IconTypeEnum.Confirmation;
            if (InterruptionView != null)
                InterruptionView.ShowMessage(message, viewParams);
            else
                SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(message, viewParams);
        }

        /// <summary>
        /// Same routing as Confirmation, but the caller's icon is kept.
        /// </summary>
        public void Message(string message, InterruptionViewParams viewParams)
        {
            if (InterruptionView != null)
                InterruptionView.ShowMessage(message, viewParams);
            else
                SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(message, viewParams);
        }
    }
}
