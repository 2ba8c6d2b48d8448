/*
 * Raises its own OnRightClicked whenever the serialized right-click area reports a right click,
 * once Awake has subscribed to it.
 */
using System;
using ui6.tableView;
using UnityEngine;

namespace documents.v2 {
	public class DocumentNodeAddRowView : RowAdditionalView7 {
		[SerializeField]
		private RightClickArea rightClickArea;
		public event Action OnRightClicked;

		protected override void Awake() {
			base.Awake();
			rightClickArea.onRightClick += () => OnRightClicked?.Invoke();
		}
	}
}
