/*
 * A GUI label element that turns a title into displayed text in stages. Title or TitleSilence
 * stores the raw title and passes it to LocalazedText. LocalazedText passes it on to VisibleText,
 * which clips it to the rect with a trailing "...", converts it for right-to-left display and
 * writes label.text. When updateTooltip is set, the tooltip becomes the full title if the text was
 * clipped and empty otherwise. On repaint, a hovered element publishes its tooltip through the
 * static TooltipCache. LocalizeVisibleText clears the cached strings so the whole chain runs again
 * after a language change.
 */
namespace ui.common
{
    using System;
    using aux;
    using Localization;
    using UnityEngine;

    public class Element : Area
    {
        private string _title;
        [SerializeField]
        [HideInInspector]
        protected bool shouldBeLocalized = true;
        [SerializeField]
        private bool localize;
        [SerializeField]
        private bool localizeTooltip;
        private string _localizedText;
        protected string _visibleText;
        private string _tooltip;
        [SerializeField]
        private bool updateTooltip = true;

        /// <summary>
        /// Reused font description, refreshed from the style each time VisibleText changes, for RTL
        /// conversion of wrapped text.
        /// </summary>
        private RTL.UnityFontInfo fontInfo = new RTL.UnityFontInfo();

        [NonSerialized]
        private bool wasLocalizationSubscribed;
        /// <summary>
        /// Scratch content reused by EstimateWidth so that measuring does not allocate.
        /// </summary>
        [NonSerialized]
        protected GUIContent temporaryContent = new GUIContent();
        /// <summary>
        /// Holds the last text produced by Clip; IsClipped compares it with LocalazedText.
        /// </summary>
        [NonSerialized]
        private GUIContent shortenerContent = new GUIContent();
        [SerializeField]
        protected GUIStyle style;
        /// <summary>
        /// Height limit that Clip uses instead of the rect height when isShrinked is set.
        /// </summary>
        [NonSerialized]
        public float MaxElementHeight = 512;
        [NonSerialized]
        public bool isShrinked;
        protected const string shortSigns = "...";

        public virtual string TitleSilence
        {
            get
            {
                return this._title;
            }
            set
            {
                // Sets the title without raising TitleChanged; the new title goes into
                // LocalazedText unchanged.
                if (this._title == value)
                {
                    return;
                }
                this._title = value;
                this.LocalazedText = this._title;
            }
        }
        public virtual string Title
        {
            get
            {
                return this.TitleSilence;
            }
            set
            {
                // The comparison goes through TitleSilence, so overrides of it decide what counts
                // as a change; the event then passes the stored _title.
                if (this.TitleSilence == value)
                {
                    return;
                }
                this.TitleSilence = value;
                this.TitleChanged?.Invoke(this._title);
            }
        }
        public event Action<string> TitleChanged;

        public bool IsShouldBeLocalized => this.shouldBeLocalized;
        public bool IsShouldBeLocalized_Editor
        {
            set => this.shouldBeLocalized = value;
        }

        public string LocalazedText
        {
            get
            {
                return this._localizedText;
            }
            protected set
            {
                string _value = value;
                if (this._localizedText == _value)
                {
                    return;
                }
                this._localizedText = _value;
                this.OnLocalizedTitleWasChanged?.Invoke(this._localizedText);
                // Order matters: VisibleText runs Clip first, and only then is IsClipped read,
                // because it compares the last clip result with the new localized text; e.g.
                // "Settings" shown as "Sett..." makes the tooltip "Settings".
                this.VisibleText = this._localizedText;

                if (updateTooltip)
                {
                    Tooltip = IsClipped ? _title : string.Empty;
                }
            }
        }
        public event Action<string> OnLocalizedTitleWasChanged;

