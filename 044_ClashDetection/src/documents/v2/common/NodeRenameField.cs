/*
 * Shows an input field for renaming a node and reports the result through OnConfirm or OnCancel.
 * StartEdit activates and focuses the field. Return confirms and Escape cancels through the
 * triggers passed to input2.Strategy. Losing focus while an edit is open also counts as a
 * confirmation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace documents.v2.common
{
    public class NodeRenameField : MonoBehaviour, input2.IToggleConsumer
    {
        [SerializeField] InputField inputField;

        List<input2.TriggerData> triggers;
        /// <summary>
        /// True between StartEdit and the next Confirm or Cancel. Update uses it to tell an edit
        /// that lost focus from an idle field, so an unfocused frame after Confirm doesn't fire a
        /// second confirmation.
        /// </summary>
        bool isActive;

        public bool IsActive => inputField.isFocused;
        public string Value => inputField.text;

        public event Action OnConfirm;
        public event Action OnCancel;

        void Awake()
        {
            triggers = new List<input2.TriggerData>()
            {
                new input2.TriggerData("Confirm", Confirm, new input2.HotKeyConfig(KeyCode.Return, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)),
                new input2.TriggerData("Cancel", Cancel, new input2.HotKeyConfig(KeyCode.Escape, input2.HotkeyOptions.FullMatch_Blocker_NotLetter))
            };
        }

        void Update()
        {
            if (!inputField.isFocused)
            {
                gameObject.SetActive(false);

                if(isActive)
                    Confirm();
            }
        }

        public void StartEdit(string startValue = "")
        {
            gameObject.SetActive(true);
            inputField.text = startValue;
            inputField.Select();
            isActive = true;
        }

        public void Hide()
        {
            gameObject.SetActive(false);
            // Cancel clears isActive, so the next Update can't turn this hide into a confirmation.
            Cancel();
        }

        public void Consume(input2.IReusableData inputData) =>
            input2.Strategy.Consume(inputData, triggers);

        public void Fill(input2.Input2Log log)
        {
            log.AddTab();
            log.Add("Rename node");
            log.RemoveTab();
        }

        void Confirm()
        {
            // Raises OnConfirm before deselecting, while Cancel deselects first and raises
            // OnCancel after.
            isActive = false;
            OnConfirm?.Invoke();
            Deselect();
        }

        void Cancel()
        {
            isActive = false;

            Deselect();
            OnCancel?.Invoke();
        }

        void Deselect() =>
            inputField.OnDeselect(new BaseEventData(EventSystem.current));
    }
}
