/*
 * Presents the two-factor authentication panel over a TwoFactorAuthenticationModel. Model changes
 * only set a flag, and Tick advances the model and then repaints once. The information text,
 * support link and resend controls depend on the model's method value, "email" or "google". A
 * six-character code is required before a check request is sent, whether from the next button or
 * the Enter key. Invalidation of the model or the back button clears the model and raises
 * OnBackToSignInPanel, while success is reported through the callback given to Initialize.
 */
using System;
using iGUI;
using UnityEngine;
using ui.common;
using ui.text;
using amazon.lib;

namespace tfa
{
    [Serializable]
    public sealed class TwoFactorAuthentificationController
    {
        [Header("Common")]
        [SerializeField] Area holder;
        [SerializeField] Area closeElement;
        [SerializeField] Area backElement;
        [SerializeField] Area nextElement;

        [Space]
        [SerializeField] Element informationElement;
        [SerializeField] Area codeInputGroup;
        [SerializeField] TextControl codeInputElemenet;
        [SerializeField] Element errorMessageElement;

        [Header("Resend code")]
        [SerializeField] Area resendGroup;
        [SerializeField] Area resendElement;
        [SerializeField] Element resendTimerElement;

        [Header("Support group")]
        [SerializeField] Element supportElement;

        bool _doesNeedRepaint;
        bool _isVisible;

        TwoFactorAuthenticationModel _model;

        void FireRepaintRequest()
        {
            this._doesNeedRepaint = true;
        }

        public event Action OnBackToSignInPanel;

        /// <summary>
        /// The setter calls FocusCodeInputElement on any change, so both showing and hiding refocus
        /// the code input.
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            private set
            {
                if (this._isVisible == value)
                    return;

                _isVisible = value;
                this.holder.enabled = this._isVisible;
                FocusCodeInputElement();
            }
        }

        void FocusCodeInputElement()
        {
            this.codeInputElemenet.focus();
        }

        void Repaint()
        {
            this.IsVisible = this.Model != null;

            if (this.IsVisible)
                RepaintElements();
        }

        void RepaintElements()
        {
            // Any method value other than the two known ones leaves the information text empty.
            this.informationElement.Title = this.Model == null
                ? string.Empty
                : this.Model.AuthentificationMethod.Value switch
                {
                    "email" => aux.UserText.GetLocalizedString("We have just sent you an email with the security code."),

                    "google" => aux.UserText.GetLocalizedString("Please enter the security code from the Google Authenticator app."),
                    _ => string.Empty
                };

            // Code entry is locked when there is no model or a process is running.
            this.codeInputGroup.Passive = this.Model == null ||
                                          this.Model.IsAnyProcessActive;
            this.codeInputElemenet.Title = this.Model?.Code.Value;

            this.errorMessageElement.Title = this.Model != null
                ? this.Model.ErrorMessage.Value
                : string.Empty;


            // Any positive timer value counts as active, and the seconds are rounded for display;
            // for example, 4.6 shows as 5.
            var isTimerActive = this.Model != null &&
                                this.Model.ResendCodeBlockerTimer.Value > 0;

            // The resend controls exist only for the email method.
            this.resendGroup.enabled = this.Model != null &&
                                              this.Model.AuthentificationMethod.Value == "email";

            this.resendElement.Passive = this.Model == null ||
                                         this.Model.IsAnyProcessActive ||
                                         isTimerActive;
            this.resendTimerElement.Title = isTimerActive
                ? string.Format(aux.UserText.GetLocalizedString("Will be available in {0} sec"), Mathf.RoundToInt(this.Model.ResendCodeBlockerTimer.Value))
                : string.Empty;


            this.supportElement.Title = this.Model == null
                ? string.Empty
                : this.Model.AuthentificationMethod.Value switch
                {
                    "email" => aux.ModelStateHelper.FormatByColorPartly(aux.UserText.GetLocalizedString("Login.2FA.NoEmailContact"), "3B84FFFF"),

                    "google" => aux.ModelStateHelper.FormatByColor(aux.UserText.GetLocalizedString("Login.2FA.NoAccessToGoogleAuth"), "3B84FFFF"),
                    _ => string.Empty
                };

            // Next stays passive while any process runs or until the input text has exactly six
            // characters; for example, five typed characters keep it passive.
            this.nextElement.Passive = this.Model == null ||
                                       this.Model.IsAnyProcessActive ||
                                       codeInputElemenet.Title.Length != 6;
        }

        public TwoFactorAuthenticationModel Model
        {
            get => this._model;
            set
            {
                if (this._model == value)
                    return;

                // The outgoing model is only unsubscribed here, not disposed.
                if (this._model != null)
                {
                    this._model.OnChanged -= FireRepaintRequest;
                    this._model.OnInvalidated -= BackToLogin;
                }

                this._model = value;

                if (this._model != null)
                {
                    this._model.OnChanged += FireRepaintRequest;
                    this._model.OnInvalidated += BackToLogin;
                }
                FireRepaintRequest();
            }
        }

        event Action<Result> OnLoggedIn;

        void FireOnLoggedIn(Result info)
        {
            this.OnLoggedIn?.Invoke(info);
        }

        public void Initialize(Action<Result> successAction,
                               Action closeAction)
        {
            this.codeInputElemenet.ShouldChangeValue += aux.TypeHelperShared.ValidateDigits;
            // Every value change is copied into the model's Code, which the repaint then writes
            // back into the input.
            this.codeInputElemenet.valueChangeCallback += control =>
            {
                Model.Code.Value = control.Title;
            };

            this.resendElement.clickCallback += () =>
            {
                this.Model?.SendResentCodeRequest();
                FocusCodeInputElement();
            };

            this.supportElement.clickCallback += () =>
            {
                this.Model?.SendSupportRequest();
                FocusCodeInputElement();
            };

            this.backElement.clickCallback += BackToLogin;

            // Shared by the Enter key and the next button: a check request is sent only for a
            // six-character code, but focus returns to the input in either case.
            Action sendCheckRequest = () =>
            {
                if (this.Model?.Code.Value.Length == 6)
                    this.Model.SendCheckRequest(FireOnLoggedIn);

                FocusCodeInputElement();
            };

            this.codeInputElemenet.enterKeyCallback += _ =>
            {
                sendCheckRequest();
            };

            this.nextElement.clickCallback += sendCheckRequest;

            // The close button is disabled on iPhone players; elsewhere it invokes the close
            // action passed in.
            this.closeElement.enabled = UnityEngine.Application.platform != RuntimePlatform.IPhonePlayer;

            this.closeElement.clickCallback += closeAction;

            this.OnLoggedIn = successAction;
        }

        /// <summary>
        /// Clears the model first, which flags a repaint that hides the panel, then tells listeners
        /// to return to sign-in.
        /// </summary>
        void BackToLogin()
        {
            this.Model = null;
            this.OnBackToSignInPanel?.Invoke();
        }

        public void Tick()
        {
            // The model ticks before the repaint check, so changes raised during its tick are
            // drawn in the same call.
            this.Model?.Tick();

            if (this._doesNeedRepaint)
            {
                Repaint();
                this._doesNeedRepaint = false;
            }
        }
    }
}
