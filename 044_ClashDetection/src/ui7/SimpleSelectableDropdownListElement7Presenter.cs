/*
 * Presents a PresetCore as a selectable dropdown row, using its nameStr as both the caption and
 * the label.
 */
using issue;
using ui6;

namespace ui7
{
	public class SimpleSelectableDropdownListElement7Presenter : SelfSelectablePresenter<SimpleSelectableDropdownListElement7, PresetCore>, IHasCaption
	{
		public string Caption => data.nameStr;

		public SimpleSelectableDropdownListElement7Presenter (
			PresetCore data,
			SimpleSelectableDropdownListElement7 prefab,
			float height
		) : base(data, prefab, height) {}

		// Refresh

		protected override void RefreshView ()
		{
			// The base restores the selection and toggle state before the label is written.
			base.RefreshView();
			if (IsViewExist)
				View.Refresh(data.nameStr);
		}
	}
}
