/*
 * Presenter for one row of the nearby-sheets list. It pushes its SheetFilterWrapper into the view
 * on refresh and re-raises the view's double-click as its own OnDoubleClick, passing itself so a
 * list can tell which row fired; Caption is a fixed string whatever the data.
 */
using System;
using ui7;

namespace Split.NearbySheetsPopup.Element {
	public class NearbySheetElementPresenter : SelfSelectablePresenter<NearbySheetElementView, SheetFilterWrapper>, IHasCaption {
		
		public string Caption => "Some doc!";

		public event Action<NearbySheetElementPresenter> OnDoubleClick;


		public NearbySheetElementPresenter(SheetFilterWrapper data, NearbySheetElementView prefab, float height) : base(data, prefab, height) {
		}
		
		protected override void RefreshView() {
			base.RefreshView();
			if (IsViewExist) {
				View.Refresh(data);
			}
		}

		protected override void SubscribeForView() {
			base.SubscribeForView();
			
			View.OnDoubleClick += DoubleClickProvider;
		}

		protected override void UnsubscribeFromView() {
			base.UnsubscribeFromView();
			
			View.OnDoubleClick -= DoubleClickProvider;
		}

		void DoubleClickProvider() => OnDoubleClick?.Invoke(this);
	}
}
