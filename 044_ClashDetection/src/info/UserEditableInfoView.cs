/*
 * Shows an issue's user field as a name line and an optional details line, held in an expanded and
 * a collapsed copy of the same content. Refresh passes the common info to the base view, splits
 * the text into name and details, and applies colors by the red or blue style. It then lets the
 * expandable controller decide whether the expand toggle appears. The collapsed copy is capped at
 * two text lines, or fixed when details are shown, and the toggle appears only when that copy is
 * taller than a serialized limit. Context menu entries fill the view with sample text to check
 * layouts in the editor.
 */
using System;
using amazon.lib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ralveto;
using static ralveto.Project;
using input2;
using ui6;

namespace info
{
    public class UserEditableInfoView : BaseMultiModeEditableInfoView, IInfoFieldView<IssueInfoData.CommonInfo>
    {
        [SerializeField] 
        private ZText headerLabel;
        [SerializeField] 
        private Content expandedContent;
        [SerializeField] 
        private Content collapsedContent;
        [SerializeField] 
        private ExpandableViewController expandableViewController;

        /// <summary>
        /// These defaults hold until InitBaseColors reads the real colors from the labels on the
        /// first style refresh.
        /// </summary>
        private Color baseHeaderColor = ColorsDef.gb_dis;
        protected Color baseValueColor = ColorsDef.gb_dark_gray;
        
        private CollapsedContentHeightController collapsedContentHeightController;
        private bool isInitedBaseColors;
        
        protected override void Awake()
        {
            base.Awake();
            expandableViewController.Init(expandedContent, collapsedContent);
            collapsedContentHeightController = new CollapsedContentHeightController(collapsedContent);
        }
        
        public void Refresh(IssueInfoData.CommonInfo data)
        {
            Refresh(data.baseData, data.mode, data.isInherited);
            
            (string userName, string userDetails) = HelperV5.GetUserInfo(data.text);
            // Content is filled before the expandable controller refreshes, because deciding
            // whether to show the toggle measures the collapsed text.
            RefreshContent(userName, userDetails);
            RefreshStyle(data.style);
            
            // Any mode other than NORMAL hides the toggle, and every refresh resets the view to
            // collapsed.
            expandableViewController.Refresh(data.mode != IssueInfoData.ViewMode.NORMAL);
        }

        private void RefreshStyle(IssueInfoData.CommonInfo.Style style)
        {
            // Base colors are captured once, before any style is applied, so a later non-Red style
            // can restore the label colors that were set before any Red styling.
            if (!isInitedBaseColors)
            {
                InitBaseColors();
            }
            
            // Styles other than Red and Blue fall back to a white background.
            Color bgColor = Color.white;
            switch (style)
            {
                case IssueInfoData.CommonInfo.Style.Red:
                    bgColor = ColorsDef.lightRedInfo;
                    break;
                case IssueInfoData.CommonInfo.Style.Blue:
                    bgColor = ColorsDef.lightBlueInfo;
                    break;
            }

            bg.color = bgColor;
            // Only Red changes the text colors, to a black header and deadline-red content; the
            // other styles use the captured base colors.
            headerLabel.color = style == IssueInfoData.CommonInfo.Style.Red ? Color.black : baseHeaderColor;
            RefreshContentStyle(style == IssueInfoData.CommonInfo.Style.Red ? ColorsDef.redDeadlineText : baseValueColor);
        }
        
        private void RefreshContent(string userName, string userDetails)
        {
            expandedContent.Refresh(userName, userDetails);
            collapsedContent.Refresh(userName, userDetails);

            // The height depends on whether details are visible and on the measured name height,
            // so it is recalculated only after both copies have their text.
            collapsedContentHeightController.RefreshHeight();
        }

        private void RefreshContentStyle(Color captionColor)
        {
            expandedContent.RefreshStyle(captionColor);
            collapsedContent.RefreshStyle(captionColor);
        }

        private void InitBaseColors()
        {
            baseHeaderColor = headerLabel.color;
            baseValueColor = expandedContent.CaptionColor;
            isInitedBaseColors = true;
        }

        #region Test
        
        [ContextMenu("Test/OneLine")]
        private void OneLineTest()
        {
            RefreshContent("One line", null);
            expandableViewController.Refresh(false);
        }

        [ContextMenu("Test/TwoLine")]
        private void TwoLineTest()
        {
            RefreshContent("One line", "details");
            expandableViewController.Refresh(false);
        }

        [ContextMenu("Test/One long line")]
        private void OneLongLineTest()
        {
            RefreshContent("One line One line One line One line One line", null);
            expandableViewController.Refresh(false);
        }

        [ContextMenu("Test/One very long line")]
        private void OneVeryLongLineTest()
        {
            RefreshContent("One line One line One line One line One line One line One line One line One line One line One line One line One line One line One line One line", null);
            expandableViewController.Refresh(false);
        }

        [ContextMenu("Test/Two long line")]
        private void TwoLongLineTest()
        {
            RefreshContent("One line One line One line One line One line", "One line One line One line One line One line One line One line" );
            expandableViewController.Refresh(false);
        }

