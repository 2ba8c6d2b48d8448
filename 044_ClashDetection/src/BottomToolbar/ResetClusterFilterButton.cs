/*
 * Shows a reset button only while the owner allows it and the issue filtering host reports an
 * active custom cluster filter; clicking the button resets that filter. Init subscribes Refresh to
 * filter changes. SetCanBeVisible stores the owner's permission and refreshes at once.
 */
using issue.filter;
using ui6;
using UnityEngine.Events;
using aux;

namespace BottomToolbar
{
    public class ResetClusterFilterButton
    {
        private bool canBeVisible;

        private ToggleButton6 toggleBtn;
        /// <summary>
        /// Taken from the singleton when this object is constructed, so the host must exist by
        /// then.
        /// </summary>
        private IssueFilteringHost issueFilteringHost = LSingleton<IssueFilteringHost>.Instance;

        public ResetClusterFilterButton(ToggleButton6 tgl)
        {
            toggleBtn = tgl;
        }

        public void Init()
        {
            toggleBtn.SetState(true);
            toggleBtn.OnClick.AddListener(HandleClick);
            issueFilteringHost.OnFiltersChanged += Refresh;
        }

        public void SetCanBeVisible(bool canBeVisible)
        {
            this.canBeVisible = canBeVisible;

            Refresh();
        }

        private void Refresh()
        {
            // Both conditions must hold; either one turning false deactivates the whole button
            // GameObject.
            toggleBtn.gameObject.SetActive(canBeVisible && issueFilteringHost.HasCustomClusterFilterActive());
        }

        private void HandleClick()
        {
            issueFilteringHost.ResetCustomClusterFilter(true);
        }
    }
}
