/*
 * Presents the SSO sign-in panel as a serializable view controller driven by an SSOSignInModel.
 * Assigning Model wires model events, loads regions into the dropdown and flags a repaint; setting
 * it to null detaches and disposes the old model, and the next repaint hides the panel. Tick
 * advances the model and performs at most one repaint when a change was flagged, so model events
 * never repaint directly. Initialize hooks element clicks to model requests and stores the success
 * callback. Successful sign-in and cancellation both clear the model.
 */
using System;
using iGUI;
using UnityEngine;
using amazon.lib;
using ui.common;

namespace sso
{
    [Serializable]
    public sealed class SSOSignInController
    {
        [Header("Common")]
        [SerializeField] Area holder;
        [SerializeField] Area backElement;
        [SerializeField] Area contentLayout;
        [SerializeField] ui3ElementLayout bottomLayout;

        [Space]
        [SerializeField] Element windowTitleElement;
        [SerializeField] Element errorMessageElement;

        [Header("Info group")]
        [SerializeField] Area infoGroup;
        [SerializeField] Element informationElement;

        [Header("Sing In | Regions group")]
        [SerializeField] Area regionsProgress;
        [SerializeField] Area signInGroup;
        [Space]
        [SerializeField] RegionsDropdown regionsComboBox;

        [Space]
        [SerializeField] Area requestWebBrowserProgress;
        [SerializeField] Area requestWebBrowserElement;

        [Header("Request status group")]
        [SerializeField] Area statusProgressGroup;
        [SerializeField] Element requestStatusElement;

        [Space]
        [SerializeField] Area retryProgress;
        [SerializeField] Element retryElement;

        /// <summary>
        /// Set by model change events and consumed by Tick, which batches any number of changes
        /// into one repaint.
        /// </summary>
        bool _needToBeRepainted;
        bool _isVisible;

        SSOSignInModel _model;

        void FireRepaintRequest()
        {
            this._needToBeRepainted = true;
        }

        /// <summary>
        /// Toggles the holder area only when visibility actually changes.
        /// </summary>
        bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (this._isVisible == value)
                    return;

