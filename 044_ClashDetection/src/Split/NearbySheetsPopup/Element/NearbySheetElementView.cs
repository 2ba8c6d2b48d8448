/*
 * Unity view for one nearby-sheet row, showing the sheet name and an icon. Its click and
 * double-click events are forwarded to a DoubleClickHelper, which Awake wires to the button's
 * onClick.
 */
using aux;
using JetBrains.Annotations;
using ui6;
using ui7;
using UnityEngine;
using UnityEngine.UI;

namespace Split.NearbySheetsPopup.Element {
	public class NearbySheetElementView : SelectedDropdownListElement7Base, IClickable {
		
		[SerializeField] private ZText documentName;
		[SerializeField] private Image documentIcon;
		[SerializeField] private Button button;
		
		private readonly DoubleClickHelper clickHelper = new DoubleClickHelper();
		public event System.Action OnClick {
			add => clickHelper.OnClick += value;
			remove => clickHelper.OnClick -= value;
		}

		public event System.Action OnDoubleClick {
			add => clickHelper.OnDoubleClick += value;
			remove => clickHelper.OnDoubleClick -= value;
		}
		
		protected override void Awake() {
			base.Awake();
			clickHelper.Refresh(button.onClick);
		}

		public void Refresh(SheetFilterWrapper data) {
			documentName.text = data.nameStr;
			
			// Sheets with a CDE type get that type's icon; every other sheet falls back to the
			// shared default icon from SerializedDataHolder.
			var cdeType = SheetsHelper.GetCdeType(data.sheet);
			if (cdeType != null) {
				documentIcon.sprite = cdeType.GetSheetTexture60().CreateSprite();
			} else {
				documentIcon.sprite = SerializedDataHolder.Instance.sheetHasBodyIcon60.CreateSprite();
			}
		}
	}
}