        public virtual string VisibleText
        {
            get => this._visibleText;
            protected set
            {
                // The text is clipped before the equality check, so the stored value is always the
                // clipped form.
                string _value = this.Clip(value);
                if (this._visibleText == _value)
                {
                    return;
                }

                this._visibleText = _value;
                // The font info is taken from the current style on every change, so RTLConvert
                // measures wrapped text with the font being drawn, at the current rect width.
                this.fontInfo.Font = this.style.font;
                this.fontInfo.FontSize = this.style.fontSize;
                this.fontInfo.FontStyle = this.style.fontStyle;

                if (this.style.wordWrap)
                {
                    float width = this.rect.width;
                    this.label.text = this._visibleText.RTLConvert(width, this.fontInfo);
                }
                else
                {
                    this.label.text = this._visibleText.RTLConvert();
                }
            }
        }

        /// <summary>
        /// Single-line width from GUIStyle.CalcSize; it ignores the rect and any clipping.
        /// </summary>
        public float EstimateWidth(string text)
        {
            temporaryContent.text = text;
            return style.CalcSize(temporaryContent).x;
        }

        public virtual string RenderedText
        {
            get
            {
                return this.label.text;
            }
        }
        public virtual void LocalizeVisibleText()
        {
            // Nulling both caches defeats the equality checks in the setters, so clipping, RTL
            // conversion and the tooltip logic run again even when the strings are unchanged.
            this._localizedText = null;
            this._visibleText = null;
            this.LocalazedText = this.Title;
            this.VisibleTooltip = ComputeVisibleTooltip(Tooltip);
        }
        public virtual void RefreshVisibleText()
        {
            // Re-clips the existing localized text, for example after the rect changed; only when
            // there is none is the tooltip recomputed instead.
            if (!String.IsNullOrEmpty(this.LocalazedText))
            {
                this.VisibleText = this.LocalazedText;
                return;
            }
            if (!String.IsNullOrEmpty(this.Tooltip))
            {
                VisibleTooltip = ComputeVisibleTooltip(Tooltip);
            }
        }

        public bool IsUpdateTooltip => this.updateTooltip;
        public bool IsUpdateTooltip_Editor
        {
            set => this.updateTooltip = value;
        }
        public string Tooltip
        {
            get => this._tooltip;
            set
            {
                if (this._tooltip == value)
                {
                    return;
                }
                this._tooltip = value;
                VisibleTooltip = ComputeVisibleTooltip(this._tooltip);
            }
        }

        public string VisibleTooltip { get; private set; }

        private string ComputeVisibleTooltip(string tooltip)
        {
            return tooltip.RTLConvert(512);
        }


        protected override void Start()
        {
            base.Start();
            // Only in play mode: an empty title is filled from the label text set in the
            // inspector, and when automatic tooltips are off, an authored label tooltip is kept.
            if (Application.isPlaying)
            {
                if (String.IsNullOrEmpty(TitleSilence))
                {
                    this.TitleSilence = this.label.text;
                }
                if (!this.updateTooltip && string.IsNullOrEmpty(Tooltip) && !String.IsNullOrEmpty(label.tooltip))
                {
                    Tooltip = label.tooltip;
                }
            }
            this.RefreshVisibleText();
        }

        private void LocalizationSubscribe()
        {
            // The flag keeps subscribe and unsubscribe idempotent, so LocalizeVisibleText is never
            // added to the language event twice.
            if (this.wasLocalizationSubscribed)
            {
                return;
            }
            LocalizationImpl.Instance.OnLanguageWasChanged += this.LocalizeVisibleText;
            this.wasLocalizationSubscribed = true;
        }
        private void LocalizationUnSubscribe()
        {
            if (!this.wasLocalizationSubscribed)
            {
                return;
            }
            LocalizationImpl.Instance.OnLanguageWasChanged -= this.LocalizeVisibleText;
            this.wasLocalizationSubscribed = false;
        }

        public Texture2D Image
        {
            get
            {
                return this.style.normal.background;
            }
            set
            {
                // ImageChanged fires only when the background texture actually changes.
                if (this.style.normal.background == value)
                {
                    return;
                }
                this.style.normal.background = value;
                this.ImageChanged?.Invoke(this.style.normal.background);
            }
        }
        public event Action<Texture2D> ImageChanged;

        public GUIStyle Style
        {
            get
            {
                return this.style;
            }
            set
            {
                this.style = value;
            }
        }

        public override void onCreate()
        {
            base.onCreate();
            // Each new element gets its own copy of GUIStyle.none instead of sharing that style.
            this.style = new GUIStyle(GUIStyle.none);
        }

