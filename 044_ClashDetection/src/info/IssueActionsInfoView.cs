/*
 * Offers actions for the shown issue through a copy-link button and a toggle that opens a
 * dropdown. The dropdown holds a copy-link entry and, when QR codes are available, a QR generation
 * entry. Refresh stores the issue id and the callback returning the selected issues. The menu
 * entries, the copy action and the button's availability all read the stored id, and the default
 * id means no known issue.
 */
using System.Collections.Generic;
using QR;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using vim;

namespace info
{

	public class IssueActionsInfoView : MonoBehaviour, IInfoFieldView<IssueInfoData.IssueId> {
		[Header("Qr codes disabled")]
		[SerializeField] private RectTransform containerForToast;
		[SerializeField] private RectTransform copyLinkButtonContainer;
		[SerializeField] private Button copyLinkButton;

		[Header("Qr codes enabled")]
		[SerializeField] private RectTransform actionsToggleContainer;
		[SerializeField] private ToggleButton6 actionsToggle;
		[SerializeField] private AppProfiler.Dropdown actionsMenu;

		public string FieldName { private get; set; }

		private int lastRefreshedIssueId;
		System.Func<IReadOnlyList<Marker>> getSelectedIssuesAction;

		void Awake() {
			// Keeps the toggle's pressed look in step with whether the menu is shown.
			actionsMenu.IsVisible.SetHandlerAndCall(value => actionsToggle.SetState(value));
			actionsToggle.OnClick.AddListener(BuildMoreContextMenuAndOpenIt);
			copyLinkButton.onClick.AddListener(CopyLinkAndShowToast);
			
			actionsToggleContainer.gameObject.SetActive(QrCodesHelper.IsQrCodesAvailable);
			// No id has been stored at Awake, so this check fails and the button starts hidden
			// until SetVisible(true) runs after a refresh.
			copyLinkButtonContainer.gameObject.SetActive(CopyLinkButtonIsAvailable());
		}

		private void BuildMoreContextMenuAndOpenIt() {
			// A click while the menu is open closes it instead of rebuilding it.
			if (actionsMenu.IsVisible.Value) {
				actionsMenu.Hide();
				return;
			}
			
			// Both entries receive this flag, so without a refreshed id they are built with it
			// false.
			bool isIdKnown = lastRefreshedIssueId != default;
			List<AppProfiler.DropdownOptions> options = new();
			options.Add(new AppProfiler.DropdownOptions("IssueTracker.Info.CopyIssueLink".LocalizeString(), null, null, CopyLinkAndShowToast, 0, isIdKnown));
			if (QrCodesHelper.IsQrCodesAvailable) {
				options.Add(new AppProfiler.DropdownOptions("IssueTracker.Info.GenerateQrCodeFromIssueLink".LocalizeString(), null, null, GenerateQrCodeClickedHandler, 0, isIdKnown));
			}

			actionsMenu.SetOptions(options);
			actionsMenu.OpenBySquareButton(actionsToggleContainer);
		}

		private void GenerateQrCodeClickedHandler() {
			// Without a stored callback, for example after Clear, the QR entry does nothing.
			if (getSelectedIssuesAction != null) {
				LinkToIssuePopup.Instance.Open(getSelectedIssuesAction());
			}
		}

		private void CopyLinkAndShowToast() {
			// Copying does nothing until a non-default id has been stored.
			if(lastRefreshedIssueId != default) {
				string link = DeepLinksManager.IssueTracker.BuildLinkToIssue(lastRefreshedIssueId);
				var tipShowRect = UIHelperShared.ExtractWorldRect (containerForToast);
				MarkersHelperShared.CopyIssueLinkToClipboard(link, tipShowRect);
			}
		}

		public void SetVisible(bool visible) {
			// Both operands are plain bools, so & simply requires availability and visibility
			// together.
			actionsToggleContainer.gameObject.SetActive(QrCodesHelper.IsQrCodesAvailable & visible);
			copyLinkButtonContainer.gameObject.SetActive(CopyLinkButtonIsAvailable() & visible);
		}

		public void Refresh(IssueInfoData.IssueId data) {
			getSelectedIssuesAction = data.GetSelectedIssuesAction;
			lastRefreshedIssueId = data.Id;
		}

		void IInfoFieldView.Clear() {
			getSelectedIssuesAction = null;
			// Resetting the id turns copying into a no-op and makes later menu entries receive
			// false for isIdKnown.
			lastRefreshedIssueId = default;
		}

		private bool CopyLinkButtonIsAvailable() {
			// All four conditions must hold; the id check means the button's availability depends
			// on a prior Refresh.
			return !RuntimePropertiesShared.IsStandalone.Value	// no link copy for standalone profiler
				&& LoadedProject.Instance != null				// no link without a project
				&& !LoadedProject.Instance.IsLocal				// no link for part of the project
				&& lastRefreshedIssueId != default;				// no link for unknown issue
		}
	}
}
