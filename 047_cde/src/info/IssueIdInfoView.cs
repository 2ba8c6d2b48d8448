/*
 * Displays the ID field of an issue info panel as a Unity component. Refresh runs four
 * sub-refreshes over the same IssueId data, and each toggles its own part of the layout. Two of
 * them cache the RFI URL and the issue ID, which the click handlers read later. The number,
 * new/offline badges and RFI icon appear only for a single item; several items show the multiple
 * label instead. Clear resets the cached values, so a later click does nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;
using FTS.Core;
using info;

namespace info
{
    public sealed class IssueIdInfoView : MonoBehaviour, IInfoFieldView<IssueInfoData.IssueId>
    {
        [SerializeField] private GameObject container;

        [Header("ID labels")]
        [SerializeField] private ZText idLabel;
        [SerializeField] private ZText numLabel;
        [SerializeField] private GameObject multipleLabel;

        [Header("New/Offline labels")]
        [SerializeField] private GameObject newOfflineBlock;
        [SerializeField] private GameObject newElem;
        [SerializeField] private GameObject offlineElem;

        [Header("Buttons")]
        [SerializeField] private Button rfiIcon;
        [SerializeField] private Button copyLinkBtn;

        /// <summary>
        /// This is set from outside before Refresh. It becomes the ID caption for non-local single
        /// items and for multiple items.
        /// </summary>
        public string FieldName { private get; set; }

        private string lastRefreshedRFIUrl;
        private int lastRefreshedIssueId;

        private void Awake()
        {
            // rfiIcon is wired without a null check, so it must be assigned in the inspector.
            // copyLinkBtn is optional, and every use of it checks for null.
            rfiIcon.onClick.AddListener(HandleRFIIconClick);
            
            if (copyLinkBtn != null)
                copyLinkBtn.onClick.AddListener(HandleCopyLink);
        }

        public void SetVisible(bool visible)
        {
            container.SetActive(visible);
        }

        public void Refresh(IssueInfoData.IssueId data)
        {
            RefreshIdLabelsBlock(in data);
            RefreshNewOfflineBlock(in data);
            RefreshRFI(in data);
            RefreshCopyLinkButton(in data);
        }

        /// <summary>
        /// This is an explicit interface implementation, reachable only through IInfoFieldView. It
        /// forgets the cached click targets but leaves the labels and badges as they are.
        /// </summary>
        void IInfoFieldView.Clear()
        {
            lastRefreshedRFIUrl = null;
            lastRefreshedIssueId = 0;
        }

        private void RefreshIdLabelsBlock(in IssueInfoData.IssueId data)
        {
            var oneItem = data.IsOneItem;

            numLabel.gameObject.SetActive(oneItem);
            multipleLabel.gameObject.SetActive(!oneItem);
            if (oneItem)
            {
                if (data.IsOneItemLocal)
                {
                    // A local single item shows the local caption in place of the field name and
                    // leaves the number empty.
                    idLabel.text = UserText.Local;
                    numLabel.text = string.Empty;
                }
                else
                {
                    idLabel.text = FieldName;
                    numLabel.text = MarkersHelperShared.CloudIssueIDCaption(data.Id, false);
                }
            }
            else
            {
                idLabel.text = FieldName;
            }
        }

        private void RefreshNewOfflineBlock(in IssueInfoData.IssueId data)
        {
            newOfflineBlock.SetActive(data.IsOneItem && (data.IsNew || data.IsOffline));
            newElem.gameObject.SetActive(data.IsOneItem && data.IsNew);
            offlineElem.gameObject.SetActive(data.IsOneItem && data.IsOffline);
        }

        private void RefreshRFI(in IssueInfoData.IssueId data)
        {
            var canBeShown = data.IsOneItem && !string.IsNullOrEmpty(data.rfiUrl);
            // Caching null when the icon is hidden keeps a click from opening the URL of an
            // earlier item.
            lastRefreshedRFIUrl = canBeShown ? data.rfiUrl : null;
            rfiIcon.gameObject.SetActive(canBeShown);
        }

        private void RefreshCopyLinkButton(in IssueInfoData.IssueId data)
        {
            // The ID is cached even when it is zero, which makes HandleCopyLink return early. With
            // a zero ID or no button, the button's active state is left unchanged.
            lastRefreshedIssueId = data.Id;
            
            if (copyLinkBtn != null && data.Id != 0)
            {
                // The link button shows only when a project is loaded and it is not local. With no
                // loaded project it is hidden.
                var canBeShown = LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal;
                copyLinkBtn.gameObject.SetActive(canBeShown);
            }
        }

        private void HandleRFIIconClick()
        {
            if (!string.IsNullOrEmpty(lastRefreshedRFIUrl))
                UnityHelpersShared.OpenURL(lastRefreshedRFIUrl);
        }
        
        private void HandleCopyLink()
        {
            if (lastRefreshedIssueId == 0)
                return;
            
            // The container's world rectangle anchors the clipboard feedback. Without a container
            // an empty rect is passed.
            Rect buttonAnchorRect = container != null ? container.GetComponent<RectTransform>().ExtractWorldRect() : new Rect();
            
            string issueLink = DeepLinksManager.IssueTracker.BuildLinkToIssue(
                lastRefreshedIssueId, 
                DeepLinksManager.LinkType.Url);
                
            MarkersHelperShared.CopyIssueLinkToClipboard(issueLink, buttonAnchorRect);
        }
    }
}