                _isVisible = value;
                this.holder.enabled = this._isVisible;
            }
        }

        void Repaint()
        {
            // Visibility follows whether a model is assigned; element state is recalculated only
            // while visible.
            this.IsVisible = this.Model != null;

            if (this.IsVisible)
                RepaintElements();
        }

        void RepaintElements()
        {
            // With no model these lifted comparisons yield false, so every page flag is false.
            var isStartPage = this.Model?.ViewState.Value == SSOSignInModel.ViewStateEnum.SignInPreparation;
            var isInfoPage = this.Model?.ViewState.Value == SSOSignInModel.ViewStateEnum.StatusChecking;
            var isRegionPage = this.Model?.ViewState.Value == SSOSignInModel.ViewStateEnum.RegionSelectionPage;

            var isSignInWithWebBrowser = this.Model?.RequestType.Value == SSOSignInModel.RequestTypeEnum.WebUrl;

            // The info group and the bottom layout are shown everywhere except on the region
            // selection page.
            var shouldShowAuthenticationType = !isRegionPage;
            this.infoGroup.enabled = shouldShowAuthenticationType;

            this.windowTitleElement.Title = this.Model?.PrimaryAuthentication == true
                ? aux.UserText.GetLocalizedString("Login.SSO.PrimaryAuthentication")
                : aux.UserText.GetLocalizedString("Additional authentication");


            this.informationElement.enabled = isStartPage || isInfoPage;
            this.informationElement.Title = this.Model?.InformationText;
            // The region progress indicator shows only on the start page while a process runs and
            // no request type has been chosen yet.
            this.regionsProgress.enabled = isStartPage && this.Model?.RequestType.Value == SSOSignInModel.RequestTypeEnum.None && (this.Model?.IsAnyProcessActive ?? false);

            this.regionsComboBox.SelectedItem = this.Model?.LicenseRegion;
            // By precedence this is (start page and idle) or web-browser sign-in, so a web-URL
            // request keeps the group enabled even while busy.
            this.signInGroup.enabled = isStartPage && this.Model?.IsAnyProcessActive == false || isSignInWithWebBrowser;

            this.requestWebBrowserProgress.enabled = (isStartPage && isSignInWithWebBrowser) && (this.Model?.IsAnyProcessActive ?? false);
            this.requestWebBrowserElement.Passive = isSignInWithWebBrowser && (this.Model?.IsAnyProcessActive ?? false);


            var isLastStep = this.Model?.RequestType.Value == SSOSignInModel.RequestTypeEnum.SignInStatus;

            var isLastStepInProgress = isInfoPage && isLastStep &&
                                       (this.Model?.IsAnyProcessActive ?? false);
            this.statusProgressGroup.enabled = isLastStepInProgress;

            this.requestStatusElement.enabled = isInfoPage;
            this.requestStatusElement.Passive = this.Model?.RequestType.Value == SSOSignInModel.RequestTypeEnum.SignInStatus &&
                                                (this.Model?.IsAnyProcessActive ?? false);
            this.requestStatusElement.Title = aux.UserText.GetLocalizedString("Continue");
            this.errorMessageElement.Title = this.Model?.ErrorMessage.Value ?? string.Empty;


            // Retry is shown on every status-checking page and is active only when no process
            // runs; while one runs, the retry progress indicator is shown as well.
            var isError = isInfoPage;
            // The property pattern fails for a null model, so isEnabledError is false then.
            var isEnabledError = isError && this.Model is { IsAnyProcessActive: false };

            this.retryElement.enabled = isError;
            this.retryElement.Passive = !isEnabledError;

            this.retryProgress.enabled = isError &&
                                         (this.Model?.IsAnyProcessActive ?? false);

            var shouldIgnoreBottomLayout = !shouldShowAuthenticationType;
            this.bottomLayout.ignore = shouldIgnoreBottomLayout;
            this.contentLayout.refreshRect();
        }

        public SSOSignInModel Model
        {
            get => this._model;
            set
            {
                if (this._model == value)
                    return;

                // The outgoing model is unsubscribed and disposed here, so any model assigned to
                // this controller is owned by it; the region dropdown is collapsed too.
                if (this._model != null)
                {
                    this._model.OnChanged -= FireRepaintRequest;
                    this._model.OnCanceled -= OnCanceledHandler;
                    this._model.Dispose();
                    this.regionsComboBox.Expanded = false;
                }

                this._model = value;

                if (this._model != null)
                {
                    this._model.OnChanged += FireRepaintRequest;
                    this._model.OnCanceled += OnCanceledHandler;

                    this.regionsComboBox.UpdateData(Model.Regions);
                    this.regionsComboBox.Repaint();
                }


                // A repaint is requested even when clearing to null, so the next Tick hides the
                // holder.
                FireRepaintRequest();
            }
        }

        event Action<Result> OnLoggedIn;

        /// <summary>
        /// The panel is cleared, disposing the model, before subscribers are notified.
        /// </summary>
        void FireOnLoggedIn(Result info)
        {
            HidePanel();

            this.OnLoggedIn?.Invoke(info);
        }

        public void Initialize(Action<Result> successAction)
        {
            this.regionsComboBox.OnSelectedItemChanged += () =>
            {
                // Region changes are ignored while no model is assigned; a null selection writes a
                // null region ID.
                if (this.Model != null)
                    this.Model.LicenseRegionId.Value = this.regionsComboBox.SelectedItem?.id;
            };


            this.requestWebBrowserElement.clickCallback += () => this.Model?.RequestSignInUrl();
            this.retryElement.clickCallback += () => this.Model?.RequestRetry();
            this.requestStatusElement.clickCallback += () => this.Model?.RequestSignInStatus(FireOnLoggedIn);


            this.backElement.clickCallback += OnCanceledHandler;

            this.OnLoggedIn = successAction;
        }

        void HidePanel()
        {
            this.Model = null;
        }

        /// <summary>
        /// Shared by the back button and the model's own cancel event: it notifies listeners first,
        /// then clears the model.
        /// </summary>
        void OnCanceledHandler()
        {
            OnBackToPreviouse?.Invoke();

            HidePanel();
        }

        public event Action OnBackToPreviouse;

        public void Tick()
        {
            // The model ticks before the repaint check, so changes it raises during its tick are
            // drawn in the same call.
            this.Model?.Tick();

            if (this._needToBeRepainted)
            {
                Repaint();
                this._needToBeRepainted = false;
            }
        }
    }
}
