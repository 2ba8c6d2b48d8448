/*
 * Holds the state of a two-factor login step for the email and google methods and drives its
 * server requests. The UI reads the evented properties and listens to OnChanged, which fires
 * whenever any of them or IsAnyProcessActive changes. The public request methods go through
 * runAsyncOperationAsync, which lets only one request run at a time and logs failures instead of
 * throwing them. A successful code check hands the result to the caller's callback, and failures
 * become localized text in ErrorMessage. Tick must be called every frame to count down the resend
 * blocker.
 */
using amazon.lib;
using AppOp = vim.AppOp;
using aux;
using System;
using System.Threading.Tasks;
using UnityEngine;
using vim;

namespace tfa
{
    public sealed class TwoFactorAuthenticationModel
    {
        public const string EMAIL_ID = "email";
        public const string GOOGLE_ID = "google";

#pragma warning disable IDE1006 // Naming Styles

        public event Action OnChanged;

        private void FireOnChaned()
        {
            OnChanged?.Invoke();
        }

        public event Action OnInvalidated;

        private void FireOnInvalidated()
        {
            OnInvalidated?.Invoke();
        }

#pragma warning restore IDE1006 // Naming Styles

        /// <summary>
        /// Current method ID. Setting it fires OnChanged and resets ResendCodeBlockerTimer to 59
        /// for email and to 0 otherwise.
        /// </summary>
        public readonly EventedProperty<string>
            AuthentificationMethod;

        /// <summary>
        /// Key sent with the check and resend requests. It is replaced when the method changes.
        /// </summary>
        public readonly EventedProperty<string>
            AuthentificationKey;

        public readonly EventedProperty<string>
            ErrorMessage;

        /// <summary>
        /// Code typed by the user. Any change to it clears ErrorMessage.
        /// </summary>
        public readonly EventedProperty<string>
            Code;

        private readonly string login;
        private readonly ServerNode serverNode;
        /// <summary>
        /// Used only for the method-change request.
        /// </summary>
        private readonly char[] password;
        private readonly bool doesRememberMe;

        /// <summary>
        /// Seconds the user must wait before asking for another email code.
        /// </summary>
        private const float
            RESEND_CODE_BLOCKER_INTERVAL = 59f;

        public readonly EventedProperty<float>
            ResendCodeBlockerTimer = new EventedProperty<float>();

        public readonly EventedProperty<string>
            ActivityIndidicatorDescription = new EventedProperty<string>();

        private bool isAnyProcessActive;

        /// <summary>
        /// The setter fires OnChanged only on a real change, so repeated assignments of the same
        /// value stay silent.
        /// </summary>
        public bool IsAnyProcessActive
        {
            get => this.isAnyProcessActive;
            private set
            {
                if (this.isAnyProcessActive == value)
                    return;

                this.isAnyProcessActive = value;

                this.FireOnChaned();
            }
        }

        /// <summary>
        /// The handlers are attached before AuthentificationMethod.Value is set at the end, so that
        /// assignment starts the resend timer for email. ResendCodeBlockerTimer and
        /// ActivityIndidicatorDescription come from field initializers, which run before this body.
        /// </summary>
        private TwoFactorAuthenticationModel(string method, string key, string login, char[] password, ServerNode serverNode,
            bool doesRememberMe)
        {
            this.AuthentificationMethod = new EventedProperty<string>();

            this.AuthentificationMethod.OnChanged += (string value) =>
            {
                if (this.ResendCodeBlockerTimer != null)
                    this.ResendCodeBlockerTimer.Value = value == EMAIL_ID ? RESEND_CODE_BLOCKER_INTERVAL : 0;

                this.FireOnChaned();
            };

            // Created with its initial value rather than assigned, so no change is reported for
            // it.
            this.AuthentificationKey = new EventedProperty<string>(key);

            this.AuthentificationKey.OnChanged += (string value) =>
            {
                this.FireOnChaned();
            };


            this.ErrorMessage = new EventedProperty<string>();

            this.ErrorMessage.OnChanged += (string value) =>
            {
                this.FireOnChaned();
            };

            ResendCodeBlockerTimer.OnChanged += (float value) =>
              {
                  this.FireOnChaned();
              };

            this.Code = new EventedProperty<string>(string.Empty);

            this.Code.OnChanged += (string value) =>
            {
                this.ErrorMessage.Value = string.Empty;
                this.FireOnChaned();
            };

            ActivityIndidicatorDescription.OnChanged += (string value) =>
                {
                    this.FireOnChaned();
                };

            this.AuthentificationMethod.Value = method;
            this.login = login;
            this.password = password;
            this.serverNode = serverNode;
            this.doesRememberMe = doesRememberMe;
        }

