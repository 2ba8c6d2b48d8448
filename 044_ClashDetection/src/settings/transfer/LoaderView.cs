/*
 * A serializable UI component that shows one of four states: hidden, loading, error or success. It
 * does this by switching optional container objects and a loading animation on and off.
 * SetHandlers binds the retry, cancel and success buttons and records a hotkey trigger for each
 * bound handler. Consume passes input data to Strategy against those triggers, and Fill reports
 * them to the input log. Callers bind handlers once, then move between states with Hide,
 * ShowLoading, ShowError and ShowSuccess. Each of these updates the shared text field before
 * SetState toggles the objects.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using ui5;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace settings.transfer {
    [Serializable]
    public class LoaderView : IToggleConsumer
    {
        #region Base properties

        // ------------------ base properties ------------------

        [Header("Blocks - optional - become active when specific state is set")]
        [SerializeField]
        private GameObject mainContainer;

        [SerializeField]
        private GameObject loadingContainer;

        [SerializeField]
        private GameObject errorContainer;
        
        [SerializeField]
        private GameObject successContainer;

        [Header("Content")]
        [SerializeField]
        private RawImageAnimation loadAnim;
        
        [SerializeField]
        private Button successBtn;

        [SerializeField]
        private Button cancelBtn;

        [SerializeField]
        private Button retryBtn;

        [SerializeField]
        private ZText errorText;
        
        [SerializeField]
        private ZText cancelBtnText;
        
        // ------------------ base properties ------------------
        #endregion

        #region Api

        // ------------------ api ------------------
        
        public bool IsActive => mainContainer == null || mainContainer.activeSelf;


        /// <summary>
        /// Each present button loses all its previous click listeners before the new handler is
        /// added. A null handler leaves that button with no listener and adds no hotkey trigger.
        /// Retry and success both take Return, and cancel takes Escape. The triggers list is only
        /// ever added to here.
        /// </summary>
        public void SetHandlers(
            UnityAction retryHandler = null,
            UnityAction cancelHandler = null,
            UnityAction successHandler = null)
        {
            if (retryBtn != null)
            {
                retryBtn.onClick.RemoveAllListeners();
                if (retryHandler != null)
                {
                    retryBtn.onClick.AddListener(retryHandler);
                    triggers.Add(UIHelperShared.Generate(retryBtn, new HotKeyConfig(KeyCode.Return)));
                }
            }

            if (cancelBtn != null)
            {
                cancelBtn.onClick.RemoveAllListeners();
                if (cancelHandler != null)
                {
                    cancelBtn.onClick.AddListener(cancelHandler);
                    triggers.Add(UIHelperShared.Generate(cancelBtn, new HotKeyConfig(KeyCode.Escape)));
                }
            }
            
            if (successBtn != null)
            {
                successBtn.onClick.RemoveAllListeners();
                if (successHandler != null)
                {
                    successBtn.onClick.AddListener(successHandler);
                    triggers.Add(UIHelperShared.Generate(successBtn, new HotKeyConfig(KeyCode.Return)));
                }
            }
        }

        public void Hide()
        {
            // errorText is used without a null check in every state method, so it must be
            // assigned, unlike the containers and buttons.
            errorText.text = string.Empty;
            SetState(State.Hidden);
        }

        public void ShowLoading()
        {
            // The loading state reuses the error text field to show the loading message.
            errorText.text = UserText.LoadingTheListOfProjectText;
            SetState(State.Loading);
        }

        /// <summary>
        /// A null or empty cancelBtnCaption falls back to the standard Cancel text. Retry
        /// visibility is set from showRetryBtn each time. For example, ShowError(caption, false)
        /// hides retry and resets the cancel caption to Cancel.
        /// </summary>
        public void ShowError(string errorCaption, bool showRetryBtn = true, string cancelBtnCaption = null)
        {
            if (string.IsNullOrEmpty(cancelBtnCaption))
            {
                cancelBtnCaption = UserText.Cancel;
            }
            if (retryBtn != null)
            {
                retryBtn.gameObject.SetActive(showRetryBtn);
            }
            if (cancelBtnText != null)
            {
                cancelBtnText.text = cancelBtnCaption;
            }
            errorText.text = errorCaption;
            SetState(State.Error);
        }

        public void ShowSuccess()
        {
            errorText.text = string.Empty;
            SetState(State.Success);
        }

        // ------------------ api ------------------
        #endregion
        #region Implementation

        // ------------------ implementation ------------------

        private void SetState(State state)
        {
            // Any missing object is skipped. Among the present ones, mainContainer is on for every
            // state except Hidden, and at most one of the loading, error and success containers is
            // on. The animation plays only in Loading and is stopped in every other state.
            if (mainContainer != null)
            {
                mainContainer.SetActive(state != State.Hidden);
            }
            if (loadingContainer != null)
            {
                loadingContainer.SetActive(state == State.Loading);
            }
            if (errorContainer != null)
            {
                errorContainer.SetActive(state == State.Error);
            }
            if (successContainer != null)
            {
                successContainer.SetActive(state == State.Success);
            }
            if (loadAnim != null)
            {
                if (state == State.Loading)
                {
                    loadAnim.Play();
                }
                else
                {
                    loadAnim.Stop();
                }
            }
        }

        // ------------------ implementation ------------------
        #endregion
        #region infra

        // ------------------ infra ------------------
        
        private enum State
        {
            Hidden,
            Loading,
            Error,
            Success,
        }

        /// <summary>
        /// These are the hotkey triggers that SetHandlers builds; Consume matches input against
        /// them and Fill writes them to the log.
        /// </summary>
        private readonly List<TriggerData> triggers = new List<TriggerData>();

        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            // The log line names this view before its triggers are listed.
            log.Add("LoaderView");
            UIHelperShared.Fill(log, triggers, true);
        }

        // ------------------ infra ------------------
        #endregion
    }
}
