/*
 * A table row for one document node that gathers clicks from its name field, overlay field,
 * right-click area and added row, and raises them again as its own events. Awake subscribes to the
 * child views, so they must be assigned in the inspector first. Selection is passed on to the name
 * field. A second click within 0.3 seconds of the first becomes an open request.
 * ContainsScreenPoint lets callers hit-test the row together with its visible side panels.
 */
using System;
using ui6.tableView;
using ui7.styles;
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2 {
	public class DocumentNodeView : RowView7<DocumentNodeAddRowView> {
		public event Action OnTitleClicked;
		public event Action OnCheckboxClicked;
		public event Action OnOpenButtonClicked;
		public event Action OnRightClicked;
		public event Action OnOverlayClicked;

		[Header("Fields")]
		public documents.v2.tableView.SheetNameFieldView NameField;
		public FieldCaption DescriptionField;
		public FieldDocumentDate DateField;
		public FieldCaption RevisionField;
		public FieldIssuesCount IssuesField;
		public FieldIssuesCount CurrentUserIssuesField;
		public documents.v2.tableView.HasOverlayFieldView HasOverlayField;
		[Header("Other")]
		[SerializeField]
		private RightClickArea rightClick;

		public Sprite FolderIcon;
		public Sprite EmptyFolderIcon;
		public Sprite FileIcon;

		private float doubleClickEndAt;
		private const float dobuleClickThreshold = 0.3f;

		protected override void Awake() {
			base.Awake();
			NameField.OnTitleClicked += () => OnTitleClicked?.Invoke();
			NameField.OnCheckboxClicked += () => OnCheckboxClicked?.Invoke();
			NameField.OnRightClicked += () => OnRightClicked?.Invoke();
			rightClick.onRightClick += () => OnRightClicked?.Invoke();
			HasOverlayField.OnClicked += () => OnOverlayClicked?.Invoke();
			HasOverlayField.OnRightClicked += () => OnRightClicked?.Invoke();
		}

		public override void SetIsSelected(bool value) {
			base.SetIsSelected(value);
			NameField.IsSelected = value;
		}

		/// <summary>
		/// Example: a click at t=10.0 runs the base handling and opens a window until 10.3. A click
		/// at 10.2 raises OnOpenButtonClicked instead, and resetting the deadline to 0 makes a
		/// third click count as a new first click.
		/// </summary>
		protected override void ClickHandler() {
			if (Time.realtimeSinceStartup > doubleClickEndAt) {
				base.ClickHandler();
				doubleClickEndAt = Time.realtimeSinceStartup + dobuleClickThreshold;
			} else {
				OnOpenButtonClicked?.Invoke();
				doubleClickEndAt = 0;
			}
		}

		public bool ContainsScreenPoint(Vector2 point) {
			if (RectTransformUtility.RectangleContainsScreenPoint(thisContainer, point)) {
				return true;
			}
			// Side panels only count while they are non-null and active, so hidden panels never
			// capture the point.
			if (leftSide != null && leftSide.gameObject.activeSelf && RectTransformUtility.RectangleContainsScreenPoint(leftSide.Container, point)) {
				return true;
			}
			if (rightSide != null && rightSide.gameObject.activeSelf && RectTransformUtility.RectangleContainsScreenPoint(rightSide.Container, point)) {
				return true;
			}

			return false;
		}

		protected override void InnerAddRowInit(DocumentNodeAddRowView addRow) {
			base.InnerAddRowInit(addRow);
			addRow.OnRightClicked += () => OnRightClicked?.Invoke();
		}
	}
}
