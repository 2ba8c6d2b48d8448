/*
 * Mirrors a UserLicensesModel into a license picker, a request indicator, a message, a retry
 * button and an auth warning. Model changes only set a dirty flag, and Tick repaints once when the
 * flag is set, so several changes between ticks produce a single repaint. Initialize creates the
 * model and connects picker selection, retry clicks and warning clicks to it, so it must run
 * before the controller is used.
 */
using amazon.lib;
using aux;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim.AppOp;
using ui5;

namespace licenses
{
    [Serializable]
    public sealed class LicensesController
    {
        [SerializeField] private RectTransform comboboxHolder;
        [SerializeField] private FilteredScrollPickLicense licensePicker;
        [SerializeField] private RectTransform licenseIndicatorGroup;
        [SerializeField] private ui5.RawImageAnimation licenseIndicator;

        [SerializeField] private Button retryGetLicensesElement;
        [SerializeField] private Text messageElement;
        [SerializeField] private Area5 authWarningElement;
        
        private UserLicensesModel _model;

        /// <summary>
        /// The setter moves the change subscription from the old model to the new one. Assigning
        /// the same instance does nothing, which prevents a double subscription.
        /// </summary>
        public UserLicensesModel Model
        {
            get => _model;
            private set
            {
                if (ReferenceEquals(_model, value))
                    return;

                if (_model != null)
                    _model.OnModelWasChanges -= FireRepaintRequest;

                _model = value;

                if (_model != null)
                    _model.OnModelWasChanges += FireRepaintRequest;
            }
        }

        private bool doesNeedRepaint;

        public void FireRepaintRequest()
        {
            doesNeedRepaint = true;
        }

        public void Tick()
        {
            if(!doesNeedRepaint)
                return;

            Repaint();
            doesNeedRepaint = false;
        }

        private void Repaint()
        {
            // Without a valid current license, the picker is cleared and hidden.
            if(Model != null && Model.IsValid)
            {
                licensePicker.Refresh(Model.Licenses);
                licensePicker.Select(Model.CurrentLicense, silent: true);
            }
            else
            {
                licensePicker.selected = null;
                licensePicker.Clear();

                ResetView();
            }

            bool hasMessage = Model != null && !string.IsNullOrEmpty(Model.Message);
            bool hasRequest = Model != null && Model.WasRequestSent;

            // The indicator shows only while a request is pending and no message is set. The
            // combobox below shows only when there is neither.
            licenseIndicatorGroup.gameObject.SetActive(hasRequest && !hasMessage);

            if(hasRequest)
            {
                licenseIndicator.Play();
            }
            else
            {
                licenseIndicator.Stop();
            }

            messageElement.text = Model != null ? Model.Message : string.Empty;
            messageElement.gameObject.SetActive(hasMessage);

            retryGetLicensesElement.gameObject.SetActive(Model != null && Model.DoesNeedShowRetryButton);

            comboboxHolder.gameObject.SetActive(!hasMessage && !hasRequest);

            // With a null model, the left side compares null to -1, which is true, and the right
            // side compares null to false, which is false, so the warning is hidden. It shows for
            // a chosen license whose isValidAuth is false.
            bool isLicenseWithOverflow = Model?.CurrentLicense.id != -1 && Model?.CurrentLicense.isValidAuth == false;
            authWarningElement.gameObject.SetActive(isLicenseWithOverflow);
        }

        public void Initialize()
        {
            Model = new UserLicensesModel();

            licensePicker.Init();
            // A picker selection is written back into the model, which raises a change and leads
            // to a repaint on the next Tick.
            licensePicker.OnSelectedChanged += model => Model.SetCurrentLicense(model.license);

            retryGetLicensesElement.onClick.AddListener(Model.RequestToUpdateAsync);
            authWarningElement.onPointerClickWasOccurred += (d) =>
            {
                PlatformLicensesHelper.ShowAuthWarning(UserText.GetLocalizedString("Target license requires additional authentication."), Model?.CurrentLicense);
            };
        }

        public void ResetView()
        {
            licensePicker.IsVisible = false;
        }

        /// <summary>
        /// The model object is kept. Dispose clears its license and list and raises a change, so
        /// the next Tick repaints the empty state.
        /// </summary>
        public void ResetModel()
        {
            Model?.Dispose();
        }
    }
}
