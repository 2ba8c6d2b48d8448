/*
 * Generic presenter that binds one message to a list view and keeps the row's text and height. The
 * constructor copies the label style, label width and height metrics from the prefab, then builds
 * the label and its height. RefreshView pushes source, time, read state, severity, heights and
 * text to the view. RefreshLocale rebuilds the text first, so a language change also changes the
 * row height. MatchFilter tests the built label against a regex and the message severity against
 * flags. The view's dismiss click goes to the message's dismiss command.
 */
using System;
using System.Text.RegularExpressions;
using amazon.lib;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.Pool;

namespace messagesqueue
{
    public abstract class BaseMessagePresenter<DATA, VIEW> : Presenter<VIEW>, IMessagePresenter, IDrawableCustomHeight, IFilterable
        where DATA : IMessage where VIEW : class, IBaseMessageView
    {
        protected DATA data;

        /// <summary>
        /// Floor for the measured label height; a short label still takes at least this much room.
        /// </summary>
        private float minLabelHeight;
        /// <summary>
        /// Height of everything in the row except the label, added on top of the label height.
        /// </summary>
        private float otherElementsHeight;

        private GUIStyle labelGuiStyle;

        private float labelWidth;
        private float labelHeight;

        private string labelText;

        /// <summary>
        /// Full row height, kept in step with labelText by RefreshHeight.
        /// </summary>
        public float height { get; private set; }
        public Severity Severity => data.Severity;
        public Guid Guid => data.Guid;


        public BaseMessagePresenter(DATA data, VIEW prefab) : base(prefab)
        {
            minLabelHeight = prefab.minLabelHeight;
            otherElementsHeight = prefab.otherElementsHeight;
            // Style and width must be set before RefreshTextAndHeight runs, because CalcHeight
            // uses them.
            labelGuiStyle = prefab.GetLabelStyle();
            labelWidth = prefab.GetLabelWidth();

            this.data = data;
            RefreshTextAndHeight();
        }

        public void RefreshLocale()
        {
            RefreshTextAndHeight();
            RefreshView();
        }
        public bool MatchFilter(Regex regex, Severity severityFlags)
        {
            // The regex runs on the built label text, so a filter matches what the user sees, not
            // the raw message data.
            if (!regex.IsMatch(labelText))
            {
                return false;
            }

            // NONE and ALL both mean no severity filter.
            if (severityFlags == Severity.NONE || severityFlags == Severity.ALL)
            {
                return true;
            }

            // Flag intersection. Example: an Error message with flags Warning|Error gives a
            // non-NONE result, so it matches; with flags Warning alone it does not.
            return (data.Severity & severityFlags) != Severity.NONE;
        }
        public void TriggerDismissCommand()
        {
            data.TriggerDismissCommand();
        }


        protected abstract string GetSourceText();
        protected abstract string GetLabelText();

        #region Presenter
        protected override void SubscribeForView()
        {
            // The view can be missing when nothing is bound yet, so each view call is guarded.
            if (View != default)
            {
                View.OnDismissClick += TriggerDismissCommand;
            }
        }
        protected override void UnsubscribeFromView()
        {
            if (View != default)
            {
                View.OnDismissClick -= TriggerDismissCommand;
            }
        }
        protected override void RefreshView()
        {
            if (View != default)
            {
                View.SetSourceText(GetSourceText());
                View.SetDateTimeText(GetDateTimeText());
                View.SetIsRead(data.IsRead);
                View.SetSeverity(data.Severity);

                // The view gets the whole row height and the label height on its own, both taken
                // from the last RefreshHeight.
                View.SetHeights(labelHeight + otherElementsHeight, labelHeight);
                View.SetMessageText(labelText);
            }
        }
        #endregion

        private string GetDateTimeText()
        {
            DateTime dateTime = data.Created;

            string timeText = dateTime.ToLocalTime().ToShortTimeString();
            string localText = MarkersHelperShared.GetDateString_ToLocal(dateTime, false, true);

            // The short local time comes first, then the date text, separated by a space.
            return string.Format("{0} {1}", timeText, localText);
        }
        private void RefreshTextAndHeight()
        {
            labelText = GetLabelText();
            RefreshHeight();
        }
        private void RefreshHeight()
        {
            GUIContent gc = new GUIContent(labelText);
            labelHeight = labelGuiStyle.CalcHeight(gc, labelWidth);

            // Example: CalcHeight gives 14 and minLabelHeight is 20, so labelHeight becomes 20.
            // With otherElementsHeight 30, height is 50.
            if (labelHeight < minLabelHeight)
            {
                labelHeight = minLabelHeight;
            }

            height = labelHeight + otherElementsHeight;
        }
    }
}
