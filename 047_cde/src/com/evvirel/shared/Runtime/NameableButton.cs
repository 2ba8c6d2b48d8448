/*
 * A button with a text label whose click action can be replaced. Awake registers one click
 * listener, and that listener invokes whatever action the last Refresh stored.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace com.evvirel.shared.Runtime
{
    public class NameableButton : MonoBehaviour
    {
        [SerializeField] Text textBox;
        [SerializeField] Button button;

        private event Action buttonEvent;

        void Awake()
        {
            button.onClick.AddListener(() => 
            {
                buttonEvent?.Invoke();
            });
        }
        
        public void Refresh(string text, Action action)
        {
            textBox.text = text;
            // Cleared first so that only the latest action runs on click.
            buttonEvent = null;
            if (action != null)
                buttonEvent += action;
        }
    }
}
