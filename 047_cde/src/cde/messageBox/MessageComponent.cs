/*
 * Lays out and fills a Unity UI message box: a header styled by message type, a text body, up to
 * three action buttons and an exit control. Init must come first; it sets the display mode, the
 * anchor point, the width and the height cap. Refresh then applies the style, the buttons, the
 * exit action and the text, and the text step resizes the box. Both exit controls raise one shared
 * event, and each Refresh replaces the action it runs. The box height is rebuilt from the header,
 * the button bar and the measured text height, capped by the stored maximum.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using com.evvirel.shared.Runtime;

namespace cde.messageBox
{
    /// <summary>
    /// Label and click action for one bottom button; ConfigureButtons passes both unchanged to a
    /// NameableButton's Refresh.
    /// </summary>
    public class ButtonConfig 
    {
        public string name { get; private set; }
        public System.Action action { get; private set; }

        public ButtonConfig(string name, System.Action action)
        {
            this.name = name;
            this.action = action;
        }
    }

    public class MessageComponent : MonoBehaviour, IMessageComponent
    {
        public enum DisplayMode { Popup, Embedded }

        public enum MessageType { Error, Warning, Info, Confirmation, Success }

        [Serializable]
        public class MessageHeaderStyle
        {
            [SerializeField] public MessageType messageType;

            [SerializeField] public Sprite headerImageSprite;

            /// <summary>
            /// ConfigureStyle passes this through UserText.GetLocalizedString before showing it, so
            /// it holds the value that lookup takes rather than the final caption.
            /// </summary>
            [SerializeField] public string headerText;

            [SerializeField] public Color headerTextColor;

            [SerializeField] public Color messageTextColor;
        }

        /// <summary>
        /// Floor for the height cap: InitNewSizes raises any smaller requested maxHeight to this
        /// value.
        /// </summary>
        [SerializeField] private float minimalHeight;

        [Header("Display Borders")]
        [SerializeField] private Image bordersImage;

        [SerializeField] private Image backgroundImage;

        [SerializeField] private Image lineImage;

        [Header("Header")]
        [SerializeField] private RectTransform headerRect;

        [SerializeField] private Image headerImage;

        [SerializeField] private Text headerText;

        [SerializeField] private Button exitButton;

        /// <summary>
        /// Raised by both exitButton and exitBottomButton. ConfigureExitButton clears it and
        /// subscribes only the latest exit action, so an action from an earlier Refresh never runs.
        /// </summary>
        private event System.Action ExitClicked;

        [Header("Message")]
        [SerializeField] private Text messageText;

        [SerializeField] private RectTransform messageContentRect;

        [Header("Bottom buttons")]
        [SerializeField] private RectTransform buttonsRect;

        /// <summary>
        /// The three slots fill in order with the non-null configs given to Refresh; unused slots
        /// are hidden.
        /// </summary>
        [SerializeField] private NameableButton button1;

        [SerializeField] private NameableButton button2;

        [SerializeField] private NameableButton button3;

        [SerializeField] private NameableButton exitBottomButton;

        [Header("Styles")]
        [SerializeField] private MessageHeaderStyle ErrorStyle;

        [SerializeField] private MessageHeaderStyle WarningStyle;

        [SerializeField] private MessageHeaderStyle InfoStyle;

        [SerializeField] private MessageHeaderStyle ConfirmationStyle;

        [SerializeField] private MessageHeaderStyle SuccessStyle;

        /// <summary>
        /// Text from the latest ConfigureText, never null. The height measurement reads it, so
        /// sizing done before the first Refresh measures an empty string.
        /// </summary>
        private string _text = "";
        RectTransform _rect = null;

        public bool IsInitialized { get; private set; } = false;

        /// <summary>
        /// Looks up the RectTransform on first use and caches it for every later layout call.
        /// </summary>
        private RectTransform rect
        {
            get
            {
                if (this._rect == null) _rect = GetComponent<RectTransform>();
                return _rect;
            }
        }

        /// <summary>
        /// Height cap after clamping to minimalHeight; header, text area and button bar together
        /// fit under it.
        /// </summary>
        private float maxHeight;
        private float width;
        /// <summary>
        /// Stored by ConfigureDisplayMode; ConfigureExitButton reads it later to choose which exit
        /// control to show.
        /// </summary>
        private DisplayMode displayMode;

        private void Awake()
        {
            // Both exit controls go through the event rather than holding an action directly, so
            // ConfigureExitButton can swap the action without touching listeners.
            exitButton.onClick.AddListener(() =>
            {
                ExitClicked?.Invoke();
            });
            exitBottomButton.Refresh(UserText.Cancel, () => {
                ExitClicked?.Invoke();
            });
        }

        /// <summary>
        /// Must run before Refresh. Sets borders for the mode, pins anchors and pivot to one point,
        /// and sizes the box. Calling it again with the same width and maxHeight does not
        /// re-layout.
        /// </summary>
        public void Init(DisplayMode type, float width, float maxHeight, Vector2 anchorPivotPoint)
        {
            IsInitialized = true;
            ConfigureDisplayMode(type);

            // Each coordinate must lie in 0..1. For example, (1.2, 0.5) is rejected with an error,
            // and the centre (0.5, 0.5) is used instead.
            if(anchorPivotPoint.x < 0f || anchorPivotPoint.x > 1f || anchorPivotPoint.y < 0f || anchorPivotPoint.y > 1f)
            {
                Debug.LogError("Trying to set > 1 or < 0 anchor positions to " + this.GetType() + ".Init() . Setting (0.5, 0.5).");
                anchorPivotPoint = new Vector2(0.5f, 0.5f);
            }

            // With anchorMin equal to anchorMax, the sizeDelta set by RecalculateSizes is the
            // box's real size. The pivot on the same point keeps that point still as the height
            // changes; for example, (0.5, 1) keeps the top edge fixed so the box grows downward.
            rect.anchorMin = anchorPivotPoint;
            rect.anchorMax = anchorPivotPoint;
            rect.pivot = anchorPivotPoint;
            
            InitNewSizes(width, maxHeight);
        }

        /// <summary>
        /// Each button config and the exit action may be null. A null button config leaves a slot
        /// unused, and a null exit action hides both exit controls.
        /// </summary>
        public void Refresh(MessageType type, string messageText, ButtonConfig btnConfig1 = null, ButtonConfig btnConfig2 = null, ButtonConfig btnConfig3 = null, System.Action exitAction = null)
        {
            if (!IsInitialized)
            {
                Debug.LogError("Exception: Call " + this.GetType() + ".Init() before Refresh() and any using. This time Inited with currend size and type.");
                // Falls back to Popup mode at the current size and the centre anchor, then
                // returns, so this call's style, buttons and text are not applied.
                Init(DisplayMode.Popup, rect.rect.width, rect.rect.height, new Vector2(0.5f, 0.5f));
                return;
            }
            // An unhandled type yields a null style; ConfigureStyle logs it and leaves the header
            // as it was, while buttons and text are still applied.
            var style = GetStyleByMessageType(type);
            ConfigureStyle(style);
            ConfigureButtons(btnConfig1, btnConfig2, btnConfig3);
            ConfigureExitButton(exitAction);
            // Runs last because ConfigureText recomputes the box height from the new text.
            ConfigureText(messageText);
        }

        /// <summary>
        /// Returns null when no style matches the type; otherwise returns the header text colour of
        /// that type's style.
        /// </summary>
        public Color? GetMessageTypeColor(MessageType type)
        {
            var styleData = GetStyleByMessageType(type);
            return styleData?.headerTextColor;
        }

        public RectTransform GetRectTransform()
        {
            return rect;
        }

        void ConfigureDisplayMode(DisplayMode type)
        {
            displayMode = type;
            bool hasBorders;
            switch (type)
            {
                case DisplayMode.Popup:
                    {
                        hasBorders = true;
                        break;
                    }
                case DisplayMode.Embedded:
                    {
                        hasBorders = false;
                        break;
                    }
                default:
                    {
                        hasBorders = false;
                        Debug.LogError("Exception: Implement " + this.GetType() + "  DisplayMode = " + displayMode);
                        break;
                    }
            }
            // Popup mode draws the border, background and line images; Embedded mode hides all
            // three so the box blends into its host.
            bordersImage.enabled = hasBorders;
            backgroundImage.enabled = hasBorders;
            lineImage.enabled = hasBorders;
        }

        /// <summary>
        /// Maps each MessageType to its serialized style. A value outside the five cases logs an
        /// error and returns null.
        /// </summary>
        MessageHeaderStyle GetStyleByMessageType(MessageType type)
        {
            var style = type switch
            {
                MessageType.Error => ErrorStyle,
                MessageType.Warning => WarningStyle,
                MessageType.Info => InfoStyle,
                MessageType.Success => SuccessStyle,
                MessageType.Confirmation => ConfirmationStyle,
                _ => null,
            };
            if (style == null)
            {
                Debug.LogError("Exception: Implement " + this.GetType() + "  MessageType = " + type);
                return null;
            }
            return style;
        }

        void ConfigureStyle(MessageHeaderStyle style)
        {
            if (style != null)
            {
                // The header caption comes from the localized string lookup of the style's value;
                // both text colours and the header sprite are set from the same style.
                headerText.text = UserText.GetLocalizedString(style.headerText);
                headerText.color = style.headerTextColor;
                headerImage.overrideSprite = style.headerImageSprite;
                messageText.color = style.messageTextColor;
            }
            else
            {
                Debug.LogError("Exception: Missing MessageHeaderStyle for " + this.GetType());
            }
        }
        /// <summary>
        /// Replaces the exit action, then shows the control that fits the mode: the top exitButton
        /// in Popup, the bottom Cancel button in Embedded. With a null action, both are hidden.
        /// </summary>
        void ConfigureExitButton(System.Action exitAction)
        {
            // Clearing first drops every earlier subscriber, so at most one exit action is ever
            // attached.
            ExitClicked = null;
            if (exitAction != null) ExitClicked += exitAction;
            bool exitExists = exitAction != null;
            switch (displayMode)
            {
                case DisplayMode.Popup:
                    {
                        exitButton.gameObject.SetActive(exitExists);
                        exitBottomButton.gameObject.SetActive(false);
                        break;
                    }
                case DisplayMode.Embedded:
                    {
                        exitButton.gameObject.SetActive(false);
                        exitBottomButton.gameObject.SetActive(exitExists);
                        break;
                    }
                default:
                    {
                        Debug.LogError("Exception: Implement " + this.GetType() + "  DisplayMode = " + displayMode);
                        break;
                    }
            }
        }

        /// <summary>
        /// Hides all three slots, then packs the non-null configs into them in order. For example,
        /// (null, B, C) puts B on button1 and C on button2, and button3 stays hidden.
        /// </summary>
        void ConfigureButtons(ButtonConfig btnConfig1, ButtonConfig btnConfig2, ButtonConfig btnConfig3)
        {
            ClearButtons();
            List<ButtonConfig> buttons = new();
            if (btnConfig1 != null) buttons.Add(btnConfig1);
            if (btnConfig2 != null) buttons.Add(btnConfig2);
            if (btnConfig3 != null) buttons.Add(btnConfig3);
            if (buttons.Any())
            {
                int index = 0;
                foreach (var buttonConfig in buttons)
                {
                    RefreshButtonByIndex(index, buttonConfig);
                    index++;
                }
            }

        }

        /// <summary>
        /// Indexes 0 to 2 select button1 to button3; any other index finds no button and does
        /// nothing. ConfigureButtons never passes more than three.
        /// </summary>
        void RefreshButtonByIndex(int index, ButtonConfig buttonConfig)
        {
            var button = index switch
            {
                0 => button1,
                1 => button2,
                2 => button3,
                _ => null,
            };
            if (button != null)
            {
                button.gameObject.SetActive(true);
                button.Refresh(buttonConfig.name, buttonConfig.action);
            }
        }

        void ClearButtons()
        {
            button1.gameObject.SetActive(false);
            button2.gameObject.SetActive(false);
            button3.gameObject.SetActive(false);
        }

        /// <summary>
        /// Worked example: with maxHeight 400, header 40 and button bar 50, the text area may take
        /// 310. A text measuring 100 needs 112 and gets 112, so the box is 40+112+50+5 = 207 high.
        /// A text measuring 500 is capped at 310, giving 405.
        /// </summary>
        void RecalculateSizes()
        {
            var totalMaxHeight = maxHeight;
            var headerHeight = headerRect.rect.height;
            var bottomButtonsHeight = buttonsRect.rect.height;
            totalMaxHeight -= headerHeight;
            totalMaxHeight -= bottomButtonsHeight;

            // Adds 12 units of padding to the measured text height before it is compared with the
            // room left.
            var requiredHeight = CalcHeightRequiredToDisplayTextFull() + 12f;

            //set sapce between header line and contentRect
            messageContentRect.sizeDelta = new Vector2(messageContentRect.sizeDelta.x, Mathf.Min(requiredHeight, totalMaxHeight));

            // Uses the same capped text height as the content rect, plus 5 more units for the
            // space noted after this line.
            var totalMessageComponentHeight = headerHeight + Mathf.Min(requiredHeight, totalMaxHeight) + bottomButtonsHeight + 5f; // reserv for Content space and 2 spaces for arc of edges

            rect.sizeDelta = new Vector2(width, totalMessageComponentHeight); //Set sizes
        }

        /// <summary>
        /// Measures the text at the box width minus 26 units of inner margins, with the message
        /// Text's current height as the box limit, using UIHelperShared.GetPreferredHeight on
        /// _text.
        /// </summary>
        float CalcHeightRequiredToDisplayTextFull()
        {
            var InnerMargins = 26f;
            var textRectMaxSize = new Vector2(width - InnerMargins, messageText.rectTransform.rect.height);
            return UIHelperShared.GetPreferredHeight(messageText, textRectMaxSize, _text);
        }

        /// <summary>
        /// Re-lays out only when width or maxHeight changes. The fields start at 0, so a first Init
        /// with a nonzero size always lays out. The check compares the raw request with the stored
        /// clamped cap, so a request below minimalHeight counts as a change every time.
        /// </summary>
        void InitNewSizes(float width, float maxHeight)
        {
            var shouldRecalculate = false;
            if (this.width != width)
            {
                this.width = width;
                shouldRecalculate = true;
            }
            if (this.maxHeight != maxHeight)
            {
                var minimalHeigh = this.minimalHeight;
                // For example, with minimalHeight 200 a request of 150 stores 200.
                this.maxHeight = Mathf.Max(maxHeight, minimalHeigh);
                shouldRecalculate = true;
            }
            if (shouldRecalculate) RecalculateSizes();
        }


        /// <summary>
        /// A null message is stored as an empty string, so later measuring never sees null.
        /// </summary>
        private void ConfigureText(string newMessageText)
        {
            _text = newMessageText ?? "";
            messageText.text = _text;
            RecalculateSizes();
        }
    }
}
