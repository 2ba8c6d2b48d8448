/*
 * Holds the canvas, list builder, search field and prefabs that SelectedByIssueController drives.
 * It turns the back button and the card's selected-items click into OnRequestExit, and the
 * properties button into OnPropertiesBtnClicked. It raises OnTick from Update only while active.
 * It sizes the list column by device type and sizes the issue card to its caption.
 */
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;


namespace ui.screens.modes.SelectedByIssue
{
    public class SelectedByIssueViewer : MonoBehaviour
    {
        [SerializeField] private Canvas canvas;
        [SerializeField] private Button backBtn;
        [SerializeField] private Button propertiesBtn;
        [SerializeField] private ToggleButton6 propBtnStyle;
        [SerializeField] private Text absentText;
        [SerializeField] private MarkerElementView6 issueElement;
        [SerializeField] private LayoutElement issueViewLayoutElement;
        [SerializeField] private RectTransform mainLayoutRT;

        public InputField SearchInputField;
        public IssueObjectElement elementPrefab;
        public IssueObjectToggleElement togglePrefab;
        public CustomHeightListBuilder5 listBuilder;
        public ScrollRect toggleScrollRect;

        public const int TopToolbarHeight = 48;
        /// <summary>
        /// 316 on tablets and 284 otherwise. The same value sets the list column's width in Awake
        /// and the camera's list inset in the mode.
        /// </summary>
        public static int ObjectListWidth
        { get { return ((IHasValue<bool>)RuntimePropertiesShared.IsTablet).Value ? 316 : 284; } }

        public bool IsActive { get; private set; }
        /// <summary>
        /// Written only through SetPropertiesIsShowed, which keeps the button style in step with
        /// it.
        /// </summary>
        public bool IsPropertiesActive;

        private MarkerComponent currentMakrer;

        [SerializeField] private Color absentLabelColor;

        public event System.Action OnRequestExit;
        public event System.Action OnPropertiesBtnClicked;
        public event System.Action OnTick;

        private void Awake()
        {
            issueElement.OnSelectedItemsClicked += RequestExitFromMode;
            backBtn.onClick.AddListener(RequestExitFromMode);
            // The toggle column is shown only on tablets.
            toggleScrollRect.gameObject.SetActive(((IHasValue<bool>)RuntimePropertiesShared.IsTablet).Value);
            propertiesBtn.onClick.AddListener(() => { OnPropertiesBtnClicked?.Invoke(); });
            mainLayoutRT.sizeDelta = new Vector2(ObjectListWidth, mainLayoutRT.sizeDelta.y);

            // Re-renders the card when the issue-type setting changes, but only while the screen
            // is active and a marker is shown.
            TypeHelperShared.SetHandlerAndCall<bool>(
                CustomStatusHelper.IssueTypeEnabled,
                (value) =>
                {
                    if (IsActive && currentMakrer != null)
                    {
                        issueElement.Refresh(currentMakrer.data);
                    }
                });
        }

        private void Update()
        {
            if (IsActive)
            {
                OnTick?.Invoke();
            }
        }

        private void RequestExitFromMode()
        {
            OnRequestExit?.Invoke();
        }

        /// <summary>
        /// The canvas, the flag that gates OnTick and the list builder switch together, and the
        /// list is marked for redraw.
        /// </summary>
        public void SetIsActive(bool value)
        {
            canvas.enabled = value;
            IsActive = value;
            listBuilder.IsActive = value;
            listBuilder.SetDirty();
        }

        public void SetPropertiesIsShowed(bool value)
        {
            IsPropertiesActive = value;
            propBtnStyle.SetState(value);
        }

        /// <summary>
        /// Nothing is shown when no object is absent. Otherwise the absent count is colored with
        /// absentLabelColor and followed by the label formatted with the total. For 3 of 10, that
        /// gives a colored "3" and then the label text with 10.
        /// </summary>
        public void SetAbsentText(int absCount, int count)
        {
            string str;
            if (absCount > 0)
            {
                string htmlColor = ColorUtility.ToHtmlStringRGB(absentLabelColor);
                str = string.Format("<color=#{0}>{1}</color>", htmlColor, absCount) +
                        string.Format(UserText.SelectedByIssue_AbsentLabel, count);
            }
            else
            {
                str = string.Empty;
            }
            absentText.text = str;
        }

        /// <summary>
        /// The card height is the caption height at the body text's current width plus 100, written
        /// to both minHeight and preferredHeight so the layout cannot shrink it.
        /// </summary>
        public void SetIssue(MarkerComponent issue)
        {
            currentMakrer = issue;
            issueElement.Refresh(issue.data);
            var bodyRTWidth = issueElement.BodyTextComponent.rectTransform.rect.width;
            float height = MarkersHelperShared.GetMarkerCaptionHeight(issue.data, issueElement.BodyTextComponent, bodyRTWidth) + 100;
            issueViewLayoutElement.minHeight = issueViewLayoutElement.preferredHeight = height;
            issueElement.RefreshStyle(false);
        }
    }
}