        [ContextMenu("Test/None or multiple")]
        private void MultipleViewTest()
        {
            RefreshContent("One line One line One line One line", "One line One line One line One line" );
            expandableViewController.Refresh(true);
        }

        #endregion

        /// <summary>
        /// Its inspector fields are serialized on the view. The two Content values it receives in
        /// Init are struct copies that still point at the same scene objects.
        /// </summary>
        [Serializable]
        private class ExpandableViewController
        {
            [SerializeField] 
            private GameObject expandedToggleContainer;
            [SerializeField] 
            private ToggleButton6 expandedToggle;
            [SerializeField] 
            private float collapsedMaxHeight;

            private Content expandedContent;
            private Content collapsedContent;
            
            private bool isHidden;
            private bool expanded;
            
            public void Init(Content expandedContent, Content collapsedContent)
            {
                this.expandedContent = expandedContent;
                this.collapsedContent = collapsedContent;
                
                expandedToggle.OnClick.AddListener(ExpandToggleClickHandler);
            }

            public void Refresh(bool isHidden, bool expanded = false)
            {
                this.isHidden = isHidden;
                RefreshCanExpandState();
                SetExpanded(expanded);
            }

            private void SetExpanded(bool expanded)
            {
                this.expanded = expanded;
                expandedToggle.SetState(expanded);
                expandedContent.SetIsVisible(expanded);
                collapsedContent.SetIsVisible(!expanded);
            }

            /// <summary>
            /// For example, with collapsedMaxHeight 40, a measured collapsed height of 55 shows the
            /// toggle and 30 hides it; a hidden view hides it without measuring.
            /// </summary>
            private void RefreshCanExpandState()
            {
                bool value = !isHidden;
                if (value)
                {
                    value = collapsedContent.GetPreferredHeight() > collapsedMaxHeight;
                }
                expandedToggleContainer.SetActive(value);
            }
            
            private void ExpandToggleClickHandler()
            {
                SetExpanded(!expanded);
            }
        }
        
        [Serializable]
        private struct Content
        {
            [SerializeField] 
            private GameObject container;
            [SerializeField] 
            private float width;
            
            [SerializeField] 
            private GameObject detailsContainer;
            [SerializeField] 
            private Text userName;
            [SerializeField] 
            private Text details;

            public Color CaptionColor => userName.color;
            public bool DetailsVisible => detailsContainer.activeSelf;
            public Text UserNameText => userName;
            
            public LayoutElement ContainerLayout;

            public void SetIsVisible(bool value)
            {
                container.SetActive(value);
            }
            
            public void Refresh(string userName, string details)
            {
                this.userName.text = userName;
                if (!string.IsNullOrEmpty(details))
                {
                    this.details.text = details;
                    detailsContainer.SetActive(true);
                }
                else
                {
                    detailsContainer.SetActive(false);
                }
            }

            public void RefreshStyle(Color captionColor)
            {
                userName.color = captionColor;
                details.color = captionColor;
            }
            
            /// <summary>
            /// Adds the measured name height and, only when its container is active, the details
            /// height, each laid out at the serialized width.
            /// </summary>
            public float GetPreferredHeight()
            {
                float targetHeight = 0;
                targetHeight += HelperV5.CalculateCaptionHeight(userName, userName.text, new Vector2(width, 0 ));

                if (detailsContainer.activeSelf)
                {
                    targetHeight += HelperV5.CalculateCaptionHeight(details, details.text, new Vector2(width, 0 ));
                }
                return targetHeight;
            }
        }
        
        /// <summary>
        /// Keeps a copy of the collapsed Content. The copy shares the same LayoutElement and Text
        /// objects, so setting preferredHeight here changes the real layout.
        /// </summary>
        private struct CollapsedContentHeightController
        {
            private const int detailedInfoHeight = 36;
            private const int withoutDetailsHeight = 40;
            
            private static float cachedLineHeight;
            private static float cachedUiScale;

            private Content content;
            
            public CollapsedContentHeightController(Content collapsedContent)
            {
                content = collapsedContent;
            }
            
            public void RefreshHeight()
            {
                // With details shown, the height is fixed at 36 regardless of text length.
                if (content.DetailsVisible)
                {
                    content.ContainerLayout.preferredHeight = detailedInfoHeight;
                    return;
                }
                
                float lineHeight = GetCachedLineHeight(content.UserNameText);
                // Without details the name is capped at two lines: a line height of 18 and a
                // measured name of 54 give 36, while a 14-high single line gives 14.
                content.ContainerLayout.preferredHeight = Mathf.Min(lineHeight * 2, content.GetPreferredHeight());
            }
            
            private static float GetCachedLineHeight(Text component)
            {
                // The line height is static and shared by every instance. It is measured with a
                // sample string and remeasured only when the UI DPI scale changes, and a zero
                // cached scale forces the first measurement.
                if (cachedUiScale == 0 || cachedUiScale != RetinaSupport.uiDPIScale)
                {
                    cachedUiScale = RetinaSupport.uiDPIScale;
                    cachedLineHeight = HelperV5.CalculateCaptionHeight(component, "1", new Vector2(100, 0));
                }

                return cachedLineHeight;
            }
        }
    }
}
