/*
 * Shows text messages from the Trace channels in a Text element, with optional hyperlinks. Model
 * changes go through the Message and Hyperlink setters, which ignore unchanged values, update the
 * GameObject's visibility and raise OnModelWasChanged. Start wires that event to Refresh, which
 * copies the model into the view. ViewWillAppear and ViewDidDisappear add and remove the Trace
 * handlers, so the two calls must be paired or handlers are subscribed twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using @async;
using aux;
using static UIHelperShared;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    public class MessageController : MonoBehaviour
    {
        public event Action OnModelWasChanged;

        protected void FireOnModelWasChanged()
        {
            OnModelWasChanged?.Invoke();
        }

        /// <summary>
        /// This is a struct stored in a field, so the setters change it in place. Before any
        /// assignment both text and links are null.
        /// </summary>
        private MessageData _message;

        [SerializeField] private Text textElement;

        [SerializeField, Space] protected bool hideWhenMessageIsEmpty = true;

        
        private Hyperlink hyperlinkComponent;

        [NonSerialized, Space] private ScrollRect scrollRect = null;

        [NonSerialized] private RectTransform rectTransform;

        public virtual string Message
        {
            get => _message.text;
            protected set
            {
                if (_message.text == value)
                {
                    return;
                }

                _message.text = value;
                // Visibility is updated before the event fires, so Refresh runs after the
                // GameObject has been shown or hidden.
                RefreshVisibility();
                FireOnModelWasChanged();
            }
        }
        
        public virtual IList<Link> Hyperlink
        {
            get => _message.links;
            protected set
            {
                // This is a reference comparison, so a different list holding the same links still
                // counts as a change.
                if (_message.links == value)
                {
                    return;
                }

                _message.links = value;
                RefreshVisibility();
                FireOnModelWasChanged();
            }
        }
        
        protected virtual void RefreshVisibility()
        {
            if (hideWhenMessageIsEmpty)
            {
                // IsNullOrEmpty also covers the null text of the initial struct, so an untouched
                // controller with the flag set hides itself in Start.
                gameObject.SetActive(!string.IsNullOrEmpty(Message));
            }
        }

        public virtual void ClearView()
        {
            Message = string.Empty;
        }

        public bool IsVisible => UIHelper.IsVisible(rectTransform);

        public virtual void ViewWillAppear()
        {
            Subscribe();
        }

        public virtual void ViewDidDisappear()
        {
            Unsubscribe();
        }

        public virtual void Refresh()
        {
            // While the view is hidden the Text element is not updated; a later Refresh call or
            // model change is needed to fill it.
            if(!IsVisible) return;
            
            textElement.text = Message;
            hyperlinkComponent.ExternalLinks = Hyperlink;
        }

        protected virtual void Awake()
        {
            rectTransform = transform as RectTransform;
            hyperlinkComponent = textElement.GetComponent<Hyperlink>();
        }

        protected virtual void Start()
        {
            OnModelWasChanged += Refresh;
            RefreshVisibility();
        }

        // ReSharper disable once InconsistentNaming
        public static string ColoriseWithWhite(string value)
        {
            // Builds a Unity rich-text color tag with an RGBA hex value; it only renders as color
            // when the Text element has rich text enabled.
            return $"<color=#FFFFFFFF>{value}</color>";
        }

        // ReSharper disable once InconsistentNaming
        public static string ColoriseWithGreen(string value)
        {
            return $"<color=#83D2EFFF>{value}</color>";
        }

        // ReSharper disable once InconsistentNaming
        public static string ColoriseWithYellow(string value)
        {
            return $"<color=#FAD23AFF>{value}</color>";
        }
        
        // ReSharper disable once InconsistentNaming
        public static string ColoriseWithRed(string value)
        {
            return $"<color=#FF4330FF>{value}</color>";
        }

        public virtual string Information
        {
            get => Message;
            set => Message = value;
        }

        public virtual string Warning
        {
            get => Message;
            set => Message = ColoriseWithYellow(value);
        }

        public virtual string Error
        {
            get => Message;
            set => Message = ColoriseWithYellow(value);
        }

        protected virtual void Subscribe()
        {
            // Each handler added here is removed one-for-one in Unsubscribe.
            Trace.InformationReceiver += InformationHandler;
            Trace.WarningReceiver += WarningHandler;
            Trace.ErrorReceiver += ErrorHandler;
            Trace.ClearReceiver += ClearView;
            Trace.DecisionReceiver += ReceiveDecision;
        }

        protected virtual void Unsubscribe()
        {
            Trace.InformationReceiver -= InformationHandler;
            Trace.WarningReceiver -= WarningHandler;
            Trace.ErrorReceiver -= ErrorHandler;
            Trace.ClearReceiver -= ClearView;
            Trace.DecisionReceiver -= ReceiveDecision;
        }

        protected virtual void InformationHandler(string text, string title)
        {
            Information = text;
        }

        protected virtual void WarningHandler(string text, string title)
        {
            Warning = text;
        }

        protected virtual void ErrorHandler(string text, string title)
        {
            // Prefixes the text with the localized Warning label in red before passing it to the
            // Error setter.
            Error = $"{ColoriseWithRed(UserText.Warning)} {text}";
        }

        protected virtual void ReceiveDecision(UserDecisionEnum decision)
        {
            // Decisions are not handled at this level; a subclass can override this method to
            // handle them.
            Debug.LogError("receive decision is not supported");
        }

        public struct MessageData
        {
            public string text;
            public IList<Link> links;
        }
    }
}