        /// <summary>
        /// Only "email" and "google" build a model. Any other method, including null, returns null,
        /// which callers must check.
        /// </summary>
        public static TwoFactorAuthenticationModel Create(string method, string key, string login, char[] password,
            ServerNode serverNode, bool doesRememberMe)
        {
            switch (method)
            {
                case EMAIL_ID:
                case GOOGLE_ID:
                    return new TwoFactorAuthenticationModel(method, key, login, password, serverNode, doesRememberMe);
            }

            return default;
        }

        /// <summary>
        /// Single-flight guard: a call made while another is running is dropped with a warning. An
        /// exception is logged, and the flag is still cleared so later requests can run.
        /// </summary>
        private async Task runAsyncOperationAsync(Func<Task> action)
        {
            if (!IsAnyProcessActive)
            {
                IsAnyProcessActive = true;

                try
                {
                    await action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }

                IsAnyProcessActive = false;
            }
            else
            {
                Debug.LogWarning("An operation is in progress. Can't send another async request...");
            }
        }

        private void ResetInformation()
        {
            this.ErrorMessage.Value = string.Empty;
            this.ActivityIndidicatorDescription.Value = string.Empty;
        }

        /// <summary>
        /// Maps google to email. Email, like any other value, stays unchanged.
        /// </summary>
        private static string DetermineNextMethod(string currentMethod)
        {
            return currentMethod switch
            {
                GOOGLE_ID => EMAIL_ID,
                _ => currentMethod,
            };
        }

        /// <summary>
        /// The returned task is passed to HandleExceptions rather than awaited, so this call
        /// returns before the request finishes.
        /// </summary>
        public void SendCheckRequest(Action<Result> successAction, int debugDelay = 0)
        {
            runAsyncOperationAsync(() => SendCheckRequestAsync(successAction, debugDelay))
                .HandleExceptions();
        }

        private async Task SendCheckRequestAsync(Action<Result> successAction, int debugDelay)
        {
            this.ResetInformation();

            this.ActivityIndidicatorDescription.Value = UserText.GetLocalizedString("Login.2FA.CodeConfirming");

            if (debugDelay > 0)
                await Task.Delay(debugDelay);

            var info = await AppOp.Exec.App<ResultInfo>("Request2faAsync",
                (context) =>
                    RevisionControl.Request2faAsync(context, this.login, this.serverNode, this.doesRememberMe,
                    this.AuthentificationKey.Value, this.Code.Value, this.AuthentificationMethod.Value),
                    RevisionControl.ProcessAsyncExceptionInfo);

            // AccountConfigurationChanged also counts as authorized and is passed to successAction
            // so the caller can react to it.
            if (info.IsOk || info.res == Result.AccountConfigurationChanged)
            {
                Debug.Log("user successfully authorized");

                successAction?.Invoke(info.res);
            }
            else
            {
                // Code is cleared before ErrorMessage is set because changing Code clears
                // ErrorMessage. Reversing the order would erase the new message.
                this.Code.Value = string.Empty;
                this.ErrorMessage.Value = error2string(info);
            }
        }

        /// <summary>
        /// Google users are switched to email codes through a server request, and email users get
        /// the support mail link. Any other method does nothing.
        /// </summary>
        public void SendSupportRequest()
        {
            switch (this.AuthentificationMethod.Value)
            {
                case GOOGLE_ID:
                {
                    runAsyncOperationAsync(SendChangeAuthenticationMethodRequest).HandleExceptions();
                    return;
                }
                case EMAIL_ID:
                {
                    this.ContactTechnicalSupport();
                    return;
                }
            }
        }

