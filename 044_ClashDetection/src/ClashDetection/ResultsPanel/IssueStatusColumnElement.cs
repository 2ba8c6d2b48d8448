/*
 * A results-table cell that shows an issue status next to an issue ID link and splits the cell
 * width between the two. Changes that can affect the split only set layoutDirty: new data from
 * Refresh, a column width change, or the status view's width differing from the last seen value.
 * The next Update then recomputes the layout once. RefreshLayout sizes the ID container first and
 * gives the status view whatever width remains after the gap. Clicks on the link area are raised
 * again as OnLinkClicked.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace ClashDetection.ResultsPanel {
    public class IssueStatusColumnElement : ColumnElement {
        // ============ Events
        public event Action OnLinkClicked;

        // ============ Fields

        // ====================================================
        [Header("Issue status")]
        [SerializeField] private RectTransform contentContainer;
        [SerializeField] private float spaceBetweenStatusAndID = 7f;

        // ====================================================
        [Header("Status")]
        [SerializeField] private IssueStatusView IssueStatusView;
        [SerializeField] private RectTransform IssueStatusViewRT;

        // ====================================================
        [Header("ID Caption")]
        [SerializeField] private Text IDCaption;
        [SerializeField] private Button LinkClickArea;
        [SerializeField] private RectTransform IDContainer;
        [SerializeField] private LayoutElement IDNumberLayout;

        // ====================================================
        //Sizes
        private const int CaptionIDWidth = 17;
        private const int minIssueViewWidth = 30;
        /// <summary>
        /// Set by SetLayoutDirty and consumed in Update, so several changes in one frame cost a
        /// single layout pass.
        /// </summary>
        private bool layoutDirty;
        private float prevIssueStatusViewWidth;

        // ============ Unity events
        private void Awake() {
            // Подписка на нажатия
            LinkClickArea.onClick.AddListener(() => {
                OnLinkClicked?.Invoke();
            });
        }

        private void Update() {
            if (layoutDirty) {
                layoutDirty = false;
                RefreshLayout();
            }

            // Watching the status view's actual width catches resizes made from outside this
            // class. RefreshLayout also sets that width, which triggers one more pass on a later
            // frame; that pass settles once the width stops changing.
            if (prevIssueStatusViewWidth != IssueStatusViewRT.rect.width) {
                prevIssueStatusViewWidth = IssueStatusViewRT.rect.width;
                SetLayoutDirty();
            }
        }

        // ============ Events
        public override void OnWidthChangeHandler() {
            SetLayoutDirty();
        }

        // ============ Functions
        public void Refresh(string id, in Marker.CustomStatus status, bool isAutoClosed) {
            IDCaption.text = id;
            IssueStatusView.Refresh(status.Name, isAutoClosed);
            
            SetLayoutDirty();
        }

        private void SetLayoutDirty() {
            layoutDirty = true;
        }

        [ContextMenu("Refresh")]
        private void RefreshLayout() {
            float availableWidth = contentContainer.rect.width;
            float idContainerWidth = RefreshIDContainerSize(availableWidth);

            // Example: content 200 and an ID container of 17 + 40 = 57, with the gap of 7, give a
            // status width of 136.
            float issueStatusViewWidth = availableWidth - idContainerWidth - spaceBetweenStatusAndID;
            IssueStatusViewRT.sizeDelta = new Vector2(issueStatusViewWidth, IssueStatusViewRT.sizeDelta.y);
        }


        private float RefreshIDContainerSize(float contentWidth) {
            // Чтобы статус вмещался, но ID не подрезался на слишком узких колонках
            float availableIDWidth = contentWidth - minIssueViewWidth - spaceBetweenStatusAndID - CaptionIDWidth;

            // Рассчитываем сколько максимум может занимать текст ID в текущем состоянии
            float maxIDNumberWidth = HelperV5.CalculateCaptionWidth(IDCaption, IDCaption.text);
            // Text narrower than the limit keeps its measured width, and wider text is clamped to
            // the limit. Below a content width of 54 at the default gap, the limit is negative and
            // is passed on as it is.
            maxIDNumberWidth = Mathf.Min(availableIDWidth, maxIDNumberWidth);

            IDNumberLayout.minWidth = maxIDNumberWidth;
            IDNumberLayout.preferredWidth = maxIDNumberWidth;

            // The returned width includes the fixed 17, so RefreshLayout subtracts the whole ID
            // block.
            float containerWidth = maxIDNumberWidth + CaptionIDWidth;
            IDContainer.sizeDelta = new Vector2(containerWidth, IDContainer.sizeDelta.y);

            return containerWidth;
        }
    }
}
