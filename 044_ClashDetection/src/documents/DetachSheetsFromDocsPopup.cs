/*
 * A modal popup that asks whether detached sheets keep their cached content or take the latest
 * content. It returns the answer through a callback or a Task. Open sets the initial choice,
 * stores the callback and shows the canvas. The radio buttons write the choice into
 * detachTypeProp, whose handler keeps both buttons in sync. OK returns the current choice. The
 * close button, Cancel and Escape return None. The Return and Escape hotkeys are handled while the
 * popup is registered as an input blocker.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using aux;
using UnityEngine;
using UnityEngine.UI;

using input2;
using static UIHelperShared;

namespace documents {
    public class DetachSheetsFromDocsPopup : MonoBehaviour, IToggleConsumer
    {
        public enum DetachedSheetContentEnum
        {
            /// <summary>
            /// None means the user cancelled; it is what CloseWithCancel reports.
            /// </summary>
            None = 0,
            Cached = 1,
            Latest = 2
        }

        /// <summary>
        /// The choice shown before Open supplies a value.
        /// </summary>
        private const DetachedSheetContentEnum detachTypeDefaultValue = DetachedSheetContentEnum.Cached;

        [SerializeField]
        private Canvas canvas;

        [SerializeField]
        private Button buttonClose;

        [SerializeField]
        private ui7.RadioButton7 radioBtnCached;

        [SerializeField]
        private ui7.RadioButton7 radioBtnOverrideCached;

        [SerializeField]
        private Button buttonOk;

        [SerializeField]
        private Button buttonCancel;

        EventedProperty<bool> visibilityProp;
        EventedProperty<DetachedSheetContentEnum> detachTypeProp;
        List<TriggerData> hotkeysData;
        Action<DetachedSheetContentEnum> callback;

        public static DetachSheetsFromDocsPopup Instance { get => Singleton<DetachSheetsFromDocsPopup>.Instance; }

        public Canvas Canvas => canvas;
        public bool IsActive { get => visibilityProp.Value; }
        public IGetEventedProperty<bool> VisibilityProp { get => visibilityProp; }

        void Awake()
        {
            detachTypeProp = new EventedProperty<DetachedSheetContentEnum>(detachTypeDefaultValue);
            // Runs on every change, including the one Open makes, so both radio buttons always
            // show the current value.
            detachTypeProp.SetHandlerAndCall(RefreshRadioGroupView);

            visibilityProp = new EventedProperty<bool>(false);
            visibilityProp.SetHandlerAndCall(value =>
            {
                canvas.enabled = value;
            });

            // Only a button becoming checked changes the value; the matching unchecked event is
            // ignored so it cannot overwrite the choice.
            radioBtnCached.CheckedChanged += (value) =>
            {
                if (value == true)
                {
                    detachTypeProp.Value = DetachedSheetContentEnum.Cached;
                }
            };

            radioBtnOverrideCached.CheckedChanged += (value) =>
            {
                if (value == true)
                {
                    detachTypeProp.Value = DetachedSheetContentEnum.Latest;
                }
            };

            buttonOk.onClick.AddListener(CloseWithSuccess);
            buttonClose.onClick.AddListener(CloseWithCancel);
            buttonCancel.onClick.AddListener(CloseWithCancel);

            InitHotkeys();

            iGUIHelper.RegisterUI5Msg(VisibilityProp);
            Input2.Instance.RegisterBlocker(this);
        }

        /// <summary>
        /// The Task completes when the popup closes. If Open is called again before then, the
        /// earlier callback is replaced, so this Task never gets a result.
        /// </summary>
        public Task<DetachedSheetContentEnum> OpenAsync(DetachedSheetContentEnum detachingSheetContent)
        {
            var tcs = new TaskCompletionSource<DetachedSheetContentEnum>();
            Open(detachingSheetContent, (result) =>
            {
                tcs.SetResult(result);
            });

            return tcs.Task;
        }

        public void Open(DetachedSheetContentEnum detachingSheetContent, Action<DetachedSheetContentEnum> callback)
        {
            // Set before showing, so the radio buttons already show the caller's value when the
            // canvas appears.
            detachTypeProp.Value = detachingSheetContent;
            this.callback = callback;
            visibilityProp.Value = true;
        }

        public void CloseWithCancel()
        {
            CloseWithResult(DetachedSheetContentEnum.None);
        }

        private void CloseWithSuccess()
        {
            // Returns whichever option is selected, Cached or Latest.
            CloseWithResult(detachTypeProp.Value);
        }

        private void RefreshRadioGroupView(DetachedSheetContentEnum value)
        {
            radioBtnCached.SetIsChecked(value == DetachedSheetContentEnum.Cached);
            radioBtnOverrideCached.SetIsChecked(value == DetachedSheetContentEnum.Latest);
        }

        private void CloseWithResult(DetachedSheetContentEnum result)
        {
            // The callback is taken and cleared before hiding and invoking. A second close, or a
            // close started inside the callback, then finds null and reports nothing. For example,
            // OK followed by Escape yields only the OK result, and the Task's SetResult runs only
            // once.
            var callback = this.callback;
            this.callback = null;
            visibilityProp.Value = false;
            callback?.Invoke(result);
        }

        public void Consume(IReusableData inputData)
        {
            // Hands incoming input to the popup's own hotkey list.
            input2.Strategy.Consume(inputData, hotkeysData);
        }

        public void Fill(Input2Log log)
        {
            UIHelperShared.Fill(log, hotkeysData);
        }

        private void InitHotkeys()
        {
            // Return acts as OK. Escape acts as the close button, which cancels.
            hotkeysData = new List<TriggerData> {
                Generate(buttonOk,
                new HotKeyConfig(KeyCode.Return)),
                Generate(buttonClose,
                new HotKeyConfig(KeyCode.Escape))
            };
        }
    }
}