        private async Task SendChangeAuthenticationMethodRequest()
        {
            this.ResetInformation();

            this.ActivityIndidicatorDescription.Value = UserText.GetLocalizedString("Login.2FA.ChangingAuthMethod");

            int delay = PlatformHelperShared.AreExtraDelaysAllowed ? 200 : 0;

            if (delay > 0)
                await Task.Delay(delay);

            var newMethod = DetermineNextMethod(this.AuthentificationMethod.Value);

            // Sends the stored password rather than a code. On an exception it yields the
            // processed error with an empty key.
            var (info, key) = await vim.AppOp.Exec.App<ValueTuple<ResultInfo, string>>("Request2faOneTimeAsync",
            (context) =>
                RevisionControl.Request2faOneTimeAsync(context, this.login, this.password, newMethod),
            (ex) => (RevisionControl.ProcessAsyncExceptionInfo(ex), string.Empty));

            if (info.IsOk)
            {
                // Setting the method first restarts the resend timer for email. The new key is
                // then stored for later check and resend requests.
                this.AuthentificationMethod.Value = newMethod;
                this.AuthentificationKey.Value = key;
            }
            else
            {
                this.ErrorMessage.Value = error2string(info);
            }
        }

        /// <summary>
        /// Opens a mail link to support through the platform helper.
        /// </summary>
        private void ContactTechnicalSupport()
        {
            UnityHelpersShared.OpenURL("mailto:support@vendor.example");
        }

        public void SendResentCodeRequest()
        {
            runAsyncOperationAsync(SendResendCodeRequestAsync).HandleExceptions();
        }

        private async Task SendResendCodeRequestAsync()
        {
            this.ResetInformation();

            this.ActivityIndidicatorDescription.Value = UserText.GetLocalizedString("Login.2FA.ResendingCode");

            int delay = PlatformHelperShared.AreExtraDelaysAllowed ? 200 : 0;

            if (delay > 0)
                await Task.Delay(delay);

            var info = await vim.AppOp.Exec.App<ResultInfo>("Request2faResendAsync", (context) 
                => RevisionControl.Request2faResendAsync(context, this.AuthentificationKey.Value), RevisionControl.ProcessAsyncExceptionInfo);

            // A successful resend restarts the 59-second wait.
            if (info.IsOk)
                this.ResendCodeBlockerTimer.Value = RESEND_CODE_BLOCKER_INTERVAL;
            else
                this.ErrorMessage.Value = error2string(info);
        }

        /// <summary>
        /// Counts down by the frame time while the value is positive. Once it reaches or passes
        /// zero, the next tick sets it to exactly 0.
        /// </summary>
        public void Tick()
        {
            this.ResendCodeBlockerTimer.Value =
                this.ResendCodeBlockerTimer.Value > 0
                ? this.ResendCodeBlockerTimer.Value -= Time.deltaTime
                : 0;
        }

        /// <summary>
        /// Maps known results to specific localized messages. Every other result is wrapped in a
        /// localized "Operation failed" line that carries the reason from SkipContextBase.
        /// </summary>
        private string error2string(ResultInfo info)
        {
            switch (info.res)
            {
                case Result.NotValidated:
                case Result.ConnectionExpired:
                {
                    // note: these aren't allowed here, just a fallback

                    return SkipContextBase.GetReason(info.res, string.Empty);
                }
                case Result.NoAccess:
                case Result.InconsistentData:
                {
                    return UserText.GetLocalizedString("Login session expired. Please re-login.");
                }
                case Result.BadValidationFormat:
                {
                    return UserText.GetLocalizedString("Entered value doesn't match accepted format");
                }
                case Result.AuthenticationFailed:
                {
                    return UserText.GetLocalizedString("Wrong code: That code didn't work. Please check the code and try again.");
                }
            }

            string err = SkipContextBase.GetReason(info, string.Empty);

            return string.Format(UserText.GetLocalizedString("Operation failed: {0}"), err);
        }
    }
}
