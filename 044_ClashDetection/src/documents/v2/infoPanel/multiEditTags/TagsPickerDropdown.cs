/*
 * Gives the picker dropdown two empty states: an inherited no-matches label and a no-tags caption
 * with custom text. Both share one container that DisableEmptyView hides, and the empty-view
 * holder reserves no height.
 */
using info;
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2.infoPanel.multiEditTags
{
    public class TagsPickerDropdown : ListInfoPickerDropdown
    {
        [SerializeField]
        private GameObject emptyViewContainer = null;
        [SerializeField]
        private Text noTagsInProjectCaption = null;

        public void ShowNoMatchesFoundView()
        {
            emptyViewContainer.SetActive(true);
            noTagsInProjectCaption.gameObject.SetActive(false);
            emptyViewLabel.gameObject.SetActive(true);
        }

        public void ShowNoTagsInProjectView(string caption)
        {
            emptyViewContainer.SetActive(true);
            noTagsInProjectCaption.gameObject.SetActive(true);
            noTagsInProjectCaption.text = caption;
            emptyViewLabel.gameObject.SetActive(false);
        }

        public void DisableEmptyView()
        {
            emptyViewContainer.SetActive(false);
        }

        protected override float GetEmptyViewHolderHeight()
        {
            return 0;
        }
    }
}
