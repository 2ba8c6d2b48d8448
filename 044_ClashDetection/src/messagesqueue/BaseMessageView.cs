/*
 * iGUI view for one entry in a message queue. A presenter fills in the source, date and message
 * text, the read state and the severity, and sizes the entry through SetHeights. The read state
 * recolors both the source and date headers, and the severity shows at most one of four icons.
 * GetLabelStyle and GetLabelWidth expose the message label's style and unscaled width, so a caller
 * can measure wrapped text before choosing heights. A dismiss click, wired in Start, is raised as
 * OnDismissClick.
 */
using System;
using UnityEngine;
using iGUI;
using ui.common;
using ui6;

namespace messagesqueue
{
    public class BaseMessageView : BaseViewIGUI, IBaseMessageView, ui6.IViewPrefab
    {
        [Space]
        [Header("Theme")]
        [SerializeField] Color readedHeaderColor = new Color32(63, 63, 63, 255);
        [SerializeField] Color unreadHeaderColor = new Color32(29, 133, 237, 255);

        [Header("Labels")]
        [SerializeField] Element sourceLabel;
        [SerializeField] Element dateLabel;
        [SerializeField] Element messageLabel;

        [Header("Icons")]
        [SerializeField] Element infoIcon;
        [SerializeField] Element successIcon;
        [SerializeField] Element warningIcon;
        [SerializeField] Element errorIcon;

        [Header("Actions")]
        [SerializeField] Element dismissElement;

        /// <summary>
        /// Public serialized fields, also exposed through IBaseMessageView by the explicit
        /// implementations below.
        /// </summary>
        public float minLabelHeight;
        public float otherElementsHeight;
        float IBaseMessageView.minLabelHeight => minLabelHeight;
        float IBaseMessageView.otherElementsHeight => otherElementsHeight;




        public event Action OnDismissClick;

        protected virtual void Start()
        {
            // Because this subscribes in Start, an override that skips calling the base Start
            // leaves the dismiss element unwired.
            dismissElement.clickCallback += DismissElement_clickCallback;
        }
        public void SetDateTimeText(string dateTimeText)
        {
            dateLabel.Title = dateTimeText;
       }
        public void SetIsRead(bool value)
        {
            sourceLabel.labelColor = dateLabel.labelColor = value ? readedHeaderColor : unreadHeaderColor;
        }
        public void SetSeverity(Severity severity)
        {
            // Each icon is enabled only for its own value, so any other Severity value hides all
            // four.
            infoIcon.setEnabled(severity == Severity.Info);
            successIcon.setEnabled(severity == Severity.Success);
            warningIcon.setEnabled(severity == Severity.Warning);
            errorIcon.setEnabled(severity == Severity.Error);
        }
        public void SetSourceText(string localizedText)
        {
            sourceLabel.Title = localizedText;
        }
        public void SetMessageText(string localizedText)
        {
            messageLabel.Title = localizedText;
        }
        public void SetHeights(float totalHeight, float labelHeight)
        {
            messageLabel.setHeight(labelHeight);
            // thisContainer comes from BaseViewIGUI. totalHeight sizes the whole entry, while
            // labelHeight sizes only the message label.
            thisContainer.setHeight(totalHeight);
        }
        public void DismissElement_clickCallback()
        {
            OnDismissClick?.Invoke();
        }
        public GUIStyle GetLabelStyle()
        {
            return messageLabel.Style;
        }
        public float GetLabelWidth()
        {
            return messageLabel.getAbsoluteRectNonScaled().width;
        }
    }
}