        public virtual Color LabelColor
        {
            get
            {
                return this.labelColor;
            }
            set
            {
                this.labelColor = value;
            }
        }
        
        protected override void EventDispatcher(EventType eventTypeForControl, Event currentEvent)
        {
            base.EventDispatcher(eventTypeForControl, currentEvent);
            
            if (!Visible)
            {
                return;
            }

            if (eventTypeForControl == EventType.Repaint && style != null)
            {
                // wordWrap and clipping are captured in a closure handed to ActionDisposer, which
                // wraps the draw so these settings are put back after the temporary RTL change to
                // wordWrap.
                var wordWrapBackup = this.style.wordWrap;
                var clippingBackup = this.style.clipping;

                Action disposingAction = () =>
                {
                    this.style.wordWrap = wordWrapBackup;
                    this.style.clipping = clippingBackup;
                };

                if (aux.UnityHelpersShared.IsRTLEnabled)
                {
                    this.style.wordWrap = false;
                }

                using (new ActionDisposer(disposingAction))
                {
                    label.tooltip = "";
                    style.Draw(rect, label, Id);
                }

                // The tooltip goes through the static TooltipCache, which all elements share,
                // rather than the label, whose tooltip is blanked for drawing; whichever hovered
                // element repaints last sets it.
                if (IsMouseOver)
                {
                    TooltipCache = VisibleTooltip;
                }
            }
        }
        
        
        public static string TooltipCache { get; set; }

        public bool IsClipped
        {
            get
            {
                // True only while clipping is on and the last Clip result differs from the
                // localized text, that is, while the text was shortened.
                return style != null && style.clipping == TextClipping.Clip && shortenerContent.text != LocalazedText;
            }
        }
        /// <summary>
        /// Removes one character at a time and appends "..." until the measured size fits; e.g. a
        /// too-wide "Settings" becomes "Setting...", then "Settin...". Word wrap compares height
        /// (MaxElementHeight when isShrinked), otherwise width. If nothing fits, the loop stops at
        /// an empty prefix and returns the last text tried. Text comes back unchanged when style is
        /// null, clipping is off or value is empty.
        /// </summary>
        protected string Clip(string value)
        {
            shortenerContent.text = value;

            if (style == null || style.clipping != TextClipping.Clip || string.IsNullOrEmpty(value))
            {
                return shortenerContent.text;
            }

            Vector2 Size = rect.size;

            if (isShrinked)
            {
                Size.y = MaxElementHeight;
            }

            Vector2 sizeNeeded = Vector2.zero;

            CalculateMinSize(shortenerContent, Size.x, ref sizeNeeded);

            while (!MatchSize(sizeNeeded, Size))
            {
                value = value.Substring(0, value.Length - 1);

                if (string.IsNullOrEmpty(value))
                {
                    break;
                }

                shortenerContent.text = value + shortSigns;
                CalculateMinSize(shortenerContent, Size.x, ref sizeNeeded);
            }

            return shortenerContent.text;
        }

        
        protected virtual Vector2 CalculateMinSize(GUIContent content, float maxWidth, ref Vector2 size)
        {
            // With word wrap the width is fixed at maxWidth and the wrapped height is measured.
            // Without it, the minimum width from CalcMinMaxWidth is used, and maxWidth only
            // receives the unused maximum.
            if (style.wordWrap)
            {
                size.x = maxWidth;
                size.y = style.CalcHeight(content, maxWidth);
            }
            else
            {
                style.CalcMinMaxWidth(content, out size.x, out maxWidth);
                size.y = style.CalcHeight(content, size.x);
            }

            return size;
        }

        protected virtual bool MatchSize(Vector2 textSize, Vector2 elementSize)
        {
            if (style.wordWrap)
            {
                // Fits when the relevant dimension is smaller or approximately equal, so float
                // noise at an exact fit does not cut a character.
                return textSize.y < elementSize.y || Mathf.Approximately(textSize.y, elementSize.y);
            }
            return textSize.x < elementSize.x || Mathf.Approximately(textSize.x, elementSize.x);
        }
    }
}
